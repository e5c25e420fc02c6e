// Stand-in for BepInEx's configuration API (BepInEx 6): a small working replacement
// written from its callers. It really reads and writes a plain text config file:
// [Section] headers, "## description" / "# Setting type" / "# Default value" /
// "# Acceptable ..." comment lines, then "Key = value". Values use the invariant culture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _noSave;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_byDefinition.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            _byDefinition.Add(definition, entry);
            if (_orphans.TryGetValue(definition, out var text))
            {
                _orphans.Remove(definition);
                bool old = _noSave;
                _noSave = true;
                try { entry.SetSerializedValue(text); }
                finally { _noSave = old; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take the file's values, the rest become orphans.</summary>
        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            bool old = _noSave;
            _noSave = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_byDefinition.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            finally { _noSave = old; }
        }

        /// <summary>Writes all bound entries (and unbound orphans) to ConfigFilePath.</summary>
        public void Save()
        {
            var items = new List<(ConfigDefinition Def, ConfigEntryBase Entry, string Text)>();
            foreach (var e in _entries) items.Add((e.Definition, e, null));
            foreach (var o in _orphans) items.Add((o.Key, null, o.Value));

            var sb = new StringBuilder();
            foreach (var group in items.GroupBy(i => i.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var item in group.OrderBy(i => i.Def.Key, StringComparer.Ordinal))
                {
                    if (item.Entry == null)
                    {
                        sb.Append(item.Def.Key).Append(" = ").Append(item.Text).Append("\n\n");
                        continue;
                    }
                    var e = item.Entry;
                    string description = e.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                        foreach (string l in description.Replace("\r", "").Split('\n'))
                            sb.Append("## ").Append(l).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ValueText.ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_noSave) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            foreach (var e in _entries.ToList())
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.ToText(BoxedValue);

        /// <summary>Parses the text to SettingType and sets it; unparsable text is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that fails to parse is dropped silently here; BepInEx logs a warning that the
            // value could not be parsed and will be ignored.
            if (ValueText.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }

        protected object ClampBoxed(object value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable == null ? value : acceptable.Clamp(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampBoxed(defaultValue);
        }

        /// <summary>Fired (sender: this entry) when Value really changes.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampBoxed(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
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

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Null becomes empty here and no characters are checked; BepInEx throws on a null
            // section or key, on leading or trailing whitespace and on characters such as '=', '['
            // or ']'.
            Section = section ?? "";
            Key = key ?? "";
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            // The tags are ignored here; BepInEx keeps them in the description's Tags property.
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        /// <summary>The full comment line written above the entry, e.g. "# Acceptable values: A, B".</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // No check here that minValue is below maxValue; BepInEx throws ArgumentException when
            // it is not.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ValueText.ToText(MinValue) + " to " + ValueText.ToText(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        private bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ValueText.ToText(a)));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>Invariant-culture text form of setting values.</summary>
    internal static class ValueText
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable fmt: return fmt.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text ?? "";
            if (type == typeof(string)) { value = text; return true; }
            text = text.Trim();
            bool ok;
            // Only string, bool, int and float convert here, so an entry of another type, such as
            // an enum or double, never takes a value from text; BepInEx's converter handles those
            // types as well.
            if (type == typeof(bool)) { ok = bool.TryParse(text, out bool b); value = b; }
            else if (type == typeof(int)) { ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i); value = i; }
            else if (type == typeof(float)) { ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f); value = f; }
            else ok = false;
            return ok;
        }
    }
}
