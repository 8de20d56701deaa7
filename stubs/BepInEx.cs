// STAND-IN for the BepInEx mod loader's plug-in API, not the loader: a small working replacement of the
// members that the plug-in calls. The log goes to standard output; the config file
// BepInEx/config/<GUID>.cfg under the working folder is really read, and written back on every change.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object BoxedDefault;
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile m_file;
        T m_value;
        // Setting the value saves the file.
        public T Value
        {
            get { return m_value; }
            set { m_value = value; m_file.Save(); }
        }
        internal void Load(T value) { m_value = value; }
        internal override string Text { get { return ConfigFile.Write(m_value); } }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        // Values read from the file and not bound yet, by "section\nkey".
        readonly Dictionary<string, string> m_unbound = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_unbound[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // The value the user wrote, if it reads as a T, else the default; the file is saved with the entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { m_file = this, Section = section, Key = key, Description = description, BoxedDefault = defaultValue };
            T value = defaultValue;
            if (m_unbound.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
                m_unbound.Remove(section + "\n" + key);
            }
            entry.Load(value);
            // A second Bind of the same section and key builds a new entry that replaces the
            // first, and since the first Bind used up the file's value, the new entry starts at
            // the default; BepInEx instead returns the entry already bound.
            m_entries.RemoveAll(e => e.Section == section && e.Key == key);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Every entry under its section, with its description and default; values not bound yet are kept.
        public void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            StringBuilder In(string s) { if (!sections.TryGetValue(s, out StringBuilder sb)) sections[s] = sb = new StringBuilder(); return sb; }
            foreach (ConfigEntryBase e in m_entries)
                In(e.Section).Append("\n## ").Append(e.Description).Append("\n# Default value: ").Append(Write(e.BoxedDefault))
                    .Append('\n').Append(e.Key).Append(" = ").Append(e.Text).Append('\n');
            foreach (var kv in m_unbound)
            {
                string[] parts = kv.Key.Split('\n');
                In(parts[0]).Append('\n').Append(parts[1]).Append(" = ").Append(kv.Value).Append('\n');
            }
            var file = new StringBuilder();
            foreach (var s in sections) file.Append('[').Append(s.Key).Append("]\n").Append(s.Value).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }
}
