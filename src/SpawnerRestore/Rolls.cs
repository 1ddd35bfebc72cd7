/*
 * Replays a generated location's or dungeon's random rolls on its loaded prefab, using the stored
 * seed, and returns a Ruin for each ZNetView that survives the rolls and whose prefab hash is in
 * the given set. AtPlace reads the location hash, seed and pose from a ZDO and passes them to
 * Place. InDungeon gets the room list from Rooms and passes each room to Room. Place and Room both
 * change the prefab and Unity's global Random state for a moment, and put them back in finally
 * blocks.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SpawnerRestore
{
    internal static class Rolls
    {
        /// <summary>
        /// Binds ZoneSystem's GetLocation(int), found by name through reflection, so it can be
        /// called with the location hash.
        /// </summary>
        private static readonly System.Func<ZoneSystem, int, ZoneSystem.ZoneLocation> GetLocation =
            AccessTools.MethodDelegate<System.Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(
                AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) }));

        /// <summary>
        /// The spawn rolls of a generated location: every ZNetView in the prefab is placed at its
        /// position, rotated by the location's, and random objects are offered their spawn.
        /// <para>
        /// The roll is deterministic given the same seed, so the result is the same one the
        /// world generated.
        /// </para>
        /// </summary>
        internal static List<Ruin> AtPlace(ZDO proxy, HashSet<int> spawners)
        {
            var result = new List<Ruin>();
            // A hash of 0 is the default when the ZDO records no location, and it gives an empty
            // list.
            int hash = proxy.GetInt(ZDOVars.s_location, 0);
            if (hash == 0 || ZoneSystem.instance == null) return result;

            var location = GetLocation(ZoneSystem.instance, hash);
            if (location == null || !location.m_prefab.IsValid) return result;

            Place(location, proxy.GetInt(ZDOVars.s_seed, 0), proxy.GetPosition(), proxy.GetRotation(), spawners, result);
            return result;
        }

        private static void Place(ZoneSystem.ZoneLocation location, int seed, Vector3 pos, Quaternion rot, HashSet<int> spawners, List<Ruin> result)
        {
            // InitState below reseeds Unity's global generator, so the state is saved here and
            // restored in the outer finally.
            var rng = Random.state;
            // Load is paired with Release in the outer finally, so the asset is released even on
            // the early return when Asset is null.
            location.m_prefab.Load();
            try
            {
                var go = location.m_prefab.Asset;
                if (go == null) return;

                var views = Utils.GetEnabledComponentsInChildren<ZNetView>(go);
                var objects = Utils.GetEnabledComponentsInChildren<RandomObject>(go);
                var spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(go);

                // Each Prepare is matched by a Reset in the inner finally.
                foreach (var spawn in spawns) spawn.Prepare();

                var loc = go.GetComponent<Location>();
                // m_biome is saved here and written back in the inner finally, so whatever the
                // rolls do to it does not stay on the prefab.
                var biome = loc != null ? loc.m_biome : Heightmap.Biome.None;

                var interiorOffset = Vector3.zero;
                var generatorOffset = Vector3.zero;
                // These offsets are read before the root transform is zeroed below.
                if (loc != null && loc.m_interiorTransform && loc.m_generator)
                {
                    interiorOffset = loc.m_interiorTransform.localPosition;
                    generatorOffset = loc.m_generator.transform.localPosition;
                }

                var goRotation = go.transform.rotation;
                var goPosition = go.transform.position;
                // With the root at the origin and unrotated, each child's transform.position is
                // its offset within the location, and pos + rot * offset gives its world position.
                // For example, a child at (2,0,0) with rot 90° about y and pos (100,0,50) lands at
                // (100,0,48).
                go.transform.position = Vector3.zero;
                go.transform.rotation = Quaternion.identity;

                // The interior is only moved when the location uses a custom interior and has both
                // the interior and generator transforms.
                bool restoreInterior = loc != null && loc.m_useCustomInteriorTransform &&
                    loc.m_interiorTransform && loc.m_generator;
                var generatorPosition = Vector3.zero;
                var interiorPosition = Vector3.zero;
                var interiorRotation = Quaternion.identity;

                try
                {
                    if (restoreInterior)
                    {
                        generatorPosition = loc.m_generator.transform.localPosition;
                        interiorPosition = loc.m_interiorTransform.localPosition;
                        interiorRotation = loc.m_interiorTransform.localRotation;

                        var zonePos = ZoneSystem.GetZonePos(ZoneSystem.GetZone(pos));
                        loc.m_generator.transform.localPosition = Vector3.zero;
                        // This is the vector from pos to the zone's corner plus both offsets.
                        // Multiplying by the inverse rotation (column 3 of Rotate*Translate) turns
                        // it into the location's unrotated frame. The interior keeps its own
                        // prefab height.
                        var offset = zonePos + interiorOffset + generatorOffset - pos;
                        var mat = Matrix4x4.Rotate(Quaternion.Inverse(rot)) * Matrix4x4.Translate(offset);
                        Vector3 posOffset = mat.GetColumn(3);
                        posOffset.y = loc.m_interiorTransform.localPosition.y;
                        loc.m_interiorTransform.localPosition = posOffset;
                        loc.m_interiorTransform.localRotation = Quaternion.Inverse(rot);
                    }

                    // The order of the two Randomize loops decides which values each one draws
                    // from the reseeded generator.
                    Random.InitState(seed);
                    // Each spawn and object gets the world position it would have had, with the
                    // location as context and no dungeon.
                    foreach (var spawn in spawns) spawn.Randomize(pos + rot * spawn.gameObject.transform.position, loc, null);
                    foreach (var o in objects) o.Randomize(pos + rot * o.gameObject.transform.position, loc, null);

                    foreach (var view in views)
                    {
                        // A view that is inactive, or inside a group that is, was rolled away and
                        // was never spawned in the world.
                        var t = view.transform;
                        while (t != go.transform && t.gameObject.activeSelf) t = t.parent;
                        // The climb stops at the root or at the first inactive object. An inactive
                        // stop means the view or one of its parents was turned off.
                        if (!t.gameObject.activeSelf) continue;
                        // The stable hash of the prefab name is the key matched against spawners
                        // and stored as Ruin.Prefab.
                        int hash = Utils.GetPrefabName(view.gameObject).GetStableHashCode();
                        if (!spawners.Contains(hash)) continue;
                        result.Add(new Ruin
                        {
                            Prefab = hash,
                            Pos = pos + rot * view.gameObject.transform.position,
                            Rot = rot * view.gameObject.transform.rotation,
                            Scale = view.gameObject.transform.localScale,
                        });
                    }
                }
                finally
                {
                    // The loaded prefab must be left as it was, so the rolls are undone and every
                    // view is switched back on.
                    foreach (var spawn in spawns) spawn.Reset();
                    foreach (var o in objects) o.Reset();
                    foreach (var view in views) view.gameObject.SetActive(true);

                    go.transform.position = goPosition;
                    go.transform.rotation = goRotation;

                    if (restoreInterior)
                    {
                        loc.m_generator.transform.localPosition = generatorPosition;
                        loc.m_interiorTransform.localPosition = interiorPosition;
                        loc.m_interiorTransform.localRotation = interiorRotation;
                    }

                    if (loc != null) loc.m_biome = biome;
                }
            }
            finally
            {
                // Runs even when the inner block throws, so the prefab is released and the game's
                // Random sequence resumes.
                location.m_prefab.Release();
                Random.state = rng;
            }
        }

        /// <summary>
        /// The spawn rolls of a generated dungeon: every room is placed at its recorded position
        /// and rotation with the dungeon's seed, and every ZNetView is offered its spawn.
        /// </summary>
        internal static List<Ruin> InDungeon(DungeonGenerator dungeon, ZDO zdo, HashSet<int> spawners) =>
            InDungeon(dungeon, dungeon.transform.position, dungeon.GetSeed(), zdo, spawners);

        /// <summary>
        /// The position and seed are parameters so a caller can give values other than the
        /// dungeon's current transform and GetSeed, which the shorter overload uses.
        /// </summary>
        internal static List<Ruin> InDungeon(DungeonGenerator dungeon, Vector3 at, int seed, ZDO zdo, HashSet<int> spawners)
        {
            var result = new List<Ruin>();
            // Without DungeonDB no room can be resolved, so the result is empty.
            if (DungeonDB.instance == null) return result;

            foreach (var placed in Rooms(zdo))
            {
                var data = DungeonDB.instance.GetRoom(placed.Hash);
                // A room with no data or an invalid prefab is skipped, and the remaining rooms are
                // still rolled.
                if (data == null || !data.m_prefab.IsValid) continue;
                Room(dungeon, at, seed, data, placed.Pos, placed.Rot, spawners, result);
            }
            return result;
        }

        /// <summary>
        /// One room as recorded on the dungeon's ZDO, with its hash, world position and rotation.
        /// </summary>
        private struct PlacedRoom
        {
            public int Hash;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        private static List<PlacedRoom> Rooms(ZDO zdo)
        {
            var rooms = new List<PlacedRoom>();
            // The record holds an Int32 count, then for each room an Int32 hash, a Vector3 and a
            // Quaternion, read in that order.
            byte[] data = zdo.GetByteArray(ZDOVars.s_roomData, null);
            if (data != null)
            {
                using var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    rooms.Add(new PlacedRoom { Hash = reader.ReadInt32(), Pos = Utils.ReadVector3(reader), Rot = Utils.ReadQuaternion(reader) });
                return rooms;
            }

            // Without the room record, each room is stored in its own ZDO fields.
            int n = zdo.GetInt(ZDOVars.s_rooms, 0);
            // The fields are named room0, room0_pos, room0_rot, and so on. A missing field falls
            // back to 0, zero or identity.
            for (int i = 0; i < n; i++)
            {
                string key = "room" + i.ToString();
                rooms.Add(new PlacedRoom
                {
                    Hash = zdo.GetInt(key, 0),
                    Pos = zdo.GetVec3(key + "_pos", Vector3.zero),
                    Rot = zdo.GetQuaternion(key + "_rot", Quaternion.identity),
                });
            }
            return rooms;
        }

        private static void Room(DungeonGenerator dungeon, Vector3 dungeonPos, int dungeonSeed, DungeonDB.RoomData data, Vector3 pos, Quaternion rot, HashSet<int> spawners, List<Ruin> result)
        {
            var rng = Random.state;
            data.m_prefab.Load();
            try
            {
                var go = data.m_prefab.Asset;
                if (go == null) return;
                var room = go.GetComponent<Room>();
                // Only a prefab with a Room component is rolled.
                if (room == null) return;

                var views = Utils.GetEnabledComponentsInChildren<ZNetView>(go);
                var objects = Utils.GetEnabledComponentsInChildren<RandomObject>(go);
                var spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(go);

                foreach (var spawn in spawns) spawn.Prepare();

                var localPos = dungeon.m_useCustomInteriorTransform ? pos - dungeonPos : pos;
                // The casts truncate toward zero. For example, localPos (10.7, -3.2, 5.9) gives
                // 10*4271 - 3*9187 + 5*2134 = 25819, and the dungeon seed is added when
                // m_addBaseSeedToRandomSpawn is set.
                int roomSeed = (int)localPos.x * 4271 + (int)localPos.y * 9187 + (int)localPos.z * 2134;
                if (dungeon.m_addBaseSeedToRandomSpawn) roomSeed += dungeonSeed;

                // The room prefab is not moved. Instead each child's offset is taken from the room
                // root and unrotated by the root's inverse rotation before the recorded pos and
                // rot are applied.
                var goPosition = room.transform.position;
                var inverseRotation = Quaternion.Inverse(room.transform.rotation);

                try
                {
                    Random.InitState(roomSeed);
                    foreach (var spawn in spawns)
                        spawn.Randomize(pos + rot * (inverseRotation * (spawn.gameObject.transform.position - goPosition)), null, dungeon);
                    foreach (var o in objects)
                        o.Randomize(pos + rot * (inverseRotation * (o.gameObject.transform.position - goPosition)), null, dungeon);

                    foreach (var view in views)
                    {
                        var t = view.transform;
                        while (t != go.transform && t.gameObject.activeSelf) t = t.parent;
                        // Same filter as in Place: a view whose climb stops at an inactive object
                        // was rolled away.
                        if (!t.gameObject.activeSelf) continue;
                        int hash = Utils.GetPrefabName(view.gameObject).GetStableHashCode();
                        if (!spawners.Contains(hash)) continue;
                        result.Add(new Ruin
                        {
                            Prefab = hash,
                            Pos = pos + rot * (inverseRotation * (view.gameObject.transform.position - goPosition)),
                            Rot = rot * (inverseRotation * view.gameObject.transform.rotation),
                            Scale = view.gameObject.transform.localScale,
                        });
                    }
                }
                finally
                {
                    // Undoes the rolls on the loaded prefab and turns every view back on.
                    foreach (var spawn in spawns) spawn.Reset();
                    foreach (var o in objects) o.Reset();
                    foreach (var view in views) view.gameObject.SetActive(true);
                }
            }
            finally
            {
                // Releases the prefab and restores the saved Random state, even after an
                // exception.
                data.m_prefab.Release();
                Random.state = rng;
            }
        }
    }
}
