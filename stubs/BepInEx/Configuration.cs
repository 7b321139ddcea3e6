// Stand-in for the BepInEx loader (BepInEx.Configuration): config entries and the .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string v, string name)
        {
            if (v == null) throw new ArgumentNullException(name);
            if (v.Trim() != v) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (v.IndexOfAny(Invalid) >= 0) throw new ArgumentException("Cannot use any of these characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// BepInEx's ConfigDescription also carries AcceptableValues and Tags, and values are clamped
    /// to those ranges or lists; this stub holds only the text, so nothing is clamped.
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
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

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Throws (FormatException and the like) when the text is not a valid value of SettingType.</summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                sb.Append("## ").AppendLine(Description.Description.Replace("\n", "\n## "));
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For a Flags enum, BepInEx also writes a line explaining that several values can be
            // combined with commas; this stub writes only the list of names.
            if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx raises SettingChanged on the entry and on its file here; this stub has
                // no events and only saves through OnSettingChanged.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Text conversion of setting values: invariant culture, bools lower case, enums by name.</summary>
    public static class TomlTypeConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// BepInEx also converts Unity types such as Color, Vector2, Vector3 and Quaternion, and
        /// types added through AddConverter; this stub accepts only string, decimal, enums and
        /// primitives other than IntPtr and UIntPtr.
        /// </summary>
        public static bool CanConvert(Type t) =>
            t == typeof(string) || t == typeof(decimal) || t.IsEnum || (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr));

        public static string ConvertToString(object value, Type type)
        {
            if (!CanConvert(type)) throw new InvalidOperationException("Type " + type + " is not supported by the config system.");
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, Inv);
                default: return value.ToString();
            }
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (!CanConvert(type)) throw new InvalidOperationException("Type " + type + " is not supported by the config system.");
            if (type == typeof(string)) return Unescape(value);
            value = value.Trim();
            if (type.IsEnum)
            {
                object e = Enum.Parse(type, value, true);
                if (!type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, e))
                    throw new FormatException("'" + value + "' is not a value of " + type.Name + ".");
                return e;
            }
            // NumberStyles.Float without AllowThousands, so "0,25" is rejected instead of read as 25.
            if (type == typeof(float)) return float.Parse(value, NumberStyles.Float, Inv);
            if (type == typeof(double)) return double.Parse(value, NumberStyles.Float, Inv);
            if (type == typeof(decimal)) return decimal.Parse(value, NumberStyles.Float, Inv);
            return Convert.ChangeType(value, type, Inv);
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(n); break; // unknown escape kept as written
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>A .cfg file: bound entries in bind order, plus raw values read from disk that nothing bound yet.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly object _lock = new object();
        readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> _entries = new OrderedDictionary<ConfigDefinition, ConfigEntryBase>();
        readonly OrderedDictionary<ConfigDefinition, string> _orphans = new OrderedDictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _loading; // set while values from disk are applied, so they do not rewrite the file

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// BepInEx's ConfigFile is a full IDictionary and also raises SettingChanged and
        /// ConfigReloaded events; this stub offers only this indexer, ContainsKey and enumeration
        /// of the bound entries.
        /// </summary>
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return _entries.ContainsKey(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        configDefinition + " is already bound with type " + existing.SettingType.Name + ".");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(configDefinition, entry);
                if (_orphans.Remove(configDefinition, out string raw)) ApplyFromDisk(entry, raw);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // A bad value on disk keeps the default and logs a warning, as the loader does.
        void ApplyFromDisk(ConfigEntryBase entry, string raw)
        {
            _loading = true;
            try { entry.SetSerializedValue(raw); }
            catch (Exception e)
            {
                Chainloader.Log.LogWarning($"Config value of setting \"{entry.Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {raw}");
            }
            finally { _loading = false; }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_loading) Save();
        }

        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, line[..eq].Trim()); }
                    catch (ArgumentException) { continue; }
                    string value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(def, out var entry)) ApplyFromDisk(entry, value);
                    else _orphans[def] = value;
                }
            }
        }

        /// <summary>Writes every bound entry (with its description) and every unbound value read from disk.</summary>
        public void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine();
                    sb.Append("## Plugin GUID: ").AppendLine(_owner.GUID);
                }
                else sb.AppendLine("## Settings file");
                sb.AppendLine();

                var sections = new List<string>();
                foreach (var d in _entries.Keys) if (!sections.Contains(d.Section)) sections.Add(d.Section);
                foreach (var d in _orphans.Keys) if (!sections.Contains(d.Section)) sections.Add(d.Section);
                sections.Sort(StringComparer.Ordinal);
                foreach (string sec in sections)
                {
                    sb.Append('[').Append(sec).Append(']').AppendLine();
                    foreach (var kv in _entries)
                    {
                        if (kv.Key.Section != sec) continue;
                        sb.AppendLine();
                        kv.Value.WriteDescription(sb);
                        sb.Append(kv.Key.Key).Append(" = ").AppendLine(kv.Value.GetSerializedValue());
                    }
                    foreach (var kv in _orphans)
                        if (kv.Key.Section == sec) sb.AppendLine().Append(kv.Key.Key).Append(" = ").AppendLine(kv.Value);
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_lock) return new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>(_entries).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
