// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class, its config file
// and its log, with only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
        /// <summary>BepInEx/config/&lt;GUID&gt;.cfg under the game's folder.</summary>
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        /// <summary>Reads the file's "Key = value" lines under their "[Section]"; a missing file gives defaults.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) m_values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Unlike BepInEx, whose Bind saves the entry and its default into the config file, this
        /// stub never writes a file; it only converts text already read, with Convert.ChangeType in
        /// invariant culture.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_values.TryGetValue(section + "\n" + key, out string text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints to the console, as BepInEx's console log does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Writes straight to the console, whereas the real log source passes messages to
        /// registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}
