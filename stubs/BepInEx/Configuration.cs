// Stand-in for BepInEx (configuration files), not the real library.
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
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Config section and key must not be empty.");
            }
            if (section.Trim() != section || key.Trim() != key || key.Contains('=') || section.Contains(']') || section.Contains('['))
            {
                throw new ArgumentException($"Invalid config section or key: [{section}] {key}");
            }
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue must be at least minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue, typeof(T)) + " to " + ConfigFile.Serialize(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);

        // A value that does not parse leaves the setting as it was.
        public bool SetSerializedValue(string value)
        {
            if (!ConfigFile.TryDeserialize(value, SettingType, out object parsed))
            {
                return false;
            }
            BoxedValue = parsed;
            return true;
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(StringBuilder sb)
        {
            foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
            {
                if (line.Length > 0)
                {
                    sb.Append("## ").Append(line).Append('\n');
                }
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigFile.Serialize(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    // A .cfg file: "[Section]" headers, "# comment" lines and "Key = Value" lines. Keys found in the file that
    // nothing has bound yet are kept as orphans: written back on Save and picked up by a later Bind.
    public class ConfigFile
    {
        private readonly object _gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!IsSupported(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            if (configDescription?.AcceptableValues != null && !typeof(T).IsAssignableFrom(configDescription.AcceptableValues.ValueType))
            {
                throw new ArgumentException("The acceptable values of " + key + " are not of type " + typeof(T).Name);
            }
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_gate)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }
                    throw new InvalidOperationException($"Setting {definition} is already bound as {existing.SettingType.Name}.");
                }
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out string stored))
                {
                    _orphans.Remove(definition);
                    bool saving = _reloading;
                    _reloading = true; // picking up the file's value is not an edit
                    try
                    {
                        entry.SetSerializedValue(stored);
                    }
                    finally
                    {
                        _reloading = saving;
                    }
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntryBase[] GetConfigEntries()
        {
            lock (_gate)
            {
                return _entries.Values.ToArray();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            lock (_gate)
            {
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
                }
                var rows = _entries.Select(e => (e.Key, Entry: e.Value, Raw: (string)null))
                    .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Raw: o.Value)));
                foreach (var section in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append(']').Append('\n').Append('\n');
                    foreach (var row in section.OrderBy(r => r.Key.Key, StringComparer.Ordinal))
                    {
                        row.Entry?.WriteDescription(sb);
                        string value = row.Entry != null ? row.Entry.GetSerializedValue() : row.Raw;
                        sb.Append(row.Key.Key).Append(" = ").Append(value).Append('\n').Append('\n');
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Re-reads the file: bound settings take the file's values (raising SettingChanged where they differ),
        // unknown keys become orphans.
        public void Reload()
        {
            var changed = new List<(ConfigEntryBase Entry, string Value)>();
            lock (_gate)
            {
                _orphans.Clear();
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition definition;
                    try
                    {
                        definition = new ConfigDefinition(section, key);
                    }
                    catch (ArgumentException)
                    {
                        continue; // a malformed line is skipped
                    }
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        changed.Add((entry, value));
                    }
                    else
                    {
                        _orphans[definition] = value;
                    }
                }
            }
            bool saving = _reloading;
            _reloading = true;
            try
            {
                foreach (var (entry, value) in changed)
                {
                    entry.SetSerializedValue(value);
                }
            }
            finally
            {
                _reloading = saving;
            }
        }

        /// <summary>
        /// Only string, bool and float settings are accepted in this stub, and Bind throws for any
        /// other type, whereas BepInEx itself also binds int, double, enum and other types through
        /// its TomlTypeConverter.
        /// </summary>
        private static bool IsSupported(Type t) =>
            t == typeof(string) || t == typeof(bool) || t == typeof(float);

        internal static string Serialize(object value, Type t)
        {
            if (t == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (t == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryDeserialize(string text, Type t, out object value)
        {
            value = null;
            text = text.Trim();
            bool ok;
            if (t == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            if (t == typeof(bool))
            {
                ok = bool.TryParse(text, out bool b);
                value = b;
                return ok;
            }
            if (t == typeof(float))
            {
                ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                value = f;
                return ok;
            }
            return false;
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0)
            {
                return s;
            }
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
