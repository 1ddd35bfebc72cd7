// Stand-in for Unity's engine: Unity.Profiling; only counters this machine can really measure are valid.
using System;
using System.Diagnostics;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        public string Name { get; }
        public ProfilerCategory(string name) { Name = name; }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64,
        Default = StartImmediately | SumAllSamplesInFrame,
    }

    // Valid for "CPU Main Thread Frame Time" (the last Engine.RunFrame, in ns), "GC Used Memory"
    // and "System Used Memory" (bytes); every other counter (GPU, draw calls, ...) is not valid here.
    public struct ProfilerRecorder : IDisposable
    {
        readonly string m_stat;
        bool m_valid;

        ProfilerRecorder(string stat) { m_stat = stat; m_valid = Read(stat).HasValue; }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) =>
            new ProfilerRecorder(statName);

        public bool Valid => m_valid;
        public long LastValue => m_valid ? Read(m_stat) ?? 0 : 0;
        public void Dispose() => m_valid = false;

        static long? Read(string stat)
        {
            switch (stat)
            {
                case "CPU Main Thread Frame Time": return UnityEngine.Engine.LastFrameNanoseconds;
                case "GC Used Memory": return GC.GetTotalMemory(false);
                case "System Used Memory": using (var p = Process.GetCurrentProcess()) return p.WorkingSet64;
                default: return null;
            }
        }
    }
}
