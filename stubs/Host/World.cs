// The host's part: what the mod loader and the game do before a player types in the console.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class World
    {
        public static BaseUnityPlugin Plugin { get; private set; }
        public static Terminal Console { get; private set; }

        // Loads QUAVETO.dll from beside the host, with its config under folder/BepInEx/config.
        public static void Start(string folder)
        {
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            var mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "QUAVETO.dll"));
            Plugin = Chainloader.Load(mod);

            // The scene objects whose start-up the mod hooks. They wake with the game's prefabs already in their lists, as the
            // game's scene has them.
            var scene = new GameObject("_NetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNet>();
            var prefabs = scene.AddComponent<ZNetScene>();
            var db = scene.AddComponent<ObjectDB>();
            scene.AddComponent<ZoneSystem>();
            scene.AddComponent<EnvMan>();
            scene.AddComponent<RandEventSystem>();
            scene.AddComponent<Game>();
            Content.Fill(prefabs, db);
            scene.SetActive(true);
            Screen.Make();
            Jotunn.HostEvents.SceneStarted();

            // The character chosen at the start, and the local player spawned from the game's player prefab.
            scene.GetComponent<Game>().m_playerProfile = new PlayerProfile("Viking", 1L);
            var player = UnityEngine.Object.Instantiate(prefabs.GetPrefab("Player")).GetComponent<Player>();
            Player.m_localPlayer = player;
            player.OnSpawned();
            Screen.Show(player);

            // The player's eye at head height, and the game's camera, which looks from it.
            player.m_eye = new GameObject("EyePos").transform;
            player.m_eye.SetParent(player.transform, false);
            player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            new GameObject("GameCamera").AddComponent<GameCamera>();

            Console = new GameObject("Console").AddComponent<Terminal>();
            Step(5);
        }

        public static void Step(int frames = 1)
        {
            for (var i = 0; i < frames; i++) Engine.Step(0.02f);
        }

        // Runs one typed line in the game's console.
        public static void Run(string line)
        {
            // The game's own switch for cheat commands.
            if (line == "devcommands")
            {
                Terminal.m_cheat = !Terminal.m_cheat;
                Console.AddString("Dev commands: " + Terminal.m_cheat);
                return;
            }
            Console.TryRunCommand(line);
            Step();
        }
    }
}
