using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace SailingTweaks;

// Makes sailing nicer. Every option is in the config file.
public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.sailingtweaks";
  public const string Name = "Fentetor's Sailing Tweaks";
  public const string Version = "1.0.1";

  static ConfigEntry<bool> _tailwind, _tailwindSailUpOnly;
  static ConfigEntry<bool> _noWaveDamage, _push, _hideSail;
  static ConfigEntry<float> _minWind, _sailSpeed, _rowSpeed, _explore, _pushStrength;

  /// <summary>
  /// These reach private Ship fields by name, read and written directly through refs; a renamed
  /// field makes these statics fail on first use of the type.
  /// </summary>
  static readonly AccessTools.FieldRef<Ship, float> LastDepth = AccessTools.FieldRefAccess<Ship, float>("m_lastDepth");
  static readonly AccessTools.FieldRef<Ship, float> LastWaterForceTime = AccessTools.FieldRefAccess<Ship, float>("m_lastUpdateWaterForceTime");
  static readonly AccessTools.FieldRef<Ship, float> LastImpactTime = AccessTools.FieldRefAccess<Ship, float>("m_lastWaterImpactTime");
  static readonly FieldInfo SailCloth = AccessTools.Field(typeof(Ship), "m_sailCloth");
  static readonly ConditionalWeakTable<Ship, Renderer> SailRenderers = new ConditionalWeakTable<Ship, Renderer>();
  // Set once a sail was hidden, so it can be shown again when hiding is turned off.
  static bool HiddenAny;

  private void MigrateConfig()
  {
    // The other file name is the Guid with its "fentetor.valheim." prefix swapped for
    // "welravan.valheim.".
    string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
    // Copies only when this Guid's config is missing and the other file exists, so an existing
    // config is never overwritten.
    if (File.Exists(Config.ConfigFilePath) || !File.Exists(old))
      return;
    File.Copy(old, Config.ConfigFilePath);
    // Reload so the values copied in are seen by the Bind calls that follow.
    Config.Reload();
  }

  void Awake()
  {
    MigrateConfig();

    _tailwind = Config.Bind("1 - Wind", "Always tailwind", true, "While you steer a ship, the wind always blows from behind.");
    _tailwindSailUpOnly = Config.Bind("1 - Wind", "Only with sail up", false, "Tailwind only while the sail is up; while rowing you get the real wind.");
    _minWind = Config.Bind("1 - Wind", "Minimum wind strength (%)", 0f, new ConfigDescription("While you steer, the wind is always at least this strong. 0 = normal (no wind can leave you stuck).", new AcceptableValueRange<float>(0, 100)));

    _sailSpeed = Config.Bind("2 - Speed", "Sailing speed multiplier", 4f, new ConfigDescription("Push from the sail, times this. Water slows a fast ship down more, so top speed grows less: 1 = vanilla, 4 = about 2x as fast, 10 = about 3x as fast.", new AcceptableValueRange<float>(1f, 20)));
    _rowSpeed = Config.Bind("2 - Speed", "Rowing speed multiplier", 2f, new ConfigDescription("Rowing power, times this (forward and backward).", new AcceptableValueRange<float>(1f, 10)));

    _noWaveDamage = Config.Bind("3 - Ship", "No wave damage", true, "Ships take no damage from slamming into waves. Capsizing and the Ashlands' burning sea still hurt.");
    _push = Config.Bind("3 - Ship", "Stronger push", true, "Walking into a ship from outside pushes it much harder, so you can turn or launch big ships by hand.");
    _pushStrength = Config.Bind("3 - Ship", "Push strength", 4f, new ConfigDescription("How hard you push a ship by walking into it (higher = moves faster).", new AcceptableValueRange<float>(1f, 20)));

    _hideSail = Config.Bind("4 - View", "Hide sail", false, "Hide the sail of the ship you are on while it is up, so it does not block your view. Only on your screen.");
    _explore = Config.Bind("4 - View", "Map reveal radius at sea", 2f, new ConfigDescription("How far around you the map gets uncovered while you are on a ship, times this.", new AcceptableValueRange<float>(1f, 5)));

    PatchModule(typeof(Plugin));
  }

  // The ship you are steering. GetControlledShip is null on a ship you stand on
  // but do not steer.
  static Ship SteeredShip()
  {
    Player p = Player.m_localPlayer;
    return p == null ? null : p.GetControlledShip();
  }

  // Standing on the ship or steering it.
  static bool OnShip(Player player, Ship ship) =>
    player != null && (player.GetStandingOnShip() == ship || player.GetControlledShip() == ship);

  // The wind blows along the ship. Done on the wind rather than on the sail
  // force, so the sail and the flag still work out the right angle.
  [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
  [HarmonyPostfix]
  private static void WindDir(ref Vector3 __result)
  {
    if (!_tailwind.Value)
      return;
    Ship ship = SteeredShip();
    if (ship == null || (_tailwindSailUpOnly.Value && !ship.IsSailUp()))
      return;
    Vector3 dir = ship.transform.forward;
    dir.y = 0;
    // A ship pointing straight up or down has no direction to keep, so keep the real wind.
    if (dir.sqrMagnitude > 0.0001f)
      __result = dir.normalized;
  }

  [HarmonyPatch(typeof(EnvMan), "GetWindIntensity")]
  [HarmonyPostfix]
  private static void WindIntensity(ref float __result)
  {
    // 0 or less means off. Otherwise, e.g. 30% lifts an intensity of 0.1 to 0.3; stronger wind is
    // kept.
    if (_minWind.Value <= 0 || SteeredShip() == null)
      return;
    __result = Mathf.Max(__result, _minWind.Value / 100f);
  }

  [HarmonyPatch(typeof(Ship), "GetSailForce")]
  [HarmonyPostfix]
  private static void SailForce(ref Vector3 __result)
  {
    // Sail force scales linearly. At multiplier 4 a force of (0,0,10) becomes (0,0,40); the top
    // speed grows less, as the config text says.
    __result *= _sailSpeed.Value;
  }

  // Rowing power is raised and the sail force offset lowered by the sailing
  // multiplier. Done in a prefix and restored afterwards.
  [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
  [HarmonyPrefix]
  private static void ShipUpdatePrefix(Ship __instance, out Vector2 __state)
  {
    // Saved before scaling. The finalizer restores both values even if CustomFixedUpdate throws,
    // so the multipliers never pile up from frame to frame.
    __state = new Vector2(__instance.m_backwardForce, __instance.m_sailForceOffset);
    __instance.m_backwardForce *= _rowSpeed.Value;
    // Divided by the same multiplier that scales the sail force. At multiplier 4 an offset of 1
    // becomes 0.25.
    __instance.m_sailForceOffset /= _sailSpeed.Value;
  }

  [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
  [HarmonyFinalizer]
  private static void ShipUpdateFinalizer(Ship __instance, Vector2 __state)
  {
    __instance.m_backwardForce = __state.x;
    __instance.m_sailForceOffset = __state.y;
    // Skipped unless hiding is on or a sail was hidden earlier and has to come back.
    if (_hideSail.Value || HiddenAny)
      UpdateSail(__instance);
  }

  // Shows or hides the sail of one ship. Renderer::enabled is only written
  // when it has to change.
  private static void UpdateSail(Ship ship)
  {
    Renderer sail = SailRenderers.GetValue(ship, (Ship s) =>
    {
      Component cloth = SailCloth?.GetValue(s) as Component;
      return cloth != null ? cloth.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
    });
    if (sail == null)
      return;
    bool hide = _hideSail.Value && ship.IsSailUp() && OnShip(Player.m_localPlayer, ship);
    // enabled equal to hide means the state is wrong, so it is flipped. A matching state is left
    // alone.
    if (sail.enabled == hide)
      sail.enabled = !hide;
    if (hide)
      HiddenAny = true;
  }

  // Ashlands' burning sea still burns ships. Copy of the game's water impact
  // handling, with the damage left out.
  [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
  [HarmonyPrefix]
  private static bool WaterForce(Ship __instance, float depth, float time)
  {
    if (!_noWaveDamage.Value)
      return true;

    // Depth change per time since the last call. The stored depth and time are updated in the same
    // way as the game's own handling.
    float depthChange = depth - LastDepth.Invoke(__instance);
    float elapsed = time - LastWaterForceTime.Invoke(__instance);
    LastDepth.Invoke(__instance) = depth;
    LastWaterForceTime.Invoke(__instance) = time;
    float depthRate = depthChange / elapsed;
    // Only sinking into the water faster than m_minWaterImpactForce, and spaced by
    // m_minWaterImpactInterval, plays the splash effect.
    if (depthRate <= 0f && Mathf.Abs(depthRate) > __instance.m_minWaterImpactForce && time - LastImpactTime.Invoke(__instance) > __instance.m_minWaterImpactInterval)
    {
      LastImpactTime.Invoke(__instance) = time;
      __instance.m_waterImpactEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f);
    }
    // false skips the game's method, so the damage part never runs while the option is on.
    return false;
  }

  [HarmonyPatch(typeof(Character), "OnCollisionStay")]
  [HarmonyPostfix]
  private static void Push(Character __instance, Collision collision)
  {
    if (!_push.Value || __instance != Player.m_localPlayer)
      return;
    Rigidbody rb = collision.rigidbody;
    Ship ship = rb == null ? null : rb.GetComponent<Ship>();
    // Force is only added when this client owns the ship.
    if (ship == null || !ship.IsOwner())
      return;
    // Not when you are on it or steering it.
    Player player = Player.m_localPlayer;
    if (OnShip(player, ship))
      return;
    // Horizontal direction only: looking down would push the ship into the water.
    Vector3 dir = player.GetMoveDir();
    dir.y = 0;
    // Only when you walk towards the ship.
    Vector3 towards = ship.transform.position - player.transform.position;
    towards.y = 0;
    // contactCount is checked because GetContact(0) needs at least one contact.
    if (dir.sqrMagnitude < 0.01f || Vector3.Dot(dir, towards) <= 0 || collision.contactCount == 0)
      return;
    // Scaled by the ship's mass, so big ships move too.
    rb.AddForceAtPosition(dir.normalized * (_pushStrength.Value * rb.mass), collision.GetContact(0).point, ForceMode.Force);
  }

  [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
  [HarmonyPrefix]
  private static void Explore(Minimap __instance, Player player, out float __state)
  {
    // Saved before the change so the finalizer restores it even on an exception; otherwise the
    // radius would be multiplied again each call.
    __state = __instance.m_exploreRadius;
    if (player != null && (player.GetStandingOnShip() != null || player.GetControlledShip() != null))
      __instance.m_exploreRadius *= _explore.Value;
  }

  [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
  [HarmonyFinalizer]
  private static void ExploreDone(Minimap __instance, float __state)
  {
    __instance.m_exploreRadius = __state;
  }
}
