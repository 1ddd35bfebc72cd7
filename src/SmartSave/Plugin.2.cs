namespace SmartSave
{
    using BepInEx.Configuration;

    using FentetorCore;

    using HarmonyLib;

    using UnityEngine;

    /// <summary>Waits for a quiet moment before the autosave, so it does not stutter in the middle of a fight.</summary>
    public class Plugin : FentetorModule
    {
        /// <summary>BepInEx plugin GUID.</summary>
        public const string Guid = "fentetor.valheim.smartsave";

        /// <summary>Display name.</summary>
        public const string Name = "Fentetor's Smart Save";

        /// <summary>Version.</summary>
        public const string Version = "1.0.1";

        /// <summary>Turns the waiting on.</summary>
        private static ConfigEntry<bool> _enabled;

        /// <summary>Shows a message when it saves.</summary>
        private static ConfigEntry<bool> _message;

        /// <summary>How often it saves at all.</summary>
        private static ConfigEntry<int> _interval;

        /// <summary>How long it waits for a quiet moment before saving anyway.</summary>
        private static ConfigEntry<int> _maxDelay;

        /// <summary>How long standing still must last to count as a quiet moment.</summary>
        private static ConfigEntry<float> _stillSeconds;

        /// <summary>How long the controlled player has been standing still.</summary>
        private static float _stillTime;

        /// <inheritdoc />
        private void Awake()
        {
            _enabled = this.Config.Bind("General", "Wait for a quiet moment", true, "When the autosave is due, wait until you are not fighting, running or sailing. Off = save on the dot, like normal.");
            _interval = this.Config.Bind("General", "Save every (minutes)", 30, new ConfigDescription("How often the world is saved. Normal is 30.", new AcceptableValueRange<int>(5, 120)));
            _maxDelay = this.Config.Bind("General", "Wait at most (minutes)", 5, new ConfigDescription("If no quiet moment comes, save anyway after this long, so no progress is at risk.", new AcceptableValueRange<int>(1, 30)));
            _stillSeconds = this.Config.Bind("General", "Standing still counts after (s)", 3f, new ConfigDescription("Standing still this long (with no creature chasing you) counts as a quiet moment.", new AcceptableValueRange<float>(1f, 30f)));
            _message = this.Config.Bind("General", "Show save message", true, "Show \"Autosaving...\" in the top left corner when the autosave starts.");

            this.PatchModule(typeof(Plugin));
        }

        /// <inheritdoc />
        private void Update()
        {
            var player = Player.m_localPlayer;

            if (player == null)
            {
                _stillTime = 0f;
                return;
            }

            // 0.04 is a speed of 0.2 squared, so anything slower than 0.2 units per second counts
            // as standing still.
            var still = player.GetVelocity().sqrMagnitude < 0.04f && !player.InAttack() && player.GetControlledShip() == null;

            // Unscaled time, so pausing or slowing the game does not change how long standing
            // still has lasted.
            _stillTime = still ? _stillTime + Time.unscaledDeltaTime : 0f;
        }

        /// <summary>Does the autosave, or waits for a better moment.</summary>
        /// <param name="__instance">The game.</param>
        /// <param name="dt">Time since last frame.</param>
        /// <returns>True to let the game save as normal (when waiting is off), else false.</returns>
        [HarmonyPatch(typeof(Game), "UpdateSaving")]
        [HarmonyPrefix]
        private static bool UpdateSaving(Game __instance, float dt)
        {
            // Also when disabled, since the interval is on the config now.
            Game.m_saveInterval = _interval.Value * 60f;

            // When waiting is off, the game's own save logic runs, with the interval set from
            // config just above.
            if (!_enabled.Value)
            {
                return true;
            }

            // No save and no timer progress while a world is loading or waiting for a reset check.
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.WorldLoad | SaveSystemSessionFlags.WaitingForResetCheck))
            {
                return false;
            }

            __instance.m_saveTimer += dt;

            // Positive once the interval has passed; with a 30 minute interval, a timer of 1830 s
            // gives 30 s overdue.
            var overdue = __instance.m_saveTimer - Game.m_saveInterval;

            if (overdue <= 0f)
            {
                return false;
            }

            // Due. Wait for a quiet moment, but not forever.
            if (!QuietMoment() && overdue < _maxDelay.Value * 60f)
            {
                return false;
            }

            if (ZNet.instance == null)
            {
                return false;
            }

            if (!ZNet.instance.EnoughDiskSpaceAvailable(out var low))
            {
                // Low on disk: try again in 5 minutes.
                __instance.m_saveTimer -= 300f;
                return false;
            }

            // The timer is reset before the save calls, so the next save counts from now.
            __instance.m_saveTimer = 0f;

            if (_message.Value)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Autosaving...");
            }

            __instance.SavePlayerProfile(true);
            ZNet.instance.Save(false, true, true);

            return false;
        }

        /// <summary>Whether this is a sensible moment to save.</summary>
        /// <returns>True if so.</returns>
        private static bool QuietMoment()
        {
            var player = Player.m_localPlayer;

            if (player == null)
            {
                // With no local player there is nothing to disturb, so any time is fine.
                return true;
            }

            // A creature chasing you is the thing that is likely to spoil the moment and the autosave with it.
            if (BeingChased(player))
            {
                return false;
            }

            // With the inventory, a menu, the store or the large map open, the player is not busy.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large))
            {
                return true;
            }

            // Sitting, lying in bed or being attached to something other than a ship is a quiet moment.
            if (player.IsSitting() || player.InBed() || (player.IsAttached() && player.GetControlledShip() == null))
            {
                return true;
            }

            // The last test is having stood still for the configured number of seconds, counted in
            // Update.
            return _stillTime >= _stillSeconds.Value;
        }

        /// <summary>Whether a creature is chasing the player right now.</summary>
        /// <param name="player">Them.</param>
        /// <returns>True if so.</returns>
        private static bool BeingChased(Player player)
        {
            foreach (var ai in BaseAI.BaseAIInstances)
            {
                if (ai != null && ai.GetTargetCreature() == player)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
