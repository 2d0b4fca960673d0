using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // The start: the mod loader adds this to a GameObject and Unity calls Awake.
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "quaveto.quaveto";
        public const string ModName = "QUAVETO";
        public const string ModVersion = "2.0.77";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;
        private static bool _serverConfig;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) => _serverConfig = true;

            // The language of the descriptions first, then the reset switch, every feature's
            // settings, the reset's finish and the tidy-up of old lines (ConfigCategories).
            ConfigCategories.BindLanguage(Config);
            ConfigCategories.BindReset(Config);
            BindAll();
            ConfigCategories.FinishReset();
            ConfigCategories.Tidy(Config);

            RegisterAll();
            Patch();
            Log.LogInfo($"{ModName} {ModVersion} loaded.");
        }

        // Every feature's settings.
        private void BindAll()
        {
        }

        // Items, pieces, texts, RPCs and console commands.
        private void RegisterAll()
        {
        }

        internal static bool IsBoss(Character character) => character != null && character.IsBoss();

        // The prefab's name without the clone suffix.
        internal static string GetPrefabName(GameObject go) => go != null ? Utils.GetPrefabName(go) : "";

        internal static Character FindCharacter(GameObject go) => go != null ? go.GetComponentInChildren<Character>() : null;

        // True on the server, and on a client once the server's synced config has come.
        internal static bool ServerConfigReady() => ZNet.instance == null || ZNet.instance.IsServer() || _serverConfig;

        internal static bool IsLocalPlayerOnShip()
        {
            var player = Player.m_localPlayer;
            return player != null && player.GetStandingOnShip() != null;
        }

        // Every [HarmonyPatch] class of the mod, each on its own so that one that fails is named
        // and the others still apply.
        private void Patch()
        {
            _harmony = new Harmony(ModGuid);
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception error)
                {
                    Log.LogError($"{ModName}: patch {type.FullName} failed: {error.GetBaseException().Message}");
                }
            }
        }
    }
}
