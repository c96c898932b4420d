// Stand-in for the BepInEx mod loader: the plug-in attributes, Paths under ./BepInEx, the plug-in
// base class with its logger (printing "[Info   :Name] ...") and its config file
// (BepInEx/config/GUID.cfg: "[Section]" then "Key = value", written with the defaults when missing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>The game's folder is the working directory; BepInEx keeps its folders below it.</summary>
    public static class Paths
    {
        /// <summary>
        /// These paths hang off the working directory, whereas BepInEx sets its root from the
        /// game's install folder when it starts, whatever the working directory is.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs the BepInPlugin attribute.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Log lines go only to standard output here; BepInEx hands them to its registered log
        /// listeners, such as its console and its log file.
        /// </summary>
        private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description, T value)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            Value = value;
        }

        public string Section { get; }
        public string Key { get; }
        public T DefaultValue { get; }
        public string Description { get; }
        /// <summary>
        /// Setting Value here neither raises a change event nor rewrites the file; a BepInEx entry
        /// raises SettingChanged and, by default, saves the config file on each set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, string defaultValue, Func<string> value)> m_entries = new List<(string, string, string, string, Func<string>)>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath => m_path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            bool found = m_read.TryGetValue((section, key), out string? text);
            if (found)
            {
                try
                {
                    value = (T)Convert.ChangeType(text!, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    found = false;
                }
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, description, value);
            m_entries.Add((section, key, description, Format(defaultValue), () => Format(entry.Value)));
            // The file is rewritten only when the key was missing or its text did not convert, so
            // a value already read is left as it is; BepInEx, by default, saves after every Bind.
            if (!found) Save();
            return entry;
        }

        private static string Format(object? value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (string section in new SortedSet<string>(m_entries.ConvertAll(e => e.section)))
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var e in m_entries)
                {
                    if (e.section != section) continue;
                    sb.AppendLine($"## {e.description}").AppendLine($"# Default value: {e.defaultValue}").AppendLine($"{e.key} = {e.value()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}
