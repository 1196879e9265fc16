// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin with Config and Logger,
// and a loader that puts each [BepInPlugin] type on its own GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The loader stand-in has every dependency already loaded, so it reads none.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads each [BepInPlugin] type of the assembly on a GameObject of its own, so Awake runs.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly) =>
            assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() is not null)
                .Select(t => (BaseUnityPlugin)new GameObject(t.GetCustomAttribute<BepInPlugin>().GUID).AddComponent(t))
                .ToList();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), object> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (!_entries.TryGetValue((section, key), out var entry))
                _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>Every line logged by any source, as the log file would hold it.</summary>
        public static readonly List<string> Lines = new();

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            var line = $"[{level,-7}:{sourceName}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
