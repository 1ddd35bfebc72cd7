namespace SmokeReducer
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using BepInEx.Configuration;

    using FentetorCore;

    using HarmonyLib;

    using UnityEngine;

    /// <summary>Makes the spreading Ashlands fire's smoke and flames gentler on the frame rate.</summary>
    internal static class AshlandsFire
    {
        /// <summary>How a particle system looked, as first seen.</summary>
        private sealed class Original
        {
            /// <summary>rateOverTimeMultiplier.</summary>
            public float Rate;

            /// <summary>rateOverDistanceMultiplier.</summary>
            public float RatePerMeter;

            /// <summary>maxParticles.</summary>
            public int Max;

            /// <summary>Each burst's probability.</summary>
            public float[] BurstChance;
        }

        /// <summary>The flame puffs and sparks of the spreading fire.</summary>
        private static ConfigEntry<int> _flames;

        /// <summary>The smoke of the spreading fire: its burn puffs and the clouds it sends up.</summary>
        private static ConfigEntry<int> _smoke;

        /// <summary>Each ParticleSystem's original settings.</summary>
        private static readonly ConditionalWeakTable<ParticleSystem, Original> Originals = new ConditionalWeakTable<ParticleSystem, Original>();

        /// <summary>The effects of the first burn, kept so that new fires can be scaled from them.</summary>
        private static readonly List<ParticleSystem> BurnTemplates = new List<ParticleSystem>();

        /// <summary>The value stored in the marker tables below.</summary>
        private static readonly object Mark = new object();

        /// <summary>Which smoke spawners belong to a fire.</summary>
        private static readonly ConditionalWeakTable<SmokeSpawner, object> FireSpawners = new ConditionalWeakTable<SmokeSpawner, object>();

        /// <summary>Which clouds belong to a fire.</summary>
        private static readonly ConditionalWeakTable<Smoke, object> FireSmoke = new ConditionalWeakTable<Smoke, object>();

        /// <summary>True once the burn effect's particle systems have been picked up.</summary>
        private static bool _burnFound;

        /// <summary>True while a fire's spawner is making its smoke.</summary>
        private static bool _spawningFireSmoke;

        /// <summary>Adds its settings.</summary>
        /// <param name="config">The plugin.</param>
        internal static void Bind(ModuleConfig config)
        {
            _flames = config.Bind("Ashlands fire", "Fire flames (%)", 50, new ConfigDescription("The flame puffs and sparks of the spreading fire in the Ashlands (burning ground and burning buildings): 100 = normal, 50 = half, 0 = none." +
                " Visual only: the fire still burns and hurts, so keep some flames to see where it is.", new AcceptableValueRange<int>(0, 100)));
            _smoke = config.Bind("Ashlands fire", "Fire smoke (%)", 50, new ConfigDescription("The smoke of the spreading fire: the smoke clouds it sends up (made fainter; they still rise, since fires choke on their own smoke)" +
                " and the puffs each time it burns something: 100 = normal, 50 = half, 0 = none.", new AcceptableValueRange<int>(0, 100)));

            _flames.SettingChanged += OnChanged;
            _smoke.SettingChanged += OnChanged;
        }

        /// <summary>Scales what is already loaded; the patches catch the rest as fires get made.</summary>
        internal static void ScanLoaded()
        {
            // Fires loaded before the patches went in never ran the patched Awake, so they go
            // through the same handler here.
            foreach (var fire in Fire.s_fires)
            {
                Loaded(fire);
            }
        }

        /// <summary>Puts the settings back to normal.</summary>
        internal static void Restore()
        {
            _flames.SettingChanged -= OnChanged;
            _smoke.SettingChanged -= OnChanged;

            foreach (var fire in Fire.s_fires)
            {
                if (fire != null)
                {
                    // Factor 1 writes the stored originals back, since Scale always multiplies the
                    // first values it saw.
                    foreach (var system in fire.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        Scale(system, 1f);
                    }
                }
            }

            foreach (var system in BurnTemplates)
            {
                if (system != null)
                {
                    Scale(system, 1f);
                }
            }

            // The flag is cleared with the list, so the burn prefabs are picked up again if the
            // module comes back.
            BurnTemplates.Clear();
            _burnFound = false;
        }

        /// <summary>Picks up each fire as it loads, and the spawners and the first burn's effects.</summary>
        /// <param name="__instance">The fire.</param>
        [HarmonyPatch(typeof(Fire), "Awake")]
        [HarmonyPostfix]
        private static void Loaded(Fire __instance)
        {
            if (__instance == null)
            {
                return;
            }

            var factor = _flames.Value / 100f;

            foreach (var system in __instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                Scale(system, factor);
            }

            // ConditionalWeakTable.Add throws on a duplicate key, so the spawner is checked first;
            // Awake can reach here both through ScanLoaded and through the patch.
            if (__instance.m_smokeSpawner != null && !FireSpawners.TryGetValue(__instance.m_smokeSpawner, out _))
            {
                FireSpawners.Add(__instance.m_smokeSpawner, Mark);
            }

            // The burn effect's prefabs are shared, so their particle systems are scaled once; its sounds stay as they are.
            if (_burnFound || __instance.m_hitEffect?.m_effectPrefabs == null)
            {
                return;
            }

            // The flag is set before the loop, so only the first fire that has hit effects fills
            // BurnTemplates.
            _burnFound = true;

            foreach (var effect in __instance.m_hitEffect.m_effectPrefabs)
            {
                if (effect?.m_prefab == null)
                {
                    continue;
                }

                foreach (var system in effect.m_prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    BurnTemplates.Add(system);
                    Scale(system, _smoke.Value / 100f);
                }
            }
        }

        /// <summary>Remembers whose smoke a spawner is about to make.</summary>
        /// <param name="__instance">The spawner.</param>
        [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
        [HarmonyPrefix]
        private static void SpawnStart(SmokeSpawner __instance)
        {
            // Set before Spawn and read by the Smoke Awake postfix, so only clouds made during a
            // fire's spawner call are marked.
            _spawningFireSmoke = FireSpawners.TryGetValue(__instance, out _);
        }

        /// <summary>Forgets it even if the spawn errors.</summary>
        [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
        [HarmonyFinalizer]
        private static void SpawnEnd()
        {
            // A finalizer runs even when Spawn throws, so the flag cannot stay set and mark clouds
            // from other spawners.
            _spawningFireSmoke = false;
        }

        /// <summary>Catches each cloud the fire makes.</summary>
        /// <param name="__instance">The cloud.</param>
        [HarmonyPatch(typeof(Smoke), "Awake")]
        [HarmonyPostfix]
        private static void SmokeMade(Smoke __instance)
        {
            if (_spawningFireSmoke)
            {
                FireSmoke.Add(__instance, Mark);
            }
        }

        /// <summary>Makes only the fire's clouds fainter.</summary>
        /// <param name="__instance">The cloud.</param>
        /// <param name="__result">Its alpha.</param>
        [HarmonyPatch(typeof(Smoke), "GetAlpha")]
        [HarmonyPostfix]
        private static void Fainter(Smoke __instance, ref float __result)
        {
            // At 100 the alpha is left untouched; at 50 a cloud's alpha of 0.6 becomes 0.3.
            if (_smoke.Value < 100 && FireSmoke.TryGetValue(__instance, out _))
            {
                __result *= _smoke.Value / 100f;
            }
        }

        /// <summary>Applies the settings right away.</summary>
        /// <param name="sender">Unused.</param>
        /// <param name="e">Unused.</param>
        private static void OnChanged(object sender, System.EventArgs e)
        {
            var flames = _flames.Value / 100f;

            foreach (var fire in Fire.s_fires)
            {
                if (fire != null)
                {
                    foreach (var system in fire.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        Scale(system, flames);
                    }
                }
            }

            foreach (var system in BurnTemplates)
            {
                if (system != null)
                {
                    Scale(system, _smoke.Value / 100f);
                }
            }
        }

        /// <summary>Scales a particle system: its rates, how many it may have at once, and its bursts.</summary>
        /// <param name="system">The system.</param>
        /// <param name="factor">0 to 1.</param>
        private static void Scale(ParticleSystem system, float factor)
        {
            var emission = system.emission;
            var main = system.main;

            // Originals are caught the first time a system is seen, so every later factor, and
            // restore with 1, works from them rather than from values already scaled.
            if (!Originals.TryGetValue(system, out var original))
            {
                original = new Original
                {
                    Rate = emission.rateOverTimeMultiplier,
                    RatePerMeter = emission.rateOverDistanceMultiplier,
                    Max = main.maxParticles,
                    BurstChance = new float[emission.burstCount]
                };

                for (var i = 0; i < original.BurstChance.Length; i++)
                {
                    original.BurstChance[i] = emission.GetBurst(i).probability;
                }

                Originals.Add(system, original);
            }

            emission.rateOverTimeMultiplier = original.Rate * factor;
            emission.rateOverDistanceMultiplier = original.RatePerMeter * factor;
            // Rounded to whole particles: 25 at 50% gives 12 or 13, and a factor of 0 gives none.
            main.maxParticles = Mathf.RoundToInt(original.Max * factor);

            // Bursts have no multiplier, only a chance each.
            for (var i = 0; i < original.BurstChance.Length && i < emission.burstCount; i++)
            {
                var burst = emission.GetBurst(i);
                burst.probability = original.BurstChance[i] * factor;
                emission.SetBurst(i, burst);
            }
        }
    }
}
