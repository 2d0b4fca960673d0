/*
 * Picks the world point an aimed ability lands on, casting from the game camera when one exists
 * and from the player's eye otherwise. The nearest hit that is not the caster wins. The point is
 * then clamped to range measured from the player's position. A point not resting on a surface is
 * dropped onto the ground below.
 */
using UnityEngine;

namespace QUAVETO
{
    internal static class AbilityAim
    {
        private static int _mask;
        private static int _groundMask;

        internal static Vector3 Point(Player player, float range)
        {
            // A zero mask means the masks are not built yet, so both are filled together on the
            // first call.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv");
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }

            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 origin = camera != null ? camera.position : player.GetEyePoint();
            Vector3 look = camera != null ? camera.forward : player.GetLookDir();
            // The ray is lengthened by the camera-to-player gap so it still reaches the full range
            // past the player: with the camera 4 m behind and range 20, the ray is 24.
            float length = range + Vector3.Distance(origin, player.transform.position);
            Vector3 wanted = origin + look * length;
            bool blocked = false;
            float nearest = float.MaxValue;

            RaycastHit[] hits = Physics.RaycastAll(origin, look, length, _mask);
            for (int i = 0; i < hits.Length; i++)
            {
                // RaycastAll returns hits in no set order, so the loop keeps the closest one
                // itself and skips the caster's own colliders.
                if (hits[i].collider == null || hits[i].collider.GetComponentInParent<Player>() == player || hits[i].distance >= nearest)
                {
                    continue;
                }
                nearest = hits[i].distance;
                wanted = hits[i].point;
                blocked = true;
            }

            Vector3 from = player.transform.position;
            Vector3 offset = wanted - from;
            if (offset.magnitude > range)
            {
                wanted = from + offset.normalized * range;
                // A clamped point hangs in the air, so it counts as unblocked and is snapped to
                // the ground.
                blocked = false;
            }
            if (!blocked && Physics.Raycast(wanted + Vector3.up * 60f, Vector3.down,
                out RaycastHit hit, 200f, _groundMask))
            {
                wanted = hit.point;
            }

            return wanted;
        }
    }
}
