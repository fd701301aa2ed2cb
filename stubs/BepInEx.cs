// Stand-in for the BepInEx mod loader, which is not on this machine: the plug-in attributes, the
// plug-in base class and its config file, kept for real in BepInEx/config/<plug-in GUID>.cfg under the
// working directory.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        /// <summary>
        /// This stub keeps only the GUID, while BepInEx's attribute also exposes the name and
        /// version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are dropped here, while BepInEx's attribute exposes the dependency GUID
        /// and flags to its loader.
        /// </summary>
        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var plugin = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;

        public ConfigFile(string path) { this.path = path; }

        /// <summary>Reads the entry back from the file; a missing entry is written with its description and default.</summary>
        public ConfigWrapper<T> Wrap<T>(string section, string key, string description = null, T defaultValue = default)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new System.Collections.Generic.List<string>();
            int header = lines.IndexOf($"[{section}]");
            for (int i = header + 1; header >= 0 && i < lines.Count && !lines[i].StartsWith("["); i++)
            {
                var pair = lines[i].Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigWrapper<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            if (header < 0)
            {
                lines.Add($"[{section}]");
                header = lines.Count - 1;
            }
            lines.InsertRange(header + 1, new[] { "", $"# {description}", $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigWrapper<T>(defaultValue);
        }
    }

    public class ConfigWrapper<T>
    {
        public T Value { get; }

        public ConfigWrapper(T value) { Value = value; }
    }
}
