// Stand-in for BepInEx 5, the parts the plug-in calls: [BepInPlugin], BaseUnityPlugin with its Config and Logger,
// the plug-in's config file (BepInEx/config/GUID.cfg under the game's folder: the current directory here),
// ConfigEntry<T> and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this object. In BepInEx the setter also raises
        /// SettingChanged and, with SaveOnConfigSet on by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();  // "Section.Key" → text

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && line[0] != '#') values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Each call here makes a new entry, while BepInEx returns the entry already bound to that
        /// section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (values.TryGetValue(section + "." + key, out string text))
                return new ConfigEntry<T>
                {
                    Value = (T)(typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                        : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture))
                };
            // A missing entry is written with its default and description.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, "[" + section + "]\n\n## " + description + "\n# Setting type: " + typeof(T).Name +
                "\n# Default value: " + defaultValue + "\n" + key + " = " + defaultValue + "\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        // Down in the frame its key goes down while its modifiers are held.
        public bool IsDown()
        {
            // Other held keys are not checked here, while BepInEx's IsDown fails if a key outside
            // the shortcut is also held.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        // Written like "F7" or "F7 + LeftControl"; a name that is no key gives no shortcut.
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), out KeyCode k)) return new KeyboardShortcut(KeyCode.None);
                keys.Add(k);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }
}
