/*
 * Adds a silver drop to stone golems and a config-driven Staff of Healing built from stock game
 * prefabs. GolemSilver.Bind reads its settings, and AddDrops appends one extra entry to a drop
 * list the caller passes in. HealerStaff.Bind should run before Register. Register clones the
 * dvergr heal effect and circle and the Staff of Protection, keeps the staff's shared data and
 * effect, and then keeps the recipe and numbers in step with config through EnsureRecipe and
 * Apply. At cast time a Harmony prefix on Attack.Start sets the costs for the staff's quality, and
 * StaffHealEffect.SetLevel sets the heal and its per-tick split.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // What a stone golem drops on top of its ordinary table: silver, by
    // default two to four bars per roll, one roll per star (a golem without
    // stars rolls once). Tamed golems drop nothing extra. An empty
    // SilverPrefab turns it off.
    internal static class GolemSilver
    {
        /// <summary>
        /// Config section that all three golem entries are bound under.
        /// </summary>
        private const string Section = "Loot.StoneGolem";
        /// <summary>
        /// Compared ordinally against the character's prefab name, so only this exact creature is
        /// matched.
        /// </summary>
        private const string Golem = "StoneGolem";
        /// <summary>
        /// Null until Bind runs. AddDrops then sees an empty prefab and adds nothing, and min and
        /// max fall back to 2 and 4.
        /// </summary>
        private static ConfigEntry<string> _prefab;
        private static ConfigEntry<int> _min;
        private static ConfigEntry<int> _max;

        /// <summary>
        /// Binds the three entries. The two counts are limited to 0 to 100 by their acceptable
        /// ranges.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _prefab = ConfigCategories.BindConfig<string>(
                config,
                Section,
                "SilverPrefab",
                "Silver",
                "EN: The item a stone golem drops for each star: Silver (bars) by default, SilverOre for ore; empty = nothing. " +
                "RU: Что падает с каменного голема за каждую звезду: Silver (слитки серебра) по умолчанию, SilverOre — руда; пусто — ничего.",
                true,
                1,
                null,
                null,
                null);
            _min = ConfigCategories.BindConfig<int>(
                config,
                Section,
                "SilverMinPerStar",
                2,
                "EN: Fewest of it per star of the golem (a golem without stars rolls once), never multiplied by the loot. " +
                "RU: Наименьшее количество за звезду голема (голем без звёзд бросает один раз), лут его не умножает.",
                true,
                2,
                new AcceptableValueRange<int>(0, 100),
                null,
                null);
            _max = ConfigCategories.BindConfig<int>(
                config,
                Section,
                "SilverMaxPerStar",
                4,
                "EN: Most of it per star of the golem. RU: Наибольшее количество за звезду голема.",
                true,
                3,
                new AcceptableValueRange<int>(0, 100),
                null,
                null);
        }

        /// <summary>
        /// Appends at most one entry, holding the configured item with the summed amount, to
        /// result. Existing entries are never removed or changed.
        /// </summary>
        internal static void AddDrops(Character character, int level, List<KeyValuePair<GameObject, int>> result)
        {
            // Whitespace is trimmed so a value such as " Silver " still resolves, and a blank
            // value counts as empty.
            var prefab = _prefab?.Value?.Trim();
            // A tamed golem, a missing list or an empty prefab setting each end the call before
            // any lookup is made.
            if (character == null || result == null || string.IsNullOrEmpty(prefab) || character.IsTamed() ||
                !string.Equals(Utils.GetPrefabName(character.gameObject), Golem, StringComparison.Ordinal))
            {
                return;
            }

            // The item is looked up in ZNetScene by name. With no scene or an unknown name,
            // nothing is added.
            var item = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (item == null)
            {
                return;
            }

            // Negative values are raised to 0, and max is lifted to at least min. So min 5 with
            // max 3 gives exactly 5 per roll.
            var min = Mathf.Max(0, _min?.Value ?? 2);
            var max = Mathf.Max(min, _max?.Value ?? 4);
            // Level counts stars plus one: level 1 or 2 gives one roll, and level 3 (two stars)
            // gives two. Level 0 or below still gives one.
            var rolls = Mathf.Max(1, level - 1);
            var amount = 0;

            for (var i = 0; i < rolls; i++)
            {
                // The int overload of Range excludes its upper bound, hence max + 1. With 2 and 4
                // each roll gives 2, 3 or 4, so two rolls give 4 to 8.
                amount += UnityEngine.Random.Range(min, max + 1);
            }

            // The sum can be zero only when max is 0, and an entry of zero items is not added.
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(item, amount));
            }
        }
    }

    // The Staff of Healing: a green copy of the Staff of Protection whose
    // cast, like the dvergr healer's, slowly heals everyone friendly in its
    // circle and hurts no one. Each cast costs eitr and a percentage of the
    // caster's current health. Off by default. The recipe is at the Galdr
    // table: 20 Yggdrasil wood, 16 refined eitr, 5 royal jelly and 1 dvergr
    // trophy, each upgrade adding 10, 8, 3 and 1; the Forge of Potential idol
    // is the Staff of Protection's.
    internal static class HealerStaff
    {
        /// <summary>
        /// Name of the crafted item prefab. CastPatch recognises the staff by its shared data, not
        /// by this name.
        /// </summary>
        internal const string Prefab = "QUAVETO_StaffHealing";
        /// <summary>
        /// Name of the cloned status effect. The healing circle applies it by this name.
        /// </summary>
        internal const string EffectName = "SE_QUAVETO_StaffHeal";

        /// <summary>
        /// Cloned from the dvergr heal circle and used as the staff's attack projectile.
        /// </summary>
        private const string AoePrefab = "QUAVETO_StaffHealing_aoe";
        private const string StaffDonor = "StaffShield";
        private const string HealDonor = "DvergerStaffHeal";
        private const string AoeDonor = "DvergerStaffHeal_aoe";

        // The hue the staff's glow and lights are turned to.
        private const float GreenHue = 0.36f;

        /// <summary>
        /// Accessor for the effect's cached name hash, reset in MakeEffect. It is checked for null
        /// before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, int> NameHash =
            Shared.FieldRef<StatusEffect, int>("m_nameHash");

        /// <summary>
        /// Localisation keys with English and Russian text, handed to Shared.AddTexts during
        /// registration.
        /// </summary>
        private static readonly (string, string, string)[] Texts =
        {
            ("item_quaveto_staffhealing", "Staff of Healing", "Посох целителя"),
            ("item_quaveto_staffhealing_desc",
                "Blood given freely comes back as life. A green circle slowly mends everyone friendly around you, and the staff takes its price in blood.",
                "Кровь, отданная по доброй воле, возвращается жизнью. Зелёный круг медленно лечит всех союзников вокруг, а посох берёт свою цену кровью."),
            ("se_quaveto_staffheal", "Mending", "Исцеление"),
        };

        /// <summary>
        /// Bound in Bind. Until then every getter below falls back to its built-in number.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _heal;
        private static ConfigEntry<float> _healPerLevel;
        private static ConfigEntry<float> _seconds;
        private static ConfigEntry<float> _healthCost;
        private static ConfigEntry<float> _healthCostPerLevel;
        private static ConfigEntry<float> _maxHealthCost;
        private static ConfigEntry<float> _eitr;
        private static ConfigEntry<float> _radius;
        /// <summary>
        /// Set only after ItemManager accepts the item. Apply and EnsureRecipe do nothing until
        /// then, and a later Register call just refreshes the recipe.
        /// </summary>
        private static bool _registered;

        // The staff's shared data and the effect instance, for runtime config
        // changes and the per-cast costs.
        private static ItemDrop.ItemData.SharedData _shared;
        /// <summary>
        /// The same instance that is registered and attached to the staff, so Apply edits the
        /// registered effect itself.
        /// </summary>
        private static StaffHealEffect _effect;

        /// <summary>
        /// Binds nine entries under HealerStaff. Changing Enabled re-runs EnsureRecipe, and
        /// changing duration, costs or radius re-runs Apply. Heal and HealPerLevel need no handler
        /// because HealAmount reads them on each SetLevel.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig<bool>(
                config,
                "HealerStaff",
                "Enabled",
                false,
                "EN: Off by default. " +
                "When true, adds the Staff of Healing at the Galdr table, level 1: 20 Yggdrasil wood, 16 refined eitr, 5 royal jelly, 1 dvergr trophy; each upgrade adds 10 wood, 8 eitr, 3 jelly, 1 trophy. " +
                "It looks like the Staff of Protection in green. A cast slowly heals everyone friendly around you: you, other players, tamed creatures and summons, never enemies. " +
                "It costs eitr and a share of your current health (numbers below). Blood Magic skill. " +
                "The Forge of Potential takes the same idol as the Staff of Protection. " +
                "The server value wins; items already made stay usable. " +
                "RU: Если true, добавляет Посох целителя на стол гальдров, уровень 1: 20 древесины Иггдрасиля, 16 переработанного эйтра, 5 маточного молочка, 1 трофей двергов; каждое улучшение +10 древесины, +8 эйтра, +3 молочка, +1 трофей. " +
                "Выглядит как Посох защиты в зелёном. Каст медленно лечит всех союзников вокруг: вас, других игроков, прирученных и призванных, врагов никогда. " +
                "Стоит эйтра и доли текущего здоровья (числа ниже). Навык — магия крови. " +
                "Кузница возможностей берёт тот же идол, что и Посох защиты. " +
                "Решает сервер; уже сделанные посохи остаются. По умолчанию выключено.",
                true,
                1,
                null,
                null,
                null);
            Shared.ForceOnce(_enabled, false, "2.0.74");

            _heal = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "Heal",
                75f,
                "EN: Health one cast heals at staff quality 1, spread over HealSeconds. With the defaults quality 4 heals 90 and the Forge cap 40 heals 270, for everyone around. " +
                "RU: Сколько здоровья лечит один каст при качестве посоха 1, растянуто на HealSeconds. По умолчанию качество 4 лечит 90, а предел Кузницы 40 — 270, на всех вокруг.",
                true,
                2,
                new AcceptableValueRange<float>(0f, 2000f),
                null,
                null);
            _healPerLevel = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "HealPerLevel",
                5f,
                "EN: Extra health healed per staff quality level above 1 (Forge of Potential levels count too). " +
                "RU: Доп. лечение за каждый уровень качества посоха выше 1 (уровни Кузницы возможностей тоже считаются).",
                true,
                3,
                new AcceptableValueRange<float>(0f, 500f),
                null,
                null);
            // Retune is given 50 and 25, the same values HealAmount falls back to when these
            // entries are unbound.
            Shared.Retune(_heal, 50f);
            Shared.Retune(_healPerLevel, 25f);
            _seconds = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "HealSeconds",
                10f,
                "EN: Seconds the heal is spread over. Casting again restarts it instead of stacking. " +
                "RU: За сколько секунд идёт лечение. Повторный каст перезапускает его, а не складывает.",
                true,
                4,
                new AcceptableValueRange<float>(1f, 60f),
                null,
                null);
            _healthCost = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "HealthCost",
                20f,
                "EN: Percent of your current health one cast costs at staff quality 1. Blood Magic lowers it by up to a third, as with the Staff of Protection. A cast never kills. " +
                "RU: Процент текущего здоровья, который стоит один каст при качестве посоха 1. Магия крови снижает его до трети, как у Посоха защиты. Каст никогда не убивает.",
                true,
                5,
                new AcceptableValueRange<float>(0f, 100f),
                null,
                null);
            _healthCostPerLevel = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "HealthCostPerLevel",
                5f,
                "EN: Extra percent of current health per staff quality level above 1: 20, 25, 30, 35% for quality 1-4. " +
                "RU: Доп. процент текущего здоровья за каждый уровень качества выше 1: 20, 25, 30, 35% для качества 1-4.",
                true,
                6,
                new AcceptableValueRange<float>(0f, 50f),
                null,
                null);
            _maxHealthCost = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "MaxHealthCost",
                50f,
                "EN: The health cost never goes above this percent, however high the Forge of Potential takes the staff. " +
                "RU: Цена здоровьем никогда не выше этого процента, как бы высоко Кузница возможностей ни подняла посох.",
                true,
                7,
                new AcceptableValueRange<float>(0f, 100f),
                null,
                null);
            _eitr = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "EitrPerCast",
                150f,
                "EN: Eitr per cast. RU: Эйтр за каст.",
                true,
                8,
                new AcceptableValueRange<float>(0f, 500f),
                null,
                null);
            _radius = ConfigCategories.BindConfig<float>(
                config,
                "HealerStaff",
                "Radius",
                5f,
                "EN: Radius of the healing circle in meters. The Staff of Protection uses 5, the dvergr healer 4.3. " +
                "RU: Радиус круга лечения в метрах. У Посоха защиты 5, у целителя двергов 4,3.",
                true,
                9,
                new AcceptableValueRange<float>(1f, 20f),
                null,
                null);
            _enabled.SettingChanged += (_, _) => EnsureRecipe();
            foreach (var entry in new[] { _seconds, _healthCost, _healthCostPerLevel, _maxHealthCost, _eitr, _radius })
            {
                entry.SettingChanged += (_, _) => Apply();
            }
        }

        // The heal one cast gives at a staff quality level, spread over
        // HealSeconds.
        internal static float HealAmount(int quality) =>
            Mathf.Max(0f, (_heal?.Value ?? 50f) + (_healPerLevel?.Value ?? 25f) * (Math.Max(1, quality) - 1));

        // The health a cast spends at a staff quality level, as a percent of
        // the caster's current health.
        internal static float HealthCostPercent(int quality) => Mathf.Clamp(
            (_healthCost?.Value ?? 20f) + (_healthCostPerLevel?.Value ?? 5f) * (Math.Max(1, quality) - 1),
            0f,
            Mathf.Clamp(_maxHealthCost?.Value ?? 50f, 0f, 100f));

        /// <summary>
        /// Clamped to the entry's own 1 to 60 range, and 10 when unbound.
        /// </summary>
        private static float HealSeconds => Mathf.Clamp(_seconds?.Value ?? 10f, 1f, 60f);

        /// <summary>
        /// Can be called again: after a successful registration it only re-applies the recipe. A
        /// missing PrefabManager, donor or component ends it with nothing registered, and
        /// exceptions are logged rather than thrown.
        /// </summary>
        internal static void Register()
        {
            if (PrefabManager.Instance == null)
            {
                return;
            }

            if (_registered)
            {
                EnsureRecipe();
                return;
            }

            try
            {
                // Every donor and every ingredient must exist, otherwise the staff is not added.
                if (!SummonStaff.HasPrefabs(new[] { StaffDonor, HealDonor, AoeDonor, "YggdrasilWood", "Eitr", "RoyalJelly", "TrophyDvergr" }))
                {
                    return;
                }

                // The healing effect is the dvergr healer's, with the heal and
                // the circle resized and only friendlies targeted.
                var source = PrefabManager.Instance.GetPrefab(HealDonor).GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attackStatusEffect as SE_Stats;
                if (source == null)
                {
                    Shared.Log.LogWarning("QUAVETO: the dvergr healer has no heal effect; Staff of Healing is not added.");
                    return;
                }

                // The effect is built and registered before the circle, since the circle refers to
                // it by EffectName.
                var effect = MakeEffect(source);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

                // The clone keeps the donor's visuals; only the targeting and radius below are
                // changed.
                var aoe = PrefabManager.Instance.CreateClonedPrefab(AoePrefab, AoeDonor);
                var circle = aoe != null ? aoe.GetComponent<Aoe>() : null;
                if (circle == null)
                {
                    Shared.Log.LogError("QUAVETO: DvergerStaffHeal_aoe has no Aoe; Staff of Healing is not added.");
                    return;
                }

                // The owner, its own side and friendlies are hit regardless of PvP, while enemies
                // and props are not, so the circle only ever applies the heal to allies.
                circle.m_ignorePVP = true;
                circle.m_hitOwner = true;
                circle.m_hitSame = true;
                circle.m_hitFriendly = true;
                circle.m_hitEnemy = false;
                circle.m_hitProps = false;
                circle.m_statusEffect = EffectName;
                // Read once here; Apply updates it when the Radius entry changes.
                circle.m_radius = Radius;
                PrefabManager.Instance.AddPrefab(aoe);

                // Crafted at a level 1 Galdr table, and repaired at the same table.
                var itemConfig = new ItemConfig
                {
                    Name = "$item_quaveto_staffhealing",
                    Description = "$item_quaveto_staffhealing_desc",
                    CraftingStation = CraftingStations.GaldrTable,
                    RepairStation = CraftingStations.GaldrTable,
                    MinStationLevel = 1,
                };
                // Each line gives the amount at quality 1, then the extra per upgrade: 20 wood,
                // then 30, 40 and so on.
                itemConfig.AddRequirement("YggdrasilWood", 20, 10);
                itemConfig.AddRequirement("Eitr", 16, 8);
                itemConfig.AddRequirement("RoyalJelly", 5, 3);
                itemConfig.AddRequirement("TrophyDvergr", 1, 1);

                // Cloned from the Staff of Protection, so it keeps that staff's model, attack and
                // skill.
                var item = new CustomItem(Prefab, StaffDonor, itemConfig);
                var shared = item.ItemDrop?.m_itemData?.m_shared;
                if (shared == null)
                {
                    return;
                }

                shared.m_name = "$item_quaveto_staffhealing";
                shared.m_description = "$item_quaveto_staffhealing_desc";
                // Chance 1 makes every cast carry the effect.
                shared.m_attackStatusEffect = effect;
                shared.m_attackStatusEffectChance = 1f;
                // The healing circle becomes the projectile, so a cast spawns it in place of the
                // donor's.
                shared.m_attack.m_attackProjectile = aoe;
                // Health is paid only as a percentage, so the flat cost is zeroed. These are
                // quality 1 values, and CastPatch replaces them on each cast.
                shared.m_attack.m_attackHealth = 0f;
                shared.m_attack.m_attackHealthPercentage = HealthCostPercent(1);
                shared.m_attack.m_attackEitr = EitrCost;
                // Kept for Apply and for CastPatch, which matches the cast weapon against this
                // exact object.
                _shared = shared;
                _effect = effect;

                // Icons, model and glow are recoloured before AddItem registers the item.
                StaffIcons.Apply(item.ItemDrop, IconRecolor.Healing, Prefab);
                StaffIcons.RecolorModel(item.ItemPrefab, IconRecolor.Healing, Prefab);
                GreenGlow(item.ItemPrefab);
                Shared.AddTexts(Texts);

                // On failure _registered stays false, so a later Register call starts over.
                if (!ItemManager.Instance.AddItem(item))
                {
                    Shared.Log.LogError("QUAVETO: failed to register the Staff of Healing.");
                    return;
                }

                // Set before EnsureRecipe, which returns early while it is false.
                _registered = true;
                EnsureRecipe();
                Shared.Log.LogInfo($"QUAVETO: Staff of Healing registered as {Prefab}");
            }
            catch (Exception e)
            {
                Shared.Log.LogError($"QUAVETO: Staff of Healing failed. {e}");
            }
        }

        /// <summary>
        /// Both clamp to their entries' ranges, and use the entries' defaults when unbound.
        /// </summary>
        private static float EitrCost => Mathf.Clamp(_eitr?.Value ?? 150f, 0f, 500f);
        private static float Radius => Mathf.Clamp(_radius?.Value ?? 5f, 1f, 20f);

        // A copy of the dvergr healer's effect: every declared instance field
        // along SE_Stats' chain is copied by reflection, so the stock effect's
        // values carry over. StaffHealEffect sets the amount per quality.
        private static StaffHealEffect MakeEffect(SE_Stats source)
        {
            // Created as the subclass so SetLevel can set the heal per quality, then filled from
            // the donor.
            var effect = ScriptableObject.CreateInstance<StaffHealEffect>();
            // Walks from SE_Stats up through its bases, stopping before ScriptableObject, so the
            // fields of SE_Stats and StatusEffect are copied. StaffHealEffect declares only static
            // fields, so nothing of its own is left unset.
            for (var type = typeof(SE_Stats); type != null && type != typeof(ScriptableObject); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Reference fields end up pointing at the donor's objects; they are not
                    // deep-copied.
                    field.SetValue(effect, field.GetValue(source));
                }
            }

            // Renamed after the copy, since the circle and the status effect registration use
            // EffectName.
            effect.name = EffectName;
            // The copied hash is the donor's. Zeroing it keeps the donor's hash from standing for
            // this effect.
            if (NameHash != null)
            {
                NameHash((StatusEffect)effect) = 0;
            }

            effect.m_name = "$se_quaveto_staffheal";
            // Lifetime and heal window share HealSeconds, so the heal ends as the effect does.
            effect.m_ttl = HealSeconds;
            effect.m_healthOverTimeDuration = HealSeconds;
            // This is the quality 1 amount; StaffHealEffect.SetLevel replaces it per cast.
            effect.m_healthOverTime = HealAmount(1);
            return effect;
        }

        /// <summary>
        /// Pushes live config changes into the registered staff, effect and circle, and does
        /// nothing before registration. The heal amount is left to SetLevel.
        /// </summary>
        internal static void Apply()
        {
            if (!_registered)
            {
                return;
            }

            // Shared data keeps quality 1 values, which CastPatch overrides on each cast.
            if (_shared?.m_attack != null)
            {
                _shared.m_attack.m_attackEitr = EitrCost;
                _shared.m_attack.m_attackHealthPercentage = HealthCostPercent(1);
            }

            if (_effect != null)
            {
                // The heal amount is set per quality; the effect's duration is
                // plain config.
                _effect.m_ttl = HealSeconds;
                _effect.m_healthOverTimeDuration = HealSeconds;
            }

            // Found by name in PrefabManager. If the prefab or its Aoe is missing, the radius is
            // left as it was.
            var aoe = PrefabManager.Instance.GetPrefab(AoePrefab);
            var circle = aoe != null ? aoe.GetComponent<Aoe>() : null;
            if (circle != null)
            {
                circle.m_radius = Radius;
            }
        }

        /// <summary>
        /// Enables or disables the recipe from config and, once only, appends the upgrader
        /// requirement taken from the Staff of Protection. It needs ObjectDB, so calls made before
        /// it exists do nothing.
        /// </summary>
        internal static void EnsureRecipe()
        {
            if (!_registered || ObjectDB.instance == null)
            {
                return;
            }

            // With no recipe for the staff yet there is nothing to update, and a later call
            // completes it.
            var own = RecipeOf(Prefab);
            if (own == null)
            {
                return;
            }

            // Unbound config counts as enabled. Only the recipe is switched here; items already
            // made are not touched.
            own.m_enabled = _enabled == null || _enabled.Value;
            if (own.m_resources != null)
            {
                // The upgrader row is already there.
                if (Array.Exists(own.m_resources, r => r != null && r.m_upgraderResource))
                {
                    // Stops a second upgrader row from being appended on repeated calls.
                    return;
                }
            }

            // The upgrader row is copied from the Staff of Protection's recipe.
            Piece.Requirement idol = null;
            // With no donor recipe, or no upgrader row in it, the staff gets no upgrader row.
            var donor = RecipeOf(StaffDonor);
            if (donor?.m_resources != null)
            {
                idol = Array.Find(donor.m_resources, r => r != null && r.m_upgraderResource && r.m_resItem != null);
            }

            if (idol == null)
            {
                return;
            }

            // Existing rows keep their order and the upgrader row goes last; the array is
            // replaced, not edited.
            var resources = new List<Piece.Requirement>(own.m_resources ?? Array.Empty<Piece.Requirement>())
            {
                new Piece.Requirement
                {
                    // Copied field by field into a new row, so the donor recipe's row object is
                    // not shared.
                    m_resItem = idol.m_resItem,
                    m_amount = idol.m_amount,
                    m_amountPerLevel = idol.m_amountPerLevel,
                    m_recover = idol.m_recover,
                    m_upgraderResource = true,
                },
            };
            own.m_resources = resources.ToArray();
        }

        /// <summary>
        /// Null if the prefab is not in ObjectDB, has no ItemDrop, or has no recipe.
        /// </summary>
        private static Recipe RecipeOf(string prefab)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return item?.m_itemData != null ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
        }

        // Turns the prefab's glowing materials and its lights green. Particle
        // renderers and materials without emission are left alone; materials
        // already cloned for this staff are reused instead of cloned again.
        private static void GreenGlow(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            // The true argument includes inactive children, so disabled parts are tinted too.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are recognised by type name and skipped.
                if (renderer.GetType().Name == "ParticleSystemRenderer")
                {
                    continue;
                }

                var materials = renderer.sharedMaterials;
                var recoloured = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (material == null || !material.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }

                    var emission = material.GetColor("_EmissionColor");
                    // Emission whose strongest channel is 0.01 or less counts as not glowing and
                    // is skipped.
                    if (emission.maxColorComponent <= 0.01f)
                    {
                        continue;
                    }

                    // The suffix marks a clone made here. A second pass tints that clone again
                    // instead of cloning it twice, and the donor's own material is not changed.
                    var tinted = material.name.EndsWith("_QUAVETO_StaffHealing", StringComparison.Ordinal)
                        ? material
                        : new Material(material) { name = material.name + "_QUAVETO_StaffHealing" };
                    tinted.SetColor("_EmissionColor", Green(emission));
                    materials[i] = tinted;
                    recoloured = true;
                }

                // sharedMaterials hands back a copy of the array, so the edited array must be
                // written back; this is done only when something changed.
                if (recoloured)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            // Only the colour of each light is shifted; intensity and range stay.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = Green(light.color);
            }
        }

        private static Color Green(Color color)
        {
            // Only the hue is replaced; saturation and value are kept. For example, orange (1,
            // 0.5, 0) has saturation 1 and value 1 and becomes HSV(0.36, 1, 1), about (0, 1,
            // 0.16).
            Color.RGBToHSV(color, out _, out var saturation, out var value);
            // The HDR flag keeps emission brighter than 1 from being clamped.
            var green = Color.HSVToRGB(GreenHue, saturation, value, true);
            green.a = color.a;
            return green;
        }

        // Each cast spends the health share and the eitr of the staff's own
        // quality.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class CastPatch
        {
            /// <summary>
            /// Runs before each attack starts and sets the costs on the Attack instance; the shared
            /// data stays at quality 1 values.
            /// </summary>
            private static void Prefix(Attack __instance, ItemDrop.ItemData weapon)
            {
                // Matched by reference to the staff's shared data, so any other weapon, the Staff
                // of Protection included, passes through unchanged.
                if (_shared == null || weapon?.m_shared != _shared)
                {
                    return;
                }

                __instance.m_attackHealth = 0f;
                // With the defaults, a quality 3 staff costs 20 + 5 × 2 = 30% of current health
                // plus 150 eitr.
                __instance.m_attackHealthPercentage = HealthCostPercent(weapon.m_quality);
                __instance.m_attackEitr = EitrCost;
            }
        }
    }

    // Sets the heal for the staff's quality and recomputes the per-tick split
    // to match it.
    internal sealed class StaffHealEffect : SE_Stats
    {
        /// <summary>
        /// Accessors for SE_Stats' tick count, heal per tick and tick timer, each checked for null
        /// in SetLevel.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Stats, float> Ticks = Shared.FieldRef<SE_Stats, float>("m_healthOverTimeTicks");
        private static readonly AccessTools.FieldRef<SE_Stats, float> TickHealth = Shared.FieldRef<SE_Stats, float>("m_healthOverTimeTickHP");
        private static readonly AccessTools.FieldRef<SE_Stats, float> Timer = Shared.FieldRef<SE_Stats, float>("m_healthOverTimeTimer");

        /// <summary>
        /// Runs the base first, then overwrites the heal amount and the split the base left.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // With 75 and 5 per level, quality 1 heals 75 and quality 4 heals 75 + 5 × 3 = 90.
            var amount = HealerStaff.HealAmount(itemLevel);
            m_healthOverTime = amount;
            // The heal window falls back to the lifetime when no duration is set.
            var duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
            // With no interval or duration, or a missing accessor, only the total is set and the
            // tick split is left as it was.
            if (m_healthOverTimeInterval <= 0f || duration <= 0f || Ticks == null || TickHealth == null || Timer == null)
            {
                return;
            }

            // For example, 10 seconds at a 1 second interval gives 10 ticks, so a heal of 90 comes
            // as 9 per tick.
            var ticks = duration / m_healthOverTimeInterval;
            Ticks(this) = ticks;
            TickHealth(this) = amount / ticks;
            // The timer is reset to 0 so ticking starts over with the new split.
            Timer(this) = 0f;
        }
    }
}
