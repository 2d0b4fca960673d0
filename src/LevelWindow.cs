/*
 * Builds and runs a full-screen skill-tree window with four parts: a header with level and
 * experience, a tree of clickable skill nodes joined by lines, a detail panel for the chosen node,
 * and a panel of amulet abilities. PlayerUpdate is the per-frame entry point. It opens the window
 * on the configured key and builds the UI the first time through Build. It closes the window on
 * the same key, Escape, death or disable, and otherwise calls Refresh when marked dirty or every
 * half second. Build keeps the changing widgets in static fields and the Views, Links, Pips, Slots
 * and Rows collections, and Refresh only recolors and retexts them from Levels, LevelTree and the
 * equipped class. Clicks go through Select, Spend, AbilityRank and PassiveSpend, and each of these
 * sets _message and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace QUAVETO
{
    // Skill tree: a graph of the nine worlds around Midgard, with the level
    // header, the detail of the chosen skill and the amulet abilities.
    internal static class LevelWindow
    {
        /// <summary>
        /// Design size of the whole window in UI units. Every child is laid out in these units, and
        /// Fit scales the window as one piece so that it fits the screen.
        /// </summary>
        private const float Width = 1600f;
        private const float Height = 900f;
        /// <summary>
        /// Height of the header strip. The tree area starts this far down from the window's top
        /// edge.
        /// </summary>
        private const float Header = 72f;
        private const float NodeSize = 44f;
        private const float KeySize = 76f;
        /// <summary>
        /// Hub diameter. Half of it, 80, is the offset BuildHub uses to center the hub on Midgard
        /// and the distance BuildTree skips when it starts a branch line.
        /// </summary>
        private const float HubSize = 160f;
        /// <summary>
        /// Design size of the tree area and its background picture. SharpenBackground resets the
        /// picture to this size before it measures it, so repeated opens do not build on an earlier
        /// adjustment.
        /// </summary>
        private const float TreeWidth = 1110f;
        /// <summary>
        /// Smallest on-screen window height, in screen pixels, that Fit aims for. On short screens
        /// it raises the share of screen height the window takes, up to 97%.
        /// </summary>
        private const float MinPixels = 760f;
        private const float TreeHeight = 828f;

        /// <summary>
        /// Full-screen dimmer that holds the window. It is null until Build succeeds. Unity's
        /// overloaded equality makes a destroyed object compare as null, so a destroyed root also
        /// leads to a rebuild on the next open.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _window;
        /// <summary>
        /// Time.time after which an open window refreshes again even when nothing marked it dirty.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Font and shared material copied from a HUD text in Build, so that every label made by
        /// Text matches the game's own lettering.
        /// </summary>
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;
        private static Sprite _disc;
        private static Sprite _ring;
        private static TMP_Text _levelNumber;
        private static TMP_Text _levelText;
        private static TMP_Text _xpText;
        private static Image _xpFill;
        private static TMP_Text _capText;
        private static TMP_Text _points;
        private static GameObject _hubSelected;
        private static Image _background;
        /// <summary>
        /// The picture as loaded from the DLL. It is kept so the window can fall back to it, or
        /// resample it again at a new size.
        /// </summary>
        private static Sprite _backgroundSprite;
        /// <summary>
        /// Resampled copy of the tree picture that this class owns. DropFittedBackground destroys
        /// it, together with the sprite made on it, before a new one takes its place or the UI is
        /// rebuilt.
        /// </summary>
        private static Texture2D _backgroundFitted;
        /// <summary>
        /// Two overlapping parts of the detail panel. RefreshDetail turns on exactly one of them,
        /// depending on whether the selected id names a tree node.
        /// </summary>
        private static GameObject _nodePart;
        private static GameObject _hubPart;
        private static Image _worldRing;
        private static Image _worldRune;
        private static TMP_Text _worldText;
        private static TMP_Text _kind;
        private static TMP_Text _name;
        private static TMP_Text _rankText;
        private static TMP_Text _nowLabel;
        private static TMP_Text _now;
        private static TMP_Text _nextLabel;
        private static TMP_Text _next;
        private static TMP_Text _requirements;
        private static Button _add;
        private static TMP_Text _addLabel;
        private static Button _remove;
        private static TMP_Text _messageText;
        private static TMP_Text _hubBody;
        private static TMP_Text _classText;
        private static TMP_Text _noAmulet;
        private static TMP_Text _abilitiesNote;
        private static TMP_Text _talentsNote;
        private static GameObject _talentsButton;

        /// <summary>
        /// Delegate bound to Player's non-public TakeInput method. When the binding is null,
        /// PlayerUpdate skips this check and goes on to the other blockers.
        /// </summary>
        private static readonly Func<Player, bool> TakeInput = Shared.BindMethod<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput", null, null));
        /// <summary>
        /// LoadImage is looked up by name on the ImageConversion module. If the type or the method
        /// is not found, this stays null and LoadSprite returns null for every picture, so the
        /// window is drawn with plain colors.
        /// </summary>
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// Starts true so that the first PlayerUpdate after opening refreshes. MarkDirty sets it
        /// from outside when levels or points change.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Frame on which the window was last closed. MenuPatch reads it so that the Escape which
        /// closed the window is not also handled by the game menu in that frame.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// Id of the selected tree node, or "hub" for Midgard. The window starts with the node "m1"
        /// selected.
        /// </summary>
        private static string _selected = "m1";
        private static string _message = string.Empty;
        /// <summary>
        /// Cache of rune sprites by character. A missing file is cached as null, so its warning is
        /// logged only once.
        /// </summary>
        private static readonly Dictionary<char, Sprite> Runes = new Dictionary<char, Sprite>();
        /// <summary>
        /// Per-node widgets and incoming link lines, keyed by node id with ordinal comparison.
        /// Build fills them once and the refresh methods only change their colors and texts.
        /// </summary>
        private static readonly Dictionary<string, NodeView> Views = new Dictionary<string, NodeView>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Image> Links = new Dictionary<string, Image>(StringComparer.Ordinal);
        private static readonly List<Image> Pips = new List<Image>();
        private static readonly List<SlotView> Slots = new List<SlotView>();
        private static readonly List<RowView> Rows = new List<RowView>();

        internal static bool IsOpen { get { return _root != null && _root.activeSelf; } }

        /// <summary>
        /// Forces a full Refresh on the next PlayerUpdate of an open window, instead of waiting for
        /// the half-second timer.
        /// </summary>
        internal static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Called for the local player each frame. An open window either closes or refreshes, while
        /// a closed window opens only when every input blocker below is clear.
        /// </summary>
        internal static void PlayerUpdate(Player player)
        {
            // Falls back to Y when the config entry is missing. A configured KeyCode.None turns
            // the shortcut off, as the opening check below shows.
            KeyCode key = Levels.WindowKey?.Value ?? KeyCode.Y;
            if (IsOpen)
            {
                // The open key also closes the window. Death and a disabled level system close it
                // too, so the window never stays open over those states.
                if (!Levels.Enabled || player.IsDead() || ZInput.GetKeyDown(key, true) || ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    Close();
                    return;
                }
                if (_dirty || Time.time >= _nextRefresh)
                {
                    Refresh();
                }
                return;
            }
            // Opening is refused while the talent window is open, because the two windows would
            // fight over input blocking.
            if (!Levels.Enabled || key == KeyCode.None || !ZInput.GetKeyDown(key, true) || player.IsDead() || TalentWindow.IsOpen)
            {
                return;
            }
            // Since && binds tighter than ||, the TakeInput check is skipped when the delegate is
            // null. The open inventory, map or menu each refuse on their own.
            if (TakeInput != null && !TakeInput(player) || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
            {
                return;
            }
            Open();
        }

        /// <summary>
        /// Builds the UI on first use, sizes and shows it, blocks game input, and fills every
        /// widget from current data.
        /// </summary>
        private static void Open()
        {
            try
            {
                // Build fails when the custom GUI layer or the HUD font sample does not exist yet.
                // _root then stays null, and the next key press tries again.
                if (_root == null && !Build())
                {
                    return;
                }
                // Fit sets the window scale before the root is shown. SharpenBackground runs after
                // activation because it measures the picture's real on-screen size, which depends
                // on that scale.
                Fit();
                _root.SetActive(true);
                SharpenBackground();
                GUIManager.BlockInput(true);
                // A message from the last session is cleared so an old refusal text is not shown
                // again.
                _message = string.Empty;
                Refresh();
            }
            catch (Exception e)
            {
                Shared.Log.LogWarning("QUAVETO: level window failed: " + e);
                Close();
            }
        }

        /// <summary>
        /// Acts only on an active root, so extra calls do nothing and BlockInput(false) is not sent
        /// twice.
        /// </summary>
        private static void Close()
        {
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
                GUIManager.BlockInput(false);
                // Stores the frame number for MenuPatch, which must still swallow Escape on this
                // frame after IsOpen turns false.
                _closedFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// Scales the window to fit. For example, WindowSize 80 on a 1600x900 area gives a share of
        /// 0.8, and 900 * 0.8 = 720 is under 760. The share becomes 760 / 900 ≈ 0.844, and the
        /// scale is min((1600 - 24) / 1600, 900 * 0.844 / 900) ≈ 0.844.
        /// </summary>
        private static void Fit()
        {
            RectTransform parent = _root.transform.parent as RectTransform;
            // Uses the parent canvas rect. While that rect has no usable width yet, for example
            // before the first layout, it uses the raw screen size instead.
            Rect area = parent != null && parent.rect.width > 1f
                ? parent.rect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            // The configured percentage is clamped to 40..100 before it becomes a share of the
            // height.
            float share = Mathf.Clamp(Levels.WindowSize, 40f, 100f) / 100f;
            if (Screen.height > 0 && Screen.height * share < MinPixels)
            {
                // The lower bound of this clamp is the configured share, so it only ever grows. It
                // is capped at 0.97 so the window never fills the full height.
                share = Mathf.Clamp(MinPixels / Screen.height, share, 0.97f);
            }
            // 24 units of width are left as a margin. The smaller of the width fit and the height
            // fit wins, so the window keeps its 16:9 design proportions.
            float scale = Mathf.Min((area.width - 24f) / Width, area.height * share / Height);
            // The scale never drops below 0.3, even on a tiny screen.
            _window.localScale = Vector3.one * Mathf.Max(0.3f, scale);
            // Recenters the window, which also removes any whole-pixel nudge that
            // SharpenBackground made on a previous open.
            _window.anchoredPosition = Vector2.zero;
        }

        // Resamples the tree picture to the exact pixel size it takes on screen
        // and snaps the window to whole pixels, so the picture is not blurred.
        private static void SharpenBackground()
        {
            // Without a loaded picture there is nothing to resample, and the plain color
            // background stays.
            if (_background == null || _backgroundSprite == null)
            {
                return;
            }
            try
            {
                // Forces layout so the world corners read below reflect the scale that Fit just
                // set.
                Canvas.ForceUpdateCanvases();
                Canvas canvas = _background.canvas;
                // RectTransformUtility expects a null camera for screen-space overlay canvases and
                // the canvas camera in every other render mode.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                RectTransform rect = _background.rectTransform;
                rect.sizeDelta = new Vector2(TreeWidth, TreeHeight);
                Rect screen = ScreenRect(rect, cam);
                // The measured screen size is rounded to whole pixels. For example, 936.7 px
                // becomes 937, and the design width below grows by 937 / 936.7 so the picture
                // covers exactly 937 pixels.
                int width = Mathf.RoundToInt(screen.width);
                int height = Mathf.RoundToInt(screen.height);
                // Below 16 pixels on a side the picture is left as it is, because resampling would
                // gain nothing visible.
                if (width < 16 || height < 16)
                {
                    return;
                }
                rect.sizeDelta = new Vector2(TreeWidth * width / screen.width, TreeHeight * height / screen.height);
                screen = ScreenRect(rect, cam);
                RectTransform parent = (RectTransform)_window.parent;
                // The offset that moves the picture's bottom-left corner onto a whole pixel is
                // found in screen space. Both points are converted into the parent's local space,
                // and their difference is added to the window position.
                Vector2 snap = new Vector2(Mathf.Round(screen.xMin) - screen.xMin, Mathf.Round(screen.yMin) - screen.yMin);
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen.min, cam, out Vector2 from)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen.min + snap, cam, out Vector2 to))
                {
                    _window.anchoredPosition += to - from;
                }
                Texture2D source = _backgroundSprite.texture;
                // Shrink only reduces size. If the target is not smaller than the source on both
                // axes, the original sprite is used and the GPU filter does the scaling.
                if (width >= source.width || height >= source.height)
                {
                    _background.sprite = _backgroundSprite;
                    return;
                }
                // The fitted texture from an earlier open is reused while the on-screen pixel size
                // has not changed.
                if (_backgroundFitted != null && _backgroundFitted.width == width && _backgroundFitted.height == height)
                {
                    return;
                }
                // Shrink expects the source laid out bottom row first, width by height, which is
                // the order GetPixels32 returns.
                Color32[] pixels = Shrink(source.GetPixels32(), source.width, source.height, width, height);
                Texture2D fitted = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "quaveto_tree_background_fit",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    anisoLevel = 0
                };
                fitted.SetPixels32(pixels);
                fitted.Apply(false, false);
                // The old fitted sprite and texture are destroyed before the new texture is
                // stored, so each size change leaves at most one fitted texture alive.
                DropFittedBackground();
                _backgroundFitted = fitted;
                // Pixels per unit and the center pivot match LoadSprite, so the Image draws the
                // fitted sprite the same way it drew the original.
                _background.sprite = Sprite.Create(fitted, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                Shared.Log.LogWarning("QUAVETO: tree picture fit failed: " + e.Message);
                // On any failure the window shows the original, unfitted picture.
                _background.sprite = _backgroundSprite;
            }
        }

        /// <summary>
        /// Destroys the sprite only when the background currently shows one built on the fitted
        /// texture, then destroys the texture. Build calls it so that a rebuild does not leak the
        /// copy made for the old UI.
        /// </summary>
        private static void DropFittedBackground()
        {
            if (_backgroundFitted == null)
            {
                return;
            }
            if (_background != null && _background.sprite != null && _background.sprite.texture == _backgroundFitted)
            {
                UnityEngine.Object.Destroy(_background.sprite);
            }
            UnityEngine.Object.Destroy(_backgroundFitted);
            _backgroundFitted = null;
        }

        /// <summary>
        /// Corners 0 and 2 are the bottom-left and top-right world corners. Min and max are taken
        /// so that the rect keeps a positive size even when a transform flips an axis.
        /// </summary>
        private static Rect ScreenRect(RectTransform rect, Camera cam)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 low = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 high = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            return Rect.MinMaxRect(Mathf.Min(low.x, high.x), Mathf.Min(low.y, high.y), Mathf.Max(low.x, high.x), Mathf.Max(low.y, high.y));
        }

        // Box filter in linear light: first along the rows, then along the columns.
        private static Color32[] Shrink(Color32[] source, int sourceWidth, int sourceHeight, int width, int height)
        {
            // Lookup table from 8-bit sRGB to linear light, so that averaging takes place in
            // linear space.
            float[] toLinear = new float[256];
            for (int i = 0; i < 256; i++)
            {
                toLinear[i] = Mathf.GammaToLinearSpace(i / 255f);
            }
            // The return table has 4097 entries, so linear values are quantized to steps of 1/4096
            // before they go back to 8-bit gamma.
            byte[] toGamma = new byte[4097];
            for (int i = 0; i <= 4096; i++)
            {
                toGamma[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.LinearToGammaSpace(i / 4096f) * 255f), 0, 255);
            }
            // Precomputes, for each output column and row, the first source pixel, the number of
            // source pixels and their normalized weights.
            Taps(sourceWidth, width, out int[] xFirst, out int[] xCount, out float[] xWeight, out int xStride);
            Taps(sourceHeight, height, out int[] yFirst, out int[] yCount, out float[] yWeight, out int yStride);

            // Intermediate buffer holding output width by source height, with three linear floats
            // per pixel. The horizontal pass writes it and the vertical pass reads it.
            float[] rows = new float[width * sourceHeight * 3];
            for (int y = 0; y < sourceHeight; y++)
            {
                int sourceRow = y * sourceWidth;
                int at = y * width * 3;
                for (int x = 0; x < width; x++, at += 3)
                {
                    float r = 0f;
                    float g = 0f;
                    float b = 0f;
                    // Index of the first source pixel covered by output column x in this source
                    // row. Its weights start at x * xStride in the flat weight array.
                    int start = sourceRow + xFirst[x];
                    int weights = x * xStride;
                    for (int t = 0; t < xCount[x]; t++)
                    {
                        Color32 pixel = source[start + t];
                        float weight = xWeight[weights + t];
                        r += toLinear[pixel.r] * weight;
                        g += toLinear[pixel.g] * weight;
                        b += toLinear[pixel.b] * weight;
                    }
                    rows[at] = r;
                    rows[at + 1] = g;
                    rows[at + 2] = b;
                }
            }

            Color32[] result = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int weights = y * yStride;
                for (int x = 0; x < width; x++)
                {
                    float r = 0f;
                    float g = 0f;
                    float b = 0f;
                    for (int t = 0; t < yCount[y]; t++)
                    {
                        // Index into the intermediate buffer for source row yFirst[y] + t at
                        // output column x.
                        int at = ((yFirst[y] + t) * width + x) * 3;
                        float weight = yWeight[weights + t];
                        r += rows[at] * weight;
                        g += rows[at + 1] * weight;
                        b += rows[at + 2] * weight;
                    }
                    // Linear sums are rounded to the nearest 1/4096 step and clamped, then mapped
                    // back to gamma bytes. Alpha is always written as 255, so any transparency in
                    // the source picture is dropped.
                    result[y * width + x] = new Color32(
                        toGamma[Mathf.Clamp((int)(r * 4096f + 0.5f), 0, 4096)],
                        toGamma[Mathf.Clamp((int)(g * 4096f + 0.5f), 0, 4096)],
                        toGamma[Mathf.Clamp((int)(b * 4096f + 0.5f), 0, 4096)],
                        255);
                }
            }
            return result;
        }

        /// <summary>
        /// Box-filter taps for one axis. For example, 2048 source pixels into 937 gives step ≈
        /// 2.186 and stride 4. For output 1, the span is 2.186..4.371, so pixels 2, 3 and 4 are
        /// covered by about 0.814, 1 and 0.371, and each is divided by their total.
        /// </summary>
        private static void Taps(int sourceSize, int size, out int[] first, out int[] count, out float[] weight, out int stride)
        {
            float step = (float)sourceSize / size;
            // The stride is the largest number of source pixels one output pixel can touch, which
            // is the step rounded up plus one for a partial pixel at each end.
            stride = Mathf.CeilToInt(step) + 1;
            first = new int[size];
            count = new int[size];
            weight = new float[size * stride];
            for (int i = 0; i < size; i++)
            {
                float start = i * step;
                float end = Mathf.Min(sourceSize, start + step);
                int low = Mathf.Min(sourceSize - 1, Mathf.FloorToInt(start));
                // The high pixel is clamped to the image and to the stride, so a tap list never
                // runs into the next output pixel's weight slots.
                int high = Mathf.Clamp(Mathf.CeilToInt(end) - 1, low, Mathf.Min(sourceSize - 1, low + stride - 1));
                first[i] = low;
                count[i] = high - low + 1;
                float total = 0f;
                for (int t = 0; t < count[i]; t++)
                {
                    // The weight of source pixel low + t is the length of its overlap with the
                    // span [start, end). Pixels that only touch the span get zero.
                    float cover = Mathf.Min(end, low + t + 1) - Mathf.Max(start, low + t);
                    weight[i * stride + t] = Mathf.Max(0f, cover);
                    total += weight[i * stride + t];
                }
                // Weights are normalized so each output pixel is a true average. The total > 0
                // guard avoids dividing by zero on a degenerate span.
                for (int t = 0; t < count[i] && total > 0f; t++)
                {
                    weight[i * stride + t] /= total;
                }
            }
        }

        /// <summary>
        /// Creates the whole widget tree once. It returns false, and builds nothing, when the GUI
        /// layer or the HUD font sample is not there yet.
        /// </summary>
        private static bool Build()
        {
            GameObject front = GUIManager.CustomGUIFront;
            TMP_Text sample = Hud.instance != null ? Hud.instance.m_gpName : null;
            if (front == null || sample == null)
            {
                return false;
            }
            // Clearing matters on a rebuild after the old root was destroyed. Otherwise the
            // collections would still point at dead widgets from the previous UI.
            Views.Clear();
            Links.Clear();
            DropFittedBackground();
            _background = null;
            _backgroundSprite = null;
            Pips.Clear();
            Slots.Clear();
            Rows.Clear();
            _font = sample.font;
            _fontMaterial = sample.fontSharedMaterial;
            _disc = LoadSprite("tree_disc.png");
            _ring = LoadSprite("tree_ring.png");

            // The root stretches over the whole custom GUI layer with a 60% black overlay that
            // dims the game behind the window.
            _root = new GameObject("QUAVETO_LevelWindow", new Type[] { typeof(RectTransform) });
            RectTransform root = (RectTransform)_root.transform;
            root.SetParent(front.transform, false);
            Stretch(root);
            _root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // The window is anchored and pivoted at its center, so the uniform scale from Fit
            // shrinks it toward the middle of the screen.
            GameObject window = new GameObject("Window", new Type[] { typeof(RectTransform) });
            _window = (RectTransform)window.transform;
            _window.SetParent(root, false);
            Vector2 center = new Vector2(0.5f, 0.5f);
            _window.pivot = center;
            _window.anchorMax = center;
            _window.anchorMin = center;
            _window.sizeDelta = new Vector2(Width, Height);
            window.AddComponent<Image>().color = Hex("#0d100f");
            Outline outline = window.AddComponent<Outline>();
            outline.effectColor = Hex("#4b3b29");
            outline.effectDistance = new Vector2(2f, -2f);

            // Children draw in sibling order, so later panels draw over the tree if they overlap
            // it.
            BuildHeader(_window);
            BuildTree(_window);
            BuildDetail(_window);
            BuildAbilities(_window);
            // The UI starts hidden, and Open shows it.
            _root.SetActive(false);
            return true;
        }

        /// <summary>
        /// Positions in all Build methods are measured from the top-left corner, with y growing
        /// downward, as Area sets up.
        /// </summary>
        private static void BuildHeader(RectTransform window)
        {
            Img("HeaderBack", window, 0f, 0f, Width, Header, Hex("#16120e"));
            Img("HeaderLine", window, 0f, 71f, Width, 1f, Hex("#3d3022"));
            Img("TitleRing", window, 28f, 14f, NodeSize, NodeSize, Hex("#8a6a3c"), _ring);
            Img("TitleRune", window, 37f, 23f, 26f, 26f, Hex("#e8c170"), Rune('ᛇ'));
            Text("Title", window, 86f, 10f, 330f, 34f, 28f, Hex("#e8c170"), TextAlignmentOptions.Left, true).text = Levels.L("Vegvisir of Skills", "Вегвизир умений");
            Text("Subtitle", window, 86f, NodeSize, 330f, 18f, 13f, Hex("#a99c86"), TextAlignmentOptions.Left).text = Levels.L("Character levels and skills", "Уровни и умения персонажа");

            Img("LevelDisc", window, 430f, 10f, 52f, 52f, Hex("#2a2016"), _disc);
            Img("LevelRing", window, 430f, 10f, 52f, 52f, Hex("#e8c170"), _ring);
            _levelNumber = Text("LevelNumber", window, 430f, 10f, 52f, 52f, 24f, Hex("#f3e2b8"), TextAlignmentOptions.Center, true);
            _levelText = Text("LevelText", window, 496f, 10f, 300f, 20f, 15f, Hex("#e9dcc3"), TextAlignmentOptions.Left, true);
            _xpText = Text("XpText", window, 796f, 10f, 300f, 20f, 13f, Hex("#a99c86"), TextAlignmentOptions.Right);
            Img("XpBack", window, 496f, 33f, 600f, 9f, Hex("#0e0c09"));
            _xpFill = Img("XpFill", window, 497f, 34f, 598f, 7f, Hex("#c99a4b"));
            // A Filled image needs a sprite to fill, so a 4x4 sprite is cut from Unity's white
            // texture and the bar's color comes from the Image.
            _xpFill.type = Image.Type.Filled;
            _xpFill.fillMethod = Image.FillMethod.Horizontal;
            _xpFill.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            _capText = Text("CapText", window, 496f, 46f, 640f, 18f, 12.5f, Hex("#a99c86"), TextAlignmentOptions.Left);

            Text("PointsLabel", window, 1150f, 10f, 190f, 16f, 11f, Hex("#a99c86"), TextAlignmentOptions.Right).text = Levels.L("FREE POINTS", "СВОБОДНО ОЧКОВ");
            _points = Text("Points", window, 1150f, 26f, 190f, 40f, 32f, Hex("#f3e2b8"), TextAlignmentOptions.Right, true);

            // Reset shows whatever text Levels.ResetPoints returns through its out parameter and
            // then refreshes the whole window.
            Btn("Reset", window, 1360f, 14f, 120f, NodeSize, Levels.L("Reset", "Сбросить"), Color.clear, Hex("#e2d4b8"), Hex("#4a3d2e"), () =>
            {
                Levels.ResetPoints(out string message);
                _message = message;
                Refresh();
            });
            Btn("Close", window, 1492f, 14f, NodeSize, NodeSize, "X", Color.clear, Hex("#e2d4b8"), Hex("#4a3d2e"), Close);
        }

        private static void BuildTree(RectTransform window)
        {
            // The tree area sits under the header at the window's left edge and is TreeWidth by
            // TreeHeight.
            RectTransform tree = Area("Tree", window, 0f, Header, TreeWidth, TreeHeight);
            Sprite picture = LoadSprite("tree_background.png");
            // When the picture failed to load, the tree area falls back to the window's own dark
            // color.
            Image background = Img("Background", tree, 0f, 0f, TreeWidth, TreeHeight, picture != null ? Color.white : Hex("#0d100f"), picture);
            background.preserveAspect = false;
            _background = background;
            _backgroundSprite = picture;

            Text("Caption", tree, 24f, 16f, 320f, 24f, 19f, Hex("#e8c170"), TextAlignmentOptions.Left, true).text = Levels.L("Nine worlds", "Девять миров");
            Text("CaptionText", tree, 24f, 40f, 340f, 58f, 13f, Hex("#c9bca4"), TextAlignmentOptions.TopLeft).text = Levels.L("Branches grow out of Midgard. Click a skill to see what it gives; double click spends a point, right click takes it back.", "Ветви растут из Мидгарда. Щелчок по умению покажет, что оно даёт; двойной щелчок — вложить очко, правый — забрать.");

            // The link lines get their own container, created before the hub and the nodes, so
            // that every line draws underneath them.
            RectTransform links = Area("Links", tree, 0f, 0f, TreeWidth, TreeHeight);
            foreach (TreeNode node in LevelTree.Nodes)
            {
                TreeNode prev = LevelTree.Find(node.Prev);
                // A node without a found predecessor is linked from Midgard, the center of the
                // hub.
                float fromX = prev != null ? prev.X : LevelTree.Midgard.X;
                float fromY = prev != null ? prev.Y : LevelTree.Midgard.Y;
                float dx = node.X - fromX;
                float dy = node.Y - fromY;
                if (prev == null)
                {
                    // branches start at the edge of the hub, not at its center
                    float length = Mathf.Sqrt(dx * dx + dy * dy);
                    float skip = Mathf.Min(80f, length);
                    fromX += dx / length * skip;
                    fromY += dy / length * skip;
                    dx = node.X - fromX;
                    dy = node.Y - fromY;
                }
                RectTransform link = Area("Link_" + node.Id, links, fromX, fromY, Mathf.Sqrt(dx * dx + dy * dy), 3f);
                // The line pivots at its left-middle point, so the rotation below swings it around
                // its start.
                link.pivot = new Vector2(0f, 0.5f);
                link.anchoredPosition = new Vector2(fromX, -fromY);
                // Tree coordinates grow downward while Unity's rotation turns counterclockwise
                // with y up, so the angle is negated.
                link.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
                Image line = link.gameObject.AddComponent<Image>();
                // Lines ignore raycasts so they never catch clicks meant for the nodes drawn over
                // them.
                line.raycastTarget = false;
                // Each line is stored under the id of the node it leads to. RefreshTree colors it
                // by that node's rank.
                Links[node.Id] = line;
            }

            // The hub and the nodes are built after the links, and the labels after the nodes, so
            // the labels draw on top.
            BuildHub(tree);
            foreach (TreeNode node in LevelTree.Nodes)
            {
                Views[node.Id] = BuildNode(tree, node);
            }
            foreach (TreeWorld world in LevelTree.Worlds)
            {
                BuildLabel(tree, world);
            }
            BuildLegend(tree);
            Text("Hint", tree, 700f, 796f, 386f, 18f, 12.5f, Hex("#c9bca4"), TextAlignmentOptions.Right).text = string.Format(Levels.L("3rd skill of a branch from level {0}, keystone from {1}", "3-е умение ветви — с {0} уровня, ключевое — с {1}"), LevelTree.ThirdSkillLevel, LevelTree.KeystoneLevel);
        }

        private static void BuildHub(RectTransform tree)
        {
            // The top-left corner is 80 units up and left of Midgard, which is half of HubSize, so
            // the hub is centered on the world point.
            float x = LevelTree.Midgard.X - 80f;
            float y = LevelTree.Midgard.Y - 80f;
            // The disc is fully transparent. It only serves as a raycast target for the Button,
            // and selects "hub" when clicked.
            Image hub = Img("Hub", tree, x, y, HubSize, HubSize, new Color(1f, 1f, 1f, 0f), _disc);
            hub.raycastTarget = true;
            Button button = hub.gameObject.AddComponent<Button>();
            button.targetGraphic = hub;
            button.onClick.AddListener(() => Select("hub"));
            Text("HubName", tree, LevelTree.Midgard.X - 60f, LevelTree.Midgard.Y + 60f, 120f, 20f, 13f, Hex("#e8c170"), TextAlignmentOptions.Center, true).text = LevelTree.Midgard.Name;
            // Ring shown only while "hub" is selected. RefreshTree toggles it.
            _hubSelected = Img("HubSelected", tree, x, y, HubSize, HubSize, Hex("#f7ecd2"), _ring).gameObject;
        }

        private static NodeView BuildNode(RectTransform tree, TreeNode node)
        {
            // Keystones are drawn larger, and every piece of the node is placed around the node's
            // center point.
            float size = node.Key ? KeySize : NodeSize;
            float x = node.X - size / 2f;
            float y = node.Y - size / 2f;
            NodeView view = new NodeView { Node = node };
            Img("Shadow_" + node.Id, tree, x - 3f, y - 3f, size + 6f, size + 6f, new Color(0f, 0f, 0f, 0.55f), _disc);
            view.Fill = Img("Node_" + node.Id, tree, x, y, size, size, Color.black, _disc);
            view.Fill.raycastTarget = true;
            // The Button only gives the node a hover and press tint. It has no click listener, and
            // all actions come from Clicks.
            view.Fill.gameObject.AddComponent<Button>().targetGraphic = view.Fill;
            // Copies the id into a local so each closure below keeps its own node's id.
            string id = node.Id;
            Clicks clicks = view.Fill.gameObject.AddComponent<Clicks>();
            clicks.Single = () => Select(id);
            // A double click runs Single first, so Spend(true) acts on the node that was just
            // selected.
            clicks.Double = () => Spend(true);
            // A right click selects the node before it takes a point back, so Spend(false) always
            // works on the clicked node.
            clicks.Right = () =>
            {
                Select(id);
                Spend(false);
            };
            view.Ring = Img("Ring_" + node.Id, tree, x, y, size, size, Color.white, _ring);
            float runeSize = size * 0.9f;
            // The rune is 90% of the node's diameter and centered on the node point.
            view.Rune = Img("Rune_" + node.Id, tree, node.X - runeSize / 2f, node.Y - runeSize / 2f, runeSize, runeSize, Color.white, Rune(node.Rune));
            view.Selected = Img("Selected_" + node.Id, tree, x - 6f, y - 6f, size + 12f, size + 12f, Hex("#f7ecd2"), _ring).gameObject;
            float badgeWidth = node.Key ? 64f : 36f;
            // The badge box sits over the bottom edge of the node, 7 units up from it. It is wider
            // for keystones because their badge shows words instead of "rank/max".
            Image badgeBox = Img("BadgeBox_" + node.Id, tree, node.X - badgeWidth / 2f, y + size - 7f, badgeWidth, 16f, Hex("#0f0d0a"));
            badgeBox.gameObject.AddComponent<Outline>().effectColor = Hex("#4a3d2e");
            view.BadgeBox = badgeBox.rectTransform;
            view.Badge = Text("Badge_" + node.Id, badgeBox.rectTransform, 0f, 0f, badgeWidth, 16f, 11f, Hex("#e2d4b8"), TextAlignmentOptions.Center, true);
            return view;
        }

        /// <summary>
        /// Places the world's name and theme next to the world point. The offsets leave room for a
        /// keystone's size, and the text aligns away from the world.
        /// </summary>
        private static void BuildLabel(RectTransform tree, TreeWorld world)
        {
            float x;
            float y;
            TextAlignmentOptions align = TextAlignmentOptions.Center;
            // Only "above", "below" and "left" are matched. Any other value, including null, puts
            // the label to the right and aligns it left.
            if (world.Label == "above")
            {
                x = world.X - 95f;
                y = world.Y - 38f - NodeSize - 8f;
            }
            else if (world.Label == "below")
            {
                x = world.X - 95f;
                y = world.Y + 38f + 12f;
            }
            else if (world.Label == "left")
            {
                x = world.X - 64f - 190f;
                y = world.Y - 22f;
                align = TextAlignmentOptions.Right;
            }
            else
            {
                x = world.X + 64f;
                y = world.Y - 22f;
                align = TextAlignmentOptions.Left;
            }
            Image label = Img("Label_" + world.Id, tree, x, y, 190f, NodeSize, Color.clear);
            label.raycastTarget = false;
            Text("LabelName", label.rectTransform, 0f, 2f, 190f, 24f, 19f, world.Color, align, true).text = world.Name;
            Text("LabelTheme", label.rectTransform, 0f, 24f, 190f, 18f, 12f, Hex("#c9bca4"), align).text = world.Theme;
        }

        /// <summary>
        /// The four samples use the same fill and ring colors that RefreshTree gives each node
        /// state, drawn with the gold world color.
        /// </summary>
        private static void BuildLegend(RectTransform tree)
        {
            (string English, string Russian, Color Fill, Color Ring)[] entries =
            {
                ("Available", "Доступно", Hex("#18140f"), Hex("#e8c170")),
                ("Invested", "Вложено", Color.Lerp(Hex("#18140f"), Hex("#e8c170"), 0.35f), Hex("#e8c170")),
                ("Maximum", "Максимум", Hex("#e8c170"), Hex("#f7ecd2")),
                ("Locked", "Закрыто", Hex("#110f0c"), Hex("#3a3128"))
            };
            float x = 24f;
            foreach (var entry in entries)
            {
                Img("LegendFill", tree, x, 798f, 14f, 14f, entry.Fill, _disc);
                Img("LegendRing", tree, x, 798f, 14f, 14f, entry.Ring, _ring);
                TMP_Text text = Text("LegendText", tree, x + 20f, 796f, 100f, 18f, 12.5f, Hex("#c9bca4"), TextAlignmentOptions.Left);
                text.text = Levels.L(entry.English, entry.Russian);
                // Each entry moves x by 28 units plus its text width, with at least 60 for the
                // text. For example, a 70-unit word moves the next entry 98 units to the right.
                x += 28f + Mathf.Max(60f, text.GetPreferredValues(text.text).x);
            }
        }

        private static void BuildDetail(RectTransform window)
        {
            // The detail panel fills the column right of the tree, from just under the header to y
            // 426.
            RectTransform panel = Panel("Detail", window, 1114f, 86f, 466f, 340f);
            _nodePart = Area("NodePart", panel, 0f, 0f, 466f, 340f).gameObject;
            RectTransform node = (RectTransform)_nodePart.transform;
            _worldRing = Img("WorldRing", node, 18f, 16f, 28f, 28f, Color.white, _ring);
            _worldRune = Img("WorldRune", node, 24f, 22f, 16f, 16f, Color.white);
            _worldText = Text("World", node, 54f, 19f, 260f, 22f, 13f, Color.white, TextAlignmentOptions.Left, true);
            _kind = Text("Kind", node, 300f, 19f, 148f, 22f, 12.5f, Hex("#a99c86"), TextAlignmentOptions.Right);
            _name = Text("Name", node, 18f, 50f, 430f, 34f, 26f, Hex("#f3e2b8"), TextAlignmentOptions.Left, true);
            // One pip is built for each possible rank. RefreshDetail hides the pips beyond the
            // selected node's maximum.
            for (int i = 0; i < LevelTree.MaxRanks; i++)
            {
                Pips.Add(Img("Pip" + i, node, 18f + i * 17f, 93f, 11f, 11f, Color.white, _disc));
            }
            // Initial position of the rank text. RefreshDetail moves it to sit right after the
            // last visible pip.
            _rankText = Text("Rank", node, 110f, 88f, 200f, 20f, 14f, Hex("#d8c9ad"), TextAlignmentOptions.Left);
            Img("InfoBox", node, 18f, 118f, 430f, 104f, Hex("#0f0d0a"));
            _nowLabel = Text("NowLabel", node, 30f, 126f, 80f, 20f, 13.5f, Hex("#a99c86"), TextAlignmentOptions.TopLeft);
            _now = Text("Now", node, 110f, 126f, 330f, NodeSize, 14f, Hex("#efe2c6"), TextAlignmentOptions.TopLeft);
            _nextLabel = Text("NextLabel", node, 30f, 172f, 80f, 20f, 13.5f, Hex("#a99c86"), TextAlignmentOptions.TopLeft);
            _next = Text("Next", node, 110f, 172f, 330f, 46f, 14f, Color.white, TextAlignmentOptions.TopLeft);
            _requirements = Text("Requirements", node, 18f, 230f, 430f, 36f, 13f, Hex("#d8c9ad"), TextAlignmentOptions.TopLeft);

            (Button Button, TMP_Text Label) add = Btn("Add", node, 18f, 268f, 280f, NodeSize, string.Empty, Color.white, Color.black, Hex("#c9bca4"), () => Spend(true));
            _add = add.Button;
            _addLabel = add.Label;
            _remove = Btn("Remove", node, 306f, 268f, 142f, NodeSize, Levels.L("Take back", "Забрать очко"), Color.white, Color.black, Hex("#c9bca4"), () => Spend(false)).Item1;
            // The Add and Remove buttons get their own text and tint styling, which replaces the
            // defaults set by Btn.
            Plain(_add, _addLabel);
            Plain(_remove, _remove.GetComponentInChildren<TMP_Text>());

            // The hub part lies over the node part in the same rectangle, and only one of them is
            // active at a time.
            _hubPart = Area("HubPart", panel, 0f, 0f, 466f, 340f).gameObject;
            RectTransform hub = (RectTransform)_hubPart.transform;
            Text("HubWorld", hub, 18f, 19f, 430f, 22f, 13f, Hex("#e8c170"), TextAlignmentOptions.Left, true).text = LevelTree.Midgard.Name.ToUpperInvariant() + " · " + LevelTree.Midgard.Theme.ToUpperInvariant();
            Text("HubName", hub, 18f, 50f, 430f, 34f, 26f, Hex("#f3e2b8"), TextAlignmentOptions.Left, true).text = Levels.L("Start of the path", "Начало пути");
            _hubBody = Text("HubBody", hub, 18f, 92f, 430f, 210f, 14f, Hex("#d8c9ad"), TextAlignmentOptions.TopLeft);

            // The message line is a child of the panel, not of either part, so refusals stay
            // visible whichever part is showing.
            _messageText = Text("Message", panel, 18f, 316f, 430f, 20f, 13f, Hex("#ffcf86"), TextAlignmentOptions.Left);
        }

        private static void BuildAbilities(RectTransform window)
        {
            RectTransform panel = Panel("Abilities", window, 1114f, 438f, 466f, 446f);
            Text("AbilitiesTitle", panel, 18f, 12f, 260f, 28f, 21f, Hex("#e8c170"), TextAlignmentOptions.Left, true).text = Levels.L("Amulet abilities", "Способности амулета");
            _classText = Text("Class", panel, 218f, 17f, 230f, 20f, 12.5f, Hex("#a99c86"), TextAlignmentOptions.Right);
            _noAmulet = Text("NoAmulet", panel, 18f, 56f, 430f, 60f, 14f, Hex("#c9bca4"), TextAlignmentOptions.TopLeft);
            _noAmulet.text = Levels.L("Wear a class amulet to raise the ranks of its abilities.", "Наденьте классовый амулет, чтобы повышать ранги его способностей.");

            // Four slot boxes. Slots 0 to 2 show the abilities on keys, and slot 3 shows the class
            // passive.
            for (int i = 0; i <= 3; i++)
            {
                Image back = Img("Slot" + i, panel, 18f + i * 110f, 50f, 102f, 50f, Hex("#0f0d0a"));
                SlotView slot = new SlotView { Root = back.gameObject };
                slot.Icon = Img("SlotIcon", back.rectTransform, 5f, 9f, 32f, 32f, Color.white);
                slot.Key = Text("SlotKey", back.rectTransform, 41f, 7f, 58f, 14f, 11f, Hex("#a99c86"), TextAlignmentOptions.Left);
                slot.Name = Text("SlotName", back.rectTransform, 41f, 22f, 58f, 22f, 12f, Hex("#efe2c6"), TextAlignmentOptions.Left, true);
                slot.Name.overflowMode = TextOverflowModes.Ellipsis;
                Slots.Add(slot);
            }

            // Five reusable rows. RefreshAbilities decides which one shows an ability, which one
            // shows the passive, and which are hidden.
            for (int i = 0; i < 5; i++)
            {
                float y = 114f + i * 56f;
                RectTransform line = Area("Row" + i, panel, 0f, y, 466f, 52f);
                Img("RowLine", line, 18f, 0f, 430f, 1f, Hex("#2b231a"));
                RowView row = new RowView { Root = line.gameObject };
                // The loop index is copied so each row's closures keep their own row number.
                int index = i;
                // The nearly transparent hit area covers the icon and text part of the row but
                // stops before the − and + buttons at x 356, so those buttons still get their own
                // clicks.
                Image hit = Img("RowHit", line, 12f, 2f, 340f, 48f, new Color(0f, 0f, 0f, 0.001f));
                hit.raycastTarget = true;
                Clicks clicks = hit.gameObject.AddComponent<Clicks>();
                clicks.Double = () => AbilityRank(index, true);
                clicks.Right = () => AbilityRank(index, false);
                row.Icon = Img("RowIcon", line, 18f, 6f, 40f, 40f, Color.white);
                row.Name = Text("RowName", line, 68f, 4f, 236f, 20f, 15f, Hex("#efe2c6"), TextAlignmentOptions.Left, true);
                row.Name.overflowMode = TextOverflowModes.Ellipsis;
                row.Meta = Text("RowMeta", line, 68f, 23f, 280f, 30f, 12.5f, Hex("#a99c86"), TextAlignmentOptions.TopLeft);
                row.Meta.overflowMode = TextOverflowModes.Ellipsis;
                // Pip count is fixed at build time from AbilityLevelLimit. RefreshAbilities shows
                // only as many as the current maximum level.
                row.Pips = new Image[Levels.AbilityLevelLimit];
                for (int k = 0; k < row.Pips.Length; k++)
                {
                    row.Pips[k] = Img("RowPip" + k, line, 310f + k * 14f, 10f, 10f, 10f, Color.white, _disc);
                }
                row.Down = Btn("Down", line, 356f, 8f, 40f, 36f, "−", Color.clear, Hex("#e2d4b8"), Hex("#4a3d2e"), () => AbilityRank(index, false)).Item1;
                (Button Button, TMP_Text Label) up = Btn("Up", line, 404f, 8f, NodeSize, 36f, "+", Hex("#2e2216"), Hex("#f3e2b8"), Hex("#8a6a3c"), () => AbilityRank(index, true));
                row.Up = up.Button;
                row.UpLabel = up.Label;
                Rows.Add(row);
            }

            _abilitiesNote = Text("AbilitiesNote", panel, 18f, 396f, 430f, 46f, 12f, Hex("#a99c86"), TextAlignmentOptions.TopLeft);
            // The talents note and button share the slot and row area. RefreshAbilities shows them
            // instead of the slots and rows for classes with their own talent tree.
            _talentsNote = Text("TalentsNote", panel, 18f, 56f, 430f, 80f, 14f, Hex("#c9bca4"), TextAlignmentOptions.TopLeft);
            _talentsButton = Btn("Talents", panel, 18f, 140f, 260f, NodeSize, Levels.L("Class talents (K)", "Таланты класса (K)"), Hex("#2e2216"), Hex("#f3e2b8"), Hex("#8a6a3c"), () =>
            {
                // This window is closed first because PlayerUpdate refuses to open while the
                // talent window is open, and the two windows each block input.
                Close();
                if (Player.m_localPlayer != null)
                {
                    TalentWindow.Open(Player.m_localPlayer);
                }
            }).Item1.gameObject;
        }

        /// <summary>
        /// Selecting any node or the hub clears the last refusal message and redraws everything.
        /// </summary>
        private static void Select(string id)
        {
            _selected = id;
            _message = string.Empty;
            Refresh();
        }

        /// <summary>
        /// Adds or removes one step on the selected node. It does nothing when the selection is the
        /// hub or any id that Find does not know.
        /// </summary>
        private static void Spend(bool add)
        {
            TreeNode node = LevelTree.Find(_selected);
            if (node == null)
            {
                return;
            }
            if (add)
            {
                // The refusal text is worked out from the state before Levels.Add runs, and
                // Levels.Add is called in either case.
                Levels.Refusal refusal = Levels.CanAdd(node);
                _message = refusal == Levels.Refusal.None ? string.Empty : Why(refusal, node);
                Levels.Add(node);
            }
            else
            {
                string message;
                // Works out the message from the state before Levels.Remove runs. Rank 0 gives no
                // message. A ranked node that CanRemove refuses gets the note about the next skill
                // of its branch. A removable one shows LockMessage, or nothing when that is null.
                if (Levels.Rank(node.Id) <= 0 || !Levels.CanRemove(node))
                {
                    message = Levels.CanRemove(node) || Levels.Rank(node.Id) == 0
                        ? string.Empty
                        : Levels.L("Take the points out of the next skill of this branch first.", "Сначала заберите очки из следующего умения этой ветви.");
                }
                else
                {
                    message = Levels.LockMessage() ?? string.Empty;
                }
                _message = message;
                Levels.Remove(node);
            }
            Refresh();
        }

        /// <summary>
        /// Turns a refusal into a text. Refusals other than Max, Previous and Level fall back to
        /// the not-enough-points text.
        /// </summary>
        private static string Why(Levels.Refusal refusal, TreeNode node)
        {
            switch (refusal)
            {
                case Levels.Refusal.Max:
                    return Levels.L("This skill is at its maximum.", "Это умение уже на максимуме.");
                case Levels.Refusal.Previous:
                    // When the predecessor is not found, its name is null and string.Format leaves
                    // an empty pair of quotes.
                    return string.Format(Levels.L("Learn «{0}» first.", "Сначала изучите «{0}»."), LevelTree.Find(node.Prev)?.Name);
                case Levels.Refusal.Level:
                    return string.Format(Levels.L("Needs level {0}.", "Нужен {0}-й уровень."), node.Req);
                default:
                    return Levels.L("Not enough points.", "Не хватает очков.");
            }
        }

        /// <summary>
        /// Raises or lowers the ability or passive shown in a row. Indexes outside the row list,
        /// and rows with nothing in them, do nothing.
        /// </summary>
        private static void AbilityRank(int index, bool up)
        {
            RowView row = index >= 0 && index < Rows.Count ? Rows[index] : null;
            // The row holding the passive is sent to PassiveSpend. A row holds an ability or the
            // passive, never both.
            if (row?.Passive != null)
            {
                PassiveSpend(row, up);
                return;
            }
            if (row?.Ability == null)
            {
                return;
            }
            bool done = up ? Levels.RaiseAbility(row.Ability) : Levels.LowerAbility(row.Ability);
            string message;
            // A successful change clears the message. A failed raise says points are short unless
            // the ability is already at the maximum level. A failed lowering shows LockMessage, or
            // nothing when that is null.
            if (done || up)
            {
                message = done || !up || Levels.AbilityLevel(row.Ability.Token) >= Levels.MaxAbilityLevel
                    ? string.Empty
                    : Levels.L("Not enough points.", "Не хватает очков.");
            }
            else
            {
                message = Levels.LockMessage() ?? string.Empty;
            }
            _message = message;
            Refresh();
        }

        /// <summary>
        /// Same rules as AbilityRank for the class passive. A failed opening says points are short
        /// only while the passive is still closed.
        /// </summary>
        private static void PassiveSpend(RowView row, bool up)
        {
            bool done = up ? Levels.OpenPassive(row.Passive) : Levels.ClosePassive(row.Passive);
            string message;
            if (done || up)
            {
                message = done || !up || Levels.PassiveOpen(row.Passive)
                    ? string.Empty
                    : Levels.L("Not enough points.", "Не хватает очков.");
            }
            else
            {
                message = Levels.LockMessage() ?? string.Empty;
            }
            _message = message;
            Refresh();
        }

        private static void Refresh()
        {
            // The dirty flag and the timer are reset even before the UI exists, so calls made
            // before Build cost nothing.
            _dirty = false;
            // The next timed refresh comes half a second later, which keeps experience and the
            // other live values current while the window stays open.
            _nextRefresh = Time.time + 0.5f;
            if (_root == null)
            {
                return;
            }
            RefreshHeader();
            RefreshTree();
            RefreshDetail();
            RefreshAbilities();
        }

        /// <summary>
        /// Fills the level disc, experience bar, cap line and free points from Levels.
        /// </summary>
        private static void RefreshHeader()
        {
            int level = Levels.Level;
            int maxLevel = Levels.MaxLevel;
            int cap = Levels.Cap;
            int need = Levels.Need(level);
            float xp = Levels.Xp;
            _levelNumber.text = level.ToString(CultureInfo.InvariantCulture);
            _levelText.text = string.Format(Levels.L("Level {0} of {1}", "Уровень {0} из {1}"), level, maxLevel);
            if (level >= maxLevel)
            {
                _xpText.text = Levels.L("Highest level", "Наивысший уровень");
                _xpFill.fillAmount = 1f;
            }
            else
            {
                // For example, 12345 of 20000 XP reads "12,345 / 20,000 XP". The "waiting" suffix
                // appears when the level has reached the cap, because experience then collects
                // without raising the level.
                _xpText.text = Group(Mathf.FloorToInt(xp)) + " / " + Group(need) + " " + Levels.L("XP", "опыта") + (level >= cap ? Levels.L(" · waiting", " · копится") : string.Empty);
                // The fill is clamped to 0..1, so experience above the requirement still shows a
                // full bar.
                _xpFill.fillAmount = Mathf.Clamp01(xp / need);
            }
            // A cap counts as reached only when it is below the highest level, so the last level
            // is not shown as a boss-locked cap.
            bool capped = level >= cap && cap < maxLevel;
            string boss = Levels.NextBossKey;
            // When capped and a next boss key exists, the line names that boss. In every other
            // case it shows the cap and the number of bosses defeated.
            _capText.text = capped && boss != null
                ? string.Format(Levels.L("Level cap {0}: the next level opens after the boss {1}", "Предел уровня {0}: следующий откроется после победы над боссом «{1}»"), cap, BossName(boss))
                : string.Format(Levels.L("Level cap {0} · bosses defeated: {1} of {2}", "Предел уровня {0} · побеждено боссов: {1} из {2}"), cap, Levels.BossesDefeated, Levels.BossCount);
            _capText.color = capped ? Hex("#ffcf86") : Hex("#a99c86");
            // Negative free points show as 0 here. RefreshDetail explains the overspent state in
            // the message line instead.
            _points.text = Mathf.Max(0, Levels.Free).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recolors every node, badge and link into one of four states, the same ones the legend
        /// shows: at maximum, invested, available and locked.
        /// </summary>
        private static void RefreshTree()
        {
            _hubSelected.SetActive(_selected == "hub");
            int level = Levels.Level;
            int free = Levels.Free;
            foreach (NodeView view in Views.Values)
            {
                TreeNode node = view.Node;
                Color color = node.World.Color;
                int rank = Levels.Rank(node.Id);
                // A node with no predecessor counts as reachable from the start, like Midgard's
                // near skills.
                bool prevDone = node.Prev == null || Levels.Rank(node.Prev) > 0;
                bool levelDone = level >= node.Req;
                Color fill;
                Color ring;
                Color rune;
                if (rank >= node.Max)
                {
                    fill = color;
                    ring = Hex("#f7ecd2");
                    rune = Hex("#17120c");
                }
                else if (rank > 0)
                {
                    fill = Color.Lerp(Hex("#18140f"), color, 0.35f);
                    ring = color;
                    rune = Hex("#fbf1dc");
                }
                else if (prevDone && levelDone)
                {
                    // An available node the player cannot pay for yet keeps its world color but at
                    // reduced alpha, 45% on the ring and 65% on the rune.
                    bool affordable = free >= node.Cost;
                    fill = affordable ? Hex("#18140f") : Hex("#14110d");
                    ring = affordable ? color : new Color(color.r, color.g, color.b, 0.45f);
                    rune = affordable ? color : new Color(color.r, color.g, color.b, 0.65f);
                }
                else
                {
                    fill = Hex("#110f0c");
                    ring = Hex("#3a3128");
                    rune = Hex("#62584b");
                }
                view.Fill.color = fill;
                view.Ring.color = ring;
                view.Rune.color = rune;
                view.Selected.SetActive(_selected == node.Id);
                // Normal nodes show "rank/max", for example "2/3". Keystones show "learned" once
                // bought, otherwise their cost when the level allows it, or the level they need.
                view.Badge.text = node.Key
                    ? (rank > 0
                        ? Levels.L("learned", "изучено")
                        : levelDone
                            ? node.Cost + " " + PointsWord(node.Cost)
                            : Levels.L("lvl ", "ур. ") + node.Req)
                    : rank + "/" + node.Max;
                if (Links.TryGetValue(node.Id, out Image link))
                {
                    // Lines leading to learned nodes take the world color and 3-unit thickness.
                    // Others stay pale, half-transparent and 2 units thick.
                    link.color = rank > 0 ? color : new Color(0.94f, 0.89f, 0.77f, 0.42f);
                    link.rectTransform.sizeDelta = new Vector2(link.rectTransform.sizeDelta.x, rank > 0 ? 3f : 2f);
                }
            }
        }

        /// <summary>
        /// Shows the selected node's world, ranks, current and next effect, requirements and
        /// buttons. It shows the hub text when the selection is not a node.
        /// </summary>
        private static void RefreshDetail()
        {
            TreeNode node = LevelTree.Find(_selected);
            _nodePart.SetActive(node != null);
            _hubPart.SetActive(node == null);
            // An overspent total replaces any other message, because the player has to press Reset
            // before point changes make sense.
            _messageText.text = Levels.Free < 0
                ? Levels.L("More points are spent than the level gives. Press «Reset».", "Вложено больше очков, чем даёт уровень. Нажмите «Сбросить».")
                : _message;
            if (node == null)
            {
                _hubBody.text = Levels.L("Every branch of the nine worlds grows from here. The four near skills of Midgard are open from level 1. To reach another world, put a point into the first skill of its branch.\n\nThe third skill of a branch opens at level 10, the world's keystone at level 20 and costs 2 points.\n\n<color=#ffcf86>Death empties the experience of the current level. The level and the points stay.</color>", "Отсюда растут ветви всех девяти миров. Четыре ближних умения Мидгарда доступны с 1-го уровня. Чтобы пройти в другой мир, вложите очко в первое умение его ветви.\n\nТретье умение ветви открывается с 10-го уровня. Ключевое умение мира — с 20-го, и стоит оно 2 очка.\n\n<color=#ffcf86>Смерть обнуляет опыт текущего уровня. Сам уровень и вложенные очки остаются.</color>");
                return;
            }
            TreeWorld world = node.World;
            int rank = Levels.Rank(node.Id);
            _worldRing.color = world.Color;
            _worldRune.sprite = Rune(world.Rune);
            _worldRune.color = world.Color;
            _worldText.text = (world.Name + " · " + world.Theme).ToUpperInvariant();
            _worldText.color = world.Color;
            _kind.text = node.Key ? Levels.L("Keystone", "Ключевое умение") : Levels.L("Skill", "Умение");
            _name.text = node.Name;
            for (int i = 0; i < Pips.Count; i++)
            {
                Pips[i].gameObject.SetActive(i < node.Max);
                Pips[i].color = i < rank ? world.Color : Hex("#3a3024");
            }
            RectTransform rankRect = _rankText.rectTransform;
            // The rank text moves to sit after the visible pips. For example, Max 3 places it at
            // 18 + 3 * 17 + 6 = 75.
            rankRect.anchoredPosition = new Vector2(18f + node.Max * 17f + 6f, rankRect.anchoredPosition.y);
            int bonus = Levels.BonusRanks(node);
            _rankText.text = string.Format(Levels.L("rank {0} of {1}", "ранг {0} из {1}"), rank, node.Max)
                + (bonus > 0 ? string.Format(Levels.L(" (+{0} gem)", " (+{0} самоцвет)"), bonus) : string.Empty);
            _nowLabel.text = Levels.L("Now", "Сейчас");
            // The current effect includes bonus ranks from gems on top of the invested rank.
            _now.text = rank > 0 ? node.Effect(rank + bonus) : Levels.L("Not learned", "Не изучено");
            _nextLabel.text = node.Key ? Levels.L("Gives", "Даёт") : Levels.L("Next", "Дальше");
            _next.text = rank < node.Max
                ? node.Effect(rank + 1 + (rank > 0 ? bonus : Gems.TreeRanks(false)))
                : Levels.L("Maximum reached", "Достигнут максимум");
            _next.color = world.Color;

            List<string> requirements = new List<string>();
            // At maximum rank the cost line always shows green, because no more points are needed.
            bool costOk = rank >= node.Max || !(Levels.Free < node.Cost);
            requirements.Add(Mark(costOk, string.Format(Levels.L("Cost: {0} {1}", "Цена: {0} {1}"), node.Cost, PointsWord(node.Cost))));
            if (node.Prev != null)
            {
                requirements.Add(Mark(Levels.Rank(node.Prev) > 0, string.Format(Levels.L("Needs «{0}»", "Нужно умение «{0}»"), LevelTree.Find(node.Prev)?.Name)));
            }
            if (node.Req > 0)
            {
                requirements.Add(Mark(Levels.Level >= node.Req, string.Format(Levels.L("Needs level {0}", "Нужен {0}-й уровень"), node.Req)));
            }
            // Requirement parts are joined by four spaces, and each is green or red through Mark.
            _requirements.text = string.Join("    ", requirements.ToArray());
            _addLabel.text = node.Cost > 1
                ? string.Format(Levels.L("Spend {0} {1}", "Вложить {0} {1}"), node.Cost, PointsWord(node.Cost))
                : Levels.L("Spend a point", "Вложить очко");
            // Add is clickable only when CanAdd finds no refusal. Remove is clickable whenever the
            // node has a rank, and Spend gives the reason if Levels refuses.
            _add.interactable = Levels.CanAdd(node) == Levels.Refusal.None;
            _remove.interactable = rank > 0;
        }

        /// <summary>
        /// Fills the ability panel from the equipped class amulet, or switches to the talent-tree
        /// note for classes where ClassTalents is on.
        /// </summary>
        private static void RefreshAbilities()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData amulet = null;
            // No player or disabled abilities leave the class null. Equipped also hands back the
            // amulet item, which is used for the class line.
            AbilityClass abilityClass = player != null && Abilities.Enabled ? Abilities.Equipped(player, out amulet) : null;
            int thisAmulet = Levels.AmuletPoints(abilityClass);
            int dearest = Levels.AmuletsSpent;
            // The note shows the points used by this amulet next to the highest spend over all
            // amulets, since only that highest spend is charged.
            _abilitiesNote.text = string.Format(Levels.L("Ability level: 1 point, up to {0}. Passive: {1} {2}. Every amulet keeps its own set; only the dearest takes points (this one {3}, dearest {4}). Double click +, right click −.", "Уровень способности: 1 очко, до {0}. Пассивка: {1} {2}. У каждого амулета своя раскладка; очки берёт самая дорогая (эта {3}, самая дорогая {4}). Двойной щелчок +, правый −."), Levels.MaxAbilityLevel, Levels.PassiveCost, PointsWord(Levels.PassiveCost), thisAmulet, dearest);
            _noAmulet.gameObject.SetActive(abilityClass == null);
            _classText.text = abilityClass != null && amulet != null
                ? Levels.Localize(amulet.m_shared.m_name) + " · " + abilityClass.TierAt(amulet.m_quality).LocalName
                : string.Empty;

            bool talents = ClassTalents.IsOn(abilityClass);
            _talentsNote.gameObject.SetActive(talents);
            _talentsButton.SetActive(talents);
            _abilitiesNote.gameObject.SetActive(!talents);
            // A class that grows through its own talent tree hides every slot and row, and the
            // function returns early.
            if (talents)
            {
                string format = Levels.L("This class grows in its talent tree (key {0}) with points of its own: abilities, runes and the ultimate, and its bar is filled there by hand.", "Этот класс растёт в своём древе талантов (клавиша {0}) на своих очках: способности, руны и ульта, а панель Z/B/N собирается там вручную.");
                string key = ClassTalents.WindowKey?.Value.ToString() ?? "K";
                _talentsNote.text = string.Format(format, key);
                foreach (SlotView slot in Slots)
                {
                    slot.Root.SetActive(false);
                }
                foreach (RowView row in Rows)
                {
                    row.Root.SetActive(false);
                }
                return;
            }

            // The passive counts only when the class has one and it is switched on.
            PassiveAbility passive = abilityClass?.Passive != null && abilityClass.Passive.On ? abilityClass.Passive : null;
            for (int i = 0; i < Slots.Count; i++)
            {
                SlotView slot = Slots[i];
                // Slot 3 is reserved for the passive. It is hidden when there is no class or no
                // passive, and its icon is greyed while the passive is closed.
                if (i == 3)
                {
                    slot.Root.SetActive(abilityClass != null && passive != null);
                    slot.Icon.sprite = passive?.Icon;
                    slot.Icon.color = passive?.Icon == null
                        ? Color.clear
                        : Levels.PassiveOpen(passive) ? Color.white : new Color(0.35f, 0.35f, 0.35f, 0.9f);
                    slot.Key.text = Levels.L("Passive", "Пассивное");
                    slot.Name.text = passive != null ? Levels.Localize(passive.Name) : string.Empty;
                }
                else
                {
                    // Slots 0 to 2 show abilities only up to the class's unlocked count and pool
                    // size. Unused slots show "Empty" without an icon.
                    Ability ability = abilityClass != null && i < abilityClass.Unlocked && i < abilityClass.Pool.Count ? abilityClass.Pool[i] : null;
                    slot.Root.SetActive(abilityClass != null);
                    slot.Icon.sprite = ability?.Icon;
                    slot.Icon.color = ability?.Icon != null ? Color.white : Color.clear;
                    slot.Key.text = string.Format(Levels.L("Key {0}", "Клавиша {0}"), Abilities.KeyLabel(i));
                    slot.Name.text = ability != null ? Levels.Localize(ability.Name) : Levels.L("Empty", "Пусто");
                }
            }

            for (int i = 0; i < Rows.Count; i++)
            {
                RowView row = Rows[i];
                Ability ability = abilityClass != null && i < abilityClass.Unlocked && i < abilityClass.Pool.Count ? abilityClass.Pool[i] : null;
                row.Ability = ability;
                row.Passive = null;
                // The passive takes the first row after the unlocked abilities. For example, with
                // 2 unlocked, rows 0 and 1 show abilities, row 2 the passive, and rows 3 and 4 are
                // hidden.
                if (ability == null && abilityClass != null && passive != null && i == abilityClass.Unlocked)
                {
                    bool open = Levels.PassiveOpen(passive);
                    row.Passive = passive;
                    row.Root.SetActive(true);
                    row.Icon.sprite = passive.Icon;
                    row.Icon.color = passive.Icon == null
                        ? Color.clear
                        : open ? Color.white : new Color(0.35f, 0.35f, 0.35f, 0.9f);
                    row.Name.text = Levels.Localize(passive.Name) + (open
                        ? string.Empty
                        : " <color=#ff8f7a><size=80%>" + string.Format(Levels.L("closed · {0} {1}", "закрыто · {0} {1}"), Levels.PassiveCost, PointsWord(Levels.PassiveCost)) + "</size></color>");
                    row.Meta.text = Levels.Localize(passive.Summary);
                    // Rows are reused between refreshes and classes, so overflow and size are set
                    // again each time instead of being trusted from the last use.
                    row.Meta.overflowMode = TextOverflowModes.Ellipsis;
                    row.Meta.rectTransform.sizeDelta = new Vector2(280f, 30f);
                    foreach (Image pip in row.Pips)
                    {
                        pip.gameObject.SetActive(false);
                    }
                    row.Up.gameObject.SetActive(true);
                    row.Down.gameObject.SetActive(true);
                    row.Up.interactable = Levels.CanOpen(passive);
                    // The passive's + follows CanOpen and its − is enabled only while the passive
                    // is open.
                    row.Down.interactable = open;
                }
                else
                {
                    row.Root.SetActive(ability != null);
                    if (ability != null)
                    {
                        row.Meta.overflowMode = TextOverflowModes.Ellipsis;
                        row.Meta.rectTransform.sizeDelta = new Vector2(280f, 30f);
                        row.Up.gameObject.SetActive(true);
                        row.Down.gameObject.SetActive(true);
                        int level = Levels.AbilityLevel(ability.Token);
                        row.Icon.sprite = ability.Icon;
                        row.Icon.color = ability.Icon != null ? Color.white : Color.clear;
                        row.Name.text = Levels.Localize(ability.Name)
                            + " <size=80%><color=#a99c86>"
                            + Mathf.CeilToInt(ability.Cost)
                            + Levels.L(" adr. · ", " адр. · ")
                            + Levels.Num(ability.Cooldown)
                            + Levels.L(" s", " с")
                            + "</color></size>";
                        string next = level < Levels.MaxAbilityLevel ? ability.UpgradeText(level + 1) : string.Empty;
                        // A learned ability shows its current upgrade in gold and, below the
                        // maximum level, the next one. An unlearned ability shows only what the
                        // first level gives.
                        row.Meta.text = level > 0
                            ? "<color=#e8c170>" + ability.UpgradeText(level) + "</color>" + (next.Length > 0 ? "\n" + Levels.L("next: ", "дальше: ") + next : string.Empty)
                            : Levels.L("per level: ", "за уровень: ") + next;
                        int max = Levels.MaxAbilityLevel;
                        // Up to three levels, pips sit 14 units apart. More levels share 42 units,
                        // so six levels sit 7 units apart.
                        float spacing = max <= 3 ? 14f : 42f / max;
                        for (int k = 0; k < row.Pips.Length; k++)
                        {
                            row.Pips[k].gameObject.SetActive(k < max);
                            row.Pips[k].rectTransform.anchoredPosition = new Vector2(310f + k * spacing, -10f);
                            row.Pips[k].color = k < level ? Hex("#e8c170") : Hex("#3a3024");
                        }
                        row.Up.interactable = Levels.CanRaise(ability);
                        row.Down.interactable = level > 0;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps text in a green or red rich-text color tag for met or unmet requirements.
        /// </summary>
        private static string Mark(bool ok, string text)
        {
            return "<color=" + (ok ? "#9fd36f" : "#ff8f7a") + ">" + text + "</color>";
        }

        /// <summary>
        /// Chooses the word for "point". English uses "point" only for 1. Russian uses очко for 1,
        /// 21 and 31 but not 11, очка for 2 to 4 and 22 but not 12 to 14, and очков for every other
        /// number.
        /// </summary>
        private static string PointsWord(int n)
        {
            if (!Shared.IsRussian())
            {
                return n != 1 ? "points" : "point";
            }
            int last = n % 10;
            int lastTwo = n % 100;
            if (last == 1 && lastTwo != 11)
            {
                return "очко";
            }
            if (last < 2 || last > 4 || lastTwo >= 12 && lastTwo <= 14)
            {
                return "очков";
            }
            return "очка";
        }

        /// <summary>
        /// Adds thousands grouping with the invariant culture and swaps the commas for spaces in
        /// Russian. For example, 12345 becomes "12,345" or "12 345".
        /// </summary>
        internal static string Group(int value)
        {
            return value.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", Shared.IsRussian() ? " " : ",");
        }

        /// <summary>
        /// Maps a boss key to the game's localized boss name. An unknown key is returned unchanged
        /// so the cap line still shows something.
        /// </summary>
        internal static string BossName(string key)
        {
            switch (key)
            {
                case "defeated_eikthyr":
                    return Levels.Localize("$enemy_eikthyr");
                case "defeated_gdking":
                    return Levels.Localize("$enemy_gdking");
                case "defeated_bonemass":
                    return Levels.Localize("$enemy_bonemass");
                case "defeated_dragon":
                    return Levels.Localize("$enemy_dragon");
                case "defeated_goblinking":
                    return Levels.Localize("$enemy_goblinking");
                case "defeated_queen":
                    return Levels.Localize("$enemy_seekerqueen");
                case "defeated_fader":
                    return Levels.Localize("$enemy_fader");
                default:
                    return key;
            }
        }

        /// <summary>
        /// Outlined panel with a second, inner outline 4 units inside. It returns the panel's rect
        /// as the parent for its contents.
        /// </summary>
        private static RectTransform Panel(string name, RectTransform parent, float x, float y, float w, float h)
        {
            Image back = Img(name, parent, x, y, w, h, Hex("#17130f"));
            Outline outline = back.gameObject.AddComponent<Outline>();
            outline.effectColor = Hex("#4b3b29");
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            Img(name + "Inner", back.rectTransform, 4f, 4f, w - 8f, h - 8f, Color.clear).gameObject.AddComponent<Outline>().effectColor = Hex("#2e2419");
            return back.rectTransform;
        }

        /// <summary>
        /// Every widget goes through this method. It pins the anchor and pivot to the parent's
        /// top-left and negates y, so callers place things with y growing downward.
        /// </summary>
        private static RectTransform Area(string name, Transform parent, float x, float y, float w, float h)
        {
            RectTransform rect = (RectTransform)new GameObject(name, new Type[] { typeof(RectTransform) }).transform;
            rect.SetParent(parent, false);
            Vector2 topLeft = new Vector2(0f, 1f);
            rect.anchorMax = topLeft;
            rect.anchorMin = topLeft;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Images ignore raycasts by default. Only the hub, the nodes, the row hit areas and the
        /// buttons turn them back on.
        /// </summary>
        private static Image Img(string name, Transform parent, float x, float y, float w, float h, Color color, Sprite sprite = null)
        {
            Image image = Area(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Labels accept rich text, which the tree and ability texts use for color and size tags,
        /// and never catch clicks.
        /// </summary>
        private static TMP_Text Text(string name, Transform parent, float x, float y, float w, float h, float size, Color color, TextAlignmentOptions align, bool bold = false)
        {
            TextMeshProUGUI text = Shared.AddText(Area(name, parent, x, y, w, h).gameObject, _font, _fontMaterial);
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Makes an outlined button with a centered bold label, and returns both so callers can
        /// change the label later.
        /// </summary>
        private static (Button, TMP_Text) Btn(string name, Transform parent, float x, float y, float w, float h, string label, Color back, Color fore, Color border, Action onClick)
        {
            // A fully clear back color is swapped for an almost clear one before it goes to the
            // Image.
            Image image = Img(name, parent, x, y, w, h, back.a > 0f ? back : new Color(0f, 0f, 0f, 0.01f));
            image.raycastTarget = true;
            image.gameObject.AddComponent<Outline>().effectColor = border;
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            // Button tints multiply the graphic's color, so highlight components above 1 brighten
            // it on hover, and disabled buttons drop to 40% alpha.
            colors.highlightedColor = new Color(1.25f, 1.2f, 1.1f, 1f);
            colors.disabledColor = new Color(1f, 1f, 1f, 0.4f);
            button.colors = colors;
            button.onClick.AddListener(() => onClick());
            TMP_Text text = Text(name + "Label", image.rectTransform, 0f, 0f, w, h, 14f, fore, TextAlignmentOptions.Center, true);
            text.text = label;
            return (button, text);
        }

        /// <summary>
        /// Restyles the Add and Remove buttons with black 16-point labels, the font's default
        /// material instead of the HUD's shared one, and their own tint colors.
        /// </summary>
        private static void Plain(Button button, TMP_Text label)
        {
            if (label != null)
            {
                if (_font != null && _font.material != null)
                {
                    label.fontSharedMaterial = _font.material;
                }
                label.fontSize = 16f;
                label.color = Color.black;
            }
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Hex("#ffe7b0");
            colors.pressedColor = Hex("#e6d8bc");
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.75f);
            button.colors = colors;
        }

        private static Color Hex(string hex)
        {
            // Bad color strings turn magenta instead of throwing.
            if (!ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                return Color.magenta;
            }
            return color;
        }

        /// <summary>
        /// Loads a rune picture named by the character's code point as four lowercase hex digits.
        /// For example, 'ᛇ' (U+16C7) loads "rune_16c7.png".
        /// </summary>
        private static Sprite Rune(char rune)
        {
            if (!Runes.TryGetValue(rune, out Sprite sprite))
            {
                sprite = LoadSprite("rune_" + ((int)rune).ToString("x4", CultureInfo.InvariantCulture) + ".png");
                Runes[rune] = sprite;
            }
            return sprite;
        }

        private static Sprite LoadSprite(string file)
        {
            // With no graphics device, pictures are not loaded at all, and every caller copes with
            // a null sprite.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return null;
            }
            try
            {
                // Pictures are embedded resources under the "QUAVETO.Icons." prefix.
                using (Stream stream = typeof(LevelWindow).Assembly.GetManifestResourceStream("QUAVETO.Icons." + file))
                {
                    if (stream == null)
                    {
                        Shared.Log.LogWarning("QUAVETO: image " + file + " is not in the DLL.");
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so the reading loops until
                    // the buffer is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count <= 0)
                        {
                            break;
                        }
                        read += count;
                    }
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "quaveto_" + file };
                    // A missing LoadImage, a non-bool result or a false result all return null, so
                    // the caller draws without a picture.
                    if (LoadImage == null || !(LoadImage.Invoke(null, new object[] { texture, bytes }) is bool loaded) || !loaded)
                    {
                        return null;
                    }
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.anisoLevel = 0;
                    // The sprite covers the whole decoded texture, with a center pivot and 100
                    // pixels per unit.
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception e)
            {
                Shared.Log.LogWarning("QUAVETO: image " + file + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Widgets of one tree node that RefreshTree recolors. Node links the view back to its
        /// data.
        /// </summary>
        private sealed class NodeView
        {
            internal TreeNode Node;
            internal Image Fill;
            internal Image Ring;
            internal Image Rune;
            internal GameObject Selected;
            internal TMP_Text Badge;
            internal RectTransform BadgeBox;
        }

        private sealed class SlotView
        {
            internal GameObject Root;
            internal Image Icon;
            internal TMP_Text Key;
            internal TMP_Text Name;
        }

        /// <summary>
        /// Widgets of one ability row. RefreshAbilities sets Ability or Passive on each refresh,
        /// and AbilityRank reads them to decide what a click changes.
        /// </summary>
        private sealed class RowView
        {
            internal GameObject Root;
            internal Image Icon;
            internal TMP_Text Name;
            internal TMP_Text Meta;
            internal Image[] Pips;
            internal Button Up;
            internal Button Down;
            internal TMP_Text UpLabel;
            internal Ability Ability;
            internal PassiveAbility Passive;
        }

        /// <summary>
        /// Splits pointer clicks into right clicks, single left clicks and double left clicks for
        /// the tree nodes and the ability rows.
        /// </summary>
        private sealed class Clicks : MonoBehaviour, IPointerClickHandler
        {
            private const float DoubleClick = 0.35f;

            internal Action Single;
            internal Action Double;
            internal Action Right;

            private float _last = -10f;

            public void OnPointerClick(PointerEventData data)
            {
                // A right click never counts toward a double click and never fires Single.
                if (data.button == PointerEventData.InputButton.Right)
                {
                    Right?.Invoke();
                    return;
                }
                if (data.button != PointerEventData.InputButton.Left)
                {
                    return;
                }
                // Unscaled time is used so double clicks still register when game time is slowed
                // or paused. Two left clicks less than 0.35 s apart count as a double.
                bool isDouble = Time.unscaledTime - _last < DoubleClick;
                // After a double, the last-click time is pushed far back, so a third quick click
                // starts a new pair instead of making another double.
                _last = isDouble ? -10f : Time.unscaledTime;
                // Single fires on every left click, including the second click of a double, before
                // Double runs.
                Single?.Invoke();
                if (isDouble)
                {
                    Double?.Invoke();
                }
            }
        }

        // Keeps the game menu from opening on the Escape that closes this window.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class MenuPatch
        {
            /// <summary>
            /// Harmony runs this before Menu.Update. Returning false skips the menu's own update
            /// for that frame, both while the window is open and on the frame it closed, whichever
            /// of the two updates ran first.
            /// </summary>
            private static bool Prefix()
            {
                if (IsOpen || _closedFrame == Time.frameCount)
                {
                    if (ZInput.GetKeyDown(KeyCode.Escape, true))
                    {
                        Close();
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
