using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmokeReducer
{
    // The swarm of little bees flying around a beehive. The hive still makes honey.
    // Pieces of other mods with bees around them, such as the apiary of HoneyPlus,
    // get the same treatment.
    internal static class Bees
    {
        private static ConfigEntry<bool> _hide;

        internal static void Bind(FentetorCore.ModuleConfig config)
        {
            _hide = config.Bind("Bees", "Hide beehive bees", true,
                "The swarm of little bees flying around a beehive is not shown, also around other mods' hives (HoneyPlus's apiary and its crystal). The hive makes honey as before.");
            // ApplyAll handles both ways: it hides when on and shows again when off.
            _hide.SettingChanged += OnChanged;
        }

        private static void OnChanged(object sender, System.EventArgs e) => ApplyAll();

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
        [HarmonyPostfix]
        private static void AfterUpdate(Beehive __instance)
        {
            // Runs after every bee check the hive makes, since that check can switch the swarm
            // back on.
            if (_hide.Value && __instance.m_beeEffect != null)
                __instance.m_beeEffect.SetActive(false);
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
        [HarmonyPostfix]
        private static void PieceAwake(WearNTear __instance)
        {
            // Only hiding is needed here; with the setting off, a new piece keeps its bees as
            // built.
            if (_hide.Value) ModBees(__instance, false);
        }

        // pieces of other bee mods, named with apiary or bee: their particle systems
        // named bees are switched on or off
        private static void ModBees(Component piece, bool on)
        {
            if (piece == null) return;
            var name = piece.name;
            // Case-insensitive substring match, so any piece whose name holds "bee" or "apiary" is
            // looked at. Only child systems whose name holds "bees" are switched.
            if (name.IndexOf("apiary", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("bee", System.StringComparison.OrdinalIgnoreCase) < 0) return;
            foreach (var ps in piece.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.name.IndexOf("bees", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    ps.gameObject.activeSelf != on)
                    ps.gameObject.SetActive(on);
        }

        private static void AllModBees(bool on)
        {
            foreach (var piece in WearNTear.GetAllInstances()) ModBees(piece, on);
        }

        internal static void ApplyAll()
        {
            // Mod pieces are switched directly both ways, unlike hives.
            AllModBees(!_hide.Value);
            foreach (var hive in Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None))
            {
                if (hive == null || hive.m_beeEffect == null) continue;
                if (_hide.Value) hive.m_beeEffect.SetActive(false);
                // showing the bees again is left to the hive's own check
                else if (hive.m_nview != null && hive.m_nview.IsValid()) hive.UpdateBees();
            }
        }

        // the setting is the only thing switching the bees off, so a disabled plugin
        // must not leave the pieces stuck hidden
        internal static void Restore()
        {
            // Unsubscribed first, so a later change of the setting cannot hide the bees again.
            if (_hide != null) _hide.SettingChanged -= OnChanged;
            // Nothing to undo if the setting was never bound or never hid anything.
            if (_hide == null || !_hide.Value) return;
            AllModBees(true);
            foreach (var hive in Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None))
                if (hive != null && hive.m_beeEffect != null && hive.m_nview != null && hive.m_nview.IsValid())
                    hive.UpdateBees();
        }
    }
}
