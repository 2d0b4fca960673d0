// Stands in for Jotunn.Extensions.ConfigFileExtensions: BindConfig, a bind that keeps whether the setting is synced and its order.
using System;
using BepInEx.Configuration;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> customDrawer = null,
            ConfigurationManagerAttributes configAttributes = null)
        {
            var attributes = configAttributes ?? new ConfigurationManagerAttributes();
            attributes.IsAdminOnly = synced;
            if (order.HasValue) attributes.Order = order;
            if (customDrawer != null) attributes.CustomDrawer = customDrawer;
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}
