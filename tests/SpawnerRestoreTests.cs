/*
 * Tests for Spawner Restore. When a bone nest is destroyed, its position, rotation and scale are
 * remembered in its zone's control object. After a short delay a translucent ghost appears that
 * the player can pay coins to restore. The fields, in the order they are initialised, build a
 * shared scene: a world, a zone system with network and scene, the zone's control object, and the
 * local player. The constructor then adds a nest prefab carrying the components a ghost leaves
 * out, loads zone (0,0) and starts the world. Break copies and destroys a nest, Ghosts finds the
 * interactables, and Remembered reads the stored record.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Heightmap;
using P = SpawnerRestore.Plugin;

namespace Tests;

public class SpawnerRestoreTests : System.IDisposable
{
  const string Nest = "Spawner_BoneNest";
  static readonly Vector3 At = new(10, 0, 5), Big = new(2, 2, 2);
  static readonly Quaternion Turn = Quaternion.Euler(0, 90, 0);
  World w = new();
  /// <summary>
  /// ZNet and ZNetScene are added when the object is made, before the ZoneSystem component.
  /// </summary>
  ZoneSystem zones = new GameObject("", typeof(ZNet), typeof(ZNetScene)).AddComponent<ZoneSystem>();
  /// <summary>
  /// The module writes its record of broken spawners into this ZDO, which has the control prefab's
  /// hash, as Remembered reads it.
  /// </summary>
  ZDO ctrl = new ZDOMan().CreateNewZDO(default, "_ZoneCtrl".GetStableHashCode());
  Player me = Player.m_localPlayer = new GameObject().AddComponent<Player>();
  GameObject nest;

  // A nest prefab with what a ghost leaves out; zone (0,0) loaded.
  public SpawnerRestoreTests()
  {
    // The flag is set only while the prefab is built and is reset right after, so later copies
    // start normally.
    ZNetView.m_forceDisableInit = true;
    nest = new(Nest, typeof(ZNetView), typeof(Destructible), typeof(Rigidbody), typeof(Joint), typeof(BoxCollider), typeof(Light), typeof(AudioSource), typeof(MeshRenderer));
    ZNetView.m_forceDisableInit = false;
    // Giving the renderer a material lets the test check the ghost's replacement material.
    nest.GetComponent<Renderer>().sharedMaterial = new(Shader.Find("Standard"));
    new GameObject("fx", typeof(ParticleSystem)).transform.SetParent(nest.transform);
    nest.AddComponent<SpawnArea>().m_spawnEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new("vfx") } };
    ZNetScene.instance.m_prefabs.Add(nest);
    zones.m_zoneCtrlPrefab = new("_ZoneCtrl");
    zones.m_locationProxyPrefab = new("LocationProxy");
    zones.m_loadedZones.Add(default);
    w.Start();
  }

  public void Dispose() => w.Dispose();

  void Break(string name, float dx = 0) { var n = Object.Instantiate(nest, At + Vector3.right * dx, Turn); n.name = name; n.transform.localScale = Big; n.GetComponent<Destructible>().Destroy(); }
  static Interactable[] Ghosts => Object.FindObjectsOfType<MonoBehaviour>().OfType<Interactable>().ToArray();
  /// <summary>
  /// The record starts with a 1, which is checked here, and then holds the count of remembered
  /// spawners.
  /// </summary>
  int Remembered() { var m = new ZPackage(ctrl.GetByteArray("fentetor_spawner_ruins")); Assert.Equal(1, m.ReadInt()); return m.ReadInt(); }

  // A zone counts after 3 s.
  Interactable Ghost(int coins)
  {
    me.m_inventory.m_inventory.Add(new() { m_shared = { m_name = "$item_coins" }, m_stack = coins });
    Break(Nest);
    // Three one-second frames are not yet enough, and the fourth brings exactly one ghost.
    w.Frames(3, 1);
    Assert.Empty(Ghosts);
    w.Frames(1, 1);
    return Assert.Single(Ghosts);
  }

  // Row 1 is the job; then short of coins, free at 0, no-cost mode.
  [Theory]
  [InlineData(Biome.Swamp, 100, false, "100 coins)", "Bone nest restored (-100 coins)")]
  [InlineData(Biome.Swamp, 10, false, "100 coins)\n<color=#ff6060>You have 10 coins</color>", "Restoring the bone nest costs 100 coins (you have 10)")]
  [InlineData(Biome.DeepNorth, 0, false, "free)", "Bone nest restored")]
  [InlineData(Biome.Swamp, 0, true, "free)", "Bone nest restored")]
  public void ABrokenSpawnersGhostBringsItBack(Biome biome, int coins, bool free, string price, string message)
  {
    WorldGenerator.instance = new() { m_biome = biome };
    w.Set<P>("Cost", "Deep North", 0);
    me.m_noPlacementCost = free;
    var ghost = Ghost(coins);
    var look = ((Component)ghost).transform.parent.GetChild(0);
    // The ghost's look keeps only what is drawn: no behaviours, bodies, joints or colliders.
    Assert.DoesNotContain(look.GetComponentsInChildren<Component>(true), c => c is Behaviour or Rigidbody or Joint or Collider);
    var glass = look.GetComponent<Renderer>().sharedMaterial;
    // The ghost has its own trigger box, its particle child is turned off, and it uses a
    // translucent material.
    Assert.Equal((true, false, "Sprites/Default", true), (look.parent.GetComponentInChildren<BoxCollider>().isTrigger, look.GetChild(0).gameObject.activeSelf, glass.shader.name, glass.color.a < .5f));
    Assert.Equal("Bone nest (destroyed)\n[<color=yellow><b>E</b></color>] Restore (" + price, ((Hoverable)ghost).GetHoverText());
    // With hold set, Interact does nothing and returns false.
    Assert.False(ghost.Interact(me, true, false));
    var back = message.StartsWith("Bone");
    // On success the coins are taken, the record is emptied and the ghost is gone. When the player
    // is short of coins, everything stays and the shortfall is shown.
    Assert.Equal((back, message, back ? 0 : coins, back ? 0 : 1, back ? 0 : 1), (ghost.Interact(me, false, false), me.m_lastMessage, me.m_inventory.CountItems("$item_coins"), Remembered(), Ghosts.Length));
    if (!back) return;
    var put = Object.FindObjectsOfType<Destructible>().Last().transform;
    // The restored nest takes the broken one's position, rotation and scale.
    Assert.Equal((At, Turn, Big), (put.position, put.rotation, put.localScale));
    Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name == "vfx(Clone)");
  }

  [Theory]
  [InlineData(Nest, .6f, 2)]
  [InlineData(Nest + "_event", 1, 1)]
  [InlineData(Nest, 200, 1)]
  public void BreakingRemembersEachSpawnerOnceInItsZone(string name, float dx, int count)
  {
    Break(Nest);
    Break(Nest, .4f);
    Break(name, dx);
    // Nests at 0 and 0.4 count as one, and one 0.6 away counts as a second. A name ending in
    // _event is not remembered. At 200 away there is no control object for its zone, which is
    // logged.
    Assert.Equal((count, dx > 100), (Remembered(), w.Logged("no control object")));
  }

  [Theory]
  [InlineData("far")]
  [InlineData("standing")]
  [InlineData("off")]
  [InlineData("alone")]
  [InlineData("switched")]
  [InlineData("unloaded")]
  public void GhostsGo(string why)
  {
    Ghost(0);
    if (why == "far") me.transform.position = new(60, 0, 0);
    if (why == "standing") Object.Instantiate(nest, At + Vector3.right, Turn);
    if (why == "off") w.Set<P>("General", "Ghosts", false);
    if (why == "alone") Player.m_localPlayer = null;
    if (why == "switched") w.Switch("Spawner Restore", false);
    // Each case removes one thing the ghost needs: a player within range, no nest standing at the
    // spot, the Ghosts setting, a local player, the module, and the zone being loaded.
    if (why == "unloaded") zones.m_loadedZones.Clear();
    w.Frames(1, 1);
    Assert.Empty(Ghosts);
  }

  // "Ruins": a place and a one-room dungeon; a nest at (2,0,1) on a 50% roll (seed 3: room's, 4: place's),
  // or inside a group on that roll.
  [Theory]
  [InlineData(true, 3, "(22.00, 0.00, -9.00)", false)]
  [InlineData(true, 4, "(-19.00, 0.00, 8.00)", false)]
  [InlineData(true, 3, "(22.00, 0.00, -9.00)", true)]
  [InlineData(true, 4, "(-19.00, 0.00, 8.00)", true)]
  [InlineData(false, 3, null, false)]
  public void PlacesAndDungeonsRollTheirOldSpawners(bool on, int seed, string spot, bool grouped)
  {
    ZNetView.m_forceDisableInit = true;
    var place = new GameObject("Ruins", typeof(Room));
    var group = place.transform;
    if (grouped) (group = new GameObject("group", typeof(RandomSpawn)).transform).SetParent(place.transform);
    var kept = Object.Instantiate(nest, new(2, 0, 1), Turn, group);
    if (!grouped) kept.AddComponent<RandomSpawn>();
    ZNetView.m_forceDisableInit = false;
    var crypt = place.AddComponent<DungeonGenerator>();
    crypt.m_seed = seed;
    crypt.m_addBaseSeedToRandomSpawn = true;
    ZNetScene.instance.m_prefabs.Add(place);
    var rooms = place.AddComponent<ZNetView>().m_zdo;
    // The dungeon's ZDO lists one room, with hash 7, at (20, 0, -10).
    rooms.Set(ZDOVars.s_rooms, 1);
    rooms.Set("room0", 7);
    rooms.Set("room0_pos", new Vector3(20, 0, -10));
    new GameObject().AddComponent<DungeonDB>().m_roomByHash[7] = new() { m_prefab = new(place) };
    zones.m_locations.Add(new() { m_hash = 5, m_prefab = new(place) });
    var proxy = ZDOMan.instance.CreateNewZDO(new(-20, 0, 10), "LocationProxy".GetStableHashCode());
    proxy.Set(ZDOVars.s_location, 5);
    // The place's seed decides its roll, together with the room's roll from the dungeon seed.
    proxy.Set(ZDOVars.s_seed, seed);
    proxy.SetRotation(Turn);
    w.Set<P>("General", "Spawners destroyed before", on);
    w.Frames(4, 1);
    // For the room, (20, 0, -10) + (2, 0, 1) gives (22, 0, -9). For the place, the proxy at (-20,
    // 0, 10) plus (2, 0, 1) turned 90° to (1, 0, -2) gives (-19, 0, 8). With the setting off no
    // ghost appears.
    Assert.Equal(spot, Ghosts.Select(g => ((Component)g).transform.parent.position.ToString()).SingleOrDefault());
  }
}
