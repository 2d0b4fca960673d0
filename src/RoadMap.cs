/*
 * Finds hoe-painted road cells in the terrain data on the server or host and turns them into
 * lines. Each scan pass snapshots the changed terrain objects on the main thread, and a
 * thread-pool worker rebuilds the lines through RoadGeometry. The worker packs the lines into a
 * compact packet and hands it back through _finished; ServerTick broadcasts it on a later frame.
 * Clients decode the lines and keep the points lying on explored pixels or near cells where they
 * placed roads, grouping them into runs. The runs feed the guide's JSON and the dashed overlays,
 * which rebuild when Version changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO
{
  // Finds the roads painted with the hoe in the terrain data (on the server or the
  // host), sends them to the players as lines, and draws them dashed where each
  // player has explored the map or built roads: on the guide's world map and, if
  // enabled, on the game's own maps.
  internal static class RoadMap
  {
    /// <summary>
    /// A snapshot of one terrain object taken on the main thread, so the worker never touches ZDOs;
    /// a null Data means the object vanished and its zone only has to be cleared.
    /// </summary>
    private struct ZoneJob
    {
      internal ZDOID Id;
      internal float X;
      internal float Z;
      internal byte[] Data;
    }

    // A visible piece of a line: its world points and their map texture coordinates.
    private sealed class Run
    {
      internal byte Type;
      /// <summary>
      /// World holds flat x,z pairs, and Uv holds one 0..1 map texture coordinate for each pair.
      /// </summary>
      internal float[] World;
      internal Vector2[] Uv;
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class GameStartPatch
    {
      /// <summary>
      /// Resets all per-game state. _generation is bumped so that a worker still running from the
      /// previous game has its result discarded. geometry and zoneOf are replaced, not cleared,
      /// because that worker keeps writing into the instances it captured.
      /// </summary>
      private static void Postfix()
      {
        _generation++;
        _geometry = new RoadGeometry();
        _zoneOf = new Dictionary<ZDOID, long>();
        Revisions.Clear();
        Found.Clear();
        _index = 0;
        _nextPass = 0f;
        _settingsChanged = true;
        _published = false;
        _payload = null;
        _lines = new List<RoadGeometry.Line>();
        Runs.Clear();
        MyCells.Clear();
        _cellsWorld = null;
        _linesChanged = true;
        // The handlers are registered only when the routed RPC instance already exists.
        ZRoutedRpc.instance?.Register<ZPackage>(LinesRpc, OnLines);
        ZRoutedRpc.instance?.Register(AskRpc, OnAsk);
      }
    }

    [HarmonyPatch(typeof(Game), "Update")]
    private static class GameUpdatePatch
    {
      private static void Postfix()
      {
        ServerTick();
      }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class SpawnPatch
    {
      private static void Postfix(Player __instance)
      {
        // Only the local player loads cells. A client also asks the server for the current packet,
        // because the broadcast may have happened before it joined.
        if (__instance != Player.m_localPlayer)
          return;
        LoadCells(__instance);
        _linesChanged = true;
        if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
        {
          ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc, Array.Empty<object>());
        }
      }
    }

    // Roads the player builds are shown even where the map is not explored.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class PlacePatch
    {
      private static void Postfix(Player __instance, Piece piece, Vector3 pos)
      {
        // The placed position is remembered only for the three hoe road pieces.
        if (__instance != Player.m_localPlayer || piece == null)
          return;
        string name = Utils.GetPrefabName(piece.gameObject.name);
        if (Array.IndexOf(RoadTools, name) >= 0)
          Remember(__instance, pos);
      }
    }

    [HarmonyPatch(typeof(Minimap), "Start")]
    private static class MinimapStartPatch
    {
      private static void Postfix(Minimap __instance)
      {
        // Attach skips an image that already carries the overlay, so a second Start adds nothing.
        Attach(__instance.m_mapImageLarge, false);
        Attach(__instance.m_mapImageSmall, true);
      }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class MinimapUpdatePatch
    {
      private static void Postfix(Minimap __instance)
      {
        if (Player.m_localPlayer != null)
          Refresh(__instance);
      }
    }

    // The hoe's road pieces: path, mud road, paved road.
    private static readonly string[] RoadTools = { "path_v2", "mud_road_v2", "paved_road_v2" };

    /// <summary>
    /// Private explored bitmaps of the minimap, one for the player's own exploration and one for
    /// exploration shared by others; Refresh checks both accessors for null.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, BitArray> Explored = Shared.FieldRef<Minimap, BitArray>("m_explored");
    private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthers = Shared.FieldRef<Minimap, BitArray>("m_exploredOthers");

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _inGame;
    private static ConfigEntry<float> _maxWidth;
    private static ConfigEntry<float> _minLength;
    private static RoadGeometry _geometry = new RoadGeometry();
    /// <summary>
    /// Maps a terrain object to the packed origin of the zone it last set in the geometry, so the
    /// zone can be cleared before the object is re-parsed or after it disappears.
    /// </summary>
    private static Dictionary<ZDOID, long> _zoneOf = new Dictionary<ZDOID, long>();
    /// <summary>
    /// The last DataRevision seen for each terrain object; an object with the same revision is
    /// skipped, and one missing from a pass counts as gone.
    /// </summary>
    private static readonly Dictionary<ZDOID, uint> Revisions = new Dictionary<ZDOID, uint>();
    /// <summary>
    /// Filled across several frames by the iterative prefab search, with _index as its cursor.
    /// </summary>
    private static readonly List<ZDO> Found = new List<ZDO>();
    private static int _index;
    private static float _nextPass;
    private static bool _settingsChanged = true;
    private static int _generation;
    /// <summary>
    /// Set to 1 on the main thread before queuing the worker and reset by the worker in its finally
    /// block; while it is set, no new pass starts.
    /// </summary>
    private static int _working;
    private static bool _published;
    private static List<RoadGeometry.Line> _lines = new List<RoadGeometry.Line>();
    private static readonly List<Run> Runs = new List<Run>();
    private static string _prefab;
    /// <summary>
    /// The handoff from the worker: written on the worker thread, then taken and cleared in
    /// ServerTick.
    /// </summary>
    private static byte[] _finished;
    private static int _finishedGeneration;
    /// <summary>
    /// The last published packet, kept so that OnAsk can answer late joiners.
    /// </summary>
    private static byte[] _payload;
    private static bool _warned;
    /// <summary>
    /// Bumped when the visible runs change or the in-game setting toggles; each RoadLines compares
    /// it with its own copy to know when to rebuild.
    /// </summary>
    internal static int Version { get; private set; }
    /// <summary>
    /// Packed 16 m cells where the local player placed road pieces; _cellsWorld is the storage key
    /// they were loaded under.
    /// </summary>
    private static readonly HashSet<long> MyCells = new HashSet<long>();
    private static string _cellsWorld;
    private static bool _linesChanged;
    /// <summary>
    /// Starts at -1 so that the first Refresh always publishes its runs.
    /// </summary>
    private static int _visibleCount = -1;
    private static float _nextVisible;

    internal static bool InGame => On && _inGame != null && _inGame.Value;

    internal static void Bind(ConfigFile config)
    {
      _enabled = ConfigCategories.BindConfig(config, "Roads", "MapRoads", true, "EN: When true, roads made with the hoe are found and drawn on " +
        "the world map of the QUAVETO guide as dashed lines: paved road darker and thicker, leveled ground and path thin. Fields, " +
        "foundations and other wide painted ground are left out. A player gets the roads where their map is explored and those " +
        "they built. The server (or host) finds the roads, so it needs this too. The server value wins. " +
        "RU: Если true, дороги, сделанные мотыгой, находятся и рисуются на карте мира в Свитке знаний QUAVETO пунктиром: мощёная — темнее и " +
        "толще, выровненная земля и тропа — тонко. Поля, основания домов и другая широкая покраска не рисуются. Игроку попадают дороги там, " +
        "где его карта разведана, и те, что он построил сам. Дороги ищет сервер (или хост). Решает сервер.", synced: true, order: 5);
      _inGame = ConfigCategories.BindConfig(config, "Roads", "MapRoadsInGame", false, "EN: When true, the same dashed roads are also drawn on " +
        "the game's own maps (large map and minimap). Each player's own setting. " +
        "RU: Если true, те же дороги пунктиром рисуются и на картах самой игры (большая карта и миникарта). " +
        "Своя настройка у каждого игрока.", synced: false, order: 6);
      _maxWidth = ConfigCategories.BindConfig(config, "Roads", "MapMaxWidth", 8f, "EN: Painted ground wider than this many meters counts as " +
        "an area (field, foundation, yard) and is not drawn. The hoe's road tools paint about 4 m (path), 4.5 m (paved) and 6 m (level " +
        "ground). " +
        "RU: Покраска шире стольких метров считается площадкой (поле, основание дома, двор) и не рисуется. " +
        "Инструменты мотыги красят примерно 4 м (тропа), 4,5 м (мощёная) и 6 м (выровнять землю).", synced: true, order: 7, acceptableValues: new AcceptableValueRange<float>(3f, 30f));
      _minLength = ConfigCategories.BindConfig(config, "Roads", "MapMinLength", 30f, "EN: Road networks shorter than this many meters " +
        "(bits around buildings, dug pits) are not drawn. " +
        "RU: Сети дорог короче стольких метров (обрезки у построек, ямы) не рисуются.", synced: true, order: 8, acceptableValues: new AcceptableValueRange<float>(5f, 1000f));
      // Width and length changes force the next pass to rebuild every zone. Toggling MapRoads also
      // makes clients refresh at once, and MapRoadsInGame only needs the overlays redrawn.
      _maxWidth.SettingChanged += (_, __) => { _settingsChanged = true; };
      _minLength.SettingChanged += (_, __) => { _settingsChanged = true; };
      _enabled.SettingChanged += (_, __) => { _settingsChanged = true; _linesChanged = true; };
      _inGame.SettingChanged += (_, __) => { Version++; };
    }

    private static bool On => _enabled != null && _enabled.Value;

    private static void ServerTick()
    {
      if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null)
        return;
      // A finished packet is delivered first, even when the feature has just been turned off.
      if (_finished != null)
      {
        byte[] done = _finished;
        _finished = null;
        // A new game started while it was being found: the finished packet is
        // thrown away.
        if (_finishedGeneration == _generation)
        {
          _payload = done;
          _published = true;
          ZPackage pkg = new ZPackage();
          pkg.Write(done);
          // Target 0 sends the packet to every peer.
          ZRoutedRpc.instance.InvokeRoutedRPC(0L, LinesRpc, pkg);
        }
      }
      // No pass starts while the feature is off, while a worker is busy, or before PassSeconds
      // have elapsed since the last completed scan.
      if (!On || _working != 0 || Time.time < _nextPass)
        return;
      // The roads are read from the terrain modification objects.
      if (_prefab == null)
      {
        // The prefab name is resolved once from the zone prefab's Heightmap, falling back to the
        // literal name when none is found.
        Heightmap sample = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
          ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>() : null;
        _prefab = sample != null && sample.m_terrainCompilerPrefab != null ? sample.m_terrainCompilerPrefab.name : "_TerrainCompiler";
      }
      // The search returns false until it has covered every object, so the pass continues from
      // _index on later frames.
      if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(_prefab, Found, ref _index))
        return;
      _index = 0;
      _nextPass = Time.time + PassSeconds;
      List<ZoneJob> jobs = new List<ZoneJob>();
      HashSet<ZDOID> seen = new HashSet<ZDOID>();
      foreach (ZDO zdo in Found)
      {
        if (zdo == null || !zdo.IsValid())
          continue;
        seen.Add(zdo.m_uid);
        // New or changed objects become jobs carrying a copy of their data reference and position.
        if (!Revisions.TryGetValue(zdo.m_uid, out uint version) || version != zdo.DataRevision)
        {
          Revisions[zdo.m_uid] = zdo.DataRevision;
          byte[] data = zdo.GetByteArray(ZDOVars.s_TCData, null);
          Vector3 pos = zdo.GetPosition();
          jobs.Add(new ZoneJob { Id = zdo.m_uid, X = pos.x, Z = pos.z, Data = data });
        }
      }
      Found.Clear();
      // Objects not seen in this pass get jobs with no data, which makes the worker clear their
      // zones.
      List<ZDOID> gone = new List<ZDOID>();
      foreach (ZDOID id in Revisions.Keys)
      {
        if (!seen.Contains(id))
          gone.Add(id);
      }
      foreach (ZDOID id in gone)
      {
        Revisions.Remove(id);
        jobs.Add(new ZoneJob { Id = id });
      }
      bool all = _settingsChanged;
      // When nothing is published yet, the pass still runs with no jobs, so a world without roads
      // also gets a packet.
      if (jobs.Count == 0 && !all && _published)
        return; // Nothing changed, and the packet is already sent
      _settingsChanged = false;
      _working = 1;
      float width = _maxWidth.Value;
      float length = _minLength.Value;
      string world = ZNet.instance.GetWorldName();
      // Every value is captured here so the worker reads no config or swapped statics.
      int generation = _generation;
      RoadGeometry geometry = _geometry;
      Dictionary<ZDOID, long> zoneOf = _zoneOf;
      ThreadPool.QueueUserWorkItem(_ => Work(geometry, zoneOf, jobs, width, length, all, world, generation));
    }

    private static void Work(RoadGeometry geometry, Dictionary<ZDOID, long> zoneOf, List<ZoneJob> jobs, float width, float length, bool all, string world, int generation)
    {
      // Each job first clears the zone it set before, then sets the new one. Only zones with
      // painted cells are recorded, so an object whose paint was removed leaves nothing behind.
      // _finishedGeneration is written before _finished, so ServerTick sees the matching
      // generation when it takes the packet. Only the first failure is logged, and _working is
      // always reset so later passes can run.
      try
      {
        foreach (ZoneJob job in jobs)
        {
          if (zoneOf.TryGetValue(job.Id, out long old))
          {
            // A side of 0 with null types clears the zone at that origin.
            geometry.SetZone(RoadGeometry.High(old), RoadGeometry.Low(old), 0, null);
            zoneOf.Remove(job.Id);
          }
          if (job.Data != null && Parse(job.Data, job.X, job.Z, out int x0, out int z0, out int side, out byte[] types))
          {
            geometry.SetZone(x0, z0, side, types);
            if (types != null)
              zoneOf[job.Id] = RoadGeometry.Pack(x0, z0);
          }
        }
        List<RoadGeometry.Line> lines = geometry.Rebuild(width, length, all);
        _finishedGeneration = generation;
        _finished = Encode(world, lines);
      }
      catch (Exception ex)
      {
        if (!_warned)
        {
          _warned = true;
          Shared.Log.LogWarning("QUAVETO: could not find the roads for the map: " + ex.Message);
        }
      }
      finally
      {
        _working = 0;
      }
    }

    private static bool Parse(byte[] data, float x, float z, out int x0, out int z0, out int side, out byte[] types)
    {
      // Decompresses the terrain data and skips a header of two ints, a vector and a float. Next
      // come the height entries, each a flag followed by two floats when set, and then the paint
      // grid. Both grid sizes must be perfect squares with a side of at least 2, otherwise false
      // is returned. Origin example: with a 65×65 height grid, step is 64, so an object at x =
      // 100.4 gives x0 = 100 − 32 − 1 = 67.
      x0 = z0 = side = 0;
      types = null;
      ZPackage pkg = new ZPackage(Utils.Decompress(data));
      pkg.ReadInt();
      pkg.ReadInt();
      pkg.ReadVector3();
      pkg.ReadSingle();
      int hsize = pkg.ReadInt();
      for (int i = 0; i < hsize; i++)
      {
        if (pkg.ReadBool())
        {
          pkg.ReadSingle();
          pkg.ReadSingle();
        }
      }
      int tsize = pkg.ReadInt();
      side = (int)Math.Round(Math.Sqrt(tsize));
      int hside = (int)Math.Round(Math.Sqrt(hsize));
      if (side < 2 || side * side != tsize || hside < 2 || hside * hside != hsize)
        return false;
      int step = hside - 1;
      x0 = (int)Math.Round(x) - step / 2 - 1;
      z0 = (int)Math.Round(z) - step / 2 - 1;
      for (int i = 0; i < tsize; i++)
      {
        if (!pkg.ReadBool())
          continue;
        float height = pkg.ReadSingle();
        float modified = pkg.ReadSingle();
        float overridden = pkg.ReadSingle();
        pkg.ReadSingle();
        // A second value above 0.5 marks no road. Otherwise, a third value of at least 0.5 gives
        // Paved, and a first value of at least 0.5 gives Dirt. The array is allocated lazily, so a
        // zone without painted cells leaves types null.
        byte value = modified > 0.5f ? (byte)0 : (overridden >= 0.5f ? RoadGeometry.Paved : (height >= 0.5f ? RoadGeometry.Dirt : (byte)0));
        if (value > 0)
        {
          types = types ?? new byte[tsize];
          types[i] = value;
        }
      }
      return true;
    }

    private static byte[] Encode(string world, List<RoadGeometry.Line> lines)
    {
      // The format is a version byte, the world name, the line count, then for each line its type,
      // a ushort point count capped at 65535, and the coordinates as shorts in half-metre units,
      // clamped to the short range. For example, 123.26 becomes round(246.52) = 247, which decodes
      // as 123.5. The reachable range is about ±16383 m.
      using (MemoryStream stream = new MemoryStream())
      using (BinaryWriter w = new BinaryWriter(stream))
      {
        w.Write((byte)1);
        w.Write(world ?? "");
        w.Write(lines.Count);
        foreach (RoadGeometry.Line line in lines)
        {
          int count = Math.Min(65535, line.Points.Length / 2);
          w.Write(line.Type);
          w.Write((ushort)count);
          for (int i = 0; i < count * 2; i++)
            w.Write((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(line.Points[i] * 2))));
        }
        w.Flush();
        return stream.ToArray();
      }
    }

    private static List<RoadGeometry.Line> Decode(byte[] data, out string world)
    {
      // Mirrors Encode. The version byte is read and not checked, and every line is densified for
      // the visibility test.
      List<RoadGeometry.Line> lines = new List<RoadGeometry.Line>();
      using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
      {
        r.ReadByte();
        world = r.ReadString();
        int count = r.ReadInt32();
        for (int l = 0; l < count; l++)
        {
          byte type = r.ReadByte();
          float[] points = new float[r.ReadUInt16() * 2];
          for (int i = 0; i < points.Length; i++)
            points[i] = r.ReadInt16() / 2f;
          lines.Add(new RoadGeometry.Line { Type = type, Points = Dense(points) });
        }
      }
      return lines;
    }

    // Adds points along every segment, at most Densify metres apart, so that the
    // visibility test follows the whole line.
    private static float[] Dense(float[] raw)
    {
      // Fewer than two points are returned as they are.
      if (raw.Length < 4)
        return raw;
      List<float> dense = new List<float> { raw[0], raw[1] };
      for (int i = 2; i + 1 < raw.Length; i += 2)
      {
        float ax = raw[i - 2];
        float az = raw[i - 1];
        float bx = raw[i];
        float bz = raw[i + 1];
        float segment = Mathf.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
        // Example: a 10 m segment gives ceil(10/4) = 3 pieces about 3.33 m apart; a zero-length
        // segment still gives 1 piece and repeats its end point.
        int pieces = Mathf.Max(1, Mathf.CeilToInt(segment / Densify));
        for (int p = 1; p <= pieces; p++)
        {
          dense.Add(ax + (bx - ax) * p / pieces);
          dense.Add(az + (bz - az) * p / pieces);
        }
      }
      return dense.ToArray();
    }

    private static void OnLines(long sender, ZPackage pkg)
    {
      try
      {
        // The whole list is replaced, and _linesChanged makes the next Refresh run at once. A
        // malformed packet only logs a warning and keeps the old lines.
        List<RoadGeometry.Line> lines = Decode(pkg.ReadByteArray(), out string world);
        // Lines of another world are ignored.
        if (ZNet.instance != null && world != ZNet.instance.GetWorldName())
          return;
        _lines = lines;
        _linesChanged = true;
      }
      catch (Exception ex)
      {
        Shared.Log.LogWarning("QUAVETO: bad road lines from the server: " + ex.Message);
      }
    }

    private static void OnAsk(long sender)
    {
      // Only the asker gets a reply, and only once a packet exists; until then it waits for the
      // next broadcast.
      if (_payload == null || ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
        return;
      ZPackage pkg = new ZPackage();
      pkg.Write(_payload);
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, LinesRpc, pkg);
    }

    private const string LinesRpc = "QUAVETO_RoadLines";
    private const string AskRpc = "QUAVETO_RoadLinesAsk";
    private const string CellsKey = "QUAVETO_RoadCells_";
    private const int CellSize = 16;
    private const float PassSeconds = 30f;
    private const float Densify = 4f;
    /// <summary>
    /// The vertex count at which Draw stops adding quads to one overlay mesh.
    /// </summary>
    private const int MaxVertices = 60000;

    private static long Cell(float x, float z)
    {
      // Floor keeps negative coordinates in their own cell; for example, x = −3 gives floor(−0.19)
      // = −1, not 0.
      return RoadGeometry.Pack(Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize));
    }

    private static string CellsName()
    {
      // The world name is part of the key, so cells of different worlds stay apart in the player's
      // custom data.
      return CellsKey + (ZNet.instance != null ? ZNet.instance.GetWorldName() : "");
    }

    private static void LoadCells(Player player)
    {
      MyCells.Clear();
      _cellsWorld = CellsName();
      if (player.m_customData == null || !player.m_customData.TryGetValue(_cellsWorld, out string saved) || string.IsNullOrEmpty(saved))
        return;
      // The saved form is "cx,cz;cx,cz", and any part that fails to parse is skipped.
      foreach (string part in saved.Split(';'))
      {
        int sep = part.IndexOf(',');
        if (sep > 0 && int.TryParse(part.Substring(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cx) &&
            int.TryParse(part.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cz))
          MyCells.Add(RoadGeometry.Pack(cx, cz));
      }
    }

    private static void Remember(Player player, Vector3 at)
    {
      // The cells are reloaded when the world changed since they were last loaded. A cell already
      // known changes nothing, and otherwise the whole set is written back as one string.
      if (_cellsWorld != CellsName())
        LoadCells(player);
      if (!MyCells.Add(Cell(at.x, at.z)) || player.m_customData == null)
        return;
      StringBuilder sb = new StringBuilder(MyCells.Count * 8);
      foreach (long cell in MyCells)
      {
        if (sb.Length > 0)
          sb.Append(';');
        sb.Append(RoadGeometry.High(cell).ToString(CultureInfo.InvariantCulture)).Append(',')
          .Append(RoadGeometry.Low(cell).ToString(CultureInfo.InvariantCulture));
      }
      player.m_customData[_cellsWorld] = sb.ToString();
      _linesChanged = true;
    }

    private static bool Mine(float x, float z)
    {
      // The 3×3 neighbourhood counts. Example: a piece placed at (10,10) is in cell (0,0). A point
      // at (30,5) in cell (1,0) counts, and a point at (40,5) in cell (2,0) does not.
      int cx = Mathf.FloorToInt(x / CellSize);
      int cz = Mathf.FloorToInt(z / CellSize);
      for (int dx = -1; dx <= 1; dx++)
        for (int dz = -1; dz <= 1; dz++)
          if (MyCells.Contains(RoadGeometry.Pack(cx + dx, cz + dz)))
            return true;
      return false;
    }

    private static void Refresh(Minimap map)
    {
      // The large map is refreshed every 1.5 seconds, otherwise every 5 seconds;
      // new lines are taken at once.
      bool large = map.m_mode == Minimap.MapMode.Large;
      // Between intervals, Refresh runs only when new lines or cells arrived.
      if (!_linesChanged && Time.time < _nextVisible)
        return;
      _nextVisible = Time.time + (large ? 1.5f : 5f);
      bool resync = _linesChanged;
      _linesChanged = false;
      BitArray explored = Explored != null ? Explored(map) : null;
      BitArray others = ExploredOthers != null ? ExploredOthers(map) : null;
      int size = map.m_textureSize;
      float pixel = map.m_pixelSize;
      List<Run> runs = new List<Run>();
      int visible = 0;
      // With the feature off or a bitmap of an unexpected size, no runs are built, which empties
      // the overlays.
      if (On && explored != null && explored.Length == size * size)
      {
        List<float> world = new List<float>();
        foreach (RoadGeometry.Line line in _lines)
        {
          world.Clear();
          for (int i = 0; i + 1 < line.Points.Length; i += 2)
          {
            float x = line.Points[i];
            float z = line.Points[i + 1];
            // World to map pixel: for example, with size 2048 and pixel 12, x = 120 gives 10 +
            // 1024 = 1034.
            int px = Mathf.FloorToInt(x / pixel + size / 2f);
            int pz = Mathf.FloorToInt(z / pixel + size / 2f);
            int index = pz * size + px;
            if ((px >= 0 && pz >= 0 && px < size && pz < size && (explored.Get(index) || (others != null && others.Length == explored.Length && others.Get(index)))) || Mine(x, z))
            {
              world.Add(x);
              world.Add(z);
              visible++;
            }
            else
            {
              // A hidden point ends the visible run.
              Close(runs, line.Type, world, size, pixel);
            }
          }
          Close(runs, line.Type, world, size, pixel);
        }
      }
      // A change is noticed through the number of visible points, unless the lines themselves
      // changed.
      if (resync || visible != _visibleCount)
      {
        _visibleCount = visible;
        Runs.Clear();
        Runs.AddRange(runs);
        Version++;
      }
    }

    private static void Close(List<Run> runs, byte type, List<float> world, int size, float pixel)
    {
      // A run needs at least two points; a lone visible point is dropped, and the buffer is
      // cleared either way for the next run.
      if (world.Count >= 4)
      {
        Vector2[] uv = new Vector2[world.Count / 2];
        for (int i = 0; i < uv.Length; i++)
          uv[i] = new Vector2((world[i * 2] / pixel + size / 2f) / size, (world[i * 2 + 1] / pixel + size / 2f) / size);
        runs.Add(new Run { Type = type, World = world.ToArray(), Uv = uv });
      }
      world.Clear();
    }

    internal static void AppendJson(StringBuilder json)
    {
      // The output starts with a comma, so the caller must already have written a field of the
      // object. Each run becomes [type, x, z, ...].
      json.Append(",\"roads\":[");
      bool first = true;
      if (On)
      {
        foreach (Run run in Runs)
        {
          if (!first)
            json.Append(',');
          first = false;
          // Every other point and the last one, rounded to whole metres.
          json.Append('[').Append(run.Type);
          for (int i = 0; i < run.World.Length; i += 2)
          {
            // Example: with 5 pairs at i = 0, 2, 4, 6, 8, the pairs at 0, 4 and 8 are kept; with 4
            // pairs, those at 0, 4 and 6 are kept.
            if (i % 4 != 0 && i != run.World.Length - 2)
              continue;
            json.Append(',').Append(Mathf.RoundToInt(run.World[i]).ToString(CultureInfo.InvariantCulture))
              .Append(',').Append(Mathf.RoundToInt(run.World[i + 1]).ToString(CultureInfo.InvariantCulture));
          }
          json.Append(']');
        }
      }
      json.Append(']');
    }

    // Each dash is a quad over a slightly larger dark one; segments are clipped to
    // the image plus a margin.
    internal static void Draw(VertexHelper vh, Rect uv, Rect rect, bool small)
    {
      if (!InGame || Runs.Count == 0 || uv.width <= 0f || uv.height <= 0f)
        return;
      // sx and sy convert uv units to local pixels, and the span adds a 30 px margin so dashes at
      // the edge are not cut short.
      float sx = rect.width / uv.width;
      float sy = rect.height / uv.height;
      Rect span = new Rect(rect.xMin - 30f, rect.yMin - 30f, rect.width + 60f, rect.height + 60f);
      foreach (Run run in Runs)
      {
        bool paved = run.Type == RoadGeometry.Paved;
        // The width is halved because the normal is applied on both sides of the centre line.
        float width = (paved ? (small ? 2.6f : 3.6f) : (small ? 1.6f : 2.3f)) / 2f;
        // The pattern is in local pixels: paved roads use 9 on and 4 off, with a period of 13, and
        // the others use 6 on and 5 off, with a period of 11.
        double dash = paved ? 9d : 6d;
        double period = dash + (paved ? 4d : 5d);
        Color32 color = paved ? new Color32(255, 255, 255, 240) : new Color32(255, 255, 255, 220);
        // A dark backing around every dash, so the road stays readable over the
        // grass tiles, the sea and the snow of every biome.
        Color32 shadow = new Color32(0, 0, 0, 130);
        // Distance along the whole run, kept across skipped and clipped segments so the dash
        // pattern never restarts mid-run.
        double travelled = 0d;
        Vector2 prev = Local(run.Uv[0], uv, rect, sx, sy);
        for (int i = 1; i < run.Uv.Length; i++)
        {
          Vector2 point = Local(run.Uv[i], uv, rect, sx, sy);
          Vector2 delta = point - prev;
          double length = delta.magnitude;
          if (length <= 0.001 || !Clip(prev, delta, span, out float t0, out float t1))
          {
            travelled += length;
            prev = point;
            continue;
          }
          Vector2 step = delta / (float)length;
          Vector2 normal = new Vector2(-step.y, step.x) * width;
          // A little wider than the line itself, so the dark edge shows.
          Vector2 outer = new Vector2(-step.y, step.x) * (width + 0.8f);
          // The part of the dash pattern this segment covers.
          double a = travelled + t0 * length;
          double b = travelled + t1 * length;
          // Example: with a = 20, b = 40 and period 13, tiles 1 to 3 give dashes 20–22, 26–35 and
          // 39–40.
          for (long tile = (long)Math.Floor(a / period); tile <= (long)Math.Floor(b / period); tile++)
          {
            double s = Math.Max(a, tile * period);
            double e = Math.Min(b, tile * period + dash);
            if (e <= s)
              continue;
            Vector2 from = prev + step * (float)(s - travelled);
            Vector2 to = prev + step * (float)(e - travelled);
            // The shadow quad extends 0.8 px beyond the dash at both ends.
            Quad(vh, from - step * 0.8f, to + step * 0.8f, outer, shadow);
            Quad(vh, from, to, normal, color);
            // Hitting the cap ends the whole draw, not just this run.
            if (vh.currentVertCount > MaxVertices)
              return;
          }
          travelled += length;
          prev = point;
        }
      }
    }

    // Liang-Barsky: only the part of a segment inside the span is drawn.
    private static bool Clip(Vector2 a, Vector2 delta, Rect r, out float t0, out float t1)
    {
      // Each edge test narrows t0 and t1, the fractions of the segment that lie inside the
      // rectangle.
      t0 = 0f;
      t1 = 1f;
      return ClipEdge(-delta.x, a.x - r.xMin, ref t0, ref t1)
          && ClipEdge(delta.x, r.xMax - a.x, ref t0, ref t1)
          && ClipEdge(-delta.y, a.y - r.yMin, ref t0, ref t1)
          && ClipEdge(delta.y, r.yMax - a.y, ref t0, ref t1)
          && t1 > t0;
    }

    private static bool ClipEdge(float p, float q, ref float t0, ref float t1)
    {
      // A segment parallel to an edge is kept only when it lies on the inner side of that edge.
      if (p == 0f)
        return q >= 0f;
      float r = q / p;
      // A negative p means the segment enters through this edge, so t0 rises; a positive p means
      // it leaves, so t1 falls.
      if (p < 0f)
      {
        if (r > t1)
          return false;
        if (r > t0)
          t0 = r;
      }
      else
      {
        if (r < t0)
          return false;
        if (r < t1)
          t1 = r;
      }
      return true;
    }

    private static Vector2 Local(Vector2 point, Rect uv, Rect rect, float sx, float sy)
    {
      // Maps a texture coordinate inside the visible uvRect into the graphic's local rectangle.
      return new Vector2(rect.xMin + (point.x - uv.xMin) * sx, rect.yMin + (point.y - uv.yMin) * sy);
    }

    private static void Quad(VertexHelper vh, Vector2 from, Vector2 to, Vector2 side, Color32 color)
    {
      // Four corners at from ± side and to ± side, joined into two triangles that share the
      // diagonal.
      int at = vh.currentVertCount;
      UIVertex vertex = UIVertex.simpleVert;
      vertex.color = color;
      vertex.position = (Vector3)(from + side);
      vh.AddVert(vertex);
      vertex.position = (Vector3)(to + side);
      vh.AddVert(vertex);
      vertex.position = (Vector3)(to - side);
      vh.AddVert(vertex);
      vertex.position = (Vector3)(from - side);
      vh.AddVert(vertex);
      vh.AddTriangle(at, at + 1, at + 2);
      vh.AddTriangle(at + 2, at + 3, at);
    }

    // The overlay fills the map image and sits beneath its other children.
    private static void Attach(RawImage map, bool small)
    {
      // The named child prevents a second overlay on the same image. The anchors stretch it over
      // the image, and raycastTarget is off so clicks reach the map.
      if (map == null || map.transform.Find("QUAVETO_Roads") != null)
        return;
      GameObject holder = new GameObject("QUAVETO_Roads", typeof(RectTransform));
      RectTransform rt = (RectTransform)holder.transform;
      rt.SetParent(map.transform, false);
      rt.SetAsFirstSibling();
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = Vector2.zero;
      rt.offsetMax = Vector2.zero;
      RoadLines lines = holder.AddComponent<RoadLines>();
      lines.Map = map;
      lines.Small = small;
      lines.raycastTarget = false;
    }
  }

  // One per map image: keeps its own vertex mesh, rebuilt only when the roads
  // change or the map is panned or zoomed (uvRect changes).
  internal sealed class RoadLines : MaskableGraphic
  {
    private int _version = -1;
    /// <summary>
    /// True while the mesh is known to be empty because the overlay is off, so idle frames return
    /// early.
    /// </summary>
    private bool _empty = true;
    internal RawImage Map;
    internal bool Small;
    private Rect _uv;

    private void LateUpdate()
    {
      if (Map == null)
        return;
      bool on = RoadMap.InGame;
      if (!on && _empty)
        return;
      Rect uv = Map.uvRect;
      // The mesh is rebuilt on a pan or zoom, on a new Version, or once when drawing is turned
      // off; after that, _empty stops further rebuilds.
      if (uv != _uv || _version != RoadMap.Version || !on)
      {
        _uv = uv;
        _version = RoadMap.Version;
        _empty = !on;
        SetVerticesDirty();
      }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
      // Draw adds nothing when drawing is off, so clearing first leaves an empty mesh.
      vh.Clear();
      if (Map != null)
        RoadMap.Draw(vh, Map.uvRect, rectTransform.rect, Small);
    }
  }
}
