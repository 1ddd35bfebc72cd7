/*
 * Tests for Sound Levels. Sounds under shield generators and portals are scaled by a factor for
 * each kind, whether the object woke before or after start, and they are restored when the module
 * is switched off. Rig builds an inactive object of the given type with a ZSFX, a plain
 * AudioSource and an EffectFade under it, then wakes it. Is checks all three against one factor.
 * Start first clears the plug-in's static record of described kinds; otherwise an earlier test's
 * entries would stop the one log line per kind from appearing.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class SoundLevelsTests
{
  // A generator or portal made the way a prefab wakes: a ZSFX (1), a plain source (0.5) and a
  // fader (base 0.8) under it.
  sealed class Rig
  {
    public readonly GameObject Root = new("rig");
    public readonly ZSFX Sfx;
    public readonly AudioSource Plain;
    public readonly EffectFade Fade;

    public Rig(Type type)
    {
      Root.SetActive(false);
      Root.AddComponent(type);
      Sfx = Source(Root, "sfx", 1f).gameObject.AddComponent<ZSFX>();
      Plain = Source(Root, "plain", 0.5f);
      Fade = Source(Root, "fade", 0.8f).gameObject.AddComponent<EffectFade>();
      Root.SetActive(true);
    }

    public void Is(float factor)
    {
      Assert.Equal(factor, Sfx.m_volumeModifier, 3);
      // The three kinds are scaled in different places: a plain source on its volume, a ZSFX
      // through its volume modifier, and a fader through its base volume.
      Assert.Equal(0.5f * factor, Plain.volume, 3);
      Assert.Equal(0.8f * factor, Fade.m_baseVolume, 3);
    }
  }

  static AudioSource Source(GameObject parent, string name, float volume)
  {
    var source = new GameObject(name).AddComponent<AudioSource>();
    source.volume = volume;
    source.transform.SetParent(parent.transform, false);
    return source;
  }

  // Each kind is logged once per process, so the record of logged kinds is emptied first.
  static World Start(World world)
  {
    // Described is private, so Traverse reaches it by name, and Clear empties it in place.
    Traverse.Create(typeof(SoundLevels.Plugin)).Field("Described").Method("Clear").GetValue();
    return world.Start();
  }

  [Theory]
  [InlineData(typeof(ShieldGenerator), "ShieldGenerator", 0.2f, false)]
  [InlineData(typeof(TeleportWorld), "Portal", 0.3f, false)]
  [InlineData(typeof(ShieldGenerator), "ShieldGenerator", 0.2f, true)]
  [InlineData(typeof(TeleportWorld), "Portal", 0.3f, true)]
  public void ScalesEachKindsSoundsAndLogsThemOnce(Type type, string kind, float factor, bool loadedFirst)
  {
    using var world = new World();
    Rig[] rigs = null;
    EffectFade lone = null;
    void Build()
    {
      rigs = new[] { new Rig(type), new Rig(type) };
      // This EffectFade is not under a generator or portal, so it must keep its 0.8.
      lone = Source(new GameObject("lone"), "f", 0.8f).gameObject.AddComponent<EffectFade>();
    }
    if (loadedFirst) Build();
    Start(world);
    if (!loadedFirst) Build();
    // One frame lets objects made after start be picked up as well.
    world.Frames(1);

    foreach (var rig in rigs) rig.Is(factor);
    Assert.Equal(0.8f, lone.m_baseVolume, 3);
    // The fader's own AudioSource already carries the scaled volume, 0.8 × factor.
    Assert.Equal(0.8f * factor, rigs[0].Fade.m_audioSource.volume, 3);
    // Two rigs of the same kind still give a single log line.
    Assert.Single(world.Log, line => line.Contains(kind + " sounds:"));
    Assert.True(world.Logged(kind + " sounds: sfx (no clip, ZSFX) plain (no clip, plain) fade (no clip, EffectFade)"));
  }

  [Fact]
  public void LowFuelLoopsMadeLaterAreScaledOncePerNewArray()
  {
    using var world = Start(new World());
    var prefab = new GameObject("loop");
    prefab.AddComponent<AudioSource>().volume = 0.5f;
    var generator = new GameObject("generator").AddComponent<ShieldGenerator>();
    generator.m_lowFuelLoopEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } };
    world.Frames(1);

    AudioSource Loop() => generator.m_lowLoopInstances[0].GetComponent<AudioSource>();
    generator.m_fuel = 0f;
    generator.UpdateShield();
    // The loop comes from a prefab at 0.5 and lands at 0.1, which is the generator's 0.2 factor.
    Assert.Equal(0.1f, Loop().volume, 3);

    // The same array again: left as it is.
    Loop().volume = 0.9f;
    generator.UpdateShield();
    Assert.Equal(0.9f, Loop().volume, 3);

    // Refuelled, then low again: a new array, scaled.
    generator.m_fuel = 10f;
    generator.UpdateShield();
    generator.m_fuel = 0f;
    generator.UpdateShield();
    // Scaling follows the instance array, so the new array from running low again is scaled
    // afresh.
    Assert.Equal(0.1f, Loop().volume, 3);
    // The prefab keeps its 0.5; only its instances are scaled.
    Assert.Equal(0.5f, prefab.GetComponent<AudioSource>().volume, 3);
  }

  [Fact]
  public void ASliderRescalesFromTheOriginalsAndSwitchingOffPutsThemBack()
  {
    using var world = Start(new World());
    var generator = new Rig(typeof(ShieldGenerator));
    var portal = new Rig(typeof(TeleportWorld));
    world.Frames(1);

    world.Set<SoundLevels.Plugin>("Volume", "Shield generator (%)", 50);
    // Each slider rescales from the stored originals, so moving one leaves the other kind at its
    // own factor.
    generator.Is(0.5f);
    portal.Is(0.3f);
    world.Set<SoundLevels.Plugin>("Volume", "Portals (%)", 60);
    portal.Is(0.6f);
    generator.Is(0.5f);

    world.Switch("Sound Levels", false);
    // Switching off restores the original volumes, which is a factor of 1.
    generator.Is(1f);
    portal.Is(1f);
  }
}
