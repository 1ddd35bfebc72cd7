using System.Collections.Generic;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace HideWisp;

// Hides your Wisplight's wisp: its renderers, lights and particles go off, while its Demister
// stays on and keeps clearing the mist.
public class Plugin : FentetorModule
{
  // The wisp last hidden, and every renderer, light and particle system switched off, so only
  // those come back on.
  static GameObject _hidden;
  static readonly List<Component> SwitchedOff = new List<Component>();

  void Awake()
  {
    PatchModule(typeof(Plugin));
  }

  // Shows the wisp again: what was switched off and still exists goes back on.
  void OnDestroy()
  {
    foreach (Component c in SwitchedOff)
    {
      if (c == null)
        continue;
      if (c is Renderer r)
        r.enabled = true;
      else if (c is Light l)
        l.enabled = true;
      else if (c is ParticleSystem ps)
      {
        var emission = ps.emission;
        emission.enabled = true;
      }
    }
    SwitchedOff.Clear();
    _hidden = null;
  }

  // After the Wisplight's effect has kept its wisp beside the character: the local player's wisp
  // is hidden once. Another player's wisp is left alone.
  [HarmonyPatch(typeof(SE_Demister), "UpdateStatusEffect")]
  [HarmonyPostfix]
  private static void Hide(SE_Demister __instance)
  {
    GameObject wisp = __instance.m_ballInstance;
    Player player = Player.m_localPlayer;
    if (wisp == null || wisp == _hidden || player == null || __instance.m_character != player)
      return;
    _hidden = wisp;
    // Disabled ones are left as they are; the Demister is not touched.
    foreach (Renderer r in wisp.GetComponentsInChildren<Renderer>(true))
      if (r.enabled)
      {
        r.enabled = false;
        SwitchedOff.Add(r);
      }
    foreach (Light l in wisp.GetComponentsInChildren<Light>(true))
      if (l.enabled)
      {
        l.enabled = false;
        SwitchedOff.Add(l);
      }
    foreach (ParticleSystem ps in wisp.GetComponentsInChildren<ParticleSystem>(true))
    {
      var emission = ps.emission;
      if (emission.enabled)
      {
        emission.enabled = false;
        SwitchedOff.Add(ps);
      }
    }
  }
}
