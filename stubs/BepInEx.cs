// Stand-in for the BepInEx 5 mod loader's API: only what the plug-in calls. Harmony.PatchAll(Type),
// which the loader's HarmonyX has, hands on to Lib.Harmony.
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
        public string GUID;
        /// <summary>
        /// Name and version are dropped here, while BepInEx's attribute keeps them as Name and
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    public class PluginInfo
    {
        public string Location;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource();
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>
        /// Writes straight to the console with no source name, while BepInEx passes log lines to
        /// its log listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            string text;
            if (_fileValues.TryGetValue(section + "\n" + key, out text))
            {
                try { value = (T)ConfigEntryBase.Parse(text, typeof(T)); } catch (FormatException) { } catch (ArgumentException) { }
            }
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = value };
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    // Only the description line is written, while BepInEx also writes the setting
                    // type, the default value and any acceptable range as # lines.
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public ConfigDescription Description;
        internal abstract string ValueText();

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override string ValueText() { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
    }

    public class ConfigDescription
    {
        public string Description;
        public AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey;
        /// <summary>
        /// Holds one key and no modifiers, while BepInEx's KeyboardShortcut also takes modifier
        /// keys and checks them in IsDown.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() { return Input.GetKeyDown(MainKey); }
        public override string ToString() { return MainKey.ToString(); }
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        // The loader's HarmonyX patches one annotated class with PatchAll(Type); Lib.Harmony does it so.
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
