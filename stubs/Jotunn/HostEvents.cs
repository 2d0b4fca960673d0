// Part of the Jotunn stand-in (no Jotunn type): what the host calls once the game's scene objects exist.
using Jotunn.Managers;

namespace Jotunn
{
    public static class HostEvents
    {
        internal static bool Started { get; private set; }

        // Call once ZNetScene.instance and ObjectDB.instance exist: the mods register, then all they registered joins the game.
        public static void SceneStarted()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Started = true;
            PrefabManager.Instance.Apply();
            ItemManager.Instance.Apply();
            ItemManager.RaiseItemsRegistered();
            PieceManager.Instance.Apply();
            LocalizationManager.Instance.Apply();
            ZoneManager.Instance.Start();
            GUIManager.Start();
        }
    }
}
