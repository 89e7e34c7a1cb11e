// Small working replacement for BepInEx, the mod loader (no registry serves it): the plug-in base
// class and attribute, the logger, the paths, and a ConfigFile that writes and re-reads its .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Real BepInEx throws when the BepInPlugin attribute is missing. Here the metadata may
            // be null, and the log source name and the .cfg file name then fall back to the type's
            // name.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the loader; defaults to a BepInEx folder under the current directory.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        /// <summary>
        /// BepInEx sets its root from the game's location and keeps the setter private; here the
        /// setter is public. These paths are rebuilt on each read, so only plug-ins created after
        /// the root is set put their .cfg under it.
        /// </summary>
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class ManualLogSource
    {
        /// <summary>Every line any source wrote, for the loader to print.</summary>
        public static event Action<LogLevel, string, string> LogWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Real BepInEx hands log events to registered listeners. This stub raises the static
        /// LogWritten for every source and also always writes to standard error, with the level
        /// padded to seven characters.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            LogWritten?.Invoke(level, SourceName, data?.ToString());
            Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx rejects sections and keys that hold characters such as '=', brackets, quotes or
        /// newlines, or that have surrounding whitespace. This stub accepts any, so a key
        /// containing '=' is split at its first '=' when Reload reads the file back.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty => new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlText.Read(value, SettingType); }
            catch (Exception e) { Debug.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            file.SettingChanged += (_, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(this, e); };
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // values read from the file for settings that are not bound yet
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object _lock = new object();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx throws for a type its converter does not support. This stub binds any T and
        /// relies on TomlText, so a type without a ToString/Convert round trip fails only when its
        /// saved value is read back, and then only as a logged warning.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out string text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_lock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_lock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                var all = _entries.Values.Select(e => (e.Definition, Value: e.GetSerializedValue(), Entry: e))
                    .Concat(_orphans.Select(o => (Definition: o.Key, o.Value, Entry: (ConfigEntryBase)null)));
                foreach (var group in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var (definition, value, entry) in group)
                    {
                        if (entry != null)
                        {
                            if (entry.Description.Description.Length > 0) text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            text.Append("# Default value: ").Append(TomlText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                            if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        }
                        text.Append(definition.Key).Append(" = ").Append(value).Append("\n\n");
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    internal static class TomlText
    {
        /// <summary>
        /// BepInEx escapes strings (newlines, quotes, backslashes) when writing and unescapes them
        /// when reading. Here a string is written and read as it is, so a value holding a newline
        /// is cut at the line break on reload.
        /// </summary>
        public static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
