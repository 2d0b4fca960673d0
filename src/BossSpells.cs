/*
 * Casts four boss spells and the client-side effects around them: a homing poison cocoon, a meteor
 * fireball, timed lightning volleys and a gravity pull. The AI side first asks CanCast, then shows
 * ChargeGlow and AnnounceCharge while the spell winds up, then calls Cocoon, Fireball, Lightning
 * or Gravity. Damage and summons are applied where the cast runs. The charge message, the
 * lightning ring and the gravity pull go out as routed RPCs to every peer, and each receiver
 * decides for its own local player. The RPC handlers are registered when Game starts. The gravity
 * pull keeps its state in static fields that a Character.AddPushbackForce postfix reads on every
 * call.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// All state is static: the cached prefabs, the meteor speed, the scratch lists Around and Players,
/// and the pull fields are shared by every boss in the process.
/// </summary>
internal static class BossSpells
{
    /// <summary>
    /// These RPC names must match the registrations in RegisterPatch. A sender and a receiver that
    /// disagree on a name never meet.
    /// </summary>
    private const string GravityRpc = "QUAVETO_BossGravity";
    private const string ChargeRpc = "QUAVETO_BossCharge";
    private const string MarkerRpc = "QUAVETO_BossMarker";

    /// <summary>True if nothing but characters stands between the boss's eyes and the target.</summary>
    internal static bool Sees(Character boss, Character target)
    {
        // The ray starts at the eyes and ends at the target's centre, so only what lies between
        // those two points counts.
        Vector3 eye = boss.GetEyePoint();
        Vector3 toTarget = target.GetCenterPoint() - eye;
        float distance = toTarget.magnitude;
        // Below 0.5 m the target counts as seen without a ray. This also keeps the division by
        // distance on the next lines away from a zero or near-zero divisor.
        if (distance < 0.5f)
        {
            return true;
        }

        // RaycastAll returns hits in no set order. That does not matter here, because any single
        // non-character hit ends the check with false.
        foreach (RaycastHit hit in Physics.RaycastAll(eye, toTarget / distance, distance, SightMask, QueryTriggerInteraction.Ignore))
        {
            // GetComponentInParent lets a hit on any child collider of a creature, such as a limb,
            // count as that creature and be looked through.
            Character blocker = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            if (blocker == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether a spell of this boss may hurt the character; with the boss gone, only players and tames.</summary>
    private static bool Hits(Character boss, Character target)
    {
        // The caster itself, dead characters and missing ones are never hurt by its own spell.
        if (target == null || target.IsDead() || target == boss)
        {
            return false;
        }

        // The boss may have despawned or died between the cast and the burst, since a cocoon can
        // fly for many seconds. With no boss to ask BaseAI about, the spell falls back to hitting
        // players and tames only.
        if (boss == null)
        {
            return target.IsPlayer() || target.IsTamed();
        }

        return BaseAI.IsEnemy(boss, target);
    }

    /// <summary>
    /// Fires the prefab as a straight, weightless projectile, started 1.5 m ahead of the caster's
    /// eyes. What it would spawn or hit on its own is cleared; the caller decides what a hit does.
    /// </summary>
    private static Projectile Launch(GameObject prefab, Character boss, Vector3 dir, float speed, float ttl)
    {
        // The projectile spawns 1.5 m out along the aim direction from the eye point. For example,
        // an eye at height 2 aimed level along +z spawns it at z + 1.5, height 2.
        Vector3 from = boss.GetEyePoint() + dir * 1.5f;
        GameObject instance = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
        Projectile projectile = instance.GetComponent<Projectile>();
        // A prefab without a Projectile component is removed again through ZNetScene, and the null
        // return makes the spell report failure.
        if (projectile == null)
        {
            ZNetScene.instance?.Destroy(instance);
            return null;
        }

        // Every built-in follow-up is switched off: spawns on hit or on timeout, area damage,
        // gravity, drag and bouncing. What remains is a straight flight whose hit is handled by
        // the caller's m_onHit handler.
        projectile.m_spawnOnHit = null;
        projectile.m_randomSpawnOnHit = new List<GameObject>();
        projectile.m_spawnOnTtl = false;
        projectile.m_aoe = 0f;
        projectile.m_hitMidFlight = false;
        projectile.m_gravity = 0f;
        projectile.m_drag = 0f;
        projectile.m_onlyStopOnTerrain = false;
        projectile.m_staticHitOnly = false;
        projectile.m_groundHitOnly = false;
        projectile.m_bounce = false;
        // The lifetime is whatever the caller passes. Cocoon passes its homing time plus 2 s, and
        // Fireball passes a value derived from the distance.
        projectile.m_ttl = ttl;
        HitData hit = new HitData
        {
            m_hitType = HitData.HitType.EnemyHit,
            m_dodgeable = true,
            m_blockable = false
        };
        // The HitData carries no damage amounts, so the projectile's own hit deals nothing of
        // note. Damage comes from Blast or CocoonBurst, which the callers attach.
        projectile.Setup(boss, dir * speed, -1f, hit, null, null);
        return projectile;
    }

    /// <summary>Spawns an effect prefab for its looks only: every area damage in it is made harmless.</summary>
    private static void Look(string prefabName, Vector3 at, float seconds)
    {
        // An unknown prefab name, or no ZNetScene yet, quietly shows nothing.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            return;
        }

        GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        // Each Aoe in the effect, including those on children, has every hit flag cleared and gets
        // an empty HitData. The effect keeps its visuals but finds nothing to hurt, and each Aoe's
        // lifetime is set to the given number of seconds.
        foreach (Aoe aoe in instance.GetComponentsInChildren<Aoe>())
        {
            aoe.m_hitFriendly = false;
            aoe.m_hitEnemy = false;
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitParent = false;
            aoe.m_hitProps = false;
            aoe.m_ttl = seconds;
            aoe.Setup(null, Vector3.zero, -1f, new HitData(), null, null);
        }
    }

    /// <summary>True if the spell can actually go off right now.</summary>
    internal static bool CanCast(BossAbility ability, Character boss, Character target)
    {
        // This is the readiness check before a cast. Its tests repeat the early exits of the spell
        // methods, so a charge is not started for a spell that would then refuse to fire.
        switch (ability)
        {
            case BossAbility.PoisonCocoon:
                // The cocoon only needs its prefab. It homes, so it needs no sight line and no
                // range test.
                return CocoonPrefab() != null;
            case BossAbility.Fireball:
                if (MeteorPrefab() == null || !Sees(boss, target)) return false;
                // A cap of 0 or below means no range limit. With a cap of 60, a target 70 m from
                // the boss's eyes fails the check.
                float cap = BossAbilities.FireballMaxRange?.Value ?? 0f;
                return cap <= 0f || Vector3.Distance(boss.GetEyePoint(), target.GetCenterPoint()) <= cap;
            case BossAbility.Lightning:
                // Lightning has no sight or range test; it falls at the target's feet wherever the
                // target stands.
                return true;
            case BossAbility.GravityField:
                // This uses the same clamp and the same "a living player more than 5 m away" test
                // as Gravity, so a passing check here matches what Gravity will accept. The shared
                // Players list is cleared first because it still holds the previous query's
                // results.
                float radius = Mathf.Clamp(BossAbilities.GravityRadius?.Value ?? 100f, 5f, 300f);
                Players.Clear();
                Player.GetPlayersInRange(boss.transform.position, radius, Players);
                return Players.Exists(p => !p.IsDead() && Vector3.Distance(p.transform.position, boss.transform.position) > 5f);
            default:
                return false;
        }
    }

    /// <summary>
    /// The glowing cue that goes off while a spell winds up, at the boss's chest.
    /// <paramref name="first"/> adds the lead-in burst, which goes off once.
    /// </summary>
    internal static List<GameObject> ChargeGlow(Character boss, BossAbility ability, bool first)
    {
        // Each spell has a one-off lead-in list and a lasting glow list. The default branch covers
        // GravityField and any other value.
        string[] start, stay;
        switch (ability)
        {
            case BossAbility.PoisonCocoon:
                start = CocoonStart;
                stay = CocoonGlow;
                break;
            case BossAbility.Fireball:
                start = FireballStart;
                stay = FireballGlow;
                break;
            case BossAbility.Lightning:
                start = LightningStart;
                stay = LightningGlow;
                break;
            default:
                start = GravityStart;
                stay = GravityGlow;
                break;
        }

        List<GameObject> made = new List<GameObject>();
        // The cue sits 0.5 m above the boss's centre point.
        Vector3 chest = boss.GetCenterPoint() + Vector3.up * 0.5f;
        // Only the first call of a charge plays the lead-in, turned to face the way the boss
        // faces. The lasting glow is unrotated and is spawned on every call.
        if (first)
        {
            Make(start, chest, boss.transform.rotation, made);
        }

        Make(stay, chest, Quaternion.identity, made);
        return made;
    }

    /// <summary>
    /// Spawns each named effect and appends every created object to the caller's list, which
    /// ChargeGlow then returns. A name that AbilityFx.Get does not know is skipped.
    /// </summary>
    private static void Make(string[] names, Vector3 at, Quaternion rotation, List<GameObject> made)
    {
        foreach (string fxName in names)
        {
            // The null-conditional chain covers both an unknown name and a Create call that
            // returns nothing.
            GameObject[] spawned = AbilityFx.Get(fxName)?.Create(at, rotation, null, 1f, -1, default);
            if (spawned != null)
            {
                made.AddRange(spawned);
            }
        }
    }

    /// <summary>
    /// The boss announces what it is about to do while the spell charges. Goes only to players
    /// within the gravity field's radius.
    /// </summary>
    internal static void AnnounceCharge(Character boss, BossAbility ability, float seconds)
    {
        // Only a boss with a valid network view can be named to other peers, because receivers
        // look the caster up by its ZDO id.
        ZNetView view = boss.GetComponent<ZNetView>();
        if (ZRoutedRpc.instance == null || view == null || !view.IsValid())
        {
            return;
        }

        // The message goes to every peer. The radius test and the ChargeMessage setting are
        // applied on each receiver in OnCharge. The write order here (id, ability as int,
        // position) must match the read order there.
        ZPackage pkg = new ZPackage();
        pkg.Write(view.GetZDO().m_uid);
        pkg.Write((int)ability);
        pkg.Write(boss.transform.position);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ChargeRpc, pkg);
    }

    private static void OnCharge(long sender, ZPackage pkg)
    {
        // The reads follow the write order in AnnounceCharge exactly.
        ZDOID uid = pkg.ReadZDOID();
        BossAbility ability = (BossAbility)pkg.ReadInt();
        Vector3 at = pkg.ReadVector3();
        Player local = Player.m_localPlayer;
        // The audience radius is the gravity field's radius, clamped to 5–300 m, measured from
        // where the boss stood when the charge began.
        float radius = Mathf.Clamp(BossAbilities.GravityRadius?.Value ?? 100f, 5f, 300f);
        if (local == null || local.IsDead()
            || !(BossAbilities.ChargeMessage?.Value ?? true)
            || Vector3.Distance(local.transform.position, at) > radius)
        {
            return;
        }

        // If the boss is not loaded on this peer, FindInstance finds nothing and a generic name is
        // shown instead of the boss's hover name.
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
        Character caster = instance != null ? instance.GetComponent<Character>() : null;
        // Levels.L is given an English and a Russian text for each message.
        string name = caster != null ? caster.GetHoverName() : Levels.L("The boss", "Босс");
        string what;
        switch (ability)
        {
            case BossAbility.PoisonCocoon:
                what = Levels.L("prepares a poison cocoon!", "готовит ядовитый кокон!");
                break;
            case BossAbility.Fireball:
                what = Levels.L("prepares a fireball!", "готовит огненный шар!");
                break;
            case BossAbility.Lightning:
                what = Levels.L("calls down lightning!", "призывает удар молний!");
                break;
            default:
                what = Levels.L("gathers a gravity field!", "собирает гравитационное поле!");
                break;
        }

        local.Message(MessageHud.MessageType.Center, name + " " + what);
    }

    // --- poison cocoon: a long-lasting homing poison pod -------------------------------------------

    private static GameObject _cocoon;

    /// <summary>The projectile to throw: Bonemass's, or its aspect's.</summary>
    private static GameObject CocoonPrefab()
    {
        // The lookup is retried on each call while nothing has been found yet. Once a prefab is
        // found it is kept for good. Bonemass's own projectile is preferred over the aspect's.
        if (_cocoon == null && ZNetScene.instance != null)
        {
            _cocoon = ZNetScene.instance.GetPrefab("bonemass_throw_projectile")
                      ?? ZNetScene.instance.GetPrefab("aspect_bonemass_throw_projectile");
        }

        return _cocoon;
    }

    /// <summary>
    /// Throws the pod: it carries poison, turns towards the caster's target and bursts where it hits
    /// or where its lifetime runs out.
    /// </summary>
    internal static bool Cocoon(Character boss, Character target)
    {
        GameObject prefab = CocoonPrefab();
        if (prefab == null)
        {
            return false;
        }

        // The pod is aimed straight at the target's centre and then steered by Homing.
        Vector3 dir = (target.GetCenterPoint() - boss.GetEyePoint()).normalized;
        float lifetime = Mathf.Clamp(BossAbilities.CocoonSeconds?.Value ?? 8f, 1f, 30f);
        float speed = Mathf.Clamp(BossAbilities.CocoonSpeed?.Value ?? 14f, 2f, 60f);
        // The projectile's own lifetime is 2 s longer than the homing time. As a result, Homing's
        // timeout burst at End comes first on the owner, and the projectile's own expiry does not.
        Projectile projectile = Launch(prefab, boss, dir, speed, lifetime + 2f);
        if (projectile == null)
        {
            return false;
        }

        // Poison is worked out once, at throw time, and captured by the Burst closure. A boss or
        // setting that changes mid-flight does not alter this pod.
        float poison = Affixes.Amount(BossAbilities.CocoonPoison?.Value, AffixEffects.MobHit(boss)) * BossTuning.SpellFactor(boss);
        Homing homing = projectile.gameObject.AddComponent<Homing>();
        homing.Projectile = projectile;
        homing.Target = target;
        homing.Turn = Mathf.Clamp(BossAbilities.CocoonTurn?.Value ?? 120f, 0f, 720f);
        homing.End = Time.time + lifetime;
        // The closure holds the boss reference. If the boss is gone when the pod bursts, Hits and
        // the summon check in CocoonBurst deal with the null.
        homing.Burst = at => CocoonBurst(boss, at, poison);
        // A hit bursts the pod with destroy false, so Explode does not remove the object itself.
        // The _done flag in Homing keeps a later timeout from bursting it a second time.
        projectile.m_onHit += (_, at, _) => homing.Explode(at, false);
        return true;
    }

    /// <summary>
    /// Where the cocoon comes to rest: a harmless ooze burst, a wave of poison in its own radius,
    /// and whatever it is set to summon gathering there ("Draugr_Ranged:2, Skeleton_NoArcher").
    /// </summary>
    private static void CocoonBurst(Character boss, Vector3 at, float poison)
    {
        // The ooze explosion is played through Look, so its own area damage is disabled. Only the
        // loop below hurts anyone.
        Look("oozebomb_explosion", at, 2f);
        float radius = Mathf.Clamp(BossAbilities.CocoonRadius?.Value ?? 5f, 1f, 20f);
        Around.Clear();
        // Around is the shared scratch list, so it is cleared before the query. The loop walks a
        // copy, so any refill of Around during Damage cannot disturb it.
        Character.GetCharactersInRange(at, radius, Around);
        foreach (Character character in Around.ToArray())
        {
            // Unlike Blast and Zap, the cocoon filters with Hits. It spares the boss's allies, and
            // with the boss gone it hits only players and tames.
            if (!Hits(boss, character))
            {
                continue;
            }

            HitData hit = new HitData
            {
                m_point = character.GetCenterPoint(),
                m_dir = (character.transform.position - at).normalized,
                m_pushForce = 20f,
                m_hitType = (HitData.HitType)208,
                m_dodgeable = true,
                m_blockable = false,
                m_radius = radius
            };
            hit.m_damage.m_poison = poison;
            character.Damage(hit);
        }

        // Summons need a living caster to belong to, so a burst after the boss's death only deals
        // damage.
        if (boss == null || boss.IsDead())
        {
            return;
        }

        // The cap counts live summons of this boss. With a cap of 6 and 4 alive, the budget is 2,
        // so "Draugr_Ranged:2, Skeleton_NoArcher" gives two Draugr_Ranged and no
        // Skeleton_NoArcher. AliveSummons reuses Around, which is safe only because the damage
        // loop has already finished.
        int budget = Mathf.Max(0, BossAbilities.CocoonMaxAlive?.Value ?? 6) - AliveSummons(boss);
        string[] parts = (BossAbilities.CocoonSpawns?.Value ?? string.Empty).Split(',');
        foreach (string part in parts)
        {
            string[] pieces = part.Split(':');
            string name = pieces[0].Trim();
            int amount = 1;
            // && binds before ||. An entry is skipped when its name is empty, or when it has a
            // count part that is not an integer. A bare name means one creature, and a count of 0
            // or less spawns nothing.
            if (name.Length == 0 || pieces.Length > 1 && !int.TryParse(pieces[1].Trim(), out amount))
            {
                continue;
            }

            // The budget drops on every attempt, whether or not Summon finds the prefab. Each
            // creature lands within 2 m of the burst point, 0.5 m up.
            for (int i = 0; i < amount && budget > 0; i++, budget--)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * 2f;
                Character pet = Summon(boss, name, at + new Vector3(ring.x, 0.5f, ring.y));
                // A level of 0 or below keeps whatever level the creature spawned with.
                int level = BossAbilities.CocoonLevel?.Value ?? 5;
                if (pet != null && level > 0)
                {
                    Plugin.SetRolledLevel(pet, level);
                }
            }
        }
    }

    /// <summary>
    /// The ZDO id as text is what ties a summon to its caster in the quaveto_bossSummoner key.
    /// Without a valid view the result is empty.
    /// </summary>
    private static string IdOf(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : string.Empty;
    }

    /// <summary>
    /// How many spell summons of this boss are still alive within 150 m. Aspect summons and
    /// ordinary spawns are not counted.
    /// </summary>
    private static int AliveSummons(Character boss)
    {
        // Only creatures within 150 m of the boss are counted, so summons that have wandered
        // farther off free up room in the budget.
        string id = IdOf(boss);
        int alive = 0;
        Around.Clear();
        Character.GetCharactersInRange(boss.transform.position, 150f, Around);
        foreach (Character character in Around)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A creature counts only if it is alive, carries this boss's id, and has no ability
            // key. Aspects get a key from SummonAspect, so they never use up the cocoon budget.
            if (zdo == null || character.IsDead()
                || zdo.GetString("quaveto_bossSummoner") != id
                || !string.IsNullOrEmpty(zdo.GetString("quaveto_bossAbilityKey")))
            {
                continue;
            }
            
            alive++;
        }
        return alive;
    }

    // --- boss ability summons (Poison Cocoon / Gravity Field) --------------------------------------

    /// <summary>Spawns a creature for the boss, marked as its summon and alerted.</summary>
    private static Character Summon(Character boss, string prefabName, Vector3 at, string abilityKey = null, float fixedHealth = 0f)
    {
        // A missing prefab logs a warning and returns null. Callers treat null as "nothing
        // spawned".
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            Shared.Log.LogWarning($"QUAVETO: boss ability creature '{prefabName}' not found.");
            return null;
        }

        // Each summon gets a random facing around the vertical axis.
        GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character character = instance.GetComponent<Character>();
        ZNetView view = instance.GetComponent<ZNetView>();
        // A prefab lacking a Character or a valid network view is not marked or alerted, and null
        // is returned. The instance itself stays spawned.
        if (character == null || view == null || !view.IsValid())
        {
            return null;
        }

        ZDO zdo = view.GetZDO();
        zdo.Set("quaveto_affix", -1); // summons roll no standard modifiers
        // Storing these values in the ZDO makes the marks visible to AliveSummons on any peer that
        // loads the creature, not just to this call.
        zdo.Set("quaveto_bossSummoner", IdOf(boss));

        // A summon takes its caster's family.
        string family = boss.GetComponent<BossFamily>()?.Family;
        if (!string.IsNullOrEmpty(family))
        {
            zdo.Set("quaveto_bossFamily", family);
        }

        if (!string.IsNullOrEmpty(abilityKey))
        {
            zdo.Set("quaveto_bossAbilityKey", abilityKey);
        }

        // Aspect summons get a fixed health.
        if (fixedHealth > 0f)
        {
            zdo.Set("quaveto_fixedMaxHealth", fixedHealth);
            // Both maximum and current health are set, so the aspect starts at full health. The
            // value is also kept in the ZDO under quaveto_fixedMaxHealth.
            character.SetMaxHealth(fixedHealth);
            character.SetHealth(fixedHealth);
        }

        // Alerting sends the new creature straight into combat instead of leaving it idle.
        character.GetBaseAI()?.Alert();
        return character;
    }

    /// <summary>
    /// Maps a boss prefab name to its aspect prefab, ignoring case. SeekerQueen and TheQueen share
    /// one aspect.
    /// </summary>
    private static readonly Dictionary<string, string> Aspects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Eikthyr", "Aspect_Eikthyr" },
        { "gd_king", "Aspect_Elder" },
        { "Bonemass", "Aspect_Bonemass" },
        { "Dragon", "Aspect_Moder" },
        { "GoblinKing", "Aspect_Yagluth" },
        { "SeekerQueen", "Aspect_SeekerQueen" },
        { "TheQueen", "Aspect_SeekerQueen" },
        { "Fader", "Aspect_Fader" }
    };

    /// <summary>The boss an aspect-summon action was configured with, or "".</summary>
    internal static string BossOfAspect(string prefab)
    {
        // This is a reverse lookup by value. Since two bosses map to Aspect_SeekerQueen, that
        // prefab gives back only one of them.
        foreach (KeyValuePair<string, string> kv in Aspects)
        {
            if (string.Equals(kv.Value, prefab, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Key;
            }
        }

        return string.Empty;
    }

    internal static void SummonAspect(Character boss, string key)
    {
        // A boss with no entry in Aspects summons nothing.
        if (!Aspects.TryGetValue(Plugin.GetPrefabName(boss.gameObject), out string prefab))
        {
            return;
        }

        // The aspect's fixed health is a share of the boss's maximum health. A boss with 5000
        // health at the default 25% gives 5000 × 25 / 100 = 1250.
        float health = boss.GetMaxHealth() * Mathf.Clamp(BossAbilities.AspectHealthPercent?.Value ?? 25f, 1f, 200f) / 100f;
        // Normalising the random point puts the aspect on a circle exactly 4 m from the boss,
        // raised 0.5 m.
        Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * 4f;
        Vector3 at = boss.transform.position + new Vector3(ring.x, 0.5f, ring.y);
        AbilityFx.Play(at, Quaternion.identity, "vfx_spawn");
        // The key is stored on the aspect. That keeps AliveSummons from counting it and records
        // which ability brought it.
        Summon(boss, prefab, at, key, health);
    }

    // --- fireball: Yagluth's meteor, breaking what it crashes into ---------------------------------

    /// <summary>The route to the Goblin King's meteor; its speed is copied when it is first wanted.</summary>
    private static GameObject _meteor;
    /// <summary>
    /// The speed is the larger of the spawner's two velocity settings. When that is below 5,
    /// including when nothing was read, MeteorPrefab uses 30.
    /// </summary>
    private static float _meteorSpeed;

    /// <summary>A projectile's velocity, turned by <see cref="Homing"/>.</summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Vector3> ProjectileVel
        = Shared.FieldRef<Projectile, Vector3>("m_vel");

    /// <summary>What blocks the boss's line of sight.</summary>
    private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    /// <summary>What the fireball breaks where it lands.</summary>
    private static readonly int DestroyMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");

    /// <summary>
    /// Around and Players are reused scratch lists to avoid allocating on each query. Every user
    /// clears them before filling them.
    /// </summary>
    private static readonly List<Character> Around = new List<Character>();
    private static readonly List<Player> Players = new List<Player>();

    /// <summary>Turns a projectile towards its target and bursts it when its time runs out; only the
    /// owner steers.</summary>
    private sealed class Homing : MonoBehaviour
    {
        /// <summary>
        /// Set by Cocoon right after AddComponent. Awake has already run by then and only caches
        /// the network view.
        /// </summary>
        internal Projectile Projectile;
        internal Character Target;
        internal float Turn;
        internal float End;
        internal Action<Vector3> Burst;
        private ZNetView _view;
        private bool _done;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        private void FixedUpdate()
        {
            // Only the owner of the projectile's network view steers it or times it out. Other
            // peers see the movement that the network syncs.
            if (_done || Projectile == null || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }

            // The timeout bursts the pod wherever it is and destroys it.
            if (Time.time >= End)
            {
                Explode(transform.position, true);
                return;
            }

            // A turn rate of 0 flies straight. A lost or dead target, or a velocity field that
            // could not be reached, also keeps the current course.
            if (Turn <= 0f || Target == null || Target.IsDead() || ProjectileVel == null)
            {
                return;
            }

            Vector3 vel = ProjectileVel(Projectile);
            // The wanted velocity has the current speed but points at the target. RotateTowards,
            // with a magnitude change of 0, then only turns the velocity and never speeds it up or
            // slows it down.
            Vector3 toward = (Target.GetCenterPoint() - transform.position).normalized * vel.magnitude;
            // The most it can turn per physics step is the turn rate times the step. At the
            // default 120°/s and a 0.02 s step, that is 2.4° per step.
            ProjectileVel(Projectile) = Vector3.RotateTowards(vel, toward, Turn * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }

        internal void Explode(Vector3 at, bool destroy)
        {
            // The hit callback and the timeout can both reach this method. The flag makes sure the
            // burst happens only once.
            if (_done)
            {
                return;
            }

            _done = true;
            // The exception is caught, so a failing burst still leaves _done set and still lets
            // the destroy below run.
            try
            {
                Burst?.Invoke(at);
            }
            catch (Exception ex)
            {
                Shared.Log.LogWarning($"QUAVETO: a boss cocoon failed to burst: {ex.Message}");
            }

            if (destroy && ZNetScene.instance != null && _view != null && _view.IsValid())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }

    /// <summary>The warning a lightning volley gives: a pulsing double ring laid on the ground where
    /// the bolts will land.</summary>
    private sealed class Marker : MonoBehaviour
    {
        /// <summary>
        /// 72 points give a ring vertex every 360 / 72 = 5 degrees.
        /// </summary>
        private const int Points = 72;
        /// <summary>
        /// A single material is shared by every marker. It is created on first use from the first
        /// shader found in the fallback chain.
        /// </summary>
        private static Material _material;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private float _start;
        private float _end;

        internal static void Show(Vector3 at, float radius, float seconds)
        {
            if (_material == null)
            {
                // If none of the three shaders exists, no ring is drawn and a warning is logged
                // each time.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Unlit/Color");
                if (shader == null)
                {
                    Shared.Log.LogWarning("QUAVETO: no shader for the lightning marker.");
                    return;
                }

                _material = new Material(shader);
            }

            Marker marker = new GameObject("quaveto_lightning_marker") { transform = { position = at } }.AddComponent<Marker>();
            marker._start = Time.time;
            marker._end = Time.time + seconds;
            marker.Ring(at, radius, 0.35f);
            // The inner ring has 55% of the radius and is drawn thinner than the outer one.
            marker.Ring(at, radius * 0.55f, 0.18f);
        }

        private void Ring(Vector3 at, float radius, float width)
        {
            GameObject part = new GameObject("ring");
            part.transform.SetParent(transform, false);
            LineRenderer line = part.AddComponent<LineRenderer>();
            line.material = _material;
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Points;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            for (int i = 0; i < Points; i++)
            {
                // For each point, the height is snapped to the solid ground under it and then
                // raised 0.25 m. The ring therefore follows slopes instead of floating at one flat
                // height.
                float angle = i * Mathf.PI * 2f / Points;
                Vector3 point = at + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                point.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out float height)
                    ? height
                    : at.y;
                point.y += 0.25f;
                line.SetPosition(i, point);
            }

            _lines.Add(line);
        }

        private void Update()
        {
            // The marker removes its own GameObject, and the rings with it, once its time is up.
            if (Time.time >= _end)
            {
                Destroy(gameObject);
                return;
            }

            // The alpha swings between 0.55 and 1.0. |sin(4t)| repeats every π/4 seconds, so the
            // ring pulses about 1.27 times a second.
            float alpha = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin((Time.time - _start) * 4f));
            Color color = new Color(0.55f, 0.8f, 1f, alpha);
            foreach (LineRenderer line in _lines)
            {
                line.startColor = color;
                line.endColor = color;
            }
        }
    }

    /// <summary>
    /// The charge cues of each spell: the lead-in burst and the glow that stays while it charges.
    /// </summary>
    private static readonly string[] CocoonStart = ["fx_Bonemass_aoe_start"];
    private static readonly string[] CocoonGlow = ["vfx_blob_attack"];
    private static readonly string[] FireballStart = ["fx_goblinking_nova_hand"];
    private static readonly string[] FireballGlow = ["fx_charred_firestaff_chargeup"];
    private static readonly string[] GravityStart = ["fx_DvergerMage_Nova_start"];
    private static readonly string[] GravityGlow = ["fx_JotunWitch_MagicBlast_Charge"];
    private static readonly string[] LightningStart = ["fx_JotunWitch_LightningBolt_Charge"];
    private static readonly string[] LightningGlow = ["fx_lightningstaff_charge"];

    /// <summary>
    /// Yagluth's meteor, found through the GoblinKing_Meteors attack: the first spawned prefab with a
    /// Projectile on it, or the attack projectile itself. The speed is read off the spawner the first
    /// time.
    /// </summary>
    private static GameObject MeteorPrefab()
    {
        if (_meteor != null)
        {
            return _meteor;
        }

        // The meteor is found by following the GoblinKing_Meteors item: its attack's projectile,
        // which carries a SpawnAbility, and that ability's spawn list. Any missing link leaves
        // firing or spawn null.
        GameObject wand = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("GoblinKing_Meteors") : null;
        GameObject firing = wand != null ? wand.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
        SpawnAbility spawn = firing != null ? firing.GetComponent<SpawnAbility>() : null;
        if (spawn?.m_spawnPrefab != null)
        {
            foreach (GameObject candidate in spawn.m_spawnPrefab)
            {
                if (candidate != null && candidate.GetComponent<Projectile>() != null)
                {
                    _meteor = candidate;
                    // The first spawn entry with a Projectile wins. Its speed is copied only here,
                    // from the same spawner.
                    _meteorSpeed = Mathf.Max(spawn.m_projectileVelocity, spawn.m_projectileVelocityMax);
                    break;
                }
            }
        }

        // The fallback uses the attack projectile itself when the spawner lists no usable
        // projectile. In that case no speed is read, so the floor below sets 30.
        if (_meteor == null && firing != null && firing.GetComponent<Projectile>() != null)
        {
            _meteor = firing;
        }

        if (_meteor == null)
        {
            Shared.Log.LogWarning("QUAVETO: Yagluth's meteor not found; bosses cannot cast Fireball.");
        }

        // The floor also covers the case where nothing was found. It only takes effect while the
        // speed is under 5, so a speed read earlier is not overwritten.
        if (_meteorSpeed < 5f)
        {
            _meteorSpeed = 30f;
        }

        return _meteor;
    }

    /// <summary>
    /// Throws the meteor at the target if the boss can see it and it is in range; it blasts where it
    /// hits.
    /// </summary>
    internal static bool Fireball(Character boss, Character target)
    {
        GameObject prefab = MeteorPrefab();
        if (prefab == null || !Sees(boss, target))
        {
            return false;
        }

        Vector3 from = boss.GetEyePoint();
        Vector3 to = target.GetCenterPoint();
        float distance = Vector3.Distance(from, to);
        // This is the same cap test as CanCast. It is checked again because the target can move
        // between the check and the cast.
        float cap = BossAbilities.FireballMaxRange?.Value ?? 0f;
        if (cap > 0f && distance > cap)
        {
            return false;
        }

        // The configured percentage scales the base speed. With the 30 m/s fallback and the
        // default 75%, the meteor flies at 22.5 m/s.
        float speed = _meteorSpeed * Mathf.Clamp(BossAbilities.FireballSpeedPercent?.Value ?? 75f, 10f, 300f) / 100f;
        // The lifetime is the flight time plus 10 s, capped at 120 s. A target 45 m away at 22.5
        // m/s gives 45 / 22.5 + 10 = 12 s.
        Projectile projectile = Launch(prefab, boss, (to - from).normalized, speed, Mathf.Min(120f, distance / speed + 10f));
        if (projectile == null)
        {
            return false;
        }

        // The affix stack is read once, so the blast and the burn scale from the same value.
        float stack = AffixEffects.MobHit(boss);
        float blast = Affixes.Amount(BossAbilities.FireballDamage?.Value, stack) * BossTuning.SpellFactor(boss);
        float burn = Affixes.Amount(BossAbilities.FireballBurn?.Value, stack) * BossTuning.SpellFactor(boss);
        // Each fireball's handler has its own flag, so a projectile that reports more than one hit
        // still blasts only once.
        bool done = false;
        projectile.m_onHit += (_, at, _) =>
        {
            if (!done)
            {
                done = true;
                Blast(boss, at, blast, burn);
            }
        };
        return true;
    }

    private static void Blast(Character boss, Vector3 at, float blast, float burn)
    {
        // The radius is clamped to 1–30 m and used for both the damage sphere and the wrecking
        // sphere.
        float radius = Mathf.Clamp(BossAbilities.FireballRadius?.Value ?? 10f, 1f, 30f);
        AbilityFx.Play(at, Quaternion.identity, "fx_fireball_staff_explosion", "fx_dynamite_explosion");
        Around.Clear();
        Character.GetCharactersInRange(at, radius, Around);
        foreach (Character character in Around.ToArray())
        {
            // There is no Hits test here, unlike CocoonBurst. Any living character in range other
            // than the boss is struck, including the boss's allies.
            if (character == null || character.IsDead() || character == boss)
            {
                continue;
            }

            HitData hit = new HitData
            {
                m_point = character.GetCenterPoint(),
                m_dir = (character.transform.position - at).normalized,
                m_pushForce = 80f,
                m_hitType = (HitData.HitType)209,
                m_dodgeable = true,
                m_blockable = false,
                m_radius = radius
            };
            hit.m_damage.m_damage = blast;
            hit.m_damage.m_fire = burn;
            character.Damage(hit);
        }

        // Breaking things is on unless the setting says otherwise, or when the setting is missing.
        if (BossAbilities.FireballDestroys?.Value ?? true)
        {
            Wreck(at, radius);
        }
    }

    /// <summary>A crushing blow at each destructible in reach, struck at the closest point on its
    /// collider.</summary>
    private static void Wreck(Vector3 at, float radius)
    {
        // Non-MineRock5 destructibles are struck at most once even when several of their colliders
        // overlap the sphere. MineRock5 is struck once per overlapping collider.
        HashSet<Component> seen = new HashSet<Component>();
        // The overlap includes trigger colliders and uses DestroyMask. Unlike SightMask, that mask
        // includes piece_nonsolid and leaves out terrain.
        Collider[] hits = Physics.OverlapSphere(at, radius, DestroyMask, QueryTriggerInteraction.Collide);
        foreach (Collider collider in hits)
        {
            if (collider == null)
            {
                continue;
            }

            IDestructible destructible = collider.GetComponentInParent<IDestructible>();
            // Characters are skipped, because Blast has already dealt with them. So is any
            // destructible that is not a Component.
            if (!(destructible is Component component) || destructible is Character)
            {
                continue;
            }

            if (!(destructible is MineRock5) && !seen.Add(component))
            {
                continue;
            }

            // Within 0.1 m of the blast centre (squared length 0.01), the direction falls back to
            // straight up instead of normalising a near-zero vector.
            Vector3 point = collider.bounds.ClosestPoint(at);
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = (point - at).sqrMagnitude > 0.01f ? (point - at).normalized : Vector3.up,
                m_hitCollider = collider,
                m_toolTier = 1000,
                m_hitType = HitData.HitType.EnemyHit
            };
            // Huge blunt, chop and pickaxe damage, together with tool tier 1000, is meant to break
            // whatever receives this hit.
            hit.m_damage.m_blunt = 1000000f;
            hit.m_damage.m_chop = 1000000f;
            hit.m_damage.m_pickaxe = 1000000f;
            try
            {
                // Each break is guarded on its own, so one failing object does not stop the rest
                // of the loop.
                destructible.Damage(hit);
            }
            catch (Exception ex)
            {
                Shared.Log.LogWarning($"QUAVETO: the boss fireball could not break {component.name}: {ex.Message}");
            }
        }
    }

    // --- lightning: real bolts, so players can be zapped, frozen or burned -------------------------

    internal static bool Lightning(Character boss, Character target)
    {
        // Where the strike lands: the ground under the target's feet. The bolts fall there after the
        // warning, so a player who steps clear of the ring is spared.
        Vector3 center = target.transform.position;
        // When no solid height is found, the strike keeps the target's own height.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(center, out float height))
        {
            center.y = height;
        }

        // Damage is fixed at cast time and shared by every volley.
        float damage = Affixes.Amount(BossAbilities.LightningDamage?.Value, AffixEffects.MobHit(boss)) * BossTuning.SpellFactor(boss);
        float radius = Mathf.Clamp(BossAbilities.LightningRadius?.Value ?? 10f, 1f, 40f);
        int strikes = Mathf.Clamp(BossAbilities.LightningStrikes?.Value ?? 3, 1, 20);
        float interval = Mathf.Clamp(BossAbilities.LightningInterval?.Value ?? 3f, 0.5f, 10f);
        // Volley n falls n × interval seconds after the cast. With 3 strikes every 3 s, the bolts
        // fall at 3, 6 and 9 s.
        float span = strikes * interval;
        if (ZRoutedRpc.instance != null)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(center);
            pkg.Write(radius);
            // The ring stays for the whole span plus 0.3 s, so it is still shown when the last
            // bolt lands. With the defaults above that is 9.3 s.
            pkg.Write(span + 0.3f);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, MarkerRpc, pkg);
        }

        for (int volley = 1; volley <= strikes; volley++)
        {
            float delay = volley * interval;
            // The trigger effect plays 1 s before each volley. Max keeps the delay from going
            // negative when the interval is below 1 s, as with a 0.5 s interval.
            AffixEffects.After(Mathf.Max(0f, delay - 1f), () => AbilityFx.Play(
                center,
                Quaternion.identity,
                "fx_JotunWitch_LightningBolt_Trigger"));
            AffixEffects.After(delay, () =>
            {
                // One strike at the center and three more scattered around it on the same beat.
                WeatherEffects.StrikeLook(center);
                for (int shot = 0; shot < 3; shot++)
                {
                    Vector2 ring = UnityEngine.Random.insideUnitCircle * radius * 0.8f;
                    WeatherEffects.StrikeLook(center + new Vector3(ring.x, 0f, ring.y));
                }
                // Damage is dealt once per volley over the whole radius around the centre. The
                // three scattered strikes on the lines above add no separate damage.
                Zap(boss, center, radius, damage);
            });
        }

        return true;
    }

    private static void Zap(Character boss, Vector3 at, float radius, float damage)
    {
        // Damage of 0 or less skips the volley's hits entirely.
        if (damage <= 0f)
        {
            return;
        }

        // A fresh list is used here instead of Around, because this runs later from a timer.
        List<Character> around = new List<Character>();
        Character.GetCharactersInRange(at, radius, around);
        foreach (Character character in around)
        {
            if (character == null || character.IsDead() || character == boss)
            {
                continue;
            }

            HitData hit = new HitData
            {
                m_point = character.GetCenterPoint(),
                m_dir = (character.transform.position - at).normalized,
                m_pushForce = 30f,
                m_hitType = (HitData.HitType)210,
                m_dodgeable = true,
                m_blockable = false,
                m_radius = radius
            };
            hit.m_damage.m_damage = damage;
            character.Damage(hit);
        }
    }

    /// <summary>
    /// This sends the same package layout as the one built inline in Lightning, and it must match
    /// the read order in OnMarker.
    /// </summary>
    internal static void ShowMarker(Vector3 at, float radius, float seconds)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        ZPackage pkg = new ZPackage();
        pkg.Write(at);
        pkg.Write(radius);
        pkg.Write(seconds);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, MarkerRpc, pkg);
    }

    private static void OnMarker(long sender, ZPackage pkg)
    {
        Vector3 at = pkg.ReadVector3();
        float radius = pkg.ReadSingle();
        float seconds = pkg.ReadSingle();
        // Without a graphics device there is nothing to draw the ring with.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Marker.Show(at, radius, seconds);
        }
    }

    // --- gravity field: drags every player back towards the boss -----------------------------------

    private static ZDOID _pullBoss = ZDOID.None;
    private static float _pullUntil;
    private static float _pullShare;
    private static Vector3 _pullAt;

    internal static bool Gravity(Character boss)
    {
        if (ZRoutedRpc.instance == null)
        {
            return false;
        }

        float radius = Mathf.Clamp(BossAbilities.GravityRadius?.Value ?? 100f, 5f, 300f);
        Players.Clear();
        Player.GetPlayersInRange(boss.transform.position, radius, Players);
        // This is the same test as in CanCast: there must be a living player more than 5 m from
        // the boss, or there is nothing to pull.
        if (!Players.Exists(p => !p.IsDead() && Vector3.Distance(p.transform.position, boss.transform.position) > 5f))
        {
            return false;
        }

        ZNetView view = boss.GetComponent<ZNetView>();
        ZPackage pkg = new ZPackage();
        // ZDOID.None is sent when the boss has no valid view. Receivers then pull towards the
        // position the boss had at cast time.
        pkg.Write(view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None);
        pkg.Write(boss.transform.position);
        pkg.Write(Mathf.Clamp(BossAbilities.GravitySeconds?.Value ?? 3f, 0.5f, 15f));
        pkg.Write(radius);
        // The pull strength is sent as a fraction of the player's run speed. The default 80%
        // becomes 0.8.
        pkg.Write(Mathf.Clamp(BossAbilities.GravitySpeedPercent?.Value ?? 80f, 5f, 300f) / 100f);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, GravityRpc, pkg);
        AbilityFx.Play(boss.transform.position, Quaternion.identity, "vfx_spawn");
        return true;
    }

    private static void OnGravity(long sender, ZPackage pkg)
    {
        ZDOID uid = pkg.ReadZDOID();
        Vector3 at = pkg.ReadVector3();
        float seconds = pkg.ReadSingle();
        float radius = pkg.ReadSingle();
        float share = pkg.ReadSingle();
        Player local = Player.m_localPlayer;
        // Each peer pulls only its own local player, and only if that player was within the radius
        // of the boss's cast position.
        if (local == null || local.IsDead() || Vector3.Distance(local.transform.position, at) > radius)
        {
            return;
        }

        // A new field replaces any pull in progress on this peer. Only one boss can pull a player
        // at a time.
        _pullBoss = uid;
        _pullAt = at;
        _pullShare = share;
        _pullUntil = Time.time + seconds;
        local.Message(MessageHud.MessageType.Center, Levels.L("The boss pulls you in!", "Босс затягивает вас!"));
    }

    /// <summary>
    /// Registers the three RPC handlers once the Game has started, and clears any pull left over
    /// from before.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class RegisterPatch
    {
        private static void Postfix()
        {
            _pullUntil = 0f;
            ZRoutedRpc.instance?.Register<ZPackage>(GravityRpc, OnGravity);
            ZRoutedRpc.instance?.Register<ZPackage>(ChargeRpc, OnCharge);
            ZRoutedRpc.instance?.Register<ZPackage>(MarkerRpc, OnMarker);
        }
    }

    /// <summary>Adds a pull towards the boss to the local player's pushback while the field is up;
    /// it ends early once the player is within 3 m.</summary>
    [HarmonyPatch(typeof(Character), "AddPushbackForce")]
    private static class PullPatch
    {
        /// <summary>
        /// Runs after every AddPushbackForce call. It does nothing once _pullUntil has passed, and
        /// nothing for any character other than the living local player, including while that
        /// player is teleporting.
        /// </summary>
        private static void Postfix(Character __instance, ref Vector3 velocity)
        {
            if (Time.time >= _pullUntil || __instance == null || __instance != Player.m_localPlayer
                || __instance.IsDead() || __instance.IsTeleporting())
            {
                return;
            }

            // While the boss's ZDO is known, the pull follows its current position. Otherwise it
            // heads for the spot where the field was cast.
            ZDO boss = _pullBoss != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_pullBoss) : null;
            Vector3 toward = (boss != null ? boss.GetPosition() : _pullAt) - __instance.transform.position;
            // Only the horizontal direction is used, so the pull never lifts the player or presses
            // them into the ground.
            toward.y = 0f;
            if (toward.magnitude < 3f)
            {
                // Setting _pullUntil to 0 ends the field for good, so a player who comes within 3
                // m is not dragged again when they step back out.
                _pullUntil = 0f;
                return;
            }

            // The added velocity is the run speed times the share. A run speed of 7 at 0.8 adds
            // 5.6 towards the boss on each call.
            velocity += toward.normalized * (__instance.m_runSpeed * _pullShare);
        }
    }
}
