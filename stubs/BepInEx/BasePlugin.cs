// Stands in for BepInEx's IL2CPP plugin base class (BepInEx.Unity.IL2CPP.BasePlugin): a stand-in
// written for this project's callers. Like BepInEx's loader, construction gives the plugin a
// config file at Paths.ConfigPath/<GUID>.cfg and a log named after the plugin.

using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Reads the class's [BepInPlugin] and Paths.ConfigPath, as they are now.</summary>
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Log = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; set; }
        public ManualLogSource Log { get; set; }

        public abstract void Load();

        /// <summary>Adds a component of type T on a new GameObject kept across scene loads.</summary>
        public T AddComponent<T>() where T : global::UnityEngine.Component
        {
            var go = new global::UnityEngine.GameObject(typeof(T).Name);
            global::UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>BepInEx's helpers for IL2CPP behaviours; the menu imports the namespace and calls none of them.</summary>
    public static class MonoBehaviourExtensions { }
}
