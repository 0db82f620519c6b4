using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SolbeRel.Example
{
    internal static partial class World
    {
        /// <summary>The plug-in's settings file under the working folder, where the loader keeps it.</summary>
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Id + ".cfg");

        /// <summary>A restart of the game: the loader's object goes, a new one loads the plug-in and runs a frame.</summary>
        internal static void Reload()
        {
            if (Loader) Object.Destroy(Loader);
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<Plugin>();
            Host.Frame();
        }

        /// <summary>
        /// Writes "key = value" into the section of the settings file, as a user editing it does:
        /// replaces the key's line, else adds it under the section (or a new section at the end).
        /// </summary>
        internal static void WriteConfig(string section, string key, string value)
        {
            var lines = new System.Collections.Generic.List<string>(File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath) : new string[0]);
            int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (header < 0)
            {
                lines.Add("[" + section + "]");
                header = lines.Count - 1;
            }
            int end = lines.FindIndex(header + 1, l => l.Trim().StartsWith("["));
            int at = lines.FindIndex(header + 1, (end < 0 ? lines.Count : end) - header - 1, l => !l.TrimStart().StartsWith("#") && l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim() == key);
            if (at >= 0) lines[at] = key + " = " + value;
            else lines.Insert(header + 1, key + " = " + value);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, lines);
        }

        /// <summary>A static field of the plug-in that the example host cannot name (the plug-in keeps it internal).</summary>
        internal static object Internal(string type, string field)
        {
            return typeof(Plugin).Assembly.GetType("SolbeRel." + type).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        internal static int CachedBuilds() => ((ICollection)Internal("BuildClassifier", "Cache")).Count;
    }
}
