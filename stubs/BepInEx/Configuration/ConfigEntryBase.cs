// Stands in for BepInEx.Configuration.ConfigEntryBase: one bound setting of a config file, its value boxed.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? new ConfigDescription("");
            // The default itself is kept within the acceptable values.
            DefaultValue = ClampValue(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        internal ConfigDescription Description { get; }
        internal Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        internal object ClampValue(object value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable == null ? value : acceptable.Clamp(value);
        }

        internal string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // Sets the value from file text, while binding, so no change event is raised.
        internal abstract void SetSerializedValue(string text);

        private protected void OnSettingChanged()
        {
            ConfigFile.OnSettingChanged();
        }
    }
}
