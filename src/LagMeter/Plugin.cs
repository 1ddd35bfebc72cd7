using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using FentetorCore;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LagMeter;

// Times every system of the engine's frame, the scripts and each mod's behaviours, sums it all up
// each second, and writes a report to the log for every second under 40 fps.
public class Plugin : FentetorModule
{
  // A second below this is reported; a frame longer than 1000 / 40 = 25 ms counts as slow.
  const double ReportBelowFps = 40;
  // How many groups, systems and mods a report names.
  const int Top = 5;
  // Built pieces within this many metres of the player count as near.
  const float Near = 30f;

  // Every loaded plug-in in the order of Chainloader.PluginInfos: its index is its key in
  // Sample.Timers. Each plug-in's assembly gives the index its behaviours are timed under.
  static readonly List<PluginInfo> Mods = new();
  static readonly Dictionary<Assembly, int> ModOf = new();
  // Per mod, the Stopwatch ticks spent in its behaviours and the calls, this second.
  static long[] _modTicks = new long[0];
  static int[] _modCalls = new int[0];

  // This second's frame times in ms, and where the running totals stood when it began.
  readonly List<double> _frameMs = new();
  long[] _slotsAtStart = new long[0];
  int _stepsAtStart, _gcAtStart;
  float _secondStart;
  long _selfTicks;

  void Awake()
  {
    FrameLoop.FrameEnded = OnFrame;
    FrameLoop.Install();
    Counters.Start();
    StartSecond();
  }

  // On the first frame, once every plug-in is loaded, their behaviours get timed.
  void Start()
  {
    Mods.Clear();
    ModOf.Clear();
    foreach (PluginInfo info in Chainloader.PluginInfos.Values)
    {
      // A plug-in that failed to load has no instance.
      if (info.Instance != null && !ModOf.ContainsKey(info.Instance.GetType().Assembly))
        ModOf[info.Instance.GetType().Assembly] = Mods.Count;
      Mods.Add(info);
    }
    _modTicks = new long[Mods.Count];
    _modCalls = new int[Mods.Count];
    PatchModule(typeof(ModTimer));
  }

  // The patches go with the module's Harmony id; this takes the markers out of the loop.
  void OnDestroy()
  {
    FrameLoop.Uninstall();
    Counters.Stop();
  }

  // Each frame, handed on by FrameLoop with the frame's length in Stopwatch ticks.
  void OnFrame(long ticks)
  {
    long start = Stopwatch.GetTimestamp();
    Counters.ReadFrame();
    _frameMs.Add(ToMs(ticks));
    if (Time.realtimeSinceStartup - _secondStart >= 1f)
    {
      Sample sample = Measure();
      if (sample.Fps < ReportBelowFps)
      {
        CountScene(sample.Ctx);
        Logger.LogWarning(Report(sample));
      }
      Counters.ResetSecond();
      StartSecond();
    }
    _selfTicks += Stopwatch.GetTimestamp() - start;
  }

  void StartSecond()
  {
    _frameMs.Clear();
    _secondStart = Time.realtimeSinceStartup;
    _slotsAtStart = (long[])FrameLoop.Frame.Clone();
    _stepsAtStart = FrameLoop.FixedSteps;
    _gcAtStart = GC.CollectionCount(0);
    _selfTicks = 0;
    Array.Clear(_modTicks, 0, _modTicks.Length);
    Array.Clear(_modCalls, 0, _modCalls.Length);
  }

  // The second just ended. Times are ms per frame.
  Sample Measure()
  {
    int frames = _frameMs.Count;
    double[] slowest = _frameMs.OrderByDescending(ms => ms).ToArray();
    Sample sample = new()
    {
      Time = Time.realtimeSinceStartup,
      Clock = DateTime.Now.ToString("HH:mm:ss"),
      Frames = frames,
      Ms = slowest.Average(),
      Max = slowest[0],
      // The average of the slowest 1% of frames, at least one frame.
      Low1 = slowest.Take(Math.Max(1, frames / 100)).Average(),
      Slow = slowest.Count(ms => ms > 1000 / ReportBelowFps),
      GcRuns = GC.CollectionCount(0) - _gcAtStart,
      Steps = (double)(FrameLoop.FixedSteps - _stepsAtStart) / frames,
      Slots = FrameLoop.Frame.Select((ticks, slot) => ToMs(ticks - _slotsAtStart[slot]) / frames).ToArray(),
      SelfMs = ToMs(_selfTicks) / frames,
      Ctx = Look(),
    };
    foreach (Counters.Counter counter in Counters.All)
      sample.Counters[counter.Key] = Counters.Average(counter.Key, frames);
    for (int mod = 0; mod < _modCalls.Length; mod++)
      if (_modCalls[mod] > 0)
      {
        sample.Timers[mod] = ToMs(_modTicks[mod]) / frames;
        sample.TimerCalls[mod] = (double)_modCalls[mod] / frames;
        sample.CallsPerFrame += sample.TimerCalls[mod];
      }
    return sample;
  }

  // Where the local player is and what the world holds, from the game's own lists.
  static Context Look()
  {
    Player player = Player.m_localPlayer;
    Vector3 at = player != null ? player.transform.position : Vector3.zero;
    EnvMan env = EnvMan.instance;
    return new Context
    {
      X = at.x,
      Z = at.z,
      Day = env != null ? env.GetDayFraction() : 0f,
      Weather = env != null ? env.GetCurrentEnvironment().m_name : "",
      Interior = player != null && player.InInterior(),
      Ship = player != null && (player.GetControlledShip() != null || player.GetStandingOnShip() != null),
      Teleporting = player != null && player.IsTeleporting(),
      Objects = ZNetScene.instance != null ? ZNetScene.instance.m_instances.Count : 0,
      Pieces = WearNTear.GetAllInstances().Count,
      PiecesNear = player != null ? WearNTear.GetAllInstances().Count(piece => piece != null && Vector3.Distance(piece.transform.position, at) < Near) : 0,
      Characters = Object.FindObjectsOfType<Character>().Length,
      Players = Object.FindObjectsOfType<Player>().Length,
      Ais = BaseAI.BaseAIInstances.Count,
      Smoke = Smoke.GetTotalSmoke(),
      Biome = player != null && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z).ToString() : "",
      Open = string.Join(", ", new[] { Menu.IsVisible() ? "menu" : null, InventoryGui.IsVisible() ? "inventory" : null, StoreGui.IsVisible() ? "store" : null,
        Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large ? "map" : null }.Where(open => open != null)),
    };
  }

  // Counts that search the whole scene, taken only for a second that is reported; the others stay -1.
  static void CountScene(Context ctx)
  {
    Light[] lights = Object.FindObjectsOfType<Light>().Where(light => light.enabled).ToArray();
    ctx.LightsOn = lights.Length;
    ctx.ShadowLights = lights.Count(light => light.shadows != LightShadows.None);
    ParticleSystem[] systems = Object.FindObjectsOfType<ParticleSystem>();
    ctx.ParticleSystems = systems.Length;
    ctx.Particles = systems.Sum(ps => ps.particleCount);
    ctx.BodiesAwake = Object.FindObjectsOfType<Rigidbody>().Count(body => !body.IsSleeping());
    ctx.Plants = Object.FindObjectsOfType<Plant>().Length;
  }

  static string Report(Sample s)
  {
    Context c = s.Ctx;
    var slots = s.Slots.Select((ms, slot) => (name: FrameLoop.Names[slot], group: FrameLoop.Groups[slot], ms)).ToArray();
    StringBuilder text = new();
    text.Append($"Slow second at {s.Clock}: {s.Fps:0} fps, {s.Frames} frames of {s.Ms:0.0} ms on average, the longest {s.Max:0.0} ms, the slowest 1% {s.Low1:0.0} ms, ");
    text.Append($"{s.Slow} over {1000 / ReportBelowFps:0} ms; {s.GcRuns} memory cleanups, {s.Steps:0.#} physics steps and {s.CallsPerFrame:0} mod calls a frame, the meter itself {s.SelfMs:0.00} ms.");
    text.Append("\nHeaviest: " + Heaviest(slots.GroupBy(slot => slot.group).Select(group => (group.Key, group.Sum(slot => slot.ms)))));
    text.Append("\nSystems: " + Heaviest(slots.Select(slot => (slot.name, slot.ms))));
    text.Append("\nSlowest mods: " + Heaviest(s.Timers.Select(timer => (Mods[timer.Key].Metadata.Name, timer.Value))));
    text.Append("\nCounters: " + string.Join(", ", Counters.All.Select(counter => counter.Label + " " + (counter.Time ? $"{s.Counters[counter.Key]:0.00} ms (peak {counter.Max:0.00} ms)" : $"{s.Counters[counter.Key]:0} (peak {counter.Max:0})"))));
    text.Append($"\nContext: at {c.X:0}, {c.Z:0}{(c.Biome != "" ? " in " + c.Biome : "")}{(c.Weather != "" ? $", {c.Weather} at {c.Day:0.00} of the day" : "")}{(c.Interior ? ", inside" : "")}{(c.Ship ? ", on a ship" : "")}{(c.Teleporting ? ", teleporting" : "")}{(c.Open != "" ? ", open: " + c.Open : "")}; ");
    text.Append($"{c.Objects} objects, {c.Pieces} pieces ({c.PiecesNear} near), {c.Characters} characters, {c.Players} players, {c.Ais} creatures, {c.Smoke} smoke puffs, ");
    text.Append($"{c.LightsOn} lights on ({c.ShadowLights} with shadows), {c.ParticleSystems} particle systems ({c.Particles} particles), {c.BodiesAwake} bodies awake, {c.Plants} plants.");
    return text.ToString();
  }

  // The few with the most ms per frame, heaviest first.
  static string Heaviest(IEnumerable<(string name, double ms)> items) =>
    string.Join(", ", items.OrderByDescending(item => item.ms).Take(Top).Select(item => $"{item.name} {item.ms:0.00} ms"));

  static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

  // Times Update, FixedUpdate and LateUpdate of every behaviour in each loaded plug-in's assembly.
  [HarmonyPatch]
  static class ModTimer
  {
    static IEnumerable<MethodBase> TargetMethods() =>
      from assembly in ModOf.Keys
      from type in assembly.GetTypes()
      where typeof(MonoBehaviour).IsAssignableFrom(type) && !type.ContainsGenericParameters
      from message in new[] { "Update", "FixedUpdate", "LateUpdate" }
      let method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null)
      where method != null && !method.IsAbstract
      select method;

    static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    static void Postfix(MethodBase __originalMethod, long __state)
    {
      int mod = ModOf[__originalMethod.DeclaringType.Assembly];
      _modTicks[mod] += Stopwatch.GetTimestamp() - __state;
      _modCalls[mod]++;
    }
  }
}
