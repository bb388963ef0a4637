// Working replacement for BepInEx's settings file: sections of "Key = Value" lines, bound entries and
// the entries no setting is bound to yet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key are taken as given here; BepInEx's own constructor throws on null, on
        /// surrounding spaces and on characters such as '=', quotes, brackets or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }

        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case KeyboardShortcut k: return k.Serialize();
                default: return value?.ToString() ?? string.Empty;
            }
        }

        // The text form used by the file and by the settings panel.
        public void SetSerializedValue(string text)
        {
            text = text.Trim();
            // Text that doesn't parse throws here, and a type outside this list throws
            // NotSupportedException; BepInEx instead logs a warning and leaves the value
            // unchanged.
            if (SettingType == typeof(string))
                BoxedValue = text;
            else if (SettingType == typeof(bool))
                BoxedValue = bool.Parse(text);
            else if (SettingType == typeof(int))
                BoxedValue = int.Parse(text, CultureInfo.InvariantCulture);
            else if (SettingType == typeof(float))
                BoxedValue = float.Parse(text, CultureInfo.InvariantCulture);
            else if (SettingType.IsEnum)
                BoxedValue = Enum.Parse(SettingType, text, true);
            else if (SettingType == typeof(KeyboardShortcut))
                BoxedValue = KeyboardShortcut.Deserialize(text);
            else
                throw new NotSupportedException($"No text form for {SettingType.Name}");
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        // Raised only when the value really changes; then the file is saved if it saves on set.
        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (ConfigFile.SaveOnConfigSet)
                ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(clamped, m_value))
                    return;
                m_value = clamped;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Entries read from the file that no setting is bound to yet. The plug-in edits this live
        // dictionary through reflection before it binds.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read();
        }

        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];

        public ICollection<ConfigDefinition> Keys => m_entries.Keys;

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;

            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            m_entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                OrphanedEntries.Remove(configDefinition);
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    // A value that can't be read keeps the default.
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);

        /// <summary>
        /// Each entry gets only its description as a "##" line; BepInEx also writes a file header
        /// and, per entry, lines for the setting type, the default value and the acceptable values.
        /// </summary>
        public void Save()
        {
            var lines = m_entries.Values.Select(e => (e.Definition, Comment: e.Description.Description, Value: e.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (o.Key, Comment: (string)null, o.Value)));
            StringBuilder text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var line in section)
                {
                    if (!string.IsNullOrEmpty(line.Comment))
                        text.Append("## ").AppendLine(line.Comment);
                    text.Append(line.Item1.Key).Append(" = ").AppendLine(line.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] m_modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? new KeyCode[0];
        }

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>
        /// Neither this nor IsDown checks that other modifier keys are up; BepInEx's shortcut fails
        /// while a shift, control or alt key outside the shortcut is held, and its IsUp also checks
        /// the modifiers.
        /// </summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey);

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name throws here; BepInEx logs an error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
