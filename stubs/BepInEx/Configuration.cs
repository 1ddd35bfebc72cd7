// Stand-in for BepInEx's configuration: a .cfg file of sections, "## description" lines and
// "Key = Value" lines, really written and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Any bounds are accepted here; BepInEx's constructor throws an ArgumentNullException for
        /// a null bound and an ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        /// <summary>
        /// An empty list is accepted here, unlike BepInEx, whose constructor throws an
        /// ArgumentException when no acceptable value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        // A value not on the list becomes the first one.
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// A null description is kept as null here; BepInEx's constructor throws an
        /// ArgumentNullException for it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Any setting type is accepted here; BepInEx's constructor throws an ArgumentException for
        /// a type its TOML converter cannot handle, while this stub reads values back through
        /// Convert.ChangeType.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal string Serialized() => ConfigFile.Write(BoxedValue);

        // A value read from the file; one that does not parse is left as it was.
        internal void Read(string text)
        {
            try { BoxedValue = ConfigFile.Parse(text, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = Clamp(defaultValue);

        // Held to its acceptable values; a change raises SettingChanged and saves the file.
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values in the file that nothing has bound yet, kept and written back.
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private bool _reading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        // The bound entry of a section and key.
        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The same section and key give the same entry. A value the file holds wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out var text))
            {
                _orphans.Remove((section, key));
                _reading = true;
                try { entry.Read(text); } finally { _reading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again; each bound entry whose value changed raises SettingChanged.
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            _reading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue((section, key), out var entry)) entry.Read(value);
                    else _orphans[(section, key)] = value;
                }
            }
            finally { _reading = false; }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            var sections = _entries.Keys.Select(k => k.Item1).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Definition.Key + " = " + entry.Serialized());
                    lines.Add("");
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Item1 == section))
                {
                    lines.Add(orphan.Key.Item2 + " = " + orphan.Value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        // A value set while the file is being read is not written back at once.
        internal void OnChanged()
        {
            if (!_reading && SaveOnConfigSet) Save();
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
