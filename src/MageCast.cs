/*
 * Runs at most one timed cast at a time, held in the static _cast slot. Start records the timing,
 * callbacks and first aim and starts a looping staff attack used only as a pose. A
 * Player.FixedUpdate postfix refreshes the aim, renews the pose, fires Tick once per elapsed
 * interval and at the end clears the slot and calls Finished. Death, a weapon change, a stagger or
 * a dodge go through Cancel, which calls Stopped instead. Other patches freeze the caster's
 * controls, keep the pose from aborting or triggering, and show progress in the action bar, while
 * the helpers give hand, staff-tip, aim and beam points and apply cone damage or spawn fire.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Timed staff casts: the caster stands planted in a looping staff pose while the cast ticks on its
// own clock and shows in the action bar.
internal static class MageCast
{
    /// <summary>
    /// Accessors for the humanoid's running attack and the right-hand visual item instance, read by
    /// Pose and StaffTip.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = Shared.FieldRef<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem = Shared.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

    private sealed class Cast
    {
        internal Player Player;
        internal ItemDrop.ItemData Weapon;
        internal string Name;
        internal float Begin, End, Interval, Next, Range;
        internal Vector3 Aim;
        internal System.Action<Player> Tick, Stopped, Finished;
    }

    /// <summary>
    /// The single active cast for all players; Start overwrites it without invoking the previous
    /// cast's callbacks.
    /// </summary>
    private static Cast _cast;
    private static Attack _pose;
    private static string _poseAnimation;
    /// <summary>
    /// One shared MinorActionData object, refilled by BarPatch each time the action progress is
    /// queried during a cast.
    /// </summary>
    private static readonly Player.MinorActionData Bar = new();
    /// <summary>
    /// Layer masks are built lazily on first use; zero means not built yet.
    /// </summary>
    private static int _aimMask;
    private static int _solidMask;
    private static int _fireMask;

    internal static bool Busy(Player player) => _cast != null && _cast.Player == player;

    internal static void Start(Player player, string name, float seconds, float interval, float range,
        System.Action<Player> tick, System.Action<Player> stopped, System.Action<Player> finished = null)
    {
        _cast = new Cast
        {
            Player = player, Weapon = player.GetCurrentWeapon(), Name = name,
            Begin = Time.time, End = Time.time + seconds, Interval = Mathf.Max(0.05f, interval), Next = Time.time,
            Range = range, Tick = tick, Stopped = stopped, Finished = finished
        };
        _cast.Aim = AimFrom(player, range);
        Pose(player);
    }

    internal static void Cancel()
    {
        Cast cast = _cast;
        _cast = null;
        EndPose();
        cast?.Stopped?.Invoke(cast.Player); // after the clear, so nothing called from Stop recurses
    }

    // A looping staff attack used only for its animation while the cast runs.
    private static void Pose(Player player)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        // Does nothing without a weapon attack, while already attacking, or while the runner
        // already runs this weapon, so calling it every tick does not restart the pose.
        if (weapon?.m_shared?.m_attack == null || player.InAttack() || MeleeRunner.IsRunning(player, weapon)) return;
        if (_poseAnimation == null)
        {
            // The animation name is read once from the StaffIceShards prefab and cached, with
            // staff_rapidfire as the fallback when it is missing or empty.
            string animation = ObjectDB.instance?.GetItemPrefab("StaffIceShards")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
            _poseAnimation = string.IsNullOrEmpty(animation) ? "staff_rapidfire" : animation;
        }
        Attack pose = MeleeRunner.Template(weapon, _poseAnimation, 0);
        pose.m_attackType = Attack.AttackType.Projectile; // animation only: its trigger is blocked below
        pose.m_perBurstResourceUsage = true;
        pose.m_loopingAttack = true;
        if (MeleeRunner.Start(player, pose, 1, 1f, true))
            _pose = CurrentAttack(player);
    }

    private static void EndPose()
    {
        Attack pose = _pose;
        _pose = null;
        // Clearing _pose first means the Abort and trigger patches stop protecting it; a pose that
        // is already done is left alone.
        if (pose != null && !pose.IsDone()) pose.Stop();
    }

    internal static Vector3 HandPoint(Player player)
    {
        VisEquipment visual = player != null ? player.GetComponent<VisEquipment>() : null;
        Transform hand = visual != null ? visual.m_rightHand : null;
        // Without a right-hand transform it falls back to a point 0.5 m ahead of and 0.3 m above
        // the body centre.
        return hand != null ? hand.position : player.GetCenterPoint() + player.transform.forward * 0.5f + Vector3.up * 0.3f;
    }

    // The tip of the staff in the hand: the end of its longest axis farthest from the grip,
    // measured once per held item and cached on it.
    internal static Vector3 StaffTip(Player player)
    {
        VisEquipment visual = player != null ? player.GetComponent<VisEquipment>() : null;
        GameObject replica = visual != null && RightItem != null ? RightItem(visual) : null;
        if (replica == null) return HandPoint(player);
        StaffTipMark mark = replica.GetComponent<StaffTipMark>();
        if (mark == null)
        {
            mark = replica.AddComponent<StaffTipMark>();
            // Measured once per held item instance; a newly equipped item gets a fresh mark.
            mark.Local = TipOf(replica.transform, HandPoint(player));
        }
        // The cached point is local, so converting it every call follows the staff as the arm
        // animates.
        return replica.transform.TransformPoint(mark.Local);
    }

    private static Vector3 TipOf(Transform root, Vector3 hand)
    {
        Vector3 grip = root.InverseTransformPoint(hand); // in the root's local space
        // The box is replaced by the first mesh corner, so the grip itself never widens the box;
        // it is only returned when no mesh exists.
        Bounds box = new(grip, Vector3.zero);
        bool any = false;
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
        {
            Mesh mesh = filter.sharedMesh;
            if (mesh == null) continue;
            Bounds b = mesh.bounds;
            for (int i = 0; i < 8; i++) // the extremes are box corners
            {
                Vector3 corner = new((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                // Each mesh-space corner is carried into the root's local space so boxes from
                // several child meshes combine in one frame.
                Vector3 p = root.InverseTransformPoint(filter.transform.TransformPoint(b.center + Vector3.Scale(b.extents, corner)));
                if (any) box.Encapsulate(p);
                else { box = new Bounds(p, Vector3.zero); any = true; }
            }
        }
        if (!any) return grip;
        // Picks the longest box axis, with ties going to x, then y.
        int axis = box.size.x >= box.size.y && box.size.x >= box.size.z ? 0 : box.size.y >= box.size.z ? 1 : 2;
        Vector3 tip = box.center;
        // Takes the end of that axis farther from the grip and keeps the box centre on the other
        // axes. For x spanning -0.1 to 1.2 with the grip at x 0, the tip gets x 1.2.
        tip[axis] = Mathf.Abs(box.max[axis] - grip[axis]) >= Mathf.Abs(box.min[axis] - grip[axis]) ? box.max[axis] : box.min[axis];
        return tip;
    }

    internal static Vector3 LookOf(Player player)
    {
        // Only the local player aims with the camera; everyone else aims along the body's facing.
        return player == Player.m_localPlayer && GameCamera.instance != null
            ? GameCamera.instance.transform.forward
            : player.transform.forward;
    }

    // The aim a cast is actually using.
    internal static Vector3 AimOf(Player player) => _cast != null && _cast.Player == player ? _cast.Aim : LookOf(player);

    // Where a beam from the staff tip ends: the first solid hit within range, or full range.
    internal static Vector3 BeamEnd(Player player, float range, out bool blocked)
    {
        if (_solidMask == 0)
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3 from = StaffTip(player);
        Vector3 look = AimOf(player).normalized;
        // Trigger colliders are ignored, so only solid geometry on the listed layers stops the
        // beam.
        blocked = Physics.Raycast(from, look, out RaycastHit wall, range, _solidMask, QueryTriggerInteraction.Ignore);
        return blocked ? wall.point : from + look * range;
    }

    // Aims from the hand at what the camera is looking at.
    private static Vector3 AimFrom(Player player, float range)
    {
        Vector3 look = LookOf(player);
        // Only the local player has a camera to probe from.
        Transform eye = player == Player.m_localPlayer && GameCamera.instance != null
            ? GameCamera.instance.transform : null;
        if (eye == null) return look;

        if (_aimMask == 0)
            _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv");
        // The probe is lengthened by the camera-to-player distance so it reaches about range past
        // the player. For range 20 with the camera 4 m away, it casts 24 m.
        float length = range + Vector3.Distance(eye.position, player.transform.position);
        Vector3 target = eye.position + look * length;
        float nearest = float.MaxValue;
        // Keeps the nearest hit that is not on the caster's own Player, so the caster's body does
        // not catch the aim.
        foreach (RaycastHit hit in Physics.RaycastAll(eye.position, look, length, _aimMask))
            if (hit.collider != null && hit.distance < nearest && hit.collider.GetComponentInParent<Player>() != player)
            {
                nearest = hit.distance;
                target = hit.point;
            }

        Vector3 refined = target - HandPoint(player);
        // A target within 0.5 m of the hand (squared length 0.25) gives an unstable direction, so
        // the plain camera look is used instead.
        return refined.sqrMagnitude > 0.25f ? refined.normalized : look;
    }

    internal static void Cone(Player player, float range, float angle, HitData.DamageTypes damage, int statusHash)
    {
        Vector3 origin = HandPoint(player);
        Vector3 look = AimOf(player);
        // The angle is a half-angle around the aim. At 30° the threshold is about 0.866, so an
        // enemy 45° off the aim (dot about 0.707) is skipped.
        float cos = Mathf.Cos(angle * Mathf.Deg2Rad);
        // One skill roll per call, applied to every enemy the cone hits.
        float factor = player.GetRandomSkillFactor(Skills.SkillType.ElementalMagic);

        foreach (Character enemy in AbilityHits.EnemiesAround(player, origin, range))
        {
            Vector3 delta = enemy.GetCenterPoint() - origin;
            // Enemies within 0.1 m of the hand are skipped because their direction is undefined.
            if (delta.sqrMagnitude < 0.01f || Vector3.Dot(look, delta.normalized) < cos) continue;
            HitData.DamageTypes dmg = damage.Clone();
            dmg.Modify(factor);
            HitData hit = AbilityHits.Make(player, dmg, Skills.SkillType.ElementalMagic, 2f, player.GetCurrentWeapon());
            hit.m_point = enemy.GetCenterPoint();
            hit.m_dir = delta.normalized;
            hit.m_skillRaiseAmount = 0.3f;
            // A status hash of 0 leaves the hit without a status effect.
            if (statusHash != 0) hit.m_statusEffectHash = statusHash;
            enemy.Damage(hit);
        }
    }

    // Flame cast at a surface ahead, spread by the game's Cinder.
    internal static void Ignite(Player player, float range, float angle, int spread)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Cinder") : null;
        if (prefab == null) return;
        if (_fireMask == 0)
            _fireMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

        Vector3 origin = HandPoint(player);
        // Jitters the aim by a random offset up to tan(angle) long, with the angle clamped to
        // 1–80°. At 10° the offset is at most about 0.18 before normalizing.
        Vector3 look = (AimOf(player) + Random.insideUnitSphere * Mathf.Tan(Mathf.Clamp(angle, 1f, 80f) * Mathf.Deg2Rad)).normalized;
        Vector3 position, velocity;
        if (Physics.Raycast(origin, look, out RaycastHit hit, range, _fireMask))
        {
            // Spawns 0.3 m short of the surface and moves it toward the surface.
            position = hit.point - look * 0.3f;
            velocity = look * 6f;
        }
        else if (Physics.Raycast(origin + look * range + Vector3.up * 2f, Vector3.down, out hit, 12f, _fireMask))
        {
            // cast over a ledge or into the air: the flame drops and lands where it can burn
            position = hit.point + Vector3.up * 0.4f;
            velocity = Vector3.down * 4f;
        }
        else return;

        GameObject cinder = Object.Instantiate(prefab, position, Quaternion.identity);
        Cinder fire = cinder.GetComponent<Cinder>();
        // A prefab without a Cinder component is destroyed at once.
        if (fire == null) { Object.Destroy(cinder); return; }
        fire.m_chanceToIgniteGrass = 1f;
        // A negative spread count is raised to 0.
        fire.Setup(velocity, Mathf.Max(0, spread));
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class TickPatch
    {
        private static void Postfix(Player __instance)
        {
            Cast cast = _cast;
            if (cast == null || __instance != cast.Player) return;
            // Death, a swapped weapon or a stagger end the cast through Cancel, so Stopped runs.
            if (cast.Player.IsDead() || cast.Player.GetCurrentWeapon() != cast.Weapon || cast.Player.IsStaggering())
            {
                Cancel();
                return;
            }

            try
            {
                cast.Aim = AimFrom(cast.Player, cast.Range);
                if (Time.time < cast.End) Pose(cast.Player);
                // Catches up on missed intervals, firing several ticks in one step if needed, but
                // never at or past End.
                while (Time.time >= cast.Next && cast.Next < cast.End)
                {
                    cast.Next += cast.Interval;
                    cast.Tick?.Invoke(cast.Player);
                }

                // Checks the slot again because a Tick callback may have cancelled this cast or
                // started another.
                if (Time.time >= cast.End && _cast == cast)
                {
                    _cast = null;
                    EndPose();
                    cast.Finished?.Invoke(cast.Player);
                }
            }
            catch (System.Exception exc)
            {
                // A throwing callback clears the cast and pose without calling Stopped or
                // Finished.
                _cast = null;
                EndPose();
                Shared.Log.LogWarning($"QUAVETO: a mage spell failed: {exc.Message}");
            }
        }
    }

    // The caster stands still while casting; a dodge cancels the cast.
    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class StandPatch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool run, ref bool autoRun, bool dodge)
        {
            Cast cast = _cast;
            if (cast == null || __instance != cast.Player) return;
            // The dodge input itself is not altered; the cast just ends and the rest of the
            // controls pass through unchanged.
            if (dodge)
            {
                Cancel();
                return;
            }

            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = false;
            jump = run = autoRun = false;
        }
    }

    // The pose is only aborted when no cast holds it or the caster is staggered.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Abort))]
    private static class HoldPatch
    {
        /// <summary>
        /// Returning false skips Abort, which happens only for the current pose while its cast runs
        /// and the caster is not staggering.
        /// </summary>
        private static bool Prefix(Attack __instance) => __instance != _pose
            || _cast == null
            || _cast.Player.IsStaggering();
    }

    // The pose's own attack trigger never fires: every spell comes from the cast's clock.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class TriggerPatch
    {
        /// <summary>
        /// Returning false skips the trigger for the current pose only; every other attack triggers
        /// normally.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance) => _pose == null || __instance != _pose;
    }

    [HarmonyPatch]
    private static class BarPatch
    {
        /// <summary>
        /// Selects the GetActionProgress overload taking ref string, ref float and ref
        /// MinorActionData.
        /// </summary>
        private static MethodBase TargetMethod()
            => AccessTools.Method(typeof(Player), nameof(Player.GetActionProgress),
                new[] { typeof(string).MakeByRefType(), typeof(float).MakeByRefType(), typeof(Player.MinorActionData).MakeByRefType() });

        private static void Postfix(Player __instance, ref string name, ref float progress, ref Player.MinorActionData data)
        {
            Cast cast = _cast;
            // Fills the bar only when the game reports no other action, leaving real actions shown
            // as they are.
            if (cast == null || __instance != cast.Player || !string.IsNullOrEmpty(name)) return;
            Bar.m_duration = Mathf.Max(0.01f, cast.End - cast.Begin);
            Bar.m_progressText = cast.Name;
            name = cast.Name;
            // The 0.01 s duration floor avoids dividing by zero. For Begin 10 and End 13 at time
            // 11.5, progress is 0.5.
            progress = Mathf.Clamp01((Time.time - cast.Begin) / Bar.m_duration);
            data = Bar;
        }
    }

    // Caches the staff tip's local position on the held item.
    private sealed class StaffTipMark : MonoBehaviour
    {
        internal Vector3 Local;
    }
}
