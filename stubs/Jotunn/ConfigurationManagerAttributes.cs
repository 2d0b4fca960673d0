// Stands in for ConfigurationManagerAttributes: how a setting is shown and whether only admins may change it, kept as a tag of the setting.
using System;
using BepInEx.Configuration;

public sealed class ConfigurationManagerAttributes
{
    internal bool? IsAdminOnly;
    internal int? Order;
    internal Action<ConfigEntryBase> CustomDrawer;
}
