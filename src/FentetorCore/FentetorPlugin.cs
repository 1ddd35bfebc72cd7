using System.Collections.Generic;
using BepInEx;

namespace FentetorCore
{
    /// <summary>
    /// A plugin made of modules: one checkbox each in the plugin's own config, section "Modules".
    /// A ticked module starts; changing a checkbox while the game runs starts or stops it.
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        protected abstract ModuleInfo[] Modules { get; }

        /// <summary>
        /// The running module of each id.
        /// </summary>
        private readonly Dictionary<string, FentetorModule> _running = new Dictionary<string, FentetorModule>();

        protected virtual void Awake()
        {
            foreach (var info in Modules)
            {
                FentetorModule.Infos[info.Type] = info;
                var on = Config.Bind("Modules", info.Name, info.DefaultOn, info.Description);
                on.SettingChanged += (_, _) => { if (on.Value) StartModule(info); else StopModule(info); };
                if (on.Value) StartModule(info);
            }
        }

        private void StartModule(ModuleInfo info)
        {
            if (_running.ContainsKey(info.Id)) return;
            if (info.Risky) Logger.LogWarning(info.Name + " is on, and it is flagged risky.");
            Logger.LogInfo("Starting " + info.Name + ".");
            _running[info.Id] = (FentetorModule)gameObject.AddComponent(info.Type);
        }

        /// <summary>
        /// The patches go first, then the component, whose OnDestroy puts back what it changed.
        /// </summary>
        private void StopModule(ModuleInfo info)
        {
            if (!_running.TryGetValue(info.Id, out var module)) return;
            _running.Remove(info.Id);
            module.Unpatch();
            Destroy(module);
            Logger.LogInfo("Stopped " + info.Name + ".");
        }
    }
}
