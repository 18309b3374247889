// Stand-in for BepInEx, the game's plugin loader: only the members the plugin calls, plus the
// config folder the host sets. Config files keep "Key = value" lines under "[Section]" headings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Where config files live; the host sets it before adding a plugin.
    /// </summary>
    public static class Paths {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class PluginInfo { public string Location { get; internal set; } }

    /// <summary>
    /// Reads its [BepInPlugin] attribute when created: the config file is GUID.cfg in Paths.ConfigPath.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>(), descriptions = new Dictionary<string, string>();
        /// <summary>
        /// Keeps every value in the file, bound or not, so a save never drops a setting bound later.
        /// </summary>
        public ConfigFile(string path) {
            this.path = path;
            string section = "";
            if (File.Exists(path)) foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("=")) values[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        /// <summary>
        /// A value already in the file wins over the default unless it cannot be read as T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T>(this, section + "\n" + key, defaultValue);
            descriptions[entry.Key] = description;
            if (values.TryGetValue(entry.Key, out string text)) try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); return entry; } catch (Exception) { }
            entry.Value = defaultValue;
            return entry;
        }
        internal void Set(string key, string text) {
            values[key] = text;
            var lines = new List<string>();
            foreach (var section in values.GroupBy(p => p.Key.Split('\n')[0]).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                lines.Add("[" + section.Key + "]");
                foreach (var p in section) lines.Add((descriptions.TryGetValue(p.Key, out string note) ? "## " + note + Environment.NewLine : "") + p.Key.Split('\n')[1] + " = " + p.Value);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    /// <summary>
    /// Setting Value writes the whole file again.
    /// </summary>
    public sealed class ConfigEntry<T> {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, string key, T value) { this.file = file; Key = key; this.value = value; }
        internal string Key { get; }
        public T Value {
            get => value;
            set { this.value = value; file.Set(Key, TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value)); }
        }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + source + "] " + data); }
    }
}
