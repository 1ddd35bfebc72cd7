// Stand-in for the game's Utils: small helpers for names, distances, components and reading.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class Utils
{
    // The name without the "(Clone)" Unity gives a copy.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    // The distance on the ground, leaving height out.
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }

    // The enabled components of this type on the object and its children, active or not.
    public static List<T> GetEnabledComponentsInChildren<T>(GameObject go) where T : MonoBehaviour
    {
        var list = new List<T>();
        foreach (var c in go.GetComponentsInChildren<T>(true))
            if (c.enabled) list.Add(c);
        return list;
    }

    public static Vector3 ReadVector3(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public static Quaternion ReadQuaternion(BinaryReader reader) => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
