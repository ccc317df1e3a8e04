// Stand-in for the BepInEx members that the plug-in calls: the plug-in attributes and base class,
// a config file in BepInEx's .cfg layout, a log source that prints as BepInEx's console does, and
// HarmonyX's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) => ProcessName = processName;
    }

    public static class Paths
    {
        private static string s_configPath;
        /// <summary>BepInEx/config under the current folder unless the host sets another.</summary>
        public static string ConfigPath
        {
            get => s_configPath ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => s_configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => StandIn.Engine.Print($"[Info   :{SourceName,10}] {data}");
        public void LogWarning(object data) => StandIn.Engine.Print($"[Warning:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public Type SettingType;
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Value is a plain property here, so setting it raises no SettingChanged event, applies no
        /// acceptable-value check and does not save the file. In BepInEx the setter does all three,
        /// saving when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Binds settings to a .cfg file: a value found there wins, and every bind rewrites the file.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    _read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes and lists a new entry, so binding the same section and key twice
            // writes that key twice to the file; BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, SettingType = typeof(T), DefaultValue = defaultValue, Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out var text))
            {
                // A value that fails to parse is dropped silently and the default is kept; BepInEx
                // also keeps the default but logs a warning.
                try { entry.Value = (T)Parse(text, typeof(T)); } catch (Exception) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Parse(string text, Type t)
            => t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);

        private static string Format(object v)
            => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in sections)
            {
                sb.Append($"\n[{s}]\n");
                foreach (var e in _entries)
                {
                    if (e.Section != s) continue;
                    sb.Append($"\n## {e.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {Format(e.DefaultValue)}\n");
                    sb.Append($"{e.Key} = {Format(e.BoxedValue)}\n");
                }
            }
            File.WriteAllText(_path, sb.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this instance's id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
