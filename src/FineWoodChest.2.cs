/*
 * Adds a hammer-built chest cloned from the reinforced chest, with a 5 by 3 container. Its sounds,
 * wear behaviour, placement effect and recoloured wood look come from the plain wood chest. Bind
 * makes the on/off entry and ties it to Apply. Register builds and registers the piece once and
 * then calls Apply, which only sets the registered prefab's Piece.m_enabled. Recolor and Make run
 * only with a real graphics device: Recolor finds the reinforced chest's first textured
 * Custom/Piece material, has Make build a recoloured copy, and swaps it in wherever that material
 * appears.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUAVETO;

// The finewood chest: the reinforced chest's shape in fine wood.
internal static class FineWoodChest
{
    internal const string PrefabName = "QUAVETO_FineWoodChest";
    private const string Source = "piece_chest";
    private const string WoodSource = "piece_chest_wood";
    private const string Token = "$quaveto_piece_finewoodchest";
    /// <summary>
    /// Width × Height = 15 slots, the number the texts quote.
    /// </summary>
    private const int Width = 5;
    private const int Height = 3;

    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Set once the reinforced chest has passed its checks. It stops Register from cloning twice
    /// and keeps Apply idle before the prefab exists.
    /// </summary>
    private static bool _registered;

    internal static void Bind(ConfigFile config)
    {
        _enabled = config.BindConfig("FineWoodChest", "Enabled", true,
            "EN: When true, the hammer can build the finewood chest: the reinforced chest's shape in " +
                "fine wood, 15 slots. Chests already built stay either way. " +
            "RU: Если true, молотом можно построить ящик из качественной древесины: форма армированного " +
                "сундука из качественной древесины, 15 ячеек. Уже построенные остаются в любом случае.",
            order: 1);
        _enabled.SettingChanged += (_, _) => Apply();
    }

    internal static void Register()
    {
        if (_registered) return;
        GameObject reinforced = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Source);
        GameObject wood = Jotunn.Managers.PrefabManager.Instance.GetPrefab(WoodSource);
        // Only the reinforced chest is required. A missing wood chest leaves the clone's own
        // effects and wear, and Make falls back to the metal material.
        if (reinforced == null || reinforced.GetComponent<Container>() == null ||
            reinforced.GetComponent<Piece>() == null)
        {
            Shared.Log.LogWarning("QUAVETO: cannot make the finewood chest, piece_chest is missing.");
            return;
        }
        _registered = true;
        Shared.AddText(Token, "Finewood chest", "Ящик из качественной древесины");
        Shared.AddText(Token + "_description",
            "A chest of fine wood shaped like the reinforced one, with room for fifteen stacks.",
            "Ящик из качественной древесины по образцу армированного сундука, на пятнадцать ячеек.");

        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, Source);
        Container container = prefab.GetComponent<Container>();
        container.m_name = Token;
        container.m_width = Width;
        container.m_height = Height;
        Piece fineWood = wood != null ? wood.GetComponent<Piece>() : null;
        Container woodChest = wood != null ? wood.GetComponent<Container>() : null;
        WearNTear woodWear = wood != null ? wood.GetComponent<WearNTear>() : null;
        // The sound of opening and closing is the wood chest's, the shape alone is the reinforced's.
        if (woodChest != null)
        {
            container.m_openEffects = woodChest.m_openEffects;
            container.m_closeEffects = woodChest.m_closeEffects;
        }
        // The wood chest's wear material, damage modifiers and effects, with at least 400 health.
        WearNTear wear = prefab.GetComponent<WearNTear>();
        if (wear != null && woodWear != null)
        {
            wear.m_materialType = woodWear.m_materialType;
            wear.m_damages = woodWear.m_damages;
            // Keeps the wood chest's health unless it is below 400, e.g. 200 becomes 400 while 600
            // stays 600.
            wear.m_health = Mathf.Max(woodWear.m_health, 400f);
            wear.m_hitEffect = woodWear.m_hitEffect;
            wear.m_destroyedEffect = woodWear.m_destroyedEffect;
            wear.m_switchEffect = woodWear.m_switchEffect;
        }
        Piece fine = prefab.GetComponent<Piece>();
        if (fineWood != null) fine.m_placeEffect = fineWood.m_placeEffect;
        Recolor(prefab, wood);

        Sprite icon = reinforced.GetComponent<Piece>().m_icon;
        // No icon recolour with a Null graphics device, such as a headless server. A null result
        // from StaffIcons.Recolor falls back to the plain icon.
        Sprite texturedIcon = icon != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null
            ? StaffIcons.Recolor(icon, IconRecolor.FineWoodIcon, PrefabName) : null;
        Jotunn.Configs.PieceConfig config = new()
        {
            Name = Token,
            Description = Token + "_description",
            PieceTable = Jotunn.Configs.PieceTables.Hammer,
            Category = "Furniture",
            CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
            Icon = texturedIcon ?? icon
        };
        // Ten each of fine wood, wood and resin, with no per-level extra and the recover flag set.
        config.AddRequirement(new Jotunn.Configs.RequirementConfig("FineWood", 10, 0, true));
        config.AddRequirement(new Jotunn.Configs.RequirementConfig("Wood", 10, 0, true));
        config.AddRequirement(new Jotunn.Configs.RequirementConfig("Resin", 10, 0, true));
        Jotunn.Managers.PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(prefab, false, config));
        // Applies the switch at once, since a SettingChanged that fired before registration found
        // no prefab to change.
        Apply();
    }

    // The first textured piece material of the reinforced chest is recoloured once and
    // replaced wherever it is used.
    private static void Recolor(GameObject prefab, GameObject wood)
    {
        // Without a graphics device, textures cannot be read or built, so the clone keeps the
        // reinforced look with no warning.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        // Includes inactive children, but only the wood chest's first mesh renderer is searched
        // for a textured Custom/Piece material.
        Renderer woodRenderer = wood != null ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
        Material woodMaterial = null;
        if (woodRenderer != null)
        {
            foreach (Material m in woodRenderer.sharedMaterials)
            {
                if (m != null && m.mainTexture != null && m.shader != null && m.shader.name == "Custom/Piece")
                {
                    woodMaterial = m;
                    break;
                }
            }
        }
        Material source = null;
        Material bands = null;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material m = materials[i];
                if (m == null || m.shader == null || m.shader.name != "Custom/Piece" || m.mainTexture == null) continue;
                // Only the first qualifying material ever becomes the source, and Make runs once.
                // If Make fails, source stays set and bands stays null, so no later material is
                // tried and every slot is skipped.
                if (bands == null && source == null)
                {
                    source = m;
                    bands = Make(m, woodMaterial);
                }
                // Other materials keep their slots; only slots holding the exact source material
                // are swapped.
                if (bands == null || m != source) continue;
                materials[i] = bands;
                changed = true;
            }
            // sharedMaterials hands back a copy of the array, so edits count only once the array
            // is assigned back.
            if (changed) renderer.sharedMaterials = materials;
        }
        if (bands == null)
        {
            Shared.Log.LogWarning("QUAVETO: the finewood chest keeps the reinforced chest's look.");
        }
    }

    /// <summary>
    /// Returns null when the metal texture cannot be read, which leaves the chest's look unchanged.
    /// </summary>
    private static Material Make(Material metal, Material wood)
    {
        Texture iron = metal.mainTexture;
        float[] pixels = StaffIcons.ReadTexture(iron, PrefabName);
        if (pixels == null) return null;
        // The metallic mask is optional; without it, zero sizes go to the recolour call.
        Texture mask = metal.HasProperty("_MetallicTex") ? metal.GetTexture("_MetallicTex") : null;
        float[] maskPixels = mask != null ? StaffIcons.ReadTexture(mask, PrefabName + "_mask") : null;
        IconRecolor.FineWoodModel(pixels, iron.width, iron.height,
            maskPixels, maskPixels != null ? mask.width : 0, maskPixels != null ? mask.height : 0);
        // The pixels passed to IconRecolor.FineWoodModel become the new texture, sized after the
        // metal texture.
        Texture2D texture = StaffIcons.MakeTexture(pixels, iron, PrefabName);
        // With a wood material the new one copies it and takes the metal's normal map;
        // without one the metal's material loses its shine.
        Material boards;
        if (wood != null)
        {
            boards = new Material(wood);
            // The metal's normal map is taken so the surface detail fits the reinforced chest's
            // mesh and texture layout.
            if (metal.HasProperty("_BumpMap") && boards.HasProperty("_BumpMap"))
                boards.SetTexture("_BumpMap", metal.GetTexture("_BumpMap"));
        }
        else
        {
            // Fallback: a copy of the metal material with metallic set to 0 and a black metallic
            // texture, so it no longer shines.
            boards = new Material(metal);
            if (boards.HasProperty("_Metallic")) boards.SetFloat("_Metallic", 0f);
            if (boards.HasProperty("_MetallicTex")) boards.SetTexture("_MetallicTex", Texture2D.blackTexture);
        }
        boards.name = PrefabName + "_mat";
        boards.mainTexture = texture;
        return boards;
    }

    /// <summary>
    /// Does nothing until both Bind and a successful Register have run. It only sets m_enabled on
    /// the piece prefab, so chests already built are not touched here.
    /// </summary>
    internal static void Apply()
    {
        if (!_registered || _enabled == null) return;
        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName);
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece != null) piece.m_enabled = _enabled.Value;
    }
}
