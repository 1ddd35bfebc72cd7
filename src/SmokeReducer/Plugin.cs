/*
 * Thins smoke for better frame rates and wires up the fire, building-smoke and bee modules. Awake
 * migrates the config, binds every setting, patches this class and the three modules, then applies
 * everything to objects that already exist. Spawner intervals are multiplied from the interval
 * each spawner first had, and puffs are faded before a spawn whenever they are at the cap.
 * Cooking-station emission is scaled from each system's first-seen rate. OnDestroy restores the
 * modules, puts back the intervals it recorded, and resets the stations to 100%.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmokeReducer
{
    [BepInDependency(FentetorCore.FentetorModule.Guid)]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorCore.FentetorModule
    {
        public const string Guid = "fentetor.valheim.smokereducer";
        public const string Name = "Fentetor's Smoke Reducer";
        public const string Version = "1.2.1";

        private static ConfigEntry<float> _intervalMultiplier;
        private static ConfigEntry<int> _maxSmoke;
        private static ConfigEntry<int> _cookingSmoke;

        /// <summary>
        /// Stores each spawner's interval from the first time it is seen.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            SmokeSpawner, Original> Originals = new();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            ParticleSystem, OriginalRate> OriginalRates = new();
        // stations seen waking or found at the start; destroyed ones are dropped each time the list is used
        private static readonly List<CookingStation> Stations = new();

        // migration from the welravan.valheim.* config file of versions before the rename
        private void MigrateConfig()
        {
            // The old file's name is this plugin's Guid with its prefix replaced, in the BepInEx
            // config folder.
            string path = Path.Combine(Paths.ConfigPath,
                Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // A copy is made only when there is no current file and the old one exists, so
            // existing settings are never overwritten.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(path)) return;
            File.Copy(path, Config.ConfigFilePath);
            // reads the copied settings in
            Config.Reload();
        }

        private void Awake()
        {
            // Migration runs before the binds, so they read the copied values.
            MigrateConfig();
            _intervalMultiplier = Config.Bind("Smoke", "Spawn interval multiplier",
                2f,
                new ConfigDescription(
                    "Fires make smoke this many times less often: 2 = half the smoke, 1 = normal. Less smoke = better FPS.",
                    new AcceptableValueRange<float>(1f, 5f)));
            _maxSmoke = Config.Bind("Smoke", "Max smoke puffs",
                50,
                new ConfigDescription(
                    "Most smoke puffs around you at once (normal 100); the oldest fade first. Lower = better FPS.",
                    new AcceptableValueRange<int>(10, 100)));
            _cookingSmoke = Config.Bind("Smoke", "Oven and cooking steam (%)",
                50,
                new ConfigDescription(
                    "Steam and smoke from food in ovens and cooking stations (cooking, done and burnt food): 100 = normal, 0 = none.",
                    new AcceptableValueRange<int>(0, 100)));
            _intervalMultiplier.SettingChanged += (_, _) => ApplyAll();
            // This setting affects only the stations; spawner intervals follow the multiplier
            // alone.
            _cookingSmoke.SettingChanged += (_, _) => ApplyAllStations(_cookingSmoke.Value);
            // The modules bind before their patches, because those patches read the entries.
            AshlandsFire.Bind(Config);
            BuildSmoke.Bind(Config);
            Bees.Bind(Config);
            // Patching comes before the scans; the scans catch spawners, stations, fires, scenes
            // and hives that woke before the patches were in place.
            PatchModule(typeof(Plugin));
            PatchModule(typeof(AshlandsFire));
            PatchModule(typeof(BuildSmoke));
            PatchModule(typeof(Bees));
            AshlandsFire.ScanLoaded();
            BuildSmoke.ScanLoaded();
            Bees.ApplyAll();
            ApplyAll();
            // Unity's FindObjectsOfType returns active objects only. The Contains check skips
            // stations that StationAwake has already added.
            foreach (var station in FindObjectsOfType<CookingStation>())
                if (!Stations.Contains(station)) Stations.Add(station);
            ApplyAllStations(_cookingSmoke.Value);
            Logger.LogInfo($"Smoke puffs x1/{_intervalMultiplier.Value:0.#}, max {_maxSmoke.Value}, cooking steam {_cookingSmoke.Value}%.");
        }

        // puts back what the spawners, stations, fire, building smoke and bee modules changed
        private void OnDestroy()
        {
            AshlandsFire.Restore();
            BuildSmoke.Restore();
            Bees.Restore();
            // Only spawners with a recorded interval are put back; any others are left as they
            // are.
            foreach (var spawner in SmokeSpawner.Instances)
                if (spawner != null && Originals.TryGetValue(spawner, out var original)) spawner.m_interval = original.Interval;
            // At 100% every rate equals its first-seen value again.
            ApplyAllStations(100);
        }

        // every spawner's interval, scaled from the one it woke with

        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Awake))]
        [HarmonyPostfix]
        private static void SpawnerAwake(SmokeSpawner __instance)
        {
            Apply(__instance);
        }

        private static void Apply(SmokeSpawner spawner)
        {
            if (spawner == null) return;
            // GetValue records the interval on the first call only. With an interval of 1 s and a
            // multiplier of 2 the result is 2 s; changing the multiplier to 3 gives 3 s, not 6.
            var original = Originals.GetValue(spawner, s => new Original { Interval = s.m_interval });
            spawner.m_interval = original.Interval * _intervalMultiplier.Value;
        }

        private static void ApplyAll()
        {
            foreach (var instance in SmokeSpawner.Instances)
                Apply(instance as SmokeSpawner);
        }

        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Spawn))]
        [HarmonyPrefix]
        private static void BeforeSpawn()
        {
            int guard = 0;
            // The loop runs while the count is at or above the cap, which leaves room for the puff
            // about to spawn. The guard stops it after 100 fades, whatever the count does.
            while (Smoke.GetTotalSmoke() >= _maxSmoke.Value && guard++ < 100)
                Smoke.FadeOldest();
        }

        // steam from food being cooked: the particles of each slot, and those of done and burnt food

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
        [HarmonyPostfix]
        private static void StationAwake(CookingStation __instance)
        {
            // Destroyed stations compare equal to null in Unity and are pruned here.
            Stations.RemoveAll(s => s == null);
            Stations.Add(__instance);
            ApplyStation(__instance, _cookingSmoke.Value);
        }

        private static void ApplyAllStations(int percent)
        {
            Stations.RemoveAll(s => s == null);
            foreach (var station in Stations) ApplyStation(station, percent);
        }

        private static void ApplyStation(CookingStation station, int percent)
        {
            if (station == null || station.m_slots == null) return;
            foreach (var slot in station.m_slots)
                if (slot != null) Scale(slot.GetComponent<ParticleSystem>(), percent);
            if (station.m_donePS != null)
                foreach (var ps in station.m_donePS) Scale(ps, percent);
            if (station.m_burntPS != null)
                foreach (var ps in station.m_burntPS) Scale(ps, percent);
        }

        // fewer pieces, same lifetime: the size and how far each one rises stay as they were
        private static void Scale(ParticleSystem ps, int percent)
        {
            if (ps == null) return;
            var e = ps.emission;
            // The rate is recorded the first time a system is seen, so repeated calls do not
            // compound.
            var original = OriginalRates.GetValue(ps, p => new OriginalRate { Rate = p.emission.rateOverTimeMultiplier });
            // A rate of 20 at 50% becomes 10.
            e.rateOverTimeMultiplier = original.Rate * percent / 100f;
        }

        private sealed class Original
        {
            public float Interval;
        }

        private sealed class OriginalRate
        {
            public float Rate;
        }
    }
}
