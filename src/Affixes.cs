/*
 * Gives eligible wild creatures one affix, stored as an int in the creature's ZDO, and applies
 * what that affix does through Harmony patches on the game's Character methods. Bind creates the
 * config entries the rest reads. Most readers fall back to defaults while an entry is still null,
 * but Pick and Allowed read the per-affix entries directly. The owning peer rolls an affix once in
 * Roll, called from the Start patch or the spawner hook, writing the affix number or -1. Every
 * peer reads it back through AffixOf, SecondOf and Has. Hit patches add frost, retag poison hits,
 * cut physical damage for Armored and apply lifesteal and the Warlord aura. The death patch hands
 * each affix to AffixEffects on the owner, and taming reworks the stored affixes once per
 * creature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // The numbers are saved on creatures (ZDO) and the names are read from config lists, so the order
    // stays: None is 0, Warlord the last.
    internal enum Affix { None = 0, Explosive, Poisonous, Armored, Magic, Frost, Bloody, Splitting, Warlord }

    // How an Explosive creature's death blast hurts: all at once, or as burning.
    internal enum ExplosionMode { Instant, Burn }

    // Specials: a creature may be born with one affix - Explosive (blast on death), Poisonous
    // (venomous hits and a poison cloud), Armored (more health, resistances, bigger, no staggering),
    // Arcane (ranged fire or frost spells), Icy (frost hits and an ice ring on death), Bloodthirsty
    // (lifesteal and a burst of healing on death), Splitting (lesser copies on death) or Warlord
    // (an aura that strengthens creatures around it).
    // The affix picked depends on the biome (weights) and is shown in the name; raid creatures can
    // have it too. Players, bosses and their minions are never special; tamed beasts keep only some.
    // The affix is rolled once by the owner and saved on the creature, switchable per affix.
    internal static class Affixes
    {
        /// <summary>
        /// ZDO int key of the first affix. 0 means never rolled, -1 means rolled and plain, and
        /// 1..8 is an Affix value. Roll skips any creature whose value is already non-zero, which
        /// is why a plain roll stores -1 and not 0.
        /// </summary>
        internal const string ZdoAffix = "quaveto_affix";
        /// <summary>
        /// ZDO bool key marking a split-off copy. IsCopy reads it, and LootFactor and IdolFactor
        /// scale such a creature by CopyLootPercent.
        /// </summary>
        internal const string ZdoCopy = "quaveto_affixCopy";
        /// <summary>
        /// ZDO int key of the second affix. Taming and Strip write -1 here when they take it off,
        /// and SecondOf maps -1 to None.
        /// </summary>
        internal const string ZdoAffix2 = "quaveto_affix2";
        /// <summary>
        /// The hashed form of ZdoAffix. Valheim's ZDO hashes string keys with GetStableHashCode, so
        /// Set(ZdoAffix, ...) and GetInt(AffixHash) reach the same stored value.
        /// </summary>
        private static readonly int AffixHash = StringExtensionMethods.GetStableHashCode(ZdoAffix);
        private static readonly int Affix2Hash = StringExtensionMethods.GetStableHashCode(ZdoAffix2);
        /// <summary>
        /// Set on the creature's ZDO the first time Tamed does its rework. Two taming patches both
        /// call Tamed, and this flag keeps the rework and its tamed roll to once per creature.
        /// </summary>
        internal static readonly int TamedRolledHash = StringExtensionMethods.GetStableHashCode("quaveto_affixTamed");
        /// <summary>
        /// HitPatch puts this type on Frost attacks. TakePatch turns it back into EnemyHit as soon
        /// as RPC_Damage receives the hit, so later code on the receiver, LifestealPatch included,
        /// sees an ordinary enemy hit.
        /// </summary>
        internal const HitData.HitType AffixTag = (HitData.HitType)202; // a frost-tagged hit
        /// <summary>
        /// Object name given to the cloned freeze effect in Register; the registered status effect
        /// is found under this name.
        /// </summary>
        internal const string FrozenName = "SE_QUAVETO_Frozen";

        /// <summary>
        /// One affix's fixed display data plus its config entries; Bind fills the entries, and Of
        /// looks an entry up by Affix.
        /// </summary>
        internal sealed class Settings
        {
            internal Affix Affix;
            internal string Key;
            internal string En;
            /// <summary>
            /// Russian adjective forms indexed by the gender GenderOf returns: 0 masculine, 1
            /// feminine, 2 neuter, 3 plural.
            /// </summary>
            internal string[] Ru;
            /// <summary>
            /// Colour of the affix word in Compose, turned into an HTML hex code for a rich-text
            /// color tag.
            /// </summary>
            internal Color Color;
            /// <summary>
            /// The per-affix switch; Allowed drops the affix from Pick's draw when it is false, but
            /// creatures already holding it keep it.
            /// </summary>
            internal ConfigEntry<bool> Enabled;
            /// <summary>
            /// Relative weight in Pick; config limits it to 0..100 and Pick treats negatives as 0.
            /// </summary>
            internal ConfigEntry<int> Weight;
            internal ConfigEntry<bool> InRaids;
            internal ConfigEntry<string> Biomes;
            internal ConfigEntry<int> LootPercent;
            internal ConfigEntry<int> IdolChancePercent;
            /// <summary>
            /// The Biomes string MaskOf parsed last. While the config value equals it, MaskOf
            /// returns the cached BiomeMask without parsing again.
            /// </summary>
            internal string BiomesRaw;
            /// <summary>
            /// Starts as all nine biomes, the same set MaskOf falls back to when no token in the
            /// list parses, so an unset list means everywhere.
            /// </summary>
            internal Heightmap.Biome BiomeMask = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mountain | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth;
        }

        // Order is the order of the affix numbers and the menu order: the Warlord is added last so
        // every ZDO already saved keeps its affix.
        private static readonly Settings[] All =
        {
            new Settings { Affix = Affix.Explosive, Key = "Explosive", En = "Explosive", Ru = new[] { "Взрывоопасный", "Взрывоопасная", "Взрывоопасное", "Взрывоопасные" }, Color = new Color(1f, 0.55f, 0.1f) },
            new Settings { Affix = Affix.Poisonous, Key = "Poisonous", En = "Venomous", Ru = new[] { "Ядовитый", "Ядовитая", "Ядовитое", "Ядовитые" }, Color = new Color(0.45f, 1f, 0.2f) },
            new Settings { Affix = Affix.Armored, Key = "Armored", En = "Armored", Ru = new[] { "Бронированный", "Бронированная", "Бронированное", "Бронированные" }, Color = new Color(0.75f, 0.82f, 0.95f) },
            new Settings { Affix = Affix.Magic, Key = "Magic", En = "Arcane", Ru = new[] { "Магический", "Магическая", "Магическое", "Магические" }, Color = new Color(0.75f, 0.35f, 1f) },
            new Settings { Affix = Affix.Frost, Key = "Frost", En = "Icy", Ru = new[] { "Ледяной", "Ледяная", "Ледяное", "Ледяные" }, Color = new Color(0.45f, 0.85f, 1f) },
            new Settings { Affix = Affix.Bloody, Key = "Bloody", En = "Bloodthirsty", Ru = new[] { "Кровавый", "Кровавая", "Кровавое", "Кровавые" }, Color = new Color(1f, 0.12f, 0.12f) },
            new Settings { Affix = Affix.Splitting, Key = "Splitting", En = "Splitting", Ru = new[] { "Делящийся", "Делящаяся", "Делящееся", "Делящиеся" }, Color = new Color(1f, 0.9f, 0.3f) },
            new Settings { Affix = Affix.Warlord, Key = "Warlord", En = "Warlord", Ru = new[] { "Командующий", "Командующая", "Командующее", "Командующие" }, Color = new Color(1f, 0.4f, 0.7f) },
        };

        // Russian gender (male default) of the game's creatures whose name is not masculine.
        private static readonly Dictionary<string, int> RuGender = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase)
        {
            { "Leech", 1 }, { "Abomination", 1 }, { "Bat", 1 }, { "Bat_Swamp", 1 },
            { "BlobTar", 1 }, { "FallenValkyrie", 1 }, { "ShadowPerson", 1 }, { "Ghost_Void", 1 },
            { "BonemawSerpent", 1 }, { "JotunWitch", 1 }, { "Barka", 1 }, { "Skeleton_Poison", 3 },
        };

        /// <summary>
        /// Null until Bind runs, so Enabled reads false before the config exists and Spawned and
        /// the Start patch do nothing.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _exclude;
        private static ConfigEntry<string> _peaceful;
        private static ConfigEntry<float> _dotSeconds;
        private static ConfigEntry<bool> _glow;
        /// <summary>
        /// Raw RussianGender string, parsed lazily by GenderOf into GenderExtra.
        /// </summary>
        private static ConfigEntry<string> _gender;
        /// <summary>
        /// Tamed chances read only by RollTamed, which clamps each to 0..100 and uses 25 while the
        /// entry is unbound.
        /// </summary>
        private static ConfigEntry<float> _tamedArmored;
        private static ConfigEntry<float> _tamedBloody;
        private static ConfigEntry<float> _tamedPoisonous;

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
        internal static ConfigEntry<int> ArmorHealth;
        internal static ConfigEntry<int> ArmorResist;
        internal static ConfigEntry<int> ArmorScale;
        internal static ConfigEntry<bool> ArmorNoStagger;
        internal static ConfigEntry<float> SpellCooldown;
        internal static ConfigEntry<float> SpellRange;
        internal static ConfigEntry<string> SpellDamage;
        internal static ConfigEntry<string> SpellBurn;
        internal static ConfigEntry<float> SpellPierce;
        internal static ConfigEntry<string> Spells;
        internal static ConfigEntry<string> HitFrost;
        internal static ConfigEntry<string> RingDamage;
        internal static ConfigEntry<float> RingRadius;
        internal static ConfigEntry<float> FreezeSeconds;
        internal static ConfigEntry<int> Lifesteal;
        internal static ConfigEntry<int> LifestealMax;
        internal static ConfigEntry<float> HealRadius;
        internal static ConfigEntry<int> HealPercent;
        internal static ConfigEntry<int> MinCopies;
        internal static ConfigEntry<int> MaxCopies;
        internal static ConfigEntry<int> StarsLess;
        internal static ConfigEntry<int> CopyLootPercent;
        internal static ConfigEntry<float> WarlordRadius;
        internal static ConfigEntry<float> WarlordDamagePercent;
        internal static ConfigEntry<float> WarlordArmorPercent;

        /// <summary>
        /// Has, Active, the hit patches and the loot factors all check this, so switching it off
        /// leaves stored affixes in the ZDOs but unused by that code.
        /// </summary>
        internal static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>
        /// Reads true until Bind has bound the entry.
        /// </summary>
        internal static bool Glow => _glow == null || _glow.Value;
        /// <summary>
        /// Accessor for Character's private m_nview field. Every ZDO read and write in this class
        /// goes through the net view it returns, checking IsValid first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");

        // Burning and poison deal over this many seconds, one tick a second.
        internal static float DotSeconds { get => Mathf.Clamp(_dotSeconds?.Value ?? 6f, 1f, 30f); }

        // The ice ring's freeze effect (a copy of the game's Immobilized).
        private static SE_Stats _frozen;
        /// <summary>
        /// Reads 0 until Register has built the effect, so a comparison with it matches no real
        /// status effect before then.
        /// </summary>
        internal static int FrozenHash => _frozen != null ? _frozen.NameHash() : 0;

        /// <summary>
        /// Binds every Affixes entry into the given config file, wires the live-update handlers,
        /// then lets AffixSuffixes bind its own. Call it before anything reads the per-affix
        /// Settings entries.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The master switch. Turning it off does not erase affixes already written to ZDOs;
            // Has and Active simply report none while it is false.
            _enabled = ConfigCategories.BindConfig(config, "Affixes", "Enabled", true, "EN: When true, some creatures are born special, with one affix: Explosive, Venomous, Armored, Arcane, Icy, Bloodthirsty or Splitting (sections below). The chance is AffixChance of the creature's biome (in each [Biomes.<biome>] section), which affix by the Weight of each. The affix shows in the creature's name. Players, tamed creatures, bosses and their minions never get one; a tamed beast keeps its own (toughness and hits; no death blast, split, death healing or spells). False = no special creatures (those already born behave like plain ones). The server value wins. RU: Если true, некоторые мобы рождаются особыми, с одним аффиксом: Взрывоопасный, Ядовитый, Бронированный, Магический, Ледяной, Кровавый или Делящийся (секции ниже). Шанс — AffixChance биома моба (в секции каждого биома [Biomes.<биом>]), какой аффикс — по весу Weight каждого. Аффикс виден в имени моба. Игроки, прирученные, боссы и их свита аффиксов не получают; прирученный зверь сохраняет свой (стойкость и удары; без взрыва, деления, лечения при смерти и заклинаний). False — особых мобов нет (уже рождённые ведут себя как обычные). Решает сервер.", true, 1, null, null, null);
            // Parsed by Matches into ExcludeList. A token ending in * is a prefix pattern, so
            // Dverger* covers every prefab whose name starts with Dverger.
            _exclude = ConfigCategories.BindConfig(config, "Affixes", "Exclude", "Deer, Hare, Hen, Chicken, Boar, Lox, Dverger*, Fenring_Cultist_Hildir, GoblinBruteBros, GoblinShaman_Hildir, Skeleton_Hildir, ShadowPerson, TentaRoot*, Troll_Summoned, Skeleton_Friendly, QUAVETO_*", "EN: Creature prefabs that never get an affix, comma separated; a trailing * matches any ending. Creatures without a monster AI (deer, hares, fish, birds) never get one anyway. RU: Префабы мобов, которые никогда не получают аффикс, через запятую; * в конце — любое окончание. Мобы без ИИ монстра (олени, зайцы, рыбы, птицы) не получают его в любом случае.", true, 2, null, null, null);
            _peaceful = ConfigCategories.BindConfig(config, "Affixes", "PeacefulPets", "Hen, Chicken", "EN: Peaceful pets that never get an affix, wild, tamed or born to tamed parents (creature prefabs, comma separated; a trailing * matches any ending); an affix they have is taken off. Tamed creatures without a monster AI count too. RU: Мирные питомцы, которые никогда не получают аффикс: ни дикие, ни прирученные, ни рождённые у прирученных (префабы через запятую; * в конце — любое окончание); уже полученный снимается. Прирученные без ИИ монстра считаются тоже.", true, 2, null, null, null);
            _dotSeconds = ConfigCategories.BindConfig(config, "Affixes", "DotSeconds", 6f, "EN: Burning and poison of special creatures and boss spells (the Venomous hit and cloud, the Explosive blast in Burn mode, the Arcane fireball, the cocoon and the meteor) deal their damage over this many seconds, a tick a second. The armor does not stop it, the resistances do (meads, gear, Fire Skin); a block takes the same share as of the hit. A new dose does not add up: it starts the time over and keeps the stronger tick. Also applies to creatures and tamed ones hit. RU: Горение и яд особых мобов и способностей боссов (удар и облако Ядовитого, взрыв Взрывоопасного в режиме Burn, огненный шар Магического, кокон и метеор) наносят свой урон за столько секунд, по тику в секунду. Броня их не режет, сопротивления режут (медовухи, снаряжение, «Огненная кожа»); блок срезает ту же долю, что и от удара. Новая доза не складывается: время начинается заново, тик остаётся сильнейший. Действует и на задетых мобов и прирученных.", true, 3, new AcceptableValueRange<float>(1f, 30f), null, null);
            // This is the only entry in Bind passed false in the argument where all the others
            // pass true, in line with its description as a personal setting.
            _glow = ConfigCategories.BindConfig(config, "Affixes", "Glow", true, "EN: Personal: a special creature glows softly in its affix's color (a small light). False = only the name tells. RU: Личная: особый моб слегка светится цветом своего аффикса (небольшой свет). False — только по имени.", false, 4, null, null, null);
            _gender = ConfigCategories.BindConfig(config, "Affixes", "RussianGender", string.Empty, "EN: Russian names only: creatures whose name is not masculine, as prefab:f (feminine), prefab:n (neuter) or prefab:pl (plural), comma separated, for creatures of other mods. The game's own are built in. RU: Только для русских имён: мобы, чьё название не мужского рода, как префаб:f (женский), префаб:n (средний) или префаб:pl (множественное), через запятую, для мобов других модов. Ванильные уже учтены.", true, 5, null, null, null);
            _tamedArmored = ConfigCategories.BindConfig(config, "Affixes", "TamedArmoredPercent", 25f, "EN: Percent chance that a creature gets Armored when it is tamed or born to tamed parents. A tamed beast can only have Armored, Bloodthirsty or Venomous: one it had in the wild stays, any other is dropped and the chances below are rolled; the young that grow up keep theirs. The three chances together at most 100, the rest is none. RU: Шанс в процентах, что моб становится Бронированным, когда его приручают или он рождается у прирученных. У прирученного может быть только Бронированный, Кровавый или Ядовитый: такой аффикс дикого зверя остаётся, любой другой снимается и бросаются шансы ниже; подросшие детёныши сохраняют свой. Все три шанса вместе не больше 100, остаток — без аффикса.", true, 6, new AcceptableValueRange<float>(0f, 100f), null, null);
            _tamedBloody = ConfigCategories.BindConfig(config, "Affixes", "TamedBloodyPercent", 25f, "EN: Percent chance of Bloodthirsty for a tamed beast or its young (see TamedArmoredPercent). RU: Шанс Кровавого у прирученного зверя или его потомка (см. TamedArmoredPercent).", true, 7, new AcceptableValueRange<float>(0f, 100f), null, null);
            _tamedPoisonous = ConfigCategories.BindConfig(config, "Affixes", "TamedPoisonousPercent", 25f, "EN: Percent chance of Venomous for a tamed beast or its young (see TamedArmoredPercent). RU: Шанс Ядовитого у прирученного зверя или его потомка (см. TamedArmoredPercent).", true, 8, new AcceptableValueRange<float>(0f, 100f), null, null);
            // Both switches call AffixState.RefreshAll when changed, so creatures already in the
            // world pick up a new Glow or Enabled value.
            _glow.SettingChanged += (_, __) => AffixState.RefreshAll();
            _enabled.SettingChanged += (_, __) => AffixState.RefreshAll();

            // One config section per affix, named from Key rather than the display name En. The
            // order of All therefore decides the order of these sections, and each has the same
            // six entries.
            foreach (Settings s in All)
            {
                string section = "Affixes." + s.Key;
                s.Enabled = ConfigCategories.BindConfig(config, section, "Enabled", true, "EN: When true, creatures can be born " + s.En + ". RU: Если true, мобы могут рождаться с аффиксом «" + s.Ru[0] + "».", true, 1, null, null, null);
                s.Weight = ConfigCategories.BindConfig(config, section, "Weight", 10, "EN: How often this affix comes compared with the others (a special creature picks one by weight). 0 = never. RU: Насколько часто выпадает этот аффикс по сравнению с другими (особый моб выбирает один по весу). 0 — никогда.", true, 2, new AcceptableValueRange<int>(0, 100), null, null);
                s.InRaids = ConfigCategories.BindConfig(config, section, "InRaids", true, "EN: When true, raid creatures can get this affix too (with the chance of the raid's biome). RU: Если true, мобы рейдов тоже могут получить этот аффикс (с шансом биома рейда).", true, 3, null, null, null);
                s.Biomes = ConfigCategories.BindConfig(config, section, "Biomes", string.Empty, "EN: Biomes where this affix can appear, comma separated: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Empty = all. RU: Биомы, где может появиться этот аффикс, через запятую: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Пусто — все.", true, 4, null, null, null);
                // Armored gets the higher default loot, 200 against 160 for the rest. The same
                // split gives 200 against 130 for the idol chance below.
                s.LootPercent = ConfigCategories.BindConfig(config, section, "LootPercent", s.Key == "Armored" ? 200 : 160, "EN: Loot of a creature with this affix, percent, on top of the stars and the biome (the same drops the stars scale; above Difficulty/MaxLootMultiplier). 100 = as a plain one. RU: Лут моба с этим аффиксом в процентах, поверх звёзд и биома (тот же лут, что растёт со звёздами; сверх Difficulty/MaxLootMultiplier). 100 — как у обычного.", true, 5, new AcceptableValueRange<int>(0, 1000), null, null);
                s.IdolChancePercent = ConfigCategories.BindConfig(config, section, "IdolChancePercent", s.Key == "Armored" ? 200 : 130, "EN: Idol chance of a creature with this affix, percent of a plain one's (Idols): 200 = twice as likely, never above 100%. RU: Шанс идола у моба с этим аффиксом в процентах от обычного (Idols): 200 — вдвое чаще, но не выше 100%.", true, 6, new AcceptableValueRange<int>(0, 1000), null, null);
                Shared.ForceOnce(s.LootPercent, s.Key == "Armored" ? 200 : 160, "2.0.66");
                Shared.ForceOnce(s.IdolChancePercent, s.Key == "Armored" ? 200 : 130, "2.0.66");
            }

            // The string entries in these sections are read through Amount. A plain number is
            // fixed damage, and a trailing % makes it a share of the reference the caller passes.
            ExplosionDamage = ConfigCategories.BindConfig(config, "Affixes.Explosive", "Damage", "150%", "EN: Damage of the explosion after death in Instant mode, to everyone around: players, tamed creatures and other creatures (blunt, the armor counts). A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон взрыва после смерти в режиме Instant по всем вокруг: игрокам, прирученным и другим мобам (дробящий, броня учитывается). Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 10, null, null, null);
            ExplosionBuildingDamage = ConfigCategories.BindConfig(config, "Affixes.Explosive", "BuildingDamage", "100%", "EN: Damage of the explosion to buildings and other pieces. 0 = buildings are safe. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон взрыва по постройкам и другим объектам. 0 — постройки не страдают. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 11, null, null, null);
            ExplosionRadius = ConfigCategories.BindConfig(config, "Affixes.Explosive", "Radius", 4f, "EN: Explosion radius, meters. RU: Радиус взрыва в метрах.", true, 12, new AcceptableValueRange<float>(1f, 15f), null, null);
            // Range 0..10 seconds; 0 makes the blast happen at the moment of death.
            ExplosionFuse = ConfigCategories.BindConfig(config, "Affixes.Explosive", "FuseSeconds", 1.5f, "EN: Seconds between death and the explosion; the body glows meanwhile, time to step away. 0 = at once. RU: Секунд между смертью и взрывом; тело в это время светится — можно отбежать. 0 — сразу.", true, 13, new AcceptableValueRange<float>(0f, 10f), null, null);
            // Chooses between the Damage entry (Instant) and the Burn entry (Burn) for the death
            // blast.
            ExplosionModeEntry = ConfigCategories.BindConfig(config, "Affixes.Explosive", "Mode", ExplosionMode.Instant, "EN: Instant = blunt damage at once (Damage). Burn = everyone around burns for Burn over Affixes/DotSeconds. RU: Instant — дробящий урон сразу (Damage). Burn — все вокруг горят на Burn за Affixes/DotSeconds.", true, 14, null, null, null);
            ExplosionBurn = ConfigCategories.BindConfig(config, "Affixes.Explosive", "Burn", "50%", "EN: Burn mode: the burning everyone around takes over Affixes/DotSeconds, past the armor (fire resistance counts). 0 = no burn. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Режим Burn: горение, которое все вокруг получают за Affixes/DotSeconds, мимо брони (сопротивление огню учитывается). 0 — без горения. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 15, null, null, null);
            ExplosionLookPercent = ConfigCategories.BindConfig(config, "Affixes.Explosive", "BlastLookPercent", 50f, "EN: Size and brightness of the blast's look (fire, smoke, the flash of light), percent of 2.0.45's; the damage and radius stay. RU: Размер и яркость вида взрыва (огонь, дым, вспышка света) в процентах от 2.0.45; урон и радиус не меняются.", true, 19, new AcceptableValueRange<float>(10f, 200f), null, null);
            ExplosionBlinkSeconds = ConfigCategories.BindConfig(config, "Affixes.Explosive", "BlinkSeconds", 1f, "EN: The dead creature's body blinks once every this many seconds until it blows up (half of it lit). RU: Тело погибшего моба мигает раз в столько секунд, пока не взорвётся (половину времени горит).", true, 20, new AcceptableValueRange<float>(0.2f, 5f), null, null);
            // SparksMin and SparksMax are bound separately with the same 0..50 range, so nothing
            // here keeps Min at or below Max.
            ExplosionSparksMin = ConfigCategories.BindConfig(config, "Affixes.Explosive", "SparksMin", 8, "EN: Fewest fire sparks (the small ones a campfire or a burning arrow throws) the explosion flings up and around. Like the game's own, they set wood, trees and grass on fire only in the Ashlands (or with the world's fire key) and never inside a shield; elsewhere they only glow. 0 with SparksMax 0 = none. RU: Наименьшее число искр огня (мелких, как от костра или горящей стрелы), которые взрыв подбрасывает вверх и вокруг. Как и у самой игры, поджигают дерево, деревья и траву только в Пепельных землях (или с мировым ключом огня) и никогда под щитом; в других местах только светятся. 0 вместе с SparksMax 0 — без искр.", true, 21, new AcceptableValueRange<int>(0, 50), null, null);
            ExplosionSparksMax = ConfigCategories.BindConfig(config, "Affixes.Explosive", "SparksMax", 12, "EN: Most fire sparks of the explosion. RU: Наибольшее число искр взрыва.", true, 22, new AcceptableValueRange<int>(0, 50), null, null);
            ExplosionSparksRadius = ConfigCategories.BindConfig(config, "Affixes.Explosive", "SparksRadius", 10f, "EN: The sparks land within this many meters of the explosion. RU: Искры падают в пределах стольких метров от взрыва.", true, 23, new AcceptableValueRange<float>(1f, 40f), null, null);
            ExplosionSparksSpeed = ConfigCategories.BindConfig(config, "Affixes.Explosive", "SparksSpeedPercent", 70f, "EN: How fast the sparks fly, percent of the game's own (the paths stay, the flight takes longer or shorter). RU: Как быстро летят искры, в процентах от игровых (путь тот же, полёт дольше или короче).", true, 24, new AcceptableValueRange<float>(10f, 200f), null, null);
            Shared.ForceOnce(ExplosionLookPercent, 50f, "2.0.49");
            Shared.ForceOnce(ExplosionBlinkSeconds, 1f, "2.0.49");
            Shared.ForceOnce(ExplosionSparksMin, 8, "2.0.67");
            Shared.ForceOnce(ExplosionSparksMax, 12, "2.0.67");
            Shared.ForceOnce(ExplosionSparksRadius, 10f, "2.0.67");

            // Poison from hits goes through HitPatch, which only retags the hit and adds no damage
            // in this class.
            HitPoisonDamage = ConfigCategories.BindConfig(config, "Affixes.Poisonous", "HitPoison", "50%", "EN: Every hit of the creature poisons for this much over Affixes/DotSeconds, past the armor (poison resistance counts). More hits do not add up, they renew the time. 0 = no poison. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Каждый удар моба отравляет на столько за Affixes/DotSeconds, мимо брони (сопротивление яду учитывается). Новые удары не складываются, а продлевают время. 0 — без яда. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 10, null, null, null);
            CloudPoison = ConfigCategories.BindConfig(config, "Affixes.Poisonous", "CloudPoison", "50%", "EN: The cloud left after death poisons everyone inside for this much over Affixes/DotSeconds; every second inside renews the time, so standing in it costs more. Past the armor, poison resistance counts. 0 = no cloud. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Облако после смерти отравляет всех внутри на столько за Affixes/DotSeconds; каждая секунда в облаке продлевает время, так что стоять в нём дороже. Мимо брони, сопротивление яду учитывается. 0 — без облака. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 11, null, null, null);
            CloudRadius = ConfigCategories.BindConfig(config, "Affixes.Poisonous", "CloudRadius", 4f, "EN: Radius of the poison cloud, meters (the cloud looks like the ooze bomb's, about 4 m). RU: Радиус ядовитого облака в метрах (облако выглядит как от бомбы с гноем, около 4 м).", true, 12, new AcceptableValueRange<float>(1f, 10f), null, null);
            CloudSeconds = ConfigCategories.BindConfig(config, "Affixes.Poisonous", "CloudSeconds", 10f, "EN: How long the cloud stays, seconds. RU: Сколько секунд держится облако.", true, 13, new AcceptableValueRange<float>(1f, 30f), null, null);

            // HealthFactor turns this into a multiplier: 100 gives 1 + 100/100 = 2, twice the
            // health; 0 leaves the health unchanged.
            ArmorHealth = ConfigCategories.BindConfig(config, "Affixes.Armored", "HealthPercent", 100, "EN: Extra health, percent: 100 = twice the health. RU: Прибавка здоровья в процентах: 100 — вдвое больше здоровья.", true, 10, new AcceptableValueRange<int>(0, 1000), null, null);
            // TakePatch clamps this again to 0..90 and multiplies blunt, slash and pierce by 1 -
            // value/100. At 30, a 50 blunt hit lands as 35.
            ArmorResist = ConfigCategories.BindConfig(config, "Affixes.Armored", "PhysicalResistPercent", 30, "EN: Percent of blunt, slash and pierce damage the armor stops. RU: Сколько процентов дробящего, режущего и колющего урона останавливает броня.", true, 11, new AcceptableValueRange<int>(0, 90), null, null);
            // Size percent of an Armored creature; range 50..200.
            ArmorScale = ConfigCategories.BindConfig(config, "Affixes.Armored", "ScalePercent", 115, "EN: Size of the creature, percent. 100 = normal. RU: Размер моба в процентах. 100 — обычный.", true, 12, new AcceptableValueRange<int>(50, 200), null, null);
            ArmorNoStagger = ConfigCategories.BindConfig(config, "Affixes.Armored", "StaggerImmune", true, "EN: When true, the creature is never staggered. RU: Если true, моба нельзя оглушить.", true, 13, null, null, null);

            SpellCooldown = ConfigCategories.BindConfig(config, "Affixes.Magic", "Cooldown", 8f, "EN: Seconds between spells. The creature casts between its attacks at a target it sees within Range. RU: Секунд между заклинаниями. Моб колдует между атаками в цель, которую видит в пределах Range.", true, 10, new AcceptableValueRange<float>(2f, 60f), null, null);
            SpellRange = ConfigCategories.BindConfig(config, "Affixes.Magic", "Range", 25f, "EN: Furthest target of a spell, meters. RU: Дальность заклинания в метрах.", true, 11, new AcceptableValueRange<float>(5f, 60f), null, null);
            SpellDamage = ConfigCategories.BindConfig(config, "Affixes.Magic", "SpellDamage", "100%", "EN: Damage of a spell when it hits: SpellPiercePercent of it piercing (the armor counts), the rest magic (fire: a burn past the armor, SpellBurn added; frost: frost that slows; the resistances count). A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон заклинания при попадании: SpellPiercePercent из него колющий (броня учитывается), остальное магия (огонь: горение мимо брони, к нему SpellBurn; лёд: холод, который замедляет; сопротивления учитываются). Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 12, null, null, null);
            SpellPierce = ConfigCategories.BindConfig(config, "Affixes.Magic", "SpellPiercePercent", 70f, "EN: Percent of SpellDamage dealt as piercing; the rest is the spell's fire or frost. RU: Сколько процентов SpellDamage идёт колющим уроном; остальное — огонь или холод заклинания.", true, 15, new AcceptableValueRange<float>(0f, 100f), null, null);
            SpellBurn = ConfigCategories.BindConfig(config, "Affixes.Magic", "SpellBurn", "50%", "EN: The fire spell sets the target burning for this much over Affixes/DotSeconds, past the armor (fire resistance counts; a block takes its share). 0 = no burn. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Огненное заклинание поджигает цель на столько за Affixes/DotSeconds, мимо брони (сопротивление огню учитывается, блок срезает свою долю). 0 — без горения. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 14, null, null, null);
            // Pairs of biome:spell separated by commas; the parsing is not in this class.
            Spells = ConfigCategories.BindConfig(config, "Affixes.Magic", "SpellByBiome", "Meadows:fire, BlackForest:fire, Swamp:fire, Mountain:frost, Plains:fire, Mistlands:fire, AshLands:fire, DeepNorth:frost, Ocean:frost", "EN: Spell by the creature's biome: fire (the fuling shaman's fireball) or frost (the dvergr mage's ice bolt). RU: Заклинание по биому моба: fire (огненный шар шамана фулингов) или frost (ледяной снаряд мага двергов).", true, 13, null, null, null);

            // The reference for HitFrost is the total damage of that very hit, not the creature's
            // strongest hit. HitPatch passes the sum of all eight damage types.
            HitFrost = ConfigCategories.BindConfig(config, "Affixes.Frost", "HitFrost", "50%", "EN: Frost added to every hit of the creature (it also slows): a number is fixed, with % a share of that hit's damage. RU: Холод к каждому удару моба (он же замедляет): число — фиксированный, с % — доля урона этого удара.", true, 10, null, null, null);
            RingDamage = ConfigCategories.BindConfig(config, "Affixes.Frost", "RingDamage", "100%", "EN: Frost damage of the ice ring at death, to everyone around. A number is fixed damage; with % it is a share of the creature's own strongest hit (with its stars, biome and players online), for example 150%. RU: Урон холодом ледяного кольца при смерти по всем вокруг. Число — фиксированный урон; с % — доля сильнейшего удара самого моба (с его звёздами, биомом и игроками онлайн), например 150%.", true, 11, null, null, null);
            RingRadius = ConfigCategories.BindConfig(config, "Affixes.Frost", "RingRadius", 5f, "EN: Radius of the ice ring, meters. RU: Радиус ледяного кольца в метрах.", true, 12, new AcceptableValueRange<float>(1f, 15f), null, null);
            FreezeSeconds = ConfigCategories.BindConfig(config, "Affixes.Frost", "FreezeSeconds", 3f, "EN: Seconds everyone in the ring is frozen in place (can still attack and block). 0 = no freeze. RU: Сколько секунд все в кольце заморожены на месте (бить и блокировать можно). 0 — без заморозки.", true, 13, new AcceptableValueRange<float>(0f, 15f), null, null);
            // Keeps the registered freeze effect's duration in step with the config while the game
            // runs.
            FreezeSeconds.SettingChanged += (_, __) => ApplyFrozen();

            // Heal = health the victim lost × this percent, capped per hit by LifestealMaxPercent
            // of the attacker's max health; see LifestealPatch.
            Lifesteal = ConfigCategories.BindConfig(config, "Affixes.Bloody", "LifestealPercent", 30, "EN: Percent of the damage the creature deals that heals it (tamed beasts too), LifestealMaxPercent at most a hit. RU: Сколько процентов нанесённого урона лечит моба (и прирученного зверя), не больше LifestealMaxPercent за удар.", true, 10, new AcceptableValueRange<int>(0, 200), null, null);
            LifestealMax = ConfigCategories.BindConfig(config, "Affixes.Bloody", "LifestealMaxPercent", 5, "EN: Most a single hit heals it, percent of its own max health. 0 = no limit. RU: Сколько больше всего лечит один удар, в процентах от его макс. здоровья. 0 — без предела.", true, 10, new AcceptableValueRange<int>(0, 100), null, null);
            Shared.ForceOnce(Lifesteal, 30, "2.0.75");
            HealRadius = ConfigCategories.BindConfig(config, "Affixes.Bloody", "HealRadius", 10f, "EN: At death it heals every creature within this many meters (never players or tamed ones). RU: При смерти лечит всех мобов в этом радиусе, в метрах (никогда игроков и прирученных).", true, 11, new AcceptableValueRange<float>(1f, 30f), null, null);
            HealPercent = ConfigCategories.BindConfig(config, "Affixes.Bloody", "HealPercent", 30, "EN: How much it heals them at death, percent of their max health. RU: Сколько лечит при смерти, в процентах от их макс. здоровья.", true, 12, new AcceptableValueRange<int>(0, 100), null, null);

            MinCopies = ConfigCategories.BindConfig(config, "Affixes.Splitting", "MinCopies", 2, "EN: Fewest copies the creature splits into at death. RU: Наименьшее число копий, на которые моб распадается при смерти.", true, 10, new AcceptableValueRange<int>(1, 10), null, null);
            MaxCopies = ConfigCategories.BindConfig(config, "Affixes.Splitting", "MaxCopies", 3, "EN: Most copies; each death picks between the two. RU: Наибольшее число копий; каждая смерть выбирает между ними.", true, 11, new AcceptableValueRange<int>(1, 10), null, null);
            StarsLess = ConfigCategories.BindConfig(config, "Affixes.Splitting", "StarsLess", 2, "EN: Copies have this many stars fewer than the creature (never below 0). Copies are never special. RU: У копий на столько звёзд меньше, чем у моба (не меньше 0). Копии никогда не бывают особыми.", true, 12, new AcceptableValueRange<int>(0, 15), null, null);
            CopyLootPercent = ConfigCategories.BindConfig(config, "Affixes.Splitting", "CopyLootPercent", 100, "EN: Loot and idol chance of each copy, percent of a plain creature's. RU: Лут и шанс идола каждой копии в процентах от обычного моба.", true, 13, new AcceptableValueRange<int>(0, 100), null, null);
            Shared.ForceOnce(CopyLootPercent, 100, "2.0.77");

            // WarlordAura clamps the radius again to 2..40 metres and compares squared distances
            // against it.
            WarlordRadius = ConfigCategories.BindConfig(config, "Affixes.Warlord", "AuraRadius", 10f, "EN: The Warlord's aura: creatures within this many meters of it (not itself, not tamed ones) fight harder while it lives. RU: Аура Полководца: мобы в стольких метрах от него (не он сам и не прирученные) сражаются сильнее, пока он жив.", true, 10, new AcceptableValueRange<float>(2f, 40f), null, null);
            WarlordDamagePercent = ConfigCategories.BindConfig(config, "Affixes.Warlord", "AuraDamagePercent", 20f, "EN: Percent more damage of the creatures in the aura. RU: На сколько процентов больше урон мобов в ауре.", true, 11, new AcceptableValueRange<float>(0f, 300f), null, null);
            // WarlordTakenPatch scales incoming hits by 1 / (1 + this/100). At 20 that is 1/1.2,
            // so a 60 hit lands as 50.
            WarlordArmorPercent = ConfigCategories.BindConfig(config, "Affixes.Warlord", "AuraArmorPercent", 20f, "EN: Percent tougher the creatures in the aura are against players and their beasts (the hits they take are divided by 1 + this). RU: На сколько процентов крепче мобы в ауре против игроков и их зверей (входящий урон делится на 1 + это).", true, 12, new AcceptableValueRange<float>(0f, 300f), null, null);

            // AffixSuffixes binds its entries last, into the same config file.
            AffixSuffixes.Bind(config);
        }

        // The texts and the freeze effect of the ice ring (built from the game's Immobilized, with Frost's look).
        internal static void Register()
        {
            Shared.AddText("$se_quaveto_frozen", "Frozen", "Заморожен");
            Shared.AddText("$se_quaveto_frozen_tooltip", "Frozen in place by an ice ring.", "Вморожен в лёд ледяным кольцом.");
            // Texts are added on every call; past this line, a call that finds the effect already
            // built stops.
            if (_frozen != null) return;

            // Both lookups may return null when the game data is not loaded. The code below copies
            // the Frost look only when Frost was found, and gives the clone its own speed modifier
            // when Immobilized was not.
            SE_Stats immobilized = FindEffect<SE_Stats>("Immobilized");
            StatusEffect frost = FindEffect<StatusEffect>("Frost");
            // The clone is made even when Immobilized was not found; the branch below then
            // supplies the movement stop itself.
            _frozen = AbilityHits.CloneEffect<SE_Stats>(immobilized, FrozenName);
            _frozen.m_name = "$se_quaveto_frozen";
            _frozen.m_tooltip = "$se_quaveto_frozen_tooltip";
            if (immobilized == null)
            {
                // A large negative speed modifier is what holds the target in place when there is
                // no Immobilized to copy it from.
                _frozen.m_speedModifier = -1000f;
                Shared.Log.LogWarning("QUAVETO: vanilla Immobilized effect not found; the freeze is built from scratch.");
            }
            if (frost != null)
            {
                // Frost's icon and start effects give the freeze Frost's look.
                _frozen.m_icon = frost.m_icon;
                _frozen.m_startEffects = frost.m_startEffects;
            }
            // The duration is set before the effect is handed to Jotunn, so the registered copy
            // starts with the configured time.
            ApplyFrozen();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_frozen, false));
        }

        /// <summary>
        /// Copies FreezeSeconds into the effect's lifetime. Register calls it once, and the
        /// FreezeSeconds handler calls it again on each change.
        /// </summary>
        private static void ApplyFrozen()
        {
            // At least 0.1 second, so a FreezeSeconds of 0 still yields a 0.1 s effect here; 3 s
            // is used while the entry is unbound.
            if (_frozen != null) _frozen.m_ttl = Mathf.Max(0.1f, FreezeSeconds?.Value ?? 3f);
        }

        // A status effect of the game by name: from the object database, else from the loaded assets.
        private static T FindEffect<T>(string name) where T : StatusEffect
        {
            if (ObjectDB.instance != null)
            {
                // The as-cast returns null when the effect exists but is of another type, and the
                // scan below then gets its chance.
                T found = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name)) as T;
                if (found != null) return found;
            }
            // Resources.FindObjectsOfTypeAll also returns loaded assets not placed in any scene,
            // so prefab-held effects are found too.
            foreach (T effect in Resources.FindObjectsOfTypeAll<T>())
                if (effect.name == name) return effect;
            return null;
        }

        // "Name,Name*": these prefabs never get the affix (family patterns with a trailing *).
        private static string _excludeRaw;
        /// <summary>
        /// Parsed tokens of the Exclude string, rebuilt by Matches only when the string changes;
        /// _excludeRaw holds the string they came from.
        /// </summary>
        private static readonly List<string> ExcludeList = new List<string>();
        /// <summary>
        /// Uses the same Matches cache scheme as Peaceful, each with its own raw string and list.
        /// </summary>
        private static bool Excluded(string prefab) => Matches(prefab, _exclude?.Value, ref _excludeRaw, ExcludeList);
        // Peaceful pets: never become special, and an affix they have is taken off.
        private static string _peacefulRaw;
        private static readonly List<string> PeacefulList = new List<string>();
        /// <summary>
        /// True when taming or the Start patch should strip this creature's affixes, and it also
        /// bars the creature in Eligible. Players are never peaceful.
        /// </summary>
        internal static bool Peaceful(Character character)
        {
            if (character == null || character.IsPlayer()) return false;
            // A tamed creature without a monster AI always counts as peaceful.
            if (character.IsTamed() && !(character.GetBaseAI() is MonsterAI)) return true;
            // The configured list is checked for wild and tamed creatures alike. A tamed creature
            // with a monster AI counts only when its prefab is listed.
            return Matches(Plugin.GetPrefabName(character.gameObject), _peaceful?.Value, ref _peacefulRaw, PeacefulList);
        }

        /// <summary>
        /// Case-insensitive test of a prefab against a comma-separated name list. The list is
        /// re-split only when raw differs from parsedFrom. A null raw counts as empty, and an empty
        /// list matches nothing.
        /// </summary>
        private static bool Matches(string prefab, string raw, ref string parsedFrom, List<string> list)
        {
            raw = raw ?? string.Empty;
            // String != compares values, so an unchanged config string keeps the cached list and a
            // new one rebuilds it once.
            if (raw != parsedFrom)
            {
                parsedFrom = raw;
                list.Clear();
                foreach (string token in raw.Split(','))
                {
                    string name = token.Trim();
                    // Empty tokens, from doubled or trailing commas, are skipped, so an empty
                    // string never becomes a match-all prefix.
                    if (name.Length > 0) list.Add(name);
                }
            }

            foreach (string item in list)
            {
                // A trailing * makes the rest a case-insensitive prefix: TentaRoot* matches
                // tentaroot and TentaRoot_Big. Without *, the whole name must match, so Deer does
                // not match Deer2.
                bool match = item.EndsWith("*", StringComparison.Ordinal)
                    ? prefab.StartsWith(item.Substring(0, item.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(prefab, item, StringComparison.OrdinalIgnoreCase);
                if (match) return true;
            }
            return false;
        }

        // What gets an affix: a live monster (a fish never), never a player/boss/minion.
        internal static bool Eligible(Character character)
        {
            // The rejections are players, tamed creatures, bosses, anything whose AI is not a
            // MonsterAI, and anything carrying a Fish component.
            if (character == null || character.IsPlayer() || character.IsTamed() || Plugin.IsBoss(character) || !(character.GetBaseAI() is MonsterAI)
                || character.GetComponent<Fish>() != null) return false;
            string prefab = Plugin.GetPrefabName(character.gameObject);
            // Minions are judged by StarTiers.IsMinion from the prefab name. After that come the
            // Exclude list and the peaceful-pet list.
            return !StarTiers.IsMinion(prefab) && !Excluded(prefab) && !Peaceful(character);
        }

        // The Biomes list of an affix parsed into a mask; unset or unreadable = everywhere.
        private static Heightmap.Biome MaskOf(Settings s)
        {
            string raw = s.Biomes?.Value ?? string.Empty;
            if (raw != s.BiomesRaw)
            {
                s.BiomesRaw = raw;
                Heightmap.Biome mask = 0;
                foreach (string token in raw.Split(','))
                    if (Enum.TryParse(token.Trim(), true, out Heightmap.Biome bit))
                        mask |= bit;
                // When nothing parsed (an empty list, or only unknown names), the mask falls back
                // to all nine biomes rather than none.
                s.BiomeMask = mask == 0 ? (Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest
                    | Heightmap.Biome.Plains | Heightmap.Biome.Mountain | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands
                    | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth) : mask;
            }
            return s.BiomeMask;
        }

        // The affix a creature draws: among the affixes allowed for its biome (and for its raid, if
        // it has one), by weight. None left over = plain.
        private static Affix Pick(Heightmap.Biome biome, bool raid)
        {
            // A weighted draw in two passes over All. The first pass sums the weights of the
            // allowed affixes. The second walks them again, subtracting each weight until the roll
            // falls inside one.
            int total = 0;
            foreach (Settings s in All) total += Allowed(s, biome, raid) ? Mathf.Max(0, s.Weight.Value) : 0;
            // No allowed affix, or all weights 0, leaves the creature plain.
            if (total <= 0) return Affix.None;

            // The int Range excludes its upper bound, so roll lies in 0..total-1 and each affix
            // wins with probability weight/total.
            int roll = UnityEngine.Random.Range(0, total);
            foreach (Settings s in All)
            {
                int w = Allowed(s, biome, raid) ? Mathf.Max(0, s.Weight.Value) : 0;
                // Example: allowed weights 10, 5 and 5 give total 20. A roll of 12 is not under
                // 10, so it drops to 2, and 2 < 5 picks the second affix. Disabled affixes count
                // as weight 0 and never catch the roll.
                if (roll < w) return s.Affix;
                roll -= w;
            }
            return Affix.None;
        }

        private static bool Allowed(Settings s, Heightmap.Biome biome, bool raid)
        {
            // An affix needs its Enabled switch. Raid creatures also need InRaids.
            if (!s.Enabled.Value || (raid && !s.InRaids.Value)) return false;
            // Biome None skips the mask, so a creature whose home biome is unknown can draw any
            // enabled affix.
            return biome == Heightmap.Biome.None || (MaskOf(s) & biome) != 0; // no biome known = no filter
        }

        // The owner stamps the affix once on the creature: the biome's chance first, then the pick by weight.
        internal static void Roll(Character character, bool raid)
        {
            ZNetView view = character != null ? ViewRef(character) : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || !Plugin.ServerConfigReady()) return;
            ZDO zdo = view.GetZDO();
            // Both a rolled affix and -1 stop here; only 0, never rolled, goes on.
            if (zdo.GetInt(ZdoAffix, 0) != 0) return;

            // -1 records "rolled, plain". It stays -1 when the mod is off, when the creature is
            // ineligible, when the chance roll fails or when Pick finds nothing allowed.
            int affix = -1;
            Heightmap.Biome homeBiome = Heightmap.Biome.None;
            if (Enabled && Eligible(character))
            {
                homeBiome = BiomeSettings.HomeBiome(character);
                // A creature that the ZDO marks with a raid tier counts as a raid creature even
                // when the caller passed false, so the InRaids switches apply to it.
                raid |= zdo.GetInt("quaveto_raidTier", 0) > 0;
                // The chance is a percent: the biome's AffixChance plus WorldGrowth.AffixBonus.
                // With 5 and 2, the threshold is 7, and a Random.value of 0.06 gives 6 < 7, so
                // Pick runs. Random.value runs from 0 to 1, so a sum of 100 or more always passes.
                if (UnityEngine.Random.value * 100f < BiomeSettings.AffixChance(homeBiome) + WorldGrowth.AffixBonus)
                {
                    Affix picked = Pick(homeBiome, raid);
                    if (picked != Affix.None) affix = (int)picked;
                }
            }
            // Written before AffixSuffixes.Roll, which receives the same number, -1 included.
            zdo.Set(ZdoAffix, affix);
            AffixSuffixes.Roll(character, zdo, affix, homeBiome, raid);
            // Armored changes the max health: set it up again.
            if (affix == (int)Affix.Armored) BiomeSettings.SetupHealth(character);
        }

        // Admin command: give a creature a specific affix (none = one by biome, else a random one).
        internal static void Force(Character character, Affix affix)
        {
            ZNetView view = character != null ? ViewRef(character) : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) return;
            // None asks for the biome's weighted pick, not counting raids. If that pick is empty
            // too, the line below draws a random affix.
            if (affix == Affix.None) affix = Pick(BiomeSettings.HomeBiome(character), false);
            if (affix == Affix.None) affix = (Affix)UnityEngine.Random.Range(1, 9); // 1..8: the affixes
            view.GetZDO().Set(ZdoAffix, (int)affix);
            // AffixSuffixes hears of the forced affix right after the ZDO write.
            AffixSuffixes.AffixForced(view.GetZDO(), affix);
            BiomeSettings.SetupHealth(character);
            // Sets health to the new maximum, so an Armored creature does not start partly hurt.
            character.SetHealth(character.GetMaxHealth());
            EnsureState(character);
        }

        // An affix by an English or Russian name (any of its words).
        internal static Affix ByName(string text)
        {
            // Lower-cased and trimmed first, so "  FROST " works. Fewer than three characters is
            // refused, so one or two letters never match by prefix.
            string name = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (name.Length < 3) return Affix.None;
            string[][] words =
            {
                new[] { "explosive", "взрыв" },
                new[] { "poisonous", "ядов" },
                new[] { "armored", "брон" },
                new[] { "magic", "маги" },
                new[] { "frost", "ледян" },
                new[] { "bloody", "кров" },
                new[] { "splitting", "делящ" }
            };
            // Either string may be the prefix of the other. fro matches frost, and взрывной
            // matches взрыв. Groups are tested in order, and index i maps to Affix i + 1, which
            // gives Explosive through Splitting.
            for (int i = 0; i < words.Length; i++)
                foreach (string w in words[i])
                    if (w.StartsWith(name, StringComparison.Ordinal) || name.StartsWith(w, StringComparison.Ordinal))
                        return (Affix)(i + 1);
            return Affix.None;
        }

        // Spawner hook: roll the affix right away.
        internal static void Spawned(GameObject go, bool raid)
        {
            var character = Plugin.FindCharacter(go);
            // Roll checks ownership and server readiness itself, so this only filters out objects
            // without a Character and the off switch.
            if (character != null && Enabled) Roll(character, raid);
        }

        // A creature got tamed: once, a peaceful pet loses its affixes; any other keeps only Armored,
        // Bloodthirsty or Venomous, and without one of these it rolls the tamed chances below.
        internal static void Tamed(Character character)
        {
            ZNetView view = character != null ? ViewRef(character) : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (Enabled && !zdo.GetBool(TamedRolledHash, false) && !character.IsPlayer())
            {
                // The flag is set before anything else, so a second taming call skips the rework
                // even if this one returns early.
                zdo.Set(TamedRolledHash, true);
                if (Peaceful(character))
                {
                    // A peaceful pet is never special: what it had is off
                    zdo.Set(ZdoAffix, -1);
                    zdo.Set(Affix2Hash, -1);
                    BeastTaming.ResetMaxHealth(character);
                    return;
                }
                else
                {
                    // Beasts keep their second affix only when it is one of the three
                    Affix second = SecondOf(character);
                    // A second affix outside the three kept ones is cleared, and a kept one stays
                    // as it was.
                    if (second != Affix.None && !KeptWhenTamed(second))
                        zdo.Set(Affix2Hash, -1);
                    // Beasts keep only Armored, Bloodthirsty or Venomous; any other affix goes
                    // and the chances below are rolled, so one of these three can come out
                    if (!KeptWhenTamed(AffixOf(character)))
                    {
                        Affix rolled = RollTamed();
                        // Runs whenever the first affix is not one of the three, None included, so
                        // a creature tamed plain also gets a tamed roll. None from RollTamed is
                        // stored as -1.
                        zdo.Set(ZdoAffix, rolled == Affix.None ? -1 : (int)rolled);
                    }
                    // Only creatures with an affix get the state object
                    if (AffixOf(character) != Affix.None)
                        EnsureState(character);
                }
            }
            // Runs on every call from the owner, reworked or not, so the max health follows the
            // current affixes.
            BeastTaming.ResetMaxHealth(character);
        }

        // The tamed-beast chances: which affix a tamed creature ends up with.
        // Armored, then Bloodthirsty, then Venomous, then none - one roll.
        internal static Affix RollTamed()
        {
            float value = UnityEngine.Random.value * 100f;
            float armored = Mathf.Clamp(_tamedArmored?.Value ?? 25f, 0f, 100f);
            float bloody = Mathf.Clamp(_tamedBloody?.Value ?? 25f, 0f, 100f);
            float poisonous = Mathf.Clamp(_tamedPoisonous?.Value ?? 25f, 0f, 100f);
            // With 25/25/25, a roll of 30 passes 25 but not 50, giving Bloody, while 80 is past 75
            // and gives None. If the chances add up to more than 100, the later ones get only what
            // is left below 100. For example, 60 and 60 leave Bloody 40 and Venomous nothing.
            if (value < armored) return Affix.Armored;
            if (value < armored + bloody) return Affix.Bloody;
            if (value < armored + bloody + poisonous) return Affix.Poisonous;
            return Affix.None;
        }

        /// <summary>
        /// The first affix as it counts for loot, idols and the death effects. It is None for
        /// players, for tamed creatures and while the mod is off. The second affix is never
        /// consulted here.
        /// </summary>
        internal static Affix Active(Character character)
        {
            if (!Enabled || character == null || character.IsPlayer() || character.IsTamed()) return Affix.None;
            return AffixOf(character);
        }

        // The first affix a creature has (rolled by biome or chosen by the admin) - it is shown in the name.
        internal static Affix AffixOf(Character character)
        {
            ZNetView view = character != null ? ViewRef(character) : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Reads through the hashed key. With no view, an invalid view or an unset key, the
            // value is 0.
            int raw = zdo == null ? 0 : zdo.GetInt(AffixHash, 0);
            // Everything outside 1..Warlord maps to None, so -1 (rolled plain or stripped) and any
            // unknown number from the ZDO read as no affix.
            return raw < 1 || raw > (int)Affix.Warlord ? Affix.None : (Affix)raw;
        }

        // The second affix, almost always None.
        internal static Affix SecondOf(Character character)
        {
            ZNetView view = character != null ? ViewRef(character) : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Same scheme as AffixOf, but on the second-affix key.
            int raw = zdo == null ? 0 : zdo.GetInt(Affix2Hash, 0);
            return raw < 1 || raw > (int)Affix.Warlord ? Affix.None : (Affix)raw;
        }

        // True when the creature has this affix as its first or its second one - what every effect
        // reads. Tamed beasts count only with an affix they keep when tamed (Armored, Bloodthirsty, Venomous).
        internal static bool Has(Character character, Affix affix)
            => affix != Affix.None && Enabled && character != null && !character.IsPlayer()
               && (!character.IsTamed() || KeptWhenTamed(affix))
               && (AffixOf(character) == affix || SecondOf(character) == affix);

        // The affixes a creature may carry when tamed: stats and hits, nothing that fires
        // or spreads after death.
        internal static bool KeptWhenTamed(Affix affix)
            => affix == Affix.Armored || affix == Affix.Bloody || affix == Affix.Poisonous;

        // The Settings entry of an affix (null for none).
        internal static Settings Of(Affix affix)
        {
            // A linear search over All. None and any value without an entry give null, which
            // callers treat as "no affix".
            foreach (Settings s in All) if (s.Affix == affix) return s;
            return null;
        }

        // True for a split-off copy.
        internal static bool IsCopy(Character character)
        {
            ZNetView view = character != null ? ViewRef(character) : null;
            // False when the view is missing or invalid, so a creature with no network object
            // never counts as a copy.
            return view != null && view.IsValid() && view.GetZDO().GetBool(ZdoCopy, false);
        }

        // The health factor of the affix: Armored adds its health percent, the rest leave it alone.
        internal static float HealthFactor(Character character)
        {
            // Has also covers a second affix and tamed beasts, so an Armored second affix or a
            // tamed Armored beast gets the health bonus too.
            if (!Has(character, Affix.Armored)) return 1f;
            // At the default 100 the factor is 1 + 100/100 = 2; negatives count as 0.
            return 1f + Mathf.Max(0, ArmorHealth?.Value ?? 100) / 100f;
        }

        // The loot multiplier of the affix (the same drops the stars scale); summons drop nothing.
        internal static float LootFactor(Character character)
        {
            // A product of factors. With the Armored default of 200% on a split copy at 50%, the
            // result is 2 × 0.5 = 1, a plain creature's loot.
            float factor = 1f;
            // Creatures summoned by bosses, the other necro-style copies and summoned beasts drop
            // nothing. This is checked before the Enabled switch, so it holds even with affixes
            // off.
            if (BossAbilities.IsSummon(character) || AffixSuffixes.IsNecroCopy(character) || BeastTaming.IsSummoned(character)) return 0f;
            if (!Enabled || character == null) return factor;
            // Active returns None for tamed creatures, so a tamed beast's affix never raises its
            // loot. Only the first affix counts.
            Settings s = Of(Active(character));
            if (s != null) factor *= Mathf.Max(0, s.LootPercent.Value) / 100f;
            // A split-off copy drops its share of a plain creature's loot
            if (IsCopy(character)) factor *= Mathf.Clamp(CopyLootPercent?.Value ?? 100, 0, 100) / 100f;
            // Being a copy scales loot whether or not the copy itself has an affix.
            return factor;
        }

        // Same as the loot, for the idol chance.
        internal static float IdolFactor(Character character)
        {
            float factor = 1f;
            if (BossAbilities.IsSummon(character) || AffixSuffixes.IsNecroCopy(character) || BeastTaming.IsSummoned(character)) return 0f;
            if (!Enabled || character == null) return factor;
            Settings s = Of(Active(character));
            if (s != null) factor *= Mathf.Max(0, s.IdolChancePercent.Value) / 100f;
            if (IsCopy(character)) factor *= Mathf.Clamp(CopyLootPercent?.Value ?? 100, 0, 100) / 100f;
            return factor;
        }

        // Russian gender of a creature's name: server list (prefab:f/n/pl) over the built-in list, else male.
        private static string _genderRaw;
        private static readonly Dictionary<string, int> GenderExtra = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolves a prefab's grammatical gender for Compose: 0 masculine, 1 feminine, 2 neuter, 3
        /// plural. The RussianGender config beats the built-in RuGender table, and anything
        /// unlisted is 0.
        /// </summary>
        internal static int GenderOf(string prefab)
        {
            string config = _gender?.Value ?? string.Empty;
            // The config string is re-parsed only when it changes; GenderExtra then holds exactly
            // the entries of the current string.
            if (config != _genderRaw)
            {
                _genderRaw = config;
                GenderExtra.Clear();
                foreach (string item in config.Split(','))
                {
                    string[] parts = item.Split(':');
                    // Items without exactly one colon are skipped, so a bare prefab name or a:b:c
                    // is ignored.
                    if (parts.Length != 2) continue;
                    string letter = parts[1].Trim().ToLowerInvariant();
                    // Example: "Troll:f, Wisp:pl" maps Troll to 1 and Wisp to 3. An unknown letter
                    // gives -1 and is dropped. "m" gives 0, which can override a built-in feminine
                    // entry back to masculine.
                    int gender = letter == "f" ? 1 : letter == "n" ? 2 : letter == "pl" ? 3 : letter == "m" ? 0 : -1;
                    if (gender >= 0 && parts[0].Trim().Length > 0) GenderExtra[parts[0].Trim()] = gender;
                }
            }
            // A duplicate prefab in the config keeps its last value. The lookups ignore case,
            // matching how both dictionaries are built.
            return GenderExtra.TryGetValue(prefab, out int extra) ? extra : RuGender.TryGetValue(prefab, out int built) ? built : 0;
        }

        // "Affix + name", colored; in Russian the affix agrees with the creature's gender.
        internal static string Compose(Character character, Affix affix, string baseName)
        {
            Settings s = Of(affix);
            if (s == null) return baseName;
            // The base name is localized first, so a $-token name becomes real text before any
            // change to its case.
            string plain = Localization.instance != null ? Localization.instance.Localize(baseName) : baseName;
            string color = "#" + ColorUtility.ToHtmlStringRGB(s.Color);
            if (Shared.IsRussian())
            {
                // The character is read only in this Russian branch, for its prefab. The clamp
                // keeps the index inside the four Ru forms even if GenderOf ever returned
                // something else.
                int gender = Mathf.Clamp(GenderOf(Plugin.GetPrefabName(character.gameObject)), 0, 3);
                // The first letter is lowered with the ru-RU culture so the noun reads naturally
                // after the adjective. A one-letter name is lowered entirely with the invariant
                // culture.
                string lower = plain.Length > 1 ? char.ToLower(plain[0], CultureInfo.GetCultureInfo("ru-RU")) + plain.Substring(1) : plain.ToLowerInvariant();
                return "<color=" + color + ">" + s.Ru[gender] + "</color> " + lower;
            }
            // English keeps the name's own capitals.
            return "<color=" + color + ">" + s.En + "</color> " + plain;
        }

        // The owner takes a creature's affixes off.
        private static void Strip(Character character)
        {
            // Only the owner writes, and it does nothing when neither affix is set. Both keys go
            // to -1, and the max health is reset so Armored health does not linger.
            ZNetView view = ViewRef(character);
            if (view == null || !view.IsValid() || !view.IsOwner() || (AffixOf(character) == Affix.None && SecondOf(character) == Affix.None)) return;
            view.GetZDO().Set(ZdoAffix, -1);
            view.GetZDO().Set(Affix2Hash, -1);
            BeastTaming.ResetMaxHealth(character);
        }

        /// <summary>
        /// Adds the AffixState component once. NamePatch and the Start patch look for it, and a
        /// second call leaves the existing one alone.
        /// </summary>
        private static void EnsureState(Character character)
        {
            if (character != null && character.GetComponent<AffixState>() == null)
                character.gameObject.AddComponent<AffixState>();
        }

        // Positive strings are a fixed damage; with a trailing % they are that share of the reference.
        internal static float Amount(string raw, float reference)
        {
            string text = (raw ?? string.Empty).Trim();
            bool percent = text.EndsWith("%", StringComparison.Ordinal);
            // The % is removed, and the number is trimmed again so "150 %" reads as 150.
            if (percent) text = text.Substring(0, text.Length - 1).Trim();
            // A comma becomes a point and parsing uses the invariant culture, so "1,5" and "1.5"
            // both give 1.5 whatever the system language.
            if (!float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value <= 0f) return 0f;
            return percent ? value / 100f * Mathf.Max(0f, reference) : value;
        }

        // --- bloody: the attacker heals by a share of the health its enemy hit took.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class LifestealPatch
        {
            /// <summary>
            /// Records the victim's health before the damage, or -1 when there is no attacker or
            /// the mod is off. A non-negative state therefore also means hit was not null.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit, out float __state)
                => __state = hit != null && hit.HaveAttacker() && Enabled ? __instance.GetHealth() : -1f;

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                // Only plain enemy hits heal. A hit retagged with another type by the time it is
                // applied gives nothing.
                if (__state < 0f || hit.m_hitType != HitData.HitType.EnemyHit) return;
                Character attacker = hit.GetAttacker();
                // A dead attacker, or one hitting itself, gets nothing. Has also lets tamed
                // Bloodthirsty beasts heal.
                if (attacker == null || attacker == __instance || attacker.IsDead() || !Has(attacker, Affix.Bloody)) return;
                // Uses the health the victim actually lost, not the hit's listed damage. A loss of
                // 40 at 30% gives 12.
                float heal = (__state - __instance.GetHealth()) * Mathf.Max(0, Lifesteal?.Value ?? 30) / 100f;
                int cap = LifestealMax?.Value ?? 5;
                // With a 200 max-health attacker and a 5% cap the limit is 10, so the 12 above
                // heals 10. A cap of 0 removes the limit.
                if (cap > 0) heal = Mathf.Min(heal, attacker.GetMaxHealth() * cap / 100f);
                if (heal > 0f) attacker.Heal(heal, true);
            }
        }

        // --- the affix's effect on the creature dying ---
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            /// <summary>
            /// Runs only on the peer that owns the dying creature, so each death effect fires once
            /// across the network. The summoner notice goes out before any affix effect.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer()) return;
                ZNetView view = ViewRef(__instance);
                if (view == null || !view.IsValid() || !view.IsOwner()) return;

                AffixSuffixes.SummonerDied(__instance);
                // The first affix comes from Active. The second is read only while the mod is on
                // and the creature is not tamed, so tamed beasts trigger no death effects.
                Affix[] both = { Active(__instance), Enabled && !__instance.IsTamed() ? SecondOf(__instance) : Affix.None };
                foreach (Affix affix in both)
                {
                    if (affix == Affix.None) continue;
                    // Each effect is wrapped on its own. A failure is logged, the other affix
                    // still fires, and the exception does not escape into the game's death
                    // handling.
                    try { AffixEffects.OnDeath(__instance, affix); }
                    catch (Exception ex) { Shared.Log.LogWarning("QUAVETO: the death effect of a special creature failed: " + ex); }
                }
            }
        }

        // --- the Warlord's aura: a living Warlord in range makes creatures around it hit harder and
        // --- take less from players and their beasts ---
        private static float _warlordsAt = -10f;
        /// <summary>
        /// Living Warlords found at the last rebuild, shared by every aura lookup in the same
        /// second.
        /// </summary>
        private static readonly List<Character> Warlords = new List<Character>();

        // The multiplier of a creature from its living Warlords. Warlords do not buff themselves.
        // The Warlord list refreshes once a second.
        private static float WarlordAura(Character character, ConfigEntry<float> percent)
        {
            if (!Enabled || character == null || character.IsPlayer() || character.IsTamed()) return 1f;
            float now = UnityEngine.Time.time;
            // Rebuilt when a second has passed, or when the clock reads earlier than the stamp (a
            // reset game time), so the cache never stays stale forever.
            if (now - _warlordsAt >= 1f || now < _warlordsAt)
            {
                _warlordsAt = now;
                Warlords.Clear();
                foreach (Character other in Character.GetAllCharacters())
                    if (other != null && !other.IsDead() && Has(other, Affix.Warlord)) Warlords.Add(other);
            }
            // An empty list answers at once without the distance checks.
            if (Warlords.Count == 0) return 1f;
            float radius = Mathf.Clamp(WarlordRadius?.Value ?? 10f, 2f, 40f);
            Vector3 at = character.transform.position;
            foreach (Character warlord in Warlords)
                if (warlord != null && warlord != character && !warlord.IsDead()
                    && (warlord.transform.position - at).sqrMagnitude <= radius * radius)
                    return 1f + Mathf.Max(0f, percent?.Value ?? 20f) / 100f;
            return 1f;
        }

        // The damage multiplier of a creature's attacks from the aura.
        internal static float WarlordDamage(Character character)
            => WarlordAura(character, WarlordDamagePercent);

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class WarlordTakenPatch
        {
            /// <summary>
            /// Only hits from players or tamed creatures are softened. Creatures hitting each other
            /// inside an aura take full damage.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                Character attacker = hit?.GetAttacker();
                if (attacker == null || !(attacker.IsPlayer() || attacker.IsTamed())) return;
                float aura = WarlordAura(__instance, WarlordArmorPercent);
                // Scaling by 1/aura divides the damage, so 1.2 gives about 0.833 of the hit. The
                // threshold skips the call when there is no aura.
                if (aura > 1.0001f) hit.ApplyModifier(1f / aura);
            }
        }

        // --- which affix a creature is born with ---
        [HarmonyPatch]
        private static class StartPatch
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // Both Start methods are patched. The AffixState check at the top of the Postfix
                // makes a second pass over the same creature do nothing.
                yield return AccessTools.Method(typeof(Character), "Start");
                yield return AccessTools.Method(typeof(Humanoid), "Start");
            }

            // A creature that already carries the state object is skipped; tamed ones keep only the
            // affixes of tamed beasts, wild eligible ones roll theirs.
            private static void Postfix(Character __instance)
            {
                // A creature that already has the state object, from Force, Tamed or an earlier
                // pass, is left alone.
                if (__instance == null || __instance.IsPlayer() || !Enabled || __instance.GetComponent<AffixState>() != null) return;
                if (__instance.IsTamed())
                {
                    // A peaceful tamed pet is stripped of any affix. A tamed beast whose first
                    // affix is one of the three kept ones gets the state object. Any other tamed
                    // creature gets neither.
                    if (Peaceful(__instance)) Strip(__instance); // peaceful pets are never special
                    else if (KeptWhenTamed(AffixOf(__instance))) __instance.gameObject.AddComponent<AffixState>();
                    return;
                }
                if (!Eligible(__instance)) return;
                // Roll raid is false here; a raid spawn that went through Spawned first is already
                // stamped and is skipped inside Roll.
                Roll(__instance, false);
                // Added on every peer, including ones that do not own the creature and where Roll
                // wrote nothing, so names show everywhere once the owner's value arrives.
                __instance.gameObject.AddComponent<AffixState>();
            }
        }

        // --- the affix shows in the creature's name ---
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class NamePatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // Only creatures carrying the state object, and only while the mod is on, get a
                // changed name.
                var s = Enabled && __instance != null ? __instance.GetComponent<AffixState>() : null;
                // The state object builds the shown name from the game's own name, so other
                // changes to the hover name come before the affix word.
                if (s != null && s.Affix != Affix.None) __result = s.NameFor(__result);
            }
        }

        // Taming reworks the affixes of the creature.
        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        private static class TamedPatch
        {
            /// <summary>
            /// Only a switch to tamed triggers the rework; untaming changes nothing here.
            /// </summary>
            private static void Postfix(Character __instance, bool tamed) { if (tamed) Affixes.Tamed(__instance); }
        }
        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static class TamePatch
        {
            /// <summary>
            /// A second route into the same rework. TamedRolledHash keeps it from rolling twice
            /// when both patches fire.
            /// </summary>
            private static void Postfix(Tameable __instance) { Affixes.Tamed(__instance != null ? __instance.GetComponent<Character>() : null); }
        }

        // --- the creature's own attacks: venomous and frost hits ---
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class HitPatch
        {
            /// <summary>
            /// Works on the attacking side before the hit is sent. Only plain enemy hits from a
            /// Venomous or Icy attacker are changed.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                if (!Enabled || hit == null || !hit.HaveAttacker() || hit.m_hitType != HitData.HitType.EnemyHit) return;
                Character attacker = hit.GetAttacker();
                // Venomous is checked first, so a creature holding both Venomous and Icy gets only
                // the poison tag on its hits.
                Affix affix = attacker == null ? Affix.None : Has(attacker, Affix.Poisonous) ? Affix.Poisonous : Has(attacker, Affix.Frost) ? Affix.Frost : Affix.None;
                switch (affix)
                {
                    case Affix.Poisonous:
                    case Affix.Frost:
                        var d = hit.m_damage;
                        // The sum of all eight damage types. It is the reference for percent
                        // HitFrost and also decides whether the hit does anything.
                        float total = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
                        // Hits with no damage at all, such as pure pushes, keep their type and get
                        // no frost.
                        if (total <= 0f) break;
                        // A poisonous hit is only retagged and gets no damage here; the poison
                        // amount is not worked out in this class.
                        if (affix == Affix.Poisonous) hit.m_hitType = AffixDots.HitPoisonTag; // a poison-tagged hit
                        else
                        {
                            // With HitFrost at 50% and a total of 30, the hit gains 15 frost. A
                            // fixed "10" adds 10 whatever the total.
                            hit.m_damage.m_frost += Amount(HitFrost?.Value, total);
                            // The frost tag is what TakePatch turns back into EnemyHit when the
                            // hit arrives.
                            hit.m_hitType = AffixTag;
                        }
                        break;
                }
            }
        }

        // On arrival the frost tag turns back into a plain enemy hit; Armored takes its share off
        // the physical damage.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null) return;
                // Restores the frost tag before the game handles the hit, so the game's own
                // enemy-hit handling and LifestealPatch see EnemyHit.
                if ((int)hit.m_hitType == (int)AffixTag) hit.m_hitType = HitData.HitType.EnemyHit;
                // Armored: a flat share of every physical hit on it, whatever the attacker is
                if (!__instance.IsPlayer() && Has(__instance, Affix.Armored) && !HeavyCrossbow.IgnoresArmored)
                {
                    // At the default 30 this is 0.7. The clamp caps the cut at 90%, so physical
                    // damage never drops below a tenth. Fire, frost, poison and the other types
                    // pass unchanged.
                    float resist = 1f - Mathf.Clamp(ArmorResist?.Value ?? 30, 0, 90) / 100f;
                    hit.m_damage.m_blunt *= resist;
                    hit.m_damage.m_slash *= resist;
                    hit.m_damage.m_pierce *= resist;
                }
            }
        }
    }
}
