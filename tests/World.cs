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

  // The screens open and a local player in the state named by the words in how: "nobody" for no
  // player; "inventory", "menu", "store", "map"; "sitting", "bed", "teleporting", "attached",
  // "attack", "steering", "chased"; moving unless "still".
  public static void Scene(string how)
  {
    InventoryGui.m_visible = how.Contains("inventory");
    Menu.m_visible = how.Contains("menu");
    StoreGui.m_visible = how.Contains("store");
    new GameObject("map").AddComponent<Minimap>().m_mode = how.Contains("map") ? Minimap.MapMode.Large : Minimap.MapMode.Small;
    Player.m_localPlayer = null;
    if (how.Contains("nobody"))
      return;
    var p = Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
    (p.m_sitting, p.m_inBed, p.m_teleporting, p.m_attached, p.m_inAttack) =
      (how.Contains("sitting"), how.Contains("bed"), how.Contains("teleporting"), how.Contains("attached"), how.Contains("attack"));
    if (how.Contains("steering")) p.m_controlledShip = new GameObject("ship").AddComponent<Ship>();
    if (!how.Contains("still")) p.m_currentVel = new Vector3(1, 0, 0);
    if (how.Contains("chased")) new GameObject("wolf").AddComponent<BaseAI>().m_targetCreature = p;
  }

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
    Menu.m_visible = InventoryGui.m_visible = StoreGui.m_visible = false;
    // The game's singletons that are no engine objects outlive Engine.Reset.
    (WorldGenerator.instance, ZDOMan.instance) = (null, null);
    AppDomain.CurrentDomain.SetData("fentetor.modpack.seeded", null);
  }
}
