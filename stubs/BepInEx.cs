// Stand-in for BepInEx, the plug-in loader: plug-in attributes, paths, config files and logging,
// and for HarmonyX's PatchAll(Type), which Lib.Harmony lacks.
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        /// <summary>
        /// Name and Version are dropped in this stub; the real BepInPlugin keeps them as properties
        /// beside GUID.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
    }

    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, while in BepInEx this attribute limits loading to that
        /// process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // A plug-in's .cfg file: "[Section]" lines and "Key = Value" lines, with "#" comments.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<(string section, string text)> entries = new List<(string section, string text)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains("="))
                    values[section + "." + line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        // Takes the file's value when it reads as T, else the default, and writes the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            try
            {
                if (values.TryGetValue(section + "." + key, out string text))
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }

            entries.Add((section, string.Format(CultureInfo.InvariantCulture, "## {0}\n# Default value: {1}\n{2} = {3}\n", description, defaultValue, key, entry.Value)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\n", entries.GroupBy(e => e.section).Select(g => "[" + g.Key + "]\n\n" + string.Join("\n", g.Select(e => e.text)))));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console in this stub; BepInEx passes log events to its registered
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
