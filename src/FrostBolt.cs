/*
 * Turns a crossbow bolt into a frost bolt that adds frost damage and a slowing status effect.
 * Register builds eleven copies of the game's Frost status effect, one per upgrade level, and adds
 * each to Jotunn's ItemManager. ApplySettings gives each copy its duration and speed factor, and
 * it runs again whenever the slow or duration settings change. Apply picks the copy for the
 * current level, or the talent's LongFrost when class talents are on, and attaches its hash to the
 * bolt. It also adds frost damage and the frost arrow's look and hit effects. HitText works out
 * the same damage and duration for display.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class FrostBolt : ArmedBolt
    {
        internal const string EffectName = "SE_QUAVETO_DeepFrost";

        /// <summary>
        /// MakeDeepFrost sets this to 0 on each copy, so the vanilla Frost's hash copied by
        /// reflection is not kept; when the field ref is null that step is skipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, int> NameHash = Shared.FieldRef<StatusEffect, int>("m_nameHash");

        // From the short "SE_QUAVETO_DeepFrost" to "..._DeepFrost_10": one deep frost per upgrade level,
        // each lasting longer than the one before.
        private static readonly SE_Frost[] DeepFrost = new SE_Frost[11];
        /// <summary>
        /// Read on every shot by Apply, so unlike the other three settings it needs no
        /// SettingChanged handler.
        /// </summary>
        private ConfigEntry<float> _frost;
        private ConfigEntry<float> _slow;
        private ConfigEntry<float> _slowSeconds;
        private ConfigEntry<float> _secondsPerRank;
        /// <summary>
        /// Filled on the first Apply from the "ArrowFrost" hit effects and reused for every later
        /// bolt.
        /// </summary>
        private EffectList _chill;

        /// <summary>
        /// Returns 0 until Register has built the copies.
        /// </summary>
        internal static int DeepFrostHash => DeepFrost[0] != null ? DeepFrost[0].NameHash() : 0;

        internal FrostBolt() : base("FrostBolt", "ability_frost_bolt")
        {
            // Static handle to the ability; the last constructed instance wins.
            Instance = this;
        }

        internal static FrostBolt Instance;

        protected override float DefaultCost => 30f;
        protected override float DefaultCooldown => 8f;
        protected override int DefaultCharges => 2;
        protected override int DefaultChargeLevels => 3;
        protected override string English => "Frost Bolt";
        protected override string Russian => "Ледяной болт";

        protected override void BindBolt(ConfigFile config, string section, ref int order)
        {
            _frost = ConfigCategories.BindConfig<float>(config, section, "FrostBoltDamage", 0.3f,
                EN + "Frost damage added to the bolt as a share of its damage."
                + RU + "Урон морозом, добавленный к болту, в долях его урона.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _slow = ConfigCategories.BindConfig<float>(config, section, "FrostBoltSlow", 70f,
                EN + "How much slower the target moves right after the hit, in percent;"
                + " it wears off over FrostBoltSlowSeconds."
                + RU + "Насколько медленнее двигается цель сразу после попадания, в процентах;"
                + " эффект спадает за FrostBoltSlowSeconds.",
                true, order++, new AcceptableValueRange<float>(0f, 95f));
            _slowSeconds = ConfigCategories.BindConfig<float>(config, section, "FrostBoltSlowSeconds", 6f,
                EN + "Seconds the deep frost lasts."
                + RU + "Сколько секунд держится глубокий мороз.",
                true, order++, new AcceptableValueRange<float>(1f, 30f));
            _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", 1f,
                "the deep frost lasts this many seconds longer.",
                "глубокий мороз держится на столько секунд дольше.",
                30f);

            // These handlers rewrite the already registered copies, so a changed slow or duration
            // applies to later hits without a restart.
            _slow.SettingChanged += delegate { ApplySettings(); };
            _slowSeconds.SettingChanged += delegate { ApplySettings(); };
            _secondsPerRank.SettingChanged += delegate { ApplySettings(); };
        }

        protected override void UpgradeParts(System.Collections.Generic.List<string> parts, int level)
        {
            // Shows the bonus duration for a level: with 1 s per rank at level 3 this reads "+3 s
            // of frost"; a missing setting counts as 1.
            parts.Add(string.Format(Levels.L("+{0} s of frost", "+{0} с мороза"),
                Levels.Num((_secondsPerRank?.Value ?? 1f) * level)));
        }

        internal override string Numbers(Player player)
        {
            float hit;
            string fooled;
            // When TalentNumbers.Bolt cannot work out the bolt damage, its own text is shown
            // instead.
            if (!TalentNumbers.Bolt(player, this, out hit, out fooled))
                return fooled;
            return HitText(hit);
        }

        // The effect straight from the settings, for a box and for the skill's tooltip — the same line
        // the skill itself reports when it resolves.
        internal string HitText(float bolt)
        {
            bool talents = ClassTalents.IsOn(Class);
            // Talents replace the upgrade level with LongFrost, as Apply does.
            int long_ = talents ? CrossbowTalents.LongFrost : Upgrade;
            // Duration is base seconds plus per-rank seconds times the level, with negative
            // per-rank treated as 0: 6 + 1 × 4 = 10 s at level 4.
            float seconds = (_slowSeconds?.Value ?? 6f)
                            + Mathf.Max(0f, _secondsPerRank?.Value ?? 1f) * long_;
            // With talents the whole bolt is frost, so only one number shows; otherwise the plain
            // damage and its frost share show apart, e.g. 100 with 0.3 gives "100 + 30".
            string frost = talents
                ? string.Format(Levels.L("{0} frost", "{0} холодом"),
                    TalentNumbers.N(bolt * CrossbowTalents.FrostShare))
                : string.Format(Levels.L("{0} + {1} frost", "{0} + {1} холодом"),
                    TalentNumbers.N(bolt), TalentNumbers.N(bolt * (_frost?.Value ?? 0.3f)));
            return string.Format(Levels.L("The target: {0}, slowed by {1}% for {2} s.",
                "Цель: {0}, замедление на {1}% на {2} с."),
                frost, Levels.Num(_slow?.Value ?? 70f), Levels.Num(seconds));
        }

        internal override void Register()
        {
            base.Register();
            // The copies live in a static array, so a later Register call only runs the base
            // registration and does not create or add them again.
            if (DeepFrost[0] != null) return;
            // One copy of the vanilla frost per upgrade level, each registered as a status effect of its own.
            for (int i = 0; i < DeepFrost.Length; i++)
            {
                // Index 0 takes EffectName so DeepFrostHash and other callers find it; the rest
                // get "_1" to "_10".
                DeepFrost[i] = MakeDeepFrost(
                    i == 0 ? EffectName : "SE_QUAVETO_DeepFrost_" + i);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(DeepFrost[i], false));
            }
            // Called after the loop because any settings change before Register found every slot
            // null and did nothing.
            ApplySettings();
        }

        private void ApplySettings()
        {
            for (int i = 0; i < DeepFrost.Length; i++)
                if (DeepFrost[i] != null)
                {
                    // Slot i lasts the base plus i ranks: with 6 s and 1 s per rank, slot 3 lasts
                    // 9 s.
                    DeepFrost[i].m_ttl = (_slowSeconds?.Value ?? 6f)
                                         + Mathf.Max(0f, _secondsPerRank?.Value ?? 1f) * i;
                    // The slow percent becomes the speed factor kept at its lowest: 70% gives 0.3,
                    // clamped into 0 to 1.
                    DeepFrost[i].m_minSpeedFactor = Mathf.Clamp01(1f - (_slow?.Value ?? 70f) / 100f);
                }
        }

        // A copy of the vanilla "Frost" with its own name, and its name hash cleared.
        private static SE_Frost MakeDeepFrost(string name)
        {
            // Takes vanilla Frost from ObjectDB, and if that fails, scans every loaded SE_Frost
            // for one named "Frost".
            SE_Frost vanilla = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) as SE_Frost
                : null;
            if (vanilla == null)
                foreach (SE_Frost found in Resources.FindObjectsOfTypeAll<SE_Frost>())
                    if (found.name == "Frost")
                    {
                        vanilla = found;
                        break;
                    }

            // Every instance field declared on SE_Frost and its base classes, stopping before
            // ScriptableObject, is copied; reference-type fields end up pointing at the same
            // objects as the vanilla effect.
            SE_Frost effect = ScriptableObject.CreateInstance<SE_Frost>();
            if (vanilla != null)
                for (Type type = typeof(SE_Frost);
                     type != null && type != typeof(ScriptableObject);
                     type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(
                        BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(effect, field.GetValue(vanilla));
            else
                Shared.Log.LogWarning("QUAVETO: vanilla Frost effect not found; deep frost slows without its look.");

            // These run after the copy, which would otherwise leave the vanilla name, hash and
            // display name in place.
            effect.name = name;
            if (NameHash != null)
                NameHash(effect) = 0;
            effect.m_name = "$se_quaveto_deepfrost";
            return effect;
        }

        protected override void Apply(Projectile bolt)
        {
            ProjectileLooks.Set(bolt, ProjectileLooks.ProjectileOf("ArrowFrost"));
            // CombatDamage of the bolt's damage is the base that both the talent and the plain
            // frost share are taken from.
            float bare = CombatDamage(bolt.m_damage);
            int long_ = Upgrade;
            if (ClassTalents.IsOn(Class))
            {
                // With class talents the bolt's damage is replaced outright, keeping only frost.
                bolt.m_damage = new HitData.DamageTypes { m_frost = bare * CrossbowTalents.FrostShare };
                long_ = CrossbowTalents.LongFrost;
            }
            else
                bolt.m_damage.m_frost += bare * (_frost?.Value ?? 0.3f);
            // One status effect per upgrade level, so the duration upgrades too.
            SE_Frost frost = DeepFrost[Mathf.Clamp(long_, 0, DeepFrost.Length - 1)]
                             ?? DeepFrost[0];
            if (frost != null)
                SetStatusEffect(bolt, frost.NameHash());
            if (_chill == null)
                _chill = HitEffectsOf("ArrowFrost");
            // The frost arrow's hit effects are merged into the bolt's own.
            bolt.m_hitEffects = Merge(bolt.m_hitEffects, _chill);
        }
    }
}
