using System;

namespace FentetorCore
{
    /// <summary>
    /// One module of a combined plugin: its type, display name, id (which names its config file)
    /// and description, and whether it starts switched on.
    /// </summary>
    public sealed class ModuleInfo
    {
        public readonly Type Type;
        public readonly string Name, Id, Description;
        public readonly bool DefaultOn, Risky;

        public ModuleInfo(Type type, string name, string id, string description, bool defaultOn = true, bool risky = false)
        {
            Type = type;
            Name = name;
            Id = id;
            Description = description;
            DefaultOn = defaultOn;
            Risky = risky;
        }
    }
}
