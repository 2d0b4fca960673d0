/*
 * Turns creature levels into stars, 0 to 15 in three colors of five, and rolls those stars from
 * the chosen difficulty preset's weighted day or night odds. It also derives health, damage and
 * loot multipliers from the star count, and moves raid and boss stars from one preset's range to
 * another's. Bind creates every config entry and fills the static preset table. It hooks
 * SettingChanged so that edits clear the lazily built caches and raise the Changed event. When the
 * [Balance] PresetsFollow setting holds, odds and per-star rates are read from the reference
 * preset and mapped onto the current preset's stars, and StrengthFactor rescales the result by the
 * preset's StrengthPercent. Idol drops for creatures and bosses are added to a caller's loot list,
 * and the star sprite is recolored and cached per color tier.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using static Heightmap;

namespace QUAVETO
{
    // The difficulty presets, mildest first; the names are the values of [Difficulty] Preset.
    internal enum DifficultyPreset { Vanilla, Easy, Normal, Hard, Unthinkable }

    // Star based difficulty. Vanilla leaves creature levels to the game (its own 0-2 stars and the world setting for enemy levels).
    // Easy: yellow stars (0-5).
    // Normal: yellow 3 to red 3 (3-8).
    // Hard: red stars (6-10).
    // Unthinkable: purple stars (11-15).
    // Each preset keeps its own star range, day and night odds and boss stars in a section of its own;
    // only the preset chosen in Preset is used.
    internal static class StarTiers
    {
        /// <summary>
        /// Five stars make one color; ColorTier and ShownStars split a star count by this number.
        /// </summary>
        internal const int StarsPerColor = 5;
        /// <summary>
        /// Highest star count anywhere: 3 colors x 5 = 15. Every config range and clamp on stars
        /// uses it.
        /// </summary>
        internal const int MaxStars = 3 * StarsPerColor;
        /// <summary>
        /// A level is stars plus one (see Stars), so 15 stars is level 16.
        /// </summary>
        internal const int MaxLevel = MaxStars + 1;
        /// <summary>
        /// Idol tiers 0 to 7. The tier-share array has this length, and parsed tiers are clamped or
        /// rejected against it.
        /// </summary>
        internal const int IdolTiers = 8;

        /// <summary>
        /// The kinds PresetFactorOf tells apart by number: 0 a creature, 1 a boss, 2 a chieftain.
        /// </summary>
        internal enum Category { Mob = 0, Boss = 1, Chieftain = 2 }

        /// <summary>
        /// Filled by Bind with one entry per row of PresetDefaults. Vanilla has no row, so Current
        /// is null under Vanilla and the members fall back to 0 stars and factor 1.
        /// </summary>
        private static readonly Dictionary<DifficultyPreset, PresetEntries> Presets = new Dictionary<DifficultyPreset, PresetEntries>();
        /// <summary>
        /// One config line per boss prefab, looked up without regard to case by AddBossIdols.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> BossIdols = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The config entries of one Difficulty.&lt;Preset&gt; section.
        /// </summary>
        private sealed class PresetEntries
        {
            /// <summary>
            /// MaxStars here is the preset's entry and hides the class constant inside this type
            /// only. Code outside the type reads the constant.
            /// </summary>
            internal ConfigEntry<int> MinStars, MaxStars, BossStars;
            internal ConfigEntry<string> DayWeights, NightWeights;
            internal ConfigEntry<float> HealthPerStar, DamagePerStar, LootPerStar;
            internal ConfigEntry<int> RaidMinStars, RaidMaxStars;
            internal ConfigEntry<float> Strength;
            internal ConfigEntry<float> CreatureHealth, CreatureDamage, BossHealth, BossDamage, ChieftainHealth, ChieftainDamage;
        }

        /// <summary>
        /// Default rows per preset. A day or night weights string has one value per star from Min
        /// to Max: Easy 0-5 has six, Hard 6-10 has five.
        /// </summary>
        private static readonly (DifficultyPreset Preset, int Min, int Max, string Day, string Night, int BossStars, float Health)[] PresetDefaults =
        {
            (DifficultyPreset.Easy, 0, 5, "30, 25, 20, 12, 8, 5", "5, 8, 12, 20, 25, 30", 5, 1.0f), // yellows only
            (DifficultyPreset.Normal, 3, 8, "30, 25, 20, 12, 8, 5", "5, 8, 12, 20, 25, 30", 8, 0.6f), // yellow to red
            (DifficultyPreset.Hard, 6, 10, "35, 25, 20, 12, 8", "8, 12, 20, 25, 35", 10, 0.5f), // red only
            (DifficultyPreset.Unthinkable, 11, 15, "35, 25, 20, 12, 8", "8, 12, 20, 25, 35", 15, 0.4f), // purple only
        };

        /// <summary>
        /// Default tier:count idol lists, keyed by boss prefab name.
        /// </summary>
        private static readonly (string Boss, string Tiers)[] BossIdolDefaults =
        {
            ("Eikthyr", "0:5, 1:3"), ("gd_king", "1:5, 2:3"), ("Bonemass", "2:5, 3:3"), ("Dragon", "3:5, 4:3"),
            ("GoblinKing", "4:5, 5:3"), ("SeekerQueen", "5:5, 6:3"), ("Fader", "6:5, 7:3"), ("FrozenKing_p3", "7:5"),
        };

        internal static ConfigEntry<DifficultyPreset> Preset;
        internal static ConfigEntry<float> MaxLootMultiplier;
        internal static ConfigEntry<int> TamedMaxStars;
        private static ConfigEntry<bool> _scaleFixedDrops;
        /// <summary>
        /// Reads as true before Bind has created the entry.
        /// </summary>
        internal static bool ScaleFixedDrops => _scaleFixedDrops == null || _scaleFixedDrops.Value;
        internal static ConfigEntry<string> Minions;
        internal static ConfigEntry<float> BossHealthPerStar;
        internal static ConfigEntry<float> BossDamagePerStar;
        internal static ConfigEntry<float> BossLootMultiplier;
        private static ConfigEntry<bool> _bossStars;
        private static ConfigEntry<bool> _bossIdols;
        /// <summary>
        /// Reads as true before Bind. BossStars() itself does not consult this.
        /// </summary>
        internal static bool BossStarsEnabled => _bossStars == null || _bossStars.Value;

        /// <summary>
        /// Raised with no arguments whenever a watched entry changes (see Watch) or RaiseChanged is
        /// called.
        /// </summary>
        internal static event Action Changed;
        /// <summary>
        /// Binds every entry in this order: the global Difficulty and Bosses keys, the Idols and
        /// BossIdols sections, then one section per preset. After that it attaches the Changed and
        /// cache-reset handlers. Until it runs, every ConfigEntry field is null and the readers use
        /// their inline fallbacks.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Preset = ConfigCategories.BindConfig(config, "Difficulty", "Preset", DifficultyPreset.Easy,
                "EN: Difficulty preset. Vanilla: the mod does not touch creature levels at all (the game rolls its own 0-2 stars, the world setting for enemy levels applies). Easy: yellow 0-5 stars. Normal: yellow 3 to red 3. Hard: red 1-5. Unthinkable: purple 1-5. Each preset keeps its own star range, day and night odds and boss stars in its Difficulty.<Preset> section; only the chosen one is used. Changing it re-rolls loaded creatures at once. RU: Пресет сложности. Vanilla: мод не трогает уровни мобов (игра сама даёт 0-2 звезды, работает настройка мира «Уровни врагов»). Easy (Лёгкий): жёлтые 0-5. Normal (Нормальный): от жёлтой 3 до красной 3. Hard (Тяжёлый): красные 1-5. Unthinkable (Немыслимый): фиолетовые 1-5. У каждого пресета свой диапазон звёзд, шансы днём и ночью и звёзды боссов в секции Difficulty.<Пресет>; работает только выбранный. Смена пресета сразу перебрасывает загруженных мобов.",
                true, 1);
            MaxLootMultiplier = ConfigCategories.BindConfig(config, "Difficulty", "MaxLootMultiplier", 10f, "EN: Upper limit for the loot multiplier. RU: Потолок множителя лута.", true, 5, new AcceptableValueRange<float>(1f, 100f));
            // The cap is applied as a level of TamedMaxStars + 1 in ClampTamedLevel.
            TamedMaxStars = ConfigCategories.BindConfig(config, "Difficulty", "TamedMaxStars", 5,
                "EN: Most stars a tamed creature keeps. Taming a stronger one lowers it to this. 5 = yellow 5, 10 = red 5, 15 = no limit. RU: Сколько звёзд максимум остаётся у прирученного. Более сильный после приручения опускается до этого числа. 5 = жёлтая 5, 10 = красная 5, 15 = без ограничения.",
                true, 6, new AcceptableValueRange<int>(0, MaxStars));
            _scaleFixedDrops = ConfigCategories.BindConfig(config, "Difficulty", "ScaleFixedDrops", true,
                "EN: When true, loot the game never scales by level also follows the star loot multiplier: guaranteed drops (Abomination roots and guck, and the like) and loot mined from a creature's remains (the Deep North ice troll's frozen body). Chance-only rarities such as molds and keys keep their vanilla odds. Every scaled amount is base x the world's Resources x the star multiplier, rounded at random, at least 1. RU: Если true, лут, который игра не умножает уровнем, тоже растёт со звёздами: гарантированный лут (корни и слизь мерзости и похожее) и руда, добытая из останков (замёрзшее тело ледяного тролля Глубокого Севера). Редкости только по шансу (формы, ключи) остаются с ванильным шансом. Любое умножаемое количество = база x «Ресурсы» мира x множитель звёзд, со случайным округлением, не меньше 1.",
                true, 6);
            Minions = ConfigCategories.BindConfig(config, "Difficulty", "BossMinions", "TentaRoot, TentaRoot_wild, SeekerBrood, Charred_Melee_Fader, Charred_Archer_Fader, Charred_Twitcher_Summoned, BlobAspect, Skeleton_aspect, Aspect_*",
                "EN: Prefabs that keep vanilla levels: boss minions. Comma separated; a trailing * matches any ending. RU: Префабы, которые остаются с ванильным уровнем: свита боссов. Через запятую; * в конце — любое окончание.",
                true, 7);

            _bossStars = ConfigCategories.BindConfig(config, "Bosses", "StarsEnabled", true, "EN: When true, bosses get the preset's BossStars with their own health and damage per star. False keeps bosses at their vanilla level. RU: Если true, боссы получают BossStars из пресета со своими здоровьем и уроном за звезду. False оставляет боссов с ванильным уровнем.", true, 0);
            BossHealthPerStar = ConfigCategories.BindConfig(config, "Bosses", "HealthPerStar", 0.5f,
                "EN: Boss max health added per star. 0.5: red 5 (10 stars) has 6x health, purple 5 8.5x. RU: Прибавка здоровья босса за звезду. 0.5: красная 5 (10 звёзд) — 6x здоровья, фиолетовая 5 — 8.5x.",
                true, 1, new AcceptableValueRange<float>(0f, 10f));
            BossDamagePerStar = ConfigCategories.BindConfig(config, "Bosses", "DamagePerStar", 0.2f, "EN: Boss damage added per star. RU: Прибавка урона босса за звезду.", true, 2, new AcceptableValueRange<float>(0f, 5f));
            BossLootMultiplier = ConfigCategories.BindConfig(config, "Bosses", "LootMultiplier", 2f,
                "EN: Boss loot multiplier, together with the world's Resources setting: 3 hard antlers in a 0.5 world with 2 give 3 (3 x 0.5 x 2). Trophies are never multiplied. 1 = vanilla. RU: Множитель лута боссов, вместе с настройкой мира «Ресурсы»: 3 твёрдых рога в мире 0,5 при 2 дают 3 (3 x 0,5 x 2). Трофеи не умножаются. 1 = ваниль.",
                true, 3, new AcceptableValueRange<float>(1f, 20f));

            // A null _mobIdols is treated as enabled by AddMobIdol.
            _mobIdols = ConfigCategories.BindConfig(config, "Idols", "Enabled", true,
                "EN: When true, creatures with stars can drop Forge of Potential idols: the chance at the preset's highest star is ChanceByBiome for the biome's idol tier, and it falls with fewer stars by StarPower (2: half the top stars give a quarter of it). Works with any preset except Vanilla. RU: Если true, мобы со звёздами могут ронять идолы для Кузницы возможностей: шанс на высшей звезде пресета — ChanceByBiome для тира идола биома, а с меньшим числом звёзд он падает по StarPower (2: половина высших звёзд даёт четверть шанса). Работает с любым пресетом, кроме Vanilla.",
                true, 0);
            IdolTierByBiome = ConfigCategories.BindConfig(config, "Idols", "TierByBiome", "Meadows:0, BlackForest:1, Swamp:2, Mountain:3, Plains:4, Mistlands:5, AshLands:6, DeepNorth:7, Ocean:3",
                "EN: Which idol tier drops in each biome. 0 wood, 1 bronze, 2 iron, 3 silver, 4 black metal, 5 black marble, 6 flametal, 7 bloodgold. Weapon or armor idol at even odds. A biome left out drops none. RU: Какой тир идола падает в каждом биоме. 0 дерево, 1 бронза, 2 железо, 3 серебро, 4 чёрный металл, 5 чёрный мрамор, 6 огнеметалл, 7 кровавое золото. Идол оружия или брони поровну. Биом, которого нет в списке, идолов не даёт.",
                true, 2);
            IdolChanceByBiome = ConfigCategories.BindConfig(config, "Idols", "ChanceByBiome", "40, 35, 30, 27, 25, 23, 21, 20",
                "EN: Percent chance that a creature with the preset's highest star count drops an idol, by the idol tier its biome gives (TierByBiome), comma-separated from tier 0: Meadows, Black Forest, Swamp, Mountains (and Ocean), Plains, Mistlands, Ashlands, Deep North. Fewer stars give less (StarPower). Weapon or armor idol at even odds. RU: Шанс в процентах, что моб с наибольшим числом звёзд пресета уронит идол, по тиру идола его биома (TierByBiome), через запятую с тира 0: Луга, Чёрный лес, Болото, Горы (и Океан), Равнины, Туманные земли, Пепельные земли, Глубокий Север. С меньшим числом звёзд меньше (StarPower). Идол оружия или брони поровну.",
                true, 3);
            IdolStarPower = ConfigCategories.BindConfig(config, "Idols", "StarPower", 2f,
                "EN: How fast the idol chance falls with fewer stars: chance = ChanceByBiome x (stars / the preset's highest stars) ^ StarPower. 1 = in step with the stars, 2 = much more at the top (Unthinkable, Meadows: red 2 = 8.7%, purple 1 = 21.5%, purple 5 = 40%). RU: Как быстро падает шанс идола с меньшим числом звёзд: шанс = ChanceByBiome x (звёзды / наибольшие звёзды пресета) ^ StarPower. 1 — ровно по звёздам, 2 — намного больше на вершине (Немыслимый, Луга: красная 2 = 8,7%, фиолетовая 1 = 21,5%, фиолетовая 5 = 40%).",
                true, 4, new AcceptableValueRange<float>(0f, 5f));
            Shared.Retune(IdolChanceByBiome, "35, 30, 25, 20, 15, 10, 7, 5");
            // Clears the parsed per-tier chances so that the next IdolChance call parses the new
            // text.
            IdolChanceByBiome.SettingChanged += (_, __) => _tierShares = null;
            _bossIdols = ConfigCategories.BindConfig(config, "BossIdols", "Enabled", true,
                "EN: When true, bosses drop the extra idols listed below. Independent of the preset. RU: Если true, боссы роняют доп. идолы из списка ниже. Не зависит от пресета.",
                true, 0);
            // One config key per boss in BossIdolDefaults, all in the BossIdols section.
            foreach ((string boss, string tiers) in BossIdolDefaults)
                BossIdols[boss] = ConfigCategories.BindConfig(config, "BossIdols", boss, tiers,
                    "EN: Extra idols dropped by this boss, as tier:count pairs. Count is per kind: 5 means 5 weapon and 5 armor idols. Empty = none. RU: Доп. идолы с этого босса парами тир:количество. Количество на каждый вид: 5 — это 5 идолов оружия и 5 брони. Пусто — нет.",
                    true, null);

            // The Health element of each default row is discarded here.
            foreach ((DifficultyPreset preset, int tMin, int tMax, string tDay, string tNight, int tBoss, float _) in PresetDefaults)
            {
                // For example "Difficulty.Hard".
                string section = "Difficulty." + preset;
                // RaidMinStars defaults to Max(1, top - 2): Easy 3, Normal 6, Hard 8, Unthinkable
                // 13. StrengthPercent defaults to 50 for Easy, 65 for Normal, 85 for Hard, and 120
                // for the remaining row, Unthinkable. The two chieftain percents pass MaxStars
                // (15) and MaxLevel (16) as their order numbers, after 14.
                PresetEntries entries = new PresetEntries
                {
                    MinStars = ConfigCategories.BindConfig(config, section, "MinStars", tMin, "EN: Fewest stars that can roll. 0 = base, 1-5 yellow, 6-10 red, 11-15 purple. RU: Минимум звёзд. 0 = база, 1-5 жёлтые, 6-10 красные, 11-15 фиолетовые.",
                        true, 1, new AcceptableValueRange<int>(0, MaxStars)),
                    MaxStars = ConfigCategories.BindConfig(config, section, "MaxStars", tMax, "EN: Most stars that can roll. RU: Максимум звёзд.", true, 2, new AcceptableValueRange<int>(0, MaxStars)),
                    DayWeights = ConfigCategories.BindConfig(config, section, "DayWeights", tDay,
                        "EN: Daytime weights from MinStars up to MaxStars, comma separated. Missing values count as 0. Sum 100 reads as percent. RU: Дневные веса от MinStars до MaxStars через запятую. Недостающие считаются 0. Сумма 100 читается как проценты.", true, 3),
                    NightWeights = ConfigCategories.BindConfig(config, section, "NightWeights", tNight, "EN: Night weights, same layout as DayWeights. RU: Ночные веса, так же как DayWeights.", true, 4),
                    BossStars = ConfigCategories.BindConfig(config, section, "BossStars", tBoss, "EN: Stars every boss gets with this preset. Fixed, never random. RU: Сколько звёзд у каждого босса в этом пресете. Всегда одинаково, без случайности.", true, 5, new AcceptableValueRange<int>(0, MaxStars)),
                    HealthPerStar = ConfigCategories.BindConfig(config, section, "HealthPerStar", 1f,
                        "EN: Max health added per star with this preset, as a share of the 0-star health. 1 = vanilla: purple 5 (15 stars) has 16x health. RU: Прибавка здоровья за звезду в этом пресете, в долях здоровья без звёзд. 1 = как в ванили: фиолетовая 5 (15 звёзд) — 16x здоровья.", true, 6, new AcceptableValueRange<float>(0f, 10f)),
                    DamagePerStar = ConfigCategories.BindConfig(config, section, "DamagePerStar", 0.2f,
                        "EN: Damage added per star with this preset. 0.2 = +20% per star: yellow 5 deals 2x, red 5 3x, purple 5 4x. Vanilla is 0.5. RU: Прибавка урона за звезду в этом пресете. 0.2 = +20% за звезду: жёлтая 5 — 2x, красная 5 — 3x, фиолетовая 5 — 4x. Ваниль 0.5.", true, 7, new AcceptableValueRange<float>(0f, 5f)),
                    LootPerStar = ConfigCategories.BindConfig(config, section, "LootPerStar", 0.6f,
                        "EN: Loot multiplier added per star with this preset. 0.6: yellow 5 gives 4x, red 5 7x, purple 5 10x (Difficulty/MaxLootMultiplier caps it). A fraction is a chance of one more. RU: Прибавка множителя лута за звезду в этом пресете. 0.6: жёлтая 5 — 4x, красная 5 — 7x, фиолетовая 5 — 10x (потолок — Difficulty/MaxLootMultiplier). Дробная часть — шанс на ещё один.", true, 8, new AcceptableValueRange<float>(0f, 10f)),
                    RaidMinStars = ConfigCategories.BindConfig(config, section, "RaidMinStars", Math.Max(1, tMax - 2), // the preset's top three stars
                        "EN: Fewest stars of a raid creature with this preset; every raider rolls evenly from RaidMinStars to RaidMaxStars. Defaults are the preset's top three stars: Easy yellow 3-5, Normal red 1-3, Hard red 3-5, Unthinkable purple 3-5 (yellow 1-5, red 6-10, purple 11-15). 0 = the night odds ([Raids] NightStars and BonusStars). RU: Наименьшее число звёзд у моба рейда в этом пресете; каждый нападающий получает поровну от RaidMinStars до RaidMaxStars. По умолчанию — три верхние звезды пресета: Лёгкий жёлтые 3-5, Нормальный красные 1-3, Тяжёлый красные 3-5, Немыслимый фиолетовые 3-5 (жёлтые 1-5, красные 6-10, фиолетовые 11-15). 0 — по ночным шансам ([Raids] NightStars и BonusStars).", true, 9, new AcceptableValueRange<int>(0, MaxStars)),
                    RaidMaxStars = ConfigCategories.BindConfig(config, section, "RaidMaxStars", tMax, "EN: Most stars of a raid creature with this preset; below RaidMinStars it counts as RaidMinStars. RU: Наибольшее число звёзд у моба рейда в этом пресете; меньше RaidMinStars считается как RaidMinStars.", true, 10, new AcceptableValueRange<int>(0, MaxStars)),
                    Strength = ConfigCategories.BindConfig(config, section, "StrengthPercent", preset == DifficultyPreset.Hard ? 85f : preset == DifficultyPreset.Normal ? 65f : preset == DifficultyPreset.Easy ? 50f : 120f,
                        "EN: With [Balance] PresetsFollowReference: how strong this preset's creatures, bosses and chieftains are, percent of the numbers tuned on the reference preset (Easy): health and damage alike. Its stars are read at the same place of the reference preset's range (its lowest star as Easy's lowest, its highest as Easy's highest; bosses at Easy's boss stars), so the stars show the place and give the loot, and this alone tells the presets apart. The author's: Easy 50, Normal 65, Hard 85, Unthinkable 120. Players, tamed creatures and boss minions stay as they are. Without PresetsFollowReference it is not used. RU: При [Balance] PresetsFollowReference: насколько сильны мобы, боссы и вожаки этого пресета, в процентах от чисел, подобранных на эталонном пресете (Лёгком): здоровье и урон одинаково. Его звёзды читаются на том же месте диапазона эталона (нижняя звезда — как нижняя Лёгкого, верхняя — как верхняя; боссы — как боссы Лёгкого), так что звёзды показывают место и дают лут, а пресеты различает только это число. У автора: Лёгкий 50, Нормальный 65, Тяжёлый 85, Немыслимый 120. Игроки, прирученные и свита боссов не меняются. Без PresetsFollowReference не используется.", true, 11, new AcceptableValueRange<float>(10f, 1000f)),
                    CreatureHealth = PresetPercent(config, section, "CreatureHealthPercent", "Health of every creature", "Здоровье всех мобов", 11),
                    CreatureDamage = PresetPercent(config, section, "CreatureDamagePercent", "Damage of every creature", "Урон всех мобов", 12),
                    BossHealth = PresetPercent(config, section, "BossHealthPercent", "Health of the bosses", "Здоровье боссов", 13),
                    BossDamage = PresetPercent(config, section, "BossDamagePercent", "Damage of the bosses (their spells too)", "Урон боссов (и их способностей)", 14),
                    ChieftainHealth = PresetPercent(config, section, "ChieftainHealthPercent", "Health of the chieftains and Hel's Bonecaller", "Здоровье вожаков и Костезова Хель", MaxStars),
                    ChieftainDamage = PresetPercent(config, section, "ChieftainDamagePercent", "Damage of the chieftains and Hel's Bonecaller (their abilities too)", "Урон вожаков и Костезова Хель (и их способностей)", MaxLevel),
                };
                Presets[preset] = entries;
                // Only these entries raise Changed. DamagePerStar, LootPerStar, the raid entries
                // and the damage percents do not.
                Watch(entries.MinStars); Watch(entries.MaxStars); Watch(entries.DayWeights); Watch(entries.NightWeights);
                Watch(entries.BossStars); Watch(entries.HealthPerStar); Watch(entries.Strength);
                Watch(entries.CreatureHealth); Watch(entries.BossHealth); Watch(entries.ChieftainHealth);
            }

            Watch(Preset);
            Watch(BossHealthPerStar);
            Watch(TamedMaxStars);
            Watch(_bossStars);
            Watch(Minions);
            // The minion list is split once when it changes rather than on every creature every frame.
            Minions.SettingChanged += (_, __) => _minionCache = null;
            // Forces IdolTierAt to re-parse the biome list.
            IdolTierByBiome.SettingChanged += (_, __) => _biomeTiers = null;
        }

        // A preset's percent for one kind of health or damage, on top of everything else; 100 is no change.
        private static ConfigEntry<float> PresetPercent(ConfigFile config, string section, string key, string en, string ru, int order)
            => ConfigCategories.BindConfig(config, section, key, 100f,
                "EN: " + en + " with this preset, percent, on top of everything else (stars, biome, the boss's or chieftain's own section, players online). The numbers of the mod are tuned on Easy ([Balance] ReferencePreset); a harder preset is harder by its own stars, and this sets it off further with one number. 100 = no change. RU: " + ru + " в этом пресете, в процентах, поверх всего остального (звёзд, биома, своей секции босса или вожака, игроков онлайн). Числа мода подобраны на Лёгком ([Balance] ReferencePreset); пресет тяжелее за счёт своих звёзд, а этим числом его можно сдвинуть ещё. 100 — без изменений.",
                true, order, new AcceptableValueRange<float>(10f, 1000f));
        // Health or damage factor of the current preset; players, tamed creatures and boss minions keep 1.
        private static float PresetFactor(Character character, bool health)
        {
            PresetEntries set = Current;
            if (set == null || character == null || character.IsPlayer() || character.IsTamed() && !BeastTaming.KeepsWild(character) || IsMinion(Utils.GetPrefabName(character.gameObject)))
                return 1f;
            bool boss = character.IsBoss();
            ConfigEntry<float> percent = boss ? (health ? set.BossHealth : set.BossDamage)
                : Chieftains.Is(character) || Bonecaller.Is(character) ? (health ? set.ChieftainHealth : set.ChieftainDamage) : health ? set.CreatureHealth : set.CreatureDamage;
            // Example: a creature percent of 120 with a strength factor of 0.5 gives 1.2 x 0.5 =
            // 0.6.
            return Mathf.Clamp(percent?.Value ?? 100f, 10f, 1000f) / 100 * StrengthFactor(boss, Stars(character.GetLevel()), health);
        }
        // Strength and its stars, together: the stars are read at the same place of the reference preset's range, so only the strength setting tells the presets apart.
        internal static float StrengthFactor(bool boss, int stars, bool health)
        {
            PresetEntries set = Current, reference = Source;
            if (set == null || reference == null || !BalanceReport.PresetsFollow)
                return 1f;
            float strength = Mathf.Clamp(set.Strength?.Value ?? 100f, 10f, 1000f) / 100f;
            float first, per;
            int shown;
            if (boss)
            {
                // A boss is read at the reference preset's BossStars.
                first = Mathf.Clamp(reference.BossStars.Value, 0, MaxStars);
            }
            else
            {
                // A MinStars above MaxStars is lowered to MaxStars, so the range never runs
                // backwards.
                int min = Mathf.Clamp(Math.Min(set.MinStars.Value, set.MaxStars.Value), 0, MaxStars), max = Mathf.Clamp(set.MaxStars.Value, 0, MaxStars);
                int refMin = Mathf.Clamp(Math.Min(reference.MinStars.Value, reference.MaxStars.Value), 0, MaxStars), refMax = Mathf.Clamp(reference.MaxStars.Value, 0, MaxStars);
                // The stars' place in the current range, 0 at the lowest star and 1 at the
                // highest; a one-star range reads as its top. For example, Hard 6-10 at 8 stars
                // gives place 0.5. With reference Easy 0-5 that makes first 2.5.
                float place = max > min ? Mathf.Clamp01((float)(stars - min) / (max - min)) : 1f;
                first = refMin + (refMax - refMin) * place;
            }
            // Per-star rates come from the global boss settings for bosses and from the reference
            // preset otherwise, never below 0.
            if (!health)
                per = Math.Max(0f, boss ? BossDamagePerStar?.Value ?? 0.2f : reference.DamagePerStar.Value);
            else
                per = Math.Max(0f, boss ? BossHealthPerStar?.Value ?? 0.5f : reference.HealthPerStar.Value);
            // For a mob the shown stars are the given stars. Worked example (Hard 8 stars, health
            // rate 1, strength 85): 0.85 x 3.5 / 9 is about 0.33. For a boss it is the current
            // BossStars(): with reference Easy at 5 this maps to Hard's top, 10, so 0.85 x (1 +
            // 0.5 x 5) / (1 + 0.5 x 10) is about 0.50.
            shown = boss ? BossStars() : stars;
            // The 0.01 floor keeps the divisor positive.
            return strength * (1 + per * first) / Math.Max(0.01f, 1 + per * shown);
        }
        internal static float PresetHealthFactor(Character character) => PresetFactor(character, health: true);
        internal static float PresetDamageFactor(Character character) => PresetFactor(character, health: false);
        /// <summary>
        /// Every change to the entry raises Changed, whatever the new value.
        /// </summary>
        private static void Watch<T>(ConfigEntry<T> entry) => entry.SettingChanged += (_, __) => Changed?.Invoke();
        internal static void RaiseChanged() => Changed?.Invoke();

        /// <summary>
        /// False before Bind and under Vanilla.
        /// </summary>
        internal static bool Enabled => Preset != null && Preset.Value != DifficultyPreset.Vanilla;
        // What the others read against: the current preset, or the reference preset while PresetsFollow holds one number for all of them.
        private static PresetEntries Source
        {
            get
            {
                PresetEntries set = Current;
                if (set == null || !BalanceReport.PresetsFollow)
                    return set;
                return Presets.TryGetValue(BalanceReport.ReferencePreset, out PresetEntries reference) && reference != null ? reference : set;
            }
        }
        // A star count of the source preset moved to the current one, counted down from each preset's highest star.
        private static int FromTop(PresetEntries source, PresetEntries current, int stars)
        {
            if (source == current)
                return stars;
            int sourceMax = Mathf.Clamp(source.MaxStars.Value, 0, MaxStars);
            return Mathf.Clamp(Mathf.Clamp(current.MaxStars.Value, 0, MaxStars) - (sourceMax - stars), 0, MaxStars);
        }
        /// <summary>
        /// Null before Bind, when the table is still empty, and for Vanilla, which has no entry.
        /// </summary>
        private static PresetEntries Current =>
            Presets.TryGetValue(Preset?.Value ?? DifficultyPreset.Easy, out PresetEntries entries) ? entries : null;
        internal static string PresetName => (Preset?.Value ?? DifficultyPreset.Easy).ToString();

        /// <summary>
        /// Level 1 is 0 stars and level 11 is 10 stars. Levels of 0 or below read as 0, and
        /// anything above 16 reads as 15.
        /// </summary>
        internal static int Stars(int level) => Mathf.Clamp(level - 1, 0, MaxStars);

        /// <summary>
        /// Picks a star count between the current preset's MinStars and MaxStars by weighted
        /// chance, using the night or day line. Returns 0 when there is no preset.
        /// </summary>
        internal static int RollStars(bool night)
        {
            PresetEntries set = Current;
            if (set == null) return 0;
            // A MaxStars below MinStars is raised to it, so the preset then rolls MinStars only.
            int min = Mathf.Clamp(set.MinStars.Value, 0, MaxStars), max = Mathf.Clamp(set.MaxStars.Value, min, MaxStars);
            PresetEntries source = Source; // with balance and PresetsFollow, the odds come from the reference preset's lines
            // When the odds come from another preset, its own star count is needed so that Weights
            // can stretch its line onto this range.
            int sourceCount = source == set ? max - min + 1 : Mathf.Clamp(source.MaxStars.Value, 0, MaxStars) - Mathf.Clamp(Math.Min(source.MinStars.Value, source.MaxStars.Value), 0, MaxStars) + 1;
            int[] weights = Weights((night ? source.NightWeights : source.DayWeights).Value, max - min + 1, sourceCount, night);
            int total = 0; foreach (int w in weights) total += w;
            // An all-zero line, for example an empty or unparsable one, always gives the lowest
            // star.
            if (total <= 0) return min;
            int roll = UnityEngine.Random.Range(0, total);
            // Walks the cumulative weights. Example with Easy day weights 30,25,20,12,8,5 and a
            // roll of 57: 57-30=27, 27-25=2, 2-20<0, so index 2, which is min + 2 = 2 stars.
            for (int i = 0; i < weights.Length; i++) { roll -= weights[i]; if (roll < 0) return min + i; }
            return max;
        }

        // The most stars a creature of the current preset rolls.
        internal static int PresetMaxStars()
        {
            PresetEntries set = Current;
            return set != null ? Mathf.Clamp(set.MaxStars.Value, 0, MaxStars) : 0;
        }

        // The stars a raid creature rolls, read off the source preset and moved to the current one; min == 0 keeps the night odds.
        internal static bool RaidStars(out int min, out int max)
        {
            PresetEntries set = Current, source = Source;
            min = set == null ? 0 : Mathf.Clamp(source.RaidMinStars?.Value ?? 0, 0, MaxStars);
            max = set == null ? 0 : Mathf.Clamp(Math.Max(min, source.RaidMaxStars?.Value ?? min), min, MaxStars);
            if (min <= 0) return false;
            min = Math.Max(1, FromTop(source, set, min));
            max = Math.Max(min, FromTop(source, set, max));
            return true;
        }

        // The preset's least stars.
        internal static int PresetMinStars()
        {
            PresetEntries set = Current;
            return set != null ? Mathf.Clamp(Math.Min(set.MinStars.Value, set.MaxStars.Value), 0, MaxStars) : 0;
        }

        // The preset's percent and strength factor for one kind: 0 creature, 1 boss, 2 chieftain.
        internal static float PresetFactorOf(int kind, bool health, int stars)
        {
            PresetEntries set = Current;
            if (set == null) return 1f;
            ConfigEntry<float> percent = kind == (int)Category.Chieftain ? health ? set.ChieftainHealth : set.ChieftainDamage
                : kind == (int)Category.Boss ? health ? set.BossHealth : set.BossDamage : health ? set.CreatureHealth : set.CreatureDamage;
            return Mathf.Clamp(percent?.Value ?? 100f, 10f, 1000f) / 100f * StrengthFactor(kind == (int)Category.Boss, stars, health);
        }

        // The current preset's strength in percent of the reference preset; 100 when the presets do not follow it.
        internal static float StrengthPercent => Current != null && BalanceReport.PresetsFollow ? Mathf.Clamp(Current.Strength?.Value ?? 100f, 10f, 1000f) : 100f;

        /// <summary>
        /// The source preset's boss stars moved onto the current range by FromTop. Without
        /// PresetsFollow the source is the current preset and the value is unchanged. It is 0 when
        /// there is no preset.
        /// </summary>
        internal static int BossStars() { PresetEntries set = Current; PresetEntries source = Source; return set != null ? FromTop(source, set, Mathf.Clamp(source.BossStars.Value, 0, MaxStars)) : 0; }

        /// <summary>
        /// One cache slot for day (0) and one for night (1). A slot is reused only while the same
        /// string object, star count and source count come in. An equal string held by a different
        /// object re-parses. The cached array is returned as is, so callers must only read it.
        /// </summary>
        private static readonly string[] WeightsText = new string[2];
        private static readonly int[] WeightsCount = { -1, -1 }, WeightsSource = { -1, -1 };
        private static readonly int[][] WeightsCache = new int[2][];
        private static int[] Weights(string text, int count, int sourceCount, bool night)
        {
            int slot = night ? 1 : 0;
            if (WeightsCache[slot] == null || WeightsCount[slot] != count || WeightsSource[slot] != sourceCount || !ReferenceEquals(WeightsText[slot], text))
            {
                // A source range of the same size, or none, is parsed straight to the current
                // count; otherwise the source line is parsed at its own size and stretched.
                WeightsCache[slot] = sourceCount == count || sourceCount < 1 ? ParseWeights(text, count) : Stretch(ParseWeights(text, sourceCount), count);
                WeightsText[slot] = text; WeightsCount[slot] = count; WeightsSource[slot] = sourceCount;
            }
            return WeightsCache[slot];
        }
        // The odds' pattern rebuilt over another star range, interpolated end to end so the first and last stars keep their shares, normalized back to a sum of 100.
        internal static int[] Stretch(int[] source, int count)
        {
            // The result has at least one slot. An empty or null source gives all zeros, which
            // RollStars turns into the lowest star.
            int[] result = new int[Math.Max(1, count)];
            if (source == null || source.Length == 0) return result;
            float[] smooth = new float[result.Length];
            float total = 0f;
            for (int i = 0; i < result.Length; i++)
            {
                // Maps result index i onto the source so that the first and last indexes land
                // exactly on the source's ends.
                float at = result.Length == 1 ? 0f : i * (source.Length - 1f) / (result.Length - 1f);
                int from = Mathf.Clamp(Mathf.FloorToInt(at), 0, source.Length - 1), to = Mathf.Clamp(from + 1, 0, source.Length - 1);
                smooth[i] = Mathf.Lerp(source[from], source[to], at - from);
                total += smooth[i];
            }
            for (int i = 0; i < result.Length; i++)
                result[i] = total > 0f ? Mathf.RoundToInt(smooth[i] / total * 100f) : 0;
            return result;
        }

        /// <summary>
        /// Splits on commas, semicolons and spaces. A token that does not parse still takes its
        /// place and counts 0. Values past count are ignored, missing ones stay 0, and negatives
        /// become 0.
        /// </summary>
        private static int[] ParseWeights(string text, int count)
        {
            int[] result = new int[Math.Max(1, count)];
            if (string.IsNullOrEmpty(text)) return result;
            string[] parts = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && i < result.Length; i++)
                if (int.TryParse(parts[i].Trim(), out int value)) result[i] = Math.Max(0, value);
            return result;
        }

        /// <summary>
        /// Health is 1 + per-star rate x stars. Bosses use the global boss rate; others use
        /// Source's rate, or 1 with no preset. Example: level 11 (10 stars) at rate 1 gives 11x,
        /// and a boss at 0.5 gives 6x.
        /// </summary>
        internal static float HealthMultiplier(bool boss, int level) => Math.Max(0.01f, 1 + Math.Max(0f, boss ? BossHealthPerStar?.Value ?? 0.5f
            : Source?.HealthPerStar.Value ?? 1.0f) * Stars(level));
        /// <summary>
        /// Same shape for damage. A rate of 0.2 at 10 stars gives 3x.
        /// </summary>
        internal static float DamageFactor(bool boss, int level) => Math.Max(0.01f, 1 + Math.Max(0f, boss ? BossDamagePerStar?.Value ?? 0.2f
            : Source?.DamagePerStar.Value ?? 0.2f) * Stars(level));
        /// <summary>
        /// 1 + LootPerStar x stars, between 1 and MaxLootMultiplier. Example: 15 stars at 0.6 give
        /// 10, the default cap. A cap set below 1 reads as 1.
        /// </summary>
        internal static float LootMultiplier(int level) => Mathf.Clamp(1 + Math.Max(0f, Source?.LootPerStar.Value ?? 0.6f) * Stars(level), 1f, Math.Max(1f, MaxLootMultiplier?.Value ?? 10f));

        // Whole count from a value with a fraction: 2.5 is a sure 2 and a 50% chance of a third.
        internal static int RandomRound(float value)
        {
            // An exact integer never gets the extra one, because Random.value < 0 cannot hold.
            int whole = Mathf.FloorToInt(value);
            return whole + (UnityEngine.Random.value < value - whole ? 1 : 0);
        }

        // The level a tamed creature keeps, capped at TamedMaxStars.
        internal static int ClampTamedLevel(int level) => Math.Min(level, Mathf.Clamp(TamedMaxStars?.Value ?? 5, 0, MaxStars) + 1);


        // Boss minions keep their vanilla levels.
        private static List<string> _minionCache;
        /// <summary>
        /// The list string the cache was built from, so a changed string rebuilds the cache even
        /// without the SettingChanged reset.
        /// </summary>
        private static string _minionSource;
        // Boss phases that keep their vanilla level as well.
        private static readonly HashSet<string> VanillaPhases = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FrozenKing_p2" };
        /// <summary>
        /// Case-insensitive test of a prefab name. It checks the fixed phase set first, then each
        /// entry in the BossMinions list: an entry ending in * matches by prefix ("Aspect_*"
        /// matches "Aspect_Foo"), and a lone * matches any name. An empty or null name is never a
        /// minion.
        /// </summary>
        internal static bool IsMinion(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (VanillaPhases.Contains(prefab)) return true;
            string list = Minions?.Value ?? string.Empty;
            if (_minionCache == null || _minionSource != list)
            {
                _minionSource = list;
                _minionCache = new List<string>();
                foreach (string part in list.Split(','))
                {
                    string entry = part.Trim();
                    if (entry.Length > 0) _minionCache.Add(entry);
                }
            }
            foreach (string entry in _minionCache)
                if (entry.EndsWith("*", StringComparison.Ordinal)
                    ? prefab.StartsWith(entry.Substring(0, entry.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(prefab, entry, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }


        // Creature idol drops: the chance is the highest star's IdolChanceByBiome for the biome's idol tier (TierByBiome), weapon or armor at even odds;
        // fewer stars fall off as (stars/MaxStars)^StarPower (2: half the top stars is a quarter).
        internal static ConfigEntry<string> IdolTierByBiome, IdolChanceByBiome;
        /// <summary>
        /// Exponent on the star share in IdolChance, clamped there to 0-5.
        /// </summary>
        internal static ConfigEntry<float> IdolStarPower;
        /// <summary>
        /// Null counts as enabled.
        /// </summary>
        private static ConfigEntry<bool> _mobIdols;

        /// <summary>
        /// Chance per idol tier as a 0-1 fraction, parsed on first use and cleared when
        /// ChanceByBiome changes.
        /// </summary>
        private static float[] _tierShares;

        /// <summary>
        /// Returns share x (stars / preset top) ^ StarPower, 0 for a negative tier, no stars, or a
        /// tier with no value. Example with 40 for the tier on Unthinkable (top 15) at 7 stars and
        /// power 2: 0.4 x (7/15)^2 is about 0.087. Stars above the top, and any stars when there is
        /// no preset, read as the full share.
        /// </summary>
        internal static float IdolChance(int tier, int stars)
        {
            if (tier < 0 || stars < 1) return 0f;
            if (_tierShares == null)
            {
                float[] shares = new float[IdolTiers];
                string[] parts = (IdolChanceByBiome?.Value ?? string.Empty).Split(',');
                for (int i = 0; i < IdolTiers; i++)
                    shares[i] = i < parts.Length && float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? Mathf.Clamp(value, 0f, 100f) / 100f : 0f;
                _tierShares = shares;
            }
            float share = tier < _tierShares.Length ? _tierShares[tier] : 0f;
            float position = Mathf.Clamp01((float)stars / Math.Max(1, PresetMaxStars()));
            return share * Mathf.Pow(position, Mathf.Clamp(IdolStarPower?.Value ?? 2f, 0f, 5f));
        }

        // The biome tier a raider rolled carries on its ZDO (key quaveto_raidTier, stored plus one), so the drop does not depend on where the creature dies.
        private static int RaidIdolTier(Character character)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            int value = view != null && view.IsValid() ? view.GetZDO().GetInt("quaveto_raidTier", 0) : 0;
            return value > 0 ? Mathf.Clamp(value - 1, 0, IdolTiers - 1) : -1;
        }
        /// <summary>
        /// Biome to idol tier, built on first use from TierByBiome. Biome names match the enum
        /// without regard to case, and malformed pairs are skipped.
        /// </summary>
        private static Dictionary<Biome, int> _biomeTiers;
        /// <summary>
        /// Returns -1 when the world generator is not available or the biome at the position is not
        /// listed.
        /// </summary>
        private static int IdolTierAt(Vector3 position)
        {
            if (_biomeTiers == null)
            {
                _biomeTiers = new Dictionary<Biome, int>();
                foreach (string part in (IdolTierByBiome?.Value ?? string.Empty).Split(','))
                {
                    string[] pair = part.Split(':');
                    if (pair.Length == 2 && Enum.TryParse(pair[0].Trim(), true, out Biome biome) && int.TryParse(pair[1].Trim(), out int tier))
                        _biomeTiers[biome] = Mathf.Clamp(tier, 0, IdolTiers - 1);
                }
            }
            if (WorldGenerator.instance == null) return -1;
            Biome here = WorldGenerator.instance.GetBiome(position);
            return _biomeTiers.TryGetValue(here, out int value) ? value : -1;
        }

        /// <summary>
        /// Looks up "Upgrader&lt;tier&gt;Weapon" or "...Armor" first in the item database, then in
        /// the scene prefabs, and logs a warning and returns null when neither has it.
        /// </summary>
        internal static GameObject IdolPrefab(int tier, bool armor)
        {
            string name = $"Upgrader{tier}{(armor ? "Armor" : "Weapon")}";
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) Shared.Log.LogWarning("QUAVETO: idol prefab " + name + " was not found.");
            return prefab;
        }

        // One random idol for a creature with stars, weighted by its biome's tier and its star count.
        internal static void AddMobIdol(Character character, int level, List<KeyValuePair<GameObject, int>> result)
        {
            int stars = Stars(level);
            if (_mobIdols != null && !_mobIdols.Value || stars < 1) return;
            // A raider drops by the tier it rolled; an ordinary creature by its own biome.
            int tier = RaidIdolTier(character);
            if (tier < 0) tier = IdolTierAt(character.transform.position);
            // The creature's affixes scale the chance.
            float factor = Math.Min(1f, IdolChance(tier, stars) * Affixes.IdolFactor(character));
            if (tier < 0 || factor <= 0f || UnityEngine.Random.value >= factor) return;
            GameObject prefab = IdolPrefab(tier, UnityEngine.Random.value < 0.5f);
            if (prefab != null) result.Add(new KeyValuePair<GameObject, int>(prefab, 1));
        }

        /// <summary>
        /// At least 1, and 1 before Bind, although the bound default is 2.
        /// </summary>
        internal static float BossLootMultiplierValue => Math.Max(1f, BossLootMultiplier?.Value ?? 1f);

        // The extra idols a boss drops by its config line; the boss's own drops are untouched.
        internal static void AddBossIdols(Character character, List<KeyValuePair<GameObject, int>> result)
        {
            if (_bossIdols != null && !_bossIdols.Value) return;
            if (!BossIdols.TryGetValue(Plugin.GetPrefabName(character.gameObject), out ConfigEntry<string> list) || string.IsNullOrEmpty(list.Value)) return;
            foreach (string part in list.Value.Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length != 2 || !int.TryParse(pair[0].Trim(), out int tier) || !int.TryParse(pair[1].Trim(), out int count)
                    || tier < 0 || tier >= IdolTiers || count < 1) continue;
                GameObject weapon = IdolPrefab(tier, false), armor = IdolPrefab(tier, true);
                if (weapon != null) result.Add(new KeyValuePair<GameObject, int>(weapon, count));
                if (armor != null) result.Add(new KeyValuePair<GameObject, int>(armor, count));
            }
        }
        // Every five stars make one color: 1-5 yellow, 6-10 red, 11-15 purple.
        internal static int ColorTier(int stars) => stars > 0 ? Mathf.Clamp((stars - 1) / StarsPerColor, 0, 2) : 0;
        // The star's place within its color, 1-5: 13 stars (purple) show 3.
        internal static int ShownStars(int stars) => stars > 0 ? (stars - 1) % StarsPerColor + 1 : 0;

        // Hue per color tier for the star sprite (tier 0 keeps its own), and the matching tints.
        private static readonly float[] TierHues = { -1f, 0f, 0.79f };
        private static readonly Color[] TierTints = { Color.white, new Color(1f, 0.25f, 0.2f), new Color(0.75f, 0.35f, 1f) };

        /// <summary>
        /// Keyed by source sprite and tier. A null result (no graphics device) is cached too, so it
        /// is not retried.
        /// </summary>
        private static readonly Dictionary<(Sprite, int), Sprite> SpriteCache = new Dictionary<(Sprite, int), Sprite>();
        /// <summary>
        /// Tier must be 0 to 2, the range ColorTier gives, since it indexes TierHues. Tier 0, or a
        /// null source, returns the source unchanged.
        /// </summary>
        internal static Sprite TierSprite(Sprite source, int tier)
        {
            if (source == null || tier <= 0) return source;
            if (SpriteCache.TryGetValue((source, tier), out Sprite cached)) return cached;
            Sprite result = null;
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            { float hue = TierHues[tier]; result = StaffIcons.Recolor(source, (px, w, h) => HueTo(px, hue), $"star_{tier}"); }
            SpriteCache[(source, tier)] = result;
            return result;
        }
        /// <summary>
        /// Out-of-range tiers are clamped onto the table.
        /// </summary>
        internal static Color TierTint(int tier) => TierTints[Mathf.Clamp(tier, 0, TierTints.Length - 1)];
        // Moves the hue, keeps each pixel's brightness and lifts its saturation.
        private static void HueTo(float[] px, float hue)
        {
            for (int i = 0; i < px.Length; i += 4)
            {
                if (px[i + 3] <= 0f) continue;
                IconRecolor.RgbToHsv(px[i], px[i + 1], px[i + 2], out _, out float sat, out float val);
                IconRecolor.HsvToRgb(hue, Mathf.Max(sat, 0.55f) * 0.9f + 0.1f, Mathf.Clamp01(val * 1.05f), out float r, out float g, out float b);
                px[i] = r; px[i + 1] = g; px[i + 2] = b;
            }
        }
    }
}
