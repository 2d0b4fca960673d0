/*
 * Pressing the ability puts a timed status-effect marker on the player, and the next crossbow shot
 * by the local player consumes every armed marker and rewrites the projectile. Register must
 * create the marker first, or Activate and IsArmed always report false. The Harmony postfix on
 * Projectile.Setup walks every class's ability pool, disarms each armed subclass, scales the
 * bolt's damage once, then runs each subclass's Apply. When no marker is consumed but RapidReload
 * is on, the same postfix powers the bolt and applies the Explosive or Frost changes through
 * ApplyAsBarrage.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Болт «следующего выстрела» (Разрывной, Ледяной): кнопка накладывает маркер, выстрел
    // из арбалета потребляет его; время ограничено настройкой <Id>Seconds.
    internal abstract class ArmedBolt : Ability
    {
        /// <summary>
        /// Stays null until BindExtra runs; Seconds then falls back to 20.
        /// </summary>
        ConfigEntry<float> _seconds;

        /// <summary>
        /// Runs right after the Seconds entry and shares the same order counter, so a subclass's
        /// entries are listed after it.
        /// </summary>
        protected abstract void BindBolt(ConfigFile config, string section, ref int order);
        /// <summary>
        /// Called from ShotPatch and from ApplyAsBarrage; both catch any exception it throws, so
        /// the shot still goes out.
        /// </summary>
        protected abstract void Apply(Projectile bolt);

        /// <summary>
        /// One marker per subclass instance; an effect with its name hash in the player's SEMan is
        /// what makes the bolt armed.
        /// </summary>
        SE_Stats _marker;
        // Пока true, Projectile.Setup не трогает новый снаряд.
        internal static bool SpawningChild;

        protected ArmedBolt(string id, string iconFile) : base(id, iconFile) { }

        /// <summary>
        /// Clamps the setting to 3–120 s, so 200 gives 120 and 1 gives 3.
        /// </summary>
        float Seconds { get { return Mathf.Clamp(_seconds?.Value ?? 20f, 3f, 120f); } }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, Id + "Seconds", 20f,
                "EN: Seconds the prepared bolt waits for a shot; if none is fired, it is lost. " +
                "RU: Сколько секунд подготовленный болт ждёт выстрела; если выстрела нет, он пропадает.",
                true, order++, new AcceptableValueRange<float>(3f, 120f));
            BindBolt(config, section, ref order);
        }

        internal override void Register()
        {
            // Repeated calls keep the first marker instead of creating another instance.
            if (_marker != null) return;
            _marker = ScriptableObject.CreateInstance<SE_Stats>();
            // Prefix plus Id gives each subclass its own marker name; IsArmed and Disarm look the
            // effect up by NameHash.
            _marker.name = "SE_QUAVETO_" + Id;
            _marker.m_name = Name;
            _marker.m_tooltip = "$quaveto_ab_armed";
            _marker.m_icon = Icon;
        }

        internal override bool Activate(Player player)
        {
            SEMan seMan = player.GetSEMan();
            if (_marker == null || seMan == null) return false;
            // Pressing again while the marker is live only repeats the ready message.
            if (IsArmed(player))
            {
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Format("$msg_quaveto_ab_ready", Abilities.Localize(Name)));
                return false;                // не звать entering cooldown
            }
            // EN: m_ttl expires the status effect on its own — the countdown appears by itself.
            // RU: m_ttl погашает эффект сам по себе — отсчёт появляется сам.
            _marker.m_ttl = Seconds;
            _marker.m_icon = Icon;
            seMan.AddStatusEffect(_marker, true);
            // Marker first, then the weapon reset; the shot that consumes the marker goes through
            // ShotPatch.
            LayOnCrossbow(player);
            return true;
        }

        static void LayOnCrossbow(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // A non-crossbow, a crossbow without reload, or an active RapidReload leaves the
            // weapon untouched; otherwise ResetLoadedWeapon is called.
            if (weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Crossbows
                && weapon.m_shared.m_attack.m_requiresReload && !RapidReload.IsOnFor(player))
                player.ResetLoadedWeapon();
        }

        internal override bool IsArmed(Player player)
        {
            SEMan seMan = player?.GetSEMan();
            // A null player, an unregistered marker or a missing SEMan all give false.
            return _marker != null && seMan != null && seMan.HaveStatusEffect(_marker.NameHash());
        }

        internal void Disarm(Player player)
        {
            // Does nothing when not armed; otherwise the marker is removed quietly.
            if (IsArmed(player)) player.GetSEMan().RemoveStatusEffect(_marker.NameHash(), true);
        }

        internal void ApplyAsBarrage(Projectile bolt)
        {
            // For RapidReload bolts that carry no marker; a failure is logged and the bolt keeps
            // whatever Apply had already changed.
            try { Apply(bolt); }
            catch (System.Exception exc)
            {
                Shared.Log.LogWarning("QUAVETO: " + Id + " could not change a Barrage bolt: " + exc.Message);
            }
        }

        // Общий урон снаряда по всем типам.
        protected static float CombatDamage(HitData.DamageTypes d)
        {
            // Sum of the nine combat types; 50 pierce plus 10 fire gives 60.
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce
                + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        protected static void SetStatusEffect(Projectile bolt, int hash)
        {
            // Writes Projectile's private status-effect hash; when the field reference could not
            // be resolved, nothing happens.
            if (StatusHash != null) StatusHash.Invoke(bolt) = hash;
        }

        // Эффекты попадания снаряда, которым стреляет предмет itemPrefab; null, если их нет.
        internal static EffectList HitEffectsOf(string itemPrefab)
        {
            // Follows item prefab to ItemDrop to its attack projectile to Projectile; any missing
            // link logs a warning and returns null.
            GameObject prefab = PrefabManager.Instance?.GetPrefab(itemPrefab);
            GameObject shot = prefab != null
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile
                : null;
            Projectile projectile = shot != null ? shot.GetComponent<Projectile>() : null;
            if (projectile == null)
            {
                Shared.Log.LogWarning("QUAVETO: no impact effects on " + itemPrefab + "; the bolt keeps its own.");
                return null;
            }
            return projectile.m_hitEffects;
        }

        // Новый список из эффектов обоих; пустой список не добавляет ничего.
        internal static EffectList Merge(EffectList first, EffectList second)
        {
            // An empty side returns the other list itself without copying; 2 and 3 prefabs give a
            // new list of 5 with first's entries first.
            if (second?.m_effectPrefabs == null || second.m_effectPrefabs.Length == 0) return first;
            if (first?.m_effectPrefabs == null || first.m_effectPrefabs.Length == 0) return second;
            List<EffectList.EffectData> all = new List<EffectList.EffectData>(first.m_effectPrefabs);
            all.AddRange(second.m_effectPrefabs);
            return new EffectList { m_effectPrefabs = all.ToArray() };
        }

        static readonly AccessTools.FieldRef<Projectile, int> StatusHash =
            Shared.FieldRef<Projectile, int>("m_statusEffectHash");

        // Выстрел из арбалета местного игрока забирает все взведённые болты и меняет снаряд.
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class ShotPatch
        {
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                if (SpawningChild || owner == null || owner != Player.m_localPlayer
                    || item?.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Crossbows
                    || HeavyCrossbow.BlocksAbilities(item))
                    return;
                Player player = (Player)owner;
                // Damage is scaled once per shot even with several markers: with two armed bolts,
                // both are disarmed and both Apply run in pool order, but only the first one's
                // Power is used.
                bool powered = false;
                foreach (AbilityClass abilityClass in Abilities.Classes)
                {
                    foreach (Ability ability in abilityClass.Pool)
                    {
                        ArmedBolt bolt = ability as ArmedBolt;
                        if (bolt == null || !bolt.IsArmed(player)) continue;
                        bolt.Disarm(player);
                        if (!powered)
                        {
                            powered = true;
                            // Multiplies every damage type by the ability factor times the first
                            // armed bolt's Power.
                            __instance.m_damage.Modify(Abilities.AbilityFactor(player, item) * bolt.Power);
                        }
                        try { bolt.Apply(__instance); }
                        catch (Exception exc)
                        {
                            Shared.Log.LogWarning("QUAVETO: " + bolt.Id + " could not change the bolt: " + exc.Message);
                        }
                    }
                }
                // The RapidReload path runs only when no marker was consumed; variants other than
                // 1 and 2 change only damage and looks.
                if (!powered && RapidReload.IsOnFor(player))
                {
                    __instance.m_damage.Modify(Abilities.AbilityFactor(player, item));
                    ProjectileLooks.Set(__instance, ProjectileLooks.BallistaBolt(), 1f);
                    if (RapidReload.Variant == 1)
                        ExplosiveBolt.Instance?.ApplyAsBarrage(__instance);
                    else if (RapidReload.Variant == 2)
                        FrostBolt.Instance?.ApplyAsBarrage(__instance);
                }
                // Runs for every shot that passed the filters, armed or not.
                CrossbowTalents.MaybeIgnite(__instance);
            }
        }
    }
}
