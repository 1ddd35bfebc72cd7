/*
 * Tests the Fog Reducer module, which scales the current environment's fog density, ambient light
 * and sun intensity by percentages set per biome, and the mist and heat blur by their own sliders.
 * Each test builds an EnvMan with a sun and fixed day values plus a local player in a chosen
 * biome, starts the World, moves sliders through World.Set and checks the values after frames run.
 * Slider changes must show on the next frame without compounding, and switching the module off
 * must bring back the game's values.
 */
using UnityEngine;
using Xunit;
using Fog = FogReducer.Plugin;

namespace Tests;

public class FogReducerTests
{
  /// <summary>
  /// Section names; their order sets which percentages each biome gets in the theory below, Deep
  /// North eighth and Ocean ninth.
  /// </summary>
  static readonly string[] Names = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean" };

  // The game's own values: fog 0.02, ambient 0.4, sun 1.2.
  static EnvMan Build(Heightmap.Biome biome, bool inside = false)
  {
    var env = new GameObject("env").AddComponent<EnvMan>();
    env.m_dirLight = new GameObject("sun").AddComponent<Light>();
    env.m_currentEnv = new EnvSetup { m_fogDensityDay = 0.02f, m_ambColorDay = new Color(0.4f, 0.4f, 0.4f), m_lightIntensityDay = 1.2f };
    var player = new GameObject("player").AddComponent<Player>();
    player.m_currentBiome = biome;
    player.m_inInterior = inside;
    Player.m_localPlayer = player;
    return env;
  }

  /// <summary>
  /// Compares against Build's fixed 0.02, 0.4 and 1.2 scaled by the fractions given: fog 0.25 means
  /// a density of 0.005.
  /// </summary>
  static void Seen(EnvMan env, float fog, float light)
  {
    Assert.Equal(0.02f * fog, RenderSettings.fogDensity, 5);
    Assert.Equal(0.4f * light, RenderSettings.ambientLight.r, 4);
    Assert.Equal(1.2f * light, env.m_dirLight.intensity, 4);
  }

  [Fact]
  public void MovedSlidersShowOnTheNextFrame()
  {
    using var world = new World();
    var env = Build(Heightmap.Biome.Swamp);
    world.Start().Frames(1);
    Seen(env, 1f, 1f);

    world.Set<Fog>("Swamp", "Fog (%)", 25f);
    world.Set<Fog>("Swamp", "Brightness (%)", 150f);
    world.Frames(1);
    Seen(env, 0.25f, 1.5f);
    // Two more frames leave 0.25 and 1.5 in place, so each frame scales the game's values rather
    // than the last scaled ones.
    world.Frames(2);
    Seen(env, 0.25f, 1.5f);
  }

  // Each biome gets 10% fog and 20% brightness times its place in the list; Cave haze is 5%.
  [Theory]
  [InlineData(Heightmap.Biome.Meadows, false, 0.1f, 0.2f)]
  [InlineData(Heightmap.Biome.BlackForest, false, 0.2f, 0.4f)]
  [InlineData(Heightmap.Biome.Swamp, false, 0.3f, 0.6f)]
  [InlineData(Heightmap.Biome.DeepNorth, false, 0.8f, 1.6f)]
  [InlineData(Heightmap.Biome.Mountain, true, 0.05f, 0.8f)]
  [InlineData(Heightmap.Biome.Ocean, false, 0.9f, 1.8f)]
  [InlineData(Heightmap.Biome.None, false, 1f, 1f)]
  public void ThePlayersBiomeOrCaveHazeSetsTheFogAndItsBiomeTheLight(Heightmap.Biome biome, bool inside, float fog, float light)
  {
    using var world = new World();
    var env = Build(biome, inside);
    world.Start();
    for (int i = 0; i < Names.Length; i++)
    {
      world.Set<Fog>(Names[i], "Fog (%)", 10f * (i + 1));
      world.Set<Fog>(Names[i], "Brightness (%)", 20f * (i + 1));
    }
    // Inside, the cave haze replaces the biome's fog while brightness still follows the biome:
    // Mountain gets 5% fog with the Mountains section's 80% light.
    world.Set<Fog>("Caves and dungeons", "Cave haze (%)", 5f);
    world.Frames(1);
    // Deep North, eighth in Names, gives fog density 0.02 × 0.8 = 0.016 and sun 1.2 × 1.6 = 1.92;
    // biome None has no section and stays at 100%.
    Seen(env, fog, light);
  }

  // Mist and heat blur are scaled from their own values every frame, never from a scaled one.
  [Fact]
  public void MistAndHeatBlurScaleFromTheirOwnValues()
  {
    using var world = new World();
    Build(Heightmap.Biome.Mistlands);
    var mist = new GameObject("mist").AddComponent<ParticleMist>();
    mist.m_ps = mist.gameObject.AddComponent<ParticleSystem>();
    var heat = new GameObject("heat").AddComponent<HeatDistortion>();
    world.Start();
    world.Set<Fog>("Mistlands", "Mistlands mist (%)", 30f);
    world.Set<Fog>("Ashlands", "Ashlands heat blur (%)", 50f);
    world.Frames(3);
    // At 30% the mist's own rate of 10, seen in the switched-off test, becomes 3, and heat blur
    // goes from 1 to 0.5.
    Assert.Equal(3f, mist.m_ps.emission.rateOverTimeMultiplier, 4);
    Assert.Equal(0.5f, heat.m_intensity, 4);

    world.Set<Fog>("Mistlands", "Mistlands mist (%)", 60f);
    world.Set<Fog>("Ashlands", "Ashlands heat blur (%)", 20f);
    world.Frames(2);
    // 60% gives 6, not 3 × 0.6 = 1.8, and 20% gives 0.2, not 0.1, so scaling starts from the
    // stored originals.
    Assert.Equal(6f, mist.m_ps.emission.rateOverTimeMultiplier, 4);
    Assert.Equal(0.2f, heat.m_intensity, 4);
  }

  [Fact]
  public void SwitchedOffTheGamesOwnValuesStay()
  {
    using var world = new World();
    var env = Build(Heightmap.Biome.Plains);
    var mist = new GameObject("mist").AddComponent<ParticleMist>();
    mist.m_ps = mist.gameObject.AddComponent<ParticleSystem>();
    var heat = new GameObject("heat").AddComponent<HeatDistortion>();
    world.Start();
    world.Set<Fog>("Plains", "Fog (%)", 0f);
    world.Set<Fog>("Plains", "Brightness (%)", 50f);
    world.Set<Fog>("Mistlands", "Mistlands mist (%)", 0f);
    world.Set<Fog>("Ashlands", "Ashlands heat blur (%)", 0f);
    world.Frames(1);
    // Plains fog at 0% gives a density of 0, and 50% brightness halves both the ambient light and
    // the sun.
    Seen(env, 0f, 0.5f);

    world.Switch("Fog Reducer", false);
    world.Frames(2);
    // After the switch the frames leave the game's own values: full fog and light, mist rate 10
    // and heat intensity 1.
    Seen(env, 1f, 1f);
    Assert.Equal(10f, mist.m_ps.emission.rateOverTimeMultiplier, 4);
    Assert.Equal(1f, heat.m_intensity, 4);
  }
}
