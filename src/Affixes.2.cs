/*
 * Gives hostile creatures one of seven affixes and stores it in the creature's ZDO. Bind registers
 * every config entry and must run before anything reads the per-affix entries, because Pick and
 * Allowed read Weight.Value and Enabled.Value with no null check. Register builds the Frozen
 * status effect once. When a creature starts, StartPatch checks Eligible, lets Roll store the
 * result as an int under ZdoAffix, and attaches an AffixState component. The remaining Harmony
 * patches then read that stored value on the hit, receive, heal and death paths. Parsed forms of
 * the exclude list, the gender list and each biome list are kept in static caches, which are
 * rebuilt whenever the raw config text changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // RU: особые мобы. При рождении моб может получить один из семи аффиксов: шанс — AffixChance биома,
    // какой аффикс — по весу Weight. Аффикс хранится в ZDO моба и виден в его имени.
    internal static class Affixes
    {
        /// <summary>
        /// The int under this key is 0 when the creature has not been rolled yet and -1 when it was
        /// rolled and got no affix; otherwise it holds an Affix value from 1 through Splitting.
        /// AffixOf turns 0, -1 and any out-of-range value into None.
        /// </summary>
        internal const string ZdoAffix = "quaveto_affix";
        /// <summary>
        /// A bool flag read by IsCopy; when it is set, LootFactor and IdolFactor scale the creature
        /// by CopyLootPercent.
        /// </summary>
        internal const string ZdoCopy = "quaveto_affixCopy";
        /// <summary>
        /// Key of an optional second affix, read by SecondOf; Has accepts a match in either slot,
        /// and DeathPatch runs the death effect of both.
        /// </summary>
        internal const string ZdoAffix2 = "quaveto_affix2";
        /// <summary>
        /// The keys are hashed once so that AffixOf and SecondOf can read the ZDO with an int key
        /// instead of hashing the string on every call.
        /// </summary>
        private static readonly int AffixHash = StringExtensionMethods.GetStableHashCode(ZdoAffix);
        private static readonly int Affix2Hash = StringExtensionMethods.GetStableHashCode(ZdoAffix2);

        // RU: метка удара с добавленным холодом; при получении удара снимается обратно в EnemyHit.
        internal const HitData.HitType AffixTag = (HitData.HitType)202;
        /// <summary>
        /// HitPatch puts this type on hits from a Venomous attacker; TakePatch turns only AffixTag
        /// back into EnemyHit, not this one.
        /// </summary>
        internal const HitData.HitType PoisonTag = (HitData.HitType)204;

        /// <summary>
        /// The union of the nine biomes named in the Biomes option; MaskOf falls back to it when a
        /// Biomes list is empty or none of its parts parse.
        /// </summary>
        private const Heightmap.Biome AnyBiome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
            | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth
            | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;

        // RU: эффект заморозки ледяного кольца
        internal const string FrozenName = "SE_QUAVETO_Frozen";
        /// <summary>
        /// Built once by Register; ApplyFrozen keeps its duration in step with FreezeSeconds.
        /// </summary>
        private static SE_Stats _frozen;
        /// <summary>
        /// Reads false until Bind has created the entry, so every path gated on Enabled stays off
        /// before the config is loaded.
        /// </summary>
        internal static bool Enabled
        {
            get { return _enabled != null && _enabled.Value; }
        }
        /// <summary>
        /// Unlike Enabled, this reads true while the entry is still unbound.
        /// </summary>
        internal static bool Glow
        {
            get { return _glow == null || _glow.Value; }
        }
        /// <summary>
        /// Uses 6 before Bind runs; the clamp to 1–30 matches the entry's own range, so 0.5 becomes
        /// 1 and 45 becomes 30.
        /// </summary>
        internal static float DotSeconds
        {
            get { return Mathf.Clamp(_dotSeconds?.Value ?? 6f, 1f, 30f); }
        }
        /// <summary>
        /// Reads 0 until Register has built the effect.
        /// </summary>
        internal static int FrozenHash
        {
            get { return _frozen != null ? _frozen.NameHash() : 0; }
        }

        /// <summary>
        /// One instance per affix: fixed text and color, the config entries that Bind fills in, and
        /// a biome mask cache that only MaskOf writes.
        /// </summary>
        internal sealed class Settings
        {
            internal Affix Affix;
            internal string Key;
            internal string En;
            /// <summary>
            /// Four Russian adjective forms indexed by GenderOf: 0 masculine, 1 feminine, 2 neuter,
            /// 3 plural.
            /// </summary>
            internal string[] Ru;
            internal Color Color;
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<int> Weight;
            internal ConfigEntry<bool> InRaids;
            internal ConfigEntry<string> Biomes;
            internal ConfigEntry<int> LootPercent;
            internal ConfigEntry<int> IdolChancePercent;
            /// <summary>
            /// Starts as null, so the first MaskOf call parses even an empty Biomes string, since
            /// string.Empty differs from null.
            /// </summary>
            internal string BiomesRaw;
            internal Heightmap.Biome BiomeMask = AnyBiome;
        }

        /// <summary>
        /// The order here is the order in which Pick lays out weight intervals, so reordering
        /// changes which roll maps to which affix. Key also names the config section
        /// "Affixes.&lt;Key&gt;" and picks the Armored defaults.
        /// </summary>
        private static readonly Settings[] All =
        {
            new Settings { Affix = Affix.Explosive, Key = "Explosive", En = "Explosive", Ru = new[] { "Взрывоопасный", "Взрывоопасная", "Взрывоопасное", "Взрывоопасные" }, Color = new Color(1f, 0.55f, 0.1f) },
            new Settings { Affix = Affix.Poisonous, Key = "Poisonous", En = "Venomous", Ru = new[] { "Ядовитый", "Ядовитая", "Ядовитое", "Ядовитые" }, Color = new Color(0.45f, 1f, 0.2f) },
            new Settings { Affix = Affix.Armored, Key = "Armored", En = "Armored", Ru = new[] { "Бронированный", "Бронированная", "Бронированное", "Бронированные" }, Color = new Color(0.75f, 0.82f, 0.95f) },
            new Settings { Affix = Affix.Magic, Key = "Magic", En = "Arcane", Ru = new[] { "Магический", "Магическая", "Магическое", "Магические" }, Color = new Color(0.75f, 0.35f, 1f) },
            new Settings { Affix = Affix.Frost, Key = "Frost", En = "Icy", Ru = new[] { "Ледяной", "Ледяная", "Ледяное", "Ледяные" }, Color = new Color(0.45f, 0.85f, 1f) },
            new Settings { Affix = Affix.Bloody, Key = "Bloody", En = "Bloodthirsty", Ru = new[] { "Кровавый", "Кровавая", "Кровавое", "Кровавые" }, Color = new Color(1f, 0.12f, 0.12f) },
            new Settings { Affix = Affix.Splitting, Key = "Splitting", En = "Splitting", Ru = new[] { "Делящийся", "Делящаяся", "Делящееся", "Делящиеся" }, Color = new Color(1f, 0.9f, 0.3f) }
        };

        // RU: род русских названий ванильных мобов не мужского рода (1 — женский, 3 — множественное)
        private static readonly Dictionary<string, int> RuGender = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Leech", 1 }, { "Abomination", 1 }, { "Bat", 1 }, { "Bat_Swamp", 1 }, { "BlobTar", 1 },
            { "FallenValkyrie", 1 }, { "ShadowPerson", 1 }, { "Ghost_Void", 1 }, { "BonemawSerpent", 1 },
            { "JotunWitch", 1 }, { "Barka", 1 }, { "Skeleton_Poison", 3 }
        };

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Parsed lazily by Excluded into ExcludeList.
        /// </summary>
        private static ConfigEntry<string> _exclude;
        private static ConfigEntry<float> _dotSeconds;
        private static ConfigEntry<bool> _glow;
        /// <summary>
        /// Parsed lazily by GenderOf into GenderExtra.
        /// </summary>
        private static ConfigEntry<string> _gender;
        /// <summary>
        /// The string entries below are read through Amount: a plain number is a fixed value, and a
        /// trailing % takes a share of a reference value chosen by the caller.
        /// </summary>
        internal static ConfigEntry<string> ExplosionDamage;
        internal static ConfigEntry<string> ExplosionBuildingDamage;
        internal static ConfigEntry<float> ExplosionRadius;
        internal static ConfigEntry<float> ExplosionFuse;
        internal static ConfigEntry<ExplosionMode> ExplosionModeEntry;
        internal static ConfigEntry<string> ExplosionBurn;
        internal static ConfigEntry<float> ExplosionLookPercent;
        internal static ConfigEntry<float> ExplosionBlinkSeconds;
        internal static ConfigEntry<int> ExplosionSparksMin;
        internal static ConfigEntry<int> ExplosionSparksMax;
        internal static ConfigEntry<float> ExplosionSparksRadius;
        internal static ConfigEntry<float> ExplosionSparksSpeed;
        internal static ConfigEntry<string> HitPoisonDamage;
        internal static ConfigEntry<string> CloudPoison;
        internal static ConfigEntry<float> CloudRadius;
        internal static ConfigEntry<float> CloudSeconds;
        /// <summary>
        /// HealthFactor reads ArmorHealth, and TakePatch reads ArmorResist.
        /// </summary>
        internal static ConfigEntry<int> ArmorHealth;
        internal static ConfigEntry<int> ArmorResist;
        internal static ConfigEntry<int> ArmorScale;
        internal static ConfigEntry<bool> ArmorNoStagger;
        internal static ConfigEntry<float> SpellCooldown;
        internal static ConfigEntry<float> SpellRange;
        internal static ConfigEntry<string> SpellDamage;
        internal static ConfigEntry<string> SpellBurn;
        internal static ConfigEntry<string> Spells;
        internal static ConfigEntry<string> HitFrost;
        internal static ConfigEntry<string> RingDamage;
        internal static ConfigEntry<float> RingRadius;
        internal static ConfigEntry<float> FreezeSeconds;
        /// <summary>
        /// Read by LifestealPatch as a percentage of the health the victim actually lost.
        /// </summary>
        internal static ConfigEntry<int> Lifesteal;
        internal static ConfigEntry<float> HealRadius;
        internal static ConfigEntry<int> HealPercent;
        /// <summary>
        /// Nothing here enforces MinCopies &lt;= MaxCopies; both are only bound in this file.
        /// </summary>
        internal static ConfigEntry<int> MinCopies;
        internal static ConfigEntry<int> MaxCopies;
        internal static ConfigEntry<int> StarsLess;
        /// <summary>
        /// Used by both LootFactor and IdolFactor, so a copy's loot and idol chance share one
        /// multiplier.
        /// </summary>
        internal static ConfigEntry<int> CopyLootPercent;

        /// <summary>
        /// A typed accessor for Character's private m_nview field; every ZDO read and owner check
        /// in this class goes through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");

        /// <summary>
        /// Binds the global Affixes section first, then the six-entry section of each affix in All,
        /// then the sections for each affix's own effect. AffixSuffixes.Bind runs last.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _enabled = config.BindConfig("Affixes", "Enabled", true,
                "EN: When true, some creatures are born special, with one affix: Explosive, Venomous, Armored, Arcane, Icy, Bloodthirsty or Splitting (sections below). The chance is AffixChance of the creature's biome (in each [Biomes.<biome>] section), which affix by the Weight of each. The affix shows in the creature's name. Players, tamed creatures, bosses and their minions never get one; a tamed beast keeps its own (toughness and hits; no death blast, split, death healing or spells). False = no special creatures (those already born behave like plain ones). The server value wins. RU: Если true, некоторые мобы рождаются особыми, с одним аффиксом: Взрывоопасный, Ядовитый, Бронированный, Магический, Ледяной, Кровавый или Делящийся (секции ниже). Шанс — AffixChance биома моба (в секции каждого биома [Biomes.<биом>]), какой аффикс — по весу Weight каждого. Аффикс виден в имени моба. Игроки, прирученные, боссы и их свита аффиксов не получают; прирученный зверь сохраняет свой (стойкость и удары; без взрыва, деления, лечения при смерти и заклинаний). False — особых мобов нет (уже рождённые ведут себя как обычные). Решает сервер.",
                synced: true, order: 1);
            _exclude = config.BindConfig("Affixes", "Exclude",
                "Deer, Hare, Hen, Chicken, Boar, Lox, Dverger*, Fenring_Cultist_Hildir, GoblinBruteBros, GoblinShaman_Hildir, Skeleton_Hildir, ShadowPerson, TentaRoot*, Troll_Summoned, Skeleton_Friendly, QUAVETO_*",
                "EN: Creature prefabs that never get an affix, comma separated; a trailing * matches any ending. Creatures without a monster AI (deer, hares, fish, birds) never get one anyway. RU: Префабы мобов, которые никогда не получают аффикс, через запятую; * в конце — любое окончание. Мобы без ИИ монстра (олени, зайцы, рыбы, птицы) не получают его в любом случае.",
                synced: true, order: 2);
            _dotSeconds = config.BindConfig("Affixes", "DotSeconds", 6f,
                "EN: Burning and poison of special creatures and boss spells (the Venomous hit and cloud, the Explosive blast in Burn mode, the Arcane fireball, the cocoon and the meteor) deal their damage over this many seconds, a tick a second. The armor does not stop it, the resistances do (meads, gear, Fire Skin); a block takes the same share as of the hit. A new dose does not add up: it starts the time over and keeps the stronger tick. Also applies to creatures and tamed ones hit. RU: Горение и яд особых мобов и способностей боссов (удар и облако Ядовитого, взрыв Взрывоопасного в режиме Burn, огненный шар Магического, кокон и метеор) наносят свой урон за столько секунд, по тику в секунду. Броня их не режет, сопротивления режут (медовухи, снаряжение, «Огненная кожа»); блок срезает ту же долю, что и от удара. Новая доза не складывается: время начинается заново, тик остаётся сильнейший. Действует и на задетых мобов и прирученных.",
                synced: true, order: 3, range: new AcceptableValueRange<float>(1f, 30f));
            _glow = config.BindConfig("Affixes", "Glow", true,
                "EN: Personal: a special creature glows softly in its affix's color (a small light). False = only the name tells. RU: Личная: особый моб слегка светится цветом своего аффикса (небольшой свет). False — только по имени.",
                synced: false, order: 4);
            _gender = config.BindConfig("Affixes", "RussianGender", string.Empty,
                "EN: Russian names only: creatures whose name is not masculine, as prefab:f (feminine), prefab:n (neuter) or prefab:pl (plural), comma separated, for creatures of other mods. The game's own are built in. RU: Только для русских имён: мобы, чьё название не мужского рода, как префаб:f (женский), префаб:n (средний) или префаб:pl (множественное), через запятую, для мобов других модов. Ванильные уже учтены.",
                synced: true, order: 5);
            // Both handlers call AffixState.RefreshAll, so creatures already in the world are
            // refreshed when either value changes.
            _glow.SettingChanged += (_, _) => AffixState.RefreshAll();
            _enabled.SettingChanged += (_, _) => AffixState.RefreshAll();
            foreach (Settings settings in All)
            {
                // For example, "Affixes.Explosive"; every Settings entry gets the same six keys
                // under its own section.
                string section = "Affixes." + settings.Key;
                settings.Enabled = config.BindConfig(section, "Enabled", true,
                    "EN: When true, creatures can be born " + settings.En + ". RU: Если true, мобы могут рождаться с аффиксом «" + settings.Ru[0] + "».",
                    synced: true, order: 1);
                settings.Weight = config.BindConfig(section, "Weight", 10,
                    "EN: How often this affix comes compared with the others (a special creature picks one by weight). 0 = never. RU: Насколько часто выпадает этот аффикс по сравнению с другими (особый моб выбирает один по весу). 0 — никогда.",
                    synced: true, order: 2, range: new AcceptableValueRange<int>(0, 100));
                settings.InRaids = config.BindConfig(section, "InRaids", true,
                    "EN: When true, raid creatures can get this affix too (with the chance of the raid's biome). RU: Если true, мобы рейдов тоже могут получить этот аффикс (с шансом биома рейда).",
                    synced: true, order: 3);
                settings.Biomes = config.BindConfig(section, "Biomes", string.Empty,
                    "EN: Biomes where this affix can appear, comma separated: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Empty = all. RU: Биомы, где может появиться этот аффикс, через запятую: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Пусто — все.",
                    synced: true, order: 4);
                // Armored defaults to 200% loot and every other affix to 160%; the same default is
                // passed to ForceOnce below.
                int defaultLoot = settings.Key == "Armored" ? 200 : 160;
                settings.LootPercent = config.BindConfig(section, "LootPercent", defaultLoot,
                    "EN: Loot of a creature with this affix, percent, on top of the stars and the biome (the same drops the stars scale; above Difficulty/MaxLootMultiplier). 100 = as a plain one. RU: Лут моба с этим аффиксом в процентах, поверх звёзд и биома (тот же лут, что растёт со звёздами; сверх Difficulty/MaxLootMultiplier). 100 — как у обычного.",
                    synced: true, order: 5, range: new AcceptableValueRange<int>(0, 1000));
                // Armored defaults to a 200% idol chance and every other affix to 130%.
                int defaultIdol = settings.Key == "Armored" ? 200 : 130;
                settings.IdolChancePercent = config.BindConfig(section, "IdolChancePercent", defaultIdol,
                    "EN: Idol chance of a creature with this affix, percent of a plain one's (Idols): 200 = twice as likely, never above 100%. RU: Шанс идола у моба с этим аффиксом в процентах от обычного (Idols): 200 — вдвое чаще, но не выше 100%.",
                    synced: true, order: 6, range: new AcceptableValueRange<int>(0, 1000));
                Shared.ForceOnce(settings.LootPercent, defaultLoot, "2.0.66");
                Shared.ForceOnce(settings.IdolChancePercent, defaultIdol, "2.0.66");
            }
            ExplosionDamage = config.BindConfig("Affixes.Explosive", "Damage", "150%",
                "EN: Damage of the explosion after death in Instant mode, to everyone around: players, tamed creatures and other creatures (blunt, the armor counts). A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон взрыва после смерти в режиме Instant по всем вокруг: игрокам, прирученным и другим мобам (дробящий, броня учитывается). Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 10);
            ExplosionBuildingDamage = config.BindConfig("Affixes.Explosive", "BuildingDamage", "100%",
                "EN: Damage of the explosion to buildings and other pieces. 0 = buildings are safe. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон взрыва по постройкам и другим объектам. 0 — постройки не страдают. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 11);
            ExplosionRadius = config.BindConfig("Affixes.Explosive", "Radius", 4f,
                "EN: Explosion radius, meters. RU: Радиус взрыва в метрах.",
                synced: true, order: 12, range: new AcceptableValueRange<float>(1f, 15f));
            ExplosionFuse = config.BindConfig("Affixes.Explosive", "FuseSeconds", 1.5f,
                "EN: Seconds between death and the explosion; the body glows meanwhile, time to step away. 0 = at once. RU: Секунд между смертью и взрывом; тело в это время светится — можно отбежать. 0 — сразу.",
                synced: true, order: 13, range: new AcceptableValueRange<float>(0f, 10f));
            ExplosionModeEntry = config.BindConfig("Affixes.Explosive", "Mode", ExplosionMode.Instant,
                "EN: Instant = blunt damage at once (Damage). Burn = everyone around burns for Burn over Affixes/DotSeconds. RU: Instant — дробящий урон сразу (Damage). Burn — все вокруг горят на Burn за Affixes/DotSeconds.",
                synced: true, order: 14);
            ExplosionBurn = config.BindConfig("Affixes.Explosive", "Burn", "50%",
                "EN: Burn mode: the burning everyone around takes over Affixes/DotSeconds, past the armor (fire resistance counts). 0 = no burn. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Режим Burn: горение, которое все вокруг получают за Affixes/DotSeconds, мимо брони (сопротивление огню учитывается). 0 — без горения. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 15);
            ExplosionLookPercent = config.BindConfig("Affixes.Explosive", "BlastLookPercent", 50f,
                "EN: Size and brightness of the blast's look (fire, smoke, the flash of light), percent of 2.0.45's; the damage and radius stay. RU: Размер и яркость вида взрыва (огонь, дым, вспышка света) в процентах от 2.0.45; урон и радиус не меняются.",
                synced: true, order: 19, range: new AcceptableValueRange<float>(10f, 200f));
            ExplosionBlinkSeconds = config.BindConfig("Affixes.Explosive", "BlinkSeconds", 1f,
                "EN: The dead creature's body blinks once every this many seconds until it blows up (half of it lit). RU: Тело погибшего моба мигает раз в столько секунд, пока не взорвётся (половину времени горит).",
                synced: true, order: 20, range: new AcceptableValueRange<float>(0.2f, 5f));
            ExplosionSparksMin = config.BindConfig("Affixes.Explosive", "SparksMin", 8,
                "EN: Fewest fire sparks (the small ones a campfire or a burning arrow throws) the explosion flings up and around. Like the game's own, they set wood, trees and grass on fire only in the Ashlands (or with the world's fire key) and never inside a shield; elsewhere they only glow. 0 with SparksMax 0 = none. RU: Наименьшее число искр огня (мелких, как от костра или горящей стрелы), которые взрыв подбрасывает вверх и вокруг. Как и у самой игры, поджигают дерево, деревья и траву только в Пепельных землях (или с мировым ключом огня) и никогда под щитом; в других местах только светятся. 0 вместе с SparksMax 0 — без искр.",
                synced: true, order: 21, range: new AcceptableValueRange<int>(0, 50));
            ExplosionSparksMax = config.BindConfig("Affixes.Explosive", "SparksMax", 12,
                "EN: Most fire sparks of the explosion. RU: Наибольшее число искр взрыва.",
                synced: true, order: 22, range: new AcceptableValueRange<int>(0, 50));
            ExplosionSparksRadius = config.BindConfig("Affixes.Explosive", "SparksRadius", 10f,
                "EN: The sparks land within this many meters of the explosion. RU: Искры падают в пределах стольких метров от взрыва.",
                synced: true, order: 23, range: new AcceptableValueRange<float>(1f, 40f));
            ExplosionSparksSpeed = config.BindConfig("Affixes.Explosive", "SparksSpeedPercent", 70f,
                "EN: How fast the sparks fly, percent of the game's own (the paths stay, the flight takes longer or shorter). RU: Как быстро летят искры, в процентах от игровых (путь тот же, полёт дольше или короче).",
                synced: true, order: 24, range: new AcceptableValueRange<float>(10f, 200f));
            Shared.ForceOnce(ExplosionLookPercent, 50f, "2.0.49");
            Shared.ForceOnce(ExplosionBlinkSeconds, 1f, "2.0.49");
            Shared.ForceOnce(ExplosionSparksMin, 8, "2.0.67");
            Shared.ForceOnce(ExplosionSparksMax, 12, "2.0.67");
            Shared.ForceOnce(ExplosionSparksRadius, 10f, "2.0.67");
            HitPoisonDamage = config.BindConfig("Affixes.Poisonous", "HitPoison", "50%",
                "EN: Every hit of the creature poisons for this much over Affixes/DotSeconds, past the armor (poison resistance counts). More hits do not add up, they renew the time. 0 = no poison. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Каждый удар моба отравляет на столько за Affixes/DotSeconds, мимо брони (сопротивление яду учитывается). Новые удары не складываются, а продлевают время. 0 — без яда. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 10);
            CloudPoison = config.BindConfig("Affixes.Poisonous", "CloudPoison", "50%",
                "EN: The cloud left after death poisons everyone inside for this much over Affixes/DotSeconds; every second inside renews the time, so standing in it costs more. Past the armor, poison resistance counts. 0 = no cloud. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Облако после смерти отравляет всех внутри на столько за Affixes/DotSeconds; каждая секунда в облаке продлевает время, так что стоять в нём дороже. Мимо брони, сопротивление яду учитывается. 0 — без облака. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 11);
            CloudRadius = config.BindConfig("Affixes.Poisonous", "CloudRadius", 4f,
                "EN: Radius of the poison cloud, meters (the cloud looks like the ooze bomb's, about 4 m). RU: Радиус ядовитого облака в метрах (облако выглядит как от бомбы с гноем, около 4 м).",
                synced: true, order: 12, range: new AcceptableValueRange<float>(1f, 10f));
            CloudSeconds = config.BindConfig("Affixes.Poisonous", "CloudSeconds", 10f,
                "EN: How long the cloud stays, seconds. RU: Сколько секунд держится облако.",
                synced: true, order: 13, range: new AcceptableValueRange<float>(1f, 30f));
            ArmorHealth = config.BindConfig("Affixes.Armored", "HealthPercent", 100,
                "EN: Extra health, percent: 100 = twice the health. RU: Прибавка здоровья в процентах: 100 — вдвое больше здоровья.",
                synced: true, order: 10, range: new AcceptableValueRange<int>(0, 1000));
            ArmorResist = config.BindConfig("Affixes.Armored", "PhysicalResistPercent", 30,
                "EN: Percent of blunt, slash and pierce damage the armor stops. RU: Сколько процентов дробящего, режущего и колющего урона останавливает броня.",
                synced: true, order: 11, range: new AcceptableValueRange<int>(0, 90));
            ArmorScale = config.BindConfig("Affixes.Armored", "ScalePercent", 115,
                "EN: Size of the creature, percent. 100 = normal. RU: Размер моба в процентах. 100 — обычный.",
                synced: true, order: 12, range: new AcceptableValueRange<int>(50, 200));
            ArmorNoStagger = config.BindConfig("Affixes.Armored", "StaggerImmune", true,
                "EN: When true, the creature is never staggered. RU: Если true, моба нельзя оглушить.",
                synced: true, order: 13);
            SpellCooldown = config.BindConfig("Affixes.Magic", "Cooldown", 8f,
                "EN: Seconds between spells. The creature casts between its attacks at a target it sees within Range. RU: Секунд между заклинаниями. Моб колдует между атаками в цель, которую видит в пределах Range.",
                synced: true, order: 10, range: new AcceptableValueRange<float>(2f, 60f));
            SpellRange = config.BindConfig("Affixes.Magic", "Range", 25f,
                "EN: Furthest target of a spell, meters. RU: Дальность заклинания в метрах.",
                synced: true, order: 11, range: new AcceptableValueRange<float>(5f, 60f));
            SpellDamage = config.BindConfig("Affixes.Magic", "SpellDamage", "100%",
                "EN: Damage of a spell when it hits (fire: blunt, then the burn of SpellBurn; frost: frost that slows); the armor counts. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон заклинания при попадании (огонь: дробящий, потом горение SpellBurn; лёд: холод, который замедляет); броня учитывается. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 12);
            SpellBurn = config.BindConfig("Affixes.Magic", "SpellBurn", "50%",
                "EN: The fire spell sets the target burning for this much over Affixes/DotSeconds, past the armor (fire resistance counts; a block takes its share). 0 = no burn. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Огненное заклинание поджигает цель на столько за Affixes/DotSeconds, мимо брони (сопротивление огню учитывается, блок срезает свою долю). 0 — без горения. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 14);
            Spells = config.BindConfig("Affixes.Magic", "SpellByBiome",
                "Meadows:fire, BlackForest:fire, Swamp:fire, Mountain:frost, Plains:fire, Mistlands:fire, AshLands:fire, DeepNorth:frost, Ocean:frost",
                "EN: Spell by the creature's biome: fire (the fuling shaman's fireball) or frost (the dvergr mage's ice bolt). RU: Заклинание по биому моба: fire (огненный шар шамана фулингов) или frost (ледяной снаряд мага двергов).",
                synced: true, order: 13);
            // Unlike the other percentage entries, the reference here is the total damage of the
            // hit itself, which HitPatch sums.
            HitFrost = config.BindConfig("Affixes.Frost", "HitFrost", "50%",
                "EN: Frost added to every hit of the creature (it also slows): a number is fixed, with % a share of that hit's damage. RU: Холод к каждому удару моба (он же замедляет): число — фиксированный, с % — доля урона этого удара.",
                synced: true, order: 10);
            RingDamage = config.BindConfig("Affixes.Frost", "RingDamage", "100%",
                "EN: Frost damage of the ice ring at death, to everyone around. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон холодом ледяного кольца при смерти по всем вокруг. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.",
                synced: true, order: 11);
            RingRadius = config.BindConfig("Affixes.Frost", "RingRadius", 5f,
                "EN: Radius of the ice ring, meters. RU: Радиус ледяного кольца в метрах.",
                synced: true, order: 12, range: new AcceptableValueRange<float>(1f, 15f));
            FreezeSeconds = config.BindConfig("Affixes.Frost", "FreezeSeconds", 3f,
                "EN: Seconds everyone in the ring is frozen in place (can still attack and block). 0 = no freeze. RU: Сколько секунд все в кольце заморожены на месте (бить и блокировать можно). 0 — без заморозки.",
                synced: true, order: 13, range: new AcceptableValueRange<float>(0f, 15f));
            // Before Register runs, _frozen is null and ApplyFrozen does nothing; afterwards a
            // change takes effect on the shared effect object.
            FreezeSeconds.SettingChanged += (_, _) => ApplyFrozen();
            Lifesteal = config.BindConfig("Affixes.Bloody", "LifestealPercent", 25,
                "EN: Percent of the damage the creature deals that heals it. RU: Сколько процентов нанесённого урона лечит моба.",
                synced: true, order: 10, range: new AcceptableValueRange<int>(0, 200));
            HealRadius = config.BindConfig("Affixes.Bloody", "HealRadius", 10f,
                "EN: At death it heals every creature within this many meters (never players or tamed ones). RU: При смерти лечит всех мобов в этом радиусе, в метрах (никогда игроков и прирученных).",
                synced: true, order: 11, range: new AcceptableValueRange<float>(1f, 30f));
            HealPercent = config.BindConfig("Affixes.Bloody", "HealPercent", 30,
                "EN: How much it heals them at death, percent of their max health. RU: Сколько лечит при смерти, в процентах от их макс. здоровья.",
                synced: true, order: 12, range: new AcceptableValueRange<int>(0, 100));
            MinCopies = config.BindConfig("Affixes.Splitting", "MinCopies", 2,
                "EN: Fewest copies the creature splits into at death. RU: Наименьшее число копий, на которые моб распадается при смерти.",
                synced: true, order: 10, range: new AcceptableValueRange<int>(1, 10));
            MaxCopies = config.BindConfig("Affixes.Splitting", "MaxCopies", 3,
                "EN: Most copies; each death picks between the two. RU: Наибольшее число копий; каждая смерть выбирает между ними.",
                synced: true, order: 11, range: new AcceptableValueRange<int>(1, 10));
            StarsLess = config.BindConfig("Affixes.Splitting", "StarsLess", 2,
                "EN: Copies have this many stars fewer than the creature (never below 0). Copies are never special. RU: У копий на столько звёзд меньше, чем у моба (не меньше 0). Копии никогда не бывают особыми.",
                synced: true, order: 12, range: new AcceptableValueRange<int>(0, 15));
            CopyLootPercent = config.BindConfig("Affixes.Splitting", "CopyLootPercent", 50,
                "EN: Loot and idol chance of each copy, percent of a plain creature's. RU: Лут и шанс идола каждой копии в процентах от обычного моба.",
                synced: true, order: 13, range: new AcceptableValueRange<int>(0, 100));
            // Runs after this class's own entries are bound.
            AffixSuffixes.Bind(config);
        }

        /// <summary>
        /// Adds the two localized strings on every call, but builds and registers the freeze effect
        /// only while _frozen is still null.
        /// </summary>
        internal static void Register()
        {
            Shared.AddText("$se_quaveto_frozen", "Frozen", "Заморожен");
            Shared.AddText("$se_quaveto_frozen_tooltip", "Frozen in place by an ice ring.", "Вморожен в лёд ледяным кольцом.");
            if (_frozen != null) return;
            // Immobilized supplies the base of the freeze and Frost supplies its look; either
            // lookup can return null.
            var immobilized = FindEffect<SE_Stats>("Immobilized");
            var frost = FindEffect<StatusEffect>("Frost");
            _frozen = AbilityHits.CloneEffect(immobilized, FrozenName);
            _frozen.m_name = "$se_quaveto_frozen";
            _frozen.m_tooltip = "$se_quaveto_frozen_tooltip";
            if (immobilized == null)
            {
                // With no vanilla source found, a -1000 speed modifier is what stops movement.
                _frozen.m_speedModifier = -1000f;
                Shared.Log.LogWarning("QUAVETO: vanilla Immobilized effect not found; the freeze is built from scratch.");
            }
            if (frost != null)
            {
                _frozen.m_icon = frost.m_icon;
                // Takes the Frost effect's icon and its start effects, so the freeze looks like
                // frost.
                _frozen.m_startEffects = frost.m_startEffects;
            }
            // The duration is set before the effect is handed to Jotunn.
            ApplyFrozen();
            // Jotunn's CustomStatusEffect with fixReference false, so Jotunn does not resolve mock
            // references inside the clone.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_frozen, false));
        }

        private static void ApplyFrozen()
        {
            // The duration never goes below 0.1 s, so FreezeSeconds 0 gives a 0.1 s effect; 3 s is
            // used while the entry is unbound.
            if (_frozen != null) _frozen.m_ttl = Mathf.Max(0.1f, FreezeSeconds?.Value ?? 3f);
        }

        private static T FindEffect<T>(string name) where T : StatusEffect
        {
            // First tries ObjectDB by the stable hash of the name; a hit that is not of type T
            // falls through to the scan.
            if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) is T found) return found;
            // Scans every loaded instance of T, including assets that are not in a scene, matching
            // on the exact object name; returns null if nothing matches.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<T>()) if (candidate.name == name) return candidate;
            return default;
        }

        internal static Affix AffixOf(Character character)
        {
            // Yields None for a null character, a missing or invalid view, or no ZDO.
            var view = character != null ? ViewRef(character) : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var value = zdo == null ? 0 : zdo.GetInt(AffixHash);
            // 0 (not rolled), -1 (rolled, no affix) and any value above Splitting all become None.
            return value > 0 && value <= (int)Affix.Splitting ? (Affix)value : Affix.None;
        }

        internal static Affix SecondOf(Character character)
        {
            var view = character != null ? ViewRef(character) : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var value = zdo == null ? 0 : zdo.GetInt(Affix2Hash);
            // The same checks as AffixOf, applied to the second slot.
            return value > 0 && value <= (int)Affix.Splitting ? (Affix)value : Affix.None;
        }

        internal static bool Has(Character character, Affix affix)
        {
            // Players never match. A tamed creature matches only affixes that KeptWhenTamed
            // allows: a tamed Bloody beast still lifesteals, while a tamed Explosive one returns
            // false.
            if (affix == Affix.None || !Enabled || character == null || character.IsPlayer() || (character.IsTamed() && !KeptWhenTamed(affix))) return false;
            // Either slot counts, so an affix stored only as the second one still drives hit and
            // health effects.
            return AffixOf(character) == affix || SecondOf(character) == affix;
        }

        // RU: аффиксы, которые прирученный зверь сохраняет
        private static bool KeptWhenTamed(Affix affix)
        {
            // Armored, Venomous, Icy and Bloodthirsty survive taming; Explosive, Arcane and
            // Splitting do not.
            return affix == Affix.Armored || affix == Affix.Poisonous || affix == Affix.Frost || affix == Affix.Bloody;
        }

        internal static Affix Active(Character character)
        {
            // Only the primary slot counts, and a tamed creature always yields None, whatever it
            // keeps for Has.
            return Enabled && character != null && !character.IsPlayer() && !character.IsTamed() ? AffixOf(character) : Affix.None;
        }

        internal static Settings Of(Affix affix)
        {
            // A linear search over the seven entries; None and any unknown value return null, and
            // callers check for that.
            foreach (var settings in All) if (settings.Affix == affix) return settings;
            return null;
        }

        internal static bool IsCopy(Character character)
        {
            var view = character != null ? ViewRef(character) : null;
            // GetBool returns false when the flag was never set, so plain creatures are not
            // copies.
            return view != null && view.IsValid() && view.GetZDO().GetBool(ZdoCopy);
        }

        private static string _excludeRaw;
        private static readonly List<string> ExcludeList = new List<string>();
        private static string _genderRaw;
        private static readonly Dictionary<string, int> GenderExtra = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds ExcludeList only when the raw text changed since the last call, then matches
        /// the prefab against each entry.
        /// </summary>
        private static bool Excluded(string prefab)
        {
            var raw = _exclude?.Value ?? string.Empty;
            if (raw != _excludeRaw)
            {
                _excludeRaw = raw;
                ExcludeList.Clear();
                // Parts are trimmed and empty ones dropped, so "Deer,, Hare " yields two entries.
                foreach (var part in raw.Split(',')) { var text = part.Trim(); if (text.Length > 0) ExcludeList.Add(text); }
            }
            foreach (var entry in ExcludeList)
            {
                // A trailing * turns the entry into a case-insensitive prefix test: "Dverger*"
                // matches "DvergerMage", and a lone "*" matches every prefab because every string
                // starts with the empty prefix.
                var match = entry.EndsWith("*", StringComparison.Ordinal)
                    ? prefab.StartsWith(entry.Substring(0, entry.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(prefab, entry, StringComparison.OrdinalIgnoreCase);
                if (match) return true;
            }
            return false;
        }

        // RU: особыми бывают только враждебные мобы с ИИ монстра: не боссы, не рыбы, не свита и не исключённые
        internal static bool Eligible(Character character)
        {
            // The cheap checks come first; bosses, players and tamed creatures are refused before
            // any component lookup.
            if (character == null || character.IsPlayer() || character.IsTamed() || Plugin.IsBoss(character)) return false;
            // Only a MonsterAI qualifies, which rules out animals driven by another BaseAI type.
            if (!(character.GetBaseAI() is MonsterAI)) return false;
            if (character.GetComponent<Fish>() != null) return false;
            var prefab = Plugin.GetPrefabName(character.gameObject);
            // Minions are those that StarTiers.IsMinion recognizes by prefab name; Excluded
            // applies the user list to the same name.
            return !StarTiers.IsMinion(prefab) && !Excluded(prefab);
        }

        private static Heightmap.Biome MaskOf(Settings settings)
        {
            // Re-parses only when the raw text differs from the cached BiomesRaw.
            var raw = settings.Biomes?.Value ?? string.Empty;
            if (raw != settings.BiomesRaw)
            {
                settings.BiomesRaw = raw;
                var mask = (Heightmap.Biome)0;
                foreach (var part in raw.Split(','))
                    if (Enum.TryParse(part.Trim(), true, out Heightmap.Biome b)) mask |= b;
                // An empty or fully unparsable list falls back to AnyBiome rather than blocking
                // the affix everywhere.
                settings.BiomeMask = mask == 0 ? AnyBiome : mask;
            }
            return settings.BiomeMask;
        }

        /// <summary>
        /// A weighted pick over the affixes that Allowed lets through for this biome and raid flag;
        /// negative weights count as 0.
        /// </summary>
        private static Affix Pick(Heightmap.Biome biome, bool raid)
        {
            var total = 0;
            foreach (var settings in All) total += Allowed(settings, biome, raid) ? Mathf.Max(0, settings.Weight.Value) : 0;
            if (total <= 0) return Affix.None;
            // The integer Range excludes its upper bound, so roll lies in 0..total-1.
            var roll = UnityEngine.Random.Range(0, total);
            foreach (var settings in All)
            {
                var weight = Allowed(settings, biome, raid) ? Mathf.Max(0, settings.Weight.Value) : 0;
                // With Explosive 10, Venomous 0 and Armored 10 allowed, total is 20. A roll of 13
                // fails against 10, drops to 3, fails against Venomous's 0, then lands on Armored.
                if (roll < weight) return settings.Affix;
                roll -= weight;
            }
            // Reached only when the walk matches nothing.
            return Affix.None;
        }

        private static bool Allowed(Settings settings, Heightmap.Biome biome, bool raid)
        {
            // An affix that is switched off, or a raid creature meeting an affix with InRaids off,
            // gets weight 0.
            if (!settings.Enabled.Value || raid && !settings.InRaids.Value) return false;
            // Biome 0 (the unset default) accepts every affix; otherwise the biome must overlap
            // the affix's mask.
            return biome == 0 || (MaskOf(settings) & biome) != 0;
        }

        /// Rolls the creature's affix once, by the owner of a valid ZDO; "no affix" is stored too,
        /// so the chance applies only once. Raid creatures use InRaids.
        internal static void Roll(Character character, bool raid)
        {
            var view = character != null ? ViewRef(character) : null;
            // Non-owners, and any call made before the server config is ready, return without
            // writing anything, so a later call can still roll.
            if (view == null || !view.IsValid() || !view.IsOwner() || !Plugin.ServerConfigReady()) return;
            var zdo = view.GetZDO();
            // Any nonzero value, including -1, means the roll already happened, so reloading the
            // creature never rerolls it.
            if (zdo.GetInt(ZdoAffix) != 0) return;
            // RU: -1 — бросок уже был, аффикса нет
            var result = -1;
            // Stays 0 when the creature is ineligible or affixes are off, and AffixSuffixes.Roll
            // receives it that way.
            var biome = default(Heightmap.Biome);
            if (Enabled && Eligible(character))
            {
                biome = BiomeSettings.HomeBiome(character);
                // A raid tier stored in the ZDO also marks the creature as a raid one, even when
                // the caller passed false.
                raid = raid || zdo.GetInt("quaveto_raidTier") > 0;
                // AffixChance is a percentage: with 15, values of Random.value * 100 below 15
                // succeed, so roughly 15% of eligible creatures pick an affix; 0 never succeeds.
                if (UnityEngine.Random.value * 100f < BiomeSettings.AffixChance(biome))
                {
                    var chosen = Pick(biome, raid);
                    if (chosen != Affix.None) result = (int)chosen;
                }
            }
            // -1 is written even when affixes are off or the creature is ineligible, so such a
            // creature is never rolled again, even after the setting is turned on.
            zdo.Set(ZdoAffix, result);
            // Gets the raw result, -1 included, together with the biome and the raid flag.
            AffixSuffixes.Roll(character, zdo, result, biome, raid);
            // The ZDO is written first, so anything that reads the affix during SetupHealth
            // already sees Armored.
            if (result == (int)Affix.Armored) BiomeSettings.SetupHealth(character);
        }

        internal static void Force(Character character, Affix affix)
        {
            var view = character != null ? ViewRef(character) : null;
            // Only the owner can force, and unlike Roll this skips Enabled, Eligible and the
            // already-rolled check, overwriting any stored value.
            if (view == null || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) return;
            // With None requested, a weighted pick for the home biome is tried first, treating the
            // creature as a non-raid one.
            if (affix == Affix.None) affix = Pick(BiomeSettings.HomeBiome(character), false);
            // If no affix is allowed there, an int Range of 1..7 picks any of the seven affixes
            // uniformly.
            if (affix == Affix.None) affix = (Affix)UnityEngine.Random.Range(1, 8);
            view.GetZDO().Set(ZdoAffix, (int)affix);
            AffixSuffixes.AffixForced(view.GetZDO(), affix);
            BiomeSettings.SetupHealth(character);
            // Health is set to the new maximum so a forced Armored creature starts at full health.
            character.SetHealth(character.GetMaxHealth());
        }

        /// The affix matching command text (english or russian, prefix match), or None.
        internal static Affix ByName(string text)
        {
            // The input is trimmed and lowercased; anything shorter than three characters returns
            // None.
            var lower = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (lower.Length < 3) return Affix.None;
            var names = new[] { new[] { "explosive", "взрыв" }, new[] { "poisonous", "ядов" }, new[] { "armored", "брон" }, new[] { "magic", "маги" }, new[] { "frost", "ледян" }, new[] { "bloody", "кров" }, new[] { "splitting", "делящ" } };
            // Either side may be the prefix of the other, and the first match in table order wins.
            // "exp" gives Explosive, "frosty" gives Frost because it starts with "frost", and
            // "маг" gives Magic.
            for (var i = 0; i < names.Length; i++)
                foreach (var option in names[i])
                    if (option.StartsWith(lower, StringComparison.Ordinal) || lower.StartsWith(option, StringComparison.Ordinal))
                        return (Affix)(i + 1);
            return Affix.None;
        }

        internal static void Spawned(GameObject go, bool raid)
        {
            var character = Plugin.FindCharacter(go);
            // Does nothing while affixes are off; Roll applies the owner check and the once-only
            // rule.
            if (character != null && Enabled) Roll(character, raid);
        }

        /// A tamed special creature gets its max health recomputed by its owner.
        internal static void Tamed(Character character)
        {
            var view = character != null ? ViewRef(character) : null;
            // Only the owner recomputes health; TamedPatch and TamePatch can both call this for
            // the same creature.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            BeastTaming.ResetMaxHealth(character);
        }

        // RU: число, либо с % — доля ориентира
        internal static float Amount(string raw, float reference)
        {
            // A trailing % is removed and marks the value as a share of reference; a comma decimal
            // separator is accepted.
            var text = (raw ?? string.Empty).Trim();
            var percent = text.EndsWith("%", StringComparison.Ordinal);
            if (percent) text = text.Substring(0, text.Length - 1).Trim();
            // Zero, negative or unparsable text gives 0. For example, "150%" with a reference of
            // 40 gives 60, "2,5" gives 2.5, and "-5" gives 0.
            return float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0f
                ? percent ? value / 100f * Mathf.Max(0f, reference) : value
                : 0f;
        }

        internal static float HealthFactor(Character character)
        {
            // ArmorHealth 100 gives a factor of 2, and 250 gives 3.5; any creature for which Has
            // reports no Armored gets 1.
            return Has(character, Affix.Armored) ? 1f + Mathf.Max(0, ArmorHealth?.Value ?? 100) / 100f : 1f;
        }

        /// Multiplier of the loot: boss summons, necromancer copies and summoned beasts drop nothing;
        /// the affix's LootPercent applies, and copies get CopyLootPercent.
        internal static float LootFactor(Character character)
        {
            var factor = 1f;
            // Summons and copies of every kind drop nothing, and this check runs even while
            // affixes are off.
            if (BossAbilities.IsSummon(character) || AffixSuffixes.IsNecroCopy(character) || BeastTaming.IsSummoned(character)) return 0f;
            if (!Enabled || character == null) return factor;
            // Active reads only the primary slot, so a second affix never changes loot, and a
            // tamed creature gets no affix bonus.
            var settings = Of(Active(character));
            if (settings != null) factor *= Mathf.Max(0, settings.LootPercent.Value) / 100f;
            // The copy multiplier stacks on any affix factor: a plain copy with CopyLootPercent 50
            // gets 0.5, while a non-copy with LootPercent 160 gets 1.6.
            if (IsCopy(character)) factor *= Mathf.Clamp(CopyLootPercent?.Value ?? 50, 0, 100) / 100f;
            return factor;
        }

        internal static float IdolFactor(Character character)
        {
            var factor = 1f;
            // The same zero rule for summons and copies as in LootFactor.
            if (BossAbilities.IsSummon(character) || AffixSuffixes.IsNecroCopy(character) || BeastTaming.IsSummoned(character)) return 0f;
            if (!Enabled || character == null) return factor;
            var settings = Of(Active(character));
            if (settings != null) factor *= Mathf.Max(0, settings.IdolChancePercent.Value) / 100f;
            // Copies reuse CopyLootPercent for the idol chance too, clamped to 0–100.
            if (IsCopy(character)) factor *= Mathf.Clamp(CopyLootPercent?.Value ?? 50, 0, 100) / 100f;
            return factor;
        }

        /// Grammatical gender index of the Russian name stem: 0 masculine, 1 feminine, 2 neuter,
        /// 3 plural. Russian names only; the built-in additions plus Affixes/RussianGender (prefab:f,
        /// prefab:n, prefab:pl, comma separated).
        internal static int GenderOf(string prefab)
        {
            // GenderExtra is rebuilt only when the raw text changed since the last call.
            var raw = _gender?.Value ?? string.Empty;
            if (raw != _genderRaw)
            {
                _genderRaw = raw;
                GenderExtra.Clear();
                foreach (var part in raw.Split(','))
                {
                    var pair = part.Split(':');
                    // A part without exactly one colon is skipped, so "Neck" or "a:b:c" adds
                    // nothing.
                    if (pair.Length != 2) continue;
                    var g = pair[1].Trim().ToLowerInvariant();
                    // "m" is accepted as masculine (0); any other letter gives -1, and the part is
                    // dropped.
                    var index = g == "f" ? 1 : g == "n" ? 2 : g == "pl" ? 3 : g == "m" ? 0 : -1;
                    // A later entry for the same prefab replaces an earlier one.
                    if (index >= 0 && pair[0].Trim().Length > 0) GenderExtra[pair[0].Trim()] = index;
                }
            }
            // User entries win over the built-in table; a prefab in neither is masculine (0).
            return GenderExtra.TryGetValue(prefab, out var extra) ? extra : RuGender.TryGetValue(prefab, out var known) ? known : 0;
        }

        internal static string Compose(Character character, Affix affix, string baseName)
        {
            var settings = Of(affix);
            if (settings == null) return baseName;
            // The base name is localized first when Localization is available, so both branches
            // prefix the displayed text.
            var text = Localization.instance != null ? Localization.instance.Localize(baseName) : baseName;
            var colored = "#" + ColorUtility.ToHtmlStringRGB(settings.Color);
            if (Shared.IsRussian())
            {
                // The clamp keeps the index inside the four Russian forms.
                var gender = Mathf.Clamp(GenderOf(Plugin.GetPrefabName(character.gameObject)), 0, 3);
                // Only the first letter is lowercased, using ru-RU casing, so "Тролль" becomes
                // "тролль" and the result reads "Ледяной тролль" with the adjective colored. A
                // single-character name is lowercased whole.
                var stem = text.Length > 1 ? char.ToLower(text[0], CultureInfo.GetCultureInfo("ru-RU")) + text.Substring(1) : text.ToLowerInvariant();
                return "<color=" + colored + ">" + settings.Ru[gender] + "</color> " + stem;
            }
            // English puts the colored adjective before the unchanged name, for example "Icy
            // Troll".
            return "<color=" + colored + ">" + settings.En + "</color> " + text;
        }

        /// <summary>
        /// Both Start methods are patched; the AffixState check means that a second postfix on the
        /// same object does no further work.
        /// </summary>
        [HarmonyPatch]
        private static class StartPatch
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "Start");
                yield return AccessTools.Method(typeof(Humanoid), "Start");
            }

            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer() || !Enabled) return;
                // An existing AffixState marks the object as already handled.
                if (__instance.GetComponent<AffixState>() != null) return;
                // Ineligible creatures get no AffixState, so NamePatch leaves their names alone.
                if (!Eligible(__instance)) return;
                // Roll writes the ZDO (when this peer owns it) before the component is added;
                // non-owners still get the component.
                Roll(__instance, false);
                __instance.gameObject.AddComponent<AffixState>();
            }
        }

        // RU: приставка аффикса к имени моба
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class NamePatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                var state = Enabled && __instance != null ? __instance.GetComponent<AffixState>() : null;
                // A component whose Affix is None leaves the game's name untouched.
                if (state != null && state.Affix != Affix.None) __result = state.NameFor(__result);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        private static class TamedPatch
        {
            private static void Postfix(Character __instance, bool tamed)
            {
                // Only a change to tamed counts; untaming does nothing here.
                if (tamed) Tamed(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static class TamePatch
        {
            private static void Postfix(Tameable __instance)
            {
                // Tame and RPC_SetTamed both reach Tamed; the owner check inside keeps other peers
                // from recomputing health.
                Tamed(__instance != null ? __instance.GetComponent<Character>() : null);
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class HitPatch
        {
            /// <summary>
            /// A prefix on the attacker's Damage call, so the changes travel with the hit to the
            /// victim.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                // Only EnemyHit hits with an attacker qualify, so a hit that already carries one
                // of the custom tags is not processed again.
                if (!Enabled || hit == null || !hit.HaveAttacker() || hit.m_hitType != HitData.HitType.EnemyHit) return;
                var attacker = hit.GetAttacker();
                // Venomous is checked before Icy, so a creature with both, in either slot, takes
                // the poison path.
                var affix = attacker == null ? Affix.None : Has(attacker, Affix.Poisonous) ? Affix.Poisonous : Has(attacker, Affix.Frost) ? Affix.Frost : Affix.None;
                if (affix != Affix.Poisonous && affix != Affix.Frost) return;
                var damage = hit.m_damage;
                var damageTotal = damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
                // A hit with no damage of any type is left as it is.
                if (damageTotal <= 0f) return;
                if (affix == Affix.Poisonous)
                {
                    // The poison hit is only relabelled here; the hit's damage values are not
                    // changed.
                    hit.m_hitType = PoisonTag;
                    return;
                }
                // RU: холод добавляется к удару: число или доля урона этого удара
                hit.m_damage.m_frost += Amount(HitFrost?.Value, damageTotal);
                hit.m_hitType = AffixTag;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakePatch
        {
            /// <summary>
            /// A prefix on the receiving side, which runs before ApplyDamage.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null) return;
                // The frost tag goes back to EnemyHit for every victim, players included, so later
                // EnemyHit checks such as lifesteal still see the hit as a normal one.
                if (hit.m_hitType == AffixTag) hit.m_hitType = HitData.HitType.EnemyHit;
                // Tamed creatures keep Armored through Has; the reduction is skipped while
                // HeavyCrossbow.IgnoresArmored is set.
                if (__instance.IsPlayer() || !Has(__instance, Affix.Armored) || HeavyCrossbow.IgnoresArmored) return;
                // ArmorResist 30 keeps 0.7 of each physical type, so 100 blunt becomes 70; fire,
                // frost and the other types are untouched.
                var keep = 1f - Mathf.Clamp(ArmorResist?.Value ?? 30, 0, 90) / 100f;
                hit.m_damage.m_blunt *= keep;
                hit.m_damage.m_slash *= keep;
                hit.m_damage.m_pierce *= keep;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class LifestealPatch
        {
            private static void Prefix(Character __instance, HitData hit, out float __state)
            {
                // RU: лечение берётся из фактической смены здоровья
                __state = hit != null && hit.HaveAttacker() && Enabled ? __instance.GetHealth() : -1f;
            }

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                // The marker check comes first, so a null hit is never dereferenced; only hits
                // still labelled EnemyHit heal the attacker.
                if (__state < 0f || hit.m_hitType != HitData.HitType.EnemyHit) return;
                var attacker = hit.GetAttacker();
                // Self-hits and dead attackers are skipped; Has allows a tamed Bloodthirsty beast.
                if (attacker == null || attacker == __instance || attacker.IsDead() || !Has(attacker, Affix.Bloody)) return;
                // Going from 100 to 70 health with Lifesteal 25 heals 7.5, so resistances and
                // armor are already accounted for in the loss.
                var dealt = (__state - __instance.GetHealth()) * Mathf.Max(0, Lifesteal?.Value ?? 25) / 100f;
                // Heal's second argument shows the heal text in the game.
                if (dealt > 0f) attacker.Heal(dealt, true);
            }
        }

        // RU: эффекты смерти особого моба запускает владелец его ZDO
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            /// <summary>
            /// Runs before the game's own OnDeath.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer()) return;
                var view = ViewRef(__instance);
                // Only the ZDO owner runs death effects, so one death triggers them once.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // Called for every owned non-player death, even while affixes are off.
                AffixSuffixes.SummonerDied(__instance);
                // RU: срабатывают эффекты обоих аффиксов
                foreach (var dying in new[] { Active(__instance), Enabled && !__instance.IsTamed() ? SecondOf(__instance) : Affix.None })
                {
                    if (dying == Affix.None) continue;
                    // Each effect has its own try block, so a failure in the first does not stop
                    // the second or the game's death handling.
                    try { AffixEffects.OnDeath(__instance, dying); }
                    catch (Exception error) { Shared.Log.LogWarning("QUAVETO: the death effect of a special creature failed: " + error); }
                }
            }
        }
    }
}
