using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.LowLevel;

namespace LagMeter
{
    /// <summary>Muestrea la PlayerLoop de Unity: mide el tiempo real de cada subsistema marcando los límites entre ellos.</summary>
    internal static class FrameLoop
    {
        internal static readonly List<string> Names = new List<string>();
        internal static readonly List<string> Groups = new List<string>();
        internal static long[] Frame = new long[0];
        internal static int FixedSteps;
        internal static System.Action<long> FrameEnded;
        internal static bool Installed;

        private static int _open = -1;
        private static long _openAt;
        private static long _frameStart;

        // También mide el tiempo entre frames (frame extremo a extremo, incluida la cola de espera gráfica);
        // el perfilado por subsistema sólo ve hasta la entrega del frame.

        internal static void Install()
        {
            // Calling this a second time would wrap every subsystem in another layer of markers,
            // so repeat calls return early.
            if (Installed) return;
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            // A loop with no phases is left untouched, and Installed stays false.
            if (loop.subSystemList == null) return;
            Names.Clear(); Groups.Clear();
            var phases = loop.subSystemList;
            for (var p = 0; p < phases.Length; p++)
            {
                var phase = phases[p];
                // A phase with no type is labelled by its index, for example "Phase3".
                var phaseName = phase.type != null ? phase.type.Name : "Phase" + p;
                var list = new List<PlayerLoopSystem>();
                foreach (var s in phase.subSystemList ?? new PlayerLoopSystem[0])
                {
                    // Markers already in the loop are skipped, so they never get timing slots of
                    // their own.
                    if (s.type == typeof(Marker)) continue;
                    var systemName = s.type != null ? s.type.Name : "?";
                    // Coge la marca de la ranura actual y la mete en la entrada del siguiente subsistema.
                    list.Add(Mark(Names.Count, p == 0 && list.Count == 0, phaseName == "FixedUpdate" && list.Count == 0));
                    Names.Add(phaseName + "." + systemName);
                    Groups.Add(GroupOf(systemName));
                    list.Add(s);
                }
                // Al final de la fase se cierra y el tiempo queda fuera; en cambios de escena o scripts de editor
                // quedaría tiempo a medio contar y el siguiente frame se llevaría esa basura.
                list.Add(Mark(-1, false, false));
                phase.subSystemList = list.ToArray();
                // PlayerLoopSystem is a struct, so the edited copy has to be written back into the
                // array and then the loop set again.
                phases[p] = phase;
            }
            loop.subSystemList = phases;
            // Frame is sized only after every slot is counted. Its values are Stopwatch ticks that
            // keep adding up across frames, and nothing here resets them.
            Frame = new long[Names.Count];
            PlayerLoop.SetPlayerLoop(loop);
            Installed = true;
        }

        internal static void Uninstall()
        {
            if (!Installed) return;
            // The flag is cleared even when the loop has no phases to strip.
            Installed = false;
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            var phases = loop.subSystemList;
            if (phases == null) return;
            for (var p = 0; p < phases.Length; p++)
            {
                var phase = phases[p];
                if (phase.subSystemList == null) continue;
                phase.subSystemList = phase.subSystemList.Where(s => s.type != typeof(Marker)).ToArray();
                phases[p] = phase;
            }
            loop.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(loop);
            // Clearing _frameStart keeps a later install from reporting one frame that spans the
            // whole time the meter was off.
            _open = -1; _frameStart = 0;
        }

        private sealed class Marker { }

        /// <summary>Corre al entrar en cada subsistema: cierra el intervalo del anterior y abre el de éste.</summary>
        private static PlayerLoopSystem Mark(int slot, bool startsFrame, bool startsFixedStep)
        {
            return new PlayerLoopSystem
            {
                type = typeof(Marker),
                updateDelegate = () =>
                {
                    var now = Stopwatch.GetTimestamp();
                    // The interval is charged to whichever slot was open. With _open at -1, time
                    // between markers is dropped.
                    if (_open >= 0) Frame[_open] += now - _openAt;
                    if (startsFrame)
                    {
                        // Se vuelve a leer el reloj para que el coste de FrameEnded no se cargue al primer subsistema.
                        if (_frameStart != 0) FrameEnded?.Invoke(now - _frameStart);
                        _frameStart = now;
                        now = Stopwatch.GetTimestamp();
                    }
                    if (startsFixedStep) FixedSteps++;
                    _open = slot; _openAt = now;
                }
            };
        }

        /// <summary>
        /// The first match wins. For example, a name containing both "Physics" and "Render" counts
        /// as Physics, so moving a check changes where systems land.
        /// </summary>
        internal static string GroupOf(string system)
        {
            if (system == "WaitForLastPresentationAndUpdateTime" || system == "PresentAfterDraw") return "Waiting (graphics card, frame cap)";
            if (system.StartsWith("ScriptRun")) return "Scripts (game and mods)";
            if (system.StartsWith("Magica")) return "Cloth (capes)";
            if (system.Contains("Physics")) return "Physics";
            if (system.Contains("ParticleSystem") || system == "VFXUpdate") return "Particles";
            if (system.Contains("Canvas") || system.StartsWith("UIElements") || system == "UpdateRectTransform" || system.StartsWith("IMGUI") || system == "GUIClearEvents")
                return "UI";
            if (system == "FinishFrameRendering" || system.Contains("Render") || system == "UpdateLightProbeProxyVolumes" || system == "EnlightenRuntimeUpdate" || system == "UpdateCameraMotionVectors" || system == "PresentBeforeUpdate" || system == "GpuTimestamp")
                return "Rendering (preparing the frame)";
            if (system.Contains("Animation") || system.StartsWith("Director") || system == "UpdateAllSkinnedMeshes" || system == "ConstraintManagerUpdate")
                return "Animation";
            if (system.Contains("Preloading") || system.Contains("Async") || system.Contains("Streaming") || system == "ExecuteMainThreadJobs" || system.Contains("ContentLoading") || system.Contains("Warmup"))
                return "Loading";
            if (system.StartsWith("AI")) return "Navigation";
            if (system.Contains("Audio")) return "Audio";
            return "Other engine";
        }
    }
}
