// Stand-in for BepInEx 5, the plugin loader the game runs InteropFixes in: only the members that
// the plugin, the partner stand-ins and the example host call, written from those calls. It also
// carries HarmonyX's one extra member, Harmony.UnpatchSelf(), as an extension.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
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

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)
                ? info
                : new PluginInfo { Metadata = metadata, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            // Config is held in memory only. BepInEx backs a plugin's Config with a .cfg file
            // named after its GUID and loads saved values from it, so every entry here starts at
            // its default.
            Config = new ConfigFile();
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID; the host fills it as BepInEx's chainloader does.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// <summary>Binding the same section and key again returns the entry already made.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // The description is dropped here, unlike BepInEx, which keeps it with the entry.
            string id = section + "." + key;
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue);
            _entries.Add(id, entry);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value only stores it. BepInEx's entry also raises SettingChanged and saves the
        /// file when saving on set is on.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        /// <summary>The console form: "[Info   :InteropFixes] text".</summary>
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Every source made here reports to every listener, as BepInEx's log does.</summary>
    public static class Logger
    {
        public static List<Action<LogEventArgs>> Listeners { get; } = new List<Action<LogEventArgs>>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += (_, args) =>
            {
                foreach (var listener in Listeners.ToArray()) listener(args);
            };
            return source;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf: removes only this instance's own patches.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
