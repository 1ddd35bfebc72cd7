/*
 * Tests for the sailing module's changes to wind, ship forces, wave impacts, pushing a ship on
 * foot, sail visibility, minimap exploring and copying older settings. Build fills the shared
 * fields in a fixed order: the environment, then the local player, then a ship of mass 100 at (0,
 * 0, 5) pitched 30° with a sail cloth, then the player's relation to the ship. Only after that
 * does it start the world, so the scene is complete before start. Each test then changes settings
 * with world.Set and calls the patched game methods directly, comparing the results with worked
 * numbers.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Sail = SailingTweaks.Plugin;

namespace Tests;

public class SailingTweaksTests
{
  Player player;
  Ship ship;
  EnvMan env;
  Renderer sail;

  // Wind along x; the local player 1 standing on or 2 steering an owned ship 5 m ahead, pitched 30°
  // and facing z, with a sail.
  World Build(int on = 2)
  {
    var world = new World();
    env = new GameObject("env").AddComponent<EnvMan>();
    Player.m_localPlayer = player = new GameObject("player").AddComponent<Player>();
    var go = new GameObject("ship");
    go.AddComponent<ZNetView>();
    go.AddComponent<Rigidbody>().mass = 100;
    ship = go.AddComponent<Ship>();
    go.transform.position = new Vector3(0, 0, 5);
    go.transform.rotation = Quaternion.Euler(30, 0, 0);
    var cloth = new GameObject("cloth").AddComponent<Cloth>();
    cloth.transform.SetParent(go.transform, false);
    sail = cloth.gameObject.AddComponent<SkinnedMeshRenderer>();
    ship.m_sailCloth = cloth;
    if (on == 1) player.m_standingOnShip = ship;
    if (on == 2) player.m_controlledShip = ship;
    return world.Start();
  }

  [Fact]
  public void SteeringGivesTailwindAndFasterSailing()
  {
    using var world = Build();
    // While steering, the wind blows along z, which is the way the ship faces.
    Assert.True(env.GetWindDir() == Vector3.forward);
    // cos 30° along the wind x intensity 0.5 x factor 0.1 x 4.
    Assert.Equal(0.1732f, ship.GetSailForce(1, 0).magnitude, 4);
  }

  [Theory]
  [InlineData(2, true, false, false)]
  [InlineData(2, true, true, true)]
  [InlineData(1, false, false, false)]
  public void TailwindOnlyWhileSteeringAndAsSet(int on, bool sailUpOnly, bool sailUp, bool tail)
  {
    using var world = Build(on);
    world.Set<Sail>("1 - Wind", "Only with sail up", sailUpOnly);
    ship.m_sailUp = sailUp;
    // Whenever no tail wind applies, GetWindDir must return the raw m_windDir unchanged.
    Assert.True((tail ? Vector3.forward : env.m_windDir) == env.GetWindDir());
  }

  [Theory]
  [InlineData(2, 0.1f, 0.3f)]
  [InlineData(2, 0.5f, 0.5f)]
  [InlineData(1, 0.1f, 0.1f)]
  public void MinimumWindWhileSteering(int on, float wind, float expected)
  {
    using var world = Build(on);
    world.Set<Sail>("1 - Wind", "Minimum wind strength (%)", 30f);
    env.m_windIntensity = wind;
    // The minimum is a floor, not an addition: 0.1 rises to 0.3, 0.5 stays 0.5, and a passenger
    // who is not steering gets the raw 0.1.
    Assert.Equal(expected, env.GetWindIntensity(), 4);
  }

  static void Throw() => throw new InvalidOperationException();

  // Rowing 3 x 2 = 6; sailing (cos 30° + offset 1 / 4) x 0.05 x 4.
  [Theory]
  [InlineData(false, false, 6f)]
  [InlineData(true, false, 0.2232f)]
  [InlineData(false, true, 0f)]
  public void RowingAndOffsetScaledOnlyDuringTheStep(bool sailUp, bool throws, float force)
  {
    using var world = Build();
    ship.m_sailUp = sailUp;
    ship.m_backwardForce = 3;
    ship.m_sailForceOffset = 1;
    if (throws)
      new Harmony("tests").Patch(typeof(Ship).GetMethod("CustomFixedUpdate"), new HarmonyMethod(((Action)Throw).Method));
    Assert.Equal(throws, Record.Exception(() => ship.CustomFixedUpdate(0.02f)) != null);
    Assert.Equal(force, ship.m_lastForce.magnitude, 3);
    // In every row, including the one that throws, both fields read their set values afterwards,
    // so the scaling lasts only for the step itself.
    Assert.Equal((3f, 1f), (ship.m_backwardForce, ship.m_sailForceOffset));
  }

  // From depth 0 at time 9 to the depth at time 10; the last splash was at lastHit.
  [Theory]
  [InlineData(true, -4f, 0f, 1, 0f)]
  [InlineData(true, -1f, 0f, 0, 0f)]
  [InlineData(true, -4f, 9f, 0, 0f)]
  [InlineData(true, 4f, 0f, 0, 0f)]
  [InlineData(false, -4f, 0f, 1, 10f)]
  public void NoWaveDamageStillSplashes(bool on, float depth, float lastHit, int splashes, float damage)
  {
    using var world = Build();
    world.Set<Sail>("3 - Ship", "No wave damage", on);
    // A prefab named splash lets the test count the spawned copies by their "(Clone)" names.
    ship.m_waterImpactEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("splash") } };
    ship.m_lastUpdateWaterForceTime = 9;
    ship.m_lastWaterImpactTime = lastHit;
    // Only a drop that is large enough (-4, not -1, and not a rise of +4) with no recent hit
    // (lastHit 0, not 9) splashes. With the setting on it deals no damage; with it off the same
    // splash deals 10.
    ship.UpdateWaterForce(depth, 10);
    Assert.Equal(splashes, UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "splash(Clone)"));
    Assert.Equal(damage, ship.m_waterImpactDamageTaken);
    // Depth and time are always updated, and the impact time is updated only when a splash
    // happened.
    Assert.Equal((depth, 10f, splashes == 1 ? 10f : lastHit), (ship.m_lastDepth, ship.m_lastUpdateWaterForceTime, ship.m_lastWaterImpactTime));
  }

  // on: 0 beside it, 1 on it, 2 steering it, 3 beside a ship someone else owns.
  [Theory]
  [InlineData(0, 1f, true)]
  [InlineData(1, 1f, false)]
  [InlineData(2, 1f, false)]
  [InlineData(3, 1f, false)]
  [InlineData(0, -1f, false)]
  public void WalkingIntoAShipPushesIt(int on, float dz, bool pushed)
  {
    using var world = Build(on);
    // Giving the ship's ZDO another owner makes the ship not the local player's, and then there is
    // no push.
    if (on == 3) ship.m_nview.m_zdo.m_owner = 7;
    // The z of the move direction decides whether the player walks toward the ship at z 5 or away
    // from it. Only walking toward it while beside it pushes.
    player.m_moveDir = new Vector3(0, 1, dz);
    var rb = ship.GetComponent<Rigidbody>();
    player.OnCollisionStay(new Collision { rigidbody = rb, contacts = new[] { new ContactPoint(new Vector3(0, 0, 4), Vector3.up) } });
    Assert.Equal(pushed ? 1 : 0, rb.ForceCount);
    if (pushed)
      Assert.True(rb.LastForce == new Vector3(0, 0, 400) && rb.LastForcePosition == new Vector3(0, 0, 4));
  }

  // One physics step with the sail up or down; whether the sail shows.
  bool Step(bool up)
  {
    ship.m_sailUp = up;
    ship.CustomFixedUpdate(0.02f);
    return sail.enabled;
  }

  [Fact]
  public void HidesTheSailWhileUpOnBoardUntilTurnedOff()
  {
    using var world = Build();
    world.Set<Sail>("4 - View", "Hide sail", true);
    Assert.False(Step(true));
    Assert.True(Step(false));
    Step(true);
    world.Set<Sail>("4 - View", "Hide sail", false);
    // The sail is hidden only while it is up, and it shows again when lowered. Once the setting is
    // off, the next step shows it even with the sail up.
    Assert.True(Step(true));
  }

  [Theory]
  [InlineData(1, 200f)]
  [InlineData(2, 200f)]
  [InlineData(0, 100f)]
  public void MapRevealRadiusGrowsOnAShip(int on, float radius)
  {
    using var world = Build(on);
    var map = new GameObject("map").AddComponent<Minimap>();
    map.UpdateExplore(1, player);
    // The larger radius is used for this call only, and the stored m_exploreRadius stays at 100.
    Assert.Equal(radius, map.m_lastExploreRadius);
    Assert.Equal(100f, map.m_exploreRadius);
  }

  [Theory]
  [InlineData(false, 7f)]
  [InlineData(true, 9f)]
  public void OldSettingsCopiedOnlyWhenTheOwnFileIsMissing(bool own, float strength)
  {
    using var world = new World();
    // The older config file is copied to the new name only when the new file is missing; if the
    // new file exists, its 9 wins.
    File.WriteAllText(Path.Combine(world.ConfigPath, "welravan.valheim.sailingtweaks.cfg"), "[3 - Ship]\nPush strength = 7\n");
    if (own)
      File.WriteAllText(Path.Combine(world.ConfigPath, "fentetor.valheim.sailingtweaks.cfg"), "[3 - Ship]\nPush strength = 9\n");
    world.Start();
    Assert.Equal(strength, world.Module<Sail>().Config["3 - Ship", "Push strength"].BoxedValue);
  }
}
