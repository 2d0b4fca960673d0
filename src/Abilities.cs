/*
 * Adds the class amulets with their own adrenaline and three key-bound abilities, and supplies the
 * damage, cost and tooltip rules for them. Bind must run first: it binds the configuration and
 * builds the nine classes with their ability pools, passives and talent trees. Register then
 * clones each donor trinket into an amulet item through Jotunn, loads icons and texts, and after
 * that only refreshes recipes. Each frame the Player.Update postfix reads the keys, and TryUse
 * checks cooldown, weapon, adrenaline and eitr before the ability fires and its price is paid. The
 * adrenaline lives in each amulet's custom data, with one in-memory copy for the last amulet read,
 * while cooldowns sit in static dictionaries keyed by ability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Class amulets. Each class has an amulet worn in its own slot with its own adrenaline, upgraded biome by biome,
    /// and abilities on the keys Z, B and N that work with the class weapon in hand. Ability damage grows with the
    /// amulet level and is cut when the weapon's tier is above the amulet's, if that is turned on.
    /// </summary>
    internal static class Abilities
    {
        /// <summary>Ability slots: keys Z, B and N.</summary>
        internal const int MaxSlots = 3;

        /// <summary>
        /// Custom-data key on the amulet item that stores its adrenaline as invariant-culture text;
        /// SetCharge removes the key at zero, so a missing key reads as an empty amulet.
        /// </summary>
        private const string ChargeKey = "quaveto_adrenaline";

        /// <summary>
        /// The properties below fall back to a default while an entry is still null, so they can be
        /// read before Bind has run.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _ownSlot;
        private static ConfigEntry<bool> _tierLimit;
        private static ConfigEntry<float> _tierPenalty;
        private static ConfigEntry<float> _damagePerLevel;
        private static ConfigEntry<float> _perSecond;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<float> _ultimateCooldown;
        private static ConfigEntry<string> _maxAdrenaline;
        /// <summary>
        /// Parsed MaxAdrenalineByTier values, one per tier. Built lazily by MaxAdrenalineAt and
        /// reset to null when the setting changes, so the next read parses the text again.
        /// </summary>
        private static float[] _maxByTier;

        /// <summary>
        /// Together with _charge, an in-memory copy of one amulet's adrenaline. SyncCharge reloads
        /// _charge from custom data whenever a different ItemData object is asked for, so only the
        /// last amulet read is cached here.
        /// </summary>
        private static ItemDrop.ItemData _chargeItem;
        private static float _charge;

        /// <summary>
        /// True when the saved configuration already holds Abilities.Tank TauntRadius but not
        /// TauntHealSeconds; it is computed at the start of Bind, before any entry of this class is
        /// bound.
        /// </summary>
        internal static bool Retuning;

        /// <summary>
        /// One materials entry per tier. Bind indexes Tiers, DefaultTierCosts and its own tier id
        /// list by this array's length, so all four must keep the same number of items.
        /// </summary>
        private static readonly ConfigEntry<string>[] TierCostEntries = new ConfigEntry<string>[8];

        /// <summary>
        /// Set only when every class registered; while false, each Register call runs the whole
        /// registration pass again and RegisterClass skips the classes that already have their
        /// shared data.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// One key entry per ability slot, bound in Bind; a null entry or KeyCode.None leaves that
        /// slot without a key.
        /// </summary>
        private static readonly ConfigEntry<KeyCode>[] Keys = new ConfigEntry<KeyCode>[MaxSlots];

        /// <summary>
        /// Filled by Bind in a fixed order. ClassOf and Equipped take the first match in this
        /// order, and the first three entries of each class's Pool are its base bar.
        /// </summary>
        internal static readonly List<AbilityClass> Classes = new List<AbilityClass>();
        /// <summary>
        /// For abilities without charges: the Time.time at which each one may be used again. It is
        /// static and keyed only by the ability object.
        /// </summary>
        private static readonly Dictionary<Ability, float> ReadyAt = new Dictionary<Ability, float>();
        /// <summary>
        /// For abilities with charges: how many charges are in use and when the next one comes
        /// back. Entries are created by StartCooldown and read back through ChargesLeft.
        /// </summary>
        private static readonly Dictionary<Ability, SpentCharges> Spent = new Dictionary<Ability, SpentCharges>();

        /// <summary>
        /// Delegate to Player's non-public TakeInput, bound once by reflection. When it is null,
        /// InputPatch skips that check and relies only on the place-mode test.
        /// </summary>
        private static readonly Func<Player, bool> TakeInput = Shared.BindMethod<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>The material tiers, Meadows to blood gold: their names, crafting station, station level and color.</summary>
        internal static readonly AbilityTier[] Tiers = new AbilityTier[]
        {
            new AbilityTier("Meadows", "Meadows", "Луга", CraftingStations.Workbench, 1, new Color32(196, 178, 140, 255)),
            new AbilityTier("Bronze", "Bronze", "Бронза", CraftingStations.Forge, 1, new Color32(236, 178, 108, 255)),
            new AbilityTier("Iron", "Iron", "Железо", CraftingStations.Forge, 2, new Color32(190, 195, 202, 255)),
            new AbilityTier("Silver", "Silver", "Серебро", CraftingStations.Forge, 3, new Color32(252, 253, 255, 255)),
            new AbilityTier("BlackMetal", "Black metal", "Чёрный металл", CraftingStations.Forge, 4, new Color32(138, 148, 164, 255)),
            new AbilityTier("Mistlands", "Mistlands", "Туманные земли", CraftingStations.BlackForge, 1, new Color32(176, 156, 222, 255)),
            new AbilityTier("Flametal", "Flametal", "Огнеметалл", CraftingStations.BlackForge, 3, new Color32(255, 176, 84, 255)),
            new AbilityTier("BloodGold", "Blood gold", "Кровавое золото", CraftingStations.BlackForge, 4, new Color32(255, 222, 124, 255))
        };

        /// <summary>Default materials of each tier, as Prefab:Amount pairs.</summary>

        private static readonly string[] DefaultTierCosts = new string[]
        {
            "Flint:25, DeerHide:25, LeatherScraps:25, Resin:25", "Bronze:25, DeerHide:25, LeatherScraps:25",
            "Iron:25, ElderBark:25", "Silver:25, WolfPelt:25",
            "BlackMetal:25, LoxPelt:25", "Carapace:25, Eitr:25, ScaleHide:25",
            "FlametalNew:25, AskHide:25", "Gold:25, MooseHide:25"
        };


        /// <summary>
        /// Skill types that count as a melee weapon for a class with NeedsShield; HasWeapon is the
        /// only reader.
        /// </summary>
        private static readonly Skills.SkillType[] MeleeSkills = new Skills.SkillType[]
        {
            Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Knives
        };

        /// <summary>Class of an item's shared data (null: not an amulet), cleared when a class amulet is registered.</summary>

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, AbilityClass> ClassCache =
            new Dictionary<ItemDrop.ItemData.SharedData, AbilityClass>();

        /// <summary>Memory of weapon tiers from recipes.</summary>

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> WeaponTiers =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>The key's name shown on the slot, built once per key.</summary>

        private static readonly KeyCode[] LabelKeys = new KeyCode[MaxSlots];
        /// <summary>
        /// Paired with LabelKeys. KeyLabel rebuilds the text only when the bound key differs from
        /// the one it was built for.
        /// </summary>
        private static readonly string[] LabelTexts = new string[MaxSlots];

        /// <summary>
        /// ImageConversion.LoadImage is looked up by reflection from its module. If the type or
        /// method is not found, this stays null and LoadIcon reports every icon as not decodable.
        /// </summary>
        private static readonly MethodInfo LoadImage = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Localization rows as (token, English, Russian), registered by Register through
        /// Shared.AddTexts. Placeholders such as {0} are filled by Format. If the arguments don't
        /// fit the text, Format falls back to the text without them.
        /// </summary>
        private static readonly (string, string, string)[] Texts =
        {
            ("item_quaveto_class_swordsman", "Swordsman's Medallion", "Медальон мечника"),
            ("item_quaveto_class_swordsman_desc", "Own slot; swordsman's abilities for its own adrenaline.", "Свой слот, способности мечника за свой адреналин."),
            ("item_quaveto_class_crossbowman", "Crossbowman's Medallion", "Медальон арбалетчика"),
            ("item_quaveto_class_crossbowman_desc", "Own slot; crossbowman's abilities for its own adrenaline.", "Свой слот, способности арбалетчика за свой адреналин."),
            ("quaveto_ab_triplethrust", "Triple Thrust", "Тройной укол"),
            ("quaveto_ab_triplethrust_desc", "Three thrusts; the last hits twice as hard.", "Три укола, последний вдвое сильнее."),
            ("quaveto_ab_bladewhirl", "Blade Whirl", "Вихрь клинка"),
            ("quaveto_ab_bladewhirl_desc", "Spin slash around you, knocks back.", "Удар по кругу, отбрасывает."),
            ("quaveto_ab_explosivebolt", "Explosive Bolt", "Разрывной болт"),
            ("quaveto_ab_explosivebolt_desc", "Next bolt explodes and sets on fire.", "Следующий болт взрывается и поджигает."),
            ("quaveto_ab_frostbolt", "Frost Bolt", "Ледяной болт"),
            ("quaveto_ab_frostbolt_desc", "Next bolt: frost damage and a strong slow.", "Следующий болт: мороз и сильное замедление."),
            ("quaveto_ab_armed", "Your next crossbow bolt carries it.", "Его несёт следующий болт арбалета."),
            ("se_quaveto_deepfrost", "Deep Frost", "Глубокий мороз"),
            ("quaveto_ab_title", "Abilities", "Способности"),
            ("quaveto_ab_passive", "Passive", "Пассивное умение"),
            ("quaveto_ab_passive_closed", "Closed: open it for {0} points in the Vegvisir of Skills ({1})", "Закрыто: откройте за {0} очка в Вегвизире умений ({1})"),
            ("quaveto_ab_tier", "Tier: {0} ({1}/{2})", "Тир: {0} ({1}/{2})"),
            ("quaveto_ab_fullweapon", "Damage: weapon in hand, no cut", "Урон: оружие в руке, без среза"),
            ("quaveto_ab_tierlimit", "Full damage up to {0}; −{1}% per tier above", "Полный урон до тира «{0}», выше −{1}% за тир"),
            ("quaveto_ab_gear", "In hand: {0}", "В руке: {0}"),
            ("quaveto_ab_gear_swordsman", "a sword", "меч"),
            ("quaveto_ab_gear_swordsman_tree", "a sword, an axe, a club, a knife or a bow", "меч, топор, дубина, нож или лук"),
            ("quaveto_ab_gear_melee", "a sword, an axe, a club or a knife", "меч, топор, дубина или нож"),
            ("msg_quaveto_ab_nobow", "{0} needs a bow in the bag", "Для «{0}» нужен лук в сумке"),
            ("msg_quaveto_ab_noarrows", "{0} needs arrows for the bow", "Для «{0}» нужны стрелы к луку"),
            ("quaveto_ab_gear_crossbowman", "a crossbow", "арбалет"),
            ("quaveto_ab_gear_archer", "a bow", "лук"),
            ("quaveto_ab_gear_mage", "a staff of elemental magic", "посох магии стихий"),
            ("quaveto_ab_gear_spearman", "a spear or an atgeir", "копьё или атгейр"),
            ("quaveto_ab_gear_tank", "a shield or a melee weapon", "щит или оружие ближнего боя"),
            ("quaveto_ab_gear_priest", "a mace or a sledge", "булава или молот"),
            ("quaveto_ab_gear_necromancer", "a knife", "нож"),
            ("quaveto_ab_gear_beastmaster", "a bow or a crossbow", "лук или арбалет"),
            ("item_quaveto_class_beastmaster", "Beastmaster's Medallion", "Медальон Повелителя зверей"),
            ("item_quaveto_class_beastmaster_desc", "Own slot; the Beastmaster's calls for adrenaline: the tranquilizer, the pack's howl and the wild hunt.", "Свой слот, призывы Повелителя зверей за адреналин: транквилизатор, клич стаи и дикая охота."),
            ("quaveto_ab_sleeparrow", "Tranquilizer", "Транквилизатор"),
            ("quaveto_ab_sleeparrow_desc", "The next shot of your bow or crossbow carries a tranquilizer: the beast it hits stands still for a few seconds and then goes back to its ways (it attacks if enemies are near). For 5 minutes after the hit it grows tame 10% faster. A hit wakes it.", "Следующий выстрел лука или арбалета несёт транквилизатор: зверь, в которого он попал, несколько секунд бездействует, а потом ведёт себя как обычно (нападает, если рядом враги). 5 минут после попадания он приручается на 10% быстрее. Удар его будит."),
            ("quaveto_ab_callofthepack", "Call of the Pack", "Зов стаи"),
            ("quaveto_ab_callofthepack_desc", "Calls the whole pack out: the beasts with their stars fight every enemy around until you press it again (they come back from anywhere) or they fall. Hold E on your tamed beast to take its essence.", "Выпускает всю стаю: звери со своими звёздами бьются со всеми врагами вокруг, пока вы не нажмёте снова (вернутся откуда угодно) или пока не падут. Удержание E на своём прирученном — забрать сущность."),
            ("quaveto_ab_packhowl", "Pack Howl", "Клич стаи"),
            ("quaveto_ab_packhowl_desc", "Tamed beasts around (anyone's) hit harder for a while; the players there a little harder too.", "Прирученные звери вокруг (и чужие) на время бьют сильнее; игроки рядом — тоже, но меньше."),
            ("quaveto_howl_tt", "Damage +{0}% for {1} s.", "Урон +{0}% на {1} с."),
            ("msg_quaveto_howl", "The pack hears you: {0} beasts, damage +{1}% (players +{2}%)", "Стая слышит вас: зверей {0}, урон +{1}% (игрокам +{2}%)"),
            ("msg_quaveto_howl_none", "No tamed beasts around to hear the howl", "Рядом нет прирученных зверей, клич некому услышать"),
            ("quaveto_bm_pack", "Pack: {0}/{1}", "Копилка: {0}/{1}"),
            ("quaveto_bm_pack_out", "(out)", "(на воле)"),
            ("msg_quaveto_bm_taken", "{0}: its essence is in the pack ({1}/{2})", "{0}: сущность в копилке ({1}/{2})"),
            ("msg_quaveto_bm_back", "{0} is back in the pack", "{0}: вернулся в копилку"),
            ("msg_quaveto_bm_full", "The pack is full ({0})", "Копилка полна ({0})"),
            ("msg_quaveto_bm_empty", "The pack is empty: hold E on your tamed combat beast", "Копилка пуста: удерживайте E на своём прирученном боевом звере"),
            ("msg_quaveto_bm_allout", "All the pack is out", "Вся стая уже на воле"),
            ("msg_quaveto_bm_chosen", "Next: {0} ({1}/{2})", "Следующий: {0} ({1}/{2})"),
            ("msg_quaveto_bm_chosen_out", "Next: {0} ({1}/{2}), now out", "Следующий: {0} ({1}/{2}), сейчас на воле"),
            ("msg_quaveto_bm_called", "The pack answers the call: {0}", "Стая откликается на зов: {0}"),
            ("msg_quaveto_bm_recalled", "The pack is back in its essences: {0}", "Стая вернулась в копилку: {0}"),
            ("msg_quaveto_bm_lost", "{0} fell: its essence is lost", "{0} погиб: сущность потеряна"),
            ("item_quaveto_class_priest", "Medallion of Baldr's Priest", "Медальон жреца Бальдра"),
            ("item_quaveto_class_priest_desc", "Own slot; the priest's prayers for adrenaline and eitr.", "Свой слот, молитвы жреца за адреналин и эйтр."),
            ("item_quaveto_class_necromancer", "Necromancer's Medallion", "Медальон некроманта"),
            ("item_quaveto_class_necromancer_desc", "Own slot; the necromancer's rites for adrenaline, eitr and blood.", "Свой слот, обряды некроманта за адреналин, эйтр и кровь."),
            ("quaveto_ab_price_eitr", " + {0} eitr", " + {0} эйтра"),
            ("quaveto_ab_price_health", " + {0}% health", " + {0}% здоровья"),
            ("msg_quaveto_ab_eitr", "{0} needs {1} eitr", "Для «{0}» нужно {1} эйтра"),
            ("quaveto_ab_circleofeir", "Circle of Eir", "Круг Эйр"),
            ("quaveto_ab_circleofeir_desc", "A healing circle: allies in it regain a quarter of their health; poison, burning and frost wash off.", "Круг лечения: союзники в нём восстанавливают четверть здоровья; яд, горение и холод смываются."),
            ("quaveto_ab_lightofbaldr", "Light of Baldr", "Свет Бальдра"),
            ("quaveto_ab_lightofbaldr_desc", "A hammer slam: blunt and spirit around, knockback; allies heal half the damage dealt.", "Удар молотом о землю: дробящий урон и дух вокруг, отбрасывает; союзники лечатся на половину урона."),
            ("quaveto_ab_valkyrieshroud", "Valkyrie's Shroud", "Покров валькирии"),
            ("quaveto_ab_valkyrieshroud_desc", "Players around take no damage for a while, then heal.", "Игроки вокруг какое-то время не получают никакого урона, потом лечатся."),
            ("quaveto_ab_raiseundead", "Raise Undead", "Поднять нежить"),
            ("quaveto_ab_raiseundead_desc", "Two bone bombers run at the enemies and blow up when they fall.", "Два подрывника бегут к врагам и взрываются, когда падают."),
            ("quaveto_ab_subjugation", "Subjugation", "Подчинение"),
            ("quaveto_ab_subjugation_desc", "A poisoned knife; a target dying under the poison rises as a bomber.", "Отравленный нож; цель, умершая под ядом, встаёт подрывником."),
            ("quaveto_ab_riftofhelheim", "Rift of Helheim", "Разлом Хельхейма"),
            ("quaveto_ab_riftofhelheim_desc", "A portal behind you lets out ten weaker bombers.", "Портал за спиной выпускает десять подрывников послабее."),
            ("enemy_quaveto_bomber", "Bone Bomber", "Подрывник"),
            ("item_quaveto_class_archer", "Archer's Medallion", "Медальон лучника"),
            ("item_quaveto_class_archer_desc", "Own slot; archer's abilities for its own adrenaline.", "Свой слот, способности лучника за свой адреналин."),
            ("item_quaveto_class_mage", "Mage's Medallion", "Медальон мага"),
            ("item_quaveto_class_mage_desc", "Own slot; mage's spells for its own adrenaline.", "Свой слот, заклинания мага за свой адреналин."),
            ("item_quaveto_class_spearman", "Spearman's Medallion", "Медальон копьеносца"),
            ("item_quaveto_class_spearman_desc", "Own slot; spearman's abilities for its own adrenaline.", "Свой слот, способности копьеносца за свой адреналин."),
            ("item_quaveto_class_tank", "Shieldbearer's Medallion", "Медальон танка"),
            ("item_quaveto_class_tank_desc", "Own slot; tank's abilities for its own adrenaline.", "Свой слот, способности танка за свой адреналин."),
            ("quaveto_ab_riposte", "Riposte", "Контрудар"),
            ("quaveto_ab_riposte_desc", "A few seconds: every block is a parry, stronger with the amulet level.", "Несколько секунд любой блок — парирование, сильнее с уровнем амулета."),
            ("quaveto_ab_rapidreload", "Barrage", "Шквал"),
            ("quaveto_ab_rapidreload_desc", "A few seconds: no reload, no recoil; its bolts grow with the amulet level.", "Несколько секунд без перезарядки и отдачи; болты сильнее с уровнем амулета."),
            ("quaveto_ab_arrowfan", "Arrow Fan", "Веер стрел"),
            ("quaveto_ab_arrowfan_desc", "Next shot: a fan of arrows for the price of one.", "Следующий выстрел: веер стрел за одну."),
            ("quaveto_ab_aimedshot", "Aimed Shot", "Меткий выстрел"),
            ("quaveto_ab_aimedshot_desc", "Next fully drawn arrow: far more damage, flies straight, knockback.", "Следующая стрела с полным натяжением: урон намного больше, летит прямо, отбрасывает."),
            ("quaveto_ab_disengage", "Disengage", "Отскок с капканом"),
            ("quaveto_ab_disengage_desc", "Set a trap and leap back: the first enemy in it is held in place and hurt.", "Ставит капкан и отпрыгивает назад: первый враг в капкане обездвижен и ранен."),
            ("quaveto_ab_disengage_tt", "Caught in a snare.", "Попал в капкан."),
            ("enemy_quaveto_raisedarcher", "Raised archer", "Поднятый лучник"),
            ("quaveto_ab_frostnova", "Frost Nova", "Ледяная волна"),
            ("quaveto_ab_frostnova_desc", "Frost ring: damage and a deep slow.", "Кольцо мороза: урон и глубокое замедление."),
            ("quaveto_ab_meteor", "Meteor", "Метеор"),
            ("quaveto_ab_meteor_desc", "Meteor at the crosshair: blunt and fire.", "Метеор в прицел: дробящий урон и огонь."),
            ("quaveto_ab_eitrshield", "Eitr Shield", "Эйтровый щит"),
            ("quaveto_ab_eitrshield_desc", "An eitr shield absorbs damage.", "Щит эйтра поглощает урон."),
            ("quaveto_ab_longlunge", "Long Lunge", "Длинный выпад"),
            ("quaveto_ab_longlunge_desc", "Long-reach thrust, twice as hard, knockback.", "Дальний укол, вдвое сильнее, отбрасывает."),
            ("quaveto_ab_spearvolley", "Spear Volley", "Град копий"),
            ("quaveto_ab_spearvolley_desc", "Spears flying straight; yours stays in hand.", "Копья летят по прямой; ваше остаётся в руке."),
            ("quaveto_ab_polearmsweep", "Polearm Sweep", "Вихрь древка"),
            ("quaveto_ab_polearmsweep_desc", "Wide spin, throws far back.", "Широкий разворот, далеко отбрасывает."),
            ("quaveto_ab_shieldbash", "Crushing Blow", "Оглушающий удар"),
            ("quaveto_ab_shieldbash_desc", "Heavy blow: stagger and knockback.", "Тяжёлый удар: оглушает и отбрасывает."),
            ("quaveto_ab_taunt", "Taunt", "Провокация"),
            ("quaveto_ab_taunt_desc", "Enemies turn on you; you regain health.", "Враги переключаются на вас, вы лечитесь."),
            ("quaveto_ab_taunt_regen", "Regains {0} health every {1} s for {2} s.", "Восстанавливает {0} здоровья раз в {1} с в течение {2} с."),
            ("se_quaveto_taunted", "Taunted", "Спровоцирован"),
            ("quaveto_ab_shieldwall", "Shield Wall", "Стена щитов"),
            ("quaveto_ab_shieldwall_desc", "A few seconds: half physical damage, more armor, slower steps.", "Несколько секунд: ½ физического урона, больше брони, шаг медленнее."),
            ("quaveto_ab_armedarrow", "Your next arrow carries it.", "Его несёт следующая стрела."),
            ("msg_quaveto_ab_noammo", "No arrows in the quiver", "В колчане нет стрел"),
            ("msg_quaveto_ab_noenemies", "No enemies nearby", "Рядом нет врагов"),
            ("msg_quaveto_ab_ready", "{0} is already loaded", "«{0}» уже заряжен"),
            ("quaveto_ab_charge", "Adrenaline: up to {0}, never drains", "Адреналин: до {0}, не убывает"),
            ("quaveto_ab_regen", "Fills by itself: {0} a second; attacks give none", "Копится сам: {0} в секунду, атаки его не дают"),
            ("quaveto_ab_levelbonus", "Ability damage +{0}%", "Урон способностей +{0}%"),
            ("quaveto_ab_next", "Next: {0}, {1} level {2}", "Далее: {0}, {1} ур. {2}"),
            ("quaveto_ab_price", "{0} adr., {1} s", "{0} адр., {1} с"),
            ("quaveto_ab_price_charges", "{0} adr., {2} charges, {1} s each", "{0} адр., зарядов {2}, по {1} с"),
            ("quaveto_tier_meadows", "Meadows", "Луга"),
            ("quaveto_tier_bronze", "Bronze", "Бронза"),
            ("quaveto_tier_iron", "Iron", "Железо"),
            ("quaveto_tier_silver", "Silver", "Серебро"),
            ("quaveto_tier_blackmetal", "Black metal", "Чёрный металл"),
            ("quaveto_tier_mistlands", "Mistlands", "Туманные земли"),
            ("quaveto_tier_flametal", "Flametal", "Огнеметалл"),
            ("quaveto_tier_bloodgold", "Blood gold", "Кровавое золото"),
            ("msg_quaveto_ab_cooldown", "{0} is ready in {1} s", "«{0}» будет готово через {1} с"),
            ("msg_quaveto_ab_weapon", "{0} needs {1} in hand", "Для «{0}» нужно в руке: {1}"),
            ("msg_quaveto_ab_adrenaline", "{0} needs {1} adrenaline", "Для «{0}» нужно {1} адреналина")
        };

        /// <summary>
        /// Null before Bind, so the system counts as on until the configuration is read.
        /// </summary>
        internal static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }


        /// <summary>
        /// Same fallback: an unbound entry means the amulet uses its own slot.
        /// </summary>
        internal static bool OwnSlot
        {
            get { return _ownSlot == null || _ownSlot.Value; }
        }

        /// <summary>
        /// The tier limit also counts as on until bound; TierPenalty reads it.
        /// </summary>
        internal static bool TierLimitOn
        {
            get { return _tierLimit == null || _tierLimit.Value; }
        }

        /// <summary>
        /// Percent lost per tier above the amulet, clamped to 0..100, and 0 when the limit is off.
        /// With 12.5 and a weapon 6 tiers above, TierCut gives 1 − 0.125 × 6 = 0.25.
        /// </summary>
        internal static float TierPenalty
        {
            get { return TierLimitOn ? Mathf.Clamp(_tierPenalty?.Value ?? 12.5f, 0f, 100f) : 0f; }
        }


        /// <summary>Moves crossbowman amulets saved before the class started at the Meadows up by the old first tier, once per player.</summary>

        [HarmonyPatch(typeof(Player), "Load")]
        private static class CrossbowTierMovePatch
        {
            /// <summary>
            /// Marker in the player's custom data. It is written before the inventory is scanned,
            /// so the move runs at most once per player even when no amulet is found.
            /// </summary>
            private const string Flag = "quaveto_crossbowman_from_meadows";
            private const string Prefab = "QUAVETO_ClassCrossbowman";
            /// <summary>
            /// Added to the quality of each crossbowman amulet found. The result is clamped to
            /// 1..Tiers.Length (8), so quality 2 becomes 7 and quality 5 becomes 8.
            /// </summary>
            private const int OldFirstTier = 5;

            /// <summary>
            /// Runs after Player.Load for every loaded player, not only the local one.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance.m_customData == null || __instance.m_customData.ContainsKey(Flag))
                    return;
                __instance.m_customData[Flag] = "1";

                Inventory inv = __instance.GetInventory();
                if (inv == null)
                    return;
                int changed = 0;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    // Items are matched by the drop prefab's name, so an item without a drop
                    // prefab is left alone.
                    if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != Prefab)
                        continue;
                    item.m_quality = Mathf.Clamp(item.m_quality + OldFirstTier, 1, Tiers.Length);
                    changed++;
                }
                if (changed > 0)
                    Shared.Log.LogInfo(string.Format(
                        "QUAVETO: {0} crossbowman amulet(s) moved up {1} levels, the class now starts at the Meadows.",
                        changed, OldFirstTier));
            }
        }

        /// <summary>
        /// Charge bookkeeping for one ability: Count is how many charges are in use, and NextAt is
        /// the Time.time when the oldest of them returns.
        /// </summary>
        private sealed class SpentCharges
        {
            internal int Count;
            internal float NextAt;
        }

        /// <summary>Reads the ability keys for the local player.</summary>

        [HarmonyPatch(typeof(Player), "Update")]
        private static class InputPatch
        {
            /// <summary>
            /// Runs after every Player.Update. Only the local player counts, with the system on and
            /// at least one class built.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Enabled || Classes.Count == 0)
                    return;
                // && binds tighter than ||, so this returns when TakeInput reports false or when
                // the player is in build placement mode.
                if (TakeInput != null && !TakeInput(__instance) || __instance.InPlaceMode())
                    return;
                for (int slot = 0; slot < MaxSlots; slot++)
                {
                    // An unbound slot reads as KeyCode.None and is never pressed.
                    KeyCode key = Keys[slot] != null ? Keys[slot].Value : KeyCode.None;
                    if (key != KeyCode.None && ZInput.GetKeyDown(key, false))
                    {
                        // Only one ability fires per frame. The first pressed slot in order Z, B,
                        // N wins.
                        // In a beast's form the keys are its skills and its way out.
                        if (!BeastForm.Key(__instance, slot))
                            TryUse(__instance, slot);
                        // Returning here means a pressed key is consumed even when neither the
                        // beast form nor TryUse did anything with it.
                        return;
                    }
                }
            }
        }

        /// <summary>Adds the class description to a class amulet's tooltip.</summary>

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipPatch
        {
            // Appends the class block using the quality passed to the tooltip rather than
            // item.m_quality; items that are not class amulets keep their tooltip unchanged.
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
            {
                AbilityClass c = ClassOf(item);
                if (c != null)
                    __result = __result + Describe(c, qualityLevel);
            }
        }

        /// <summary>
        /// Self-fill rate for classes without a talent tree, clamped to 0..100, with 5 before
        /// binding. Describe shows it; it is not applied in this class.
        /// </summary>
        internal static float AdrenalinePerSecond
        {
            get { return Mathf.Clamp(_perSecond?.Value ?? 5f, 0f, 100f); }
        }


        /// <summary>Adrenaline a class's amulet holds, by the biome tier of its level</summary>

        internal static float MaxAdrenalineAt(int tier)
        {
            // The text is parsed once per setting value. Every tier gets a value: a missing or
            // unparsable part repeats the previous tier's value, and the first tier falls back to
            // 100.
            if (_maxByTier == null)
            {
                float[] values = new float[Tiers.Length];
                string[] parts = (_maxAdrenaline?.Value ?? string.Empty).Split(',');
                float carry = 100f;
                for (int i = 0; i < values.Length; i++)
                {
                    float v;
                    // Parsed with the invariant culture, so "120.5" works in any locale. Each
                    // value is clamped to 10..1000. "100, abc, 150" gives 100, 100, 150, 150, 150,
                    // 150, 150, 150.
                    if (i < parts.Length && float.TryParse(parts[i].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v))
                        carry = Mathf.Clamp(v, 10f, 1000f);
                    values[i] = carry;
                }
                _maxByTier = values;
            }
            // Out-of-range tiers are clamped, so -1 reads tier 0 and 20 reads the last tier.
            return _maxByTier[Mathf.Clamp(tier, 0, _maxByTier.Length - 1)];
        }

        internal static float AbilityCooldown
        {
            // Cooldown is never negative; 10 seconds before binding.
            get { return Mathf.Max(0f, _cooldown?.Value ?? 10f); }
        }

        internal static float UltimateCooldown
        {
            // Same for ultimates, with 40 seconds before binding.
            get { return Mathf.Max(0f, _ultimateCooldown?.Value ?? 40f); }
        }

        /// <summary>
        /// Capacity is the tier value for the amulet's level plus the class's gem talent reserve.
        /// Without a recognised amulet it is the first tier's value with no reserve.
        /// </summary>
        internal static float MaxAdrenalineOf(ItemDrop.ItemData amulet)
        {
            AbilityClass c = amulet != null ? ClassOf(amulet) : null;
            return MaxAdrenalineAt(c != null ? c.BiomeTier(amulet.m_quality) : 0)
                + (c != null ? Gems.TalentReserve(c.Id) : 0f);
        }

        /// <summary>
        /// Must run before Register: it creates the classes and abilities that Register later
        /// iterates, and it binds every entry they read.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Checked before any entry is bound, so it reflects the file as saved and not entries
            // this call adds.
            Retuning = Shared.HasSaved(config, "Abilities.Tank", "TauntRadius")
                && !Shared.HasSaved(config, "Abilities.Tank", "TauntHealSeconds");

            _enabled = ConfigCategories.BindConfig(config, "Abilities", "Enabled", true,
                "EN: When true, adds the eight class amulets and their abilities: swordsman, crossbowman, archer, spearman and tank "
                + "from the Meadows, the priest of Baldr and the necromancer from the Black Forest, the mage at the galdr table from the Mistlands. "
                + "An amulet has its own adrenaline and is upgraded biome by biome up to blood gold. Abilities work only with the class weapon in "
                + "hand. When false, the whole system is off: no recipes, no abilities, no HUD, and the game plays as without it "
                + "(amulets already made stay as inert items). Each part has its own switch too: OwnSlot, TierLimit, and Enabled in "
                + "each class section. The server value wins. "
                + "RU: Если true, добавляет восемь классовых амулетов и их способности: мечник, арбалетчик, лучник, копьеносец и танк "
                + "с Лугов, жрец Бальдра и некромант с Чёрного леса, маг на столе гальдров с Туманных земель. У амулета свой адреналин, "
                + "он улучшается по биомам до кровавого золота. Способности работают только с оружием класса в "
                + "руке. Если false, вся система выключена: нет рецептов, способностей и ячеек, игра идёт как без неё (уже сделанные "
                + "амулеты остаются бесполезными предметами). У каждой части есть и свой выключатель: OwnSlot, TierLimit и Enabled "
                + "в секции каждого класса. Решает сервер.",
                true, 1);

            _perSecond = ConfigCategories.BindConfig(config, "Abilities", "AdrenalinePerSecond", 5f,
                "EN: Adrenaline the amulet of a class without a talent tree gains every second by itself; hits, blocks and parries give it none (a "
                + "vanilla trinket worn beside it still fills from them). The classes with a tree have [Talents] AdrenalinePerSecond. "
                + "RU: Сколько адреналина амулет класса без древа талантов набирает сам каждую секунду; удары, блоки и парирования его не дают "
                + "(ванильный аксессуар рядом по-прежнему копит от них). У классов с древом — [Talents] AdrenalinePerSecond.",
                true, 2, new AcceptableValueRange<float>(0f, 100f));

            _maxAdrenaline = ConfigCategories.BindConfig(config, "Abilities", "MaxAdrenalineByTier", "100, 120, 140, 160, 180, 200, 220, 240",
                "EN: Adrenaline an amulet holds, by the biome tier of its level, comma-separated from the Meadows to blood gold (the mage's first level is the "
                + "Mistlands). It is the amulet's own: it never drains, only abilities spend it, and a vanilla trinket's burst does not touch it. Taking the amulet off empties it. "
                + "RU: Сколько адреналина вмещает амулет, по биому его уровня, через запятую от Лугов до кровавого золота "
                + "(первый уровень мага — Туманные земли). Это его собственный запас: не убывает, тратят его только способности, ванильный "
                + "аксессуар при срабатывании его не трогает. Если снять амулет — обнуляется.",
                true, 3);

            // Changing the text drops the parsed table; MaxAdrenalineAt rebuilds it on the next
            // read.
            _maxAdrenaline.SettingChanged += delegate { _maxByTier = null; };

            _cooldown = ConfigCategories.BindConfig(config, "Abilities", "Cooldown", 10f,
                "EN: Seconds before an amulet ability can be used again, the same for every class. Ultimates have UltimateCooldown. "
                + "RU: Через сколько секунд способность амулета можно применить снова, одинаково у всех классов. У ульт — UltimateCooldown.",
                true, 4, new AcceptableValueRange<float>(0f, 600f));

            _ultimateCooldown = ConfigCategories.BindConfig(config, "Abilities", "UltimateCooldown", 40f,
                "EN: Seconds before an ultimate can be used again: the third ability of a class without a talent tree, the ultimate of a talent tree. "
                + "RU: Через сколько секунд можно снова применить ульту: третью способность класса без древа талантов или ульту древа.",
                true, 5, new AcceptableValueRange<float>(0f, 600f));

            _ownSlot = ConfigCategories.BindConfig(config, "Abilities", "OwnSlot", true,
                "EN: When true, a class amulet has a slot of its own and is worn beside a vanilla trinket and a belt. When false, it goes into "
                + "the vanilla trinket slot like any trinket (and shows on the character). "
                + "RU: Если true, у классового амулета свой слот и он носится вместе с ванильным аксессуаром и поясом. Если false, "
                + "он занимает ванильный слот аксессуара, как любой тринкет (и виден на персонаже).",
                true, 8);

            _tierLimit = ConfigCategories.BindConfig(config, "Abilities", "TierLimit", true,
                "EN: When true, abilities hit with the weapon in hand (its quality counts) but lose TierPenalty percent for every "
                + "tier the weapon is above the amulet: a blood gold sword with a bronze amulet (6 tiers above) hits with 25%, with a "
                + "Meadows amulet (7 tiers above) with 12.5%. A weapon of the amulet's tier or below hits fully. When false, abilities "
                + "always hit with the weapon's full damage. "
                + "RU: Если true, способности бьют оружием в руке (его качество учитывается), но теряют TierPenalty процентов за "
                + "каждый тир, на который оружие выше амулета: меч из кровавого золота с бронзовым амулетом (на 6 тиров выше) бьёт на 25%, "
                + "с амулетом Лугов (на 7 тиров выше) — на 12,5%. Оружие тира амулета и ниже бьёт полностью. Если false, "
                + "способности всегда бьют полным уроном оружия.",
                true, 9);

            _tierPenalty = ConfigCategories.BindConfig(config, "Abilities", "TierPenalty", 12.5f,
                "EN: Percent of ability damage lost for each tier the weapon is above the amulet (TierLimit). 12.5 gives 75% less at 6 "
                + "tiers. "
                + "RU: Сколько процентов урона способности теряется за каждый тир, на который оружие выше амулета (TierLimit). "
                + "12.5 даёт на 75% меньше при разнице в 6 тиров.",
                true, 10, new AcceptableValueRange<float>(0f, 100f));

            _damagePerLevel = ConfigCategories.BindConfig(config, "Abilities", "DamagePerLevel", 15f,
                "EN: Percent more ability damage for every amulet level above the first: 15 gives +15% at level 2 and +105% at level 8. "
                + "Every damage of an ability grows (blows, blasts and their fire or frost, arrows, spears, spells, the eitr shield's "
                + "absorption); the tank's taunt healing and shield wall armor have their own per-level settings. A class can set its "
                + "own in its section (DamagePerLevel, FirstLevelDamage: the mage, whose amulet starts in the Mistlands, starts at +15%). 0 = no growth. "
                + "RU: На сколько процентов растёт урон способностей за каждый уровень амулета выше первого: 15 даёт +15% на 2-м "
                + "уровне и +105% на 8-м. Растёт весь урон способности (удары, взрывы и их огонь или мороз, стрелы, копья, заклинания, "
                + "поглощение щита эйтра); у лечения провокации и брони стены щитов танка свои настройки за уровень. Класс может "
                + "задать свои значения в своей секции (DamagePerLevel, FirstLevelDamage: у мага, чей амулет начинается в Туманных землях, "
                + "с +15%). 0 — без роста.",
                true, 11, new AcceptableValueRange<float>(0f, 200f));
            Shared.ForceOnce(_damagePerLevel, 15f, "2.0.67");

            // Config keys come out as "Tier" + index + id, for example Tier0Meadows or
            // Tier7BloodGold; Tiers[i] supplies the names in the description.
            string[] tierIds = { "Meadows", "Bronze", "Iron", "Silver", "BlackMetal", "Mistlands", "Flametal", "BloodGold" };
            for (int i = 0; i < TierCostEntries.Length; i++)
            {
                TierCostEntries[i] = ConfigCategories.BindConfig(config, "Abilities.Recipes", "Tier" + i + tierIds[i], DefaultTierCosts[i],
                    "EN: Materials of the " + Tiers[i].English + " tier of every class amulet, as Prefab:Amount pairs, comma separated. The first "
                    + "tier of a class makes the amulet; each next tier upgrades that amulet at its station, so the amulet itself is always needed. The "
                    + "crossbowman and the mage start at the Mistlands tier. "
                    + "RU: Материалы тира «" + Tiers[i].Russian + "» для всех классовых амулетов, парами Префаб:Количество через "
                    + "запятую. Первый тир класса создаёт амулет; каждый следующий улучшает этот амулет на своей станции, так что сам амулет "
                    + "нужен всегда. Арбалетчик и маг начинают с тира Туманных земель.",
                    true, i + 1);
                // Editing any tier's materials rebuilds the recipes right away, if the object
                // database is ready.
                TierCostEntries[i].SettingChanged += delegate { EnsureRecipes(); };
            }

            // One ability key per slot (Z, B, N), read in Player.Update.
            KeyCode[] defaults = { KeyCode.Z, KeyCode.B, KeyCode.N };
            // Key entries take orders 4, 5 and 6 in the Abilities section.
            for (int i = 0; i < MaxSlots; i++)
            {
                Keys[i] = ConfigCategories.BindConfig(config, "Abilities", "Key" + (i + 1), defaults[i],
                    "EN: Key of ability slot " + (i + 1) + ". Z, B and N are free in vanilla (X sits, C toggles walking; with "
                    + "debugmode on, Z flies and B builds for free). Each player's own setting. "
                    + "RU: Клавиша ячейки способности " + (i + 1) + ". Z, B и N в ванили свободны (X — сесть, C — шаг; "
                    + "в режиме debugmode Z — полёт, B — бесплатная стройка). Своя у каждого игрока.",
                    false, 4 + i);
            }

            AbilityHud.Bind(config);

            // Base bar: the first three Pool entries, with the third marked as the pool ultimate
            // further down. The later entries are reached only through the talent tree, which is
            // built from these same instances.
            var swordsman = new AbilityClass
            {
                Id = "Swordsman", Prefab = "QUAVETO_ClassSwordsman", Donor = "TrinketIronHealth",
                Weapons = new[] { Skills.SkillType.Swords },
                TalentWeapons = new[] { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Bows },
                FirstTier = 0, RefFirst = 1, DefaultReference = "35, 55, 75, 95, 115, 135, 170",
                ReferenceEn = "the vanilla one-handed swords' slash: bronze 35, iron 55, silver 75, black metal 95, Mistwalker 75 + 40 frost, Nidhogg 135, blood gold 170",
                ReferenceRu = "режущий урон ванильных одноручных мечей: бронза 35, железо 55, серебро 75, чёрный металл 95, Мистволкер 75 "
                    + "+ 40 мороза, Нидхёгг 135, кровавое золото 170",
                Color = SwordsmanColor
            };
            var thrust = new TripleThrust();
            var whirl = new BladeWhirl();
            var swRiposte = new Riposte();
            swordsman.Pool.Add(thrust); swordsman.Pool.Add(whirl); swordsman.Pool.Add(swRiposte);
            swordsman.Passive = new Berserk();
            var onslaught = new Onslaught();
            var disarming = new DisarmingStrike();
            var stunningArrow = new StunningArrow();
            var tsRage = new BerserkerRage();
            var bladeDance = new BladeDance();
            swordsman.Pool.Add(onslaught); swordsman.Pool.Add(disarming); swordsman.Pool.Add(stunningArrow); swordsman.Pool.Add(tsRage); swordsman.Pool.Add(bladeDance);
            // The tree gets the very objects added to the pool. The TreeUltimate check below
            // matches nodes to abilities by reference, so new instances here would break that
            // link.
            swordsman.Talents = SwordsmanTalents.Build(swordsman, thrust, whirl, swRiposte,
                onslaught, disarming, stunningArrow, tsRage, bladeDance);

            // Its reference list has eight values and RefFirst 0, where most classes give seven
            // values with RefFirst 1.
            var crossbowman = new AbilityClass
            {
                Id = "Crossbowman", Prefab = "QUAVETO_ClassCrossbowman", Donor = "TrinketSilverDamage",
                Weapons = new[] { Skills.SkillType.Crossbows },
                FirstTier = 0, RefFirst = 0, DefaultReference = "35, 75, 110, 145, 185, 200, 220, 264",
                ReferenceEn = "the crossbows' pierce: wooden 35, bronze 75, iron 110, silver 145, black metal 185 (QUAVETO), Arbalest 200, "
                    + "Ripper 220, blood gold 264",
                ReferenceRu = "колющий урон арбалетов: деревянный 35, бронзовый 75, железный 110, серебряный 145, чёрнометаллический 185 (QUAVETO), "
                    + "Арбалет 200, Потрошитель 220, кровавое золото 264",
                Color = CrossbowmanColor
            };
            var explosiveBolt = new ExplosiveBolt();
            var frostBolt = new FrostBolt();
            crossbowman.Pool.Add(explosiveBolt); crossbowman.Pool.Add(frostBolt); crossbowman.Pool.Add(new RapidReload());
            crossbowman.Passive = new Marksman();
            var fireRicochet = new FireRicochet();
            var coldCalculation = new ColdCalculation();
            var fireBomb = new FireBomb();
            var piercingBolt = new PiercingBolt();
            var fireBarrage = new FireBarrage();
            var iceBarrage = new IceBarrage();
            crossbowman.Pool.Add(fireRicochet); crossbowman.Pool.Add(coldCalculation); crossbowman.Pool.Add(fireBomb);
            crossbowman.Pool.Add(piercingBolt); crossbowman.Pool.Add(fireBarrage); crossbowman.Pool.Add(iceBarrage);

            // The third base ability, RapidReload, is created inline and not passed to the tree.
            crossbowman.Talents = CrossbowTalents.Build(crossbowman,
                explosiveBolt, frostBolt, fireRicochet, coldCalculation, fireBomb, piercingBolt, fireBarrage, iceBarrage);

            var archer = new AbilityClass
            {
                Id = "Archer", Prefab = "QUAVETO_ClassArcher", Donor = "TrinketBronzeStamina",
                Weapons = new[] { Skills.SkillType.Bows },
                FirstTier = 0, RefFirst = 1, DefaultReference = "32, 42, 52, 62, 77, 82, 110",
                ReferenceEn = "the vanilla bows' damage: Finewood 32, Huntsman 42, Draugr Fang 52, no Plains bow (62 between), Spinesnap 77, "
                    + "Ashlands bow 82, blood gold 110",
                ReferenceRu = "урон ванильных луков: Лук из мелкодревесины 32, Охотничий 42, Клык драугра 52, лука Равнин нет (62 между), "
                    + "Спайнснап 77, лук Пепельных земель 82, кровавое золото 110",
                Color = ArcherColor
            };
            var fan = new ArrowFan();
            var disengage = new Disengage();
            var aimed = new AimedShot();
            archer.Pool.Add(fan); archer.Pool.Add(disengage); archer.Pool.Add(aimed);
            archer.Passive = new ElementalArrows();
            var pinning = new PinningArrow();
            var odinsStorm = new OdinsStorm();
            var ullrsEye = new UllrsEye();
            archer.Pool.Add(pinning); archer.Pool.Add(odinsStorm); archer.Pool.Add(ullrsEye);

            archer.Talents = ArcherTalents.Build(archer, fan, aimed, disengage, pinning, odinsStorm, ullrsEye);

            // FirstTier 5 is the Mistlands entry of Tiers. Stations sets the galdr table levels
            // for its three amulet levels, to match the three reference values.
            // DefaultFirstLevelDamage gives it +15% at level 1.
            var mage = new AbilityClass
            {
                Id = "Mage", Prefab = "QUAVETO_ClassMage", Donor = "TrinketCarapaceEitr",
                Weapons = new[] { Skills.SkillType.ElementalMagic },
                FirstTier = 5, RefFirst = 5, DefaultFirstLevelDamage = 15f,
                Stations = new[] { (CraftingStations.GaldrTable, 1), (CraftingStations.GaldrTable, 2), (CraftingStations.GaldrTable, 3) },
                DefaultReference = "240, 280, 340",
                ReferenceEn = "about the vanilla staffs of their biome: Staff of Embers 240 at the Mistlands, 340 for the blood gold tier",
                ReferenceRu = "примерно как ванильные посохи своего биома: Посох углей 240 в Туманных землях, 340 на тире кровавого золота",
                Color = MageColor
            };
            var eitrShield = new EitrShield();
            mage.Pool.Add(new FrostNova()); mage.Pool.Add(new Meteor()); mage.Pool.Add(eitrShield);
            mage.Passive = new FallingMeteors();
            var fireBreath = new FireBreath();
            var iceShards = new IceShards();
            var frostBreath = new FrostBreath();
            var teleport = new Teleport();
            var servants = new RaiseServants();
            var legion = new HelLegion();
            mage.Pool.Add(fireBreath); mage.Pool.Add(iceShards); mage.Pool.Add(frostBreath);
            mage.Pool.Add(teleport); mage.Pool.Add(servants); mage.Pool.Add(legion);

            mage.Talents = MageTalents.Build(mage, fireBreath, iceShards, frostBreath, eitrShield, teleport, servants, legion);

            // No talent tree is built for this class, so the TreeUltimate test below sees whatever
            // Talents holds by default.
            var spearman = new AbilityClass
            {
                Id = "Spearman", Prefab = "QUAVETO_ClassSpearman", Donor = "TrinketBronzeHealth",
                Weapons = new[] { Skills.SkillType.Spears, Skills.SkillType.Polearms },
                FirstTier = 0, RefFirst = 1, DefaultReference = "35, 55, 75, 95, 115, 135, 170",
                ReferenceEn = "the vanilla spears' pierce: bronze 35, ancient bark 55, wolf fang 75, no Plains spear (95 between), carapace 115, "
                    + "Splitnir 135, blood gold 170",
                ReferenceRu = "колющий урон ванильных копий: бронза 35, древняя кора 55, волчий клык 75, копья Равнин нет (95 между), "
                    + "панцирь 115, Сплитнир 135, кровавое золото 170",
                Color = SpearmanColor
            };
            spearman.Pool.Add(new LongLunge()); spearman.Pool.Add(new SpearVolley()); spearman.Pool.Add(new PolearmSweep());
            spearman.Passive = new PoisonStrike();

            // No Weapons are set: with NeedsShield, HasWeapon accepts a shield in the left hand or
            // any weapon of a MeleeSkills type.
            var tank = new AbilityClass
            {
                Id = "Tank", Prefab = "QUAVETO_ClassTank", Donor = "TrinketBlackStamina", NeedsShield = true,
                FirstTier = 0, RefFirst = 1, DefaultReference = "35, 55, 75, 95, 115, 135, 170",
                ReferenceEn = "the vanilla one-handed maces' blunt by tier", ReferenceRu = "дробящий урон ванильных одноручных булав по тирам",
                Color = TankColor
            };
            var tauntAbility = new Taunt();
            var shieldBash = new ShieldBash();
            tank.Pool.Add(shieldBash); tank.Pool.Add(tauntAbility); tank.Pool.Add(new ShieldWall());
            tank.Passive = new Bulwark();
            var mirrorShield = new MirrorShield();
            var thunderRam = new ThunderRam();
            var battleCry = new BattleCry();
            var thrownShield = new ThrownShield();
            var unbreakableWall = new UnbreakableWall();
            var thunderWall = new ThunderWall();
            tank.Pool.Add(mirrorShield); tank.Pool.Add(thunderRam); tank.Pool.Add(battleCry);
            tank.Pool.Add(thrownShield); tank.Pool.Add(unbreakableWall); tank.Pool.Add(thunderWall);

            tank.Talents = TankTalents.Build(tank, tauntAbility, shieldBash, mirrorShield, thunderRam, battleCry, thrownShield, unbreakableWall, thunderWall);

            // TierPower is set here and for the necromancer and the beastmaster; TierPower() below
            // computes that power from the amulet's tier.
            var priest = new AbilityClass
            {
                Id = "Priest", Prefab = "QUAVETO_ClassPriest", Donor = "TrinketSilverResist",
                Weapons = new[] { Skills.SkillType.Clubs },
                FirstTier = 1, RefFirst = 1, TierPower = true, DefaultReference = "35, 55, 75, 95, 115, 135, 170",
                ReferenceEn = "the swords' and spears' tier damage: Black Forest 35, Swamp 55, Mountains 75, Plains 95, Mistlands 115, "
                    + "Ashlands 135, Deep North 170; it is the abilities' power at the amulet's tier",
                ReferenceRu = "уровень мечей и копий по тирам: Чёрный лес 35, Болото 55, Горы 75, Равнины 95, Туманные земли 115, "
                    + "Пепельные земли 135, Глубокий Север 170; это сила способностей на тире амулета",
                Color = PriestColor
            };
            priest.Pool.Add(new CircleOfEir()); priest.Pool.Add(new LightOfBaldr()); priest.Pool.Add(new ValkyrieShroud());
            priest.Passive = new AuraOfNobility();

            // The only class whose Enabled switch defaults to false.
            var necro = new AbilityClass
            {
                Id = "Necromancer", Prefab = "QUAVETO_ClassNecromancer", DefaultOn = false, Donor = "TrinketBlackDamageHealth",
                Weapons = new[] { Skills.SkillType.Knives },
                FirstTier = 1, RefFirst = 1, TierPower = true, DefaultReference = "35, 55, 75, 95, 115, 135, 170",
                ReferenceEn = "the swords' and spears' tier damage: Black Forest 35, Swamp 55, Mountains 75, Plains 95, Mistlands 115, "
                    + "Ashlands 135, Deep North 170; it is the abilities' power at the amulet's tier",
                ReferenceRu = "уровень мечей и копий по тирам: Чёрный лес 35, Болото 55, Горы 75, Равнины 95, Туманные земли 115, "
                    + "Пепельные земли 135, Глубокий Север 170; это сила способностей на тире амулета",
                Color = NecromancerColor
            };
            necro.Pool.Add(new RaiseBombers()); necro.Pool.Add(new Subjugation()); necro.Pool.Add(new RiftOfHelheim());
            necro.Passive = new SoulHarvest();

            var beast = new AbilityClass
            {
                Id = "Beastmaster", Prefab = "QUAVETO_ClassBeastmaster", Donor = "TrinketIronStamina",
                Weapons = new[] { Skills.SkillType.Bows, Skills.SkillType.Crossbows },
                FirstTier = 0, RefFirst = 1, TierPower = true,
                DefaultReference = "35, 55, 75, 95, 115, 135, 170",
                ReferenceEn = "the swords' and spears' tier damage: Black Forest 35, Swamp 55, Mountains 75, Plains 95, "
                    + "Mistlands 115, Ashlands 135, Deep North 170 (the Meadows take the first); it is the abilities' power "
                    + "at the amulet's tier",
                ReferenceRu = "уровень мечей и копий по тирам: Чёрный лес 35, Болото 55, Горы 75, Равнины 95, Туманные земли 115, "
                    + "Пепельные земли 135, Глубокий Север 170 (Луга берут первое); это сила способностей на тире амулета",
                Color = BeastmasterColor
            };
            var sleepArrow = new SleepArrow();
            var packHowl = new PackHowl();
            var wildHunt = new WildHunt();
            beast.Pool.Add(sleepArrow); beast.Pool.Add(packHowl); beast.Pool.Add(wildHunt);
            // Reserve abilities are bound and registered but never get OnBar or PoolUltimate, so
            // they stay off the bar.
            beast.Reserve.Add(new CallOfThePack());
            beast.Passive = new WildKinship();
            var sicEm = new SicEm();
            var huntingNet = new HuntingNet();
            var skadisHunt = new SkadisHunt();
            beast.Pool.Add(sicEm); beast.Pool.Add(huntingNet); beast.Pool.Add(skadisHunt);

            beast.Talents = BeastmasterTalents.Build(beast,
                packHowl, sleepArrow, sicEm, huntingNet, wildHunt, skadisHunt);

            // Cleared first, so a second Bind call rebuilds the list rather than adding to it.
            Classes.Clear();
            Classes.Add(swordsman); Classes.Add(crossbowman); Classes.Add(archer); Classes.Add(mage);
            Classes.Add(spearman); Classes.Add(tank); Classes.Add(priest); Classes.Add(necro); Classes.Add(beast);

            foreach (AbilityClass c in Classes)
            {
                // One running order counter per class section, passed by ref into every ability's
                // Bind, so the class entries and all ability entries are numbered in sequence.
                int order = 1;
                string section = "Abilities." + c.Id;
                c.Switch = ConfigCategories.BindConfig(config, section, "Enabled", c.DefaultOn,
                    "EN: When false, this class's amulet cannot be made and its abilities do not work (amulets already made stay, but give nothing). "
                    + "RU: Если false, амулет этого класса нельзя сделать и его способности не работают (уже сделанные амулеты остаются, но ничего не дают).",
                    true, order++);
                // Turning a class on or off rebuilds the recipes, so its amulet can or cannot be
                // crafted right away.
                c.Switch.SettingChanged += delegate { EnsureRecipes(); };
                // A value of 0 here means LevelBonus falls back to the general DamagePerLevel.
                c.DamagePerLevelEntry = ConfigCategories.BindConfig(config, section, "DamagePerLevel", 0f,
                    "EN: This class's own ability damage growth per amulet level above the first, in percent, like DamagePerLevel in [Abilities]; 0 uses that general value. "
                    + "RU: Свой рост урона способностей этого класса за каждый уровень амулета выше первого, в процентах, как DamagePerLevel в [Abilities]; 0 — берётся то общее значение.",
                    true, order++, new AcceptableValueRange<float>(0f, 200f));
                c.FirstLevelDamageEntry = ConfigCategories.BindConfig(config, section, "FirstLevelDamage", c.DefaultFirstLevelDamage,
                    "EN: Percent more ability damage already at amulet level 1; each level above adds DamagePerLevel. Default: 15 for the mage (his amulet starts in "
                    + "the Mistlands), 0 for the others. "
                    + "RU: На сколько процентов больше урон способностей уже на 1-м уровне амулета; каждый следующий уровень добавляет DamagePerLevel. По умолчанию: 15 у мага "
                    + "(его амулет начинается в Туманных землях), 0 у остальных.",
                    true, order++, new AcceptableValueRange<float>(0f, 1000f));
                c.Reference = ConfigCategories.BindConfig(config, section, "TierDamage", c.DefaultReference,
                    "EN: Damage of a typical weapon of the class at each tier, " + c.FirstTierName(false).ToLowerInvariant() + " to blood gold, comma separated. It tells a weapon's tier when its recipe has no Forge of Potential idol (modded weapons), "
                    + "and for the mage it is the spells' power at the staff's tier. Defaults: " + c.ReferenceEn + ". "
                    + "RU: Урон типичного оружия класса на каждом тире, от «" + c.FirstTierName(true) + "» до кровавого золота, через запятую. По нему определяется тир оружия, если в его рецепте нет идола Кузницы возможностей (оружие из модов), "
                    + "а для мага это сила заклинаний на тире посоха. По умолчанию: " + c.ReferenceRu + ".",
                    true, order++);

                // A saved crossbowman reference of exactly three values is replaced by the
                // eight-value default before anything reads it.
                if (c.Id == "Crossbowman") // a three-value reference is reset to the default
                {
                    float[] refParts = AbilityClass.Parse(c.Reference.Value);
                    if (refParts != null && refParts.Length == 3)
                        c.Reference.Value = c.DefaultReference;
                }

                if (c.Id == "Crossbowman")
                    Shared.Retune(c.Reference, "30, 45, 65, 95, 145, 200, 220, 264");
                // Marks each pool ability as on the bar. Only index 2 is the pool ultimate. An
                // ability is a tree ultimate when a node of kind Ult holds this very instance, and
                // a class without a tree gets false.
                for (int i = 0; i < c.Pool.Count; i++)
                {
                    Ability ab = c.Pool[i];
                    ab.Class = c;
                    ab.OnBar = true;
                    ab.PoolUltimate = i == 2;
                    ab.TreeUltimate = c.Talents != null && c.Talents.Nodes.Exists(
                        n => ReferenceEquals(n.Ability, ab) && n.Kind == TalentKind.Ult);
                    ab.Bind(config, section, ref order);
                }
                // Reserve abilities get their class and config entries, but none of the bar flags.
                foreach (Ability ab in c.Reserve)
                {
                    ab.Class = c;
                    ab.Bind(config, section, ref order);
                }
                // The passive binds its entries after the abilities, continuing the same order
                // counter.
                if (c.Passive != null)
                {
                    c.Passive.Class = c;
                    c.Passive.Bind(config, section, ref order);
                }
            }
            // Bound last, so switching the whole system also refreshes the recipes.
            _enabled.SettingChanged += delegate { EnsureRecipes(); };

            ClassTalents.Bind(config);
        }

        /// <summary>Registers the class amulets, their abilities and texts; once done, later calls only refresh the recipes.</summary>

        internal static void Register()
        {
            // Nothing can be created before Jotunn's prefab manager exists; a later call retries.
            if (PrefabManager.Instance == null)
                return;
            // After a full success, later calls only refresh the recipes.
            if (_registered)
            {
                EnsureRecipes();
                return;
            }
            try
            {
                foreach (AbilityClass c in Classes)
                {
                    foreach (Ability ab in c.Pool)
                    {
                        // Icons are loaded only while missing, so a repeated pass after a partial
                        // failure does not load them again.
                        if (ab.Icon == null)
                            ab.Icon = LoadIcon(ab.IconFile);
                        ab.Register();
                    }
                    foreach (Ability ab in c.Reserve)
                        ab.Register();
                    if (c.Passive != null && c.Passive.Icon == null)
                        c.Passive.Icon = LoadIcon(c.Passive.IconFile);
                }
                Shared.AddTexts(Texts);
                Shared.AddTexts(ClassTalents.Texts);
                ClassTalents.Register();
                foreach (AbilityClass c in Classes)
                {
                    if (c.Passive != null)
                        c.Passive.AddTexts();
                }

                // &= does not short-circuit, so every class is tried even after one fails.
                // _registered stays false until a pass where all succeed.
                bool ok = true;
                foreach (AbilityClass c in Classes)
                    ok &= RegisterClass(c);
                _registered = ok;
                // Runs even after a partial failure, so the amulets that did register get their
                // recipes.
                EnsureRecipes();
            }
            catch (Exception e)
            {
                // An exception leaves _registered false, so the next Register call starts the pass
                // again.
                Shared.Log.LogError("QUAVETO: class abilities failed. " + e);
            }
        }

        private static bool RegisterClass(AbilityClass c)
        {
            // A class with shared data is already registered.
            if (c.Shared != null)
                return true;
            // When SummonStaff.HasPrefabs reports false for the donor and Bronze, the class is
            // left for a later call and the pass counts as incomplete.
            if (!SummonStaff.HasPrefabs(c.Donor, "Bronze"))
                return false;

            var config = new ItemConfig
            {
                Name = c.NameToken,
                Description = c.NameToken + "_desc",
                CraftingStation = c.StationAt(1),
                RepairStation = c.StationAt(1),
                MinStationLevel = c.LevelAt(1)
            };
            config.AddRequirement("Bronze", 1, 0);

            // Jotunn clones the donor trinket prefab under the class prefab name, and the shared
            // data below belongs to that clone.
            var custom = new CustomItem(c.Prefab, c.Donor, config);
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
            if (shared == null)
                return false;

            shared.m_name = c.NameToken;
            shared.m_description = c.NameToken + "_desc";
            // The amulet keeps its own adrenaline: the donor's adrenaline and equip effect are cleared
            shared.m_maxAdrenaline = 0f;
            // Clearing these values means wearing the amulet gives neither the donor's vanilla
            // adrenaline burst nor its equip effect; the amulet's own charge lives in custom data
            // instead.
            shared.m_fullAdrenalineSE = null;
            shared.m_equipStatusEffect = null;
            shared.m_maxQuality = c.MaxQuality;
            c.Icons = new Sprite[c.MaxQuality];
            // Icons are looked up per level as amulet_<id>_<level>. A missing first icon makes the
            // item recolor the donor icon with the class color.
            for (int i = 1; i <= c.MaxQuality; ++i)
                c.Icons[i - 1] = LoadIcon("amulet_" + c.Id.ToLowerInvariant() + "_" + i);
            if (c.Icons[0] != null)
                shared.m_icons = new[] { c.Icons[0] };
            else
                StaffIcons.Apply(custom.ItemDrop, c.Color, c.Prefab);
            StaffIcons.RecolorModel(custom.ItemPrefab, c.Color, c.Prefab);

            // If Jotunn rejects the item, c.Shared stays null, so the next pass tries this class
            // again.
            if (!ItemManager.Instance.AddItem(custom))
            {
                Shared.Log.LogError("QUAVETO: failed to register " + c.Prefab);
                return false;
            }
            AbilityAmulet.AddUpgradeRecipes(c);
            // Set only after AddItem succeeded. The class cache is then emptied, because earlier
            // lookups may have stored null for items of this class.
            c.Shared = shared;
            ClassCache.Clear();
            Shared.Log.LogInfo("QUAVETO: class amulet registered as " + c.Prefab);
            return true;
        }

        /// <summary>Refreshes the amulet recipes once the object database holds its items.</summary>

        internal static void EnsureRecipes()
        {
            // A Wood prefab in the object database means its item list is loaded; before that the
            // refresh is skipped and a later call does it.
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab("Wood") == null)
                return;
            AbilityAmulet.EnsureRecipes(Enabled);
        }

        /// <summary>The class of the equipped amulet, or null</summary>

        internal static AbilityClass Equipped(Player player, out ItemDrop.ItemData item)
        {
            // Only the first equipped class amulet in inventory order counts. If its class is
            // switched off, null is returned, even when another equipped class amulet comes later.
            item = null;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null)
                return null;
            foreach (ItemDrop.ItemData candidate in inv.GetAllItems())
            {
                if (candidate == null || !candidate.m_equipped)
                    continue;
                AbilityClass c = ClassOf(candidate);
                if (c != null) // off means off: the amulet gives nothing
                {
                    if (!c.On)
                        return null;
                    item = candidate;
                    return c;
                }
            }
            return null;
        }

        internal static AbilityClass ClassOf(ItemDrop.ItemData item)
        {
            // Results are cached by shared data, including null for items that are not amulets, so
            // a repeat lookup of a weapon or any other item costs one dictionary read.
            if (item?.m_shared == null)
                return null;
            AbilityClass cached;
            if (ClassCache.TryGetValue(item.m_shared, out cached))
                return cached;

            AbilityClass found = null;
            foreach (AbilityClass c in Classes)
            {
                // First pass: the exact shared data registered for a class.
                if (c.Shared != null && item.m_shared == c.Shared)
                {
                    found = c;
                    break;
                }
            }
            if (found == null)
            {
                // Second pass: Shared.IsItem compared with the name token and prefab, for items
                // whose shared data is a different object.
                foreach (AbilityClass c in Classes)
                {
                    if (Shared.IsItem(item, c.NameToken, c.Prefab))
                    {
                        found = c;
                        break;
                    }
                }
            }

            // Cache only items with a prefab
            if (item.m_dropPrefab != null)
                ClassCache[item.m_shared] = found;
            // Items without a drop prefab are matched again on every call, since they are never
            // cached.
            return found;
        }

        /// <summary>Weapon matches the class right now. With NeedsShield, a shield or a melee weapon in hand will do.</summary>

        internal static bool HasWeapon(Player player, AbilityClass c)
        {
            // Uses the class's current weapon list WeaponsNow, not Weapons. A missing list, or a
            // weapon HeavyCrossbow.BlocksAbilities rejects, means no.
            if (player == null)
                return false;
            if (c.NeedsShield)
            {
                ItemDrop.ItemData shield = player.LeftItem;
                if (shield?.m_shared != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    return true;
                ItemDrop.ItemData current = player.GetCurrentWeapon();
                return current?.m_shared != null && Array.IndexOf(MeleeSkills, current.m_shared.m_skillType) >= 0;
            }
            ItemDrop.ItemData w = player.GetCurrentWeapon();
            Skills.SkillType[] need = c.WeaponsNow;
            return w?.m_shared != null && need != null && Array.IndexOf(need, w.m_shared.m_skillType) >= 0
                && !HeavyCrossbow.BlocksAbilities(w);
        }

        /// <summary>Tier of the equipped amulet, -1 if none.</summary>

        internal static int AmuletTier(Player player)
        {
            // The amulet's biome tier index, or -1 when no enabled class amulet is worn.
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            return c == null ? -1 : c.BiomeTier(item.m_quality);
        }

        /// <summary>The class's reference damage at the equipped amulet's tier, 0 if none.</summary>

        internal static float TierValue(Player player)
        {
            // 0 with no amulet; otherwise the class reference damage at the amulet's biome tier.
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            return c == null ? 0f : c.ReferenceForBiome(c.BiomeTier(item.m_quality));
        }

        /// <summary>Multiplier for damage the player deals (amulet abilities): below 1 when the weapon in the hand is a higher
        /// tier than the amulet. 1 when off, or no amulet, or the weapon is the amulet's tier or below.</summary>
        internal static float TierFactor(Player player, ItemDrop.ItemData weapon)
        {
            // Returns 1 without an amulet or a weapon, otherwise the TierCut between the weapon's
            // tier and the amulet's.
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            if (c == null || weapon == null)
                return 1f;
            return TierCut(WeaponTier(weapon, c), c.BiomeTier(item.m_quality));
        }

        /// <summary>Damage share left when the weapon's tier is above the amulet's: 1 at or below it, TierPenalty less for each tier above.</summary>

        internal static float TierCut(int weaponTier, int amuletTier)
        {
            // Example with penalty 12.5: weapon tier 7 over amulet tier 1 is 6 above, giving 0.25.
            // Nine above would give −0.125 and is floored at 0. A weapon at or below the amulet
            // gives 1.
            int above = weaponTier - amuletTier;
            return above <= 0 ? 1f : Mathf.Max(0f, 1f - TierPenalty / 100f * above);
        }

        internal static void ForgetWeaponTiers()
        {
            // Empties the weapon tier cache, so the next WeaponTier call works it out again from
            // recipe and damage.
            WeaponTiers.Clear();
        }

        internal static float LevelFactor(Player player)
        {
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            // Returns 1 with no enabled amulet.
            return c != null ? LevelFactor(c, item.m_quality) : 1f;
        }

        internal static float LevelFactor(AbilityClass c, int quality)
        {
            // A 45% bonus gives a multiplier of 1.45.
            return 1f + LevelBonus(c, quality) / 100f;
        }

        /// <summary>Percent more ability damage at this amulet level: the class's first level's share, then DamagePerLevel for each level above it</summary>

        internal static float LevelBonus(AbilityClass c, int quality)
        {
            // The class's own growth wins only when above 0; otherwise the general value is used,
            // or 15 before binding.
            float growth = c.DamagePerLevelEntry?.Value is float g && g > 0f ? g
                : _damagePerLevel?.Value ?? 15f;
            float first = c.FirstLevelDamageEntry?.Value ?? c.DefaultFirstLevelDamage;
            // Quality is clamped to 1..MaxQuality. With growth 15 and first 0, level 8 gives 0 +
            // 15 × 7 = 105%. The mage's default first 15 at level 3 gives 15 + 30 = 45%.
            return Mathf.Max(0f, first + Mathf.Max(0f, growth) * (Mathf.Clamp(quality, 1, c.MaxQuality) - 1));
        }

        /// <summary>Multiplier for the player's ability damage: weapon tier cut times amulet level bonus.</summary>

        internal static float AbilityFactor(Player player, ItemDrop.ItemData weapon)
        {
            // For example, a weapon two tiers above (0.75 at 12.5%) with a level 3 amulet (1.30)
            // gives 0.75 × 1.30 = 0.975.
            return TierFactor(player, weapon) * LevelFactor(player);
        }

        /// <summary>A weapon's tier: the Upgrader idol in its recipe, unless its damage puts it more than one tier higher.</summary>

        internal static int WeaponTier(ItemDrop.ItemData weapon, AbilityClass c)
        {
            if (weapon?.m_shared == null)
                return 0;
            // Cached by the weapon's shared data for as long as ForgetWeaponTiers is not called.
            if (WeaponTiers.TryGetValue(weapon.m_shared, out int cached))
                return cached;

            int byRecipe = -1;
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(weapon) : null;
            if (recipe?.m_resources != null)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    // A requirement whose prefab name is "Upgrader" followed by a digit gives that
                    // digit as the tier. "Upgrader3…" yields 3, and only one digit is read.
                    string prefab = req?.m_resItem ? req.m_resItem.gameObject.name : null;
                    if (prefab != null && prefab.StartsWith("Upgrader", StringComparison.Ordinal)
                        && prefab.Length > 8 && char.IsDigit(prefab[8]))
                    {
                        byRecipe = prefab[8] - '0';
                        break;
                    }
                }
            }

            // The weapon's damage from ArmorLevels.Unscaled is summed and turned into a tier by
            // the class reference through TierOfDamage.
            HitData.DamageTypes refd = ArmorLevels.Unscaled(weapon.m_shared);
            if (weapon.m_shared.m_skillType == Skills.SkillType.Crossbows)
                refd.m_spirit = 0f; // a crossbow's spirit does not count toward its tier
            int byDamage = c.TierOfDamage(CombatDamage(refd));

            // The recipe's idol decides unless damage puts the weapon more than one tier higher.
            // Recipe 2 with damage tier 3 stays 2; damage tier 4 gives 4. Without an idol the
            // damage tier is used.
            int tier = byRecipe < 0 || byDamage > byRecipe + 1 ? byDamage : byRecipe;
            WeaponTiers[weapon.m_shared] = tier;

            return tier;
        }

        /// <summary>Mage's spell power: the reference at the staff's tier, scaled by the staff's quality and biome, cut by tier and raised by amulet level. 0 without an amulet or a weapon.</summary>

        internal static float SpellPower(Player player)
        {
            // Returns 0 without an enabled amulet or a weapon in hand; it does not check that the
            // weapon belongs to the class.
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            if (c == null || weapon?.m_shared == null)
                return 0f;
            int tier = WeaponTier(weapon, c);
            // Starts from the class reference at the staff's own tier, times
            // ArmorLevels.WeaponBaseFactor of that tier.
            float power = c.ReferenceForBiome(tier) * ArmorLevels.WeaponBaseFactor(tier);
            float biome = BiomeGate.Factor(weapon);
            // Baseline is the staff's base damage under the biome factor. When the actual damage
            // (GetDamage, which includes quality) is higher, power grows by that ratio, and it
            // never shrinks below 1.
            float baseline = CombatDamage(weapon.m_shared.m_damages) * biome;
            if (baseline > 0.01f)
                power *= Mathf.Max(1f, CombatDamage(weapon.GetDamage()) / baseline);
            // The biome factor is applied again here, then the tier cut and the level factor. A
            // ratio of 1.2 with a 0.75 cut and a 1.3 level factor multiplies power by 1.17.
            return power * biome * TierCut(tier, c.BiomeTier(item.m_quality))
                * LevelFactor(c, item.m_quality);
        }


        /// <summary>Ability power at the amulet's tier, raised by amulet level; with the class weapon in hand it is scaled by the weapon's quality and cut when the weapon is two or more tiers below or any tier above the amulet. 0 without an amulet.</summary>

        internal static float TierPower(Player player)
        {
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            if (c == null)
                return 0f;
            int amuletIndex = c.BiomeTier(item.m_quality);
            // The base value depends only on the amulet: reference and base factor at its tier,
            // times the level factor. Without the class weapon in hand, this is the result.
            float value = c.ReferenceForBiome(amuletIndex) * ArmorLevels.WeaponBaseFactor(amuletIndex)
                * LevelFactor(c, item.m_quality);
            if (weapon?.m_shared == null || !HasWeapon(player, c))
                return value;
            // The same quality ratio as SpellPower: actual damage over biome-scaled base damage,
            // never below 1.
            float baseline = CombatDamage(weapon.m_shared.m_damages) * BiomeGate.Factor(weapon);
            if (baseline > 0.01f)
                value *= Mathf.Max(1f, CombatDamage(weapon.GetDamage()) / baseline);
            int weaponTier = WeaponTier(weapon, c);
            int below = amuletIndex - weaponTier;
            // A weapon two or more tiers below the amulet loses the penalty for each tier past the
            // first. Amulet 5 with weapon 2 is 3 below, so 1 − 0.125 × 2 = 0.75; one tier below
            // loses nothing.
            if (below >= 2)
                value *= Mathf.Max(0f, 1f - TierPenalty / 100f * (below - 1));
            // A weapon above the amulet gets the ordinary TierCut. A weapon below gets 1 from it,
            // so only one of the two cuts applies.
            return value * TierCut(weaponTier, amuletIndex);
        }

        /// <summary>Materials of a tier from its config entry, the default when it has none</summary>

        internal static (string Prefab, int Amount)[] TierCost(int tierIndex)
        {
            // An index outside the tier range gives an empty list.
            if (tierIndex < 0 || tierIndex >= TierCostEntries.Length)
                return new (string, int)[0];

            (string Prefab, int Amount)[] parsed = ParseCost(TierCostEntries[tierIndex]?.Value);
            // An entry that yields no valid pair falls back to the default text for that tier, so
            // a tier never ends up with no materials.
            return parsed.Length > 0 ? parsed : ParseCost(DefaultTierCosts[tierIndex]);
        }

        internal static (string Prefab, int Amount)[] ParseCost(string value)
        {
            List<(string, int)> result = new List<(string, int)>();
            // Each comma part must be exactly Prefab:Amount with a non-empty name and a positive
            // integer. "Iron:25, Bark:x, Stone:0, A:B:C" keeps only Iron 25, and "" gives an empty
            // array.
            foreach (string part in (value ?? "").Split(','))
            {
                string[] pair = part.Split(':');
                int amount;
                if (pair.Length == 2 && pair[0].Trim().Length > 0 && int.TryParse(pair[1].Trim(), out amount) && amount > 0)
                    result.Add((pair[0].Trim(), amount));
            }
            return result.ToArray();
        }

        /// <summary>Sum of all damage types</summary>

        internal static float CombatDamage(HitData.DamageTypes d)
        {
            // Only the nine fields listed are summed.
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce
                + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        internal static void AddCharge(Player player, float amount)
        {
            // Only for the local player and a positive amount; SetCharge clamps the result to the
            // amulet's capacity.
            if (player == null || player != Player.m_localPlayer || amount <= 0f)
                return;
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            if (c != null && item != null)
                SetCharge(item, Charge(item) + amount);
        }

        internal static float Charge(ItemDrop.ItemData amulet)
        {
            // SyncCharge first, so the value belongs to this amulet and not the previous one.
            SyncCharge(amulet);
            return amulet == null ? 0f : _charge;
        }

        private static void SetCharge(ItemDrop.ItemData amulet, float value)
        {
            if (amulet == null)
                return;
            SyncCharge(amulet);
            // Clamped to 0..capacity and stored with at most two decimals, so 37.456 is saved as
            // "37.46" while the in-memory value keeps every digit.
            _charge = Mathf.Clamp(value, 0f, MaxAdrenalineOf(amulet));
            if (_charge > 0f)
                amulet.m_customData[ChargeKey] = _charge.ToString("0.##", CultureInfo.InvariantCulture);
            else
                amulet.m_customData.Remove(ChargeKey);
        }

        private static void SyncCharge(ItemDrop.ItemData amulet)
        {
            // The same ItemData object keeps the in-memory value. A different object resets it and
            // reads its own saved text.
            if (ReferenceEquals(amulet, _chargeItem))
                return;
            _chargeItem = amulet;
            _charge = 0f;
            float saved;
            // A saved value is clamped to the current capacity, so lowering MaxAdrenalineByTier
            // trims it on the next read.
            if (amulet != null && amulet.m_customData.TryGetValue(ChargeKey, out string text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out saved))
                _charge = Mathf.Clamp(saved, 0f, MaxAdrenalineOf(amulet));
        }

        /// <summary>Taking an amulet off empties its adrenaline; for the local player it also stops melee abilities and disarms loaded bolts.</summary>

        internal static void OnTakenOff(Player player, ItemDrop.ItemData amulet)
        {
            // The charge is emptied for any player. Stopping melee and disarming bolts happen only
            // for the local player.
            SetCharge(amulet, 0f);
            if (player != Player.m_localPlayer)
                return;
            MeleeRunner.Stop();
            // Only Pool abilities that are ArmedBolt are disarmed; reserve abilities are not
            // visited.
            foreach (AbilityClass c in Classes)
                foreach (Ability ability in c.Pool)
                    (ability as ArmedBolt)?.Disarm(player);
        }

        internal static float CooldownLeft(Ability ability, int quality)
        {
            // With charges, the wait is 0 while any charge is left; otherwise it is the time until
            // NextAt. Without charges it is the time until ReadyAt, and 0 when the ability was
            // never used.
            if (ability.HasCharges)
                return ChargesLeft(ability, quality) > 0 ? 0f
                    : Spent.TryGetValue(ability, out SpentCharges s) ? Mathf.Max(0f, s.NextAt - Time.time) : 0f;
            float ready;
            return ReadyAt.TryGetValue(ability, out ready) ? Mathf.Max(0f, ready - Time.time) : 0f;
        }

        /// <summary>Charges the amulet level holds, the used ones coming back one period from their use</summary>

        internal static int ChargesLeft(Ability ability, int quality)
        {
            // Also updates the state: each period that has passed returns one charge. Calls from
            // CooldownLeft and Describe move the timer forward too.
            int total = ability.ChargesAt(quality);
            if (!ability.HasCharges || !Spent.TryGetValue(ability, out SpentCharges s))
                return total;
            // Charges return one period apart. With a 10 s cooldown, two used at t=0 give NextAt
            // 10. At t=25 the loop returns one (NextAt 20) and then the other (NextAt 30).
            while (s.Count > 0 && Time.time >= s.NextAt)
            {
                s.Count--;
                s.NextAt += ability.Cooldown;
            }
            // If the amulet level now allows fewer charges, the used count is capped so the result
            // never goes negative.
            s.Count = Mathf.Min(s.Count, total);
            return total - s.Count;
        }

        private static void StartCooldown(Ability ability, int quality)
        {
            // Without charges the cooldown simply restarts from now.
            if (!ability.HasCharges)
            {
                ReadyAt[ability] = Time.time + ability.Cooldown;
                return;
            }
            ChargesLeft(ability, quality); // first the charges that came back are given their place
            if (!Spent.TryGetValue(ability, out SpentCharges s))
                Spent[ability] = s = new SpentCharges();
            // A new timer starts only when no charge was in use; otherwise the running timer
            // continues. With two charges and 10 s: use at 0 and at 3, and they return at 10 and
            // 20.
            if (s.Count == 0)
                s.NextAt = Time.time + ability.Cooldown;
            s.Count++;
        }


        internal static string KeyLabel(int slot)
        {
            if (slot < 0 || slot >= MaxSlots)
                return "";
            KeyCode k = Keys[slot] != null ? Keys[slot].Value : KeyCode.None;
            // "Alpha1" becomes "1". The text is rebuilt only when the bound key changed since the
            // last call.
            if (LabelTexts[slot] == null || LabelKeys[slot] != k)
            {
                LabelKeys[slot] = k;
                LabelTexts[slot] = k == KeyCode.None ? "" : k.ToString().Replace("Alpha", "");
            }
            return LabelTexts[slot];
        }


        internal static void TryUse(Player player, int slot)
        {
            // When no enabled amulet is worn, c and item are null. SlotAbility then returns null
            // and the method stops before item is used.
            AbilityClass c = Equipped(player, out ItemDrop.ItemData item);
            Ability ability = SlotAbility(c, slot);
            // The empty-slot message is shown only for a class with a talent tree. A locked pool
            // slot is silent.
            if (ability == null)
            {
                // An empty slot of a talent tree: say what the key is for
                if (ClassTalents.IsOn(c))
                    player.Message(MessageHud.MessageType.Center, Format("$msg_quaveto_tal_empty",
                        KeyLabel(slot), ClassTalents.WindowKey?.Value.ToString() ?? "K"));
                return;
            }
            // Intercept comes before every check and cost. When it returns true, nothing is spent
            // and no cooldown starts.
            if (ability.Intercept(player))
                return;

            string name = Localize(ability.Name);
            // The checks run in order: cooldown, weapon, adrenaline, eitr, then Activate. Each
            // failure shows one centre message and spends nothing.
            float left = CooldownLeft(ability, item.m_quality);
            if (left > 0f)
            {
                player.Message(MessageHud.MessageType.Center,
                    Format("$msg_quaveto_ab_cooldown", name, Mathf.CeilToInt(left)));
                return;
            }
            if (!ability.WeaponReady(player, HasWeapon(player, c)))
            {
                player.Message(MessageHud.MessageType.Center, ability.WeaponMissing(c));
                return;
            }
            float charge = Charge(item);
            // A 0.01 tolerance lets 29.995 pay for a cost of 30; SetCharge then clamps the small
            // negative rest to 0.
            if (charge + 0.01f < ability.Cost)
            {
                player.Message(MessageHud.MessageType.Center,
                    Format("$msg_quaveto_ab_adrenaline", name, Mathf.CeilToInt(ability.Cost)));
                return;
            }
            float eitr = ability.EitrCost;
            if (eitr > 0f && !player.HaveEitr(eitr))
            {
                player.Message(MessageHud.MessageType.Center,
                    Format("$msg_quaveto_ab_eitr", name, Mathf.CeilToInt(eitr)));
                return;
            }
            // If Activate returns false, nothing is paid and no cooldown starts.
            if (!ability.Activate(player))
                return;

            // charge holds the value read above, so this subtracts the price from the charge, not
            // from zero.
            SetCharge(item, charge - ability.Cost);
            // Eitr is taken only after the ability fired.
            if (eitr > 0f)
                player.UseEitr(eitr);
            float healthCost = ability.HealthCostPercent;
            // The health price is a percent of current health, not of maximum: 10% at 200 health
            // costs 20.
            if (healthCost > 0f)
                player.UseHealth(player.GetHealth() * healthCost / 100f);
            // The cooldown starts last, only for an ability that actually fired.
            StartCooldown(ability, item.m_quality);
        }

        /// <summary>What a key does now: with a talent tree the ability on its slot, otherwise the class's unlocked pool abilities.</summary>

        internal static Ability SlotAbility(AbilityClass c, int slot)
        {
            // Returns null with no class or a slot outside 0..2.
            if (c == null || slot < 0 || slot >= MaxSlots)
                return null;
            if (ClassTalents.IsOn(c))
                return ClassTalents.SlotAbility(c, slot);
            // Without a tree, slot i is Pool[i] while i is below c.Unlocked, and null otherwise.
            return slot >= c.Unlocked ? null : c.Pool[slot];
        }

        internal static string Localize(string text)
        {
            // Before the localization instance exists, tokens are returned as they are.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        internal static string Format(string token, params object[] args)
        {
            try
            {
                // If the localized text and the arguments do not fit, the text is returned without
                // the arguments rather than throwing.
                return string.Format(Localize(token), args);
            }
            catch (FormatException)
            {
                return Localize(token);
            }
        }

        internal static Sprite LoadIcon(string file)
        {
            // Nothing is loaded without a graphics device, so a headless process gets null icons.
            if (string.IsNullOrEmpty(file) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;
            try
            {
                using (Stream stream = typeof(Abilities).Assembly.GetManifestResourceStream(
                    "QUAVETO.Icons." + file + ".png"))
                {
                    if (stream == null)
                    {
                        Shared.Log.LogWarning("QUAVETO: icon " + file + " is not in the DLL.");
                        return null;
                    }
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so it loops until the buffer
                    // is full or the stream ends.
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0)
                            break;
                        read += n;
                    }
                    // The 2×2 size is replaced by the image's own size when LoadImage succeeds;
                    // the texture has mipmaps.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "quaveto_" + file };
                    // "is true" also fails when the method was not found and Invoke was never
                    // called, so a missing LoadImage counts as not decodable.
                    if (!(LoadImage?.Invoke(null, new object[] { texture, data }) is true))
                    {
                        Shared.Log.LogWarning("QUAVETO: cannot decode icon " + file + ".");
                        return null;
                    }
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // The sprite covers the whole texture, with its pivot at the centre and 100
                    // pixels per unit.
                    var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = "quaveto_" + file;
                    return sprite;
                }
            }
            catch (Exception e)
            {
                Shared.Log.LogWarning("QUAVETO: icon " + file + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The class color callbacks are given as each class's Color for StaffIcons to recolor the
        /// icon and model. Each callback tints the pixel buffer through IconRecolor and ignores
        /// width and height.
        /// </summary>
        private static void SwordsmanColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.72f, 0.18f, 0.15f, 0.8f, 0.35f);
        }

        private static void CrossbowmanColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.30f, 0.50f, 0.70f, 0.9f, 0.4f);
            IconRecolor.Shift(px, 0.07f, 0.10f, 0.55f, 0.80f, 1.00f, 0.15f);
        }

        private static void ArcherColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.30f, 0.62f, 0.30f, 0.8f, 0.35f);
        }

        private static void MageColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.50f, 0.35f, 0.80f, 0.8f, 0.35f);
        }

        private static void SpearmanColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.75f, 0.50f, 0.25f, 0.8f, 0.35f);
        }

        private static void TankColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.40f, 0.50f, 0.65f, 0.8f, 0.35f);
        }

        private static void PriestColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.85f, 0.75f, 0.45f, 0.8f, 0.35f);
        }

        private static void NecromancerColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.35f, 0.50f, 0.32f, 0.8f, 0.35f);
        }

        private static void BeastmasterColor(float[] px, int width, int height)
        {
            IconRecolor.TintNeutrals(px, 0.55f, 0.36f, 0.20f, 0.8f, 0.35f);
        }

        private static string Describe(AbilityClass c, int quality)
        {
            // Quality is clamped to 1..MaxQuality, so an out-of-range tooltip level still names a
            // real tier.
            quality = Mathf.Clamp(quality, 1, c.MaxQuality);
            AbilityTier tier = c.TierAt(quality);
            var sb = new StringBuilder();
            sb.Append("\n\n<color=orange>").Append(Format("$quaveto_ab_tier",
                tier.LocalName, quality, c.MaxQuality)).Append("</color>");
            // The "no cut" line shows when the penalty is 0 or the amulet is at its last level.
            // Otherwise the limit line names this tier and the penalty.
            if (TierPenalty <= 0f || quality >= c.MaxQuality)
                sb.Append('\n').Append(Localize("$quaveto_ab_fullweapon"));
            else
                sb.Append('\n').Append(Format("$quaveto_ab_tierlimit", tier.LocalName,
                    TierPenalty.ToString("0.#", CultureInfo.InvariantCulture)));
            sb.Append('\n').Append(Format("$quaveto_ab_gear", Localize(c.GearToken)));
            // Capacity here is the tier value only, without the gem talent reserve that
            // MaxAdrenalineOf adds.
            sb.Append('\n').Append(Format("$quaveto_ab_charge", Mathf.RoundToInt(MaxAdrenalineAt(c.BiomeTier(quality)))));
            string perk = AmuletBonus.Describe(c, quality);
            if (perk.Length > 0)
                sb.Append('\n').Append(perk);
            float levelBonus = LevelBonus(c, quality);
            if (levelBonus > 0f)
                sb.Append('\n').Append(Format("$quaveto_ab_levelbonus", Mathf.RoundToInt(levelBonus)));
            // The next level's tier, station and station level are shown until the last level.
            if (quality < c.MaxQuality)
            {
                AbilityTier next = c.TierAt(quality + 1);
                sb.Append("\n<color=#999999>")
                  .Append(Format("$quaveto_ab_next", next.LocalName, Localize(AbilityTier.StationToken(c.StationAt(quality + 1))), c.LevelAt(quality + 1)))
                  .Append("</color>");
            }
            bool talents = ClassTalents.IsOn(c);
            // A class with a tree shows the tree window key and the tree's fill rate; the others
            // show the general AdrenalinePerSecond.
            if (talents)
                sb.Append("\n<color=#9fe39a>").Append(Format("$quaveto_tal_tooltip",
                    ClassTalents.WindowKey?.Value.ToString() ?? "K", Mathf.RoundToInt(ClassTalents.AdrenalinePerSecond))).Append("</color>");
            else
                sb.Append('\n').Append(Format("$quaveto_ab_regen", AdrenalinePerSecond.ToString("0.#", CultureInfo.InvariantCulture)));
            sb.Append("\n\n<color=orange>").Append(Localize("$quaveto_ab_title")).Append("</color>");
            for (int slot = 0; slot < MaxSlots; slot++)
            {
                // With a tree, slots are listed only when a local player exists; without one, the
                // unlocked pool slots are listed.
                Ability ability = talents && Player.m_localPlayer != null
                    ? SlotAbility(c, slot)
                    : !talents && slot < c.Unlocked ? c.Pool[slot] : null;
                if (ability == null)
                    continue;
                string key = KeyLabel(slot);
                sb.Append('\n');
                if (key.Length > 0)
                    sb.Append('[').Append(key).Append("] ");
                // Cost and cooldown are rounded up. When the level gives more than one charge, the
                // count is included and the cooldown applies to each charge.
                sb.Append("<b>").Append(Localize(ability.Name)).Append("</b>: ")
                  .Append(ability.ChargesAt(quality) > 1
                    ? Format("$quaveto_ab_price_charges", Mathf.CeilToInt(ability.Cost), Mathf.CeilToInt(ability.Cooldown), ability.ChargesAt(quality))
                    : Format("$quaveto_ab_price", Mathf.CeilToInt(ability.Cost), Mathf.CeilToInt(ability.Cooldown)));
                if (ability.EitrCost > 0f)
                    sb.Append(Format("$quaveto_ab_price_eitr", Mathf.CeilToInt(ability.EitrCost)));
                if (ability.HealthCostPercent > 0f)
                    sb.Append(Format("$quaveto_ab_price_health", Mathf.CeilToInt(ability.HealthCostPercent)));
                sb.Append("\n<size=85%>").Append(Localize(ability.Summary)).Append("</size>");
            }
            // The beastmaster also gets the local player's pack line when BeastPack returns any
            // text.
            if (c.Id == "Beastmaster" && Player.m_localPlayer != null)
            {
                string pack = BeastPack.Describe(Player.m_localPlayer);
                if (pack.Length > 0)
                    sb.Append("\n<size=85%>").Append(pack).Append("</size>");
            }
            // A class without a tree lists its passive here, with a closed note when
            // Levels.PassiveOpen is false.
            if (c.Passive != null && c.Passive.On && !talents) // with a tree the passive sits in it
            {
                sb.Append("\n\n<color=orange>").Append(Localize("$quaveto_ab_passive")).Append("</color>")
                  .Append("\n<b>").Append(Localize(c.Passive.Name)).Append("</b>")
                  .Append("\n<size=85%>").Append(Localize(c.Passive.Summary)).Append("</size>");
                if (!Levels.PassiveOpen(c.Passive))
                    sb.Append("\n<color=#ff8f7a>")
                      .Append(Format("$quaveto_ab_passive_closed", Levels.PassiveCost, Levels.WindowKey?.Value.ToString() ?? "Y"))
                      .Append("</color>");
                float boost = c.Passive.Boost;
                // The gem line shows only for a boost above 1.001; a boost of 1.25 reads +25%.
                if (boost > 1.001f)
                    sb.Append("\n<color=#9fe39a>").Append(Shared.IsRussian() ? "Уровень 2 от самоцвета: +" : "Level 2 from a gem: +")
                      .Append(Mathf.RoundToInt((boost - 1f) * 100f)).Append("%</color>");
            }
            return sb.ToString();
        }
    }
}
