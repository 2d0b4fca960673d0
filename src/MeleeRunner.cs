using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// One weapon attack with its own animation: a sword thrusting, an atgeir spinning.
// The swing goes through the game's own StartAttack with the weapon's damage
// system, on a copy of the weapon's attack that is put in the weapon's slot only
// while the swing starts. The copy pays no weapon-side costs.
internal static class MeleeRunner
{
    private static readonly AccessTools.FieldRef<Humanoid, Attack?> CurrentAttack =
        Shared.FieldRef<Humanoid, Attack?>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Player, float> QueuedAttack =
        Shared.FieldRef<Player, float>("m_queuedAttackTimer");
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation?> ZAnim =
        Shared.FieldRef<Character, ZSyncAnimation?>("m_zanim");
    // CharacterAnimEvent.Speed() scales the animation speed; while an ability runs,
    // that scale is multiplied by the ability's own speed for the running player.
    private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent?> AnimEvent =
        Shared.FieldRef<Character, CharacterAnimEvent?>("m_animEvent");
    private static float _speed = 1f;

    private static Player? _player;
    private static ItemDrop.ItemData? _weapon;
    private static Attack? _template;
    private static Attack? _last;
    private static int _left;
    // Set once a swing is started, until it is seen running; it gets half a second.
    private static bool _waiting;
    private static float _startedAt;
    private static float _deadline;
    // The swing of an ability that runs its own damage instead of the swings' one:
    // the animation and the controls are a normal attack's, the collider is not.
    private static bool _animationOnly;
    private static bool _starting;

    // The swing copy for one ability. Weapon-side costs are stripped: a melee
    // ability pays its own cost.
    internal static Attack Template(ItemDrop.ItemData weapon, string animation, int chainLevels)
    {
        var copy = weapon.m_shared.m_attack.Clone();
        copy.m_attackAnimation = animation;
        copy.m_attackChainLevels = chainLevels;
        copy.m_attackRandomAnimations = 0;
        copy.m_attackType = Attack.AttackType.Horizontal;
        copy.m_attackStamina = 0f;
        copy.m_attackEitr = 0f;
        copy.m_attackHealth = 0f;
        copy.m_attackHealthPercentage = 0f;
        copy.m_attackAdrenaline = 0f;
        copy.m_attackUseAdrenaline = 0f;
        copy.m_requiresReload = false;
        copy.m_bowDraw = false;
        copy.m_loopingAttack = false;
        return copy;
    }

    // Starts the swings. False if the attack could not start - nothing was consumed.
    internal static bool Start(Player player, Attack template, int hits, float speed, bool animationOnly = false)
    {
        Stop();
        if (player == null || template == null || hits <= 0 ||
            CurrentAttack == null || QueuedAttack == null) return false;

        _animationOnly = animationOnly;
        _player = player;
        _weapon = player.GetCurrentWeapon();
        _template = template;
        _left = hits;
        // Same 0.5..3 range the ability configs allow, so the clamp only bites on values passed
        // from elsewhere.
        _speed = Mathf.Clamp(speed, 0.5f, 3f);
        // A hard limit of two seconds per hit plus one: three hits stop after at most 7 s even if
        // a swing never reports its end.
        _deadline = Time.time + 2f * hits + 1f;

        if (!StartHit()) { Stop(); return false; }
        return true;
    }

    // The attack of the spin that is running right now, for another system to read.
    internal static Attack? Running => _player != null ? _template : null;

    // True only while a swing is being started here, for the StartAttack patches to let it through.
    internal static bool Starting => _starting;

    internal static bool IsRunning(Character player, ItemDrop.ItemData weapon) =>
        _player != null && ReferenceEquals(player, _player) && ReferenceEquals(weapon, _weapon);

    // Forgets the run; a swing that is already playing finishes on its own.
    internal static void Stop()
    {
        _player = null;
        _weapon = null;
        _template = null;
        _last = null;
        _left = 0;
        _waiting = false;
        _animationOnly = false;
    }

    // Puts the copy in the weapon's slot and starts one swing on it. False if the
    // swing did not start; the hit is not counted then.
    private static bool StartHit()
    {
        var weapon = _player!.GetCurrentWeapon();
        if (weapon == null || !ReferenceEquals(weapon, _weapon)) return false;

        var real = weapon.m_shared.m_attack;
        // The queued-attack timer is forced during the start and restored afterwards, so a real
        // queued click is neither lost nor fired by the ability.
        var savedQueue = QueuedAttack!(_player);
        bool started;
        try
        {
            // The copy sits in the shared weapon data only inside this try; the finally puts the
            // real attack back even if StartAttack throws.
            weapon.m_shared.m_attack = _template!;
            QueuedAttack(_player) = 0.1f;
            // Read by AmmoPatch, which only answers for ammo while this flag is set.
            _starting = true;
            started = _player!.StartAttack(null!, false);
        }
        catch (System.Exception ex)
        {
            Shared.Log.LogWarning("QUAVETO: an ability attack could not start: " + ex.Message);
            started = false;
            // An exception ends the run, so Tick does not retry a start that just threw.
            _left = 0;
        }
        finally
        {
            _starting = false;
            weapon.m_shared.m_attack = real;
            QueuedAttack(_player) = savedQueue;
        }
        if (!started) return false;

        // The attack the game started, to recognise it on the next ticks.
        _last = CurrentAttack!(_player);
        // Counted only after a successful start, so a refused start costs no hit.
        _left--;
        _waiting = true;
        _startedAt = Time.time;
        return true;
    }

    // Writes this ability's speed to the synced animator.
    private static void SetSpeed()
    {
        var zanim = ZAnim?.Invoke(_player!);
        if (zanim != null) zanim.SetSpeed(_speed);
    }

    private static void Tick(Player player)
    {
        // FixedUpdate runs for every player; only the one running the ability is handled.
        if (_player == null || !ReferenceEquals(player, _player)) return;
        // Changing or holstering the weapon, dying or passing the deadline ends the run.
        if (_player.IsDead() || !ReferenceEquals(_player.GetCurrentWeapon(), _weapon) || Time.time > _deadline)
        {
            Stop();
            return;
        }

        var attack = CurrentAttack!(_player);
        bool inAttack = _player.InAttack();
        if (_waiting)
        {
            // The started swing is running now: give it the ability's speed.
            if (inAttack && ReferenceEquals(attack, _last))
            {
                _waiting = false;
                SetSpeed();
                return;
            }
            // A swing that never shows up within half a second is treated as refused and the run
            // ends.
            if (Time.time - _startedAt > 0.5f) Stop();
            return;
        }

        // Another attack took the slot. Stop rather than fight over every frame.
        if (!ReferenceEquals(attack, _last)) { Stop(); return; }

        if (_left <= 0)
        {
            // All hits are started; the run is kept until the last swing ends so its speed and
            // trigger checks still apply.
            if (!inAttack) Stop();
            return;
        }

        // The next hit starts once the swing is over or can chain into the next one.
        if (!inAttack || attack!.CanStartChainAttack())
        {
            // If the chain start is refused mid-swing, the next tick tries again; once out of the
            // attack, a refusal ends the run.
            if (!StartHit() && !inAttack) Stop();
        }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class TickPatch
    {
        private static void Postfix(Player __instance)
        {
            if (_player != null) Tick(__instance);
        }
    }

    // While an animation-only swing starts, the ammo checks answer "yes", so a
    // weapon that needs ammo can still play the animation.
    [HarmonyPatch]
    private static class AmmoPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "HaveAmmo");
            yield return AccessTools.Method(typeof(Attack), "EquipAmmoItem");
        }

        private static bool Prefix(ref bool __result)
        {
            if (!_starting || !_animationOnly) return true;
            __result = true;
            return false;
        }
    }

    // Only for the abilities that run their own damage after the swing's trigger:
    // the animation trigger of the swing is consumed, the normal damage is not dealt.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class AnimationOnlyPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance) =>
            !_animationOnly || _player == null || !ReferenceEquals(__instance, _last);
    }

    // The running player's animation speed scale times the ability's own speed.
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    private static class SpeedPatch
    {
        private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
        {
            if (_player != null && AnimEvent != null && AnimEvent(_player) == __instance)
                speedScale *= _speed;
        }
    }
}
