/*
 * Adds four class passives and one spear ability, each hooking game methods through Harmony
 * patches. Each constructor stores the object in a static Instance that its nested static patches
 * read, and those patches do nothing while it is null. Settings are bound in BindExtra, and every
 * read falls back to the default when the entry is still null. Venom Strike works in two stages: a
 * hit gets a private hit type, and RPC_Damage turns that type into a static flag that the
 * SE_Poison.AddDamage patch reads, so poison stacks only for these hits. Bulwark keeps its trigger
 * and armor timers in fields that its block, hit and armor patches share.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
  // Archer: +10% pierce with crossbows, reload 10% shorter.
  internal sealed class Marksman : PassiveAbility
  {
    /// <summary>
    /// Set by the constructor, so the last Marksman built is the one every static patch below uses.
    /// </summary>
    internal static Marksman Instance;
    ConfigEntry<float> _pierce;
    ConfigEntry<float> _reload;

    internal Marksman() : base("Marksman", "passive_marksman") => Instance = this;
    protected override string English => "Master Shooter";
    protected override string Russian => "Мастер стрельбы";
    protected override string SummaryEn => "+10% pierce with crossbows, 10% faster reload.";
    protected override string SummaryRu => "+10% колющего урона арбалетов, перезарядка на 10% быстрее.";
    protected override float DefaultAdrenalineChance => 25f;

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      // The order counter goes up once for each entry, so these settings appear after the base
      // class's settings and in this sequence.
      _pierce = ConfigCategories.BindConfig<float>(config, section, "PassivePiercePercent", 10f,
          "EN: Percent more pierce damage with crossbows. " +
          "RU: На сколько процентов больше колющий урон арбалетов.",
          true, order++, new AcceptableValueRange<float>(0f, 200f));
      _reload = ConfigCategories.BindConfig<float>(config, section, "PassiveReloadPercent", 10f,
          "EN: Percent shorter crossbow reload. RU: На сколько процентов быстрее перезарядка арбалета.",
          true, order++, new AcceptableValueRange<float>(0f, 90f));
    }

    internal void Hit(HitData hit)
    {
      // Multiplies pierce by 1 plus the percent times Boost. For example, 10% with Boost 1 gives
      // ×1.1, and with Boost 2 it gives ×1.2. Other damage types are left as they are.
      hit.m_damage.m_pierce *= 1f + (_pierce?.Value ?? 10f) / 100f * Boost;
    }

    /// <summary>
    /// Accessors for private Attack fields, because the projectile prefix receives only the Attack
    /// and must find the shooter and weapon itself.
    /// </summary>
    static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterRef =
        Shared.FieldRef<Attack, Humanoid>("m_character");
    static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponRef =
        Shared.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
    static class ReloadPatch
    {
      static void Postfix(ItemDrop.ItemData __instance, ref float __result)
      {
        // Checks the local player, not whoever holds the item, and touches only items whose skill
        // is Crossbows.
        if (Instance == null || __instance?.m_shared == null ||
            __instance.m_shared.m_skillType != Skills.SkillType.Crossbows ||
            !Instance.ActiveFor(Player.m_localPlayer)) return;
        // The cut is clamped to 0–90%, so loading never drops below a tenth of its normal time.
        // For example, 10% with Boost 1.5 gives 0.15, so the load time becomes ×0.85.
        __result *= 1f - Mathf.Clamp((Instance._reload?.Value ?? 10f) / 100f * Instance.Boost, 0f, 0.9f);
      }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    static class ShotPatch
    {
      /// <summary>
      /// Runs before each projectile burst of a crossbow attack, so adrenaline is rolled once per
      /// burst rather than once per hit.
      /// </summary>
      static void Prefix(Attack __instance)
      {
        var humanoid = CharacterRef(__instance);
        var weapon = WeaponRef(__instance);
        if (Instance == null || weapon?.m_shared == null ||
            weapon.m_shared.m_skillType != Skills.SkillType.Crossbows ||
            !Instance.ActiveFor(humanoid)) return;
        Instance.RollAdrenaline((Player)humanoid);
      }
    }

    // A crossbow hit of the wearer
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class HitPatch
    {
      static void Prefix(Character __instance, HitData hit)
      {
        // Runs before damage is applied, so the raised pierce goes through the victim's
        // resistances. Only non-player victims count, and only when the hit's attacker has the
        // passive active.
        if (Instance != null && hit != null && hit.m_skill == Skills.SkillType.Crossbows &&
            __instance != null && !__instance.IsPlayer() && Instance.ActiveFor(hit.GetAttacker()))
          Instance.Hit(hit);
      }
    }
  }

  // "Falling stars": chance that a staff cast drops a smaller meteor on an enemy chasing us.
  // Mage: 10% chance, meteor for half the ability's damage, burning included.
  internal sealed class FallingMeteors : PassiveAbility
  {
    /// <summary>
    /// Set by the constructor; CastPatch reads settings and Boost through it.
    /// </summary>
    internal static FallingMeteors Instance;
    ConfigEntry<float> _chance;
    ConfigEntry<float> _share;
    ConfigEntry<float> _range;

    internal FallingMeteors() : base("FallingMeteors", "passive_falling_meteors") => Instance = this;
    protected override string English => "Falling Stars";
    protected override string Russian => "Падающие звёзды";
    protected override string SummaryEn => "10%: a spell drops a half-damage meteor on an enemy after you.";
    protected override string SummaryRu => "10%: заклинание роняет метеор в ½ урона на врага, что атакует вас.";
    protected override float DefaultAdrenalineChance => 15f;

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      // The chance is rolled per started staff attack, not per projectile or hit.
      _chance = ConfigCategories.BindConfig<float>(config, section, "PassiveMeteorChance", 10f,
          "EN: Percent chance that a staff spell calls a meteor. " +
          "RU: Шанс в процентах, что заклинание посоха призовёт метеор.",
          true, order++, new AcceptableValueRange<float>(0f, 100f));
      _share = ConfigCategories.BindConfig<float>(config, section, "PassiveMeteorDamage", 0.5f,
          "EN: The meteor's damage (and so its burning) as a share of the Meteor ability's. " +
          "RU: Урон метеора (а с ним и горение) в долях урона способности «Метеор».",
          true, order++, new AcceptableValueRange<float>(0.05f, 3f));
      // Radius around the mage's position passed to AbilityHits.EnemiesAround when searching for a
      // target.
      _range = ConfigCategories.BindConfig<float>(config, section, "PassiveMeteorRange", 30f,
          "EN: How far from the mage the enemy may be, in meters. " +
          "RU: На каком расстоянии от мага может быть враг, в метрах.",
          true, order++, new AcceptableValueRange<float>(5f, 100f));
    }

    // An enemy targeting the player, else any alerted one nearby
    static Character Pick(Player player, float range)
    {
      // Sorts enemies into two lists: those whose AI is targeting this player, and other alerted
      // ones. Enemies without a BaseAI are skipped. The first list wins whenever it is not empty,
      // a random member of the chosen list is returned, and null is returned when both lists are
      // empty.
      var ours = new List<Character>();
      var idle = new List<Character>();
      foreach (var enemy in AbilityHits.EnemiesAround(player, player.transform.position, range))
      {
        var ai = enemy.GetBaseAI();
        if (ai == null) continue;
        if (ai.GetTargetCreature() == player) ours.Add(enemy);
        else if (ai.IsAlerted()) idle.Add(enemy);
      }
      List<Character> pool = ours.Count > 0 ? ours : idle;
      return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    static class CastPatch
    {
      /// <summary>
      /// __result is false when the attack did not start, and then nothing is rolled. Adrenaline is
      /// rolled before the meteor chance, so every started staff attack rolls it even when no
      /// meteor falls.
      /// </summary>
      static void Postfix(Humanoid character, ItemDrop.ItemData weapon, bool __result)
      {
        if (!__result || Instance == null || weapon?.m_shared == null ||
            weapon.m_shared.m_skillType != Skills.SkillType.ElementalMagic ||
            !Instance.ActiveFor(character)) return;
        var player = (Player)character;
        Instance.RollAdrenaline(player);
        // Roll uses the setting, with 10 as the fallback percent, scaled by Boost.
        if (!PassiveAbility.Roll(Instance._chance, 10, Instance.Boost))
          return;
        Character target = Pick(player, Instance._range?.Value ?? 30f);
        Meteor meteor = null;
        // Takes the first Meteor in the class's pool. If the class has none, a passed roll drops
        // nothing.
        foreach (var ability in Instance.Class.Pool) meteor = meteor ?? ability as Meteor;
        // The damage share is also scaled by Boost. For example, 0.5 with Boost 1.2 asks the
        // Meteor to drop at 0.6 of its damage on the target's current position.
        if (target != null && meteor != null)
          meteor.DropAt(player, target.transform.position, (Instance._share?.Value ?? 0.5f) * Instance.Boost, false);
      }
    }
  }

  // "Venom strike": chance that a spear hit is poisoned for a while. Shaman: 15%.
  internal sealed class PoisonStrike : PassiveAbility
  {
    // A hit type the game does not use, marking our poisoned hits
    internal const HitData.HitType VenomTag = (HitData.HitType)203;

    /// <summary>
    /// Set by the constructor; the patches reach the settings and Seconds/MaxSeconds through it.
    /// </summary>
    internal static PoisonStrike Instance;
    /// <summary>
    /// Static because it links two patches. It is true only between TagPatch's prefix and the end
    /// of that RPC_Damage call.
    /// </summary>
    static bool _venom;   // the next damage the character takes is one of ours
    ConfigEntry<float> _chance;
    ConfigEntry<float> _instant;
    ConfigEntry<float> _poison;
    ConfigEntry<float> _seconds;
    ConfigEntry<float> _maxSeconds;

    internal PoisonStrike() : base("PoisonStrike", "passive_poison_strike") => Instance = this;
    protected override string English => "Venom Strike";
    protected override string Russian => "Ядовитый удар";
    protected override string SummaryEn => "15%: a spear hit deals +50% and poison of 50% over 8 s; stacks to 60 s.";
    protected override string SummaryRu => "15%: удар копьём +50% и яд 50% урона за 8 с; стакается до 60 с.";
    protected override float DefaultAdrenalineChance => 15f;
    /// <summary>
    /// Clamped again here, so one dose lasts 1–60 s whatever the stored value is.
    /// </summary>
    float Seconds => Mathf.Clamp(_seconds?.Value ?? 8f, 1f, 60f);
    /// <summary>
    /// Never shorter than one dose. For example, Seconds 8 with a max of 5 gives 8.
    /// </summary>
    float MaxSeconds => Mathf.Max(Seconds, Mathf.Clamp(_maxSeconds?.Value ?? 60f, 1f, 600f));

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      _chance = ConfigCategories.BindConfig<float>(config, section, "PassivePoisonChance", 15f,
          "EN: Percent chance that a spear or atgeir hit (melee, thrown or Spear Volley) is poisoned. " +
          "RU: Шанс в процентах, что удар копьём или атгейром (вблизи, броском или «Градом копий») отравит.",
          true, order++, new AcceptableValueRange<float>(0f, 100f));
      _instant = ConfigCategories.BindConfig<float>(config, section, "PassivePoisonInstant", 0.5f,
          "EN: Extra damage at once as a share of the hit. RU: Добавочный урон сразу в долях удара.",
          true, order++, new AcceptableValueRange<float>(0f, 5f));
      _poison = ConfigCategories.BindConfig<float>(config, section, "PassivePoisonOverTime", 0.5f,
          "EN: Poison of one dose as a share of the weapon's damage (the spear in hand; a thrown " +
          "spear's own hit). RU: Яд одной дозы в долях урона оружия (копья в руке; у брошенного " +
          "копья — его удара).",
          true, order++, new AcceptableValueRange<float>(0f, 5f));
      _seconds = ConfigCategories.BindConfig<float>(config, section, "PassivePoisonSeconds", 8f,
          "EN: Seconds one dose of poison lasts; a new dose adds its seconds to the time left. " +
          "RU: Сколько секунд действует одна доза яда; новая доза прибавляет свои секунды к " +
          "оставшемуся времени.",
          true, order++, new AcceptableValueRange<float>(1f, 60f));
      _maxSeconds = ConfigCategories.BindConfig<float>(config, section, "PassivePoisonMaxSeconds", 60f,
          "EN: Every dose of poison (this passive's and Spear Volley's) adds its damage to what " +
          "is left and its seconds to the time left, but the poison never lasts longer than " +
          "this; the damage still adds up. " +
          "RU: Каждая доза яда (этой пассивки и «Града копий») прибавляет свой урон к оставшемуся " +
          "и свои секунды к оставшемуся времени, но яд не длится дольше этого; урон всё равно " +
          "складывается.",
          true, order++, new AcceptableValueRange<float>(1f, 600f));
    }

    // A spear or atgeir hit about to deal damage
    internal void Hit(Player player, HitData hit)
    {
      // After a passed roll, the instant bonus comes from the hit's own combat damage. The poison
      // comes from the held weapon's damage when that weapon is a spear or atgeir, and from the
      // hit otherwise. For example, a hit of 40 with a spear of 50, shares of 0.5 and boost 1 adds
      // 20 damage and 25 poison.
      float boost = Boost;
      if (!PassiveAbility.Roll(_chance, 15, boost)) return;
      float hitBase = Abilities.CombatDamage(hit.m_damage);
      var weapon = ((Humanoid)player).GetCurrentWeapon();
      float poisonBase = weapon?.m_shared != null &&
          (weapon.m_shared.m_skillType == Skills.SkillType.Spears ||
           weapon.m_shared.m_skillType == Skills.SkillType.Polearms)
          ? Abilities.CombatDamage(weapon.GetDamage())
          : hitBase;
      hit.m_damage.m_damage += hitBase * (_instant?.Value ?? 0.5f) * boost;
      hit.m_damage.m_poison += poisonBase * (_poison?.Value ?? 0.5f) * boost;
      // Only plain player hits are retagged, so other hit types keep their meaning. The tag
      // travels with the HitData into RPC_Damage, where TagPatch reads it and puts PlayerHit back.
      if (hit.m_hitType == HitData.HitType.PlayerHit) hit.m_hitType = VenomTag;
    }

    // A Spear Volley arrow landed: adds its one-dose share of the poison, the true hit,
    // to the dose already about to bite
    internal void VolleyDose(ItemDrop.ItemData weapon, HitData hit)
    {
      // Unlike Hit, this has no roll and no Boost. It always tags the hit, whatever type it had
      // before.
      float poisonBase = weapon?.m_shared != null ? Abilities.CombatDamage(weapon.GetDamage())
          : Abilities.CombatDamage(hit.m_damage);
      hit.m_damage.m_poison += poisonBase * (_poison?.Value ?? 0.5f);
      hit.m_hitType = VenomTag;
    }

    /// <summary>
    /// Accessors for private status-effect fields. If any of them is null, StackPatch leaves poison
    /// to the game.
    /// </summary>
    static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef =
        Shared.FieldRef<StatusEffect, float>("m_time");
    static readonly AccessTools.FieldRef<SE_Poison, float> LeftRef =
        Shared.FieldRef<SE_Poison, float>("m_damageLeft");
    static readonly AccessTools.FieldRef<SE_Poison, float> PerHitRef =
        Shared.FieldRef<SE_Poison, float>("m_damagePerHit");

    // Carries the type from the damage message to the actual status effect below
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class TagPatch
    {
      /// <summary>
      /// Runs first so that the flag is set and the type restored before other prefixes on
      /// RPC_Damage look at the hit. The flag is cleared at the start so it cannot carry over from
      /// an earlier call.
      /// </summary>
      [HarmonyPriority(Priority.First)]
      static void Prefix(HitData hit)
      {
        _venom = false;
        if (hit != null && hit.m_hitType == VenomTag)
        {
          hit.m_hitType = HitData.HitType.PlayerHit;
          _venom = true;
        }
      }

      /// <summary>
      /// A finalizer runs even when RPC_Damage throws, so the flag cannot outlive the call and
      /// stack poison from a later, untagged hit.
      /// </summary>
      static void Finalizer() => _venom = false;
    }

    // Poison stacks instead of being replaced - damage summed, seconds summed and capped
    [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
    static class StackPatch
    {
      /// <summary>
      /// Returning true lets the game's own AddDamage run: for untagged poison, for zero damage, or
      /// when an accessor is missing. Returning false replaces it entirely.
      /// </summary>
      static bool Prefix(SE_Poison __instance, float damage)
      {
        if (!_venom || Instance == null || TimeRef == null || LeftRef == null || PerHitRef == null ||
            damage <= 0f) return true;
        // Time left on the running poison. Once it has run out, its leftover damage is dropped
        // rather than carried over.
        float timeLeft = Mathf.Max(0f, __instance.m_ttl - TimeRef(__instance));
        float left = timeLeft > 0f ? Mathf.Max(0f, LeftRef(__instance)) : 0f;
        // what is left plus one more dose of this passive's seconds, capped;
        // shown as a fresh dose running out over that whole time
        float newttl = Mathf.Min(timeLeft + Instance.Seconds, Instance.MaxSeconds);
        // The number of ticks over the new duration, with the interval held to at least 0.1 s so
        // the division stays finite. For example, 13 s at a 1 s interval gives 13 ticks, and the
        // result is never below 1.
        int hits = Mathf.Max(1, (int)(newttl / Mathf.Max(0.1f, __instance.m_damageInterval)));
        LeftRef(__instance) = left + damage;
        // The summed damage is spread evenly over the ticks. For example, 30 left plus 25 new,
        // over 13 ticks, is about 4.23 per tick.
        PerHitRef(__instance) = (left + damage) / hits;
        __instance.m_ttl = newttl;
        // Restarting the clock makes the whole new duration run from now.
        TimeRef(__instance) = 0f;
        return false;
      }
    }

    // A spear or atgeir hit of the wearer
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class HitPatch
    {
      static void Prefix(Character __instance, HitData hit)
      {
        // The hit must come from a Player with the passive active, strike a non-player, and use
        // the Spears or Polearms skill.
        if (Instance != null && hit != null && __instance != null && !__instance.IsPlayer() &&
            (hit.m_skill == Skills.SkillType.Spears || hit.m_skill == Skills.SkillType.Polearms) &&
            hit.GetAttacker() is Player player && Instance.ActiveFor(player))
          Instance.Hit(player, hit);
      }
    }
  }

  // "Impregnable": blocking or being hit heals 5% HP and gives 30 armor for 6 s. Tank: 15%.
  internal sealed class Bulwark : PassiveAbility
  {
    /// <summary>
    /// Set by the constructor; all four patches go through it.
    /// </summary>
    internal static Bulwark Instance;
    ConfigEntry<float> _chance;
    ConfigEntry<float> _heal;
    ConfigEntry<float> _armor;
    ConfigEntry<float> _seconds;
    ConfigEntry<float> _cooldown;
    /// <summary>
    /// The game time before which no new trigger takes effect.
    /// </summary>
    float _ready;    // the internal pause between triggers
    /// <summary>
    /// The game time when the armor ends; ArmorPatch compares Time.time against it.
    /// </summary>
    float _until;    // the armor is working

    // The status effect shown while the talent's armor works
    SE_Stats _shown;

    internal Bulwark() : base("Bulwark", "passive_bulwark") => Instance = this;
    protected override string English => "Bulwark";
    protected override string Russian => "Твердыня";
    protected override string SummaryEn => "15%: a hit or block heals 5% and gives +30 armor for 6 s (per 10 s).";
    protected override string SummaryRu => "15%: удар или блок — +5% здоровья и +30 брони на 6 с (раз в 10 с).";

    /// <summary>
    /// Both cooldown values come from _ready and the rest setting. The total is kept at 0.01 or
    /// more even when the rest is set to 0.
    /// </summary>
    internal override float CooldownLeft => Mathf.Max(0f, _ready - Time.time);
    internal override float CooldownTotal => Mathf.Max(0.01f, _cooldown?.Value ?? 10f);
    protected override float DefaultAdrenalineChance => 25f;   // the Tank: +25%
    internal override float ShownSeconds => Mathf.Max(0f, _until - Time.time);
    internal float HealPercent => _heal?.Value ?? 5f;
    internal float Armor => _armor?.Value ?? 30f;
    internal float ArmorSeconds => _seconds?.Value ?? 6f;
    internal float RestSeconds => _cooldown?.Value ?? 10f;

    // Played when it heals
    static readonly string[] HealEffect = { "vfx_Potion_health_medium", "sfx_Potion_health_medium" };

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      _chance = ConfigCategories.BindConfig<float>(config, section, "PassiveBulwarkChance", 15f,
          "EN: Percent chance that a hit or a block triggers it. " +
          "RU: Шанс в процентах, что удар или блок его вызовет.",
          true, order++, new AcceptableValueRange<float>(0f, 100f));
      _heal = ConfigCategories.BindConfig<float>(config, section, "PassiveBulwarkHeal", 5f,
          "EN: Health restored, percent of max health. RU: Сколько здоровья восстанавливается, в процентах от максимума.",
          true, order++, new AcceptableValueRange<float>(0f, 100f));
      _armor = ConfigCategories.BindConfig<float>(config, section, "PassiveBulwarkArmor", 30f,
          "EN: Armor added. RU: Сколько брони добавляется.", true, order++, new AcceptableValueRange<float>(0f, 500f));
      _seconds = ConfigCategories.BindConfig<float>(config, section, "PassiveBulwarkArmorSeconds", 6f,
          "EN: How long the armor lasts, seconds. RU: Сколько секунд держится броня.",
          true, order++, new AcceptableValueRange<float>(1f, 60f));
      _cooldown = ConfigCategories.BindConfig<float>(config, section, "PassiveBulwarkRestSeconds", 10f,
          "EN: Seconds before it can trigger again. RU: Через сколько секунд может сработать снова.",
          true, order++, new AcceptableValueRange<float>(0f, 120f));
    }

    // The local player's active class has learned the Bulwark talent
    internal bool TalentActive(Character character) =>
        character is Player player && player == Player.m_localPlayer && On && Class != null
            && ClassTalents.Active?.Class == Class && TankTalents.BulwarkRank > 0;

    // Rolls the chance and, past the pause, heals and raises the armor
    internal void Trigger(Player player)
    {
      // The talent path uses the talent's own chance and a fixed boost of 1. Otherwise the
      // setting's chance is scaled by Boost.
      bool talent = TalentActive(player);
      float boost = talent ? 1f : Boost;
      bool hit = talent ? Random.value * 100f < TankTalents.BulwarkChance
          : PassiveAbility.Roll(_chance, 15, boost);
      // The chance is rolled even during the pause, but nothing happens until _ready has passed.
      if (Time.time < _ready || !hit) return;
      // Both timers restart only on a trigger that takes effect.
      _ready = Time.time + (_cooldown?.Value ?? 10f);
      _until = Time.time + (_seconds?.Value ?? 6f);
      // For example, 200 max health at 5% and boost 1 heals 10.
      player.Heal(player.GetMaxHealth() * (_heal?.Value ?? 5f) / 100f * boost, true);
      AbilityFx.Play(player.transform.position, Quaternion.identity, HealEffect);
      if (talent)
      {
        // The status effect is built once and reused. Only its duration is refreshed on each
        // trigger, and it is shown only on the talent path.
        if (_shown == null)
        {
          _shown = ScriptableObject.CreateInstance<SE_Stats>();
          _shown.name = "SE_QUAVETO_BulwarkTalent";
          _shown.m_name = Name;
          _shown.m_tooltip = Summary;
          _shown.m_icon = Icon;
        }
        _shown.m_ttl = _seconds?.Value ?? 6f;
        player.GetSEMan()?.AddStatusEffect(_shown, true, 0, 0f, -1);
      }
    }

    // A successful block triggers it
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class BlockPatch
    {
      /// <summary>
      /// Only a block that succeeded triggers it. The cast assumes the blocker is a Player, which
      /// TalentActive checks itself.
      /// </summary>
      static void Postfix(Humanoid __instance, bool __result)
      {
        if (__result && Instance != null &&
            (Instance.ActiveFor(__instance) || Instance.TalentActive(__instance)))
          Instance.Trigger((Player)__instance);
      }
    }

    // Being hit triggers it too
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class HitPatch
    {
      static void Postfix(Character __instance, HitData hit)
      {
        // Runs after the damage RPC and needs an attacker, so damage with no attacker never
        // triggers it.
        if (hit != null && hit.HaveAttacker() && Instance != null &&
            (Instance.ActiveFor(__instance) || Instance.TalentActive(__instance)))
          Instance.Trigger((Player)__instance);
      }
    }

    // The armor while it works (local player only)
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    static class ArmorPatch
    {
      static void Postfix(Player __instance, ref float __result)
      {
        // The bonus is added only while _until lies ahead and only for the local player. It is
        // Boost-scaled outside the talent, scaled by the amulet tier and armor-growth factors, and
        // rounded. For example, 30 with every factor at 1 adds 30.
        if (Instance != null && __instance == Player.m_localPlayer && Time.time < Instance._until)
          __result += Mathf.Round(
              (Instance._armor?.Value ?? 30f) * (Instance.TalentActive(__instance) ? 1f : Instance.Boost)
              * ArmorLevels.ArmorBaseFactor(Abilities.AmuletTier(__instance))
              * ArmorLevels.ArmorGrowth(__instance, __result));
      }
    }
  }

  // "Long lunge": a longer spear lunge. Ranger: 2x damage, +2.5 m reach.
  internal sealed class LongLunge : Ability
  {
    ConfigEntry<float> _damage;
    ConfigEntry<float> _reach;

    /// <summary>
    /// Unlike the passives, this sets no static Instance.
    /// </summary>
    internal LongLunge() : base("LongLunge", "ability_long_lunge") { }
    protected override float DefaultCost => 30f;
    protected override float DefaultCooldown => 8f;
    protected override float DefaultDamagePerRank => 10f;   // the Ranger's 10%
    protected override string English => "Long Lunge";
    protected override string Russian => "Длинный выпад";

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      _damage = ConfigCategories.BindConfig<float>(config, section, "LongLungeDamage", 2f,
          "EN: Damage as a share of a normal hit. RU: Урон в долях обычного удара.",
          true, order++, new AcceptableValueRange<float>(0.1f, 10f));
      _reach = ConfigCategories.BindConfig<float>(config, section, "LongLungeReach", 2.5f,
          "EN: Meters added to the weapon's reach. A spear reaches about 1.9, an atgeir 3.2. " +
          "RU: Сколько метров добавляется к дальности оружия. Копьё достаёт примерно на 1,9, атгейр на 3,2.",
          true, order++, new AcceptableValueRange<float>(0f, 8f));
    }

    internal override bool Activate(Player player)
    {
      // Fails when nothing is held or the weapon has no attack. Otherwise it builds a spear_poke
      // attack from the held weapon, with damage equal to the weapon's multiplier × share ×
      // AbilityFactor × Power. For example, 1 × 2 × 1 × 1 is twice a normal hit.
      var current = player.GetCurrentWeapon();
      if (current?.m_shared?.m_attack == null) return false;
      var attack = MeleeRunner.Template(current, "spear_poke", 1);
      attack.m_damageMultiplier = current.m_shared.m_attack.m_damageMultiplier
          * (_damage?.Value ?? 2f) * Abilities.AbilityFactor(player, current) * Power;
      // Reach adds to the weapon's own range. For example, a spear's 1.9 m plus 2.5 gives 4.4 m.
      attack.m_attackRange = current.m_shared.m_attack.m_attackRange + (_reach?.Value ?? 2.5f);
      // A narrow cone and ray keep the lunge aimed straight ahead, and extra force and stagger
      // push the target back.
      attack.m_attackAngle = 20f;
      attack.m_attackRayWidth = 0.6f;
      attack.m_attackHeight = 1.2f;
      attack.m_forceMultiplier = 3f;
      attack.m_staggerMultiplier = 2f;
      // Returns whether MeleeRunner started the attack.
      return MeleeRunner.Start(player, attack, 1, 1f, false);
    }

  }
}
