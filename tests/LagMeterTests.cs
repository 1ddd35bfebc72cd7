/*
 * Tests for the Lag Meter module. A mod's behaviour sleeps in Update to make frames slow, and the
 * tests check the one report logged for a slow second, the fps threshold for that report, and that
 * switching the module off removes its player-loop markers and Harmony patches. Meter always
 * prepares in the same order: tick the module, load the plug-in, set the delay, then add the
 * behaviour. Each test then calls Start and drives frames itself. Reports filters the log for
 * report lines, and Markers counts Marker systems in the player loop.
 */
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace Tests;

[BepInPlugin("tests.slowmod", "Slow Mod", "1.0")]
public class SlowMod : BaseUnityPlugin { }

// A behaviour of the mod above whose Update takes Ms milliseconds.
public class SlowBehaviour : MonoBehaviour
{
  /// <summary>
  /// The delay is static, so a test can change it between frames without finding the component, and
  /// it holds for every instance.
  /// </summary>
  public static int Ms;
  void Update() => Thread.Sleep(Ms);
}

public class LagMeterTests
{
  // Lag Meter ticked, the slow mod loaded with one behaviour, the plug-in started.
  static World Meter(int ms)
  {
    var world = new World().Tick("Lag Meter");
    Chainloader.Load(typeof(SlowMod));
    SlowBehaviour.Ms = ms;
    new GameObject("slow").AddComponent<SlowBehaviour>();
    return world;
  }

  static string[] Reports(World world) => world.Log.Where(line => line.Contains("Slow second")).ToArray();

  /// <summary>
  /// Markers are searched only one level down, inside each top-level phase of the player loop, so
  /// deeper nesting would not be counted.
  /// </summary>
  static int Markers() =>
    PlayerLoop.GetCurrentPlayerLoop().subSystemList.SelectMany(phase => phase.subSystemList).Count(system => system.type.Name == "Marker");

  [Fact]
  public void ASlowSecondIsReportedWithItsHeaviestGroupSlowestModCountersAndContext()
  {
    using var world = Meter(30);
    var player = new GameObject("player").AddComponent<Player>();
    player.transform.position = new Vector3(10, 0, 20);
    player.m_inInterior = true;
    Player.m_localPlayer = player;
    var env = new GameObject("env").AddComponent<EnvMan>();
    (env.m_dayFraction, env.m_currentEnv.m_name) = (0.25f, "Rain");
    var ps = new GameObject("fire").AddComponent<ParticleSystem>();
    ps.particleCount = 7;
    ps.gameObject.AddComponent<Rigidbody>();
    new GameObject("rock").AddComponent<Rigidbody>().m_sleeping = true;
    // Twelve frames of 0.1 s give 1.2 s at 10 fps, well under the threshold, which completes one
    // slow second.
    world.Start().Frames(12, 0.1f);
    string report = Assert.Single(Reports(world));
    Assert.Contains("Heaviest: Scripts (game and mods)", report);
    Assert.Contains("Slowest mods: Slow Mod", report);
    Assert.Matches(@"Counters: main thread [\d.]+ ms \(peak [\d.]+ ms\)", report);
    // Only x and z of the position (10, 20) are reported, and y is left out; Rain and 0.25 come
    // from the EnvMan set above.
    Assert.Contains("Context: at 10, 20, Rain at 0.25 of the day, inside; 0 objects, 0 pieces (0 near), 1 characters, 1 players", report);
    // Only the fire's body counts as awake, because the rock's Rigidbody is marked as sleeping.
    Assert.Contains("1 particle systems (7 particles), 1 bodies awake", report);
  }

  [Fact]
  public void OnlyTheSecondUnder40FpsIsReported()
  {
    using var world = Meter(0);
    // At the default frame length, about 60 a second, no second falls under 40 fps, so nothing may
    // be logged.
    world.Start().Frames(60);
    Assert.Empty(Reports(world));
    SlowBehaviour.Ms = 30;
    world.Frames(12, 0.1f);
    Assert.Single(Reports(world));
  }

  [Fact]
  public void UntickingTakesOutTheMarkersAndTimersAndTickingPutsThemBackOnce()
  {
    using var world = Meter(30);
    var update = AccessTools.Method(typeof(SlowBehaviour), "Update");
    world.Start().Frames(1);
    int markers = Markers();
    Assert.True(markers > 0);
    // The meter's timer is a Harmony patch on the mod's Update, and the patch is identified here
    // by its owner id.
    Assert.Contains("fentetor.valheim.lagmeter", Harmony.GetPatchInfo(update).Owners);

    world.Switch("Lag Meter", false);
    Assert.Equal(0, Markers());
    // Switching off must unpatch the Update, so no owner at all remains on it.
    Assert.Empty(Harmony.GetPatchInfo(update).Owners);
    world.Frames(12, 0.1f);
    Assert.Empty(Reports(world));

    world.Switch("Lag Meter", true);
    world.Frames(12, 0.1f);
    // Ticking back on puts back exactly the earlier number of markers, not a second set.
    Assert.Equal(markers, Markers());
    Assert.Contains("Slowest mods: Slow Mod", Assert.Single(Reports(world)));
  }
}
