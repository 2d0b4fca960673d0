/*
 * Turns one successful cultivator planting into several, using Harmony postfixes and prefixes on
 * the player's placement methods. While the player aims, PreviewPatch keeps inert copies of the
 * placement ghost laid out on a grid around it. It colours red the copies whose spot fails CanGrow
 * and hides those the player cannot pay for. When vanilla placement succeeds, PlacePatch records
 * the piece, count, shape, ghost position and rotation in shared static fields. RowPatch then uses
 * that record once, placing each extra plant at the same grid spots, checked one by one for
 * ground, requirements and stamina. Everything acts only for the local player.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
  // Clicking plants several crops, berries, mushrooms, flowers or tree saplings at once. Square: a square
  // around where the player aims, filled from the middle out; Row: one row across where they aim.
  // Every plant is checked on its own, with its own ground, biome, place to grow and price, so a plant
  // without a place is skipped. Tree saplings need more room to grow than crops, so they are spaced out
  // by their own grow radius, always go in a row, and their amount is a setting of its own. Another mod
  // that plants more than one at a time wins.
  internal static class PlantRow
  {
    /// <summary>
    /// Accessors for private Player fields; each use checks the accessor for null before calling
    /// it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = Shared.FieldRef<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, bool> NoCost = Shared.FieldRef<Player, bool>("m_noPlacementCost");
    private static readonly AccessTools.FieldRef<Player, int> PlaceRotation = Shared.FieldRef<Player, int>("m_placeRotation");

    /// <summary>
    /// Set when Shared.Replaced reports that the other mod named in Bind handles multi-planting;
    /// Active is then false for the whole session.
    /// </summary>
    private static bool _replaced;
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<PlantShape> _shape;
    private static ConfigEntry<int> _squareSize;
    private static ConfigEntry<int> _count;
    private static ConfigEntry<int> _saplingCount;
    private static ConfigEntry<KeyCode> _singleKey;
    private static ConfigEntry<float> _spacing;
    private static ConfigEntry<bool> _preview;
    private static ConfigEntry<float> _stamina;
    /// <summary>
    /// The ghost the current previews were copied from; a different ghost means they must be
    /// rebuilt.
    /// </summary>
    private static GameObject _previewSource;
    /// <summary>
    /// Inactive parent used while copying the ghost, so the copy starts inactive and its scripts do
    /// not wake up before they are removed.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// Zero means the layer mask has not been built yet; CanGrow fills it on first use.
    /// </summary>
    private static int _spaceMask;
    /// <summary>
    /// Hand-off from PlacePatch to RowPatch: set after a successful planting and cleared when
    /// RowPatch consumes it.
    /// </summary>
    private static bool _placed;
    private static int _placedCount;
    private static Piece _placedPiece;
    private static Vector3 _placedPosition;
    private static Quaternion _placedRotation;
    /// <summary>
    /// Place rotation read before TryPlacePiece runs, written back after the extra plants are
    /// placed.
    /// </summary>
    private static int _savedRotation;
    private static bool _placedSquare;
    /// <summary>
    /// Ghost position, rotation and time of the last preview update, used to skip work while
    /// nothing has moved.
    /// </summary>
    private static Vector3 _checkedCenter;
    private static Quaternion _checkedRotation;
    private static float _checkedAt;

    // The aimed crop is the placement ghost, and the others are copies of it that take no part in the
    // placing.
    private static readonly List<GameObject> Previews = new List<GameObject> ( );
    /// <summary>
    /// Parallel to Previews by index; holds whether each copy is currently coloured red, so
    /// materials are only touched on a change.
    /// </summary>
    private static readonly List<bool> Invalid = new List<bool> ( );
    /// <summary>
    /// Shared buffer for the overlap test; at most 64 colliders are looked at per spot.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[64];
    /// <summary>
    /// Whether a prefab name grows into a tree, cached for false results as well.
    /// </summary>
    private static readonly Dictionary<string, bool> Trees = new Dictionary<string, bool> ( );
    private static readonly Dictionary<int, Vector2Int[]> Cells = new Dictionary<int, Vector2Int[]> ( );
    /// <summary>
    /// Affordable never returns below 0, so -1 forces the next preview update to run.
    /// </summary>
    private static int _checkedAffordable = -1;

    internal enum PlantShape
    {
      Row = 0,
      Square = 1
    }

    /// <summary>
    /// Must run before any patch fires, since the entries are read without null checks once Active
    /// has passed.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
      _replaced = Shared.Replaced ( "com.quadadex.jgqol", "planting in rows" );
      _enabled = ConfigCategories.BindConfig ( config, "PlantRow", "Enabled", true, "EN: When true, the cultivator plants several crops or saplings in a row across where you aim, each paid for and checked separately." + " " + "RU: Если true, культиватор сажает несколько растений или саженцев в ряд поперёк направления взгляда, каждое оплачивается и проверяется отдельно.", true, 1 );
      _shape = ConfigCategories.BindConfig ( config, "PlantRow", "Shape", PlantShape.Square, "EN: How crops, berries, mushrooms and flowers are planted. Square: a square of SquareSize x SquareSize around the aimed one, filled from the middle out while seeds and stamina last. Row: Count in a row across where you aim. Tree saplings always go in a row (SaplingCount)." + " " + "RU: Как сажаются посевы, ягоды, грибы и цветы. Square (Квадрат): квадрат SquareSize x SquareSize вокруг того, куда целитесь, заполняется от середины, пока хватает семян и выносливости. Row (Ряд): Count в ряд поперёк направления взгляда. Саженцы деревьев всегда сажаются рядом (SaplingCount).", true, 8 );
      _squareSize = ConfigCategories.BindConfig ( config, "PlantRow", "SquareSize", 5, "EN: Shape Square: plants along each side of the square (5 = 5x5 = 25, 10 = 10x10 = 100)." + " " + "RU: При Shape = Square: сколько растений вдоль каждой стороны квадрата (5 — 5x5 = 25, 10 — 10x10 = 100).", true, 9, new AcceptableValueRange<int> ( 2, 10 ) );
      _count = ConfigCategories.BindConfig ( config, "PlantRow", "Count", 5, "EN: Shape Row: plants per row including the aimed one, for crops, berries, mushrooms and flowers. 1 plants only one, as in vanilla. Tree saplings use SaplingCount." + " " + "RU: При Shape = Row: сколько растений в ряду, включая то, куда целитесь, для посевов, ягод, грибов и цветов. 1 — одно, как в ванили. Саженцы деревьев — SaplingCount.", true, 2, new AcceptableValueRange<int> ( 1, 9 ) );
      _saplingCount = ConfigCategories.BindConfig ( config, "PlantRow", "SaplingCount", 1, "EN: Tree saplings per row including the aimed one (beech, pine, fir, birch, oak and the other trees). 1 plants one at a time." + " " + "RU: Сколько саженцев деревьев в ряду, включая тот, куда целитесь (бук, сосна, ель, берёза, дуб и другие деревья). 1 — по одному.", true, 3, new AcceptableValueRange<int> ( 1, 9 ) );
      _singleKey = ConfigCategories.BindConfig ( config, "PlantRow", "SingleKey", KeyCode.LeftShift, "EN: Hold this key while planting to plant only the aimed one. None = no key. Your own setting." + " " + "RU: Удерживайте эту клавишу при посадке, чтобы посадить только одно растение. None — без клавиши. Личная настройка.", false, 4 );
      _spacing = ConfigCategories.BindConfig ( config, "PlantRow", "Spacing", 1.0f, "EN: Smallest distance between plants in meters; plants that need more room to grow (saplings) are spaced wider on their own." + " " + "RU: Наименьшее расстояние между растениями в метрах; растения, которым нужно больше места (саженцы), расставляются шире сами.", true, 5, new AcceptableValueRange<float> ( 0.5f, 10.0f ) );
      _preview = ConfigCategories.BindConfig ( config, "PlantRow", "ShowPreview", true, "EN: Shows where the other plants of the row will go. Your own setting." + " " + "RU: Показывает, куда встанут остальные растения ряда. Личная настройка.", false, 6 );
      _stamina = ConfigCategories.BindConfig ( config, "PlantRow", "ExtraStamina", 2.0f, "EN: Stamina for each plant beyond the aimed one. 0 makes them free." + " " + "RU: Выносливость за каждое растение сверх того, куда целитесь. 0 — бесплатно.", true, 7, new AcceptableValueRange<float> ( 0f, 50f ) );
    }

    private static bool Active
    {
      // With Shape Row and both Count and SaplingCount at 1, every planting is vanilla and this
      // stays false.
      get { return !_replaced && _enabled != null && _enabled.Value && ( _shape.Value == PlantShape.Square || _count.Value > 1 || _saplingCount.Value > 1 ); }
    }

    private static bool IsTree(Plant plant)
    {
      // The prefab name is the cache key, so every copy of the same prefab shares one entry.
      string name = Utils.GetPrefabName ( plant.gameObject.name );
      bool tree;
      if ( !Trees.TryGetValue ( name, out tree ) )
      {
        tree = false;
        // A plant is a tree if any grown prefab has a TreeBase anywhere below it, inactive
        // children included.
        if ( plant.m_grownPrefabs != null )
          foreach ( GameObject grown in plant.m_grownPrefabs )
            if ( grown != null && grown.GetComponentInChildren<TreeBase> ( true ) != null )
            {
              tree = true;
              break;
            }

        Trees[name] = tree;
      }

      return tree;
    }

    // Tree saplings always go in a row, whatever the shape.
    private static bool Square(Plant plant)
    {
      return plant != null && _shape.Value == PlantShape.Square && !IsTree ( plant );
    }

    private static int SquareSize
    {
      // Clamps again to the config range, in case the stored value lies outside it.
      get { return Mathf.Clamp ( _squareSize.Value, 2, 10 ); }
    }

    // How many plants come out of one planting, counted at the start of it and used when it is done.
    private static int RowCount(Plant plant)
    {
      // Holding the single key gives 1, meaning no extras; both the previews and the click read
      // it, so the key state at the moment of planting decides.
      if ( plant == null || _singleKey != null && _singleKey.Value != KeyCode.None && ZInput.GetKey ( _singleKey.Value, false ) )
        return 1;

      if ( !IsTree ( plant ) )
        return Square ( plant ) ? SquareSize * SquareSize : _count.Value;

      return _saplingCount.Value;
    }

    // -1, 1, -2, 2, ... : the aimed one in the middle of the row, so the row does not run off to one side.
    private static int Offset(int index)
    {
      // Index counts the extra plants only: 0 gives -1, 1 gives 1, 2 gives -2, 3 gives 2, so Count
      // 5 fills -2 to 2 around the aimed one at 0.
      int step = index / 2 + 1;
      return index % 2 == 0 ? -step : step;
    }

    // The places around the aimed one at 0,0, skipping it, on a grid of size x size plants, nearest ring
    // first. Cached for each size.
    private static Vector2Int[] CellsOf(int size)
    {
      Vector2Int[] cells;
      if ( !Cells.TryGetValue ( size, out cells ) )
      {
        // Negation comes before the division, which truncates toward zero: size 5 gives -2 to 2;
        // size 4 gives -3/2 = -1, so -1 to 2; even sizes reach one further on the positive side.
        int first = -( size - 1 ) / 2;
        List<Vector2Int> list = new List<Vector2Int> ( );
        for ( int y = first ; y < first + size ; y++ )
          for ( int x = first ; x < first + size ; x++ )
            if ( x != 0 || y != 0 )
              list.Add ( new Vector2Int ( x, y ) );

        // Sorted by ring, meaning the larger of the two offsets, then by squared distance. In a
        // 5x5 square, (1,0) comes before (1,1), and both come before any cell of ring 2. The order
        // among equal keys is not fixed.
        list.Sort ( ( a , b ) =>
        {
          int ring = Mathf.Max ( Mathf.Abs ( a.x ), Mathf.Abs ( a.y ) ).CompareTo ( Mathf.Max ( Mathf.Abs ( b.x ), Mathf.Abs ( b.y ) ) );
          return ring == 0 ? a.sqrMagnitude.CompareTo ( b.sqrMagnitude ) : ring;
        } );
        // Holds size*size-1 cells, matching the extras counted by RowCount for a square.
        cells = list.ToArray ( );
        Cells[size] = cells;
      }

      return cells;
    }

    private static Vector2Int Cell(bool square, int index)
    {
      // A square index beyond the cells falls back to the aimed spot. A row moves only along local
      // x, across the aim direction.
      return square ? ( index < CellsOf ( SquareSize ).Length ? CellsOf ( SquareSize )[index] : Vector2Int.zero ) : new Vector2Int ( Offset ( index ), 0 );
    }

    private static float Spacing(Plant plant)
    {
      // The larger of the setting and twice the grow radius: a setting of 1 with a grow radius of
      // 2 gives 4.
      return Mathf.Max ( _spacing.Value, plant.m_growRadius * 2f );
    }

    private static Vector3 Position(Vector3 center , Quaternion rotation , float spacing , Vector2Int cell)
    {
      // cell.x runs along the ghost's right and cell.y along its forward, both scaled by spacing;
      // the height is then snapped to the ground.
      Vector3 position = center + rotation * new Vector3 ( cell.x * spacing, 0f, cell.y * spacing );
      if ( ZoneSystem.instance != null )
        position.y = ZoneSystem.instance.GetGroundHeight ( position );

      return position;
    }

    // Everything the vanilla ghost check counts, repeated for one place: cultivated ground, biome, a
    // location, a private area, and room left for the plant to grow up.
    private static bool CanGrow(Piece piece, Plant plant, Vector3 position)
    {
      Heightmap heightmap = Heightmap.FindHeightmap ( position );
      // A spot with no terrain under it can never grow.
      if ( heightmap == null )
        return false;

      if ( piece.m_cultivatedGroundOnly || plant.m_needCultivatedGround )
      {
        if ( !heightmap.IsCultivated ( position ) )
          return false;
      }

      if ( piece.m_vegetationGroundOnly )
      {
        Heightmap.Biome biome = heightmap.GetBiome ( position, 0.02f, false );
        float vegetation = heightmap.GetVegetationMask ( position );
        // In the Ashlands, the vegetation-mask test is reversed: a high mask rejects the spot
        // there, a low mask rejects it elsewhere.
        if ( ( biome == Heightmap.Biome.AshLands ? vegetation > 0.1f : vegetation < 0.25f ) )
          return false;
      }

      Heightmap.Biome spot = Heightmap.FindBiome ( position );
      // The plant's biome flags must match the spot, and a piece limited to biomes must match as
      // well.
      if ( ( plant.m_biome & spot ) == 0 || ( piece.m_onlyInBiome != 0 && ( spot & piece.m_onlyInBiome ) == 0 ) )
        return false;

      if ( Location.IsInsideNoBuildLocation ( position ) || !PrivateArea.CheckAccess ( position, 0f, false, false ) )
        return false;

      if ( _spaceMask == 0 )
        _spaceMask = LayerMask.GetMask ( "Default", "static_solid", "Default_small", "piece", "piece_nonsolid" );

      // Any collider on these layers within the grow radius blocks the spot. Only colliders
      // belonging to a Plant that is not Healthy are let through. Previews have their colliders
      // off and do not count.
      int count = Physics.OverlapSphereNonAlloc ( position, plant.m_growRadius, Hits, _spaceMask );
      for ( int i = 0 ; i < count ; i++ )
      {
        Plant neighbour = Hits[i].GetComponentInParent<Plant> ( );
        if ( neighbour == null || neighbour.GetStatus ( ) == Plant.Status.Healthy )
          return false;
      }

      return true;
    }

    // How many of the extra plants the player can pay for, each of the resources counted on its own.
    private static int Affordable(Player player , Piece piece , int count)
    {
      // Starts from the number of extras. Each resource then limits it to have / amount - 1, one
      // set being spent on the aimed plant: 10 seeds at 1 each allow 9 extras, and 0 seeds give
      // -1, clamped to 0. Stamina is not counted here.
      int affordable = count - 1;
      if ( NoCost != null && NoCost ( player ) )
        return affordable;

      foreach ( Piece.Requirement item in piece.m_resources )
      {
        if ( item == null || item.m_resItem == null || item.m_amount <= 0 )
          continue;

        int have = ChestCrafting.PlantAvailable ( player, item.m_resItem.m_itemData.m_shared.m_name );
        affordable = Mathf.Min ( affordable, have / item.m_amount - 1 );
      }

      return Mathf.Max ( 0, affordable );
    }

    // -- previews ---------------------------------------------------------------------------------

    // Recoloured red where the plant would not grow.
    private static void MarkInvalid(int index, bool invalid)
    {
      // Without MaterialMan, the red state is not recorded, so it is tried again on the next
      // check.
      if ( Invalid[index] == invalid || MaterialMan.instance == null )
        return;

      Invalid[index] = invalid;
      GameObject preview = Previews[index];
      if ( invalid )
      {
        MaterialMan.instance.SetValue ( preview, ShaderProps._Color, Color.red, false );
        MaterialMan.instance.SetValue ( preview, ShaderProps._EmissionColor, Color.red * 0.7f, false );
      }
      else
      {
        MaterialMan.instance.ResetValue ( preview, ShaderProps._Color );
        MaterialMan.instance.ResetValue ( preview, ShaderProps._EmissionColor );
      }
    }

    private static void HidePreviews()
    {
      // Resetting this makes the next visible update recheck every spot.
      _checkedAffordable = -1;
      foreach ( GameObject preview in Previews )
        if ( preview != null && preview.activeSelf )
          preview.SetActive ( false );
    }

    private static void DestroyPreviews()
    {
      foreach ( GameObject preview in Previews )
        if ( preview != null )
          Object.Destroy ( preview );

      Previews.Clear ( );
      Invalid.Clear ( );
      _previewSource = null;
      _checkedAffordable = -1;
    }

    // Rebuilt when another crop is looked at or the count is changed.
    private static void BuildPreviews(GameObject ghost , int count)
    {
      // Old copies are always destroyed first, so Previews and Invalid stay the same length.
      DestroyPreviews ( );
      _previewSource = ghost;
      int ghostLayer = LayerMask.NameToLayer ( "ghost" );
      // Starts at 1, so there are count-1 copies, one per extra plant, and copy i sits at Cell(i).
      for ( int i = 1 ; i < count ; i++ )
      {
        Previews.Add ( MakePreview ( ghost, ghostLayer ) );
        Invalid.Add ( false );
      }
    }

    // A copy of the ghost without its scripts and rigidbodies and with its colliders off, so the copies
    // never take part in the placing. Built once, then each is only moved.
    private static GameObject MakePreview(GameObject ghost , int ghostLayer)
    {
      if ( _holder == null )
      {
        _holder = new GameObject ( "QUAVETO_RowPreviews" );
        _holder.SetActive ( false );
      }

      GameObject preview = Object.Instantiate ( ghost, _holder.transform );
      MonoBehaviour[] behaviours = preview.GetComponentsInChildren<MonoBehaviour> ( true );
      // Scripts are removed while the copy is still under the inactive holder.
      for ( int i = behaviours.Length - 1 ; i >= 0 ; i-- )
        Object.DestroyImmediate ( behaviours[i] );

      foreach ( Rigidbody body in preview.GetComponentsInChildren<Rigidbody> ( true ) )
        Object.DestroyImmediate ( body );

      foreach ( Collider collider in preview.GetComponentsInChildren<Collider> ( true ) )
        collider.enabled = false;

      foreach ( Transform part in preview.GetComponentsInChildren<Transform> ( true ) )
        part.gameObject.layer = ghostLayer;

      preview.name = ghost.name + "_G3A3Row";
      preview.SetActive ( false );
      // Unparented only after being set inactive, so it stays hidden until an update places it.
      preview.transform.SetParent ( null, false );
      return preview;
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class PreviewPatch
    {
      private static void Postfix(Player __instance)
      {
        // Only the local player's ghost gets previews.
        if ( __instance != Player.m_localPlayer || Ghost == null )
          return;

        GameObject ghost = Ghost ( __instance );
        Plant aimed = ghost != null && ghost.activeSelf ? ghost.GetComponent<Plant> ( ) : null;
        if ( aimed == null || !Active || !_preview.Value )
        {
          // When the ghost changed while previews were off, the old copies belong to another ghost
          // and are dropped.
          if ( _previewSource != null && ghost != _previewSource )
            DestroyPreviews ( );
          HidePreviews ( );
          return;
        }

        int count = RowCount ( aimed );
        // Holding the single key makes count 1 and destroys every copy; releasing it rebuilds
        // them.
        if ( ghost != _previewSource || Previews.Count != count - 1 )
          BuildPreviews ( ghost, count );

        Piece piece = ghost.GetComponent<Piece> ( );
        int affordable = Affordable ( __instance, piece, count );
        float spacing = Spacing ( aimed );
        bool square = Square ( aimed );
        Vector3 position = ghost.transform.position;
        Quaternion rotation = ghost.transform.rotation;
        // Skipped while the ghost has moved less than 5 cm (0.05 squared = 0.0025), its rotation
        // and the affordable count are unchanged, and the last ground check is under a second old.
        if ( (position - _checkedCenter).sqrMagnitude <= 0.0025f && rotation == _checkedRotation && affordable == _checkedAffordable && Time.time - _checkedAt < 1.0f )
          return;

        // The ground checks are repeated at most every quarter second, unless the number of plants
        // that can be paid for has changed meanwhile.
        bool looked = Time.time - _checkedAt >= 0.25f || affordable != _checkedAffordable;
        if ( looked )
          _checkedAt = Time.time;

        _checkedCenter = position;
        _checkedRotation = rotation;
        _checkedAffordable = affordable;
        for ( int i = 0 ; i < Previews.Count ; i++ )
        {
          GameObject preview = Previews[i];
          if ( preview == null )
            continue;

          // Copies past the affordable number are hidden; cells are nearest first, so the
          // outermost go first.
          if ( i >= affordable )
          {
            if ( preview.activeSelf )
              preview.SetActive ( false );
            continue;
          }

          Vector3 place = Position ( position, rotation, spacing, Cell ( square, i ) );
          preview.transform.SetPositionAndRotation ( place, rotation );
          if ( !preview.activeSelf )
            preview.SetActive ( true );

          if ( looked )
            MarkInvalid ( i, !CanGrow ( piece, aimed, place ) );
        }
      }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class PlacePatch
    {
      private static void Prefix(Player __instance)
      {
        // Runs before vanilla placement, so the rotation read is the one from before the click.
        if ( PlaceRotation != null && __instance == Player.m_localPlayer )
          _savedRotation = PlaceRotation ( __instance );
      }

      private static void Postfix(Player __instance , Piece piece , bool __result)
      {
        // Cleared up front, so a failed or non-plant placement leaves no stale record for
        // RowPatch.
        _placed = false;
        if ( !__result || !Active || __instance != Player.m_localPlayer || piece == null || piece.GetComponent<Plant> ( ) == null || Ghost == null )
          return;

        GameObject ghost = Ghost ( __instance );
        if ( ghost == null )
          return;

        _placed = true;
        // Count and shape are fixed at the click; position and rotation come from the ghost, not
        // from the placed piece.
        _placedCount = RowCount ( piece.GetComponent<Plant> ( ) );
        _placedSquare = Square ( piece.GetComponent<Plant> ( ) );
        _placedPiece = piece;
        _placedPosition = ghost.transform.position;
        _placedRotation = ghost.transform.rotation;
      }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static class RowPatch
    {
      private static void Postfix(Player __instance)
      {
        // Does nothing unless PlacePatch recorded a planting; the record is cleared at once, so it
        // is used only once.
        if ( !_placed || __instance != Player.m_localPlayer )
          return;

        _placed = false;
        Piece piece = _placedPiece;
        _placedPiece = null;
        Plant plant = piece != null ? piece.GetComponent<Plant> ( ) : null;
        if ( plant == null )
          return;

        bool free = NoCost != null && NoCost ( __instance );
        // With the world's free-build key for this piece set, nothing is checked against or taken
        // from the inventory.
        bool globalFree = ZoneSystem.instance.GetGlobalKey ( piece.FreeBuildKey ( ) );
        float spacing = Spacing ( plant );
        float stamina = _stamina.Value;
        // Walks the same cells as the previews. A spot failing CanGrow is skipped at no cost,
        // while missing seeds or stamina end the loop.
        for ( int i = 0 ; i < _placedCount - 1 ; i++ )
        {
          Vector3 position = Position ( _placedPosition, _placedRotation, spacing, Cell ( _placedSquare, i ) );
          if ( !CanGrow ( piece, plant, position ) )
            continue;

          // Every extra plant is paid for on its own; one without seeds or stamina left ends the row.
          if ( !free && !globalFree && !__instance.HaveRequirements ( piece, Player.RequirementMode.CanBuild ) )
            break;

          if ( stamina > 0f && !__instance.HaveStamina ( stamina ) )
            break;

          // Each extra uses the aimed plant's rotation and is counted in the build stats like a
          // normal planting.
          __instance.PlacePiece ( piece, position, _placedRotation, false, false );
          Game.instance.IncrementPlayerStat ( PlayerStatType.Builds, 1f, false );
          Game.instance.GetPlayerProfile ( ).IncrementStatBuildPiecePlaced ( piece.m_name, 1f, false );
          // Takes one set of the piece's resources per extra plant.
          if ( !free && !globalFree )
            __instance.ConsumeResources ( piece.m_resources, 0, -1, 1 );

          if ( stamina > 0f )
            __instance.UseStamina ( stamina );
        }

        // Restores the rotation saved before the click, after all extras are placed.
        if ( PlaceRotation != null )
          PlaceRotation ( __instance ) = _savedRotation;
      }
    }
  }
}
