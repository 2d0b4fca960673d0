/*
 * Adds a crafted staff that charges and then fires one straight fire pulse with no blast. Bind
 * creates the settings, and their change handlers re-run EnsureRecipe and Apply. Register needs
 * PrefabManager to exist. It clones the DamageDonor's projectile into a stripped-down pulse,
 * clones the RecipeDonor item, copies the DamageDonor's damage onto it and keeps the item's shared
 * data in _shared. The Harmony prefix on Humanoid.StartAttack takes over the local player's
 * primary attack with that staff and hands MageCast.Start a charge with Fire as the callback. Fire
 * pays eitr and durability, builds the HitData itself and spawns the projectile, which LaserPulse
 * draws as two trailing lines.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

internal static class LaserStaff
{
    internal const string Prefab = "QUAVETO_StaffLaser";
    private const string ProjectilePrefab = "QUAVETO_StaffLaser_projectile";
    /// <summary>
    /// StaffDonor and RecipeDonor name the same prefab; the item is cloned from RecipeDonor, while
    /// StaffDonor only has to exist for Register to go on.
    /// </summary>
    private const string StaffDonor = "StaffIceShards";
    private const string DamageDonor = "StaffFireball";
    private const string RecipeDonor = "StaffIceShards";
    /// <summary>
    /// Passed to both CopyScaledRecipe and ScaledResources, so the first recipe and every later
    /// refresh use the same surcharge.
    /// </summary>
    private const int ExtraCostPercent = 25;
    private const float RedHue = 0f;
    /// <summary>
    /// Caps both the aim distance in Fire and the pulse lifetime that Apply sets: at the default
    /// 150 m/s the ttl is 60 / 150 = 0.4 s, and at 20 m/s it is 3 s, so both reach 60 m.
    /// </summary>
    private const float Range = 60f;
    /// <summary>
    /// The effect lists of every donor that exists are merged into the pulse's hit effects; a
    /// missing donor is skipped.
    /// </summary>
    private static readonly string[] HitDonors = new[] { "vfx_HitSparks", "fx_DvergerMage_Fire_hit" };
    /// <summary>
    /// Register keeps the first name here that resolves to a prefab; if none does, _sound stays
    /// null and Fire plays no sound.
    /// </summary>
    private static readonly string[] SoundDonors = new[] { "sfx_StaffLightning_fire", "sfx_staff_lightning_fire" };

    /// <summary>
    /// Each tuple holds a localization key, the English text and the Russian text, and the whole
    /// array is handed to Shared.AddTexts.
    /// </summary>
    private static readonly (string, string, string)[] Texts =
    [
        ("item_quaveto_stafflaser", "Fire Ray Staff", "Посох огненного луча"),
        (
            "item_quaveto_stafflaser_desc",
            "Frost turned to flame and sharpened to a needle. The staff gathers its fire for a heartbeat, then a short red pulse flies straight and true and sets the one it strikes burning.",
            "Лёд, обращённый в пламя и заточенный в иглу. Посох миг копит огонь, затем короткий красный импульс летит прямо и точно"
            + " и поджигает того, в кого попал."),
    ];

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _charge;
    private static ConfigEntry<float> _speed;
    private static ConfigEntry<float> _length;
    /// <summary>
    /// Set only after ItemManager accepts the item; once true, later Register calls only refresh
    /// the recipe.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// The item's shared data doubles as its identity: AttackPatch and Fire compare the held
    /// weapon's m_shared against it, and Apply writes speed into it.
    /// </summary>
    private static ItemDrop.ItemData.SharedData _shared;
    private static GameObject _projectilePrefab;
    /// <summary>
    /// Apply writes the ttl onto this component, so it has to be the same instance that sits on
    /// _projectilePrefab.
    /// </summary>
    private static Projectile _projectile;
    private static string _sound;

    /// <summary>
    /// Falls back to 2.5 before Bind has run and clamps to the configured range; LaserPulse reads
    /// it every frame, so a change takes effect on shots already in flight.
    /// </summary>
    internal static float PulseLength => Mathf.Clamp(_length?.Value ?? 2.5f, 0.5f, 10f);

    /// <summary>
    /// ChargeSeconds and PulseLength need no change handler because Charge and PulseLength read the
    /// entry each time they are used.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "LaserStaff", "Enabled", true,
            "EN: When true, adds the Fire Ray Staff where the Staff of Frost is crafted, from the Staff of Frost's materials, 25% more of"
                + " each (upgrades too). It looks like the Staff of Frost in red and hits like the Staff of Embers (the same fire and blunt damage and eitr): the attack"
                + " key charges for ChargeSeconds in the Staff of Frost's casting pose, standing (a dodge breaks it), then a short red pulse leaves the staff, flies"
                + " straight and fast and strikes one target, no blast, and sets it burning. Held, it charges again. Elemental Magic skill. The server value wins;"
                + " staffs already made stay usable. RU: Если true, добавляет Посох огненного луча туда же, где делается Посох льда, из материалов Посоха льда, каждого"
                + " на 25% больше (улучшения тоже). Выглядит как Посох льда в красном и бьёт как Посох углей (тот же урон огнём и дробящий и эйтр): кнопка атаки"
                + " заряжает посох ChargeSeconds в позе каста Посоха льда, стоя на месте (уворот прерывает), затем из посоха вылетает короткий красный импульс,"
                + " летит прямо и быстро, поражает одну цель без взрыва и поджигает её. Если держать кнопку, посох заряжается снова. Навык — магия стихий. Решает"
                + " сервер; уже сделанные посохи остаются.", true, 1);
        _charge = ConfigCategories.BindConfig(config, "LaserStaff", "ChargeSeconds", 1.0f,
            "EN: Seconds the staff charges before each pulse; the casting pose lasts as long. RU: Сколько секунд посох заряжается перед каждым импульсом; поза каста длится столько же.", true, 2, new AcceptableValueRange<float>(0.2f, 5f));
        _speed = ConfigCategories.BindConfig(config, "LaserStaff", "PulseSpeed", 150f,
            "EN: Meters a second the pulse flies (the Staff of Embers' fireball flies 20). It goes at most 60 m. RU: Сколько метров в секунду летит импульс (огненный шар Посоха углей — 20). Летит не дальше 60 м.", true, 3, new AcceptableValueRange<float>(20f, 400f));
        _length = ConfigCategories.BindConfig(config, "LaserStaff", "PulseLength", 2.5f,
            "EN: Length of the red pulse in meters. RU: Длина красного импульса в метрах.",
            true, 4, new AcceptableValueRange<float>(0.5f, 10f));
        // EnsureRecipe returns at once until the item is registered, so toggling before Register
        // has no effect until then.
        _enabled.SettingChanged += (_, _) => EnsureRecipe();
        // Apply is a no-op until Register has set _shared and _projectile.
        _speed.SettingChanged += (_, _) => Apply();
    }

    /// <summary>
    /// Clamped even if the stored value lies outside the range, for example 0.1 becomes 0.2.
    /// </summary>
    private static float Charge => Mathf.Clamp(_charge?.Value ?? 1f, 0.2f, 5f);
    private static float Speed => Mathf.Clamp(_speed?.Value ?? 150f, 20f, 400f);

    /// <summary>
    /// Can be called repeatedly: it returns quietly while PrefabManager is missing, and after
    /// success it only refreshes the recipe. Every early return before _registered is set leaves it
    /// false, so a later call runs the whole setup again.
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
            if (!SummonStaff.HasPrefabs(StaffDonor, DamageDonor, RecipeDonor))
            {
                return;
            }

            // The same shared data supplies the projectile to clone here and, further down, the
            // damage, force and eitr copied onto the new staff.
            ItemDrop.ItemData.SharedData damageData =
                PrefabManager.Instance.GetPrefab(DamageDonor).GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            GameObject vanillaProjectile = damageData?.m_attack?.m_attackProjectile;
            if (vanillaProjectile == null)
            {
                Shared.Log.LogWarning("QUAVETO: the Staff of Embers has no projectile; the Fire Ray Staff is not added.");
                return;
            }

            // The shot is a separate clone, so the changes made by MakePulse land on it and not on
            // the DamageDonor's own projectile.
            GameObject shotClone = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, vanillaProjectile);
            _projectile = shotClone != null ? shotClone.GetComponent<Projectile>() : null;
            if (_projectile == null)
            {
                Shared.Log.LogError($"QUAVETO: {vanillaProjectile.name} has no Projectile; the Fire Ray Staff is not added.");
                return;
            }

            MakePulse(shotClone, _projectile);
            PrefabManager.Instance.AddPrefab(shotClone);
            _projectilePrefab = shotClone;
            _sound = Array.Find(SoundDonors, name => PrefabManager.Instance.GetPrefab(name) != null);

            ItemConfig cfg = new() { Name = "$item_quaveto_stafflaser", Description = "$item_quaveto_stafflaser_desc" };
            // If the donor recipe can't be copied, the item is still added, but with its recipe
            // disabled.
            if (!Shared.CopyScaledRecipe(cfg, RecipeDonor, ExtraCostPercent))
            {
                cfg.Enabled = false;
            }

            // Everything not overwritten below, including the attack data, stays as it was cloned
            // from RecipeDonor.
            CustomItem item = new(Prefab, RecipeDonor, cfg);
            ItemDrop.ItemData.SharedData data = item.ItemDrop?.m_itemData?.m_shared;
            if (data?.m_attack == null)
            {
                return;
            }

            data.m_name = "$item_quaveto_stafflaser";
            data.m_description = "$item_quaveto_stafflaser_desc";
            data.m_damages = damageData.m_damages;
            data.m_damagesPerLevel = damageData.m_damagesPerLevel;
            data.m_attackForce = damageData.m_attackForce;
            data.m_attack.m_attackEitr = damageData.m_attack.m_attackEitr;
            data.m_attack.m_attackProjectile = shotClone;
            // Zero spread and a single burst with no interval, so the attack data describes one
            // shot along the aim line.
            data.m_attack.m_projectileAccuracy = 0f;
            data.m_attack.m_projectileAccuracyMin = 0f;
            data.m_attack.m_projectileBursts = 1;
            data.m_attack.m_burstInterval = 0f;
            // Must be set before Apply, which reads it to write the projectile speed.
            _shared = data;
            Apply();

            StaffIcons.Apply(item.ItemDrop, IconRecolor.Laser, Prefab);
            StaffIcons.RecolorModel(item.ItemPrefab, IconRecolor.Laser, Prefab);
            BossGear.RecolorGlow(item.ItemPrefab, RedHue, Prefab);
            BossGear.RecolorParticles(item.ItemPrefab, RedHue, 1f, Prefab);
            Shared.AddTexts(Texts);
            // On failure _registered stays false, so the next Register call goes through the setup
            // again.
            if (!ItemManager.Instance.AddItem(item))
            {
                Shared.Log.LogError("QUAVETO: failed to register the Fire Ray Staff.");
                return;
            }

            _registered = true;
            // Now that _registered is true, this takes the donor's current stations and scaled
            // costs and applies the Enabled setting.
            EnsureRecipe();
            Shared.Log.LogInfo($"QUAVETO: Fire Ray Staff registered as {Prefab}");
        }
        catch (Exception e)
        {
            Shared.Log.LogError("QUAVETO: Fire Ray Staff failed. " + e);
        }
    }

    // The projectile is a plain striking pulse: its AOE is zeroed, the hit FX come from the donors, and
    // every model, particle and light the clone still carries is switched off; the pulse is drawn in code.
    private static void MakePulse(GameObject prefab, Projectile projectile)
    {
        // Removes the blast, fall, slowdown, bounce and anything spawned on hit or on timeout, and
        // keeps the projectile from staying in what it hits.
        projectile.m_aoe = 0f;
        projectile.m_gravity = 0f;
        projectile.m_drag = 0f;
        projectile.m_bounce = false;
        projectile.m_spawnOnHit = null;
        projectile.m_spawnOnTtl = false;
        projectile.m_randomSpawnOnHit = new List<GameObject>();
        projectile.m_stayAfterHitStatic = false;
        projectile.m_stayAfterHitDynamic = false;
        // A larger donor radius is cut to 0.1; a smaller one is kept.
        projectile.m_rayRadius = Mathf.Min(projectile.m_rayRadius, 0.1f);
        List<EffectList.EffectData> hit = new();
        foreach (string donor in HitDonors)
        {
            // The prefab check comes first, so AbilityFx.Get is only asked for donors that exist.
            EffectList fx = PrefabManager.Instance.GetPrefab(donor) != null ? AbilityFx.Get(donor) : null;
            if (fx?.m_effectPrefabs != null)
            {
                hit.AddRange(fx.m_effectPrefabs);
            }
        }

        // If no donor gave effects, the hit effects cloned from the original projectile are left
        // as they were.
        if (hit.Count > 0)
        {
            projectile.m_hitEffects = new EffectList { m_effectPrefabs = hit.ToArray() };
        }

        // Only direct children are tested, but a child is switched off if it or any descendant,
        // even an inactive one, holds a renderer, particle system or light.
        foreach (Transform child in prefab.transform)
        {
            if (child.GetComponentInChildren<Renderer>(true) != null
                || child.GetComponentInChildren<ParticleSystem>(true) != null
                || child.GetComponentInChildren<Light>(true) != null)
            {
                child.gameObject.SetActive(false);
            }
        }

        // Components on the root itself are not covered by the child loop, so they are disabled
        // here.
        foreach (Renderer renderer in prefab.GetComponents<Renderer>())
        {
            renderer.enabled = false;
        }

        foreach (Light light in prefab.GetComponents<Light>())
        {
            light.enabled = false;
        }

        prefab.AddComponent<LaserPulse>();
    }

    /// <summary>
    /// Setting minimum and maximum velocity to the same Speed leaves no spread in speed. The ttl
    /// keeps the reach at Range whatever the speed; see Range for the numbers.
    /// </summary>
    internal static void Apply()
    {
        if (_shared?.m_attack != null)
        {
            _shared.m_attack.m_projectileVel = Speed;
            _shared.m_attack.m_projectileVelMin = Speed;
        }

        if (_projectile != null)
        {
            _projectile.m_ttl = Range / Speed;
        }
    }

    /// <summary>
    /// Skill lowers the cost by up to 33%: a base of 30 with a skill factor of 0.5 costs 30 - 30 ×
    /// 0.33 × 0.5 = 25.05. A base of zero or less costs nothing. AttackPatch checks this amount
    /// before charging, and Fire spends it.
    /// </summary>
    private static float EitrCost(Player player, ItemDrop.ItemData weapon)
    {
        float cost = weapon.m_shared.m_attack.m_attackEitr;
        return cost > 0f ? cost - cost * 0.33f * player.GetSkillFactor(weapon.m_shared.m_skillType) : 0f;
    }

    /// <summary>
    /// Runs as the MageCast callback. It checks the held weapon again, and if that is not this
    /// staff or the projectile was never built, nothing is paid or fired.
    /// </summary>
    private static void Fire(Player player)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (_projectilePrefab == null || weapon?.m_shared != _shared)
        {
            return;
        }

        float eitr = EitrCost(player, weapon);
        if (eitr > 0f)
        {
            // With too little eitr no shot is fired, and durability is left untouched as well.
            if (!player.HaveEitr(eitr))
            {
                return;
            }

            player.UseEitr(eitr);
        }

        if (weapon.m_shared.m_useDurability)
        {
            // Drains by the weapon's usual per-use amount but never below zero.
            weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        }

        Vector3 spawn = MageCast.StaffTip(player);
        // The aim point is at most Range away. If it lies within 0.5 m of the staff tip (squared
        // length below 0.25), the camera's forward or the look direction is used, which keeps the
        // normalized vector meaningful.
        Vector3 dir = AbilityAim.Point(player, Range) - spawn;
        if (dir.sqrMagnitude < 0.25f)
        {
            dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
        }

        dir.Normalize();

        ItemDrop.ItemData.SharedData data = weapon.m_shared;
        Skills.SkillType skill = data.m_skillType;
        // Built by hand in the shape of a player weapon hit, from the staff's shared data,
        // quality, world level and the player's skill level.
        HitData hit = new()
        {
            m_toolTier = (short)data.m_toolTier,
            m_pushForce = data.m_attackForce,
            m_backstabBonus = data.m_backstabBonus,
            m_staggerMultiplier = data.m_attack.m_staggerMultiplier,
            m_skill = skill,
            m_skillLevel = player.GetSkillLevel(skill),
            m_skillRaiseAmount = data.m_attack.m_raiseSkillAmount,
            m_itemLevel = (short)weapon.m_quality,
            m_itemWorldLevel = (byte)weapon.m_worldLevel,
            m_blockable = data.m_blockable,
            m_dodgeable = data.m_dodgeable,
            m_hitType = HitData.HitType.PlayerHit,
            m_variant = data.m_hitVariant
        };
        hit.m_damage.Add(weapon.GetDamage());
        hit.SetAttacker(player);
        // A single random skill roll scales both push force and damage, before status effects get
        // to change the hit.
        float randomSkillFactor = player.GetRandomSkillFactor(skill);
        hit.m_pushForce *= randomSkillFactor;
        hit.m_damage.Modify(randomSkillFactor);
        player.GetSEMan().ModifyAttack(skill, ref hit);

        Quaternion rotation = Quaternion.LookRotation(dir);
        // If the clone has no Projectile the instance is destroyed, but the eitr and durability
        // spent above are not given back.
        GameObject shot = UnityEngine.Object.Instantiate(_projectilePrefab, spawn, rotation);
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile == null)
        {
            UnityEngine.Object.Destroy(shot);
            return;
        }

        // The velocity is the normalized direction times Speed.
        projectile.Setup(player, dir * Speed, -1f, hit, weapon, null);
        weapon.m_lastProjectile = shot;
        if (_sound != null)
        {
            AbilityFx.Play(spawn, rotation, _sound);
        }
    }

    /// <summary>
    /// Runs on every call, so the stations, level and costs follow the donor's current recipe, with
    /// each cost raised by ExtraCostPercent. If the donor recipe is gone, this one is disabled.
    /// Otherwise it follows Enabled, and counts as enabled when the setting was never bound.
    /// </summary>
    internal static void EnsureRecipe()
    {
        if (!_registered || ObjectDB.instance == null)
        {
            return;
        }

        Recipe recipe = Shared.RecipeOf(Prefab);
        if (recipe == null)
        {
            return;
        }

        Recipe source = Shared.RecipeOf(RecipeDonor);
        if (source?.m_resources == null)
        {
            recipe.m_enabled = false;
            return;
        }

        recipe.m_resources = Shared.ScaledResources(source, ExtraCostPercent);
        recipe.m_craftingStation = source.m_craftingStation;
        recipe.m_repairStation = source.m_repairStation;
        recipe.m_minStationLevel = source.m_minStationLevel;
        recipe.m_enabled = _enabled == null || _enabled.Value;
    }

    // The charged pulse replaces the primary attack only while the Fire Ray Staff is the local player's
    // weapon; any other weapon runs untouched.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class AttackPatch
    {
        /// <summary>
        /// Returns true, letting the original run, for other weapons, secondary attacks, other
        /// characters and while MeleeRunner.Starting. Otherwise the original is skipped, and
        /// __result tells whether a charge began.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            Player player = __instance as Player;
            ItemDrop.ItemData weapon = player?.GetCurrentWeapon();
            if (_shared == null || secondaryAttack || player != Player.m_localPlayer || weapon?.m_shared != _shared
                || MeleeRunner.Starting)
            {
                return true;
            }

            __result = false;
            // No charge starts while another cast, attack, dodge, stagger or minor action is
            // running, while the player can't move, or while the staff is broken.
            if (MageCast.Busy(player) || player.InAttack() || player.InDodge() || !player.CanMove()
                || player.IsStaggering() || player.InMinorAction()
                || (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f))
            {
                return false;
            }

            // The eitr is only checked here; it is spent in Fire when the pulse leaves. With too
            // little, the attack reports as not started.
            if (player.HaveEitr(EitrCost(player, weapon)))
            {
                // Charge is passed twice, matching the ChargeSeconds text that the casting pose
                // lasts as long as the charge.
                MageCast.Start(player, "$item_quaveto_stafflaser", Charge, Charge, Range, null, null, Fire);
                __result = true;
            }

            return false;
        }
    }
}

/// <summary>
/// Added to the projectile prefab, so each fired shot draws its own beam. Awake records the spawn
/// point, and LateUpdate stretches two lines from behind the projectile up to it.
/// </summary>
internal sealed class LaserPulse : MonoBehaviour
{
    private const float CoreWidth = 0.07f;
    private const float GlowWidth = 0.22f;

    private static Material _material;
    private LineRenderer _core;
    private LineRenderer _glow;
    private Vector3 _start;

    private void Awake()
    {
        _start = transform.position;
        if (_material == null)
        {
            // All pulses share one material, made from the first shader found among the three. If
            // none is found no lines are built, and LateUpdate then does nothing.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                return;
            }

            _material = new Material(shader) { name = "quaveto_laser_pulse" };
        }

        // A wide, translucent red glow under a narrow, near-white core, plus a small red point
        // light that casts no shadows.
        _glow = Line("glow", GlowWidth, new Color(1f, 0.08f, 0.05f, 0.55f));
        _core = Line("core", CoreWidth, new Color(1f, 0.85f, 0.8f, 1f));
        GameObject light = new("light");
        light.transform.SetParent(transform, false);
        Light red = light.AddComponent<Light>();
        red.type = LightType.Point;
        red.color = new Color(1f, 0.15f, 0.1f);
        red.range = 4f;
        red.intensity = 2f;
        red.shadows = LightShadows.None;
    }

    private LineRenderer Line(string name, float width, Color color)
    {
        GameObject line = new(name);
        line.transform.SetParent(transform, false);
        LineRenderer renderer = line.AddComponent<LineRenderer>();
        renderer.sharedMaterial = _material;
        renderer.useWorldSpace = true;
        renderer.positionCount = 2;
        renderer.widthMultiplier = width;
        renderer.numCapVertices = 2;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        Gradient gradient = new();
        // Alpha runs from 0 at the tail to the colour's alpha at the head, so the beam fades in
        // toward its front.
        gradient.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(color.a, 1f) });
        renderer.colorGradient = gradient;
        // Both ends start at the spawn point, so nothing shows until the first LateUpdate spreads
        // them.
        renderer.SetPosition(0, transform.position);
        renderer.SetPosition(1, transform.position);
        return renderer;
    }

    private void LateUpdate()
    {
        if (_core == null)
        {
            return;
        }

        Vector3 head = transform.position;
        Vector3 travelled = head - _start;
        float distance = travelled.magnitude;
        Vector3 back = distance > 0.01f ? -travelled / distance : -transform.forward;
        // The tail trails by at most the distance flown: with PulseLength 2.5, after 1 m the beam
        // is 1 m long and ends at the spawn point, and after 10 m it is 2.5 m. Before 0.01 m have
        // been flown, the backward direction comes from the transform.
        Vector3 tail = head + back * Mathf.Min(LaserStaff.PulseLength, distance);
        _core.SetPosition(0, tail);
        _core.SetPosition(1, head);
        _glow.SetPosition(0, tail);
        _glow.SetPosition(1, head);
    }
}
