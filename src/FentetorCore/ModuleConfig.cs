using BepInEx.Configuration;

namespace FentetorCore
{
    /// <summary>
    /// A module's settings file: a BepInEx config file that is written at the first Bind.
    /// </summary>
    public class ModuleConfig : ConfigFile
    {
        public ModuleConfig(string path) : base(path, false) { }
    }
}
