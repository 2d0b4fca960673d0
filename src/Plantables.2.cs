/*
 * Adds cultivator pieces cloned from the game's plant prefabs through Jotunn, each paid for with
 * the plant's own item, unless JGQoL provides them. Register runs once and adds a text and a piece
 * for each Spec, then Apply pushes the Enabled and Cost settings onto the registered pieces; a
 * change to either setting reruns Apply. Clones whose Pickable hides a part when picked get a
 * hidden Remnant child. The Pickable Awake and SetPicked patches switch it on while the plant is
 * picked, so hovering it shows the respawn time from HoverTimers.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Cultivator pieces that replant the plant's own product: raspberry and blueberry bushes,
    // mushrooms, yellow mushrooms, dandelions and thistle. Each clone is a copy of its source;
    // plants that hide a part when picked get a small remnant that shows the respawn time.
    internal static class Plantables
    {
        /// <summary>
        /// Prefab names the clone, Source the prefab cloned, and Item both the cost and the icon
        /// source; Small moves clone parts off the "item" layer.
        /// </summary>
        private struct Spec
        {
            public string Prefab;
            public string Source;
            public string Item;
            public string English;
            public string Russian;
            public bool Small;
        }

        /// <summary>
        /// Item, lowercased, also forms the text key, e.g. "$quaveto_plant_raspberry".
        /// </summary>
        private static readonly Spec[] Specs =
        {
            new Spec { Prefab = "JGQoL_RaspberryBush", Source = "RaspberryBush", Item = "Raspberry",
                English = "Raspberry bush", Russian = "Куст малины" },
            new Spec { Prefab = "JGQoL_BlueberryBush", Source = "BlueberryBush", Item = "Blueberries",
                English = "Blueberry bush", Russian = "Куст черники" },
            new Spec { Prefab = "JGQoL_Mushroom", Source = "Pickable_Mushroom", Item = "Mushroom",
                English = "Mushroom", Russian = "Гриб", Small = true },
            new Spec { Prefab = "JGQoL_YellowMushroom", Source = "Pickable_Mushroom_yellow",
                Item = "MushroomYellow", English = "Yellow mushroom", Russian = "Жёлтый гриб", Small = true },
            new Spec { Prefab = "JGQoL_Dandelion", Source = "Pickable_Dandelion", Item = "Dandelion",
                English = "Dandelion", Russian = "Одуванчик", Small = true },
            new Spec { Prefab = "JGQoL_Thistle", Source = "Pickable_Thistle", Item = "Thistle",
                English = "Thistle", Russian = "Чертополох", Small = true },
        };

        private const string RemnantName = "_QUAVETO_Remnant";
        private static bool _replaced;
        /// <summary>
        /// Set once Register has started, it gates Apply and the two Pickable patches.
        /// </summary>
        private static bool _registered;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _cost;

        internal static void Bind(ConfigFile config)
        {
            // Left to JGQoL when it is installed.
            _replaced = Shared.Replaced("com.jongr.jgqol", "plantable berries and mushrooms");
            // BindConfig receives 1 and 2 as the order of the two entries.
            _enabled = ConfigCategories.BindConfig<bool>(config, "Plantables", "Enabled", true,
                "EN: When true, the cultivator can plant raspberry and blueberry bushes, mushrooms, " +
                "yellow mushrooms, dandelions and thistle. Already planted ones stay either way. " +
                "RU: Если true, культиватором можно сажать кусты малины и черники, грибы, жёлтые грибы, " +
                "одуванчики и чертополох. Уже посаженные остаются в любом случае.", true, 1);
            // Range 1–50; Apply writes it over the amount set in RegisterOne.
            _cost = ConfigCategories.BindConfig<int>(config, "Plantables", "Cost", 5,
                "EN: How many of its own item one plant costs, e.g. 5 raspberries for a raspberry bush. " +
                "RU: Сколько своего предмета стоит одно растение, например 5 малины за куст малины.", true, 2,
                new AcceptableValueRange<int>(1, 50));
            // Changes apply at once to registered pieces; before Register, Apply returns without
            // effect.
            _enabled.SettingChanged += (_, __) => Plantables.Apply();
            _cost.SettingChanged += (_, __) => Plantables.Apply();
        }

        internal static void Register()
        {
            // Register does nothing when JGQoL replaces this feature or when it has already run.
            if (_registered || _replaced)
            {
                return;
            }
            _registered = true;
            foreach (Spec spec in Specs)
            {
                Shared.AddText("$quaveto_plant_" + spec.Item.ToLowerInvariant(), spec.English, spec.Russian);
                RegisterOne(spec);
            }
            Apply();
        }

        private static void RegisterOne(Spec spec)
        {
            // The item and source prefabs must both exist. Otherwise this spec only logs a warning
            // and is skipped while the rest go on, and Apply later skips any spec without a Piece.
            GameObject source = PrefabManager.Instance.GetPrefab(spec.Item);
            ItemDrop itemDrop = source != null ? source.GetComponent<ItemDrop>() : null;
            if (source == null || itemDrop == null || PrefabManager.Instance.GetPrefab(spec.Source) == null)
            {
                Shared.Log.LogWarning("QUAVETO: cannot make " + spec.Prefab + ", " + spec.Source + " or " +
                    spec.Item + " is missing.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Prefab, spec.Source);
            // For small plants, every child on the "item" layer, inactive ones included, is moved
            // to "Default_small".
            if (spec.Small)
            {
                int from = LayerMask.NameToLayer("item");
                int to = LayerMask.NameToLayer("Default_small");
                foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (child.gameObject.layer == from)
                    {
                        child.gameObject.layer = to;
                    }
                }
            }
            Pickable clonePickable = prefab.GetComponent<Pickable>();
            // Only clones that hide a part when picked get a remnant, since only they change shape
            // when picked.
            if (clonePickable != null && clonePickable.m_hideWhenPicked != null)
            {
                AddRemnant(prefab);
            }
            // The source's Piece is reused if present; the clone is made removable and placeable
            // on the ground only.
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_canBeRemoved = true;
            piece.m_groundOnly = true;
            PieceConfig config = new PieceConfig
            {
                Name = "$quaveto_plant_" + spec.Item.ToLowerInvariant(),
                PieceTable = PieceTables.Cultivator,
                Icon = itemDrop.m_itemData.m_shared.m_icons.Length > 0 ? itemDrop.m_itemData.m_shared.m_icons[0] : null,
            };
            // The amount 5 here is provisional: Register calls Apply next, which sets every
            // requirement to Cost.
            config.AddRequirement(new RequirementConfig(spec.Item, 5, 0, false));
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
        }

        // A small hidden cylinder inside the plant; while the plant is picked it shows the
        // respawn time on hover.
        private static void AddRemnant(GameObject prefab)
        {
            // The first renderer, inactive ones included, lends its material so the remnant
            // matches the plant.
            Renderer source = prefab.GetComponentInChildren<Renderer>(true);
            GameObject remnant = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            remnant.name = RemnantName;
            remnant.transform.SetParent(prefab.transform, false);
            // Unity's cylinder is 2 units tall and 1 wide, so this gives a 0.16 tall, 0.1 wide
            // stub whose base sits at the plant's pivot once raised by 0.08.
            remnant.transform.localScale = new Vector3(0.1f, 0.08f, 0.1f);
            remnant.transform.localPosition = new Vector3(0f, 0.08f, 0f);
            remnant.layer = LayerMask.NameToLayer("Default_small");
            Renderer mine = remnant.GetComponent<Renderer>();
            if (mine != null && source != null)
            {
                mine.sharedMaterial = source.sharedMaterial;
            }
            // CreatePrimitive also gives the cylinder its own collider.
            remnant.AddComponent<Remnant>();
            // Starts hidden; ShowRemnant turns it on only while the plant is picked.
            remnant.SetActive(false);
        }

        // ------------------------------------------------------------------
        // The respawn timer of a picked plant.
        // ------------------------------------------------------------------

        private sealed class Remnant : MonoBehaviour, Hoverable
        {
            private Pickable _pickable;

            /// <summary>
            /// The parent Pickable is looked up on first use and then cached.
            /// </summary>
            private Pickable Owner => _pickable != null ? _pickable : (_pickable = GetComponentInParent<Pickable>());

            public string GetHoverText()
            {
                Pickable pickable = Owner;
                if (pickable == null)
                {
                    return "";
                }
                // With respawn time left the timer text is shown; otherwise it shows the plant's
                // localized name.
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

        /// <summary>
        /// Find looks only at direct children, so plants without a remnant are unaffected, and
        /// SetActive runs only when the state actually changes.
        /// </summary>
        private static void ShowRemnant(Pickable pickable, bool picked)
        {
            Transform remnant = pickable.transform.Find(RemnantName);
            if (remnant != null && remnant.gameObject.activeSelf != picked)
            {
                remnant.gameObject.SetActive(picked);
            }
        }

        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private static class PickedPatch
        {
            /// <summary>
            /// Keeps the remnant in step with each pick and regrow.
            /// </summary>
            private static void Postfix(Pickable __instance, bool picked)
            {
                if (_registered && __instance.m_hideWhenPicked != null)
                {
                    ShowRemnant(__instance, picked);
                }
            }
        }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static class AwakePatch
        {
            /// <summary>
            /// On load the remnant follows the stored picked flag from the ZDO, defaulting to
            /// m_defaultPicked; ___m_nview is the Pickable's private view injected by Harmony.
            /// </summary>
            private static void Postfix(Pickable __instance, ZNetView ___m_nview)
            {
                if (_registered && __instance.m_hideWhenPicked != null && ___m_nview != null && ___m_nview.GetZDO() != null)
                {
                    ShowRemnant(__instance, ___m_nview.GetZDO().GetBool(ZDOVars.s_picked, __instance.m_defaultPicked));
                }
            }
        }

        /// <summary>
        /// Writes the current settings onto every registered piece: m_enabled from Enabled, and
        /// each requirement's amount from Cost.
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
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }
                piece.m_enabled = _enabled.Value;
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    req.m_amount = _cost.Value;
                    // With recover off, removing a planted piece returns none of its cost.
                    req.m_recover = false;
                }
            }
        }
    }
}
