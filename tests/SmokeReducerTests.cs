/*
 * Tests for Smoke Reducer. It scales the particle emission of fires, hit effects, cooking stations
 * and building dust, makes smoke spawn less often, caps smoke puffs and hides beehive bees.
 * Switching it off restores the original values. Ps makes every system with the same known values,
 * so each ratio is easy to read. Build wakes each inactive parent only after its components and
 * children are wired, so every system exists when its parent wakes. AssertReduced checks the
 * default result; the settings tests move single sliders and compare the rates.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using M = UnityEngine.ParticleSystemCurveMode;
using SR = SmokeReducer.Plugin;

namespace Tests;

public class SmokeReducerTests
{
  // fire flame, hit template, oven slot, done, burnt, building dust
  ParticleSystem[] all;
  SmokeSpawner spawner;
  Beehive hive;
  GameObject bees;

  // On a new child: 10 a second, 4 a metre, cap 100, one sure burst of 30.
  static ParticleSystem Ps(GameObject parent, string name = "ps")
  {
    var ps = new GameObject(name).AddComponent<ParticleSystem>();
    ps.transform.SetParent(parent.transform, false);
    // emission and main are Unity module structs that point at the system, so setting values
    // through these local copies changes the system itself.
    var e = ps.emission;
    e.rateOverDistanceMultiplier = 4;
    e.SetBursts(new[] { new ParticleSystem.Burst(0, 30) });
    var main = ps.main;
    main.maxParticles = 100;
    return ps;
  }

  static float Rate(ParticleSystem ps) => ps.emission.rateOverTimeMultiplier;

  static (float, float, int, float, float) Of(ParticleSystem ps) => (Rate(ps), ps.emission.rateOverDistanceMultiplier,
    ps.main.maxParticles, ps.emission.GetBurst(0).probability, ps.emission.GetBurst(0).count.constant);

  static GameObject Asleep(string name)
  {
    var go = new GameObject(name);
    go.SetActive(false);
    return go;
  }

  static EffectList.EffectData[] Fx(GameObject prefab) => new[] { new EffectList.EffectData { m_prefab = prefab } };

  // A scene prefab: a piece that places one system.
  static ParticleSystem Dust(ZNetScene scene)
  {
    var dust = new GameObject("dust");
    var piece = new GameObject("piece").AddComponent<Piece>();
    piece.m_placeEffect.m_effectPrefabs = Fx(dust);
    // Adding the piece to the scene's prefab list lets its placed dust be found when the scene
    // wakes.
    scene.m_prefabs.Add(piece.gameObject);
    return Ps(dust);
  }

  void Build()
  {
    var fire = Asleep("fire");
    new GameObject("smoke", typeof(SmokeSpawner)).transform.SetParent(fire.transform, false);
    var hit = new GameObject("burn");
    fire.AddComponent<Fire>().m_hitEffect.m_effectPrefabs = Fx(hit);
    var oven = Asleep("oven");
    var station = oven.AddComponent<CookingStation>();
    var scene = Asleep("scene").AddComponent<ZNetScene>();
    all = new[] { Ps(fire), Ps(hit), Ps(oven), Ps(oven), Ps(oven), Dust(scene) };
    (station.m_slots, station.m_donePS, station.m_burntPS) = (new[] { all[2].transform }, new[] { all[3] }, new[] { all[4] });
    // Parents are woken only once every system is in place, so all six exist when they wake.
    foreach (var go in new[] { fire, oven, scene.gameObject }) go.SetActive(true);
    hive = new GameObject("hive", typeof(ZNetView), typeof(Beehive)).GetComponent<Beehive>();
    hive.m_beeEffect = new GameObject("swarm");
    var apiary = new GameObject("Apiary");
    bees = Ps(apiary, "Bees").gameObject;
    apiary.AddComponent<WearNTear>();
    // This spawner is not under any fire; it is used for the interval and puff checks.
    spawner = new GameObject("smoke").AddComponent<SmokeSpawner>();
  }

  void AssertReduced()
  {
    hive.UpdateBees();
    // Every system is halved from 10 to 5, except the building dust, which drops to 2.5, a
    // quarter.
    Assert.Equal(new[] { 5, 5, 5, 5, 5, 2.5f }, all.Select(Rate));
    // The spawn interval doubles from its original 0.5 s to 1 s.
    Assert.Equal(1f, spawner.m_interval);
    // Both the hive's bee effect and the Bees system under the Apiary are hidden.
    Assert.False(hive.m_beeEffect.activeSelf || bees.activeSelf);
  }

  [Fact]
  public void TurnsSmokeDownAndBackWhenSwitchedOff()
  {
    using var world = new World().Tick("Smoke Reducer", false).Start();
    var wall = new GameObject("wall");
    // A system named bees under a wall instead of the Apiary must stay active, so only the
    // Apiary's Bees are hidden.
    var other = Ps(wall, "bees").gameObject;
    wall.AddComponent<WearNTear>();
    Build();
    world.Switch("Smoke Reducer", true);
    AssertReduced();
    Assert.True(other.activeSelf);
    world.Switch("Smoke Reducer", false);
    // Switching off puts back every starting value: rate, distance rate, cap, burst probability
    // and burst count.
    Assert.All(all, ps => Assert.Equal((10f, 4f, 100, 1f, 30f), Of(ps)));
    Assert.Equal(0.5f, spawner.m_interval);
    Assert.True(hive.m_beeEffect.activeSelf && bees.activeSelf);
    world.Switch("Smoke Reducer", true);
    AssertReduced();
  }

  [Fact]
  public void SettingsRescaleAndShowBees()
  {
    using var world = new World().Start();
    Build();
    hive.UpdateBees();
    world.Set<SR>("Bees", "Hide beehive bees", false);
    Assert.True(hive.m_beeEffect.activeSelf && bees.activeSelf);
    world.Set<SR>("Smoke", "Spawn interval multiplier", 3f);
    world.Set<SR>("Smoke", "Oven and cooking steam (%)", 25);
    world.Set<SR>("Ashlands fire", "Fire flames (%)", 100);
    world.Set<SR>("Ashlands fire", "Fire smoke (%)", 25);
    world.Set<SR>("Smoke", "Building smoke (%)", 50);
    // A multiplier of 3 on the 0.5 s base gives 1.5 s.
    Assert.Equal(1.5f, spawner.m_interval);
    // At 100% the fire flame keeps 10. The 25% settings bring the hit effect and the three oven
    // systems to 2.5, and 50% building smoke gives 5.
    Assert.Equal(new[] { 10, 2.5f, 2.5f, 2.5f, 2.5f, 5 }, all.Select(Rate));
  }

  [Fact]
  public void FireIsFainterAndPuffsCapped()
  {
    using var world = new World().Start();
    world.Set<SR>("Smoke", "Max smoke puffs", 10);
    Build();
    // With puffs capped at 10, the fire flame halves its rate, distance rate, cap and burst
    // probability, but keeps the burst count of 30.
    Assert.Equal((5f, 2f, 50, 0.5f, 30f), Of(all[0]));
    var mine = Fire.s_fires[0].m_smokeSpawner;
    mine.m_smokePrefab = spawner.m_smokePrefab = new GameObject("puff", typeof(MeshRenderer));
    mine.Spawn(0);
    spawner.Spawn(0);
    var b = new MaterialPropertyBlock();
    // The fire's puff is drawn at half alpha, while the loose spawner's puff is drawn at full
    // alpha.
    Assert.Equal(new[] { 0.5f, 1f }, Smoke.s_smoke.Select(s => { s.CustomUpdate(0); s.m_mr.GetPropertyBlock(b); return b.GetColor(Smoke.m_colorProp).a; }));
    for (int i = 0; i < 10; i++) spawner.Spawn(0);
    // Ten more spawns still leave the total at the cap of 10.
    Assert.Equal(10, Smoke.GetTotalSmoke());
  }

  [Theory]
  [InlineData(M.TwoConstants, 25, 1, 1, 8, 1, 1)]
  [InlineData(M.Curve, 25, 100, 2, 30, 0.25f, 25)]
  [InlineData(M.Constant, 0, 1, 0, 0, 1, 0)]
  public void BuildingSmokeOnSceneAwakeAndLocalSpawn(M mode, int percent, int cap, float min, float max, float mul, int newCap)
  {
    using var world = new World().Start();
    world.Set<SR>("Smoke", "Building smoke (%)", percent);
    var scene = Asleep("scene").AddComponent<ZNetScene>();
    var ps = Dust(scene);
    var main = ps.main;
    main.maxParticles = cap;
    ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0, new ParticleSystem.MinMaxCurve(2, 30) { mode = mode }) });
    scene.gameObject.SetActive(true);
    var c = ps.emission.GetBurst(0).count;
    // With two constants at 25%, 2 and 30 become 1 and 8, and cap 1 stays 1. A curve keeps 2 and
    // 30, takes multiplier 0.25 and drops cap 100 to 25. A constant at 0% makes the count and the
    // cap 0.
    Assert.Equal((min, max, mul, newCap), (c.constantMin, c.constantMax, c.curveMultiplier, ps.main.maxParticles));
    var late = Dust(scene);
    new GameObject("other").AddComponent<Player>().OnSpawned();
    // A piece added after the scene woke keeps its 10 until the local player spawns; another
    // player's spawn does not count.
    Assert.Equal(10f, Rate(late));
    (Player.m_localPlayer = new GameObject("me").AddComponent<Player>()).OnSpawned();
    // The rate becomes percent of 10, so 25% gives 2.5.
    Assert.Equal(percent / 10f, Rate(late));
  }

  [Theory]
  [InlineData(false, 20)]
  [InlineData(true, 30)]
  public void OldConfigCopiedOnlyWhenNewIsMissing(bool newExists, int puffs)
  {
    using var world = new World();
    void Cfg(string id, int n) => File.WriteAllText(Path.Combine(world.ConfigPath, id + ".cfg"), $"[Smoke]\nMax smoke puffs = {n}\n");
    Cfg("welravan.valheim.smokereducer", 20);
    if (newExists) Cfg(SR.Guid, 30);
    world.Start();
    // The older config's 20 is copied only when the new file is missing; if the new file exists,
    // its 30 stays.
    Assert.Equal(puffs, (int)world.Module<SR>().Config["Smoke", "Max smoke puffs"].BoxedValue);
  }
}
