// Stands in for BepInEx's plugin metadata, paths, logging and IL2CPP chainloader: a stand-in
// written for this project's callers. The host's part fills IL2CPPChainloader.Instance.Plugins
// and may point Paths.ConfigPath elsewhere; ManualLogSource.Lines lets it read the log.

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    /// <summary>Marks a plugin class with its GUID, name and version; the GUID and name are kept as given.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>A loaded plugin: its metadata and instance.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; } = null!;
        public object? Instance { get; set; }
    }

    public static class Paths
    {
        private static string? _configPath;

        /// <summary>
        /// The folder of config files; by default BepInEx/config under the current directory.
        /// Setting null goes back to the default.
        /// </summary>
        [AllowNull]
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log: each call prints one "[Level:SourceName] text" line.</summary>
    public class ManualLogSource
    {
        /// <summary>Every line printed by any source, oldest first. Lock it to read while logging
        /// may run on another thread; the host or tests may Clear it.</summary>
        public static readonly List<string> Lines = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object? data) => Print("Info", data);
        public void LogWarning(object? data) => Print("Warning", data);
        public void LogError(object? data) => Print("Error", data);

        private void Print(string level, object? data)
        {
            string line = $"[{level}:{SourceName}] {data ?? "null"}";
            lock (Lines)
            {
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>What every chainloader has: the loaded plugins, by GUID.</summary>
    public abstract class BaseChainloader
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The IL2CPP chainloader; the host's part adds each plugin it loads to Plugins.</summary>
    public class IL2CPPChainloader : BepInEx.Bootstrap.BaseChainloader
    {
        private static IL2CPPChainloader? _instance;

        private IL2CPPChainloader() { }

        public static IL2CPPChainloader Instance => _instance ??= new IL2CPPChainloader();

        /// <summary>Loads a plugin as the loader does: lists it, then calls its Load.</summary>
        public PluginInfo LoadPlugin(BasePlugin plugin)
        {
            var info = new PluginInfo { Metadata = plugin.GetType().GetCustomAttribute<BepInPlugin>()!, Instance = plugin };
            Plugins[info.Metadata.GUID] = info;
            plugin.Load();
            return info;
        }
    }
}
