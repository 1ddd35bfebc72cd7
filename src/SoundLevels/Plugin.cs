using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace SoundLevels
{
    /// <summary>
    /// Lets the sounds of the shield generator and of portals be turned down without touching
    /// the rest of the game's audio.
    /// </summary>
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.soundlevels";
        public const string Name = "Fentetor's Sound Levels";
        public const string Version = "1.1.0";

        private static ConfigEntry<int> _shieldGenerator;
        private static ConfigEntry<int> _portals;

        private static ManualLogSource _log;
        /// <summary>
        /// Each kind's sources are logged once, however many objects of that kind appear.
        /// </summary>
        private static readonly HashSet<Kind> Described = new HashSet<Kind>();

        // The root objects whose sounds are scaled, with the kind of each.
        private static readonly Dictionary<GameObject, Kind> Roots = new Dictionary<GameObject, Kind>();
        // The faders of shield generators and portals, with their original base volume.
        private static readonly Dictionary<EffectFade, Fade> Fades = new Dictionary<EffectFade, Fade>();
        // The original volume of each source, so the setting can be changed in either direction.
        private static readonly Dictionary<AudioSource, float> RawVolumes = new Dictionary<AudioSource, float>();
        // Which low-fuel warning loops each generator had when last scaled, so that new ones
        // are noticed after UpdateShield.
        private static readonly ConditionalWeakTable<ShieldGenerator, GameObject[]> ScaledLoops =
            new ConditionalWeakTable<ShieldGenerator, GameObject[]>();
        /// <summary>
        /// The generator's low-fuel loop instances, read by field name.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShieldGenerator, GameObject[]> LowLoops =
            AccessTools.FieldRefAccess<ShieldGenerator, GameObject[]>("m_lowLoopInstances");
        // An EffectFade sets the audio's volume each frame it is active, from a base volume
        // the game stores for the purpose.
        private static readonly AccessTools.FieldRef<EffectFade, float> BaseVolume =
            AccessTools.FieldRefAccess<EffectFade, float>("m_baseVolume");

        private enum Kind { None, ShieldGenerator, Portal }
        /// <summary>
        /// Base is the fader's base volume before scaling, so every factor is applied to it rather
        /// than compounded.
        /// </summary>
        private sealed class Fade { public Kind Kind; public float Base; }

        private void Awake()
        {
            _log = Logger;

            // The percent becomes a factor: 20 gives 0.2 of the game's volume.
            _shieldGenerator = Config.Bind("Volume", "Shield generator (%)", 20, new ConfigDescription(
                "Volume of the shield generator: its hum and its low-fuel warning loop. 100 = the game's own volume.",
                new AcceptableValueRange<int>(0, 100)));
            _portals = Config.Bind("Volume", "Portals (%)", 30, new ConfigDescription(
                "Volume of the hum a portal makes while you are near and it is connected. 100 = the game's own volume.",
                new AcceptableValueRange<int>(0, 100)));

            // Changes made while the game runs are applied at once to everything tracked.
            _shieldGenerator.SettingChanged += OnChanged;
            _portals.SettingChanged += OnChanged;

            PatchModule(typeof(Plugin));

            // And for whatever already exists when the plugin is loaded.
            foreach (var generator in UnityEngine.Object.FindObjectsOfType<ShieldGenerator>()) Track(generator.gameObject, Kind.ShieldGenerator);
            foreach (var portal in UnityEngine.Object.FindObjectsOfType<TeleportWorld>()) Track(portal.gameObject, Kind.Portal);
            // Faders that belong to neither a generator nor a portal are ignored by TrackFade.
            foreach (var fade in UnityEngine.Object.FindObjectsOfType<EffectFade>()) TrackFade(fade);
        }

        private void OnDestroy()
        {
            _shieldGenerator.SettingChanged -= OnChanged;
            _portals.SettingChanged -= OnChanged;
            // Original volumes are put back before the records of them are cleared.
            ApplyAll(true);
            Roots.Clear();
            Fades.Clear();
            RawVolumes.Clear();
        }

        private static float FactorOf(Kind kind)
        {
            // Clamp01 keeps the factor within 0..1. Kind.None gets 1, leaving the volume
            // unchanged.
            if (kind == Kind.ShieldGenerator) return Mathf.Clamp01(_shieldGenerator.Value / 100f);
            if (kind == Kind.Portal) return Mathf.Clamp01(_portals.Value / 100f);
            return 1f;
        }

        private static Kind KindOf(Component component)
        {
            // The generator is checked first, so a source under both counts as a generator.
            if (component.GetComponentInParent<ShieldGenerator>() != null) return Kind.ShieldGenerator;
            if (component.GetComponentInParent<TeleportWorld>() != null) return Kind.Portal;
            return Kind.None;
        }

        private static void OnChanged(object sender, EventArgs e) => ApplyAll(false);

        private static void ApplyAll(bool restore)
        {
            var dead = new List<GameObject>();
            foreach (var kv in Roots)
            {
                // Destroyed Unity objects compare equal to null. They are removed after the loop,
                // since the dictionary cannot change while it is enumerated.
                if (kv.Key == null) { dead.Add(kv.Key); continue; }
                Scale(kv.Key, restore ? 1f : FactorOf(kv.Value));

                if (kv.Value != Kind.ShieldGenerator) continue;
                var generator = kv.Key.GetComponent<ShieldGenerator>();
                var loops = generator != null ? LowLoops(generator) : null;
                if (loops == null) continue;
                // The warning loops are reached through the generator's field rather than as
                // children of the root.
                foreach (var loop in loops) if (loop != null) Scale(loop, restore ? 1f : FactorOf(Kind.ShieldGenerator));
            }
            foreach (var d in dead) Roots.Remove(d);

            var deadFades = new List<EffectFade>();
            foreach (var kv in Fades)
            {
                if (kv.Key == null) { deadFades.Add(kv.Key); continue; }
                // Always computed from the stored base, so base 0.8 at 30% is 0.24 however often
                // the setting changes.
                BaseVolume(kv.Key) = kv.Value.Base * (restore ? 1f : FactorOf(kv.Value.Kind));
            }
            foreach (var d in deadFades) Fades.Remove(d);
        }

        [HarmonyPatch(typeof(ShieldGenerator), "Start")]
        [HarmonyPostfix]
        private static void GeneratorStarted(ShieldGenerator __instance) => Track(__instance.gameObject, Kind.ShieldGenerator);

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        private static void PortalAwake(TeleportWorld __instance) => Track(__instance.gameObject, Kind.Portal);

        [HarmonyPatch(typeof(EffectFade), "Awake")]
        [HarmonyPostfix]
        private static void FadeAwake(EffectFade __instance) => TrackFade(__instance);

        [HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
        [HarmonyPostfix]
        private static void GeneratorUpdated(ShieldGenerator __instance)
        {
            var loops = LowLoops(__instance);
            // The loops are rescaled only when the array instance changes. The weak table does not
            // keep a generator alive.
            if (loops == null || ScaledLoops.TryGetValue(__instance, out var scaled) && ReferenceEquals(scaled, loops)) return;

            // Add throws on an existing key, so the old entry is removed first.
            ScaledLoops.Remove(__instance);
            ScaledLoops.Add(__instance, loops);
            foreach (var loop in loops) if (loop != null) Scale(loop, FactorOf(Kind.ShieldGenerator));
        }

        private static void Track(GameObject root, Kind kind)
        {
            // A root seen a second time keeps its first kind and is not scaled again.
            if (root == null || Roots.ContainsKey(root)) return;
            Roots[root] = kind;
            Describe(root, kind);
            Scale(root, FactorOf(kind));
        }

        private static void TrackFade(EffectFade fade)
        {
            if (fade == null || Fades.ContainsKey(fade)) return;
            var kind = KindOf(fade);
            // Only the faders of a shield generator or a portal are scaled.
            if (kind == Kind.None) return;

            // The base is read once, before any scaling, because later reads would return the
            // already scaled value.
            var fadeBase = BaseVolume(fade);
            Fades[fade] = new Fade { Kind = kind, Base = fadeBase };
            BaseVolume(fade) = fadeBase * FactorOf(kind);
        }

        private static void Scale(GameObject root, float factor)
        {
            // A ZSFX takes the factor as its volume modifier.
            foreach (var sfx in root.GetComponentsInChildren<ZSFX>(true)) sfx.SetVolumeModifier(factor);

            // The rest are scaled from their original volume, so a change can be made in
            // either direction.
            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                // Handled above if it is a ZSFX, and through the base volume if an EffectFade
                // runs the source, which sets its volume each frame.
                if (source.GetComponent<ZSFX>() != null || source.GetComponentInParent<EffectFade>() != null) continue;
                // The volume first seen is kept as the original, so raw 0.5 gives 0.1 at factor
                // 0.2 and returns to 0.5 at factor 1.
                if (!RawVolumes.TryGetValue(source, out var raw)) RawVolumes[source] = raw = source.volume;
                source.volume = raw * factor;
            }
        }

        private static void Describe(GameObject root, Kind kind)
        {
            // Add returns false once the kind has been logged.
            if (!Described.Add(kind)) return; // Portals are plentiful.

            var whatFor = new System.Text.StringBuilder(kind + " sounds:");
            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                whatFor.Append($" {source.name} ({(source.clip != null ? source.clip.name : "no clip")}{(source.loop ? ", loop" : "")}" +
                    $"{(source.GetComponent<ZSFX>() != null ? ", ZSFX" : source.GetComponentInParent<EffectFade>() != null ? ", EffectFade" : ", plain")})");
            }
            _log?.LogInfo(whatFor.ToString());
        }
    }
}
