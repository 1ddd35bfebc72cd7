// The host's part, and no more: points the config folder at its argument, loads the combined
// plug-in the way BepInEx's chain loader does, runs frames of the engine and prints the log.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <config folder> [frames]");
    return 2;
}
Paths.ConfigPath = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Paths.ConfigPath);
int frames = args.Length > 1 ? int.Parse(args[1]) : 120;
Chainloader.Load(typeof(RendaTro.Plugin));
for (int i = 0; i < frames; i++) UnityEngine.Engine.RunFrame();
Console.WriteLine($"Ran {frames} frames.");
return 0;
