/*
 * Delays the world autosave, once it is due, until the local player has a quiet moment, and forces
 * it anyway once a set maximum delay has passed. Update keeps a running count of how long the
 * player has stood still. The prefix on Game.UpdateSaving advances the save timer itself and asks
 * QuietMoment whether to save now. QuietMoment says no whenever any creature targets the player,
 * and yes for open menus, sitting, bed, attachment off a ship, or enough stillness.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmartSave
{
    [BepInDependency(FentetorCore.FentetorModule.Guid)]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorCore.FentetorModule
    {
        public const string Guid = "fentetor.valheim.smartsave";
        public const string Name = "Fentetor's Smart Save";
        public const string Version = "1.0.1";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _message;
        private static ConfigEntry<int> _interval;
        private static ConfigEntry<int> _maxDelay;
        private static ConfigEntry<float> _stillSeconds;

        // seconds the local player has been standing still
        private static float _stillTime;

        /// <summary>
        /// The entries are bound before PatchModule because the prefix reads _interval and _enabled
        /// with no null checks.
        /// </summary>
        private void Awake()
        {
            _enabled = Config.Bind("General", "Wait for a quiet moment", true,
                "When the autosave is due, wait until you are not fighting, running or sailing. Off = save on the dot, like normal.");
            // The 5 to 120 minute range becomes 300 to 7200 seconds in Game.m_saveInterval.
            _interval = Config.Bind("General", "Save every (minutes)", 30,
                new ConfigDescription("How often the world is saved. Normal is 30.",
                    new AcceptableValueRange<int>(5, 120)));
            _maxDelay = Config.Bind("General", "Wait at most (minutes)", 5,
                new ConfigDescription("If no quiet moment comes, save anyway after this long, so no progress is at risk.",
                    new AcceptableValueRange<int>(1, 30)));
            _stillSeconds = Config.Bind("General", "Standing still counts after (s)", 3f,
                new ConfigDescription("Standing still this long (with no creature chasing you) counts as a quiet moment.",
                    new AcceptableValueRange<float>(1f, 30f)));
            _message = Config.Bind("General", "Show save message", true,
                "Show \"Autosaving...\" in the top left corner when the autosave starts.");
            PatchModule(typeof(Plugin));
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            // Without a local player the count restarts, so stillness never carries over to the
            // next player object.
            if (player == null) { _stillTime = 0f; return; }
            // Squared speed below 0.04 means slower than 0.2 per second, and the comparison needs
            // no square root.
            bool still = player.GetVelocity().sqrMagnitude < 0.04f && !player.InAttack()
                         && player.GetControlledShip() == null;
            // Any frame of movement, attacking or steering resets the count, so only unbroken
            // stillness adds up. Unscaled time keeps it independent of the game's time scale.
            _stillTime = still ? _stillTime + Time.unscaledDeltaTime : 0f;
        }

        // The same checks as Game.UpdateSaving, then the quiet-moment hold and the overdue
        // cap before anything is saved. Skipping this also skips the game's own clock, so
        // a deferred round re-checks every frame until the moment comes.
        [HarmonyPatch(typeof(Game), nameof(Game.UpdateSaving))]
        [HarmonyPrefix]
        private static bool UpdateSaving(Game __instance, float dt)
        {
            // This is written every frame, even when disabled, so the chosen interval also drives
            // the game's own routine when it runs.
            Game.m_saveInterval = _interval.Value * 60f;
            if (!_enabled.Value) return true;
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.Client | SaveSystemSessionFlags.InMemory))
                return false;
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.WorldLoad | SaveSystemSessionFlags.WaitingForResetCheck))
                return false;
            // The timer keeps growing while the save is deferred, so overdue is the number of
            // seconds past the due time.
            __instance.m_saveTimer += dt;
            float overdue = __instance.m_saveTimer - Game.m_saveInterval;
            if (overdue <= 0f) return false;
            // With a 30 minute interval and a 5 minute cap: at a timer of 1900 s, overdue is 100
            // and the save waits for quiet; at an overdue of 300 it saves regardless.
            if (!QuietMoment() && overdue < _maxDelay.Value * 60f) return false;
            if (ZNet.instance == null) return false;
            // The timer is pulled back by 300 s, so an overdue of 10 becomes -290 and the next
            // attempt comes about 290 s later.
            if (!ZNet.instance.EnoughDiskSpaceAvailable(out _)) { __instance.m_saveTimer -= 300f; return false; }
            // The timer is reset before saving, so the next frame does not see the save as overdue
            // again.
            __instance.m_saveTimer = 0f;
            if (_message.Value) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Autosaving...", 0, null);
            __instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(false, true, true);
            return false;
        }

        private static bool QuietMoment()
        {
            var player = Player.m_localPlayer;
            if (player == null) return true;
            // The chase check comes first, so an open menu does not count as quiet while something
            // is hunting the player.
            if (BeingChased(player)) return false;
            if (InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible()
                || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large))
                return true;
            // && binds tighter than ||, so only attachment needs the player not to be steering a
            // ship; sitting and bed count as they are.
            if (player.IsSitting() || player.InBed() || player.IsAttached() && player.GetControlledShip() == null)
                return true;
            return _stillTime >= _stillSeconds.Value;
        }

        private static bool BeingChased(Player player)
        {
            // Every AI instance is scanned, but only on frames where the save is overdue, because
            // the prefix returns before calling QuietMoment until then.
            foreach (var ai in BaseAI.BaseAIInstances)
                if (ai != null && ai.GetTargetCreature() == player) return true;
            return false;
        }
    }
}
