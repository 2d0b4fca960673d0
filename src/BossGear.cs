/*
 * Adds six boss drops to the game as cloned Jotunn items, tunes them from BepInEx settings, and
 * hooks game methods with Harmony so the items behave as intended. Bind creates the settings and
 * reruns EnsureRecipes whenever most of them change. Register checks the donors, builds the Thorny
 * set effect and adds each item; EnsureRecipes (also run after ZNetScene.Awake) then writes stats
 * through Apply and turns each recipe into upgrade-only. AddDrops rolls each boss's items at a
 * kill. The hit patches pass state through statics: a venom hit is tagged on the attacker's side,
 * then decoded in RPC_Damage into _venom and its seconds, which StackPatch reads while the poison
 * is added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Boss drops from Bonemass and the Elder. Each boss may drop named,
    // upgrade-only weapons or set pieces. Crossbow/mace damage is split
    // between their normal impact type and poison, which stacks. The thorned
    // set has its own set bonus and sends damage back to attackers.
    internal static class BossGear
    {
        /// <summary>
        /// Config section shared by every setting bound in Bind.
        /// </summary>
        private const string Section = "BossGear";
        /// <summary>
        /// Compared with Plugin.GetPrefabName of the killed character in AddDrops, and stored in
        /// Gear.Boss.
        /// </summary>
        private const string Bonemass = "Bonemass";
        /// <summary>
        /// Prefab name of the Elder, used in the same comparisons as Bonemass.
        /// </summary>
        private const string Elder = "gd_king";
        /// <summary>
        /// Written into m_setName of each Thorned piece; KeepsArmor matches on it together with
        /// OwnNames.
        /// </summary>
        private const string SetName = "quaveto_thorned";

        // Hit types carried from the attacker's hit to the target's RPC_Damage.
        internal const HitData.HitType VenomTag = (HitData.HitType)211;
        /// <summary>
        /// Reflected hits carry this tag; ThornsPatch turns it back into PlayerHit on the receiving
        /// side so it is not reflected again.
        /// </summary>
        internal const HitData.HitType ThornsTag = (HitData.HitType)212;
        /// <summary>
        /// Decoded in VenomTakenPatch with the Gems poison timings instead of this class's own
        /// settings.
        /// </summary>
        internal const HitData.HitType GemVenomTag = (HitData.HitType)213;
        /// <summary>
        /// Decoded in VenomTakenPatch with Subjugation's poison seconds and no stacking beyond
        /// them.
        /// </summary>
        internal const HitData.HitType SubjugationTag = (HitData.HitType)216;
        /// <summary>
        /// Chooses which stats Apply writes for an item and whether AddItem gives it the Thorned
        /// set fields.
        /// </summary>
        private enum Role
        {
            Crossbow,
            Mace,
            Cape,
            Thorned
        }

        /// <summary>
        /// Harmony __state carried from ThornsPatch.Prefix to its Postfix within one RPC_Damage
        /// call; default (Watch false) makes the Postfix do nothing.
        /// </summary>
        private struct ThornState
        {
            /// <summary>
            /// True only when the target is the local player wearing the full set with the feature
            /// on.
            /// </summary>
            public bool Watch;
            /// <summary>
            /// Health read before the hit, so the Postfix can measure what the blow actually
            /// removed.
            /// </summary>
            public float Health;
        }

        /// <summary>
        /// One drop item. The fields up to Color are fixed in the table below; Chance is filled by
        /// Bind, and Shared, Item and ChopShare by AddItem.
        /// </summary>
        private sealed class Gear
        {
            /// <summary>
            /// Name of the new prefab; Bind strips the "QUAVETO_" prefix from it to build the
            /// chance key.
            /// </summary>
            public string Prefab;
            /// <summary>
            /// Vanilla prefab that is cloned; Register stops before adding anything if any donor is
            /// absent.
            /// </summary>
            public string Donor;
            /// <summary>
            /// Localization key: the item name is "$" + Token and the description "$" + Token +
            /// "_desc".
            /// </summary>
            public string Token;

            public string English;
            public string Russian;
            public string DescriptionEnglish;
            public string DescriptionRussian;
            public Role Role;
            /// <summary>
            /// Prefab name of the boss whose kill can drop this item.
            /// </summary>
            public string Boss;
            /// <summary>
            /// Used as both crafting and repair station in AddItem.
            /// </summary>
            public string Station;
            /// <summary>
            /// Minimum station level for the recipe.
            /// </summary>
            public int Level;
            /// <summary>
            /// Upgrader item added as a requirement with amount 1 and none per level; EnsureRecipes
            /// recognises it by the "Upgrader" prefix.
            /// </summary>
            public string Idol;
            /// <summary>
            /// Materials added with the same amount and per-level amount; EnsureRecipes later
            /// zeroes the base amount, so only the per-level cost stays.
            /// </summary>
            public (string Item, int Amount)[] Upgrade;
            /// <summary>
            /// Recolor callback handed to StaffIcons and RecolorArmorMaterial for the icon, model
            /// and armor textures.
            /// </summary>
            public Action<float[], int, int> Color;
            /// <summary>
            /// Hue for RecolorGlow; zero (the default, left on the cape and the Thorned pieces)
            /// skips the glow recolor.
            /// </summary>
            public float GlowHue;
            public ConfigEntry<float> Chance;
            /// <summary>
            /// The clone's shared data; Apply rewrites it and skips entries where it is null, as
            /// after a failed registration.
            /// </summary>
            public ItemDrop.ItemData.SharedData Shared;
            /// <summary>
            /// Prefab dropped by AddDrops and used to look up the recipe in EnsureRecipes; null
            /// means not registered.
            /// </summary>
            public GameObject Item;
            /// <summary>
            /// Donor chop divided by donor pierce, so Apply keeps the same chop-to-pierce
            /// proportion after replacing the damage.
            /// </summary>
            public float ChopShare;
        }

        /// <summary>
        /// Table order sets the order of the chance settings and of registration. Three items
        /// belong to Bonemass and three to the Elder; the three Thorned entries match the set size
        /// of 3 given in AddItem.
        /// </summary>
        private static readonly Gear[] Items =
        {
            new Gear
            {
                Prefab = "QUAVETO_CrossbowVenom",
                Donor = "CrossbowRipperNature",
                Token = "item_quaveto_crossbow_venom",
                Role = Role.Crossbow,
                Boss = Bonemass,
                English = "Venombearer",
                Russian = "Ядоносный",
                DescriptionEnglish = "Its string is soaked in the rot of the swamp. Every bolt carries a drop of venom.",
                DescriptionRussian = "Тетива пропитана болотной гнилью. Каждый болт несёт каплю яда.",
                Station = CraftingStations.Forge,
                Level = 2,
                Idol = "Upgrader2Weapon",
                Upgrade = new[] { ("Iron", 4), ("ElderBark", 4), ("Guck", 4) },
                Color = IconRecolor.VenomCrossbow,
                GlowHue = 0.22f
            },
            new Gear
            {
                Prefab = "QUAVETO_MaceVenom",
                Donor = "MaceSilver",
                Token = "item_quaveto_mace_venom",
                Role = Role.Mace,
                Boss = Bonemass,
                English = "Toxic",
                Russian = "Токсичный",
                DescriptionEnglish = "Bonemass's poison still seeps from its head.",
                DescriptionRussian = "С навершия всё ещё сочится яд Массы костей.",
                Station = CraftingStations.Forge,
                Level = 2,
                Idol = "Upgrader2Weapon",
                Upgrade = new[] { ("Iron", 8), ("ElderBark", 4), ("Guck", 4) },
                Color = IconRecolor.VenomMace,
                GlowHue = 0.30f
            },
            new Gear
            {
                Prefab = "QUAVETO_CapeVenom",
                Donor = "CapeWolf",
                Token = "item_quaveto_cape_venom",
                Role = Role.Cape,
                Boss = Bonemass,
                English = "Rotting Wolf",
                Russian = "Гниющий волк",
                DescriptionEnglish = "A wolf pelt left to rot in the swamp. Its stench keeps the venom away.",
                DescriptionRussian = "Волчья шкура, сгнившая в болоте. Её смрад отгоняет отраву.",
                Station = CraftingStations.Workbench,
                Level = 2,
                Idol = "Upgrader2Armor",
                Upgrade = new[] { ("Guck", 4), ("Iron", 2), ("WitheredBone", 2) },
                Color = IconRecolor.VenomCape
            },
            new Gear
            {
                Prefab = "QUAVETO_HelmetThorned",
                Donor = "HelmetRoot",
                Token = "item_quaveto_thorned_helm",
                Role = Role.Thorned,
                Boss = Elder,
                English = "Thorned Mask",
                Russian = "Шипастая маска",
                DescriptionEnglish = "Grey roots torn from the Elder, sharp as thorns.",
                DescriptionRussian = "Серые корни, вырванные у Древнего, острые, как шипы.",
                Station = CraftingStations.Workbench,
                Level = 2,
                Idol = "Upgrader1Armor",
                Upgrade = new[] { ("FineWood", 5), ("Bronze", 2), ("TrollHide", 2) },
                Color = IconRecolor.ThornGrey
            },
            new Gear
            {
                Prefab = "QUAVETO_ArmorThornedChest",
                Donor = "ArmorRootChest",
                Token = "item_quaveto_thorned_chest",
                Role = Role.Thorned,
                Boss = Elder,
                English = "Thorned Harness",
                Russian = "Шипастый нагрудник",
                DescriptionEnglish = "Grey roots torn from the Elder, sharp as thorns.",
                DescriptionRussian = "Серые корни, вырванные у Древнего, острые, как шипы.",
                Station = CraftingStations.Workbench,
                Level = 2,
                Idol = "Upgrader1Armor",
                Upgrade = new[] { ("FineWood", 5), ("Bronze", 2), ("TrollHide", 2) },
                Color = IconRecolor.ThornGrey
            },
            new Gear
            {
                Prefab = "QUAVETO_ArmorThornedLegs",
                Donor = "ArmorRootLegs",
                Token = "item_quaveto_thorned_legs",
                Role = Role.Thorned,
                Boss = Elder,
                English = "Thorned Leggings",
                Russian = "Шипастые поножи",
                DescriptionEnglish = "Grey roots torn from the Elder, sharp as thorns.",
                DescriptionRussian = "Серые корни, вырванные у Древнего, острые, как шипы.",
                Station = CraftingStations.Workbench,
                Level = 2,
                Idol = "Upgrader1Armor",
                Upgrade = new[] { ("FineWood", 5), ("Bronze", 2), ("TrollHide", 2) },
                Color = IconRecolor.ThornGrey
            }
        };

        /// <summary>
        /// Elapsed time of a status effect; StackPatch compares it with m_ttl to get the time left.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef =
            Shared.FieldRef<StatusEffect, float>("m_time");
        /// <summary>
        /// Poison damage still to be dealt by a running SE_Poison.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Poison, float> LeftRef =
            Shared.FieldRef<SE_Poison, float>("m_damageLeft");
        /// <summary>
        /// Damage each poison tick deals; StackPatch recomputes it after stacking.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Poison, float> PerHitRef =
            Shared.FieldRef<SE_Poison, float>("m_damagePerHit");
        /// <summary>
        /// m_name tokens of every item passed to AddItem; the requirement patch, KeepsArmor and
        /// LevelCap recognise the items by it.
        /// </summary>
        private static readonly HashSet<string> OwnNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Subset of OwnNames for the crossbow and the mace, the only items whose hits get
        /// VenomTag.
        /// </summary>
        private static readonly HashSet<string> VenomNames = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// All settings stay null until Bind runs; every reader falls back to the same default with
        /// ?? so the class works before binding.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _crossbowDamage;
        private static ConfigEntry<float> _maceDamage;
        private static ConfigEntry<float> _poisonPercent;
        private static ConfigEntry<float> _poisonSeconds;
        private static ConfigEntry<float> _poisonMaxSeconds;
        private static ConfigEntry<float> _capeArmor;
        private static ConfigEntry<float> _capeArmorPerLevel;
        private static ConfigEntry<int> _capeMaxLevel;
        private static ConfigEntry<float> _thornedArmor;
        private static ConfigEntry<float> _vanillaCrossbow;
        private static ConfigEntry<float> _vanillaMace;
        private static ConfigEntry<float> _vanillaThorned;
        private static ConfigEntry<float> _thornedSwords;
        private static ConfigEntry<float> _thornedStamina;
        private static ConfigEntry<float> _thornedReflect;
        /// <summary>
        /// The set effect created once by Register and shared by all three Thorned pieces.
        /// </summary>
        private static SE_Stats _thorny;
        /// <summary>
        /// Name hash of the set effect; zero until MakeThorny runs, and ThornsPatch treats zero as
        /// not ready.
        /// </summary>
        private static int _thornyHash;
        /// <summary>
        /// True once at least one item registered; gates EnsureRecipes and AddDrops and makes a
        /// later Register only refresh the recipes.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Set by VenomTakenPatch for the length of one RPC_Damage call and read by StackPatch; the
        /// Finalizer restores the previous values, so a nested call does not leak its state
        /// outward.
        /// </summary>
        private static bool _venom;
        /// <summary>
        /// Seconds one venom hit adds to the poison time.
        /// </summary>
        private static float _venomSeconds;
        /// <summary>
        /// Upper bound for the stacked poison time of the current hit.
        /// </summary>
        private static float _venomMax;

        internal static void Bind(ConfigFile config)
        {
            // Increments with each bound entry so the settings keep the order they are bound in.
            int order = 0;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, Bonemass may drop the crossbow Venombearer, the mace Toxic and the cape Rotting Wolf, "
                + "and the Elder the pieces of the Thorned set (set bonus Thorny), each with its own chance. "
                + "They cannot be crafted, only upgraded: materials at the station, the idol of their tier at the "
                + "Forge of Potential (iron for Bonemass's gear, bronze for the Elder's). False stops the drops "
                + "and the upgrades; items already found stay. The server value wins. "
                + "RU: Если true, с Массы костей может выпасть арбалет «Ядоносный», булава «Токсичный» и "
                + "плащ «Гниющий волк», а с Древнего — части Шипастого комплекта (бонус комплекта «Колючий»), "
                + "у каждой вещи свой шанс. Их нельзя скрафтить, только улучшить: материалы на станции, идол "
                + "их тира в Кузнице потенциала (железный для вещей Массы костей, бронзовый для вещей Древнего). "
                + "False отключает выпадение и улучшение; уже найденные вещи остаются. Решает сервер.",
                true, order++);

            // One chance setting per item, placed right after Enabled and before the damage
            // settings.
            foreach (Gear gear in Items)
            {
                // Example: QUAVETO_MaceVenom gives the key MaceVenomChancePercent.
                string key = gear.Prefab.Substring("QUAVETO_".Length) + "ChancePercent";
                // Any boss other than Bonemass gets the Elder's wording.
                string who = gear.Boss == Bonemass ? "Bonemass / Масса костей" : "the Elder / Древний";
                gear.Chance = ConfigCategories.BindConfig(config, Section, key, 25f,
                    "EN: Percent chance that " + who + " drops the " + gear.English + " at a kill, rolled once "
                    + "per kill after the boss loot is multiplied (always one piece). RU: Шанс в процентах, "
                    + "что " + who + " при убийстве роняет «" + gear.Russian + "»; бросается один раз за убийство "
                    + "после умножения добычи босса (всегда одна штука).",
                    true, order++, new AcceptableValueRange<float>(0f, 100f));
            }

            // Every range given here is enforced again by Mathf.Clamp where the value is read, so
            // an out-of-range file value cannot reach the stats.
            _crossbowDamage = ConfigCategories.BindConfig(config, Section, "VenomCrossbowDamage", 120.7f,
                "EN: Damage of the Venombearer crossbow before [Balance.Gear] WeaponBasePercentByTier (iron tier), "
                + "split into pierce and poison by PoisonPercent. Default 120.7: at the iron tier's 475% it is 573 "
                + "at level 1, halfway between the iron crossbow (95 x 475% = 451) and the silver one (183 x 380% = 695). "
                + "RU: Урон арбалета «Ядоносный» до процента тира [Balance.Gear] WeaponBasePercentByTier (тир железа), "
                + "делится на колющий и яд по PoisonPercent. По умолчанию 120,7: при 475% тира железа это 573 на 1-м "
                + "уровне — середина между железным арбалетом (95 x 475% = 451) и серебряным (183 x 380% = 695).",
                true, order++, new AcceptableValueRange<float>(1f, 500f));
            _maceDamage = ConfigCategories.BindConfig(config, Section, "VenomMaceDamage", 69.5f,
                "EN: Damage of the Toxic mace before [Balance.Gear] WeaponBasePercentByTier (iron tier), "
                + "split into blunt and poison by PoisonPercent. Default 69.5: at the iron tier's 475% it is 330 "
                + "at level 1, halfway between the iron mace (55 x 475% = 261) and Frostner (95 x 420% = 399). "
                + "RU: Урон булавы «Токсичный» до процента тира [Balance.Gear] WeaponBasePercentByTier (тир железа), "
                + "делится на дробящий и яд по PoisonPercent. По умолчанию 69,5: при 475% тира железа это 330 на "
                + "1-м уровне — середина между железной булавой (55 x 475% = 261) и Ледомором (95 x 420% = 399).",
                true, order++, new AcceptableValueRange<float>(1f, 500f));
            _poisonPercent = ConfigCategories.BindConfig(config, Section, "PoisonPercent", 25f,
                "EN: Share of the Venombearer crossbow's and the Toxic mace's damage dealt as poison, in percent; "
                + "the rest is pierce (crossbow) or blunt (mace). RU: Доля урона арбалета «Ядоносный» и булавы "
                + "«Токсичный», которая наносится ядом, в процентах; остальное — колющий (арбалет) или дробящий (булава).",
                true, order++, new AcceptableValueRange<float>(0f, 100f));
            // Not hooked to EnsureRecipes: VenomTakenPatch reads it at each incoming hit, so a
            // change applies to the next hit.
            _poisonSeconds = ConfigCategories.BindConfig(config, Section, "PoisonSeconds", 6f,
                "EN: Seconds the poison of one hit of the Venombearer or the Toxic lasts. A new hit adds its poison "
                + "to what is left and its seconds to the time left (up to PoisonMaxSeconds). RU: Сколько секунд действует "
                + "яд одного удара арбалета «Ядоносный» или булавы «Токсичный». Новый удар прибавляет свой яд к "
                + "оставшемуся и свои секунды к оставшемуся времени (не больше PoisonMaxSeconds).",
                true, order++, new AcceptableValueRange<float>(1f, 60f));
            // Also read per hit, through MaxSeconds, which never lets it drop below PoisonSeconds.
            _poisonMaxSeconds = ConfigCategories.BindConfig(config, Section, "PoisonMaxSeconds", 18f,
                "EN: The stacked poison never lasts longer than this; its damage still adds up. RU: Сложенный яд "
                + "не длится дольше этого; урон всё равно складывается.",
                true, order++, new AcceptableValueRange<float>(1f, 600f));
            _capeArmor = ConfigCategories.BindConfig(config, Section, "VenomCapeArmor", 5f,
                "EN: Armor of the Rotting Wolf cape at level 1 (capes keep their armor, the tier percents do not touch them). "
                + "RU: Броня плаща «Гниющий волк» на 1-м уровне (у плащей своя броня, проценты тиров её не меняют).",
                true, order++, new AcceptableValueRange<float>(0f, 200f));
            _capeArmorPerLevel = ConfigCategories.BindConfig(config, Section, "VenomCapeArmorPerLevel", 2f,
                "EN: Armor the Rotting Wolf cape gains per upgrade level. RU: Сколько брони плащ «Гниющий волк» получает за уровень улучшения.",
                true, order++, new AcceptableValueRange<float>(0f, 50f));
            _capeMaxLevel = ConfigCategories.BindConfig(config, Section, "VenomCapeMaxLevel", 4,
                "EN: Highest level of the Rotting Wolf cape, at the workbench and at the Forge of Potential alike "
                + "(in place of [ForgeOfPotential] MaxLevelByTier): 4 gives 5 + 3 x 2 = 11 armor, like the vanilla "
                + "capes' four levels. RU: Наибольший уровень плаща «Гниющий волк» — и на верстаке, и в Кузнице "
                + "потенциала (вместо [ForgeOfPotential] MaxLevelByTier): 4 дают 5 + 3 x 2 = 11 брони, как "
                + "четыре уровня ванильных плащей.",
                true, order++, new AcceptableValueRange<int>(1, 50));
            _thornedArmor = ConfigCategories.BindConfig(config, Section, "ThornedArmor", 35f,
                "EN: Armor of each Thorned piece at level 1, as it is (the tier percent ArmorBasePercentByTier does "
                + "not apply; the growth per level does, by the bronze tier). RU: Броня каждой Шипастой части на 1-м уровне "
                + "как есть (процент тира ArmorBasePercentByTier к ней не применяется; рост за уровень — по тиру бронзы).",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            _thornedSwords = ConfigCategories.BindConfig(config, Section, "ThornySwordsSkill", 15f,
                "EN: Swords skill added by the full Thorned set (Thorny). RU: Навык мечей от полного "
                + "Шипастого комплекта («Колючий»).",
                true, order++, new AcceptableValueRange<float>(0f, 100f));
            _thornedStamina = ConfigCategories.BindConfig(config, Section, "ThornyStaminaRegenPercent", 15f,
                "EN: Stamina regen added by Thorny, in percent. RU: Прибавка к восстановлению выносливости от "
                + "«Колючего», в процентах.",
                true, order++, new AcceptableValueRange<float>(0f, 200f));
            _thornedReflect = ConfigCategories.BindConfig(config, Section, "ThornyReflectPercent", 25f,
                "EN: Percent of the damage an enemy's hit actually takes from the wearer (after armor, block and resistances) "
                + "that goes back to the attacker as pierce, even at range. Poison and fire over time are not sent back, nor are "
                + "hits that were sent back themselves. RU: Сколько процентов урона, который удар врага на самом деле снял с "
                + "владельца (после брони, блока и сопротивлений), возвращается атакующему колющим уроном, даже издалека. "
                + "Яд и огонь со временем не возвращаются, как и уже возвращённые удары.",
                true, order++, new AcceptableValueRange<float>(0f, 200f));
            // Used instead of VenomCrossbowDamage only while GearScheme.Vanilla is true; the
            // per-level gain of 3 is fixed in Apply.
            _vanillaCrossbow = ConfigCategories.BindConfig(config, Section, "VanillaVenomCrossbowDamage", 145f,
                "EN: With [Difficulty] GearDamage = Vanilla: damage of the Venombearer crossbow in place of "
                + "VenomCrossbowDamage, split by PoisonPercent; 145 is halfway between the iron (130) and silver (160) crossbows; "
                + "+3 a level. RU: При [Difficulty] GearDamage = Vanilla: урон арбалета «Ядоносный» вместо VenomCrossbowDamage, "
                + "делится по PoisonPercent; 145 — середина между железным (130) и серебряным (160) арбалетами; +3 за уровень.",
                true, order++, new AcceptableValueRange<float>(1f, 500f));
            _vanillaMace = ConfigCategories.BindConfig(config, Section, "VanillaVenomMaceDamage", 75f,
                "EN: With [Difficulty] GearDamage = Vanilla: damage of the Toxic mace in place of VenomMaceDamage, split by PoisonPercent; "
                + "75 is halfway between the iron mace (55) and Frostner (95); +6 a level. RU: При [Difficulty] GearDamage = Vanilla: "
                + "урон булавы «Токсичный» вместо VenomMaceDamage, делится по PoisonPercent; 75 — середина между железной булавой (55) "
                + "и Ледомором (95); +6 за уровень.",
                true, order++, new AcceptableValueRange<float>(1f, 500f));
            _vanillaThorned = ConfigCategories.BindConfig(config, Section, "VanillaThornedArmor", 10f,
                "EN: With [Difficulty] GearDamage = Vanilla: armor of each Thorned piece at level 1 in place of ThornedArmor; "
                + "10 like the root armor it is made from. RU: При [Difficulty] GearDamage = Vanilla: броня каждой Шипастой части "
                + "на 1-м уровне вместо ThornedArmor; 10 — как у корневой брони, из которой она сделана.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));

            // Each hooked setting reruns EnsureRecipes, which calls Apply and refreshes the
            // recipes; the chance and poison-time settings are left out because they are read at
            // the moment of use.
            EventHandler changed = (_, __) => EnsureRecipes();
            _vanillaCrossbow.SettingChanged += changed;
            _vanillaMace.SettingChanged += changed;
            _vanillaThorned.SettingChanged += changed;
            _enabled.SettingChanged += changed;
            _crossbowDamage.SettingChanged += changed;
            _maceDamage.SettingChanged += changed;
            _poisonPercent.SettingChanged += changed;
            _capeArmor.SettingChanged += changed;
            _capeArmorPerLevel.SettingChanged += changed;
            _capeMaxLevel.SettingChanged += changed;
            _thornedArmor.SettingChanged += changed;
            _thornedSwords.SettingChanged += changed;
            _thornedStamina.SettingChanged += changed;
            _thornedReflect.SettingChanged += changed;
        }

        /// <summary>
        /// Treated as on until Bind has run.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Example: 25 gives 0.25, so a quarter of the crossbow's and the mace's damage is poison.
        /// </summary>
        private static float PoisonShare =>
            Mathf.Clamp01((_poisonPercent?.Value ?? 25f) / 100f);

        private static float Seconds =>
            Mathf.Clamp(_poisonSeconds?.Value ?? 6f, 1f, 60f);

        /// <summary>
        /// Example: PoisonSeconds 6 with PoisonMaxSeconds 3 gives 6, so one hit always lasts its
        /// full time.
        /// </summary>
        private static float MaxSeconds =>
            Mathf.Max(Seconds, Mathf.Clamp(_poisonMaxSeconds?.Value ?? 18f, 1f, 600f));

        /// <summary>
        /// The same 1 to 50 range as the setting, applied again for safety against edited values.
        /// </summary>
        private static int CapeMaxLevel =>
            Mathf.Clamp(_capeMaxLevel?.Value ?? 4, 1, 50);

        /// <summary>
        /// Can be called more than once: it does nothing without a PrefabManager, and after a
        /// successful registration it only reapplies stats and recipes.
        /// </summary>
        internal static void Register()
        {
            if (PrefabManager.Instance == null)
            {
                return;
            }

            if (_registered)
            {
                EnsureRecipes();
                return;
            }

            try
            {
                foreach (Gear gear in Items)
                {
                    // All donors are checked before any item is added, so a missing one leaves
                    // nothing half registered and _registered false.
                    if (PrefabManager.Instance.GetPrefab(gear.Donor) == null)
                    {
                        Shared.Log.LogWarning("QUAVETO: boss gear donor missing: " + gear.Donor);
                        return;
                    }
                }

                // Texts go in first; Apply later overwrites the Thorny tooltip with the configured
                // percent.
                Shared.AddTexts(Texts());

                // Built before the items, because AddItem assigns it as the Thorned set effect.
                _thorny = MakeThorny();
                int added = 0;
                foreach (Gear gear in Items)
                {
                    if (AddItem(gear))
                    {
                        added++;
                    }
                }

                // Stays false when every AddItem fails, which keeps drops and recipe changes off.
                _registered = added > 0;
                // Does nothing until ObjectDB exists; WorldRecipePatch repeats it once the world
                // scene wakes.
                EnsureRecipes();
                Shared.Log.LogInfo(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "QUAVETO: {0} boss gear items registered.", added));
            }
            catch (Exception e)
            {
                Shared.Log.LogError("QUAVETO: boss gear failed. " + e);
            }
        }

        /// <summary>
        /// Clones the donor into a new item and records its shared data and prefab in the Gear
        /// entry. Returns false without registering when the clone has no item data or when
        /// ItemManager rejects it.
        /// </summary>
        private static bool AddItem(Gear gear)
        {
            ItemConfig config = new ItemConfig
            {
                Name = "$" + gear.Token,
                Description = "$" + gear.Token + "_desc",
                CraftingStation = gear.Station,
                RepairStation = gear.Station,
                MinStationLevel = gear.Level
            };
            // Each material is given with the same base and per-level amount, e.g. ("Iron", 8) as
            // 8 and 8; EnsureRecipes later sets the base to 0.
            foreach ((string item, int amount) in gear.Upgrade)
            {
                config.AddRequirement(item, amount, amount);
            }
            // One idol per upgrade and nothing extra per level.
            config.AddRequirement(gear.Idol, 1, 0);

            CustomItem custom = new CustomItem(gear.Prefab, gear.Donor, config);
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
            if (shared == null)
            {
                return false;
            }

            // Example: a donor with 100 pierce and 20 chop gives ChopShare 0.2, so a crossbow with
            // 90 pierce gets 18 chop in Apply. A donor without pierce gives 0.
            ItemDrop.ItemData.SharedData donorShared =
                PrefabManager.Instance.GetPrefab(gear.Donor)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            gear.ChopShare = donorShared != null && donorShared.m_damages.m_pierce > 0f
                ? donorShared.m_damages.m_chop / donorShared.m_damages.m_pierce
                : 0f;

            // Both name and description are set on the shared data as well as in the config, since
            // OwnNames and VenomNames key on m_name.
            shared.m_name = "$" + gear.Token;
            shared.m_description = "$" + gear.Token + "_desc";
            // Any on-hit status effect inherited from the donor is dropped; the poison comes only
            // from the m_poison damage Apply writes.
            shared.m_attackStatusEffect = null;
            // All three Thorned pieces carry the same set name and the same effect, so wearing all
            // three grants Thorny.
            if (gear.Role == Role.Thorned)
            {
                shared.m_setName = SetName;
                shared.m_setSize = 3;
                shared.m_setStatusEffect = _thorny;
            }

            gear.Shared = shared;
            gear.Item = custom.ItemPrefab;
            // Names are recorded before ItemManager.AddItem, so the patches know the item as soon
            // as it exists.
            OwnNames.Add(shared.m_name);
            if (gear.Role == Role.Crossbow || gear.Role == Role.Mace)
            {
                VenomNames.Add(shared.m_name);
            }

            // Icon, model, armor material and, when a hue is set, glow are recolored before the
            // item is handed to ItemManager.
            StaffIcons.Apply(custom.ItemDrop, gear.Color, gear.Prefab);
            StaffIcons.RecolorModel(custom.ItemPrefab, gear.Color, gear.Prefab);
            RecolorArmorMaterial(shared, gear.Color, gear.Prefab);
            if (gear.GlowHue > 0f)
            {
                RecolorGlow(custom.ItemPrefab, gear.GlowHue, gear.Prefab);
            }

            if (!ItemManager.Instance.AddItem(custom))
            {
                Shared.Log.LogError("QUAVETO: failed to register " + gear.Prefab);
                // Clearing these makes Apply, EnsureRecipes and AddDrops skip the item.
                gear.Shared = null;
                gear.Item = null;
                return false;
            }

            // The set effect borrows the first icon of the first Thorned piece registered, and
            // keeps it for later pieces.
            if (gear.Role == Role.Thorned && _thorny != null
                && _thorny.m_icon == null && shared.m_icons != null && shared.m_icons.Length > 0)
            {
                _thorny.m_icon = shared.m_icons[0];
            }

            return true;
        }

        /// <summary>
        /// Overwrites the stats of every registered item from the current settings, replacing the
        /// donor's values; safe to run again after each setting change.
        /// </summary>
        private static void Apply()
        {
            float share = PoisonShare;
            foreach (Gear gear in Items)
            {
                ItemDrop.ItemData.SharedData shared = gear.Shared;
                if (shared == null)
                {
                    continue;
                }

                switch (gear.Role)
                {
                    case Role.Crossbow:
                    {
                        // Example: 120.7 with a 0.25 share gives 90.525 pierce and 30.175 poison
                        // at level 1, and each level adds 2.25 pierce and 0.75 poison.
                        float damage = Mathf.Clamp(GearScheme.Vanilla ? (_vanillaCrossbow?.Value ?? 145f)
                            : (_crossbowDamage?.Value ?? 120.7f), 1f, 500f);
                        float pierce = damage * (1f - share);
                        shared.m_damages = new HitData.DamageTypes
                        {
                            m_pierce = pierce,
                            m_poison = damage * share,
                            m_chop = pierce * gear.ChopShare
                        };
                        shared.m_damagesPerLevel = new HitData.DamageTypes
                        {
                            m_pierce = 3f * (1f - share),
                            m_poison = 3f * share
                        };
                        break;
                    }
                    case Role.Mace:
                    {
                        // Example: 69.5 with a 0.25 share gives 52.125 blunt and 17.375 poison;
                        // each level adds 4.5 blunt and 1.5 poison.
                        float damage = Mathf.Clamp(GearScheme.Vanilla ? (_vanillaMace?.Value ?? 75f)
                            : (_maceDamage?.Value ?? 69.5f), 1f, 500f);
                        shared.m_damages = new HitData.DamageTypes
                        {
                            m_blunt = damage * (1f - share),
                            m_poison = damage * share
                        };
                        shared.m_damagesPerLevel = new HitData.DamageTypes
                        {
                            m_blunt = 6f * (1f - share),
                            m_poison = 6f * share
                        };
                        break;
                    }
                    case Role.Cape:
                        // Cape armor is written as is, without any tier percent; the cap on levels
                        // comes from CapeMaxLevel.
                        shared.m_armor = Mathf.Max(0f, _capeArmor?.Value ?? 5f);
                        shared.m_armorPerLevel = Mathf.Max(0f, _capeArmorPerLevel?.Value ?? 2f);
                        shared.m_maxQuality = CapeMaxLevel;
                        // The list is replaced, so the cape ends up with poison resistance and
                        // none of the donor's other modifiers.
                        shared.m_damageModifiers = new List<HitData.DamageModPair>
                        {
                            new HitData.DamageModPair
                            {
                                m_type = HitData.DamageType.Poison,
                                m_modifier = HitData.DamageModifier.Resistant
                            }
                        };
                        break;
                    case Role.Thorned:
                        // The Vanilla scheme chooses the vanilla armor setting instead of
                        // ThornedArmor.
                        shared.m_armor = Mathf.Max(0f,
                            GearScheme.Vanilla ? (_vanillaThorned?.Value ?? 10f) : (_thornedArmor?.Value ?? 35f));
                        // An empty list removes whatever damage modifiers the donor pieces had.
                        shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        break;
                }
            }

            if (_thorny != null)
            {
                // The effect's defaults from MakeThorny are overwritten here on every run.
                _thorny.m_skillLevelModifier = Mathf.Clamp(_thornedSwords?.Value ?? 15f, 0f, 100f);
                // Example: 15 percent gives a multiplier of 1.15.
                _thorny.m_staminaRegenMultiplier =
                    1f + Mathf.Clamp(_thornedStamina?.Value ?? 15f, 0f, 200f) / 100f;
                // Example: 25 shows as "25" and 12.5 as "12.5" in the tooltip.
                string reflect = Whole(Mathf.Clamp(_thornedReflect?.Value ?? 25f, 0f, 200f));
                Shared.AddText("se_quaveto_thorny_tt",
                    reflect + "% of the damage an enemy deals to you goes back to it as pierce.",
                    reflect + "% урона, который враг наносит вам, возвращается ему колющим уроном.");
            }
        }

        /// <summary>
        /// Rewrites stats and recipes; needs ObjectDB and a successful registration, and otherwise
        /// returns without change. Called from Register, from setting changes and after
        /// ZNetScene.Awake.
        /// </summary>
        internal static void EnsureRecipes()
        {
            if (ObjectDB.instance == null || !_registered)
            {
                return;
            }

            Apply();
            foreach (Gear gear in Items)
            {
                // Items that failed to register, or whose recipe is not in ObjectDB, are skipped.
                Recipe recipe = gear.Item != null
                    ? ObjectDB.instance.GetRecipe(gear.Item.GetComponent<ItemDrop>()?.m_itemData)
                    : null;
                if (recipe == null)
                {
                    continue;
                }

                // Turning Enabled off disables the recipe, so neither upgrade nor repair by recipe
                // is offered; items already owned are kept.
                recipe.m_enabled = Enabled;
                recipe.m_noCraftOnlyUpgrade = true;
                foreach (Piece.Requirement requirement in recipe.m_resources ?? new Piece.Requirement[0])
                {
                    if (requirement?.m_resItem == null)
                    {
                        continue;
                    }
                    // Only the idol starts with "Upgrader"; it costs one per upgrade with nothing
                    // added per level.
                    if (requirement.m_resItem.name.StartsWith("Upgrader", StringComparison.Ordinal))
                    {
                        requirement.m_upgraderResource = true;
                        requirement.m_amount = 1;
                        requirement.m_amountPerLevel = 0;
                    }
                    else
                    {
                        // With the base amount at 0, only the per-level amounts set in AddItem
                        // remain as the material cost.
                        requirement.m_amount = 0;
                    }
                }
            }

            // The Contains check keeps repeated calls from adding the effect twice.
            if (_thorny != null && ObjectDB.instance.m_StatusEffects != null
                && !ObjectDB.instance.m_StatusEffects.Contains(_thorny))
            {
                ObjectDB.instance.m_StatusEffects.Add(_thorny);
            }

            ArmorLevels.Apply();
        }

        /// <summary>
        /// Matches by name token, so any item sharing the crossbow's or mace's m_name counts.
        /// </summary>
        internal static bool IsVenomWeapon(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null && VenomNames.Contains(shared.m_name);
        }

        /// <summary>
        /// Both the set name and an own name must match, so a foreign item reusing the set name
        /// does not pass.
        /// </summary>
        internal static bool KeepsArmor(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null && shared.m_setName == SetName && OwnNames.Contains(shared.m_name);
        }

        /// <summary>
        /// Returns the cape's configured level cap for own items of type Shoulder, and 0 for every
        /// other recipe or a null one.
        /// </summary>
        internal static int LevelCap(Recipe recipe)
        {
            ItemDrop.ItemData.SharedData shared = recipe != null && recipe.m_item != null
                ? recipe.m_item.m_itemData?.m_shared : null;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
                   && OwnNames.Contains(shared.m_name)
                ? CapeMaxLevel
                : 0;
        }

        /// <summary>
        /// Appends to the boss's drop list. Each of the killed boss's items gets its own roll, so
        /// one kill can add none, some or all three.
        /// </summary>
        internal static void AddDrops(Character character,
            List<KeyValuePair<GameObject, int>> result)
        {
            if (!Enabled || !_registered || character == null || result == null)
            {
                return;
            }

            // The boss is recognised by prefab name, not by any boss flag.
            string killed = Plugin.GetPrefabName(character.gameObject);
            if (killed != Bonemass && killed != Elder)
            {
                return;
            }

            foreach (Gear gear in Items)
            {
                if (gear.Item == null || gear.Boss != killed)
                {
                    continue;
                }

                float chance = Mathf.Clamp(gear.Chance?.Value ?? 25f, 0f, 100f);
                // Example: chance 25 passes when the random value is below 0.25, about one kill in
                // four; chance 0 never passes.
                if (UnityEngine.Random.value * 100f < chance)
                {
                    // Always exactly one piece, whatever quantities the rest of the list holds.
                    result.Add(new KeyValuePair<GameObject, int>(gear.Item, 1));
                }
            }
        }

        /// <summary>
        /// Builds the Thorny set effect: a Swords skill bonus, a stamina regen multiplier and
        /// pierce resistance. Health and eitr multipliers stay at 1, so they change nothing. Apply
        /// later sets the skill and stamina values from the settings.
        /// </summary>
        private static SE_Stats MakeThorny()
        {
            SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = "SE_QUAVETO_Thorny";
            status.m_name = "$se_quaveto_thorny";
            status.m_tooltip = "$se_quaveto_thorny_tt";
            status.m_skillLevel = Skills.SkillType.Swords;
            status.m_skillLevelModifier = 15f;
            status.m_healthRegenMultiplier = 1f;
            status.m_staminaRegenMultiplier = 1.15f;
            status.m_eitrRegenMultiplier = 1f;
            status.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant }
            };
            // Stored for ThornsPatch, which checks the player's status effects by this hash.
            _thornyHash = status.NameHash();
            return status;
        }

        // A recolored copy of the armor material is what makes the armor take the colour.
        internal static void RecolorArmorMaterial(ItemDrop.ItemData.SharedData shared,
            Action<float[], int, int> recolor, string label)
        {
            Material material = shared.m_armorMaterial;
            // Skipped without a graphics device, where textures cannot be read or changed.
            if (material == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            // A copy is edited, so the donor's own material keeps its look.
            Material copy = new Material(material) { name = material.name + "_" + label };
            foreach (string property in new[] { "_ChestTex", "_LegsTex", "_MainTex" })
            {
                Texture texture = copy.HasProperty(property) ? copy.GetTexture(property) : null;
                // Each texture slot the material has is recolored separately, with the slot name
                // appended to the label.
                Texture2D recolored = texture != null ? StaffIcons.RecolorTexture(texture, recolor, label + property) : null;
                if (recolored != null)
                {
                    copy.SetTexture(property, recolored);
                }
            }

            shared.m_armorMaterial = copy;
        }

        // Every visible emissive colour and light of the prefab is turned to the given hue.
        internal static void RecolorGlow(GameObject prefab, float hue, string label)
        {
            // Skipped without a graphics device, as in RecolorArmorMaterial.
            if (prefab == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                // Particle renderers are told apart by type name; their tint and main colour are
                // recolored too, while other renderers only get emission.
                bool particles = renderer.GetType().Name == "ParticleSystemRenderer";
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original = materials[i];
                    if (original == null)
                    {
                        continue;
                    }

                    // A material already carrying the label is changed in place instead of copied
                    // again, so repeated calls do not pile up copies.
                    Material tinted = original.name.EndsWith("_" + label, StringComparison.Ordinal)
                        ? original : null;
                    foreach (string slot in particles
                        ? new[] { "_EmissionColor", "_TintColor", "_Color" }
                        : new[] { "_EmissionColor" })
                    {
                        if (!original.HasProperty(slot))
                        {
                            continue;
                        }
                        Color was = original.GetColor(slot);
                        // Near-black slots (no component above 0.01) emit nothing visible and are
                        // left alone, so unlit materials are not copied.
                        if (was.maxColorComponent <= 0.01f)
                        {
                            continue;
                        }
                        // The copy is made only when the first slot needs a change, and the same
                        // copy takes every later slot of that material.
                        tinted = tinted ?? new Material(original) { name = original.name + "_" + label };
                        tinted.SetColor(slot, Hue(was, hue));
                    }
                    // Only a new copy has to be put back into the renderer; a material tinted in
                    // place is already there.
                    if (tinted != null && !ReferenceEquals(tinted, original))
                    {
                        materials[i] = tinted;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // sharedMaterials is set back only when something changed, since the getter
                    // hands out an array copy.
                    renderer.sharedMaterials = materials;
                }
            }
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                // Every light on the prefab, including inactive ones, gets the hue with its
                // brightness kept.
                light.color = Hue(light.color, hue);
            }
        }

        // Every particle of the prefab is turned to the given hue and saturation: the start colour
        // of each particle system and the colour slots of the particle materials. Brightness and
        // alpha are kept.
        internal static void RecolorParticles(GameObject prefab, float hue, float saturation, string label)
        {
            if (prefab == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            // The start colour of each particle system is recolored, hidden ones included.
            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startColor = Hue(main.startColor.color, hue, saturation);
            }
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.GetType().Name != "ParticleSystemRenderer")
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original = materials[i];
                    if (original == null)
                    {
                        continue;
                    }

                    // As in RecolorGlow, a material already carrying this label is tinted in place
                    // and any other is copied, so other prefabs keep theirs.
                    Material tinted = original.name.EndsWith("_" + label, StringComparison.Ordinal)
                        ? original : new Material(original) { name = original.name + "_" + label };
                    foreach (string slot in new[] { "_EmissionColor", "_TintColor", "_Color" })
                    {
                        if (tinted.HasProperty(slot))
                        {
                            tinted.SetColor(slot, Hue(tinted.GetColor(slot), hue, saturation));
                        }
                    }
                    materials[i] = tinted;
                }
                // Written back for every particle renderer, since each material slot was either
                // copied or tinted in place.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Keeps brightness (HSV value) and alpha, and replaces hue and saturation; the HDR flag
        /// keeps values above 1 intact.
        /// </summary>
        private static Color Hue(Color color, float hue, float saturation)
        {
            Color.RGBToHSV(color, out float _, out float _, out float value);
            Color result = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), value, true);
            result.a = color.a;
            return result;
        }

        /// <summary>
        /// Keeps the original saturation but raises it to at least 0.5, so white or grey glows take
        /// on the hue; example: pure white with hue 0.22 becomes hue 0.22, saturation 0.5, value 1.
        /// </summary>
        private static Color Hue(Color color, float hue)
        {
            Color.RGBToHSV(color, out float _, out float saturation, out float value);
            Color result = Color.HSVToRGB(hue, Mathf.Max(saturation, 0.5f), value, true);
            result.a = color.a;
            return result;
        }

        /// <summary>
        /// Whole numbers print without decimals; others print with at most one, e.g. 12.34 gives
        /// "12.3".
        /// </summary>
        private static string Whole(float value)
        {
            return Mathf.Approximately(value, Mathf.Round(value))
                ? Mathf.RoundToInt(value).ToString()
                : value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Name and description for each item plus the Thorny texts; the tooltip's fixed 25% is
        /// replaced by Apply with the configured value.
        /// </summary>
        private static IEnumerable<(string, string, string)> Texts()
        {
            foreach (Gear gear in Items)
            {
                yield return (gear.Token, gear.English, gear.Russian);
                yield return (gear.Token + "_desc", gear.DescriptionEnglish, gear.DescriptionRussian);
            }

            yield return ("se_quaveto_thorny", "Thorny", "Колючий");
            yield return ("se_quaveto_thorny_tt",
                "25% of the damage an enemy deals to you goes back to it as pierce.",
                "25% урона, который враг наносит вам, возвращается ему колющим уроном.");
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements",
            new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static class RequirementsPatch
        {
            // Acts only on recipes of own items; every other recipe keeps the game's result.
            private static void Postfix(Player __instance, Recipe recipe, bool discover,
                int qualityLevel, ref bool __result)
            {
                ItemDrop.ItemData.SharedData shared = OwnNames.Count > 0 && recipe != null
                    && recipe.m_item != null
                        ? recipe.m_item.m_itemData?.m_shared
                        : null;
                if (shared == null || !OwnNames.Contains(shared.m_name))
                {
                    return;
                }

                // With discover set, the item stays listed when the player carries it and the
                // feature is on, even if the game said no.
                if (discover)
                {
                    // An item that already exists must not vanish from the player's list.
                    __result = __result || (Enabled && __instance.GetInventory() != null
                        && __instance.GetInventory().HaveItem(shared.m_name));
                    return;
                }

                // Level 1 cannot be crafted; only upgrades are allowed.
                if (qualityLevel <= 1)
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// Runs after the other postfixes on ZNetScene.Awake, when ObjectDB is loaded, so stats and
        /// recipes are in place for the world.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPriority(Priority.Last)]
        private static class WorldRecipePatch
        {
            private static void Postfix()
            {
                EnsureRecipes();
            }
        }

        // A poisoned hit of the local player's venom weapon is tagged for the target.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class VenomGivenPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(HitData hit)
            {
                // Only player hits that carry poison qualify, and nothing is checked until a venom
                // weapon exists.
                if (hit == null || hit.m_hitType != HitData.HitType.PlayerHit
                    || hit.m_damage.m_poison <= 0f || VenomNames.Count == 0)
                {
                    return;
                }
                Player local = Player.m_localPlayer;
                ItemDrop.ItemData weapon = local != null ? local.GetCurrentWeapon() : null;
                // The hit must come from the local player and use the skill of the venom weapon in
                // hand, so other weapons' poison is not tagged.
                if (weapon?.m_shared == null || hit.m_skill != weapon.m_shared.m_skillType
                    || !VenomNames.Contains(weapon.m_shared.m_name) || hit.GetAttacker() != (Character)local)
                {
                    return;
                }
                hit.m_hitType = VenomTag;
            }
        }

        // The poison part's effect is given here: remembered in a static that the
        // poison stack reads, and turned back into a plain hit so the target's own
        // immunity and damage modifiers run as usual before Poison is applied.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class VenomTakenPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(HitData hit, out (bool, float, float) __state)
            {
                // The previous values are saved for the Finalizer and _venom is cleared, so an
                // untagged hit never stacks.
                __state = (_venom, _venomSeconds, _venomMax);
                _venom = false;
                if (hit != null && hit.m_hitType == VenomTag)
                {
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    _venom = true;
                    _venomSeconds = BossGear.Seconds;
                    _venomMax = BossGear.MaxSeconds;
                }
                else if (hit != null && hit.m_hitType == GemVenomTag)
                {
                    // Gem poison, with its own settings.
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    _venom = true;
                    _venomSeconds = Gems.VenomSeconds;
                    _venomMax = Mathf.Max(_venomSeconds, Gems.VenomMaxSeconds);
                }
                else if (hit != null && hit.m_hitType == SubjugationTag)
                {
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    _venom = true;
                    // Without a Subjugation instance the poison lasts 30 seconds; the maximum
                    // equals the seconds, so a new hit only refreshes the time.
                    _venomSeconds = Subjugation.Instance?.PoisonSeconds ?? 30f;
                    _venomMax = _venomSeconds;
                }
                else if (hit != null && hit.m_hitType == Bonecaller.PoisonTag)
                {
                    // This tag becomes an enemy hit, not a player hit, before the rest of
                    // RPC_Damage runs.
                    hit.m_hitType = HitData.HitType.EnemyHit;
                    _venom = true;
                    _venomSeconds = Bonecaller.PoisonSeconds;
                    _venomMax = _venomSeconds;
                }
            }

            /// <summary>
            /// A Harmony finalizer runs even if RPC_Damage throws, so the statics are always
            /// restored.
            /// </summary>
            private static void Finalizer((bool, float, float) __state)
            {
                _venom = __state.Item1;
                _venomSeconds = __state.Item2;
                _venomMax = __state.Item3;
            }
        }

        // SE_Poison.AddDamage adds the new damage as a whole to what is left;
        // with the stack, the time left of the poison already running is kept
        // and the hit's seconds are added to it (up to PoisonMaxSeconds), and the
        // per-hit amount is recomputed so the total lands in the lengthened time.
        // The field refs are checked: a missing field falls back to the game's own code.
        [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
        private static class StackPatch
        {
            /// <summary>
            /// Returns false to skip the game's AddDamage only when a tagged hit is being handled
            /// and the field refs exist; returns true otherwise.
            /// </summary>
            private static bool Prefix(SE_Poison __instance, float damage)
            {
                if (!_venom || TimeRef == null || LeftRef == null || PerHitRef == null || damage <= 0f)
                {
                    return true;
                }
                float before = Mathf.Max(0f, LeftRef(__instance));
                // Time left counts only while damage is still pending; spent or expired poison
                // starts from zero.
                float remaining = before > 0f
                    ? Mathf.Max(0f, __instance.m_ttl - TimeRef(__instance))
                    : 0f;
                if (remaining <= 0f)
                {
                    before = 0f;
                }
                // Example: 20 damage left with ttl 6 and 2 seconds gone leaves 4; a new 10-damage
                // hit with 6 seconds and a maximum of 18 gives 10 seconds.
                float seconds = Mathf.Min(remaining + _venomSeconds, _venomMax);
                // Continuing the example with a 1-second interval: 10 ticks. The interval is
                // floored at 0.1 to avoid dividing by zero.
                int hits = Mathf.Max(1, (int)(seconds / Mathf.Max(0.1f, __instance.m_damageInterval)));
                // Then 30 damage is left and each tick deals 3.
                LeftRef(__instance) = before + damage;
                PerHitRef(__instance) = (before + damage) / hits;
                __instance.m_ttl = seconds;
                // The clock restarts so the new ttl counts from this hit.
                TimeRef(__instance) = 0f;
                return false;
            }
        }

        // RPC_Damage runs where the target's health is simulated, so a real
        // drop of it is the blow that landed — read the attacker there and
        // send the return as a new attack.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ThornsPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit, out ThornState __state)
            {
                __state = default;
                if (hit == null)
                {
                    return;
                }
                // A reflected hit is turned back into a player hit and never watched, so thorns do
                // not bounce between two wearers.
                if (hit.m_hitType == ThornsTag)
                {
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    return;
                }
                // Only the local player with the set effect and the feature on is watched; this
                // client measures only its own player's health.
                if (_thornyHash == 0 || __instance == null || __instance != Player.m_localPlayer
                    || !Enabled || !__instance.GetSEMan().HaveStatusEffect(_thornyHash))
                {
                    return;
                }
                __state.Watch = true;
                __state.Health = __instance.GetHealth();
            }

            private static void Postfix(Character __instance, HitData hit, ThornState __state)
            {
                if (!__state.Watch || hit == null)
                {
                    return;
                }
                // The health drop measured across the whole call, so armor, block and resistances
                // are already counted.
                float taken = __state.Health - __instance.GetHealth();
                float percent = Mathf.Clamp(_thornedReflect?.Value ?? 25f, 0f, 200f);
                Character attacker = taken > 0f && percent > 0f ? hit.GetAttacker() : null;
                // No reflection for hits without an attacker, for self-hits, or for dead
                // attackers.
                if (attacker == null || attacker == __instance || attacker.IsDead())
                {
                    return;
                }
                ZNetView view = attacker.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return;
                }
                // Example: 40 health lost at 25% sends back 10 pierce. The hit cannot be blocked
                // or dodged and causes no stagger.
                HitData reflect = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_pierce = taken * percent / 100f },
                    m_point = attacker.GetCenterPoint(),
                    m_dir = (attacker.transform.position - __instance.transform.position).normalized,
                    m_hitType = ThornsTag,
                    m_blockable = false,
                    m_dodgeable = false,
                    m_staggerMultiplier = 0f
                };
                // The wearer is set as the attacker, and the RPC goes through the attacker's
                // network view to whoever simulates it.
                reflect.SetAttacker(__instance);
                view.InvokeRPC("RPC_Damage", reflect);
            }
        }
    }
}
