// Stand-in for the plug-in host (BepInEx): the plug-in base class and attributes, config entries
// held in memory, log sources and the loaded-plug-in list.
// The host side (example/, tests) sets Paths.ConfigPath, under which the mod keeps its own files,
// before creating the plug-in, and fills Chainloader.PluginInfos itself. A plug-in's ConfigFile is
// created empty in the BaseUnityPlugin constructor; Bind adds an entry holding its default value.
// ThreadingHelper is a MonoBehaviour created lazily on a hidden GameObject the first time
// SynchronizingObject is read; calls marshalled to it from other threads (FileSystemWatcher
// events) are queued and run from its Update, i.e. on the thread that drives EngineLoop.Step.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin " + GetType().Name + " has no [BepInPlugin] attribute.");
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    /// <summary>A loaded plug-in as listed in Chainloader.PluginInfos.</summary>
    public class PluginInfo { }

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
    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue, _maxValue;
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            _minValue = minValue;
            _maxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            if (_maxValue.CompareTo(value) < 0) return _maxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase { }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase _acceptableValues;
        private T _typedValue;
        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            _acceptableValues = description.AcceptableValues;
            _typedValue = Clamp(defaultValue);
        }

        private T Clamp(T value) => _acceptableValues != null ? (T)_acceptableValues.Clamp(value) : value;

        /// <summary>Setting clamps through the AcceptableValues; SettingChanged fires only on a change.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>A plug-in's settings by section and key, in memory.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A key bound before returns its entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            _entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console as "[Level  :Source] message".</summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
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
