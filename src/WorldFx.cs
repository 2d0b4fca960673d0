/*
 * Visual effects are packed into a ZPackage that starts with a kind number, sent to everybody
 * through one routed RPC, and unpacked by OnFx, which builds them on each machine. The RPC handler
 * is registered by a Harmony postfix on Game.Start, and each sender must write its fields in
 * exactly the order OnFx reads them back. Prefab effects go through LocalCopy, which strips the
 * game's own scripts and destroys the copy after a set time. Flashes are point lights dimmed by
 * Fade, and the fuse blink lights the nearest ragdoll through FuseFlash.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// World effects shown on every client. They travel over one routed RPC, and each client makes them from its own copies of the prefabs.
/// </summary>
internal static class WorldFx
{
    /// <summary>
    /// The same name is used to register the handler and to invoke the RPC, so both sides must
    /// agree on it.
    /// </summary>
    private const string Rpc = "QUAVETO_WorldFx";
    /// <summary>
    /// The kind numbers are the first int in every package, and they pick the branch in OnFx.
    /// </summary>
    private const int KindFuse = 1;
    private const int KindBlast = 2;
    private const int KindCrystals = 3;
    private const int KindCopy = 4;
    private const int KindFlash = 5;

    /// <summary>A blinking fuse glow at the position that lights up the nearest body for the given seconds.</summary>
    internal static void Fuse(Vector3 position, float seconds)
    {
        // Layout is kind, position, seconds, and the KindFuse case reads it back in that order.
        ZPackage package = new();
        package.Write(KindFuse);
        package.Write(position);
        package.Write(seconds);
        Send(package);
    }

    /// <summary>Explosion looks and a flash sized by the radius; size scales them further.</summary>
    internal static void Blast(Vector3 position, float radius, float size = 1f)
    {
        // Layout is kind, position, radius, size. Receivers clamp size to 0.05..5.
        ZPackage package = new();
        package.Write(KindBlast);
        package.Write(position);
        package.Write(radius);
        package.Write(size);
        Send(package);
    }

    /// <summary>Ice shards at each point, one after another by step (start first); scale is relative to prefab size.</summary>
    internal static void Crystals(List<Vector3> points, float scale, float seconds, float step)
    {
        // Nothing is sent for a null or empty list.
        if (points == null || points.Count == 0)
        {
            return;
        }

        // The header is scale, seconds, step, count, followed by the points. Receivers read step
        // as the spacing and build at most 64 shards.
        ZPackage package = new();
        package.Write(KindCrystals);
        package.Write(scale);
        package.Write(seconds);
        package.Write(step);
        package.Write(points.Count);
        foreach (Vector3 point in points)
        {
            package.Write(point);
        }

        Send(package);
    }

    /// <summary>Everyone's own copy of a prefab: no colliders, so nothing on some machines but not others; removes itself after ttl.</summary>
    internal static void Copy(string name, Vector3 position, float yaw, float scale, float ttl)
    {
        // The name goes first as a string. Receivers rotate the copy only about the vertical axis
        // by yaw.
        ZPackage package = new();
        package.Write(KindCopy);
        package.Write(name);
        package.Write(position);
        package.Write(yaw);
        package.Write(scale);
        package.Write(ttl);
        Send(package);
    }

    /// <summary>A fading point light shown on everyone's screen at once.</summary>
    internal static void FlashAll(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        // Only r, g and b are sent. The receiver rebuilds the colour from those three floats.
        ZPackage package = new();
        package.Write(KindFlash);
        package.Write(position);
        package.Write(color.r);
        package.Write(color.g);
        package.Write(color.b);
        package.Write(range);
        package.Write(intensity);
        package.Write(seconds);
        Send(package);
    }

    /// <summary>
    /// Sends through the routed RPC system to every peer when one exists.
    /// </summary>
    private static void Send(ZPackage package)
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
        }
        else
        {
            // With no routed RPC instance, the handler runs here directly with sender 0, so the
            // effect still shows on this machine.
            OnFx(0L, package);
        }
    }

    /// <summary>
    /// Registration waits for Game.Start. The null-conditional skips it when no routed RPC instance
    /// exists yet.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class RegisterPatch
    {
        private static void Postfix()
        {
            ZRoutedRpc.instance?.Register<ZPackage>(Rpc, OnFx);
        }
    }

    /// <summary>
    /// The sender id is not used. Any exception is logged as a warning and swallowed, so one bad
    /// package does not break the RPC stream.
    /// </summary>
    private static void OnFx(long sender, ZPackage package)
    {
        try
        {
            // A machine with no local player builds no visuals and reads nothing further.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            int kind = package.ReadInt();
            switch (kind)
            {
                case KindFuse:
                {
                    Vector3 position = package.ReadVector3();
                    float seconds = package.ReadSingle();
                    new GameObject("QUAVETO_Fuse").AddComponent<FuseFlash>().Begin(position, seconds);
                    break;
                }
                case KindBlast:
                {
                    Vector3 position = package.ReadVector3();
                    float radius = package.ReadSingle();
                    // Size is clamped before use, so a size of 20 acts as 5.
                    float size = Mathf.Clamp(package.ReadSingle(), 0.05f, 5f);
                    // With the look setting at its default of 50 and size 1, scale is 0.5. The
                    // setting is clamped to 10..200 percent.
                    float scale = Mathf.Clamp(Affixes.ExplosionLookPercent?.Value ?? 50f, 10f, 200f) / 100f * size;
                    // Example: radius 8 gives 8/4 = 2, which is inside 0.6..3, so look is 2 × 1.4
                    // × 0.5 = 1.4.
                    float look = Mathf.Clamp(radius / 4f, 0.6f, 3f) * 1.4f * scale;
                    foreach (string blastLook in BlastLooks)
                    {
                        // Each blast look is its own copy and lives 8 seconds.
                        LocalCopy(blastLook, position, Quaternion.identity, look, 8f);
                    }

                    // Example, same numbers: range 8 × 5 × 0.5 = 20 (Flash clamps range to 2..60),
                    // intensity 9 × 0.5 = 4.5, fading over 0.6 s.
                    Flash(position, new Color(1f, 0.55f, 0.15f), radius * 5f * scale, 9f * scale, 0.6f);
                    break;
                }
                case KindCopy:
                {
                    string name = package.ReadString();
                    Vector3 position = package.ReadVector3();
                    float yaw = package.ReadSingle();
                    float scale = package.ReadSingle();
                    float ttl = package.ReadSingle();
                    GameObject copy = LocalCopy(name, position, Quaternion.Euler(0f, yaw, 0f), scale, ttl);
                    // LocalCopy returns null when the prefab is missing, so the copy is checked
                    // before use.
                    if (copy != null)
                    {
                        // Inactive children are included. Destroy takes effect at the end of the
                        // frame.
                        foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                        {
                            UnityEngine.Object.Destroy(collider);
                        }
                    }

                    break;
                }
                case KindFlash:
                {
                    Vector3 position = package.ReadVector3();
                    // Arguments are evaluated left to right, so they match the r, g, b write
                    // order.
                    Color color = new(package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
                    float range = package.ReadSingle();
                    float intensity = package.ReadSingle();
                    float seconds = package.ReadSingle();
                    Flash(position, color, range, intensity, seconds);
                    break;
                }
                case KindCrystals:
                {
                    float scale = package.ReadSingle();
                    float seconds = package.ReadSingle();
                    float spacing = package.ReadSingle();
                    // A negative count builds nothing. Only the first 64 points are read.
                    int count = Mathf.Clamp(package.ReadInt(), 0, 64);
                    for (int point = 0; point < count; point++)
                    {
                        Vector3 shard = package.ReadVector3();
                        // The random turn is picked now and captured per shard, so it stays fixed
                        // until the delayed spawn.
                        Quaternion turn = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                        // Shard i starts after i × spacing seconds. With spacing 0.2, shard 3
                        // starts at 0.6 s.
                        AffixEffects.After(point * spacing, () =>
                        {
                            // The ice block lives for seconds. When it ends, a 4-second hit effect
                            // plays at the same spot.
                            LocalCopy("IceBlocker", shard, turn, scale, seconds);
                            AffixEffects.After(seconds, () => LocalCopy("fx_iceshard_hit", shard, Quaternion.identity, 1f, 4f));
                        });
                    }

                    break;
                }
            }
        }
        catch (Exception error)
        {
            Shared.Log.LogWarning("QUAVETO: a world effect failed: " + error.Message);
        }
    }

    /// <summary>
    /// One of this client's own copies of a prefab: the game's own scripts are stripped except those in KeepScripts, physics turns kinematic,
    /// and it removes itself after ttl. Kept inactive while it is built so nothing runs on such a copy.
    /// </summary>
    internal static GameObject LocalCopy(string name, Vector3 position, Quaternion rotation, float scale, float ttl)
    {
        // The lookup is skipped when PrefabManager has no instance, and that counts as a missing
        // prefab.
        GameObject? prefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab(name);
        if (prefab == null)
        {
            // Missing keeps one warning per name. The method returns null despite the non-nullable
            // type, so callers must check the result.
            if (Missing.Add(name))
            {
                Shared.Log.LogWarning("QUAVETO: effect " + name + " not found.");
            }

            return null!;
        }

        // The prefab is switched off only while it is instantiated, so the copy is born inactive
        // and none of its scripts wake before stripping.
        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject copy;
        try
        {
            copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
        finally
        {
            // The finally block restores the prefab's own active state even if Instantiate throws.
            prefab.SetActive(wasActive);
        }

        // Collects ZNetView components so they are destroyed last, after every other stripped
        // script that may depend on them.
        List<MonoBehaviour> scripts = new();
        foreach (MonoBehaviour component in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Only components from the game's assembly (the one holding ZNetView) are stripped.
            // Other assemblies and names in KeepScripts stay. A null entry is skipped.
            if (component == null || KeepScripts.Contains(component.GetType().Name) || component.GetType().Assembly != typeof(ZNetView).Assembly)
            {
                continue;
            }

            if (component is ZNetView)
            {
                scripts.Add(component);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        foreach (MonoBehaviour netView in scripts)
        {
            UnityEngine.Object.DestroyImmediate(netView);
        }

        // Kinematic bodies are not moved by physics, so the copy stays where it was placed.
        foreach (Rigidbody physics in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            physics.isKinematic = true;
        }

        copy.name = "QUAVETO_Local_" + name;
        // Scale multiplies the prefab's own scale. A prefab scale of 2 with scale 0.5 gives 1.
        copy.transform.localScale = prefab.transform.localScale * scale;
        if (!Mathf.Approximately(scale, 1f))
        {
            // Hierarchy scaling lets particles follow the transform's scale. At scale 1 nothing
            // changes, so this step is skipped.
            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        // The copy is activated only after stripping. Its lifetime is at least 0.1 s.
        copy.SetActive(true);
        UnityEngine.Object.Destroy(copy, Mathf.Max(0.1f, ttl));
        return copy;
    }

    internal static void Flash(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        // The light sits one unit above the given position.
        GameObject lamp = new("QUAVETO_Flash")
        {
            transform = { position = position + Vector3.up },
        };
        Light light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = Mathf.Clamp(range, 2f, 60f);
        light.intensity = intensity;
        // Fade removes the lamp when it ends, so callers keep no reference to it.
        lamp.AddComponent<Fade>().Begin(light, seconds);
    }

    /// <summary>
    /// Dims a light and then destroys its object.
    /// </summary>
    private sealed class Fade : MonoBehaviour
    {
        private Light _light = null!;
        private float _start;
        private float _seconds;
        private float _intensity;

        internal void Begin(Light light, float seconds)
        {
            _light = light;
            // The 0.05 s floor keeps the division in Update from using zero.
            _seconds = Mathf.Max(0.05f, seconds);
            _start = Time.time;
            _intensity = light.intensity;
        }

        private void Update()
        {
            float done = (Time.time - _start) / _seconds;
            if (done >= 1f || _light == null)
            {
                Destroy(gameObject);
                return;
            }

            // Quadratic falloff. At half time, intensity is 0.25 of the start value.
            _light.intensity = _intensity * (1f - done) * (1f - done);
        }
    }

    /// <summary>
    /// Blinks an orange light and the emission of the nearest ragdoll for a fixed time, then
    /// removes itself.
    /// </summary>
    private sealed class FuseFlash : MonoBehaviour
    {
        /// <summary>
        /// Starts empty, so Glow and the body search are safe before any body is found.
        /// </summary>
        private Renderer[] _renderers = new Renderer[0];
        private Vector3 _at;
        private float _start;
        private float _seconds;
        private float _phase;
        private bool _lit;
        private Light _light = null!;
        private MaterialPropertyBlock _block = null!;

        internal void Begin(Vector3 at, float seconds)
        {
            _at = at;
            // Runs at least 0.2 s. The light starts dark and first switches on in Update.
            _seconds = Mathf.Max(0.2f, seconds);
            _start = Time.time;
            transform.position = at + Vector3.up * 0.8f;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.35f, 0.05f);
            _light.range = 6f;
            _light.intensity = 0f;
            _block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Picks the ragdoll closest to the fuse point within 3 m and keeps all of its renderers.
        /// If no body qualifies, the renderers stay empty.
        /// </summary>
        private void FindBody()
        {
            Ragdoll? closest = null;
            float distance = 3f; // RUS: Только тело ближе 3 м // ENG: Only a body closer than 3 m
            foreach (Ragdoll body in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                // Destroyed bodies count as infinitely far.
                float away = body != null ? Vector3.Distance(body.transform.position, _at) : float.MaxValue;
                if (away < distance)
                {
                    closest = body;
                    distance = away;
                }
            }

            if (closest != null)
            {
                _renderers = closest.GetComponentsInChildren<Renderer>();
            }
        }

        private void Update()
        {
            float running = Time.time - _start;
            if (running >= _seconds)
            {
                // The glow is switched off before the object is destroyed.
                Glow(false);
                Destroy(gameObject);
                return;
            }

            // The search runs every fifth frame, only during the first second, and only while no
            // renderers have been found.
            if (_renderers.Length == 0 && running < 1f && Time.frameCount % 5 == 0)
            {
                FindBody(); // RUS: Их может ещё не быть в тот же кадр, когда появилась бомба // ENG: These may not exist on the same frame the bomb appears
            }

            // The phase grows by 1 per blink period (default 1 s, clamped to 0.2..5 s).
            _phase += Time.deltaTime / Mathf.Clamp(Affixes.ExplosionBlinkSeconds?.Value ?? 1f, 0.2f, 5f);
            // Lit during the first half of each period. With 1 s, it is on from 0 to 0.5 s and off
            // from 0.5 to 1 s.
            bool lit = _phase % 1f < 0.5f;
            // Glow runs only on a state change, not every frame.
            if (lit != _lit)
            {
                Glow(lit);
            }
        }

        private void Glow(bool on)
        {
            _lit = on;
            if (_light != null)
            {
                _light.intensity = on ? 5f : 0f;
            }

            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if (on)
                {
                    // The current block is read first, so the colour is added to existing
                    // per-renderer values.
                    renderer.GetPropertyBlock(_block);
                    _block.SetColor(EmissionId, new Color(1f, 0.3f, 0.05f) * 2.5f);
                    renderer.SetPropertyBlock(_block);
                }
                else
                {
                    // Passing null clears every property-block override on the renderer, not only
                    // the emission.
                    renderer.SetPropertyBlock(null);
                }
            }
        }

        private void OnDestroy()
        {
            // Clears the glow even when the object is destroyed from elsewhere.
            Glow(false);
        }
    }

    /// <summary>
    /// Every blast spawns all three of these prefabs.
    /// </summary>
    private static readonly string[] BlastLooks =
    [
        "fx_Fader_CorpseExplosion",
        "fx_dynamite_explosion",
        "fx_fireball_staff_explosion",
    ];

    /// <summary>
    /// Type names compared exactly and case-sensitively. These game scripts survive stripping in
    /// LocalCopy.
    /// </summary>
    private static readonly HashSet<string> KeepScripts = new(StringComparer.Ordinal)
    {
        "ZSFX",
        "LightFlicker",
        "LightLod",
        "CamShaker",
        "ParticleDecal",
        "AudioReverbZoneController",
    };

    // RUS: По одному предупреждению на эффект, не по одному на каждую попытку // ENG: One warning per effect, not one per attempt
    private static readonly HashSet<string> Missing = new(StringComparer.Ordinal);

    /// <summary>
    /// The property id is looked up once and reused by every glow.
    /// </summary>
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
}
