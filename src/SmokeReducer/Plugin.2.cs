namespace SmokeReducer
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using BepInEx.Configuration;
    using BepInEx.Logging;

    using FentetorCore;

    using HarmonyLib;

    using UnityEngine;

    /// <summary>Makes fires, ovens and cooking stations make fewer, smaller puffs of smoke.</summary>
    public class Plugin : FentetorModule
    {
        /// <summary>BepInEx plugin GUID.</summary>
        public const string Guid = "fentetor.valheim.smokereducer";

        /// <summary>Display name.</summary>
        public const string Name = "Fentetor's Smoke Reducer";

        /// <summary>Version.</summary>
        public const string Version = "1.1.1";

        /// <summary>A smoke spawner's original settings.</summary>
        private sealed class Original
        {
            /// <summary>The original spawn interval.</summary>
            public float Interval;
        }

        /// <summary>Each smoke spawner's original settings.</summary>
        private static readonly ConditionalWeakTable<SmokeSpawner, Original> Originals = new ConditionalWeakTable<SmokeSpawner, Original>();

        /// <summary>The original smoke emission rate of each object the cooking stations show.</summary>
        private static readonly ConditionalWeakTable<ParticleSystem, OriginalRate> OriginalRates = new ConditionalWeakTable<ParticleSystem, OriginalRate>();

        /// <summary>The cooking stations loaded.</summary>
        private static readonly List<CookingStation> Stations = new List<CookingStation>();

        /// <summary>How many times less often fires make smoke.</summary>
        private static ConfigEntry<float> _intervalMultiplier;

        /// <summary>Most smoke puffs at once.</summary>
        private static ConfigEntry<int> _maxSmoke;

        /// <summary>Cooking steam and smoke, in percent.</summary>
        private static ConfigEntry<int> _cookingSmoke;

        /// <summary>A cooking station's particle system as first seen.</summary>
        private sealed class OriginalRate
        {
            /// <summary>The original smoke rate over time.</summary>
            public float Rate;
        }

        /// <summary>Copies the settings file over from the plugin's former GUID.</summary>
        private void MigrateConfig()
        {
            var old = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");

            // The old file is copied only when there is no new file yet and the old one exists, so
            // settings already there are never overwritten.
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old))
            {
                return;
            }

            System.IO.File.Copy(old, Config.ConfigFilePath);
            // Reloading makes the copied values the ones the Bind calls below pick up.
            Config.Reload();
        }

        /// <inheritdoc />
        private void Awake()
        {
            // The migration runs before any Bind, so the bound entries read the copied file.
            this.MigrateConfig();

            _intervalMultiplier = this.Config.Bind("Smoke", "Spawn interval multiplier", 2f, new ConfigDescription("Fires make smoke this many times less often: 2 = half the smoke, 1 = normal. Less smoke = better FPS.", new AcceptableValueRange<float>(1, 5)));
            _maxSmoke = this.Config.Bind("Smoke", "Max smoke puffs", 50, new ConfigDescription("Most smoke puffs around you at once (normal 100); the oldest fade first. Lower = better FPS.", new AcceptableValueRange<int>(10, 100)));
            _cookingSmoke = this.Config.Bind("Smoke", "Oven and cooking steam (%)", 50, new ConfigDescription("Steam and smoke from food in ovens and cooking stations (cooking, done and burnt food): 100 = normal, 0 = none.", new AcceptableValueRange<int>(0, 100)));

            _intervalMultiplier.SettingChanged += (_, __) => ApplyAll();
            _cookingSmoke.SettingChanged += (_, __) => ApplyAllStations();

            // AshlandsFire binds into the same config file, so its settings sit beside these.
            AshlandsFire.Bind(this.Config);

            this.PatchModule(typeof(Plugin));
            this.PatchModule(typeof(AshlandsFire));

            AshlandsFire.ScanLoaded();

            this.Logger.LogInfo($"Smoke puffs x1/{_intervalMultiplier.Value:0.#}, max {_maxSmoke.Value}, cooking steam {_cookingSmoke.Value}%.");
        }

        /// <inheritdoc />
        private void OnDestroy()
        {
            AshlandsFire.Restore();
        }

        /// <summary>Tunes each fire's smoke spawner as it loads.</summary>
        /// <param name="__instance">The fire's smoke spawner.</param>
        [HarmonyPatch(typeof(SmokeSpawner), "Awake")]
        [HarmonyPostfix]
        private static void SpawnerAwake(SmokeSpawner __instance)
        {
            Apply(__instance);
        }

        /// <summary>Scales one spawner from its original interval.</summary>
        /// <param name="spawner">The spawner.</param>
        private static void Apply(SmokeSpawner spawner)
        {
            if (spawner == null)
            {
                return;
            }

            // The interval is captured only on first sight, so a changed multiplier works from it:
            // 0.5 s at 2 gives 1 s, and never 2 s from an interval already doubled.
            var original = Originals.GetValue(spawner, s => new Original { Interval = s.m_interval });
            spawner.m_interval = original.Interval * _intervalMultiplier.Value;
        }

        /// <summary>Retunes every loaded fire after the setting changes.</summary>
        private static void ApplyAll()
        {
            foreach (var spawner in SmokeSpawner.Instances)
            {
                Apply(spawner as SmokeSpawner);
            }
        }

        /// <summary>Fades the oldest puffs when there are too many, before making a new one.</summary>
        [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
        [HarmonyPrefix]
        private static void BeforeSpawn()
        {
            int guard = 0;

            // The guard caps the loop at 100 fades, in case fading does not lower the count right
            // away and the loop would never end.
            while (Smoke.GetTotalSmoke() >= _maxSmoke.Value && guard++ < 100)
            {
                Smoke.FadeOldest();
            }
        }

        /// <summary>Picks up each cooking station as it loads.</summary>
        /// <param name="__instance">The station.</param>
        [HarmonyPatch(typeof(CookingStation), "Awake")]
        [HarmonyPostfix]
        private static void StationAwake(CookingStation __instance)
        {
            // Destroyed stations compare equal to null and are dropped here, so the list does not
            // keep growing as areas load and unload.
            Stations.RemoveAll(s => s == null);
            Stations.Add(__instance);
            ApplyStation(__instance);
        }

        /// <summary>Retunes every station after the setting changes.</summary>
        private static void ApplyAllStations()
        {
            Stations.RemoveAll(s => s == null);

            foreach (var station in Stations)
            {
                ApplyStation(station);
            }
        }

        /// <summary>Scales the smoke of one cooking station's food and smoke objects.</summary>
        /// <param name="station">The station.</param>
        private static void ApplyStation(CookingStation station)
        {
            if (station == null || station.m_slots == null)
            {
                return;
            }

            foreach (var slot in station.m_slots)
            {
                if (slot != null)
                {
                    Scale(slot.GetComponent<ParticleSystem>());
                }
            }

            if (station.m_donePS != null)
            {
                foreach (var ps in station.m_donePS)
                {
                    Scale(ps);
                }
            }

            if (station.m_burntPS != null)
            {
                foreach (var ps in station.m_burntPS)
                {
                    Scale(ps);
                }
            }
        }

        /// <summary>Scales one of the game's own smoke or steam particle systems.</summary>
        /// <param name="ps">The particle system, maybe not there.</param>
        private static void Scale(ParticleSystem ps)
        {
            if (ps == null)
            {
                return;
            }

            var emission = ps.emission;
            var original = OriginalRates.GetValue(ps, p => new OriginalRate { Rate = p.emission.rateOverTimeMultiplier });

            // Always works from the first rate seen: 10 per second at 50% gives 5 and at 0 gives
            // none.
            emission.rateOverTimeMultiplier = original.Rate * _cookingSmoke.Value / 100f;
        }
    }
}
