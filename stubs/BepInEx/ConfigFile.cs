// Stand-in for the BepInEx loader's settings: an ini-like file of [Section] / Key = value entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file for entries not bound yet, keyed "section\nkey"; kept when saving.
        private readonly Dictionary<string, string> unbound = new Dictionary<string, string>();
        private readonly List<string> unboundOrder = new List<string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice returns the first entry. A value already in the
        /// file is read back (clamped by the range); the file is then saved.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in entries)
            {
                if (existing.Section == section && existing.Key == key)
                {
                    return (ConfigEntry<T>)existing;
                }
            }
            // Unlike BepInEx, this stub accepts any section, key and T. BepInEx rejects names with
            // characters such as = or [ and types its converter cannot handle.
            Read();
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            string id = section + "\n" + key;
            if (unbound.TryGetValue(id, out string raw))
            {
                unbound.Remove(id);
                unboundOrder.Remove(id);
                entry.SetSerialized(raw);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in entries)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }
            foreach (string id in unboundOrder)
            {
                string section = id.Substring(0, id.IndexOf('\n'));
                if (!sections.Contains(section))
                {
                    sections.Add(section);
                }
            }
            StringBuilder text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in entries)
                {
                    if (entry.Section != section)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                    {
                        text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    }
                    // BepInEx also writes a "# Setting type" line for each entry; this stub does
                    // not.
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultBoxed)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append("# ").Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Serialize(entry.BoxedValue)).Append("\n\n");
                }
                foreach (string id in unboundOrder)
                {
                    if (id.StartsWith(section + "\n", StringComparison.Ordinal))
                    {
                        text.Append(id.Substring(section.Length + 1)).Append(" = ").Append(unbound[id]).Append("\n\n");
                    }
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Collects the file's values for keys that no entry has bound yet.</summary>
        private void Read()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, split).Trim();
                string id = section + "\n" + key;
                if (entries.Exists(e => e.Section == section && e.Key == key))
                {
                    continue;
                }
                if (!unbound.ContainsKey(id))
                {
                    unboundOrder.Add(id);
                }
                unbound[id] = line.Substring(split + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract void Load(object value);

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        /// <summary>Reads bool, int, float (invariant culture) or an enum by name; a bad value is ignored.</summary>
        internal void SetSerialized(string raw)
        {
            // BepInEx logs a warning when a stored value cannot be parsed; this stub drops it
            // silently.
            try
            {
                Load(SettingType.IsEnum ? Enum.Parse(SettingType, raw, true) : Convert.ChangeType(raw, SettingType, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
            }
        }

        internal static string Serialize(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        /// <summary>Setting clamps by the acceptable range and saves the whole file.</summary>
        public T Value
        {
            get => value;
            // BepInEx ignores a set to the current value and raises SettingChanged on a change.
            // This stub has no such event and saves on every set.
            set
            {
                this.value = Clamp(value);
                ConfigFile.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override object BoxedValue => value;
        internal override object DefaultBoxed => DefaultValue;

        /// <summary>A value read from the file: clamped, not saved.</summary>
        internal override void Load(object raw)
        {
            value = Clamp((T)raw);
        }

        private T Clamp(T raw)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(raw) : raw;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes an empty one here, whereas BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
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

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are allowed here. BepInEx requires the minimum to be strictly below the
            // maximum and rejects null bounds.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue.");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T current = (T)value;
            return current.CompareTo(MinValue) < 0 ? MinValue : current.CompareTo(MaxValue) > 0 ? MaxValue : current;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }
}
