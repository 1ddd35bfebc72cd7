/*
 * Turns down the particle systems in the place effects of building pieces by a percentage. Collect
 * walks the scene's prefabs and records each distinct effect prefab in Seen and its particle
 * systems in Templates, then scales them. It runs when the scene wakes, when the local player
 * spawns, and from ScanLoaded. Scale keeps each system's values from the first time it saw them,
 * so setting changes and Restore (factor 1) always work from those and never compound.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmokeReducer
{
    // The cloud of dust and smoke when a building piece is placed. The effect prefabs
    // are shared by every piece of a kind, so turning them down once covers them all.
    internal static class BuildSmoke
    {
        private static ConfigEntry<int> _percent;

        /// <summary>
        /// Holds, for each particle system, its values from the first time it was scaled; they are
        /// looked up by the system object itself.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            ParticleSystem, Original> Originals = new();
        private static readonly List<ParticleSystem> Templates = new();
        /// <summary>
        /// Effect prefabs already handled; a prefab shared by many pieces is scaled only once.
        /// </summary>
        private static readonly HashSet<GameObject> Seen = new();

        internal static void Bind(FentetorCore.ModuleConfig config)
        {
            _percent = config.Bind("Smoke", "Building smoke (%)", 25,
                new ConfigDescription(
                    "The cloud of dust and smoke when a building piece is placed or repaired: 100 = normal, 25 = a quarter, 0 = none.",
                    new AcceptableValueRange<int>(0, 100)));
            _percent.SettingChanged += OnChanged;
        }

        internal static void ScanLoaded()
        {
            // There may be no scene yet when this runs, and then there is nothing to collect.
            if (ZNetScene.instance != null) Collect(ZNetScene.instance);
        }

        internal static void Restore()
        {
            // The handler is removed first, so a later change of the setting cannot turn the smoke
            // down again.
            _percent.SettingChanged -= OnChanged;
            foreach (var ps in Templates)
                if (ps != null) Scale(ps, 1f);
            Templates.Clear();
            // Clearing Seen lets a later Collect pick the prefabs up again. Originals is kept, so
            // scaling still starts from the first-seen values.
            Seen.Clear();
        }

        // pieces carry their effects in m_placeEffect, so each distinct smoke prefab is
        // turned down once; Seen keeps track of the ones already done
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        [HarmonyPostfix]
        private static void SceneLoaded(ZNetScene __instance)
        {
            Collect(__instance);
        }

        // other mods add their pieces after the scene is up; once the player exists the
        // placed prefabs are settled and the pass is cheap
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Only the local player's spawn starts a pass; other players' spawns are ignored.
            if (__instance == Player.m_localPlayer && ZNetScene.instance != null)
                Collect(ZNetScene.instance);
        }

        private static void Collect(ZNetScene scene)
        {
            if (scene.m_prefabs == null) return;
            // For example, 25 becomes a factor of 0.25.
            float factor = _percent.Value / 100f;
            foreach (var prefab in scene.m_prefabs)
            {
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                if (piece.m_placeEffect?.m_effectPrefabs == null) continue;
                foreach (var effect in piece.m_placeEffect.m_effectPrefabs)
                {
                    if (effect?.m_prefab == null) continue;
                    // HashSet.Add returns false for a prefab that is already in Seen, which skips
                    // a repeat pass.
                    if (!Seen.Add(effect.m_prefab)) continue;
                    foreach (var ps in effect.m_prefab.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Keeping every system here lets OnChanged rescale them without walking
                        // the prefabs again.
                        Templates.Add(ps);
                        Scale(ps, factor);
                    }
                }
            }
        }

        private static void OnChanged(object sender, System.EventArgs e)
        {
            float factor = _percent.Value / 100f;
            foreach (var ps in Templates)
                if (ps != null) Scale(ps, factor);
        }

        private static void Scale(ParticleSystem system, float factor)
        {
            var e = system.emission;
            var main = system.main;
            // The first call for a system stores its current values; later calls reuse them.
            if (!Originals.TryGetValue(system, out var orig))
            {
                orig = new Original
                {
                    Rate = e.rateOverTimeMultiplier,
                    RatePerMeter = e.rateOverDistanceMultiplier,
                    Max = main.maxParticles,
                    Bursts = new ParticleSystem.MinMaxCurve[e.burstCount],
                };
                for (int i = 0; i < orig.Bursts.Length; i++)
                    orig.Bursts[i] = e.GetBurst(i).count;
                Originals.Add(system, orig);
            }
            e.rateOverTimeMultiplier = orig.Rate * factor;
            e.rateOverDistanceMultiplier = orig.RatePerMeter * factor;
            // A Max of 40 becomes 10 at 25%. At 1% it becomes 0.4, which rounds to 0 and is raised
            // to 1. Only a factor of 0 gives 0.
            main.maxParticles = factor <= 0f ? 0 : Mathf.Max(1, Mathf.RoundToInt(orig.Max * factor));
            // Both lengths bound the loop, so a system whose burst count has changed since it was
            // first seen is not indexed past its end.
            for (int i = 0; i < orig.Bursts.Length && i < e.burstCount; i++)
            {
                var burst = e.GetBurst(i);
                burst.count = Scaled(orig.Bursts[i], factor);
                e.SetBurst(i, burst);
            }
        }

        // a burst that had particles keeps at least one, unless the setting is 0
        private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve count, float factor)
        {
            // A count of 8 at 25% gives 2. A count of 3 gives 0.75, which rounds to 1. A count of
            // 0 stays 0.
            float Fewer(float n) => factor <= 0f || n <= 0f ? 0f : Mathf.Max(1f, Mathf.Round(n * factor));
            switch (count.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(Fewer(count.constant));
                case ParticleSystemCurveMode.TwoConstants:
                {
                    return new ParticleSystem.MinMaxCurve(Fewer(count.constantMin), Fewer(count.constantMax));
                }
                // Curve modes only have their multiplier scaled, so the keep-at-least-one rule
                // does not apply to them.
                default:
                {
                    var curve = count;
                    // The multiplier comes from the stored original, so repeated calls do not
                    // shrink the curve further.
                    curve.curveMultiplier = count.curveMultiplier * factor;
                    return curve;
                }
            }
        }

        private sealed class Original
        {
            public float Rate;
            public float RatePerMeter;
            public int Max;
            public ParticleSystem.MinMaxCurve[] Bursts;
        }
    }
}
