// Stand-in for BepInEx 5, the plug-in loader (a host program, not rebuilt): the plug-in attribute, the
// plug-in base class with its config file BepInEx/config/{GUID}.cfg, config entries and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;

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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // Based on the working directory here; BepInEx itself puts config files under its own
            // root, at Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither raises SettingChanged nor writes the file, unlike BepInEx,
        /// which saves on each set while SaveOnConfigSet is true.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // (section, key) -> text as read from the file
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Reads the entry from the file; an entry the file lacks is written with its default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, where BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            _entries.Add(entry);
            if (_read.TryGetValue((section, key), out var text))
            {
                // Convert.ChangeType cannot turn text into an enum, so an enum entry found in the
                // file keeps its default here, where BepInEx parses it.
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { Console.WriteLine($"[Warning:BepInEx] {key}: '{text}' is not a {typeof(T).Name}, default kept"); }
            }
            else Save();
            return entry;
        }

        private void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner?.GUID}");
            var sections = _entries.Select(e => e.Section).Concat(_read.Keys.Select(k => k.Item1)).Distinct();
            foreach (var section in sections)
            {
                sb.AppendLine().AppendLine($"[{section}]");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.AppendLine().AppendLine("## " + e.Description);
                    sb.AppendLine("# Setting type: " + e.DefaultValue?.GetType().Name);
                    sb.AppendLine("# Default value: " + Text(e.DefaultValue));
                    sb.AppendLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
                // entries of the file that nothing has bound yet keep their text
                foreach (var kv in _read.Where(kv => kv.Key.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Item2)))
                    sb.AppendLine().AppendLine($"{kv.Key.Item2} = {kv.Value}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Numbered from Fatal = 0 in this stub; BepInEx's LogLevel is a flags enum running from None =
    /// 0 and Fatal = 1 up to Debug = 32, plus All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>Prints "[Level:Source] message" to the console and hands each line to Logger.Listeners.</summary>
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            ILogListener[] listeners;
            lock (Logger.Listeners) listeners = Logger.Listeners.ToArray();
            foreach (var l in listeners) l.LogEvent(this, new LogEventArgs(data, level, this));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}
