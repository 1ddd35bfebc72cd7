using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LagMeter;

// Reads the counters of the engine itself every frame, just as a profiler
// does.

internal static class Counters
{
  // One per counter: its name, what it is called, whether it is a time, and
  // its sum and peak over the current second.
  internal sealed class Counter
  {
    public string Key, Label;
    public bool Time;
    public ProfilerRecorder Recorder;
    public double Sum, Max;
  }

  internal static readonly List<Counter> All = new();
  private static readonly Dictionary<string, Counter> ByKey = new();

  internal static void Start()
  {
    // Calling again while counters exist does nothing; Stop clears them so a later Start builds
    // them anew.
    if (All.Count > 0)
      return;
    Add("cpu", "main thread", ProfilerCategory.Render, "CPU Main Thread Frame Time", true);
    Add("render", "render thread", ProfilerCategory.Render, "CPU Render Thread Frame Time", true);
    Add("gpu", "graphics card", ProfilerCategory.Render, "GPU Frame Time", true);
    Add("waitRender", "main thread waits for render thread", ProfilerCategory.Render, "Gfx.WaitForRenderThread", true);
    Add("waitPresent", "render thread waits for graphics card", ProfilerCategory.Render, "Gfx.WaitForPresentOnGfxThread", true);
    Add("draws", "draw calls", ProfilerCategory.Render, "Draw Calls Count", false);
    Add("batches", "batches", ProfilerCategory.Render, "Batches Count", false);
    Add("setpass", "material switches", ProfilerCategory.Render, "SetPass Calls Count", false);
    Add("tris", "triangles", ProfilerCategory.Render, "Triangles Count", false);
    Add("shadowCasters", "shadow casters", ProfilerCategory.Render, "Shadow Casters Count", false);
    Add("skinned", "animated meshes", ProfilerCategory.Render, "Visible Skinned Meshes Count", false);
    Add("gcMemory", "managed memory", ProfilerCategory.Memory, "GC Used Memory", false);
    Add("memory", "memory in use", ProfilerCategory.Memory, "System Used Memory", false);
  }

  private static void Add(string key, string label, ProfilerCategory category, string name, bool time)
  {
    // All samples of a frame summed; the newest kept when full.
    ProfilerRecorder recorder = ProfilerRecorder.StartNew(category, name, 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached);
    // Counters not found on this engine are dropped, so Average returns -1 for their key.
    if (!recorder.Valid)
    {
      recorder.Dispose();
      return;
    }
    Counter counter = new() { Key = key, Label = label, Time = time, Recorder = recorder };
    All.Add(counter);
    // Keyed by key; the same key twice keeps the later counter in ByKey but both stay in All.
    ByKey[key] = counter;
  }

  internal static void Stop()
  {
    foreach (Counter counter in All)
      counter.Recorder.Dispose();
    All.Clear();
    ByKey.Clear();
  }

  // Once a frame. Times are turned from nanoseconds into milliseconds.
  internal static void ReadFrame()
  {
    foreach (Counter counter in All)
    {
      double value = counter.Recorder.LastValue;
      // Time counters are in nanoseconds: 16,000,000 ns becomes 16 ms.
      if (counter.Time)
        value /= 1e6;
      counter.Sum += value;
      if (value > counter.Max)
        counter.Max = value;
    }
  }

  // At the end of each second.
  internal static void ResetSecond()
  {
    foreach (Counter counter in All)
      counter.Sum = counter.Max = 0;
  }

  // The average per frame of one counter, or -1 when it is unknown.
  internal static double Average(string key, int frames)
  {
    // Unknown key or no frames gives -1 instead of dividing by zero. E.g. a sum of 960 ms over 60
    // frames gives 16.
    return !ByKey.TryGetValue(key, out Counter counter) || frames <= 0 ? -1 : counter.Sum / frames;
  }
}
