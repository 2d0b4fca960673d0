/*
 * Turns the next fully drawn bow shot into a staggering arrow whose damage is scaled by Share, and
 * handles the bow swap around that shot. Activate finds a usable bow and arrows. If another weapon
 * is in hand, it equips the bow and records what was held. Apply then scales the attack it is
 * given and remembers it in _pending. While that attack fires its projectile burst, BurstPatch
 * raises _launching and SetupPatch alters the local player's projectiles. GiveBackPatch runs on
 * each local Player.Update and re-equips the recorded weapons once the shot is over or the arming
 * has timed out.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Оглушающая стрела. Лук берётся из сумки (сначала с панели быстрого доступа, иначе самый
    // сильный) и экипируется; без лука или стрел — сообщением. Следующий выстрел с полным
    // натяжением оглушает, затем прежнее оружие возвращается в руки.
    internal sealed class StunningArrow : ArmedArrow
    {
        internal static StunningArrow Instance;
        private const float GiveBackSeconds = 5f;
        /// <summary>
        /// The attack handed to Apply; BurstPatch clears it when that exact attack fires, so only
        /// its burst is altered.
        /// </summary>
        private static Attack _pending;
        /// <summary>
        /// True only while the pending attack's FireProjectileBurst runs; the finalizer resets it
        /// even if the call throws.
        /// </summary>
        private static bool _launching;
        /// <summary>
        /// Bow equipped by Activate; GiveBack compares the current weapon against it before
        /// re-equipping _right and _left, the items held before the swap.
        /// </summary>
        private static ItemDrop.ItemData _bow;
        private static ItemDrop.ItemData _right;
        private static ItemDrop.ItemData _left;
        /// <summary>
        /// Time of the swap; together with GiveBackSeconds it limits how long the bow stays in hand
        /// without a shot.
        /// </summary>
        private static float _armedAt;
        /// <summary>
        /// Set only when Activate itself swapped the bow in; GiveBack does nothing while it is
        /// false.
        /// </summary>
        private static bool _swapped;
        private ConfigEntry<float> _damage;

        internal StunningArrow() : base("StunningArrow", "ability_stunning_arrow") { Instance = this; }

        protected override float DefaultCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 10f; } }
        protected override bool NeedsFullDraw { get { return true; } }
        protected override string English { get { return "Stunning Arrow"; } }
        protected override string Russian { get { return "Оглушающая стрела"; } }

        private float Share
        {
            // The configured share is clamped again to 0.1–10, with 1.5 before binding; for
            // example, 1.5 means the shot deals 150% of a fully drawn hit.
            get { return Mathf.Clamp(_damage != null ? _damage.Value : 1.5f, 0.1f, 10f); }
        }

        protected override void BindShot(ConfigFile config, string section, ref int order)
        {
            _damage = ConfigCategories.BindConfig(config, section, "StunningArrowDamage", 1.5f,
                "EN: Damage of the stunning arrow as a share of a fully drawn shot. RU: Урон оглушающей стрелы в долях выстрела с полным натяжением.",
                true, order++, new AcceptableValueRange<float>(0.1f, 10f));
        }

        internal string Text()
        {
            return Levels.L(
                "Takes a bow from the bag (the one on the hotbar first, else the strongest). The next fully drawn arrow deals " +
                Levels.Num(Share * 100f) + "% damage and staggers; bosses and chieftains take the damage only. Then the melee weapon is back in hand. Without a bow or arrows it does not start.",
                "Берёт лук из сумки (сначала с панели быстрого доступа, иначе самый сильный). Следующая стрела с полным натяжением наносит " +
                Levels.Num(Share * 100f) + "% урона и оглушает; боссы и вожаки получают только урон. Затем в руках снова оружие ближнего боя. Без лука или стрел не применяется.");
        }

        internal override string Numbers(Player player)
        {
            float damage;
            string error;
            // TalentNumbers.Arrow yields the fully drawn damage, or an error text that is shown
            // instead.
            if (!TalentNumbers.Arrow(player, this, out damage, out error)) return error;
            return string.Format(Levels.L("One fully drawn arrow: {0}, staggers.", "Одна стрела с полным натяжением: {0}, оглушает."),
                TalentNumbers.N(damage * Share));
        }

        private static bool IsBow(ItemDrop.ItemData item)
        {
            // A bow is a Bows-skill item of type Bow that either ignores durability or still has
            // some, so broken bows are never picked.
            return item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Bows &&
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        /// <summary>
        /// Time of the stunning shot and of the next readiness rescan; -1 means no shot yet and
        /// forces an immediate rescan.
        /// </summary>
        private static float _shotAt = -1f;
        private static float _readyAt = -1f;

        // Лук в руке, затем первый лук на панели быстрого доступа, иначе самый сильный в сумке.
        private static ItemDrop.ItemData FindBow(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return null;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (IsBow(weapon)) return weapon;
            // The hotbar is taken as the first eight slots of inventory row 0, scanned left to
            // right.
            for (int slot = 0; slot < 8; slot++)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(slot, 0);
                if (IsBow(item)) return item;
            }
            ItemDrop.ItemData best = null;
            float bestValue = -1f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsBow(item)) continue;
                float value = Abilities.CombatDamage(item.GetDamage());
                // The strict comparison keeps the first of several equally strong bows.
                if (value > bestValue) { bestValue = value; best = item; }
            }
            return best;
        }

        // Стрелы ищутся по типу боезапаса лука; лук без типа боезапаса стреляет всегда.
        private static bool HasArrows(Player player, ItemDrop.ItemData bow)
        {
            string ammo = bow?.m_shared?.m_ammoType;
            Inventory inventory = player.GetInventory();
            return string.IsNullOrEmpty(ammo) || inventory != null && inventory.GetAmmoItem(ammo, null) != null;
        }

        // Меню читает это каждый кадр, лук ищется по сумке раз в полсекунды.
        private static bool _ready = false;

        internal override bool WeaponReady(Player player, bool classWeapon)
        {
            if (Time.time >= _readyAt)
            {
                _readyAt = Time.time + 0.5f;
                ItemDrop.ItemData bow = FindBow(player);
                _ready = bow != null && HasArrows(player, bow);
            }
            return _ready;
        }

        internal override string WeaponMissing(AbilityClass c)
        {
            return Abilities.Format(FindBow(Player.m_localPlayer) == null ? "$msg_quaveto_ab_nobow" : "$msg_quaveto_ab_noarrows",
                Abilities.Localize(Name));
        }

        internal override bool Activate(Player player)
        {
            // Forces the next WeaponReady call to rescan instead of reusing a cached result.
            _readyAt = -1f;
            ItemDrop.ItemData bow = FindBow(player);
            if (bow == null || !HasArrows(player, bow))
            {
                player.Message(MessageHud.MessageType.Center, WeaponMissing(Class));
                return false;
            }
            // With the bow already in hand nothing is recorded, so GiveBack stays idle after the
            // shot.
            if (player.GetCurrentWeapon() != bow)
            {
                // Held items are captured before EquipItem replaces them; if equipping fails,
                // return happens before any state is touched.
                ItemDrop.ItemData right = player.RightItem;
                ItemDrop.ItemData left = player.LeftItem;
                if (!player.EquipItem(bow)) return false;
                _bow = bow;
                _right = right;
                _left = left;
                _swapped = true;
                _armedAt = Time.time;
                // Clears a shot time left from an earlier swap, so the give-back waits for this
                // shot or the timeout.
                _shotAt = -1f;
            }
            return base.Activate(player);
        }

        protected override void Apply(Attack attack)
        {
            // Multiplies instead of assigning, so any multiplier already on the attack is kept.
            attack.m_damageMultiplier *= Share;
            _pending = attack;
            // The shot time matters only for a swap; without one, GiveBack returns at once anyway.
            if (_swapped) _shotAt = Time.time;
        }

        // Возврат прежнего оружия после выстрела или по истечении срока; только для своей замены.
        private static void GiveBack(Player player)
        {
            if (!_swapped) return;
            // If the player has already switched away from the bow, the swap is forgotten and
            // nothing is re-equipped.
            if (player.GetCurrentWeapon() != _bow) { _swapped = false; return; }
            bool drawing = player.GetAttackDrawPercentage() > 0f;
            // Gives back half a second after the shot, or 5 s after arming with no shot, but never
            // while drawing, attacking or dodging.
            if (!(_shotAt > 0f && Time.time > _shotAt + 0.5f || Time.time > _armedAt + GiveBackSeconds) || drawing ||
                player.InAttack() || player.InDodge()) return;
            // Cleared before the inventory checks, so a weapon no longer carried is not retried
            // every frame.
            _swapped = false;
            Inventory inventory = player.GetInventory();
            if (inventory == null || _right == null || !inventory.ContainsItem(_right)) return;
            player.EquipItem(_right);
            // The left item is re-equipped only if it is still carried and equipping the right one
            // did not already equip it.
            if (_left != null && inventory.ContainsItem(_left) && !player.IsItemEquiped(_left)) player.EquipItem(_left);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class GiveBackPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update runs the check, and only while a swap is
                // outstanding.
                if (!_swapped || __instance != Player.m_localPlayer) return;
                GiveBack(__instance);
            }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class BurstPatch
        {
            private static void Prefix(Attack __instance)
            {
                // Matches the attack from Apply by reference; every other burst passes through
                // unchanged.
                if (__instance == null || __instance != _pending) return;
                _pending = null;
                _launching = true;
            }

            /// <summary>
            /// A Harmony finalizer runs after the original even when it throws, so _launching
            /// cannot stay set.
            /// </summary>
            private static void Finalizer() { _launching = false; }
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class SetupPatch
        {
            private static void Prefix(Character owner, HitData hitData)
            {
                // Only projectiles set up inside the marked burst and owned by the local player
                // are changed.
                if (!_launching || hitData == null || owner == null || owner != Player.m_localPlayer) return;
                // Raises the stagger multiplier to 100, then ORs SwordsmanTalents.StunArrowMark
                // into m_toolTier while keeping its existing bits.
                hitData.m_staggerMultiplier = 100f;
                hitData.m_toolTier = (short)(hitData.m_toolTier | SwordsmanTalents.StunArrowMark);
            }
        }
    }
}
