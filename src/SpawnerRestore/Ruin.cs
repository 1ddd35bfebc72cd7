/*
 * One spawner found by the rolls: its prefab hash, world pose and scale, plus recording fields.
 */
using UnityEngine;

namespace SpawnerRestore
{
    internal sealed class Ruin
    {
        public int Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
        public bool Recorded;
        public ZDO RecordedIn;
        public Vector3 Scale = Vector3.one;
    }
}
