/*
 * Adds a heavy crossbow, a heavy spring and two heavy bolts as custom items cloned from existing
 * prefabs, and changes how those items fire and hit. Bind creates the synced settings first.
 * Register builds the items once, keeping the donors' projectile speed and accuracy, and
 * EnsureRecipes rewrites the four recipes from the setting strings against the current ObjectDB.
 * Apply writes damage, push, reload, speed and accuracy onto the items' shared data from those
 * kept donor values. Harmony patches refuse shots taken in the air and let the armor-piercing bolt
 * pass through creatures. They also carry a marker bit in the hit's tool tier from
 * Character.Damage to RPC_Damage, so resistance handling can tell a piercing hit apart during that
 * one call.
 */
namespace QUAVETO;

using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The heavy crossbow of the Plains: a siege crossbow drawn by heavy springs that
/// shoots heavy bolts no other crossbow can use. It is the Ripper's model 15% larger,
/// with the black metal crossbow's damage and growth times DamageMultiplier; it pushes
/// back (Knockback), slows its bearer (MovementPenaltyPercent) and, with GroundOnly,
/// fires only from the ground. The heavy spring is an artisan table component; both
/// heavy bolts are forge 4, 20 a craft. The armor-piercing bolt (PiercingDamagePercent
/// of the standard one) ignores resistances and flies through up to PierceTargets more
/// creatures on its line at PierceFalloffPercent each. The crossbow's recipe carries
/// the Plains idol as the Forge of Potential's upgrade resource, priced by
/// IdolCostByLevel.
/// </summary>
internal static class HeavyCrossbow
{
    /// <summary>
    /// Prefab names of the four items. AmmoTier matches the two bolt names, and IdolCost and
    /// SetRecipe find the crossbow and the other items in ObjectDB by these names.
    /// </summary>
    internal const string CrossbowPrefab = "QUAVETO_CrossbowHeavy";
    internal const string SpringPrefab = "QUAVETO_HeavySpring";
    internal const string BoltPrefab = "QUAVETO_HeavyBolt";
    internal const string PiercingPrefab = "QUAVETO_HeavyBoltPiercing";

    /// <summary>
    /// IsCrossbow and IsPiercing identify items by comparing m_shared.m_name with these tokens, not
    /// by prefab name, so these strings must stay equal to the names set in AddCrossbow and
    /// AddBolt.
    /// </summary>
    private const string CrossbowName = "$item_quaveto_crossbowheavy";
    private const string PiercingName = "$item_quaveto_heavyboltpiercing";
    /// <summary>
    /// The crossbow and both bolts are given this single ammo type, so the crossbow only takes
    /// these bolts and no other weapon's ammo type matches them.
    /// </summary>
    private const string AmmoType = "$ammo_quaveto_heavybolts";
    private const string Section = "HeavyCrossbow";
    /// <summary>
    /// Donor prefabs: the Ripper is cloned for the crossbow's model and item, and the Arbalest only
    /// supplies the projectile speed and accuracy that Apply scales. The mechanical spring is
    /// cloned for the spring. The black metal bolt supplies the bolts' attack and stats, and the
    /// two turret missiles are cloned for the bolts' items and looks.
    /// </summary>
    private const string CrossbowDonor = "CrossbowRipper";
    private const string FlightReference = "CrossbowArbalest";
    private const string SpringDonor = "MechanicalSpring";
    private const string FlightDonor = "BoltBlackmetal";
    private const string BoltLook = "TurretBolt";
    private const string PiercingLook = "TurretBoltFlametal";
    /// <summary>
    /// The idol prefab that the crossbow recipe carries as its Forge of Potential upgrade resource.
    /// </summary>
    private const string Idol = "Upgrader4Weapon";
    /// <summary>
    /// Forge level needed for the crossbow and both bolts. AmmoTier also reports it for the bolt
    /// prefabs.
    /// </summary>
    private const int Tier = 4;
    /// <summary>
    /// Multiplies the localScale of the crossbow prefab's "attach" child, so 1.15 makes the model
    /// 15% larger on every axis.
    /// </summary>
    private const float ModelScale = 1.15f;
    /// <summary>
    /// A single bit (2^14) of the short m_toolTier. MarkPatch ORs it in and TakePatch masks it out
    /// again, so the receiver sees the tool tier without it.
    /// </summary>
    private const short PiercingMark = 16384;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _multiplier;
    private static ConfigEntry<float> _piercingPercent;
    private static ConfigEntry<float> _push;
    private static ConfigEntry<float> _runPenalty;
    private static ConfigEntry<float> _reload;
    private static ConfigEntry<float> _accuracy;
    private static ConfigEntry<float> _speed;
    private static ConfigEntry<bool> _groundOnly;
    private static ConfigEntry<bool> _classAbilities;
    private static ConfigEntry<bool> _stripResist;
    private static ConfigEntry<bool> _stripArmored;
    private static ConfigEntry<int> _pierceTargets;
    private static ConfigEntry<float> _pierceFalloff;
    private static ConfigEntry<string> _crossbowRecipe;
    private static ConfigEntry<string> _springRecipe;
    private static ConfigEntry<string> _boltRecipe;
    private static ConfigEntry<string> _piercingRecipe;
    /// <summary>
    /// Set once at least one of the four items is registered. After that, Register only refreshes
    /// recipes and never builds the items a second time.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Shared data of the registered items, which Apply writes to. A field stays null when its item
    /// failed to register, and Apply then skips it.
    /// </summary>
    private static ItemDrop.ItemData.SharedData _crossbow;
    private static ItemDrop.ItemData.SharedData _bolt;
    private static ItemDrop.ItemData.SharedData _piercing;
    /// <summary>
    /// The Arbalest's speed and accuracy as read in AddCrossbow. Apply always scales these kept
    /// originals rather than the live values, so calling Apply repeatedly never compounds a
    /// percent.
    /// </summary>
    private static float _crossbowVel, _crossbowVelMin, _crossbowAccuracy, _crossbowAccuracyMin;
    /// <summary>
    /// The black metal bolt's speed and accuracy. Both AddBolt calls write the same donor values
    /// here, and Apply scales them for both heavy bolts.
    /// </summary>
    private static float _boltVel, _boltVelMin, _boltAccuracy, _boltAccuracyMin;
    /// <summary>
    /// Accessors for private fields of the game's Projectile, Attack and Player. Every use checks
    /// for null first, and a patch lets the game's code run unchanged when the accessor it needs is
    /// missing.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ProjectileAmmo =
        Shared.FieldRef<Projectile, ItemDrop.ItemData>("m_ammo");
    private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner =
        Shared.FieldRef<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> ProjectileDamage =
        Shared.FieldRef<Projectile, HitData.DamageTypes>("m_damage");
    private static readonly AccessTools.FieldRef<Projectile, HitData> ProjectileHit =
        Shared.FieldRef<Projectile, HitData>("m_originalHitData");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        Shared.FieldRef<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        Shared.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Player, float> QueuedAttack =
        Shared.FieldRef<Player, float>("m_queuedAttackTimer");
    /// <summary>
    /// Bound delegate to Projectile.IsValidTarget. When it is null, PierceHitPatch skips the
    /// validity check and treats every creature as a target.
    /// </summary>
    private static readonly Func<Projectile, IDestructible, bool> ValidTarget =
        Shared.BindMethod<Func<Projectile, IDestructible, bool>>(AccessTools.Method(typeof(Projectile), "IsValidTarget"));
    /// <summary>
    /// Per-projectile pierce state, created at a bolt's first creature hit. The table holds its
    /// keys weakly, so an entry does not keep a destroyed projectile alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Projectile, Pierce> Pierces = new();
    /// <summary>
    /// True from the start of a piercing bolt's OnHit until its finalizer runs. It spans the extra
    /// victim.Damage call and the game's own hit on the last target, so MarkPatch marks both.
    /// </summary>
    private static bool _piercingHit;
    /// <summary>
    /// True only inside RPC_Damage for a hit that carried the marker. ResistancePatch and
    /// IgnoresArmored read it while that hit is applied.
    /// </summary>
    private static bool _piercingTaken;
    /// <summary>
    /// Time.time of the last "ground only" message, used by InAir to limit the message to once
    /// every 1.5 seconds.
    /// </summary>
    private static float _lastMessage;

    /// <summary>Set by other weapons whose hits should carry the pierce marker too.</summary>
    internal static bool ExtraPiercing;

    /// <summary>
    /// State of one armor-piercing shot, kept in Pierces for as long as its projectile exists.
    /// </summary>
    private sealed class Pierce
    {
        /// <summary>The bolt's damage at its first hit; each further hit scales a copy of it.</summary>
        internal HitData.DamageTypes Damage;

        /// <summary>Creatures already hit by this shot; never one twice.</summary>
        internal readonly HashSet<Character> Hit = new();

        /// <summary>Share of the damage left for the next creature in line.</summary>
        internal float Share = 1f;
    }

    /// <summary>
    /// Key, English and Russian triples passed to Shared.AddTexts. Items refer to the same keys
    /// with a leading "$", and the {0} and {1} in the pierce lines are filled by Abilities.Format
    /// in the tooltip.
    /// </summary>
    private static readonly (string Key, string English, string Russian)[] Texts =
    {
        ("item_quaveto_crossbowheavy", "Heavy Crossbow", "Тяжёлый арбалет"),
        ("item_quaveto_crossbowheavy_desc", "A siege crossbow drawn by heavy springs. It shoots ballista bolts: slow to load, a weight on the run, it knocks enemies back and fires only from solid ground.",
            "Осадный арбалет на тяжёлых пружинах. Стреляет снарядами баллисты: долго заряжается, тянет к земле на бегу, отбрасывает врагов и бьёт только с твёрдой опоры."),
        ("item_quaveto_heavyspring", "Heavy Spring", "Тяжёлая пружина"),
        ("item_quaveto_heavyspring_desc", "A coiled spring of black metal and iron, strong enough to draw a heavy crossbow.", "Витая пружина из чёрного металла и железа, способная натянуть тяжёлый арбалет."),
        ("item_quaveto_heavybolt", "Heavy Bolt", "Тяжёлый болт"),
        ("item_quaveto_heavybolt_desc", "A ballista-sized bolt of finewood and black metal. Only the heavy crossbow can shoot it.", "Болт размером со снаряд баллисты из качественной древесины и чёрного металла. Стрелять им может только тяжёлый арбалет."),
        ("item_quaveto_heavyboltpiercing", "Armor-Piercing Heavy Bolt", "Бронебойный тяжёлый болт"),
        ("item_quaveto_heavyboltpiercing_desc", "An iron-cored heavy bolt. It shrugs off any resistance and runs the enemy through into those behind it.",
            "Тяжёлый болт с железным сердечником. Не замечает сопротивлений и прошивает врага насквозь, поражая стоящих позади."),
        ("ammo_quaveto_heavybolts", "Heavy bolts", "Тяжёлые болты"),
        ("msg_quaveto_heavy_ground", "The heavy crossbow fires only from solid ground", "Тяжёлый арбалет стреляет только с твёрдой земли"),
        ("quaveto_heavy_tt_ground", "Fires only from the ground", "Стреляет только с земли"),
        ("quaveto_heavy_tt_abilities", "The crossbowman's abilities do not work with it", "Способности арбалетчика с ним не работают"),
        ("quaveto_heavy_tt_resist", "Full damage, ignores resistances", "Полный урон без учёта сопротивлений"),
        ("quaveto_heavy_tt_pierce", "Flies through up to {0} enemies behind, {1}% of the damage each next", "Пролетает насквозь ещё до {0} врагов позади, каждому следующему {1}% урона"),
        ("quaveto_heavy_tt_pierce_full", "Flies through up to {0} enemies behind at full damage", "Пролетает насквозь ещё до {0} врагов позади с полным уроном"),
    };

    /// <summary>Plains idols per Forge of Potential attempt on the heavy crossbow, as
    /// "level:idols" pairs, each from its level on (1:2, 11:4, 21:6: 2 idols up to level
    /// 10, 4 from 11 to 20, 6 from 21); empty = as other weapons.</summary>
    private static ConfigEntry<string> _idolCost;
    /// <summary>
    /// Parsed IdolCostByLevel steps sorted by level, built on first use in IdolCost. Reset to null
    /// when the setting changes, so the next call parses it again.
    /// </summary>
    private static List<(int Level, int Idols)> _idolSteps;
    /// <summary>
    /// The crossbow recipe is cached together with the ObjectDB it came from. A different ObjectDB
    /// instance makes IdolCost look the recipe up again.
    /// </summary>
    private static ObjectDB _recipeDb;
    private static Recipe _recipe;

    /// <summary>
    /// Binds every setting of the section as a synced entry, then wires the change handlers.
    /// Everything else reads these entries through null checks, so defaults apply if Bind has not
    /// run.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // Incremented once per entry, so the entries keep their declaration order.
        int order = 0;
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
            "EN: When true, adds the heavy crossbow of the Plains (forge 4: black metal, linen thread, " +
            "finewood, heavy springs and the Plains idol; the Ripper's model, 15% larger), the heavy " +
            "spring (artisan table) and two heavy bolts for it alone (forge 4, 20 a craft): the " +
            "standard bolt looks like the black metal ballista missile, the armor-piercing one like the " +
            "flametal missile. One crossbow for the whole game: it grows by upgrades only. Items already " +
            "made stay. The server value wins. " +
            "RU: Если true, добавляет тяжёлый арбалет Равнин (кузница 4: чёрный металл, льняная нить, " +
            "качественная древесина, тяжёлые пружины и идол Равнин; модель Разрывателя, крупнее на 15%), " +
            "тяжёлую пружину (стол ремесленника) и два тяжёлых болта только для него (кузница 4, " +
            "20 за раз): обычный выглядит как чёрнометаллический снаряд баллисты, бронебойный — как " +
            "огнеметаллический. Один арбалет на всю игру: растёт только улучшениями. Уже сделанные " +
            "предметы остаются. Решает сервер.",
            synced: true, order: order++);
        _multiplier = ConfigCategories.BindConfig(config, Section, "DamageMultiplier", 3.5f,
            "EN: Damage of the heavy crossbow and of its standard bolt as a multiple of the black metal " +
            "crossbow ([Crossbows] BlackmetalDamage, or VanillaDamage with GearDamage = Vanilla) and of " +
            "the black metal bolt ([Bolts] BlackMetalBoltDamage); growth per level too. Then the Plains " +
            "tier percent of [Balance.Gear] like the black metal crossbow, so a shot stays this many " +
            "times stronger at the same level. " +
            "RU: Урон тяжёлого арбалета и его обычного болта — во столько раз больше чёрнометаллического " +
            "арбалета ([Crossbows] BlackmetalDamage, при GearDamage = Vanilla — VanillaDamage) и болта из " +
            "чёрного металла ([Bolts] BlackMetalBoltDamage); рост за уровень тоже. Дальше процент тира " +
            "Равнин из [Balance.Gear], как у чёрнометаллического арбалета, так что на том же уровне " +
            "выстрел сильнее во столько же раз.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 10f));
        Shared.Retune(_multiplier, 3f);
        _piercingPercent = ConfigCategories.BindConfig(config, Section, "PiercingDamagePercent", 100f,
            "EN: Damage of the armor-piercing bolt in percent of the standard heavy bolt " +
            "(100 = the same, full damage). " +
            "RU: Урон бронебойного болта в процентах от обычного тяжёлого (100 — такой же, полный урон).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(10f, 200f));
        Shared.Retune(_piercingPercent, 80f);
        _push = ConfigCategories.BindConfig(config, Section, "Knockback", 300f,
            "EN: Knockback of a heavy crossbow shot (the weapon's push force; the heavy bolts add none). " +
            "The Arbalest has far less. " +
            "RU: Сила отбрасывания выстрела тяжёлого арбалета (сила толчка оружия; тяжёлые болты своей " +
            "не добавляют). У Арбалета она намного меньше.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
        _runPenalty = ConfigCategories.BindConfig(config, Section, "MovementPenaltyPercent", 15f,
            "EN: Movement speed with the heavy crossbow in hand, percent slower (the game lists it on the " +
            "tooltip). " +
            "RU: Насколько медленнее движение с тяжёлым арбалетом в руках, в процентах (игра пишет это в " +
            "подсказке).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 90f));
        _reload = ConfigCategories.BindConfig(config, Section, "ReloadSeconds", 5f,
            "EN: Reload time in seconds at crossbow skill 0; the game halves it toward skill 100, the " +
            "crossbowman's bonuses and gems shorten it further. " +
            "RU: Время перезарядки в секундах при навыке арбалетов 0; к навыку 100 игра сокращает его " +
            "вдвое, бонусы арбалетчика и самоцветы — ещё сильнее.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0.5f, 20f));
        Shared.Retune(_reload, 4f);
        _accuracy = ConfigCategories.BindConfig(config, Section, "AccuracyPercent", 100f,
            "EN: Accuracy in percent: 100 = every bolt flies exactly where aimed, 0 = the spread of the " +
            "Arbalest and its bolt. " +
            "RU: Точность в процентах: 100 — каждый болт летит точно в прицел, 0 — разброс Арбалета и его болта.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        _speed = ConfigCategories.BindConfig(config, Section, "ProjectileSpeedPercent", 80f,
            "EN: Flight speed of the heavy bolts in percent of an Arbalest bolt (80 = 20% slower, a " +
            "heavier drop over distance). " +
            "RU: Скорость полёта тяжёлых болтов в процентах от болта Арбалета (80 — на 20% медленнее, " +
            "сильнее падает на дальности).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(20f, 200f));
        _groundOnly = ConfigCategories.BindConfig(config, Section, "GroundOnly", true,
            "EN: When true, the heavy crossbow cannot shoot while jumping or falling: only with the feet " +
            "on the ground (a shot begun on the ground is dropped if the player is in the air when it " +
            "would leave, the bolt stays loaded). " +
            "RU: Если true, тяжёлый арбалет не стреляет в прыжке и в падении — только стоя на земле " +
            "(выстрел, начатый на земле, отменяется, если в момент вылета болта игрок в воздухе; болт " +
            "остаётся заряженным).",
            synced: true, order: order++);
        _classAbilities = ConfigCategories.BindConfig(config, Section, "ClassAbilities", false,
            "EN: When false, the crossbowman's amulet abilities (explosive and frost bolt, Barrage) do " +
            "not work with the heavy crossbow in hand: at its damage they would hit several times as hard. " +
            "Worn bonuses, passives and gems still count. " +
            "RU: Если false, способности амулета арбалетчика (взрывной и ледяной болт, Шквал) не работают " +
            "с тяжёлым арбалетом в руках: с его уроном они били бы в разы сильнее. Бонусы надетого " +
            "амулета, пассивные умения и самоцветы действуют.",
            synced: true, order: order++);
        _stripResist = ConfigCategories.BindConfig(config, Section, "PiercingIgnoresResistances", true,
            "EN: When true, the armor-piercing bolt hits as if the target had no resistance (slight, " +
            "normal or very) to any of its damage; immunity and weakness stay. " +
            "RU: Если true, бронебойный болт бьёт так, будто у цели нет сопротивления (слабого, обычного " +
            "или сильного) ни к одному виду его урона; неуязвимость и уязвимость остаются.",
            synced: true, order: order++);
        _stripArmored = ConfigCategories.BindConfig(config, Section, "PiercingIgnoresArmored", true,
            "EN: When true, the armor-piercing bolt is not cut by the Armored affix " +
            "([Affixes.Armored] PhysicalResistPercent). " +
            "RU: Если true, бронебойный болт не ослабляется особенностью «Бронированный» " +
            "([Affixes.Armored] PhysicalResistPercent).",
            synced: true, order: order++);
        _pierceTargets = ConfigCategories.BindConfig(config, Section, "PierceTargets", 2,
            "EN: How many creatures behind the first one the armor-piercing bolt flies on through: it " +
            "passes through the body and hits whoever stands behind on its line; it stops in the last " +
            "one, in a wall or in the ground. 0 = it stops in the first. " +
            "RU: Сквозь скольких существ после первого пролетает бронебойный болт: проходит тело насквозь " +
            "и поражает стоящих позади на линии полёта; застревает в последнем, в стене или в земле. " +
            "0 — застревает в первом.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 10));
        _pierceFalloff = ConfigCategories.BindConfig(config, Section, "PierceFalloffPercent", 100f,
            "EN: Each creature the bolt flies through takes this percent of the previous one's damage " +
            "(100 = full damage to every one; 70 = 100%, 70%, 49%). " +
            "RU: Каждый следующий пронзённый получает этот процент урона предыдущего (100 — полный урон " +
            "каждому; 70 — 100%, 70%, 49%).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        Shared.Retune(_pierceFalloff, 70f);
        _crossbowRecipe = ConfigCategories.BindConfig(config, Section, "CrossbowRecipe",
            "BlackMetal:30:10, LinenThread:30:10, FineWood:30:10, QUAVETO_HeavySpring:4:1",
            "EN: The heavy crossbow's recipe at the forge: Prefab:amount:per-upgrade-level, comma " +
            "separated (the Plains idol for the Forge of Potential is added by itself). A broken list " +
            "keeps the default. " +
            "RU: Рецепт тяжёлого арбалета в кузнице: Префаб:количество:за-уровень-улучшения через запятую " +
            "(идол Равнин для Кузницы потенциала добавляется сам). Ошибка в списке — рецепт по умолчанию.",
            synced: true, order: order++);
        _springRecipe = ConfigCategories.BindConfig(config, Section, "SpringRecipe", "BlackMetal:2, Iron:2",
            "EN: The heavy spring's recipe at the artisan table, Prefab:amount, comma separated; one " +
            "spring a craft. " +
            "RU: Рецепт тяжёлой пружины на столе ремесленника, Префаб:количество через запятую; одна " +
            "пружина за раз.",
            synced: true, order: order++);
        _boltRecipe = ConfigCategories.BindConfig(config, Section, "BoltRecipe", "FineWood:10, BlackMetal:2, Feathers:4",
            "EN: The standard heavy bolt's recipe at the forge, Prefab:amount, comma separated; 20 bolts " +
            "a craft. " +
            "RU: Рецепт обычного тяжёлого болта в кузнице, Префаб:количество через запятую; 20 болтов за раз.",
            synced: true, order: order++);
        _piercingRecipe = ConfigCategories.BindConfig(config, Section, "PiercingBoltRecipe",
            "FineWood:10, BlackMetal:4, Iron:4, Feathers:5",
            "EN: The armor-piercing heavy bolt's recipe at the forge, Prefab:amount, comma separated; 20 " +
            "bolts a craft. " +
            "RU: Рецепт бронебойного тяжёлого болта в кузнице, Префаб:количество через запятую; 20 болтов " +
            "за раз.",
            synced: true, order: order++);
        Shared.Retune(_piercingRecipe, "FineWood:10, BlackMetal:4, Copper:4, Feathers:5");
        _idolCost = ConfigCategories.BindConfig(config, Section, "IdolCostByLevel", "1:2, 11:4, 21:6",
            "EN: Plains idols one Forge of Potential attempt on the heavy crossbow costs, by the level " +
            "being made: level:idols pairs, comma-separated, each from that level on. 1:2, 11:4, 21:6 = " +
            "2 idols up to level 10, 4 for levels 11-20, 6 from level 21. In both gear schemes, in place " +
            "of [ForgeOfPotential] IdolCostByLevel. Empty = as other weapons. The server value wins. " +
            "RU: Сколько идолов Равнин стоит одна попытка улучшения тяжёлого арбалета в Кузнице " +
            "возможностей, по уровню, который делается: пары уровень:идолы через запятую, каждая с этого " +
            "уровня и выше. 1:2, 11:4, 21:6 — 2 идола до 10-го уровня, 4 на 11–20-м, 6 с 21-го. При обеих " +
            "схемах снаряжения, вместо [ForgeOfPotential] IdolCostByLevel. Пусто — как у остального " +
            "оружия. Решает сервер.",
            synced: true, order: order++);
        // Clearing the cache makes the next IdolCost call parse the new pairs.
        _idolCost.SettingChanged += (_, _) => _idolSteps = null;
        // EnsureRecipes sets every recipe's m_enabled from Enabled, so switching this off disables
        // crafting while items already made stay.
        _enabled.SettingChanged += (_, _) => EnsureRecipes();
        // Numeric settings only change stats, so they go straight to Crossbows.Apply without
        // touching recipes.
        foreach (var entry in new[] { _multiplier, _piercingPercent, _push, _runPenalty, _reload, _accuracy, _speed })
            entry.SettingChanged += (_, _) => Crossbows.Apply();
        // A changed recipe string rebuilds all four recipes through EnsureRecipes.
        foreach (var entry in new[] { _crossbowRecipe, _springRecipe, _boltRecipe, _piercingRecipe })
            entry.SettingChanged += (_, _) => EnsureRecipes();
    }

    /// <summary>
    /// Counts as on while the entry is unbound.
    /// </summary>
    private static bool Enabled => _enabled == null || _enabled.Value;

    /// <summary>Our heavy crossbow, the live instance.</summary>
    internal static bool IsCrossbow(ItemDrop.ItemData item) => item?.m_shared != null
        && item.m_shared.m_name == CrossbowName;

    private static bool IsPiercing(ItemDrop.ItemData ammo) => ammo?.m_shared != null
        && ammo.m_shared.m_name == PiercingName;

    /// <summary>True while the heavy crossbow is the weapon and ClassAbilities is off:
    /// the crossbowman's class abilities do not work with it.</summary>
    internal static bool BlocksAbilities(ItemDrop.ItemData weapon)
        => IsCrossbow(weapon) && (_classAbilities == null || !_classAbilities.Value);

    /// <summary>The forge tier of a heavy bolt prefab, or -1 for any other.</summary>
    internal static int AmmoTier(string prefab)
        => prefab is BoltPrefab or PiercingPrefab ? Tier : -1;

    /// <summary>
    /// Counts as on while the entry is unbound, matching the setting's default.
    /// </summary>
    private static bool GroundOnly => _groundOnly == null || _groundOnly.Value;

    /// <summary>The Forge of Potential's idol cost for the heavy crossbow: true, with
    /// <paramref name="amount"/> set, when <paramref name="requirement"/> is the idol of
    /// its recipe and an IdolCostByLevel step covers <paramref name="level"/>.</summary>
    internal static bool IdolCost(Piece.Requirement requirement, int level, ref int amount)
    {
        // Only upgrader resources are priced here, and only for levels above 1, since level 1 is
        // the first craft. On false the caller's amount is left untouched.
        if (requirement == null || !requirement.m_upgraderResource || level <= 1
            || ObjectDB.instance == null)
            return false;
        // Looks up the crossbow recipe again whenever ObjectDB has been replaced since the last
        // lookup, or when no recipe was found.
        if (_recipeDb != ObjectDB.instance || _recipe == null)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(CrossbowPrefab)?.GetComponent<ItemDrop>();
            _recipe = drop?.m_itemData != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
            _recipeDb = ObjectDB.instance;
        }
        // The requirement must be found in the crossbow recipe's own resources, so an upgrader
        // resource in another weapon's recipe is never repriced.
        if (_recipe?.m_resources == null
            || Array.IndexOf(_recipe.m_resources, requirement) < 0)
            return false;

        // Each "level:idols" pair needs exactly two integers and a positive idol count. Any other
        // pair is dropped silently, so an empty or fully broken setting leaves no steps and makes
        // every call return false.
        if (_idolSteps == null)
        {
            var steps = new List<(int Level, int Idols)>();
            foreach (string step in (_idolCost?.Value ?? string.Empty).Split(','))
            {
                string[] parts = step.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int fromLevel)
                    && int.TryParse(parts[1].Trim(), out int idols) && idols > 0)
                    steps.Add((fromLevel, idols));
            }
            // Sorting by level lets the loop below end on the highest step at or below the level.
            steps.Sort((a, b) => a.Level.CompareTo(b.Level));
            _idolSteps = steps;
        }
        // With "1:2, 11:4, 21:6" and level 15: step 1 sets 2, step 11 sets 4, step 21 is above 15,
        // so the cost is 4. With steps starting at level 5 and level 3, cost stays 0 and the
        // game's own price applies.
        int cost = 0;
        foreach ((int Level, int Idols) step in _idolSteps)
            if (level >= step.Level)
                cost = step.Idols;
        if (cost <= 0)
            return false;
        amount = cost;
        return true;
    }

    /// <summary>
    /// Needs PrefabManager. The first successful call builds the items; every later call only
    /// reapplies recipes from the settings.
    /// </summary>
    internal static void Register()
    {
        if (PrefabManager.Instance == null) return;
        if (_registered)
        {
            EnsureRecipes();
            return;
        }
        try
        {
            // If any donor or material prefab is missing, it returns before anything is added and
            // _registered stays false, so a later call tries again.
            if (!SummonStaff.HasPrefabs(CrossbowDonor, FlightReference, SpringDonor, FlightDonor,
                    BoltLook, PiercingLook, "BlackMetal", "Iron", "LinenThread", "FineWood",
                    "Feathers", Idol))
                return;
            // Texts are added before the items that refer to their keys.
            Shared.AddTexts(Texts);

            // The spring is added before the crossbow, whose default recipe asks for
            // QUAVETO_HeavySpring.
            int added = 0;
            if (AddSpring()) added++;
            if (AddCrossbow()) added++;
            if (AddBolt(BoltPrefab, "item_quaveto_heavybolt", BoltLook, out _bolt)) added++;
            if (AddBolt(PiercingPrefab, "item_quaveto_heavyboltpiercing", PiercingLook, out _piercing)) added++;
            // A partial success still counts as registered. Items that failed keep null shared
            // data, which Apply and SetRecipe skip.
            _registered = added > 0;
            // Does nothing while ObjectDB.instance is null. Otherwise it rebuilds recipes from the
            // settings and calls Crossbows.Apply.
            EnsureRecipes();
            Shared.Log.LogInfo($"QUAVETO: heavy crossbow, spring and bolts registered ({added} of 4).");
        }
        catch (Exception e)
        {
            // An exception leaves _registered as it was, so a failure before the flag was set lets
            // the next Register retry from the start.
            Shared.Log.LogError("QUAVETO: heavy crossbow failed. " + e);
        }
    }

    /// <summary>The heavy spring: the mechanical spring's item with black metal and
    /// iron at the artisan table, icon and model recolored.</summary>
    private static bool AddSpring()
    {
        // One spring per craft at artisan table level 1. The fixed requirements here are replaced
        // by the SpringRecipe setting once EnsureRecipes runs against ObjectDB.
        var config = new ItemConfig
        {
            Name = "$item_quaveto_heavyspring",
            Description = "$item_quaveto_heavyspring_desc",
            CraftingStation = "piece_artisanstation",
            MinStationLevel = 1,
            Amount = 1
        };
        config.AddRequirement("BlackMetal", 2);
        config.AddRequirement("Iron", 2);
        var custom = new CustomItem(SpringPrefab, SpringDonor, config);
        ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
        if (shared == null) return false;
        // Sets the name on the shared data as well, since IsCrossbow-style checks and tooltips
        // read m_shared.m_name.
        shared.m_name = "$item_quaveto_heavyspring";
        shared.m_description = "$item_quaveto_heavyspring_desc";
        // Both recolors use SpringColor as the pixel callback, the first on the icon and the
        // second on the model's textures.
        StaffIcons.Apply(custom.ItemDrop, SpringColor, SpringPrefab);
        StaffIcons.RecolorModel(custom.ItemPrefab, SpringColor, SpringPrefab);
        return Add(custom);
    }

    /// <summary>The crossbow: the Ripper's model 15% larger, ammo type the heavy bolts'
    /// own and no status effects; the Arbalest's projectile speed and accuracy are kept
    /// as the basis for Apply.</summary>
    private static bool AddCrossbow()
    {
        // The Arbalest's attack is read only for its projectile numbers. The crossbow is cloned
        // from the Ripper below.
        Attack baseAttack = PrefabManager.Instance.GetPrefab(FlightReference)?
            .GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
        var config = new ItemConfig
        {
            Name = CrossbowName,
            Description = "$item_quaveto_crossbowheavy_desc",
            CraftingStation = CraftingStations.Forge,
            RepairStation = CraftingStations.Forge,
            MinStationLevel = Tier,
            Amount = 1
        };
        // The setting is parsed with its default as the fallback. Each entry keeps its per-level
        // amount, which feeds upgrade costs.
        foreach ((string prefab, int amount, int perLevel) in ParseRecipe(
            _crossbowRecipe?.Value, (string)_crossbowRecipe?.DefaultValue))
            config.AddRequirement(prefab, amount, perLevel);
        // The idol starts as a plain requirement of one. SetRecipe later replaces the whole list
        // and adds it as an unrecoverable upgrader resource.
        config.AddRequirement(Idol, 1);

        var custom = new CustomItem(CrossbowPrefab, CrossbowDonor, config);
        ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
        // Returns before Add when either attack is missing, so no half-built crossbow is
        // registered and _crossbow stays null.
        if (shared?.m_attack == null || baseAttack == null) return false;

        shared.m_name = CrossbowName;
        shared.m_description = "$item_quaveto_crossbowheavy_desc";
        shared.m_ammoType = AmmoType;
        // Clearing both status effects means the Ripper's attack and equip effects do not carry
        // over to the clone.
        shared.m_attackStatusEffect = null;
        shared.m_equipStatusEffect = null;
        // Captured before any Apply call, so Apply scales the Arbalest's numbers and never the
        // crossbow's own changed values.
        _crossbowVel = baseAttack.m_projectileVel;
        _crossbowVelMin = baseAttack.m_projectileVelMin;
        _crossbowAccuracy = baseAttack.m_projectileAccuracy;
        _crossbowAccuracyMin = baseAttack.m_projectileAccuracyMin;
        _crossbow = shared;

        // Only the "attach" child is scaled. A donor without that child keeps its original size.
        Transform attach = custom.ItemPrefab.transform.Find("attach");
        if (attach != null) attach.localScale *= ModelScale;

        // Clears _crossbow on failure so Apply never writes to an item that was not registered.
        if (!Add(custom))
        {
            _crossbow = null;
            return false;
        }
        return true;
    }

    /// <summary>A heavy bolt: the black metal bolt's attack and stats with the given
    /// missile's look, no push force, forge 4, 20 a craft.</summary>
    private static bool AddBolt(string prefab, string token, string look, out ItemDrop.ItemData.SharedData made)
    {
        // Set up front so every early return leaves the out value defined as null.
        made = null;
        ItemDrop.ItemData.SharedData donorShared = PrefabManager.Instance.GetPrefab(FlightDonor)?
            .GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        ItemDrop.ItemData.SharedData lookShared = PrefabManager.Instance.GetPrefab(look)?
            .GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        // Both the donor bolt and the look missile need a projectile: one supplies the flight and
        // the other the visuals for MakeProjectile.
        if (donorShared?.m_attack?.m_attackProjectile == null || lookShared?.m_attack?.m_attackProjectile == null)
            return false;

        var config = new ItemConfig
        {
            Name = "$" + token,
            Description = "$" + token + "_desc",
            CraftingStation = CraftingStations.Forge,
            MinStationLevel = Tier,
            Amount = 20
        };
        // Bolts have no upgrade levels, so any per-level amount in the setting is ignored here.
        foreach ((string name, int amount, int _) in ParseRecipe(
            prefab == PiercingPrefab ? _piercingRecipe?.Value : _boltRecipe?.Value,
            prefab == PiercingPrefab ? (string)_piercingRecipe?.DefaultValue : (string)_boltRecipe?.DefaultValue))
            config.AddRequirement(name, amount);

        // The item is cloned from the look missile, so it carries that look. Its type, stats and
        // attack are then overwritten from the black metal bolt below.
        var custom = new CustomItem(prefab, look, config);
        ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
        if (shared == null) return false;

        shared.m_name = "$" + token;
        shared.m_description = "$" + token + "_desc";
        // Forced to Ammo whatever the look prefab's item type is, so the crossbow can load it.
        shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        shared.m_ammoType = AmmoType;
        // Stack size, weight, blocking, dodging and skill come from the black metal bolt, so the
        // heavy bolts handle like it in inventory and in combat rules.
        shared.m_maxStackSize = donorShared.m_maxStackSize;
        shared.m_weight = donorShared.m_weight;
        // Zero push on the bolts leaves the crossbow's Knockback setting as the only push force of
        // a shot.
        shared.m_attackForce = 0f;
        shared.m_blockable = donorShared.m_blockable;
        shared.m_dodgeable = donorShared.m_dodgeable;
        shared.m_skillType = donorShared.m_skillType;
        shared.m_attackStatusEffect = null;
        // Damage is cleared here and filled by Apply. m_damagesPerLevel stays zero for good, since
        // bolts do not level.
        shared.m_damages = default;
        shared.m_damagesPerLevel = default;
        // The bolt's attack comes from the donor's attack Clone, and its projectile is swapped for
        // a new prefab that combines the donor's flight with the look missile.
        shared.m_attack = donorShared.m_attack.Clone();
        shared.m_attack.m_attackProjectile = MakeProjectile(prefab + "_projectile",
            donorShared.m_attack.m_attackProjectile, lookShared.m_attack.m_attackProjectile);
        // Both AddBolt calls read the same donor, so whichever runs last leaves the same values
        // here.
        _boltVel = donorShared.m_attack.m_projectileVel;
        _boltVelMin = donorShared.m_attack.m_projectileVelMin;
        _boltAccuracy = donorShared.m_attack.m_projectileAccuracy;
        _boltAccuracyMin = donorShared.m_attack.m_projectileAccuracyMin;

        // Set before Add and reset if Add fails, so the caller's field ends as null for a failed
        // bolt.
        made = shared;
        if (!Add(custom))
        {
            made = null;
            return false;
        }
        return true;
    }

    /// <summary>A bolt projectile with the flight's own behaviour and the given
    /// missile's look: the look's renderers only, none of its scripts, colliders or
    /// rigidbodies; keeps the flight's own look if that cannot be done cleanly.</summary>
    private static GameObject MakeProjectile(string name, GameObject flight, GameObject look)
    {
        // On a failed clone the donor's own projectile prefab is returned, so the bolt still
        // flies, just with the black metal bolt's look.
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, flight);
        if (clone == null) return flight;

        // The clone's enabled renderers are hidden and remembered, so they can be turned back on
        // if the new look has to be dropped.
        var hidden = new List<Renderer>();
        foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled) continue;
            hidden.Add(r);
            r.enabled = false;
        }
        // Lights are switched off and remembered in the same way, so the old look's glow does not
        // remain under the new one.
        var litLights = new List<Light>();
        foreach (Light l in clone.GetComponentsInChildren<Light>(true))
        {
            if (!l.enabled) continue;
            litLights.Add(l);
            l.enabled = false;
        }
        // The look is placed as a child of the clone at its origin with no rotation, so it lines
        // up with the projectile's own frame.
        GameObject shown = UnityEngine.Object.Instantiate(look, clone.transform, false);
        shown.name = "QUAVETO_Look";
        shown.transform.localPosition = Vector3.zero;
        shown.transform.localRotation = Quaternion.identity;
        // Up to three passes, because a component that another still depends on can survive a
        // pass; later passes remove what is left once its dependents are gone.
        for (int pass = 0; pass < 3; pass++)
        {
            MonoBehaviour[] behaviours = shown.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)  // reverse: RequireComponent
            {
                if (behaviours[i] != null)
                    UnityEngine.Object.DestroyImmediate(behaviours[i]);
            }
        }
        // Colliders and rigidbodies are removed as well, so the look adds no physics of its own
        // and the flight's collider alone decides the hits.
        foreach (Collider c in shown.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);
        foreach (Rigidbody rb in shown.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(rb);
        // Anything left after stripping means the look cannot be used. The shown copy is destroyed
        // and the flight's hidden renderers and lights come back on.
        if (shown.GetComponentInChildren<MonoBehaviour>(true) != null
            || shown.GetComponentInChildren<Collider>(true) != null
            || shown.GetComponentInChildren<Rigidbody>(true) != null)
        {
            Shared.Log.LogWarning($"QUAVETO: the look of {((UnityEngine.Object)look)?.name} could not be " +
                $"stripped; {name} keeps the bolt's own.");
            UnityEngine.Object.DestroyImmediate(shown);
            hidden.ForEach(r => r.enabled = true);
            litLights.ForEach(l => l.enabled = true);
        }
        else
        {
            // When the projectile has an m_visual, the look moves under it while keeping its world
            // placement, so it turns and moves with the bolt's visual. Otherwise it stays under
            // the clone's root.
            if (clone.GetComponent<Projectile>() is { m_visual: { } bolt })
                shown.transform.SetParent(bolt.transform, true);
            // Activated explicitly in case the instantiated look was inactive in its prefab.
            shown.SetActive(true);
        }
        // The clone is registered as a prefab in both branches, so the bolt attack always points
        // at a registered object.
        PrefabManager.Instance.AddPrefab(clone);
        return clone;
    }

    /// <summary>
    /// Registers the item with the item manager, logging the prefab name when that fails.
    /// </summary>
    private static bool Add(CustomItem custom)
    {
        if (ItemManager.Instance.AddItem(custom)) return true;
        Shared.Log.LogError($"QUAVETO: failed to register {custom.ItemPrefab?.name}");
        return false;
    }

    /// <summary>The crossbow's damage and growth: the black metal crossbow's times the
    /// multiplier, with its chop share; both heavy bolts from the black metal bolt times
    /// the same multiplier, the armor-piercing one times its percent again. Push,
    /// movement penalty and reload from the settings; projectile speed and accuracy from
    /// the donors' values times the settings' percents.</summary>
    internal static void Apply()
    {
        // The clamps repeat each setting's allowed range, and the fallbacks match the defaults
        // when an entry is unbound.
        float multiplier = Mathf.Clamp(_multiplier?.Value ?? 3.5f, 1f, 10f);
        // Percent to fraction: 80 gives 0.8, so the heavy bolts fly at 80% of the donor's speed.
        float speed = Mathf.Clamp(_speed?.Value ?? 80f, 20f, 200f) / 100f;
        // AccuracyPercent 100 gives 0, which multiplies the donor's spread away entirely; 0 gives
        // 1 and keeps the Arbalest's spread; 75 gives 0.25, a quarter of it.
        float accuracyLoss = 1f - Mathf.Clamp(_accuracy?.Value ?? 100f, 0f, 100f) / 100f;

        if (_crossbow != null)
        {
            // Base and growth are both multiplied. With a black metal damage of 100 and a
            // multiplier of 3.5, pierce is 350 and chop is 350 × ChopShare.
            float baseDamage = Crossbows.BlackmetalDamage * multiplier;
            float growth = Crossbows.DamagePerLevel * multiplier;
            float chopShare = Crossbows.ChopShare;
            _crossbow.m_damages = new HitData.DamageTypes
                { m_pierce = baseDamage, m_chop = baseDamage * chopShare };
            _crossbow.m_damagesPerLevel = new HitData.DamageTypes
                { m_pierce = growth, m_chop = growth * chopShare };
            // The weapon's push force. Since the bolts carry none, this is the whole knockback of
            // a shot.
            _crossbow.m_attackForce = Mathf.Clamp(_push?.Value ?? 300f, 0f, 1000f);
            // Stored as a negative fraction: 15 percent becomes −0.15.
            _crossbow.m_movementModifier = -Mathf.Clamp(_runPenalty?.Value ?? 15f, 0f, 90f) / 100f;
            // Only the base time is set here, and the game shortens it further with skill.
            _crossbow.m_attack.m_reloadTime = Mathf.Clamp(_reload?.Value ?? 5f, 0.5f, 20f);
            // Velocities and accuracies are recomputed from the captured Arbalest values on every
            // call.
            _crossbow.m_attack.m_projectileVel = _crossbowVel * speed;
            _crossbow.m_attack.m_projectileVelMin = _crossbowVelMin * speed;
            _crossbow.m_attack.m_projectileAccuracy = _crossbowAccuracy * accuracyLoss;
            _crossbow.m_attack.m_projectileAccuracyMin = _crossbowAccuracyMin * accuracyLoss;
        }

        // The armor-piercing bolt scales the standard bolt's damage again: a standard bolt of 350
        // at 80 percent gives 280.
        float boltBase = Crossbows.BlackMetalBoltDamage * multiplier;
        float piercingBase = boltBase * Mathf.Clamp(_piercingPercent?.Value ?? 100f, 10f, 200f) / 100f;
        foreach ((ItemDrop.ItemData.SharedData shared, float baseDamage) in new[]
            { (_bolt, boltBase), (_piercing, piercingBase) })
        {
            // Skips a bolt that never registered.
            if (shared?.m_attack == null) continue;
            // Only pierce damage is set. Any other damage type of the black metal bolt is not
            // carried over.
            shared.m_damages = new HitData.DamageTypes { m_pierce = baseDamage };
            shared.m_attack.m_projectileVel = _boltVel * speed;
            shared.m_attack.m_projectileVelMin = _boltVelMin * speed;
            shared.m_attack.m_projectileAccuracy = _boltAccuracy * accuracyLoss;
            shared.m_attack.m_projectileAccuracyMin = _boltAccuracyMin * accuracyLoss;
        }
    }

    /// <summary>
    /// Pixel callback for StaffIcons. It colorizes the whole buffer with fixed values and does not
    /// use width or height.
    /// </summary>
    private static void SpringColor(float[] px, int width, int height)
    {
        IconRecolor.Colorize(px, 0.33f, 0.37f, 0.4f, 0.85f);
    }

    /// <summary>
    /// Needs a registered set of items and a live ObjectDB. Crossbows.Apply runs after the recipes
    /// are rebuilt.
    /// </summary>
    internal static void EnsureRecipes()
    {
        if (!_registered || ObjectDB.instance == null) return;
        SetRecipe(SpringPrefab, _springRecipe, false);
        SetRecipe(CrossbowPrefab, _crossbowRecipe, true);
        SetRecipe(BoltPrefab, _boltRecipe, false);
        SetRecipe(PiercingPrefab, _piercingRecipe, false);
        Crossbows.Apply();
    }

    /// <summary>
    /// Rebuilds one item's recipe in ObjectDB from its setting. If the item or its recipe is
    /// missing, it returns without changes.
    /// </summary>
    private static void SetRecipe(string prefab, ConfigEntry<string> entry, bool idol)
    {
        ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        Recipe recipe = drop?.m_itemData != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
        if (recipe == null)
            return;
        // The enabled flag is written before the materials are checked, so it follows the setting
        // even when the material list below is rejected.
        recipe.m_enabled = Enabled;
        var resources = new List<Piece.Requirement>();
        foreach ((string name, int amount, int perLevel) in ParseRecipe(entry?.Value,
            (string)entry?.DefaultValue))
        {
            // One unknown prefab name rejects the whole list, and the recipe keeps its previous
            // resources.
            ItemDrop requirement = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            if (requirement == null)
            {
                Shared.Log.LogWarning($"QUAVETO: [HeavyCrossbow] no item {name} for {prefab}; the " +
                    "recipe stays as it was.");
                return;
            }
            // Normal materials are returned when the item is dismantled (m_recover), and their
            // per-level amounts price upgrades.
            resources.Add(new Piece.Requirement { m_resItem = requirement, m_amount = amount,
                m_amountPerLevel = perLevel, m_recover = true });
        }
        // The idol is added only for the crossbow, with amount 1, nothing per level, not returned
        // on dismantling, and marked as the upgrader resource that IdolCost prices.
        ItemDrop guardian = idol ? ObjectDB.instance.GetItemPrefab(Idol)?.GetComponent<ItemDrop>() : null;
        if (guardian != null)
            resources.Add(new Piece.Requirement { m_resItem = guardian, m_amount = 1,
                m_amountPerLevel = 0, m_recover = false, m_upgraderResource = true });
        // An empty list leaves the old resources in place rather than making the recipe free.
        if (resources.Count > 0)
            recipe.m_resources = resources.ToArray();
    }

    /// <summary>Prefab:amount[:per-level] entries, comma separated; a broken list falls
    /// back to the default, or to nothing when the default is broken too.</summary>
    private static List<(string Name, int Amount, int PerLevel)> ParseRecipe(string value,
        string fallback)
    {
        // Each entry must have two or three parts, a non-blank name, a positive amount and, if
        // present, a per-level amount of zero or more. One bad entry discards the whole string.
        var result = new List<(string, int, int)>();
        foreach (string requirement in (value ?? string.Empty).Split(','))
        {
            string[] parts = requirement.Split(':');
            if (parts.Length < 2 || parts.Length > 3 || parts[0].Trim().Length == 0
                || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0
                || (parts.Length == 3 && (!int.TryParse(parts[2].Trim(), out int per) || per < 0)))
            {
                // A broken value is parsed again as its fallback, with no further fallback. When
                // the fallback is missing or is the same broken text, the result is empty. An
                // empty value or a trailing comma also counts as broken.
                if (fallback == null || fallback == value)
                    return new List<(string, int, int)>();
                return ParseRecipe(fallback, null);
            }
            // Example: "BlackMetal:30:10" gives (BlackMetal, 30, 10), and "Iron:2" gives (Iron, 2,
            // 0).
            result.Add((parts[0].Trim(), amount, parts.Length == 3 ? int.Parse(parts[2].Trim()) : 0));
        }
        return result;
    }

    /// <summary>True when GroundOnly holds and the local player holds the heavy crossbow
    /// off the ground; the player is told so at most every 1.5 seconds.</summary>
    private static bool InAir(Humanoid character)
    {
        // The crossbow is the player's own gear, so the gate speaks once, for the player.
        if (!GroundOnly || character == null || character != Player.m_localPlayer
            || !IsCrossbow(character.GetCurrentWeapon()) || character.IsOnGround())
            return false;
        // Limits the center message to once per 1.5 seconds of Time.time while the refused
        // attempts go on.
        if (Time.time - (_lastMessage) > 1.5f)
        {
            _lastMessage = Time.time;
            // The message token is localized at the moment it is shown.
            character.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_heavy_ground"));
        }
        return true;
    }

    /// <summary>True while an armor-piercing hit is being taken and
    /// PiercingIgnoresArmored is on.</summary>
    internal static bool IgnoresArmored => _piercingTaken && (_stripArmored == null || _stripArmored.Value);

    /// <summary>
    /// First gate: a primary attack started in the air is refused before the game begins it.
    /// Secondary attacks are never stopped here.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class GroundPatch
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (secondaryAttack || !InAir(__instance)) return true;
            // Zeroing the player's queued-attack timer leaves no queued press pending from the
            // refused attempt.
            if (QueuedAttack != null && __instance is Player player)
                QueuedAttack(player) = 0f;
            // Skipping the original with a false result tells the caller no attack started.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Second gate: an attack begun on the ground is checked again at the moment its projectile
    /// would be released.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class TriggerPatch
    {
        /// <summary>
        /// Checks the weapon held by the attack itself, not the character's current weapon, so only
        /// attacks made with the heavy crossbow are stopped.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {
            Humanoid character = AttackCharacter?.Invoke(__instance);
            if (AttackWeapon == null || !IsCrossbow(AttackWeapon(__instance))
                || !InAir(character))
                return true;
            // Ground out within the same animation if the crossbowman left the ground
            // with the aim held: the notification spoke already.
            __instance.Stop();
            // Skipping OnAttackTrigger means no projectile is spawned for this attack.
            return false;
        }
    }

    // The armor-piercing bolt: each creature on its line before the last is hit here at
    // the current share of the first hit's damage and the flight goes on; the last
    // creature, a surface or water is left to the game's own OnHit.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class PierceHitPatch
    {
        /// <summary>
        /// Sets the flag on every OnHit and leaves it true only for the piercing bolt. It stays set
        /// while the game's own OnHit runs, so its hit on the last target is marked as well.
        /// </summary>
        private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            _piercingHit = ProjectileAmmo != null && IsPiercing(ProjectileAmmo(__instance));
            if (!_piercingHit || water || collider == null || ProjectileDamage == null)
                return true;
            // Looked up through the parents, so a hit on a creature's child collider still finds
            // the creature.
            Character victim = collider.GetComponentInParent<Character>();
            if (victim == null)
                return true;  // a surface ends the flight

            // The first creature hit fixes the base damage at the projectile's current m_damage.
            // Every later hit is measured against this stored value, so changes written back to
            // the projectile do not feed in again.
            Pierce pierce = Pierces.GetValue(__instance, static p => new Pierce
                { Damage = ProjectileDamage(p) });
            // A creature already hit makes OnHit a no-op, so the bolt keeps flying through the
            // same body instead of hitting it twice.
            if (pierce.Hit.Contains(victim))
                return false;  // spent on this one

            // An invalid target is left to the game's OnHit with no pierce state changed.
            if (ValidTarget != null && !ValidTarget(__instance, victim))
                return true;  // the game's validity rule decides

            // Scaled by the current share: with a falloff of 70, the first creature takes 1.0 of
            // the base, the second 0.7 and the third 0.49.
            HitData.DamageTypes damage = pierce.Damage;
            damage.Modify(pierce.Share);
            int limit = Mathf.Clamp(_pierceTargets?.Value ?? 2, 0, 10);
            // Once the hit count reaches the limit, this creature is the last. Trace with 2
            // targets: counts 0 and 1 are pierced here, and at count 2 the scaled damage goes to
            // the game, whose OnHit ends the flight. With 0 targets, the first creature is left to
            // the game at full damage.
            if (pierce.Hit.Count >= limit)
            {
                ProjectileDamage(__instance) = damage;  // the game hits the last target
                return true;
            }

            // Builds the hit the way the projectile's own would be, starting from a clone of its
            // original hit data when present, with this contact's point, the bolt's heading and
            // the projectile's push, backstab and skill values.
            Character attacker = ProjectileOwner?.Invoke(__instance);
            HitData bolt = ProjectileHit?.Invoke(__instance);
            var hit = bolt != null ? bolt.Clone() : new HitData();
            hit.m_damage = damage;
            hit.m_hitCollider = collider;
            hit.m_point = hitPoint;
            hit.m_dir = __instance.transform.forward;
            hit.m_ranged = true;
            hit.m_pushForce = __instance.m_attackForce;
            hit.m_backstabBonus = __instance.m_backstabBonus;
            hit.m_skill = __instance.m_skill;
            hit.m_skillRaiseAmount = __instance.m_raiseSkillAmount;
            if (attacker != null)
                hit.SetAttacker(attacker);
            // Runs while _piercingHit is set, so MarkPatch puts the marker on this hit.
            victim.Damage(hit);
            // Plays the hit effects and grants the skill gain and adrenaline that a normal
            // projectile hit gives, since the game's OnHit is skipped for this creature.
            __instance.m_hitEffects.Create(hitPoint, Quaternion.identity);
            if (attacker != null)
            {
                attacker.RaiseSkill(__instance.m_skill, __instance.m_raiseSkillAmount);
                attacker.AddAdrenaline(__instance.m_adrenaline);
            }
            // Records the creature and decays the share. A falloff of 100 keeps the share at 1, so
            // every creature takes full damage.
            pierce.Hit.Add(victim);
            pierce.Share *= Mathf.Clamp(_pierceFalloff?.Value ?? 100f, 0f, 100f) / 100f;
            // Skipping OnHit keeps the projectile alive, and it flies on toward whoever stands
            // behind.
            return false;
        }

        // Projectile.OnHit is abandoned by any prefix exception; the shot must not stay
        // flagged as piercing after one.
        private static void Finalizer()
        {
            // Runs after OnHit on every path, so the flag never leaks into later unrelated Damage
            // calls.
            _piercingHit = false;
        }
    }

    /// <summary>The pierce marker travels in the hit's tool tier from Character.Damage
    /// to the damage RPC the target applies, where it is taken off again.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class MarkPatch
    {
        /// <summary>
        /// Applies to every Character.Damage call made while either flag is on, whatever the source
        /// of the call.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            if (_piercingHit || ExtraPiercing)
            {
                // Only ORs in the marker bit, so the rest of the tool tier is kept.
                if (hit != null) hit.m_toolTier |= PiercingMark;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class TakePatch
    {
        /// <summary>
        /// Priority 800 runs this prefix ahead of prefixes at Harmony's default priority, so they
        /// see the tool tier already cleaned and the flag already set.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix(HitData hit)
        {
            // Reset on every call, so an unmarked hit never inherits a previous hit's state.
            _piercingTaken = false;
            if (hit != null && (hit.m_toolTier & PiercingMark) != 0)
            {
                // The bit is removed before the game reads m_toolTier, so the receiver's tier
                // checks see the value without it.
                hit.m_toolTier &= ~PiercingMark;
                _piercingTaken = true;
            }
        }

        private static void Finalizer()
        {
            // Clears the flag after RPC_Damage on every path, including an exception, so
            // resistance changes reach only the marked hit.
            _piercingTaken = false;
        }
    }

    /// <summary>The armor-piercing bolt against resistances: while its marker is on,
    /// slight, normal and very resistances count as normal; immunity and weakness
    /// stay.</summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
    private static class ResistancePatch
    {
        private static void Prefix(ref HitData.DamageModifiers modifiers)
        {
            // Acts only while a marked hit is being applied and PiercingIgnoresResistances is on
            // or unbound. The modifiers are changed through ref, so only this ApplyResistance call
            // sees the change.
            if (!_piercingTaken || (_stripResist != null && !_stripResist.Value)) return;
            modifiers.m_blunt = Normal(modifiers.m_blunt);
            modifiers.m_slash = Normal(modifiers.m_slash);
            modifiers.m_pierce = Normal(modifiers.m_pierce);
            modifiers.m_fire = Normal(modifiers.m_fire);
            modifiers.m_frost = Normal(modifiers.m_frost);
            modifiers.m_lightning = Normal(modifiers.m_lightning);
            modifiers.m_poison = Normal(modifiers.m_poison);
            modifiers.m_spirit = Normal(modifiers.m_spirit);
        }

        /// <summary>
        /// Only the three resistant levels become Normal. Any other modifier, such as immunity or
        /// weakness, passes unchanged.
        /// </summary>
        private static HitData.DamageModifier Normal(HitData.DamageModifier mod)
            => mod is HitData.DamageModifier.Resistant or HitData.DamageModifier.SlightlyResistant
                or HitData.DamageModifier.VeryResistant ? HitData.DamageModifier.Normal : mod;
    }

    /// <summary>Tooltip lines: the heavy crossbow fires only from the ground (GroundOnly)
    /// and blocks the crossbowman's abilities (ClassAbilities); the armor-piercing bolt
    /// ignores resistances and flies through the enemies behind.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static class TooltipPatch
    {
        /// <summary>
        /// Adds orange lines to the tooltip text the game already built. Each line follows its
        /// setting's current value, so the tooltip changes as soon as the setting does.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (IsCrossbow(item))
            {
                if (GroundOnly)
                    __result += $"\n<color=orange>{Abilities.Localize("$quaveto_heavy_tt_ground")}</color>";
                if (BlocksAbilities(item))
                    __result += $"\n<color=orange>{Abilities.Localize("$quaveto_heavy_tt_abilities")}</color>";
            }
            else if (IsPiercing(item))
            {
                // The resistance line shows while PiercingIgnoresResistances is on or unbound.
                if (_stripResist == null || _stripResist.Value)
                    __result += $"\n<color=orange>{Abilities.Localize("$quaveto_heavy_tt_resist")}</color>";
                // Uses the same clamp and default as PierceHitPatch, so the tooltip number matches
                // the shot.
                int limit = Mathf.Clamp(_pierceTargets?.Value ?? 2, 0, 10);
                if (limit > 0)
                {
                    // The percent is rounded, and anything at 100 or above uses the full-damage
                    // wording. With 2 targets and a falloff of 70 it reads "up to 2 enemies
                    // behind, 70% of the damage each next".
                    int falloff = Mathf.RoundToInt(_pierceFalloff?.Value ?? 100f);
                    __result += $"\n<color=orange>" + (falloff >= 100
                        ? Abilities.Format("$quaveto_heavy_tt_pierce_full", limit)
                        : Abilities.Format("$quaveto_heavy_tt_pierce", limit, falloff)) + "</color>";
                }
            }
        }
    }
}
