// Stand-in for the mod loader (BepInEx), which cannot be had here: the plugin attribute and base
// class, a config file of [Section] / Key = value lines that is written with each setting's
// description and default and read back at the next load, log lines on standard output, and the
// loading of plugin types from an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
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

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>
            /// Gives each plugin type in the assembly a game object of its own, as the loader does.
            /// </summary>
            public static void LoadPlugins(Assembly assembly)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        new GameObject(info.Name).AddComponent(type);
                    }
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        // Values read from the file, by section and key, until each is bound.
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // A value that does not parse leaves the default.
                }
            }
            // A second Bind of the same section and key adds another entry here, whereas BepInEx
            // returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            string section = null;
            // Entries are written in bind order, and a header is written again whenever the
            // section changes. BepInEx instead groups entries by section and sorts the sections.
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    lines.Add("[" + section + "]");
                    lines.Add("");
                }
                lines.Add("## " + entry.Description);
                lines.Add("# Default value: " + ConfigEntryBase.Text(entry.DefaultValue));
                lines.Add(entry.Key + " = " + ConfigEntryBase.Text(entry.BoxedValue));
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        public object DefaultValue { get; internal set; }

        public abstract object BoxedValue { get; set; }

        internal static string Text(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, string description)
        {
            this.value = value;
            this.file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>
        /// Setting it writes the file again, so the change holds at the next load.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue
        {
            get => value;
            set => Value = (T)value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        /// <summary>
        /// Writes straight to standard output, whereas BepInEx passes log events to its registered
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + source + "] " + data);
    }
}
