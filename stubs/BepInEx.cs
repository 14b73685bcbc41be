// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in attribute and base class,
// its logger and config file, a tiny chainloader for the host, and the UnpatchSelf that the loader's
// own Harmony build offers (over the real Lib.Harmony it removes this instance's patches).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name); Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
    public static class Chainloader
    {
        /// <summary>Adds every [BepInPlugin] class of the assembly to one new manager object and returns it.</summary>
        public static GameObject Start(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin)))) manager.AddComponent(type);
            return manager;
        }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> { public T Value { get; set; } }
    public sealed class ConfigFile
    {
        private readonly string[] m_lines;
        public ConfigFile(string path) => m_lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        /// <summary>The file's "key = value" under [section] when present, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null, found = null;
            foreach (var line in m_lines.Select(l => l.Trim()))
                if (line.StartsWith('[')) current = line.Trim('[', ']');
                else if (current == section && line.Split('=', 2) is [var k, var v] && k.Trim() == key) found = v.Trim();
            return new ConfigEntry<T> { Value = found == null ? defaultValue : (T)Convert.ChangeType(found, typeof(T), CultureInfo.InvariantCulture) };
        }
    }
}
namespace HarmonyLib
{
    public static class HarmonyExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
