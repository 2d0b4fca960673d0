/*
 * Sets off creature ambushes near a loaded pack beast, read from the local player's Update. Bind
 * registers the settings. A Harmony postfix on Player.Update wakes once per CheckSeconds and goes
 * through a chain of early exits: the ambush cooldown, the player's state, the heaviest owned pack
 * within 15 units against MinWeight, the biome's creature list and camp areas. It then rolls a
 * chance scaled by weight, spawns creatures on a ring around the player with FindSpot and sets
 * them hunting. Check and cooldown timers are static Time.time stamps shared by every call.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    // A loaded Pack Saddle draws ambushes on the road: next to an owned beast whose pack holds at least MinWeight, away from bases and fires and outside the Meadows, creatures of the biome may come out and hunt the player. Checked for the own player only; on by default.
    internal static class PackAmbush
    {
        private const string Section = "PackAmbush";
        /// <summary>
        /// Radius in world units between the player and a pack holder; PackWeight compares squared
        /// distances, so the limit is 225.
        /// </summary>
        private const float NearPack = 15f;
        /// <summary>
        /// Flag union given to EffectArea.IsPointInsideArea with a 10-unit radius, both for the
        /// player's position and for each spawn spot.
        /// </summary>
        private const EffectArea.Type CampAreas = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.PlayerBase;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _minWeight;
        private static ConfigEntry<float> _referenceWeight;
        private static ConfigEntry<float> _chance;
        private static ConfigEntry<float> _check;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<int> _minCount;
        private static ConfigEntry<int> _maxCount;
        /// <summary>
        /// Delegate to MonsterAI.SetTarget(Character) found by reflection; the call site invokes it
        /// with ?. so a missing method only skips setting the target.
        /// </summary>
        private static readonly Action<MonsterAI, Character> SetTarget = Shared.BindMethod<Action<MonsterAI, Character>>(
            AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) }));
        /// <summary>
        /// Parsed Creatures setting keyed by biome, rebuilt by CreaturesOf whenever the setting
        /// text differs from _creaturesParsed.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string[]> ByBiome = new Dictionary<Heightmap.Biome, string[]>();
        private static ConfigEntry<string> _creatures;
        private static string _creaturesParsed;
        /// <summary>
        /// Time.time before which the postfix does nothing; moved forward at every check.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Time.time until which checks run but never spawn, set only after an ambush that spawned
        /// at least one creature.
        /// </summary>
        private static float _quietUntil;

        /// <summary>
        /// False until Bind has run, so the patch stays idle before configuration.
        /// </summary>
        private static bool Enabled => _enabled != null && _enabled.Value;

        internal static void Bind(ConfigFile config)
        {
            // Incremented after each binding to give the entries their display order.
            int order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, a loaded Pack Saddle draws ambushes on the road: next to a beast whose pack holds at least MinWeight, away from bases and outside the Meadows, creatures of the biome may come out and hunt you. The server value wins. " +
                "RU: Если true, гружёный вьюк привлекает засады в пути: рядом со зверем, во вьюке которого не меньше MinWeight, вдали от баз и вне Лугов могут выйти мобы биома и начать охоту на вас. Решает сервер.", order: order++);
            _minWeight = ConfigCategories.BindConfig(config, Section, "MinWeight", 150f,
                "EN: Weight in the pack from which ambushes can come. " +
                "RU: С какого веса во вьюке могут быть засады.",
                order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 5000f));
            _referenceWeight = ConfigCategories.BindConfig(config, Section, "ReferenceWeight", 300f,
                "EN: Pack weight at which the chance is ChancePercent; heavier gives more, up to twice. " +
                "RU: При каком весе вьюка шанс равен ChancePercent; тяжелее — больше, не более чем вдвое.",
                order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 5000f));
            _chance = ConfigCategories.BindConfig(config, Section, "ChancePercent", 10f,
                "EN: Chance of an ambush at each check at ReferenceWeight. " +
                "RU: Шанс засады при каждой проверке при весе ReferenceWeight.",
                order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            _check = ConfigCategories.BindConfig(config, Section, "CheckSeconds", 60f,
                "EN: Seconds between two checks. " +
                "RU: Секунд между двумя проверками.",
                order: order++, acceptableValues: new AcceptableValueRange<float>(10f, 3600f));
            _cooldown = ConfigCategories.BindConfig(config, Section, "CooldownMinutes", 10f,
                "EN: Minutes without ambushes after one. " +
                "RU: Сколько минут после засады новых не будет.",
                order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 600f));
            _minCount = ConfigCategories.BindConfig(config, Section, "MinCount", 2,
                "EN: Fewest creatures of an ambush. " +
                "RU: Наименьшее число мобов в засаде.",
                order: order++, acceptableValues: new AcceptableValueRange<int>(1, 20));
            _maxCount = ConfigCategories.BindConfig(config, Section, "MaxCount", 4,
                "EN: Most creatures of an ambush. " +
                "RU: Наибольшее число мобов в засаде.",
                order: order++, acceptableValues: new AcceptableValueRange<int>(1, 20));
            // The trailing "Ocean: " parses to an empty array, which the check treats like a
            // missing biome.
            _creatures = ConfigCategories.BindConfig(config, Section, "Creatures",
                "BlackForest: Greydwarf|Greydwarf_Elite|Greydwarf_Shaman, Swamp: Draugr|Draugr_Elite|Skeleton_Poison, Mountain: Wolf|Fenring|Ulv, Plains: Goblin|GoblinArcher|GoblinBrute, Mistlands: Seeker|SeekerBrute, AshLands: Charred_Melee|Charred_Archer|Charred_Mage, DeepNorth: JotunWitch|Barka, Ocean: ",
                "EN: Who comes out in each biome: Biome: prefab|prefab, comma between biomes; a biome missing or empty has no ambushes. " +
                "RU: Кто выходит в каждом биоме: Биом: префаб|префаб, биомы через запятую; без биома или пусто — засад там нет.",
                order: order++);
        }

        /// <summary>
        /// Parses text such as "Swamp: Draugr|Draugr_Elite, Mountain: Wolf" into Swamp → [Draugr,
        /// Draugr_Elite] and Mountain → [Wolf]. The biome name is matched without case. Parts with
        /// no colon, with the colon first or with an unknown biome are skipped. A later part for
        /// the same biome replaces an earlier one, and blank names are dropped. It returns null for
        /// a biome that is not listed.
        /// </summary>
        private static string[] CreaturesOf(Heightmap.Biome biome)
        {
            string text = _creatures?.Value ?? "";
            if (text != _creaturesParsed)
            {
                _creaturesParsed = text;
                ByBiome.Clear();
                foreach (string part in text.Split(','))
                {
                    int split = part.IndexOf(':');
                    if (split > 0 && Enum.TryParse(part.Substring(0, split).Trim(), true, out Heightmap.Biome b))
                    {
                        List<string> list = new List<string>();
                        foreach (string pr in part.Substring(split + 1).Split('|'))
                        {
                            if (pr.Trim().Length > 0) { list.Add(pr.Trim()); }
                        }
                        ByBiome[b] = list.ToArray();
                    }
                }
            }
            return ByBiome.TryGetValue(biome, out string[] creatures) ? creatures : null;
        }

        /// <summary>
        /// Returns the largest Weight among pack holders within NearPack of the player that are
        /// alive, whose network view is valid and owned here, and whose Has is true. With none it
        /// returns 0, which is always below the MinWeight floor of 1.
        /// </summary>
        private static float PackWeight(Player player)
        {
            float max = 0f;
            Vector3 pos = player.transform.position;
            foreach (LoxPackHolder holder in LoxPackHolder.ByCharacter.Values)
            {
                if (holder != null && holder.Character != null && !holder.Character.IsDead() && holder.View != null && holder.View.IsValid() && holder.View.IsOwner() && holder.Has
                    && (holder.transform.position - pos).sqrMagnitude <= NearPack * NearPack)
                {
                    max = Mathf.Max(max, holder.Weight);
                }
            }
            return max;
        }

        /// <summary>
        /// Tries up to 12 random directions at 30 to 45 units from the player. It drops spots with
        /// no solid ground, spots below half a unit above water level and spots within 10 units of
        /// a camp area, and returns null when all tries fail.
        /// </summary>
        private static Vector3? FindSpot(Vector3 player)
        {
            for (int i = 0; i < 12; i++)
            {
                Vector2 around = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 spot = player + new Vector3(around.x, 0f, around.y) * UnityEngine.Random.Range(30f, 45f);
                // The ground height replaces the player's y, so creatures stand on the terrain at
                // the spot rather than at the player's height.
                if (!ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000) || height < ZoneSystem.instance.m_waterLevel + 0.5f)
                {
                    continue;
                }
                spot.y = height;
                if (EffectArea.IsPointInsideArea(spot, CampAreas, 10f) == null)
                {
                    return spot;
                }
            }
            return null;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class CheckPatch
        {
            /// <summary>
            /// Runs after every Player.Update for every player, so the first condition keeps the
            /// work to the local player once per interval.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Enabled || Time.time < _nextCheck)
                {
                    return;
                }
                // The next check is scheduled before any other test, so a skipped check (cooldown,
                // low weight, Meadows) still waits a full interval. 60 is the fallback when the
                // setting is unbound.
                _nextCheck = Time.time + Mathf.Clamp(_check?.Value ?? 60f, 10f, 3600f);
                if (Time.time < _quietUntil || __instance.IsDead() || __instance.InInterior() || ZoneSystem.instance == null || ZNetScene.instance == null)
                {
                    return;
                }
                float weight = PackWeight(__instance);
                float from = Mathf.Max(1f, _minWeight?.Value ?? 150f);
                if (weight < from)
                {
                    return;
                }
                Vector3 player = __instance.transform.position;
                Heightmap.Biome biome = Heightmap.FindBiome(player);
                // Meadows never gets ambushes, whatever the Creatures setting says.
                string[] creatures = biome == Heightmap.Biome.Meadows ? null : CreaturesOf(biome);
                if (creatures == null || creatures.Length == 0 || EffectArea.IsPointInsideArea(player, CampAreas, 10f) != null)
                {
                    return;
                }
                // Weight over ReferenceWeight, capped at 2. With ChancePercent 10 and
                // ReferenceWeight 300, a pack of 150 gives 5%, 450 gives 15% and 900 is capped at
                // 20%.
                float scale = Mathf.Min(2f, weight / Mathf.Max(1f, _referenceWeight?.Value ?? 300f));
                if (UnityEngine.Random.value * 100f >= Mathf.Max(0f, _chance?.Value ?? 10f) * scale)
                {
                    return;
                }
                int minCount = Mathf.Max(1, _minCount?.Value ?? 2);
                // Integer Random.Range excludes its upper bound, hence the +1. With MinCount 2 and
                // MaxCount 4 it picks 2, 3 or 4. A MaxCount below MinCount is raised to it, so 2
                // and 1 always give 2.
                int count = UnityEngine.Random.Range(minCount, Mathf.Max(minCount, _maxCount?.Value ?? 4) + 1);
                int spawned = 0;
                for (int i = 0; i < count; i++)
                {
                    // Each creature is drawn separately, so one ambush can mix kinds. An unknown
                    // prefab, or one without a Character, is skipped and not counted.
                    GameObject prefab = ZNetScene.instance.GetPrefab(creatures[UnityEngine.Random.Range(0, creatures.Length)]);
                    Vector3? spot = prefab != null && prefab.GetComponent<Character>() != null ? FindSpot(player) : null;
                    if (!spot.HasValue)
                    {
                        continue;
                    }
                    // Flattened direction toward the player, so the creature spawns facing them.
                    // LookRotation is used only when that vector is not near zero.
                    Vector3 away = player - spot.Value;
                    away.y = 0f;
                    GameObject monster = UnityEngine.Object.Instantiate(prefab, spot.Value,
                        away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity);
                    Plugin.ApplyNightStarsFromObject(monster);
                    Character character = monster.GetComponent<Character>();
                    // Only creatures driven by MonsterAI are set to hunt, targeted at this player
                    // and alerted; others spawn without a target.
                    if (character != null && character.GetBaseAI() is MonsterAI ai)
                    {
                        ai.SetHuntPlayer(true);
                        SetTarget?.Invoke(ai, __instance);
                        ai.Alert();
                    }
                    spawned++;
                }
                // The cooldown and the message need at least one spawn; CooldownMinutes 10 gives
                // 600 seconds of quiet.
                if (spawned > 0)
                {
                    _quietUntil = Time.time + Mathf.Max(0f, _cooldown?.Value ?? 10f) * 60f;
                    __instance.Message(MessageHud.MessageType.Center, Levels.L("Your loaded pack drew an ambush!", "Гружёный вьюк привлёк засаду!"));
                }
            }
        }
    }
}
