/*
 * Runs the chieftain feature: Bind reads the settings, Register builds the slow status and the log
 * projectile, and Harmony patches drive the rest. Every 5 s the server's ServerTick loads the
 * per-world board file, makes a wave once the current day's wave is newer than the last one made,
 * drops gone or expired entries and broadcasts the board; clients copy it in OnBoard and show it
 * as map pins. Every 2 s each client's Tick spawns a waiting chieftain near the local player
 * through SpawnAt and reports it Out, and DeathPatch reports Gone. Kind, wave and gems ride on the
 * creature's ZDO, so KindOf works on any peer, and entry states only rise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// \brief A chieftain ability, in the order of the kinds' biomes. The names make the keys
    /// <Name>Cooldown and <Name>DamagePercent, and the number goes out in the cast RPC.
    internal enum ChiefAbility
    {
        /// <summary>
        /// Only the numeric value crosses the network, and OnCast casts the int straight back, so
        /// server and clients must share this order; inserting a value shifts the number of every
        /// later ability. The default arms of the name and text switches below all fall through to
        /// IceSpear, so any value they do not list reads as Ice Spear.
        /// </summary>
        LogThrow, RockHail, RootGrip, RottenSpew, Rockfall, IcePath, WarCry,
        Ram, Swarm, Crush, Dive, FeatherBlades, Blizzard, IceSpear
    }

    /// \brief Where the chieftains of a chieftain day come: every biome at once, or one biome in turn.
    internal enum ChiefSpawnMode { AllBiomes, InTurn }

    /// \brief BepInEx configuration, patches, commands, and UI glue.
    ///
    /// Chieftains are elite mini-bosses that the server puts on a board on chieftain days, one
    /// per biome. They come out when a player is near their mark, are marked on every map, cast
    /// their own abilities and drop gems and idols.
    internal static class Chieftains
    {
        #region config

        /// <summary>
        /// Global keys sit in this section. Each kind binds its own keys in
        /// "Chieftains.&lt;Key&gt;", and the Float helper only ever binds into this one.
        /// </summary>
        private const string Section = "Chieftains";
        /// <summary>
        /// Every entry below stays null until Bind runs. Each reader checks for null and falls back
        /// to a literal equal to the bound default, for example 100 m for WanderRadius, so the
        /// static helpers work even before binding.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _message;
        private static ConfigEntry<float> _lifetimeDays;

        /// <summary>
        /// Read by KindsOfWave and the days command; a null entry counts as AllBiomes.
        /// </summary>
        private static ConfigEntry<ChiefSpawnMode> _spawnMode;
        /// <summary>
        /// MinDaysBetween, MaxDaysBetween and FirstDay together fix the wave calendar in
        /// BuildWaves; changing any of them rebuilds the cached day list.
        /// </summary>
        private static ConfigEntry<int> _minDays;
        private static ConfigEntry<int> _maxDays;
        private static ConfigEntry<int> _firstDay;
        /// <summary>
        /// Horizontal distance, clamped to 30..300 in Tick.
        /// </summary>
        private static ConfigEntry<float> _wake;
        /// <summary>
        /// Read on each peer in SyncPins; switching it off removes every pin at the next sync.
        /// </summary>
        private static ConfigEntry<bool> _mapMarks;
        /// <summary>
        /// Below 150 m the near-player search in PickHome is skipped, and ServerTick then no longer
        /// waits for a player before making a wave.
        /// </summary>
        private static ConfigEntry<float> _nearRadius;
        private static ConfigEntry<float> _abilityGap;
        /// <summary>
        /// Applied in DamageFactor only while the ZDO's rage end time lies ahead of NowMs.
        /// </summary>
        private static ConfigEntry<float> _rageDamage;
        private static ConfigEntry<float> _wander;
        /// <summary>
        /// A null entry counts as on in EnemyPatch.
        /// </summary>
        private static ConfigEntry<bool> _hostile;
        private static ConfigEntry<bool> _castMessage;
        private static ConfigEntry<int> _idolsMin;
        /// <summary>
        /// Percentage points added to both the second-gem and the third-gem chance for each player
        /// past the first, in GemCount.
        /// </summary>
        private static ConfigEntry<float> _gemPerPlayer;
        /// <summary>
        /// AddIdols clamps the maximum up to the minimum, so a maximum below the minimum still
        /// drops exactly the minimum.
        /// </summary>
        private static ConfigEntry<int> _idolsMax;

        /// \brief True when chieftains come.
        internal static bool Enabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// Zero until Register has created the status, so callers must treat 0 as no slow status
        /// available.
        /// </summary>
        internal static int SlowHash => _slow != null ? _slow.NameHash() : 0;

        /// \brief How far an assigned chieftain can range around its starting point.
        internal static float WanderRadius
        {
            // Clamped again here to the bound range, and 100 m while the settings are not bound
            // yet.
            get { return Mathf.Clamp(_wander != null ? _wander.Value : 100f, 10f, 500f); }
        }

        /// \brief This kind's cast, in seconds.
        internal static float CastOf(Kind kind)
        {
            // Nullable so a missing kind and an unbound Cast entry both fall back: the entry's
            // value first, then the kind's CastDefault, then 1.8 s when there is no kind at all.
            float? v = kind == null ? null : kind.Cast != null ? (float?)kind.Cast.Value : null;
            // The 0..10 clamp mirrors the bound range; 0 means the attack animation plays at
            // normal speed.
            return Mathf.Clamp(v.HasValue ? v.Value : (kind != null ? kind.CastDefault : 1.8f), 0f, 10f);
        }

        /// \brief The minimum pause between two abilities.
        internal static float AbilityGap
        {
            // 15 s until bound; clamped to 0..600 like the config range.
            get { return Mathf.Clamp(_abilityGap != null ? _abilityGap.Value : 15f, 0f, 600f); }
        }

        #endregion

        #region catalogue

        /// <summary>
        /// Array order matters: it is the InTurn rotation order through EnabledKinds, the index k
        /// that scales the Gem2 and Gem3 defaults in Bind, and the order in which KindFor returns
        /// the first enabled kind of a biome. The literals in each initialiser seed the config
        /// defaults that Bind writes.
        /// </summary>
        internal static readonly Kind[] Kinds = new Kind[]
        {
            new Kind { Key = "BlackForest", Biome = Heightmap.Biome.BlackForest, Prefab = "Troll",
                English = "Troll Chieftain", Russian = "Тролль-вожак",
                Affixes = "Bloody",
                First = ChiefAbility.LogThrow, Second = ChiefAbility.RockHail, Cooldown1 = 15f, Cooldown2 = 16f,
                Damage1 = 25f, Damage2 = 25f, IdolTier = 1, CastDefault = 2.5f },
            new Kind { Key = "Swamp", Biome = Heightmap.Biome.Swamp, Prefab = "Abomination",
                English = "Abomination Chieftain", Russian = "Мерзость-вожак",
                Affixes = "Poisonous",
                First = ChiefAbility.RootGrip, Second = ChiefAbility.RottenSpew, Cooldown1 = 20f, Cooldown2 = 12f,
                Damage1 = 0f, Damage2 = 25f, IdolTier = 2 },
            new Kind { Key = "Mountain", Biome = Heightmap.Biome.Mountain, Prefab = "StoneGolem",
                English = "Stone Golem Chieftain", Russian = "Каменный голем-вожак",
                Affixes = "",
                First = ChiefAbility.Rockfall, Second = ChiefAbility.IcePath, Cooldown1 = 16f, Cooldown2 = 12f,
                Damage1 = 25f, Damage2 = 25f, IdolTier = 3 },
            new Kind { Key = "Plains", Biome = Heightmap.Biome.Plains, Prefab = "GoblinBrute",
                English = "Fuling Berserker Chieftain", Russian = "Фулинг-берсерк-вожак",
                Affixes = "Bloody, Explosive",
                First = ChiefAbility.WarCry, Second = ChiefAbility.Ram, Cooldown1 = 30f, Cooldown2 = 12f,
                Damage1 = 0f, Damage2 = 25f, IdolTier = 4 },
            new Kind { Key = "Mistlands", Biome = Heightmap.Biome.Mistlands, Prefab = "SeekerBrute",
                English = "Seeker Soldier Chieftain", Russian = "Искатель-солдат-вожак",
                Affixes = "Splitting",
                First = ChiefAbility.Swarm, Second = ChiefAbility.Crush, Cooldown1 = 30f, Cooldown2 = 14f,
                Damage1 = 0f, Damage2 = 25f,
                SplitInto = "SeekerBrood", IdolTier = 5 },
            new Kind { Key = "Ashlands", Biome = Heightmap.Biome.AshLands, Prefab = "FallenValkyrie",
                English = "Fallen Valkyrie Chieftain", Russian = "Падшая валькирия-вожак",
                Affixes = "Magic, Explosive",
                First = ChiefAbility.Dive, Second = ChiefAbility.FeatherBlades, Cooldown1 = 12f, Cooldown2 = 10f,
                Damage1 = 25f, Damage2 = 25f, IdolTier = 6 },
            new Kind { Key = "DeepNorth", Biome = Heightmap.Biome.DeepNorth, Prefab = "JotunWarrior",
                English = "Jotun Warrior Chieftain", Russian = "Ётун-воин-вожак",
                Affixes = "Bloody",
                First = ChiefAbility.Blizzard, Second = ChiefAbility.IceSpear, Cooldown1 = 20f, Cooldown2 = 8f,
                Damage1 = 25f, Damage2 = 25f, IdolTier = 7 },
        };

        /// <summary>
        /// Case-insensitive, so board files, RPC keys and the console argument match "swamp" as
        /// well as "Swamp". A duplicated Key would leave only the later kind in the map.
        /// </summary>
        private static readonly Dictionary<string, Kind> ByKey =
            new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);

#pragma warning disable CA1810 // the catalogue is filled in once, before anything reads it
        /// <summary>
        /// Fills ByKey before any static member is used; Kinds is already built because static
        /// field initialisers run before the static constructor body.
        /// </summary>
        static Chieftains()
        {
            // Indexer assignment, so a repeated key overwrites instead of throwing.
            foreach (Kind kind in Kinds) ByKey[kind.Key] = kind;
        }
#pragma warning restore CA1810

        /// \brief One chieftain kind: its biome, creature, abilities and settings.
        internal sealed class Kind
        {
            /// <summary>
            /// The Key names the config section, the ZDO value, the board file field and the RPC
            /// payload, so renaming it orphans saved boards and chieftains already in the world.
            /// </summary>
            public string Key;
            /// <summary>
            /// Must match what the world generator reports at a home spot; HomeFits and SpawnAt
            /// reject other biomes.
            /// </summary>
            public Heightmap.Biome Biome;
            /// <summary>
            /// Default for PrefabEntry; SpawnAt prefers a caller override, then
            /// Bonecaller.ChiefPrefab, then the bound entry, and only then this value.
            /// </summary>
            public string Prefab;
            public string English;
            public string Russian;
            /// <summary>
            /// Comma-separated default for AffixesEntry; SetAffixes parses it.
            /// </summary>
            public string Affixes;
            /// <summary>
            /// First and Second pick which optional keys Bind adds to the kind's section and name
            /// the cooldown and damage keys.
            /// </summary>
            public ChiefAbility First;
            public ChiefAbility Second;
            public float Cooldown1;
            public float Cooldown2;
            public float Damage1;
            public float Damage2;
            /// <summary>
            /// Only the Mistlands kind sets it; the others stay null, and SplitInto(character)
            /// turns that into an empty string.
            /// </summary>
            public string SplitInto;
            /// <summary>
            /// Passed straight to StarTiers.IdolPrefab when idols are rolled.
            /// </summary>
            public int IdolTier;
            /// <summary>
            /// Entries from here on are filled by Bind. The ability-specific ones (LogSpeed,
            /// HailThrows, HailRocks, HailPause, SpewRadius, SpewSeconds and the three IcePath
            /// crystal keys) are bound only for kinds that have that ability and stay null for the
            /// rest, so any reader must check for null.
            /// </summary>
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<string> PrefabEntry;
            public ConfigEntry<string> AffixesEntry;
            public ConfigEntry<float> Health;
            public ConfigEntry<float> Damage;
            public ConfigEntry<float> AbilitySpeed;
            public ConfigEntry<float> Cooldown1Entry;
            public ConfigEntry<float> Cooldown2Entry;
            public ConfigEntry<float> Damage1Entry;
            public ConfigEntry<float> Damage2Entry;
            /// <summary>
            /// Percent chances read by GemCount, where Gem3 is capped at Gem2.
            /// </summary>
            public ConfigEntry<float> Gem2;
            public ConfigEntry<float> Gem3;
            /// <summary>
            /// Overrides CastDefault once bound; read through CastOf.
            /// </summary>
            public ConfigEntry<float> Cast;
            public ConfigEntry<float> LogSpeed;
            public ConfigEntry<int> HailThrows;
            public ConfigEntry<int> HailRocks;
            public ConfigEntry<float> SpewRadius;
            public ConfigEntry<float> SpewSeconds;
            public ConfigEntry<bool> PathCrystals;
            public ConfigEntry<float> PathCrystalSize;
            public ConfigEntry<float> PathCrystalSeconds;
            public ConfigEntry<float> HailPause;

            /// \brief The name in the player's language.
            public string Name
            {
                // Chosen each time it is read, so names built later follow a language change; map
                // pins keep the name they were made with.
                get { return Shared.IsRussian() ? Russian : English; }
            }

            /// <summary>
            /// 2.5 s for every kind unless its initialiser sets another value; also the default of
            /// the AbilityCastSeconds key.
            /// </summary>
            public float CastDefault = 2.5f;
        }

        #endregion

        #region settings

        /// <summary>
        /// Plain-language effect of an ability for the config descriptions, in either language. The
        /// numbers in these texts are text only; nothing here parses them.
        /// </summary>
        private static string AbilityWhat(ChiefAbility ability, bool english)
        {
            switch (ability)
            {
                case ChiefAbility.LogThrow: return english ? "throws a Black Forest pine log straight at where you will be" : "бросает сосновое бревно Чёрного леса по прямой туда, где вы окажетесь";
                case ChiefAbility.RockHail: return english ? "throws rocks several times in a row, high and spread around you" : "несколько раз подряд бросает камни высоким навесом вразброс вокруг вас";
                case ChiefAbility.RootGrip: return english ? "three of the Elder's tentacle roots grow under its target for 8 s" : "под целью вырастают три щупальца-корня Древнего на 8 с";
                case ChiefAbility.RottenSpew: return english ? "a mark under its target, 1.5 s later a poison cloud there for 8 s" : "метка под целью, через 1,5 с там ядовитое облако на 8 с";
                case ChiefAbility.Rockfall: return english ? "4-6 rocks fall from the sky around its target, their shadows show first" : "4–6 камней падают с неба вокруг цели, сначала видны их тени";
                case ChiefAbility.IcePath: return english ? "a line of ice spikes runs from it to its target and past (pierce, no slow)" : "линия ледяных шипов бежит от него к цели и дальше (колющий урон, без замедления)";
                case ChiefAbility.WarCry: return english ? "calls up to 3 fulings (at most 6 of its own alive) and hits harder for 10 s" : "зовёт до 3 фулингов (не больше 6 своих живых) и 10 с бьёт сильнее";
                case ChiefAbility.Ram: return english ? "a straight charge at three times its run speed for 1.4 s that knocks down; roll aside" : "разбег по прямой втрое быстрее бега на 1,4 с, сбивает с ног; уходите перекатом вбок";
                case ChiefAbility.Swarm: return english ? "releases 4 seeker brood (at most 10 of its own alive)" : "выпускает 4 личинки искателей (не больше 10 своих живых)";
                case ChiefAbility.Crush: return english ? "a 4 m mark under its target, 0.5 s later it leaps onto it and hits everyone inside" : "метка 4 м под целью, через 0,5 с прыжок на неё и удар по всем внутри";
                case ChiefAbility.Dive: return english ? "a 4 m mark under its target, 1.5 s later fire strikes there" : "метка 4 м под целью, через 1,5 с туда бьёт огонь";
                case ChiefAbility.FeatherBlades: return english ? "a volley of 5-7 feathers, each aimed where you will be" : "залп 5–7 перьев, каждое туда, где вы окажетесь";
                case ChiefAbility.Blizzard: return english ? "a burst of ice shards 7 m around itself (slash, no slow)" : "взрыв ледяных осколков на 7 м вокруг себя (режущий урон, без замедления)";
                default: return english ? "throws an ice spear at where you will be (pierce)" : "бросает ледяное копьё туда, где вы окажетесь (колющий урон)";
            }
        }

        /// <summary>
        /// Builds the label both description helpers start with. The English side uses the enum
        /// name itself, as in "Ability 1, LogThrow (...)", while the Russian side uses the
        /// translated name.
        /// </summary>
        private static string AbilityTitle(ChiefAbility ability, int number, bool english)
        {
            return english
                ? string.Format("Ability {0}, {1} ({2})", number, ability, AbilityWhat(ability, true))
                : string.Format("Способность {0}, «{1}» ({2})", number, AbilityNameRu(ability), AbilityWhat(ability, false));
        }

        /// <summary>
        /// Russian display names for the config texts; AbilityRu holds another grammatical form of
        /// the same names for the log.
        /// </summary>
        private static string AbilityNameRu(ChiefAbility ability)
        {
            switch (ability)
            {
                case ChiefAbility.LogThrow: return "Бросок бревна";
                case ChiefAbility.RockHail: return "Каменный град";
                case ChiefAbility.RootGrip: return "Хватка корней";
                case ChiefAbility.RottenSpew: return "Гнилой плевок";
                case ChiefAbility.Rockfall: return "Камнепад";
                case ChiefAbility.IcePath: return "Ледяная тропа";
                case ChiefAbility.WarCry: return "Боевой клич";
                case ChiefAbility.Ram: return "Таран";
                case ChiefAbility.Swarm: return "Рой";
                case ChiefAbility.Crush: return "Сокрушение";
                case ChiefAbility.Dive: return "Пике";
                case ChiefAbility.FeatherBlades: return "Перья-клинки";
                case ChiefAbility.Blizzard: return "Буран";
                default: return "Ледяное копьё";
            }
        }

        /// <summary>
        /// Binds "&lt;Ability&gt;Cooldown" in the kind's section with range 1..600 and takes the
        /// next order slot, advancing the caller's counter through ref so the following key sorts
        /// after it.
        /// </summary>
        private static ConfigEntry<float> AbilityCooldown(ConfigFile config, string section, ChiefAbility ability, int number, float value, ref int order)
        {
            return ConfigCategories.BindConfig(config, section, ability + "Cooldown", value,
                "EN: " + AbilityTitle(ability, number, true) + ": seconds before it can be cast again, counted from the end of its cast. AbilitySpeedPercent shortens it; between any two abilities there are at least [Chieftains] AbilityGapSeconds." +
                " RU: " + AbilityTitle(ability, number, false) + ": сколько секунд до следующего применения, считая с конца каста. AbilitySpeedPercent сокращает; между любыми двумя способностями не меньше [Chieftains] AbilityGapSeconds.",
                true, order++, new AcceptableValueRange<float>(1f, 600f));
        }

        /// <summary>
        /// Binds "&lt;Ability&gt;DamagePercent" with range 0..1000; DamageNote appends what the
        /// percentage applies to, or a note for abilities whose damage comes from elsewhere.
        /// </summary>
        private static ConfigEntry<float> AbilityDamage(ConfigFile config, string section, ChiefAbility ability, int number, float value, ref int order)
        {
            return ConfigCategories.BindConfig(config, section, ability + "DamagePercent", value,
                "EN: " + AbilityTitle(ability, number, true) + ": damage in percent of its strongest attack (stars, biome, players online and DamagePercent counted): 25 = a quarter of its hardest blow" + DamageNote(ability, true) + ". RU: " + AbilityTitle(ability, number, false) + ": урон в процентах от его сильнейшей атаки (со звёздами, биомом, игроками онлайн и DamagePercent): 25 — четверть его самого сильного удара" + DamageNote(ability, false) + ".",
                true, order++, new AcceptableValueRange<float>(0f, 1000f));
        }

        /// \brief Reads QUAVETO Chieftains settings: board timing, abilities, thresholds, and every chieftain kind.
        internal static void Bind(ConfigFile config)
        {
            // One counter for the global section, so its entries appear in the order they are
            // bound here; each kind below restarts its own counter for its own section.
            int order = 0;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, chieftains come: every 4-8 game days (MinDaysBetween, MaxDaysBetween) is a chieftain day, when a chieftain of every biome but the Meadows (SpawnMode: all at once or one biome in turn) appears at a random spot of its biome anywhere in the world, with no tie to any player, and is marked on everyone's map. A chieftain is a mini-boss with the preset's top stars, two affixes and two abilities of its own; it roams its biome, attacks whoever comes near, never flees, and stays one day after it comes out; it is the only source of the Gems of the Aesir ([Gems]). False stops new ones; those out stay until they leave. The server value wins. RU: Если true, приходят вожаки: раз в 4–8 игровых дней (MinDaysBetween, MaxDaysBetween) наступает день вожаков, когда вожак каждого биома, кроме Лугов (SpawnMode — все сразу или по одному биому по очереди), появляется в случайном месте своего биома где угодно в мире, без привязки к игрокам, и отмечается на карте у всех. Вожак — мини-босс с наибольшими звёздами пресета, двумя аффиксами и двумя своими способностями; он бродит по своему биому, нападает на всех, кто рядом, не убегает и остаётся день после появления; это единственный источник Самоцветов асов ([Gems]). False отключает новых; вышедшие остаются, пока не уйдут. Решает сервер.",
                true, order++);

            _message = ConfigCategories.BindConfig(config, Section, "Message", true,
                "EN: When true, everyone reads it in the middle of the screen when the chieftains of a chieftain day appear, the player who finds one reads that it is near, and everyone reads in the corner when one is killed or leaves. RU: Если true, все видят в центре экрана, что в день вожаков появились вожаки, нашедший вожака видит, что тот рядом, а в углу все видят, что вожак убит или ушёл.",
                false, order++);
            _mapMarks = ConfigCategories.BindConfig(config, Section, "MapMarks", true,
                "EN: When true, every chieftain on the board has a boss mark with its name on the map, until it is killed or leaves. RU: Если true, у каждого вожака на карте есть метка босса с его именем, пока его не убьют или он не уйдёт.",
                false, order++);

            _spawnMode = ConfigCategories.BindConfig(config, Section, "SpawnMode", ChiefSpawnMode.AllBiomes,
                "EN: AllBiomes: on a chieftain day every biome but the Meadows gets its chieftain. InTurn: one biome per chieftain day, in turn: Black Forest, Swamp, Mountains, Plains, Mistlands, Ashlands, Deep North (biomes switched off are skipped). RU: AllBiomes: в день вожаков свой вожак появляется в каждом биоме, кроме Лугов. InTurn: по одному биому за день вожаков, по очереди: Чёрный лес, Болото, Горы, Равнины, Туманные земли, Пепельные земли, Глубокий Север (выключенные пропускаются).",
                true, order++);
            // A MaxDaysBetween below MinDaysBetween is tolerated: BuildWaves clamps the maximum up
            // to the minimum, which gives fixed gaps.
            _minDays = ConfigCategories.BindConfig(config, Section, "MinDaysBetween", 4,
                "EN: Fewest game days from one chieftain day to the next. RU: Наименьшее число игровых дней от одного дня вожаков до следующего.",
                true, order++, new AcceptableValueRange<int>(1, 100));
            _maxDays = ConfigCategories.BindConfig(config, Section, "MaxDaysBetween", 8,
                "EN: Most game days from one chieftain day to the next; each gap is picked between MinDaysBetween and this by the world's name. RU: Наибольшее число игровых дней от одного дня вожаков до следующего; каждый промежуток выбирается между MinDaysBetween и этим числом по имени мира.",
                true, order++, new AcceptableValueRange<int>(1, 100));
            // A world already past FirstDay gets a wave at once, because CurrentWave counts back
            // to the latest wave day at or before today and ServerTick makes it if it is newer
            // than the last one made.
            _firstDay = ConfigCategories.BindConfig(config, Section, "FirstDay", 3,
                "EN: The game day of the world's first chieftain day (the day under the minimap). A world older than that gets its chieftains at once. RU: Игровой день первого дня вожаков в мире (день под мини-картой). Мир старше этого получает вожаков сразу.",
                true, order++, new AcceptableValueRange<int>(0, 1000));

            // Float binds into the global section with both texts and a float range, using the
            // shared order counter.
            _lifetimeDays = Float(config, "LifetimeDays", 1f, 0.1f, 30f, ref order,
                "Game days a chieftain stays after it comes out; then it leaves, killed or not, but never during a fight. One that nobody found waits at its mark until the next chieftain day.",
                "Сколько игровых дней вожак остаётся после появления; потом уходит, убит он или нет, но никогда посреди боя. Того, кого никто не нашёл, метка ждёт до следующего дня вожаков.");
            _nearRadius = Float(config, "NearPlayersRadius", 3000f, 0f, 10000f, ref order,
                "A chieftain appears as near to a player online as its biome allows: the nearest spot of its biome at least 150 m from that player and within this many meters (the players are taken in turn, so each gets some near). Only when its biome is farther from everyone, a random spot of the biome anywhere in the world. 0: always anywhere.",
                "Вожак появляется так близко к игроку онлайн, как позволяет его биом: ближайшее место своего биома не ближе 150 м к игроку и в пределах стольких метров (игроки берутся по очереди, чтобы рядом с каждым кто-то был). Только если его биом дальше от всех — случайное место биома где угодно в мире. 0 — всегда где угодно.");
            _wake = Float(config, "WakeDistance", 100f, 30f, 300f, ref order,
                "The chieftain comes out when a player is this many meters from its mark (an area far from all players is not loaded and holds no creatures).",
                "Вожак выходит, когда игрок в стольких метрах от его метки (область вдали от всех игроков не загружена, в ней нет существ).");
            _wander = Float(config, "WanderRadius", 100f, 10f, 500f, ref order,
                "A chieftain does not go for the player: it roams its own biome within this many meters of where it came, and comes back there after a chase.",
                "Вожак не идёт к игроку: он бродит по своему биому в стольких метрах от места появления и возвращается туда после погони.");
            _hostile = ConfigCategories.BindConfig(config, Section, "HostileToCreatures", true,
                "EN: When true, a chieftain and every creature around are enemies to each other (its own summons excepted); it attacks players near as well. RU: Если true, вожак и все существа вокруг — враги друг другу (кроме его призванных); игроков рядом он тоже атакует.",
                true, order++);
            _abilityGap = Float(config, "AbilityGapSeconds", 15f, 0f, 600f, ref order,
                "A chieftain casts no ability sooner than this many seconds after its last one began, whatever the ability's own cooldown.",
                "Вожак колдует способность не раньше, чем через столько секунд после начала прошлой, какой бы ни была перезарядка самой способности.");
            _castMessage = ConfigCategories.BindConfig(config, Section, "CastMessage", true,
                "EN: When true, players within 50 m read in the middle of the screen which ability a chieftain casts. RU: Если true, игроки в 50 м видят в центре экрана, какую способность колдует вожак.",
                false, order++);
            _gemPerPlayer = Float(config, "GemChancePerPlayer", 3f, 0f, 100f, ref order,
                "Percentage points added to the chance of a second and of a third gem ([Chieftains.<biome>] Gem2Percent, Gem3Percent) for every player online past the first, counted when the chieftain dies: in the Black Forest 30 / 5 alone, 36 / 11 with three players.",
                "Процентные пункты, прибавляемые к шансу второго и третьего самоцвета ([Chieftains.<биом>] Gem2Percent, Gem3Percent) за каждого игрока онлайн сверх первого, на момент гибели вожака: в Чёрном лесу 30 / 5 одному, 36 / 11 втроём.");
            _idolsMin = ConfigCategories.BindConfig(config, Section, "IdolsMin", 1,
                "EN: Fewest idols of its biome a chieftain drops (battle or protection at random), on top of the gems, never multiplied by the loot. RU: Наименьшее число идолов своего биома с вожака (сражения или защиты наугад), сверх самоцветов, лут их не умножает.",
                true, order++, new AcceptableValueRange<int>(0, 20));
            _idolsMax = ConfigCategories.BindConfig(config, Section, "IdolsMax", 2,
                "EN: Most idols of its biome a chieftain drops. RU: Наибольшее число идолов своего биома с вожака.",
                true, order++, new AcceptableValueRange<int>(0, 20));
            _rageDamage = Float(config, "WarCryDamagePercent", 50f, 0f, 500f, ref order,
                "The Fuling Berserker Chieftain's War Cry: its damage goes up by this percent for 10 s.",
                "Боевой клич фулинга-берсерка-вожака: его урон больше на этот процент на 10 с.");

            // k is the kind's index in Kinds and feeds the Gem2 and Gem3 defaults at the end of
            // the loop.
            for (int k = 0; k < Kinds.Length; k++)
            {
                Kind kind = Kinds[k];
                // Per-kind section, for example "Chieftains.Swamp".
                string section = Section + "." + kind.Key;
                // Per-section order counter, restarted for each kind.
                int o = 0;
                // Used only in the HealthPercent description.
                string title = kind.English + " / " + kind.Russian;

                kind.Enabled = ConfigCategories.BindConfig(config, section, "Enabled", true,
                    "EN: When true, the " + kind.English + " appears on chieftain days. RU: Если true, " + kind.Russian + " появляется в дни вожаков.",
                    true, o++);
                kind.PrefabEntry = ConfigCategories.BindConfig(config, section, "Prefab", kind.Prefab,
                    "EN: The creature the " + kind.English + " is made from (its look and its own attacks). RU: Существо, из которого сделан " + kind.Russian + " (его вид и собственные атаки).",
                    true, o++);
                kind.AffixesEntry = ConfigCategories.BindConfig(config, section, "Affixes", kind.Affixes,
                    "EN: Its affixes, none, one or two, comma-separated: Explosive, Poisonous, Magic, Frost, Bloody, Splitting (what they do: [Affixes.<name>]). Armored is never given to a chieftain. RU: Его аффиксы, ни одного, один или два, через запятую: Explosive (Взрывной), Poisonous (Ядовитый), Magic (Магический), Frost (Ледяной), Bloody (Кровавый), Splitting (Делящийся); что они делают — в [Affixes.<имя>]. Armored (Бронированный) вожакам не даётся.",
                    true, o++);
                kind.Health = ConfigCategories.BindConfig(config, section, "HealthPercent", 110f,
                    "EN: Health of the " + title + " in percent of a creature of its kind with the same stars: 100 = that health, 150 = +50% on top. It appears at full health. RU: Здоровье: " + kind.Russian + " в процентах от существа своего вида с теми же звёздами: 100 — это здоровье, 150 — +50% сверху. Появляется с полным здоровьем.",
                    true, o++, new AcceptableValueRange<float>(10f, 5000f));
                kind.Damage = ConfigCategories.BindConfig(config, section, "DamagePercent", 130f,
                    "EN: Damage of its own attacks in percent of a creature of its kind with the same stars; the abilities' damage is counted from this too. RU: Урон его собственных атак в процентах от существа своего вида с теми же звёздами; урон способностей тоже считается от него.",
                    true, o++, new AcceptableValueRange<float>(10f, 1000f));
                kind.AbilitySpeed = ConfigCategories.BindConfig(config, section, "AbilitySpeedPercent", 100f,
                    "EN: How often it uses its abilities: 200 = twice as often (both cooldowns halve), 50 = half as often. RU: Как часто он применяет способности: 200 — вдвое чаще (обе перезарядки вдвое короче), 50 — вдвое реже.",
                    true, o++, new AcceptableValueRange<float>(10f, 1000f));
                kind.Cast = ConfigCategories.BindConfig(config, section, "AbilityCastSeconds", kind.CastDefault,
                    "EN: How long each ability is cast, so you see it coming: the chieftain stops, finishes the blow in hand, then stands and slowly plays its attack animation over this many seconds; the ability goes off at the animation's own blow or throw. 0 = the animation at normal speed. For the Troll Chieftain this is its Log Throw (Rock Hail is its own throws, see the RockHail keys). RU: Сколько длится каст каждой способности, чтобы его было видно: вожак останавливается, доводит удар, затем стоит и медленно играет анимацию атаки столько секунд; способность срабатывает в момент удара или броска самой анимации. 0 — анимация с обычной скоростью. У тролля-вожака это его «Бросок бревна» («Каменный град» — его собственные броски, см. ключи RockHail).",
                    true, o++, new AcceptableValueRange<float>(0f, 10f));

                // Ability 1's cooldown and damage come first, then its extra keys, then ability
                // 2's, so each section reads in ability order.
                kind.Cooldown1Entry = AbilityCooldown(config, section, kind.First, 1, kind.Cooldown1, ref o);
                kind.Damage1Entry = AbilityDamage(config, section, kind.First, 1, kind.Damage1, ref o);
                // Only the Troll kind has LogThrow first, so LogSpeed exists only in its section
                // and stays null for every other kind.
                if (kind.First == ChiefAbility.LogThrow)
                {
                    kind.LogSpeed = ConfigCategories.BindConfig(config, section, "LogSpeed", 18f,
                        "EN: Ability 1, Log Throw: meters per second the log flies (straight, aimed where you will be). Slower is easier to dodge. RU: Способность 1, «Бросок бревна»: скорость полёта бревна в метрах в секунду (по прямой, туда, где вы окажетесь). Чем медленнее, тем легче увернуться.",
                        true, o++, new AcceptableValueRange<float>(5f, 100f));
                }
                kind.Cooldown2Entry = AbilityCooldown(config, section, kind.Second, 2, kind.Cooldown2, ref o);
                kind.Damage2Entry = AbilityDamage(config, section, kind.Second, 2, kind.Damage2, ref o);
                // Hail keys are bound only when RockHail is the second ability.
                if (kind.Second == ChiefAbility.RockHail)
                {
                    kind.HailThrows = ConfigCategories.BindConfig(config, section, "RockHailThrows", 3,
                        "EN: Ability 2, Rock Hail: how many times the troll throws in a row (its own rock throw at normal speed). RU: Способность 2, «Каменный град»: сколько раз подряд тролль бросает (его собственный бросок камня с обычной скоростью).",
                        true, o++, new AcceptableValueRange<int>(1, 10));
                    kind.HailRocks = ConfigCategories.BindConfig(config, section, "RockHailRocksPerThrow", 2,
                        "EN: Ability 2, Rock Hail: rocks per throw. RU: Способность 2, «Каменный град»: камней за один бросок.",
                        true, o++, new AcceptableValueRange<int>(1, 10));
                    kind.HailPause = ConfigCategories.BindConfig(config, section, "RockHailPauseSeconds", 1f,
                        "EN: Ability 2, Rock Hail: seconds of rest between two throws. RU: Способность 2, «Каменный град»: секунд отдыха между двумя бросками.",
                        true, o++, new AcceptableValueRange<float>(0f, 10f));
                }
                // Checked in either slot, unlike the log and hail keys.
                if (kind.First == ChiefAbility.RottenSpew || kind.Second == ChiefAbility.RottenSpew)
                {
                    kind.SpewRadius = ConfigCategories.BindConfig(config, section, "RottenSpewRadius", 4f,
                        "EN: Rotten Spew: radius of the poison cloud in meters (it looks like Bonemass's cloud, made smaller to fit). RU: «Гнилой плевок»: радиус ядовитого облака в метрах (выглядит как облако Массы костей, уменьшенное под радиус).",
                        true, o++, new AcceptableValueRange<float>(1f, 10f));
                    kind.SpewSeconds = ConfigCategories.BindConfig(config, section, "RottenSpewSeconds", 8f,
                        "EN: Rotten Spew: seconds the poison cloud stays. RU: «Гнилой плевок»: сколько секунд держится ядовитое облако.",
                        true, o++, new AcceptableValueRange<float>(1f, 30f));
                }
                // Same either-slot check; the three crystal keys stay null for kinds without Ice
                // Path.
                if (kind.First == ChiefAbility.IcePath || kind.Second == ChiefAbility.IcePath)
                {
                    kind.PathCrystals = ConfigCategories.BindConfig(config, section, "IcePathCrystals", true,
                        "EN: Ice Path: when true, ice crystals grow along the path (Moder's ice): they push players aside and block the way, then break. RU: «Ледяная тропа»: если true, вдоль тропы вырастают ледяные кристаллы (лёд Модер): отталкивают игроков и перекрывают путь, потом разрушаются.",
                        true, o++);
                    kind.PathCrystalSize = ConfigCategories.BindConfig(config, section, "IcePathCrystalSizePercent", 50f,
                        "EN: Ice Path: size of the crystals in percent of Moder's. RU: «Ледяная тропа»: размер кристаллов в процентах от кристаллов Модер.",
                        true, o++, new AcceptableValueRange<float>(10f, 200f));
                    kind.PathCrystalSeconds = ConfigCategories.BindConfig(config, section, "IcePathCrystalSeconds", 3f,
                        "EN: Ice Path: seconds before the crystals break. RU: «Ледяная тропа»: через сколько секунд кристаллы разрушаются.",
                        true, o++, new AcceptableValueRange<float>(0.5f, 30f));
                }

                // Defaults rise with the catalogue index: k = 0 gives 30 and 5, k = 6 (DeepNorth)
                // gives 90 and 23.
                kind.Gem2 = ConfigCategories.BindConfig(config, section, "Gem2Percent", 30f + 10f * k,
                    "EN: Gems: one always drops; percent chance of a second one (with a third included); by default 30 in the Black Forest and +10 for each biome after it. Every player online past the first adds [Chieftains] GemChancePerPlayer. RU: Самоцветы: один падает всегда; шанс в процентах второго (третий входит сюда же); по умолчанию 30 в Чёрном лесу и +10 за каждый следующий биом. Каждый игрок онлайн сверх первого прибавляет [Chieftains] GemChancePerPlayer.",
                    true, o++, new AcceptableValueRange<float>(0f, 100f));
                kind.Gem3 = ConfigCategories.BindConfig(config, section, "Gem3Percent", 5f + 3f * k,
                    "EN: Gems: percent chance of a third one (part of Gem2Percent); by default 5 in the Black Forest and +3 for each biome after it. RU: Самоцветы: шанс в процентах третьего (входит в Gem2Percent); по умолчанию 5 в Чёрном лесу и +3 за каждый следующий биом.",
                    true, o++, new AcceptableValueRange<float>(0f, 100f));
            }
        }

        /// <summary>
        /// Always binds into the global section, joins the two texts with EN:/RU: prefixes and
        /// consumes one order slot.
        /// </summary>
        private static ConfigEntry<float> Float(
            ConfigFile config, string key, float value, float min, float max, ref int order, string en, string ru)
        {
            return ConfigCategories.BindConfig(config, Section, key, value,
                "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// Suffix for the DamagePercent description: per-rock or per-feather scaling, or a note for
        /// abilities whose damage comes from elsewhere; empty for the rest.
        /// </summary>
        private static string DamageNote(ChiefAbility ability, bool english)
        {
            switch (ability)
            {
                case ChiefAbility.RootGrip:
                case ChiefAbility.Swarm:
                    return english ? " (not used: the roots and the brood hit with their own attacks)" : " (не используется: корни и выводок бьют своими атаками)";
                case ChiefAbility.RockHail: return english ? ", per rock" : ", за каждый камень";
                case ChiefAbility.WarCry:
                    return english ? " (not used; WarCryDamagePercent in [Chieftains])" : " (не используется; WarCryDamagePercent в [Chieftains])";
                case ChiefAbility.FeatherBlades:
                    return english ? ", per feather" : ", за каждое перо";
                default: return string.Empty;
            }
        }

        /// \brief The ability's Russian name for the log: it is always in Russian.
        internal static string AbilityRu(ChiefAbility ability)
        {
            // Same order as the enum; the default arm again stands for IceSpear.
            switch (ability)
            {
                case ChiefAbility.LogThrow: return "«Броска бревна»";
                case ChiefAbility.RockHail: return "«Каменного града»";
                case ChiefAbility.RootGrip: return "«Хватки корней»";
                case ChiefAbility.RottenSpew: return "«Гнилого плевка»";
                case ChiefAbility.Rockfall: return "«Камнепада»";
                case ChiefAbility.IcePath: return "«Ледяной тропы»";
                case ChiefAbility.WarCry: return "«Боевого клича»";
                case ChiefAbility.Ram: return "«Тарана»";
                case ChiefAbility.Swarm: return "«Роя»";
                case ChiefAbility.Crush: return "«Сокрушения»";
                case ChiefAbility.Dive: return "«Пике»";
                case ChiefAbility.FeatherBlades: return "«Перьев-клинков»";
                case ChiefAbility.Blizzard: return "«Бурана»";
                default: return "«Ледяного копья»";
            }
        }

        /// \brief The ability's name for a caption.
        internal static string AbilityName(ChiefAbility ability)
        {
            // Levels.L picks the English or Russian text; OnCast uses this for the on-screen
            // caption.
            switch (ability)
            {
                case ChiefAbility.LogThrow: return Levels.L("Log Throw", "Бросок бревна");
                case ChiefAbility.RockHail: return Levels.L("Rock Hail", "Каменный град");
                case ChiefAbility.RootGrip: return Levels.L("Root Grip", "Хватка корней");
                case ChiefAbility.RottenSpew: return Levels.L("Rotten Spew", "Гнилой плевок");
                case ChiefAbility.Rockfall: return Levels.L("Rockfall", "Камнепад");
                case ChiefAbility.IcePath: return Levels.L("Ice Path", "Ледяная тропа");
                case ChiefAbility.WarCry: return Levels.L("War Cry", "Боевой клич");
                case ChiefAbility.Ram: return Levels.L("Ram", "Таран");
                case ChiefAbility.Swarm: return Levels.L("Swarm", "Рой");
                case ChiefAbility.Crush: return Levels.L("Crush", "Сокрушение");
                case ChiefAbility.Dive: return Levels.L("Dive", "Пике");
                case ChiefAbility.FeatherBlades: return Levels.L("Feather Blades", "Перья-клинки");
                case ChiefAbility.Blizzard: return Levels.L("Blizzard", "Буран");
                default: return Levels.L("Ice Spear", "Ледяное копьё");
            }
        }

        #endregion

        #region statuses

        /// <summary>
        /// Keeps Register to one run per process; set before the work, so a failing log build is
        /// not tried again.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// The status built in Register; SlowHash reads its name hash.
        /// </summary>
        private static SE_Stats _slow;

        /// <summary>
        /// Name of the cloned projectile; LogPrefab switches to it only after the clone has been
        /// added.
        /// </summary>
        private const string LogProjectile = "QUAVETO_ChiefLog_projectile";

        /// \brief The projectile the Troll Chieftain throws: the log once it is made, the troll's rock until then.
        internal static string LogPrefab { get; private set; } = "troll_throw_projectile";

        /// \brief Made once Jotunn is there: the chieftains' slow status and the Troll Chieftain's log.
        internal static void Register()
        {
            // Needs Jotunn's item manager; until it exists the call does nothing and may be
            // repeated later.
            if (_registered || ItemManager.Instance == null) return;
            _registered = true;
            // A stats status with a -40 % movement modifier lasting 3 s; its localisation tokens
            // get their texts just below.
            _slow = ScriptableObject.CreateInstance<SE_Stats>();
            _slow.name = "SE_QUAVETO_ChiefSlow";
            _slow.m_name = "$se_quaveto_chief_slow";
            _slow.m_tooltip = "$se_quaveto_chief_slow_tt";
            _slow.m_speedModifier = -0.4f;
            _slow.m_ttl = 3f;
            // Borrows the icon of the game's Frost status when the object database is already
            // loaded; otherwise the slow has no icon.
            StatusEffect frost = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Frost".GetStableHashCode()) : null;
            if (frost != null) _slow.m_icon = frost.m_icon;
            Shared.AddText("se_quaveto_chief_slow", "Chilled", "Озноб");
            Shared.AddText("se_quaveto_chief_slow_tt", "Slowed by a chieftain's ice.", "Замедлен льдом вожака.");
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_slow, false));
            // The log is optional: any exception leaves LogPrefab at the troll's rock and only
            // logs a warning.
            try { RegisterLog(); }
            catch (Exception e) { Shared.Log.LogWarning("QUAVETO: the chieftain's log could not be made, it throws a rock: " + e.Message); }
        }

        /// \brief The Troll Chieftain's log: a clone of the troll's thrown rock that carries the
        /// mesh of the game's pine log (its most detailed part), scaled to a 3.5 m long log.
        private static void RegisterLog()
        {
            PrefabManager pm = PrefabManager.Instance;
            GameObject proto = pm.GetPrefab("troll_throw_projectile");
            // The half log first, the full log when the half is missing.
            GameObject pine = pm.GetPrefab("PineTree_log_half") ?? pm.GetPrefab("PineTree_log");
            MeshFilter bark = null;
            if (pine != null)
            {
                // Includes inactive children and keeps the mesh with the most vertices that has a
                // renderer beside it, so that renderer's materials can be copied later.
                foreach (MeshFilter candidate in pine.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer renderer = candidate.GetComponent<MeshRenderer>();
                    if (candidate.sharedMesh != null && renderer != null
                        && (bark == null || candidate.sharedMesh.vertexCount > bark.sharedMesh.vertexCount))
                        bark = candidate;
                }
            }
            // Without both the rock and a mesh there is nothing to build, and LogPrefab stays the
            // rock.
            if (proto == null || bark == null)
            {
                Shared.Log.LogWarning("QUAVETO: the troll's rock or the pine log was not found; the Troll Chieftain throws a rock.");
                return;
            }
            // A clone of the rock projectile, so it keeps the rock's flight and hit behaviour and
            // only its look changes.
            GameObject prefab = pm.CreateClonedPrefab(LogProjectile, proto);
            if (prefab == null) return;
            // No lod groups and no rock renderers: the log's own shape replaces them.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            // Only mesh and skinned renderers go, together with their mesh filters; other renderer
            // types on the clone, such as particle or trail renderers, stay.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                MeshFilter filter = r.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(r);
                if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
            }
            Bounds b = bark.sharedMesh.bounds;
            Vector3 s = b.size;
            // Index of the longest bounds axis, 0 = x, 1 = y, 2 = z; ties go to x, then y.
            int longAxis = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            // Length along that axis, and the larger of the other two as thickness, both floored
            // at 0.01 so the divisions below stay finite.
            float size = Mathf.Max(0.01f, s[longAxis]);
            float thickness = Mathf.Max(0.01f, Mathf.Max(s[(longAxis + 1) % 3], s[(longAxis + 2) % 3]));
            // 0.6 m thick and 3.5 m long, lying along the projectile's forward axis.
            Vector3 scale = Vector3.one * (0.6f / thickness);
            // Example: bounds of 0.5 x 0.5 x 7 give longAxis 2, a uniform scale of 0.6 / 0.5 =
            // 1.2, and then z set to 3.5 / 7 = 0.5.
            scale[longAxis] = 3.5f / size;
            // Turns the mesh's long axis onto the child's local z: y through 90 degrees about x, x
            // through 90 degrees about y; z needs no turn.
            Quaternion axis = longAxis == 1 ? Quaternion.Euler(90f, 0f, 0f) : longAxis == 0 ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            GameObject shape = new GameObject("pine_log");
            shape.transform.SetParent(prefab.transform, false);
            shape.transform.localRotation = axis;
            shape.transform.localScale = scale;
            // Offsets the child by the rotated, scaled bounds centre, so the log sits centred on
            // the projectile's origin whatever the mesh's own pivot.
            shape.transform.localPosition = -(axis * Vector3.Scale(b.center, scale));
            shape.AddComponent<MeshFilter>().sharedMesh = bark.sharedMesh;
            MeshRenderer tree = bark.GetComponent<MeshRenderer>();
            // Shares the pine renderer's materials; that renderer was required non-null when bark
            // was chosen.
            shape.AddComponent<MeshRenderer>().sharedMaterials = tree.sharedMaterials;
            // Added before LogPrefab switches, so LogPrefab names the log only once the log is
            // registered.
            pm.AddPrefab(prefab);
            LogPrefab = LogProjectile;
        }

        #endregion

        #region data

        /// <summary>
        /// RPC names and ZDO keys are shared strings between peers; renaming a ZDO key means
        /// chieftains already saved in the world no longer carry it.
        /// </summary>
        private const string Rpc = "QUAVETO_Chief";
        /// <summary>
        /// The Kind key stamped by SpawnAt; its presence is what makes a creature a chieftain for
        /// KindOf, NoLogPatch and StartPatch.
        /// </summary>
        internal const string ZdoKind = "quaveto_chief";
        /// <summary>
        /// The board wave, or -1 for chieftains made by the console command.
        /// </summary>
        internal const string ZdoWave = "quaveto_chiefWave";
        /// <summary>
        /// Comma-separated gem ids rolled with the board entry.
        /// </summary>
        internal const string ZdoGems = "quaveto_chiefGems";
        /// <summary>
        /// ZdoStart and ZdoEnd hold server-clock milliseconds: when the chieftain was made and when
        /// its lifetime ends.
        /// </summary>
        internal const string ZdoStart = "quaveto_chiefStart";
        internal const string ZdoEnd = "quaveto_chiefEnd";
        /// <summary>
        /// A server-clock millisecond end time; DamageFactor adds the War Cry bonus while it lies
        /// in the future.
        /// </summary>
        internal const string ZdoRage = "quaveto_chiefRage";
        /// <summary>
        /// On a summon, the key of the chieftain that called it; EnemyPatch compares it with the
        /// Live value.
        /// </summary>
        internal const string ZdoSummonOf = "quaveto_chiefOf";
        /// <summary>
        /// The spawn position, centre of the wander range.
        /// </summary>
        internal const string ZdoHome = "quaveto_chiefHome";
        /// <summary>
        /// Maximum health right after setup.
        /// </summary>
        internal const string ZdoFull = "quaveto_chiefFull";
        internal const string ZdoCastEnd = "quaveto_chiefCast";
        internal const string ZdoCastLength = "quaveto_chiefCastLen";
        /// <summary>
        /// Hashes computed once, so the lookups below pass them instead of hashing the string keys
        /// on every call.
        /// </summary>
        private static readonly int KindHash = ZdoKind.GetStableHashCode();
        private static readonly int RageHash = ZdoRage.GetStableHashCode();

        /// <summary>
        /// Direct reader of the private m_nview field; when it could not be made, ZdoOf falls back
        /// to GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");

        /// \brief Every chieftain out now: the hostility check's keys, and the ZDO's kind.
        internal static readonly Dictionary<Character, string> Live = new Dictionary<Character, string>();

        /// <summary>
        /// Returns null for a null character or for a view that is missing or no longer valid, so
        /// every caller must handle a null ZDO.
        /// </summary>
        private static ZDO ZdoOf(Character character)
        {
            ZNetView view = character == null ? null : ViewRef != null
                ? ViewRef(character)
                : character.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// \brief The chieftain kind stored on a character's own ZDO, if any.
        internal static Kind KindOf(Character character)
        {
            // Players are never chieftains.
            if (character == null || character.IsPlayer()) return null;
            ZDO zdo = ZdoOf(character);
            string key = zdo == null ? null : zdo.GetString(KindHash, string.Empty);
            Kind kind;
            // An empty key or one not in the catalogue yields null, so that creature is treated as
            // ordinary.
            return !string.IsNullOrEmpty(key) && ByKey.TryGetValue(key, out kind) ? kind : null;
        }

        /// \brief True when the character is a chieftain.
        internal static bool Is(Character character)
        {
            // Reads the ZDO on every call; nothing is cached.
            return KindOf(character) != null;
        }

        /// \brief The chieftain the key names, or null.
        internal static Kind FindKind(string key)
        {
            Kind kind;
            // Trims the key first; the lookup ignores case.
            return string.IsNullOrEmpty(key) || !ByKey.TryGetValue(key.Trim(), out kind) ? null : kind;
        }

        /// \brief The health the chieftain is given, beside its stars and its biome's Health.
        internal static float HealthFactor(Character character)
        {
            Kind kind = KindOf(character);
            // Example: HealthPercent 110 gives 1.1. A non-chieftain gets 1, so the factor can be
            // applied to every creature.
            return kind != null ? Mathf.Clamp(kind.Health != null ? kind.Health.Value : 100f, 10f, 5000f) / 100f : 1f;
        }

        /// \brief The damage the chieftain deals, its ability damage multiplied by this.
        internal static float DamageFactor(Character character)
        {
            Kind kind = KindOf(character);
            if (kind == null) return 1f;
            // Base factor from DamagePercent: 130 means 1.3.
            float factor = Mathf.Clamp(kind.Damage != null ? kind.Damage.Value : 130f, 10f, 1000f) / 100f;
            ZDO zdo = ZdoOf(character);
            // While War Cry lasts the factor grows: 1.3 with WarCryDamagePercent 50 becomes 1.3 *
            // 1.5 = 1.95; a negative setting counts as 0.
            if (zdo != null && zdo.GetLong(RageHash) > NowMs)
                factor *= 1f + Mathf.Max(0f, _rageDamage != null ? _rageDamage.Value : 50f) / 100f;
            return factor;
        }

        /// \brief The creature this one splits into when it dies, or empty.
        internal static string SplitInto(Character character)
        {
            Kind kind = KindOf(character);
            // Empty rather than null, so callers can test the length.
            return kind != null && kind.SplitInto != null ? kind.SplitInto : string.Empty;
        }

        /// \brief The server's clock in milliseconds.
        internal static long NowMs
        {
            // Milliseconds from ZNet's time seconds; all ZDO and board times use this scale, and
            // it reads 0 before the network exists.
            get { return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000d) : 0L; }
        }

        /// \brief A game day's length in seconds, at least 60.
        private static double DaySeconds
        {
            // Floored at 60 s so a very short day cannot shrink lifetimes to almost nothing.
            get { return Math.Max(60L, Plugin.CycleSeconds()); }
        }

        #endregion

        #region drops

        /// \brief The chieftain's drops: its gems (those it was made with, cut or topped up to
        /// the count rolled now) and its idols.
        internal static void AddDrops(Character character, List<KeyValuePair<GameObject, int>> result)
        {
            // Tamed chieftains add nothing; a null result list is ignored.
            Kind kind = KindOf(character);
            if (kind == null || result == null || character.IsTamed()) return;
            // How many: one gem, with the kind's chance of a second and a third on top, and
            // a little more of each for every player online past the first.
            int count = GemCount(kind, ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1);
            // The gems rolled when the chieftain was put on the board; unknown ones are skipped.
            string stamp = ZdoOf(character)?.GetString(ZdoGems);
            List<Gems.Gem> gems = new List<Gems.Gem>();
            // Empty ids from the split are skipped, and duplicates or ids whose gem or prefab is
            // missing are dropped, keeping the stamped order.
            foreach (string id in (stamp ?? string.Empty).Split(','))
            {
                Gems.Gem gem = id.Length > 0 ? Gems.Find(id) : null;
                if (gem != null && Gems.PrefabOf(gem) != null && !gems.Contains(gem)) gems.Add(gem);
            }
            // Example: stamp "a,b,c" with a roll of 2 keeps a and b; a roll of 3 with only two
            // valid stamped gems draws one more below.
            if (gems.Count > count) gems.RemoveRange(count, gems.Count - count);
            else if (gems.Count < count)
            {
                // The top-up pool excludes gems already chosen, so no gem drops twice, and draws
                // from LocalBag so kills leave the board's WorldBag rotation alone. DrawGems caps
                // at the pool size, so fewer gems can drop when the pool is small.
                List<Gems.Gem> fill = GemPool();
                fill.RemoveAll(delegate (Gems.Gem g) { return gems.Contains(g); });
                if (fill.Count > 0) gems.AddRange(DrawGems(fill, count - gems.Count, LocalBag));
            }
            // Each gem drops as a single item.
            foreach (Gems.Gem gem in gems) result.Add(new KeyValuePair<GameObject, int>(Gems.PrefabOf(gem), 1));
            // Idols are added after the gems and independently of their count.
            AddIdols(kind, result);
        }

        /// \brief The gem kinds that can drop now: those in play that have a prefab.
        private static List<Gems.Gem> GemPool()
        {
            // Gems.All filtered to those in play that have a prefab; when it is empty, RollGems
            // stamps nothing and AddDrops adds no top-up.
            List<Gems.Gem> pool = new List<Gems.Gem>();
            foreach (Gems.Gem gem in Gems.All)
                if (Gems.PrefabOf(gem) != null && Gems.InPlay(gem)) pool.Add(gem);
            return pool;
        }

        /// \brief How many gems this chieftain's death rolls for: one, a chance of a second and a
        /// chance of a third on top, the kind's own percentages plus
        /// GemChancePerPlayer for every player on the server past the first. The
        /// third counts into the second.
        internal static int GemCount(Kind kind, int players)
        {
            // bonus = (players - 1) * per-player points, floored at zero, so zero or one player
            // adds nothing.
            float bonus = Mathf.Max(0, players - 1) * Mathf.Max(0f, _gemPerPlayer != null ? _gemPerPlayer.Value : 3f);
            float gem2 = Mathf.Clamp((kind.Gem2 != null ? kind.Gem2.Value : 50f) + bonus, 0f, 100f);
            // Gem3 is clamped to Gem2, so on the shared roll the third-gem band never reaches past
            // the second-gem band.
            float gem3 = Mathf.Clamp((kind.Gem3 != null ? kind.Gem3.Value : 5f) + bonus, 0f, gem2);
            double roll = Rng.NextDouble() * 100.0;
            // One roll in [0, 100): below gem3 gives 3, below gem2 gives 2, otherwise 1. Black
            // Forest alone (30 / 5): roll 4 gives 3, roll 20 gives 2, roll 50 gives 1.
            return roll < gem3 ? 3 : roll < gem2 ? 2 : 1;
        }

        /// <summary>
        /// Seeded from a fresh Guid, so each process rolls differently; shared by gem counts, bag
        /// shuffles and idols.
        /// </summary>
        private static readonly System.Random Rng = new System.Random(Guid.NewGuid().GetHashCode());

        /// \brief How many of the latest drawn gems the bag remembers.
        private const int RecentGems = 7;

        /// \brief Draws <paramref name="count"/> gem kinds, no two alike, from
        /// <paramref name="bag"/>, refilling it with the shuffled <paramref name="pool"/> when it runs out.
        private static List<Gems.Gem> DrawGems(List<Gems.Gem> pool, int count, GemBag bag)
        {
            List<Gems.Gem> picked = new List<Gems.Gem>();
            // Capped at the pool size, so the loop ends: once the bag is refilled it holds every
            // pool gem, and fewer than count of them have been picked.
            count = Mathf.Min(count, pool.Count);
            // Gems left that are not in the pool now (switched off since).
            bag.Left.RemoveAll(delegate (Gems.Gem g) { return !pool.Contains(g); });
            while (picked.Count < count)
            {
                // Draws from the end of Left; the front holds what should come out last.
                int at = bag.Left.FindLastIndex(delegate (Gems.Gem g) { return !picked.Contains(g); });
                if (at < 0)
                {
                    // The bag is empty: refill it with the pool shuffled.
                    List<Gems.Gem> fresh = new List<Gems.Gem>(pool);
                    // Fisher-Yates shuffle of a copy of the pool using the shared Rng.
                    for (int i = fresh.Count - 1; i > 0; i--)
                    {
                        int j = Rng.Next(i + 1);
                        Gems.Gem swap = fresh[i];
                        fresh[i] = fresh[j];
                        fresh[j] = swap;
                    }
                    // Recent and already picked ones go to the front, so they are drawn last.
                    List<Gems.Gem> recent = fresh.FindAll(delegate (Gems.Gem g)
                    { return bag.Recent.Contains(g) || picked.Contains(g); });
                    fresh.RemoveAll(delegate (Gems.Gem g) { return recent.Contains(g); });
                    fresh.InsertRange(0, recent);
                    // Prepended: any leftovers in Left at this point were all picked in this call,
                    // so the search from the end skips them and reaches the fresh gems.
                    bag.Left.InsertRange(0, fresh);
                    continue;
                }
                Gems.Gem gem = bag.Left[at];
                bag.Left.RemoveAt(at);
                picked.Add(gem);
                // Moves the gem to the newest end of Recent; past seven entries the oldest is
                // forgotten.
                bag.Recent.Remove(gem);
                bag.Recent.Add(gem);
                if (bag.Recent.Count > RecentGems) bag.Recent.RemoveAt(0);
            }
            return picked;
        }

        /// \brief One chieftain's gems, separated by commas: three drawn from the world's bag, so the
        /// chieftain comes out with every gem it can drop.
        private static string RollGems(Kind kind)
        {
            // Always three gems, the most GemCount can roll, so at death AddDrops only trims the
            // stamp unless gems have left play or the pool held fewer than three.
            List<Gems.Gem> pool = GemPool();
            if (pool.Count == 0) return string.Empty;
            // Ids are joined with commas; AddDrops splits on commas and LoadBoard on semicolons
            // and commas, so ids must contain neither.
            return string.Join(",", DrawGems(pool, 3, WorldBag).ConvertAll(delegate (Gems.Gem g) { return g.Id; }).ToArray());
        }

        /// \brief IdolsMin to IdolsMax idols of this kind's tier, battle or protection at random.
        private static void AddIdols(Kind kind, List<KeyValuePair<GameObject, int>> result)
        {
            // The maximum is clamped up to the minimum, so IdolsMax below IdolsMin yields exactly
            // IdolsMin idols.
            int min = Mathf.Clamp(_idolsMin != null ? _idolsMin.Value : 1, 0, 20);
            int max = Mathf.Clamp(_idolsMax != null ? _idolsMax.Value : 2, min, 20);
            // The upper bound of Random.Next is exclusive, hence max + 1: min 1 and max 2 give 1
            // or 2.
            int n = Rng.Next(min, max + 1);
            for (int j = 0; j < n; j++)
            {
                // A fair coin chooses IdolPrefab's second argument for each idol separately; a
                // null prefab is skipped, so fewer idols can drop.
                GameObject idol = StarTiers.IdolPrefab(kind.IdolTier, Rng.NextDouble() < 0.5);
                if (idol != null) result.Add(new KeyValuePair<GameObject, int>(idol, 1));
            }
        }

        /// \brief Gems still to draw, and the latest drawn.
        private sealed class GemBag
        {
            /// <summary>
            /// Gems still to draw, taken from the end.
            /// </summary>
            public readonly List<Gems.Gem> Left = new List<Gems.Gem>();
            /// <summary>
            /// The latest draws, oldest first, at most RecentGems long; consulted only when Left is
            /// refilled.
            /// </summary>
            public readonly List<Gems.Gem> Recent = new List<Gems.Gem>();
        }

        /// \brief The world's bag, kept with the board.
        private static readonly GemBag WorldBag = new GemBag();

        /// \brief The bag for gems a kill tops up on its own.
        private static readonly GemBag LocalBag = new GemBag();

        #endregion

        #region board

        /// \brief States: waiting (not found yet), out (in the world now), gone (left).
        private const int Waiting = 0, Out = 1, Gone = 2;

        /// <summary>
        /// Board files live in this folder under the BepInEx config path, one file per world name.
        /// </summary>
        private const string Folder = "QUAVETO-Chieftains";
        /// <summary>
        /// One board line: where a wave's chieftain of one kind waits, whether it is out, and since
        /// when.
        /// </summary>
        internal sealed class Entry
        {
            /// \brief The wave the chieftain belongs to.
            public int Wave;
            public Kind Kind;
            /// \brief The chosen place of the biome.
            public Vector3 Home;
            /// <summary>
            /// Waiting, Out or Gone; the server only moves it upward, since OnReport ignores lower
            /// or equal states.
            /// </summary>
            public int State;
            /// <summary>
            /// Set at creation and at each SetState; ServerTick measures an Out entry's lifetime
            /// from it. Board messages do not carry it, so a client's copy stays 0.
            /// </summary>
            public long Since; // in the current state since, on the server's clock
            /// \brief The gems the chieftain drops.
            public string Gems = string.Empty;
        }

        /// <summary>
        /// On the server the authoritative list, saved to the board file; on a client a copy
        /// replaced whole by each board message.
        /// </summary>
        internal static readonly List<Entry> Board = new List<Entry>();
        /// <summary>
        /// The world the board was loaded for; a different current world, or null after Game.Start,
        /// makes the server reload the file.
        /// </summary>
        private static string _boardWorld;

        /// \brief The latest wave already made: so no wave is made twice.
        private static int _madeWave = -1;

        private static string BoardFile
        {
            // SafeName turns the world name into a file name inside Folder under the config path.
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, Folder), Chronicle.SafeName(World) + ".txt"); }
        }

        private static void LoadBoard()
        {
            // Everything is reset before reading, so a missing or unreadable file leaves an empty
            // board, an empty bag and no wave made, and the current wave is made on the next tick.
            Board.Clear();
            WorldBag.Left.Clear();
            WorldBag.Recent.Clear();
            _madeWave = -1;
            _boardWorld = World;
            try
            {
                if (!File.Exists(BoardFile)) return;
                foreach (string line in File.ReadAllLines(BoardFile))
                {
                    // Fields are semicolon-separated; the special lines have two fields, so they
                    // cannot be taken for entry lines, which need at least seven.
                    string[] f = line.Split(';');
                    int made;
                    // Restores the last wave made, so a restart does not make it again.
                    if (f.Length == 2 && f[0] == "made" && int.TryParse(f[1], out made)) { _madeWave = made; continue; }
                    if (f.Length == 2 && (f[0] == "bag" || f[0] == "recent"))
                    {
                        List<Gems.Gem> target = f[0] == "bag" ? WorldBag.Left : WorldBag.Recent;
                        foreach (string id in f[1].Split(','))
                        {
                            Gems.Gem g = id.Length > 0 ? Gems.Find(id) : null;
                            // Unknown ids and duplicates are dropped; the stored order is kept
                            // because DrawGems draws from the end of Left.
                            if (g != null && !target.Contains(g)) target.Add(g);
                        }
                        continue;
                    }
                    Kind kind;
                    int wave;
                    int state;
                    long since;
                    float x;
                    float y;
                    float z;
                    // Layout: wave;key;state;x;y;z;since[;gems]. An unknown key or any unparsable
                    // number drops the whole line without a message.
                    if (f.Length < 7 || !ByKey.TryGetValue(f[1], out kind) || !int.TryParse(f[0], out wave)
                        || !int.TryParse(f[2], out state)
                        || !long.TryParse(f[6], out since)
                        || !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        || !float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    // The gems field is optional; lines without it load with no stamped gems.
                    string gems = f.Length > 7 ? f[7] : string.Empty;
                    Board.Add(new Entry { Wave = wave, Kind = kind, State = state, Home = new Vector3(x, y, z), Since = since, Gems = gems });
                }
            }
            catch (Exception e) { Shared.Log.LogWarning("QUAVETO: chieftain board could not be read: " + e.Message); }
        }

        private static void SaveBoard()
        {
            try
            {
                List<string> lines = new List<string>();
                // First line the last wave made, then the bag and the recent list, then one line
                // per entry in the layout LoadBoard expects.
                lines.Add("made;" + _madeWave.ToString(CultureInfo.InvariantCulture));
                // The bag too, so a restart keeps the rotation.
                lines.Add("bag;" + string.Join(",", WorldBag.Left.ConvertAll(delegate (Gems.Gem g) { return g.Id; }).ToArray()));
                lines.Add("recent;" + string.Join(",", WorldBag.Recent.ConvertAll(delegate (Gems.Gem g) { return g.Id; }).ToArray()));
                // Coordinates keep at most two decimals, in invariant culture so the file reads
                // back the same under any locale.
                foreach (Entry e in Board)
                    lines.Add(string.Join(";", new string[]
                    {
                        e.Wave.ToString(CultureInfo.InvariantCulture), e.Kind.Key,
                        e.State.ToString(CultureInfo.InvariantCulture),
                        e.Home.x.ToString("0.##", CultureInfo.InvariantCulture),
                        e.Home.y.ToString("0.##", CultureInfo.InvariantCulture),
                        e.Home.z.ToString("0.##", CultureInfo.InvariantCulture),
                        e.Since.ToString(CultureInfo.InvariantCulture), e.Gems ?? string.Empty
                    }));
                // Creates the folder on first save; any IO failure is only logged and the board in
                // memory stays as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(BoardFile));
                File.WriteAllLines(BoardFile, lines.ToArray());
            }
            catch (Exception e) { Shared.Log.LogWarning("QUAVETO: chieftain board could not be saved: " + e.Message); }
        }

        #endregion

        #region waves

        /// \brief Makes wave <paramref name="wave"/> on the board: one chieftain per kind the mode
        /// names now (AllBiomes: every enabled kind; InTurn: one kind apiece), at a spot of its
        /// own biome; a kind with no spot found is left out. Entries not out are dropped first.
        /// <paramref name="salt"/> changes the spots (the forced case).
        private static void MakeWave(int wave, int salt)
        {
            // Keeps only Out entries, so chieftains standing in the world stay tracked while the
            // old wave's waiting ones, never found, are replaced.
            Board.RemoveAll(delegate (Entry e) { return e.State != Out; });
            List<Kind> made = new List<Kind>();
            // Player positions are taken once for the whole wave.
            List<Vector3> players = PlayerSpots();
            int index = 0;
            foreach (Kind kind in KindsOfWave(wave))
            {
                // index counts every kind tried, including those that find no spot, and spreads
                // the kinds over different players in PickHome.
                Vector3? home = PickHome(kind, wave, salt, index++, players);
                if (home == null) continue;
                // Since stamps the wave's creation, and each entry draws its own three gems from
                // the shared world bag, advancing its rotation.
                Board.Add(new Entry { Wave = wave, Kind = kind, Home = home.Value, State = Waiting, Since = NowMs,
                    Gems = RollGems(kind) });
                made.Add(kind);
            }
            // Marked made even when no kind found a spot, so ServerTick does not retry the same
            // wave every 5 s.
            _madeWave = wave;
            SaveBoard();
            // Notice code 3 with the placed keys joined by commas; nothing is announced when no
            // chieftain was placed.
            if (made.Count > 0) Announce(3, string.Join(",", made.ConvertAll(delegate (Kind k) { return k.Key; }).ToArray()));
        }

        private static string World
        {
            get { return ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty; }
        }

        /// \brief The world's wave game days, made lazily and always the same: a gap of
        /// MinDaysBetween to MaxDaysBetween between two, every one chosen by the world's name.
        private static readonly List<int> WaveDays = new List<int>();
        /// <summary>
        /// Cache keys: the world and the settings the WaveDays list was built for.
        /// </summary>
        private static string _wavesWorld;
        private static int _wavesMin;
        private static int _wavesMax;
        private static int _wavesFirst = -1;

        private static void BuildWaves(int day)
        {
            // Clamped to the bound ranges, with the maximum raised to at least the minimum.
            int min = Mathf.Clamp(_minDays != null ? _minDays.Value : 4, 1, 100);
            int max = Mathf.Clamp(_maxDays != null ? _maxDays.Value : 8, min, 100);
            int first = Mathf.Clamp(_firstDay != null ? _firstDay.Value : 3, 0, 1000);
            string world = World;
            // Any change of world or of these three settings discards the list and restarts it at
            // FirstDay.
            if (_wavesWorld != world || _wavesMin != min || _wavesMax != max || _wavesFirst != first)
            {
                // Another world or other settings: the days are made anew.
                _wavesWorld = world;
                _wavesMin = min;
                _wavesMax = max;
                _wavesFirst = first;
                WaveDays.Clear();
                WaveDays.Add(first);
            }
            int hash = world.GetStableHashCode();
            // Extends the list until its last day lies after day, so CurrentWave and NextWaveDay
            // always find a later wave day; a minimum gap of 1 keeps the list strictly rising,
            // which BinarySearch needs.
            while (WaveDays[WaveDays.Count - 1] <= day)
            {
                int index = WaveDays.Count;
                // A fixed mix of the world hash and the list index, so every index gets the same
                // gap in the same world whenever it is computed.
                uint roll = unchecked((uint)((hash ^ (index * 739982445)) * (int)2654435761u));
                roll ^= roll >> 15;
                // Gap = min + roll mod (max - min + 1). With FirstDay 3, min 4 and max 8, the
                // second wave day falls between 7 and 11.
                WaveDays.Add(WaveDays[index - 1] + min + (int)(roll % (uint)(max - min + 1)));
            }
        }

        /// \brief The wave of the game day: the latest chieftain day at or before it.
        private static int CurrentWave(int day)
        {
            BuildWaves(day);
            // An exact hit returns its index; otherwise ~index is the insertion point and the wave
            // is the one before it. FirstDay 3 and day 2 give -1, no wave yet; wave days 3 and 8
            // with day 9 give 1.
            int index = WaveDays.BinarySearch(day);
            return index >= 0 ? index : ~index - 1;
        }

        /// \brief The first chieftain day after the game day.
        private static int NextWaveDay(int day)
        {
            BuildWaves(day);
            // Searches day + 1 so a wave on the day itself does not count; BuildWaves guarantees
            // an entry above day, so the index stays in range.
            int index = WaveDays.BinarySearch(day + 1);
            return WaveDays[index >= 0 ? index : ~index];
        }

        /// \brief Every chieftain kind switched on.
        private static List<Kind> EnabledKinds()
        {
            List<Kind> enabled = new List<Kind>();
            // A kind counts as on while its setting is not bound.
            foreach (Kind kind in Kinds) if (kind.Enabled == null || kind.Enabled.Value) enabled.Add(kind);
            return enabled;
        }

        /// \brief The chieftains a wave makes: every enabled kind, or with InTurn only the
        /// <paramref name="k"/>-th of the enabled ones in turn (none when none is enabled).
        private static List<Kind> KindsOfWave(int k)
        {
            List<Kind> enabled = EnabledKinds();
            // AllBiomes, or no kind enabled, returns the whole enabled list, which may be empty.
            if ((_spawnMode != null ? _spawnMode.Value : ChiefSpawnMode.AllBiomes) == ChiefSpawnMode.AllBiomes
                || enabled.Count == 0) return enabled;
            // Modulo made non-negative: with 5 enabled kinds wave 7 picks index 2, and a negative
            // k still lands in range. Turning kinds on or off changes which kind later waves pick.
            return new List<Kind> { enabled[(k % enabled.Count + enabled.Count) % enabled.Count] };
        }

        /// \brief The enabled chieftain of a biome, or null (disabled in the settings, or none).
        internal static Kind KindFor(Heightmap.Biome biome)
        {
            // First match in catalogue order; the console command uses it for the biome the player
            // stands in.
            foreach (Kind kind in Kinds)
                if (kind.Biome == biome && (kind.Enabled == null || kind.Enabled.Value)) return kind;
            return null;
        }

        /// \brief Where the players are: the local one and every ready peer.
        private static List<Vector3> PlayerSpots()
        {
            List<Vector3> spots = new List<Vector3>();
            // The host's own player counts when there is one.
            if (Player.m_localPlayer != null) spots.Add(Player.m_localPlayer.transform.position);
            if (ZNet.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady()) spots.Add(peer.m_refPos);
            return spots;
        }

        /// \brief True when the spot lies in the kind's biome at least 2 m above the water;
        /// sets its height.
        private static bool HomeFits(Kind kind, ref Vector3 p, float water)
        {
            // The generator's biome at the spot, independent of loaded zones, so the server can
            // test places far from every player.
            if (WorldGenerator.instance.GetBiome(p) != kind.Biome) return false;
            // Height from the world generator, before any terrain edits.
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            // At least 2 m above the water level, which rules out water and the water's edge.
            return p.y >= water + 2f;
        }

        /// \brief A spot of the kind's biome: the nearest one at least 150 m from a player and
        /// within NearPlayersRadius, the players taken in turn; otherwise a random spot of the
        /// biome anywhere in the world; null when none is found.
        private static Vector3? PickHome(Kind kind, int wave, int salt, int index, List<Vector3> players)
        {
            // No world generator, no spot.
            if (WorldGenerator.instance == null) return null;
            // Seeded from world, wave, kind and salt, so remaking a wave places the same spots,
            // while a forced wave's random salt moves them.
            System.Random rng = new System.Random(unchecked(World.GetStableHashCode() ^ (wave * 7919)
                ^ kind.Key.GetStableHashCode() ^ (salt * 104729)));
            // Water level falls back to 30 before the zone system exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float radius = Mathf.Clamp(_nearRadius != null ? _nearRadius.Value : 3000f, 0f, 10000f);
            // Rings around a player, growing outwards, only inside the world.
            if (radius >= _nearPlayersChecked && players.Count > 0)
            {
                // Tries each player once, starting from a different one per kind and per wave:
                // (index + wave + tried) mod players.
                for (int tried = 0; tried < players.Count; tried++)
                {
                    Vector3 player = players[(index + wave + tried) % players.Count];
                    // Ring radii start at 150 m and grow by 50 m or 8 % of the radius, whichever
                    // is larger: 150, 200, ..., 650, 702, and so on.
                    for (float d = _nearPlayersChecked; d <= radius; d += Mathf.Max(50f, d * 0.08f))
                    {
                        // About one sample per 60 m of circumference, kept between 12 and 96: 150
                        // m gives ceil(15.7) = 16 samples, 1000 m gives 96.
                        int count = Mathf.Clamp(Mathf.CeilToInt(d * Mathf.PI * 2f / 60f), 12, 96);
                        // A random starting angle per ring, so samples do not line up from ring to
                        // ring.
                        double start = rng.NextDouble() * Math.PI * 2d;
                        for (int i = 0; i < count; i++)
                        {
                            double a = start + i * Math.PI * 2d / count;
                            Vector3 p = new Vector3(player.x + (float)(d * Math.Cos(a)), 0f, player.z + (float)(d * Math.Sin(a)));
                            // Returns the first fitting sample, so for this player the nearest
                            // ring that touches the biome wins; samples outside the 9600 m disc
                            // are skipped.
                            if (p.x * p.x + p.z * p.z < GuideLimit * GuideLimit && HomeFits(kind, ref p, water)) return p;
                        }
                    }
                }
            }
            // No player, or none near the biome: anywhere in the world.
            for (int attempt = 0; attempt < 6000; attempt++)
            {
                // The square root of a uniform value spreads samples evenly over the disc's area
                // instead of crowding its centre.
                double d = GuideLimit * Math.Sqrt(rng.NextDouble());
                double a = rng.NextDouble() * Math.PI * 2d;
                Vector3 p = new Vector3((float)(d * Math.Cos(a)), 0f, (float)(d * Math.Sin(a)));
                if (HomeFits(kind, ref p, water)) return p;
            }
            // After 6000 misses the kind is left out of this wave.
            return null;
        }

        /// \brief The radius of the world the spots are taken from.
        private const float GuideLimit = 9600f;
        /// <summary>
        /// Inner edge of the near search: rings start this far from the player, and a
        /// NearPlayersRadius below it switches the search off.
        /// </summary>
        private const float _nearPlayersChecked = 150f;

        /// \brief Puts a new wave on the board when its day has come; removes the chieftains
        /// gone or out longer than their lifetime plus half an hour; sends the board.
        private static void ServerTick()
        {
            // Reloads the file when the world changed or after Game.Start cleared _boardWorld.
            if (_boardWorld != World) LoadBoard();
            bool changed = false;
            // -1 before FirstDay.
            int wave = CurrentWave(EnvMan.instance.GetDay());
            // With the near search active the server waits for at least one player before making a
            // wave, so spots can be placed near someone.
            bool near = (_nearRadius != null ? _nearRadius.Value : 3000f) < _nearPlayersChecked || PlayerSpots().Count > 0;
            // Only a wave newer than the last one made, so each wave is made once; switching
            // chieftains off stops new waves but leaves the board.
            if (Enabled && wave >= 0 && wave > _madeWave && near)
            {
                MakeWave(wave, 0);
                changed = true;
            }
            // Lifetime plus 30 minutes of grace, in ms. Example: 1 day of 1800 s gives 1,800,000 +
            // 1,800,000 = 3,600,000 ms.
            long life = (long)(Mathf.Max(0.1f, _lifetimeDays != null ? _lifetimeDays.Value : 1f) * DaySeconds * 1000) + 30 * 60000L;
            long now = NowMs;
            int before = Board.Count;
            // Waiting entries are not aged here; they stay until the next wave replaces them.
            Board.RemoveAll(delegate (Entry e) { return e.State == Gone || (e.State == Out && now - e.Since > life); });
            if (Board.Count != before) { changed = true; SaveBoard(); }
            // Broadcast on any change and otherwise every 15 s, so peers that joined meanwhile get
            // the board.
            if (changed || Time.time >= _nextBroadcast)
            {
                _nextBroadcast = Time.time + 15f;
                SendBoard(0L);
            }
        }

        /// <summary>
        /// Time.time deadlines for the server tick every 5 s and the periodic board broadcast every
        /// 15 s.
        /// </summary>
        private static float _nextServerTick;
        private static float _nextBroadcast;

        private static void SendBoard(long target)
        {
            ZPackage pkg = new ZPackage();
            // Format: the count, then wave, key, state, home and gems per entry; OnBoard reads in
            // the same order, so both must change together. Since is not sent.
            pkg.Write(Board.Count);
            foreach (Entry e in Board)
            {
                pkg.Write(e.Wave);
                pkg.Write(e.Kind.Key);
                pkg.Write(e.State);
                pkg.Write(e.Home);
                // The gems the chieftain will carry once it comes out.
                pkg.Write(e.Gems ?? string.Empty);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, BoardRpc, pkg);
        }

        private static void OnBoard(long sender, ZPackage pkg)
        {
            // The server keeps its own board and only refreshes its pins when a board message
            // reaches it.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { SyncPins(); return; }
            int count = pkg.ReadInt();
            // A client replaces its whole board, dropping entries whose key it does not know.
            Board.Clear();
            for (int i = 0; i < count; i++)
            {
                int wave = pkg.ReadInt();
                string key = pkg.ReadString();
                int state = pkg.ReadInt();
                Vector3 home = pkg.ReadVector3();
                string gems = pkg.ReadString();
                Kind kind;
                if (ByKey.TryGetValue(key, out kind))
                    Board.Add(new Entry { Wave = wave, Kind = kind, State = state, Home = home, Gems = gems });
            }
            SyncPins();
        }

        internal static void Report(int wave, string key, int state)
        {
            // Wave -1 marks command-made chieftains, which have no board entry, so nothing is
            // sent.
            if (ZRoutedRpc.instance == null || wave < 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(wave);
            pkg.Write(key ?? string.Empty);
            pkg.Write(state);
            // Sent without a target peer; only a server acts on it, in OnReport.
            ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, pkg);
        }

        private static void OnReport(long sender, ZPackage pkg)
        {
            int wave = pkg.ReadInt();
            string key = pkg.ReadString();
            int state = pkg.ReadInt();
            // The package is read before this check; anything but the server ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Matched by wave and key: one entry per kind per wave.
            Entry entry = Board.Find(delegate (Entry e) { return e.Wave == wave && e.Kind.Key == key; });
            // States only move forward, so a late Out after Gone, or a repeated report, is
            // ignored.
            if (entry == null || state <= entry.State) return;
            SetState(entry, state);
        }

        private static void SetState(Entry entry, int state)
        {
            // Stamps Since for the lifetime check; Gone removes the entry at once, and the board
            // is saved and broadcast every time.
            entry.State = state;
            entry.Since = NowMs;
            if (state == Gone) Board.Remove(entry);
            SaveBoard();
            SendBoard(0L);
        }

        #endregion

        #region map marks

        /// \brief One boss pin per chieftain on the board;
        /// added and removed only when they need to change.
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Looked up by name and called with whatever parameter list it has; when it is missing,
        /// AddPin returns null and no pins are made.
        /// </summary>
        private static readonly MethodInfo AddPinMethod = AccessTools.Method(typeof(Minimap), "AddPin");

        private static Minimap.PinData AddPin(Vector3 at, string name)
        {
            if (AddPinMethod == null) return null;
            // Only the first three parameters (position, pin type, name) are filled; the rest take
            // their declared defaults, or false, zero or null, so different parameter lists still
            // bind. The method must take at least three parameters.
            ParameterInfo[] parameters = AddPinMethod.GetParameters();
            object[] args = new object[parameters.Length];
            args[0] = at;
            args[1] = Minimap.PinType.Boss;
            args[2] = name;
            for (int i = 3; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                args[i] = p.HasDefaultValue ? p.DefaultValue
                    : p.ParameterType == typeof(bool) ? (object)false
                    : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }
            // Null when the call returns anything other than PinData.
            return AddPinMethod.Invoke(Minimap.instance, args) as Minimap.PinData;
        }

        private static void SyncPins()
        {
            if (Minimap.instance == null) return;
            // With chieftains or map marks off nothing is wanted, so every existing pin is
            // removed.
            bool show = Enabled && (_mapMarks == null || _mapMarks.Value);
            Dictionary<string, Entry> wanted = new Dictionary<string, Entry>();
            // Keyed by wave and kind, for example "4:Swamp", so a new wave's chieftain of the same
            // kind gets a fresh pin at its new home.
            if (show) foreach (Entry e in Board) wanted[e.Wave + ":" + e.Kind.Key] = e;
            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (string key in new List<string>(Pins.Keys))
                if (!wanted.ContainsKey(key))
                {
                    if (Pins[key] != null) Minimap.instance.RemovePin(Pins[key]);
                    Pins.Remove(key);
                }
            foreach (KeyValuePair<string, Entry> pair in wanted)
                if (!Pins.ContainsKey(pair.Key)) Pins[pair.Key] = AddPin(pair.Value.Home, pair.Value.Kind.Name);
        }

        #endregion

        #region the world

        /// <summary>
        /// Deadline for the next client wake check, every 2 s; reset at Game.Start.
        /// </summary>
        private static float _nextTick;

        /// \brief The wake check: a waiting chieftain comes out when the local player is within
        /// WakeDistance of its mark.
        private static void Tick(Player player)
        {
            // Nothing to do until the server's settings have arrived and the scene is up; a dead,
            // indoor or teleporting player wakes nothing.
            if (!Enabled || !Plugin.ServerConfigReady() || ZNetScene.instance == null || ZoneSystem.instance == null || Board.Count == 0) return;
            if (player.IsDead() || player.InInterior() || player.IsTeleporting()) return;
            float wake = Mathf.Clamp(_wake != null ? _wake.Value : 100f, 30f, 300f);
            // Loops over a copy of the board.
            foreach (Entry entry in Board.ToArray())
            {
                // Only waiting entries within the horizontal wake distance of the local player.
                if (entry.State != Waiting || Utils.DistanceXZ(player.transform.position, entry.Home) > wake) continue;
                // Out when it is already there, or when it could be made now.
                if (!ChieftainNear(entry.Home, entry.Kind, entry.Wave, WanderRadius + 50f)
                    && SpawnAt(entry.Home, entry.Kind, entry.Wave, false, entry.Gems) == null) continue;
                // Reached when a chieftain of this wave already stands within WanderRadius + 50 m,
                // or SpawnAt made one; if spawning fails the entry stays waiting and is tried
                // again at the next check. The server sets the state itself; a client marks its
                // copy and reports, and the server's broadcast then confirms it.
                if (ZNet.instance != null && ZNet.instance.IsServer()) SetState(entry, Out);
                else { entry.State = Out; Report(entry.Wave, entry.Kind.Key, Out); }
                // Shown to the finder only; an unbound Message setting counts as on.
                if (_message == null || _message.Value)
                    player.Message(MessageHud.MessageType.Center,
                        Levels.L("<color=#FFB43A>" + entry.Kind.Name + "</color> is near!",
                                  "<color=#FFB43A>" + entry.Kind.Name + "</color> рядом!"));
            }
        }

        /// <summary>True when a chieftain of <paramref name="kind"/> made for wave
        /// <paramref name="wave"/> is alive within <paramref name="radius"/> of
        /// <paramref name="at"/>.</summary>
        private static bool ChieftainNear(Vector3 at, Kind kind, int wave, float radius)
        {
            // Scans every loaded character; kind and ZDO wave must both match, so a command-made
            // chieftain with wave -1 never counts for a board entry.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || KindOf(c) != kind) continue;
                ZDO zdo = ZdoOf(c);
                if (zdo == null || zdo.GetInt(ZdoWave, -1) != wave) continue;
                // Horizontal distance, as in the wake check.
                if (Utils.DistanceXZ(c.transform.position, at) <= radius) return true;
            }
            return false;
        }

        /// \brief With <paramref name="exact"/> it comes out on the spot itself (a spot the caller has
        /// picked), not scattered around it.
        internal static Character SpawnAt(Vector3 center, Kind kind, int wave, bool anywhere, string gems = null, string prefabOverride = null, bool exact = false)
        {
            // The prefab in order of preference: the caller's override, Bonecaller.ChiefPrefab for
            // this kind, the bound Prefab setting, the catalogue prefab.
            string prefab = prefabOverride ?? Bonecaller.ChiefPrefab(kind) ?? (kind.PrefabEntry != null ? kind.PrefabEntry.Value : kind.Prefab);
            GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (template == null)
            {
                Shared.Log.LogWarning("QUAVETO: chieftain creature '" + prefab + "' not found.");
                return null;
            }
            Vector3 position = Vector3.zero;
            bool found = false;
            // Up to 40 tries: the first 15 within 12 m of center, the rest within 40 m; with exact
            // every try uses center itself.
            for (int attempt = 0; attempt < 40 && !found; attempt++)
            {
                Vector2 n = exact ? Vector2.zero : UnityEngine.Random.insideUnitCircle * (attempt < 15 ? 12f : 40f);
                Vector3 candidate = center + new Vector3(n.x, 0f, n.y);
                float h;
                // Needs solid ground found by the height probe and at least 0.5 m above the water.
                if (!ZoneSystem.instance.GetSolidHeight(candidate, out h, 1000) || h < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                candidate.y = h;
                // Off-biome spots are rejected unless anywhere is set, as the console command does
                // for a named kind.
                if (!anywhere && WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(candidate) != kind.Biome) continue;
                // Not within 10 m of a player base area.
                if (EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase, 10f) != null) continue;
                position = candidate;
                found = true;
            }
            // No spot: null, and Tick keeps the entry waiting.
            if (!found) return null;
            // Raised 0.5 m above the ground with a random heading.
            GameObject go = UnityEngine.Object.Instantiate(template, position + Vector3.up * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character character = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            // A prefab without a Character or a valid network view is destroyed again and reported
            // as a failure.
            if (character == null || view == null || !view.IsValid())
            {
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
                return null;
            }
            long now = NowMs;
            ZDO zdo = view.GetZDO();
            // Written right after Instantiate, before the creature's Start runs, so StartPatch
            // already finds the kind.
            zdo.Set(ZdoKind, kind.Key);
            zdo.Set(ZdoWave, wave);
            // Gems are stamped only when given; a chieftain without a stamp gets all its gems
            // drawn at death.
            if (!string.IsNullOrEmpty(gems)) zdo.Set(ZdoGems, gems);
            zdo.Set(ZdoStart, now);
            double day = DaySeconds * 1000.0;
            // No grace here: the 30 minutes are added only on the board side in ServerTick.
            zdo.Set(ZdoEnd, now + (long)(Mathf.Max(0.1f, _lifetimeDays != null ? _lifetimeDays.Value : 1f) * day));
            // The spawn place: the wander range is around it.
            zdo.Set(ZdoHome, position);
            // Its affixes from the kind's own settings (Armored never).
            SetAffixes(zdo, kind);
            // The Bonecaller's prefab gets its own affixes.
            if (Bonecaller.IsPrefab(prefab)) Bonecaller.SetAffixes(character);
            // One star above the preset's top.
            Plugin.SetRolledLevel(character, StarTiers.PresetMaxStars() + 1);
            // Health is set up after the level, then the creature is healed to the new maximum,
            // which is also stored as ZdoFull.
            BiomeSettings.SetupHealth(character);
            character.SetHealth(character.GetMaxHealth());
            zdo.Set(ZdoFull, character.GetMaxHealth());
            // Only a MonsterAI gets these settings; other brains keep their defaults.
            MonsterAI ai = character.GetBaseAI() as MonsterAI;
            if (ai != null)
            {
                // It does not hunt players across the world and does not despawn by day.
                ai.SetHuntPlayer(false);
                ai.SetDespawnInDay(false);
            }
            AbilityFx.Play(position, Quaternion.identity, "vfx_spawn");
            return character;
        }

        /// <summary>The chieftain's affixes, at most two, from the kind's settings; Armored and
        /// unknown names are left out.</summary>
        private static void SetAffixes(ZDO zdo, Kind kind)
        {
            // Parses the comma list without regard to case; unknown names, None, Armored and
            // repeats are skipped.
            List<Affix> rolled = new List<Affix>();
            foreach (string name in (kind.AffixesEntry != null ? kind.AffixesEntry.Value : kind.Affixes)
                .Split(','))
            {
                Affix a;
                if (Enum.TryParse(name.Trim(), true, out a) && a != Affix.None && a != Affix.Armored && !rolled.Contains(a))
                    rolled.Add(a);
            }
            // First affix or -1 when there is none; the second slot stays 0 without a second
            // affix. Only the first two are stored, so a third listed affix is dropped.
            zdo.Set("quaveto_affix", rolled.Count > 0 ? (int)rolled[0] : -1);
            zdo.Set("quaveto_affix2", rolled.Count > 1 ? (int)rolled[1] : 0);
        }

        #endregion

        #region message

        /// \brief 3: the chieftains of a day came (the key lists them); 1: one was killed;
        /// any other: one left.
        internal static void Announce(int what, string key)
        {
            // Without routing the notice is dropped.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(what);
            pkg.Write(key ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        }

        private static void OnMessage(long sender, ZPackage pkg)
        {
            int what = pkg.ReadInt();
            string key = pkg.ReadString();
            Player player = Player.m_localPlayer;
            // Silenced by the Message setting as read on each peer.
            if (player == null || !(_message == null || _message.Value)) return;
            // Code 3 ignores the key and shows one line in the centre.
            if (what == 3) { player.Message(MessageHud.MessageType.Center, Levels.L("The chieftains have woken!", "Вожаки проснулись!")); return; }
            Kind kind;
            if (!ByKey.TryGetValue(key, out kind)) return;
            string name = "<color=#FFB43A>" + kind.Name + "</color>";
            // Code 1 says slain, any other code says left.
            player.Message(MessageHud.MessageType.TopLeft, what == 1 ? Levels.L(name + " is slain!", name + " повержен!") : Levels.L(name + " has left.", name + " ушёл."));
        }

        /// <summary>
        /// Routed RPC names; RegisterPatch registers a handler for each.
        /// </summary>
        private const string CastRpc = "QUAVETO_ChiefCast";
        private const string BoardRpc = "QUAVETO_ChiefBoard";
        private const string ReportRpc = "QUAVETO_ChiefReport";
        private const string ForceRpc = "QUAVETO_ChiefForce";

        /// \brief Tells every client which ability a chieftain casts, and where.
        internal static void AnnounceCast(Character chief, Kind kind, ChiefAbility ability)
        {
            if (ZRoutedRpc.instance == null || chief == null || kind == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(kind.Key);
            pkg.Write((int)ability);
            // The caster's position goes along so each client can apply its own 50 m range.
            pkg.Write(chief.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CastRpc, pkg);
        }

        private static void OnCast(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            // The int is cast back without a range check; an unlisted value shows as Ice Spear
            // through AbilityName's default arm.
            ChiefAbility ability = (ChiefAbility)pkg.ReadInt();
            Vector3 at = pkg.ReadVector3();
            Player player = Player.m_localPlayer;
            Kind kind;
            // Full 3D distance here, unlike the horizontal wake check.
            if (player == null || player.IsDead() || !(_castMessage == null || _castMessage.Value) || !ByKey.TryGetValue(key, out kind) || Vector3.Distance(player.transform.position, at) > 50f) return;
            player.Message(MessageHud.MessageType.Center, "<color=#FFB43A>" + kind.Name + "</color>: «" + AbilityName(ability) + "»!");
        }

        private static void OnForce(long sender, ZPackage pkg)
        {
            // Only a server with a running environment forces a wave.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null) return;
            if (_boardWorld != World) LoadBoard();
            // Remakes the current wave, at least wave 0, with a random non-zero salt, so the spots
            // differ from the regular ones; it drops waiting entries and sets _madeWave, so the
            // regular tick does not make this wave again.
            MakeWave(Mathf.Max(0, CurrentWave(EnvMan.instance.GetDay())), UnityEngine.Random.Range(1, int.MaxValue));
            // An extra broadcast, since MakeWave itself only saves.
            SendBoard(0L);
        }

        /// \brief The <c>g3a3chief</c> console command.
        internal static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("g3a3chief",
                "[QUAVETO] g3a3chief [biome|days|now]: a chieftain 30 m away now (of the biome you stand in, or " +
                "the one named); 'days' tells the chieftain days and the board; 'now' puts new chieftains on the board",
                (Terminal.ConsoleEventFailable)(args =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || ZNet.instance == null) return "no player";
                    // args[1] is the first word after the command.
                    string what = args.Length > 1 ? args[1].Trim() : string.Empty;
                    if (what.Equals("days", StringComparison.OrdinalIgnoreCase) && EnvMan.instance != null)
                    {
                        int day = EnvMan.instance.GetDay();
                        // Prints the day, the next wave day and the spawn mode, then every board
                        // entry with its state, home and horizontal distance from the player.
                        args.Context?.AddString(string.Format("QUAVETO: day {0}; next chieftain day {1}; {2}", day, NextWaveDay(day), (object)_spawnMode?.Value));
                        foreach (Entry entry in Board)
                            args.Context?.AddString(string.Format("  {0}: {1} at {2:0} {3:0}, {4:0} m", entry.Kind.Key, entry.State == Out ? "out" : (object)"waiting", entry.Home.x, entry.Home.z, Utils.DistanceXZ(player.transform.position, entry.Home)));
                        return true;
                    }
                    if (what.Equals("now", StringComparison.OrdinalIgnoreCase))
                    {
                        // Sent without a target; OnForce acts only on the server.
                        ZRoutedRpc.instance?.InvokeRoutedRPC(ForceRpc, new ZPackage());
                        args.Context?.AddString("QUAVETO: new chieftains asked of the server");
                        return true;
                    }
                    Kind named;
                    // A named kind, else the enabled kind of the player's biome; a named kind
                    // spawns with anywhere set, so it may stand outside its biome.
                    Kind kind = what.Length > 0 && ByKey.TryGetValue(what, out named) ? named : KindFor(player.GetCurrentBiome());
                    if (kind == null) return "no chieftain here; biomes: " + string.Join(", ", Array.ConvertAll(Kinds, delegate (Kind k) { return k.Key; }));
                    // A point exactly 30 m away in a random direction; SpawnAt may still scatter
                    // it by up to 40 m.
                    Vector2 n = UnityEngine.Random.insideUnitCircle.normalized * 30f;
                    // Wave -1 keeps it off the board: Report sends nothing for it, and with no
                    // gems stamped it draws all of them at death.
                    Character made = SpawnAt(player.transform.position + new Vector3(n.x, 0f, n.y), kind, -1, what.Length > 0);
                    args.Context?.AddString(made != null ? "QUAVETO: " + kind.English + " made" : "QUAVETO: no place found (the chieftain stands in its own biome)");
                    return true;
                }), true, false, false, false, false, false, null, false, false, false);
        }

        #endregion

        #region patches

        /// \brief Once the world is up: the wake check, every few seconds.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                // Local player only, every 2 s; pins are synced before the wake check, and any
                // exception is logged so the Update loop keeps running.
                if (__instance != Player.m_localPlayer || Time.time < _nextTick) return;
                _nextTick = Time.time + 2f;
                try { SyncPins(); Tick(__instance); }
                catch (Exception e) { Shared.Log.LogWarning("QUAVETO: chieftain check failed: " + e.Message); }
            }
        }

        /// \brief The board, kept by the server.
        [HarmonyPatch(typeof(Game), "Update")]
        private static class ServerTickPatch
        {
            private static void Postfix()
            {
                // Server only, and only once routing, environment and world generator exist; every
                // 5 s.
                if (Time.time < _nextServerTick || ZNet.instance == null || !ZNet.instance.IsServer()
                    || EnvMan.instance == null || ZRoutedRpc.instance == null || WorldGenerator.instance == null) return;
                _nextServerTick = Time.time + 5f;
                try { ServerTick(); }
                catch (Exception e) { Shared.Log.LogWarning("QUAVETO: chieftain board failed: " + e.Message); }
            }
        }

        /// \brief The notices and the server requests get their handlers at the game start.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                // Resets the client check timer and registers every handler; the board and pins
                // start empty, and clearing _boardWorld makes the server reload its file.
                _nextTick = 0f;
                ZRoutedRpc.instance?.Register<ZPackage>(Rpc, OnMessage);
                ZRoutedRpc.instance?.Register<ZPackage>(CastRpc, OnCast);
                ZRoutedRpc.instance?.Register<ZPackage>(BoardRpc, OnBoard);
                ZRoutedRpc.instance?.Register<ZPackage>(ReportRpc, OnReport);
                ZRoutedRpc.instance?.Register<ZPackage>(ForceRpc, OnForce);
                Board.Clear();
                Pins.Clear();
                _boardWorld = null;
            }
        }

        /// \brief A chieftain whose creature has several item sets loses the sets that hold a
        /// log, as long as at least one set is left.
        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        private static class NoLogPatch
        {
            private static void Prefix(Humanoid __instance)
            {
                Humanoid.ItemSet[] sets = __instance.m_randomSets;
                // Acts only when the creature has a chieftain key and at least two item sets.
                if (sets == null || sets.Length < 2 || string.IsNullOrEmpty(ZdoOf(__instance)?.GetString(KindHash))) return;
                List<Humanoid.ItemSet> kept = new List<Humanoid.ItemSet>();
                foreach (Humanoid.ItemSet set in sets)
                {
                    if (set == null || HoldsLog(set)) continue;
                    kept.Add(set);
                }
                // Replaced only when something was removed and at least one set survives; if every
                // set holds a log, all are kept.
                if (kept.Count > 0 && kept.Count < sets.Length) __instance.m_randomSets = kept.ToArray();
            }

            private static bool HoldsLog(Humanoid.ItemSet set)
            {
                if (set.m_items == null) return false;
                foreach (GameObject item in set.m_items)
                    if (item != null && ((UnityEngine.Object)item).name.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                return false;
            }
        }

        /// <summary>With HostileToCreatures, a chieftain out now and any other creature are
        /// enemies, except the chieftain's own summons.</summary>
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        private static class EnemyPatch
        {
            private static void Postfix(Character __0, Character __1, ref bool __result)
            {
                // Only ever turns false into true; existing enemies, no live chieftains, a
                // character paired with itself, or hostility off leave the result alone.
                if (__result || Live.Count == 0 || __0 == null || __1 == null || __0 == __1
                    || !(_hostile?.Value ?? true)) return;
                Character chief;
                Character other;
                string key;
                // Either argument may be the chieftain; the other is then checked for being its
                // summon.
                if (Live.TryGetValue(__0, out key)) { chief = __0; other = __1; }
                else if (Live.TryGetValue(__1, out key)) { chief = __1; other = __0; }
                else return;
                ZDO zdo = ZdoOf(other);
                // A summon whose ZdoSummonOf equals the chieftain's Live value stays friendly.
                if (zdo != null && !string.IsNullOrEmpty(key) && zdo.GetString(ZdoSummonOf) == key) return;
                // A raid's chieftain keeps the game's own enmities.
                if (SpecialRaids.Is(chief) || ChieftainRaid.Is(chief)) return;
                __result = chief != null;
            }
        }

        /// \brief Every chieftain gets its brain when it starts.
        [HarmonyPatch]
        private static class StartPatch
        {
            /// <summary>
            /// Both Start methods are patched.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "Start");
                yield return AccessTools.Method(typeof(Humanoid), "Start");
            }

            private static void Postfix(Character __instance)
            {
                // The GetComponent check keeps it to one brain even when both patched Start
                // methods run for the same creature.
                if (__instance == null || __instance.IsPlayer() || !Is(__instance) || __instance.GetComponent<ChieftainBrain>() != null) return;
                __instance.gameObject.AddComponent<ChieftainBrain>();
            }
        }

        /// \brief A chieftain's hover name is its own, in gold.
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class NamePatch
        {
            /// <summary>
            /// Runs after other postfixes, so the chieftain's name is the one left.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance, ref string __result)
            {
                Kind kind = KindOf(__instance);
                // A Bonecaller chieftain shows Bonecaller.Name instead of the kind's name.
                if (kind != null) __result = "<color=#FFB43A>" + (Bonecaller.Is(__instance) ? Bonecaller.Name : kind.Name) + "</color>";
            }
        }

        /// \brief The chieftain's death, by its owner, once: the notice to everyone and the
        /// report to the board.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            /// <summary>
            /// A prefix, so the ZDO is still read before the death is processed.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                Kind kind = KindOf(__instance);
                ZDO zdo = kind != null ? ZdoOf(__instance) : null;
                ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                // Only the owning peer acts, and the quaveto_chiefDead flag on the ZDO stops a
                // second run for the same creature.
                if (zdo == null || view == null || !view.IsOwner() || zdo.GetBool("quaveto_chiefDead", false)) return;
                zdo.Set("quaveto_chiefDead", true);
                Announce(1, kind.Key);
                // Reports Gone with the ZDO's wave; a command-made chieftain carries -1, so Report
                // sends nothing, though the slain notice still goes out.
                Report(zdo.GetInt(ZdoWave, -1), kind.Key, Gone);
            }
        }

        #endregion
    }
}
