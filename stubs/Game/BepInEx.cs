// Stand-in for the BepInEx 5 plugin loader: plugin attributes, the plugin base class, its logger and
// its config file with typed, range-clamped entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub keeps only Name and ignores GUID and Version, which BepInEx stores.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored here, while BepInEx records the dependency and orders plugin
        /// loading by it.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _name + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        /// <summary>The entry bound under that key, in any section.</summary>
        public ConfigEntryBase this[string key] => _entries.TryGetValue(key, out var e) ? e : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription, defaultValue);
            // Entries are keyed by key alone and a repeated Bind replaces the entry, unlike
            // BepInEx, which keys by section and key and returns the existing entry.
            _entries[key] = entry;
            return entry;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription description) { Description = description; }

        public ConfigDescription Description { get; }

        /// <summary>Parses text into the entry's type: an enum by name, a bool, a number in the invariant culture.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDescription description, T defaultValue) : base(description) { Value = defaultValue; }

        public event EventHandler SettingChanged;

        /// <summary>
        /// Unparsable text throws here, whereas BepInEx logs a warning and keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string value) =>
            Value = (T)(typeof(T).IsEnum
                ? Enum.Parse(typeof(T), value.Trim(), true)
                : Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture));

        /// <summary>Clamped to the description's range; SettingChanged is raised only on a change.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
