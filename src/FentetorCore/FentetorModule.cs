using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FentetorCore
{
    /// <summary>
    /// The base of every module. The combined plugin adds each module as a component, and the
    /// module gets its own settings file, log and Harmony id from its ModuleInfo.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        /// <summary>
        /// The core's own plugin id, which standalone modules name as their dependency.
        /// </summary>
        public const string Guid = "fentetor.valheim.core";

        /// <summary>
        /// Filled by FentetorPlugin before it adds a module, so the module's Awake finds its info.
        /// </summary>
        internal static readonly Dictionary<Type, ModuleInfo> Infos = new Dictionary<Type, ModuleInfo>();

        private ModuleConfig _config;
        private ManualLogSource _logger;
        private Harmony _harmony;

        private ModuleInfo Info => Infos[GetType()];

        /// <summary>
        /// The module's own file, &lt;id&gt;.cfg in the config folder. Nothing is written before the
        /// first Bind.
        /// </summary>
        public ModuleConfig Config => _config ??= new ModuleConfig(Path.Combine(Paths.ConfigPath, Info.Id + ".cfg"));

        protected ManualLogSource Logger => _logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Name);

        private Harmony Harmony => _harmony ??= new Harmony(Info.Id);

        /// <summary>
        /// Applies the Harmony patches of one class under the module's own Harmony id.
        /// </summary>
        protected void PatchModule(Type type) => Harmony.CreateClassProcessor(type).Patch();

        /// <summary>
        /// Applies the patches of every class in the module's namespace, nested classes included.
        /// </summary>
        protected void PatchModuleNamespace()
        {
            foreach (var type in GetType().Assembly.GetTypes())
                if (type.Namespace == GetType().Namespace) PatchModule(type);
        }

        /// <summary>
        /// Removes every patch made under the module's id.
        /// </summary>
        internal void Unpatch() => _harmony?.UnpatchAll(_harmony.Id);
    }
}
