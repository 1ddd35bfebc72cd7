// Stand-in for Unity's engine: its frame (Engine, Time, the player loop) and Debug.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.LowLevel;
using Loop = UnityEngine.PlayerLoop;

namespace UnityEngine
{
    // Stands in for the engine's own loop. Only the host calls it (the example program and tests):
    // RunFrame runs one frame, Reset gives the next test a clean engine.
    public static class Engine
    {
        // Every live GameObject, in the order they were made.
        internal static readonly List<GameObject> Live = new List<GameObject>();

        // How long the last RunFrame took, in nanoseconds (the "CPU Main Thread Frame Time" counter).
        public static long LastFrameNanoseconds { get; private set; }

        // Advances Time, then walks the current player loop once, in order.
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            var watch = Stopwatch.StartNew();
            Run(LowLevel.PlayerLoop.s_current);
            LastFrameNanoseconds = (long)(watch.ElapsedTicks * (1e9 / Stopwatch.Frequency));
        }

        static void Run(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
                try { system.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            foreach (var sub in system.subSystemList ?? new PlayerLoopSystem[0]) Run(sub);
        }

        // Destroys every live object, and puts Time, the player loop, SystemInfo, the garbage
        // collector mode and Random (seed 0) back as they were at start.
        public static void Reset()
        {
            foreach (var go in Live.ToArray()) if (go.transform.m_parent == null) Object.DestroyImmediate(go);
            foreach (var go in Live.ToArray()) Object.DestroyImmediate(go);
            Live.Clear();
            Time.Reset();
            LastFrameNanoseconds = 0;
            LowLevel.PlayerLoop.s_current = LowLevel.PlayerLoop.GetDefaultPlayerLoop();
            SystemInfo.Reset();
            Scripting.GarbageCollector.GCMode = Scripting.GarbageCollector.Mode.Enabled;
            Random.InitState(0);
        }

        static MonoBehaviour[] Behaviours() =>
            Live.ToArray().Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToArray();

        // Calls a message on every running behaviour, after Start for the ones that have not started.
        static void RunScripts(string message)
        {
            var all = Behaviours();
            foreach (var b in all)
                if (!b.started && b.Runs) { b.started = true; b.Send("Start"); }
            foreach (var b in all)
                if (b.Runs && b.started) b.Send(message);
        }

        // During FixedUpdate, deltaTime is the fixed step, as in Unity.
        internal static void FixedUpdate()
        {
            float dt = Time.deltaTime;
            Time.deltaTime = Time.fixedDeltaTime * Time.timeScale;
            try { RunScripts("FixedUpdate"); } finally { Time.deltaTime = dt; }
        }
        internal static void Update() => RunScripts("Update");
        internal static void LateUpdate() => RunScripts("LateUpdate");
    }

    // The clock. Engine.RunFrame advances it; a test may also set any value.
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    // Writes to the console.
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public override string ToString() => type?.Name ?? "";
    }

    // The tree of systems one frame runs. Get and Set copy the tree, as Unity does.
    public static class PlayerLoop
    {
        internal static PlayerLoopSystem s_current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_current = Copy(loop);

        static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            system.subSystemList = system.subSystemList?.Select(Copy).ToArray();
            return system;
        }

        // The phases, each with its systems in order; only the three script systems do work.
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            var phases = new[] { typeof(Loop.Initialization), typeof(Loop.EarlyUpdate), typeof(Loop.FixedUpdate), typeof(Loop.PreUpdate),
                typeof(Loop.Update), typeof(Loop.PreLateUpdate), typeof(Loop.PostLateUpdate) };
            return new PlayerLoopSystem
            {
                subSystemList = phases.Select(phase => new PlayerLoopSystem
                {
                    type = phase,
                    subSystemList = phase.GetNestedTypes().Select(system => new PlayerLoopSystem { type = system, updateDelegate = Work(system) }).ToArray()
                }).ToArray()
            };
        }

        static PlayerLoopSystem.UpdateFunction Work(Type system) =>
            system == typeof(Loop.FixedUpdate.ScriptRunBehaviourFixedUpdate) ? Engine.FixedUpdate :
            system == typeof(Loop.Update.ScriptRunBehaviourUpdate) ? Engine.Update :
            system == typeof(Loop.PreLateUpdate.ScriptRunBehaviourLateUpdate) ? Engine.LateUpdate :
            (PlayerLoopSystem.UpdateFunction)null;
    }
}

// The phases of the player loop and their systems, named as in Unity.
namespace UnityEngine.PlayerLoop
{
    public struct Initialization
    {
        public struct PlayerUpdateTime { }
        public struct SynchronizeInputs { }
        public struct SynchronizeState { }
    }

    public struct EarlyUpdate
    {
        public struct GpuTimestamp { }
        public struct UpdatePreloading { }
        public struct UpdateStreamingManager { }
        public struct UpdateInputManager { }
        public struct PresentBeforeUpdate { }
    }

    public struct FixedUpdate
    {
        public struct AudioFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }

    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct AIUpdate { }
        public struct WindUpdate { }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct DirectorUpdate { }
    }

    public struct PreLateUpdate
    {
        public struct AIUpdatePostScript { }
        public struct LegacyAnimationUpdate { }
        public struct ConstraintManagerUpdate { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct ScriptRunBehaviourLateUpdate { }
    }

    public struct PostLateUpdate
    {
        public struct UpdateAudio { }
        public struct UpdateAllRenderers { }
        public struct UpdateAllSkinnedMeshes { }
        public struct FinishFrameRendering { }
        public struct PresentAfterDraw { }
    }
}
