// Stand-in for BepInEx 5: the plug-in base class, its attributes and PluginInfo, the folder
// layout (Paths), the chainloader's plug-in list, config files that bind, load and save in
// BepInEx's format, and log sources whose events reach every listener (the console and
// LogOutput.log among them, in BepInEx's line format). Also HarmonyX's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host part: the game folder BepInEx runs in; its folders are created.</summary>
        internal static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Host part: starts BepInEx in a game folder, as the preloader does: the folders, the
        /// console and LogOutput.log listeners, Unity's log routed to a "Unity Log" source and the
        /// start banner.
        /// </summary>
        public static void Initialize(string gameRoot)
        {
            Logger.Reset();
            PluginInfos.Clear();
            Paths.SetRoot(gameRoot);
            Logger.Listeners.Add(new ConsoleLogListener());
            Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            var unity = Logger.CreateLogSource("Unity Log");
            Debug.LogReceived = (kind, message) => unity.Log(kind switch
            {
                "Warning" => LogLevel.Warning,
                "Error" or "Exception" => LogLevel.Error,
                _ => LogLevel.Info
            }, message);
            var bepinex = Logger.CreateLogSource("BepInEx");
            bepinex.LogMessage("BepInEx 5.4.23.2 - REPO");
            bepinex.LogMessage("Chainloader started");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }

        /// <summary>Host part: loads one plug-in type from its DLL's location, as the chainloader does.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = location };
            Logger.CreateLogSource("BepInEx").LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// The names are not checked in this stub. BepInEx's ConfigDefinition throws an
        /// ArgumentException for a section or key that contains characters such as '=', brackets,
        /// quotes, tabs or line breaks, or that starts or ends with whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub takes the bounds as given. BepInEx throws an ArgumentException when minValue
        /// is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// This stub drops the tags, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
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
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }

        internal string Serialize() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            var other => other?.ToString() ?? ""
        };

        internal void Deserialize(string text)
        {
            // Text that does not parse is dropped here without any log line, while BepInEx logs a
            // warning that names the setting and the value. In both cases the entry keeps its old
            // value.
            try
            {
                BoxedValue = SettingType == typeof(string) ? text
                    : SettingType == typeof(bool) ? bool.Parse(text)
                    : SettingType.IsEnum ? Enum.Parse(SettingType, text)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = Clamp(defaultValue); }

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphaned = new();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            Reload();
            // This stub saves even when the file already exists. BepInEx saves on init only when
            // there is no file yet, and otherwise only reloads it.
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            orphaned.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                var definition = new ConfigDefinition(section, line[..split].Trim());
                string text = line[(split + 1)..].Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.Deserialize(text);
                else orphaned[definition] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted here. BepInEx throws an ArgumentException for a setting type its
            // TOML converter cannot handle.
            var definition = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                if (orphaned.Remove(definition, out var text))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.Deserialize(text);
                    SaveOnConfigSet = save;
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (entries)
            {
                entry = entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            // Only bound entries are written here, while BepInEx also writes back the orphaned
            // values it read from the file. So a key that is not bound yet drops out of the file
            // at the next save, though Bind still finds its text in memory until Reload runs
            // again.
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var entry in group)
                {
                    // An empty description still writes a bare "## " line, and a multi-line
                    // description leaves its later lines without the prefix. BepInEx skips the
                    // line when the description is empty and prefixes every line.
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    // The default is written with its plain ToString, so a bool default reads
                    // "True" here, where BepInEx writes it in the same form as the value line,
                    // "true". Enums also get no list of acceptable values, unlike in BepInEx.
                    text.AppendLine("# Default value: " + entry.DefaultValue);
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Definition.Key} = {entry.Serialize()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        private static readonly object gate = new();
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new SourceList();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Reset()
        {
            foreach (var listener in Listeners.ToArray()) listener.Dispose();
            Listeners.Clear();
            Sources.Clear();
        }

        private static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (gate) listeners = Listeners.ToArray();
            foreach (var listener in listeners) listener.LogEvent(sender, args);
        }

        private sealed class SourceList : List<ILogSource>, ICollection<ILogSource>
        {
            void ICollection<ILogSource>.Add(ILogSource item)
            {
                item.LogEvent += Dispatch;
                Add(item);
            }
            bool ICollection<ILogSource>.Remove(ILogSource item)
            {
                item.LogEvent -= Dispatch;
                return Remove(item);
            }
            void ICollection<ILogSource>.Clear()
            {
                foreach (var item in this) item.LogEvent -= Dispatch;
                Clear();
            }
        }
    }

    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Appends every event to LogOutput.log; other readers may open the file meanwhile.</summary>
    public sealed class DiskLogListener : ILogListener
    {
        private readonly StreamWriter writer;
        public DiskLogListener(string path)
        {
            // This listener always appends to the file, while BepInEx's disk listener by default
            // creates a fresh file on each run.
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
        }
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (writer) writer.WriteLine(eventArgs.ToString());
        }
        public void Dispose()
        {
            lock (writer) writer.Dispose();
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's Harmony.UnpatchSelf, which BepInEx ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
