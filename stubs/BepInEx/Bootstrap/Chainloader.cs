// Stands in for BepInEx.Bootstrap.Chainloader: finds the [BepInPlugin] class of an assembly, starts it and lists it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's part: the plugin is added to a GameObject of its own, so its Awake runs.
        public static BaseUnityPlugin Load(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                && Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) != null);
            if (type == null) throw new InvalidOperationException(assembly.GetName().Name + " holds no [BepInPlugin] class.");
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            // Listed before Awake, so the plugin sees itself among the loaded ones. Loading the same GUID
            // again (a new start in the same process) takes the place of the earlier one.
            var info = new PluginInfo(metadata, null);
            PluginInfos[metadata.GUID] = info;
            // The config files are written once, after Awake, rather than at every bind.
            ConfigFile.HoldSaves();
            try
            {
                var holder = new GameObject(metadata.Name);
                var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                info.Instance = plugin;
                return plugin;
            }
            catch
            {
                if (PluginInfos.TryGetValue(metadata.GUID, out var listed) && listed == info) PluginInfos.Remove(metadata.GUID);
                throw;
            }
            finally
            {
                ConfigFile.ReleaseSaves();
            }
        }
    }
}
