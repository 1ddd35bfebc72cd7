// Stand-in for Unity's engine: audio, keys, layers, SystemInfo, the garbage collector and empty namespaces.
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        F1 = 282, F2, F3, F4, F5,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public struct LayerMask
    {
        // A fixed table of layer names; the index is the layer.
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "character", "piece", "terrain", "item", "ghost", "character_ghost", "piece_nonsolid", "static_solid",
            "character_trigger", "vehicle", "effect", "hitbox",
        };

        // -1 for a name not in the table.
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
    }

    // Host-side settings: the host (a test or the example) may set them; Engine.Reset puts the defaults back.
    public static class SystemInfo
    {
        // Default: a real graphics device. Null stands for a server with no screen.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        // Default: this machine's memory in MB.
        public static int systemMemorySize { get; set; } = MachineMemory();

        internal static void Reset()
        {
            graphicsDeviceType = GraphicsDeviceType.Direct3D11;
            systemMemorySize = MachineMemory();
        }

        // From /proc/meminfo on Linux; elsewhere what the .NET runtime reports (GC.GetGCMemoryInfo).
        static int MachineMemory()
        {
            var m = Regex.Match(File.Exists("/proc/meminfo") ? File.ReadAllText("/proc/meminfo") : "", @"MemTotal:\s+(\d+) kB");
            if (m.Success) return (int)(long.Parse(m.Groups[1].Value) / 1024);
            var info = typeof(GC).GetMethod("GetGCMemoryInfo", Type.EmptyTypes)?.Invoke(null, null);
            return (int)(Convert.ToInt64(info?.GetType().GetProperty("TotalAvailableMemoryBytes").GetValue(info) ?? 0L) >> 20);
        }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }

        // Kept as set; nothing here collects on its own either way.
        public static Mode GCMode { get; set; } = Mode.Enabled;

        static int s_generation;

        // One real step per call: collects one more generation each time, and returns false (done)
        // after the oldest one.
        public static bool CollectIncremental(ulong nanoseconds = 0)
        {
            GC.Collect(s_generation, GCCollectionMode.Forced, true);
            if (s_generation < GC.MaxGeneration) { s_generation++; return true; }
            s_generation = 0;
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
