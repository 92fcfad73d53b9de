// Stand-in for the plug-in host (BepInEx): the plug-in base class and attributes, config files
// and entries, log sources and the loaded-plug-in list.
// The host side (example/, tests) sets Paths.ConfigPath before creating the plug-in and fills
// Chainloader.PluginInfos itself. A plug-in's ConfigFile is created in the BaseUnityPlugin
// constructor at <Paths.ConfigPath>/<GUID>.cfg; existing values are read from it and the file is
// rewritten on every Bind and value change (format: "[Section]" / "Key = Value", '#' comments).
// ThreadingHelper is a MonoBehaviour created lazily on a hidden GameObject the first time
// SynchronizingObject is read; calls marshalled to it from other threads (FileSystemWatcher
// events) are queued and run from its Update, i.e. on the thread that drives EngineLoop.Step.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin " + GetType().Name + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = Version.TryParse(version, out Version parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }
    }

    /// <summary>A loaded plug-in as listed in Chainloader.PluginInfos.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>Settable by the host; defaults to &lt;current directory&gt;/BepInEx/config.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// Runs delegates queued from any thread on the main thread, from its Update (see file header).
    /// </summary>
    public sealed class ThreadingHelper : UnityEngine.MonoBehaviour, ISynchronizeInvoke
    {
        private static ThreadingHelper _instance;
        private readonly Queue<PendingCall> _queue = new Queue<PendingCall>();
        private int _mainThread;

        public static ThreadingHelper Instance
        {
            get
            {
                if (!_instance)
                {
                    var holder = new UnityEngine.GameObject("BepInEx_ThreadingHelper");
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<ThreadingHelper>();
                }
                return _instance;
            }
        }

        public static ISynchronizeInvoke SynchronizingObject => Instance;

        private void Awake() => _mainThread = Environment.CurrentManagedThreadId;

        private void Update()
        {
            while (true)
            {
                PendingCall call;
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    call = _queue.Dequeue();
                }
                call.Run();
            }
        }

        public bool InvokeRequired => Environment.CurrentManagedThreadId != _mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var call = new PendingCall(method, args);
            if (!InvokeRequired) call.Run();
            else lock (_queue) _queue.Enqueue(call);
            return call;
        }

        public object EndInvoke(IAsyncResult result)
        {
            var call = (PendingCall)result;
            call.AsyncWaitHandle.WaitOne();
            if (call.Error != null) throw call.Error;
            return call.Result;
        }

        public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));

        private sealed class PendingCall : IAsyncResult
        {
            private readonly Delegate _method;
            private readonly object[] _args;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            public object Result;
            public Exception Error;
            public PendingCall(Delegate method, object[] args) { _method = method; _args = args; }
            public void Run()
            {
                try { Result = _method.DynamicInvoke(_args); }
                catch (TargetInvocationException error) { Error = error.InnerException ?? error; }
                catch (Exception error) { Error = error; }
                IsCompleted = true;
                _done.Set();
            }
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => _done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted { get; private set; }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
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
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlText.Write(MinValue, typeof(T)) + " to " + TomlText.Write(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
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
            catch (Exception error) { Logger.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + error.Message + "; Value: " + value); }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal abstract void RaiseSettingChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        /// <summary>Setting clamps through the AcceptableValues; SettingChanged fires only on a change.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private readonly object _lock = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlText.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound with another type.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphaned.TryGetValue(configDefinition, out string text))
                {
                    _orphaned.Remove(configDefinition);
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(text); } finally { SaveOnConfigSet = save; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public int Count { get { lock (_lock) return _entries.Count; } }

        /// <summary>Reads the file; values of bound entries are applied, the others are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphaned[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    text.AppendLine("## Plugin GUID: " + _owner.GUID);
                    text.AppendLine();
                }
                var all = _entries.Select(pair => (pair.Key, Entry: pair.Value, Value: pair.Value.GetSerializedValue()))
                    .Concat(_orphaned.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, pair.Value)));
                foreach (var group in all.GroupBy(item => item.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + group.Key + "]");
                    text.AppendLine();
                    foreach (var item in group)
                    {
                        if (item.Entry != null)
                        {
                            if (!string.IsNullOrEmpty(item.Entry.Description.Description))
                                text.AppendLine("## " + item.Entry.Description.Description.Replace("\n", "\n## "));
                            text.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                            text.AppendLine("# Default value: " + TomlText.Write(item.Entry.DefaultValue, item.Entry.SettingType));
                            if (item.Entry.Description.AcceptableValues != null)
                                text.AppendLine(item.Entry.Description.AcceptableValues.ToDescriptionString());
                            else if (item.Entry.SettingType.IsEnum)
                                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(item.Entry.SettingType)));
                        }
                        text.AppendLine(item.Key.Key + " = " + item.Value);
                        text.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        internal void OnSettingChanged(object sender, ConfigEntryBase changedSetting)
        {
            if (changedSetting is null) throw new ArgumentNullException(nameof(changedSetting));
            changedSetting.RaiseSettingChanged();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedSetting));
            if (SaveOnConfigSet) Save();
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>Value ↔ text for the setting types the plug-in binds, in invariant culture.</summary>
    internal static class TomlText
    {
        private static readonly Regex Vector2Json = new Regex("\"x\"\\s*:\\s*([^,}\\s]+)\\s*,\\s*\"y\"\\s*:\\s*([^,}\\s]+)");

        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(UnityEngine.Vector2) ||
            type.IsPrimitive || type == typeof(decimal);

        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (type == typeof(UnityEngine.Vector2))
            {
                var vector = (UnityEngine.Vector2)value;
                return "{\"x\":" + vector.x.ToString("R", CultureInfo.InvariantCulture) + ",\"y\":" + vector.y.ToString("R", CultureInfo.InvariantCulture) + "}";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(UnityEngine.Vector2))
            {
                Match match = Vector2Json.Match(text);
                if (!match.Success) throw new FormatException("Not a Vector2: " + text);
                return new UnityEngine.Vector2(float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { result.Append(c); continue; }
                char next = text[++i];
                result.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return result.ToString();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>Writes each message to the console as "[Level  :Source] message".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => System.Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void LogWarning(object data) => System.Console.WriteLine("[Warning:BepInEx] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
