using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarmPerformance;

// Big crop fields lag less: crops cast no shadows, the Green Thumb sparkles play at most a set
// number of times a second, and plants growing up or crops picked all in one frame are spread over
// the frames after it.
public class Plugin : FentetorModule
{
  static ConfigEntry<int> _sparkles, _perFrame;

  // Each renderer whose shadows were switched off, with its own mode to put back.
  static readonly List<KeyValuePair<Renderer, ShadowCastingMode>> Shadowless = new List<KeyValuePair<Renderer, ShadowCastingMode>>();

  // The names of the crops that plants grow into, read from the prefabs of _scene.
  static ZNetScene _scene;
  static readonly HashSet<string> Crops = new HashSet<string>();

  // Plants to grow and crops to pick left for a later frame, oldest first; the frame counted and
  // how many were done in it; set while the queue itself runs them.
  static readonly Queue<Action> Waiting = new Queue<Action>();
  static int _frame, _done;
  static bool _draining;

  // The sparkles played in the current second and when that second ends; the empty effect a plant
  // grows with past the cap.
  static int _sparkled;
  static float _secondEnds;
  static readonly EffectList NoSparkles = new EffectList();

  void Awake()
  {
    _sparkles = Config.Bind("Green Thumb", "Sparkles a second", 5, new ConfigDescription("At most this many crops play the Green Thumb sparkles as they grow, each second; the rest grow without them. 0 = none.", new AcceptableValueRange<int>(0, 100)));
    _perFrame = Config.Bind("Whole field", "Plants and crops a frame", 10, new ConfigDescription("When many plants grow up or many crops are picked at once, at most this many are done each frame and the rest in the frames after. Nothing is lost.", new AcceptableValueRange<int>(1, 100)));
    _frame = -1;
    _secondEnds = 0f;
    PatchModule(typeof(Plugin));
    // The plants and crops already loaded woke before the patch.
    foreach (Plant plant in FindObjectsOfType<Plant>())
      PlantShadows(plant);
    foreach (Pickable pickable in FindObjectsOfType<Pickable>())
      CropShadows(pickable);
  }

  // Runs the plants and crops left for this frame, as many as it has turns.
  void Update() => RunWaiting(false);

  // Puts the shadows back and finishes what is left at once.
  void OnDestroy()
  {
    foreach (var shadow in Shadowless)
      if (shadow.Key != null)
        shadow.Key.shadowCastingMode = shadow.Value;
    Shadowless.Clear();
    RunWaiting(true);
  }

  static void RunWaiting(bool all)
  {
    _draining = true;
    try
    {
      while (Waiting.Count > 0 && (all || Turn()))
        Waiting.Dequeue()();
    }
    finally
    {
      _draining = false;
    }
  }

  // Takes one of this frame's turns, if one is left.
  static bool Turn()
  {
    if (_frame != Time.frameCount)
    {
      _frame = Time.frameCount;
      _done = 0;
    }
    if (_done >= _perFrame.Value)
      return false;
    _done++;
    return true;
  }

  // True to go ahead now; otherwise the job waits for a later frame. What the queue runs goes ahead.
  static bool NowOrLater(Action job)
  {
    if (_draining || Turn())
      return true;
    Waiting.Enqueue(job);
    return false;
  }

  // A pickable that some plant grows into, by its prefab name.
  static bool IsCrop(Pickable pickable)
  {
    if (!ReferenceEquals(_scene, ZNetScene.instance))
    {
      _scene = ZNetScene.instance;
      Crops.Clear();
      if (_scene != null)
        foreach (GameObject prefab in _scene.m_prefabs)
        {
          Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
          if (plant != null)
            foreach (GameObject grown in plant.m_grownPrefabs)
              if (grown != null)
                Crops.Add(grown.name);
        }
    }
    return Crops.Contains(Utils.GetPrefabName(pickable.gameObject));
  }

  static void NoShadows(GameObject go)
  {
    foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
      if (renderer.shadowCastingMode != ShadowCastingMode.Off)
      {
        Shadowless.Add(new KeyValuePair<Renderer, ShadowCastingMode>(renderer, renderer.shadowCastingMode));
        renderer.shadowCastingMode = ShadowCastingMode.Off;
      }
  }

  [HarmonyPatch(typeof(Plant), "Awake")]
  [HarmonyPostfix]
  private static void PlantShadows(Plant __instance) => NoShadows(__instance.gameObject);

  [HarmonyPatch(typeof(Pickable), "Awake")]
  [HarmonyPostfix]
  private static void CropShadows(Pickable __instance)
  {
    if (IsCrop(__instance))
      NoShadows(__instance.gameObject);
  }

  // A plant grows up now if this frame has a turn left, else in a later one. Past the second's
  // sparkles it grows with an empty effect, and gets its own back after.
  [HarmonyPatch(typeof(Plant), "Grow")]
  [HarmonyPrefix]
  private static bool GrowPrefix(Plant __instance, out EffectList __state)
  {
    __state = null;
    if (!NowOrLater(() => { if (__instance != null) __instance.Grow(); }))
      return false;
    if (Time.time >= _secondEnds)
    {
      _secondEnds = Time.time + 1f;
      _sparkled = 0;
    }
    if (_sparkled++ >= _sparkles.Value)
    {
      __state = __instance.m_growEffect;
      __instance.m_growEffect = NoSparkles;
    }
    return true;
  }

  [HarmonyPatch(typeof(Plant), "Grow")]
  [HarmonyFinalizer]
  private static void GrowFinalizer(Plant __instance, EffectList __state)
  {
    if (__state != null)
      __instance.m_growEffect = __state;
  }

  // A crop is picked (its drops made) now if this frame has a turn left, else in a later one.
  // One gone by then is skipped.
  [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
  [HarmonyPrefix]
  private static bool PickPrefix(Pickable __instance, long sender, int bonus) =>
    !IsCrop(__instance) || NowOrLater(() => { if (__instance != null) __instance.RPC_Pick(sender, bonus); });
}
