// Stand-in for the BepInEx 6 (IL2CPP) loader API the plug-in uses: the plug-in attribute, BasePlugin
// (its config file under the config folder the host sets, its log, AddComponent) and the log source,
// which writes console lines as the loader's console does.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) =>
            (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files; the host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = "config";
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private GameObject manager;

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component to the loader's own object, which lives across scenes.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

// HarmonyLib's PatchAll(Type), in the global namespace as the plug-in calls it without a using.
public static class HarmonyExtensions
{
    /// <summary>Patches with one annotated class, handing on to Harmony's class processor.</summary>
    public static void PatchAll(this HarmonyLib.Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
