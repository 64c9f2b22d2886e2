// Stand-in for BepInEx, the plug-in loader: a small working replacement for its plug-in attributes and base
// class, its loading of plug-ins, its config file and its log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    // What BepInEx does at the game's start: each [BepInPlugin] class of the given assemblies, its dependencies
    // first, added as a component to a GameObject of its own, so that its Awake runs.
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static void LoadPlugins(params Assembly[] assemblies)
        {
            Dictionary<string, Type> byGuid = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new HashSet<Type>();

            void Load(Type type)
            {
                if (!loaded.Add(type))
                {
                    return;
                }
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    // In this stub, a dependency whose GUID is absent from the given assemblies is
                    // passed over and the plug-in still loads, whereas BepInEx does not load a
                    // plug-in whose hard dependency is missing.
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type needed))
                    {
                        Load(needed);
                    }
                }
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                new ManualLogSource("BepInEx").LogInfo($"Loading [{info.Name} {info.Version}]");
                Plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
            }

            foreach (Type type in byGuid.Values)
            {
                Load(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    // The file holds each section, each entry's description as a comment and its `Key = value`. What it holds
    // when it is opened is what Bind gives, so an edit made between two starts is kept.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            string section = string.Empty;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] pair = line.Split('=', 2);
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']', ' ');
                }
                else if (pair.Length == 2 && !line.StartsWith("#"))
                {
                    saved[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase known = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null)
            {
                return (ConfigEntry<T>)known;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Read(text);
                }
                catch (FormatException)
                {
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (ConfigEntryBase entry in section)
                    {
                        writer.WriteLine();
                        // Only the description is written here, whereas BepInEx also writes each
                        // setting's type, default value and acceptable range as comment lines
                        // above it.
                        writer.WriteLine($"## {entry.Description?.Description}");
                        writer.WriteLine($"{entry.Key} = {entry.Text}");
                    }
                    writer.WriteLine();
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // A new value is clamped to its range, saved, and raises SettingChanged when it differs from the old one.
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value))
                {
                    return;
                }
                this.value = clamped;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Read(string text) =>
            value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));

        private T Clamp(T candidate) =>
            Description?.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public class ConfigDescription
    {
        /// <summary>
        /// tags is ignored in this stub, whereas BepInEx keeps the tags in the description's Tags,
        /// where tools such as the configuration manager read objects like
        /// ConfigurationManagerAttributes.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        /// <summary>
        /// Nothing is checked in this stub, whereas BepInEx throws when either bound is null or the
        /// minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        internal override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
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

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
