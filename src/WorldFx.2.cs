/*
 * Sends cosmetic world effects as compact packets over one routed RPC and replays them on every
 * machine that has a local player. Each entry point writes an int kind tag and then its fields
 * into a ZPackage and passes it to Send. OnFx reads the tag and the fields back in the same order
 * and builds the effect with LocalCopy, Flash or the FuseFlash component. Remote packets are only
 * handled once the RPC is registered in the Game.Start postfix. Missing is shared by all calls and
 * records prefab names that have already been reported.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Showpieces that are dozens of effects each. An effect goes out once as a small
// packet, and each machine stages its own cosmetic copy of the effect's prefabs.
internal static class WorldFx
{
    /// <summary>
    /// Registration and sending both use this one string, so the two must match.
    /// </summary>
    private const string Rpc = "QUAVETO_WorldFx";
    /// <summary>
    /// OnFx switches on the first int of each packet. A new kind needs a sender and a receiving
    /// branch that read the same fields in the same order.
    /// </summary>
    private const int KindFuse = 1, KindBlast = 2, KindCrystals = 3, KindCopy = 4, KindFlash = 5;

    /// <summary>
    /// All three prefabs spawn together for every blast, at the same position and scale.
    /// </summary>
    private static readonly string[] BlastLooks =
        { "fx_Fader_CorpseExplosion", "fx_dynamite_explosion", "fx_fireball_staff_explosion" };
    // Game scripts a cosmetic copy keeps; scripts from any other assembly are kept
    // as well, found by assembly rather than by type name.
    private static readonly HashSet<string> KeepScripts = new(System.StringComparer.Ordinal) { "ZSFX", "LightFlicker", "LightLod", "CamShaker", "ParticleDecal", "AudioReverbZoneController" };
    /// <summary>
    /// HashSet.Add returns false for a name it already holds, so each missing prefab is logged only
    /// once for the life of the process.
    /// </summary>
    private static readonly HashSet<string> Missing = new(System.StringComparer.Ordinal);

    /// <summary>
    /// FuseFlash uses this id to tint emission through a property block.
    /// </summary>
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class RegisterPatch
    {
        /// <summary>
        /// The null-conditional skips registration when no routed RPC instance exists yet.
        /// </summary>
        private static void Postfix() { ZRoutedRpc.instance?.Register<ZPackage>(Rpc, OnFx); }
    }

    // A blinking fuse at the given position for the given seconds.
    internal static void Fuse(Vector3 position, float seconds)
    {
        ZPackage package = new();
        package.Write(KindFuse); package.Write(position); package.Write(seconds);
        Send(package);
    }

    // A whole explosion from one small packet: the blast effects scaled to the
    // radius, and a light pulse.
    internal static void Blast(Vector3 position, float radius, float size = 1f)
    {
        ZPackage package = new();
        package.Write(KindBlast); package.Write(position); package.Write(radius);
        package.Write(size);
        Send(package);
    }

    /// <summary>
    /// A null or empty list sends nothing. The packet holds scale, seconds and step, then a count
    /// and the points, and the receiver spawns at most the first 64.
    /// </summary>
    internal static void Crystals(List<Vector3> points, float scale, float seconds, float step)
    {
        if (points == null || points.Count == 0) return;
        ZPackage package = new();
        package.Write(KindCrystals); package.Write(scale); package.Write(seconds); package.Write(step);
        package.Write(points.Count);
        foreach (Vector3 point in points) package.Write(point);
        Send(package);
    }

    // Any prefab by name: where it stood, where it faced, how big, how long.
    internal static void Copy(string name, Vector3 position, float yaw, float scale, float ttl)
    {
        ZPackage package = new();
        package.Write(KindCopy); package.Write(name); package.Write(position);
        package.Write(yaw); package.Write(scale); package.Write(ttl);
        Send(package);
    }

    /// <summary>
    /// The colour travels as three floats, so the receiver rebuilds it with alpha 1.
    /// </summary>
    internal static void FlashAll(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        ZPackage package = new();
        package.Write(KindFlash); package.Write(position);
        package.Write(color.r); package.Write(color.g); package.Write(color.b);
        package.Write(range); package.Write(intensity); package.Write(seconds);
        Send(package);
    }

    private static void Send(ZPackage package)
    {
        // With no routed RPC instance, the handler runs directly on this machine with sender 0, so
        // the effect still shows here.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, package);
        else OnFx(0L, package);
    }

    private static void OnFx(long sender, ZPackage package)
    {
        // Any failure while reading or spawning is logged as a warning with its message only and
        // never escapes the RPC handler.
        try
        {
            // Cosmetic only, and a dedicated host has no players to show it for.
            if (Player.m_localPlayer == null) return;
            // A kind that matches no branch is read and then ignored.
            int kind = package.ReadInt();
            if (kind == KindFuse)
            {
                Vector3 at = package.ReadVector3();
                float seconds = package.ReadSingle();
                new GameObject("QUAVETO_Fuse").AddComponent<FuseFlash>().Begin(at, seconds);
            }
            else if (kind == KindBlast)
            {
                Vector3 at = package.ReadVector3();
                float radius = package.ReadSingle();
                // The size is clamped whatever the sender wrote.
                float size = Mathf.Clamp(package.ReadSingle(), 0.05f, 5f);
                // The look follows the configured percent and the blast's size.
                float look = Mathf.Clamp(Affixes.ExplosionLookPercent?.Value ?? 50f, 10f, 200f) / 100f * size;
                // Example: radius 8, size 1 and percent 50 give look 0.5 and scale
                // clamp(2)·1.4·0.5 = 1.4. The flash then gets range 20, intensity 4.5 and lasts
                // 0.6 s.
                float scale = Mathf.Clamp(radius / 4f, 0.6f, 3f) * 1.4f * look;
                foreach (string name in BlastLooks) LocalCopy(name, at, Quaternion.identity, scale, 8f);
                Flash(at, new Color(1f, 0.55f, 0.15f), radius * 5f * look, 9f * look, 0.6f);
            }
            else if (kind == KindCrystals)
            {
                float scale = package.ReadSingle();
                float seconds = package.ReadSingle();
                float step = package.ReadSingle();
                // Clamping keeps a bad count from spawning unbounded blocks, and a negative count
                // spawns none.
                int count = Mathf.Clamp(package.ReadInt(), 0, 64);
                for (int i = 0; i < count; i++)
                {
                    Vector3 point = package.ReadVector3();
                    // Each machine rolls its own yaw, so block orientation differs between
                    // clients.
                    Quaternion turn = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                    // Staggered by step; each block shatters when it expires.
                    AffixEffects.After(i * step, () =>
                    {
                        // Block i appears after i·step seconds and shatters seconds later. With
                        // step 0.1 and seconds 3, block 2 appears at 0.2 s and shards appear at
                        // 3.2 s, when its ttl ends.
                        LocalCopy("IceBlocker", point, turn, scale, seconds);
                        AffixEffects.After(seconds, () => LocalCopy("fx_iceshard_hit", point, Quaternion.identity, 1f, 4f));
                    });
                }
            }
            else if (kind == KindCopy)
            {
                string name = package.ReadString();
                Vector3 at = package.ReadVector3();
                float yaw = package.ReadSingle();
                float scale = package.ReadSingle();
                float ttl = package.ReadSingle();
                // Yaw turns the copy about the vertical axis only.
                GameObject copy = LocalCopy(name, at, Quaternion.Euler(0f, yaw, 0f), scale, ttl);
                // Cosmetic only: the copy must not block anything.
                if (copy != null) foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            }
            else if (kind == KindFlash)
            {
                Vector3 at = package.ReadVector3();
                Color color = new(package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
                float range = package.ReadSingle();
                float intensity = package.ReadSingle();
                float seconds = package.ReadSingle();
                Flash(at, color, range, intensity, seconds);
            }
        }
        catch (System.Exception ex) { Shared.Log.LogWarning("QUAVETO: a world effect failed: " + ex.Message); }
    }

    // One machine's cosmetic copy of an effect: game scripts stripped, rigidbodies
    // frozen, and gone after ttl.
    internal static GameObject LocalCopy(string name, Vector3 position, Quaternion rotation, float scale, float ttl)
    {
        // A null PrefabManager instance is treated the same as a missing prefab.
        GameObject prefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab(name);
        if (prefab == null)
        {
            if (Missing.Add(name)) Shared.Log.LogWarning("QUAVETO: effect " + name + " not found.");
            return null;
        }
        // The prefab's own active state is restored in finally, even if Instantiate throws.
        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);   // Instantiate copies activeSelf — off keeps the clean-up below from firing on the prefab
        GameObject copy;
        try { copy = Object.Instantiate(prefab, position, rotation); }
        finally { prefab.SetActive(wasActive); }
        // Game scripts go, bar a few cosmetic ones; other assemblies' scripts stay.
        List<MonoBehaviour> doomed = new();
        // Inactive children are included, so scripts on disabled parts are stripped too.
        foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Null entries are skipped. Scripts listed by type name in KeepScripts, and scripts
            // outside ZNetView's assembly, stay.
            if (script == null || KeepScripts.Contains(script.GetType().Name)
                || script.GetType().Assembly != typeof(ZNetView).Assembly) continue;
            // The net view goes last; the other scripts depend on it.
            if (script is ZNetView) doomed.Add(script); else Object.DestroyImmediate(script);
        }
        // ZNetView instances are destroyed only after every other game script has gone.
        foreach (MonoBehaviour script in doomed) Object.DestroyImmediate(script);
        // Kinematic bodies stay where they were spawned and are not moved by physics.
        foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        copy.name = "QUAVETO_Local_" + name;
        // The scale multiplies the prefab's own scale: a prefab at 2 with scale 1.4 gives 2.8.
        copy.transform.localScale = prefab.transform.localScale * scale;
        // Enlargement also grows the burst: a bigger cloud, not a bigger puff.
        if (!Mathf.Approximately(scale, 1f))
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            { var main = ps.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy; }
        // The copy is activated only after stripping, so the removed scripts never run on it.
        copy.SetActive(true);
        // The ttl is floored at 0.1 s, so a zero or negative ttl still gives a brief copy.
        Object.Destroy(copy, Mathf.Max(0.1f, ttl));
        return copy;
    }

    // A point light that opens bright and fades out.
    internal static void Flash(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        GameObject host = new("QUAVETO_Flash");
        // The light sits one unit above the given point.
        host.transform.position = position + Vector3.up;
        Light flash = host.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = color;
        // Only the range is clamped. The intensity is used as given.
        flash.range = Mathf.Clamp(range, 2f, 60f);
        flash.intensity = intensity;
        host.AddComponent<Fade>().Begin(flash, seconds);
    }

    /// <summary>
    /// Fades the light along (1−t)², so at half time it has a quarter of its start intensity.
    /// </summary>
    private sealed class Fade : MonoBehaviour
    {
        private Light _light;
        private float _start, _seconds, _intensity;

        /// <summary>
        /// The light's current intensity is taken as the starting value, and the duration is
        /// floored at 0.05 s.
        /// </summary>
        internal void Begin(Light light, float seconds)
        { _light = light; _seconds = Mathf.Max(0.05f, seconds); _start = Time.time; _intensity = light.intensity; }

        private void Update()
        {
            float t = (Time.time - _start) / _seconds;           // fast away, long tail
            // Destroying the host also removes the light. The fade also stops if the light is
            // gone.
            if (t >= 1f || _light == null) { Destroy(gameObject); return; }
            _light.intensity = _intensity * (1f - t) * (1f - t);
        }
    }

    // Blinks the nearest corpse's renderers and a point light of its own until
    // the fuse runs out.
    private sealed class FuseFlash : MonoBehaviour
    {
        /// <summary>
        /// Centre used when searching for the corpse.
        /// </summary>
        private Vector3 _at;
        private float _start, _seconds, _phase;
        private bool _lit;
        private Light _light;
        /// <summary>
        /// Stays empty until a corpse is found, so Glow then changes only the light.
        /// </summary>
        private Renderer[] _renderers = new Renderer[0];
        /// <summary>
        /// One block is reused for every renderer on every toggle.
        /// </summary>
        private MaterialPropertyBlock _block;

        internal void Begin(Vector3 at, float seconds)
        {
            _at = at;
            _seconds = Mathf.Max(0.2f, seconds);
            _start = Time.time;
            transform.position = at + Vector3.up * 0.8f;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.35f, 0.05f);
            _light.range = 6f;
            // Starts dark. The first Update sees phase 0 as "on" and lights it at once.
            _light.intensity = 0f;
            _block = new MaterialPropertyBlock();
        }

        private void FindBody()
        {
            Ragdoll nearest = null;
            // Corpses 3 units or more from the fuse point are ignored.
            float best = 3f;                              // nearest corpse within this distance
            foreach (Ragdoll ragdoll in FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                // Null entries get MaxValue and can never win.
                float d = ragdoll != null ? Vector3.Distance(ragdoll.transform.position, _at) : float.MaxValue;
                if (d < best) { nearest = ragdoll; best = d; }
            }
            // If no corpse is close enough, the renderer list stays empty.
            if (nearest != null) _renderers = nearest.GetComponentsInChildren<Renderer>();
        }

        private void Update()
        {
            float elapsed = Time.time - _start;
            if (elapsed >= _seconds) { Glow(false); Destroy(gameObject); return; }
            // The search repeats every fifth frame, and only during the first second, so a corpse
            // that appears just after the fuse starts is still picked up.
            if (_renderers.Length == 0 && elapsed < 1f && Time.frameCount % 5 == 0) FindBody();
            // One unit of phase is one blink period, clamped to 0.2–5 s with a default of 1. With
            // 1 s the fuse is lit for 0.5 s and dark for 0.5 s.
            _phase += Time.deltaTime / Mathf.Clamp(Affixes.ExplosionBlinkSeconds?.Value ?? 1f, 0.2f, 5f);
            bool on = (_phase % 1f) < 0.5f;
            // Glow runs only when the state changes, not every frame.
            if (on != _lit) Glow(on);
        }

        private void Glow(bool on)
        {
            _lit = on;
            if (_light != null) _light.intensity = on ? 5f : 0f;
            foreach (Renderer r in _renderers)
            {
                if (r == null) continue;
                if (on)
                {
                    // Reading the current block first keeps the renderer's other overrides, and
                    // only the emission colour is replaced.
                    r.GetPropertyBlock(_block);
                    // Multiplying by 2.5 gives (2.5, 0.75, 0.125), which pushes the emission above
                    // 1.
                    _block.SetColor(EmissionId, new Color(1f, 0.3f, 0.05f) * 2.5f);
                    r.SetPropertyBlock(_block);
                }
                else r.SetPropertyBlock(null);            // back to the prefab's own look
            }
        }

        /// <summary>
        /// Clears the tint if the object is destroyed before the fuse ends. After a normal finish,
        /// this second call repeats the same reset.
        /// </summary>
        private void OnDestroy() { Glow(false); }
    }
}
