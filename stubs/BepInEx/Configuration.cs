// Stand-in for BepInEx.Configuration: settings bound by section and key, kept in a plain ini-like
// .cfg file (section headers, "## description", type/default/range comments, "key = value") that is
// written on change and read back on the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            // BepInEx also refuses sections and keys that contain characters such as '=', '[', ']'
            // or line breaks. This stub refuses only null, so such a key can be bound here and may
            // not read back from the file as it was written.
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty one here, whereas BepInEx throws
            // ArgumentNullException for it.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        /// <summary>
        /// BepInEx's AcceptableValueBase also declares an IsValid check, and this stub has only the
        /// clamp.
        /// </summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the value in the file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            return v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigText.ToText(MinValue)} to {ConfigText.ToText(MaxValue)}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            // BepInEx throws here when the acceptable values are for a different type than the
            // setting. This stub does not check, so a mismatched range fails only when Clamp casts
            // the value, which already happens in ConfigEntry's constructor.
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.ToText(BoxedValue);

        /// <summary>Text that does not convert to the setting's type leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not convert is dropped silently here, where BepInEx logs a warning
            // for it.
            if (ConfigText.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Split('\n'))
                    sb.AppendLine("## " + line.TrimEnd('\r'));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigText.ToText(DefaultValue));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>Raised when Value changes to something else.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>One plug-in's settings file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet); they are written back unchanged.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>When true every change of a value (and every new Bind) writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Binding the same definition again returns the first entry. A value in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    $"{configDefinition} is already bound as {existing.SettingType.Name}");

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound values follow it (raising SettingChanged where they change).</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            var values = new Dictionary<ConfigDefinition, string>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }

            // BepInEx raises a ConfigReloaded event once the file has been read again. This stub
            // has no such event, so only the per-setting SettingChanged events report what a
            // reload changed.
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                _orphans.Clear();
                foreach (var pair in values)
                {
                    if (_entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                    else _orphans[pair.Key] = pair.Value;
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        /// <summary>Writes every setting, sections and keys in alphabetical order.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }

            var all = _entries.Values.Select(e => (e.Definition, Entry: e, Text: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]");
                sb.AppendLine();
                foreach (var item in group.OrderBy(x => x.Definition.Key, StringComparer.Ordinal))
                {
                    item.Entry?.WriteDescription(sb);
                    sb.AppendLine($"{item.Definition.Key} = {item.Text}");
                    sb.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Conversion between setting values and their text in the file (invariant culture; enums by name).</summary>
    internal static class ConfigText
    {
        /// <summary>
        /// BepInEx's converter also handles Unity's Color, Vector2, Vector3, Vector4 and
        /// Quaternion, and any type whose converter has been registered. Here only enums, strings,
        /// primitives and decimal are accepted, and Bind throws for every other type.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type.IsEnum || type == typeof(string) || type == typeof(bool) || type.IsPrimitive || type == typeof(decimal);

        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable when !(value is Enum): return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text?.Trim() ?? string.Empty;
            try
            {
                if (type == typeof(string))
                    value = text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
                else if (type.IsEnum)
                {
                    if (!Enum.TryParse(type, text, true, out value)) return false;
                }
                else if (type == typeof(bool))
                {
                    if (!bool.TryParse(text, out bool b)) return false;
                    value = b;
                }
                else
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
