// Stand-in for BepInEx, the plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap), and for the settings window of the configuration manager plug-in: only
// what the plug-in and its host call, written from those calls; not BepInEx's own code.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    // Config is BepInEx/config/<GUID>.cfg, and the logger is named after the plug-in.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // lays out BepInEx/config and BepInEx/plugins in the game's folder
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Directory.CreateDirectory(Path.Combine(BepInExRootPath, "config")).FullName;
            PluginPath = Directory.CreateDirectory(Path.Combine(BepInExRootPath, "plugins")).FullName;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each class of the assembly with [BepInPlugin] is added to the manager object, which runs
        // its Awake.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plug-ins are added in the order GetTypes gives and BepInDependency is ignored;
            // BepInEx sorts plug-ins by their dependencies and skips any whose hard dependencies
            // are missing.
            return assembly.GetTypes()
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)manager.AddComponent(type)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console; BepInEx's log source instead raises its LogEvent, and
        /// registered listeners such as the console and disk logs write it out.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(8) + ":" + SourceName.PadLeft(10) + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check that MinValue is below MaxValue here; BepInEx's range throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() =>
            BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value) =>
            BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    // Setting Value clamps it to the acceptable range; a new value is saved and raises SettingChanged.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(_value, value)) return;
                _value = value;
                // Saves on every change; BepInEx saves only while the file's SaveOnConfigSet is
                // true, and it also raises the file's own SettingChanged event.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // The file holds "[Section]" lines and "Key = value" lines; "#" starts a comment.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _saved;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _saved = Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        // takes the saved value where the file has one, else the default
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a key that is already bound adds a second entry, which is saved as a second
            // line; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_saved.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        // re-reads the file: a changed value is set as from the settings
        public void Reload()
        {
            _saved = Read();
            foreach (ConfigEntryBase entry in _entries)
                if (_saved.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text))
                    entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Definition.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                lines.Add("");
            }
            // Only bound entries are written, so the constructor's save empties the file, and a
            // key read from it stays out of the file until it is bound, though _saved keeps it for
            // a later Bind; BepInEx keeps such orphaned entries when it saves.
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}

namespace ConfigurationManager
{
    // The configuration manager's settings window: a row for each setting, by section and then
    // by the Order of its ConfigurationManagerAttributes (higher first), whose fields it reads by
    // name from the description's tags. A row holds the key, then the CustomDrawer's elements or
    // the value, then a Reset button unless HideDefaultButton.
    public static class SettingsWindow
    {
        public static List<string> Draw(ConfigFile config)
        {
            var rows = new List<string>();
            foreach (ConfigEntryBase entry in config.Entries.OrderBy(entry => entry.Definition.Section).ThenByDescending(entry => Tag<int?>(entry, "Order") ?? 0))
            {
                int first = GUILayout.drawn.Count;
                GUILayout.Label(entry.Definition.Key);
                Action<ConfigEntryBase> drawer = Tag<Action<ConfigEntryBase>>(entry, "CustomDrawer");
                if (drawer != null) drawer(entry);
                else GUILayout.Label(entry.GetSerializedValue());
                if (Tag<bool?>(entry, "HideDefaultButton") != true && GUILayout.Button("Reset")) entry.BoxedValue = entry.DefaultValue;
                rows.Add(string.Join(" | ", GUILayout.drawn.Skip(first)));
            }
            return rows;
        }

        private static T Tag<T>(ConfigEntryBase entry, string field)
        {
            foreach (object tag in entry.Description.Tags)
            {
                FieldInfo info = tag?.GetType().GetField(field);
                if (info != null) return (T)info.GetValue(tag);
            }
            return default;
        }
    }
}
