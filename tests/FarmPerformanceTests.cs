/*
 * Tests the Farm Performance module against small scenes of plant and crop prefabs. Renderers of
 * plants, and of crops a plant grows into, must lose their shadows while the module is on and get
 * them back when it is off. Growing and picking beyond a number of turns a frame wait for later
 * frames, growth sparkles are capped each second, and switching the module off carries out all
 * waiting work at once.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Farm = FarmPerformance.Plugin;

namespace Tests;

public class FarmPerformanceTests
{
  // The scene's prefabs: an onion sapling with sparkles, which grows into an onion crop, and a
  // raspberry bush no plant grows into. Each has a renderer casting two-sided shadows. Like the
  // game's prefabs they are not in the scene: they stand under an object that is off.
  static (GameObject plant, GameObject crop, GameObject berry) Prefabs()
  {
    var onion = new GameObject("Onion");
    var crop = Prefab<Pickable>("Pickable_Onion");
    crop.GetComponent<Pickable>().m_itemPrefab = onion;
    var berry = Prefab<Pickable>("RaspberryBush");
    berry.GetComponent<Pickable>().m_itemPrefab = onion;
    var plant = Prefab<Plant>("sapling_onion");
    // Being listed in a plant's m_grownPrefabs is what makes this a crop; the bush has the same
    // Pickable component but is in no list and keeps its shadows.
    plant.GetComponent<Plant>().m_grownPrefabs = new[] { crop };
    plant.GetComponent<Plant>().m_growEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("vfx_sparkle") } };
    new GameObject("scene").AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { plant, crop, berry });
    var assets = new GameObject("prefabs");
    assets.SetActive(false);
    foreach (var prefab in new[] { plant, crop, berry })
      prefab.transform.SetParent(assets.transform);
    return (plant, crop, berry);
  }

  static GameObject Prefab<T>(string name) where T : Component
  {
    var go = new GameObject(name);
    go.AddComponent<T>();
    go.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.TwoSided;
    return go;
  }

  /// <summary>
  /// Instantiates count copies of the prefab and returns each copy's T component.
  /// </summary>
  static T[] Make<T>(GameObject prefab, int count) => Enumerable.Range(0, count).Select(_ => Object.Instantiate(prefab).GetComponent<T>()).ToArray();

  /// <summary>
  /// Counts only copies, by their "(Clone)" name, so prefabs are left out and "Onion" never matches
  /// "Pickable_Onion(Clone)".
  /// </summary>
  static int Count(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name + "(Clone)");

  static ShadowCastingMode Shadows(Component c) => c.GetComponent<Renderer>().shadowCastingMode;

  [Fact]
  public void AWholeFieldGrowsAndIsPickedOverFramesWithoutShadowsOrAShowerOfSparkles()
  {
    using var world = new World();
    var prefabs = Prefabs();
    world.Start();
    var plants = Make<Plant>(prefabs.plant, 25);
    Assert.All(plants, p => Assert.Equal(ShadowCastingMode.Off, Shadows(p)));

    foreach (var plant in plants)
      plant.Grow();
    // With the default of ten turns a frame, ten of the 25 plants grow at once, ten more on the
    // next frame and the last five on the frame after.
    Assert.Equal(10, Count("Pickable_Onion"));
    world.Frames(1);
    Assert.Equal(20, Count("Pickable_Onion"));
    world.Frames(2);
    var crops = Object.FindObjectsOfType<Pickable>().Where(c => c.name == "Pickable_Onion(Clone)").ToArray();
    Assert.Equal(25, crops.Length);
    Assert.All(crops, c => Assert.Equal(ShadowCastingMode.Off, Shadows(c)));
    // Only five sparkles for 25 growths: the default per-second cap holds back the rest, while
    // every plant still becomes a crop.
    Assert.Equal(5, Count("vfx_sparkle"));

    foreach (var crop in crops)
      crop.RPC_Pick(0, 0);
    // Picking takes the same ten turns a frame: ten onions at once, the other fifteen over the
    // next two frames.
    Assert.Equal(10, Count("Onion"));
    world.Frames(2);
    Assert.Equal(25, Count("Onion"));
  }

  [Theory]
  [InlineData("plant", ShadowCastingMode.Off)]
  [InlineData("crop", ShadowCastingMode.Off)]
  [InlineData("berry", ShadowCastingMode.TwoSided)]
  public void PlantsAndCropsCastNoShadowsTillSwitchedOff(string kind, ShadowCastingMode seen)
  {
    // The module starts unticked, so "loaded" stands for an object already in the world when it is
    // switched on and "made" for one spawned afterwards.
    using var world = new World().Tick("Farm Performance", false);
    var (plant, crop, berry) = Prefabs();
    var prefab = kind == "plant" ? plant : kind == "crop" ? crop : berry;
    world.Start();
    var loaded = Object.Instantiate(prefab);
    world.Switch("Farm Performance", true);
    var made = Object.Instantiate(prefab);
    Assert.Equal(seen, Shadows(loaded.transform));
    Assert.Equal(seen, Shadows(made.transform));

    world.Switch("Farm Performance", false);
    // Switching off puts back the prefab's TwoSided mode on both copies, whatever mode they showed
    // before.
    Assert.Equal(ShadowCastingMode.TwoSided, Shadows(loaded.transform));
    Assert.Equal(ShadowCastingMode.TwoSided, Shadows(made.transform));
  }

  [Fact]
  public void SparklesAreCappedEachSecond()
  {
    using var world = new World();
    var prefabs = Prefabs();
    world.Start();
    world.Set<Farm>("Green Thumb", "Sparkles a second", 2);
    foreach (var plant in Make<Plant>(prefabs.plant, 3))
      plant.Grow();
    // Three plants grow at once, but with the cap at two a second only two sparkles are made.
    Assert.Equal(2, Count("vfx_sparkle"));

    world.Frames(61);
    foreach (var plant in Make<Plant>(prefabs.plant, 3))
      plant.Grow();
    // After the 61 frames the cap has room again, giving two more sparkles, while all six plants
    // became crops regardless of the cap.
    Assert.Equal(4, Count("vfx_sparkle"));
    Assert.Equal(6, Count("Pickable_Onion"));
  }

  // Three turns a frame: of four plants three grow at once; three crops picked (two onions each)
  // wait, one of them is gone by its turn; the bush, not a crop, is picked at once.
  [Theory]
  [InlineData(false)]
  [InlineData(true)]
  public void WhatWaitsIsDoneInTheNextFramesOrAtOnceWhenSwitchedOff(bool off)
  {
    using var world = new World();
    var prefabs = Prefabs();
    world.Start();
    world.Set<Farm>("Whole field", "Plants and crops a frame", 3);
    var crops = Make<Pickable>(prefabs.crop, 3);
    foreach (var plant in Make<Plant>(prefabs.plant, 4))
      plant.Grow();
    foreach (var crop in crops)
      crop.RPC_Pick(0, 1);
    Make<Pickable>(prefabs.berry, 1)[0].RPC_Pick(0, 0);
    Object.Destroy(crops[0].gameObject);
    // Only the bush's onion so far: three of the four plants took this frame's three turns, so the
    // fourth plant and all three picks wait.
    Assert.Equal(1, Count("Onion"));
    // Two crops are left of the three made once one is destroyed, plus the three grown plants.
    Assert.Equal(5, Count("Pickable_Onion"));

    if (off)
      world.Switch("Farm Performance", false);
    else
    {
      world.Frames(1);
      // The next frame's three turns go to the fourth plant, the destroyed crop's empty turn and
      // one pick of two onions: with the bush's onion, three.
      Assert.Equal(3, Count("Onion"));
      world.Frames(1);
    }
    // Both ways end the same: two onions from each remaining crop plus the bush's, and the fourth
    // plant grown.
    Assert.Equal(5, Count("Onion"));
    Assert.Equal(6, Count("Pickable_Onion"));
  }
}
