/*
 * Tests for SmartSave. Once a save is due, the game saves only at a quiet moment, or when the
 * longest wait runs out, and it never saves in sessions that must not save or with too little disk
 * space. Start makes the game, the network and the scene state named by how, then runs frames so
 * the module can watch whether the player is quiet. Saves reads the profile and world save
 * counters as one pair. Dispose resets the static session flags, so one test's flags do not carry
 * over to the next.
 */
using System;
using UnityEngine;
using Xunit;

namespace Tests;

public class SmartSaveTests : IDisposable
{
  public void Dispose() => SaveSystem.m_sessionFlags = SaveSystemSessionFlags.None;

  // The game, the network and a player in the state named by the words in how (moving unless
  // "still"), then the start and 200 frames (3.3 s).
  static Game Start(World world, string how)
  {
    var game = new GameObject("game").AddComponent<Game>();
    new GameObject("znet").AddComponent<ZNet>();
    World.Scene(how);
    world.Start().Frames(200);
    return game;
  }

  static (int, int) Saves(Game game) => (game.m_profileSaves, ZNet.instance.m_saveCount);

  [Fact]
  public void SavesOnceDueAtAQuietMomentAndCountsFromThere()
  {
    using var world = new World();
    var game = Start(world, "menu");
    world.Set<SmartSave.Plugin>("General", "Save every (minutes)", 10);
    // 599 s is one short of the 600 s interval from 10 minutes, so nothing is saved yet and the
    // timer keeps counting.
    game.UpdateSaving(599);
    Assert.Equal(600f, Game.m_saveInterval);
    Assert.Equal((599f, (0, 0)), (game.m_saveTimer, Saves(game)));
    game.UpdateSaving(2);
    // Two more seconds pass 600, so both saves run, and the timer starts again from 0 rather than
    // from the 1 s overshoot.
    Assert.Equal((0f, (1, 1)), (game.m_saveTimer, Saves(game)));
    Assert.Equal("Autosaving...", Player.m_localPlayer.m_lastMessage);
  }

  [Fact]
  public void OffLetsTheGameSaveOnTheDot()
  {
    using var world = new World();
    var game = Start(world, "chased");
    world.Set<SmartSave.Plugin>("General", "Wait for a quiet moment", false);
    world.Set<SmartSave.Plugin>("General", "Save every (minutes)", 5);
    // With waiting off, 301 s passes the 300 s interval and saves at once, even though the player
    // is being chased.
    game.UpdateSaving(301);
    Assert.Equal(300f, Game.m_saveInterval);
    Assert.Equal((1, 1), Saves(game));
  }

  [Theory]
  [InlineData("nobody", true)]
  [InlineData("inventory", true)]
  [InlineData("menu", true)]
  [InlineData("store", true)]
  [InlineData("map", true)]
  [InlineData("sitting", true)]
  [InlineData("bed", true)]
  [InlineData("attached", true)]
  [InlineData("still", true)]
  [InlineData("", false)]
  [InlineData("still attack", false)]
  [InlineData("still attached steering", false)]
  [InlineData("menu chased", false)]
  public void WaitsForAQuietMomentOnceDue(string how, bool quiet)
  {
    using var world = new World();
    var game = Start(world, how);
    // 1801 s is just past the 1800 s due time the tests assume by default, which the 1859 + 1 case
    // below also bears out.
    game.UpdateSaving(1801);
    Assert.Equal(quiet ? (1, 1) : (0, 0), Saves(game));
  }

  [Fact]
  public void NeverQuietSavesOnceTheWaitRunsOut()
  {
    using var world = new World();
    var game = Start(world, "still chased");
    world.Set<SmartSave.Plugin>("General", "Wait at most (minutes)", 1);
    world.Set<SmartSave.Plugin>("General", "Show save message", false);
    game.UpdateSaving(1859);
    Assert.Equal((0, 0), Saves(game));
    game.UpdateSaving(1);
    // 1859 s is 59 s into the one-minute wait after 1800 s, and one more second reaches 1860,
    // which forces the save even though the player is chased.
    Assert.Equal((1, 1), Saves(game));
    // With the message setting off, the forced save shows nothing.
    Assert.Null(Player.m_localPlayer.m_lastMessage);
  }

  [Theory]
  [InlineData(SaveSystemSessionFlags.Client, true, 0f)]
  [InlineData(SaveSystemSessionFlags.InMemory, true, 0f)]
  [InlineData(SaveSystemSessionFlags.WorldLoad, true, 0f)]
  [InlineData(SaveSystemSessionFlags.WaitingForResetCheck, true, 0f)]
  [InlineData(SaveSystemSessionFlags.None, false, 1700f)]
  public void NoSaveInASessionThatMustNotOrWithTooLittleDisk(SaveSystemSessionFlags flags, bool disk, float timer)
  {
    using var world = new World();
    var game = Start(world, "nobody");
    SaveSystem.m_sessionFlags = flags;
    ZNet.instance.m_enoughDiskSpace = disk;
    game.UpdateSaving(2000);
    // In the barred sessions the timer stays at 0. With too little disk space nothing is saved,
    // but the timer is left at 1700 after 2000 s.
    Assert.Equal((timer, (0, 0)), (game.m_saveTimer, Saves(game)));
  }
}
