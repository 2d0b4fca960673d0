/*
 * Adds cultivator pieces cloned from wild pickable plants, each paid for in the item the plant
 * yields. Register builds the pieces once, unless Bind found the feature replaced. Apply pushes
 * the Enabled and Cost settings onto the registered prefabs and runs again whenever either setting
 * changes. Plants that hide when picked get a hidden child speck: a Harmony postfix on
 * Pickable.SetPicked and one on Pickable.Awake show it exactly while the plant is picked, and its
 * Hoverable shows the regrowth time or the plant's name.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Cultivator plantables: raspberry and blueberry bushes, mushrooms, dandelions and thistle. Every plant is a clone of a vanilla one, picked like the wild one, and costs a set number of the item it gives. Left out when JGQoL already provides them; on by default.
    internal static class Plantables
    {
        /// <summary>
        /// Child name shared by AddRemnant, which creates the speck, and ShowRemnant, which finds
        /// it with transform.Find; both must use the same name.
        /// </summary>
        private const string RemnantName = "_QUAVETO_Remnant";

        private struct Spec
        {
            /// <summary>
            /// Prefab is the new piece's name, Source the prefab it is cloned from, and Item the
            /// item used for cost, icon and text key.
            /// </summary>
            public string Prefab, Source, Item, English, Russian;
            public bool Small;
        }

        // Small plants are moved from the item layer to the small layer.
        private static readonly Spec[] Specs =
        {
            new Spec { Prefab = "JGQoL_RaspberryBush", Source = "RaspberryBush", Item = "Raspberry", English = "Raspberry bush", Russian = "Куст малины" },
            new Spec { Prefab = "JGQoL_BlueberryBush", Source = "BlueberryBush", Item = "Blueberries", English = "Blueberry bush", Russian = "Куст черники" },
            new Spec { Prefab = "JGQoL_Mushroom", Source = "Pickable_Mushroom", Item = "Mushroom", English = "Mushroom", Russian = "Гриб", Small = true },
            new Spec { Prefab = "JGQoL_YellowMushroom", Source = "Pickable_Mushroom_yellow", Item = "MushroomYellow", English = "Yellow mushroom", Russian = "Жёлтый гриб", Small = true },
            new Spec { Prefab = "JGQoL_Dandelion", Source = "Pickable_Dandelion", Item = "Dandelion", English = "Dandelion", Russian = "Одуванчик", Small = true },
            new Spec { Prefab = "JGQoL_Thistle", Source = "Pickable_Thistle", Item = "Thistle", English = "Thistle", Russian = "Чертополох", Small = true },
        };

        /// <summary>
        /// Set in Bind from Shared.Replaced; when true, Register does nothing and no piece exists.
        /// </summary>
        private static bool _replaced;
        /// <summary>
        /// Set once by Register. It keeps Register from running twice and gates Apply and both
        /// Harmony patches.
        /// </summary>
        private static bool _registered;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _cost;

        internal static void Bind(ConfigFile config)
        {
            _replaced = Shared.Replaced("com.quadadex.jgqol", "plantable berries and mushrooms");
            _enabled = ConfigCategories.BindConfig(config, "Plantables", "Enabled", true,
                "EN: When true, the cultivator can plant raspberry and blueberry bushes, mushrooms, yellow mushrooms, dandelions and thistle. Already planted ones stay either way. " +
                "RU: Если true, культиватором можно сажать кусты малины и черники, грибы, жёлтые грибы, одуванчики и чертополох. Уже посаженные остаются в любом случае.", order: 1);
            _cost = ConfigCategories.BindConfig(config, "Plantables", "Cost", 5,
                "EN: How many of its own item one plant costs, e.g. 5 raspberries for a raspberry bush. " +
                "RU: Сколько своего предмета стоит одно растение, например 5 малины за куст малины.",
                order: 2, range: new AcceptableValueRange<int>(1, 50));
            // Re-applying on change updates the registered prefabs while the game runs.
            _enabled.SettingChanged += (_, __) => Apply();
            _cost.SettingChanged += (_, __) => Apply();
        }

        /// <summary>
        /// Bind must run first, since both _replaced and the settings used by Apply come from it.
        /// </summary>
        internal static void Register()
        {
            if (_registered || _replaced)
            {
                return;
            }
            _registered = true;
            foreach (Spec spec in Specs)
            {
                // Key built from the lowercased item, e.g. "$quaveto_plant_raspberry"; RegisterOne
                // builds the same key for the piece name.
                Shared.AddText("$quaveto_plant_" + spec.Item.ToLowerInvariant(), spec.English, spec.Russian);
                RegisterOne(spec);
            }
            Apply();
        }

        /// <summary>
        /// Needs the item prefab with an ItemDrop, for icon and cost, and the source prefab; if
        /// either is missing it logs a warning and no piece is made, so Apply later skips that
        /// spec.
        /// </summary>
        private static void RegisterOne(Spec spec)
        {
            GameObject sample = PrefabManager.Instance.GetPrefab(spec.Item);
            ItemDrop drop = sample != null ? sample.GetComponent<ItemDrop>() : null;
            if (drop == null || PrefabManager.Instance.GetPrefab(spec.Source) == null)
            {
                Shared.Log.LogWarning($"QUAVETO: cannot make {spec.Prefab}, {spec.Source} or {spec.Item} is missing.");
                return;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Prefab, spec.Source);
            if (spec.Small)
            {
                int item = LayerMask.NameToLayer("item");
                int small = LayerMask.NameToLayer("Default_small");
                // Children of the clone that are on the item layer move to Default_small; children
                // on other layers keep theirs.
                foreach (Transform piece in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (piece.gameObject.layer == item)
                    {
                        piece.gameObject.layer = small;
                    }
                }
            }
            // A plant whose shape hides when picked gets a small speck on the spot, shown only while it is picked.
            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null && pickable.m_hideWhenPicked != null)
            {
                AddRemnant(prefab);
            }
            // Reuses a Piece already on the source prefab or adds one; it can be removed and
            // placed only on ground.
            Piece made = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            made.m_canBeRemoved = true;
            made.m_groundOnly = true;
            PieceConfig config = new PieceConfig
            {
                Name = "$quaveto_plant_" + spec.Item.ToLowerInvariant(),
                PieceTable = PieceTables.Cultivator,
                Icon = drop.m_itemData.m_shared.m_icons.Length != 0 ? drop.m_itemData.m_shared.m_icons[0] : null
            };
            // The 5 here is only a starting value: Apply sets every requirement's amount to Cost
            // right after registration.
            config.AddRequirement(new RequirementConfig(spec.Item, 5, 0, false));
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
        }

        // A small cylinder in the plant's own material, hidden until the plant is picked.
        private static void AddRemnant(GameObject prefab)
        {
            // Material comes from the first renderer under the prefab, inactive ones included; the
            // speck keeps the primitive's default material if none is found.
            Renderer look = prefab.GetComponentInChildren<Renderer>(true);
            GameObject speck = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            speck.name = RemnantName;
            speck.transform.SetParent(prefab.transform, false);
            // The built-in cylinder is 2 units tall, so it becomes 0.16 tall and 0.2 wide. Lifting
            // it by 0.08 puts its base at the prefab's origin.
            speck.transform.localScale = new Vector3(0.1f, 0.08f, 0.1f);
            speck.transform.localPosition = new Vector3(0f, 0.08f, 0f);
            speck.layer = LayerMask.NameToLayer("Default_small");
            Renderer mark = speck.GetComponent<Renderer>();
            if (mark != null && look != null)
            {
                mark.sharedMaterial = look.sharedMaterial;
            }
            speck.AddComponent<Remnant>();
            // Saved inactive; only ShowRemnant turns it on.
            speck.SetActive(false);
        }

        /// <summary>
        /// Writes the current Enabled flag onto each cloned Piece and sets every requirement to
        /// Cost with no refund on removal. It does nothing before Register or Bind, and specs whose
        /// prefab or Piece is missing are skipped.
        /// </summary>
        internal static void Apply()
        {
            if (!_registered || _enabled == null)
            {
                return;
            }
            foreach (Spec spec in Specs)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(spec.Prefab);
                Piece made = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (made == null)
                {
                    continue;
                }
                made.m_enabled = _enabled.Value;
                foreach (Piece.Requirement requirement in made.m_resources)
                {
                    requirement.m_amount = _cost.Value;
                    requirement.m_recover = false;
                }
            }
        }

        /// <summary>
        /// Finds only a direct child with the remnant name, so pickables without one are left
        /// alone. It changes the active state only when it differs.
        /// </summary>
        private static void ShowRemnant(Pickable pickable, bool picked)
        {
            Transform speck = pickable.transform.Find(RemnantName);
            if (speck != null && speck.gameObject.activeSelf != picked)
            {
                speck.gameObject.SetActive(picked);
            }
        }

        /// <summary>
        /// Hover handler on the speck that forwards to the Pickable above it, so a picked plant can
        /// still be hovered.
        /// </summary>
        private sealed class Remnant : MonoBehaviour, Hoverable
        {
            private Pickable _pickable;

            private Pickable Owner
            {
                // Looks the Pickable up in the parents on first use and caches it.
                get { return _pickable != null ? _pickable : _pickable = GetComponentInParent<Pickable>(); }
            }

            public string GetHoverText()
            {
                Pickable pickable = Owner;
                if (pickable == null)
                {
                    return "";
                }
                // While HoverTimers reports time left to respawn, its text is shown; otherwise the
                // plant's localized name.
                double left = HoverTimers.RespawnLeft(pickable);
                return left > 0 ? HoverTimers.RespawnText(pickable, left) : Localization.instance.Localize(pickable.GetHoverName());
            }

            public string GetHoverName()
            {
                Pickable pickable = Owner;
                return pickable != null ? Localization.instance.Localize(pickable.GetHoverName()) : "";
            }

            public float GetHoverOffset()
            {
                return 0f;
            }
        }

        // Shows the speck while a plant is picked and hides it once it has grown back.
        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private static class PickedPatch
        {
            /// <summary>
            /// Runs for every pickable that hides when picked, not only cloned ones; ShowRemnant
            /// ignores those without a speck.
            /// </summary>
            private static void Postfix(Pickable __instance, bool picked)
            {
                if (_registered && __instance.m_hideWhenPicked != null)
                {
                    ShowRemnant(__instance, picked);
                }
            }
        }

        // On load the picked state is read from the saved object, so the speck matches it from the start.
        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static class AwakePatch
        {
            /// <summary>
            /// ___m_nview is the Pickable's private network view, injected by Harmony. The saved
            /// picked flag falls back to m_defaultPicked, and without a ZDO the speck keeps its
            /// inactive state.
            /// </summary>
            private static void Postfix(Pickable __instance, ZNetView ___m_nview)
            {
                if (_registered && __instance.m_hideWhenPicked != null && ___m_nview != null && ___m_nview.GetZDO() != null)
                {
                    ShowRemnant(__instance, ___m_nview.GetZDO().GetBool(ZDOVars.s_picked, __instance.m_defaultPicked));
                }
            }
        }
    }
}
