// Stands in for BepInEx.Configuration.ConfigEntry<T>: a bound setting of type T that raises SettingChanged when it changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)DefaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetSerializedValue(string text)
        {
            // BepInEx sets a loaded value through BoxedValue and logs a parse failure; here
            // SettingChanged stays silent and a bad value throws.
            _value = (T)ClampValue((T)TomlTypeConverter.ConvertToValue(text, typeof(T)));
        }
    }
}
