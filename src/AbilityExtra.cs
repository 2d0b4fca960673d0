/*
 * Adds three bow abilities: a one-shot pinning arrow and two timed ultimates, Odin's Storm and
 * Ullr's Eye. For the pinning arrow, Apply scales the armed attack and stores it in _pending. The
 * FireProjectileBurst prefix turns that into the _launching flag for the length of that single
 * burst. While the flag is up, the Projectile.Setup patch stamps the local player's projectiles
 * with the hold effect, and the Character.Damage patch later strips it from bosses and chieftains.
 * The two ultimates only expose a draw-speed factor and a Shape step that reshapes an attack while
 * the buff is on.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace QUAVETO
{
    // Pinning Arrow: the next fully drawn arrow deals a share of the shot and holds its target
    // in place for a while; bosses and chieftains take the damage only. Released early, the
    // arrow flies plain and the ability keeps waiting.
    internal sealed class PinningArrow : ArmedArrow
    {
        /// <summary>
        /// Set by the constructor so the static Harmony patches can read the configured hold
        /// length.
        /// </summary>
        internal static PinningArrow Instance;
        /// <summary>
        /// The attack whose damage Apply has already scaled. It stays here until the burst patch
        /// sees that same attack fire.
        /// </summary>
        private static Attack _pending;
        /// <summary>
        /// True only while the armed burst is being fired; the projectile patch reads it to know
        /// which projectiles to mark.
        /// </summary>
        private static bool _launching;

        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _hold;

        internal PinningArrow() : base("PinningArrow", "ability_pinning_arrow") { Instance = this; }

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 10f;
        protected override bool NeedsFullDraw => true;
        protected override string English => "Pinning Arrow";
        protected override string Russian => "Пригвождающая стрела";

        /// <summary>
        /// Falls back to 1.2 when the config entry is not bound yet, and clamps again to the same
        /// range the entry declares.
        /// </summary>
        private float Share => Mathf.Clamp(_damage?.Value ?? 1.2f, 0.1f, 10f);
        private float HoldSeconds => Mathf.Clamp(_hold?.Value ?? 1.5f, 0.1f, 10f);

        protected override void BindShot(ConfigFile config, string section, ref int order)
        {
            // order is passed by ref and bumped after each bind, so the two entries keep their
            // listed order in the section and later binds continue the count.
            _damage = ConfigCategories.BindConfig(config, section, "PinningArrowDamage", 1.2f,
                "EN: Damage of the pinning arrow as a share of a fully drawn shot. RU: Урон пригвождающей стрелы в долях выстрела с полным натяжением.",
                true, order++, new AcceptableValueRange<float>(0.1f, 10f));
            _hold = ConfigCategories.BindConfig(config, section, "PinningArrowHoldSeconds", 1.5f,
                "EN: Seconds the arrow holds its target in place (bosses and chieftains are not held). RU: Сколько секунд стрела держит цель на месте (боссов и вожаков не держит).",
                true, order++, new AcceptableValueRange<float>(0.1f, 10f));
        }

        internal string Text()
        {
            return Levels.L("The next fully drawn arrow deals " + Levels.Num(Share * 100f)
                    + "% damage and pins the target in place for " + Levels.Num(HoldSeconds) + " s. Bosses and chieftains take the damage only. Released early, the arrow flies plain and the shot keeps waiting.",
                    "Следующая стрела с полным натяжением наносит " + Levels.Num(Share * 100f)
                    + "% урона и пригвождает цель к месту на " + Levels.Num(HoldSeconds) + " с. Боссы и вожаки получают только урон. Отпущенная раньше стрела летит как обычная, а выстрел ждёт дальше.");
        }

        internal override string Numbers(Player player)
        {
            // When TalentNumbers.Arrow cannot produce a drawn-shot figure, the text it returns is
            // shown in place of the numbers.
            if (!TalentNumbers.Arrow(player, this, out float drawn, out string missing)) return missing;
            return string.Format(Levels.L("One fully drawn arrow: {0}, holds {1} s.",
                "Одна стрела с полным натяжением: {0}, держит {1} с."),
                TalentNumbers.N(drawn * Share), Levels.Num(HoldSeconds));
        }

        // The needle arrow's look is prepared before the shot is armed.
        internal override bool Activate(Player player)
        {
            ProjectileLooks.Prepare(ProjectileLooks.ProjectileOf("ArrowNeedle"));
            return base.Activate(player);
        }

        protected override void Apply(Attack attack)
        {
            // The share multiplies whatever multiplier the attack already has. With 1.2 the armed
            // shot hits for 120% of what it would otherwise deal.
            attack.m_damageMultiplier *= Share;
            _pending = attack;
        }

        /// <summary>
        /// A stable hash, so the same id comes out on every client; it serves both as the effect to
        /// apply and as the marker the boss patch looks for.
        /// </summary>
        private static readonly int HoldHash = StringExtensionMethods.GetStableHashCode("SE_QUAVETO_Snare0");

        // The shot that will fire now is the armed one, and it is a burst; mark it and no other.
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class BurstPatch
        {
            static void Prefix(Attack __instance)
            {
                // Reference comparison: only the exact Attack object stored by Apply matches.
                if (__instance != null && __instance == _pending)
                {
                    // Clearing _pending first means a second burst from the same attack is not
                    // marked again.
                    _pending = null;
                    _launching = true;
                }
            }

            /// <summary>
            /// A Harmony finalizer runs whether the original method returns or throws, so the flag
            /// cannot stay up and mark later projectiles.
            /// </summary>
            static void Finalizer() { _launching = false; }
        }

        // Every projectile the local player spawns while the armed burst is being made carries
        // the hold: the status effect, and its length in tenths of a second as the item level.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class SetupPatch
        {
            static void Prefix(Character owner, HitData hitData)
            {
                // The owner check leaves out projectiles of other characters set up during the
                // flag. Instance must exist because HoldSeconds is read from it.
                if (_launching && hitData != null && owner != null && owner == Player.m_localPlayer && Instance != null)
                {
                    hitData.m_statusEffectHash = HoldHash;
                    // The length travels as tenths of a second in a short, clamped to 1–100. For
                    // example, 1.5 s gives 15 and 10 s gives 100; 0.1 s rounds to 1.
                    hitData.m_itemLevel = (short)Mathf.Clamp(Mathf.RoundToInt(Instance.HoldSeconds * 10f), 1, 100);
                }
            }

            // The armed arrow takes the needle arrow's look.
            static void Postfix(Projectile __instance, Character owner)
            {
                if (_launching && owner != null && owner == Player.m_localPlayer)
                {
                    ProjectileLooks.Set(__instance, ProjectileLooks.ProjectileOf("ArrowNeedle"), 1f);
                }
            }
        }

        // Bosses and chieftains take the arrow's damage but are not held.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class BossPatch
        {
            static void Prefix(Character __instance, HitData hit)
            {
                // Only hits that carry the hold hash and come from the Bows skill are considered;
                // every other hit passes through unchanged.
                if (hit == null || hit.m_statusEffectHash != HoldHash || hit.m_skill != Skills.SkillType.Bows || __instance == null)
                    return;
                // Zeroing the hash drops the status effect from the hit while its damage stays as
                // it is.
                if (Plugin.IsBoss(__instance) || Chieftains.Is(__instance))
                    hit.m_statusEffectHash = 0;
            }
        }
    }

    // Odin's Storm: an ultimate. While it lasts the bow draws faster and every shot looses a
    // fan of arrows, each a share of the shot.
    internal sealed class OdinsStorm : BuffAbility
    {
        internal static OdinsStorm Instance;

        private ConfigEntry<float> _draw;
        private ConfigEntry<int> _arrows;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _cone;

        internal OdinsStorm() : base("OdinsStorm", "ability_odins_storm") { Instance = this; }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override float DefaultSeconds => 6f;
        protected override string English => "Odin's Storm";
        protected override string Russian => "Буря Одина";

        /// <summary>
        /// Draw is a multiplier on draw speed, 1 to 4; 1 means no change.
        /// </summary>
        private float Draw => Mathf.Clamp(_draw?.Value ?? 1.5f, 1f, 4f);
        /// <summary>
        /// At least two arrows, so the shot always fans out; at most fifteen.
        /// </summary>
        private int Arrows => Mathf.Clamp(_arrows?.Value ?? 5, 2, 15);
        private float Share => Mathf.Clamp(_damage?.Value ?? 0.35f, 0.05f, 3f);

        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _draw = ConfigCategories.BindConfig(config, section, "OdinsStormDrawSpeed", 1.5f,
                "EN: How many times as fast the bow draws during the storm (the draw still plays). RU: Во сколько раз быстрее натягивается лук во время бури (натяжение остаётся).",
                true, order++, new AcceptableValueRange<float>(1f, 4f));
            _arrows = ConfigCategories.BindConfig(config, section, "OdinsStormArrows", 5,
                "EN: Arrows every shot of the storm looses; one is taken from the quiver. RU: Сколько стрел выпускает каждый выстрел бури; из колчана берётся одна.",
                true, order++, new AcceptableValueRange<int>(2, 15));
            _damage = ConfigCategories.BindConfig(config, section, "OdinsStormDamage", 0.35f,
                "EN: Damage of each arrow of the storm as a share of a shot (grown by the amulet like a prepared shot). RU: Урон каждой стрелы бури в долях выстрела (растёт с амулетом, как подготовленный выстрел).",
                true, order++, new AcceptableValueRange<float>(0.05f, 3f));
            _cone = ConfigCategories.BindConfig(config, section, "OdinsStormCone", 15f,
                "EN: Width of the storm's fan in degrees. RU: Ширина веера бури в градусах.",
                true, order++, new AcceptableValueRange<float>(0f, 120f));
        }

        /// <summary>
        /// Left empty: the effect's stats are not changed here; the storm works only through
        /// DrawSpeed and Shape.
        /// </summary>
        protected override void Configure(SE_Stats effect, Player player) { }

        internal string Text()
        {
            return Levels.L("Ultimate: " + Levels.Num(Duration) + " s, the bow draws " + Levels.Num(Draw)
                + " times as fast and every shot looses a fan of " + Arrows + " arrows, " + Levels.Num(Share * 100f) + "% damage each.",
                "Ульта: " + Levels.Num(Duration) + " с лук натягивается в " + Levels.Num(Draw)
                + " раза быстрее, каждый выстрел — веер из " + Arrows + " стрел по " + Levels.Num(Share * 100f) + "% урона.");
        }

        // The fan's own damage, for the same arrow.
        internal override string Numbers(Player player)
        {
            if (!TalentNumbers.Arrow(player, this, out float drawn, out string missing)) return missing;
            // The per-arrow figure is the drawn shot times Share, without the ability factor or
            // buff power that Shape adds.
            return string.Format(Levels.L("{0} s: every shot {1} arrows, {2} each.", "{0} с: каждый выстрел {1} стрел, каждая {2}."), Levels.Num(Duration), Arrows, TalentNumbers.N(drawn * Share));
        }

        internal static float DrawSpeed(Player player)
        {
            // Returns 1 when the ability is not created yet or its buff is off for this player, so
            // callers can always multiply by the result.
            return Instance != null && Instance.IsOn(player) ? Instance.Draw : 1f;
        }

        // Spreads the shot into the fan; each arrow is a share of the shot grown by the
        // ability factor and the buff's power.
        internal void Shape(Attack attack, Player player, ItemDrop.ItemData weapon)
        {
            // The cone is clamped to 0–120 degrees with a fallback of 15. The per-arrow multiplier
            // is Share × AbilityFactor × Power; with 0.35, a factor of 1.2 and a power of 1, that
            // comes to 0.42.
            ArrowFan.Spread(attack, Arrows, Mathf.Clamp(_cone?.Value ?? 15f, 0f, 120f), Share * Abilities.AbilityFactor(player, weapon) * Power);
        }
    }

    // Ullr's Eye: the other ultimate, the straight-shot one. The bow draws faster, and every
    // fully drawn arrow loosed while it lasts flies dead straight with added damage.
    internal sealed class UllrsEye : BuffAbility
    {
        internal static UllrsEye Instance;

        private ConfigEntry<float> _draw;
        private ConfigEntry<float> _damage;

        internal UllrsEye() : base("UllrsEye", "ability_ullrs_eye") { Instance = this; }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override float DefaultSeconds => 8f;
        protected override string English => "Ullr's Eye";
        protected override string Russian => "Око Улля";

        private float Draw => Mathf.Clamp(_draw?.Value ?? 1.25f, 1f, 4f);
        /// <summary>
        /// Bonus is added on top of the shot, so 0 leaves damage unchanged and 0.5 means +50%.
        /// </summary>
        private float Bonus => Mathf.Clamp(_damage?.Value ?? 0.5f, 0f, 10f);

        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _draw = ConfigCategories.BindConfig(config, section, "UllrsEyeDrawSpeed", 1.25f,
                "EN: How many times as fast the bow draws under Ullr's Eye (the draw still plays). RU: Во сколько раз быстрее натягивается лук под Оком Улля (натяжение остаётся).",
                true, order++, new AcceptableValueRange<float>(1f, 4f));
            _damage = ConfigCategories.BindConfig(config, section, "UllrsEyeDamage", 0.5f,
                "EN: Damage added to every fully drawn arrow, as a share of it (0.5 = +50%; grown by the amulet like a prepared shot). RU: Прибавка урона каждой стреле с полным натяжением, в её долях (0,5 — +50%; растёт с амулетом, как подготовленный выстрел).",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
        }

        protected override void Configure(SE_Stats effect, Player player) { }

        internal string Text()
        {
            // The English and Russian texts show the draw as a percentage faster, so 1.25 is shown
            // as 25%.
            return Levels.L("Ultimate: " + Levels.Num(Duration) + " s, the bow draws " + Levels.Num((Draw - 1f) * 100f)
                + "% faster; every fully drawn arrow flies dead straight, four times as fast, with +" + Levels.Num(Bonus * 100f) + "% damage.",
                "Ульта: " + Levels.Num(Duration) + " с лук натягивается на " + Levels.Num((Draw - 1f) * 100f)
                + "% быстрее; каждая стрела с полным натяжением летит идеально прямо, в 4 раза быстрее и с +" + Levels.Num(Bonus * 100f) + "% урона.");
        }

        // The straight shot's damage on the same arrow.
        internal override string Numbers(Player player)
        {
            if (!TalentNumbers.Arrow(player, this, out float drawn, out string missing)) return missing;
            // The figure is the drawn shot times (1 + Bonus); for example, 100 with a bonus of 0.5
            // shows 150.
            return string.Format(Levels.L("{0} s: every fully drawn arrow {1}.", "{0} с: каждая стрела с полным натяжением {1}."),
                Levels.Num(Duration), TalentNumbers.N(drawn * (1f + Bonus)));
        }

        internal static float DrawSpeed(Player player)
        {
            return Instance != null && Instance.IsOn(player) ? Instance.Draw : 1f;
        }

        // The damage step rides the ability factor and the buff's power unless the arrow was
        // already prepared; then the arrow is made to fly straight.
        internal void Shape(Attack attack, Player player, ItemDrop.ItemData weapon, bool prepared)
        {
            // Unprepared, with Bonus 0.5, a factor of 1.2 and a power of 1, the multiplier grows
            // by 1.5 × 1.2 = 1.8. Prepared, it grows by 1.5 only, so the factor is not applied
            // twice.
            attack.m_damageMultiplier *= (1f + Bonus) * (prepared ? 1f : Abilities.AbilityFactor(player, weapon) * Power);
            // Runs after the damage step; the straight flight is applied to the attack whether or
            // not it was prepared.
            AimedShot.MakeStraight(attack);
        }
    }
}
