/*
 * Checks the modules as a whole set. Starting a World writes the world config with each module's
 * on or off state, logs a start line only for modules that are on, and builds only those modules.
 * Ticking a module flagged risky before start logs a warning. Switching Sound Levels off and on at
 * run time must undo and then redo both its Harmony patch and its change to an audio source that
 * already exists.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class CoreTests
{
  /// <summary>
  /// Display names that must read "Name = true" in the world config and log "Starting Name." with
  /// no ticking.
  /// </summary>
  static readonly string[] DefaultOn = { "Sailing Tweaks", "Vein Mining", "Fog Reducer", "Smoke Reducer", "Pickable Lights", "Sound Levels",
    "Plant Growth Fix", "Farm Performance", "Smart Save", "Spawner Restore" };
  /// <summary>
  /// Names that must default to false and log no start line.
  /// </summary>
  static readonly string[] DefaultOff = { "Hide Wisp", "Quiet Cleanup", "Lag Meter" };

  [Fact]
  public void StartsTheDefaultOnModulesWithACheckboxEach()
  {
    using var world = new World().Start();
    string cfg = File.ReadAllText(Path.Combine(world.ConfigPath, "fentetor.valheim.world.cfg"));
    foreach (string name in DefaultOn)
    {
      Assert.Contains($"{name} = true", cfg);
      Assert.True(world.Logged($"Starting {name}."), name);
    }
    foreach (string name in DefaultOff)
    {
      Assert.Contains($"{name} = false", cfg);
      Assert.False(world.Logged($"Starting {name}."), name);
    }
    Assert.NotNull(world.Module<SailingTweaks.Plugin>());
    Assert.Null(world.Module<QuietCleanup.Plugin>());
    Assert.True(File.Exists(Path.Combine(world.ConfigPath, "fentetor.valheim.sailingtweaks.cfg")));
    // Runs three frames with the default set of modules on; no assertion follows it.
    world.Frames(3);
  }

  [Fact]
  public void ARiskyModuleTickedWarns()
  {
    using var world = new World().Tick("Quiet Cleanup").Start();
    Assert.NotNull(world.Module<QuietCleanup.Plugin>());
    Assert.True(world.Logged("Quiet Cleanup is on, and it is flagged risky."));
  }

  [Fact]
  public void UntickingStopsAModuleAndTickingStartsItAgain()
  {
    using var world = new World();
    var generator = new GameObject("generator").AddComponent<ShieldGenerator>();
    var hum = new GameObject("hum").AddComponent<AudioSource>();
    hum.transform.SetParent(generator.transform, false);
    hum.volume = 0.5f;
    var start = AccessTools.Method(typeof(ShieldGenerator), "Start");
    world.Start();
    // The generator existed before the world started, so the drop from 0.5 to 0.1 happens without
    // ShieldGenerator.Start being called.
    Assert.Equal(0.1f, hum.volume, 3);
    Assert.Contains("fentetor.valheim.soundlevels", Harmony.GetPatchInfo(start).Owners);

    world.Switch("Sound Levels", false);
    Assert.Null(world.Module<SoundLevels.Plugin>());
    Assert.Equal(0.5f, hum.volume, 3);
    // Harmony.GetPatchInfo gives null once a method has no patches left, hence the fallback to an
    // empty list.
    Assert.DoesNotContain("fentetor.valheim.soundlevels", Harmony.GetPatchInfo(start)?.Owners ?? Enumerable.Empty<string>());

    world.Switch("Sound Levels", true);
    Assert.NotNull(world.Module<SoundLevels.Plugin>());
    Assert.Equal(0.1f, hum.volume, 3);
    Assert.Contains("fentetor.valheim.soundlevels", Harmony.GetPatchInfo(start).Owners);
  }
}
