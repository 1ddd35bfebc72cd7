using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmokeReducer
{
    // Smoke and flames of the spreading fire in the Ashlands: the burning ground, burning
    // trees and the fire that burns building pieces. The fire still burns and hurts,
    // it just looks lighter.
    internal static class AshlandsFire
    {
        private static ConfigEntry<int> _flames;
        private static ConfigEntry<int> _smoke;

        /// <summary>
        /// Weak keys, so an entry goes away with its particle system. It holds the values first
        /// seen, which every later Scale works from.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            ParticleSystem, Original> Originals = new();
        // particle systems of the per-puff smoke and sparks, shared by every fire
        private static readonly List<ParticleSystem> BurnTemplates = new();
        /// <summary>
        /// Set by the first fire that has a hit effect, so the shared templates are gathered once.
        /// Restore clears it so a later fire gathers them again.
        /// </summary>
        private static bool _burnFound;
        // set while a fire's smoke spawner spawns, so the smoke made then is known as the fire's; the finalizer clears it
        private static bool _spawningFireSmoke;
        /// <summary>
        /// One shared value for both tag tables; only whether the key is present matters.
        /// </summary>
        private static readonly object Mark = new();
        // smoke spawners that belong to a fire
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            SmokeSpawner, object> FireSpawners = new();
        // smoke clouds sent up by a fire's spawner
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            Smoke, object> FireSmoke = new();

        internal static void Bind(FentetorCore.ModuleConfig config)
        {
            _flames = config.Bind("Ashlands fire", "Fire flames (%)", 50,
                new ConfigDescription(
                    "The flame puffs and sparks of the spreading fire in the Ashlands (burning ground and burning buildings): 100 = normal, 50 = half, 0 = none. Visual only: the fire still burns and hurts, so keep some flames to see where it is.",
                    new AcceptableValueRange<int>(0, 100)));
            _smoke = config.Bind("Ashlands fire", "Fire smoke (%)", 50,
                new ConfigDescription(
                    "The smoke of the spreading fire: the smoke clouds it sends up (made fainter; they still rise, since fires choke on their own smoke) and the puffs each time it burns something: 100 = normal, 50 = half, 0 = none.",
                    new AcceptableValueRange<int>(0, 100)));
            _flames.SettingChanged += OnChanged;
            _smoke.SettingChanged += OnChanged;
        }

        internal static void ScanLoaded()
        {
            // fires that already woke before the patches were in place
            foreach (var fire in Fire.s_fires) Loaded(fire);
        }

        internal static void Restore()
        {
            // Unsubscribed first, so a slider change cannot scale things again after they are put
            // back.
            _flames.SettingChanged -= OnChanged;
            _smoke.SettingChanged -= OnChanged;
            foreach (var fire in Fire.s_fires)
            {
                if (fire == null) continue;
                foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>(true)) Scale(ps, 1f);
            }
            foreach (var ps in BurnTemplates) if (ps != null) Scale(ps, 1f);
            // With the list and flag cleared, the next fire to wake collects and scales the
            // templates again.
            BurnTemplates.Clear();
            _burnFound = false;
        }

        // smoke and flames of a fire: its own particle systems, and its smoke spawner
        [HarmonyPatch(typeof(Fire), nameof(Fire.Awake))]
        [HarmonyPostfix]
        private static void Loaded(Fire __instance)
        {
            if (__instance == null) return;
            // The 0 to 100 setting becomes a factor: 50 gives 0.5, which halves the rates, the
            // particle cap and the burst chances.
            float flames = _flames.Value / 100f;
            foreach (var ps in __instance.GetComponentsInChildren<ParticleSystem>(true))
                Scale(ps, flames);
            // tagged as it is made and kept, since Instances also holds the unrelated spawners
            if (__instance.m_smokeSpawner != null &&
                !FireSpawners.TryGetValue(__instance.m_smokeSpawner, out _))
                FireSpawners.Add(__instance.m_smokeSpawner, Mark);
            // the puffs and sparks of the fire's hit effect, same for every fire, so turned down once
            if (_burnFound || __instance.m_hitEffect?.m_effectPrefabs == null) return;
            // Set before the loop, so a hit effect with no particle systems still counts as found.
            _burnFound = true;
            foreach (var effect in __instance.m_hitEffect.m_effectPrefabs)
            {
                if (effect?.m_prefab == null) continue;
                foreach (var ps in effect.m_prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    BurnTemplates.Add(ps);
                    // The templates themselves are lowered, so every puff spawned from them starts
                    // with the lower values.
                    Scale(ps, _smoke.Value / 100f);
                }
            }
        }

        // notes whether the spawner about to spawn belongs to a fire
        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Spawn))]
        [HarmonyPrefix]
        private static void SpawnStart(SmokeSpawner __instance)
        {
            // Overwritten on every spawn, true or false, so it only reflects the spawner running
            // now.
            _spawningFireSmoke = FireSpawners.TryGetValue(__instance, out _);
        }

        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Spawn))]
        [HarmonyFinalizer]
        private static void SpawnEnd()
        {
            // A finalizer runs even if Spawn throws, so the flag cannot stay set and tag unrelated
            // smoke.
            _spawningFireSmoke = false;
        }

        // smoke made while a fire's spawner spawns is the fire's; all other smoke stays as it is
        [HarmonyPatch(typeof(Smoke), nameof(Smoke.Awake))]
        [HarmonyPostfix]
        private static void SmokeMade(Smoke __instance)
        {
            // Only smoke that wakes inside a fire spawner's Spawn call is tagged. Add throws on a
            // key already present, but Awake runs once per object.
            if (_spawningFireSmoke) FireSmoke.Add(__instance, Mark);
        }

        // runs after the game has set the smoke's colour, so the fainter alpha sticks
        [HarmonyPatch(typeof(Smoke), nameof(Smoke.CustomUpdate))]
        [HarmonyPostfix]
        private static void Fainter(Smoke __instance)
        {
            // At 100 the game's alpha is left alone, and smoke without the tag is never touched.
            if (_smoke.Value >= 100 || !FireSmoke.TryGetValue(__instance, out _)) return;
            var block = __instance.m_propertyBlock;
            var mr = __instance.m_mr;
            if (block == null || mr == null) return;
            var color = block.GetColor(Smoke.m_colorProp);
            // Example: an alpha of 0.8 with the setting at 50 gives 0.4.
            float alpha = __instance.m_alpha * _smoke.Value / 100f;
            // When the alpha already matches, the block is not sent to the renderer again.
            if (Mathf.Abs(color.a - alpha) < 0.002f) return;
            color.a = alpha;
            block.SetColor(Smoke.m_colorProp, color);
            mr.SetPropertyBlock(block);
        }

        private static void OnChanged(object sender, System.EventArgs e)
        {
            // Both sliders share this handler, so changing either one rescales the flames and the
            // templates.
            float flames = _flames.Value / 100f;
            foreach (var fire in Fire.s_fires)
            {
                if (fire == null) continue;
                foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>(true))
                    Scale(ps, flames);
            }
            // the puffs and sparks shared by all fires, so the slider works on fires that are already there
            foreach (var ps in BurnTemplates)
                if (ps != null) Scale(ps, _smoke.Value / 100f);
        }

        // scales against the values the system had when first seen, so 1 puts it back
        private static void Scale(ParticleSystem system, float factor)
        {
            var e = system.emission;
            var main = system.main;
            // Originals are recorded once and never read back from the system. Scaling twice
            // therefore does not compound: 50% then 50% stays at half, not a quarter.
            if (!Originals.TryGetValue(system, out var orig))
            {
                orig = new Original
                {
                    Rate = e.rateOverTimeMultiplier,
                    RatePerMeter = e.rateOverDistanceMultiplier,
                    Max = main.maxParticles,
                    BurstChance = new float[e.burstCount],
                };
                for (int i = 0; i < orig.BurstChance.Length; i++)
                    orig.BurstChance[i] = e.GetBurst(i).probability;
                Originals.Add(system, orig);
            }
            e.rateOverTimeMultiplier = orig.Rate * factor;
            e.rateOverDistanceMultiplier = orig.RatePerMeter * factor;
            // Example: a cap of 1000 at 0.5 gives 500. At 0 the cap is 0.
            main.maxParticles = Mathf.RoundToInt(orig.Max * factor);
            // Bounded by both lengths in case the burst count has changed since it was recorded.
            for (int i = 0; i < orig.BurstChance.Length && i < e.burstCount; i++)
            {
                var burst = e.GetBurst(i);
                // Here the chance of each burst is scaled and its count is kept. At 0.5, a burst
                // that always fired now fires half the time.
                burst.probability = orig.BurstChance[i] * factor;
                e.SetBurst(i, burst);
            }
        }

        private sealed class Original
        {
            public float Rate;
            public float RatePerMeter;
            public int Max;
            public float[] BurstChance;
        }
    }
}
