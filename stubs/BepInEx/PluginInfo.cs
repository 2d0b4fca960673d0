// Stands in for BepInEx.PluginInfo: what the loader knows of a loaded plugin (its attribute and instance).
namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Instance = instance;
        }

        internal BepInPlugin Metadata { get; }
        internal BaseUnityPlugin Instance { get; set; }
    }
}
