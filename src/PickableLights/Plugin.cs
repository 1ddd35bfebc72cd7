using System.Collections.Generic;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace PickableLights;

// Glowing thistle, mushrooms, Jotun Puffs and Magecap add no real lights: the Light components of
// those pickables are switched off as they wake. Other pickables keep theirs.
public class Plugin : FentetorModule
{
  // The items those pickables give, by prefab name.
  static readonly HashSet<string> Glowing = new HashSet<string>
  {
    "Thistle", "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomJotunPuffs", "MushroomMagecap"
  };

  // Every light switched off, so only those come back on.
  static readonly List<Light> SwitchedOff = new List<Light>();

  void Awake()
  {
    PatchModule(typeof(Plugin));
    // The pickables already loaded woke before the patch.
    foreach (Pickable pickable in FindObjectsOfType<Pickable>())
      LightsOff(pickable);
  }

  // Switches the lights back on.
  void OnDestroy()
  {
    foreach (Light light in SwitchedOff)
      if (light != null)
        light.enabled = true;
    SwitchedOff.Clear();
  }

  // After a pickable wakes: if it gives one of those items, its lights that are on go off.
  [HarmonyPatch(typeof(Pickable), "Awake")]
  [HarmonyPostfix]
  private static void LightsOff(Pickable __instance)
  {
    GameObject item = __instance.m_itemPrefab;
    if (item == null || !Glowing.Contains(item.name))
      return;
    foreach (Light light in __instance.GetComponentsInChildren<Light>(true))
      if (light.enabled)
      {
        light.enabled = false;
        SwitchedOff.Add(light);
      }
  }
}
