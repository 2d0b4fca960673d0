/*
 * Registers a craftable bolt cloned from the carapace bolt, gives it its own recolored copy of the
 * projectile, and keeps its pierce damage and recipe availability in step with two config entries.
 * Bind must run first: it creates the entries and hooks their change events. Register builds the
 * item once through Jotunn and stores its shared data, so Apply can later rewrite the damage in
 * place. EnsureRecipe turns the recipe on or off in ObjectDB, and after a successful registration
 * every later Register call only reruns EnsureRecipe.
 */
using HarmonyLib;
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Death Bolt, the carapace bolt recolored to the teal of the celestial feathers. The stock carapace bolt is copied,
    /// so its projectile and crossbow slot carry over. Its damage is added to the crossbow's before the
    /// [Balance.Gear] tier percent, like the charred bolt.
    /// </summary>
    internal static class DeathBolt
    {
        /// <summary>
        /// The same name creates the item in Register and finds it in ObjectDB in EnsureRecipe, so
        /// the two uses must stay identical.
        /// </summary>
        internal const string Prefab = "QUAVETO_BoltValkyrie";
        /// <summary>
        /// Name of the cloned projectile, so the teal recolor lands on the clone rather than on the
        /// carapace bolt's own projectile.
        /// </summary>
        private const string ProjectilePrefab = "QUAVETO_BoltValkyrie_projectile";
        private const string Donor = "BoltCarapace";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damage;
        /// <summary>
        /// Set only after AddItem succeeds; it stops a second build and lets EnsureRecipe run at
        /// all.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Holds the shared data taken from the built item, so Apply can change the damage later
        /// without looking the prefab up again.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _shared;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "DeathBolt", "Enabled", true,
                "EN: When true, adds the Death Bolt at the black forge, level 1: 5 ashwood, 1 Yggdrasil wood, "
                    + "2 celestial feathers give 20 bolts. It looks like the carapace bolt in the teal of the feathers. "
                    + "Ballistas do not take it. The server value wins; bolts already made stay usable. "
                    + "RU: Если true, добавляет болт смерти в чёрную кузницу, уровень 1: 5 пепельной древесины, "
                    + "1 древесина Иггдрасиля, 2 небесных пера дают 20 болтов. Выглядит как панцирный болт в бирюзовом цвете "
                    + "перьев. Баллисты его не берут. Решает сервер; уже сделанные болты остаются.",
                true, 1, null, null, null);
            _damage = ConfigCategories.BindConfig(config, "DeathBolt", "Damage", 86.5f,
                "EN: Pierce damage of the bolt, added to the crossbow's, before [Balance.Gear] WeaponBasePercentByTier "
                    + "(Ashlands by AmmoTierByItem). Default 86.5: the charred arrow (82) +5.5%, like the charred bolt. "
                    + "RU: Колющий урон болта, прибавляется к урону арбалета, до процента тира [Balance.Gear] WeaponBasePercentByTier "
                    + "(Пепельные земли по AmmoTierByItem). По умолчанию 86,5: обугленная стрела (82) +5,5%, как у обугленного болта.",
                true, 2, new AcceptableValueRange<float>(1f, 500f), null, null);
            Shared.Retune(_damage, 88f);
            // Toggling Enabled only flips the recipe flag; the item stays registered, which is why
            // bolts already made keep working.
            _enabled.SettingChanged += (_, __) => EnsureRecipe();
            _damage.SettingChanged += (_, __) => Apply();
        }

        /// <summary>
        /// Null-safe before Bind, falling back to 86.5, and clamped again to the config range, so a
        /// stored 600 yields 500.
        /// </summary>
        private static float Damage => Mathf.Clamp(_damage?.Value ?? 86.5f, 1f, 500f);

        internal static void Register()
        {
            // Without Jotunn's prefab manager nothing happens, and a later call can still
            // register.
            if (PrefabManager.Instance == null) return;
            if (_registered) { EnsureRecipe(); return; }
            try
            {
                // A missing donor or ingredient prefab returns without setting _registered, so a
                // later Register call retries from scratch.
                if (!SummonStaff.HasPrefabs(Donor, "Blackwood", "YggdrasilWood", "CelestialFeather")) return;
                var config = new ItemConfig
                {
                    Name = "$item_quaveto_boltdeath",
                    Description = "$item_quaveto_boltdeath_desc",
                    CraftingStation = CraftingStations.BlackForge,
                    MinStationLevel = 1,
                    Amount = 20,
                };
                // The third argument is the per-level amount; 0 because the bolt has no upgrade
                // levels.
                config.AddRequirement("Blackwood", 5, 0);
                config.AddRequirement("YggdrasilWood", 1, 0);
                config.AddRequirement("CelestialFeather", 2, 0);

                var item = new CustomItem(Prefab, Donor, config);
                var shared = item.ItemDrop?.m_itemData?.m_shared;
                // A clone without ItemDrop data is abandoned before anything is registered.
                if (shared == null) return;
                shared.m_name = "$item_quaveto_boltdeath";
                shared.m_description = "$item_quaveto_boltdeath_desc";
                // Initial damage only; later config changes reach the item through Apply.
                shared.m_damages.m_pierce = Damage;
                _shared = shared;

                // If the donor has no projectile or cloning fails, the bolt keeps firing the
                // donor's projectile unrecolored.
                var projectile = shared.m_attack?.m_attackProjectile;
                if (projectile != null)
                {
                    var bolt = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, projectile);
                    if (bolt != null)
                    {
                        StaffIcons.RecolorModel(bolt, BoltColor, ProjectilePrefab);
                        PrefabManager.Instance.AddPrefab(bolt);
                        shared.m_attack.m_attackProjectile = bolt;
                    }
                }

                // The icon and the world model take the same recolor callback, so they match.
                StaffIcons.Apply(item.ItemDrop, BoltColor, Prefab);
                StaffIcons.RecolorModel(item.ItemPrefab, BoltColor, Prefab);
                Shared.AddTexts(Texts);

                // On failure _registered stays false and the error is logged.
                if (!ItemManager.Instance.AddItem(item))
                {
                    Shared.Log.LogError("QUAVETO: failed to register the Death Bolt.");
                    return;
                }
                // Set before EnsureRecipe, which returns at once while this is false.
                _registered = true;
                EnsureRecipe();
                Shared.Log.LogInfo("QUAVETO: Death Bolt registered as " + Prefab);
            }
            catch (Exception e)
            {
                Shared.Log.LogError("QUAVETO: Death Bolt failed. " + e);
            }
        }

        internal static void Apply()
        {
            // Before registration there is no item data to change.
            if (_shared != null)
            {
                _shared.m_damages.m_pierce = Damage;
                ArmorLevels.Apply();
            }
        }

        internal static void EnsureRecipe()
        {
            // Nothing to toggle until both registration and ObjectDB exist.
            if (!_registered || ObjectDB.instance == null) return;
            // Refreshes the damage first, so every recipe refresh also reapplies the current
            // damage value.
            Apply();
            var item = ObjectDB.instance.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>();
            // The recipe is found through the item data. Without a recipe nothing is toggled, and
            // an unbound Enabled counts as enabled.
            var recipe = item?.m_itemData != null ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
            if (recipe != null)
                recipe.m_enabled = _enabled == null || _enabled.Value;
        }

        /// <summary>
        /// Recolor callback shared by the icon, the model and the projectile; IconRecolor rewrites
        /// the float pixel array in place, first with a hue shift, then with a tint on neutral
        /// pixels.
        /// </summary>
        private static void BoltColor(float[] px, int width, int height)
        {
            IconRecolor.Shift(px, 0.02f, 0.10f, 0.53f, 1.00f, 1f, 0.2f);
            IconRecolor.TintNeutrals(px, 0.50f, 0.56f, 0.60f, 0.5f, 0.25f);
        }

        /// <summary>
        /// Key, English and Russian text; the keys are the $ tokens used for the name and
        /// description, without the $.
        /// </summary>
        private static readonly (string key, string en, string ru)[] Texts = new[]
        {
            ("item_quaveto_boltdeath", "Death Bolt", "Болт смерти"),
            ("item_quaveto_boltdeath_desc", "Fletched with the feathers of a fallen valkyrie. It flies true and strikes harder than charred bone.",
                "Оперён перьями павшей валькирии. Летит точно и бьёт сильнее обугленной кости."),
        };
    }
}
