using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class PlantGrowthFixTests
{
  const string Report = "Restarted stuck plants";

  // The count and the next report time live for the whole process, so they are zeroed first.
  static Plant Plant(World world, float updateTime)
  {
    Traverse.Create(typeof(PlantGrowthFix.Plugin)).Field("_unstuck").SetValue(0);
    Traverse.Create(typeof(PlantGrowthFix.Plugin)).Field("_nextReport").SetValue(0f);
    world.Start();
    var plant = new GameObject("plant").AddComponent<Plant>();
    plant.m_updateTime = updateTime;
    return plant;
  }

  [Fact]
  public void AStalledPlantIsMovedUpToNowAndGrows()
  {
    using var world = new World();
    var plant = Plant(world, 5f);
    plant.SUpdate(100f);
    Assert.Equal(100f, plant.m_updateTime);
    Assert.Equal(1, plant.m_updates);
    Assert.True(world.Logged(Report + " 1 time(s)"));
  }

  // A first update, and an update time already at now, are not counted; the next real restart is.
  [Theory]
  [InlineData(0f)]
  [InlineData(50f)]
  public void OnlyARealRestartIsCounted(float updateTime)
  {
    using var world = new World();
    var plant = Plant(world, updateTime);
    plant.SUpdate(50f);
    Assert.False(world.Logged(Report));
    plant.SUpdate(100f);
    Assert.True(world.Logged(Report + " 1 time(s)"));
  }

  [Fact]
  public void RestartsAreReportedAtMostOnceAMinuteAndCountedAfresh()
  {
    using var world = new World();
    var plant = Plant(world, 1f);
    foreach (float time in new[] { 100f, 130f, 160f, 161f }) plant.SUpdate(time);
    Assert.Equal(2, world.Log.FindAll(line => line.Contains(Report)).Count);
    Assert.True(world.Logged(Report + " 1 time(s)"));
    Assert.True(world.Logged(Report + " 3 time(s)"));
  }
}
