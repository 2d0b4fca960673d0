// Stands in for the game's Piece: a built object with its name, icon, cost, station and creator.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_enabled = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public bool m_clipGround;
    public bool m_clipEverything;
    private bool m_primaryTarget;
    private bool m_randomTarget = true;
    public float m_extraPlacementDistance;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    private long m_creator;

    protected virtual void Awake()
    {
        s_allPieces.Add(this);
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid) => m_creator = uid;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public bool CanBeRemoved() => m_canBeRemoved;

    public bool IsPriorityTarget() => m_primaryTarget;

    public bool IsRandomTarget() => m_randomTarget;

    /// <summary>
    /// Drops nothing in this stub, whereas the game's Piece spawns the recoverable requirement
    /// items when the piece is destroyed.
    /// </summary>
    public void DropResources()
    {
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
