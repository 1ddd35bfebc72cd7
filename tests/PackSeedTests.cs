/*
 * Tests for the modpack seed step. Files in the seed folder under the config path are copied to
 * the same relative place in the config path at start. The step also writes seeded.txt, which
 * records each relative path with either 40 uppercase hexadecimal digits or "own". The tests check
 * that seeding runs before modules read their enable checkboxes, and that the config of a plug-in
 * already loaded is read again. They also check that files the player made or changed are kept,
 * and that a missing seed folder or a failing pass still lets start-up finish.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace Tests;

public class PackSeedTests
{
  [BepInPlugin("test.other", "Other", "1.0")]
  public class OtherPlugin : BaseUnityPlugin
  {
    public ConfigEntry<int> Level;
    void Awake() => Level = Config.Bind("A", "Level", 1, "");
  }

  static string Seed(World world, string name, string text)
  {
    // The name may contain a subfolder, so the directory is created from the full path, not just
    // from the seed folder.
    string path = Path.Combine(world.ConfigPath, "FentetorModpack", "seed", name);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllText(path, text);
    // The returned path mirrors the name under the config path, which is where the seeded copy
    // should land.
    return Path.Combine(world.ConfigPath, name);
  }

  static string Seeded(World world) => File.ReadAllText(Path.Combine(world.ConfigPath, "FentetorModpack", "seeded.txt"));

  [Fact]
  public void TheStartAppliesTheSeedBeforeTheModulesReadTheirCheckboxes()
  {
    using var world = new World();
    string a = Seed(world, "a.cfg", "[A]\nX = 1\n");
    string b = Seed(world, Path.Combine("Sub", "b.cfg"), "[B]\nY = 2\n");
    Seed(world, "fentetor.valheim.world.cfg", "[Modules]\nHide Wisp = true\nSailing Tweaks = false\n");
    // The plug-in binds its config before its seed is written, so Level can only become 5 if that
    // file is read again after seeding.
    var other = (OtherPlugin)Chainloader.Load(typeof(OtherPlugin));
    Seed(world, "test.other.cfg", "[A]\nLevel = 5\n");
    world.Start();

    Assert.Equal("[A]\nX = 1\n", File.ReadAllText(a));
    Assert.Equal("[B]\nY = 2\n", File.ReadAllText(b));
    Assert.Matches(@"a\.cfg\t[0-9A-F]{40}", Seeded(world));
    // The dot in the pattern matches any path separator, so the check holds whichever separator
    // the platform uses.
    Assert.Matches(@"Sub.b\.cfg\t[0-9A-F]{40}", Seeded(world));
    // Four seeded files are applied in all; the one read again at once is what lets the loaded
    // plug-in see Level 5 below.
    Assert.True(world.Logged("4 files applied (1 read again at once)"));
    Assert.Equal(5, other.Level.Value);
    Assert.NotNull(world.Module<HideWisp.Plugin>());
    Assert.Null(world.Module<SailingTweaks.Plugin>());
  }

  [Fact]
  public void APlayersFileFromBeforeTheGameStartedStaysTheirs()
  {
    using var world = new World();
    string a = Seed(world, "a.cfg", "seed");
    File.WriteAllText(a, "mine");
    // A creation time long before the run marks the file as existing before the game started, so
    // it is recorded as the player's own and not overwritten.
    File.SetCreationTimeUtc(a, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
    world.Start();
    Assert.Contains("a.cfg\town", Seeded(world));
    Seed(world, "a.cfg", "seed 2");
    // Even with a changed seed, a file recorded as own stays untouched on a later run.
    world.Restart();
    Assert.Equal("mine", File.ReadAllText(a));
    Assert.Contains("a.cfg\town", Seeded(world));
  }

  [Fact]
  public void ALaterRunKeepsChangedFilesAndReplacesUntouchedOnesWhenTheSeedChanged()
  {
    using var world = new World();
    string changed = Seed(world, "changed.cfg", "seed");
    string untouched = Seed(world, "untouched.cfg", "seed");
    string same = Seed(world, "same.cfg", "seed");
    world.Start();
    File.WriteAllText(changed, "mine");
    Seed(world, "changed.cfg", "seed 2");
    Seed(world, "untouched.cfg", "seed 2");
    File.Delete(same);
    world.Restart();

    Assert.Equal("mine", File.ReadAllText(changed));
    Assert.Contains("changed.cfg\town", Seeded(world));
    Assert.Equal("seed 2", File.ReadAllText(untouched));
    // Left alone: a seeded file the player deleted comes back only when the seed changes.
    Assert.False(File.Exists(same));
    // changed.cfg no longer matches its recorded hash, so it is kept as own. untouched.cfg still
    // matches and its seed changed, so it is the one file applied.
    Assert.True(world.Logged("1 files applied (0 read again at once), 1 kept as the player's own."));
  }

  [Fact]
  public void NoSeedFolderTouchesNothingAndAFailedPassStillStarts()
  {
    using var world = new World().Start();
    // Without a seed folder the pass creates nothing, not even the folder for its record.
    Assert.False(Directory.Exists(Path.Combine(world.ConfigPath, "FentetorModpack")));

    Seed(world, "a.cfg", "seed");
    // A directory where seeded.txt belongs makes writing the record fail, which makes the whole
    // pass fail.
    Directory.CreateDirectory(Path.Combine(world.ConfigPath, "FentetorModpack", "seeded.txt"));
    world.Restart();
    Assert.True(world.Logged("Modpack settings not applied:"));
    // The failure is only logged, and modules still start.
    Assert.NotNull(world.Module<SailingTweaks.Plugin>());
  }
}
