// Stands in for BepInEx (the mod loader): a plug-in's .cfg file, read when made and written on every change.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        // "Section/Key" -> the value text found in the file.
        private readonly Dictionary<string, string> _found = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && eq > 0)
                    _found[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// BepInEx returns the existing entry when the same section and key are bound again; here
        /// each call adds another entry, which Save then writes twice.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _found.TryGetValue(section + "/" + key, out string text)
                ? (T)ConfigEntryBase.Read(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Keys read from the file but never bound are dropped on the next save here, while BepInEx
        /// keeps them as orphaned entries.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    text.AppendLine("## " + e.Description.Replace("\n", "\n## "))
                        .AppendLine("# Setting type: " + e.SettingType.Name)
                        .AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue))
                        .AppendLine($"{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
