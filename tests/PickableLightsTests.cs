/*
 * Tests for Pickable Lights. Lights on a thistle pickable are switched off, other pickables keep
 * their lights, pickables that woke before start are handled as well, and switching off relights
 * only what was turned off. Pickable builds the object while it is inactive, so the component, the
 * item and the child light are all in place when it wakes.
 */
using UnityEngine;
using Xunit;

namespace Tests;

public class PickableLightsTests
{
  // A pickable that gives the item, with a light that is on and one already off.
  static Light[] Pickable(string item)
  {
    var go = new GameObject("Pickable_" + item);
    go.SetActive(false);
    go.AddComponent<Pickable>().m_itemPrefab = new GameObject(item);
    var lights = new[] { go.AddComponent<Light>(), new GameObject("glow").AddComponent<Light>() };
    lights[1].transform.SetParent(go.transform);
    // The child light starts off, so the test can show that switching off turns back on only the
    // light the module turned off.
    lights[1].enabled = false;
    go.SetActive(true);
    return lights;
  }

  [Fact]
  public void AThistlesLightGoesOffAndComesBackWhenSwitchedOff()
  {
    using var world = new World().Start();
    var lights = Pickable("Thistle");
    Assert.False(lights[0].enabled);

    world.Switch("Pickable Lights", false);
    Assert.True(lights[0].enabled);
    Assert.False(lights[1].enabled);
  }

  [Theory]
  [InlineData("Raspberry", false, true)]
  [InlineData("MushroomMagecap", true, false)]
  public void OtherPickablesKeepTheirLightsAndThoseLoadedBeforeAreHandled(string item, bool before, bool on)
  {
    using var world = new World();
    // The before flag sets whether the pickable wakes before or after start. The Raspberry stays
    // lit, and the Magecap's light goes off even though it woke first.
    if (!before)
      world.Start();
    var lights = Pickable(item);
    if (before)
      world.Start();
    Assert.Equal(on, lights[0].enabled);
  }
}
