using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
  internal static class Hoe
  {
    private static ConfigEntry<bool> _fullLevel;
    private static ConfigEntry<float> _maxChange;
    private static ConfigEntry<float> _flatRadius;
    private static ConfigEntry<bool> _aimThroughRocks;
    private static ConfigEntry<bool> _freePavedRoad;
    private static Piece _pavedPiece;                 // Pave road's piece on the Hoe itself: cost and station are in menu not in place
    private static Piece.Requirement[] _pavedResources;
    private static CraftingStation _pavedStation;

    internal static void Bind(ConfigFile config)
    {
      _fullLevel = ConfigCategories.BindConfig(config, "Hoe", "FullLevel", true,
        "EN: When true, the hoe's Level ground and Pave road level harder: each spot may move up or down by "
        + "MaxChange instead of vanilla's 1 m, and the middle of the circle (FlatRadius) reaches the height in "
        + "one stroke. Hillsides stay hillsides: beyond MaxChange you still dig with a pickaxe, as in vanilla. "
        + "Boulders and rock deposits are objects and stay as they are. False = vanilla. The server value wins. "
        + "RU: Если true, «Выровнять землю» и «Мощёная дорога» мотыги ровняют сильнее: каждая точка может "
        + "подняться или опуститься на MaxChange вместо ванильного 1 м, а середина круга (FlatRadius) встаёт на "
        + "высоту за один взмах. Склоны остаются склонами: глубже MaxChange, как и в ванили, — киркой. Валуны и "
        + "залежи камня — это объекты, они не меняются. False — ваниль. Решает сервер.",
        synced: true, order: 1);
      _maxChange = ConfigCategories.BindConfig(config, "Hoe", "MaxChange", 2f,
        "EN: With FullLevel: how many meters the hoe may cut or fill at one spot in total, until a pickaxe or Raise "
        + "ground works there (they reset it, as in vanilla). Vanilla 1. Bumps and dips up to this size go away; a "
        + "hill only gets a notch this deep. 8 = no limit but the game's own (a hill can be cut down to your feet). "
        + "RU: При FullLevel: на сколько метров всего мотыга может срезать или насыпать землю в одной точке, "
        + "пока там не поработают кирка или «Поднять землю» (они сбрасывают счёт, как в ванили). Ваниль 1. Бугры "
        + "и ямы до этой высоты исчезают, в склоне остаётся только выемка такой глубины. 8 — без ограничений, "
        + "кроме самой игры (склон срезается до уровня ног).",
        synced: true, order: 2, acceptableValues: new AcceptableValueRange<float>(1f, 8f));
      _flatRadius = ConfigCategories.BindConfig(config, "Hoe", "FlatRadius", 1.5f,
        "EN: With FullLevel: radius in meters of the middle of the 3 m tool circle that is set exactly to the height "
        + "in one stroke; the rest blends into the surrounding ground. 0 = vanilla blending over the whole circle. "
        + "RU: При FullLevel: радиус в метрах середины круга инструмента (3 м), которая за один взмах встаёт "
        + "ровно на высоту; остальное плавно сходится с землёй вокруг. 0 — ванильное сглаживание по всему кругу.",
        synced: true, order: 3, acceptableValues: new AcceptableValueRange<float>(0f, 3f));
      // The cast starts at the camera and stops at the first hit of any mask that holds pieces, so the marker hides
      // behind stones and trees and almost never lands where the ground is. Re-aim terrain found past them.
      _aimThroughRocks = ConfigCategories.BindConfig(config, "Hoe", "AimThroughRocks", true,
        "EN: When true, the hoe and the cultivator aim at the ground behind stones, trees and other world "
        + "objects instead of hiding their marker. Building pieces still block the aim. "
        + "RU: Если true, мотыга и культиватор целятся в землю за камнями, деревьями и другими объектами "
        + "мира, а не прячут метку. Постройки по-прежнему загораживают прицел.",
        synced: true, order: 4);
      _freePavedRoad = ConfigCategories.BindConfig(config, "Hoe", "FreePavedRoad", false,
        "EN: When true, the hoe's Pave road costs no stone and needs no stonecutter nearby. False = vanilla. The server value wins. "
        + "RU: Если true, «Мощёная дорога» мотыги не тратит камень и не требует камнереза рядом. False — ваниль. Решает сервер.",
        synced: true, order: 5);
      // Applies the change at once when the synced value arrives or is edited, without waiting for
      // a reload.
      _freePavedRoad.SettingChanged += (_, __) => ApplyFreePavedRoad();
    }

    // Pave road is the Hoe's own piece in its own menu (paved_road_v2):
    // the stone it masons with and the stonecutter it masons at both live on that piece. Empty resources and a
    // null station are a valid cost that anyone can place anywhere.
    internal static void ApplyFreePavedRoad()
    {
      ObjectDB db = ObjectDB.instance;
      if (db == null || _freePavedRoad == null)
      {
        return;
      }

      // The lookup runs once; if ObjectDB is not ready or the piece is missing, nothing is cached
      // and a later call tries again.
      if (_pavedPiece == null)
      {
        // The piece is looked up in the hoe's build table, which comes with the item's shared data.
        PieceTable table = db.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        if (table == null || table.m_pieces == null)
        {
          return;
        }

        foreach (GameObject prefab in table.m_pieces)
        {
          if (prefab != null && prefab.name == "paved_road_v2")
          {
            _pavedPiece = prefab.GetComponent<Piece>();
            break;
          }
        }
        if (_pavedPiece == null)
        {
          return;
        }

        _pavedResources = _pavedPiece.m_resources;
        _pavedStation = _pavedPiece.m_craftingStation;
      }

      bool free = _freePavedRoad.Value;
      // The first call caches the piece's own cost and station, so switching back to false
      // restores them; a fresh empty array is given each time it turns free.
      _pavedPiece.m_resources = free ? new Piece.Requirement[0] : _pavedResources;
      _pavedPiece.m_craftingStation = free ? null : _pavedStation;
    }

    // The level/pave ops are two of the hoe's TerrainOps. Identifying the tool by its ops (cached per
    // ObjectDB) instead of by string-hashing the op names inside the smoothing prefix cuts its cost.
    // RU: Операции с заравниванием и мощением — две из операций мотыги. Распознавание инструмента по его
    // операциям (кэш на ObjectDB) вместо хэширования имён внутри префикса сглаживания снижает стоимость.
    private static readonly string[] LevelTools = { "mud_road_v2", "paved_road_v2" };
    private static readonly List<TerrainOp.Settings> LevelOps = new List<TerrainOp.Settings>();

    private static bool IsLevelTool(TerrainOp.Settings settings)
    {
      ObjectDB db = ObjectDB.instance;
      if (settings == null || db == null)
      {
        return false;
      }
      // The cached ops belong to one ObjectDB; a new instance, as after a world reload, rebuilds
      // the list so stale settings never match.
      if (_levelOpsOf != db)
      {
        _levelOpsOf = db;
        LevelOps.Clear();
        foreach (string name in LevelTools)
        {
          if (db.TryGetTerrainOp(name, out TerrainOp op) && op != null)
          {
            LevelOps.Add(op.m_settings);
          }
        }
      }
      // Matches by reference to the op's settings object, so a tool only counts when its settings
      // are the ones this ObjectDB holds.
      return LevelOps.Contains(settings);
    }

    // Which tool's settings the current InternalDoOperation is running, so SmoothTerrain can tell the level tools
    // apart. Set only around that method.
    private static TerrainOp.Settings _current;
    private static ObjectDB _levelOpsOf;

    [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
    private static class InternalDoOperationPatch
    {
      /// <summary>
      /// Records which tool's settings are running so the smoothing prefix, called from inside this
      /// method, can check them.
      /// </summary>
      private static void Prefix(TerrainOp.Settings modifier) => Hoe._current = modifier;
      /// <summary>
      /// The finalizer clears the value even when the method throws, so a later smoothing call
      /// never sees a stale tool.
      /// </summary>
      private static Exception Finalizer(Exception __exception) { Hoe._current = null; return __exception; }
    }

    // The smoothing loop for the level tools: the middle FlatRadius of the circle is set to the target height, the
    // rest blends out with the given power, and the change collected at each spot is clamped to ±MaxChange
    // instead of vanilla's 1 m.
    [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
    private static class SmoothTerrainPatch
    {
      private static bool Prefix(TerrainComp __instance, Vector3 worldPos, float radius, float power,
        Heightmap ___m_hmap, int ___m_width, float[] ___m_smoothDelta, bool[] ___m_modifiedHeight)
      {
        // Any other tool, a missing config or missing heightmap arrays falls through to the
        // vanilla smoothing.
        if (_fullLevel == null || !_fullLevel.Value || ___m_hmap == null
          || ___m_smoothDelta == null || ___m_modifiedHeight == null || !IsLevelTool(_current))
        {
          return true;
        }
        Heightmap hmap = ___m_hmap;
        hmap.WorldToVertex(worldPos, out int vx, out int vy);
        // The target is relative to the terrain component's origin, the same frame the heightmap
        // heights use.
        float targetDeltaHeight = worldPos.y - __instance.transform.position.y;
        // Clamped again here so a synced value outside the range cannot widen the cap past 1 to 8
        // m.
        float cap = Mathf.Clamp(_maxChange?.Value ?? 2f, 1f, 8f);
        float rIn = radius / hmap.m_scale;
        // Both radii are in vertex units; the flat part never exceeds the tool circle, so the
        // blend below never divides by a negative span.
        float flatIn = Mathf.Min(Mathf.Clamp(_flatRadius.Value, 0f, 3f) / hmap.m_scale, rIn);
        int range = Mathf.CeilToInt(rIn);
        // The heightmap holds width + 1 vertices per row, so the index is y * (width + 1) + x.
        int eol = ___m_width + 1;
        int idx;
        Vector2 pos = new Vector2(vx, vy);
        for (int y = vy - range; y <= vy + range; ++y)
        {
          for (int x = vx - range; x <= vx + range; ++x)
          {
            if (x < 0 || y < 0 || x >= eol || y >= eol)
            {
              continue;
            }
            float dist = Vector2.Distance(pos, new Vector2(x, y));
            if (dist > rIn)
            {
              continue;
            }
            float num = 1f;
            // Inside the flat part num stays 1, so those spots go straight to the target height,
            // within the cap.
            if (dist > flatIn)
            {
              // x2 runs from 0 at the flat edge to 1 at the circle's edge; with power 3 and x2 =
              // 0.5 the spot moves 1 - 0.125 = 87.5% toward the target.
              float x2 = (dist - flatIn) / (rIn - flatIn);
              num = 1f - (power == 3f ? x2 * x2 * x2 : Mathf.Pow(x2, power));
            }
            float curHeight = hmap.GetHeight(x, y);
            idx = y * eol + x;
            float d = Mathf.Lerp(curHeight, targetDeltaHeight, num) - curHeight;
            // The delta accumulates across strokes, so repeated strokes at one spot stop at ±cap
            // in total; with cap 2 a 3 m dip is filled only 2 m.
            ___m_smoothDelta[idx] = Mathf.Clamp(___m_smoothDelta[idx] + d, -cap, cap);
            ___m_modifiedHeight[idx] = true;
          }
        }
        // Returning false skips vanilla smoothing, whose ±1 m clamp would undo the wider cap.
        return false;
      }
    }

    // PieceRayTest is the hoe's whole aim: BuildProjector's preview hit comes through here too, and so does
    // every other build tool's. The cast starts at the camera and stops at the first hit of any mask that
    // holds pieces, so stones and trees hide the marker. For ground pieces, one raycast over the "terrain"
    // layer, taken whenever the vanilla aim did not reach the ground, finds the ground behind a rock. The
    // placement distance stays the vanilla one.
    // RU: PieceRayTest — это всё прицеливание мотыги: через него идёт и превью BuildProjector, и все
    // остальные инструменты. Луч выпускается из камеры и останавливается на первом попадании в любую маску
    // со слоем фигур, поэтому камни и деревья прячут метку. Для наземных фигур один луч по слою «terrain»,
    // когда ванильный прицел не дошёл до земли, находит землю за камнем. Дальность установки — ванильная.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    private static class PieceRayTestPatch
    {
      private static void Postfix(Player __instance, ref bool __result,
        ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface,
        GameObject ___m_placementGhost, float ___m_maxPlaceDistance)
      {
        // Only acts when the vanilla aim hit something other than ground, a piece or water.
        if (!__result || heightmap != null || piece != null || waterSurface != null
          || _aimThroughRocks == null || !_aimThroughRocks.Value)
        {
          return;
        }
        if (___m_placementGhost == null || GameCamera.instance == null || __instance.m_eye == null)
        {
          return;
        }
        Piece ghost = ___m_placementGhost.GetComponent<Piece>();
        // Only ground pieces such as the hoe's and cultivator's get re-aimed; other build pieces
        // keep the vanilla aim.
        if (ghost == null || !ghost.m_groundPiece)
        {
          return;
        }
        // The mask is looked up once; 0 means it has not been fetched yet.
        if (_terrainMask == 0)
        {
          _terrainMask = LayerMask.GetMask(new[] { "terrain" });
        }
        Transform camera = GameCamera.instance.transform;
        // A hit on a collider with a rigidbody is skipped, so only static terrain is taken.
        if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, _terrainMask)
          || hit.collider == null || hit.collider.attachedRigidbody)
        {
          return; // no terrain behind: leave the marker where the vanilla aim put it
        }
        Heightmap hmap = hit.collider.GetComponent<Heightmap>();
        // The reach is measured from the player's eye, with the piece's extra distance added, as
        // in vanilla placement.
        if (hmap == null || Vector3.Distance(__instance.m_eye.position, hit.point) >= ___m_maxPlaceDistance + ghost.m_extraPlacementDistance)
        {
          return; // not a heightmap, or out of placing reach
        }
        point = hit.point;
        normal = hit.normal;
        heightmap = hmap;
        // Clearing the piece and water keeps the result a plain ground hit for the placement code.
        piece = null;
        waterSurface = null;
      }
    }

    private static int _terrainMask;
  }
}
