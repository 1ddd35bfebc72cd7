/*
 * Tests the Hide Wisp module on the ball a Wisplight effect spawns. For the local player's wisp
 * every renderer, light and particle emission is turned off while the Demister stays on, so the
 * mist is still cleared. Switching the module off restores each part to the state it had, so a
 * light that was already off stays off. A wisp belonging to another player is left as the prefab
 * made it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class HideWispTests
{
  // A Wisplight effect on a new player, whose wisp prefab has a Demister, a glow, a ball and a
  // dim light already off; and a child with sparkles.
  static SE_Demister Wisplight(out Player player)
  {
    player = new GameObject("player").AddComponent<Player>();
    var ball = new GameObject("demister_ball");
    ball.AddComponent<Demister>();
    ball.AddComponent<Light>();
    ball.AddComponent<MeshRenderer>();
    // This second light is off in the prefab, so the restore must keep it off rather than turn
    // everything on.
    ball.AddComponent<Light>().enabled = false;
    var sparkles = new GameObject("sparkles");
    sparkles.transform.SetParent(ball.transform);
    sparkles.AddComponent<ParticleSystem>();
    sparkles.AddComponent<ParticleSystemRenderer>();
    return new SE_Demister { m_character = player, m_ballPrefab = ball };
  }

  // What shows: each renderer, light and particle system that is on.
  static bool[] Shown(GameObject wisp) =>
    wisp.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled)
      .Concat(wisp.GetComponentsInChildren<Light>(true).Select(l => l.enabled))
      .Concat(wisp.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.emission.enabled)).ToArray();

  static void ClearsMist(GameObject wisp)
  {
    var demister = wisp.GetComponent<Demister>();
    Assert.True(demister.enabled && demister.gameObject.activeInHierarchy);
  }

  [Fact]
  public void YourWispIsHiddenButClearsTheMistAndShowsAgainWhenSwitchedOff()
  {
    using var world = new World().Tick("Hide Wisp").Start();
    var wisplight = Wisplight(out var player);
    Player.m_localPlayer = player;
    wisplight.UpdateStatusEffect(0.02f);
    var wisp = wisplight.m_ballInstance;
    // All five flags false: the mesh and particle renderers, the two lights and the one emission,
    // in the order Shown lists them.
    Assert.Equal(new bool[5], Shown(wisp));
    ClearsMist(wisp);

    world.Switch("Hide Wisp", false);
    Assert.Equal(new[] { true, true, true, false, true }, Shown(wisp));
    ClearsMist(wisp);
  }

  [Fact]
  public void AnotherPlayersWispIsLeftAlone()
  {
    using var world = new World().Tick("Hide Wisp").Start();
    var wisplight = Wisplight(out _);
    // The local player is someone else, so the wisp keeps the prefab's own states, with only the
    // dim light off.
    Player.m_localPlayer = new GameObject("me").AddComponent<Player>();
    wisplight.UpdateStatusEffect(0.02f);
    Assert.Equal(new[] { true, true, true, false, true }, Shown(wisplight.m_ballInstance));
  }
}
