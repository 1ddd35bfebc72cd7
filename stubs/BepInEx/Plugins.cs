// Stand-in for BepInEx, the mod loader: plug-in attributes, BaseUnityPlugin, Paths and the chain loader.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        // The folder of the .cfg files. The host sets it before it loads plug-ins.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // A plug-in: its config file is <ConfigPath>/<GUID>.cfg, its log is named after it.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }
    }

    // The keyboard as BepInEx hands it to plug-ins.
    public static class UnityInput
    {
        public static readonly InputSystem Current = new InputSystem();
    }

    public class InputSystem
    {
        // The keys held down; the host (a test or the example) holds and releases them.
        public readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public bool GetKey(KeyCode key) => Held.Contains(key);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        // Stands in for the loader's own start: the plug-in is listed, then added to a manager
        // object, which runs its Awake; its Instance is set once Awake has returned.
        public static BaseUnityPlugin Load(Type type)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            var manager = new GameObject("BepInEx_Manager");
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info.Instance;
        }
    }
}
