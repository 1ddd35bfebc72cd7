/*
 * Harmony patches on the damage methods of the two multi-area rock types take a snapshot of every
 * hit area's health before a local player's pickaxe hit. They decide whether that hit sets off the
 * whole deposit, and after the original method runs they send one damage RPC per nearby area,
 * sized to break it. The static flag _veinHits is true only during that burst, and the effect,
 * damage-text and support-check patches read it to silence per-piece feedback and defer support
 * checks to one explicit call at the end. Begin also arms a short time window and sphere that the
 * ItemDrop.Awake patch uses to pull fresh drops to the player. XP and durability are then applied
 * from a count of the hand swings the extra pieces would have taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace VeinMining
{
    /// <summary>
    /// Hold a key while mining and the whole deposit breaks - every piece of the rock up to a chosen range
    /// and number of pieces. The state it leaves is played back: skill XP for every extra piece, optionally
    /// pickaxe durability for every extra piece, and one support check at the end.
    /// </summary>
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.veinmining";
        public const string Name = "Fentetor's Vein Mining";
        public const string Version = "1.0.1";

        public enum Rocks { OreDepositsOnly, AllRocks }
        public enum Trigger { WhenFirstPieceBreaks, OnFirstHit }

        /// <summary>
        /// Snapshot of one hit area, taken before the original Damage runs: its index in the rock's
        /// hit-area array, its health at that moment, and its collider bounds center, or the rock's
        /// position when the collider is null.
        /// </summary>
        private sealed class Area
        {
            public int Index;
            public float Health;
            public Vector3 Center;
        }

        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state, and non-null only when Begin
        /// decided the hit starts a vein. PerSwing is the hit's damage after resistances and is
        /// used to turn area health into swing counts.
        /// </summary>
        private sealed class VeinStart
        {
            internal List<Area> Areas;
            internal int HitIndex;
            internal float PerSwing;
            internal float HitHealth;
        }

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _alwaysOn;
        private static ConfigEntry<bool> _xpWholeVein;
        private static ConfigEntry<bool> _durabilityWholeVein;
        private static ConfigEntry<bool> _dropsNearYou;
        private static ConfigEntry<bool> _effectsEveryPiece;
        private static ConfigEntry<bool> _showMessage;
        private static ConfigEntry<KeyCode> _key;
        private static ConfigEntry<string> _controllerButton;
        private static readonly string[] ControllerButtons = {
            "None", "JoyLStick", "JoyRStick", "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
            "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight", "JoyButtonX", "JoyButtonY"
        };
        private static ConfigEntry<string> _extraOres;
        private static ConfigEntry<Trigger> _trigger;
        private static ConfigEntry<Rocks> _rocks;
        private static ConfigEntry<int> _maxPieces;
        private static ConfigEntry<float> _maxDistance;
        private static ConfigEntry<float> _xpMultiplier;

        /// <summary>
        /// Handles to private members of MineRock5 and MineRock, resolved once at class
        /// initialization. HitArea is a nested type, so its health and collider are read through
        /// FieldInfo on untyped list elements.
        /// </summary>
        private static readonly AccessTools.FieldRef<MineRock5, ZNetView> Mr5View = AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MineRock, ZNetView> MrView = AccessTools.FieldRefAccess<MineRock, ZNetView>("m_nview");
        private static readonly FieldInfo Mr5Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly Type Mr5AreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
        private static readonly FieldInfo Mr5AreaHealth = AccessTools.Field(Mr5AreaType, "m_health");
        private static readonly FieldInfo Mr5AreaCollider = AccessTools.Field(Mr5AreaType, "m_collider");
        private static readonly MethodInfo Mr5LoadHealth = AccessTools.Method(typeof(MineRock5), "LoadHealth");
        private static readonly MethodInfo Mr5CheckSupport = AccessTools.Method(typeof(MineRock5), "CheckSupport");
        private static readonly AccessTools.FieldRef<MineRock, Collider[]> MrAreas = AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");

        /// <summary>
        /// Prefab name to WorksOn result, with false results cached too. It is cleared in Awake
        /// whenever the ore list or the rock mode changes, since either can change the answer.
        /// </summary>
        private static readonly Dictionary<string, bool> OreCache = new Dictionary<string, bool>();
        private static readonly EffectList NoEffect = new EffectList();
        /// <summary>
        /// True only while Finish sends its RPCs on a rock this client owns, so the quieting
        /// patches touch nothing outside that burst.
        /// </summary>
        private static bool _veinHits;
        /// <summary>
        /// Time.time deadline for drop gathering; zero or a past time disables GatherDrops.
        /// </summary>
        private static float _collectUntil;
        private static Vector3 _collectOrigin;
        private static float _collectRadius;

        private void Awake()
        {
            _enabled = Config.Bind("1 - Vein mining", "Enabled", true, "Turn vein mining on or off.");
            _key = Config.Bind("1 - Vein mining", "Key", KeyCode.LeftAlt, "Hold this key while mining with a pickaxe to mine the whole deposit.");
            _controllerButton = Config.Bind("1 - Vein mining", "Controller button", "JoyLStick", new ConfigDescription(
                "Hold this controller button while mining to mine the whole deposit (JoyLStick = press the left stick). None = keyboard only.",
                new AcceptableValueList<string>(ControllerButtons)));
            _alwaysOn = Config.Bind("1 - Vein mining", "Always on", false, "Mine whole deposits without holding the key.");
            _trigger = Config.Bind("1 - Vein mining", "When the deposit breaks", Trigger.WhenFirstPieceBreaks,
                "WhenFirstPieceBreaks: mine one piece as usual, and when it breaks the rest of the deposit breaks with it. OnFirstHit: the whole deposit breaks on your first hit.");
            _rocks = Config.Bind("1 - Vein mining", "Works on", Rocks.OreDepositsOnly,
                "OreDepositsOnly: copper, tin, iron, silver, obsidian, black marble and other ore deposits. AllRocks: every rock you can mine with a pickaxe, big stones too.");
            _extraOres = Config.Bind("1 - Vein mining", "Also counts as ore", "Obsidian, SoftTissue, BlackMarble",
                "Item names (comma separated) that make a rock an ore deposit. Items with \"Ore\" or \"Scrap\" in their name always count.");
            _maxPieces = Config.Bind("1 - Vein mining", "Max pieces", 200, new ConfigDescription("Most extra pieces that break at once.", new AcceptableValueRange<int>(1, 1000)));
            _maxDistance = Config.Bind("1 - Vein mining", "Max distance (m)", 30f, new ConfigDescription("Only pieces up to this many meters from the piece you hit break with it.", new AcceptableValueRange<float>(1f, 100f)));
            _xpWholeVein = Config.Bind("2 - Skill and durability", "XP for the whole deposit", true, "Get Pickaxe XP for every piece, as if you had mined each one yourself. Off = XP only for the hits you made.");
            _xpMultiplier = Config.Bind("2 - Skill and durability", "XP multiplier", 1f, new ConfigDescription("Multiplies the XP for the extra pieces: 1 = the same as mining them by hand.", new AcceptableValueRange<float>(0f, 5f)));
            _durabilityWholeVein = Config.Bind("2 - Skill and durability", "Durability for the whole deposit", false, "Your pickaxe wears down as if you had mined every piece yourself. Off = only the hits you made wear it down.");
            _dropsNearYou = Config.Bind("3 - Drops and effects", "Drops near you", true, "Everything the deposit drops lands at your feet instead of all over the deposit. Works on deposits your game looks after: when you play alone or host, or when you were the first player near the deposit.");
            _effectsEveryPiece = Config.Bind("3 - Drops and effects", "Hit effects for every piece", false, "Hit sounds and damage numbers for every extra piece. Off = only the break effects, quieter and smoother (on deposits your game looks after, as above).");
            _showMessage = Config.Bind("3 - Drops and effects", "Show message", true, "Show \"Vein mined: 23 pieces\" in the top left corner.");
            // Clearing the cache makes each prefab get re-evaluated against the new settings on
            // its next hit.
            _extraOres.SettingChanged += (_, __) => OreCache.Clear();
            _rocks.SettingChanged += (_, __) => OreCache.Clear();
            PatchModuleNamespace();
        }

        private static List<Area> ReadAreas(MineRock5 rock, Collider hitCollider, out int hitIndex)
        {
            hitIndex = -1;
            // LoadHealth is called before the health fields are read. The list is read through
            // IList because its element type is private.
            Mr5LoadHealth.Invoke(rock, null);
            var list = Mr5Areas.GetValue(rock) as System.Collections.IList;
            if (list == null) return null;
            var areas = new List<Area>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                var collider = (Collider)Mr5AreaCollider.GetValue(list[i]);
                // If no collider matches the hit collider, hitIndex stays -1 and Begin returns
                // null.
                if (collider == hitCollider) hitIndex = i;
                areas.Add(new Area { Index = i, Health = (float)Mr5AreaHealth.GetValue(list[i]), Center = collider != null ? collider.bounds.center : rock.transform.position });
            }
            return areas;
        }

        private static List<Area> ReadAreas(MineRock rock, Collider hitCollider, out int hitIndex)
        {
            hitIndex = -1;
            // MineRock has no per-area health field here, so health is read from the network
            // object instead; without a ZDO there is nothing to read and null is returned.
            Collider[] cols = MrAreas.Invoke(rock);
            ZNetView view = MrView.Invoke(rock);
            ZDO zdo = view?.GetZDO();
            if (cols == null || zdo == null) return null;
            float fallback = rock.GetHealth();
            var areas = new List<Area>(cols.Length);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == hitCollider) hitIndex = i;
                // Each area's health is the ZDO float named "Health" plus its index (area 3 reads
                // "Health3"), falling back to rock.GetHealth() when no value is stored.
                areas.Add(new Area { Index = i, Health = zdo.GetFloat("Health" + i, fallback), Center = cols[i] != null ? cols[i].bounds.center : rock.transform.position });
            }
            return areas;
        }

        private static bool KeyHeld()
        {
            // Always-on skips both the key and the controller checks.
            if (_alwaysOn.Value) return true;
            if (UnityInput.Current.GetKey(_key.Value)) return true;
            var button = _controllerButton.Value;
            // An empty value or "None" means keyboard only.
            return !string.IsNullOrEmpty(button) && button != "None" && ZInput.GetButton(button);
        }

        /// <summary>
        /// In OreDepositsOnly mode a rock counts if any of its drop item names contains "Ore" or
        /// "Scrap" (case-sensitive) or matches an entry of the extra list case-insensitively.
        /// Entries are trimmed and blanks ignored.
        /// </summary>
        private static bool WorksOn(GameObject rock, DropTable drops)
        {
            if (_rocks.Value == Rocks.AllRocks) return true;
            string prefab = Utils.GetPrefabName(rock);
            if (OreCache.TryGetValue(prefab, out bool cached)) return cached;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in _extraOres.Value.Split(','))
            {
                if (name.Trim().Length > 0)
                    names.Add(name.Trim());
            }
            if (drops?.m_drops != null)
            {
                foreach (var drop in drops.m_drops)
                {
                    if (drop.m_item == null) continue;
                    string name = drop.m_item.name;
                    if (name.Contains("Ore") || name.Contains("Scrap") || names.Contains(name))
                        cached = true;
                }
            }
            OreCache[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// Returns null, meaning no vein, for a missing or already broken hit area, for zero damage
        /// after resistances, or for too low a tool tier. The hit is cloned so that applying
        /// resistances leaves untouched the HitData the original Damage receives.
        /// </summary>
        private static VeinStart Begin(HitData hit, HitData.DamageModifiers modifiers, int minToolTier,
            List<Area> areas, int hitIndex)
        {
            if (areas == null || hitIndex < 0) return null;
            float hitHealth = areas[hitIndex].Health;
            if (hitHealth <= 0f) return null;
            var hitClone = hit.Clone();
            hitClone.ApplyResistance(modifiers, out _);
            float perSwing = hitClone.GetTotalDamage();
            if (perSwing <= 0f || !hitClone.CheckToolTier(minToolTier)) return null;
            // In WhenFirstPieceBreaks mode only the swing that takes the hit area to zero starts
            // the vein. For health 50 and perSwing 30, 50 - 30 = 20 > 0, so nothing happens; for
            // health 25 it starts.
            if (_trigger.Value == Trigger.WhenFirstPieceBreaks && hitHealth - perSwing > 0f) return null;
            var start = new VeinStart { Areas = areas, HitIndex = hitIndex, PerSwing = perSwing, HitHealth = hitHealth };
            // Arms drop gathering for 3 seconds in a sphere 3 m wider than Max distance around the
            // hit area's center.
            _collectOrigin = areas[hitIndex].Center;
            _collectRadius = _maxDistance.Value + 3f;
            _collectUntil = Time.time + 3f;
            return start;
        }

        private static bool Eligible(HitData hit, ZNetView view)
        {
            if (!_enabled.Value || hit == null || view == null || !view.IsValid()) return false;
            // A radius above zero marks an area hit, so only single-target pickaxe hits made by
            // the local player qualify.
            if (hit.m_hitCollider == null || hit.m_radius > 0f || hit.m_skill != Skills.SkillType.Pickaxes) return false;
            var player = Player.m_localPlayer;
            return player != null && hit.GetAttacker() == player && KeyHeld();
        }

        /// <summary>
        /// Runs after the original Damage has already applied the player's own hit, but it works
        /// from the pre-hit snapshot. That is why the hit area is skipped in WhenFirstPieceBreaks
        /// mode (the original already broke it) and included in OnFirstHit mode.
        /// </summary>
        private static void Finish(MonoBehaviour rock, ZNetView view, string rpc, HitData hit, VeinStart start)
        {
            if (!view.IsValid()) return;
            var origin = start.Areas[start.HitIndex].Center;
            float range = _maxDistance.Value;
            var others = new List<Area>();
            foreach (var area in start.Areas)
            {
                if (area.Health <= 0f) continue;
                if (area.Index == start.HitIndex && _trigger.Value == Trigger.WhenFirstPieceBreaks) continue;
                if (Vector3.Distance(area.Center, origin) <= range) others.Add(area);
            }
            // With nothing to break, the drop window is closed so later drops are left where they
            // fall.
            if (others.Count == 0) { _collectUntil = 0f; return; }
            // Nearest first, so the cap keeps the pieces closest to the hit area.
            others.Sort((a, b) => Vector3.Distance(a.Center, origin).CompareTo(Vector3.Distance(b.Center, origin)));
            // In OnFirstHit mode the hit area itself is in the list (normally first, at distance
            // 0), so one extra slot keeps Max pieces extra pieces.
            int cap = _maxPieces.Value + (_trigger.Value == Trigger.OnFirstHit ? 1 : 0);
            if (others.Count > cap) others.RemoveRange(cap, others.Count - cap);
            int swings = 0;
            int pieces = 0;
            // Quieting and deferred support checks apply only where this client owns the rock.
            _veinHits = view.IsOwner();
            try
            {
                foreach (var area in others)
                {
                    if (!view.IsValid()) break;
                    var clone = hit.Clone();
                    clone.m_point = area.Center;
                    clone.m_radius = 0f;
                    clone.m_pushForce = 0f;
                    // Scales the clone so it deals about 5% more than the area's health after the
                    // same resistances. For health 100 and perSwing 40 the factor is 100 / 40 *
                    // 1.05 + 0.01 = 2.635, so 40 becomes 105.4.
                    clone.m_damage.Modify(area.Health / start.PerSwing * 1.05f + 0.01f);
                    view.InvokeRPC(rpc, clone, area.Index);
                    // Hand swings the area would have needed. Health 100 and perSwing 40 gives
                    // ceil(2.499) = 3. The 0.001 keeps exact multiples from rounding up: 80 / 40
                    // gives ceil(1.999) = 2.
                    int n = Mathf.Max(1, Mathf.CeilToInt(area.Health / start.PerSwing - 0.001f));
                    // The player's real swing on the hit area is already counted by the game, so
                    // it is removed here; one-swing health gives 1 - 1 = 0.
                    if (area.Index == start.HitIndex) n--;
                    swings += n;
                    if (area.Index != start.HitIndex) pieces++;
                }
            }
            finally { _veinHits = false; }
            // One support check after the burst replaces the checks that OneSupportCheck skipped
            // during it.
            if (rock is MineRock5 && view.IsValid() && view.IsOwner())
                Mr5CheckSupport.Invoke(rock, null);
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (_xpWholeVein.Value && _xpMultiplier.Value > 0f && swings > 0)
            {
                float amount = hit.m_skillRaiseAmount * _xpMultiplier.Value;
                // RaiseSkill is called once per counted swing, each with the hit's raise amount
                // times the multiplier, up to 20000 calls.
                for (int i = 0; i < Mathf.Min(swings, 20000); i++)
                    player.RaiseSkill(hit.m_skill, amount);
            }
            if (_durabilityWholeVein.Value && swings > 0)
            {
                var tool = player.GetCurrentWeapon();
                if (tool != null && tool.m_shared.m_useDurability)
                    tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate * swings);
            }
            if (_showMessage.Value && pieces > 0)
                player.Message(MessageHud.MessageType.TopLeft, $"Vein mined: {pieces + 1} pieces");
        }

        /// <summary>
        /// Prefix snapshots area health before the original applies the player's hit; Postfix then
        /// sends the rest of the vein through the MineRock5 damage RPC.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class MineRock5Damage
        {
            private static void Prefix(MineRock5 __instance, HitData hit, out VeinStart __state)
            {
                __state = null;
                if (!Eligible(hit, Mr5View(__instance)) || !WorksOn(__instance.gameObject, __instance.m_dropItems)) return;
                var areas = ReadAreas(__instance, hit.m_hitCollider, out int hitIndex);
                __state = Begin(hit, __instance.m_damageModifiers, __instance.m_minToolTier, areas, hitIndex);
            }

            private static void Postfix(MineRock5 __instance, HitData hit, VeinStart __state)
            {
                if (__state != null) Finish(__instance, Mr5View(__instance), "RPC_Damage", hit, __state);
            }
        }

        /// <summary>
        /// Same flow for MineRock, whose per-area RPC is named "Hit" and takes the area index.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class MineRockDamage
        {
            private static void Prefix(MineRock __instance, HitData hit, out VeinStart __state)
            {
                __state = null;
                if (!Eligible(hit, MrView(__instance)) || !WorksOn(__instance.gameObject, __instance.m_dropItems)) return;
                var areas = ReadAreas(__instance, hit.m_hitCollider, out int hitIndex);
                __state = Begin(hit, __instance.m_damageModifiers, __instance.m_minToolTier, areas, hitIndex);
            }

            private static void Postfix(MineRock __instance, HitData hit, VeinStart __state)
            {
                if (__state != null) Finish(__instance, MrView(__instance), "Hit", hit, __state);
            }
        }

        /// <summary>
        /// During a burst the hit effect is swapped for an empty EffectList and restored
        /// afterwards. __state is non-null only when a swap happened, so the Postfix restores only
        /// what its own Prefix replaced.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static class QuietMineRock5
        {
            private static void Prefix(MineRock5 __instance, out EffectList __state)
            {
                __state = null;
                if (!_veinHits || _effectsEveryPiece.Value) return;
                __state = __instance.m_hitEffect;
                __instance.m_hitEffect = NoEffect;
            }

            private static void Postfix(MineRock5 __instance, EffectList __state)
            {
                if (__state != null) __instance.m_hitEffect = __state;
            }
        }

        /// <summary>
        /// The MineRock counterpart patches the RPC handler, since that is where the area hit is
        /// applied.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class QuietMineRock
        {
            private static void Prefix(MineRock __instance, out EffectList __state)
            {
                __state = null;
                if (!_veinHits || _effectsEveryPiece.Value) return;
                __state = __instance.m_hitEffect;
                __instance.m_hitEffect = NoEffect;
            }

            private static void Postfix(MineRock __instance, EffectList __state)
            {
                if (__state != null) __instance.m_hitEffect = __state;
            }
        }

        /// <summary>
        /// Moves newly spawned, locally owned drops that appear inside the armed sphere before the
        /// deadline to a random spot within 0.5 m of the player and 0.7 m up. Drops owned by
        /// another client are left alone.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class GatherDrops
        {
            private static void Postfix(ItemDrop __instance)
            {
                if (_collectUntil <= 0f || Time.time > _collectUntil || !_dropsNearYou.Value) return;
                var player = Player.m_localPlayer;
                if (player == null || (__instance.transform.position - _collectOrigin).sqrMagnitude > _collectRadius * _collectRadius)
                    return;
                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                var spot = player.transform.position + new Vector3(offset.x, 0.7f, offset.y);
                __instance.transform.position = spot;
                // Both the Rigidbody position and the transform are set, and velocity is zeroed,
                // so the item stays put instead of keeping its spawn momentum.
                var body = __instance.GetComponent<Rigidbody>();
                if (body == null) return;
                body.position = spot;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Targets every public instance ShowText overload on DamageText. Returning false skips the
        /// damage number during a burst unless effects for every piece are on.
        /// </summary>
        [HarmonyPatch]
        private static class QuietDamageText
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var method in typeof(DamageText).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (method.Name == "ShowText")
                        yield return method;
                }
            }

            private static bool Prefix() => !_veinHits || _effectsEveryPiece.Value;
        }

        [HarmonyPatch(typeof(MineRock5), "CheckSupport")]
        private static class OneSupportCheck
        {
            /// <summary>
            /// Returning false skips the original CheckSupport whenever the burst flag is set.
            /// </summary>
            private static bool Prefix() => !_veinHits;
        }
    }
}
