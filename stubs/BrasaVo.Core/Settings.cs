// Stands in for the maker's core library (BrasaVo.Core): a plug-in's settings, each backed by its config entry.
using System;
using BepInEx.Configuration;

namespace BrasaVo.Core
{
    public class Setting<T>
    {
        public ConfigEntry<T> Entry { get; }

        /// Raised with the new value whenever the entry changes.
        public event Action<T> Changed;

        internal Setting(ConfigEntry<T> entry)
        {
            Entry = entry;
            entry.SettingChanged += (_, _) => Changed?.Invoke(entry.Value);
        }

        public T Value
        {
            get => Entry.Value;
            set => Entry.Value = value;
        }
    }

    public static class Settings
    {
        public static Setting<T> Register<T>(string owner, ConfigEntry<T> entry) => new Setting<T>(entry);
    }
}
