// Stand-in for the game's MaterialMan: sets shader values on an object's materials; here it records them.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan
{
    public static MaterialMan instance;
    // The values set, by object and shader property.
    public readonly Dictionary<KeyValuePair<GameObject, int>, object> m_values = new Dictionary<KeyValuePair<GameObject, int>, object>();

    public void SetValue<T>(GameObject go, int nameID, T value) => m_values[new KeyValuePair<GameObject, int>(go, nameID)] = value;
}
