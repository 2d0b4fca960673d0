/*
 * Turns one cultivator placement into a row of plants, laid out alternately left and right of the
 * aimed spot along the ghost's sideways axis. Bind reads the settings. A postfix on
 * UpdatePlacementGhost keeps inert copies of the ghost as previews, tinted red where CanGrow fails
 * and hidden past what the materials pay for. The TryPlacePiece postfix stores the placed piece
 * and the ghost's pose in static fields and raises a flag. The UpdatePlacement postfix clears that
 * flag and places the remaining cells one at a time, checking growth, then materials and stamina,
 * for each cell. The row state is recorded and consumed only for the local player.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Plant in a row. The cultivator plants several things in a line across
    /// where you are looking, each cell paid for and checked separately, so a
    /// placement that runs out of materials stops where it can. A simple plant
    /// uses Count, a tree sapling uses SaplingCount.
    /// </summary>
    internal static class PlantRow
    {
        /// <summary>
        /// Set at Bind when Shared.Replaced reports that another mod covers this feature; while
        /// true, Active is false and no row is planted or previewed.
        /// </summary>
        private static bool _replaced;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _count;
        private static ConfigEntry<int> _saplingCount;
        private static ConfigEntry<KeyCode> _singleKey;
        private static ConfigEntry<float> _spacing;
        private static ConfigEntry<bool> _preview;
        private static ConfigEntry<float> _stamina;

        /// <summary>
        /// Read and written through Harmony field refs because these Player fields are private;
        /// each may be null, and the code that uses them checks for that first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            Shared.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, bool> NoCost =
            Shared.FieldRef<Player, bool>("m_noPlacementCost");
        private static readonly AccessTools.FieldRef<Player, int> PlaceRotation =
            Shared.FieldRef<Player, int>("m_placeRotation");

        /// <summary>
        /// Previews and Invalid are parallel lists: entry i is the preview for extra plant i and
        /// whether it is currently tinted red. They are filled and cleared together, so their
        /// counts always match.
        /// </summary>
        private static readonly List<GameObject> Previews = new List<GameObject>();
        private static readonly List<bool> Invalid = new List<bool>();
        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc; at most 64 colliders are examined per growth
        /// check.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Caches IsTree by prefab name, so each plant type scans its grown prefabs only once.
        /// </summary>
        private static readonly Dictionary<string, bool> Trees = new Dictionary<string, bool>();
        /// <summary>
        /// The ghost the current previews were copied from; a different ghost means the previews
        /// are stale and get rebuilt.
        /// </summary>
        private static GameObject _previewSource;
        /// <summary>
        /// Inactive parent used only while a preview is instantiated, so the copy's components do
        /// not start running before they are stripped.
        /// </summary>
        private static GameObject _holder;
        private static int _spaceMask;

        /// <summary>
        /// Handoff from PlacePatch to RowPatch: set after a successful local placement and cleared
        /// by the next UpdatePlacement postfix, which then plants the row once.
        /// </summary>
        private static bool _placed;
        private static int _placedCount;
        private static Piece _placedPiece;
        private static Vector3 _placedPosition;
        private static Quaternion _placedRotation;
        /// <summary>
        /// Player placement rotation captured before TryPlacePiece and written back after the row
        /// is planted.
        /// </summary>
        private static int _savedRotation;

        internal static void Bind(ConfigFile config)
        {
            _replaced = Shared.Replaced("com.example.qolmod", "planting in rows");
            _enabled = ConfigCategories.BindConfig<bool>(config, "PlantRow", "Enabled", true,
                "EN: When true, the cultivator plants several crops or saplings in a row across where you " +
                "aim, each paid for and checked separately. RU: Если true, культиватор сажает несколько " +
                "растений или саженцев в ряд поперёк направления взгляда, каждое оплачивается и проверяется " +
                "отдельно.",
                true, 1, null, null, null);
            _count = ConfigCategories.BindConfig<int>(config, "PlantRow", "Count", 5,
                "EN: Plants per row including the aimed one, for crops, berries, mushrooms and flowers. 1 " +
                "plants only one, as in vanilla. Tree saplings use SaplingCount. RU: Сколько растений в " +
                "ряду, включая то, куда целитесь, для посевов, ягод, грибов и цветов. 1 — одно, как в " +
                "ванили. Саженцы деревьев — SaplingCount.",
                true, 2, new AcceptableValueRange<int>(1, 9), null, null);
            _saplingCount = ConfigCategories.BindConfig<int>(config, "PlantRow", "SaplingCount", 1,
                "EN: Tree saplings per row including the aimed one (beech, pine, fir, birch, oak and the other trees). 1 " +
                "plants one at a time. RU: Сколько саженцев деревьев в ряду, включая тот, куда целитесь (бук, сосна, ель, берёза, дуб и " +
                "другие деревья). 1 — по одному.",
                true, 3, new AcceptableValueRange<int>(1, 9), null, null);
            _singleKey = ConfigCategories.BindConfig<KeyCode>(config, "PlantRow", "SingleKey", KeyCode.LeftShift,
                "EN: Hold this key while planting to plant only the aimed one. None = no key. Your own setting. " +
                "RU: Удерживайте эту клавишу при посадке, чтобы посадить только одно растение. None — без клавиши. " +
                "Личная настройка.",
                false, 4, null, null, null);
            _spacing = ConfigCategories.BindConfig<float>(config, "PlantRow", "Spacing", 1f,
                "EN: Smallest distance between plants in meters; plants that need more room to grow (saplings) are spaced wider on their own. " +
                "RU: Наименьшее расстояние между растениями в метрах; растения, которым нужно больше места (саженцы), расставляются шире сами.",
                true, 5, new AcceptableValueRange<float>(0.5f, 10f), null, null);
            _preview = ConfigCategories.BindConfig<bool>(config, "PlantRow", "ShowPreview", true,
                "EN: Shows where the other plants of the row will go. Your own setting. " +
                "RU: Показывает, куда встанут остальные растения ряда. Личная настройка.",
                false, 6, null, null, null);
            _stamina = ConfigCategories.BindConfig<float>(config, "PlantRow", "ExtraStamina", 2f,
                "EN: Stamina for each plant beyond the aimed one. 0 makes them free. " +
                "RU: Выносливость за каждое растение сверх того, куда целитесь. 0 — бесплатно.",
                true, 7, new AcceptableValueRange<float>(0f, 50f), null, null);
        }

        /// <summary>
        /// Rows are on only if at least one of the two counts is above 1; with both at 1, every
        /// plant is placed singly, as without the feature.
        /// </summary>
        private static bool Active => !_replaced && _enabled != null && _enabled.Value &&
                                      (_count.Value > 1 || _saplingCount.Value > 1);

        private static bool IsTree(Plant plant)
        {
            // The cache key is the prefab name, so clones of the same plant share one entry. A
            // plant counts as a tree when any prefab it grows into holds a TreeBase component,
            // inactive children included.
            string prefab = Utils.GetPrefabName(plant.gameObject.name);
            bool tree;
            if (!Trees.TryGetValue(prefab, out tree))
            {
                tree = false;
                if (plant.m_grownPrefabs != null)
                {
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown != null && grown.GetComponentInChildren<TreeBase>(true) != null)
                        {
                            tree = true;
                            break;
                        }
                    }
                }
                Trees[prefab] = tree;
            }
            return tree;
        }

        private static int RowCount(Plant plant)
        {
            // A null plant, or the single key being held, yields a row of one; KeyCode.None turns
            // the key check off.
            if (plant == null || (_singleKey != null && _singleKey.Value != KeyCode.None && ZInput.GetKey(_singleKey.Value, false)))
                return 1;
            return IsTree(plant) ? _saplingCount.Value : _count.Value;
        }

        /// <summary>
        /// Maps the extra-plant index to a signed cell offset that alternates sides and moves
        /// outward: index 0 gives -1, 1 gives +1, 2 gives -2, 3 gives +2, so a row of 5 fills
        /// offsets -2 to +2 around the aimed cell.
        /// </summary>
        private static int Offset(int index)
        {
            int step = index / 2 + 1;
            return index % 2 == 0 ? -step : step;
        }

        private static float Spacing(Plant plant)
        {
            // The configured spacing is a lower bound; a plant whose grow radius is 1.5 gets 3 m,
            // so neighbours do not crowd each other's growth sphere.
            return Mathf.Max(_spacing.Value, plant.m_growRadius * 2f);
        }

        private static Vector3 Position(Vector3 center, Quaternion rotation, float spacing, int index)
        {
            // Steps along the rotation's local right axis, so the row runs across the aim. The
            // ground height then replaces y, letting cells follow slopes instead of staying at the
            // ghost's height.
            Vector3 pos = center + rotation * Vector3.right * (spacing * Offset(index));
            if (ZoneSystem.instance != null)
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            return pos;
        }

        /// <summary>
        /// Whether a plant could grow at the position: cultivated ground when
        /// required, the vegetation test, biome, no-build areas, private areas
        /// and room to grow.
        /// </summary>
        private static bool CanGrow(Piece piece, Plant plant, Vector3 position)
        {
            // No heightmap under the position means the ground cannot be tested, so the cell
            // counts as unplantable.
            Heightmap hmap = Heightmap.FindHeightmap(position);
            if (hmap == null)
                return false;
            if ((piece.m_cultivatedGroundOnly || plant.m_needCultivatedGround) && !hmap.IsCultivated(position))
                return false;
            if (piece.m_vegetationGroundOnly)
            {
                Heightmap.Biome biome = hmap.GetBiome(position, 0.02f, false);
                float vegetation = hmap.GetVegetationMask(position);
                // For vegetation-only pieces the mask test is reversed in the Ash Lands: there a
                // mask above 0.1 rejects the cell, while elsewhere a mask below 0.25 rejects it.
                if (biome == Heightmap.Biome.AshLands ? vegetation > 0.1f : vegetation < 0.25f)
                    return false;
            }
            Heightmap.Biome here = Heightmap.FindBiome(position);
            // The plant's biome flags must include the biome at the cell, and when the piece names
            // a required biome that must match too.
            if ((plant.m_biome & here) == 0 || (piece.m_onlyInBiome != Heightmap.Biome.None && ((piece.m_onlyInBiome & here) == 0)))
                return false;
            if (Location.IsInsideNoBuildLocation(position) || !PrivateArea.CheckAccess(position, 0f, false, false))
                return false;
            // The mask is built on the first call and then reused; zero marks it as not yet
            // computed.
            if (_spaceMask == 0)
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            int hits = Physics.OverlapSphereNonAlloc(position, plant.m_growRadius, Hits, _spaceMask);
            for (int i = 0; i < hits; i++)
            {
                // Any overlapping collider without a Plant parent blocks the cell, as does a
                // healthy plant. Only plants whose status is something other than Healthy leave
                // room.
                Plant other = Hits[i].GetComponentInParent<Plant>();
                if (other == null || other.GetStatus() == Plant.Status.Healthy)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// How many of the extra plants the available materials cover
        /// together, keeping enough for the aimed one. All of them when the
        /// player places without cost.
        /// </summary>
        private static int Affordable(Player player, Piece piece, int count)
        {
            // The aimed plant is already counted, so at most count - 1 extras are considered.
            int extra = count - 1;
            if (NoCost != null && NoCost(player))
                return extra;
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0)
                    continue;
                int have = ChestCrafting.PlantAvailable(player, req.m_resItem.m_itemData.m_shared.m_name);
                // One unit of each requirement is reserved for the aimed plant. With 7 available
                // and 2 needed per plant, 7 / 2 - 1 = 2 extras. The smallest result over all
                // resources wins, and the final Max keeps it from going below zero.
                extra = Mathf.Min(extra, have / req.m_amount - 1);
            }
            return Mathf.Max(0, extra);
        }

        private static void HidePreviews()
        {
            foreach (GameObject preview in Previews)
            {
                if (preview != null && preview.activeSelf)
                    preview.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys every preview and empties both lists and the source, so the next BuildPreviews
        /// starts from nothing.
        /// </summary>
        private static void DestroyPreviews()
        {
            foreach (GameObject preview in Previews)
            {
                if (preview != null)
                    UnityEngine.Object.Destroy(preview);
            }
            Previews.Clear();
            Invalid.Clear();
            _previewSource = null;
        }

        private static void BuildPreviews(GameObject ghost, int count)
        {
            DestroyPreviews();
            _previewSource = ghost;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            // Starts at 1 because the ghost itself shows the aimed plant; a row of 5 gets 4
            // previews, indices 0 to 3 matching Offset.
            for (int i = 1; i < count; i++)
            {
                Previews.Add(MakePreview(ghost, ghostLayer));
                Invalid.Add(false);
            }
        }

        /// <summary>
        /// A copy of the ghost stripped of its behaviours and physics, made
        /// under an inactive holder so nothing of it starts running.
        /// </summary>
        private static GameObject MakePreview(GameObject ghost, int ghostLayer)
        {
            if (_holder == null)
            {
                _holder = new GameObject("QUAVETO_RowPreviews");
                _holder.SetActive(false);
            }
            // The copy is created under the inactive holder. Behaviours are then removed from last
            // to first, rigidbodies are removed, and colliders are turned off, so the preview
            // neither acts nor collides.
            GameObject copy = UnityEngine.Object.Instantiate(ghost, _holder.transform);
            MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(behaviours[i]);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = ghostLayer;
            copy.name = ghost.name + "_G3A3Row";
            copy.SetActive(false);
            // The copy is deactivated before it leaves the holder, so detaching it to the scene
            // root does not bring it to life.
            copy.transform.SetParent(null, false);
            return copy;
        }

        private static void MarkInvalid(int index, bool invalid)
        {
            // The material is changed only when the state flips. Without MaterialMan nothing
            // changes and Invalid keeps its old value, so a later call tries again.
            if (Invalid[index] == invalid || MaterialMan.instance == null)
                return;
            Invalid[index] = invalid;
            GameObject go = Previews[index];
            if (invalid)
            {
                MaterialMan.instance.SetValue(go, ShaderProps._Color, Color.red, false);
                MaterialMan.instance.SetValue(go, ShaderProps._EmissionColor, Color.red * 0.7f, false);
            }
            else
            {
                MaterialMan.instance.ResetValue(go, ShaderProps._Color);
                MaterialMan.instance.ResetValue(go, ShaderProps._EmissionColor);
            }
        }

        /// <summary>
        /// Places the row's previews beside the ghost, red where the plant
        /// would not grow, and hides those the materials do not cover.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class PreviewPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's ghost drives previews, and the field ref must exist to
                // read the ghost.
                if (__instance != Player.m_localPlayer || Ghost == null)
                    return;
                GameObject ghost = Ghost(__instance);
                Plant plant = ghost != null && ghost.activeSelf ? ghost.GetComponent<Plant>() : null;
                if (plant == null || !Active || !_preview.Value)
                {
                    // When the ghost changed to a non-plant or the feature is off, previews of the
                    // old ghost are destroyed; otherwise they are only hidden so they can be
                    // reused.
                    if (_previewSource != null && ghost != _previewSource)
                        DestroyPreviews();
                    HidePreviews();
                    return;
                }
                int count = RowCount(plant);
                // Rebuilds when the ghost object changes or when the row length changed, for
                // example when the single key is pressed or released.
                if (ghost != _previewSource || Previews.Count != count - 1)
                    BuildPreviews(ghost, count);

                Piece piece = ghost.GetComponent<Piece>();
                int extra = Affordable(__instance, piece, count);
                float spacing = Spacing(plant);
                Vector3 center = ghost.transform.position;
                Quaternion rotation = ghost.transform.rotation;
                for (int i = 0; i < Previews.Count; i++)
                {
                    GameObject preview = Previews[i];
                    if (preview == null)
                        continue;
                    // Previews past the affordable count are hidden rather than destroyed, so they
                    // reappear once materials are available.
                    if (i >= extra)
                    {
                        if (preview.activeSelf)
                            preview.SetActive(false);
                        continue;
                    }
                    // Uses the same Position and index as RowPatch, so each preview marks the
                    // exact cell a plant would go to.
                    Vector3 pos = Position(center, rotation, spacing, i);
                    preview.transform.SetPositionAndRotation(pos, rotation);
                    if (!preview.activeSelf)
                        preview.SetActive(true);
                    MarkInvalid(i, !CanGrow(piece, plant, pos));
                }
            }
        }

        /// <summary>
        /// Captures what was just placed and where the ghost stood, so the
        /// row can follow in the next placement update.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class PlacePatch
        {
            private static void Prefix(Player __instance)
            {
                // Runs before the original, capturing the rotation before TryPlacePiece runs;
                // RowPatch writes it back after the row.
                if (PlaceRotation != null && __instance == Player.m_localPlayer)
                    _savedRotation = PlaceRotation(__instance);
            }

            private static void Postfix(Player __instance, Piece piece, bool __result)
            {
                // Cleared on every call, so a failed or non-plant placement never leaves an older
                // row waiting.
                _placed = false;
                if (!__result || !Active || __instance != Player.m_localPlayer || piece == null ||
                    piece.GetComponent<Plant>() == null || Ghost == null)
                    return;
                GameObject ghost = Ghost(__instance);
                if (ghost == null)
                    return;
                _placed = true;
                // The row length is fixed at placement time, so releasing the single key
                // afterwards does not change it.
                _placedCount = RowCount(piece.GetComponent<Plant>());
                _placedPiece = piece;
                // The ghost's pose after placement is the row's centre and facing; RowPatch
                // recomputes each cell from it.
                _placedPosition = ghost.transform.position;
                _placedRotation = ghost.transform.rotation;
            }
        }

        /// <summary>
        /// Plants the rest of the row. Cells where the plant cannot grow are
        /// skipped; running out of materials or stamina stops the row.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class RowPatch
        {
            private static void Postfix(Player __instance)
            {
                if (!_placed || __instance != Player.m_localPlayer)
                    return;
                // Cleared before any early return, so one placement triggers the row at most once.
                _placed = false;
                Piece piece = _placedPiece;
                _placedPiece = null;
                if (piece == null)
                    return;
                Plant plant = piece.GetComponent<Plant>();
                if (plant == null)
                    return;
                bool noCost = NoCost != null && NoCost(__instance);
                // With the piece's free-build global key set, extras are neither checked for nor
                // charged resources, just as with the no-cost flag.
                bool freeBuild = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
                float spacing = Spacing(plant);
                float stamina = _stamina.Value;
                // Cells are visited in Offset order, nearest pairs first, so a row cut short by
                // materials or stamina stays grouped around the aimed plant.
                for (int i = 0; i < _placedCount - 1; i++)
                {
                    Vector3 pos = Position(_placedPosition, _placedRotation, spacing, i);
                    // A cell that cannot grow is skipped and costs nothing; the loop goes on to
                    // the next one.
                    if (!CanGrow(piece, plant, pos))
                        continue;
                    // Materials are checked before each cell rather than budgeted up front, so the
                    // row stops at the first unaffordable cell. Stamina is checked only when the
                    // configured cost is above zero.
                    if (!noCost && !freeBuild && !__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild) ||
                        stamina > 0f && !__instance.HaveStamina(stamina))
                        break;
                    // Each extra is placed, counted in the build stats, charged resources and
                    // stamina individually, the same steps a single placement gets.
                    __instance.PlacePiece(piece, pos, _placedRotation, false, false);
                    Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, false);
                    Game.instance.GetPlayerProfile().IncrementStatBuildPiecePlaced(piece.m_name, 1f, false);
                    if (!noCost && !freeBuild)
                        __instance.ConsumeResources(piece.m_resources, 0, -1, 1);
                    if (stamina > 0f)
                        __instance.UseStamina(stamina);
                }
                // Puts back the placement rotation captured in the TryPlacePiece prefix.
                if (PlaceRotation != null)
                    PlaceRotation(__instance) = _savedRotation;
            }
        }
    }
}
