/*
 * Drives an ability that either recalls the tamed beasts already out or releases every beast kept
 * in the pack. Config entries bound in BindExtra feed derived values: slot count, per-rank power
 * boost, aggro range, health and damage shares, and per-prefab summon scale. Intercept recalls
 * when anything is out. Activate refuses an empty pack, builds a summon attack from the held
 * weapon, and lets AbilityRelease run BeastPack.ReleaseAll with the boost read at activation.
 * HudIcon swaps the ability icon for the trophy icon of the first beast in the pack, caching
 * lookups per prefab.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Сердце класса: копилка сущностей прирученных зверей. Приём выпускает всех
    /// зверей из копилки разом; если кто-то из них уже снаружи — отзывает их обратно.
    /// Призванные меньше своего вида (кроме видов из SummonFullSize) и сильнее с рангами.
    /// </summary>
    internal sealed class CallOfThePack : Ability
    {
        /// <summary>
        /// Set by the constructor, so it points at the most recently constructed instance.
        /// </summary>
        internal static CallOfThePack Instance;

        private ConfigEntry<int> _capacity;

        private ConfigEntry<float> _capacityPerRank;

        private ConfigEntry<float> _powerPerRank;

        private ConfigEntry<int> _gemCapacity;

        private ConfigEntry<float> _scale;

        private ConfigEntry<string> _fullSize;

        /// <summary>
        /// Prefab names that keep full size, rebuilt lazily by ScaleFor; ordinal comparison makes
        /// matching case-sensitive, so "wolf" does not match "Wolf".
        /// </summary>
        private readonly HashSet<string> _full = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Строка, из которой в последний раз разобраны виды полного размера.</summary>
        private string _fullParsedFrom;

        private ConfigEntry<float> _aggro;

        private ConfigEntry<float> _summonHealth;

        private ConfigEntry<float> _summonDamage;

        internal CallOfThePack() : base("CallOfThePack", "ability_call_of_the_pack")
        {
            Instance = this;
        }

        protected override float DefaultCost => 50f;

        protected override float DefaultCooldown => 30f;

        protected override string English => "Call of the Pack";

        protected override string Russian => "Зов стаи";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _capacity = config.BindConfig(section, "PackCapacity", 2,
                "EN: Essences the pack holds without upgrades. RU: Сколько сущностей вмещает копилка без улучшений.",
                order: order++,
                acceptableValues: new AcceptableValueRange<int>(1, 20));

            _capacityPerRank = BindPerRank(config, section, ref order, "CapacityPerRank", 1f,
                "the pack holds this many more essences.",
                "копилка вмещает на столько сущностей больше.",
                10f);

            _powerPerRank = BindPerRank(config, section, ref order, "PowerPerRank", 10f,
                "a summoned beast has this many percent more health and damage.",
                "у призванного зверя на столько процентов больше здоровья и урона.",
                100f);

            _gemCapacity = config.BindConfig(section, "GemCapacity", 1,
                "EN: Essences Gleipnir's Fetter (the class gem, in the bow or crossbow in hand) "
                + "adds to the pack. "
                + "RU: Сколько мест в копилке добавляют Путы Глейпнир (самоцвет класса, в луке или арбалете в руке).",
                order: order++,
                acceptableValues: new AcceptableValueRange<int>(0, 10));

            _scale = config.BindConfig(section, "SummonScalePercent", 50f,
                "EN: Size of a summoned beast, in percent of its kind's (its body and reach shrink "
                + "with it); the kinds in SummonFullSize keep their size. "
                + "RU: Размер призванного зверя в процентах от размера его вида (тело и досягаемость "
                + "уменьшаются вместе с ним); виды из SummonFullSize сохраняют свой размер.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(10f, 200f));

            _fullSize = config.BindConfig(section, "SummonFullSize", "Boar, Wolf",
                "EN: Kinds (prefab names, comma separated) whose summons keep their full size. "
                + "RU: Виды (префабы через запятую), чьи призванные сохраняют полный размер.",
                order: order++);

            _aggro = config.BindConfig(section, "SummonAggroRange", 30f,
                "EN: A summoned beast without a target goes for the nearest enemy within this many "
                + "meters of it, at once. "
                + "RU: Призванный зверь без цели сразу идёт на ближайшего врага не дальше "
                + "стольких метров от себя.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(5f, 100f));

            _summonHealth = config.BindConfig(section, "SummonHealthPercent", 100f,
                "EN: Health of a summoned beast (Call of the Pack) in percent of a tamed beast "
                + "of its kind with the same stars; the ranks' PowerPerRank and the amulet's "
                + "WornTamedPerLevel come on top. Set when it rises. "
                + "RU: Здоровье призванного зверя (Зов стаи) в процентах от прирученного зверя "
                + "его вида с теми же звёздами; PowerPerRank рангов и WornTamedPerLevel амулета — "
                + "сверху. Задаётся при появлении.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(1f, 1000f));

            _summonDamage = config.BindConfig(section, "SummonDamagePercent", 100f,
                "EN: Damage of a summoned beast's attacks in percent, the same way. "
                + "RU: Урон атак призванного зверя в процентах, так же.",
                order: order++,
                acceptableValues: new AcceptableValueRange<float>(1f, 1000f));
        }

        /// <summary>Доли здоровья и урона призванного от прирученного зверя того же вида.</summary>
        internal float SummonHealthShare => Mathf.Clamp(_summonHealth?.Value ?? 100f, 1f, 1000f) / 100f;

        internal float SummonDamageShare => Mathf.Clamp(_summonDamage?.Value ?? 100f, 1f, 1000f) / 100f;

        protected override void UpgradeParts(List<string> parts, int level)
        {
            // Each upgrade line shows the per-rank value times the level, e.g. 1 slot per rank at
            // level 3 reads "+3 pack slots".
            parts.Add(string.Format(Levels.L("+{0} pack slots", "+{0} мест в копилке"),
                Levels.Num((_capacityPerRank?.Value ?? 1f) * level)));
            parts.Add(string.Format(Levels.L("+{0}% summon health and damage", "+{0}% здоровья и урона призванного"),
                Levels.Num((_powerPerRank?.Value ?? 10f) * level)));
        }

        private static bool Gem()
        {
            return Gems.HoldsClassGem("Beastmaster");
        }

        /// <summary>
        /// The Max keeps a negative entry from removing slots.
        /// </summary>
        internal int GemCapacity => Mathf.Max(0, _gemCapacity?.Value ?? 1);

        /// <summary>Общее число мест (копилка + ранги + Путы Глейпнир в руке).</summary>
        internal int Capacity => Mathf.Max(1, (_capacity?.Value ?? 2)
                                              + Mathf.FloorToInt(PerRank(_capacityPerRank, 1f) + 0.001f)
                                              + (Gem() ? GemCapacity : 0));

        internal float SummonBoost => PerRank(_powerPerRank, 10f);

        internal float AggroRange => Mathf.Clamp(_aggro?.Value ?? 30f, 5f, 100f);

        /// <summary>
        /// Returns 1 for prefabs listed in SummonFullSize, otherwise the configured scale as a
        /// fraction, e.g. 50 gives 0.5.
        /// </summary>
        internal float ScaleFor(string prefab)
        {
            string list = _fullSize?.Value ?? "Boar, Wolf";

            // The set is reparsed only when the config string differs from the last one parsed;
            // string inequality compares contents, so an unchanged value skips the work.
            if (list != _fullParsedFrom)
            {
                _full.Clear();

                // "Boar, Wolf" yields "Boar" and "Wolf"; blank pieces from doubled or trailing
                // commas are dropped.
                foreach (string part in list.Split(','))
                {
                    if (part.Trim().Length > 0)
                    {
                        _full.Add(part.Trim());
                    }
                }

                _fullParsedFrom = list;
            }

            // A null prefab never matches and gets the scaled size; the scale is clamped to 10–200
            // percent.
            return prefab != null && _full.Contains(prefab)
                ? 1f
                : Mathf.Clamp(_scale?.Value ?? 50f, 10f, 200f) / 100f;
        }

        internal override bool Intercept(Player player)
        {
            // Recall runs only when AnyOut is true, so this returns true only when beasts were out
            // and recall reported success.
            return BeastPack.AnyOut(player) && BeastPack.Recall(player);
        }

        internal override bool Activate(Player player)
        {
            // Nothing to release: the player sees the empty-pack message and the ability fails.
            if (BeastPack.HomeCount(player) == 0)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bm_empty"));
                return false;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            GameObject spear = PrefabManager.Instance?.GetPrefab("bronzespear_projectile");

            // The summon reuses the held weapon's attack data and needs the spear prefab as the
            // projectile template; without either, activation fails without a message.
            if (weapon?.m_shared?.m_attack == null || spear == null)
            {
                return false;
            }

            // Анимация призыва берётся у посоха скелетов, иначе — staff_summon.
            ItemDrop.ItemData.SharedData staff = PrefabManager.Instance.GetPrefab("StaffSkeleton")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;

            string summon = staff?.m_attack != null && !string.IsNullOrEmpty(staff.m_attack.m_attackAnimation)
                ? staff.m_attack.m_attackAnimation
                : "staff_summon";

            // Копия атаки оружия с анимацией призыва; снарядов не выпускает.
            var attack = MeleeRunner.Template(weapon, summon, 1);
            // A projectile-type attack needs a prefab assigned even though zero are fired, which
            // is why the spear is required above.
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = spear;
            attack.m_projectiles = 0;
            attack.m_projectileBursts = 1;
            attack.m_consumeItem = false;
            attack.m_useCharacterFacing = false;

            // Captured now so the release callback uses the boost at activation, even if ranks
            // change before the animation fires it.
            float boost = SummonBoost;

            // If the release cannot start, no beasts leave the pack and no effect plays.
            if (!AbilityRelease.Start(player, attack, weapon, 1f,
                p => BeastPack.ReleaseAll(p, boost), false))
            {
                return false;
            }

            AbilityFx.Play(player.transform.position, player.transform.rotation, new[] { "fx_summon_skeleton" });
            return true;
        }

        /// <summary>
        /// Значки трофеев по префабу зверя; пока ObjectDB нет, промах не запоминается.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Trophies
            = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Falls back to the ability's own icon when the pack has no first prefab.
        /// </summary>
        internal override Sprite HudIcon(Player player)
        {
            string prefab = BeastPack.FirstPrefab(player);

            if (prefab == null)
            {
                return Icon;
            }

            if (!Trophies.TryGetValue(prefab, out Sprite sprite))
            {
                string trophy = BeastTaming.Find(prefab)?.Trophy;
                sprite = trophy != null
                    ? ObjectDB.instance?.GetItemPrefab(trophy)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon()
                    : null;

                // Once ObjectDB exists, a null sprite is cached too, so a beast without a trophy
                // keeps the default icon without repeated lookups.
                if (sprite != null || ObjectDB.instance != null)
                {
                    Trophies[prefab] = sprite;
                }
            }

            // Unity's overloaded null check is used here, so a destroyed sprite also falls back to
            // Icon.
            return sprite != null ? sprite : Icon;
        }
    }
}
