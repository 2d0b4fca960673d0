/*
 * Shows a stripped copy of a creature's model on each player whose networked data records a form,
 * hides the player's own renderers, and drives the copy from the player's animator. FormVisuals
 * builds one template per creature prefab and caches it. Every quarter second a patch on
 * ZNetScene.Update compares each player's form and level with the puppet it has, then keeps,
 * replaces or removes that puppet. FormPuppet copies shared animator parameters each frame and
 * receives triggers through a patch on ZSyncAnimation.RPC_SetTrigger. For attacks it runs its own
 * clock and reports strikes to BeastForm; Restore undoes everything it changed on the player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    internal static class FormVisuals
    {
        /// <summary>
        /// Only true when a network instance exists and is dedicated; before ZNet exists, visuals
        /// still run.
        /// </summary>
        private static bool Headless { get { return ZNet.instance != null && ZNet.instance.IsDedicated(); } }

        /// <summary>
        /// Resyncs one player at once, but with canBuild false it only uses looks already cached,
        /// so a form whose template is not built yet is skipped until the next tick builds it.
        /// </summary>
        internal static void Refresh(Player player)
        {
            if (!Headless) { Sync(player, canBuild: false); }
        }

        /// <summary>
        /// Form and level come from the player's ZDO, defaulting to 0 and 1. A form of 2 uses
        /// Specs[1]. The eye height handed to the puppet is the template's eye height times the
        /// root scale Dress returns.
        /// </summary>
        private static void Sync(Player player, bool canBuild)
        {
            // ViewRef reads the player's m_nview field; without a valid view there is no networked
            // state, so nothing changes.
            var owner = player != null && ViewRef != null ? ViewRef(player) : null;
            if (owner == null || !owner.IsValid()) { return; }

            var zdo = owner.GetZDO();
            var form = zdo.GetInt(BeastForm.FormKey, 0);
            var level = zdo.GetInt(BeastForm.FormLevelKey, 1);

            FormPuppet live;
            Live.TryGetValue(player, out live);
            // An unchanged form and level keep the current puppet rather than rebuilding it every
            // tick.
            if (live != null && live.Form == form && live.Level == level) { return; }

            if (live != null)
            {
                // Destroy only takes effect at the end of the frame, so Restore runs first to show
                // the player's renderers and clear BySync now; the later OnDestroy call finds
                // _restored set and does nothing.
                live.Restore();
                UnityEngine.Object.Destroy(live.gameObject);
                Live.Remove(player);
            }

            // Form 0 means no form. Out-of-range values and dead players end with no puppet, the
            // old one having been removed above.
            if (form <= 0 || form > BeastForm.Specs.Length || player.IsDead()) { return; }
            var spec = BeastForm.Specs[form - 1];
            var look = Get(spec.Prefab, canBuild);
            if (look == null || look.Template == null) { return; }

            // The copy is parented to the player so it follows the player's movement; the template
            // itself stays under the inactive holder.
            var holder = UnityEngine.Object.Instantiate(look.Template, player.transform);
            holder.name = "QUAVETO_FormPuppet";
            // Reapplies the creature's Visual offset so the model sits on the player as it sat on
            // the creature.
            holder.transform.localPosition = look.LocalPosition;
            holder.transform.localRotation = look.LocalRotation;
            holder.transform.localScale = look.LocalScale;
            var fold = Dress(holder, look, spec.Prefab, level);
            var puppet = holder.AddComponent<FormPuppet>();
            // When Setup fails, Restore runs before the destroy so the puppet's cleanup happens
            // now and it never enters Live.
            if (!puppet.Setup(player, spec, form, level, look.EyeHeight * fold)) { puppet.Restore(); UnityEngine.Object.Destroy(holder); return; }
            Live[player] = puppet;
        }

        // Applies the level's scale, tint and enabled layer to the model. Returns the scale applied
        // to the model's root, so the eye can be placed for it.
        private static float Dress(GameObject go, Look look, string prefab, int level)
        {
            // Level 1, or a creature with no level setups, leaves the model as built and returns
            // 1.
            if (level <= 1 || look.Levels.Count == 0) { return 1f; }
            // Level 2 uses Levels[0]; higher levels clamp to the last entry, so with three setups
            // level 7 uses index 2.
            var levelLook = look.Levels[Mathf.Clamp(level - 2, 0, look.Levels.Count - 1)];
            var holder = Find(go.transform, look.LevelPath);
            // The level's scale goes on the object that carried LevelEffects, found again by its
            // stored path.
            if (holder != null) { holder.localScale = new Vector3(levelLook.Scale, levelLook.Scale, levelLook.Scale); }

            // A null MainRender path makes Find return null, so there is no tint.
            var renderer = Find(go.transform, look.MainRender)?.GetComponent<Renderer>();
            if (renderer != null && renderer.sharedMaterials.Length > 0 && renderer.sharedMaterials[0] != null)
            {
                // One tinted material per form and level, shared by every wearer.
                var key = prefab + "|" + Mathf.Clamp(level - 2, 0, look.Levels.Count - 1);
                Material tinted;
                // A cached material that Unity has destroyed compares equal to null and is
                // rebuilt.
                if (!Materials.TryGetValue(key, out tinted) || tinted == null)
                {
                    // A copy of the first shared material, so the creature's own material is not
                    // altered.
                    tinted = new Material(renderer.sharedMaterials[0]);
                    tinted.SetFloat("_Hue", levelLook.Hue);
                    tinted.SetFloat("_Saturation", levelLook.Saturation);
                    tinted.SetFloat("_Value", levelLook.Value);
                    if (levelLook.Emissive) { tinted.SetColor("_EmissionColor", levelLook.Emission); }
                    Materials[key] = tinted;
                }
                // Unity hands back a copy of sharedMaterials, so the edited array must be assigned
                // back to take effect.
                var mats = renderer.sharedMaterials;
                mats[0] = tinted;
                renderer.sharedMaterials = mats;
            }

            // Turns the base variant object off and the level's own object on.
            var baseLayer = Find(go.transform, look.BaseEnable);
            if (baseLayer != null) { baseLayer.gameObject.SetActive(false); }
            var layer = Find(go.transform, levelLook.Enable);
            if (layer != null) { layer.gameObject.SetActive(true); }

            // Only when LevelEffects sits on the model root does its scale raise the eye, so only
            // then is it returned. A scale of 1.3 places the eye 1.3 times higher; values are
            // floored at 0.1.
            return holder == go.transform ? Mathf.Max(0.1f, levelLook.Scale) : 1f;
        }

        /// <summary>
        /// A null path means the part does not exist; an empty path means the root itself, which is
        /// what PathOf yields when target is root.
        /// </summary>
        private static Transform Find(Transform root, string path)
        {
            if (path == null) { return null; }
            return path.Length == 0 ? root : root.Find(path);
        }

        /// <summary>
        /// Walks up from target to root, collecting names, then reverses them. A mesh at
        /// root/Body/Mesh gives "Body/Mesh".
        /// </summary>
        private static string PathOf(Transform root, Transform target)
        {
            if (target == null) { return null; }
            var parts = new List<string>();
            for (var node = target; node != null && node != root; node = node.parent) { parts.Add(node.name); }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// A failed build is cached as null as well, so Get does not retry it. Without canBuild, an
        /// uncached prefab just yields null.
        /// </summary>
        private static Look Get(string prefab, bool canBuild)
        {
            Look look;
            if (Looks.TryGetValue(prefab, out look)) { return look; }
            if (!canBuild) { return null; }
            look = Build(prefab);
            Looks[prefab] = look;
            return look;
        }

        // Copies the creature prefab's "Visual" child and strips it down to its renderers and animator.
        private static Look Build(string prefabName)
        {
            // The creature must be registered in ZNetScene and have a child named "Visual".
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var visual = prefab != null ? prefab.transform.Find("Visual") : null;
            if (visual == null)
            {
                Shared.Log.LogWarning("QUAVETO: Beast Skin has no look for " + prefabName + ".");
                return null;
            }

            // One inactive holder, kept across scene loads, parents every template. Because it is
            // inactive, the copied creature scripts never Awake before they are stripped.
            if (_holder == null)
            {
                _holder = new GameObject("QUAVETO_FormHolder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            var go = UnityEngine.Object.Instantiate(visual.gameObject, _holder.transform, false);
            go.name = "QUAVETO_Form_" + prefabName;

            // The offsets are read from the prefab's Visual, not from the copy, which sits under
            // the holder.
            var look = new Look
            {
                Template = go,
                LocalPosition = visual.localPosition,
                LocalRotation = visual.localRotation,
                LocalScale = visual.localScale,
            };

            var character = prefab.GetComponent<Character>();
            if (character != null && character.m_eye != null)
            {
                // Eye height is the eye's y in the creature prefab's local space.
                look.EyeHeight = prefab.transform.InverseTransformPoint(character.m_eye.position).y;
            }

            // LevelEffects is read before the strip because it is itself a MonoBehaviour and is
            // removed below. Its references are stored as paths because they point into the
            // template and must be found again in each instance.
            var effects = go.GetComponentInChildren<LevelEffects>(true);
            if (effects != null)
            {
                look.LevelPath = PathOf(go.transform, effects.transform);
                look.MainRender = effects.m_mainRender != null ? PathOf(go.transform, effects.m_mainRender.transform) : null;
                look.BaseEnable = effects.m_baseEnableObject != null ? PathOf(go.transform, effects.m_baseEnableObject.transform) : null;
                foreach (var setup in effects.m_levelSetups)
                {
                    look.Levels.Add(new LevelLook
                    {
                        Scale = setup.m_scale,
                        Hue = setup.m_hue,
                        Saturation = setup.m_saturation,
                        Value = setup.m_value,
                        Emissive = setup.m_setEmissiveColor,
                        Emission = setup.m_emissiveColor,
                        Enable = setup.m_enableObject != null ? PathOf(go.transform, setup.m_enableObject.transform) : null,
                    });
                }
            }

            // Several passes: components that others depend on can only go once those are gone.
            for (var pass = 0; pass < 3; pass++)
            {
                // The component list is collected again on each pass, and it is walked from the
                // end. Unity refuses to destroy a component that another still requires, so
                // leftovers go on a later pass.
                var components = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (var i = components.Length - 1; i >= 0; i--) { if (components[i] != null) { UnityEngine.Object.DestroyImmediate(components[i]); } }
            }

            // Joints go before rigidbodies because a Joint requires a Rigidbody.
            foreach (var joint in go.GetComponentsInChildren<Joint>(true)) { UnityEngine.Object.DestroyImmediate(joint); }
            foreach (var collider in go.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(collider); }
            foreach (var body in go.GetComponentsInChildren<Rigidbody>(true)) { UnityEngine.Object.DestroyImmediate(body); }

            var animator = go.GetComponentInChildren<Animator>(true);
            // Without an animator, or with any script, collider or rigidbody left, the template is
            // discarded, and Get caches null for the prefab.
            if (animator == null || go.GetComponentInChildren<MonoBehaviour>(true) != null
                || go.GetComponentInChildren<Collider>(true) != null || go.GetComponentInChildren<Rigidbody>(true) != null)
            {
                Shared.Log.LogWarning("QUAVETO: Beast Skin could not strip the look of " + prefabName + ".");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            // No root motion, so the animator cannot move the puppet away from the player. No
            // animation events, since the scripts that would receive them are gone.
            animator.applyRootMotion = false;
            animator.fireEvents = false;
            animator.logWarnings = false;
            return look;
        }

        /// <summary>
        /// One stripped template per creature prefab. All paths are relative to the template root,
        /// so they resolve the same way in every instance.
        /// </summary>
        internal sealed class Look
        {
            internal GameObject Template;
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal Vector3 LocalScale;
            internal float EyeHeight;
            internal string LevelPath;
            internal string MainRender;
            internal string BaseEnable;
            /// <summary>
            /// Index 0 holds level 2's setup; Dress clamps indices into this list.
            /// </summary>
            internal readonly List<LevelLook> Levels = new List<LevelLook>();
        }

        /// <summary>
        /// One level's look, copied from a LevelEffects setup. A null Enable means the level turns
        /// no extra object on.
        /// </summary>
        internal sealed class LevelLook
        {
            internal float Scale;
            internal float Hue;
            internal float Saturation;
            internal float Value;
            internal bool Emissive;
            internal Color Emission;
            internal string Enable;
        }

        /// <summary>
        /// Keyed by prefab name; a null value marks a build that failed.
        /// </summary>
        private static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>(StringComparer.Ordinal);
        /// <summary>
        /// At most one puppet per player; entries for destroyed players or puppets are swept each
        /// tick.
        /// </summary>
        private static readonly Dictionary<Player, FormPuppet> Live = new Dictionary<Player, FormPuppet>();
        /// <summary>
        /// Scratch list reused by the tick, because Live cannot be changed while it is enumerated.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();
        /// <summary>
        /// Tinted materials keyed by prefab and level index, such as "Prefab|0".
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Reads Character's m_nview field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");
        // ZSyncAnimation -> puppet, for the trigger patch to find which puppet a trigger belongs to.
        internal static readonly Dictionary<ZSyncAnimation, FormPuppet> BySync = new Dictionary<ZSyncAnimation, FormPuppet>();
        /// <summary>
        /// Parent of all templates, created on first build.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Set on Game.Start; the next tick then builds every form's look once.
        /// </summary>
        private static bool _queued;
        /// <summary>
        /// Time of the next sync.
        /// </summary>
        private static float _next;

        [HarmonyPatch(typeof(Game), "Start")]
        private static class QueuePatch
        {
            /// <summary>
            /// Only raises a flag; the building waits for the ZNetScene update, which has the
            /// prefabs.
            /// </summary>
            private static void Postfix() { _queued = true; }
        }

        [HarmonyPatch(typeof(ZNetScene), "Update")]
        private static class TickPatch
        {
            private static void Postfix()
            {
                // Dedicated servers show nothing.
                if (Headless) { return; }
                if (_queued)
                {
                    _queued = false;
                    foreach (var spec in BeastForm.Specs) { Get(spec.Prefab, canBuild: true); }
                }
                // Limits syncing to four times a second.
                if (Time.time < _next) { return; }
                _next = Time.time + 0.25f;
                try
                {
                    // The tick may build looks, unlike Refresh.
                    foreach (var player in Player.GetAllPlayers()) { Sync(player, canBuild: true); }
                    Gone.Clear();
                    // A destroyed Player or puppet compares equal to null in Unity, so its entry
                    // is dropped here.
                    foreach (var pair in Live) { if (pair.Key == null || pair.Value == null) { Gone.Add(pair.Key); } }
                    foreach (var player in Gone) { Live.Remove(player); }
                }
                catch (Exception ex)
                {
                    // An exception is logged rather than escaping into the game's update.
                    Shared.Log.LogWarning("QUAVETO: Beast Skin look failed: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
        private static class TriggerPatch
        {
            /// <summary>
            /// Returning false skips the game's own trigger handler.
            /// </summary>
            private static bool Prefix(ZSyncAnimation __instance, string name)
            {
                // With no puppets registered, every trigger runs unchanged, prefixed ones
                // included.
                if (name == null || BySync.Count == 0) { return true; }
                var pseudo = name.StartsWith("g3a3f_", StringComparison.Ordinal);
                FormPuppet puppet;
                // A trigger for a player without a puppet is not forwarded, but a prefixed one is
                // still withheld from the player's animator.
                if (BySync.TryGetValue(__instance, out puppet) && puppet != null) { puppet.Trigger(name, pseudo); }
                // Form-only triggers never reach the player's own animator.
                return !pseudo;
            }
        }
    }

    // ---- The dressing ---------------------------------------------------------------------------

    internal sealed class FormPuppet : MonoBehaviour
    {
        /// <summary>
        /// Compared by Sync to decide whether the puppet is still current.
        /// </summary>
        internal int Form;
        internal int Level;

        private Player _player;
        private Animator _human;
        private Animator _beast;
        private ZSyncAnimation _sync;
        private GameObject _visual;
        private readonly HashSet<string> _triggers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Name hashes of float and bool parameters present in both controllers with the same type.
        /// </summary>
        private int[] _floats;
        private int[] _bools;
        /// <summary>
        /// Creature trigger used for the player's "spear_poke".
        /// </summary>
        private string _blowTrigger;
        /// <summary>
        /// Creature triggers picked by the digit ending a "knife_stab" trigger.
        /// </summary>
        private string[] _series;
        /// <summary>
        /// Only renderers this puppet turned off, so Restore turns those back on and no others.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private float _nextScan;
        private AnimatorCullingMode _cull;
        /// <summary>
        /// The player's eye; it stays null when the eye height is not used.
        /// </summary>
        private Transform _eye;
        private Vector3 _eyeLocal;
        private float _eyeHeight;
        private bool _eyeEachFrame;
        private bool _restored;
        private bool _local;
        /// <summary>
        /// True while an attack clip runs on the puppet's own clock instead of following the
        /// player's animator speed.
        /// </summary>
        private bool _ownClock;
        /// <summary>
        /// True while a clip's strikes are reported to BeastForm.
        /// </summary>
        private bool _tracking;
        private bool _entered;
        /// <summary>
        /// Time the clip began; used to give up if no attack state appears.
        /// </summary>
        private float _since;
        /// <summary>
        /// Full path hash of the attack state whose events were last read.
        /// </summary>
        private int _state;
        /// <summary>
        /// Strike times as normalized clip time, sorted; _fired counts how many have passed.
        /// </summary>
        private float[] _hits;
        private int _fired;
        /// <summary>
        /// Parallel arrays: from normalized time _speedAt[i], the speed is _speedTo[i].
        /// </summary>
        private float[] _speedAt;
        private float[] _speedTo;

        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef = Shared.FieldRef<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, GameObject> VisualRef = Shared.FieldRef<Character, GameObject>("m_visual");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnimRef = Shared.FieldRef<Character, ZSyncAnimation>("m_zanim");
        private static readonly int AttackTag = Animator.StringToHash("attack");

        /// <summary>
        /// Returns false, without touching the player, when the player lacks an animator or visual,
        /// or the model lacks an animator. Otherwise it maps parameters, hides the player, moves
        /// the eye and registers for triggers.
        /// </summary>
        internal bool Setup(Player player, BeastForm.Spec spec, int form, int level, float eyeHeight)
        {
            _player = player;
            _local = player == Player.m_localPlayer;
            Form = form;
            Level = level;
            _human = AnimatorRef != null ? AnimatorRef(player) : null;
            _visual = VisualRef != null ? VisualRef(player) : null;
            _sync = ZAnimRef != null ? ZAnimRef(player) : null;
            _beast = GetComponentInChildren<Animator>(true);
            if (_human == null || _beast == null || _visual == null) { return false; }

            _beast.applyRootMotion = false;
            _beast.fireEvents = false;
            _beast.logWarnings = false;

            // Only parameters both controllers share, with the same type, are mirrored.
            var ours = new Dictionary<string, AnimatorControllerParameterType>(StringComparer.Ordinal);
            foreach (var parameter in _human.parameters) { ours[parameter.name] = parameter.type; }

            var floats = new List<int>();
            var bools = new List<int>();
            foreach (var parameter in _beast.parameters)
            {
                // Every creature trigger is recorded, whether or not the player's controller has
                // it.
                if (parameter.type == AnimatorControllerParameterType.Trigger) { _triggers.Add(parameter.name); continue; }
                AnimatorControllerParameterType type;
                if (!ours.TryGetValue(parameter.name, out type) || type != parameter.type) { continue; }
                if (parameter.type == AnimatorControllerParameterType.Float) { floats.Add(parameter.nameHash); }
                else if (parameter.type == AnimatorControllerParameterType.Bool) { bools.Add(parameter.nameHash); }
            }
            _floats = floats.ToArray();
            _bools = bools.ToArray();
            _blowTrigger = BlowTriggerOf(spec);
            _series = spec.SeriesTriggers;

            // The player's renderers get hidden, so its animator must keep running regardless.
            _cull = _human.cullingMode;
            _human.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            _eye = ((Character)player).m_eye;
            // Eye heights of 0.1 or less leave the eye alone.
            if (_eye != null && eyeHeight > 0.1f)
            {
                _eyeLocal = _eye.localPosition;
                _eyeHeight = eyeHeight;
                // An eye directly under the player can be set once in local space; any other
                // parent can move it, so LateUpdate places it each frame.
                _eyeEachFrame = _eye.parent != player.transform;
                if (!_eyeEachFrame) { _eye.localPosition = new Vector3(_eyeLocal.x, eyeHeight, _eyeLocal.z); }
            }
            else
            {
                _eye = null;
            }
            Hide();

            // From now on TriggerPatch forwards this player's triggers here.
            if (_sync != null) { FormVisuals.BySync[_sync] = this; }
            return true;
        }

        // The creature's attack trigger, read off its first default item with an attack animation;
        // chained or randomised attacks get "0" appended for their first animation.
        private static string BlowTriggerOf(BeastForm.Spec spec)
        {
            // Returns null when the creature has no Humanoid, no default items, or no item with an
            // attack animation.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
            var humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (humanoid?.m_defaultItems == null) { return null; }
            foreach (var item in humanoid.m_defaultItems)
            {
                var attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                {
                    // An animation "attack" with two chain levels gives "attack0".
                    return attack.m_attackAnimation + (attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations >= 2 ? "0" : string.Empty);
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a trigger the player's animator received onto the creature's controller.
        /// </summary>
        internal void Trigger(string name, bool pseudo)
        {
            if (_beast == null) { return; }
            if (pseudo)
            {
                // "g3a3f_roar" becomes "roar", fired only if the creature has that trigger, and
                // runs as an untracked clip.
                var trigger = name.Substring("g3a3f_".Length);
                if (_triggers.Contains(trigger)) { _beast.SetTrigger(trigger); BeginClip(false); }
                return;
            }
            if (name == "spear_poke")
            {
                // The clip starts even when the creature has no blow trigger, but only a fired own
                // trigger can be tracked.
                var own = _blowTrigger != null && _triggers.Contains(_blowTrigger);
                if (own) { _beast.SetTrigger(_blowTrigger); }
                // Only the local player's own attack is tracked for hits.
                BeginClip(own && _local && BeastForm.IsLocal(_player));
                return;
            }
            // "knife_stab2" with two series triggers picks index 0; a name without a final digit
            // uses index 0. A series trigger the creature lacks fires nothing.
            if (_series != null && _series.Length > 0 && name.StartsWith("knife_stab", StringComparison.Ordinal))
            {
                // Any running clip ends first, so a tracked blow is closed out.
                EndClip();
                var digit = name[name.Length - 1];
                var index = digit >= '0' && digit <= '9' ? digit - '0' : 0;
                var own = _series[index % _series.Length];
                if (_triggers.Contains(own))
                {
                    _beast.SetTrigger(own);
                    return;
                }
            }
            else if (_triggers.Contains(name)) { _beast.SetTrigger(name); }
        }

        /// <summary>
        /// Only renderers that are enabled are turned off and recorded; running again every half
        /// second catches renderers enabled later.
        /// </summary>
        private void Hide()
        {
            if (_visual == null) { return; }
            foreach (var renderer in _visual.GetComponentsInChildren<Renderer>())
            {
                if (renderer != null && renderer.enabled) { renderer.enabled = false; _hidden.Add(renderer); }
            }
        }

        private void Update()
        {
            // After Restore, or once an animator is gone, the puppet stops mirroring.
            if (_restored || _human == null || _beast == null) { return; }

            for (var i = 0; i < _floats.Length; i++) { _beast.SetFloat(_floats[i], _human.GetFloat(_floats[i])); }
            for (var i = 0; i < _bools.Length; i++) { _beast.SetBool(_bools[i], _human.GetBool(_bools[i])); }

            // Outside an attack clip the creature follows the player's animator speed, never
            // negative.
            if (_ownClock) { UpdateClip(); }
            else { _beast.speed = Mathf.Max(0f, _human.speed); }

            if (Time.time >= _nextScan) { _nextScan = Time.time + 0.5f; Hide(); }
        }

        // ---- Own clock ----------------------------------------------------------------------

        private void BeginClip(bool track)
        {
            // Ends the previous clip first, so its tracking is closed before the new one starts.
            EndClip();
            _ownClock = true;
            _tracking = track;
            _entered = false;
            _since = Time.time;
            _state = 0;
            _hits = null;
            _fired = 0;
            _speedAt = null;
            _speedTo = null;
            if (track) { BeastForm.BlowStarted(); }
        }

        private void EndClip()
        {
            var tracking = _tracking;
            _ownClock = false;
            _tracking = false;
            // A tracked clip that ended before its strike fired still reports one hit.
            if (tracking)
            {
                if (_fired == 0) { BeastForm.BlowHit(_player); }
                BeastForm.BlowDone();
            }
        }

        // Plays the attack state at the speeds its "Speed" events set and reports each strike as
        // its time is passed. Ends once no attack-tagged state is playing.
        private void UpdateClip()
        {
            // The next state is used during a transition, so an attack is picked up as soon as it
            // starts blending in.
            var transitioning = _beast.IsInTransition(0);
            var next = transitioning ? _beast.GetNextAnimatorStateInfo(0) : default(AnimatorStateInfo);
            var incoming = transitioning && next.tagHash == AttackTag;
            var playing = _beast.GetCurrentAnimatorStateInfo(0);
            if (!incoming && playing.tagHash != AttackTag)
            {
                _beast.speed = 1f;
                // A clip whose attack state has played out ends. One that never reached an attack
                // state gives up after 0.6 seconds.
                if (_entered || Time.time - _since > 0.6f) { EndClip(); }
                return;
            }

            var info = incoming ? next : playing;
            // A change of attack state, such as the next step of a chain, reads the new clip's
            // events.
            if (!_entered || info.fullPathHash != _state)
            {
                _entered = true;
                _state = info.fullPathHash;
                ReadClip(incoming);
            }

            var normalized = info.normalizedTime;
            var speed = 1f;
            if (_speedAt != null)
            {
                // Uses the last speed event at or before the current time. With events 0.2→1.5 and
                // 0.6→0.8, time 0.4 runs at 1.5.
                for (var i = 0; i < _speedAt.Length && _speedAt[i] <= normalized; i++) { speed = _speedTo[i]; }
            }
            _beast.speed = speed;

            // Several strikes passed within one frame are all reported.
            while (_hits != null && _fired < _hits.Length && normalized >= _hits[_fired])
            {
                _fired++;
                if (_tracking) { BeastForm.BlowHit(_player); }
            }
        }

        // Reads strike times ("Hit" or "OnAttackTrigger" events) and speed changes ("Speed" events)
        // from the heaviest clip of the state; a clip without a strike strikes half way through.
        private void ReadClip(bool isNext)
        {
            // Clears the previous state's strikes and speeds before reading.
            _hits = null;
            _fired = 0;
            _speedAt = null;
            _speedTo = null;
            var entries = isNext ? _beast.GetNextAnimatorClipInfo(0) : _beast.GetCurrentAnimatorClipInfo(0);
            AnimationClip clip = null;
            var weight = -1f;
            foreach (var entry in entries)
            {
                // The clip with the largest blend weight stands for the state.
                if (entry.clip != null && entry.weight > weight) { clip = entry.clip; weight = entry.weight; }
            }

            var strikes = new List<float>();
            var rates = new List<KeyValuePair<float, float>>();
            if (clip != null && clip.length > 0.01f)
            {
                foreach (var occurrence in clip.events)
                {
                    // Event times become fractions of clip length: a Hit at 0.8 s in a 2 s clip
                    // gives 0.4. Speeds are clamped to 0.05–5.
                    if (occurrence.functionName == "Hit" || occurrence.functionName == "OnAttackTrigger") { strikes.Add(occurrence.time / clip.length); }
                    else if (occurrence.functionName == "Speed") { rates.Add(new KeyValuePair<float, float>(occurrence.time / clip.length, Mathf.Clamp(occurrence.floatParameter, 0.05f, 5f))); }
                }
            }
            if (strikes.Count == 0) { strikes.Add(0.5f); }
            strikes.Sort();
            rates.Sort((left, right) => left.Key.CompareTo(right.Key));
            _hits = strikes.ToArray();
            if (rates.Count > 0)
            {
                _speedAt = new float[rates.Count];
                _speedTo = new float[rates.Count];
                for (var i = 0; i < rates.Count; i++) { _speedAt[i] = rates[i].Key; _speedTo[i] = rates[i].Value; }
            }
        }

        /// <summary>
        /// Runs after animation, so the eye placement overrides any movement of its parent that
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_restored && _eyeEachFrame && _eye != null && _player != null)
            {
                // Places the eye the given height along the player's up direction from the
                // player's origin.
                _eye.position = _player.transform.position + _player.transform.up * _eyeHeight;
            }
        }

        /// <summary>
        /// Repeat calls do nothing. A tracked blow is closed without adding a hit, unlike EndClip.
        /// </summary>
        internal void Restore()
        {
            if (_restored) { return; }
            if (_tracking) { _tracking = false; BeastForm.BlowDone(); }
            _ownClock = false;
            _restored = true;
            foreach (var renderer in _hidden)
            {
                if (renderer != null) { renderer.enabled = true; }
            }
            _hidden.Clear();
            if (_human != null) { _human.cullingMode = _cull; }
            if (_eye != null) { _eye.localPosition = _eyeLocal; }
            FormPuppet holding;
            // ReferenceEquals still finds the entry after the ZSyncAnimation has been destroyed.
            // The entry is removed only if it still points to this puppet.
            if (!ReferenceEquals(_sync, null) && FormVisuals.BySync.TryGetValue(_sync, out holding) && ReferenceEquals(holding, this))
            {
                FormVisuals.BySync.Remove(_sync);
            }
        }

        /// <summary>
        /// Covers the puppet being destroyed along with its player, without going through Sync.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
        }
    }
}
