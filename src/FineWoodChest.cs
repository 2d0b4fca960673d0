/*
 * Adds a 5 by 3 chest that the hammer can build at the workbench. It is a clone of the reinforced
 * chest that takes the wooden chest's sounds, wear settings and place effect, with its texture and
 * icon recolored to fine wood. Register does all of this once, after Bind. Recolor picks one
 * material on the clone, and Make builds its replacement from recolored pixels and the wooden
 * chest's material. Apply runs at registration and on each Enabled change, and shows or hides the
 * hammer piece.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// A reinforced chest made of fine wood that the hammer can build. It has 5 x 3 = 15 slots.
/// </summary>
internal static class FineWoodChest
{
    internal const string PrefabName = "QUAVETO_FineWoodChest";
    private const string Source = "piece_chest";
    /// <summary>
    /// This is the donor of sounds, wear settings and material. When it is missing, the clone keeps
    /// the reinforced chest's own.
    /// </summary>
    private const string WoodSource = "piece_chest_wood";
    private const string Token = "$quaveto_piece_finewoodchest";

    /// <summary>
    /// 5 columns by 3 rows give the 15 slots named in the texts.
    /// </summary>
    private const int Width = 5;
    private const int Height = 3;

    private static ConfigEntry<bool> _enabled = null!;
    private static bool _registered;

    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "FineWoodChest", "Enabled", true,
            "EN: When true, the hammer can build the finewood chest: the reinforced chest's shape in fine wood, 15 slots. Chests already built stay either way. " +
            "RU: Если true, молотом можно построить ящик из качественной древесины: форма армированного сундука из качественной древесины, 15 ячеек. Уже построенные остаются в любом случае.", order: 1);
        // Lets the setting show or hide the piece at runtime through Apply.
        _enabled.SettingChanged += (_, __) => Apply();
    }

    /// <summary>
    /// Clones the reinforced chest and widens its inventory. It takes the wooden chest's
    /// sounds and durability and recolors the model to fine wood.
    /// </summary>
    internal static void Register()
    {
        if (_registered)
        {
            return;
        }
        var craft = PrefabManager.Instance.GetPrefab(Source);
        var wood = PrefabManager.Instance.GetPrefab(WoodSource);
        // Only the reinforced chest is required here. Each later use of the wooden chest is
        // guarded on its own.
        if (craft == null || craft.GetComponent<Container>() == null || craft.GetComponent<Piece>() == null)
        {
            Shared.Log.LogWarning("QUAVETO: cannot make the finewood chest, " + Source + " is missing.");
            return;
        }
        // This is set only after the source checks pass, so a failed call can be retried.
        _registered = true;

        Shared.AddText(Token, "Finewood chest", "Ящик из качественной древесины");
        Shared.AddText("$quaveto_piece_finewoodchest_description",
            "A chest of fine wood shaped like the reinforced one, with room for fifteen stacks.",
            "Ящик из качественной древесины по образцу армированного сундука, на пятнадцать ячеек.");

        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, Source);
        var container = prefab.GetComponent<Container>();
        container.m_name = Token;
        container.m_width = Width;
        container.m_height = Height;
        // Same sounds as the wooden chests.
        Container? woodContainer = wood != null ? wood.GetComponent<Container>() : null;
        WearNTear? woodWear = wood != null ? wood.GetComponent<WearNTear>() : null;
        if (woodContainer != null)
        {
            container.m_openEffects = woodContainer.m_openEffects;
            container.m_closeEffects = woodContainer.m_closeEffects;
        }
        // The wooden chest's material, damages and effects, with at least 400 health.
        var prefabWear = prefab.GetComponent<WearNTear>();
        if (prefabWear != null && woodWear != null)
        {
            prefabWear.m_materialType = woodWear.m_materialType;
            prefabWear.m_damages = woodWear.m_damages;
            // A wooden chest with 200 health gives 400, while one with 500 gives 500.
            prefabWear.m_health = Mathf.Max(woodWear.m_health, 400f);
            prefabWear.m_hitEffect = woodWear.m_hitEffect;
            prefabWear.m_destroyedEffect = woodWear.m_destroyedEffect;
            prefabWear.m_switchEffect = woodWear.m_switchEffect;
        }
        Piece? woodPiece = wood != null ? wood.GetComponent<Piece>() : null;
        if (woodPiece != null)
        {
            prefab.GetComponent<Piece>().m_placeEffect = woodPiece.m_placeEffect;
        }
        // Recolor changes only the renderers' materials, so the copies above are unaffected.
        Recolor(prefab, wood);

        Sprite? icon = craft.GetComponent<Piece>().m_icon;
        // Recoloring the icon needs a graphics device. With none, or when Recolor returns null,
        // the reinforced chest's icon is used.
        Sprite? fineIcon = icon != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
            ? StaffIcons.Recolor(icon, IconRecolor.FineWoodIcon, PrefabName) : null;
        var piece = new PieceConfig
        {
            Name = Token,
            Description = "$quaveto_piece_finewoodchest_description",
            PieceTable = PieceTables.Hammer,
            Category = "Furniture",
            CraftingStation = CraftingStations.Workbench,
            Icon = fineIcon ?? icon
        };
        // The cost is fixed, each item recovered, with no per-level amount.
        piece.AddRequirement(new RequirementConfig("FineWood", 10, 0, true));
        piece.AddRequirement(new RequirementConfig("Wood", 10, 0, true));
        piece.AddRequirement(new RequirementConfig("Resin", 10, 0, true));

        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, piece));
        Apply();
    }

    /// <summary>
    /// Recolors the first textured Custom/Piece material on the chest to fine wood. Every
    /// renderer that uses that material gets the recolored copy.
    /// </summary>
    private static void Recolor(GameObject prefab, GameObject? wood)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return; // no graphics device, e.g. a headless server.
        }
        // The wooden chest's first textured Custom/Piece material.
        var woodRenderer = wood != null ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
        Material? woodMaterial = null;
        if (woodRenderer != null)
        {
            foreach (Material material in woodRenderer.sharedMaterials)
            {
                if (material != null && material.mainTexture != null && material.shader != null &&
                    material.shader.name == "Custom/Piece")
                {
                    woodMaterial = material;
                    break;
                }
            }
        }
        Material? source = null;
        Material? recolored = null;
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterials returns a copy of the array, so edits are written back only when a
            // slot was replaced.
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material? material = materials[i];
                if (material == null || material.shader == null || material.shader.name != "Custom/Piece" ||
                    material.mainTexture == null)
                {
                    continue;
                }
                // The first textured Custom/Piece material found is the one recolored.
                if (recolored == null && source == null)
                {
                    // Once a source is chosen, no other material is tried, even if Make returned
                    // null. In that case every renderer keeps its materials and the warning below
                    // is logged.
                    source = material;
                    recolored = Make(material, woodMaterial);
                }
                // Every slot that holds this same source material, on any renderer, gets the one
                // shared recolored copy.
                if (recolored != null && material == source)
                {
                    materials[i] = recolored;
                    changed = true;
                }
            }
            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }
        if (recolored == null)
        {
            Shared.Log.LogWarning("QUAVETO: the finewood chest keeps the reinforced chest's look.");
        }
    }

    /// <summary>
    /// Reads the source's main texture into a float array, recolors it with
    /// IconRecolor.FineWoodModel and turns it into a new texture on a new material. Returns null
    /// when the texture cannot be read.
    /// </summary>
    private static Material? Make(Material metal, Material? wood)
    {
        Texture original = metal.mainTexture;
        float[]? pixels = StaffIcons.ReadTexture(original, PrefabName);
        if (pixels == null)
        {
            return null;
        }
        // The metallic map, if any, goes along to the recolor as a mask.
        Texture? mask = metal.HasProperty("_MetallicTex") ? metal.GetTexture("_MetallicTex") : null;
        // Mask sizes are passed as 0 when there is no readable mask.
        float[]? maskPixels = mask != null ? StaffIcons.ReadTexture(mask, PrefabName + "_mask") : null;
        IconRecolor.FineWoodModel(pixels, original.width, original.height, maskPixels,
            maskPixels != null && mask != null ? mask.width : 0, maskPixels != null && mask != null ? mask.height : 0);
        // MakeTexture receives the same array FineWoodModel was given, together with the original
        // texture.
        Texture2D result = StaffIcons.MakeTexture(pixels, original, PrefabName);

        // Based on the wooden chest's material, with the original normal map. Without a
        // wood material, the original one is used with its metallic look switched off.
        Material standalone;
        if (wood != null)
        {
            // The material is copied, so the wooden chest's own material stays as it is.
            standalone = new Material(wood);
            if (metal.HasProperty("_BumpMap") && standalone.HasProperty("_BumpMap"))
            {
                standalone.SetTexture("_BumpMap", metal.GetTexture("_BumpMap"));
            }
        }
        else
        {
            standalone = new Material(metal);
            if (standalone.HasProperty("_Metallic"))
            {
                standalone.SetFloat("_Metallic", 0f);
            }
            if (standalone.HasProperty("_MetallicTex"))
            {
                standalone.SetTexture("_MetallicTex", Texture2D.blackTexture);
            }
        }
        standalone.name = PrefabName + "_mat";
        // In both branches, the recolored texture becomes the main texture.
        standalone.mainTexture = result;
        return standalone;
    }

    /// <summary>
    /// Toggles m_enabled on the registered prefab's Piece, which shows or hides it in the hammer.
    /// Placed chests remain.
    /// </summary>
    internal static void Apply()
    {
        if (!_registered || _enabled == null)
        {
            return;
        }
        var piece = PrefabManager.Instance.GetPrefab(PrefabName)?.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_enabled = _enabled.Value;
        }
    }
}
