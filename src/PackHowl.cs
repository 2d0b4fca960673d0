/*
 * Gives tamed beasts near the caster a damage status effect, and nearby players a smaller one. One
 * effect instance is created by Register, registered with ItemManager, and shared by every cast.
 * Its duration follows HowlSeconds through SettingChanged. Activate sorts characters in range into
 * players and tamed non-players and fails when no beast is found. It applies the same effect to
 * both groups, passing the player percent as itemLevel and the beast percent as skillLevel.
 * PackHowlEffect.SetLevel then picks the percent that fits its target, and ModifyAttack scales
 * outgoing damage.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Клич стаи: прирученные звери рядом (любые) получают статус-эффект и наносят
    /// заметно больше урона; игроки рядом (и сам Повелитель) — чуть больше.
    /// </summary>
    internal sealed class PackHowl : Ability
    {
        internal static PackHowl Instance;

        /// <summary>Внутреннее имя статус-эффекта клича.</summary>
        internal const string EffectName = "SE_QUAVETO_PackHowl";

        /// <summary>Один экземпляр эффекта на всех.</summary>
        private static PackHowlEffect _effect;

        private ConfigEntry<float> _radius;

        private ConfigEntry<float> _seconds;

        private ConfigEntry<float> _damage;

        private ConfigEntry<float> _allies;

        private ConfigEntry<float> _boostPerRank;

        internal PackHowl() : base("PackHowl", "ability_call_of_the_pack")
        {
            Instance = this;
        }

        protected override float DefaultCost => 50f;

        protected override float DefaultCooldown => 30f;

        protected override string English => "Pack Howl";

        protected override string Russian => "Клич стаи";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _radius = config.BindConfig(section, "HowlRadius", 30f,
                "EN: Meters around the Beastmaster within which Pack Howl reaches the "
                + "tamed beasts (anyone's) and the players. "
                + "RU: В скольких метрах от Повелителя Клич стаи достаёт прирученных зверей (любых) и игроков.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(5f, 100f));

            _seconds = config.BindConfig(section, "HowlSeconds", 15f,
                "EN: Seconds Pack Howl lasts. RU: Сколько секунд действует Клич стаи.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(1f, 120f));
            // Keeps the registered effect's lifetime in step with the config; before Register
            // runs, Apply does nothing.
            _seconds.SettingChanged += (_, __) => Apply();

            _damage = config.BindConfig(section, "HowlDamagePercent", 25f,
                "EN: Percent more damage a tamed beast deals while Pack Howl lasts "
                + "(BoostPerRank adds to it for every upgrade level). "
                + "RU: На сколько процентов больше урона наносит прирученный зверь, "
                + "пока действует Клич стаи (BoostPerRank добавляет за каждый уровень улучшения).",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 500f));

            _allies = config.BindConfig(section, "HowlAllyDamagePercent", 10f,
                "EN: Percent more damage the players around (the Beastmaster too) deal while "
                + "Pack Howl lasts. "
                + "RU: На сколько процентов больше урона наносят игроки рядом (и сам Повелитель), пока действует Клич стаи.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 500f));

            _boostPerRank = BindPerRank(config, section, ref order, "BoostPerRank", 5f,
                "the beasts deal this many percent more damage.",
                "звери наносят на столько процентов больше урона.",
                100f);

            Shared.Retune(_damage, 50f);
        }

        private float Duration => Mathf.Clamp(_seconds?.Value ?? 15f, 1f, 120f);

        protected override void UpgradeParts(List<string> parts, int level)
        {
            parts.Add(string.Format(Levels.L("+{0}% beasts' damage", "+{0}% урона зверей"),
                Levels.Num((_boostPerRank?.Value ?? 5f) * level)));
        }

        internal override void Register()
        {
            if (_effect != null)
            {
                return;
            }

            // Name, icon and lifetime are set before the effect is handed to ItemManager.
            _effect = ScriptableObject.CreateInstance<PackHowlEffect>();
            _effect.name = EffectName;
            _effect.m_name = Name;
            _effect.m_icon = Icon;
            Apply();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_effect, false));
        }

        private void Apply()
        {
            if (_effect != null)
            {
                _effect.m_ttl = Duration;
            }
        }

        internal override bool Activate(Player player)
        {
            if (_effect == null)
            {
                return false;
            }

            // The beast percent sums the base, the rank bonus and the talent bonus, e.g. 25 + 10 +
            // 0 = 35, later a 1.35 damage multiplier.
            float boost = Mathf.Max(0f, _damage?.Value ?? 25f)
                          + PerRank(_boostPerRank, 5f)
                          + BeastmasterTalents.LeaderPercent;
            float ally = Mathf.Max(0f, _allies?.Value ?? 10f);

            // Around is a shared static list that GetCharactersInRange appends to, so it must be
            // cleared before each query.
            Around.Clear();
            Character.GetCharactersInRange(player.transform.position,
                Mathf.Clamp(_radius?.Value ?? 30f, 5f, 100f), Around);

            var beasts = new List<Character>();
            var players = new List<Character>();

            foreach (Character c in Around)
            {
                if (c == null || c.IsDead())
                {
                    continue;
                }

                // Players are checked first, so a player never lands in the beast list.
                if (c.IsPlayer())
                {
                    players.Add(c);
                }
                else if (c.IsTamed())
                {
                    beasts.Add(c);
                }
            }

            // With no tamed beast in range, nothing is applied, not even to players, and the
            // ability fails.
            if (beasts.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_howl_none"));
                return false;
            }

            int hash = _effect.NameHash();
            int allyPercent = Mathf.RoundToInt(ally);

            // Повторное наложение обновляет срок, а не стакается.
            foreach (Character beast in beasts)
            {
                // Both percents go to every target; the effect reads itemLevel on players and
                // skillLevel on beasts.
                beast.GetSEMan()?.AddStatusEffect(hash, true, allyPercent, boost);
                AbilityFx.Play(beast.GetCenterPoint(), Quaternion.identity, new[] { "vfx_HealthUpgrade" });
            }

            // When the ally percent rounds to zero, players are skipped entirely.
            if (allyPercent > 0)
            {
                foreach (Character member in players)
                {
                    member.GetSEMan()?.AddStatusEffect(hash, true, allyPercent, boost);
                }
            }

            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation,
                new[] { "fx_GP_Activation", "sfx_wolf_haul" });
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_howl", beasts.Count, Mathf.RoundToInt(boost), allyPercent));
            return true;
        }

        private static readonly List<Character> Around = new List<Character>();
    }

    /// <summary>
    /// Клич стаи: статус-эффект на прирученных зверях и игроках рядом — их урон выше.
    /// Процент приходит уровнем наложения: у игроков — itemLevel, у зверей — skillLevel.
    /// </summary>
    internal sealed class PackHowlEffect : StatusEffect
    {
        /// <summary>
        /// Damage bonus as a fraction, e.g. 35 percent is stored as 0.35.
        /// </summary>
        private float _damage;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);

            // Players read the integer itemLevel (the rounded ally percent), while beasts read the
            // float skillLevel, so a fractional beast bonus survives.
            bool humanoid = m_character != null && m_character.IsPlayer();
            _damage = Mathf.Max(0f, humanoid ? itemLevel : skillLevel) / 100f;
            // The tooltip shows the percent and the effect's current lifetime in seconds.
            m_tooltip = Abilities.Format("$quaveto_howl_tt", Mathf.RoundToInt(_damage * 100f),
                Mathf.RoundToInt(m_ttl));
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // A zero bonus leaves hits untouched rather than multiplying by 1.
            if (_damage <= 0f)
            {
                return;
            }

            // Scales every damage type of the hit, e.g. 1.35 for a 35 percent bonus.
            hitData.m_damage.Modify(1f + _damage);
        }
    }
}
