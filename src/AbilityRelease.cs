using System;
using UnityEngine;

namespace QUAVETO;

// An ability that plays one weapon swing and runs its own effect when that
// swing's attack triggers: the swing goes through MeleeRunner, and the release
// runs once, on the first attack trigger of the same weapon within three seconds.
internal static class AbilityRelease
{
    private static Action<Player>? _release;
    private static float _until;
    private static ItemDrop.ItemData? _weapon;

    internal static bool Start(Player player, Attack attack, ItemDrop.ItemData weapon, float speed,
        Action<Player> release, bool animationOnly = false)
    {
        // Set before the runner starts so a trigger during StartAttack already sees the release.
        _release = release;
        _until = Time.time + 3f;
        _weapon = weapon;
        if (MeleeRunner.Start(player, attack, 1, speed, animationOnly)) return true;
        Reset();
        return false;
    }

    internal static void Reset()
    {
        _release = null;
        _weapon = null;
    }

    // Fires only for the scheduled weapon, and only while its swing is still running.
    [HarmonyLib.HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class ReleasePatch
    {
        private static void Postfix(Attack __instance)
        {
            var release = _release;
            // Time.time is read against the limit set in Start, so a trigger after three seconds
            // is ignored and the release stays pending until the next Start or Reset.
            if (release == null || Time.time > _until || !ReferenceEquals(__instance.GetWeapon(), _weapon)) return;
            var player = Player.m_localPlayer;
            var weapon = _weapon!;
            // Cleared before the callback so the release runs at most once, even if it starts
            // another attack trigger.
            Reset();
            // The swing must still be the runner's own; if the run was stopped, the release is
            // dropped.
            if (player != null && MeleeRunner.IsRunning(player, weapon)) release(player);
        }
    }
}
