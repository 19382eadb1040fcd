// Stands in for BepInEx (the mod loader): one bound setting of a config file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        public object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        // Booleans as true/false, enums by name, the rest in the invariant culture.
        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, string description)
            : base(file, section, key, defaultValue, description) => _value = value;

        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, no acceptable-value clamping happens before this comparison, and
                // every change saves the file even where BepInEx would save only with
                // SaveOnConfigSet on.
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }
    }
}
