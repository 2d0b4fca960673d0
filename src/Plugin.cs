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

        // Every feature's settings, by the categories of ConfigCategories.
        private void BindAll()
        {
            var config = Config;
            // Difficulty and balance.
            StarTiers.Bind(config);
            GearScheme.Bind(config);
            Multiplayer.Bind(config);
            BalanceReport.Bind(config);
            ArmorLevels.Bind(config);
            BiomeGate.Bind(config);
            // Biomes, weather, special creatures, bosses and chieftains.
            BiomeSettings.Bind(config);
            WeatherEffects.Bind(config);
            Affixes.Bind(config);
            BossTuning.Bind(config);
            HealthNumbers.Bind(config);
            GemDrops.Bind(config);
            BossAbilities.Bind(config);
            Chieftains.Bind(config);
            Bonecaller.Bind(config);
            // Levels, the classes and their talents, the beastmaster's beasts and mounts.
            Levels.Bind(config);
            LevelTree.Bind(config);
            Abilities.Bind(config);
            AmuletBonus.Bind(config);
            BeastTaming.Bind(config);
            LoxPack.Bind(config);
            MountAbilities.Bind(config);
            Riding.Bind(config);
            // Weapons and armor.
            Crossbows.Bind(config);
            HeavyCrossbow.Bind(config);
            DeathBolt.Bind(config);
            NecromancyStaff.Bind(config);
            DvergrStaff.Bind(config);
            HealerStaff.Bind(config);
            SummonStaff.Bind(config);
            LaserStaff.Bind(config);
            ArmorSets.Bind(config);
            BossGear.Bind(config);
            MageRobes.Bind(config);
            BeastArmor.Bind(config);
            Ballista.Bind(config);
            // The forge and crafting.
            ForgeLimits.Bind(config);
            IdolTiers.Bind(config);
            ItemGlow.Bind(config);
            WorkbenchIdols.Bind(config);
            Gems.Bind(config);
            Salvage.Bind(config);
            CraftTabs.Bind(config);
            ChestCrafting.Bind(config);
            SharedChests.Bind(config);
            StationUpgrades.Bind(config);
            FineWoodChest.Bind(config);
            FeederChest.Bind(config);
            AutoSupply.Bind(config);
            // Food.
            FoodSlots.Bind(config);
            FoodDuration.Bind(config);
            PlayerQoL.Bind(config);
            CustomFoods.Bind(config);
            Feasts.Bind(config);
            // The world.
            BindTime(config);
            Raids.Bind(config);
            SpecialRaids.Bind(config);
            ChieftainRaid.Bind(config);
            NightHunt.Bind(config);
            PackAggro.Bind(config);
            PackAmbush.Bind(config);
            WorldGrowth.Bind(config);
            LocationReset.Bind(config);
            Fortress.Bind(config);
            OdinEvents.Bind(config);
            MineCollapse.Bind(config);
            MineRegrow.Bind(config);
            Roads.Bind(config);
            RoadMap.Bind(config);
            Hoe.Bind(config);
            RoadTool.Bind(config);
            Explorer.Bind(config);
            Plantables.Bind(config);
            PlantRow.Bind(config);
            // Quality of life.
            Pockets.Bind(config);
            StackSize.Bind(config);
            BulkActions.Bind(config);
            HoverTimers.Bind(config);
            HudClock.Bind(config);
            DroppedItems.Bind(config);
            DeathPenalty.Bind(config);
            BaseQoL.Bind(config);
            Bonfire.Bind(config);
            Sailing.Bind(config);
            // The rest.
            Chronicle.Bind(config);
            MapExport.Bind(config);
            Compat.Bind(config);
            GolemSilver.Bind(config);
            MistLoot.Bind(config);
        }

        // The console commands now; items, pieces, effects and texts once the game's prefabs are
        // there; the changes to the game's own items each time its item database is filled.
        private void RegisterAll()
        {
            RegisterStars();
            AffixSuffixes.RegisterCommands();
            BalanceReport.RegisterCommand();
            BiomeGate.RegisterCommand();
            Bonecaller.RegisterCommands();
            BossAbilities.RegisterCommands();
            Chieftains.RegisterCommands();
            Fortress.RegisterCommands();
            Gems.RegisterCommands();
            Levels.RegisterCommands();
            LoxPack.RegisterCommands();
            MountAbilities.RegisterCommands();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            ItemManager.OnItemsRegistered += ApplyItems;
        }

        // Each Register waits for its donors and may be called again.
        private static void RegisterPrefabs()
        {
            Affixes.Register();
            Chieftains.Register();
            Bonecaller.Register();
            WeatherEffects.Register();
            BeastTaming.Register();
            LoxPack.Register();
            Crossbows.Register();
            HeavyCrossbow.Register();
            DeathBolt.Register();
            NecromancyStaff.Register();
            DvergrStaff.Register();
            HealerStaff.Register();
            LaserStaff.Register();
            ArmorSets.Register();
            BossGear.Register();
            MageRobes.Register();
            BeastArmor.Register();
            Gems.Register();
            FineWoodChest.Register();
            FeederChest.Register();
            CustomFoods.Register();
            Fortress.Register();
            RoadTool.Register();
            Explorer.Register();
            Plantables.Register();
            Sailing.Register();
            Abilities.Register();
        }

        // The game's items and recipes as the settings want them; the armor levels last, over the
        // recipes the others have changed.
        private static void ApplyItems()
        {
            IdolTiers.Apply();
            StackSize.Apply();
            Hoe.ApplyFreePavedRoad();
            SummonStaff.ApplyEitrCosts();
            Crossbows.EnsureRecipes();
            HeavyCrossbow.EnsureRecipes();
            DeathBolt.EnsureRecipe();
            HealerStaff.EnsureRecipe();
            NecromancyStaff.EnsureRecipe();
            DvergrStaff.EnsureRecipe();
            LaserStaff.EnsureRecipe();
            ArmorSets.EnsureRecipes();
            BossGear.EnsureRecipes();
            MageRobes.EnsureRecipes();
            BeastArmor.EnsureRecipes();
            CustomFoods.EnsureRecipes();
            Abilities.EnsureRecipes();
            Feasts.Apply();
            FoodDuration.Apply();
            BaseQoL.Apply();
            ArmorLevels.Apply();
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
                // Only classes marked as patches: a plain class may have a method of a patch's name.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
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
