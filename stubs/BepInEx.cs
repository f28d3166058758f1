// Stand-in for the BepInEx mod loader, which is not served: only the attributes, the plugin base
// class, the settings file and the log source that the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public readonly string ProcessName;
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    /// <summary>Where the loader keeps each plugin's settings file; the host may point it elsewhere.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>As the loader does, a plugin's settings and log source are made with the component, from its BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "[Section]" and "Key = value" lines of the plugin's settings file; a bound entry holds
    /// the file's value, or the default where the file has none. The file is never written.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> values = new();
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim(); int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Value = values.TryGetValue((section, key), out var text) ? (T)Parse(typeof(T), text) : defaultValue };
            entries.Add((section, key), entry);
            return entry;
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type != typeof(Vector3)) throw new NotSupportedException("Tipo de ajuste no soportado: " + type.Name);
            // Three numbers in any wrapping, such as "1, 2, 3" or {"x":1,"y":2,"z":3}.
            var numbers = Regex.Matches(text, @"-?\d+(\.\d+)?([eE][-+]?\d+)?").Cast<Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            if (numbers.Length != 3) throw new FormatException("Se esperaban tres numeros: " + text);
            return new Vector3(numbers[0], numbers[1], numbers[2]);
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message as one console line with its level and source.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}
