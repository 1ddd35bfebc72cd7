using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

// The engine stand-in and Harmony are process-wide, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// A fresh engine and config folder; loads the combined plug-in the way the example does, and
// keeps the log.
sealed class World : ILogListener, IDisposable
{
  public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "fentetor-tests", Guid.NewGuid().ToString("N"));
  public readonly List<string> Log = new();
  public RendaTro.Plugin Plugin;

  public World()
  {
    Clean();
    Directory.CreateDirectory(ConfigPath);
    Paths.ConfigPath = ConfigPath;
    BepInEx.Logging.Logger.Listeners.Add(this);
  }

  public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.ToString());

  // Ticks or unticks modules in the plug-in's own file before it loads.
  public World Tick(string module, bool on = true)
  {
    File.AppendAllText(Path.Combine(ConfigPath, RendaTro.Plugin.Guid + ".cfg"), $"[Modules]\n{module} = {(on ? "true" : "false")}\n");
    return this;
  }

  public World Start()
  {
    Plugin = (RendaTro.Plugin)Chainloader.Load(typeof(RendaTro.Plugin));
    return this;
  }

  // The game started again on the same config folder.
  public World Restart()
  {
    Clean();
    return Start();
  }

  // A checkbox of the plug-in, switched while it runs.
  public void Switch(string module, bool on) => Plugin.Config["Modules", module].BoxedValue = on;

  public T Module<T>() where T : FentetorModule => Plugin.GetComponent<T>();

  // One of a module's settings, changed while it runs.
  public void Set<T>(string section, string key, object value) where T : FentetorModule =>
    Module<T>().Config[section, key].BoxedValue = value;

  public void Frames(int count, float deltaTime = 1f / 60f)
  {
    for (int i = 0; i < count; i++) Engine.RunFrame(deltaTime);
  }

  public bool Logged(string text) => Log.Exists(line => line.Contains(text));

  public void Dispose()
  {
    BepInEx.Logging.Logger.Listeners.Remove(this);
    Clean();
    try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
  }

  static void Clean()
  {
    Engine.Reset();
    new Harmony("tests").UnpatchAll();
    Chainloader.PluginInfos.Clear();
    UnityInput.Current.Held.Clear();
    AppDomain.CurrentDomain.SetData("fentetor.modpack.seeded", null);
  }
}
