/*
 * Adds Gems of the Aesir to boss loot and, now and then, to vanilla treasure chests. Both paths
 * pick the gem through RandomGem, which draws uniformly from the gem prefabs that Gems reports as
 * in play. Bind creates a synced switch, one chance list per boss in Defaults, and a chest chance.
 * AddBossGems looks a boss up by prefab name and rolls each parsed chance on its own, while a
 * Harmony postfix on Container.AddDefaultItems handles the chests.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace QUAVETO
{
    // Bosses drop Gems of the Aesir, a roll per gem with its chance, "100, 30, 10" meaning one always,
    // a second with 30%, a third with 10%. Vanilla treasure chests also hold one now and then.
    internal static class GemDrops
    {
        private const string Section = "BossGems";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _chestChance;

        /// <summary>
        /// Each entry gives the boss prefab name used as the config key, its English and Russian
        /// names for the description, and a value handed to Shared.Retune.
        /// </summary>
        private static readonly (string id, string en, string ru, string layers)[] Defaults = new[]
        {
            ("Eikthyr", "Eikthyr", "Эйктюр", "1:30"),
            ("gd_king", "the Elder", "Древний", "1:40"),
            ("Bonemass", "Bonemass", "Масса костей", "1:50"),
            ("Dragon", "Moder", "Модер", "1:60"),
            ("GoblinKing", "Yagluth", "Яглут", "1:75"),
            ("SeekerQueen", "the Queen", "Королева", "1:100"),
            ("Fader", "Fader", "Фейдер", "2:100"),
            ("FrozenKing_p3", "the Deep North king", "король Глубокого Севера", "2:100"),
        };

        /// <summary>
        /// Case-insensitive, so prefab names match whatever case they arrive in.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> ByBoss = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, bosses drop Gems of the Aesir as loot with the chances below (any gem at random). The loot multipliers never change it. The server value wins. RU: Если true, боссы роняют Самоцветы асов как лут с шансами ниже (любой самоцвет наугад). Множители лута на это не влияют. Решает сервер.",
                synced: true, order: 0);
            int order = 1;
            for (int index = 0; index < Defaults.Length; index++)
            {
                (string id, string en, string ru, string layers) meta = Defaults[index];
                // The order counter starts at 1, so the boss entries follow Enabled in the list.
                ByBoss[meta.id] = ConfigCategories.BindConfig(config, Section, meta.id, DefaultFor(index),
                    "EN: Gems " + meta.en + " drops: a chance in percent for each gem, comma-separated, each rolled on its own. \"100, 30, 10\" = one always, a second with 30%, a third with 10%. Empty = none. RU: Самоцветы с босса «" + meta.ru + "»: шанс в процентах для каждого самоцвета через запятую, каждый бросается отдельно. «100, 30, 10» — один всегда, второй с шансом 30%, третий с шансом 10%. Пусто — нет.",
                    synced: true, order: order++);
                Shared.Retune(ByBoss[meta.id], meta.layers);
            }
            _chestChance = ConfigCategories.BindConfig(config, "Gems", "VanillaChestChancePercent", 5f,
                "EN: Chance, %, that a vanilla treasure chest of the world (crypts, caves, sunken crypts, towers, villages...) also holds one Gem of the Aesir each time it fills, refills too. 0 = never. Fortress chests have their own settings ([Fortress]). The server value wins. RU: Шанс (%), что в ванильном сундуке мира (склепы, пещеры, затонувшие склепы, башни, деревни...) при каждом заполнении, и при обновлении тоже, есть ещё и один Самоцвет асов. 0 — никогда. У сундуков крепостей свои настройки ([Fortress]). Решает сервер.",
                synced: true, order: 200, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        }

        private static string DefaultFor(int index)
        {
            // Later bosses get higher defaults: index 0 gives "100, 30, 10", index 3 "100, 60,
            // 25", and index 7 "100, 100, 45".
            return "100, " + Mathf.Min(100, 30 + 10 * index) + ", " + Mathf.Min(100, 10 + 5 * index);
        }

        internal static GameObject RandomGem()
        {
            List<GameObject> gems = new List<GameObject>();
            foreach (Gems.Gem gem in Gems.All)
            {
                GameObject prefab = Gems.PrefabOf(gem);
                // A gem counts only if its prefab exists, carries an ItemDrop and Gems.InPlay
                // accepts it; with no candidates the result is null and callers add nothing.
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null && Gems.InPlay(gem))
                {
                    gems.Add(prefab);
                }
            }
            return gems.Count > 0 ? gems[UnityEngine.Random.Range(0, gems.Count)] : null;
        }

        internal static void AddBossGems(Character character, List<KeyValuePair<GameObject, int>> result)
        {
            // An unbound _enabled counts as on; bosses not in Defaults get nothing.
            if (!Gems.Enabled || _enabled != null && !_enabled.Value || !ByBoss.TryGetValue(Plugin.GetPrefabName(character.gameObject), out ConfigEntry<string> raw))
            {
                return;
            }
            foreach (float chance in Chances(raw.Value))
            {
                // A roll succeeds when Random.value times 100 is below the chance, so 30 succeeds
                // about 30% of the time.
                if (UnityEngine.Random.value * 100f >= chance)
                {
                    continue;
                }
                // Each success draws its own gem, so one boss can drop the same gem twice.
                GameObject gem = RandomGem();
                if (gem != null)
                {
                    result.Add(new KeyValuePair<GameObject, int>(gem, 1));
                }
            }
        }

        // "100, 30, 10" is the chances themselves, each rolled on its own; the old "2:30" form
        // (up to 20 copies of one chance) still reads, its copies rolling independently too.
        private static List<float> Chances(string raw)
        {
            List<float> chances = new List<float>();
            string text = (raw ?? string.Empty).Trim();
            // The colon check comes first. "2:30" gives two chances of 30, and "2:30,5" reads its
            // chance as 30.5. Copies are clamped to 0 through 20, and any failed parse yields an
            // empty list.
            if (text.Contains(":"))
            {
                string[] part = text.Split(':');
                if (int.TryParse(part[0].Trim(), out int copies) && part.Length > 1 && float.TryParse(part[1].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float chance))
                {
                    for (int copy = 0; copy < Mathf.Clamp(copies, 0, 20); copy++)
                    {
                        chances.Add(chance);
                    }
                }
                return chances;
            }
            foreach (string part in text.Split(','))
            {
                // At most 20 entries; unparseable, zero and negative values are dropped, and
                // values above 100 become 100. "100, 30, abc, 0, 150" gives 100, 30, 100.
                if (chances.Count < 20 && float.TryParse(part.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float chance) && chance > 0f)
                {
                    chances.Add(Mathf.Min(100f, chance));
                }
            }
            return chances;
        }

        // One roll per vanilla treasure chest each time it fills.
        [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
        private static class ChestPatch
        {
            /// <summary>
            /// Low priority runs this postfix after normal-priority postfixes on the same method.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Container __instance)
            {
                try
                {
                    // Only containers whose name starts with "TreasureChest" qualify; the chance
                    // defaults to 5 before Bind and is clamped to 0 through 100.
                    if (!Gems.Enabled || __instance == null || !__instance.name.StartsWith("TreasureChest", StringComparison.Ordinal) || UnityEngine.Random.value * 100f >= Mathf.Clamp(_chestChance?.Value ?? 5f, 0f, 100f))
                    {
                        return;
                    }
                    GameObject gem = RandomGem();
                    if (gem == null)
                    {
                        return;
                    }
                    // The item data is cloned so the prefab's own data is untouched; the drop
                    // prefab and a stack of one are set before it goes into the chest. Any
                    // exception is only logged, so the chest still fills.
                    ItemDrop.ItemData data = gem.GetComponent<ItemDrop>().m_itemData.Clone();
                    data.m_dropPrefab = gem;
                    data.m_stack = 1;
                    __instance.GetInventory().AddItem(data);
                }
                catch (Exception ex)
                {
                    Shared.Log.LogWarning("QUAVETO: a gem for a vanilla chest failed: " + ex.Message);
                }
            }
        }
    }
}
