using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace PlantGrowthFix;

// Makes crops and berries ripen: a plant whose update round has stalled gets
// it restarted.
public class Plugin : FentetorModule
{
  static readonly AccessTools.FieldRef<Plant, float> UpdateTime =
    AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

  static ManualLogSource _log;
  static int _unstuck;
  static float _nextReport;

  void Awake()
  {
    _log = Logger;
    PatchModule(typeof(Plugin));
  }

  // Before the game's SUpdate: a plant whose update time lags behind gets it
  // moved up to now, and the restarts are reported at most once a minute.
  [HarmonyPatch(typeof(Plant), "SUpdate")]
  [HarmonyPrefix]
  private static void Unstick(Plant __instance, float time)
  {
    ref float last = ref UpdateTime(__instance);
    // An update time already at or past now is left alone.
    if (time <= last)
      return;
    // A value of 0 counts as not yet set, so first updates are not counted as restarts.
    if (last > 0f)
      _unstuck++;
    last = time;
    // Counts are gathered and logged at most once every 60 s of the time passed in, then reset.
    if (_unstuck > 0 && time > _nextReport)
    {
      _nextReport = time + 60f;
      _log.LogInfo($"Restarted stuck plants {_unstuck} time(s) (the game's update round took over 10 s, which stops a plant for good in vanilla).");
      _unstuck = 0;
    }
  }
}
