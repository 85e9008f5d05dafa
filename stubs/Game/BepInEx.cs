// Stand-in for the BepInEx loader's plug-in API: the plug-in attributes and base class, the
// config folder, .cfg config files and log sources. Config values are read from and written to a
// real file, so a value saved in one run is read in the next; logs go to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    public static class Paths
    {
        // Set by whoever plays the loader's part, before the plug-in is created.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // As the loader does: the log source takes the plug-in's name and the config file its GUID.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        /// <summary>
        /// saveOnInit is ignored, so a missing file is first written only when an entry is bound;
        /// BepInEx's ConfigFile saves a missing file straight away when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // A stored value that does not parse as T leaves the default, as the loader does.
            if (_read.TryGetValue((section, key), out string stored))
            {
                try { entry.SetSilently((T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            // Binding the same section and key twice adds a second entry, and Save then writes the
            // key twice; BepInEx hands back the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, grouped by section in binding order.
        public void Save()
        {
            // Keys read from the file but never bound are not written back here, so saving drops
            // them; BepInEx keeps such orphaned entries in the file.
            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            using var writer = new StreamWriter(ConfigFilePath);
            var sections = new List<string>();
            foreach (var e in _entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                writer.WriteLine($"[{section}]");
                writer.WriteLine();
                foreach (var e in _entries)
                {
                    if (e.Section != section) continue;
                    writer.WriteLine($"## {e.Description}");
                    writer.WriteLine($"# Default value: {e.DefaultText}");
                    writer.WriteLine($"{e.Key} = {e.ValueText}");
                    writer.WriteLine();
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }

        protected static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }

        // Setting a value saves the file at once.
        public T Value
        {
            get => _value;
            // Every set saves the file, even when the value is unchanged, and no SettingChanged
            // event is raised; in BepInEx setting an equal value does nothing.
            set { _value = value; ConfigFile.Save(); }
        }

        internal void SetSilently(T value) => _value = value;
        internal override string DefaultText => Text(DefaultValue);
        internal override string ValueText => Text(_value);
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        // Hands a managed coroutine to the IL2CPP side, where each MoveNext is one step.
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => new Il2CppEnumerator(self);

        private sealed class Il2CppEnumerator : Il2CppSystem.Collections.IEnumerator
        {
            private readonly System.Collections.IEnumerator _inner;

            public Il2CppEnumerator(System.Collections.IEnumerator inner) => _inner = inner;

            public object Current => _inner.Current;
            public bool MoveNext() => _inner.MoveNext();
        }
    }
}
