/*
 * Exercises the vein-mining plugin through xUnit theories on a stubbed world. The Deposit helper
 * builds a rock of five box-collider pieces and a local player holding a durable pickaxe. Swing
 * builds pickaxe hits, and Broken reads the result back as one character per piece. Each test
 * opens a World in a using block and builds the deposit, which starts the world. It then changes
 * plugin settings through world.Set, damages the rock and asserts on broken pieces, skill raises,
 * durability, messages, hit effects or where drops land.
 */
using System.Linq;
using BepInEx;
using UnityEngine;
using VeinMining;
using static VeinMining.Plugin;
using Xunit;

namespace Tests;

public class VeinMiningTests
{
  /// <summary>
  /// Section names passed to every world.Set call below, paired with the setting key.
  /// </summary>
  const string Vein = "1 - Vein mining", Skill = "2 - Skill and durability", Effects = "3 - Drops and effects";

  // Starts on a deposit of pieces (health 10) at these x, each dropping one `drop`; the local
  // player at z = 20 holds a pickaxe and Left Alt.
  static (dynamic rock, Collider[] pieces, Player player) Deposit(World world, bool five = true, string drop = "TinOre")
  {
    UnityInput.Current.Held.Add(KeyCode.LeftAlt);
    var item = new GameObject(drop);
    item.AddComponent<ZNetView>();
    item.AddComponent<ItemDrop>();
    var go = new GameObject(drop + "Rock" + five);
    go.AddComponent<ZNetView>();
    // The x positions are out of order, so the nearest-first choice is checked by distance, not by
    // array index; the piece at x = 40 is the one a vein never reaches here.
    var pieces = new[] { 0f, 15, 5, 10, 40 }.Select(x =>
    {
      var piece = new GameObject("piece").AddComponent<BoxCollider>();
      piece.transform.SetParent(go.transform, false);
      piece.bounds = new Bounds(new Vector3(x, 0, 0), Vector3.one);
      return (Collider)piece;
    }).ToArray();
    // dynamic lets MineRock5 and MineRock be driven by the same field writes and Damage calls.
    dynamic rock = five ? go.AddComponent<MineRock5>() : go.AddComponent<MineRock>();
    rock.m_health = 10f;
    rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = item });
    var player = Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
    player.transform.position = new Vector3(0, 0, 20);
    player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_useDurability = true, m_useDurabilityDrain = 2 } };
    world.Start();
    return (rock, pieces, player);
  }

  static HitData Swing(Collider piece, Character by, float damage) =>
    new HitData { m_damage = { m_pickaxe = damage }, m_hitCollider = piece, m_skill = Skills.SkillType.Pickaxes, m_attackerCharacter = by };

  /// <summary>
  /// A piece counts as broken whether it was destroyed (null through Unity's overloaded ==) or
  /// deactivated, so one string covers both rock types.
  /// </summary>
  static string Broken(Collider[] pieces) => string.Concat(pieces.Select(p => p == null || !p.gameObject.activeSelf ? "x" : "."));

  [Theory, InlineData(true), InlineData(false)]
  public void BreakingSwingBreaksNearestPiecesInReach(bool five)
  {
    using var world = new World();
    var (rock, pieces, player) = Deposit(world, five);
    world.Set<Plugin>(Vein, "Max pieces", 2);
    // A swing of 6 leaves 4 of the 10 health, so nothing breaks yet.
    rock.Damage(Swing(pieces[0], player, 6));
    Assert.Equal(".....", Broken(pieces));
    rock.Damage(Swing(pieces[0], player, 6));
    // The second swing breaks piece 0 plus the two nearest others at x = 5 and x = 10; x = 15 is
    // left by Max pieces 2.
    Assert.Equal("x.xx.", Broken(pieces));
    // Two swings for each extra piece.
    Assert.Equal(4, player.GetSkills().m_raises.Values.Sum());
    Assert.Equal("Vein mined: 3 pieces", player.m_lastMessage);
    Assert.Equal(MessageHud.MessageType.TopLeft, player.m_lastMessageType);
    // Each of the three broken pieces drops one item, and all three must land within one unit of
    // the player.
    Assert.Equal(3, Object.FindObjectsByType<ItemDrop>(0).Count(d => Vector3.Distance(d.transform.position, player.transform.position) < 1));
    // The player's own break, then one after the rest.
    if (five) Assert.Equal(2, ((MineRock5)rock).m_supportChecks);
  }

  [Theory]
  [InlineData("no key", "TinOre", 1)]
  [InlineData("axe", "TinOre", 1)]
  [InlineData("area", "TinOre", 1)]
  [InlineData("other", "TinOre", 1)]
  [InlineData("", "Stone", 1)]
  [InlineData("AllRocks", "Stone", 4)]
  [InlineData("", "IronScrap", 4)]
  [InlineData("", "softtissue", 4)]
  [InlineData("OnFirstHit", "TinOre", 4)]
  [InlineData("Always on", "TinOre", 4)]
  [InlineData("JoyLStick", "TinOre", 4)]
  public void WhatStartsAVein(string setup, string drop, int broken)
  {
    using var world = new World();
    var (rock, pieces, player) = Deposit(world, drop: drop);
    // These setups clear Left Alt so only their own setting, or nothing, can start the vein.
    if (setup is "no key" or "Always on" or "JoyLStick") UnityInput.Current.Held.Clear();
    if (setup == "JoyLStick") ZInput.m_heldButtons.Add(setup);
    if (setup == "Always on") world.Set<Plugin>(Vein, setup, true);
    if (setup == "AllRocks") world.Set<Plugin>(Vein, "Works on", Rocks.AllRocks);
    if (setup == "OnFirstHit") world.Set<Plugin>(Vein, "When the deposit breaks", Trigger.OnFirstHit);
    // OnFirstHit swings for 4, which cannot break a piece of health 10, so the break of four shows
    // the vein ran on a non-breaking hit.
    var hit = Swing(pieces[0], setup == "other" ? new GameObject().AddComponent<Player>() : player, setup == "OnFirstHit" ? 4 : 10);
    if (setup == "axe") hit.m_skill = Skills.SkillType.Axes;
    if (setup == "area") hit.m_radius = 2;
    rock.Damage(hit);
    ZInput.m_heldButtons.Clear();
    Assert.Equal(broken, Broken(pieces).Count(c => c == 'x'));
  }

  [Theory, InlineData(1f, false), InlineData(2f, true), InlineData(0f, true)]
  public void PaysXpAndWearForSwingsSaved(float multiplier, bool wear)
  {
    using var world = new World();
    var (rock, pieces, player) = Deposit(world);
    world.Set<Plugin>(Vein, "When the deposit breaks", Trigger.OnFirstHit);
    world.Set<Plugin>(Skill, "XP multiplier", multiplier);
    world.Set<Plugin>(Skill, "Durability for the whole deposit", wear);
    // Each piece needs ceil(10 / 4) = 3 swings of 4, and the hit piece has already taken one.
    rock.Damage(Swing(pieces[0], player, 4));
    // Three swings for each of three pieces, two for the hit one.
    Assert.Equal(multiplier > 0 ? 11 : 0, player.GetSkills().m_raises.Values.Sum());
    Assert.Equal(11 * multiplier, player.GetSkills().m_raised.Values.Sum(), 3);
    // Wear is 11 saved swings at a drain of 2, so 100 - 22 = 78.
    Assert.Equal(wear ? 78f : 100f, player.m_rightItem.m_durability, 3);
  }

  [Theory, InlineData(true, false), InlineData(true, true), InlineData(false, false), InlineData(false, true)]
  public void ExtraHitsQuietUnlessEveryPieceShows(bool five, bool every)
  {
    using var world = new World();
    var (rock, pieces, player) = Deposit(world, five);
    var text = new GameObject().AddComponent<DamageText>();
    rock.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("spark") } };
    world.Set<Plugin>(Effects, "Hit effects for every piece", every);
    rock.Damage(Swing(pieces[0], player, 10));
    // Without the setting only the player's own hit shows text and a spark; with it, each of the
    // four broken pieces does.
    Assert.Equal(every ? 4 : 1, text.m_shown);
    Assert.Equal(every ? 4 : 1, Object.FindObjectsByType<GameObject>(0).Count(g => g.name == "spark(Clone)"));
    // The last extra hit is just above the piece's health.
    Assert.Equal(every ? 10.6f : 10f, text.m_lastDamage, 3);
  }

  [Theory, InlineData(""), InlineData("off"), InlineData("late"), InlineData("far"), InlineData("no zdo")]
  public void OnlyDropsSoonNearAndNetworkedGather(string setup)
  {
    using var world = new World();
    var (rock, pieces, player) = Deposit(world);
    world.Set<Plugin>(Effects, "Drops near you", setup != "off");
    rock.Damage(Swing(pieces[0], player, 10));
    // One frame of 3.1 seconds puts the drop's spawn well after the break.
    if (setup == "late") world.Frames(1, 3.1f);
    // With m_forceDisableInit set, the instantiated drop's view skips init; it is reset at once so
    // no other object is affected.
    ZNetView.m_forceDisableInit = setup == "no zdo";
    var spot = new Vector3(setup == "far" ? 50 : 20, 0, 0);
    GameObject drop = Object.Instantiate(rock.m_dropItems.m_drops[0].m_item, spot, Quaternion.identity);
    ZNetView.m_forceDisableInit = false;
    // Only the default case moves the drop off its spawn point; off, late, far (x = 50) and no zdo
    // leave it where it spawned.
    Assert.Equal(setup == "", drop.transform.position != spot);
  }
}
