using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // EN: Shield Wall, the tank's own buff: resistance to physical damage, extra armor from his gear,
    // RU: Стена щитов, собственный баф танка: сопротивление физическому урону, добавочная броня от
    // cheaper blocks, at the cost of speed.
    // снаряжения, более дешёвые блоки ценой скорости.
    internal sealed class ShieldWall : BuffAbility
    {
        private ConfigEntry<float> _armor, _armorPerLevel, _slow;

        // EN: Armor of the worn helmet, chest, legs and cape. RU: Броня надетых шлема, нагрудника,
        // поножей и плаща.
        internal static float GearArmor(Player player)
        {
            float armor = 0f;
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                // A null item or shared data falls back to the enum's default value, which the
                // type checks here skip.
                var type = item?.m_shared?.m_itemType ?? default;
                if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest ||
                    type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    // Only these four slots count, so weapons, shield and amulet add nothing.
                    armor += item.GetArmor();
                }
            }
            return armor;
        }

        internal ShieldWall() : base("ShieldWall", "ability_shield_wall")
        {
        }

        // EN: The share of the gear armor the ability adds at amulet level 1; each level above the
        // first adds `ShieldWallArmorPerLevel` on top of it. RU: Доля брони снаряжения, которую умение
        // добавляет на 1-м уровне амулета; каждый уровень выше первого добавляет к ней
        // `ShieldWallArmorPerLevel`.
        private float ArmorShare(Player player)
        {
            ItemDrop.ItemData amulet;
            // An amulet quality below 1 is raised to 1; with nothing equipped it is level 1.
            int level = Abilities.Equipped(player, out amulet) != null ? Mathf.Max(1, amulet.m_quality) : 1;
            // Example: 0.5 + 0.05 × (8 − 1) = 0.85 at level 8; a negative total becomes zero.
            return Mathf.Max(0f, (_armor?.Value ?? 0.5f) + (_armorPerLevel?.Value ?? 0.05f) * (level - 1));
        }

        protected override float DefaultCost { get { return 50f; } }
        protected override float DefaultCooldown { get { return 20f; } }
        // EN: The cooldown the option shipped with; a retune only moves the value still on it.
        // RU: До значения в конфиге; настройка двигает только значение, всё ещё стоящее на нём.
        protected override float OldCooldown { get { return 25f; } }
        protected override float DefaultSeconds { get { return 10f; } }
        protected override float OldSeconds { get { return 8f; } }
        protected override float DefaultSecondsPerRank { get { return 1f; } }
        protected override string English { get { return "Shield Wall"; } }
        protected override string Russian { get { return "Стена щитов"; } }
        protected override string[] StartEffects { get { return new[] { "fx_GP_Activation", "fx_shield_start" }; } }
        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _armor = ConfigCategories.BindConfig(config, section, "ShieldWallArmorShare", 0.5f,
                "EN: Armor added as a share of the tank's gear armor (helmet, chest, legs, cape; not the amulet, auras or other effects) when " +
                "Shield Wall starts, at amulet level 1: 0.5 = half, so 80 armor of gear gives 40 more. " +
                "RU: Добавленная броня в долях брони снаряжения танка (шлем, нагрудник, поножи, плащ; без амулета, аур и других эффектов) в момент " +
                "применения, на 1-м уровне амулета: 0.5 = половина, так что 80 брони снаряжения дают ещё 40.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _armorPerLevel = ConfigCategories.BindConfig(config, section, "ShieldWallArmorPerLevel", 0.05f,
                "EN: Share added for each amulet level above the first: 0.05 makes it 55% at level 2 and 85% at level 8. " +
                "RU: Сколько доли добавляет каждый уровень амулета выше первого: 0.05 даёт 55% на 2-м уровне и 85% на 8-м.",
                true, order++, new AcceptableValueRange<float>(0f, 1f));
            _slow = ConfigCategories.BindConfig(config, section, "ShieldWallSlow", 25f,
                "EN: How much slower the tank moves while Shield Wall lasts, in percent. " +
                "RU: Насколько медленнее двигается танк, пока стоит Стена щитов, в процентах.",
                true, order++, new AcceptableValueRange<float>(0f, 90f));
        }

        // EN: Resistant to blunt, slash and pierce; armor from the gear; half the block stamina; slower.
        // RU: Сопротивление дробящему, режущему и колющему; броня от снаряжения; половина выносливости
        // на блок; медленнее.
        protected override void Configure(SE_Stats effect, Player player)
        {
            effect.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant }
            };

            float armorShare = ArmorShare(player);
            // Armor is read once, at cast time; gear changed mid-buff does not change it. 80 gear
            // armor at a share of 0.5 adds 40.
            effect.m_addArmor = Mathf.Round(GearArmor(player) * armorShare);
            // -0.5 halves the stamina each block costs.
            effect.m_blockStaminaUseModifier = -0.5f;
            // A 25% slow becomes a speed modifier of -0.25.
            effect.m_speedModifier = -(_slow?.Value ?? 25f) / 100f;
        }
    }
}
