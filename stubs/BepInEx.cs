// Stand-in for BepInEx, the plugin loader: the plugin attributes, BaseUnityPlugin with its Logger and
// Config, settings that keep to their range and tell of a change, a log printed to the console, and
// a Chainloader that loads the plugin classes of the given assemblies, dependencies first.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            // Kept in memory only, unlike BepInEx, whose BaseUnityPlugin binds a file named after
            // the plugin's GUID in the config folder.
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        // Each plugin on its own object, once every plugin it depends on that is there has loaded; a
        // plugin whose hard dependency is missing is skipped.
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            // Plugins come only from the given assemblies, unlike BepInEx, which scans the DLLs in
            // its plugins folder.
            List<Type> pending = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            HashSet<string> present = new HashSet<string>(pending.Select(type => type.GetCustomAttribute<BepInPlugin>().GUID));
            HashSet<string> loaded = new HashSet<string>();
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (Type type in pending.ToArray())
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    List<BepInDependency> dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
                    BepInDependency missing = dependencies.FirstOrDefault(dependency =>
                        dependency.Flags == BepInDependency.DependencyFlags.HardDependency && !present.Contains(dependency.DependencyGUID));
                    if (missing != null)
                    {
                        s_log.LogError("Could not load [" + info.Name + "]: it needs " + missing.DependencyGUID + ", which is missing");
                        present.Remove(info.GUID);
                    }
                    else if (dependencies.Any(dependency => present.Contains(dependency.DependencyGUID) && !loaded.Contains(dependency.DependencyGUID)))
                    {
                        continue;
                    }
                    else
                    {
                        s_log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                        new GameObject(info.Name).AddComponent(type);
                        loaded.Add(info.GUID);
                    }
                    pending.Remove(type);
                    progress = true;
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] => m_entries[(section, key)];

        public IEnumerable<ConfigEntryBase> Values => m_entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription);
            // Binding the same section and key again replaces the entry here. BepInEx hands back
            // the entry already bound.
            m_entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(object defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
        }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public void SetSerializedValue(string value)
        {
            // A value that cannot be converted throws here. BepInEx catches the failure, logs a
            // warning and leaves the setting unchanged.
            BoxedValue = TypeDescriptor.GetConverter(DefaultValue.GetType()).ConvertFromInvariantString(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(T defaultValue, ConfigDescription description) : base(defaultValue, description)
        {
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        // Kept to the acceptable range; SettingChanged is raised when the value changes.
        public T Value
        {
            get => m_value;
            set
            {
                T kept = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(kept, m_value))
                {
                    return;
                }
                m_value = kept;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The description text and the tags are dropped, unlike BepInEx, which keeps them as
            // Description and Tags.
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(MinValue) < 0 ? MinValue : given.CompareTo(MaxValue) > 0 ? MaxValue : given;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}
