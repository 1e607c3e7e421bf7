// Stand-in for BepInEx's plugin side and loader: the plugin attribute, the plugin base class, and a
// Chainloader that loads every [BepInPlugin] class from the dlls of a folder.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, BepInPlugin> PluginInfos { get; } = new();
        internal static string ConfigPath = "";
        internal static readonly List<BaseUnityPlugin> Plugins = new();

        public static void Start(string pluginPath, string configPath)
        {
            // A fresh start of the game: only the plugins found now are loaded.
            PluginInfos.Clear();
            Plugins.Clear();
            ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            List<Type> types = new();
            foreach (string file in Directory.GetFiles(pluginPath, "*.dll"))
                foreach (Type type in Load(file).GetTypes())
                    if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin info && !PluginInfos.ContainsKey(info.GUID))
                    {
                        PluginInfos[info.GUID] = info; // every plugin is listed before the first one wakes
                        types.Add(type);
                    }
            new GameObject("BepInEx_Manager").AddComponent<ConfigWatcher>();
            foreach (Type type in types)
                Plugins.Add((BaseUnityPlugin)new GameObject(type.FullName!).AddComponent(type));
        }

        // An assembly the host already knows is used as it is, so the plugin and the host share its types.
        private static Assembly Load(string file)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }
    }

    // Reads each plugin's .cfg again once it changes on disk.
    internal sealed class ConfigWatcher : MonoBehaviour
    {
        private void Update()
        {
            foreach (BaseUnityPlugin plugin in Chainloader.Plugins)
                if (plugin) plugin.Config.Reload();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) => this.source = source;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}
