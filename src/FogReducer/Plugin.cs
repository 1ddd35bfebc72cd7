using System;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace FogReducer;

// Fog and brightness per biome, and less Mistlands mist, Ashlands heat blur and cave haze.
// 100% everywhere is the game's own look.
public class Plugin : FentetorModule
{
  // The same biomes and names as Spawner Restore lists, and the Ocean; _fog and _brightness follow
  // this order.
  static readonly Heightmap.Biome[] Biomes = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean };
  static readonly string[] BiomeNames = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean" };
  static readonly ConfigEntry<float>[] _fog = new ConfigEntry<float>[Biomes.Length];
  static readonly ConfigEntry<float>[] _brightness = new ConfigEntry<float>[Biomes.Length];
  static ConfigEntry<float> _mist, _heatBlur, _caveHaze;

  // The mist's and the heat blur's own values, taken the first time each is seen, so the sliders
  // scale those and never a value already scaled.
  static ParticleMist _mistSeen;
  static float _mistRate;
  static HeatDistortion _heatSeen;
  static float _heatIntensity;

  void Awake()
  {
    for (int i = 0; i < Biomes.Length; i++)
    {
      _fog[i] = Config.Bind(BiomeNames[i], "Fog (%)", 100f, new ConfigDescription("Fog in the " + BiomeNames[i] + ", in % of the game's own. 100 = the game's own, 0 = no fog.", new AcceptableValueRange<float>(0f, 100f)));
      _brightness[i] = Config.Bind(BiomeNames[i], "Brightness (%)", 100f, new ConfigDescription("Ambient light and sunlight in the " + BiomeNames[i] + ", in % of the game's own. 100 = the game's own.", new AcceptableValueRange<float>(0f, 200f)));
    }
    _mist = Config.Bind("Mistlands", "Mistlands mist (%)", 100f, new ConfigDescription("The Mistlands mist, in % of the game's own. 100 = the game's own, 0 = no mist.", new AcceptableValueRange<float>(0f, 100f)));
    _heatBlur = Config.Bind("Ashlands", "Ashlands heat blur (%)", 100f, new ConfigDescription("The Ashlands heat blur, in % of the game's own. 100 = the game's own, 0 = no blur.", new AcceptableValueRange<float>(0f, 100f)));
    _caveHaze = Config.Bind("Caves and dungeons", "Cave haze (%)", 100f, new ConfigDescription("Fog inside caves and dungeons, in % of the game's own; it replaces the biome's fog there. 100 = the game's own, 0 = no haze.", new AcceptableValueRange<float>(0f, 100f)));

    PatchModule(typeof(Plugin));
  }

  // The game sets the fog and light again on its next frame; the mist and heat blur get their own
  // values back here.
  void OnDestroy()
  {
    if (_mistSeen != null && _mistSeen.m_ps != null)
    {
      var emission = _mistSeen.m_ps.emission;
      emission.rateOverTimeMultiplier = _mistRate;
    }
    if (_heatSeen != null)
      _heatSeen.m_intensity = _heatIntensity;
    _mistSeen = null;
    _heatSeen = null;
  }

  // After the game has set the fog and light of the current environment for this frame: scaled by
  // the sliders of the local player's biome (Cave haze for the fog when inside).
  [HarmonyPatch(typeof(EnvMan), "SetEnv")]
  [HarmonyPostfix]
  private static void Scale(EnvMan __instance)
  {
    Player player = Player.m_localPlayer;
    if (player != null)
    {
      // A biome not in the list keeps the game's own fog and light.
      int i = Array.IndexOf(Biomes, player.GetCurrentBiome());
      float fog = player.InInterior() ? _caveHaze.Value : i >= 0 ? _fog[i].Value : 100f;
      RenderSettings.fogDensity *= fog / 100f;
      if (i >= 0)
      {
        float b = _brightness[i].Value / 100f;
        Color amb = RenderSettings.ambientLight;
        RenderSettings.ambientLight = new Color(amb.r * b, amb.g * b, amb.b * b, amb.a);
        if (__instance.m_dirLight != null)
          __instance.m_dirLight.intensity *= b;
      }
    }

    ParticleMist mist = ParticleMist.instance;
    if (mist != null && mist.m_ps != null)
    {
      var emission = mist.m_ps.emission;
      if (mist != _mistSeen)
      {
        _mistSeen = mist;
        _mistRate = emission.rateOverTimeMultiplier;
      }
      emission.rateOverTimeMultiplier = _mistRate * _mist.Value / 100f;
    }

    HeatDistortion heat = HeatDistortion.instance;
    if (heat != null)
    {
      if (heat != _heatSeen)
      {
        _heatSeen = heat;
        _heatIntensity = heat.m_intensity;
      }
      heat.m_intensity = _heatIntensity * _heatBlur.Value / 100f;
    }
  }
}
