// Stand-in for the ServerSync library: config entries and custom values shared from the server
// to its clients. In one process the values are set locally and their change events fire.
// There is no other machine: this process is always its own source of truth (IsSourceOfTruth is
// true), so synced entries keep their local values and nothing is sent or received.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        private readonly List<CustomSyncedValueBase> _values = new List<CustomSyncedValueBase>();
        private OwnConfigEntryBase _lockingEntry;

        public ConfigSync(string name) => Name = name;

        public bool IsSourceOfTruth { get; private set; } = true;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            var synced = AddConfigEntry(lockingConfig);
            _lockingEntry = synced;
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            foreach (CustomSyncedValueBase other in _values)
                if (other.Identifier == value.Identifier) throw new InvalidOperationException("Duplicate custom synced value identifier " + value.Identifier);
            _values.Add(value);
        }
    }

    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
    }

    public abstract class CustomSyncedValueBase
    {
        public readonly string Identifier;
        protected readonly ConfigSync ConfigSync;
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier)
        {
            ConfigSync = configSync;
            Identifier = identifier;
            configSync.AddCustomValue(this);
        }
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        private T _value;
        public event Action ValueChanged;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier) => _value = value;

        /// <summary>Setting a different value raises ValueChanged (on a server it would also be sent to the clients).</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ValueChanged?.Invoke();
            }
        }

        /// <summary>The local value; as this process is the source of truth it becomes Value.</summary>
        public void AssignLocalValue(T value)
        {
            if (ConfigSync.IsSourceOfTruth) Value = value;
        }
    }
}
