using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Xunit;

namespace Tests;

public class QuietCleanupTests
{
  // Memory in use until dropped; made in its own method so no hidden copy stays on a test's frame.
  byte[] _junk;
  void Hold(int mb) => _junk = new byte[mb << 20];

  // The module ticked on the given machine, a player in the state named by the words in how
  // (moving unless "still"), cleanup at 50 MB or anyway at 500 MB, then 200 frames (3.3 s).
  static World Start(string how = "nobody", GraphicsDeviceType device = GraphicsDeviceType.Direct3D11, int ram = 16384)
  {
    var world = new World().Tick("Quiet Cleanup");
    (SystemInfo.graphicsDeviceType, SystemInfo.systemMemorySize) = (device, ram);
    World.Scene(how);
    // The baseline is taken at start, so garbage left by earlier tests goes first.
    GC.Collect();
    GC.WaitForPendingFinalizers();
    world.Start();
    world.Set<QuietCleanup.Plugin>("General", "Clean up at a quiet moment after (MB)", 50);
    world.Set<QuietCleanup.Plugin>("General", "Clean up anyway after (MB)", 500);
    world.Frames(200);
    return world;
  }

  [Fact]
  public void HoldsTheEngineBackCleansUpInSlicesAndGivesItBack()
  {
    using var world = Start();
    Assert.Equal(GarbageCollector.Mode.Manual, GarbageCollector.GCMode);
    Assert.True(world.Logged("Automatic cleanup held back"));
    Hold(100);
    world.Frames(3);
    Assert.False(world.Logged("Cleaned up"));
    _junk = null;
    // Frames from the first collection step to the log: one step a frame.
    int collections = GC.CollectionCount(0), frames = 0;
    for (int i = 0; i < 60 && !world.Logged("Cleaned up"); i++)
    {
      world.Frames(1);
      if (GC.CollectionCount(0) > collections) frames++;
    }
    Assert.Equal(3, frames);
    var done = Regex.Match(string.Join("\n", world.Log), @"Cleaned up \(nobody playing\): (\d+) to (\d+) MB in use, 3 frames, \d+ ms of work, slowest frame 17 ms");
    Assert.True(done.Success);
    Assert.True(int.Parse(done.Groups[1].Value) - int.Parse(done.Groups[2].Value) >= 90);
    world.Switch("Quiet Cleanup", false);
    Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
  }

  [Theory]
  [InlineData(GraphicsDeviceType.Null, 32768, false)]
  [InlineData(GraphicsDeviceType.Direct3D11, 12287, false)]
  [InlineData(GraphicsDeviceType.Direct3D11, 12288, true)]
  public void ActiveOnlyWithAGraphicsDeviceAndTwelveGigabytes(GraphicsDeviceType device, int ram, bool active)
  {
    using var world = Start("nobody", device, ram);
    Hold(100);
    world.Frames(40);
    Assert.Equal(active ? GarbageCollector.Mode.Manual : GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
    Assert.Equal((!active, active), (world.Logged("Not active on this PC"), world.Logged("Cleaned up")));
  }

  [Theory]
  [InlineData("nobody", 100, "nobody playing")]
  [InlineData("teleporting chased", 100, "teleporting")]
  [InlineData("menu", 100, "menu")]
  [InlineData("map", 100, "map")]
  [InlineData("bed", 100, "bed")]
  [InlineData("sitting", 100, "sitting")]
  [InlineData("still", 100, "standing still")]
  [InlineData("", 100, null)]
  [InlineData("still attack", 100, null)]
  [InlineData("still steering", 100, null)]
  [InlineData("menu chased", 100, null)]
  [InlineData("bed inventory", 100, null)]
  [InlineData("bed store", 100, null)]
  [InlineData("chased", 600, "limit")]
  public void CleansUpOnceAtAQuietMomentOrPastTheLimit(string how, int mb, string why)
  {
    using var world = Start(how);
    Hold(mb);
    world.Frames(70);
    Assert.Equal(why == null ? 0 : 1, world.Log.Count(line => line.Contains("Cleaned up")));
    Assert.Equal(why != null, world.Logged($"Cleaned up ({why})"));
  }
}
