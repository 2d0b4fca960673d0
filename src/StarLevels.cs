using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Star levels: the roll at a creature's spawn, its health and damage by stars and by every
    // feature's factor, its drops, and the hooks the features give for a creature's spawn.
    public partial class Plugin
    {
        // On a creature: who set its level. 0 = nobody yet; 1 = rolled by the day or night odds,
        // 2 = rolled as a raider (both rolled again when the star settings change); 3 = set by
        // the mod's own code, which is kept.
        private const string ZdoRolled = "quaveto_starsRolled";

        // The creatures that wake while SpawnSystem.Spawn runs; null outside it.
        private static List<GameObject> _spawned;

        // Vanilla, or no settings yet, leaves creature levels to the game.
        internal static bool StarsEnabled() => StarTiers.Enabled;

        // Sets a creature's level (stars + 1), marks it so it is never rolled again, and sets up
        // its max health anew, keeping its share of health.
        internal static void SetRolledLevel(Character character, int level) => SetLevel(character, level, 3);

        // A Beastmaster's beast: its level is not held to TamedMaxStars.
        internal static void SetBeastLevel(Character character, int level) => SetLevel(character, level, 3);

        // A creature put into the world at night by the mod: the night odds, once.
        internal static void ApplyNightStarsFromObject(GameObject go) => RollOnce(FindCharacter(go), true, false);

        // A creature's damage multiplier: its stars and every feature's factor; 1 for players.
        internal static float CreatureDamageFactor(Character character)
        {
            if (character == null || character.IsPlayer()) return 1f;
            // With the stars off, or for a boss minion, the game's own level damage stands.
            float stars = Scaled(character) ? BeastTaming.DamageStars(character, StarTiers.DamageFactor(IsBoss(character), character.GetLevel())) : 1f;
            return stars * StarTiers.PresetDamageFactor(character) * BiomeSettings.DamageFactor(character) * Multiplayer.DamageFactor(character)
                * BossTuning.DamageFactor(character) * WorldGrowth.DamageFactor(character) * Affixes.WarlordDamage(character)
                * Chieftains.DamageFactor(character) * SpecialRaids.DamageFactor(character) * Fortress.MiniBossDamage(character)
                * BeastTaming.BoostFactor(character) * BeastTaming.SummonShare(character, false);
        }

        // A creature's max health over its stars' health: every feature's factor.
        private static float CreatureHealthFactor(Character character)
        {
            return StarTiers.PresetHealthFactor(character) * BiomeSettings.HealthFactor(character) * Multiplayer.HealthFactor(character)
                * BossTuning.HealthFactor(character) * WorldGrowth.HealthFactor(character) * Affixes.HealthFactor(character)
                * Chieftains.HealthFactor(character) * SpecialRaids.HealthFactor(character) * Fortress.MiniBossHealth(character)
                * BeastTaming.BoostFactor(character) * BeastTaming.SummonShare(character, true);
        }

        // The stars set health and damage with a preset on; boss minions keep the game's.
        private static bool Scaled(Character character) => StarsEnabled() && !StarTiers.IsMinion(GetPrefabName(character.gameObject));

        // Who rolls stars: creatures in the wild with a preset on, bosses when BossStars is on; never
        // players, tamed creatures, boss minions or a fortress mark's creature with fixed stars.
        private static bool Rolls(Character character) =>
            StarsEnabled() && character != null && !character.IsPlayer() && !character.IsTamed()
            && (!IsBoss(character) || StarTiers.BossStarsEnabled) && !StarTiers.IsMinion(GetPrefabName(character.gameObject))
            && !Fortress.HasFixedStars(character);

        // A boss gets the preset's boss stars, a raider the raid's stars, any other the day or night odds.
        private static int RollLevel(Character character, bool night, bool raid)
        {
            if (IsBoss(character)) return StarTiers.BossStars() + 1;
            int rolled = StarTiers.RollStars(night) + 1;
            return raid ? Raids.RaidLevel(rolled) : rolled;
        }

        private static ZDO OwnedZdo(Character character)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        // The owner rolls once in the creature's life, with the server's settings.
        private static void RollOnce(Character character, bool night, bool raid)
        {
            ZDO zdo = OwnedZdo(character);
            if (zdo == null || zdo.GetInt(ZdoRolled, 0) != 0 || !Rolls(character) || !ServerConfigReady()) return;
            SetLevel(character, RollLevel(character, night, raid), raid ? 2 : 1);
        }

        private static void SetLevel(Character character, int level, int mark)
        {
            if (character == null) return;
            character.SetLevel(Mathf.Clamp(level, 1, StarTiers.MaxLevel));
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.GetZDO().Set(ZdoRolled, mark);
            BeastTaming.ResetMaxHealth(character);
        }

        // StarTiers.Changed: the loaded creatures this peer owns roll again (those the mod set keep
        // their level) and all of them take the new health.
        private static void RerollLoaded()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZDO zdo = character != null && !character.IsPlayer() && !character.IsDead() ? OwnedZdo(character) : null;
                if (zdo == null) continue;
                int mark = zdo.GetInt(ZdoRolled, 0);
                if (mark < 3 && Rolls(character) && ServerConfigReady())
                    SetLevel(character, RollLevel(character, EnvMan.IsNight(), mark == 2), mark == 2 ? 2 : 1);
                else
                    BeastTaming.ResetMaxHealth(character);
            }
        }

        // Called once from Awake, after the settings are bound.
        private static void RegisterStars()
        {
            StarTiers.Changed -= RerollLoaded;
            StarTiers.Changed += RerollLoaded;
        }

        // One creature the world's spawner made: its raid mark, stars and affix, the raid biome's
        // health, and a special raid's mini-bosses.
        private static void Spawned(GameObject go, bool eventSpawner)
        {
            Raids.MarkRaidCreature(go);
            RollOnce(FindCharacter(go), EnvMan.IsNight(), Raids.SpawningRaid);
            Affixes.Spawned(go, eventSpawner);
            BiomeSettings.Spawned(go);
            SpecialRaids.RaidSpawned(go);
        }

        // Which drops the loot factor multiplies: never trophies; all others of a boss; of a
        // creature those the game counts by level, and with ScaleFixedDrops the sure ones too.
        private static bool Multiplied(CharacterDrop drops, GameObject prefab, bool boss)
        {
            if (prefab == null || prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase)) return false;
            if (boss) return true;
            CharacterDrop.Drop drop = drops.m_drops.Find(d => d.m_prefab == prefab);
            return drop != null && (drop.m_levelMultiplier || StarsEnabled() && StarTiers.ScaleFixedDrops && drop.m_chance >= 1f);
        }

        // The stars over a creature's health bar: the place within its color as the count, the
        // color by StarTag. The game's row of two gets three more stars, copied once before any is tinted.
        private static void ShowStars(Character character, Component one, Component row)
        {
            int stars = StarTiers.Stars(character.GetLevel()), shown = StarTiers.ShownStars(stars), tier = StarTiers.ColorTier(stars);
            one.gameObject.SetActive(shown == 1);
            row.gameObject.SetActive(shown > 1);
            StarTag.Of(one).SetTier(tier);
            Transform line = row.transform;
            while (line.childCount >= 2 && line.childCount < StarTiers.StarsPerColor)
            {
                RectTransform last = (RectTransform)line.GetChild(line.childCount - 1), before = (RectTransform)line.GetChild(line.childCount - 2);
                RectTransform copy = (RectTransform)UnityEngine.Object.Instantiate(last.gameObject, line).transform;
                copy.anchoredPosition = last.anchoredPosition * 2f - before.anchoredPosition;
            }
            for (int i = 0; i < line.childCount; i++)
            {
                line.GetChild(i).gameObject.SetActive(i < shown);
                StarTag.Of(line.GetChild(i)).SetTier(tier);
            }
        }

        // Max health: the kind's health by its stars, times every feature's factor; tamed ones capped.
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static class MaxHealthPatch
        {
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer()) return;
                float health = Scaled(__instance)
                    ? __instance.m_health * BeastTaming.HealthStars(__instance, StarTiers.HealthMultiplier(IsBoss(__instance), __instance.GetLevel()))
                    : __instance.GetMaxHealth();
                __instance.SetMaxHealth(health * CreatureHealthFactor(__instance));
                BeastTaming.CapTamedHealth(__instance);
            }
        }

        // A creature's own swing carries its damage factor; the mod's own hits scale theirs themselves.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class AttackPatch
        {
            private static void Postfix(Attack __instance, bool __result)
            {
                if (__result && __instance.m_character != null && !__instance.m_character.IsPlayer())
                    __instance.m_damageMultiplier *= CreatureDamageFactor(__instance.m_character);
            }
        }

        // Loot: the stars' (or a boss's) multiplier times the features' loot factors, then the
        // features' own extra drops, which are never multiplied.
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class DropPatch
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                Character character = __instance.m_character != null ? __instance.m_character : __instance.GetComponent<Character>();
                if (character == null || __result == null || character.IsPlayer()) return;
                bool boss = IsBoss(character);
                int level = character.GetLevel();
                // MaxLootMultiplier caps a creature's total; a boss has its own multiplier.
                float factor = boss ? StarTiers.BossLootMultiplierValue * BossTuning.LootFactor(character)
                    : Mathf.Min((StarsEnabled() ? StarTiers.LootMultiplier(level) : 1f) * BiomeSettings.LootFactor(character)
                        * BossTuning.LootFactor(character) * Affixes.LootFactor(character), StarTiers.MaxLootMultiplier?.Value ?? 10f);
                // Summons and summoned copies drop nothing.
                if (factor <= 0f)
                {
                    __result.Clear();
                    return;
                }
                for (int i = 0; i < __result.Count && !Mathf.Approximately(factor, 1f); i++)
                    if (Multiplied(__instance, __result[i].Key, boss))
                        __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, Math.Max(1, StarTiers.RandomRound(__result[i].Value * factor)));
                // The boss lists go by the prefab's name; a creature's idol needs stars.
                StarTiers.AddBossIdols(character, __result);
                GemDrops.AddBossGems(character, __result);
                if (!boss && StarsEnabled() && !character.IsTamed())
                    StarTiers.AddMobIdol(character, level, __result);
                BossGear.AddDrops(character, __result);
                Chieftains.AddDrops(character, __result);
                MistLoot.AddDrops(character, level, __result);
                GolemSilver.AddDrops(character, level, __result);
            }
        }

        // Creatures that appear in other ways (spawners, nests, locations, commands) roll at their
        // start. Humanoid runs its own Start, so both are patched.
        [HarmonyPatch]
        private static class StartPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "Start");
                yield return AccessTools.Method(typeof(Humanoid), "Start");
            }

            private static void Postfix(Character __instance) => RollOnce(__instance, EnvMan.IsNight(), false);
        }

        // The world's spawner: the creatures it makes are collected as they wake and get their
        // spawn hooks once the game has set them up, while the raid flag still holds.
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class SpawnPatch
        {
            private static void Prefix(out List<GameObject> __state)
            {
                __state = _spawned;
                _spawned = new List<GameObject>();
            }

            private static void Postfix(bool eventSpawner)
            {
                // Creatures made by the hooks themselves (a special raid's bosses) are not collected.
                List<GameObject> spawned = _spawned;
                _spawned = null;
                foreach (GameObject go in spawned ?? new List<GameObject>())
                    if (go != null) Spawned(go, eventSpawner);
            }

            private static void Finalizer(List<GameObject> __state) => _spawned = __state;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Character __instance) => _spawned?.Add(__instance.gameObject);
        }

        // The world's spawning in each biome: [Biomes.<biome>] SpawnPercent, and outside the
        // Meadows WorldGrowth's growth; how many at once and how often. Raids are left alone.
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        private static class SpawnRatePatch
        {
            private static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out List<(SpawnSystem.SpawnData, int, float)> __state)
            {
                __state = null;
                if (eventSpawners || spawners == null) return;
                Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(__instance.transform.position) : Heightmap.Biome.None;
                float factor = BiomeSettings.SpawnPercent(biome) / 100f * (biome == Heightmap.Biome.Meadows ? 1f : WorldGrowth.SpawnGrowth);
                if (Mathf.Approximately(factor, 1f)) return;
                __state = new List<(SpawnSystem.SpawnData, int, float)>();
                foreach (SpawnSystem.SpawnData spawn in spawners)
                {
                    __state.Add((spawn, spawn.m_maxSpawned, spawn.m_spawnInterval));
                    spawn.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(spawn.m_maxSpawned * factor));
                    spawn.m_spawnInterval /= factor;
                }
            }

            // The game's numbers come back after each pass, so the factor never compounds.
            private static void Finalizer(List<(SpawnSystem.SpawnData, int, float)> __state)
            {
                foreach (var (spawn, max, interval) in __state ?? new List<(SpawnSystem.SpawnData, int, float)>())
                {
                    spawn.m_maxSpawned = max;
                    spawn.m_spawnInterval = interval;
                }
            }
        }

        // Taming a stronger creature lowers it to TamedMaxStars.
        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        private static class TamedPatch
        {
            private static void Prefix(Character __instance, out bool __state) => __state = __instance.IsTamed();

            private static void Postfix(Character __instance, bool tamed, bool __state)
            {
                int level = StarTiers.ClampTamedLevel(__instance.GetLevel());
                if (tamed && !__state && StarsEnabled() && level < __instance.GetLevel() && OwnedZdo(__instance) != null)
                    SetRolledLevel(__instance, level);
            }
        }

        // The star-tier look of the stars over the health bars.
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static class StarLookPatch
        {
            private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
            private static readonly Type HudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
            private static readonly FieldInfo HudCharacter = AccessTools.Field(HudData, "m_character");
            private static readonly FieldInfo Level2 = AccessTools.Field(HudData, "m_level2");
            private static readonly FieldInfo Level3 = AccessTools.Field(HudData, "m_level3");

            // Without these fields the game's own stars stay.
            private static bool Prepare() => Huds != null && HudCharacter != null && Level2 != null && Level3 != null;

            private static void Postfix(EnemyHud __instance)
            {
                if (!StarsEnabled() || !(Huds.GetValue(__instance) is IDictionary huds)) return;
                foreach (object hud in huds.Values)
                    if (HudCharacter.GetValue(hud) is Character character && character != null && Level2.GetValue(hud) is Component one && one != null
                        && Level3.GetValue(hud) is Component row && row != null)
                        ShowStars(character, one, row);
            }
        }
    }
}
