using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// The priest's healing: the allies around her, heals sent to the target's owner, and
    /// cleansing of poison, burning and frost.
    /// </summary>
    internal static class PriestHeal
    {
        private static readonly int[] Cleansed =
        {
            SEMan.s_statusEffectPoison, SEMan.s_statusEffectBurning, SEMan.s_statusEffectFrost
        };

        private static readonly List<Character> Allies = new List<Character>();

        private const string Rpc = "QUAVETO_PriestHeal";

        /// <summary>The priest, players and tamed creatures that are not her enemies within the radius.</summary>
        internal static List<Character> AlliesAround(Player player, Vector3 center, float radius)
        {
            Allies.Clear();
            Character.GetCharactersInRange(center, radius, Allies);
            // Keeps the priest, other players and tamed creatures not hostile to her; the list is
            // shared and cleared on each call, so callers must use it before calling again.
            Allies.RemoveAll(c => c == null || c.IsDead() ||
                (c != player && !c.IsPlayer() && (!c.IsTamed() || BaseAI.IsEnemy(player, c))));
            return Allies;
        }

        /// <summary>The heal itself, applied here or sent to the target's owner; returns the health restored.</summary>
        internal static float Heal(Player priest, Character target, float amount, bool cleanse)
        {
            if (target == null || target.IsDead() || (amount <= 0f && !cleanse))
            {
                return 0f;
            }
            // Health given above the healed player's own max goes to nobody.
            float restored = Mathf.Clamp(target.GetMaxHealth() - target.GetHealth(), 0f, Mathf.Max(0f, amount));
            if (target.IsOwner())
            {
                Apply(target, amount, cleanse);
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZPackage package = new ZPackage();
                package.Write(target.GetZDOID());
                package.Write(amount);
                package.Write(cleanse);
                // With no known owner the RPC goes to peer 0.
                ZRoutedRpc.instance.InvokeRoutedRPC(target.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() ?? 0L, Rpc, package);
            }
            return restored;
        }
        /// <summary>
        /// What healing is worth to the priest: each point restored gives a fraction of a charge
        /// (the aura's AdrenalinePerHealed).
        /// </summary>
        internal static void Reward(Player priest, float restored)
        {
            float per = AuraOfNobility.Instance?.AdrenalinePerHealed ?? 0.05f;
            if (restored > 0f && per > 0f)
            {
                Abilities.AddCharge(priest, restored * per);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                // Registered on every game start, and the circles and releases of the last session
                // are cleared with it.
                ZRoutedRpc.instance?.Register<ZPackage>(Rpc, OnHeal);
                CircleOfEir.Reset();
                AbilityRelease.Reset();
            }
        }

        /// <summary>A heal sent to the owner of its target: cleansing and healing there.</summary>
        private static void OnHeal(long sender, ZPackage package)
        {
            try
            {
                var target = package.ReadZDOID();
                float amount = package.ReadSingle();
                bool cleanse = package.ReadBool();
                var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
                Character character = instance != null ? instance.GetComponent<Character>() : null;
                // Applied only by the owner, who alone writes the character's health and effects.
                if (character != null && character.IsOwner())
                {
                    Apply(character, amount, cleanse);
                }
            }
            catch (System.Exception exception)
            {
                Shared.Log.LogWarning("QUAVETO: a priest's heal failed: " + exception.Message);
            }
        }

        internal static void Apply(Character target, float amount, bool cleanse)
        {
            if (target == null || target.IsDead())
            {
                return;
            }
            var se = target.GetSEMan();
            if (cleanse && se != null)
            {
                foreach (int hash in Cleansed)
                {
                    if (se.HaveStatusEffect(hash))
                    {
                        se.RemoveStatusEffect(hash, true);
                    }
                }
            }
            float healed = Mathf.Min(Mathf.Max(0f, amount), Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth()));
            if (healed > 0f)
            {
                target.Heal(healed, true);
            }
        }
    }

    /// <summary>
    /// The shroud's own effect (SE_QUAVETO_ValkyrieShroud): while it lasts, the damage that would
    /// reach the player is discarded, and when it ends she is healed a share of her max health.
    /// </summary>
    internal sealed class ShroudEffect : StatusEffect
    {
        internal const string EffectName = "SE_QUAVETO_ValkyrieShroud";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);

        private float _heal;

        /// <summary>
        /// Running out while its host still lives heals her the shroud's own percentage of max health.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            // Only the owner heals, so each peer holding the effect does not heal her again.
            if (m_character != null && !m_character.IsDead() && m_character.IsOwner() && _heal > 0f)
            {
                PriestHeal.Apply(m_character, m_character.GetMaxHealth() * _heal / 100f, false);
            }
        }

        /// <summary>
        /// The item level sets the time in tenths of a second, the skill level the percentage
        /// healed at the end.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
            {
                // Item level is read as tenths of a second: 50 gives a 5-second shroud; 0 keeps
                // the effect's own time.
                m_ttl = itemLevel / 10f;
            }
            // Skill level is the percent healed at the end: 20 heals 20% of max health.
            _heal = skillLevel;
        }

        private static bool Shrouded(Character character) =>
            character != null && character.IsPlayer() && character.GetSEMan() is var se && se != null && se.HaveStatusEffect(Hash);

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class WardPatch
        {
            // Before the other patches: the hit's damage is multiplied by zero.
            [HarmonyPriority(Priority.First + 1)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Shrouded(__instance))
                {
                    return;
                }
                // Zeroes every damage type; this runs ahead of the other damage prefixes so they
                // see a hit already emptied.
                hit.ApplyModifier(0f);
                // No knockback or stagger either.
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                // And the hit's own status effect goes with it.
                hit.m_statusEffectHash = 0;
            }
        }

        /// <summary>The same for damage applied directly.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class LastBreathPatch
        {
            [HarmonyPriority(Priority.First + 1)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit != null && Shrouded(__instance))
                {
                    hit.ApplyModifier(0f);
                }
            }
        }
    }

    /// <summary>
    /// The circle in the name of Eir: CircleRadius meters around the priest, cleansing the allies
    /// in it at the start and healing every ally standing in it - the priest included - once a
    /// second for CircleSeconds seconds.
    /// </summary>
    internal sealed class CircleOfEir : Ability
    {
        private ConfigEntry<float> _heal;
        private ConfigEntry<float> _healMax;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _radius;

        internal CircleOfEir() : base("CircleOfEir", "ability_circle_of_eir") { }

        protected override float DefaultCost => 50f;

        protected override float DefaultCooldown => 24f;

        protected override float DefaultDamagePerRank => 10f;

        protected override string English => "Circle of Eir";

        protected override string Russian => "Круг Эйр";

        internal static void Reset() => Running.Clear();

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _heal = ConfigCategories.BindConfig(config, section, "CircleHeal", 10f,
                "EN: Percent of each ally's max health the circle restores over CircleSeconds " +
                "with a level 1 amulet; it grows with the amulet level like ability damage ([Abilities] DamagePerLevel: " +
                "25 = +25% of it a level) and +CircleOfEirDamagePerRank percent of it for every upgrade level. " +
                "RU: Сколько процентов максимального здоровья каждого союзника восстанавливает круг за CircleSeconds " +
                "с амулетом 1-го уровня; растёт с уровнем амулета, как урон способностей ([Abilities] DamagePerLevel: " +
                "25 = +25% от этого за уровень), и +CircleOfEirDamagePerRank процентов от этого за каждый уровень улучшения).",
                true,
                order++,
                new AcceptableValueRange<float>(0f, 200f));
            _healMax = ConfigCategories.BindConfig(config, section, "CircleHealMaxPercent", 50f,
                "EN: The circle heals each ally at most this percent of max health over its seconds, whatever the amulet level and upgrades. " +
                "RU: Круг лечит каждого союзника не больше чем на столько процентов максимального здоровья за своё время, какими бы ни были уровень амулета и улучшения.",
                true,
                order++,
                new AcceptableValueRange<float>(1f, 200f));
            _seconds = ConfigCategories.BindConfig(config, section, "CircleSeconds", 10f,
                "EN: Seconds the circle heals, a tick a second. RU: Сколько секунд лечит круг, по тику в секунду.", true,
                order++,
                new AcceptableValueRange<float>(1f, 60f));
            _radius = ConfigCategories.BindConfig(config, section, "CircleRadius", 8f,
                "EN: Radius of the circle in meters. RU: Радиус круга в метрах.", true,
                order++,
                new AcceptableValueRange<float>(1f, 30f));
            Shared.ForceOnce(_seconds, 10f, "2.0.51b");
            Shared.ForceOnce(_heal, 10f, "2.0.51c");
        }

        internal override bool Activate(Player player)
        {
            float radius = _radius?.Value ?? 8f;
            int seconds = Mathf.Max(1, Mathf.RoundToInt(_seconds?.Value ?? 10f));
            // Like ability damage: by the level (DamagePerLevel), and +DamagePerRank percent for
            // every upgrade level (Ability), capped by CircleHealMaxPercent.
            float per = Mathf.Min((_heal?.Value ?? 10f) / 100f * Power * Abilities.LevelFactor(player),
                Mathf.Max(0.01f, _healMax?.Value ?? 50f) / 100f);

            var circle = new Circle
            {
                Center = player.transform.position,
                Radius = radius,
                Share = per / seconds,
                TicksLeft = seconds,
                NextAt = Time.time + 1f
            };
            Running.Add(circle);

            foreach (var ally in PriestHeal.AlliesAround(player, circle.Center, radius))
            {
                // Amount zero with cleanse set only strips poison, burning and frost.
                PriestHeal.Heal(player, ally, 0f, true);
            }

            WorldFx.Copy("DvergerStaffHeal_aoe", circle.Center, 0f, radius / 5f, seconds + 1f);
            AbilityFx.Play(circle.Center, Quaternion.identity, "fx_DvergerMage_Support_start");
            return true;
        }

        private sealed class Circle
        {
            internal Vector3 Center;
            internal float Radius;
            internal float Share;
            internal int TicksLeft;
            internal float NextAt;
        }

        private static readonly List<Circle> Running = new List<Circle>();

        /// <summary>
        /// Ticks the local player's circles once a second, each one until it runs out, and
        /// rewards the priest for the health restored.
        /// </summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                if (Running.Count == 0 || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (__instance.IsDead())
                {
                    // Killed mid-circle.
                    Running.Clear();
                    return;
                }
                // Walked backwards so removing a finished circle does not skip the next one.
                for (int i = Running.Count - 1; i >= 0; i--)
                {
                    var circle = Running[i];
                    if (Time.time < circle.NextAt)
                    {
                        continue;
                    }
                    // Stepped from the scheduled time, not from now, so a late frame does not push
                    // the later ticks back.
                    circle.NextAt += 1f;
                    circle.TicksLeft--;
                    float restored = 0f;
                    foreach (var ally in PriestHeal.AlliesAround(__instance, circle.Center, circle.Radius))
                    {
                        restored += PriestHeal.Heal(__instance, ally, ally.GetMaxHealth() * circle.Share, false);
                    }
                    // The reward counts health actually restored, so allies already at full health
                    // give no charge.
                    PriestHeal.Reward(__instance, restored);
                    if (circle.TicksLeft <= 0)
                    {
                        Running.RemoveAt(i);
                    }
                }
            }
        }
    }
}
