// Stand-in for the BepInEx loader (BepInEx.Configuration): settings bound to a .cfg file in the loader's ini format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub accepts any section and key, unlike BepInEx, which throws for null names, for
        /// names with characters such as =, [, ] or line breaks, and for names with leading or
        /// trailing spaces.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) => value = ClampValue(defaultValue);

        public T Value
        {
            get => value;
            set
            {
                value = ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                // This stub only saves, and not while loading, whereas BepInEx also raises
                // SettingChanged on the entry and the file and saves only while SaveOnConfigSet is
                // true.
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Every type that is not a string or bool goes through Convert here, and enums are parsed
        /// by name ignoring case, whereas BepInEx throws for a type that has no registered
        /// converter.
        /// </summary>
        public static string ConvertToString(object value, Type type) =>
            type == typeof(string) ? Escape((string)value) : type == typeof(bool) ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type type) =>
            type == typeof(string) ? Unescape(value) : type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

        static string Escape(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s ?? "")
                b.Append(c switch { '\\' => @"\\", '\n' => @"\n", '\r' => @"\r", '\t' => @"\t", '"' => "\\\"", _ => c.ToString() });
            return b.ToString();
        }

        static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return b.ToString();
        }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (orphans.Remove(configDefinition, out string stored))
            {
                loading = true;
                try { entry.SetSerializedValue(stored); } finally { loading = false; }
            }
            entries[configDefinition] = entry;
            // Saves on every new binding, whereas BepInEx saves here only while SaveOnConfigSet is
            // true.
            Save();
            return entry;
        }

        internal void OnSettingChanged() { if (!loading) Save(); }

        public void Reload()
        {
            loading = true;
            try
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    string[] pair = line.Split('=', 2);
                    if (pair.Length != 2) continue;
                    var definition = new ConfigDefinition(section, pair[0].Trim());
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(pair[1].Trim());
                    else orphans[definition] = pair[1].Trim();
                }
            }
            finally { loading = false; }
        }

        public void Save()
        {
            var w = new StringWriter();
            if (owner != null)
            {
                w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                w.WriteLine($"## Plugin GUID: {owner.GUID}");
                w.WriteLine();
            }
            var all = entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var x in section)
                {
                    w.WriteLine();
                    x.entry?.WriteDescription(w);
                    w.WriteLine($"{x.def.Key} = {x.value}");
                }
                w.WriteLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}
