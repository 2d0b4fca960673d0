/*
 * Draws the look of the mage spells on every nearby client and runs the Fire Breath ability that
 * uses one of them. FireBreath.Activate starts a timed cast through MageCast; each hit calls
 * Breathe, which damages a cone, drops embers and sends a flames look through MageFx.Send, and
 * ending the cast sends Stop. Send broadcasts the caster's ZDOID and the look's numbers as a
 * routed RPC, and each client's OnRpc finds the caster and hands it to Show. Show either copies
 * the flames donor and pins it to the caster's hand with Follow, or keeps one FrostBeam line per
 * caster. Static registries in Follow and FrostBeam let Stop find a caster's looks, and
 * MageChillEffect is a slowing status effect whose numbers come from two static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace QUAVETO
{
    internal static class MageFx
    {
        /// <summary>
        /// Name shared by Send and the registration in RegisterPatch; a client that has not
        /// registered it draws nothing for others.
        /// </summary>
        private const string Rpc = "QUAVETO_MageFx";

        /// <summary>
        /// Kind codes carried in the RPC; Show treats every kind other than Stop and Frost as
        /// flames.
        /// </summary>
        internal const int Stop = 0;
        internal const int Flames = 1;
        internal const int Frost = 2;

        internal const string FlamesDonor = "fx_fenring_flames";
        internal const string FrostDonor = "projectile_beam";

        /// <summary>
        /// Breathe divides the cone's range and angle by these to get the reach and width scales,
        /// so a scale of 1 leaves the donor's particle speeds and cone angle as they are; range 18
        /// gives reach 18/7 ≈ 2.57.
        /// </summary>
        internal const float FlamesReach = 7f;
        internal const float FlamesWidth = 30f;

        /// <summary>
        /// Offset in the copy's rotated frame; Follow.Place subtracts it from the hand point, so
        /// this point of the effect, not its origin, lands at the hand.
        /// </summary>
        private static readonly Vector3 FlamesStart = new Vector3(0.04f, 0.54f, 1.43f);

        /// <summary>The RPC goes to every player; each one draws the look among the players with it around.</summary>
        internal static void Send(Player player, int kind, float seconds, float reach = 1f, float width = 1f)
        {
            if (player == null) { return; }
            // With no routed RPC instance there is no network to send through, so the look is
            // drawn locally at once.
            if (ZRoutedRpc.instance == null) { Show(player, kind, seconds, reach, width); return; }
            ZPackage package = new ZPackage();
            package.Write(player.GetZDOID());
            package.Write(kind);
            package.Write(seconds);
            package.Write(reach);
            package.Write(width);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, package);
        }

        private static void OnRpc(long sender, ZPackage package)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null) { return; }
                // Reads must follow the write order in Send: ZDOID, int, then three floats.
                ZDOID id = package.ReadZDOID();
                int kind = package.ReadInt();
                float seconds = package.ReadSingle();
                float reach = package.ReadSingle();
                float width = package.ReadSingle();
                // When the caster's object is not loaded on this client, FindInstance yields null
                // and nothing is drawn.
                GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Player source = found != null ? found.GetComponent<Player>() : null;
                // Casters 150 m or more from the local player are skipped; one 200 m away draws
                // nothing here.
                if (source == null || Vector3.Distance(local.transform.position, source.transform.position) >= 150f) { return; }
                Show(source, kind, seconds, reach, width);
            }
            catch (Exception exception)
            {
                // A package that fails to read or a look that fails to build is only logged, so
                // the handler never throws into the RPC system.
                Shared.Log.LogWarning($"QUAVETO: a mage spell's look could not be drawn: {exception.Message}");
            }
        }

        /// <summary>The prefab this build ships under the given name, wherever it keeps it.</summary>
        internal static GameObject Prefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // Falls back to Jotunn's PrefabManager when the scene lacks the prefab or does not
            // exist yet; null if neither has it.
            return prefab ?? Jotunn.Managers.PrefabManager.Instance?.GetPrefab(name);
        }

        private static void Show(Player caster, int kind, float seconds, float reach, float width)
        {
            // Stop clears both kinds of look for that caster, whichever one is showing.
            if (kind == Stop) { Follow.StopAll(caster); FrostBeam.Stop(caster); return; }
            // Frost keeps or extends a single beam per caster instead of making a new object for
            // each send.
            if (kind == Frost) { FrostBeam.Show(caster, seconds, reach); return; }
            // The copy is taken from what ProjectileLooks.Stripped returns; a null result draws no
            // flames.
            GameObject donor = ProjectileLooks.Stripped(Prefab(FlamesDonor));
            if (donor == null) { return; }
            // Every flames send makes a new copy; Breathe gives each a life of 2.2 hit intervals,
            // so about two copies overlap at any time.
            GameObject copy = UnityEngine.Object.Instantiate(donor);
            copy.SetActive(true);
            // Clamped here as well as by the sender; range 30 gives 30/7 ≈ 4.29, inside the 5
            // limit, and angle 90 gives width 3.
            reach = Mathf.Clamp(reach, 0.2f, 5f);
            width = Mathf.Clamp(width, 0.1f, 3f);
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.MinMaxCurve speed = main.startSpeed;
                // Start speed sets how far particles fly in their lifetime, so scaling it by reach
                // lengthens the flames; curve modes are scaled through the multiplier.
                if (speed.mode == ParticleSystemCurveMode.TwoConstants) { speed.constantMin *= reach; speed.constantMax *= reach; main.startSpeed = speed; }
                else if (speed.mode == ParticleSystemCurveMode.Constant) { speed.constant *= reach; main.startSpeed = speed; }
                else { main.startSpeedMultiplier *= reach; }
                // Width exactly 1 leaves the shape angle untouched; otherwise 0.5 halves the cone.
                if (!Mathf.Approximately(width, 1f))
                {
                    ParticleSystem.ShapeModule shape = ps.shape;
                    shape.angle *= width;
                }
            }
            // Runs after the scaling, so its 80% speed floor applies to the already scaled speeds.
            Beam(copy);
            // Attach places the copy at once, then LateUpdate keeps it on the hand until its time
            // runs out.
            Follow.Attach(copy, caster, seconds, FlamesStart);
        }

        /// <summary>
        /// Narrows the flames into a tighter jet: each child's sideways offset drops to 35%, and
        /// for two-constant speeds the minimum rises to at least 80% of the maximum, so min 2 and
        /// max 10 become 8 and 10 and particles end at more even distances.
        /// </summary>
        private static void Beam(GameObject copy)
        {
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                Transform transform = ps.transform;
                transform.localPosition = new Vector3(transform.localPosition.x * 0.35f, transform.localPosition.y, transform.localPosition.z);
                ParticleSystem.MainModule module = ps.main;
                ParticleSystem.MinMaxCurve speed = module.startSpeed;
                if (speed.mode == ParticleSystemCurveMode.TwoConstants)
                {
                    speed.constantMin = Mathf.Max(speed.constantMin, speed.constantMax * 0.8f);
                    module.startSpeed = speed;
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                // Runs on every Game.Start; with no routed RPC instance at that moment the handler
                // is not registered.
                ZRoutedRpc.instance?.Register<ZPackage>(Rpc, OnRpc);
                // Looks up both donors early so a missing one is reported once at start; Stripped
                // is still called with a null donor.
                foreach (string name in new[] { FlamesDonor, FrostDonor })
                {
                    GameObject donor = Prefab(name);
                    if (donor == null) { Shared.Log.LogWarning($"QUAVETO: the mage's breath look {name} was not found; that breath is drawn without it."); }
                    ProjectileLooks.Stripped(donor);
                }
            }
        }

        private sealed class Follow : MonoBehaviour
        {
            /// <summary>
            /// Live flames copies of all casters; entries whose objects Unity already destroyed
            /// compare equal to null and are pruned in StopAll.
            /// </summary>
            private static readonly List<Follow> All = new List<Follow>();

            private Player _caster;
            private float _end;
            private Vector3 _start;

            internal static void Attach(GameObject copy, Player caster, float seconds, Vector3 start)
            {
                Follow follow = copy.AddComponent<Follow>();
                follow._caster = caster;
                // Absolute end time on the Time.time clock, checked each LateUpdate.
                follow._end = Time.time + seconds;
                follow._start = start;
                follow.Place();
                All.Add(follow);
            }

            internal static void StopAll(Player caster)
            {
                // Walks backwards so RemoveAt keeps the rest of the indices valid; Destroy is
                // deferred by Unity, so OnDestroy's Remove does not run during this loop.
                for (int index = All.Count - 1; index >= 0; index--)
                {
                    Follow follow = All[index];
                    if (follow == null) { All.RemoveAt(index); continue; }
                    if (follow._caster == caster) { UnityEngine.Object.Destroy(follow.gameObject); }
                }
            }

            private void OnDestroy()
            {
                // Keeps All from holding copies that ended by timeout or death.
                All.Remove(this);
            }

            private void LateUpdate()
            {
                // A copy ends when its caster is gone or dead or its time is up, whichever comes
                // first.
                if (_caster == null || _caster.IsDead() || Time.time >= _end) { UnityEngine.Object.Destroy(gameObject); return; }
                Place();
            }

            private void Place()
            {
                // Turns the copy to the caster's aim before placing it, since the FlamesStart
                // offset is applied in that turned frame.
                Quaternion turn = Quaternion.LookRotation(MageCast.AimOf(_caster));
                transform.rotation = turn;
                transform.position = MageCast.HandPoint(_caster) - turn * _start;
            }
        }

        private sealed class FrostBeam : MonoBehaviour
        {
            private const float IceHue = 0.55f;
            private const float IceSaturation = 0.55f;

            /// <summary>
            /// The glow is drawn at three times the core's width and, through Make, with the core
            /// width as its alpha, so it is fainter.
            /// </summary>
            private const float CoreWidth = 0.35f;
            private const float GlowWidth = 1.1f;

            /// <summary>
            /// Sparks per second for each meter of beam: a 10 m beam emits 60 a second.
            /// </summary>
            private const float SparksPerMeter = 6f;
            /// <summary>
            /// Child names looked up in the copied frost donor.
            /// </summary>
            private const string CoreChild = "Particle System";
            private const string SparksChild = "pixel flakes";

            private static readonly Color Ice = new Color(0.75f, 0.92f, 1f);
            /// <summary>
            /// One beam per caster; an entry may point at a destroyed beam, so every lookup also
            /// checks beam != null.
            /// </summary>
            private static readonly Dictionary<Player, FrostBeam> All = new Dictionary<Player, FrostBeam>();

            /// <summary>
            /// The donor last recolored, so the recolor runs once for each donor instance rather
            /// than on every beam.
            /// </summary>
            private static GameObject _tinted;
            private static Material _donorLine;
            /// <summary>
            /// Fallback line material, built from a stock shader when the donor gives no usable
            /// material.
            /// </summary>
            private static Material _plainLine;

            private Player _caster;
            private float _end;
            private float _range;
            private LineRenderer _core;
            private LineRenderer _glow;
            private ParticleSystem _sparks;
            private Light _light;

            internal static void Show(Player caster, float seconds, float range)
            {
                // Range is clamped to 1–60 m whatever the sender passed.
                range = Mathf.Clamp(range, 1f, 60f);
                if (All.TryGetValue(caster, out FrostBeam beam) && beam != null)
                {
                    // A beam ending at 5 s, refreshed at 4 s for 3 s, now ends at 7 s; a shorter
                    // refresh never cuts it, while range always takes the new value.
                    beam._end = Mathf.Max(beam._end, Time.time + seconds);
                    beam._range = range;
                    return;
                }
                beam = Make();
                // Make returns null when no line material can be found, and then no beam is drawn.
                if (beam == null) { return; }
                beam._caster = caster;
                beam._end = Time.time + seconds;
                beam._range = range;
                // Replaces any stale entry left by a destroyed beam.
                All[caster] = beam;
                beam.Place();
            }

            internal static void Stop(Player caster)
            {
                if (All.TryGetValue(caster, out FrostBeam beam) && beam != null) { Destroy(beam.gameObject); }
                // Removes the entry even when the beam was already destroyed.
                All.Remove(caster);
            }

            private static FrostBeam Make()
            {
                GameObject donor = Template();
                Material line = LineMaterial(donor);
                // A material is required even when the donor exists; without one there is no beam.
                if (line == null) { return null; }
                // With no donor the beam is a bare object with only its two lines, no light and no
                // sparks.
                GameObject copy = donor != null ? UnityEngine.Object.Instantiate(donor) : new GameObject();
                copy.name = "quaveto_frost_beam";
                copy.SetActive(true);
                FrostBeam beam = copy.AddComponent<FrostBeam>();
                beam._glow = beam.Line("glow", line, GlowWidth, CoreWidth);
                beam._core = beam.Line("core", line, CoreWidth, 1f);
                // The donor's light, if any, is later moved to the far end of the beam each frame.
                beam._light = copy.GetComponentInChildren<Light>(true);
                Transform child = copy.transform.Find(CoreChild);
                // The donor's core particles are hidden; the two line renderers take their place,
                // using that child's material.
                if (child != null) { child.gameObject.SetActive(false); }
                Transform flakes = copy.transform.Find(SparksChild);
                beam._sparks = flakes != null ? flakes.GetComponent<ParticleSystem>() : null;
                if (beam._sparks != null)
                {
                    ParticleSystem.MainModule main = beam._sparks.main;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
                    ParticleSystem.EmissionModule emission = beam._sparks.emission;
                    // Emission by distance is turned off, so sparks come only from the rate over
                    // time that Place sets from the beam's length.
                    emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
                    ParticleSystem.ShapeModule shape = beam._sparks.shape;
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.randomDirectionAmount = 1f;
                }
                return beam;
            }

            private static GameObject Template()
            {
                GameObject donor = ProjectileLooks.Stripped(Prefab(FrostDonor));
                // Recolors only when the donor differs from the one tinted last.
                if (donor != null && _tinted != donor)
                {
                    BossGear.RecolorParticles(donor, IceHue, IceSaturation, "g3a3ice");
                    _tinted = donor;
                }
                return donor;
            }

            private static Material LineMaterial(GameObject template)
            {
                if (_donorLine == null && template != null)
                {
                    Transform child = template.transform.Find(CoreChild);
                    Material core = child != null ? child.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
                    if (core != null)
                    {
                        _donorLine = new Material(core) { name = "quaveto_frost_beam" };
                        // Texture scale 0 across with offset 0.5 makes every point sample the
                        // texture's middle column, stretched along the beam.
                        _donorLine.mainTextureScale = new Vector2(0f, 1f);
                        _donorLine.mainTextureOffset = new Vector2(0.5f, 0f);
                    }
                }
                // Once the donor material exists it is always preferred over the plain one.
                if (_donorLine != null) { return _donorLine; }
                if (_plainLine == null)
                {
                    // Shaders are tried in order; if none is found the material stays null and
                    // Make gives up.
                    Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Unlit/Color");
                    _plainLine = shader != null ? new Material(shader) { name = "quaveto_frost_beam_plain" } : null;
                }
                return _plainLine;
            }

            private LineRenderer Line(string name, Material material, float width, float alpha)
            {
                GameObject child = new GameObject(name);
                child.transform.SetParent(transform, false);
                LineRenderer line = child.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                // World space, so Place can pass world points straight to SetPosition.
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.widthMultiplier = width;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                Gradient fade = new Gradient();
                // Alpha fades in from 0 at the staff to full by 4% of the length, holds to 90%,
                // then drops to 60% at the end; the core ends at 0.6 and the glow at 0.21.
                fade.SetKeys(new[] { new GradientColorKey(Ice, 0f), new GradientColorKey(Ice, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.04f), new GradientAlphaKey(alpha, 0.9f), new GradientAlphaKey(alpha * 0.6f, 1f) });
                line.colorGradient = fade;
                return line;
            }

            private void OnDestroy()
            {
                // ReferenceEquals lets a caster destroyed by Unity still be used as the key; the
                // entry is removed only when it is this beam, so a newer beam's entry stays.
                if (!ReferenceEquals(_caster, null) && All.TryGetValue(_caster, out FrostBeam beam) && beam == this) { All.Remove(_caster); }
            }

            private void LateUpdate()
            {
                if (_caster == null || _caster.IsDead() || Time.time >= _end) { Destroy(gameObject); return; }
                Place();
            }

            private void Place()
            {
                Vector3 start = MageCast.StaffTip(_caster);
                Vector3 end = MageCast.BeamEnd(_caster, _range, out bool ground);
                Vector3 path = end - start;
                float length = path.magnitude;
                // A path of 0.01 m or less falls back to the caster's rotation instead of turning
                // toward a near-zero vector.
                Quaternion turn = length > 0.01f ? Quaternion.LookRotation(path) : _caster.transform.rotation;
                transform.SetPositionAndRotation(start, turn);
                _core.SetPosition(0, start);
                _core.SetPosition(1, end);
                _glow.SetPosition(0, start);
                _glow.SetPosition(1, end);
                // The core flickers between 85% and 100% of its width, 0.2975 to 0.35 m.
                _core.widthMultiplier = CoreWidth * (0.85f + 0.15f * Mathf.Sin(Time.time * 37f));
                if (_sparks != null)
                {
                    ParticleSystem.ShapeModule shape = _sparks.shape;
                    // The transform faces along the beam, so local z runs down it; a 10 m beam
                    // gets a 0.3 × 0.3 × 10 box centred 5 m out, never shorter than 0.1 m.
                    shape.position = new Vector3(0f, 0f, length * 0.5f);
                    shape.scale = new Vector3(0.3f, 0.3f, Mathf.Max(0.1f, length));
                    ParticleSystem.EmissionModule emission = _sparks.emission;
                    emission.rateOverTime = new ParticleSystem.MinMaxCurve(SparksPerMeter * length);
                }
                // Puts the light 0.3 m back from the beam's end toward the staff.
                if (_light != null) { _light.transform.position = end - turn * Vector3.forward * 0.3f; }
            }
        }
    }

    internal sealed class MageChillEffect : SE_Stats
    {
        internal const string EffectName = "SE_QUAVETO_MageChill";

        /// <summary>
        /// Static and shared by every instance; Setup reads them when the effect is applied, so
        /// later changes affect only later effects.
        /// </summary>
        internal static float Seconds = 3f;
        internal static float Percent = 30f;

        public override void Setup(Character character)
        {
            m_ttl = Seconds;
            // Percent 30 gives a speed modifier of −0.3; the clamp caps the slow at 90%.
            m_speedModifier = -Mathf.Clamp(Percent, 0f, 90f) / 100f;
            base.Setup(character);
        }
    }

    internal sealed class FireBreath : Ability
    {
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _interval;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _angle;
        private ConfigEntry<float> _damage;
        private ConfigEntry<int> _cinders;
        private ConfigEntry<int> _spread;

        internal FireBreath() : base("FireBreath", "ability_fire_breath") { }

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 10f;
        protected override string English => "Fire Breath";
        protected override string Russian => "Огненное дыхание";

        /// <summary>
        /// Each getter falls back to its default while the entry is unbound and clamps to the same
        /// range the config accepts.
        /// </summary>
        private float Seconds => Mathf.Clamp(_seconds?.Value ?? 3f, 0.5f, 10f);
        private float Interval => Mathf.Clamp(_interval?.Value ?? 0.5f, 0.1f, 2f);
        private float Range => Mathf.Clamp(_range?.Value ?? 18f, 2f, 30f);
        private float Angle => Mathf.Clamp(_angle?.Value ?? 15f, 5f, 90f);
        private float Share => Mathf.Max(0f, _damage?.Value ?? 1.5f);
        /// <summary>
        /// Hit count over the cast: 3 / 0.5 = 6 gives 6, and the 0.001 keeps a float just above 6
        /// from rounding up to 7; 3 / 0.4 = 7.5 gives 8.
        /// </summary>
        private int Ticks => Mathf.Max(1, Mathf.CeilToInt(Seconds / Interval - 0.001f));

        protected override void BindExtra(BepInEx.Configuration.ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "FireBreathSeconds", 3f, "EN: Seconds the cast lasts; the mage stands still meanwhile (a dodge breaks it). RU: Сколько секунд длится каст; маг всё это время стоит на месте (уворот прерывает).", true, order++, new AcceptableValueRange<float>(0.5f, 10f));
            _interval = ConfigCategories.BindConfig(config, section, "FireBreathInterval", 0.5f, "EN: Seconds between two hits of the breath. RU: Через сколько секунд дыхание бьёт снова.", true, order++, new AcceptableValueRange<float>(0.1f, 2f));
            _range = ConfigCategories.BindConfig(config, section, "FireBreathRange", 18f, "EN: Length of the cone in meters; the flames one sees reach as far. RU: Длина конуса в метрах; видимое пламя достаёт так же далеко.", true, order++, new AcceptableValueRange<float>(2f, 30f));
            _angle = ConfigCategories.BindConfig(config, section, "FireBreathAngle", 15f, "EN: Half the cone's opening, in degrees; the flames one sees are as wide. RU: Половина раствора конуса в градусах; видимое пламя такое же широкое.", true, order++, new AcceptableValueRange<float>(5f, 90f));
            _damage = ConfigCategories.BindConfig(config, section, "FireBreathDamage", 1.5f, "EN: Fire the whole breath deals to each enemy that stays in it, as a share of the weapon damage (the staff's damage as its tooltip shows it x the amulet's level), split over the hits of the whole cast. Fire burns on: the game turns it into burning. RU: Сколько огня всё дыхание наносит каждому врагу, который в нём остаётся, в долях урона оружия (урон посоха, как в его подсказке, x уровень амулета), поровну на удары всего каста. Огонь догорает: игра превращает его в горение.", true, order++, new AcceptableValueRange<float>(0f, 10f));
            _cinders = ConfigCategories.BindConfig(config, section, "FireBreathEmbers", 1, "EN: Embers each hit drops into the cone: wood, trees and grass where they land catch fire as from the game's own embers (0 = nothing burns). RU: Сколько угольков каждый удар роняет в конус: дерево, деревья и трава там, где они падают, загораются, как от игровых угольков (0 — ничего не поджигает).", true, order++, new AcceptableValueRange<int>(0, 5));
            _spread = ConfigCategories.BindConfig(config, section, "FireBreathFireSpread", 2, "EN: How far a fire the breath lit may pass on to wood around it (the game's own embers: 4). RU: Насколько далеко зажжённый дыханием огонь может перекинуться на дерево вокруг (у игровых угольков — 4).", true, order++, new AcceptableValueRange<int>(0, 8));
            Shared.ForceOnce(_range, 18f, "2.0.73d");
            Shared.ForceOnce(_angle, 15f, "2.0.73d");
            Shared.ForceOnce(_damage, 1.5f, "2.0.73c");
        }

        internal override bool Activate(Player player)
        {
            // A mage already casting cannot start a new cast.
            if (MageCast.Busy(player)) { return false; }
            // Damage is fixed once per cast: weapon damage 40, Power 2, Share 1.5 over 6 hits
            // gives 20 fire per hit.
            float perHit = MageNumbers.WeaponDamage(player) * Power * Share / Ticks;
            MageNumbers.LogCast(English, MageNumbers.WeaponDamage(player), Share, Ticks, perHit);
            // Each tick breathes with the captured per-hit damage; the end callback sends Stop so
            // every client clears the flames.
            MageCast.Start(player, Name, Seconds, Interval, Range, p => Breathe(p, perHit), p => MageFx.Send(p, MageFx.Stop, 0f), null);
            AbilityFx.Play(MageCast.HandPoint(player), player.transform.rotation, "sfx_dverger_fireball_rain_start");
            return true;
        }

        private void Breathe(Player player, float perHit)
        {
            // Each hit's look lives 2.2 intervals; range 18 and angle 15 give reach ≈ 2.57 and
            // width 0.5.
            MageFx.Send(player, MageFx.Flames, Interval * 2.2f, Range / MageFx.FlamesReach, Angle / MageFx.FlamesWidth);
            MageCast.Cone(player, Range, Angle, new HitData.DamageTypes { m_fire = perHit }, 0);
            // The ember count is read on every hit, so a config change takes effect during a
            // running cast.
            int cinders = Mathf.Clamp(_cinders?.Value ?? 1, 0, 5);
            for (int i = 0; i < cinders; i++)
            {
                MageCast.Ignite(player, Range, Angle, Mathf.Clamp(_spread?.Value ?? 2, 0, 8));
            }
        }

        internal override string Numbers(Player player)
        {
            // When the power cannot be worked out, the note from MageNumbers is shown instead of
            // numbers.
            if (!MageNumbers.Power(player, out float power, out string note)) { return note; }
            // Total fire over the whole cast; the text divides it by Ticks for the per-hit figure,
            // matching Activate.
            float total = power * Power * Share;
            return string.Format(
                Levels.L("{0} s standing, a hit every {1} s: each enemy in the cone of {2} m takes {3} fire over the whole cast ({4} a hit), burning on; wood and grass catch fire.", "{0} с на месте, удар раз в {1} с: каждый враг в конусе {2} м получает {3} огнём за весь каст (по {4} за удар), огонь догорает; дерево и трава загораются."),
                Levels.Num(Seconds), Levels.Num(Interval), Levels.Num(Range), TalentNumbers.N(total), TalentNumbers.N(total / Ticks));
        }
    }
}
