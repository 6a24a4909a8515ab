// Small working replacement of BepInEx.Configuration (loader not available here): entries bound to a .cfg file that is read on start and rewritten on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet; written back as they are.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(entry);
            if (orphans.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(definition);
            }
            Save();
            return entry;
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                orphans[new ConfigDefinition(section, split[0].Trim())] = split[1].Trim();
            }
        }

        internal void Save()
        {
            var lines = entries.Select(e => (e.Definition, entry: e, value: e.GetSerializedValue()))
                .Concat(orphans.Select(o => (Definition: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var line in section)
                {
                    text.AppendLine();
                    line.entry?.WriteDescription(text);
                    text.AppendLine($"{line.Definition.Key} = {line.value}");
                }
                text.AppendLine();
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// The section and key are stored exactly as given, while BepInEx throws ArgumentException
        /// for a section or key that contains '=', a newline, a tab, quotes or brackets. Here such
        /// a key is accepted, and Reload then splits its saved line at the first '='.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();

        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub does not compare the two bounds, while BepInEx throws ArgumentException when
        /// the minimum is greater than the maximum.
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

        public override string ToDescriptionString() => $"# Acceptable value range: From {Format(MinValue)} to {Format(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal abstract Type SettingType { get; }

        /// <summary>
        /// Values are written with Convert.ToString, so a bool is saved as "True" or "False".
        /// BepInEx's own type converters write it in lower case.
        /// </summary>
        internal string GetSerializedValue() => AcceptableValueBase.Format(BoxedValue);

        // A value that does not parse leaves the entry as it is.
        internal void SetSerializedValue(string text)
        {
            // Convert.ChangeType is used here in place of BepInEx's registered converters. For an
            // enum setting it throws InvalidCastException, which these catches do not handle,
            // while BepInEx reads enums by name.
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n'))
                    text.AppendLine("## " + line.TrimEnd('\r'));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + AcceptableValueBase.Format(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            // Setting the value only clamps and saves here, while BepInEx also raises a
            // SettingChanged event on the entry and on its ConfigFile.
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override Type SettingType => typeof(T);

        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }
}
