// Stand-in for the plugin loader (BepInEx): a plugin's logger (lines on standard output), its
// info (the assembly's path) and its config file under BepInEx/config beside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored in this stub. The real loader uses them to order plugin
        /// loading and to skip a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Lines go only to standard output in this stub. BepInEx's log source hands each entry to its
    /// log listeners, such as its console and log file.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx, setting Value raises SettingChanged and,
        /// by default, saves the config file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A "[section]" and "key = value" file; a setting missing from it is written with its default.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    values[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A value that does not read as the setting's type leaves the default in force.
            if (values.TryGetValue(section + "." + key, out string text))
                try { return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) }; }
                catch (FormatException) { return new ConfigEntry<T> { Value = defaultValue }; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string value = defaultValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture);
            // The section starts on a line of its own, also after a last line with no line end.
            string lead = File.Exists(path) && !File.ReadAllText(path).EndsWith("\n") ? "\n" : "";
            File.AppendAllText(path, lead + "[" + section + "]\n\n## " + description + "\n# Default value: " + value + "\n" + key + " = " + value + "\n\n");
            values[section + "." + key] = value;
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
