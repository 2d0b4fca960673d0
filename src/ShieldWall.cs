/*
 * Shield Wall buff for the tank: when cast, it makes blunt, slash and pierce damage Resistant and
 * cuts block stamina use. It also slows movement by a set percent and adds armor worked out once
 * from the gear worn. GearArmor adds up the armor of equipped helmet, chest, legs and shoulder
 * items. ArmorShare turns the amulet's quality into the share of that sum given as extra armor.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class ShieldWall : BuffAbility
    {
        /// <summary>
        /// Only those four item types count, so weapon, shield and amulet armor are left out; a
        /// null item or missing shared data gives the enum's zero value instead of throwing.
        /// </summary>
        internal static float GearArmor(Player player)
        {
            float armor = 0f;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                ItemDrop.ItemData.ItemType type = item?.m_shared?.m_itemType ?? 0;
                if (type == ItemDrop.ItemData.ItemType.Helmet
                    || type == ItemDrop.ItemData.ItemType.Chest
                    || type == ItemDrop.ItemData.ItemType.Legs
                    || type == ItemDrop.ItemData.ItemType.Shoulder)
                    armor += item.GetArmor();
            }

            return armor;
        }

        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _armorPerLevel;
        private ConfigEntry<float> _slow;

        internal ShieldWall() : base("ShieldWall", "ability_shield_wall")
        {
        }

        // Share of the gear's armor added by Shield Wall: the base share, plus the per-level share for
        // each amulet level above the first.
        private float ArmorShare(Player player)
        {
            // No amulet counts as level 1, and a quality below 1 is raised to 1.
            int extra = 1;
            if (Abilities.Equipped(player, out ItemDrop.ItemData amulet) != null)
                extra = Mathf.Max(1, amulet.m_quality);
            // The share is never negative: at level 8 with defaults it is 0.5 + 0.05 × 7 = 0.85.
            return Mathf.Max(0f, (_armor?.Value ?? 0.5f) + (_armorPerLevel?.Value ?? 0.05f) * (extra - 1));
        }

        protected override float DefaultCost => 50f;
        protected override float DefaultCooldown => 20f;
        protected override float OldCooldown => 25f;
        protected override float DefaultSeconds => 10f;
        protected override float OldSeconds => 8f;
        protected override float DefaultSecondsPerRank => 1f;
        protected override string English => "Shield Wall";
        protected override string Russian => "Стена щитов";

        // The shield effect plays on top of the usual activation.
        protected override string[] StartEffects => new[] { "fx_GP_Activation", "fx_shield_start" };

        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _armor = ConfigCategories.BindConfig<float>(config, section, "ShieldWallArmorShare", 0.5f,
                EN + "Armor added as a share of the tank's gear armor (helmet, chest, legs, cape; not the"
                + " amulet, auras or other effects) when Shield Wall starts, at amulet level 1: 0.5 = half,"
                + " so 80 armor of gear gives 40 more."
                + RU + "Добавленная броня в долях брони снаряжения танка (шлем, нагрудник, поножи, плащ;"
                + " без амулета, аур и других эффектов) в момент применения, на 1-м уровне амулета:"
                + " 0.5 = половина, так что 80 брони снаряжения дают ещё 40.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _armorPerLevel = ConfigCategories.BindConfig<float>(config, section, "ShieldWallArmorPerLevel", 0.05f,
                EN + "Share added for each amulet level above the first: 0.05 makes it 55% at level 2 and 85%"
                + " at level 8."
                + RU + "Сколько доли добавляет каждый уровень амулета выше первого: 0.05 даёт 55% на 2-м"
                + " уровне и 85% на 8-м.",
                true, order++, new AcceptableValueRange<float>(0f, 1f));
            // Stored as a percent; Configure turns it into a negative speed modifier.
            _slow = ConfigCategories.BindConfig<float>(config, section, "ShieldWallSlow", 25f,
                EN + "How much slower the tank moves while Shield Wall lasts, in percent."
                + RU + "Насколько медленнее двигается танк, пока стоит Стена щитов, в процентах.",
                true, order++, new AcceptableValueRange<float>(0f, 90f));
        }

        protected override void Configure(SE_Stats effect, Player player)
        {
            // A fresh list on each cast replaces whatever damage mods the effect held before.
            effect.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant }
            };
            float share = ArmorShare(player);
            // Worked out once per cast and rounded: 80 gear armor at 0.5 gives 40, 75 at 0.55
            // gives 41.
            effect.m_addArmor = Mathf.Round(GearArmor(player) * share);
            // Block stamina use is halved.
            effect.m_blockStaminaUseModifier = -0.5f;
            // The default 25% becomes −0.25.
            effect.m_speedModifier = -(_slow?.Value ?? 25f) / 100f;
        }
    }
}
