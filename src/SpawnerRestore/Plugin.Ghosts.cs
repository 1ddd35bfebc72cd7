/*
 * Remembers spawners as they break, shows a see-through ghost where each one stood near the local
 * player, and lets the player pay to put it back. A Harmony prefix on Destructible.Destroy stores
 * each breaking spawner's prefab, position, rotation and scale as a versioned byte array on its
 * zone's control object. Refresh runs from the plugin's Update. It gathers those records, plus the
 * spawners that nearby places and dungeons roll. It then filters them by distance, by how long
 * their zone has been loaded and by spawners still standing, and keeps the Ghosts dictionary,
 * keyed by Key, in step with the result. MakeGhost builds an inert copy carrying a trigger box
 * with a RuinHover, while HoverText and Restore give the label and the paid restore for a ruin.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using FentetorCore;
namespace SpawnerRestore
{
    public partial class Plugin
    {
        /// <summary>
        /// A prefix runs before the original method, so the spawner's ZNetView, ZDO and transform
        /// can still be read here.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Destroy", typeof(HitData))]
        [HarmonyPrefix]
        private static void Breaking(Destructible __instance)
        {
            // Every exception is logged and swallowed here, so a failure to remember the spawner
            // never stops the destruction itself.
            try
            {
                if (!IsSpawner(__instance)) return;
                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                var t = __instance.transform;
                var ruin = new Ruin { Prefab = view.GetZDO().GetPrefab(), Pos = t.position, Rot = t.rotation, Scale = t.localScale };
                var zone = ZoneSystem.GetZone(ruin.Pos);
                var ctrl = ZoneCtrl(zone);
                if (ctrl == null) { Log?.LogWarning($"{__instance.name} at {ruin.Pos:F0} broke, but its zone has no control object: no ghost for it."); return; }
                var list = Read(ctrl);
                // A record of the same prefab within 0.5 m means this spawner is already
                // remembered, so nothing is written twice.
                foreach (var r in list) if (r.Prefab == ruin.Prefab && Vector3.Distance(r.Pos, ruin.Pos) < 0.5f) return;
                list.Add(ruin);
                Write(ctrl, list);
                Log?.LogInfo(string.Format("{0} at {1:F1} broke: remembered for a ghost.", __instance.name, ruin.Pos));
            }
            catch (Exception e) { Log?.LogWarning("Remembering a broken spawner: " + e.Message); }
        }


        /// <summary>
        /// The same test ReadPrefabs applies to prefabs: a SpawnArea anywhere below it, inactive
        /// children included, and a name that neither contains "_event" nor starts with
        /// "EvilHeart". Both places must change together.
        /// </summary>
        private static bool IsSpawner(Destructible d)
        {
            if (d == null) return false;
            if (d.GetComponentInChildren<SpawnArea>(true) == null) return false;
            if (d.name.Contains("_event")) return false;
            if (d.name.StartsWith("EvilHeart")) return false;
            return true;
        }

        // The zone's own object; its position tells which zone it is.
        private static ZDO ZoneCtrl(Vector2s zone)
        {
            // Returns null while the world is not up, and Breaking then keeps no record.
            if (ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return null;
            // The hash is worked out here on first use, in case this runs before ReadPrefabs has
            // set it.
            if (_zoneCtrlHash == 0) _zoneCtrlHash = ZoneSystem.instance.m_zoneCtrlPrefab.name.GetStableHashCode();
            var nearby = new List<ZDO>();
            // The sector search also returns the control objects of neighbouring zones, so the
            // loop below keeps only the one whose own position falls in this zone.
            ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), nearby, null);
            foreach (var zdo in nearby)
                if (zdo != null && zdo.GetPrefab() == _zoneCtrlHash &&
                    ZoneSystem.GetZone(zdo.GetPosition()).Equals(zone)) return zdo;
            return null;
        }

        // The memory in a zone's object: a version and the list, so a change of shape means the old memory is dropped rather than misread.
        private static List<Ruin> Read(ZDO zone)
        {
            var list = new List<Ruin>();
            // A missing or empty array means nothing has been remembered in this zone yet.
            var raw = zone.GetByteArray(RuinsKey, null);
            if (raw == null || raw.Length == 0) return list;
            var pkg = new ZPackage(raw);
            // The layout is int version (1), int count, then per ruin an int prefab, a Vector3
            // position, a Quaternion rotation and a Vector3 scale. Any other version yields an
            // empty list.
            if (pkg.ReadInt() != 1) return list;
            var count = pkg.ReadInt();
            // Each ruin read here is marked Recorded with the object it came from, which lets
            // Restore take it out again later.
            for (var i = 0; i < count; i++)
                list.Add(new Ruin { Prefab = pkg.ReadInt(), Pos = pkg.ReadVector3(), Rot = pkg.ReadQuaternion(), Scale = pkg.ReadVector3(), Recorded = true, RecordedIn = zone });
            return list;
        }
        /// <summary>
        /// Write replaces the whole list, so callers read, change and write back, as Breaking and
        /// Restore do.
        /// </summary>
        private static void Write(ZDO zone, List<Ruin> list)
        {
            // Only the owner may write, or the server refuses it.
            if (!zone.IsOwner())
            {
                // With a loaded instance, ownership is claimed through its view; otherwise this
                // session is made owner on the ZDO directly.
                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zone) : null;
                if (view != null) view.ClaimOwnership();
                else zone.SetOwner(ZDOMan.GetSessionID());
            }
            var pkg = new ZPackage();
            // The layout written here must match Read's version and field order exactly.
            pkg.Write(1);
            pkg.Write(list.Count);
            foreach (var r in list) { pkg.Write(r.Prefab); pkg.Write(r.Pos); pkg.Write(r.Rot); pkg.Write(r.Scale); }
            zone.Set(RuinsKey, pkg.GetArray());
        }
        /// <summary>
        /// Called at most once per second from Update. It rebuilds the set of wanted ghosts from
        /// scratch each time and then adds or removes ghosts to match.
        /// </summary>
        private static void Refresh()
        {
            var local = Player.m_localPlayer;
            // With the world gone, the ghosts and every cache are dropped.
            if (ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNet.instance == null) { RemoveGhosts(); Forget(); return; }
            // When ghosts are switched off or there is no local player, the ghosts go but the
            // caches stay.
            if (!_ghosts.Value || local == null) { RemoveGhosts(); return; }
            // A world reload shuffles the prefabs.
            if (_scene != ZNetScene.instance)
            {
                // The old ghosts go first, then Forget clears the caches and _scene, and only then
                // are the new scene and its prefabs read.
                RemoveGhosts();
                Forget();
                _scene = ZNetScene.instance;
                ReadPrefabs();
            }

            var pos = local.transform.position;
            var range = _distance.Value;
            Near.Clear();
            // Near is reused between calls and cleared first; it receives the objects in the
            // sectors around the player's zone.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), ZNet.instance.GetSyncedSimulationDistance(), Near, null);
            var standing = new List<ZDO>();
            var ruins = new List<Ruin>();
            foreach (var zdo in Near)
            {
                if (zdo == null) continue;
                var prefab = zdo.GetPrefab();
                // The margins (a zone size, 80 m, 150 m) only decide which sources are read. Each
                // ruin is then held to the range itself below.
                if (Spawners.Contains(prefab)) standing.Add(zdo);
                else if (prefab == _zoneCtrlHash) { if (Utils.DistanceXZ(zdo.GetPosition(), pos) < range + ZoneSystem.c_ZoneSize) ruins.AddRange(Read(zdo)); }
                else if (_oldOnes.Value && prefab == _proxyHash) { if (Utils.DistanceXZ(zdo.GetPosition(), pos) < range + 80) ruins.AddRange(AtPlace(zdo)); }
                else if (_oldOnes.Value && Dungeons.Contains(prefab)) { if (Utils.DistanceXZ(zdo.GetPosition(), pos) < range + 150) ruins.AddRange(InDungeon(zdo)); }
            }
            var wanted = new Dictionary<string, Ruin>();
            foreach (var ruin in ruins)
            {
                // A 3D distance check, so ruins far above or below the player drop out too.
                if (Vector3.Distance(pos, ruin.Pos) > range) continue;
                // A zone is trusted only once it has been loaded for 3 seconds: before that, its standing spawners may not have come in yet.
                var zone = ZoneSystem.GetZone(ruin.Pos);
                // An unloaded zone loses its timestamp, so its 3-second wait starts over when it
                // loads again.
                if (!ZoneSystem.instance.IsZoneLoaded(ruin.Pos)) { ZoneSeen.Remove(zone); continue; }
                if (!ZoneSeen.TryGetValue(zone, out var seen)) ZoneSeen[zone] = seen = Time.time;
                // A zone first seen loaded at t = 10 is skipped by the refreshes at 11 and 12 and
                // first used at 13 or later.
                if (Time.time - seen < 3f) continue;
                // A spawner still standing there means no ghost. This also drops the rolled
                // spawners that were never broken.
                if (Standing(standing, ruin)) continue;
                // Positions are rounded to the metre: prefab 123 at (10.4, 3.6, -7.7) gives
                // "123:10:4:-8".
                var key = Key(ruin);
                // Once a recorded ruin holds a key, no entry replaces it, so Restore can later
                // clear that record. A rolled entry is replaced by any later one with the same
                // key.
                if (!wanted.TryGetValue(key, out var shown) || !shown.Recorded) wanted[key] = ruin;
            }
            // Ghosts no longer wanted, or whose object is gone.
            var stale = new List<string>();
            // Keys are collected first and removed afterwards, because RemoveGhost changes the
            // dictionary.
            foreach (var entry in Ghosts)
                if (!wanted.ContainsKey(entry.Key) || entry.Value.Root == null) stale.Add(entry.Key);
            foreach (var key in stale) RemoveGhost(key);

            // When MakeGhost returns null because the prefab is unknown, no entry is kept, and the
            // next Refresh tries again.
            foreach (var entry in wanted)
            {
                // Known ghosts get the fresh ruin; new ones are made.
                if (Ghosts.TryGetValue(entry.Key, out var existing)) { existing.Ruin = entry.Value; var rh = existing.Root.GetComponentInChildren<RuinHover>(); if (rh != null) rh.Ruin = entry.Value; }
                else { var ghost = MakeGhost(entry.Value); if (ghost != null) Ghosts[entry.Key] = ghost; }
            }
        }

        // A ruin's key: its prefab and its position to the metre.
        private static string Key(Ruin r) => string.Format("{0}:{1}:{2}:{3}", r.Prefab, Mathf.RoundToInt(r.Pos.x), Mathf.RoundToInt(r.Pos.y), Mathf.RoundToInt(r.Pos.z));

        // Whether a spawner of the same kind stands within 1.5 m of where the ruin was.
        private static bool Standing(List<ZDO> standing, Ruin ruin)
        {
            // The 1.5 m tolerance is looser than the 0.5 m used to match records, to allow for a
            // spawner put back slightly off.
            foreach (var zdo in standing)
                if (zdo.GetPrefab() == ruin.Prefab && Vector3.Distance(zdo.GetPosition(), ruin.Pos) < 1.5f) return true;
            return false;
        }

        // The spawners a place's or a dungeon's own roll puts there. Cached per session.
        private static List<Ruin> AtPlace(ZDO proxy)
        {
            // Results are cached per proxy id, including empty ones and those from a failed roll,
            // so the roll runs once per session and not every second.
            if (PlaceCache.TryGetValue(proxy.m_uid, out var cached)) return cached;
            try
            {
                cached = Rolls.AtPlace(proxy, Spawners);
                if (cached.Count > 0) Log?.LogInfo(string.Format("Place at {0:F0}: {1} spawners in its roll.", proxy.GetPosition(), cached.Count));
            }
            catch (Exception e) { cached = new List<Ruin>(); Log?.LogWarning(string.Format("Place at {0:F0}: its roll failed ({1}); no ghosts there.", proxy.GetPosition(), e.Message)); }
            PlaceCache[proxy.m_uid] = cached;
            return cached;
        }
        private static List<Ruin> InDungeon(ZDO zdo)
        {
            // When the dungeon's instance is not loaded or has no DungeonGenerator, an empty list
            // is returned without caching, so a later Refresh tries again.
            if (DungeonCache.TryGetValue(zdo.m_uid, out var cached)) return cached;
            var view = ZNetScene.instance.FindInstance(zdo);
            var gen = view != null ? view.GetComponent<DungeonGenerator>() : null;
            if (gen == null) return new List<Ruin>();
            try
            {
                cached = Rolls.InDungeon(gen, zdo, Spawners);
                if (cached.Count > 0) Log?.LogInfo(string.Format("Dungeon at {0:F0}: {1} spawners in its rooms' rolls.", zdo.GetPosition(), cached.Count));
            }
            catch (Exception e) { cached = new List<Ruin>(); Log?.LogWarning(string.Format("Dungeon at {0:F0}: its roll failed ({1}); no ghosts there.", zdo.GetPosition(), e.Message)); }
            DungeonCache[zdo.m_uid] = cached;
            return cached;
        }
        private static Ghost? MakeGhost(Ruin ruin)
        {
            // An unknown prefab hash yields no ghost.
            var prefab = ZNetScene.instance.GetPrefab(ruin.Prefab);
            if (prefab == null) return null;
            var root = new GameObject("FentetorSpawnerGhost");
            root.transform.position = ruin.Pos;
            GameObject look;
            // The flag is raised only around Instantiate and lowered in finally, even if
            // Instantiate throws, so other instantiations are not affected.
            ZNetView.m_forceDisableInit = true;
            try { look = UnityEngine.Object.Instantiate(prefab, ruin.Pos, ruin.Rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            // The world position is kept on parenting. The root is unscaled, so the local scale
            // set next is the ruin's world scale.
            look.transform.SetParent(root.transform, true);
            look.transform.localScale = ruin.Scale;
            // Everything that could act or collide goes. Scripts first, the last ones first.
            var scripts = look.GetComponentsInChildren<MonoBehaviour>(true);
            // DestroyImmediate removes the components at once, so nothing runs a frame and the
            // lookups below no longer see them.
            for (var i = scripts.Length - 1; i >= 0; i--)
                if (scripts[i] != null) UnityEngine.Object.DestroyImmediate(scripts[i]);
            foreach (var joint in look.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach (var rigidbody in look.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rigidbody);
            foreach (var collider in look.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var light in look.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(light);
            // Sounds go, particles are switched off.
            foreach (var c in look.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // The types are matched by name as strings.
                var type = c.GetType().Name;
                if (type == "AudioSource") UnityEngine.Object.DestroyImmediate(c);
                else if (type == "ParticleSystem") c.gameObject.SetActive(false);
            }
            var ghost = LayerMask.NameToLayer("ghost");
            foreach (var t in look.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghost;
            SeeThrough(root, look);
            // The part to point at: a trigger box over the look's bounds.
            var bounds = new Bounds(ruin.Pos + Vector3.up, Vector3.zero);
            var any = false;
            foreach (var r in look.GetComponentsInChildren<Renderer>())
            {
                // Only renderers on active objects are listed, and disabled or particle renderers
                // are skipped, so the box fits the visible body.
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (!any) bounds = r.bounds; else bounds.Encapsulate(r.bounds);
                any = true;
            }
            var hover = new GameObject("Hover");
            hover.transform.SetParent(root.transform, false);
            hover.transform.position = bounds.center;
            hover.transform.rotation = Quaternion.identity;
            var hitLayer = LayerMask.NameToLayer("character_ghost");
            // Falls back to "piece_nonsolid" when the game has no "character_ghost" layer.
            hover.layer = hitLayer >= 0 ? hitLayer : LayerMask.NameToLayer("piece_nonsolid");
            var box = hover.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // Each side is at least 1 m: bounds of 0.4 × 2 × 0.6 give a box of 1 × 2 × 1. The
            // rotation is identity because renderer bounds are world-axis aligned.
            box.size = Vector3.Max(bounds.size, new Vector3(1, 1, 1));
            hover.AddComponent<RuinHover>().Ruin = ruin;
            return new Ghost { Ruin = ruin, Root = root, Look = look };
        }
        // The renderers get see-through copies of their materials, keeping their textures, pulsed by GhostPulse.
        private static void SeeThrough(GameObject root, GameObject look)
        {
            // Without the shader, only a tint.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                // This fallback changes only the emission colour; the materials stay opaque.
                if (MaterialMan.instance != null) MaterialMan.instance.SetValue(look, ShaderProps._EmissionColor, Tint);
                return;
            }
            // GhostPulse sits on the root, so destroying the root also destroys the material
            // copies listed in it.
            var pulse = root.AddComponent<GhostPulse>();
            foreach (var renderer in look.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // One new material is made per slot, so the renderer keeps the same number of
                // submeshes and materials.
                var originals = renderer.sharedMaterials;
                var materials = new Material[originals.Length];
                for (var i = 0; i < originals.Length; i++)
                {
                    var material = new Material(shader);
                    // 3000 is the start of Unity's transparent render queue, so the ghost draws
                    // after opaque geometry.
                    material.renderQueue = 3000;
                    var original = originals[i];
                    if (original != null && original.HasProperty("_MainTex") && original.mainTexture != null)
                    {
                        material.mainTexture = original.mainTexture;
                        material.mainTextureScale = original.mainTextureScale;
                        material.mainTextureOffset = original.mainTextureOffset;
                    }
                    materials[i] = material;
                    pulse.Materials.Add(material);
                }
                renderer.sharedMaterials = materials;
            }
            // Sets the starting colour at once, before GhostPulse's first Update.
            pulse.Apply(0);
        }
        private static void RemoveGhost(string key)
        {
            // An unknown key does nothing. The entry leaves the dictionary before its root is
            // destroyed at the end of the frame.
            if (!Ghosts.TryGetValue(key, out var ghost)) return;
            Ghosts.Remove(key);
            if (ghost.Root != null) UnityEngine.Object.Destroy(ghost.Root);
        }
        private static void RemoveGhosts()
        {
            // The keys are copied first, because RemoveGhost removes entries while they are being
            // walked.
            foreach (var key in new List<string>(Ghosts.Keys)) RemoveGhost(key);
        }

        // The cost table's value for the biome at the spawner's own spot; the meadows' for any other biome.
        internal static int Cost(Ruin ruin)
        {
            // With no world generator the cost is 0, which HoverText shows as free and Restore
            // charges nothing for.
            if (WorldGenerator.instance == null) return 0;
            var index = Array.IndexOf(Biomes, WorldGenerator.instance.GetBiome(ruin.Pos.x, ruin.Pos.z));
            // A biome missing from the table (IndexOf gives -1) costs what the Meadows do, 25 by
            // default.
            return index >= 0 ? Costs[index].Value : Costs[0].Value;
        }
        private static bool Free(Player player) => player != null && player.NoCostCheat();
        internal static string HoverText(Ruin ruin)
        {
            var player = Player.m_localPlayer;
            var cost = Cost(ruin);
            // A cost of 150 reads "150 coins"; a cost of 0 or no-cost mode reads "free".
            var price = cost <= 0 || Free(player) ? "free" : cost + " coins";
            var label = NameOf(ruin.Prefab) + " (destroyed)\n[<color=yellow><b>$KEY_Use</b></color>] Restore (" + price + ")";
            if (cost > 0 && !Free(player) && player != null)
            {
                var coins = player.GetInventory().CountItems("$item_coins");
                // The shortfall line appears only when the player holds fewer coins than the cost.
                if (coins < cost) label += "\n<color=#ff6060>You have " + coins + " coins</color>";
            }
            return Localization.instance.Localize(label);
        }
        // Pays the coins and puts the spawner back where it stood, with its rotation, and its scale where that differs from the prefab's.
        internal static bool Restore(Ruin ruin, Player player)
        {
            if (player == null || ZNetScene.instance == null) return false;
            var prefab = ZNetScene.instance.GetPrefab(ruin.Prefab);
            if (prefab == null) return false;
            var nice = NameOf(ruin.Prefab);
            // In no-cost mode nothing is charged, and the message below then shows no price.
            var cost = Free(player) ? 0 : Cost(ruin);
            if (cost > 0)
            {
                var coins = player.GetInventory().CountItems("$item_coins");
                if (coins < cost)
                {
                    player.Message(MessageHud.MessageType.Center, string.Format("Restoring the {0} costs {1} coins (you have {2})", nice.ToLowerInvariant(), cost, coins));
                    return false;
                }
                // Coins are taken only after the count check, so a refused restore never charges.
                player.GetInventory().RemoveItem("$item_coins", cost);
            }
            var go = UnityEngine.Object.Instantiate(prefab, ruin.Pos, ruin.Rot);
            var view = go.GetComponent<ZNetView>();
            // Only a scale that differs from the prefab's by more than 0.01 in length (0.0001
            // squared) is set on the view.
            if (view != null && (ruin.Scale - prefab.transform.localScale).sqrMagnitude > 0.0001f) view.SetLocalScale(ruin.Scale);
            // The spawner's own spawn effect.
            var area = go.GetComponentInChildren<SpawnArea>();
            if (area != null) area.m_spawnEffects.Create(ruin.Pos, ruin.Rot);
            // A remembered ruin leaves the memory; a place's or dungeon's roll has none to mend.
            if (ruin.Recorded && ruin.RecordedIn != null && ruin.RecordedIn.IsValid())
            {
                var list = Read(ruin.RecordedIn);
                list.RemoveAll(r => r.Prefab == ruin.Prefab && Vector3.Distance(r.Pos, ruin.Pos) < 0.5f);
                Write(ruin.RecordedIn, list);
            }
            // The ghost goes at once, without waiting for the next Refresh.
            RemoveGhost(Key(ruin));
            player.Message(MessageHud.MessageType.Center, cost > 0 ? string.Format("{0} restored (-{1} coins)", nice, cost) : nice + " restored");
            Log?.LogInfo(string.Format("{0} restored at {1:F1} for {2} coins.", prefab.name, ruin.Pos, cost));
            return true;
        }
    }
}
