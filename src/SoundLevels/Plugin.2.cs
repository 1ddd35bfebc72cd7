namespace SoundLevels
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text;

    using BepInEx.Configuration;
    using BepInEx.Logging;

    using FentetorCore;

    using HarmonyLib;

    using UnityEngine;

    /// <summary>Turns down the hums and buzzes of shield generators and portals.</summary>
    public class Plugin : FentetorModule
    {
        /// <summary>BepInEx plugin GUID.</summary>
        public const string Guid = "fentetor.valheim.soundlevels";

        /// <summary>Display name.</summary>
        public const string Name = "Fentetor's Sound Levels";

        /// <summary>Version.</summary>
        public const string Version = "1.1.0";

        /// <summary>Which sound to scale.</summary>
        private enum Kind
        {
            /// <summary>Not known to this mod.</summary>
            None,

            /// <summary>A shield generator.</summary>
            ShieldGenerator,

            /// <summary>A portal.</summary>
            Portal
        }

        /// <summary>Makes the logger available for the static harmony patches.</summary>
        private static ManualLogSource _log;

        /// <summary>Shield generator volume.</summary>
        private static ConfigEntry<int> _shieldGenerator;

        /// <summary>Portal volume.</summary>
        private static ConfigEntry<int> _portals;

        /// <summary>Kinds already logged, so each kind is logged once.</summary>
        private static readonly HashSet<Kind> Described = new HashSet<Kind>();

        /// <summary>Generators and portals already seen.</summary>
        private static readonly Dictionary<GameObject, Kind> Roots = new Dictionary<GameObject, Kind>();

        /// <summary>Faders already seen, with their original volume.</summary>
        private static readonly Dictionary<EffectFade, Fade> Fades = new Dictionary<EffectFade, Fade>();

        /// <summary>The original volume of a source that is not a ZSFX.</summary>
        private static readonly Dictionary<AudioSource, float> RawVolumes = new Dictionary<AudioSource, float>();

        /// <summary>For each generator: the low power loop objects the last state instantiated, so they can be scaled too.</summary>
        private static readonly ConditionalWeakTable<ShieldGenerator, GameObject[]> ScaledLoops = new ConditionalWeakTable<ShieldGenerator, GameObject[]>();

        /// <summary>The private list of low loop instances.</summary>
        private static readonly AccessTools.FieldRef<ShieldGenerator, GameObject[]> LowLoops =
            AccessTools.FieldRefAccess<ShieldGenerator, GameObject[]>("m_lowLoopInstances");

        /// <summary>The private base volume of a fader.</summary>
        private static readonly AccessTools.FieldRef<EffectFade, float> BaseVolume =
            AccessTools.FieldRefAccess<EffectFade, float>("m_baseVolume");

        /// <inheritdoc />
        private void Awake()
        {
            _log = this.Logger;

            // Stored as a percent and divided by 100 in FactorOf, so 20 gives a factor of 0.2 on
            // the game's own volume.
            _shieldGenerator = this.Config.Bind("Volume", "Shield generator (%)", 20, new ConfigDescription("Volume of the shield generator: its hum and its low-fuel warning loop. 100 = the game's own volume.", new AcceptableValueRange<int>(0, 100)));
            _portals = this.Config.Bind("Volume", "Portals (%)", 30, new ConfigDescription("Volume of the hum a portal makes while you are near and it is connected. 100 = the game's own volume.", new AcceptableValueRange<int>(0, 100)));

            // Both entries share one handler, which rescales every tracked generator, portal and
            // fader at once.
            _shieldGenerator.SettingChanged += OnChanged;
            _portals.SettingChanged += OnChanged;

            // Patches go in before the scans below, so objects made from here on come in through
            // the patches while those already loaded come in through the scans; Track and
            // TrackFade skip anything seen twice.
            this.PatchModule(typeof(Plugin));

            // Objects loaded before this plugin woke never ran the patched Start or Awake, so they
            // are picked up here.
            foreach (var generator in UnityEngine.Object.FindObjectsOfType<ShieldGenerator>())
            {
                Track(generator.gameObject, Kind.ShieldGenerator);
            }

            foreach (var portal in UnityEngine.Object.FindObjectsOfType<TeleportWorld>())
            {
                Track(portal.gameObject, Kind.Portal);
            }

            foreach (var fade in UnityEngine.Object.FindObjectsOfType<EffectFade>())
            {
                TrackFade(fade);
            }
        }

        /// <inheritdoc />
        private void OnDestroy()
        {
            _shieldGenerator.SettingChanged -= OnChanged;
            _portals.SettingChanged -= OnChanged;

            // Restore puts every original volume back, factor 1 for roots and the stored base for
            // faders, before the tables are emptied and those originals are lost.
            ApplyAll(restore: true);

            Roots.Clear();
            Fades.Clear();
            RawVolumes.Clear();
        }

        /// <summary>The volume factor for a kind, 0 to 1.</summary>
        /// <param name="kind">The kind.</param>
        /// <returns>The factor.</returns>
        private static float FactorOf(Kind kind)
        {
            if (kind == Kind.ShieldGenerator)
            {
                // Clamp01 keeps the factor within 0 to 1 even if the config file holds a value
                // outside the acceptable range.
                return Mathf.Clamp01(_shieldGenerator.Value / 100f);
            }

            if (kind == Kind.Portal)
            {
                return Mathf.Clamp01(_portals.Value / 100f);
            }

            // Kind.None is left at full volume.
            return 1f;
        }

        /// <summary>The kind of something, from what it hangs under.</summary>
        /// <param name="component">A source or a fader.</param>
        /// <returns>The kind.</returns>
        private static Kind KindOf(Component component)
        {
            // The generator is checked first, so a source under both a generator and a portal
            // counts as a generator.
            if (component.GetComponentInParent<ShieldGenerator>() != null)
            {
                return Kind.ShieldGenerator;
            }

            if (component.GetComponentInParent<TeleportWorld>() != null)
            {
                return Kind.Portal;
            }

            return Kind.None;
        }

        /// <summary>Rescales everything when a setting changes.</summary>
        /// <param name="sender">Unused.</param>
        /// <param name="e">Unused.</param>
        private static void OnChanged(object sender, EventArgs e)
        {
            ApplyAll(restore: false);
        }

        /// <summary>Rescales or puts back everything.</summary>
        /// <param name="restore">True to put the original volumes back.</param>
        private static void ApplyAll(bool restore)
        {
            var gone = new List<GameObject>();

            foreach (var pair in Roots)
            {
                // A destroyed Unity object compares equal to null while its dictionary key is
                // still there; such keys are gathered and removed after the loop, because removing
                // during a foreach over the dictionary would throw.
                if (pair.Key == null)
                {
                    gone.Add(pair.Key);
                    continue;
                }

                Scale(pair.Key, restore ? 1f : FactorOf(pair.Value));

                // The low power loops are separate instances that the generator keeps in a private
                // field and may not sit under its root, so they are scaled on their own.
                var generator = pair.Value == Kind.ShieldGenerator ? pair.Key.GetComponent<ShieldGenerator>() : null;
                GameObject[] loops = generator != null ? LowLoops(generator) : null;

                if (loops != null)
                {
                    foreach (var loop in loops)
                    {
                        if (loop != null)
                        {
                            Scale(loop, restore ? 1f : FactorOf(Kind.ShieldGenerator));
                        }
                    }
                }
            }

            foreach (var key in gone)
            {
                Roots.Remove(key);
            }

            var finished = new List<EffectFade>();

            foreach (var pair in Fades)
            {
                if (pair.Key == null)
                {
                    finished.Add(pair.Key);
                    continue;
                }

                // The factor always multiplies the stored original base, never the current value,
                // so repeated changes do not compound: a base of 0.8 at 30% becomes 0.24 every
                // time.
                BaseVolume(pair.Key) = pair.Value.Base * (restore ? 1f : FactorOf(pair.Value.Kind));
            }

            foreach (var key in finished)
            {
                Fades.Remove(key);
            }
        }

        /// <summary>Notices a generator.</summary>
        /// <param name="__instance">The generator.</param>
        [HarmonyPatch(typeof(ShieldGenerator), "Start")]
        [HarmonyPostfix]
        private static void GeneratorStarted(ShieldGenerator __instance)
        {
            Track(__instance.gameObject, Kind.ShieldGenerator);
        }

        /// <summary>Notices a portal.</summary>
        /// <param name="__instance">The portal.</param>
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        private static void PortalAwake(TeleportWorld __instance)
        {
            Track(__instance.gameObject, Kind.Portal);
        }

        /// <summary>Notices faders that slip in after load, eg the portal hum when one is built.</summary>
        /// <param name="__instance">The fader.</param>
        [HarmonyPatch(typeof(EffectFade), "Awake")]
        [HarmonyPostfix]
        private static void FadeAwake(EffectFade __instance)
        {
            TrackFade(__instance);
        }

        /// <summary>Catches low power loops added later, each time the generator's state is updated.</summary>
        /// <param name="__instance">The generator.</param>
        [HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
        [HarmonyPostfix]
        private static void GeneratorUpdated(ShieldGenerator __instance)
        {
            var loops = LowLoops(__instance);

            // The array is only rescaled when the generator holds a new one; the same reference
            // means its loops were already scaled.
            if (loops == null || (ScaledLoops.TryGetValue(__instance, out var scaled) && scaled == loops))
            {
                return;
            }

            // ConditionalWeakTable.Add throws on a key that is already there, so the old entry is
            // removed first.
            ScaledLoops.Remove(__instance);
            ScaledLoops.Add(__instance, loops);

            foreach (var loop in loops)
            {
                if (loop != null)
                {
                    Scale(loop, FactorOf(Kind.ShieldGenerator));
                }
            }
        }

        /// <summary>Remembers a generator or portal and scales its sounds.</summary>
        /// <param name="root">Its root object.</param>
        /// <param name="kind">What it is.</param>
        private static void Track(GameObject root, Kind kind)
        {
            if (root == null || Roots.ContainsKey(root))
            {
                return;
            }

            // The root is recorded before scaling, so a second Start or Awake for the same object
            // returns early.
            Roots[root] = kind;

            // Log the first one of each kind, so the sounds themselves can be checked.
            Describe(root, kind);
            Scale(root, FactorOf(kind));
        }

        /// <summary>Remembers a fader and scales its volume.</summary>
        /// <param name="fade">The fader.</param>
        private static void TrackFade(EffectFade fade)
        {
            if (fade == null || Fades.ContainsKey(fade))
            {
                return;
            }

            var kind = KindOf(fade);

            // Faders that hang under neither a generator nor a portal are not tracked and keep
            // their volume.
            if (kind == Kind.None)
            {
                return;
            }

            // The base is read once, the first time the fader is seen, and kept as the original
            // for every later rescale and for restore.
            var original = new Fade { Kind = kind, Base = BaseVolume(fade) };

            Fades[fade] = original;
            BaseVolume(fade) = original.Base * FactorOf(kind);
        }

        /// <summary>Scales a sound, keeping its original volume.</summary>
        /// <param name="root">What holds it.</param>
        /// <param name="factor">How much.</param>
        private static void Scale(GameObject root, float factor)
        {
            foreach (var sfx in root.GetComponentsInChildren<ZSFX>(true))
            {
                // ZSFX sources take a modifier rather than a raw volume, so calling this again
                // with another factor does not compound.
                sfx.SetVolumeModifier(factor);
            }

            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                // Sources with a ZSFX are handled just above, and sources under a fader get their
                // volume from the fader's base, so writing them here would scale them twice.
                if (source.GetComponent<ZSFX>() != null || source.GetComponentInParent<EffectFade>() != null)
                {
                    continue;
                }

                // The raw volume is stored only the first time, so later factors apply to the
                // original: 0.5 at 30% gives 0.15, and restoring with 1 gives 0.5.
                if (!RawVolumes.TryGetValue(source, out var original))
                {
                    RawVolumes[source] = original = source.volume;
                }

                source.volume = original * factor;
            }
        }

        /// <summary>Logs what a prefab's sounds are.</summary>
        /// <param name="root">The prefab.</param>
        /// <param name="kind">What it is.</param>
        private static void Describe(GameObject root, Kind kind)
        {
            // HashSet.Add returns false when the kind is already there, so each kind is logged
            // only once per session.
            if (!Described.Add(kind))
            {
                return;
            }

            var report = new StringBuilder(kind + " sounds:");

            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                report.Append(" " + source.name + " (" + (source.clip != null ? source.clip.name : "no clip") +
                              (source.loop ? ", loop" : "") + (source.GetComponent<ZSFX>() != null ? ", ZSFX" : source.GetComponentInParent<EffectFade>() != null ? ", EffectFade" : ", plain") + ")");
            }

            _log?.LogInfo(report.ToString());
        }

        /// <summary>The volume a fader keeps for itself.</summary>
        private sealed class Fade
        {
            /// <summary>What it is.</summary>
            public Kind Kind;

            /// <summary>Its volume.</summary>
            public float Base;
        }
    }
}
