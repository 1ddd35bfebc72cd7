/*
 * The plugin's entry point binds the settings, applies the patches, and runs Refresh about once a
 * second. It also holds the state that the ghost code in the same class shares. ReadPrefabs finds
 * the spawner and dungeon prefab hashes when a scene is first seen, and Forget clears them along
 * with every cache so a new world starts clean. NameOf turns a prefab hash into the name used in
 * hover text and messages, caching each result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using FentetorCore;
namespace SpawnerRestore
{
    public partial class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.spawnerrestore";
        public const string Name = "Fentetor's Spawner Restore";
        public const string Version = "1.0.0";
        private void Awake()
        {
            // Set first, so the patched code and Refresh can log from the start.
            Log = Logger;
            _ghosts = Config.Bind("General", "Ghosts", true, "Destroyed spawners show a see-through ghost where they stood. Look at one to see the price, press E to pay: the spawner comes back at that spot.");
            _distance = Config.Bind("General", "Ghost distance (m)", 40f, new ConfigDescription(
                "Ghosts show within this many meters of you.", new AcceptableValueRange<float>(10f, 100f)));
            _oldOnes = Config.Bind("General", "Spawners destroyed before", true, "Spawners of places and dungeons (the Ashlands totems, crypt and burial chamber piles, ...) destroyed before this mod also get a ghost: the place's blueprint and the game's own seeded roll tell where each one stood. Loose nests and piles destroyed before leave no trace; those destroyed from now on always get one.");
            for (var i = 0; i < Biomes.Length; i++)
            {
                // One cost entry per biome. Its index lines up with Biomes, BiomeNames and
                // DefaultCosts, and Cost depends on that alignment.
                Costs[i] = Config.Bind("Cost", BiomeNames[i], DefaultCosts[i],
                    new ConfigDescription("Coins to restore a spawner standing in the " + BiomeNames[i] + ". 0 = free. Free anyway in no-cost mode.",
                        new AcceptableValueRange<int>(0, 100000)));
            }

            PatchModule(typeof(Plugin));
        }
        private void OnDestroy()
        {
            // When the plugin goes away, its ghosts are removed and every cache is cleared.
            RemoveGhosts();
            Forget();
        }
        private float _timer;
        private float _nextWarning;
        private void Update()
        {
            // The countdown runs on frame time, so Refresh runs at most once per second.
            _timer -= Time.deltaTime;
            if (_timer > 0) return;
            _timer = 1;
            try { Refresh(); }
            catch (Exception e) { if (Time.time < _nextWarning) return; _nextWarning = Time.time + 60; Logger.LogWarning("Ghosts: " + e); }
        }
        /// <summary>
        /// The order here must match BiomeNames and DefaultCosts entry for entry.
        /// </summary>
        private static readonly Heightmap.Biome[] Biomes = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
        private static readonly string[] BiomeNames = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };
        private static readonly int[] DefaultCosts = { 25, 50, 100, 150, 200, 300, 500, 500 };
        private static readonly ConfigEntry<int>[] Costs = new ConfigEntry<int>[Biomes.Length];
        private static ConfigEntry<bool> _ghosts = null!;
        private static ConfigEntry<bool> _oldOnes = null!;
        private static ConfigEntry<float> _distance = null!;

        /// <summary>
        /// Clearing _scene makes the next Refresh treat the scene as new and read the prefabs
        /// again.
        /// </summary>
        private static void Forget() { Spawners.Clear(); Dungeons.Clear(); Names.Clear(); PlaceCache.Clear(); DungeonCache.Clear(); ZoneSeen.Clear(); Near.Clear(); _scene = null; }
        internal static ManualLogSource Log = null!;

        // The spawner prefabs: anything with a Destructible and an area to spawn over, bar the events' and EvilHeart; plus the dungeons. Read again when the scene changes.
        private static void ReadPrefabs()
        {
            Spawners.Clear();
            Dungeons.Clear();
            Names.Clear();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var hash = prefab.name.GetStableHashCode();
                // Dungeons are recorded before the Destructible check, so a dungeon prefab counts
                // even though it is not a spawner.
                if (prefab.GetComponent<DungeonGenerator>() != null) Dungeons.Add(hash);
                if (prefab.GetComponent<Destructible>() == null) continue;
                if (prefab.GetComponentInChildren<SpawnArea>(true) == null) continue;
                if (prefab.name.Contains("_event")) continue;
                if (prefab.name.StartsWith("EvilHeart")) continue;
                Spawners.Add(hash);
            }
            // The game's own objects that are about places rather than built pieces: for recognising one near you, and for having its hash at hand.
            _proxyHash = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
            // Both hashes are refreshed with each new scene; Refresh compares every nearby
            // object's prefab against them.
            _zoneCtrlHash = ZoneSystem.instance.m_zoneCtrlPrefab.name.GetStableHashCode();
            Log?.LogInfo(string.Format("{0} kinds of spawners, {1} kinds of dungeons.", Spawners.Count, Dungeons.Count));
        }
        private static int _proxyHash;
        private static int _zoneCtrlHash;

        // A spawner's name for the hover text, from the prefab: its hover text, else its name spelled out.
        internal static string NameOf(int prefab)
        {
            // Each name is worked out once per hash and cached until Forget.
            if (Names.TryGetValue(prefab, out var name)) return name;
            var prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // An unknown hash is shown as "Spawner" and is not cached.
            if (prefabObject == null) return "Spawner";
            var hover = prefabObject.GetComponentInChildren<HoverText>(true);
            if (hover != null && !string.IsNullOrEmpty(hover.m_text)) name = Localization.instance.Localize(hover.m_text);
            else
            {
                // "Spawner_StonePile" becomes "StonePile", and the loop below gives "Stone pile":
                // a space goes before each inner capital, which is then lowered.
                var n = prefabObject.name.Replace("Spawner_", "").Replace("Spawner", "").Replace("_", " ").Trim();
                var sb = new StringBuilder();
                for (var j = 0; j < n.Length; j++)
                {
                    var c = n[j];
                    if (j > 0 && char.IsUpper(c) && n[j - 1] != ' ') sb.Append(' ');
                    sb.Append(sb.Length > 0 && char.IsUpper(c) ? char.ToLowerInvariant(c) : c);
                }
                // A name that strips down to nothing falls back to "Spawner".
                name = sb.Length > 0 ? sb.ToString() : "Spawner";
            }
            Names[prefab] = name;
            return name;
        }

        // Where broken spawners are remembered: a list in the zone's control object.
        private static readonly int RuinsKey = "fentetor_spawner_ruins".GetStableHashCode();
        /// <summary>
        /// Root holds both the copy (Look) and the hover box, so destroying Root removes the whole
        /// ghost.
        /// </summary>
        private sealed class Ghost { public Ruin Ruin = null!; public GameObject? Root; public GameObject? Look; }
        private static readonly Color Tint = new Color(0.25f, 0.55f, 0.75f);
        /// <summary>
        /// Prefab hashes of the spawner kinds found by ReadPrefabs.
        /// </summary>
        private static readonly HashSet<int> Spawners = new HashSet<int>();
        private static readonly HashSet<int> Dungeons = new HashSet<int>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        /// <summary>
        /// Rolled spawners per place proxy, keyed by object id and kept until Forget.
        /// </summary>
        private static readonly Dictionary<ZDOID, List<Ruin>> PlaceCache = new Dictionary<ZDOID, List<Ruin>>();
        private static readonly Dictionary<ZDOID, List<Ruin>> DungeonCache = new Dictionary<ZDOID, List<Ruin>>();
        /// <summary>
        /// The ghosts currently shown, keyed by Key of their ruin.
        /// </summary>
        private static readonly Dictionary<string, Ghost> Ghosts = new Dictionary<string, Ghost>();
        /// <summary>
        /// When each zone was first seen loaded, for Refresh's 3-second wait.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> ZoneSeen = new Dictionary<Vector2s, float>();
        private static readonly List<ZDO> Near = new List<ZDO>();
        /// <summary>
        /// The scene whose prefabs were last read. A different instance means a world reload.
        /// </summary>
        private static ZNetScene _scene = null!;
    }
}
