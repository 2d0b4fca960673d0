/*
 * Adds a craftable healing staff, cloned from the Staff of Protection, whose cast spawns a cloned
 * dvergr heal circle that gives every friendly inside a heal-over-time effect. Bind creates the
 * config and hooks its changes. Register runs once it can find the donor prefabs: it builds the
 * effect, then the circle, then the item, and sets _registered only when the item is accepted.
 * EnsureRecipe then switches the recipe on or off and adds an upgrade requirement once ObjectDB
 * exists, and Apply pushes later config changes into the kept _shared, _effect and circle. The
 * Harmony prefix sets each cast's costs from the wielded staff's quality, and
 * StaffHealEffect.SetLevel rescales the heal the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace QUAVETO;

/// <summary>
/// Staff of Healing: the Staff of Protection recolored green. A cast heals every friendly in a circle around the caster over a few seconds, for eitr and a share of the caster's current health. The circle is a clone of the dvergr healer's heal aoe.
/// </summary>
internal static class HealerStaff
{
    internal const string Prefab = "QUAVETO_StaffHealing";
    internal const string EffectName = "SE_QUAVETO_StaffHeal";
    private const string AoePrefab = "QUAVETO_StaffHealing_aoe";
    /// <summary>
    /// Donors: the item's model and attack come from StaffShield, the heal effect's fields from
    /// DvergerStaffHeal, and the circle from DvergerStaffHeal_aoe.
    /// </summary>
    private const string StaffDonor = "StaffShield";
    private const string HealDonor = "DvergerStaffHeal";
    private const string AoeDonor = "DvergerStaffHeal_aoe";

    // Hue of the recolor; saturation and brightness are kept.
    private const float GreenHue = 0.36f;

    /// <summary>
    /// Accessor for a private StatusEffect field; it may be null, which MakeEffect checks before
    /// writing through it.
    /// </summary>
    private static readonly AccessTools.FieldRef<StatusEffect, int> NameHash = Shared.FieldRef<StatusEffect, int>("m_nameHash");

    /// <summary>
    /// Localization rows of token, English and Russian, handed to Shared.AddTexts during Register.
    /// </summary>
    private static readonly (string token, string english, string russian)[] Texts =
    {
        ("item_quaveto_staffhealing", "Staff of Healing", "Посох целителя"),
        ("item_quaveto_staffhealing_desc", "Blood given freely comes back as life. A green circle slowly mends everyone friendly around you, and the staff takes its price in blood.", "Кровь, отданная по доброй воле, возвращается жизнью. Зелёный круг медленно лечит всех союзников вокруг, а посох берёт свою цену кровью."),
        ("se_quaveto_staffheal", "Mending", "Исцеление"),
    };

    /// <summary>
    /// Bound in Bind; every getter below falls back to a default when an entry is still null, so
    /// the math also works before Bind runs.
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
    /// Set only after ItemManager accepts the item; Apply and EnsureRecipe do nothing until then,
    /// and Register uses it to skip rebuilding.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Kept so Apply can change the live item data in place; CastPatch recognizes this staff by
    /// comparing a weapon's shared data to this exact reference.
    /// </summary>
    private static ItemDrop.ItemData.SharedData _shared;
    private static StaffHealEffect _effect;

    /// <summary>
    /// Must run before Register so the change handlers exist. Heal and HealPerLevel get no handler
    /// because HealAmount is read again on every SetLevel.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "HealerStaff", "Enabled", true,
            "EN: When true, adds the Staff of Healing at the Galdr table, level 1: 20 Yggdrasil wood, 16 refined eitr, 5 royal jelly, 1 dvergr trophy; each upgrade adds 10 wood, 8 eitr, 3 jelly, 1 trophy. It looks like the Staff of Protection in green. A cast slowly heals everyone friendly around you: you, other players, tamed creatures and summons, never enemies. It costs eitr and a share of your current health (numbers below). Blood Magic skill. The Forge of Potential takes the same idol as the Staff of Protection. The server value wins; items already made stay usable. RU: Если true, добавляет Посох целителя на стол гальдров, уровень 1: 20 древесины Иггдрасиля, 16 переработанного эйтра, 5 маточного молочка, 1 трофей двергов; каждое улучшение +10 древесины, +8 эйтра, +3 молочка, +1 трофей. Выглядит как Посох защиты в зелёном. Каст медленно лечит всех союзников вокруг: вас, других игроков, прирученных и призванных, врагов никогда. Стоит эйтра и доли текущего здоровья (числа ниже). Навык — магия крови. Кузница возможностей берёт тот же идол, что и Посох защиты. Решает сервер; уже сделанные посохи остаются.",
            synced: true, order: 1);
        _heal = ConfigCategories.BindConfig(config, "HealerStaff", "Heal", 75f,
            "EN: Health one cast heals at staff quality 1, spread over HealSeconds. With the defaults quality 4 heals 90 and the Forge cap 40 heals 270, for everyone around. RU: Сколько здоровья лечит один каст при качестве посоха 1, растянуто на HealSeconds. По умолчанию качество 4 лечит 90, а предел Кузницы 40 — 270, на всех вокруг.",
            synced: true, order: 2, range: new AcceptableValueRange<float>(0f, 2000f));
        _healPerLevel = ConfigCategories.BindConfig(config, "HealerStaff", "HealPerLevel", 5f,
            "EN: Extra health healed per staff quality level above 1 (Forge of Potential levels count too). RU: Доп. лечение за каждый уровень качества посоха выше 1 (уровни Кузницы возможностей тоже считаются).",
            synced: true, order: 3, range: new AcceptableValueRange<float>(0f, 500f));
        Shared.Retune(_heal, 50f);
        Shared.Retune(_healPerLevel, 25f);

        _seconds = ConfigCategories.BindConfig(config, "HealerStaff", "HealSeconds", 10f,
            "EN: Seconds the heal is spread over. Casting again restarts it instead of stacking. RU: За сколько секунд идёт лечение. Повторный каст перезапускает его, а не складывает.",
            synced: true, order: 4, range: new AcceptableValueRange<float>(1f, 60f));
        _healthCost = ConfigCategories.BindConfig(config, "HealerStaff", "HealthCost", 20f,
            "EN: Percent of your current health one cast costs at staff quality 1. Blood Magic lowers it by up to a third, as with the Staff of Protection. A cast never kills. RU: Процент текущего здоровья, который стоит один каст при качестве посоха 1. Магия крови снижает его до трети, как у Посоха защиты. Каст никогда не убивает.",
            synced: true, order: 5, range: new AcceptableValueRange<float>(0f, 100f));
        _healthCostPerLevel = ConfigCategories.BindConfig(config, "HealerStaff", "HealthCostPerLevel", 5f,
            "EN: Extra percent of current health per staff quality level above 1: 20, 25, 30, 35% for quality 1-4. RU: Доп. процент текущего здоровья за каждый уровень качества выше 1: 20, 25, 30, 35% для качества 1-4.",
            synced: true, order: 6, range: new AcceptableValueRange<float>(0f, 50f));
        _maxHealthCost = ConfigCategories.BindConfig(config, "HealerStaff", "MaxHealthCost", 50f,
            "EN: The health cost never goes above this percent, however high the Forge of Potential takes the staff. RU: Цена здоровьем никогда не выше этого процента, как бы высоко Кузница возможностей ни подняла посох.",
            synced: true, order: 7, range: new AcceptableValueRange<float>(0f, 100f));
        _eitr = ConfigCategories.BindConfig(config, "HealerStaff", "EitrPerCast", 150f,
            "EN: Eitr per cast. RU: Эйтр за каст.",
            synced: true, order: 8, range: new AcceptableValueRange<float>(0f, 500f));
        _radius = ConfigCategories.BindConfig(config, "HealerStaff", "Radius", 5f,
            "EN: Radius of the healing circle in meters. The Staff of Protection uses 5, the dvergr healer 4.3. RU: Радиус круга лечения в метрах. У Посоха защиты 5, у целителя двергов 4,3.",
            synced: true, order: 9, range: new AcceptableValueRange<float>(1f, 20f));
        // Enabled only touches the recipe, so it goes to EnsureRecipe instead of Apply.
        _enabled.SettingChanged += (_, _) => EnsureRecipe();
        foreach (var shown in new[] { _seconds, _healthCost, _healthCostPerLevel, _maxHealthCost, _eitr, _radius })
        {
            shown.SettingChanged += (_, _) => Apply();
        }
    }

    /// <summary>One cast's health restore at a staff quality.</summary>
    internal static float HealAmount(int quality)
    {
        // Qualities below 1 count as 1. With the fallbacks 50 and 25, quality 3 gives 50 + 25 × 2
        // = 100; with the config defaults 75 and 5, quality 4 gives 75 + 5 × 3 = 90.
        return Mathf.Max(0f, (_heal?.Value ?? 50f) + (_healPerLevel?.Value ?? 25f) * (Math.Max(1, quality) - 1));
    }

    /// <summary>The current-health cost percent at a staff quality, clamped to at most the max-health-cost percent.</summary>
    internal static float HealthCostPercent(int quality)
    {
        // Defaults 20 and 5 give 20 + 5 × (4 − 1) = 35 at quality 4; quality 10 gives 65, which
        // the clamp below cuts to the max cost of 50.
        float percent = (_healthCost?.Value ?? 20f) + (_healthCostPerLevel?.Value ?? 5f) * (Math.Max(1, quality) - 1);
        // The cap itself is clamped to 0–100 first, so the result always lies in 0–100.
        return Mathf.Clamp(percent, 0f, Mathf.Clamp(_maxHealthCost?.Value ?? 50f, 0f, 100f));
    }

    /// <summary>
    /// Clamped to the same 1–60 range as the config entry.
    /// </summary>
    private static float HealSeconds => Mathf.Clamp(_seconds?.Value ?? 10f, 1f, 60f);

    /// <summary>
    /// Safe to call repeatedly. Without PrefabManager, or with a donor missing, it returns with
    /// nothing built, so a later call starts over; after success it only refreshes the recipe.
    /// </summary>
    internal static void Register()
    {
        if (PrefabManager.Instance == null) { return; }
        if (_registered)
        {
            EnsureRecipe();
            return;
        }
        try
        {
            string[] needed = { StaffDonor, HealDonor, AoeDonor, "YggdrasilWood", "Eitr", "RoyalJelly", "TrophyDvergr" };
            // If any donor or ingredient prefab is not found, nothing is created and _registered
            // stays false.
            if (!SummonStaff.HasPrefabs(needed)) { return; }

            var donor = PrefabManager.Instance.GetPrefab(HealDonor).GetComponent<ItemDrop>();
            // The donor's attack effect must be an SE_Stats, because MakeEffect copies SE_Stats
            // fields.
            if (donor?.m_itemData?.m_shared?.m_attackStatusEffect is not SE_Stats heal)
            {
                Shared.Log.LogWarning("QUAVETO: the dvergr healer has no heal effect; Staff of Healing is not added.");
                return;
            }
            var effect = MakeEffect(heal);
            // The circle below names the effect by EffectName, so the effect has to be registered
            // under that name.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false));

            var aoePrefab = PrefabManager.Instance.CreateClonedPrefab(AoePrefab, AoeDonor);
            var aoe = aoePrefab != null ? aoePrefab.GetComponent<Aoe>() : null;
            // Returning here leaves the effect registered but no item built; _registered stays
            // false.
            if (aoe == null)
            {
                Shared.Log.LogError("QUAVETO: DvergerStaffHeal_aoe has no Aoe; Staff of Healing is not added.");
                return;
            }
            // With owner, same and friendly hits on and enemy and prop hits off, the circle
            // applies the effect only to the caster's side.
            aoe.m_ignorePVP = true;
            aoe.m_hitOwner = true;
            aoe.m_hitSame = true;
            aoe.m_hitFriendly = true;
            aoe.m_hitEnemy = false;
            aoe.m_hitProps = false;
            aoe.m_statusEffect = EffectName;
            // Initial radius; Apply rewrites it on the registered prefab when the Radius setting
            // changes.
            aoe.m_radius = Radius;
            PrefabManager.Instance.AddPrefab(aoePrefab);

            var recipe = new ItemConfig
            {
                Name = "$item_quaveto_staffhealing",
                Description = "$item_quaveto_staffhealing_desc",
                CraftingStation = CraftingStations.GaldrTable,
                RepairStation = CraftingStations.GaldrTable,
                MinStationLevel = 1,
            };
            // First number is the level 1 cost and the second is added per upgrade, matching the
            // Enabled description.
            recipe.AddRequirement("YggdrasilWood", amount: 20, amountPerLevel: 10);
            recipe.AddRequirement("Eitr", amount: 16, amountPerLevel: 8);
            recipe.AddRequirement("RoyalJelly", amount: 5, amountPerLevel: 3);
            recipe.AddRequirement("TrophyDvergr", amount: 1, amountPerLevel: 1);

            // The clone starts with everything from StaffShield; the fields below replace its
            // name, effect, projectile and costs.
            var item = new CustomItem(Prefab, StaffDonor, recipe);
            var shared = item.ItemDrop?.m_itemData?.m_shared;
            // Without item data nothing is registered and _registered stays false.
            if (shared == null) { return; }
            shared.m_name = "$item_quaveto_staffhealing";
            shared.m_description = "$item_quaveto_staffhealing_desc";
            shared.m_attackStatusEffect = effect;
            shared.m_attackStatusEffectChance = 1f;
            // The attack's projectile is the heal circle, so each cast spawns it around the
            // caster.
            shared.m_attack.m_attackProjectile = aoePrefab;
            // No flat health cost; an eitr cost and a share of the caster's current health.
            shared.m_attack.m_attackHealth = 0f;
            // Quality 1 value stored on the item itself; CastPatch replaces it per cast with the
            // wielded staff's quality.
            shared.m_attack.m_attackHealthPercentage = HealthCostPercent(1);
            shared.m_attack.m_attackEitr = EitrCost;
            _shared = shared;
            _effect = effect;

            // Green icon, green model and green glow.
            StaffIcons.Apply(item.ItemDrop, IconRecolor.Healing, Prefab);
            StaffIcons.RecolorModel(item.ItemPrefab, IconRecolor.Healing, Prefab);
            GreenGlow(item.ItemPrefab);
            Shared.AddTexts(Texts);

            // If ItemManager rejects the item, _registered stays false and Apply and EnsureRecipe
            // stay inert.
            if (!ItemManager.Instance.AddItem(item))
            {
                Shared.Log.LogError("QUAVETO: failed to register the Staff of Healing.");
                return;
            }
            _registered = true;
            // The recipe exists only once ObjectDB does; until then this returns and is called
            // again by a later Register or a change to Enabled.
            EnsureRecipe();
            Shared.Log.LogInfo($"QUAVETO: Staff of Healing registered as {Prefab}");
        }
        catch (Exception ex)
        {
            // Any exception ends registration with only a log line; _registered stays false if it
            // was thrown before it was set.
            Shared.Log.LogError("QUAVETO: Staff of Healing failed. " + ex);
        }
    }

    /// <summary>
    /// Both clamps mirror their config ranges, so edits outside those ranges cannot push values
    /// further.
    /// </summary>
    private static float EitrCost => Mathf.Clamp(_eitr?.Value ?? 150f, 0f, 500f);
    private static float Radius => Mathf.Clamp(_radius?.Value ?? 5f, 1f, 20f);

    // Copies every field of the dvergr healer's effect, from SE_Stats up to ScriptableObject, into a new StaffHealEffect.
    private static StaffHealEffect MakeEffect(SE_Stats source)
    {
        var effect = ScriptableObject.CreateInstance<StaffHealEffect>();
        for (Type type = typeof(SE_Stats); type != null && type != typeof(ScriptableObject); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                field.SetValue(effect, field.GetValue(source));
            }
        }
        // Everything after the copy gives the clone its own name, a zeroed name hash field, a
        // display token, and a heal and duration taken from this mod's config.
        effect.name = EffectName;
        if (NameHash != null) { NameHash(effect) = 0; }
        effect.m_name = "$se_quaveto_staffheal";
        // Lifetime and heal duration are both HealSeconds, so the effect ends when its healing
        // does; 214 is only the quality 1 base, since SetLevel recomputes it.
        effect.m_ttl = HealSeconds;
        effect.m_healthOverTimeDuration = HealSeconds;
        effect.m_healthOverTime = HealAmount(1);
        return effect;
    }

    /// <summary>Applies the config to the staff's costs, its heal effect's duration and its circle's radius.</summary>
    internal static void Apply()
    {
        // Config events can fire before registration; there is nothing to update yet.
        if (!_registered) { return; }
        if (_shared?.m_attack != null)
        {
            _shared.m_attack.m_attackEitr = EitrCost;
            // Quality 1 value for the item data; actual casts take their own quality's value in
            // CastPatch.
            _shared.m_attack.m_attackHealthPercentage = HealthCostPercent(1);
        }
        if (_effect != null)
        {
            // Changes the registered effect template in place, so the new duration applies to
            // effects created from it afterwards.
            _effect.m_ttl = HealSeconds;
            _effect.m_healthOverTimeDuration = HealSeconds;
        }
        // The circle is found again by its prefab name instead of through a kept reference.
        var prefab = PrefabManager.Instance.GetPrefab(AoePrefab);
        var aoe = prefab != null ? prefab.GetComponent<Aoe>() : null;
        if (aoe != null) { aoe.m_radius = Radius; }
    }

    /// <summary>Idempotent: enables or disables the recipe and, once, adds the Staff of Protection's upgrade item as this recipe's upgrade requirement.</summary>
    internal static void EnsureRecipe()
    {
        // Idempotent: called from Register and from the Enabled handler, and does nothing until
        // both the item and ObjectDB exist.
        if (!_registered || ObjectDB.instance == null) { return; }
        Recipe recipe = RecipeOf(Prefab);
        if (recipe == null) { return; }
        // A missing config entry counts as enabled.
        recipe.m_enabled = _enabled == null || _enabled.Value;
        // Stops once any upgrader requirement is present, so repeated calls never add a second
        // one.
        if (recipe.m_resources is { } existing && Array.Exists(existing, r => r != null && r.m_upgraderResource)) { return; }

        Piece.Requirement cost = null;
        var wardRecipe = RecipeOf("StaffShield");
        // Takes the Staff of Protection's first upgrader requirement that has an item; if it has
        // none, nothing is added.
        if (wardRecipe?.m_resources is { } costs) { cost = Array.Find(costs, r => r != null && r.m_upgraderResource && r.m_resItem != null); }
        if (cost == null) { return; }

        var resources = new List<Piece.Requirement>(recipe.m_resources ?? Array.Empty<Piece.Requirement>());
        // A new Requirement with the copied values, so the two recipes do not share one
        // requirement object.
        resources.Add(new Piece.Requirement { m_resItem = cost.m_resItem, m_amount = cost.m_amount, m_amountPerLevel = cost.m_amountPerLevel, m_recover = cost.m_recover, m_upgraderResource = true });
        recipe.m_resources = resources.ToArray();
    }

    /// <summary>
    /// Null when the prefab, its ItemDrop or its item data is missing, or when ObjectDB has no
    /// recipe for that item.
    /// </summary>
    private static Recipe RecipeOf(string prefab)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return item?.m_itemData == null ? null : ObjectDB.instance.GetRecipe(item.m_itemData);
    }

    // Recolors the model's glowing materials and its lights to green, keeping saturation and brightness; particle renderers are left out.
    private static void GreenGlow(GameObject prefab)
    {
        if (prefab == null) { return; }
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.GetType().Name == "ParticleSystemRenderer") { continue; }
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || !material.HasProperty("_EmissionColor")) { continue; }
                var emission = material.GetColor("_EmissionColor");
                if (emission.maxColorComponent <= 0.01f) { continue; }
                // The cloned prefab's renderers still point at the donor's material assets, so
                // editing them in place would also recolor the Staff of Protection; a material
                // already carrying the suffix is reused on a second run.
                var clone = material.name.EndsWith("_QUAVETO_StaffHealing", StringComparison.Ordinal) ? material : new Material(material);
                if (clone != material) { clone.name = material.name + "_QUAVETO_StaffHealing"; }
                clone.SetColor("_EmissionColor", Green(emission));
                materials[i] = clone;
                changed = true;
            }
            // Unity's sharedMaterials getter returns a copy of the array, so changes only take
            // effect when the array is assigned back.
            if (changed) { renderer.sharedMaterials = materials; }
        }
        foreach (var light in prefab.GetComponentsInChildren<Light>(true))
        {
            // Lights are components of the cloned prefab itself, so they are recolored directly.
            light.color = Green(light.color);
        }
    }

    /// <summary>
    /// Swaps only the hue for GreenHue and keeps saturation, value and alpha; the HDR flag keeps
    /// values above 1. Pure blue (0, 0, 1) has S = 1 and V = 1 and becomes roughly (0, 1, 0.16).
    /// </summary>
    private static Color Green(Color color)
    {
        Color.RGBToHSV(color, out _, out float saturation, out float value);
        Color green = Color.HSVToRGB(GreenHue, saturation, value, true);
        green.a = color.a;
        return green;
    }

    /// <summary>Sets the cast's costs from the wielded staff's quality.</summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    private static class CastPatch
    {
        /// <summary>
        /// Runs before Attack.Start. Matches only staffs whose shared data is this item's exact
        /// instance, then sets the costs for the wielded quality: quality 3 costs 20 + 5 × 2 = 30%
        /// of current health plus the eitr cost.
        /// </summary>
        private static void Prefix(Attack __instance, ItemDrop.ItemData weapon)
        {
            if (_shared == null || weapon?.m_shared != _shared) { return; }
            __instance.m_attackHealth = 0f;
            __instance.m_attackHealthPercentage = HealthCostPercent(weapon.m_quality);
            __instance.m_attackEitr = EitrCost;
        }
    }
}

/// <summary>Heal effect whose amount follows the staff's quality: on each level set the tick count and health per tick are recomputed over the effect's duration and the tick timer restarts.</summary>
internal sealed class StaffHealEffect : SE_Stats
{
    /// <summary>
    /// Accessors for private SE_Stats tick state; any of them may be null, and SetLevel then stops
    /// after setting the total heal.
    /// </summary>
    private static readonly AccessTools.FieldRef<SE_Stats, float> Ticks = Shared.FieldRef<SE_Stats, float>("m_healthOverTimeTicks");
    private static readonly AccessTools.FieldRef<SE_Stats, float> TickHealth = Shared.FieldRef<SE_Stats, float>("m_healthOverTimeTickHP");
    private static readonly AccessTools.FieldRef<SE_Stats, float> Timer = Shared.FieldRef<SE_Stats, float>("m_healthOverTimeTimer");

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        // Base first, so its results are then overwritten with the quality-scaled heal.
        base.SetLevel(itemLevel, skillLevel);
        float amount = HealerStaff.HealAmount(itemLevel);
        m_healthOverTime = amount;
        // Heal duration when set, otherwise the effect's lifetime.
        float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
        if (m_healthOverTimeInterval <= 0f || duration <= 0f || Ticks == null || TickHealth == null || Timer == null) { return; }
        // Ticks and per-tick heal split the total over the duration: with 10 seconds and a 1
        // second interval, a 90 heal becomes 10 ticks of 9. Zeroing the timer restarts the tick
        // schedule.
        float ticks = duration / m_healthOverTimeInterval;
        Ticks(this) = ticks;
        TickHealth(this) = amount / ticks;
        Timer(this) = 0f;
    }
}
