namespace QUAVETO;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Localization = global::Localization;

/// <summary>Writes the map of the current world as this player has explored it, with its pins, for the guide's map tab:
/// a JPG and a JSON file per world.</summary>
static class MapExport
{
  /// <summary>Every world gets its own folder of files here.</summary>
  const string Folder = "QUAVETO-Map";
  const float FirstDelay = 20f;
  const float Every = 300f;

  /// <summary>Output pixels per map texel at most; <see cref="MaxSide"/> caps the longer side.</summary>
  const int PixelsPerTexel = 8;
  const int MaxSide = 2560;

  /// <summary>The smallest span, in texels, and the smallest margin around what has been explored.</summary>
  const int MinSpan = 128;
  const int MinMargin = 24;

  /// <summary>The drawing is Valheim's own: the large map's material, given the box and the light to draw with.</summary>
  static readonly AccessTools.FieldRef<Minimap, Material> LargeMaterial = Shared.FieldRef<Minimap, Material>("m_mapLargeShader");
  static readonly AccessTools.FieldRef<Minimap, System.Collections.BitArray> Explored = Shared.FieldRef<Minimap, System.Collections.BitArray>("m_explored");
  static readonly AccessTools.FieldRef<Minimap, System.Collections.BitArray> ExploredOthers = Shared.FieldRef<Minimap, System.Collections.BitArray>("m_exploredOthers");
  static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = Shared.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");
  static readonly int ZoomId = Shader.PropertyToID("_zoom");
  static readonly int PixelSizeId = Shader.PropertyToID("_pixelSize");
  static readonly int CenterId = Shader.PropertyToID("_mapCenter");
  static readonly int SunColorId = Shader.PropertyToID("_SunColor");
  static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");
  static readonly int SunFogId = Shader.PropertyToID("_SunFogColor");
  static readonly int SunDirId = Shader.PropertyToID("_SunDir");

  /// <summary>Pin types left out of the export and of the saved icons.</summary>
  static readonly HashSet<Minimap.PinType> Passing = new()
  {
    Minimap.PinType.Player, Minimap.PinType.Ping, Minimap.PinType.Shout, Minimap.PinType.EventArea, Minimap.PinType.RandomEvent, Minimap.PinType.None,
  };

  /// <summary>Each player's own setting, off by default.</summary>
  static ConfigEntry<bool> _enabled = null!;
  static float _next;

  /// <summary>One export at a time.</summary>
  static int _busy;

  /// <summary>The pin icons are saved once per session.</summary>
  static bool _iconsDone;
  static bool _warned;

  /// <summary>A job whose JPEG could not be encoded off the main thread: finished on the main thread at the next frame.</summary>
  static Job? _handed;
  internal static void Bind(ConfigFile config)
  {
    _enabled = config.BindConfig("Chronicle", "SaveMap", false,
      "EN: When true, the map of the current world as this player has explored it (with the pins) is saved to BepInEx\\config\\QUAVETO-Map\\<world>\\ every 5 minutes and at every save, for the map in the QUAVETO guide. Each player's own setting. " +
      "RU: Если true, карта текущего мира — какой её разведал этот игрок, с метками — сохраняется в BepInEx\\config\\QUAVETO-Map\\<мир>\\ раз в 5 минут и при каждом сохранении, для карты в Свитке знаний QUAVETO. Своя настройка у каждого игрока.",
      false, 3);
  }

  /// <summary>On the game thread: reads the explored area and the pins, and renders the map.</summary>
  static Job? Collect()
  {
    Minimap map = Minimap.instance;
    Player? player = Player.m_localPlayer;
    if (map == null || player == null || ZNet.instance == null || Explored == null) return null;

    Material material = (LargeMaterial != null ? LargeMaterial(map) : null) ?? (map.m_mapImageLarge != null ? map.m_mapImageLarge.material : null)!;
    BitArray explored = Explored(map);
    BitArray shared = ExploredOthers != null ? ExploredOthers(map) : null!;
    int size = map.m_textureSize;
    if (material == null || explored == null || explored.Length != size * size) return null;

    int[] own = Words(explored);
    int[] others = shared != null && shared.Length == explored.Length ? Words(shared) : null!;
    if (!Bounds(own, others, size, out Area area)) return null;
    Frame(ref area, size);

    int texelWidth = area.X1 - area.X0 + 1;
    int texelHeight = area.Y1 - area.Y0 + 1;
    // Capped both ways: at most 8 pixels per texel, and the longer side at most 2560. A 400 by 200
    // texel box gives min(8, 2560/400) = 6.4, so 2560 by 1280 pixels.
    float scale = Math.Min(PixelsPerTexel, (float)MaxSide / Math.Max(texelWidth, texelHeight));
    // Never below 64 pixels on a side, even for a tiny explored box.
    int width = Math.Max(64, Mathf.RoundToInt(texelWidth * scale));
    int height = Math.Max(64, Mathf.RoundToInt(texelHeight * scale));

    byte[] pixels = Draw(material, size, map.m_pixelSize, area, width, height);
    if (pixels == null) return null;

    float pixel = map.m_pixelSize;
    float centre = size / 2f;
    string world = ZNet.instance.GetWorldName();

    return new()
    {
      Folder = Path.Combine(Path.Combine(Paths.ConfigPath, Folder), Chronicle.SafeName(world)),
      Json = Describe(map, player, world, size, width, height,
        new[] { (area.X0 - centre) * pixel, (area.Y0 - centre) * pixel, (area.X1 + 1 - centre) * pixel, (area.Y1 + 1 - centre) * pixel },
        Math.Min(1f, Count(own) / (Mathf.PI * 10000f / pixel * (10000f / pixel)))),
      Pixels = pixels,
      Width = width,
      Height = height,
    };
  }

  static int[] Words(System.Collections.BitArray bits)
  {
    // Rounded up to whole 32-bit words, so a bit count that is not a multiple of 32 still fits.
    int[] words = new int[(bits.Length + 31) / 32];
    bits.CopyTo(words, 0);
    return words;
  }

  static int Count(int[] words)
  {
    int n = 0;
    // Each pass clears the lowest set bit, so the loop runs once per set bit.
    foreach (int word in words) for (uint bits = (uint)word; bits != 0; bits &= bits - 1) n++;
    return n;
  }

  /// <summary>The part of the world anyone has explored, as texels of the fog.</summary>
  static bool Bounds(int[] own, int[] shared, int size, out Area area)
  {
    // Starts inverted, so X1 stays -1 only when no bit at all is set.
    area = new() { X0 = int.MaxValue, Y0 = int.MaxValue, X1 = -1, Y1 = -1 };

    for (int word = 0; word < own.Length; word++)
    {
      // The shared array may be missing or shorter than the player's own; missing words count as
      // unexplored.
      uint any = (uint)(own[word] | (shared != null && word < shared.Length ? shared[word] : 0));
      if (any == 0) continue;

      for (int bit = 0; bit < 32; bit++)
      {
        // The bit order matches BitArray.CopyTo, where bit i of word w is index w*32+i. The fog is
        // laid out row by row, size texels per row.
        if ((any & (1 << bit)) == 0) continue;
        int index = word * 32 + bit;
        int x = index % size;
        int y = index / size;
        area.X0 = Math.Min(area.X0, x);
        area.X1 = Math.Max(area.X1, x);
        area.Y0 = Math.Min(area.Y0, y);
        area.Y1 = Math.Max(area.Y1, y);
      }
    }

    return area.X1 >= 0;
  }

  /// <summary>A margin round the explored part, at least <see cref="MinSpan"/> texels each way, and neither side less
  /// than half the other.</summary>
  static void Frame(ref Area area, int size)
  {
    // The margin is a twelfth of the longer explored side, and never less than 24 texels.
    int margin = Math.Max(MinMargin, Math.Max(area.X1 - area.X0, area.Y1 - area.Y0) / 12);
    area.X0 -= margin;
    area.Y0 -= margin;
    area.X1 += margin;
    area.Y1 += margin;

    int width = Math.Max(MinSpan, area.X1 - area.X0 + 1);
    int height = Math.Max(MinSpan, area.Y1 - area.Y0 + 1);
    // Each side is at least half the other, so a thin strip of exploration still gives a usable
    // picture.
    width = Math.Max(width, height / 2);
    height = Math.Max(height, width / 2);

    Grow(ref area.X0, ref area.X1, width, size);
    Grow(ref area.Y0, ref area.Y1, height, size);
  }

  static void Grow(ref int low, ref int high, int span, int size)
  {
    // A span larger than the map is cut to the whole map.
    span = Math.Min(span, size);
    int middle = (low + high) / 2;
    low = middle - span / 2;
    high = low + span - 1;
    // After centring, the box is slid back inside 0..size-1 without changing its span. Because
    // span never exceeds size, both clamps cannot push it out again.
    if (low < 0) { high -= low; low = 0; }
    if (high > size - 1) { low -= high - (size - 1); high = size - 1; }
  }

  /// <summary>Renders the chosen part of the map with the large map's material, lit as at noon, and returns its raw
  /// RGBA pixels.</summary>
  static byte[] Draw(Material material, int size, float pixel, Area area, int width, int height)
  {
    float left = (float)area.X0 / size;
    float top = (float)area.Y0 / size;
    float right = (float)(area.X1 + 1) / size;
    float bottom = (float)(area.Y1 + 1) / size;
    // Zoom is the box height as a fraction of the map. The shader's pixel size is set to 200/zoom
    // below, so a smaller box gets a larger value.
    float zoom = bottom - top;

    // Box centre in world metres. The shader takes it on x and z, with y unused.
    Vector3 centre = new(((left + right) / 2f * size - size / 2f) * pixel, 0f, ((top + bottom) / 2f * size - size / 2f) * pixel);

    // Restored once the picture is read.
    bool hasZoom = material.HasProperty(ZoomId), hasPixel = material.HasProperty(PixelSizeId), hasCentre = material.HasProperty(CenterId);
    float oldZoom = hasZoom ? material.GetFloat(ZoomId) : 0f;
    float oldPixel = hasPixel ? material.GetFloat(PixelSizeId) : 0f;
    Vector4 oldCentre = hasCentre ? material.GetVector(CenterId) : Vector4.zero;
    Color oldSun = Shader.GetGlobalColor(SunColorId), oldAmbient = Shader.GetGlobalColor(AmbientId), oldFog = Shader.GetGlobalColor(SunFogId);
    Vector4 oldDirection = Shader.GetGlobalVector(SunDirId);

    // When no environment is available, the globals are neither changed nor restored; the current
    // lighting is used as it stands.
    bool lit = Midday(out Color sun, out Color ambient, out Color fog, out Vector3 direction);
    RenderTexture before = RenderTexture.active;
    RenderTexture copy = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
    Texture2D read = null!;

    try
    {
      if (lit)
      {
        Shader.SetGlobalColor(SunColorId, sun);
        Shader.SetGlobalColor(AmbientId, ambient);
        Shader.SetGlobalColor(SunFogId, fog);
        Shader.SetGlobalVector(SunDirId, direction);
      }
      if (hasZoom) material.SetFloat(ZoomId, zoom);
      if (hasPixel) material.SetFloat(PixelSizeId, 200f / zoom);
      if (hasCentre) material.SetVector(CenterId, centre);

      RenderTexture.active = copy;
      // Areas the shader leaves transparent keep this parchment-like fill.
      GL.Clear(true, true, new Color(0.62f, 0.55f, 0.42f, 1f));
      GL.PushMatrix();
      GL.LoadOrtho();

      material.SetPass(0);
      GL.Begin(GL.QUADS);
      GL.Color(Color.white);

      // Texture coordinates in 0..1 across the fog map pick out just the framed box, stretched
      // over the whole render target.
      GL.TexCoord2(left, top);
      GL.Vertex3(0f, 0f, 0f);
      GL.TexCoord2(left, bottom);
      GL.Vertex3(0f, 1f, 0f);
      GL.TexCoord2(right, bottom);
      GL.Vertex3(1f, 1f, 0f);
      GL.TexCoord2(right, top);
      GL.Vertex3(1f, 0f, 0f);

      GL.End();
      GL.PopMatrix();

      read = new Texture2D(width, height, TextureFormat.RGBA32, false);
      read.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
      // Raw RGBA32 bytes, width*height*4 of them, which is the layout EncodeArrayToJPG is told to
      // expect.
      return read.GetRawTextureData();
    }
    finally
    {
      // The render target, the material and the globals are shared with the in-game map, so every
      // one is put back even when drawing throws.
      RenderTexture.active = before;
      RenderTexture.ReleaseTemporary(copy);
      if (read != null) Object.Destroy(read);
      if (hasZoom) material.SetFloat(ZoomId, oldZoom);
      if (hasPixel) material.SetFloat(PixelSizeId, oldPixel);
      if (hasCentre) material.SetVector(CenterId, oldCentre);
      if (lit)
      {
        Shader.SetGlobalColor(SunColorId, oldSun);
        Shader.SetGlobalColor(AmbientId, oldAmbient);
        Shader.SetGlobalColor(SunFogId, oldFog);
        Shader.SetGlobalVector(SunDirId, oldDirection);
      }
    }
  }

  /// <summary>The sun, ambient and fog colours of a clear day (or the current weather when there is none), and the
  /// direction of the light at noon.</summary>
  static bool Midday(out Color sun, out Color ambient, out Color sunFog, out Vector3 sunDir)
  {
    sun = ambient = sunFog = Color.white;
    sunDir = Vector3.up;

    EnvMan environment = EnvMan.instance;
    if (environment == null) return false;

    EnvSetup setup = environment.m_environments?.Find(e => e != null && e.m_name == "Clear") ?? environment.GetCurrentEnvironment();
    if (setup == null) return false;

    // Day colours and sun angle are used, whatever the current time of day.
    sun = setup.m_sunColorDay * setup.m_lightIntensityDay;
    ambient = setup.m_ambColorDay;
    sunFog = setup.m_fogColorSunDay;

    sunDir = -(Quaternion.Euler(-90f + setup.m_sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(90f, 0f, 0f) * Vector3.forward);
    return true;
  }

  static string Describe(Minimap map, Player player, string world, int size, int width, int height, float[] bounds, float share)
  {
    System.Text.StringBuilder json = new(4096);

    Vector3 position = player.transform.position;
    Vector3 facing = player.transform.forward;

    json.Append("{\"v\":2,\"world\":").Append(Chronicle.Quote(world));
    json.Append(",\"character\":").Append(Chronicle.Quote(Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : ""));
    json.Append(",\"size\":").Append(size);
    json.Append(",\"pixel\":").Append(Num(map.m_pixelSize));
    json.Append(",\"w\":").Append(width).Append(",\"h\":").Append(height);
    json.Append(",\"bounds\":{\"x0\":").Append(Num(bounds[0])).Append(",\"z0\":").Append(Num(bounds[1])).Append(",\"x1\":").Append(Num(bounds[2])).Append(",\"z1\":").Append(Num(bounds[3])).Append('}');
    // Local time with no zone, formatted with the invariant culture so the separators do not
    // change between locales.
    json.Append(",\"time\":").Append(Chronicle.Quote(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)));
    json.Append(",\"day\":").Append(EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);
    json.Append(",\"explored\":").Append(Math.Round(share, 4).ToString(System.Globalization.CultureInfo.InvariantCulture));
    json.Append(",\"player\":{\"x\":").Append(Num(position.x)).Append(",\"z\":").Append(Num(position.z)).Append(",\"dir\":").Append(Num(Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg)).Append('}');

    json.Append(",\"pins\":[");
    bool first = true;
    List<Minimap.PinData> pins = Pins != null ? Pins(map) : null!;
    if (pins != null)
    {
      foreach (Minimap.PinData pin in pins)
      {
        if (pin == null || Passing.Contains(pin.m_type)) continue;
        if (!first) json.Append(',');
        first = false;

        string label = string.IsNullOrEmpty(pin.m_name) ? "" : Localization.instance != null ? Localization.instance.Localize(pin.m_name) : pin.m_name;
        json.Append("{\"n\":").Append(Chronicle.Quote(label));
        json.Append(",\"t\":").Append(Chronicle.Quote(pin.m_type.ToString()));
        json.Append(",\"x\":").Append(Num(pin.m_pos.x)).Append(",\"z\":").Append(Num(pin.m_pos.z));
        json.Append(",\"c\":").Append(pin.m_checked ? "true" : "false");
        // Pins owned by another player are marked as shared.
        json.Append(",\"s\":").Append(pin.m_ownerID != 0 ? "true" : "false").Append('}');
      }
    }
    json.Append(']');

    // Appends further members before the closing brace, so whatever it adds must begin with a
    // comma.
    RoadMap.AppendJson(json);
    json.Append('}');

    return json.ToString();
  }

  /// <summary>
  /// Rounded to 0.1 and written with the invariant culture, so the JSON always uses a dot as the
  /// decimal separator.
  /// </summary>
  static string Num(float value) => Math.Round(value, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>On the game thread: renders the map, then leaves encoding and writing to a pool thread.</summary>
  internal static void Export()
  {
    // Takes the busy flag atomically. Every later path must clear it: directly here when nothing
    // is queued, in Run, or in FinishHanded for a handed-back job.
    if (_enabled == null || !_enabled.Value || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;

    Job job;
    try
    {
      job = Collect()!;
      SaveIcons();
    }
    catch (Exception ex) { Warn(ex); job = null!; }
    if (job == null)
    {
      _busy = 0;
      return;
    }
    // The render and all reads of game state happen above, on the main thread. The worker only
    // gets plain arrays and strings.
    ThreadPool.QueueUserWorkItem(_ => Run(job));
  }

  static void Run(Job job)
  {
    bool handed = false;
    try
    {
      // When the JPEG cannot be encoded here, the job is handed back to the main thread.
      byte[] jpg;
      // Encoding off the main thread can fail or return nothing; either case is treated as a job
      // to hand back.
      try { jpg = ImageConversion.EncodeArrayToJPG(job.Pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, (uint)job.Width, (uint)job.Height, 0, 85); }
      catch (Exception) { jpg = null!; }
      if (jpg == null || jpg.Length == 0)
      {
        // The busy flag stays set, so no new export can start until the main thread finishes this
        // one.
        _handed = job;
        handed = true;
        return;
      }
      Write(job, jpg);
    }
    catch (Exception ex) { Warn(ex); }
    finally { if (!handed) _busy = 0; }
  }

  static void Write(Job job, byte[] jpg)
  {
    Directory.CreateDirectory(job.Folder);
    // The JPG is replaced before the JSON, so for a moment the new picture can sit beside the
    // previous description.
    Replace(Path.Combine(job.Folder, "map.jpg"), jpg);
    Replace(Path.Combine(job.Folder, "map.json"), new System.Text.UTF8Encoding(false).GetBytes(job.Json));
  }

  /// <summary>On the main thread: encodes and writes a job that could not be encoded off it.</summary>
  static void FinishHanded()
  {
    Job job = _handed!;
    if (job == null) return;
    _handed = null;

    Texture2D read = null!;
    try
    {
      read = new Texture2D(job.Width, job.Height, TextureFormat.RGBA32, false);
      read.LoadRawTextureData(job.Pixels);
      read.Apply(false);

      // Main-thread encoding through a temporary texture, the path that works when the array
      // encoder fails.
      Write(job, read.EncodeToJPG(85));
    }
    catch (Exception ex) { Warn(ex); }
    finally
    {
      if (read != null) Object.Destroy(read);
      // Cleared even when writing fails, so exporting resumes on the next timer tick or save.
      _busy = 0;
    }
  }

  /// <summary>Write first, then into place: the guide must never see a file cut off mid-write.</summary>
  static void Replace(string path, byte[] data)
  {
    string temp = path + ".tmp";
    File.WriteAllBytes(temp, data);
    // File.Move on .NET Framework will not overwrite, so the old file is removed first. The guide
    // can briefly find no file at all, but never a partial one.
    if (File.Exists(path)) File.Delete(path);
    File.Move(temp, path);
  }

  /// <summary>
  /// The icon of every pin type not in <see cref="Passing"/>, saved once next to the maps for the guide's key. Files
  /// already on disk are kept.
  /// </summary>
  static void SaveIcons()
  {
    if (_iconsDone || Minimap.instance == null) return;
    // Set before writing, so a failure partway is not retried this session.
    _iconsDone = true;

    string folder = Path.Combine(Path.Combine(Paths.ConfigPath, Folder), "icons");
    Directory.CreateDirectory(folder);

    foreach (Minimap.SpriteData known in Minimap.instance.m_icons)
    {
      // Compared by the sprite's pin type, the same set that is left out of the JSON.
      if (known.m_icon == null || Passing.Contains(known.m_name)) continue;

      string path = Path.Combine(folder, known.m_name + ".png");
      if (File.Exists(path)) continue;

      byte[] png = StaffIcons.SpritePng(known.m_icon);
      if (png != null) File.WriteAllBytes(path, png);
    }
  }

  static void Warn(Exception ex)
  {
    if (_warned) return;
    _warned = true;
    Shared.Log.LogWarning("QUAVETO: could not save the map for the guide: " + ex.Message);
  }

  /// <summary>A new game waits <see cref="FirstDelay"/> seconds before its first export.</summary>
  [HarmonyPatch(typeof(Game), "Start")]
  static class GameStartPatch
  {
    static void Postfix()
    {
      // Zero means not scheduled. The next tick with a local player sets the first export to run
      // FirstDelay seconds later.
      _next = 0f;
    }
  }

  [HarmonyPatch(typeof(Game), "Update")]
  static class TickPatch
  {
    static void Postfix()
    {
      // A job handed back by the worker thread is finished here, before the checks.
      if (_handed != null) FinishHanded();
      // With the setting off or no player, the timer stays where it is.
      if (_enabled == null || !_enabled.Value || Player.m_localPlayer == null) return;
      if (_next <= 0f)
      {
        _next = Time.unscaledTime + FirstDelay;
        return;
      }
      if (Time.unscaledTime >= _next)
      {
        _next = Time.unscaledTime + Every;
        Export();
      }
    }
  }

  /// <summary>Exports after every save of the player profile.</summary>
  [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
  static class SavePatch
  {
    static void Postfix()
    {
      if (Player.m_localPlayer == null) return;
      // Pushes the periodic export back, so a save is not followed shortly by a duplicate.
      _next = Time.unscaledTime + Every;
      Export();
    }
  }

  struct Area
  {
    public int X0, Y0, X1, Y1;
  }

  sealed class Job
  {
    public string Folder = null!, Json = null!;
    public byte[] Pixels = null!;
    public int Width, Height;
  }
}
