// Stand-in for BepInEx (loader, config file, logging): a plain working replacement, not the real BepInEx.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Host side: the folder the loader keeps plug-in config files in.</summary>
        public static string ConfigRoot = Path.Combine(Path.GetTempPath(), "config");

        private ConfigFile _config;
        private ManualLogSource _logger;
        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        protected ConfigFile Config => _config ??= new ConfigFile(Path.Combine(ConfigRoot, Info.GUID + ".cfg"));
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Host side: the GUIDs of the other plug-ins the loader has loaded.</summary>
        public static Dictionary<string, object> PluginInfos { get; } = new Dictionary<string, object>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + _name + "] " + data);
        public void LogWarning(object data) => System.Console.WriteLine("[Warning:" + _name + "] " + data);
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
        /// <summary>
        /// This stub accepts any bounds, including null or a minimum above the maximum, while
        /// BepInEx throws an ArgumentException when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize()
        {
            object v = BoxedValue;
            if (v is Color c)
                return ((int)Math.Round(c.r * 255)).ToString("X2") + ((int)Math.Round(c.g * 255)).ToString("X2")
                     + ((int)Math.Round(c.b * 255)).ToString("X2") + ((int)Math.Round(c.a * 255)).ToString("X2");
            if (v is bool b) return b ? "true" : "false";
            if (v is string str) return Escape(str);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal void Deserialize(string text)
        {
            Type t = SettingType;
            object v;
            if (t == typeof(string)) v = Unescape(text);
            else if (t.IsEnum) v = Enum.Parse(t, text, true);
            else if (t == typeof(Color))
            {
                string h = text.TrimStart('#');
                float At(int i) => i + 2 <= h.Length ? int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
                v = new Color(At(0), At(2), At(4), At(6));
            }
            else v = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            BoxedValue = v;
        }

        // Strings are written on one line: a backslash and the control characters below become escapes.
        private const string Plain = "\\\0\a\b\t\n\v\f\r", Escaped = "\\0abtnvfr";

        private static string Escape(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                int i = Plain.IndexOf(c);
                if (i < 0) sb.Append(c); else sb.Append('\\').Append(Escaped[i]);
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                int k = text[i] == '\\' && i + 1 < text.Length ? Escaped.IndexOf(text[i + 1]) : -1;
                if (k < 0) sb.Append(text[i]); else { sb.Append(Plain[k]); i++; }
            }
            return sb.ToString();
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => _value;
            // In this stub every set saves, even when the clamped value equals the current one,
            // and there is no SettingChanged event. BepInEx returns early on an equal value and
            // otherwise raises SettingChanged before saving.
            set
            {
                object v = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                _value = (T)v;
                if (File != null && File.SaveOnConfigSet) File.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _saved;
        private bool _loading;

        public ConfigFile(string path) { ConfigFilePath = path; _saved = ReadFile(); }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> found)
                return found;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription };
            entry.Value = defaultValue;
            _entries.Add(entry);
            entry.File = this;
            if (_saved.TryGetValue(section + "\n" + key, out string saved))
                Load(entry, saved);
            // This stub saves after every bind, while BepInEx saves here only when SaveOnConfigSet
            // is true.
            Save();
            return entry;
        }

        public void Reload()
        {
            _saved = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
                if (_saved.TryGetValue(entry.Section + "\n" + entry.Key, out string saved))
                    Load(entry, saved);
        }

        private void Load(ConfigEntryBase entry, string text)
        {
            _loading = true;
            // This stub silently drops a value that fails to parse, while BepInEx logs a warning
            // naming the setting and the value.
            try { entry.Deserialize(text); }
            catch (Exception) { }
            finally { _loading = false; }
        }

        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!System.IO.File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            if (_loading) return;
            var lines = new List<string>();
            // This stub leaves keys that were read from the file but never bound out of the
            // rewrite. BepInEx keeps such orphaned entries and writes them back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + e.Serialize());
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
