/*
 * Plain data records: Sample holds frame timing figures, named timers and counters, per-subsystem
 * times and a Context of world state, and only Fps is computed, from Ms.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LagMeter
{
    internal sealed class Context
    {
        public float X, Z, Day;
        public bool Interior, Ship, Teleporting;
        public int Objects, Pieces, PiecesNear, Characters, Players, Ais, Smoke;
        public string Biome = "", Weather = "", Open = "";
        /// <summary>
        /// These start at -1 rather than 0, so an unset value differs from a counted zero.
        /// </summary>
        public int LightsOn = -1, ShadowLights = -1, ParticleSystems = -1, Particles = -1, BodiesAwake = -1, Plants = -1;
    }

    internal sealed class Sample
    {
        public float Time;
        public string Clock;
        public int Frames, Slow, GcRuns;
        public double Ms, Max, Low1, Steps;
        public Dictionary<int, double> Timers = new Dictionary<int, double>();
        public Dictionary<int, double> TimerCalls = new Dictionary<int, double>();
        public double SelfMs, HeavyMs;
        public Dictionary<string, double> Counters = new Dictionary<string, double>();
        public double CallsPerFrame;
        public double[] Slots;   // tiempo por subsistema de FrameLoop, ms de pared por frame
        /// <summary>
        /// Ms is read as milliseconds per frame, so 16 ms gives 62.5 fps, and a zero or negative Ms
        /// gives 0 instead of dividing.
        /// </summary>
        public double Fps => Ms > 0 ? 1000.0 / Ms : 0;
        public Context Ctx;
    }
}
