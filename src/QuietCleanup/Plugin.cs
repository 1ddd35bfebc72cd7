using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace QuietCleanup;

// The engine stops now and then to clean up memory, which freezes the game
// long enough to notice. This holds that back and cleans up instead in small
// steps at moments when nothing is happening.
public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.quietcleanup";
  public const string Name = "Fentetor's Quiet Cleanup";
  public const string Version = "1.0.0";

  // 3 ms each, so no single frame notices.
  const ulong Slice = 3_000_000;
  const long MB = 1048576;
  // Below this the game is left to clean up by itself.
  const int MinimumRam = 12 * 1024;

  static ConfigEntry<int> _atQuiet, _anyway;
  static ConfigEntry<float> _stillSeconds;

  bool _on;
  bool _running;
  long _baseline;
  long _startedAt;
  float _timer, _stillTime, _worstFrame;
  int _frames;
  string _why;
  // Time spent in the slices of one cleanup.
  readonly Stopwatch _sliceTime = new();

  void Awake()
  {
    _atQuiet = Config.Bind("General", "Clean up at a quiet moment after (MB)", 300,
      new ConfigDescription("New memory in use since the last cleanup before a quiet moment is used for the next one.", new AcceptableValueRange<int>(50, 2000)));
    _anyway = Config.Bind("General", "Clean up anyway after (MB)", 2000,
      new ConfigDescription("New memory in use since the last cleanup at which it runs even if no quiet moment came.", new AcceptableValueRange<int>(500, 8000)));
    _stillSeconds = Config.Bind("General", "Standing still counts after (s)", 3f,
      new ConfigDescription("Standing still this long (with no creature chasing you) counts as a quiet moment.", new AcceptableValueRange<float>(1f, 30f)));

    // A Null graphics device means no rendering, as on a server without a screen.
    if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || SystemInfo.systemMemorySize < MinimumRam)
    {
      Logger.LogInfo($"Not active on this PC ({SystemInfo.systemMemorySize} MB RAM, {SystemInfo.graphicsDeviceType}): the game cleans up by itself.");
      return;
    }

    _baseline = GC.GetTotalMemory(false);
    // From here on the engine does not collect by itself; only Step and OnDestroy change that.
    GarbageCollector.GCMode = GarbageCollector.Mode.Manual;
    _on = true;
    Logger.LogInfo($"Automatic cleanup held back, {_baseline / MB} MB in use.");
  }

  // Give the game its cleanup back if this mod is unloaded.
  void OnDestroy()
  {
    if (_on)
      GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
  }

  void Update()
  {
    if (!_on)
      return;

    Player player = Player.m_localPlayer;
    // Not walking, not attacking, not steering a ship.
    bool still = player != null && player.GetVelocity().sqrMagnitude < 0.04f && !player.InAttack() && player.GetControlledShip() == null;
    // Any frame that is not still restarts the count from zero.
    _stillTime = still ? _stillTime + Time.unscaledDeltaTime : 0;

    if (_running)
    {
      // While a cleanup runs, one slice goes every frame, with no 0.5 s wait and no quiet check.
      Step();
      return;
    }

    _timer += Time.unscaledDeltaTime;
    if (_timer < 0.5f)
      return;
    _timer = 0;

    long used = GC.GetTotalMemory(false);
    // Whole MB above the baseline. E.g. 1,400 MB used on a 1,000 MB baseline gives 400, which
    // passes the default 300.
    long grown = (used - _baseline) / MB;
    if (grown < _atQuiet.Value)
      return;
    // At or past the hard limit, cleanup starts without a quiet moment.
    string why = grown >= _anyway.Value ? "limit" : QuietMoment(player);
    if (why == null)
      return;

    _why = why;
    _running = true;
    _startedAt = used;
    _worstFrame = 0;
    _frames = 0;
    _sliceTime.Reset();
    Step();
  }

  // One slice a frame until the cleanup is done.
  void Step()
  {
    _frames++;
    _worstFrame = Mathf.Max(_worstFrame, Time.unscaledDeltaTime);
    _sliceTime.Start();
    // True while work remains, so the cleanup continues next frame.
    bool left = GarbageCollector.CollectIncremental(Slice);
    _sliceTime.Stop();
    if (left)
      return;

    _running = false;
    // The new baseline is measured after cleanup, so growth counts from here.
    _baseline = GC.GetTotalMemory(false);
    Logger.LogInfo($"Cleaned up ({_why}): {_startedAt / MB} to {_baseline / MB} MB in use, {_frames} frames, {_sliceTime.ElapsedMilliseconds} ms of work, slowest frame {_worstFrame * 1000:F0} ms.");
  }

  // Nothing happening right now, or null.
  string QuietMoment(Player player)
  {
    if (player == null)
      return "nobody playing";
    if (player.IsTeleporting())
      return "teleporting";
    // Being chased blocks every later reason, even an open menu or map. Teleporting or no player
    // still count.
    if (BeingChased(player))
      return null;
    if (Menu.IsVisible())
      return "menu";
    if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
      return "map";
    // Inventory and store screens are not quiet moments.
    if (InventoryGui.IsVisible() || StoreGui.IsVisible())
      return null;
    if (player.InBed())
      return "bed";
    if (player.IsSitting())
      return "sitting";
    if (_stillTime >= _stillSeconds.Value)
      return "standing still";
    return null;
  }

  // A creature whose target you are.
  static bool BeingChased(Player player)
  {
    foreach (BaseAI instance in BaseAI.BaseAIInstances)
      if (instance != null && instance.GetTargetCreature() == player)
        return true;
    return false;
  }
}
