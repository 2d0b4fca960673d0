/*
 * Lets the local player take a tamed beast's form for a limited time, replacing their health,
 * movement speeds and weapon with values built from the beast's prefab and a stored essence level.
 * Cast may first play a staff-style cast animation and then calls Start. Start saves the human
 * values in static fields, marks the player's ZDO with the form and level, and builds a synthetic
 * weapon that the GetCurrentWeapon patch returns while the form lasts. Harmony patches read that
 * shared static state to block items, blocking, dodging and secondary attacks, to drive the charge
 * each physics step, and to end the form. End puts back every saved value, and Load restores human
 * health saved in custom data if a save happened mid-form. Only one player can be in form at a
 * time, because every piece of state is static.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace QUAVETO
{
    internal static class BeastForm
    {
        /// <summary>
        /// Prefix put in front of a beast animation trigger name before it is sent to the player's
        /// synced animator, in StartStomp and Gore.
        /// </summary>
        internal const string Pseudo = "g3a3f_";
        /// <summary>
        /// Key in the player's m_customData that holds the pre-form health as invariant-culture
        /// text. Start writes it, End removes it, and LoadPatch reads it back if the save was made
        /// mid-form.
        /// </summary>
        private const string DataKey = "quaveto_beastSkin";
        /// <summary>
        /// ZDO key that holds spec.Index + 1 while a form is active and 0 after End, so 0 always
        /// means no form.
        /// </summary>
        internal static readonly int FormKey = StringExtensionMethods.GetStableHashCode("quaveto_form");
        /// <summary>
        /// ZDO key that holds the clamped form level (1 to 16). End resets FormKey but leaves this
        /// value as it is.
        /// </summary>
        internal static readonly int FormLevelKey = StringExtensionMethods.GetStableHashCode("quaveto_formLevel");
        /// <summary>
        /// One selectable beast form; Index must equal its position in Specs, because that number
        /// goes into the ZDO and the hotbar keys choose by position.
        /// </summary>
        internal sealed class Spec
        {
            /// <summary>
            /// Stored in the ZDO as Index + 1.
            /// </summary>
            internal int Index;
            /// <summary>
            /// Looked up in ZNetScene to read the beast's health, speeds, default items and
            /// effects.
            /// </summary>
            internal string Prefab;
            internal int DefaultLevel;
            internal string Trophy;
            internal string LmbIcon;
            internal string LmbEn;
            internal string LmbRu;
            /// <summary>
            /// Only entries 0 and 1 are bound: Key and Slot map key slots 0 and 1 here, and any
            /// higher slot ends the form instead.
            /// </summary>
            internal FormSkill[] Skills;
            /// <summary>
            /// Name of a default item on the beast prefab whose attack and damage StartStomp uses;
            /// when it is missing, the form's own item is used.
            /// </summary>
            internal string StompItem;
            internal string[] SeriesTriggers;
            /// <summary>
            /// Filled once in Register from LmbIcon.
            /// </summary>
            internal Sprite LmbSprite;
            /// <summary>
            /// Filled lazily by TrophyOf the first time ObjectDB can supply the trophy icon.
            /// </summary>
            internal Sprite TrophySprite;
        }
        /// <summary>
        /// A key-bound ability of a form. Use returns true only when the ability really started,
        /// and only then does Key start its cooldown.
        /// </summary>
        internal sealed class FormSkill
        {
            internal string Id;
            internal string IconFile;
            internal string En;
            internal string Ru;
            /// <summary>
            /// Receives the player in form; it reads the rest of the form state from the static
            /// fields.
            /// </summary>
            internal Func<Player, bool> Use;
            internal Sprite Icon;
        }
        /// <summary>
        /// These instances are shared by reference between specs, and cooldowns in SkillReady are
        /// keyed by Id, so each skill has a single cooldown.
        /// </summary>
        private static readonly FormSkill Charge = new FormSkill { Id = "BoarCharge", IconFile = "ability_boar_charge", En = "Charge", Ru = "Разбег", Use = StartCharge };
        private static readonly FormSkill Stomp = new FormSkill { Id = "BearStomp", IconFile = "ability_bear_stomp", En = "Stomp", Ru = "Топот", Use = StartStomp };
        /// <summary>
        /// Claws and Bites both run StartSeries; what differs is the form's synthetic item, which
        /// supplies range, angle and damage.
        /// </summary>
        private static readonly FormSkill Claws = new FormSkill { Id = "BearClaws", IconFile = "ability_bear_claws", En = "Claw Flurry", Ru = "Шквал когтей", Use = StartSeries };
        private static readonly FormSkill Bites = new FormSkill { Id = "WolfBites", IconFile = "ability_wolf_bites", En = "Bite Flurry", Ru = "Шквал укусов", Use = StartSeries };
        /// <summary>
        /// Player animation used for every hit of a claw or bite series.
        /// </summary>
        internal const string SeriesAnimation = "knife_stab";
        /// <summary>
        /// Order matters: HotbarPatch passes key index minus one to FormPanel.Choose, so key 1
        /// picks entry 0, and each Index mirrors its position.
        /// </summary>
        internal static readonly Spec[] Specs = new Spec[]
        {
            new Spec { Index = 0, Prefab = "Boar", DefaultLevel = 1, Trophy = "TrophyBoar", LmbIcon = "ability_boar_tusks", LmbEn = "Tusks", LmbRu = "Клыки",
                Skills = new[] { Charge } },
            new Spec { Index = 1, Prefab = "Bjorn", DefaultLevel = 2, Trophy = "TrophyBjorn", LmbIcon = "ability_bear_bite", LmbEn = "Bite", LmbRu = "Укус",
                Skills = new[] { Stomp, Claws }, StompItem = "bjorn_slam",
                SeriesTriggers = new[] { "attack_swipe_l", "attack_swipe_r", "attack_claws" } },
            new Spec { Index = 2, Prefab = "Wolf", DefaultLevel = 4, Trophy = "TrophyWolf", LmbIcon = "ability_wolf_bite", LmbEn = "Bite", LmbRu = "Укус",
                Skills = new[] { Bites }, SeriesTriggers = new[] { "attack2", "attack3", "attack1" } },
            new Spec { Index = 3, Prefab = "Asksvin", DefaultLevel = 6, Trophy = "TrophyAsksvin", LmbIcon = "ability_boar_tusks", LmbEn = "Bite", LmbRu = "Укус",
                Skills = Array.Empty<FormSkill>() },
            new Spec { Index = 4, Prefab = "Moose", DefaultLevel = 8, Trophy = "TrophyMoose", LmbIcon = "ability_boar_tusks", LmbEn = "Horns", LmbRu = "Рога",
                Skills = Array.Empty<FormSkill>() }
        };
        /// <summary>
        /// Player animation that replaces the beast's own attack animation on the synthetic item;
        /// IsBlow identifies a beast blow by this name on the current attack.
        /// </summary>
        internal const string BlowAnimation = "spear_poke";
        /// <summary>
        /// Matches the out-parameter shape of Player.GetTotalFoodValue so RestoreHealth can call
        /// that method through a bound delegate.
        /// </summary>
        private delegate void FoodValues(Player player, out float hp, out float stamina, out float eitr);
        /// <summary>
        /// Can be null when binding fails; RestoreHealth then keeps the current max health.
        /// </summary>
        private static readonly FoodValues FoodMethod = Shared.BindMethod<FoodValues>(AccessTools.Method(typeof(Player), "GetTotalFoodValue"));
        /// <summary>
        /// Accessors for private Character fields. A null accessor makes the code that needs it
        /// skip that step or, in Start, refuse the form.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef = Shared.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef = Shared.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnimRef = Shared.FieldRef<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// Shallow copy through object.MemberwiseClone called by reflection. When it cannot be
        /// found, MakeItem returns null and no form can start.
        /// </summary>
        private static readonly Func<object, object> CloneMethod = MakeClone();
        /// <summary>
        /// The single player in form; non-null means a form is active. Every patch compares its
        /// instance against this field.
        /// </summary>
        private static Player _player;
        private static Spec _spec;
        private static int _level;
        /// <summary>
        /// Time.time at which Watch ends the form with the return animation.
        /// </summary>
        private static float _endAt;
        /// <summary>
        /// Health before the form, restored by End and used as the health that BreakPatch passes on
        /// when the form breaks.
        /// </summary>
        private static float _human;
        /// <summary>
        /// Synthetic weapon built by MakeItem; WeaponPatch returns it in place of the real weapon.
        /// </summary>
        private static ItemDrop.ItemData _item;
        /// <summary>
        /// Beast animation trigger that Gore plays once per charge, with a "0" suffix for chained
        /// or random attacks.
        /// </summary>
        private static string _blowTrigger;
        /// <summary>
        /// Human movement values saved in Start and written back in End.
        /// </summary>
        private static float _walk;
        private static float _jog;
        private static float _run;
        private static float _crouch;
        private static float _acceleration;
        /// <summary>
        /// Re-entry guard for End. MaxHealthPatch and BreakPatch also let calls through while it is
        /// set.
        /// </summary>
        private static bool _ending;
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttackRef = Shared.FieldRef<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// Set by BlowStarted: while true, BlowHoldPatch keeps InAttack true for up to 4 seconds
        /// and BlowTriggerPatch blocks blow triggers that do not come from BlowHit.
        /// </summary>
        private static bool _blowHold;
        private static float _blowSince;
        /// <summary>
        /// True only during BlowHit's own OnAttackTrigger call, so BlowTriggerPatch lets exactly
        /// that call through.
        /// </summary>
        private static bool _blowFiring;
        /// <summary>
        /// Skill Id to the Time.time when the skill is ready again; a missing Id means ready now.
        /// </summary>
        private static readonly Dictionary<string, float> SkillReady = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Positive while a charge runs; StopCharge sets it back to 0.
        /// </summary>
        private static float _dashUntil;
        private static Vector3 _dashDir;
        private static float _dashSpeed;
        /// <summary>
        /// Run speed before the charge raised it, restored by StopCharge.
        /// </summary>
        private static float _dashRun;
        /// <summary>
        /// Makes the beast's blow animation play only on the first target of a charge.
        /// </summary>
        private static bool _dashStruck;
        /// <summary>
        /// Holds targets already gored, so each enemy is hit at most once per charge.
        /// </summary>
        private static readonly HashSet<Character> DashHit = new HashSet<Character>();
        /// <summary>
        /// Shared result buffer for GetCharactersInRange; it is cleared before every query.
        /// </summary>
        private static readonly List<Character> Around = new List<Character>();
        internal static bool Active { get { return (UnityEngine.Object)_player != null; } }
        /// <summary>
        /// True only for the player currently in form; false for everyone when no form is active.
        /// </summary>
        internal static bool IsLocal(Character character)
        {
            return (UnityEngine.Object)_player != null && (UnityEngine.Object)character == (UnityEngine.Object)_player;
        }
        /// <summary>
        /// Returns null when MemberwiseClone cannot be found, which disables forms through
        /// MakeItem.
        /// </summary>
        private static Func<object, object> MakeClone()
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(object), "MemberwiseClone");
            if (method != null)
            {
                return (object o) => method.Invoke(o, null);
            }
            return null;
        }
        /// <summary>
        /// Makes Register run its loading once, however often it is called.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Loads every form and skill icon and registers the texts. Skills shared between specs
        /// load their icon only once because of the null check.
        /// </summary>
        internal static void Register()
        {
            if (_registered) { return; }
            _registered = true;
            foreach (Spec spec in Specs)
            {
                spec.LmbSprite = Abilities.LoadIcon(spec.LmbIcon);
                foreach (FormSkill skill in spec.Skills)
                {
                    if (skill.Icon == null)
                    {
                        skill.Icon = Abilities.LoadIcon(skill.IconFile);
                    }
                }
            }
            Shared.AddTexts(Texts);
        }
        /// <summary>
        /// Caches the trophy icon on the spec. While the icon is still null it tries again on each
        /// call, so a call made before ObjectDB exists does not cache a failure.
        /// </summary>
        internal static Sprite TrophyOf(Spec spec)
        {
            if (spec.TrophySprite == null && ObjectDB.instance != null)
            {
                spec.TrophySprite = ObjectDB.instance.GetItemPrefab(spec.Trophy)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            }
            return spec.TrophySprite;
        }
        /// <summary>
        /// Uses the creature's m_name token when its prefab is loaded, or the raw prefab name
        /// otherwise, and localizes the result.
        /// </summary>
        internal static string NameOf(Spec spec)
        {
            string name = ZNetScene.instance?.GetPrefab(spec.Prefab)?.GetComponent<Character>()?.m_name;
            return Abilities.Localize(string.IsNullOrEmpty(name) ? spec.Prefab : name);
        }
        /// <summary>
        /// Form is refused, and ended in Watch every frame, when the player is dead, in water,
        /// swimming, attached, on a ship, teleporting or placing a build piece.
        /// </summary>
        internal static bool PlaceAllows(Player player)
        {
            return player != null && !player.IsDead() && !player.InWater() && !player.IsSwimming() && !player.IsAttached()
                && player.GetStandingOnShip() == null && !player.IsTeleporting() && !player.InPlaceMode();
        }
        /// <summary>
        /// Checks place and essence first so the player gets a message before any animation. With a
        /// cast attack it starts AbilityRelease, whose callback calls Start with the same spec;
        /// Start checks everything again because things may change during the cast. A true result
        /// means the cast began, not that the form did.
        /// </summary>
        internal static bool Cast(Player player, Spec spec)
        {
            if (player == null || spec == null || (UnityEngine.Object)_player != null) { return false; }
            if (!PlaceAllows(player))
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_place"));
                return false;
            }
            if (BeastPack.Strongest(player, spec.Prefab) == null)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bs_need", NameOf(spec)));
                return false;
            }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Null when there is no weapon attack or the projectile prefab is missing; the form
            // then starts at once without an animation.
            Attack cast = CastAttack(weapon);
            if (cast == null) { return Start(player, spec); }
            if (!AbilityRelease.Start(player, cast, weapon, 1f, delegate(Player caster) { Start(caster, spec); }, false)) { return false; }
            AbilityFx.Play(player.transform.position, player.transform.rotation, "fx_summon_skeleton");
            return true;
        }
        /// <summary>
        /// Builds a one-shot cast from the current weapon with the skeleton staff's attack
        /// animation, falling back to "staff_summon". It is a projectile attack with zero
        /// projectiles in its single burst, no item use and no character facing. The result is null
        /// when there is no weapon attack.
        /// </summary>
        private static Attack CastAttack(ItemDrop.ItemData weapon)
        {
            GameObject line = PrefabManager.Instance?.GetPrefab("bronzespear_projectile");
            if (weapon?.m_shared?.m_attack == null || line == null) { return null; }
            ItemDrop.ItemData.SharedData staffShared = PrefabManager.Instance.GetPrefab("StaffSkeleton")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            string anim = staffShared?.m_attack != null && !string.IsNullOrEmpty(staffShared.m_attack.m_attackAnimation) ? staffShared.m_attack.m_attackAnimation : "staff_summon";
            Attack cast = MeleeRunner.Template(weapon, anim, 1);
            cast.m_attackType = Attack.AttackType.Projectile;
            cast.m_attackProjectile = line;
            cast.m_projectiles = 0;
            cast.m_projectileBursts = 1;
            cast.m_consumeItem = false;
            cast.m_useCharacterFacing = false;
            return cast;
        }
        /// <summary>
        /// Shared effect for turning into a beast and back: the skeleton staff's pre-spawn effects
        /// or a named effect at the feet, then the beast's corpse-removal effect at the body
        /// center, or vfx_spawn when there is none.
        /// </summary>
        private static void TurnFx(Player player, Spec spec)
        {
            Vector3 place = player.transform.position;
            GameObject spawnPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("staff_skeleton_spawn") : null;
            SpawnAbility skeleton = spawnPrefab != null ? spawnPrefab.GetComponent<SpawnAbility>() : null;
            if (skeleton != null) { AbilityFx.PlayList(skeleton.m_preSpawnEffects, place, Quaternion.identity); }
            else { AbilityFx.Play(place, Quaternion.identity, "fx_summon_skeleton_spawn"); }
            EffectList corpse = spec != null ? CorpseVanish(spec) : null;
            if (corpse != null) { AbilityFx.PlayList(corpse, player.GetCenterPoint(), Quaternion.identity); }
            else { AbilityFx.Play(place, player.transform.rotation, "vfx_spawn"); }
        }
        /// <summary>
        /// Returns the remove effect of the first death-effect prefab that carries a Ragdoll with a
        /// non-empty remove effect, or null.
        /// </summary>
        private static EffectList CorpseVanish(Spec spec)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character?.m_deathEffects?.m_effectPrefabs == null) { return null; }
            foreach (EffectList.EffectData death in character.m_deathEffects.m_effectPrefabs)
            {
                Ragdoll ragdoll = death != null && death.m_prefab != null ? death.m_prefab.GetComponent<Ragdoll>() : null;
                if (ragdoll?.m_removeEffect?.m_effectPrefabs != null && ragdoll.m_removeEffect.m_effectPrefabs.Length != 0)
                {
                    return ragdoll.m_removeEffect;
                }
            }
            return null;
        }
        /// <summary>
        /// Checks the conditions, builds the weapon, and only then changes the player, so a failed
        /// check leaves nothing half-applied. The order after that matters: _human is read before
        /// max health changes, and every saved human value is stored before it is overwritten.
        /// </summary>
        internal static bool Start(Player player, Spec spec)
        {
            // BeastSkin.Instance supplies duration, shares and cooldowns, so nothing can start
            // without it.
            if (player == null || spec == null || (UnityEngine.Object)_player != null || BeastSkin.Instance == null) { return false; }
            if (!PlaceAllows(player))
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_place"));
                return false;
            }
            BeastPack.Essence essence = BeastPack.Strongest(player, spec.Prefab);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            ZNetView view = ViewRef != null ? ViewRef(player) : null;
            if (essence == null || character == null || view == null || !view.IsValid())
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bs_need", NameOf(spec)));
                return false;
            }
            // Clamps the essence level to 1..16; for example, level 20 becomes 16 and level 0
            // becomes 1.
            int level = Mathf.Clamp(essence.Level, 1, 16);
            string trigger;
            ItemDrop.ItemData item = MakeItem(player, prefab, level, out trigger);
            if (item == null)
            {
                Shared.Log.LogWarning("QUAVETO: Beast Skin found no attack on " + spec.Prefab + ".");
                return false;
            }
            // Stops any melee series or cast release still running from the human side before the
            // form takes over.
            MeleeRunner.Stop();
            AbilityRelease.Reset();
            // Beast base health times the star multiplier for the level times the configured
            // share, at least 1. For example, 400 health with a multiplier of 2 and a share of 0.5
            // gives 400.
            float shown = Mathf.Max(1f, character.m_health * BeastTaming.HealthStarsAt(level) * BeastSkin.Instance.HealthShare);
            _human = player.GetHealth();
            _player = player;
            _spec = spec;
            _level = level;
            _item = item;
            _blowTrigger = trigger;
            _endAt = Time.time + BeastSkin.Instance.Seconds;
            // Cooldowns from an earlier form do not carry over.
            SkillReady.Clear();
            // Clears any leftover charge state before the new form begins.
            StopCharge();
            player.SetMaxHealth(shown);
            player.SetHealth(shown);
            _walk = player.m_walkSpeed;
            _jog = player.m_speed;
            _run = player.m_runSpeed;
            _crouch = player.m_crouchSpeed;
            _acceleration = player.m_acceleration;
            // Jog speed is the beast's speed with a floor of 0.5. Walk and crouch are capped at
            // that jog speed, and the beast's acceleration is used only if positive. For example,
            // a beast speed of 0.2 gives a jog of 0.5.
            player.m_speed = Mathf.Max(0.5f, character.m_speed);
            player.m_walkSpeed = Mathf.Min(character.m_walkSpeed, player.m_speed);
            player.m_runSpeed = Mathf.Max(0.5f, character.m_runSpeed);
            player.m_crouchSpeed = Mathf.Min(_crouch, player.m_speed);
            player.m_acceleration = character.m_acceleration > 0f ? character.m_acceleration : _acceleration;
            _blowHold = false;
            // Persisted so LoadPatch can restore human health if the game is saved and reloaded
            // mid-form.
            player.m_customData[DataKey] = _human.ToString(CultureInfo.InvariantCulture);
            ZDO zdo = view.GetZDO();
            // Index + 1, so that 0 stays free to mean human.
            zdo.Set(FormKey, spec.Index + 1);
            zdo.Set(FormLevelKey, level);
            // Called after both ZDO values are written.
            FormVisuals.Refresh(player);
            FormPanel.Close();
            TurnFx(player, spec);
            // Level 1 shows no stars; level 3 shows " 2★".
            string stars = level > 1 ? " " + (level - 1) + "★" : string.Empty;
            player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bs_start", NameOf(spec) + stars, Mathf.RoundToInt(BeastSkin.Instance.Seconds)));
            return true;
        }
        /// <summary>
        /// broken means the form's health ran out; animate plays the cast animation on the way
        /// back, used for expiry and for the leave key. State is cleared first, so every patch
        /// keyed on _player stops intercepting before health and speeds are restored. The spec is
        /// kept in a local for the effects.
        /// </summary>
        internal static void End(bool broken, bool animate = false)
        {
            Player player = _player;
            if (player == null || _ending) { return; }
            _ending = true;
            try
            {
                Spec spec = _spec;
                // Runs while _player is still set. Its run-speed write is then replaced by the
                // saved human run speed below.
                StopCharge();
                _player = null;
                _spec = null;
                _item = null;
                _blowTrigger = null;
                player.m_walkSpeed = _walk;
                player.m_speed = _jog;
                player.m_runSpeed = _run;
                player.m_crouchSpeed = _crouch;
                player.m_acceleration = _acceleration;
                _blowHold = false;
                player.m_customData.Remove(DataKey);
                ZNetView view = ViewRef != null ? ViewRef(player) : null;
                // Only the owner of the view writes the ZDO and restores health.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(FormKey, 0);
                    RestoreHealth(player, _human);
                }
                FormVisuals.Refresh(player);
                // A dead player gets no effects, stagger or message.
                if (player.IsDead()) { return; }
                GameObject prefab = spec != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
                Character original = prefab != null ? prefab.GetComponent<Character>() : null;
                TurnFx(player, spec);
                // A broken form plays the beast's hit effects, staggers the player backwards and
                // skips the return animation.
                if (broken)
                {
                    if (original != null) { AbilityFx.PlayList(original.m_hitEffects, player.GetCenterPoint(), Quaternion.identity); }
                    player.Stagger(-player.transform.forward);
                    player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_broken"));
                    return;
                }
                // The animation plays only when the player is neither teleporting nor attached;
                // its release has no callback.
                if (animate && !player.IsTeleporting() && !player.IsAttached())
                {
                    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                    Attack cast = CastAttack(weapon);
                    if (cast != null) { AbilityRelease.Start(player, cast, weapon, 1f, null, false); }
                }
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_end"));
            }
            finally { _ending = false; }
        }
        /// <summary>
        /// Max health comes from the player's total food value. If that call throws, or cannot be
        /// made, the current max health is kept. Health is then clamped into 1..max; for example, a
        /// saved 80 with a food maximum of 60 gives 60.
        /// </summary>
        private static void RestoreHealth(Player player, float human)
        {
            float shown = player.GetMaxHealth();
            if (FoodMethod != null)
            {
                try { FoodMethod(player, out shown, out _, out _); }
                catch (Exception) { shown = player.GetMaxHealth(); }
            }
            shown = Mathf.Max(1f, shown);
            player.SetMaxHealth(shown);
            player.SetHealth(Mathf.Clamp(human, 1f, shown));
        }
        /// <summary>
        /// The template is the first default item of the beast that has an attack animation. The
        /// copy keeps the beast's damage types, range and effects but swaps the animation for the
        /// player's BlowAnimation. trigger gets the beast's animation name, with "0" appended when
        /// the attack chains or picks randomly: "attack" with 3 chain levels gives "attack0".
        /// </summary>
        private static ItemDrop.ItemData MakeItem(Player player, GameObject prefab, int level, out string trigger)
        {
            trigger = null;
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            GameObject dropPrefab = null;
            ItemDrop.ItemData.SharedData template = null;
            if (humanoid?.m_defaultItems != null)
            {
                foreach (GameObject entry in humanoid.m_defaultItems)
                {
                    ItemDrop.ItemData.SharedData shared = entry != null ? entry.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared?.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
                    {
                        dropPrefab = entry;
                        template = shared;
                        break;
                    }
                }
            }
            // With no usable attack, or no way to copy it, no form is possible.
            if (template == null || CloneMethod == null) { return null; }
            Attack source = template.m_attack;
            trigger = source.m_attackAnimation + (source.m_attackChainLevels > 1 || source.m_attackRandomAnimations >= 2 ? "0" : string.Empty);
            // Shallow copy, so fields assigned below do not touch the prefab's shared data.
            // Reference fields not replaced here are still shared with it.
            ItemDrop.ItemData.SharedData sharedCopy = (ItemDrop.ItemData.SharedData)CloneMethod(template);
            Attack attack = source.Clone();
            attack.m_attackAnimation = BlowAnimation;
            attack.m_attackChainLevels = 1;
            attack.m_attackRandomAnimations = 0;
            attack.m_attackOriginJoint = string.Empty;
            // Projectile, trigger-projectile and no-type attacks become horizontal melee swings,
            // since the player animation is a poke.
            if (attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.None ||
                attack.m_attackType == Attack.AttackType.TriggerProjectile)
            {
                attack.m_attackType = Attack.AttackType.Horizontal;
            }
            // Stamina comes from config; eitr and health costs are removed.
            attack.m_attackStamina = BeastSkin.Instance.AttackStamina;
            attack.m_attackEitr = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_requiresReload = false;
            attack.m_bowDraw = false;
            attack.m_loopingAttack = false;
            attack.m_consumeItem = false;
            attack.m_raiseSkillAmount = BeastTaming.HitGain;
            ItemDrop.ItemData held = player.RightItem;
            // Adrenaline per hit is taken from the player's right-hand item, or 1 when there is
            // none.
            attack.m_attackAdrenaline = held?.m_shared?.m_attack != null ? held.m_shared.m_attack.m_attackAdrenaline : 1f;
            attack.m_attackUseAdrenaline = 0f;
            sharedCopy.m_attack = attack;
            // An empty secondary animation leaves the form without a secondary attack.
            sharedCopy.m_secondaryAttack = new Attack { m_attackAnimation = string.Empty };
            // A scaled copy of the beast's damage: stars times damage share times power.
            HitData.DamageTypes damage = template.m_damages;
            damage.Modify(BeastTaming.DamageStarsAt(level) * BeastSkin.Instance.DamageShare * BeastSkin.Instance.Power);
            sharedCopy.m_damages = damage;
            // No per-level damage and fixed quality 1, so the item's quality cannot change the
            // numbers.
            sharedCopy.m_damagesPerLevel = default(HitData.DamageTypes);
            sharedCopy.m_useDurability = false;
            sharedCopy.m_maxQuality = 1;
            // Falls back to Clubs when the taming skill is None.
            sharedCopy.m_skillType = BeastTaming.Skill != Skills.SkillType.None ? BeastTaming.Skill : Skills.SkillType.Clubs;
            return new ItemDrop.ItemData
            {
                m_shared = sharedCopy,
                m_quality = 1,
                m_stack = 1,
                m_durability = 100f,
                m_worldLevel = 0,
                m_dropPrefab = dropPrefab
            };
        }
        /// <summary>
        /// Returns false only when this player is not in form; otherwise the key is consumed, even
        /// if the skill fails. Slots 0 and 1 use the form's skills, and any higher slot leaves the
        /// form with the animation.
        /// </summary>
        internal static bool Key(Player player, int slot)
        {
            if ((UnityEngine.Object)_player == null || (UnityEngine.Object)player != (UnityEngine.Object)_player) { return false; }
            if (slot >= 2)
            {
                End(false, true);
                return true;
            }
            FormSkill skill = _spec != null && slot < _spec.Skills.Length ? _spec.Skills[slot] : null;
            if (skill == null)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_noskill"));
                return true;
            }
            float left = SkillLeft(skill);
            if (left > 0f)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_ab_cooldown", Levels.L(skill.En, skill.Ru), Mathf.CeilToInt(left)));
                return true;
            }
            // The cooldown starts only when Use reports success, so a refused skill can be tried
            // again at once.
            if (skill.Use(player)) { SkillReady[skill.Id] = Time.time + BeastSkin.Instance.SkillCooldown; }
            return true;
        }
        /// <summary>
        /// Data for one HUD cell: whether to show it, icon, remaining and total seconds, key label,
        /// text, readiness and highlight.
        /// </summary>
        internal struct HudSlot
        {
            internal bool Show;
            internal Sprite Icon;
            internal float Left;
            internal float Total;
            internal string Key;
            internal string Info;
            internal bool Ready;
            internal bool Lit;
        }
        /// <summary>
        /// Returns 0 for a skill never used in this form.
        /// </summary>
        private static float SkillLeft(FormSkill skill)
        {
            float ready;
            if (!SkillReady.TryGetValue(skill.Id, out ready)) { return 0f; }
            return Mathf.Max(0f, ready - Time.time);
        }
        /// <summary>
        /// Per-slot cache for Info, indexed 0 to 3. int.MinValue forces the first build.
        /// </summary>
        private static readonly int[] ShownSeconds = new int[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
        private static readonly string[] ShownInfo = new string[4];
        /// <summary>
        /// Index 0 or 1 is a skill, 2 is the remaining form time and leave key, and any other index
        /// is the left-click attack. A missing skill returns true with Show false. A skill shows as
        /// not ready during a charge as well as during cooldown.
        /// </summary>
        internal static bool Slot(Player player, int index, out HudSlot slot)
        {
            slot = default(HudSlot);
            if ((UnityEngine.Object)_player == null || (UnityEngine.Object)player != (UnityEngine.Object)_player || _spec == null) { return false; }
            slot.Show = true;
            slot.Ready = true;
            if (index < 2)
            {
                FormSkill skill = index < _spec.Skills.Length ? _spec.Skills[index] : null;
                if (skill == null) { slot.Show = false; return true; }
                float left = SkillLeft(skill);
                slot.Icon = skill.Icon != null ? skill.Icon : TrophyOf(_spec);
                slot.Left = left;
                slot.Total = BeastSkin.Instance.SkillCooldown;
                slot.Ready = left <= 0f && !Dashing;
                slot.Key = Abilities.KeyLabel(index);
                slot.Info = Info(index, left > 0f ? Mathf.CeilToInt(left) : 0, false);
                return true;
            }
            if (index == 2)
            {
                float rest = Mathf.Max(0f, _endAt - Time.time);
                slot.Icon = BeastSkin.Instance.Icon != null ? BeastSkin.Instance.Icon : TrophyOf(_spec);
                slot.Left = rest;
                slot.Total = BeastSkin.Instance.Seconds;
                slot.Key = Abilities.KeyLabel(index);
                slot.Info = Info(index, Mathf.CeilToInt(rest), true);
                slot.Lit = true;
                return true;
            }
            slot.Icon = _spec.LmbSprite != null ? _spec.LmbSprite : TrophyOf(_spec);
            slot.Key = Shared.IsRussian() ? "ЛКМ" : "LMB";
            slot.Info = string.Empty;
            return true;
        }
        /// <summary>
        /// Rebuilds the text only when the shown seconds change, so the HUD does not create a
        /// string each frame. Zero or less gives an empty string; 7 gives "7s", wrapped in a green
        /// color tag for the form timer.
        /// </summary>
        private static string Info(int index, int seconds, bool green)
        {
            if (ShownInfo[index] == null || ShownSeconds[index] != seconds)
            {
                ShownSeconds[index] = seconds;
                ShownInfo[index] = seconds <= 0 ? string.Empty : green ? "<color=#bfe6a0>" + seconds + "s</color>" : seconds + "s";
            }
            return ShownInfo[index];
        }
        /// <summary>
        /// Builds a multi-hit series from the synthetic item with the series animation. Area
        /// attacks stay area and everything else becomes horizontal. Each hit's multiplier is the
        /// beast's multiplier times SeriesShare, and range, angle, height and width are copied. It
        /// is refused while attacking or staggering.
        /// </summary>
        private static bool StartSeries(Player player)
        {
            if (_item?.m_shared?.m_attack == null || player.InAttack() || player.IsStaggering()) { return false; }
            int hits = BeastSkin.Instance.SeriesHits;
            Attack cast = MeleeRunner.Template(_item, SeriesAnimation, hits);
            Attack source = _item.m_shared.m_attack;
            cast.m_attackType = source.m_attackType == Attack.AttackType.Area ? Attack.AttackType.Area : Attack.AttackType.Horizontal;
            cast.m_damageMultiplier = source.m_damageMultiplier * BeastSkin.Instance.SeriesShare;
            cast.m_lastChainDamageMultiplier = 1f;
            cast.m_attackRange = source.m_attackRange;
            cast.m_attackAngle = source.m_attackAngle;
            cast.m_attackHeight = source.m_attackHeight;
            cast.m_attackRayWidth = source.m_attackRayWidth;
            cast.m_raiseSkillAmount = source.m_raiseSkillAmount;
            return MeleeRunner.Start(player, cast, hits, BeastSkin.Instance.SeriesSpeed, false);
        }
        /// <summary>
        /// Finds the beast's default item by exact object name and returns its shared data, or
        /// null.
        /// </summary>
        private static ItemDrop.ItemData.SharedData BeastItem(string beast, string item)
        {
            Humanoid prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(beast)?.GetComponent<Humanoid>() : null;
            if (prefab?.m_defaultItems == null || item == null) { return null; }
            foreach (GameObject entry in prefab.m_defaultItems)
            {
                if (entry != null && entry.name == item)
                {
                    return entry.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                }
            }
            return null;
        }
        /// <summary>
        /// Plays the beast's own attack trigger with the Pseudo prefix and schedules the hit 0.55 s
        /// later. The level is captured now, so the hit uses it even if state changes in between.
        /// </summary>
        private static bool StartStomp(Player player)
        {
            if (!player.IsOnGround() || player.InAttack() || player.IsStaggering() || _spec == null) { return false; }
            ItemDrop.ItemData.SharedData slam = BeastItem(_spec.Prefab, _spec.StompItem) ?? _item?.m_shared;
            if (slam == null) { return false; }
            if (slam.m_attack != null && !string.IsNullOrEmpty(slam.m_attack.m_attackAnimation))
            {
                ZAnimRef?.Invoke(player)?.SetTrigger(Pseudo + slam.m_attack.m_attackAnimation);
            }
            int level = _level;
            AffixEffects.After(0.55f, delegate { StompHit(player, slam, level); });
            return true;
        }
        /// <summary>
        /// Does nothing if the form ended, or the player died, before the delayed hit. It strikes
        /// every enemy within StompRadius of a point 1.2 m in front of the player, with the stomp
        /// item's damage scaled like the weapon and also by StompShare.
        /// </summary>
        private static void StompHit(Player player, ItemDrop.ItemData.SharedData slam, int level)
        {
            if ((UnityEngine.Object)_player == null || (UnityEngine.Object)player != (UnityEngine.Object)_player || player.IsDead()) { return; }
            Vector3 spot = player.transform.position + player.transform.forward * 1.2f;
            SledgeSlam(spot);
            HitData.DamageTypes damage = slam.m_damages;
            damage.Modify(BeastTaming.DamageStarsAt(level) * BeastSkin.Instance.DamageShare * BeastSkin.Instance.Power * BeastSkin.Instance.StompShare);
            Skills.SkillType skill = _item != null ? _item.m_shared.m_skillType : Skills.SkillType.None;
            Around.Clear();
            Character.GetCharactersInRange(spot, BeastSkin.Instance.StompRadius, Around);
            foreach (Character hit in Around)
            {
                if (hit == null || hit == player || hit.IsDead() || !BaseAI.IsEnemy(player, hit)) { continue; }
                Vector3 dir = hit.transform.position - player.transform.position;
                dir.y = 0f;
                HitData shot = new HitData
                {
                    m_damage = damage,
                    m_point = hit.GetCenterPoint(),
                    m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : player.transform.forward,
                    m_pushForce = Mathf.Max(150f, slam.m_attackForce * 2f),
                    m_staggerMultiplier = 1f,
                    m_skill = skill,
                    m_skillRaiseAmount = BeastTaming.HitGain,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_blockable = true,
                    m_dodgeable = true,
                    m_itemLevel = 1
                };
                // Rolled for each target, so hits in one stomp vary.
                shot.m_damage.Modify(player.GetRandomSkillFactor(skill));
                shot.SetAttacker(player);
                hit.Damage(shot);
            }
        }
        /// <summary>
        /// Plays the terrain and hit effects of the first sledge whose secondary attack has terrain
        /// effects, or named fallback effects otherwise.
        /// </summary>
        private static void SledgeSlam(Vector3 spot)
        {
            foreach (string name in new[] { "SledgeDemolisher", "SledgeIron" })
            {
                Attack sledge = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
                if (sledge?.m_hitTerrainEffect?.m_effectPrefabs?.Length > 0)
                {
                    AbilityFx.PlayList(sledge.m_hitTerrainEffect, spot, Quaternion.identity);
                    AbilityFx.PlayList(sledge.m_hitEffect, spot, Quaternion.identity);
                    return;
                }
            }
            AbilityFx.Play(spot, Quaternion.identity, "vfx_sledge_hit", "fx_sledge_demolisher_hit");
        }
        /// <summary>
        /// True only while a form is active and a charge runs.
        /// </summary>
        private static bool Dashing { get { return (UnityEngine.Object)_player != null && _dashUntil > 0f; } }
        /// <summary>
        /// Charges along the camera's flattened forward, or the look direction without a camera;
        /// nearly vertical aim falls back to the body's forward. Run speed is raised to at least
        /// the charge speed and the player is turned to face the dash. The beast's alerted effects
        /// play when its AI has them.
        /// </summary>
        private static bool StartCharge(Player player)
        {
            if (!player.IsOnGround() || player.InAttack() || player.IsStaggering()) { return false; }
            Vector3 ray = (UnityEngine.Object)GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
            ray.y = 0f;
            if (ray.sqrMagnitude < 0.01f) { ray = player.transform.forward; }
            _dashDir = ray.normalized;
            _dashSpeed = BeastSkin.Instance.ChargeSpeed;
            _dashUntil = Time.time + BeastSkin.Instance.ChargeSeconds;
            _dashStruck = false;
            _dashRun = player.m_runSpeed;
            player.m_runSpeed = Mathf.Max(_dashRun, _dashSpeed);
            DashHit.Clear();
            player.transform.rotation = Quaternion.LookRotation(_dashDir);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_spec.Prefab) : null;
            MonsterAI ai = prefab != null ? prefab.GetComponent<MonsterAI>() : null;
            if (ai != null) { AbilityFx.PlayList(ai.m_alertedEffects, player.transform.position, player.transform.rotation); }
            return true;
        }
        /// <summary>
        /// Restores run speed only if a charge was running and a player is set, then clears the
        /// charge.
        /// </summary>
        private static void StopCharge()
        {
            if (_dashUntil > 0f && (UnityEngine.Object)_player != null) { _player.m_runSpeed = _dashRun; }
            _dashUntil = 0f;
            DashHit.Clear();
        }
        /// <summary>
        /// Called each physics step by ChargePatch. Ends the charge when the time is up or the
        /// player died or is staggered. Horizontal velocity is set to direction times speed, and
        /// only downward vertical velocity is kept, so the charge never adds lift. Enemies within
        /// 1.8 m of a point 1.2 m ahead are gored once each.
        /// </summary>
        private static void PushCharge(Player player)
        {
            if (Time.time >= _dashUntil || player.IsDead() || player.IsStaggering()) { StopCharge(); return; }
            Rigidbody body = BodyRef != null ? BodyRef(player) : null;
            if (body != null)
            {
                Vector3 v = _dashDir * _dashSpeed;
                v.y = Mathf.Min(0f, body.linearVelocity.y);
                body.linearVelocity = v;
            }
            Around.Clear();
            Character.GetCharactersInRange(player.GetCenterPoint() + _dashDir * 1.2f, 1.8f, Around);
            foreach (Character hit in Around)
            {
                if (hit == null || hit == player || hit.IsDead()) { continue; }
                if (!BaseAI.IsEnemy(player, hit) || !DashHit.Add(hit)) { continue; }
                Gore(player, hit);
            }
        }
        /// <summary>
        /// Hits with the synthetic item's damage times ChargeShare and a random skill factor.
        /// Stagger is 100 for normal targets and 3 for bosses. Push is three times the attack
        /// force, at least 60, and the attack's adrenaline is added if positive. Only the first
        /// gore of a charge plays the beast's blow trigger.
        /// </summary>
        private static void Gore(Player player, Character target)
        {
            if (_item == null) { return; }
            ItemDrop.ItemData.SharedData shared = _item.m_shared;
            HitData shot = new HitData
            {
                m_damage = _item.GetDamage(),
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - player.transform.position).normalized,
                m_pushForce = Mathf.Max(60f, shared.m_attackForce * 3f),
                m_staggerMultiplier = target.IsBoss() ? 3f : 100f,
                m_skill = shared.m_skillType,
                m_skillRaiseAmount = BeastTaming.HitGain,
                m_hitType = HitData.HitType.PlayerHit,
                m_blockable = true,
                m_dodgeable = true,
                m_itemLevel = 1
            };
            shot.m_damage.Modify(BeastSkin.Instance.ChargeShare * player.GetRandomSkillFactor(shared.m_skillType));
            shot.SetAttacker(player);
            target.Damage(shot);
            AbilityFx.PlayList(shared.m_hitEffect, shot.m_point, Quaternion.identity);
            float adrenaline = shared.m_attack != null ? shared.m_attack.m_attackAdrenaline : 0f;
            if (adrenaline > 0f) { player.AddAdrenaline(adrenaline); }
            if (!_dashStruck && !string.IsNullOrEmpty(_blowTrigger))
            {
                _dashStruck = true;
                ZAnimRef?.Invoke(player)?.SetTrigger(Pseudo + _blowTrigger);
            }
        }
        /// <summary>
        /// Ends the form without animation when the player died, the place is not allowed, or the
        /// equipped class is no longer BeastSkin's. When time runs out, it ends with the return
        /// animation.
        /// </summary>
        private static void Watch(Player player)
        {
            if ((UnityEngine.Object)_player == null || (UnityEngine.Object)player != (UnityEngine.Object)_player) { return; }
            ItemDrop.ItemData weapon;
            if (player.IsDead() || !PlaceAllows(player) || Abilities.Equipped(player, out weapon) != BeastSkin.Instance.Class)
            {
                End(false);
                return;
            }
            if (Time.time >= _endAt) { End(false, true); }
        }
        /// <summary>
        /// Starts the hold that keeps InAttack true until BlowDone, a stagger, death or 4 seconds
        /// pass.
        /// </summary>
        internal static void BlowStarted()
        {
            if ((UnityEngine.Object)_player == null) { return; }
            _blowHold = true;
            _blowSince = Time.time;
        }
        /// <summary>
        /// Fires the attack trigger only for the beast blow attack. _blowFiring lets
        /// BlowTriggerPatch pass this one call.
        /// </summary>
        internal static void BlowHit(Player player)
        {
            if ((UnityEngine.Object)_player == null || (UnityEngine.Object)player != (UnityEngine.Object)_player || !IsBlow(player)) { return; }
            _blowFiring = true;
            try { player.OnAttackTrigger(); }
            finally { _blowFiring = false; }
        }
        internal static void BlowDone() { _blowHold = false; }
        /// <summary>
        /// Recognizes the blow by the current attack's animation name.
        /// </summary>
        private static bool IsBlow(Player player)
        {
            Attack current = CurrentAttackRef != null ? CurrentAttackRef(player) : null;
            return current != null && current.m_attackAnimation == BlowAnimation;
        }
        private static float _noItemsAt;
        /// <summary>
        /// Shows the "items out of reach" message at most once per second.
        /// </summary>
        private static void NoItems()
        {
            if ((UnityEngine.Object)_player != null && Time.time >= _noItemsAt)
            {
                _noItemsAt = Time.time + 1f;
                _player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_items"));
            }
        }
        /// <summary>
        /// Runs the form checks and FormPanel.Tick only for the local player, once per Update.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class WatchPatch
        {
            private static void Postfix(Player __instance)
            {
                if ((UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer) { return; }
                Watch(__instance);
                FormPanel.Tick(__instance);
            }
        }
        /// <summary>
        /// Gives the synthetic weapon to the player in form wherever the game asks for the current
        /// weapon.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "GetCurrentWeapon")]
        private static class WeaponPatch
        {
            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                if (_item != null && (UnityEngine.Object)__instance == (UnityEngine.Object)_player) { __result = _item; }
            }
        }
        /// <summary>
        /// For the player in form, removes block, secondary attack and dodge input. During a charge
        /// it also removes attack input and forces run without auto-run.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class ControlsPatch
        {
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if ((UnityEngine.Object)_player == null || (UnityEngine.Object)__instance != (UnityEngine.Object)_player) { return; }
                block = false;
                blockHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
                dodge = false;
                if (Dashing)
                {
                    attack = false;
                    attackHold = false;
                    run = true;
                    autoRun = false;
                }
            }
            /// <summary>
            /// After SetControls, the charge direction overrides the movement direction the input
            /// set.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (Dashing && (UnityEngine.Object)__instance == (UnityEngine.Object)_player && MoveDirRef != null)
                {
                    MoveDirRef(__instance) = _dashDir;
                }
            }
        }
        /// <summary>
        /// Drives the charge from the physics update.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class ChargePatch
        {
            private static void Postfix(Character __instance)
            {
                if (_dashUntil > 0f && (UnityEngine.Object)__instance == (UnityEngine.Object)_player)
                {
                    PushCharge(_player);
                }
            }
        }
        /// <summary>
        /// Reports the player as attacking while a blow hold is active, so the blow is not cut
        /// short. The hold lapses after 4 s, on stagger or on death.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "InAttack")]
        private static class BlowHoldPatch
        {
            private static void Postfix(Humanoid __instance, ref bool __result)
            {
                if (!_blowHold || __result || (UnityEngine.Object)__instance != (UnityEngine.Object)_player) { return; }
                if (Time.time - _blowSince > 4f || __instance.IsStaggering() || __instance.IsDead()) { _blowHold = false; return; }
                __result = true;
            }
        }
        /// <summary>
        /// During a held blow, the game's own attack trigger is skipped; only the call made from
        /// BlowHit gets through.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        private static class BlowTriggerPatch
        {
            private static bool Prefix(Humanoid __instance)
            {
                return _blowFiring || !_blowHold || (UnityEngine.Object)__instance != (UnityEngine.Object)_player || !IsBlow(_player);
            }
        }
        /// <summary>
        /// Forces both speed factors to 1 for the player in form, so the copied beast speeds apply
        /// as they are.
        /// </summary>
        [HarmonyPatch]
        private static class SpeedFactorPatch
        {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), "GetJogSpeedFactor");
                yield return AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
            }
            private static void Postfix(Player __instance, ref float __result)
            {
                if ((UnityEngine.Object)_player != null && (UnityEngine.Object)__instance == (UnityEngine.Object)_player) { __result = 1f; }
            }
        }
        /// <summary>
        /// Skips this overload for the player in form unless End is running, so other callers
        /// cannot replace the form's max health.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetMaxHealth", new[] { typeof(float), typeof(bool) })]
        private static class MaxHealthPatch
        {
            private static bool Prefix(Player __instance)
            {
                return (UnityEngine.Object)_player == null || (UnityEngine.Object)__instance != (UnityEngine.Object)_player || _ending;
            }
        }
        /// <summary>
        /// Any health set of 0 or less on the player in form breaks the form instead of killing.
        /// The saved human health is read before End, and the value is replaced by it, clamped to
        /// the max health End restored. For example, 70 saved with a max of 50 gives 50.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetHealth")]
        private static class BreakPatch
        {
            private static void Prefix(Character __instance, ref float health)
            {
                if ((UnityEngine.Object)_player == null || (UnityEngine.Object)__instance != (UnityEngine.Object)_player || _ending || health > 0f) { return; }
                float human = _human;
                End(true);
                health = Mathf.Clamp(human, 1f, Mathf.Max(1f, __instance.GetMaxHealth()));
            }
        }
        /// <summary>
        /// Death, teleport and attaching each end the form first, without animation.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance) { if ((UnityEngine.Object)__instance == (UnityEngine.Object)_player) { End(false); } }
        }
        [HarmonyPatch(typeof(Player), "TeleportTo")]
        private static class TeleportPatch
        {
            private static void Prefix(Player __instance) { if ((UnityEngine.Object)__instance == (UnityEngine.Object)_player) { End(false); } }
        }
        [HarmonyPatch(typeof(Player), "AttachStart")]
        private static class AttachPatch
        {
            private static void Prefix(Player __instance) { if ((UnityEngine.Object)__instance == (UnityEngine.Object)_player) { End(false); } }
        }
        /// <summary>
        /// While the form panel is open, keys 1 to Specs.Length choose a form. Otherwise the player
        /// in form cannot use hotbar items; other players fall through to the game.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        private static class HotbarPatch
        {
            private static bool Prefix(Player __instance, int index)
            {
                if ((UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer) { return true; }
                if (FormPanel.IsOpen && index >= 1 && index <= Specs.Length)
                {
                    FormPanel.Choose(__instance, index - 1);
                    return false;
                }
                if ((UnityEngine.Object)__instance == (UnityEngine.Object)_player)
                {
                    NoItems();
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// The player in form cannot use items.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UsePatch
        {
            private static bool Prefix(Humanoid __instance)
            {
                if ((UnityEngine.Object)_player == null || (UnityEngine.Object)__instance != (UnityEngine.Object)_player) { return true; }
                NoItems();
                return false;
            }
        }
        /// <summary>
        /// Equipping is refused and reports false for the player in form.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class EquipPatch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if ((UnityEngine.Object)_player == null || (UnityEngine.Object)__instance != (UnityEngine.Object)_player) { return true; }
                __result = false;
                return false;
            }
        }
        /// <summary>
        /// Removes the saved key whether or not it parses, and restores health only from a parsed
        /// value above 0.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load")]
        private static class LoadPatch
        {
            private static void Postfix(Player __instance)
            {
                string text;
                if (__instance?.m_customData == null || !__instance.m_customData.TryGetValue(DataKey, out text)) { return; }
                __instance.m_customData.Remove(DataKey);
                float human;
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out human) && human > 0f)
                {
                    RestoreHealth(__instance, human);
                }
            }
        }
        /// <summary>
        /// Entries of key, English text and Russian text, registered once by Register.
        /// </summary>
        private static readonly (string, string, string)[] Texts = new[]
        {
            ("quaveto_ab_beastskin", "Beast Skin", "Шкура зверя"),
            ("quaveto_ab_beastskin_desc", "Opens the forms (keys 1-5): become a beast whose essence is in your pack " +
                "(hold E on your tamed combat beast to take it), with its stars, health, blows and pace. Its health " +
                "running out only breaks the form. The key again leaves it.",
                "Открывает формы (клавиши 1-5): вы становитесь зверем, чья сущность в копилке (удержание E на своём " +
                "прирученном боевом звере — забрать её), с его звёздами, здоровьем, ударами и скоростью. Кончилось " +
                "здоровье формы — она только ломается. Повторное нажатие — выход."),
            ("quaveto_bs_title", "Beast Skin: choose a form (1-5)", "Шкура зверя: выберите форму (1-5)"),
            ("quaveto_bs_level", "amulet {0}", "амулет {0}"),
            ("quaveto_bs_noessence", "no essence", "нет сущности"),
            ("quaveto_bs_soon", "not yet", "скоро"),
            ("msg_quaveto_bs_need", "{0}: no essence of this kind in the pack", "{0}: в копилке нет сущности этого вида"),
            ("msg_quaveto_bs_level", "{0} opens at amulet level {1}", "{0}: открывается на {1}-м уровне амулета"),
            ("msg_quaveto_bs_soon", "{0}: this form comes in a later build", "{0}: эта форма будет в следующей сборке"),
            ("msg_quaveto_bs_start", "You are {0} for {1} s", "Вы — {0}, {1} с"),
            ("msg_quaveto_bs_end", "You are yourself again", "Вы снова человек"),
            ("msg_quaveto_bs_broken", "The beast's skin is torn!", "Шкура зверя порвана!"),
            ("msg_quaveto_bs_place", "No beast form in water, on a ship or in a saddle", "В воде, на корабле и в седле облик зверя не принять"),
            ("msg_quaveto_bs_items", "Items are out of reach in a beast's form", "В облике зверя предметы недоступны"),
            ("msg_quaveto_bs_noskill", "This form has no such skill", "У этой формы нет такого умения")
        };
    }
}
