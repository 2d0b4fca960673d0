using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
  // A summoned skeleton on a fuse. The friendly kind follows its caller, hits
  // with a fixed sword blow and blows up next to an enemy when its time runs out.
  // The hostile kind, sword or bow, hunts players and blows up on death only
  // when it was given a blast.
  internal sealed class Bomber : MonoBehaviour
  {
    private const string ZdoUntil = "quaveto_bomberUntil";
    private const string ZdoHit = "quaveto_bomberHit";
    private const string ZdoBlast = "quaveto_bomberBlast";
    private const string ZdoRadius = "quaveto_bomberRadius";
    private const string ZdoTrigger = "quaveto_bomberTrigger";
    private const string ZdoCrumble = "quaveto_bomberCrumble"; // the lifetime ran out, nothing near: no blast
    private const string ZdoBlasts = "quaveto_bomberBlasts";   // the hostile kind carries a blast at all

    internal const string Prefab = "QUAVETO_BoneBomber"; // the friendly bomber
    internal const string SwordPrefab = "QUAVETO_BonecallerSkeleton";
    internal const string ArcherPrefab = "QUAVETO_BonecallerArcher";

    private static GameObject _prefab;
    private static GameObject _sword;
    private static GameObject _archer;
    private static bool _failed;
    private static bool _swordFailed;
    private static bool _archerFailed;
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef =
      Shared.FieldRef<MonsterAI, Character>("m_targetCreature");

    private ZNetView _nview;
    private Character _character;
    private bool _done;
    private bool _hostile;
    private static bool _blasting;

    // The blow it lands is the bomber's to say.
    internal float HitDamage =>
      _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(ZdoHit, 10f) : 10f;

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class HitPatch
    {
      // A friendly bomber's hit deals its own slash damage instead of its weapon's;
      // the blast itself is left alone.
      [HarmonyPriority(Priority.First)]
      private static void Prefix(Character __instance, HitData hit)
      {
        // While a blast is being dealt the attacker is ignored, so the bomber's slash override
        // never replaces the blast's blunt damage.
        var attacker = _blasting ? null : hit?.GetAttacker();
        // Players and self-hits keep their own damage; only a creature carrying a friendly Bomber
        // gets its blow replaced.
        if (attacker == null || attacker.IsPlayer() || __instance == attacker)
          return;
        var bomber = attacker.GetComponent<Bomber>();
        if (bomber != null && !bomber._hostile)
          hit.m_damage = new HitData.DamageTypes { m_slash = bomber.HitDamage };
      }
    }

    // The friendly skeleton to build a bomber onto, made the first time one is wanted;
    // only its name, weapons and loot are changed.
    internal static GameObject PrefabObject()
    {
      // A failed build is remembered so it is not retried every call; a missing PrefabManager
      // returns whatever was built so far, possibly null.
      if (_prefab != null || _failed || PrefabManager.Instance == null)
        return _prefab;
      var sword = PrefabManager.Instance.GetPrefab("skeleton_sword2");
      // Both source prefabs must exist before cloning, because the clone's only weapon is this
      // sword.
      if (PrefabManager.Instance.GetPrefab("Skeleton_Friendly") == null || sword == null)
        return null; // try again later: the prefabs may not be in yet
      try
      {
        var clone = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Skeleton_Friendly");
        var humanoid = clone != null ? clone.GetComponent<Humanoid>() : null;
        if (humanoid == null)
        {
          // No Humanoid means no weapons or name to set, so it counts as a failure and no bomber
          // prefab is registered.
          _failed = true;
          Shared.Log.LogError("QUAVETO: the bone bomber could not be made.");
          return null;
        }
        humanoid.m_name = "$enemy_quaveto_bomber";
        humanoid.m_defaultItems = Array.Empty<GameObject>();
        humanoid.m_randomWeapon = new[] { sword };
        humanoid.m_randomShield = Array.Empty<GameObject>();
        humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
        NoLoot(clone);
        // The Bomber component sits on the prefab, so every instance spawned from it carries one
        // and runs Awake on spawn.
        clone.AddComponent<Bomber>();
        PrefabManager.Instance.AddPrefab(clone);
        _prefab = clone;
      }
      catch (Exception e)
      {
        _failed = true;
        Shared.Log.LogError("QUAVETO: the bone bomber failed. " + e);
      }
      return _prefab;
    }

    // The Bonecaller's skeleton: a clone of the plain Skeleton keeping only the
    // weapons of the wanted kind, sword or bow; with none left it gets the
    // skeleton's own sword or bow.
    internal static GameObject HostileObject(bool archer)
    {
      var existing = archer ? _archer : _sword;
      // Sword and archer are built and fail separately; a failed archer does not stop the sword
      // kind.
      if (existing != null || (archer ? _archerFailed : _swordFailed) || PrefabManager.Instance == null)
        return existing;
      var source = PrefabManager.Instance.GetPrefab("Skeleton");
      if (source == null)
        return null;
      try
      {
        var clone = PrefabManager.Instance.CreateClonedPrefab(
          archer ? ArcherPrefab : SwordPrefab, source);
        var humanoid = clone != null ? clone.GetComponent<Humanoid>() : null;
        if (humanoid == null)
          throw new InvalidOperationException("no Humanoid on the skeleton");
        // When no weapon of the wanted kind survives the filtering, the sets are cleared and a
        // single fallback weapon is given; if even that prefab is missing, the skeleton keeps what
        // the filtering left.
        if (!KeepWeapons(humanoid, archer))
        {
          var weapon = PrefabManager.Instance.GetPrefab(archer ? "skeleton_bow" : "skeleton_sword");
          if (weapon != null)
          {
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomWeapon = new[] { weapon };
          }
        }
        NoLoot(clone);
        clone.AddComponent<Bomber>();
        PrefabManager.Instance.AddPrefab(clone);
        if (archer)
          _archer = clone;
        else
          _sword = clone;
      }
      catch (Exception e)
      {
        // Only the kind that threw is marked failed, so the other kind can still be built later.
        if (archer)
          _archerFailed = true;
        else
          _swordFailed = true;
        Shared.Log.LogError("QUAVETO: the Bonecaller's skeleton failed. " + e);
      }
      return archer ? _archer : _sword;
    }

    // A skeleton's body drops nothing, whatever the prefab it came from holds.
    private static void NoLoot(GameObject clone)
    {
      var drops = clone.GetComponent<CharacterDrop>();
      if (drops != null)
        drops.m_drops = new List<CharacterDrop.Drop>();
    }

    private static ItemDrop.ItemData.SharedData SharedOf(GameObject item) =>
      item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
    private static bool IsBow(GameObject item) => SharedOf(item)?.m_skillType == Skills.SkillType.Bows;
    private static bool IsWeapon(GameObject item)
    {
      var shared = SharedOf(item);
      return shared != null && (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
        shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
        shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
        shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
    }

    // Keeps the random sets, random weapons and default items that fit the wanted
    // kind (bows or not) and drops the weapons of the other kind; an archer gets no
    // shield. The result says whether any weapon of the wanted kind is left.
    private static bool KeepWeapons(Humanoid humanoid, bool bows)
    {
      var anySetKept = false;
      var keptSets = new List<Humanoid.ItemSet>();
      // A set is kept only if it holds a weapon and its bow-or-not matches; sets with armor only,
      // or mixing in the other kind, are dropped.
      foreach (var set in humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet>())
      {
        if (set?.m_items == null)
          continue;
        if (Array.Exists(set.m_items, IsWeapon) &&
            Array.Exists(set.m_items, IsBow) == bows)
        {
          keptSets.Add(set);
          anySetKept = true;
        }
      }
      humanoid.m_randomSets = keptSets.ToArray();
      humanoid.m_randomWeapon = Array.FindAll(humanoid.m_randomWeapon ?? Array.Empty<GameObject>(),
        w => IsWeapon(w) && IsBow(w) == bows);
      // Non-weapon default items stay whatever the kind; only weapons of the other kind are
      // removed.
      humanoid.m_defaultItems = Array.FindAll(humanoid.m_defaultItems ?? Array.Empty<GameObject>(),
        i => !IsWeapon(i) || IsBow(i) == bows);
      var hasWeapons = anySetKept || humanoid.m_randomWeapon.Length > 0 ||
        Array.Exists(humanoid.m_defaultItems, IsWeapon);
      if (bows)
        humanoid.m_randomShield = Array.Empty<GameObject>();
      return hasWeapons;
    }

    // A friendly bomber in front of the player, following him, with a fixed health and fuse.
    internal static Character Spawn(Player player, Vector3 at, float health,
      float hit, float blast, float radius, float seconds, float trigger, float sense)
    {
      var character = Make(PrefabObject(), at, player.transform.forward, sense);
      if (character == null)
        return null;
      var zdo = character.GetComponent<ZNetView>().GetZDO();
      SetFuse(zdo, blast, radius, seconds, trigger);
      // The blow is at least 1, so a zero share of power still hits.
      zdo.Set(ZdoHit, Mathf.Max(1f, hit));
      var total = Mathf.Max(1f, health);
      // The maximum health is stored on the ZDO as well as set on the character, so it is readable
      // from the networked object rather than only this instance.
      zdo.Set("quaveto_fixedMaxHealth", total);
      // Level 1 is set before the health, so the health set afterwards is not changed by a later
      // level roll.
      Plugin.SetRolledLevel(character, 1);
      character.SetMaxHealth(total);
      character.SetHealth(total);
      var tameable = character.GetComponent<Tameable>();
      // Commanding the tame with the player makes it follow him; the blast's owner is later looked
      // up from the follow value.
      tameable?.Command(player, false);
      character.GetBaseAI()?.Alert();
      return character;
    }

    // The hostile kind: hunts players, stays by day and starts out alert, aimed at
    // the closest player within its sense range. A bomber among them gets a blast
    // worth the given percent of its own hit.
    internal static Character SpawnHostile(Character master, Vector3 at, bool archer, bool bomber,
      float blastPercent, float radius, float seconds, float trigger, float sense, int stars, string allyOf)
    {
      var forward = master != null ? master.transform.forward : Vector3.forward;
      var character = Make(HostileObject(archer), at, forward, sense);
      if (character == null)
        return null;
      var zdo = character.GetComponent<ZNetView>().GetZDO();
      zdo.Set("quaveto_affix", -1); // no affix for it
      if (!string.IsNullOrEmpty(allyOf))
        zdo.Set("quaveto_chiefOf", allyOf);
      // Stars are clamped to 0..15 and the level is one higher, e.g. 2 stars gives level 3.
      Plugin.SetRolledLevel(character, Mathf.Clamp(stars, 0, 15) + 1);
      // Health is refilled after the level is set, so it starts at the new maximum.
      character.SetHealth(character.GetMaxHealth());
      if (bomber)
      {
        zdo.Set(ZdoBlasts, true);
        // The blast is a percent of its own hit: a hit of 40 at 50 percent gives 20 blunt damage.
        SetFuse(zdo, AffixEffects.MobHit(character) * Mathf.Max(0f, blastPercent) / 100f,
          radius, seconds, trigger);
      }
      if (character.GetBaseAI() is MonsterAI monster)
      {
        monster.SetHuntPlayer(true);
        monster.SetDespawnInDay(false);
        monster.Alert();
        var player = Player.GetClosestPlayer(at, sense);
        // The target is set only when the field accessor was found and the player is alive.
        if (player != null && !player.IsDead() && TargetRef != null)
          TargetRef(monster) = player;
      }
      return character;
    }

    private static void SetFuse(ZDO zdo, float blast, float radius, float seconds, float trigger)
    {
      // The fuse is stored as an absolute server time in ticks, at least one second ahead, so
      // whichever peer owns the ZDO can check it.
      zdo.Set(ZdoUntil, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(Mathf.Max(1f, seconds)).Ticks);
      zdo.Set(ZdoBlast, Mathf.Max(0f, blast));
      // Radius and trigger are at least half a meter, so a zero setting still reaches something.
      zdo.Set(ZdoRadius, Mathf.Max(0.5f, radius));
      zdo.Set(ZdoTrigger, Mathf.Max(0.5f, trigger));
    }

    private static Character Make(GameObject prefab, Vector3 at, Vector3 facing, float sense)
    {
      if (prefab == null || ZNet.instance == null)
        return null;
      // Facing is flattened; a near-vertical or zero direction falls back to world forward, since
      // LookRotation cannot use a zero vector.
      facing.y = 0f;
      var creature = UnityEngine.Object.Instantiate(prefab, at,
        Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward));
      var nview = creature.GetComponent<ZNetView>();
      var character = creature.GetComponent<Character>();
      // A creature without a valid view or Character returns null, while the instantiated object
      // stays in the scene.
      if (nview == null || !nview.IsValid() || character == null)
        return null;
      var baseAI = character.GetBaseAI();
      if (baseAI != null)
      {
        // The caller's range sets how far it sees and hears.
        baseAI.m_viewRange = sense;
        baseAI.m_hearRange = sense;
      }
      AbilityFx.Play(at, Quaternion.identity, new[] { "fx_summon_skeleton_spawn" });
      return character;
    }

    // Ends a bomber at once without a blast, e.g. when too many are alive.
    internal static void Crumble(Character character)
    {
      var nview = character != null ? character.GetComponent<ZNetView>() : null;
      // Only the owner writes the ZDO and kills it; on other peers this does nothing.
      if (nview != null && nview.IsValid() && nview.IsOwner() && !character.IsDead())
      {
        // The crumble flag goes in before health drops, so OnDeath sees it and plays no blast.
        nview.GetZDO().Set(ZdoCrumble, true);
        character.SetHealth(0f);
      }
    }

    private void Awake()
    {
      _nview = GetComponent<ZNetView>();
      _character = GetComponent<Character>();
      var prefabName = Utils.GetPrefabName(gameObject);
      // Whether it is hostile is read from the prefab name, since all three prefabs share this
      // component.
      _hostile = prefabName == SwordPrefab || prefabName == ArcherPrefab;
      if (_character != null)
        _character.m_onDeath += OnDeath;
      InvokeRepeating(nameof(Tick), 0.5f, 0.25f);
    }

    // Out of its time: it dies, blowing up if an enemy is near and crumbling otherwise.
    private void Tick()
    {
      // Only the owner ticks the fuse, so the death happens once across peers.
      if (_done || _nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
          _character == null || _character.IsDead() || ZNet.instance == null)
        return;
      var until = _nview.GetZDO().GetLong(ZdoUntil, 0L);
      // A bomber with no fuse stored (zero) never times out.
      if (until <= 0L || ZNet.instance.GetTime().Ticks < until)
        return;
      // Checked at expiry: with no enemy in trigger range the flag makes OnDeath crumble it.
      if (EnemyNear() == null)
        _nview.GetZDO().Set(ZdoCrumble, true);
      _character.SetHealth(0f);
    }

    private Character EnemyNear()
    {
      var radius = _nview.GetZDO().GetFloat(ZdoTrigger, 6f);
      var around = new List<Character>();
      Character.GetCharactersInRange(_character.transform.position, radius, around);
      foreach (var candidate in around)
        if (IsTarget(candidate))
          return candidate;
      return null;
    }

    // What it blows up for and what the blast hurts: its living enemies; the
    // friendly kind spares players and tamed creatures.
    private bool IsTarget(Character candidate) =>
      candidate != null && candidate != _character && !candidate.IsDead() &&
      BaseAI.IsEnemy(_character, candidate) &&
      (_hostile || (!candidate.IsPlayer() && !candidate.IsTamed()));

    private void OnDeath()
    {
      if (_done || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
        return;
      // Marked done first so a second death callback does nothing.
      _done = true;
      var zdo = _nview.GetZDO();
      var center = _character.GetCenterPoint();
      if (_hostile && !zdo.GetBool(ZdoBlasts, false))
        return; // a plain raider dies without the boom
      // Enemies are checked again at death, so a bomber killed early with nobody near also
      // crumbles.
      if (zdo.GetBool(ZdoCrumble, false) || EnemyNear() == null)
      {
        // Crumbling: the skeleton's own death effects.
        AbilityFx.Play(center, Quaternion.identity, new[] { "vfx_skeleton_death", "sfx_skeleton_death" });
        return;
      }
      try
      {
        Blast(center, zdo);
      }
      catch (Exception e)
      {
        Shared.Log.LogWarning("QUAVETO: a bone bomber's blast failed: " + e.Message);
      }
    }

    private void Blast(Vector3 center, ZDO zdo)
    {
      var damage = zdo.GetFloat(ZdoBlast, 0f);
      var radius = zdo.GetFloat(ZdoRadius, 4f);
      // The visual blast plays even when there is no damage to deal.
      WorldFx.Blast(center, radius * 0.6f, 0.6f);
      if (damage <= 0f)
        return;
      // The friendly kind's blast is credited to the player it follows; the hostile kind's to itself.
      var owner = _hostile ? null : Shared.FindPlayer(zdo.GetString(ZDOVars.s_follow));
      var around = new List<Character>();
      Character.GetCharactersInRange(center, radius, around);
      // The flag is reset in finally, so a throwing Damage call cannot leave the hit override
      // switched off for good.
      _blasting = true;
      try
      {
        BlastAll(around, center, damage, radius, owner);
      }
      finally
      {
        _blasting = false;
      }
    }

    private void BlastAll(List<Character> around, Vector3 center, float damage, float radius, Player owner)
    {
      foreach (var target in around)
        if (IsTarget(target))
        {
          var hit = new HitData
          {
            m_damage = new HitData.DamageTypes { m_blunt = damage },
            m_point = target.GetCenterPoint(),
            m_dir = (target.transform.position - center).normalized,
            m_pushForce = 40f,
            m_staggerMultiplier = 2f,
            m_skillRaiseAmount = 0f,
            m_dodgeable = false,
            m_blockable = false,
            m_radius = radius,
            m_hitType = owner != null ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
          };
          // With no player found, the skeleton itself is the attacker and the hit counts as an
          // enemy hit.
          hit.SetAttacker(owner != null ? owner : _character);
          target.Damage(hit);
        }
    }
  }
}
