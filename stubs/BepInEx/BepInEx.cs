// Stand-in for the BepInEx mod loader: the plug-in base class, its config file and its log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to standard output. Real BepInEx passes each log event to its listeners,
        /// such as the console and the log file, and does not write it here.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither clamps it to the acceptable values nor saves the file, as the
        /// BepInEx setter does.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }

    /// <summary>Reads "[Section]" and "Key = value" lines of its file, when the file is there.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Never writes the file. BepInEx saves the default and the description to the .cfg when an
        /// entry is bound. Binding the same section and key again there returns the same entry,
        /// whereas here each call makes a new one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_stored.TryGetValue((section, key), out string text))
            {
                try { value = Parse<T>(text); }
                catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException) { }
            }
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T>(value);
        }

        // Colours are stored as hex RRGGBBAA.
        private static T Parse<T>(string text)
        {
            if (typeof(T) == typeof(Color))
            {
                float Part(int i) => int.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                return (T)(object)new Color(Part(0), Part(1), Part(2), text.Length >= 8 ? Part(3) : 1f);
            }
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
        }
    }
}
