// Stand-in for the BepInEx plug-in loader: the plug-in attribute, its base class with a config
// file and a log, settings kept in a .cfg text file, and a log that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
        // The folder of the plug-ins' .cfg files; the host sets it
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        public event EventHandler SettingChanged;

        internal ConfigFile File;

        internal abstract string Serialized { get; }

        public abstract void SetSerializedValue(string value);

        protected void Changed()
        {
            File.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                Changed();
            }
        }

        internal static T Parse(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        internal override string Serialized => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that does not convert throws here and leaves the value as it was; BepInEx instead
        /// logs a warning and ignores the text.
        /// </summary>
        public override void SetSerializedValue(string text) => Value = Parse(text);
    }

    // Settings as "Key = value" lines under [Section] headings, each after its description
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string line in System.IO.File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    saved[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this, value = defaultValue };
            if (saved.TryGetValue(section + "/" + key, out string text))
            {
                // Only a FormatException is caught, so a number out of range, for example, throws
                // from Bind; BepInEx keeps the default and logs a warning.
                try { entry.value = ConfigEntry<T>.Parse(text); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        // The setting of that key, in any section; null when none is bound
        public ConfigEntryBase Find(string key) => entries.FirstOrDefault(e => e.Key == key);

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            System.IO.File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(group =>
                new[] { "[" + group.Key + "]", "" }.Concat(group.SelectMany(e =>
                    new[] { "## " + e.Description, e.Key + " = " + e.Serialized, "" }))));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
    }
}
