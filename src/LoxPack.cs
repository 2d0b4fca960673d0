/*
 * Adds a craftable pack item that, used on a tamed Lox or Moose, turns two crates built into those
 * creature prefabs into one public container carried by the beast. Bind reads the synced settings,
 * Register clones the item from the lox saddle, and a ZNetScene.Awake postfix adds a LoxPackHolder
 * to each creature prefab and builds an inactive pack object holding one real Container crate and
 * one proxy crate. At runtime Harmony patches look up the LoxPackHolder in its static Crates and
 * ByCharacter maps to handle use, interaction, hover text, window reach, crate loading and saving,
 * and to scale the beast's jog and run speed by the holder's load factor. When the beast dies, its
 * owner's client drops the load in loot crates and the pack as an item. Before Bind runs, each
 * setting reads the same default its entry would bind with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

// The Beastmaster's cargo load: the Pack Saddle, crafted at the workbench (level 2), used on a
// tamed Lox or Moose hangs two cargo crates on its sides. One crate is an ordinary container:
// with `E` anyone opens it, `Shift`+`E` takes the empty pack off.
//
// The load belongs to the beast: the weight slows it down when heavy, and when it dies the load
// falls onto the spot in cargo crates, like a destroyed cart's.
internal static class LoxPack
{
    /// <summary>
    /// Config section shared by every entry bound in Bind.
    /// </summary>
    private const string Section = "Beastmaster";
    /// <summary>
    /// Name of the cloned item prefab; TakeOff gives back an item by this name and ItemPrefab looks
    /// it up in ObjectDB.
    /// </summary>
    internal const string Prefab = "QUAVETO_LoxPack";
    /// <summary>
    /// Existing prefab the item is cloned from; Register does nothing, without logging, when it is
    /// absent.
    /// </summary>
    private const string Donor = "SaddleLox";
    private const string Token = "item_quaveto_loxpack";

    /// <summary>Serverwide key of the pack's contents; the crates share it, so one load reaches any of them.</summary>
    internal const string PackKey = "quaveto_pack";

    /// <summary>The pack's GameObject under a beast, and the name of its crates.</summary>
    internal const string PackObject = "QUAVETO_Pack";
    /// <summary>
    /// Name given to each crate GameObject; Build renames the second crate with an _R suffix.
    /// </summary>
    internal const string CrateName = "QUAVETO_PackCrate";

    /// <summary>
    /// Fallback recipe; ParseRecipe returns it whenever any entry of the configured text is bad.
    /// </summary>
    private const string DefaultRecipe = "FineWood:10, LoxPelt:4, BronzeNails:10";

    /// <summary>
    /// Config entries stay null until Bind runs; every reader below falls back to the same default
    /// the entry binds with.
    /// </summary>
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<string>? _recipe;
    private static ConfigEntry<int>? _width;
    private static ConfigEntry<int>? _height;
    private static ConfigEntry<float>? _closeDistance;
    private static ConfigEntry<float>? _slowFrom;
    private static ConfigEntry<float>? _slowFull;
    private static ConfigEntry<float>? _minSpeed;

    /// <summary>
    /// Counts as enabled before Bind has run, so a null entry never switches the feature off.
    /// </summary>
    internal static bool Enabled => _enabled == null || _enabled.Value;
    /// <summary>
    /// Clamped again here, so a value outside 4–20 still gives a usable reach; 30 reads as 20, and
    /// 8 is used before Bind.
    /// </summary>
    internal static float CloseDistance => Mathf.Clamp(_closeDistance?.Value ?? 8f, 4f, 20f);

    internal static void Bind(ConfigFile config)
    {
        // Order value passed to each entry, one higher per entry, so they follow the order they
        // are bound in.
        var order = 60;

        _enabled = ConfigCategories.BindConfig(config, Section, "LoxPack", true,
            "EN: When true, the Pack Saddle is crafted at the workbench: used on a tamed lox or moose it hangs two cargo crates on its " +
            "sides, E on a crate opens the pack (LoxPackWidth x LoxPackHeight slots, anyone may open it), Shift+E takes the empty pack off. " +
            "A heavy load slows the beast. On death the load falls in cargo crates. Applies when a world loads. The server value wins. " +
            "RU: Если true, на верстаке делается вьюк: надетый на прирученного локса или лося, он вешает ему по бокам два грузовых ящика; " +
            "E на ящике открывает вьюк (LoxPackWidth x LoxPackHeight ячеек, открыть может любой), Shift+E снимает пустой вьюк. " +
            "Тяжёлый груз замедляет зверя. При смерти груз выпадает грузовыми ящиками. Действует при загрузке мира. Решает сервер.",
            synced: true, order: order++);

        _recipe = ConfigCategories.BindConfig(config, Section, "LoxPackRecipe", DefaultRecipe,
            "EN: The Pack Saddle's recipe at the workbench: Prefab:amount, comma separated. A broken list keeps the default. Applies on restart. " +
            "RU: Рецепт вьюка на верстаке: Префаб:количество через запятую. Ошибка в списке — рецепт по умолчанию. Действует после перезапуска.",
            synced: true, order: order++);

        _width = ConfigCategories.BindConfig(config, Section, "LoxPackWidth", 6,
            "EN: Columns of the pack (the cart has 6). Applies when a world loads. RU: Столбцов во вьюке (у телеги 6). Действует при загрузке мира.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 8));
        _height = ConfigCategories.BindConfig(config, Section, "LoxPackHeight", 3,
            "EN: Rows of the pack (the cart has 3). Applies when a world loads. RU: Строк во вьюке (у телеги 3). Действует при загрузке мира.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 8));
        _closeDistance = ConfigCategories.BindConfig(config, Section, "LoxPackCloseDistance", 8f,
            "EN: The pack's window closes when you are this many meters from the crate (a chest's is 4; the beast is big and walks). " +
            "RU: Окно вьюка закрывается, когда вы дальше стольких метров от ящика (у сундука 4; зверь большой и ходит).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(4f, 20f));

        _slowFrom = ConfigCategories.BindConfig(config, Section, "LoxPackSlowFromWeight", 300f,
            "EN: Load (kg) the beast carries at full speed; above it, it slows down. RU: Груз (кг), который зверь несёт без замедления; сверх него он замедляется.",
            synced: true, order: order++,
            acceptableValues: new AcceptableValueRange<float>(0f, 5000f));
        _slowFull = ConfigCategories.BindConfig(config, Section, "LoxPackSlowFullWeight", 1500f,
            "EN: Load (kg) at which the beast is slowest (LoxPackMinSpeedPercent). RU: Груз (кг), при котором зверь медленнее всего (LoxPackMinSpeedPercent).",
            synced: true, order: order++,
            acceptableValues: new AcceptableValueRange<float>(1f, 10000f));
        _minSpeed = ConfigCategories.BindConfig(config, Section, "LoxPackMinSpeedPercent", 50f,
            "EN: Speed of a fully loaded beast, in percent of its own (walking at a stroll stays as it is). " +
            "RU: Скорость полностью нагруженного зверя в процентах от обычной (неспешный шаг не меняется).",
            synced: true, order: order++,
            acceptableValues: new AcceptableValueRange<float>(10f, 100f));

        // Adds the localisation table at the end of this class to the shared texts.
        Shared.AddTexts(Texts);
    }

    /// <summary>Speed factor (1 = normal) of a beast carrying this much.</summary>
    internal static float SpeedFor(float weight)
    {
        // Lower end of the slowdown band, never negative.
        var from = Mathf.Max(0f, _slowFrom?.Value ?? 300f);
        // Upper end kept at least 1 kg above the lower one, so the division below never hits zero;
        // from 300 and full 200 gives 301.
        var full = Mathf.Max(from + 1f, _slowFull?.Value ?? 1500f);
        // Percent turned into a factor: 50 becomes 0.5; values outside 10–100 are clamped.
        var minimum = Mathf.Clamp(_minSpeed?.Value ?? 50f, 10f, 100f) / 100f;

        // Defaults 300/1500/50 and weight 900 give (900 − 300) / 1200 = 0.5, so the factor is
        // halfway from 1 to 0.5, which is 0.75; any weight at or below 300 gives 1, and any at or
        // above 1500 gives 0.5.
        return Mathf.Lerp(1f, minimum, Mathf.Clamp01((weight - from) / (full - from)));
    }

    // ---- the item -------------------------------------------------------------------------

    private static bool _registered;
    private static GameObject? _item;

    /// <summary>
    /// Runs once: _registered is set only after ItemManager accepts the item, so an early or failed
    /// call can be repeated later.
    /// </summary>
    internal static void Register()
    {
        // Needs Jotunn's PrefabManager; a disabled feature registers nothing.
        if (_registered || PrefabManager.Instance == null || !Enabled)
            return;

        try
        {
            // Without the donor prefab the item cannot be cloned, so registration is skipped.
            if (!SummonStaff.HasPrefabs(Donor))
                return;

            // Parsed first, so a broken recipe string becomes the default list instead of an
            // error.
            var recipe = ParseRecipe(_recipe?.Value);
            // The item is made at the workbench, which must be at least level 2.
            var config = new ItemConfig
            {
                Name = "$item_quaveto_loxpack", Description = "$item_quaveto_loxpack_desc",
                CraftingStation = CraftingStations.Workbench, MinStationLevel = 2
            };

            foreach (var requirement in recipe)
            {
                var name = requirement.Item1;
                var amount = requirement.Item2;
                config.AddRequirement(name, amount);
            }

            // Clones the donor into a new prefab; the shared item data changed below belongs to
            // that clone.
            var item = new CustomItem(Prefab, Donor, config);
            var shared = item.ItemDrop?.m_itemData?.m_shared;

            // No item data means no usable item, so nothing is registered.
            if (shared == null)
                return;

            // The names are also written to the shared data, because IsPack recognises the item
            // only by m_name.
            shared.m_name = "$item_quaveto_loxpack";
            shared.m_description = "$item_quaveto_loxpack_desc";

            // The icon is optional; without it the donor's icon stays.
            var icon = Abilities.LoadIcon("item_loxpack");
            if (icon != null)
                shared.m_icons = new[] { icon };

            if (!ItemManager.Instance.AddItem(item))
            {
                // Logged and left unregistered, so a later call may try again.
                Shared.Log.LogError("QUAVETO: failed to register the Pack Saddle.");
                return;
            }

            // Cached so that ItemPrefab needs no ObjectDB lookup when the pack is dropped.
            _item = item.ItemPrefab;
            _registered = true;
            Shared.Log.LogInfo($"QUAVETO: Pack Saddle registered as {Prefab}");
        }
        catch (Exception exception)
        {
            // Any exception leaves _registered false.
            Shared.Log.LogError($"QUAVETO: Pack Saddle failed. {exception}");
        }
    }

    /// <summary>
    /// Parses "Prefab:amount" entries separated by commas, all or nothing: one bad entry replaces
    /// the whole list with the default.
    /// </summary>
    private static List<(string, int)> ParseRecipe(string? value)
    {
        // Entries keep their written order: "FineWood:10, LoxPelt:4" yields (FineWood, 10) then
        // (LoxPelt, 4).
        var result = new List<(string, int)>();

        // Null and empty text split into one empty piece, which fails the check below and falls
        // back to the default.
        foreach (var part in (value ?? string.Empty).Split(','))
        {
            var pieces = part.Split(':');

            // Rejects on the first entry with the wrong shape, a blank name, a non-numeric or
            // non-positive amount, or a prefab name PrefabManager does not know; if the default
            // itself fails, value equals DefaultRecipe, so the recursion stops and a single
            // FineWood:10 requirement is used.
            if (pieces.Length != 2 || pieces[0].Trim().Length == 0 ||
                !int.TryParse(pieces[1].Trim(), out var amount) || amount <= 0 ||
                (PrefabManager.Instance != null && PrefabManager.Instance.GetPrefab(pieces[0].Trim()) == null))
                return value != DefaultRecipe ? ParseRecipe(DefaultRecipe) : new() { ("FineWood", 10) };

            // Names are trimmed, so spaces around commas and colons are allowed.
            result.Add((pieces[0].Trim(), amount));
        }

        return result;
    }

    // ---- lookups ---------------------------------------------------------------------------

    private static bool IsPack(ItemDrop.ItemData? item) =>
        item?.m_shared != null && item.m_shared.m_name == "$item_quaveto_loxpack";

    /// <summary>
    /// Only containers registered in the holders' static Crates map count as crates.
    /// </summary>
    internal static bool IsCrate(Container? container) =>
        container != null && LoxPackHolder.Crates.ContainsKey(container);

    /// <summary>The pack-saddle item's prefab — the pack dropped when the load is dropped.</summary>
    private static GameObject? ItemPrefab()
    {
        // Falls back to ObjectDB when Register did not cache the prefab; stays null while ObjectDB
        // is not ready.
        if (_item == null && ObjectDB.instance != null)
            _item = ObjectDB.instance.GetItemPrefab(Prefab);

        return _item;
    }

    // ---- the creatures ---------------------------------------------------------------------

    // Where the crates hang on each beast, measured by hand: the crates go out on the sides of
    // the back. Other kinds get a fit derived from their capsule radius.
    private static readonly Dictionary<string, Fit> Fits = new(StringComparer.Ordinal)
    {
        ["Lox"] = new() { Side = 1.64f, Down = 0.78f, Forward = 0f, Size = 0.96f },
        ["Moose"] = new() { Side = 1.17f, Down = 0.61f, Forward = 0f, Size = 0.75f }
    };

    /// <summary>
    /// Order matters: Setup takes the saddle collider from the first kind in this list that has
    /// one.
    /// </summary>
    private static readonly string[] Kinds = { "Lox", "Moose" };
    /// <summary>
    /// Crate placement in meters for one kind, shared by reference: the console command edits these
    /// objects and Place reads them.
    /// </summary>
    internal sealed class Fit
    {
        /// <summary>From the beast's middle, to each side.</summary>
        internal float Side;

        /// <summary>The crates' centre, under the saddle point.</summary>
        internal float Down;

        /// <summary>From the saddle point along the beast.</summary>
        internal float Forward;

        /// <summary>The crate's largest dimension.</summary>
        internal float Size;

        /// <summary>
        /// Invariant culture keeps the decimal point, e.g. "side 1.64 down 0.78 forward 0.00 size
        /// 0.96".
        /// </summary>
        internal string Text =>
            string.Format(CultureInfo.InvariantCulture, "side {0:0.00} down {1:0.00} forward {2:0.00} size {3:0.00}",
                Side, Down, Forward, Size);
    }

    /// <summary>
    /// Setup of the creature prefabs: the holder on every lox and moose, and, if not built yet,
    /// the pack with its two crates, copied from prefabs already in the scene.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SetupPatch
    {
        /// <summary>
        /// Low priority runs this postfix after higher-priority postfixes on ZNetScene.Awake.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance)
        {
            if (!Enabled)
                return;

            // Errors are caught and logged, so they do not propagate out of ZNetScene.Awake.
            try
            {
                Setup(__instance);
            }
            catch (Exception exception)
            {
                Shared.Log.LogError($"QUAVETO: Pack Saddle setup failed. {exception}");
            }
        }
    }

    private static void Setup(ZNetScene scene)
    {
        // The crates' model and loot come from the scene's cargo crate. Fallbacks: the Cart's
        // destroyed loot, and the plain wooden chest's model.
        var look = scene.GetPrefab("CargoCrate");
        // The cart's container provides fallback loot here, and the window background and open
        // effects in Build.
        var cart = scene.GetPrefab("Cart")?.GetComponentInChildren<Container>(true);
        // Loot is CargoCrate when present, otherwise the cart's destroyed-loot prefab; both may be
        // missing.
        var loot = look != null ? look : cart != null ? cart.m_destroyedLootPrefab : null;
        // Model is CargoCrate again, or the wooden chest when it is missing.
        var model = look != null ? look : scene.GetPrefab("piece_chest_wood");

        Collider? saddleCollider = null;

        // Takes the first saddle collider found among the kinds; each crate later copies its layer
        // and trigger flag.
        foreach (var kind in Kinds)
        {
            var saddle = scene.GetPrefab(kind)?.GetComponent<Tameable>()?.m_saddle;
            saddleCollider = saddle != null ? saddle.GetComponentInChildren<Collider>(true) : null;

            if (saddleCollider != null)
                break;
        }

        foreach (var kind in Kinds)
        {
            var prefab = scene.GetPrefab(kind);

            // A kind missing its prefab, Character or ZNetView is skipped with a warning.
            if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<ZNetView>() == null)
            {
                Shared.Log.LogWarning($"QUAVETO: Pack Saddle: no creature {kind}.");
                continue;
            }

            // The holder is added once per prefab, even when Awake runs again.
            if (prefab.GetComponent<LoxPackHolder>() == null)
                prefab.AddComponent<LoxPackHolder>();

            // Already built: only the size follows the settings.
            var built = FindChild(prefab.transform, PackObject);

            // The prefab keeps the pack it was given, so a later scene load only resizes the
            // existing containers to the current width and height.
            if (built != null)
            {
                foreach (var existing in built.GetComponentsInChildren<Container>(true))
                {
                    existing.m_width = Mathf.Clamp(_width?.Value ?? 6, 1, 8);
                    existing.m_height = Mathf.Clamp(_height?.Value ?? 3, 1, 8);
                }

                continue;
            }

            // Build parents the pack under the prefab, so each beast spawned from it carries the
            // crates.
            Build(prefab, kind, model, loot!, cart!, saddleCollider);
        }
    }

    private static Transform? FindChild(Transform root, string name)
    {
        // Searches the whole hierarchy, inactive children included; the first exact name match
        // wins.
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
            if (child.name == name)
                return child;

        return null;
    }

    /// <summary>
    /// Where the crates sit on this beast: the bone under its saddle, or its middle spine bone
    /// when it has none, the point on its back, and the radius of its capsule.
    /// </summary>
    private static void Anchor(GameObject prefab, out Transform bone, out Vector3 back, out float radius)
    {
        var root = prefab.transform;
        var capsule = prefab.GetComponent<CapsuleCollider>();

        // Capsule centre in world space, or one meter above the root when there is no capsule.
        var centre = capsule != null ? root.TransformPoint(capsule.center) : root.position + Vector3.up;
        var scale = Mathf.Abs(root.lossyScale.y);
        // Radius scaled by the root's vertical scale; 1 m without a capsule.
        radius = capsule != null ? capsule.radius * scale : 1f;
        // Half the scaled height, never less than the radius: height 4, scale 1 and radius 1.5
        // give 2.
        var extent = capsule != null ? Mathf.Max(capsule.height * 0.5f * scale, radius) : 1f;

        // Capsule direction 1 is the Y axis: an upright capsule's top is its half height above the
        // centre, a lying one's is its radius, so back is the top of the body.
        back = centre + root.up * (capsule != null && capsule.direction == 1 ? extent : radius);

        var saddle = prefab.GetComponent<Tameable>()?.m_saddle;

        if (saddle != null && saddle.transform.parent != null)
        {
            // The crates follow the saddle's bone and sit at the saddle's point along the beast.
            bone = saddle.transform.parent;

            // back in root space keeps its height and side offset, but takes the saddle's z, so
            // the crates sit level with the saddle along the beast.
            var point = root.InverseTransformPoint(back);
            point.z = root.InverseTransformPoint(saddle.transform.position).z;
            back = root.TransformPoint(point);

            return;
        }

        // No saddle: collects every transform whose name contains "spine" in any case.
        var spine = new List<Transform>();

        foreach (var child in root.GetComponentsInChildren<Transform>(true))
            if (child.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0)
                spine.Add(child);

        // The middle of that list, e.g. index 2 of five spine bones; the root when there are none.
        bone = spine.Count > 0 ? spine[spine.Count / 2] : root;
    }

    private static Fit FitFor(string kind, float radius)
    {
        // Hand-measured kinds win over the derived fit.
        if (Fits.TryGetValue(kind, out var fit))
            return fit;

        // For radius 1: size 0.9, side 0.85 + 0.36 = 1.21, down 0.675; small radii clamp the size
        // to 0.5, large ones to 1.2.
        var size = Mathf.Clamp(radius * 0.9f, 0.5f, 1.2f);
        fit = new Fit { Side = radius * 0.85f + size * 0.4f, Down = size * 0.75f, Forward = 0f, Size = size };
        // Cached, so the kind keeps one fit and the console command can find and edit it.
        Fits[kind] = fit;

        return fit;
    }

    private static void Build(GameObject prefab, string kind, GameObject? look, GameObject loot, Container cart, Collider? saddleCollider)
    {
        Anchor(prefab, out var bone, out var back, out var radius);
        var fit = FitFor(kind, radius);

        // Built inactive, posed at the back point with the beast's rotation, then parented with
        // worldPositionStays, so that pose is kept relative to the bone.
        var pack = new GameObject(PackObject);
        pack.SetActive(false);
        pack.transform.SetPositionAndRotation(back, prefab.transform.rotation);
        pack.transform.SetParent(bone, worldPositionStays: true);

        var nview = prefab.GetComponent<ZNetView>();
        // Two crates with the same look; only the first gets a Container.
        var crate = MakeCrate(pack.transform, look, saddleCollider, prefab.layer);
        var ghost = MakeCrate(pack.transform, look, saddleCollider, prefab.layer);
        ghost.name = "QUAVETO_PackCrate_R";

        // The one real container; its size uses the same clamp as the resize in Setup.
        var container = crate.AddComponent<Container>();
        container.m_name = "$item_quaveto_loxpack";
        container.m_width = Mathf.Clamp(_width?.Value ?? 6, 1, 8);
        container.m_height = Mathf.Clamp(_height?.Value ?? 3, 1, 8);
        // Public, so anyone may open it; no guard stone check, and an empty container is not
        // destroyed.
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        container.m_autoDestroyEmpty = false;
        // The container uses the beast's ZNetView instead of one of its own, so its items are
        // stored with the beast.
        container.m_rootObjectOverride = nview;
        // What DropAll fills with items when the beast dies.
        container.m_destroyedLootPrefab = loot;

        // Cart visuals and effects are copied only when the cart was found.
        if (cart != null)
        {
            container.m_bkg = cart.m_bkg;
            container.m_openEffects = cart.m_openEffects;
        }

        // The second crate forwards to the first container, so either side opens the same load.
        ghost.AddComponent<PackProxy>().Target = container;

        // Placed after both crates exist, since Place alternates sides over all PackCrate
        // children.
        Place(pack.transform, fit);

        Shared.Log.LogInfo($"QUAVETO: Pack Saddle crates on {kind} (bone {bone.name}, {fit.Text}).");
    }

    private static GameObject MakeCrate(Transform pack, GameObject? look, Collider? saddleCollider, int layer)
    {
        var crate = new GameObject(CrateName);
        crate.transform.SetParent(pack, worldPositionStays: false);
        // Takes the saddle collider's layer when one was found, otherwise the beast's layer.
        crate.layer = saddleCollider != null ? saddleCollider.gameObject.layer : layer;

        // The crate's visual is a copy of the source's meshes; their measured local bounds are
        // what Place scales from.
        var visual = new GameObject("Visual");
        visual.transform.SetParent(crate.transform, false);

        // A unit box at the origin is kept when no mesh gets measured.
        var bounds = new Bounds(Vector3.zero, Vector3.one);
        var measured = false;

        if (look != null)
        {
            // With an LOD group only the finest level's renderers are copied.
            var lods = look.GetComponentInChildren<LODGroup>(true);
            // Null means every renderer is copied.
            HashSet<Renderer>? finest = null;

            if (lods != null && lods.GetLODs().Length > 0)
                finest = new(lods.GetLODs()[0].renderers);

            foreach (var source in look.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = source.GetComponent<MeshRenderer>();

                // Skips filters without a renderer or mesh and, with an LOD group, any renderer
                // not in level 0.
                if (renderer == null || source.sharedMesh == null || finest != null && !finest.Contains(renderer))
                    continue;

                // The mesh's transform relative to the source's root.
                var local = look.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;

                var copy = new GameObject(source.name);
                copy.transform.SetParent(visual.transform, false);
                // Position is the matrix's translation column; rotation and scale come from the
                // same matrix.
                copy.transform.localPosition = local.GetColumn(3);
                copy.transform.localRotation = local.rotation;
                copy.transform.localScale = local.lossyScale;
                copy.layer = crate.layer;

                var filter = copy.AddComponent<MeshFilter>();
                filter.sharedMesh = source.sharedMesh;

                var target = copy.AddComponent<MeshRenderer>();
                target.sharedMaterials = renderer.sharedMaterials;
                target.shadowCastingMode = renderer.shadowCastingMode;
                target.receiveShadows = renderer.receiveShadows;

                // Mesh-local bounds; their eight corners are carried into the source root's space
                // below.
                var mesh = source.sharedMesh.bounds;

                // Bits 0, 1 and 2 of corner pick the sign on x, y and z: corner 5 (binary 101) is
                // (+x, −y, +z).
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = mesh.center + Vector3.Scale(mesh.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));

                    var at = local.MultiplyPoint3x4(point);

                    // The first corner starts a zero-size box; each later corner grows it.
                    if (!measured)
                    {
                        bounds = new Bounds(at, Vector3.zero);
                        measured = true;
                    }
                    else
                    {
                        bounds.Encapsulate(at);
                    }
                }
            }
        }

        var holder = crate.AddComponent<PackCrate>();
        holder.Visual = visual.transform;
        // Centre and size of the measured box in the source root's space, or a unit box at the
        // origin when nothing was measured; Place scales from these.
        holder.BaseCenter = measured ? bounds.center : Vector3.zero;
        holder.BaseSize = measured ? bounds.size : Vector3.one;

        // Sized and centred by Place.
        holder.Box = crate.AddComponent<BoxCollider>();

        // The crate's collider copies the saddle's trigger flag.
        if (saddleCollider != null)
            holder.Box.isTrigger = saddleCollider.isTrigger;

        return crate;
    }

    /// <summary>Where the crates sit on this beast: side by side, the crate's centre at `Down` under the saddle point.</summary>
    internal static void Place(Transform pack, Fit fit)
    {
        // The first crate found goes to −Side on local x, the next to +Side, and so on
        // alternately.
        var sign = -1;

        foreach (var piece in pack.GetComponentsInChildren<PackCrate>(true))
        {
            // Scale that makes the largest base dimension equal Size: base (1.2, 0.8, 1.0) with
            // Size 0.96 gives 0.8; the floor of 0.01 keeps the division from hitting zero.
            var scale = fit.Size / Mathf.Max(0.01f, Mathf.Max(piece.BaseSize.x, piece.BaseSize.y, piece.BaseSize.z));

            piece.transform.localPosition = new Vector3(sign * fit.Side, -fit.Down, fit.Forward);
            piece.transform.localRotation = Quaternion.identity;

            piece.Visual.localScale = Vector3.one * scale;
            // Shifts the scaled mesh so its bounds' centre lands on the crate origin, where the
            // box collider is centred.
            piece.Visual.localPosition = -piece.BaseCenter * scale;

            piece.Box.center = Vector3.zero;
            // Collider matches the scaled visual: (0.96, 0.64, 0.8) in the example above.
            piece.Box.size = piece.BaseSize * scale;

            sign = -sign;
        }
    }

    // Container.Load is private.
    private static Func<Container, bool>? _loadContainer =
        Shared.BindMethod<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

    /// <summary>
    /// Delegate for Container.DropAllItems(GameObject); when it is null, DropAll drops loose items
    /// instead.
    /// </summary>
    private static Action<Container, GameObject>? _dropInto =
        Shared.BindMethod<Action<Container, GameObject>>(AccessTools.Method(typeof(Container), "DropAllItems",
            new[] { typeof(GameObject) }));

    /// <summary>
    /// Reads the container open in InventoryGui, so CloseDistancePatch can tell a crate from any
    /// other chest.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        Shared.FieldRef<InventoryGui, Container>("m_currentContainer");

    /// <summary>Shift+E on a crate: the pack comes off, empty.</summary>
    private static void TakeOff(Player player, LoxPackHolder holder)
    {
        var crate = holder.Container;

        if (crate == null)
            return;

        // Loads first, so the in-use and emptiness checks see the latest synced contents.
        _loadContainer?.Invoke(crate);

        // Someone has it open: refused.
        if (crate.IsInUse())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        // Only an empty pack comes off; the items must be taken out first.
        if (crate.GetInventory() != null && crate.GetInventory().NrOfItems() > 0)
        {
            player.Message(MessageHud.MessageType.Center,
                Abilities.Localize("$msg_quaveto_pack_notempty"));
            return;
        }

        // The item comes back only when the holder accepted the removal, so a failed take-off
        // creates no pack.
        if (!holder.SetPack(false))
            return;

        // One Pack Saddle by prefab name, stack 1, quality 1.
        player.GetInventory().AddItem(Prefab, 1, 1, 0, 0, string.Empty);
        player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_pack_off"));
    }

    /// <summary>The load line: the carried weight and the beast's speed.</summary>
    private static string LoadLine(LoxPackHolder holder) =>
        Abilities.Format("$quaveto_pack_load",
            Levels.Num(Mathf.Round(holder.Weight)), Levels.Num(Mathf.Round(holder.Speed * 100f)));

    // ---- load ---------------------------------------------------------------------------------

    // Byte-for-byte comparison of two item blobs.
    private static bool SameBytes(byte[]? first, byte[]? second)
    {
        // Same reference, including both null.
        if (first == second)
            return true;

        if (first == null || second == null || first.Length != second.Length)
            return false;

        // Compared byte by byte only once the lengths match.
        for (var index = 0; index < first.Length; index++)
            if (first[index] != second[index])
                return false;

        return true;
    }

    /// <summary>
    /// Gathering: a drop on the ground goes whole into the worn pack's crates and leaves the world.
    /// False when the pack is off, open to someone, or has no room for it.
    /// </summary>
    internal static bool Store(LoxPackHolder holder, ItemDrop drop)
    {
        // With no pack worn the crate is treated as missing.
        var crate = holder.Has ? holder.Container : null;
        var inventory = crate != null ? crate.GetInventory() : null;
        var item = drop != null ? drop.m_itemData : null;

        // Refused while the crate is open; CanAddItem is checked first, so AddItem runs only when
        // the whole item fits.
        if (inventory == null || item == null || crate.IsInUse() || !inventory.CanAddItem(item) || !inventory.AddItem(item))
            return false;

        // Removed through ZNetScene so the networked drop leaves the world once its item is in the
        // pack.
        ZNetScene.instance.Destroy(drop.gameObject);
        return true;
    }

    /// <summary>The worn pack's crates still have a free slot.</summary>
    internal static bool HasRoom(LoxPackHolder holder)
    {
        var inventory = holder.Has && holder.Container != null ? holder.Container.GetInventory() : null;
        // NrOfItems counts stacks, so this holds while one slot is free: a 6 by 3 pack has room up
        // to 17 stacks.
        return inventory != null && inventory.NrOfItems() < inventory.GetWidth() * inventory.GetHeight();
    }

    /// <summary>The death hook: the load leaves a dying pack in cargo crates.</summary>
    internal static void DropAll(Character character)
    {
        // Characters without a holder entry are ignored.
        if (character != null && LoxPackHolder.ByCharacter.TryGetValue(character, out var holder))
            DropAll(holder);
    }

    /// <summary>
    /// The crates' load falls on the beast's spot — in cargo crates, or as a plain pile if there
    /// is no loot prefab — then the empty pack drops as an item.
    /// </summary>
    private static void DropAll(LoxPackHolder holder)
    {
        try
        {
            if (!holder.Has || holder.Container == null)
                return;

            // The drop changes the beast's networked state, so ownership is claimed first.
            if (!holder.View.IsOwner())
                holder.View.ClaimOwnership();

            var crate = holder.Container;
            // Reloads the latest contents before anything is dropped.
            _loadContainer?.Invoke(crate);

            var inventory = crate.GetInventory();

            if (inventory != null && inventory.NrOfItems() > 0)
            {
                // With a loot prefab and the bound method, the stock container drop puts the load
                // into loot crates.
                if (crate.m_destroyedLootPrefab != null && _dropInto != null)
                {
                    _dropInto.Invoke(crate, crate.m_destroyedLootPrefab);
                }
                else
                {
                    // Otherwise each item drops loose half a meter above the crate, shifted
                    // randomly up to 0.3 m, iterating over a copy of the item list.
                    foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                        ItemDrop.DropItem(item, 0, crate.transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);

                    // Then the inventory is emptied, so the dropped items are not also kept in the
                    // pack.
                    inventory.RemoveAll();
                }
            }

            // The pack comes off before its item is dropped.
            holder.SetPack(false);

            var pack = ItemPrefab();

            // Dropped 1.5 m above the beast; when the prefab cannot be found only the load drops.
            if (pack != null)
                UnityEngine.Object.Instantiate(pack, holder.transform.position + Vector3.up * 1.5f, Quaternion.identity);
        }
        catch (Exception exception)
        {
            // Logged as a warning; anything dropped before the exception stays dropped.
            Shared.Log.LogWarning($"QUAVETO: the pack's load was not dropped: {exception.Message}");
        }
    }

    internal static void RegisterCommands()
    {
        // Local console command, no cheats needed; it tunes the Fit of the nearest beast's kind.
        new Terminal.ConsoleCommand("g3a3packfit", "[QUAVETO] g3a3packfit [side down forward size]: the pack crates of the nearest lox or moose (meters); no numbers: shows them",
            args =>
            {
                var player = Player.m_localPlayer;
                LoxPackHolder? nearest = null;
                var distance = float.MaxValue;

                foreach (var holder in LoxPackHolder.ByCharacter.Values)
                {
                    // Without a local player each distance is 0, so the first holder in the map
                    // stays chosen.
                    var far = player != null ? Vector3.Distance(holder.transform.position, player.transform.position) : 0f;

                    if (far < distance)
                    {
                        distance = far;
                        nearest = holder;
                    }
                }

                // No holder registered at all.
                if (nearest == null)
                    return "no lox or moose loaded";

                var kind = Plugin.GetPrefabName(nearest.gameObject);

                // Kinds without a Fit entry cannot be tuned.
                if (!Fits.TryGetValue(kind, out var fit))
                    return "no fit for " + kind;

                // args[0] is the command itself, so four numbers make five entries; fewer entries
                // only show the current fit.
                if (args.Length >= 5)
                {
                    var values = new float[4];

                    // Commas become points, so "1,2" reads as 1.2 under the invariant culture; the
                    // first bad number aborts with nothing changed.
                    for (var index = 0; index < 4; index++)
                        if (!float.TryParse(args[index + 1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]))
                            return "not a number: " + args[index + 1];

                    // Edits the shared Fit object, so later Place calls for this kind use the new
                    // values.
                    fit.Side = values[0];
                    fit.Down = values[1];
                    fit.Forward = values[2];
                    // Size is at least 0.1 m.
                    fit.Size = Mathf.Max(0.1f, values[3]);

                    // The prefab's pack is re-placed so newly spawned beasts get the new fit, then
                    // every live beast of the same kind.
                    var prefabPack = ZNetScene.instance != null ? FindChild(ZNetScene.instance.GetPrefab(kind).transform, PackObject) : null;

                    if (prefabPack != null)
                        Place(prefabPack, fit);

                    foreach (var holder in LoxPackHolder.ByCharacter.Values)
                        if (holder.Pack != null && Plugin.GetPrefabName(holder.gameObject) == kind)
                            Place(holder.Pack.transform, fit);
                }

                // Echoes the fit, new or current, to the console.
                args.Context?.AddString("QUAVETO: " + kind + " pack: " + fit.Text);

                return true;
            },
            isCheat: false, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false);
    }

    // ---- patches ---------------------------------------------------------------------------

    /// <summary>Using the pack on a tamed lox or moose puts it on the beast.</summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    private static class PutOnPatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Any other item, or a user that is not a player, goes to the stock UseItem.
            if (!IsPack(item) || user is not Player player)
                return true;

            // From here on the use counts as handled even when refused, and returning false skips
            // the stock UseItem.
            __result = true;

            var holder = __instance.GetComponent<LoxPackHolder>();
            var character = __instance.GetComponent<Character>();
            // Beast's display name, filled into the messages.
            var kind = __instance.GetHoverName();

            // A creature without a holder was not set up by Setup, so it is not a lox or moose.
            if (!Enabled || holder == null || character == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Localize("$msg_quaveto_pack_wrong"));
                return false;
            }

            if (!character.IsTamed())
            {
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Localize("$msg_quaveto_pack_tame"));
                return false;
            }

            // Summoned beasts, marked by BeastTag, are refused.
            var mark = __instance.GetComponent<BeastTag>();

            if (mark != null && mark.Summoned)
            {
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Localize("$msg_quaveto_pack_summon"));
                return false;
            }

            if (holder.Has)
            {
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Format("$msg_quaveto_pack_already", kind));
                return false;
            }

            // The item is taken only after the holder accepted the pack.
            if (!holder.SetPack(true))
                return false;

            player.GetInventory().RemoveOneItem(item);
            player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_pack_on", kind));

            return false;
        }

    }

    /// <summary>
    /// Container.Interact on a crate: without a pack it stays closed, E opens it as any chest,
    /// Shift+E takes the pack off.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class InteractPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Containers that are not crates run the stock Interact.
            if (!LoxPackHolder.Crates.TryGetValue(__instance, out var holder))
                return true;

            // With no pack worn the crates do not respond; a held key is refused too.
            if (holder == null || !holder.Has || hold)
            {
                __result = false;
                return false;
            }

            // Plain E: the stock Interact opens the container like any chest.
            if (!alt)
                return true;

            // Shift+E is handled here; only the local player's own call takes the pack off.
            __result = true;

            if (character is Player player && player == Player.m_localPlayer)
                TakeOff(player, holder);

            return false;
        }
    }

    /// <summary>What a crate shows its player: "[E] Open / [Shift+E] Remove pack / Load: x kg".</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class CrateHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!LoxPackHolder.Crates.TryGetValue(__instance, out var holder))
                return;

            if (holder == null || !holder.Has)
            {
                // No pack on the beast: no prompt.
                __result = string.Empty;
                return;
            }

            var inventory = __instance.GetInventory();
            // The empty marker follows the name as in a normal chest's prompt.
            var empty = inventory == null || inventory.NrOfItems() == 0;

            var prompt = __instance.m_name + (empty ? " ( $piece_container_empty )" : string.Empty) +
                "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open" +
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $quaveto_pack_remove";

            // Game key and text tokens are localised in one pass, then the load line is added.
            __result = Localization.instance.Localize(prompt) + "\n" + LoadLine(holder);
        }

    }

    /// <summary>The beast's own look: the carried load under its hover name.</summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class BeastHoverPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            var holder = __instance.GetComponent<LoxPackHolder>();

            // Only appended to hover text that is not empty.
            if (holder != null && holder.Has && !string.IsNullOrEmpty(__result))
                __result += "\n" + LoadLine(holder);
        }
    }

    /// <summary>
    /// The pack window's extra reach: while a crate is open the window closes at CloseDistance,
    /// every other container keeps the default.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class CloseDistancePatch
    {
        private static void Prefix(InventoryGui __instance)
        {
            // Remembers the stock distance the first time; −1 marks it as not read yet.
            if (_defaultClose < 0f)
                _defaultClose = __instance.m_autoCloseDistance;

            var container = CurrentContainer != null ? CurrentContainer(__instance) : null;

            // The distance is one field on InventoryGui, so it is set on each call: crate reach
            // while a crate is open, the remembered default otherwise.
            __instance.m_autoCloseDistance = IsCrate(container) ? CloseDistance : _defaultClose;
        }
    }
    private static float _defaultClose = -1f;

    /// <summary>
    /// A crate's Load: items identical to the last ones seen only advance the revision; any
    /// other change runs the stock Load.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Load")]
    private static class LoadPatch
    {
        private static bool Prefix(Container __instance, ref bool __result, ZNetView ___m_nview, ref uint ___m_lastRevision, bool ___m_inUse)
        {
            // Cheap count check first; containers that are not crates run the stock Load.
            if (LoxPackHolder.Crates.Count == 0 || !LoxPackHolder.Crates.TryGetValue(__instance, out var holder))
                return true;

            var zdo = ___m_nview != null ? ___m_nview.GetZDO() : null;

            // Nothing to do (no zdo, no new revision, busy): the stock Load handles it.
            if (zdo == null || zdo.DataRevision == ___m_lastRevision || ___m_inUse)
                return true;

            // The items blob stored in the ZDO, null when there is none.
            var items = zdo.GetByteArray(ZDOVars.s_items, null);

            // Compared with the bytes this crate last loaded or saved.
            if (SameBytes(items, holder.LastItems))
            {
                // The same bytes: swallow the revision.
                ___m_lastRevision = zdo.DataRevision;
                // The revision is marked as seen so the stock Load does not rebuild the inventory
                // from identical data; false reports that nothing was loaded.
                holder.LastItems = items;
                __result = false;

                return false;
            }

            // Different bytes are remembered and loaded by the stock method.
            holder.LastItems = items;
            return true;
        }
    }

    /// <summary>Saving a crate caches its own items, so the next Load does not reload them.</summary>
    [HarmonyPatch(typeof(Container), "Save")]
    private static class SavePatch
    {
        private static void Postfix(Container __instance, ZNetView ___m_nview)
        {
            // After Save the ZDO holds this crate's own bytes; caching them lets the next Load of
            // that revision take the shortcut in LoadPatch.
            if (LoxPackHolder.Crates.Count > 0 && LoxPackHolder.Crates.TryGetValue(__instance, out var holder) &&
                ___m_nview != null && ___m_nview.GetZDO() != null)
                holder.LastItems = ___m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        }
    }

    /// <summary>The beast's load, applied to its own speed factors.</summary>
    [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
    private static class JogPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Multiplies the stock factor by the holder's speed: a Speed of 0.75 makes jogging 75%
            // as fast.
            if (LoxPackHolder.ByCharacter.Count > 0 && LoxPackHolder.ByCharacter.TryGetValue(__instance, out var holder))
                __result *= holder.Speed;
        }

    }

    /// <summary>
    /// Same scaling for running; walking is not patched, so a stroll keeps its speed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    private static class RunPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (LoxPackHolder.ByCharacter.Count > 0 && LoxPackHolder.ByCharacter.TryGetValue(__instance, out var holder))
                __result *= holder.Speed;
        }
    }

    /// <summary>
    /// Character.OnDeath's prefix is the death hook: on the owner the load falls in cargo
    /// crates, while both beast and crates are still alive.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class DeathPatch
    {
        private static void Prefix(Character __instance)
        {
            // Only the owner of a valid view drops the load, so one client drops it.
            if (LoxPackHolder.ByCharacter.TryGetValue(__instance, out var holder) && holder.View != null &&
                holder.View.IsValid() && holder.View.IsOwner())
                DropAll(holder);
        }
    }

    /// <summary>
    /// Each entry is key, English text, Russian text; {0} takes the beast's hover name and the load
    /// line's {0} and {1} take kilograms and percent.
    /// </summary>
    private static readonly (string, string, string)[] Texts =
    {
        ("item_quaveto_loxpack", "Pack Saddle", "Вьюк"),
        ("item_quaveto_loxpack_desc",
            "Two cargo crates on straps. Use it on a tamed lox or moose: it carries as much as a cart, and a heavy load slows it down. Shift+E on a crate takes the empty pack off.",
            "Два грузовых ящика на ремнях. Используйте на прирученном локсе или лосе: он несёт столько же, сколько телега, а тяжёлый груз его замедляет. Shift+E на ящике снимает пустой вьюк."),

        ("msg_quaveto_pack_on", "{0} carries the pack", "{0}: вьюк надет"),
        ("msg_quaveto_pack_already", "{0} already carries a pack", "{0}: вьюк уже надет"),
        ("msg_quaveto_pack_wrong", "Only a lox or a moose carries a pack", "Вьюк носят только локс и лось"),
        ("msg_quaveto_pack_tame", "Only a tamed beast carries a pack", "Вьюк надевают только на прирученного зверя"),
        ("msg_quaveto_pack_summon", "A summoned beast carries no pack", "Призванному зверю вьюк не надеть"),

        ("msg_quaveto_pack_notempty", "Unload the pack first", "Сначала разгрузите вьюк"),
        ("msg_quaveto_pack_off", "The pack is off", "Вьюк снят"), ("quaveto_pack_remove", "Take the pack off", "Снять вьюк"),
        ("quaveto_pack_load", "Load: {0} kg, speed {1}%", "Груз: {0} кг, скорость {1}%"),
    };
}
