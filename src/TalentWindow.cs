/*
 * Builds and runs a modal talent screen for the class of the amulet the local player wears. The
 * screen has a tree of ability, ultimate and rune nodes joined by beams, a detail panel for the
 * selected node, a running summary and a three-slot action bar. The widgets are built once, on
 * first open, under the Jotunn front GUI layer, while Show rebuilds the node and link views
 * whenever the worn class changes. Clicks change only the Pending map of unconfirmed ranks;
 * DoConfirm hands it to ClassTalents, and Cancel, reset, a class change and Close discard it. Most
 * handlers end in Say, which calls Refresh to redraw everything from the shared static fields, and
 * PlayerUpdate also refreshes twice a second while the window is open. A Harmony prefix on the
 * game menu's update keeps Escape from reaching the menu while the window is open or in the frame
 * it closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVETO
{
    /// <summary>
    /// The talent window of the worn class amulet.  Key 'K' toggles it.
    ///
    /// The window is a custom HUD panel, pivoted at the centre so it scales
    /// symmetrically, and it is fitted to a share of the screen so every node
    /// is visible at once.
    ///
    /// Nothing is written into the player's save until "Confirm" is pressed:
    /// clicks only change a list of ranks that have not been confirmed, which
    /// can be thrown away with "Cancel" or with the window's close.
    ///
    /// The layout is 1600×900 and is scaled to the share `Levels.WindowSize`
    /// asks for; on a short screen the share grows so the window stays at
    /// least `MinPixels` high.  Detail text shrinks to fit its panel because
    /// its length depends on which node is selected.
    /// </summary>
    internal static class TalentWindow
    {
        /// <summary>
        /// Layout units of the window before Fit scales it; every position below is given in this
        /// 1600×900 space, with y measured down from the top edge.
        /// </summary>
        private const float Width = 1600f;
        private const float Height = 900f;
        /// <summary>
        /// Height of the header strip; the tree area starts right under it, and the action-bar
        /// slots reuse it in their size and spacing arithmetic.
        /// </summary>
        private const float Header = 72f;
        /// <summary>
        /// Width of the tree area and of the action bar; the detail and summary panels begin just
        /// right of it, at x 1114.
        /// </summary>
        private const float TreeWidth = 1110f;

        // The window is not drawn shorter than this many pixels, as far as
        // the screen allows.
        private const float MinPixels = 760f;

        /// <summary>
        /// Row 0 of the tree is centred 118 units below the tree area's top, and each further row
        /// 73 lower: row 2 is centred at 118 + 2 × 73 = 264.
        /// </summary>
        private const float RowTop = 118f;
        private const float RowStep = 73f;

        /// <summary>
        /// Full-screen dimmed backdrop that owns all widgets; it stays null until Build succeeds,
        /// and its active flag is what IsOpen reports.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Centre-pivoted 1600×900 panel that Fit scales; drag positions are converted into its
        /// local space.
        /// </summary>
        private static RectTransform _window;
        /// <summary>
        /// Parent of the column headings, the link beams and the node views; all node and beam
        /// positions are relative to its top-left corner.
        /// </summary>
        private static RectTransform _treeArea;
        /// <summary>
        /// Font and material copied from a HUD text at build time, so the window's text matches the
        /// game's own.
        /// </summary>
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;
        /// <summary>
        /// Images loaded once from the DLL in Build; any of them can be null when the file is
        /// missing or no graphics device exists, and the widgets then show only their plain colour.
        /// </summary>
        private static Sprite _disc;
        private static Sprite _ring;
        private static Sprite _glow;
        private static Sprite _frame;
        private static Sprite _frameGlow;
        private static Sprite _frameUlt;
        private static Sprite _line;
        private static Sprite _arrow;
        /// <summary>
        /// ImageConversion.LoadImage is looked up by assembly-qualified name at run time; when the
        /// module or method can't be found this stays null and LoadSprite returns no sprite.
        /// </summary>
        private static readonly MethodInfo LoadImage =
            Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// Rune sprites per character; a failed load is stored as null too, so each character is
        /// looked up once.
        /// </summary>
        private static readonly Dictionary<char, Sprite> Runes = new Dictionary<char, Sprite>();

        /// <summary>
        /// Centre x of each column in the tree area, keyed by a node's Column character; nodes must
        /// use one of these three characters, since lookups index this map directly.
        /// </summary>
        private static readonly Dictionary<char, float> ColumnX = new Dictionary<char, float>
        {
            { 'L', 250f }, { 'C', 555f }, { 'R', 860f }
        };

        // Player.TakeInput is not public, so it is bound once by name.
        private static readonly Func<Player, bool> TakeInput =
            Shared.BindMethod<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        /// <summary>
        /// The class whose tree is shown, or null when no class amulet is worn; PlayerUpdate
        /// compares it with the worn class each frame to rebuild on a swap.
        /// </summary>
        private static AbilityClass _class;
        /// <summary>
        /// The shown tree; null both without a class and when ClassTalents.IsOn rejects the class,
        /// which is what the many "has" checks test.
        /// </summary>
        private static TalentTree _tree;
        /// <summary>
        /// Id of the node shown in the detail panel; hover, clicks and Show set it.
        /// </summary>
        private static string _selected;
        /// <summary>
        /// Unconfirmed ranks per node id, the only state that clicks change; entries are removed at
        /// zero, so Count &gt; 0 means there is something to confirm or cancel.
        /// </summary>
        private static readonly Dictionary<string, int> Pending = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Last status line and whether it is a warning; Open clears the text, and RefreshBar shows
        /// a hint while it is empty.
        /// </summary>
        private static string _message = string.Empty;
        private static bool _warn;
        /// <summary>
        /// Id of the node whose icon is being dragged; it is non-null only between an accepted
        /// BeginDrag and EndDrag, and while it is set, hovering does not change the selection.
        /// </summary>
        private static string _dragId;
        private static Image _ghost;
        /// <summary>
        /// Time.time after which PlayerUpdate refreshes again; every Refresh pushes it half a
        /// second ahead.
        /// </summary>
        private static float _nextRefresh;

        // One view per talent node.
        private sealed class NodeView
        {
            /// <summary>
            /// The node this view draws; RefreshTree recomputes every colour of the view from it on
            /// each pass.
            /// </summary>
            internal TalentNode Node;
            internal RectTransform Root;
            internal Image Frame;
            internal Image Icon;
            /// <summary>
            /// For runes the outline ring, for other nodes the square border sprite; RefreshTree
            /// tints both kinds.
            /// </summary>
            internal Image Ring;
            internal Image Rune;
            /// <summary>
            /// Dark overlay over an ability icon, shown while the node is locked or its ult is
            /// given up; it stays null on rune nodes, as Icon does.
            /// </summary>
            internal Image Shade;
            internal Image Glow;
            /// <summary>
            /// Only rune nodes get InnerGlow and Rune, and only ults get UltFrame; the other views
            /// leave them null.
            /// </summary>
            internal Image InnerGlow;
            internal Image UltFrame;
            /// <summary>
            /// Highlight behind the node, active only while the node's id is _selected.
            /// </summary>
            internal GameObject Selected;
            internal TMP_Text Badge;
            internal Image BadgeBox;
            internal TMP_Text Tag;
        }

        private sealed class LinkView
        {
            /// <summary>
            /// The beam image; its GameObject is the link's root, so destroying it removes the
            /// dashes and the arrow with it.
            /// </summary>
            internal Image Line;
            internal Image Arrow;
            internal GameObject Dashes;
            /// <summary>
            /// Id of the parent node; the link is drawn lit once ClassTalents.Total with Pending
            /// gives this node any rank.
            /// </summary>
            internal string From;
            /// <summary>
            /// Colour of the child's column, lightened when the link is lit.
            /// </summary>
            internal Color Color;
        }

        /// <summary>
        /// Show rebuilds Views and Links for each tree, while Heads and Slots are made once in
        /// Build and reused.
        /// </summary>
        private static readonly List<NodeView> Views = new List<NodeView>();
        private static readonly List<LinkView> Links = new List<LinkView>();
        private static readonly List<TMP_Text> Heads = new List<TMP_Text>();

        // The three action-bar slots of the window.
        private sealed class SlotView
        {
            /// <summary>
            /// Border turns the accent colour when the slot holds an ability, and Key shows the
            /// slot's key label.
            /// </summary>
            internal Image Box;
            internal Outline Border;
            internal Image Icon;
            internal TMP_Text Key;
            internal TMP_Text Name;
        }

        /// <summary>
        /// The index in this list is the slot index passed to ClassTalents and Abilities.KeyLabel.
        /// </summary>
        private static readonly List<SlotView> Slots = new List<SlotView>();

        // Header.
        private static Image _amuletIcon;
        private static TMP_Text _className;
        private static TMP_Text _amuletLine;
        private static TMP_Text _points;
        private static TMP_Text _pointsLine;
        private static TMP_Text _coins;
        private static TMP_Text _resetLabel;
        /// <summary>
        /// Notice over the empty tree area when there is no tree; its text tells a missing amulet
        /// apart from a class without a tree.
        /// </summary>
        private static TMP_Text _noAmulet;

        // Detail panel.
        private static TMP_Text _kind;
        private static TMP_Text _name;
        private static TMP_Text _rank;
        private static TMP_Text _desc;
        private static TMP_Text _next;
        private static TMP_Text _reason;
        /// <summary>
        /// The detail buttons act on whatever node is selected; RefreshDetail enables them from the
        /// same checks that Add and TakeBack make.
        /// </summary>
        private static Button _add;
        private static Button _addMax;
        private static Button _remove;
        /// <summary>
        /// Summary of every node with ranks, written by RefreshSum.
        /// </summary>
        private static TMP_Text _sum;

        // Footer.
        private static TMP_Text _messageText;
        private static Button _confirm;
        private static Button _cancel;

        // The frame in which the window was closed, so the Escape press that
        // closed it does not open the game menu as well.
        private static int _closedFrame = -1;

        /// <summary>
        /// True only after Build has succeeded and while the backdrop is active; PlayerUpdate and
        /// MenuPatch rely on it.
        /// </summary>
        internal static bool IsOpen { get { return _root != null && _root.activeSelf; } }

        /// <summary>
        /// Picks the Russian text when Shared.IsRussian says so, else the English one; it is
        /// evaluated when called, so labels set once in Build keep the language of that moment.
        /// </summary>
        private static string L(string en, string ru) { return Shared.IsRussian() ? ru : en; }

        /// <summary>
        /// Handles the toggle key, Escape, death and class swaps; presses are read with GetKeyDown,
        /// which is true only in the frame of the press, so this has to be called each frame to see
        /// them.
        /// </summary>
        internal static void PlayerUpdate(Player player)
        {
            // Falls back to K when the config entry is missing; with KeyCode.None the window can't
            // be opened, but Escape and death still close it.
            KeyCode key = ClassTalents.WindowKey?.Value ?? KeyCode.K;
            if (IsOpen)
            {
                // The worn class is read before the close test so that a swap is handled in the
                // same pass; with abilities disabled it counts as no class.
                AbilityClass worn = Abilities.Enabled ? Abilities.Equipped(player, out _) : null;
                // Escape is also caught by MenuPatch; whichever of the two runs second finds the
                // window inactive, and its Close does nothing.
                if (player.IsDead() || ZInput.GetKeyDown(key, true) || ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    Close();
                }
                else if (worn != _class)
                {
                    // The amulet was swapped: the tree is the worn class's.
                    Show(worn);
                }
                else if (Time.time >= _nextRefresh)
                {
                    // Periodic redraw, so values that change outside the window, such as coins,
                    // level or slot contents, appear within half a second.
                    Refresh();
                }
                return;
            }
            // While closed, only a press of the toggle key in this frame opens the window, and not
            // while the player is dead or LevelWindow is open.
            if (key == KeyCode.None || !ZInput.GetKeyDown(key, true) || player.IsDead() || LevelWindow.IsOpen)
            {
                return;
            }
            // The key only opens the window while the player takes input.
            if (TakeInput != null && !TakeInput(player))
            {
                return;
            }
            // Nor while the inventory, the map or the menu is open.
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
            {
                return;
            }
            Open(player);
        }

        /// <summary>
        /// Builds the widgets on first use, fits them to the screen and shows the worn class; a
        /// failed Build leaves the window closed and is tried again on the next open.
        /// </summary>
        internal static void Open(Player player)
        {
            try
            {
                if (_root == null && !Build())
                {
                    return;
                }
                // Fit runs on every open, so a changed resolution or WindowSize takes effect the
                // next time the window opens.
                Fit();
                _root.SetActive(true);
                // Game input stays blocked while the window is open.
                GUIManager.BlockInput(true);
                _message = string.Empty;
                // Show clears Pending and rebuilds the node views, so each open starts with no
                // unconfirmed ranks.
                Show(Abilities.Enabled ? Abilities.Equipped(player, out _) : null);
            }
            catch (Exception ex)
            {
                // A failure while building or showing is logged and the window closed, which also
                // releases the input block if the window had already been activated.
                Shared.Log.LogWarning("QUAVETO: talent window failed: " + ex);
                Close();
            }
        }

        /// <summary>
        /// Ends any drag, drops Pending, hides the window, releases the input block and records the
        /// frame; it does nothing when the window is not open, so repeated calls are harmless.
        /// </summary>
        private static void Close()
        {
            if (_root != null && _root.activeSelf)
            {
                EndDrag();
                // Unconfirmed ranks are not saved: closing is a cancel.
                Pending.Clear();
                _root.SetActive(false);
                GUIManager.BlockInput(false);
                _closedFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// Scales the window to the smaller of two fits, the asked share of the height and the
        /// width less a 24-unit margin, and never below 0.3.
        /// </summary>
        private static void Fit()
        {
            RectTransform parent = _root.transform.parent as RectTransform;
            // The parent's rect is used when it has a size; until it does, the screen size is
            // used.
            Rect area = parent != null && parent.rect.width > 1f
                ? parent.rect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            float share = Mathf.Clamp(Levels.WindowSize, 40f, 100f) / 100f;
            // On a short screen the share grows so the window keeps at least
            // MinPixels of height.
            if (Screen.height > 0 && Screen.height * share < MinPixels)
            {
                // Example: a 720-pixel screen at share 0.6 gives 432 < 760, so share becomes 760 /
                // 720 ≈ 1.06, clamped to 0.97; it is never lowered below the asked share.
                share = Mathf.Clamp(MinPixels / Screen.height, share, 0.97f);
            }
            // Example: a 1280×720 area at share 0.97 gives min(1256 / 1600 = 0.785, 698.4 / 900 =
            // 0.776), so the scale is 0.776.
            _window.localScale = Vector3.one * Mathf.Max(0.3f, Mathf.Min(
                (area.width - 24f) / Width,
                area.height * share / Height));
            // The window is centre-pivoted, so it scales symmetrically and
            // never needs a follow-up trim to stay on screen.
            _window.anchoredPosition = Vector2.zero;
        }

        // ---- contents -----------------------------------------------------

        private static void Show(AbilityClass c)
        {
            // Switching class throws away unconfirmed ranks, which belong to the old tree.
            Pending.Clear();
            _class = c;
            // A class that ClassTalents.IsOn rejects keeps _class set but shows no tree, and
            // RefreshTree then reports a class without a tree.
            _tree = ClassTalents.IsOn(c) ? c.Talents : null;
            foreach (NodeView view in Views)
            {
                // Destroying a node's root removes its child images and its NodeInput with it;
                // Unity destroys them at the end of the frame.
                UnityEngine.Object.Destroy(view.Root.gameObject);
            }
            foreach (LinkView link in Links)
            {
                // The beam's own GameObject is the link root, so its dashes and arrow go with it.
                UnityEngine.Object.Destroy(link.Line.gameObject);
            }
            Views.Clear();
            Links.Clear();
            if (_tree != null)
            {
                // Beams and nodes are built anew from the new tree's node list.
                BuildTree(_tree);
                // Select a node so the detail panel never opens empty: "L0"
                // when the tree has it, else the first node.
                _selected = _tree.Nodes.Count > 0 ? _tree.Nodes[0].Id : null;
                foreach (TalentNode node in _tree.Nodes)
                {
                    if (node.Id == "L0")
                    {
                        _selected = node.Id;
                    }
                }
            }
            Refresh();
        }

        /// <summary>
        /// Creates every widget once, hidden, under the Jotunn front GUI layer; it needs the HUD's
        /// name text for its font, so it returns false until the HUD exists, and Open tries again
        /// later.
        /// </summary>
        private static bool Build()
        {
            GameObject parent = GUIManager.CustomGUIFront;
            TMP_Text source = Hud.instance != null ? Hud.instance.m_gpName : null;
            if (parent == null || source == null)
            {
                return false;
            }
            // Build runs again whenever _root compares equal to null, which Unity also reports for
            // a destroyed object, so the lists are emptied of views that belonged to the old
            // widgets.
            Views.Clear();
            Links.Clear();
            Heads.Clear();
            Slots.Clear();
            // Text reads its font and material from these two fields, so they must be set before
            // any Text call below.
            _font = source.font;
            _fontMaterial = source.fontSharedMaterial;
            _disc = LoadSprite("talent_disc.png");
            _ring = LoadSprite("talent_ring.png");
            _glow = LoadSprite("talent_glow.png");
            _frame = LoadSprite("talent_frame.png");
            _frameGlow = LoadSprite("talent_frame_glow.png");
            _frameUlt = LoadSprite("talent_frame_ult.png");
            _line = LoadSprite("talent_line.png");
            _arrow = LoadSprite("talent_arrow.png");

            _root = new GameObject("QUAVETO_TalentWindow", typeof(RectTransform));
            RectTransform rootRect = (RectTransform)_root.transform;
            rootRect.SetParent(parent.transform, false);
            // The root fills its parent; its semi-transparent black Image dims the game and, being
            // a raycast target by default, catches pointer events outside the window.
            Stretch(rootRect);
            _root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            GameObject back = new GameObject("Window", typeof(RectTransform));
            _window = (RectTransform)back.transform;
            _window.SetParent(rootRect, false);
            // sizeDelta holds the full layout size; afterwards only Fit's localScale changes it on
            // screen.
            _window.anchorMin = _window.anchorMax = _window.pivot = new Vector2(0.5f, 0.5f);
            _window.sizeDelta = new Vector2(Width, Height);
            back.AddComponent<Image>().color = Hex("#0b0e16");
            Outline frame = back.AddComponent<Outline>();
            frame.effectColor = Hex("#3a3f4c");
            frame.effectDistance = new Vector2(2f, -2f);

            BuildHeader(_window);

            // The tree area spans the left 1110 units under the header and is 690 high, ending at
            // 762, just above the 132-high action bar at 900 − 132 = 768.
            _treeArea = Area("Tree", _window, 0f, Header, TreeWidth, 690f);
            // Column headings; their text is set by every Refresh.
            for (int i = 0; i < 3; i++)
            {
                // All three headings start at x 0; RefreshTree moves each one over its column.
                Heads.Add(Text("Head" + i, _treeArea, 0f, 8f, 260f, 52f, 24f, Color.white,
                    TextAlignmentOptions.Top, true));
            }
            // Centred across the tree area: 1110 / 2 − 400 = 155, and 800 wide.
            _noAmulet = Text("NoAmulet", _treeArea, TreeWidth / 2f - 400f, 230f, 800f, 200f, 22f,
                Hex("#d8b25e"), TextAlignmentOptions.Center, true);

            BuildDetail(_window);
            BuildBar(_window);

            // The icon being dragged out of a node; it follows the pointer.
            _ghost = Img("Ghost", _window, 0f, 0f, 56f, 56f, new Color(1f, 1f, 1f, 0.85f));
            // Anchored and pivoted at the window centre, so MoveGhost can put the pointer's
            // window-local point straight into anchoredPosition.
            _ghost.rectTransform.anchorMin = _ghost.rectTransform.anchorMax = _ghost.rectTransform.pivot =
                new Vector2(0.5f, 0.5f);
            _ghost.gameObject.SetActive(false);

            // Built hidden; Open activates it.
            _root.SetActive(false);
            return true;
        }

        // ---- layout -------------------------------------------------------

        private static void BuildHeader(RectTransform window)
        {
            // Fixed header with the class name, amulet line, free points, coins, the reset button
            // and a close button; RefreshHeader fills the texts.
            Img("HeaderBack", window, 0f, 0f, Width, Header, Hex("#080b13"));
            Img("HeaderLine", window, 0f, Header - 1f, Width, 1f, Hex("#2a2f3c"));

            _amuletIcon = Img("Amulet", window, 22f, 8f, 56f, 56f, Color.white);
            _amuletIcon.preserveAspect = true;

            // Static labels get their text once here, in the language current at build time.
            Text("Title", window, 90f, 8f, 400f, 16f, 12f, Hex("#d8b25e"),
                TextAlignmentOptions.Left, true).text = L("CLASS TALENTS · K", "ТАЛАНТЫ КЛАССА · K");
            _className = Text("ClassName", window, 90f, 22f, 460f, 32f, 28f, Color.white,
                TextAlignmentOptions.Left, true);
            _amuletLine = Text("AmuletLine", window, 90f, 52f, 600f, 18f, 13f, Hex("#b9b2a0"),
                TextAlignmentOptions.Left);

            Text("PointsLabel", window, 900f, 8f, 200f, 16f, 11f, Hex("#a39e8f"),
                TextAlignmentOptions.Right).text = L("FREE POINTS", "СВОБОДНО ОЧКОВ");
            _points = Text("Points", window, 900f, 22f, 200f, 32f, 28f, Hex("#f4ecd4"),
                TextAlignmentOptions.Right, true);
            _pointsLine = Text("PointsLine", window, 760f, 52f, 340f, 18f, 12f, Hex("#a39e8f"),
                TextAlignmentOptions.Right);

            Text("CoinsLabel", window, 1120f, 8f, 180f, 16f, 11f, Hex("#a39e8f"),
                TextAlignmentOptions.Right).text = L("COINS", "МОНЕТЫ");
            _coins = Text("Coins", window, 1120f, 22f, 180f, 32f, 26f, Hex("#f2c94c"),
                TextAlignmentOptions.Right, true);

            // Only the reset button's label is kept, because RefreshHeader writes the cost into
            // it.
            _resetLabel = Btn("Reset", window, 1316f, 14f, 200f, 44f, string.Empty,
                Color.clear, Hex("#f2c94c"), Hex("#6b4a2a"), DoReset).Item2;
            Btn("Close", window, 1530f, 14f, 44f, 44f, "X", Color.clear, Hex("#e2d4b8"), Hex("#3a3f4c"), Close);
        }

        /// <summary>
        /// Detail panel for the selected node at the top right and the summary panel under it, at y
        /// 498.
        /// </summary>
        private static void BuildDetail(RectTransform window)
        {
            RectTransform detail = Panel("Detail", window, 1114f, 86f, 466f, 400f);
            _kind = Text("Kind", detail, 18f, 14f, 430f, 18f, 12f, Hex("#a39e8f"), TextAlignmentOptions.Left, true);
            _name = Text("Name", detail, 18f, 34f, 430f, 34f, 26f, Hex("#f4ecd4"), TextAlignmentOptions.Left, true);
            _rank = Text("Rank", detail, 18f, 70f, 430f, 20f, 14f, Hex("#d8c9ad"), TextAlignmentOptions.Left);
            // A 174-unit-high box; RefreshDetail turns on auto-sizing for it because the
            // description plus the numbers block varies in length.
            _desc = Text("Desc", detail, 18f, 96f, 430f, 174f, 14f, Hex("#e8e2d0"), TextAlignmentOptions.TopLeft);
            _next = Text("Next", detail, 18f, 274f, 430f, 32f, 13f, Hex("#9fd36f"), TextAlignmentOptions.TopLeft);
            _reason = Text("Reason", detail, 18f, 308f, 430f, 30f, 13f, Hex("#f0a35e"), TextAlignmentOptions.TopLeft);

            // The lambdas read _selected at click time, not at build time, so the buttons always
            // act on the current selection.
            _add = Btn("Add", detail, 18f, 346f, 100f, 42f, "+1", Hex("#2a2210"), Hex("#f5e6b8"), Hex("#d8b25e"),
                () => Add(_selected, false)).Item1;
            _addMax = Btn("AddMax", detail, 126f, 346f, 170f, 42f, L("To the maximum", "До максимума"),
                Color.clear, Hex("#f5e6b8"), Hex("#d8b25e"), () => Add(_selected, true)).Item1;
            _remove = Btn("Remove", detail, 304f, 346f, 144f, 42f, L("Take back", "Снять"),
                Color.clear, Hex("#e8e2d0"), Hex("#3a3f4c"), () => TakeBack(_selected)).Item1;

            RectTransform sum = Panel("Sum", window, 1114f, 498f, 466f, 386f);
            Text("SumTitle", sum, 18f, 12f, 430f, 28f, 21f, Hex("#d8b25e"), TextAlignmentOptions.Left, true).text =
                L("Talents in total", "Итог талантов");
            _sum = Text("SumText", sum, 18f, 46f, 430f, 326f, 14f, Hex("#e8e2d0"), TextAlignmentOptions.TopLeft);
            // The text differs per amulet, so it shrinks instead of falling
            // off the panel.
            _sum.enableAutoSizing = true;
            _sum.fontSizeMin = 10f;
            _sum.fontSizeMax = 14f;
        }

        /// <summary>
        /// Bottom strip of the tree side with the three slots and their drop handlers, the status
        /// message and the Confirm and Cancel buttons.
        /// </summary>
        private static void BuildBar(RectTransform window)
        {
            Img("BarBack", window, 0f, Height - 132f, TreeWidth, 132f, Hex("#080b13"));
            Img("BarLine", window, 0f, Height - 132f, TreeWidth, 1f, Hex("#2a2f3c"));
            Text("BarTitle", window, 20f, Height - 122f, 400f, 16f, 11f, Hex("#a39e8f"),
                TextAlignmentOptions.Left, true).text =
                L("ACTION BAR · drag a learned ability here", "АКТИВНАЯ ПАНЕЛЬ · перетащите сюда изученную способность");

            for (int i = 0; i < 3; i++)
            {
                // Slot i starts at 20 + i × 192 and is 182 wide: the slots sit at 20, 212 and 404,
                // and the last ends at 586, just left of the message at 600.
                Image box = Img("Slot" + i, window, 20f + i * (Header + 120f), Height - 100f,
                    Header + 110f, Header, Hex("#0e1320"));
                box.raycastTarget = true;
                Outline border = box.gameObject.AddComponent<Outline>();
                border.effectColor = Hex("#3a3f4c");
                border.effectDistance = new Vector2(2f, -2f);
                // The slot index given to SlotInput is the same index used for ClassTalents and
                // for the Slots list.
                box.gameObject.AddComponent<SlotInput>().Index = i;

                SlotView slot = new SlotView { Box = box, Border = border };
                slot.Key = Text("Key", box.rectTransform, 8f, 22f, 28f, 28f, 18f, Hex("#0a0e18"),
                    TextAlignmentOptions.Center, true);
                // The key number sits on an orange badge.
                Image keyBack = Img("KeyBack", box.rectTransform, 8f, 22f, 28f, 28f, Hex("#d9954a"));
                // The badge is made after the key text, so it is moved to the first sibling to
                // draw behind the number.
                keyBack.transform.SetSiblingIndex(0);
                slot.Icon = Img("Icon", box.rectTransform, 42f, 12f, 48f, 48f, Color.white);
                slot.Name = Text("Name", box.rectTransform, 96f, 8f, 82f, 56f, 13f, Hex("#e8e2d0"),
                    TextAlignmentOptions.Left, true);
                Slots.Add(slot);
            }

            // Message and confirm to the right of the slots, so nothing
            // overlaps them.
            _messageText = Text("Message", window, 600f, Height - 120f, 300f, 112f, 13.5f, Hex("#e8e2d0"),
                TextAlignmentOptions.TopLeft);
            _confirm = Btn("Confirm", window, 910f, Height - 118f, 180f, 44f, L("Confirm", "Подтвердить"),
                Hex("#16260f"), Hex("#b9f29a"), Hex("#7fe05a"), DoConfirm).Item1;
            // Height Header − 32 = 40 units at y Height − 64 = 836, under Confirm, which spans 782
            // to 826.
            _cancel = Btn("Cancel", window, 910f, Height - 64f, 180f, Header - 32f, L("Cancel", "Отменить"),
                Color.clear, Hex("#e8e2d0"), Hex("#3a3f4c"), () =>
                {
                    // Cancel clears only Pending; confirmed ranks and slots are left as they are.
                    Pending.Clear();
                    Say(L("The unconfirmed ranks are cancelled.", "Неподтверждённые ранги отменены."), false);
                }).Item1;
        }

        // Centre height of a node's row in the tree area.
        private static float Y(TalentNode node) { return RowTop + node.Row * RowStep; }

        // An ability past the class's first three, or one without a class,
        // is new to the player: the window says so.
        private static bool IsNew(TalentNode node)
        {
            // IndexOf returns −1 for an ability missing from its class pool, so such an ability is
            // not new; a pool index of 3 or more is.
            return node.Ability?.Class == null ||
                   node.Ability.Class.Pool.IndexOf(node.Ability) >= 3;
        }

        /// <summary>
        /// Diameter in layout units: class-passive runes 52, other runes 46, ults 64, abilities 54.
        /// </summary>
        private static float SizeOf(TalentNode node)
        {
            return node.Kind == TalentKind.Rune ? (node.ClassPassive ? 52f : 46f) :
                node.Kind == TalentKind.Ult ? 64f : 54f;
        }

        // A link is a beam from the edge of the parent node to the edge of the
        // child, with dashes for an unlearned parent and an arrow at its end;
        // the nodes are built after the links so they are drawn on top.
        private static void BuildTree(TalentTree tree)
        {
            // Beams are built in node order; a parent id that Find can't resolve gets no beam.
            foreach (TalentNode node in tree.Nodes)
            {
                foreach (string parent in Parents(tree, node))
                {
                    TalentNode p = tree.Find(parent);
                    if (p == null)
                    {
                        continue;
                    }
                    // Both ends are node centres in tree-area units, with y measured down.
                    float x1 = ColumnX[p.Column];
                    float y1 = Y(p);
                    float x2 = ColumnX[node.Column];
                    float y2 = Y(node);
                    float dx = x2 - x1;
                    float dy = y2 - y1;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Each end stops 6 units outside its node's radius: an ability gives 54 / 2 +
                    // 6 = 33.
                    float gapA = SizeOf(p) / 2f + 6f;
                    float gapB = SizeOf(node) / 2f + 6f;
                    // Unit direction from parent to child, used to step out of the parent's
                    // radius.
                    float nx = dx / dist;
                    float ny = dy / dist;
                    // Example: two abilities in one column, rows 0 and 1, give dist 73 and h = 73
                    // − 33 − 33 = 7; when the gaps overlap, h is clamped to 0.
                    float h = Mathf.Max(0f, dist - gapA - gapB);
                    RectTransform line = Area("Link_" + parent + "_" + node.Id, _treeArea, 0f, 0f, h, 12f);
                    // The pivot sits on the left middle, so the rect starts at the parent's edge
                    // and rotates around that point.
                    line.pivot = new Vector2(0f, 0.5f);
                    // y is negated because anchoredPosition grows upward while tree coordinates
                    // grow down.
                    line.anchoredPosition = new Vector2(x1 + nx * gapA, -(y1 + ny * gapA));
                    // The angle is negated for the same reason: straight down in tree space (dx 0,
                    // dy 73) gives atan2 = 90°, and the beam is turned −90° to point down on
                    // screen.
                    line.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
                    Image img = line.gameObject.AddComponent<Image>();
                    img.sprite = _line;
                    img.raycastTarget = false;
                    // Index 3 puts the beam right after the three column headings, so the nodes
                    // built later draw over it.
                    line.SetSiblingIndex(3);
                    RectTransform dashed = Area("Dashes", line, 0f, 0f, h, 12f);
                    // Dashes along the beam, shown while the parent is not
                    // learned.
                    for (float dash = 0f; dash + 5f < h - 10f; dash += 10f)
                    {
                        // Example: h = 100 places 5-wide dashes at 0, 10, … 80, nine in all,
                        // leaving the end of the beam for the arrow.
                        Img("Dash", dashed, dash, 5f, 5f, 2f, Color.white);
                    }
                    // The arrow sits 13 units before the beam's end and stays visible whether or
                    // not the parent is learned.
                    Image arrow = Img("Arrow", line, h - 13f, -3f, 18f, 18f, Color.white, _arrow);
                    // The beam's colour is the child's column colour, as ColorOf gives it.
                    Links.Add(new LinkView {
                        Line = img, Arrow = arrow, Dashes = dashed.gameObject,
                        From = parent, Color = ColorOf(tree, node) });
                }
            }
            foreach (TalentNode node in tree.Nodes)
            {
                Views.Add(BuildNode(tree, node));
            }
        }

        // The nodes a node hangs from: its explicit predecessor if it has
        // one, else the node one row up in its own column; a centre node
        // hangs from both side columns one row up, and row 0 has no parent.
        private static IEnumerable<string> Parents(TalentTree tree, TalentNode node)
        {
            if (node.After != null)
            {
                yield return node.After;
                yield break;
            }
            if (node.Row == 0)
            {
                yield break;
            }
            // Example: a centre node in row 3 hangs from L2 and R2, and a left node in row 3 from
            // L2; BuildTree skips any parent id the tree doesn't have.
            if (node.Column == 'C')
            {
                yield return "L" + (node.Row - 1);
                yield return "R" + (node.Row - 1);
                yield break;
            }
            // A char plus a string concatenates, so 'R' and row 4 give "R4".
            yield return node.Column + (node.Row - 1).ToString();
        }

        // The beam under a node takes the colour of that node's class line,
        // and the lines owned by neither side stay gold.
        private static Color ColorOf(TalentTree tree, TalentNode node)
        {
            if (node.Column == 'L') { return tree.LeftColor; }
            if (node.Column == 'R') { return tree.RightColor; }
            return Hex("#d8b25e");
        }

        /// <summary>
        /// Builds one node's layered images in a 180-wide box centred on its column, plus its tag
        /// and rank badge; the final colours come from RefreshTree.
        /// </summary>
        private static NodeView BuildNode(TalentTree tree, TalentNode node)
        {
            float size = SizeOf(node);
            float x = ColumnX[node.Column];
            float centreY = Y(node);
            const float mid = 90f;
            NodeView view = new NodeView { Node = node };
            // A 180 wide box with a 14 high strip above the node for its tag.
            view.Root = Area("Node_" + node.Id, _treeArea, x - mid, centreY - size / 2f - 14f, 180f, size + 44f);
            RectTransform root = view.Root;
            float center = 14f + size / 2f;

            // Rune nodes draw, back to front in creation order: selection ring, outer glow, disc,
            // inner glow, outline ring and the rune glyph.
            if (node.Kind == TalentKind.Rune)
            {
                view.Selected = Img("Selected", root, mid - size / 2f - 6f, 8f,
                    size + 12f, size + 12f, Hex("#f5e6b8"), _ring).gameObject;
                view.Glow = Img("Glow", root, mid - size * 0.65f, center - size * 0.65f, size * 1.3f, size * 1.3f,
                    Color.white, _glow);
                view.Frame = Img("Disc", root, mid - size / 2f, 14f, size, size,
                    Color.white, _disc);
                view.InnerGlow = Img("InnerGlow", root, mid - size * 0.45f, center - size * 0.45f,
                    size * 0.9f, size * 0.9f, Color.white, _glow);
                view.Ring = Img("Ring", root, mid - size / 2f, 14f, size, size,
                    Color.white, _ring);
                float rune = size * 0.66f;
                view.Rune = Img("Rune", root, mid - rune / 2f, center - rune / 2f, rune, rune, Color.white,
                    Rune(node.Rune));
                view.Rune.preserveAspect = true;
            }
            else
            {
                // Other nodes draw a selection square, glow, dark frame, icon, shade and border
                // sprite and, for ults only, an extra frame 5 units larger on each side.
                float g = size * 1.25f;
                view.Selected = Img("Selected", root, mid - size / 2f - 6f, 8f,
                    size + 12f, size + 12f, Hex("#f5e6b8")).gameObject;
                view.Glow = Img("Glow", root, mid - g / 2f, center - g / 2f, g, g, Color.white, _frameGlow);
                view.Frame = Img("Frame", root, mid - size / 2f - 2f, 12f,
                    size + 4f, size + 4f, Hex("#0e121c"));
                view.Icon = Img("Icon", root, mid - size / 2f + 2f, 16f,
                    size - 4f, size - 4f, Color.white, node.Ability?.Icon);
                view.Shade = Img("Shade", root, mid - size / 2f + 2f, 16f,
                    size - 4f, size - 4f, new Color(0.02f, 0.03f, 0.05f, 0.60f));
                view.Ring = Img("Border", root, mid - g / 2f, center - g / 2f, g, g, Color.white, _frame);
                if (node.Kind == TalentKind.Ult)
                {
                    view.UltFrame = Img("UltFrame", root, mid - g / 2f - 5f, center - g / 2f - 5f,
                        g + 10f, g + 10f, Color.white, _frameUlt);
                }
            }
            // The selection highlight goes to the back, so it shows only as a rim around the node.
            view.Selected.transform.SetAsFirstSibling();

            // Clicks and drags land on the node's frame.
            Image pick = view.Frame;
            // Img turns raycasting off for every image, so the frame is the only target, and the
            // icon, ring and glyph above it let the pointer through to it.
            pick.raycastTarget = true;
            NodeInput input = pick.gameObject.AddComponent<NodeInput>();
            input.Id = node.Id;

            // The tag sits in the strip above the node.
            string tag = node.Kind == TalentKind.Ult
                ? L("ULT · ", "УЛЬТ · ") + ClassTalents.UltCost + L(" PTS", " ОЧ.")
                : node.ClassPassive ? L("CLASS", "КЛАСС")
                : node.Ability != null && node.Row > 0 && IsNew(node) ? L("NEW", "НОВАЯ")
                : string.Empty;
            // The tag text is fixed for the life of the view: the cost for ults, CLASS for class
            // passives, NEW for an ability past row 0 that IsNew marks, else blank.
            view.Tag = Text("Tag", root, 0f, 0f, 180f, 14f, 10.5f,
                node.Kind == TalentKind.Ult ? Hex("#f2c94c") : Hex("#c9bca4"), TextAlignmentOptions.Center, true);
            view.Tag.text = tag;

            // A badge on an opaque box: the border of the node passes through
            // this corner, so white text would be unreadable there.
            view.BadgeBox = Img("BadgeBox", root, mid + size / 2f - 16f, 14f + size - 12f, 34f, 16f,
                Hex("#0a0e18"));
            view.BadgeBox.gameObject.AddComponent<Outline>().effectColor = Hex("#2c3140");
            // The badge shows rank/max, which RefreshTree writes on every pass.
            view.Badge = Text("Badge", view.BadgeBox.rectTransform, 0f, 0f, 34f, 16f, 11f, Hex("#b9b2a0"),
                TextAlignmentOptions.Center, true);
            return view;
        }

        // ---- input --------------------------------------------------------

        private sealed class NodeInput : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler,
            IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Node id this handler reports; the handler sits on the node's frame image.
            /// </summary>
            internal string Id;

            /// <summary>
            /// Hovering selects the node for the detail panel, unless a drag is running.
            /// </summary>
            public void OnPointerEnter(PointerEventData data)
            {
                Hover(Id);
            }

            public void OnPointerClick(PointerEventData data)
            {
                // A click that ends a drag is ignored, so releasing a dragged icon over its own
                // node adds no rank.
                if (data.dragging)
                {
                    return;
                }
                // Shift is read from ZInput at click time, for either mouse button.
                bool bulk = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
                if (data.button == PointerEventData.InputButton.Left)
                {
                    Add(Id, bulk);
                }
                else if (data.button == PointerEventData.InputButton.Right)
                {
                    // Shift with a right click fills to the maximum, like Shift with a left click;
                    // a plain right click takes one pending rank back.
                    if (bulk)
                    {
                        Add(Id, true);
                    }
                    else
                    {
                        TakeBack(Id);
                    }
                }
            }

            /// <summary>
            /// BeginDrag decides whether the icon may leave the node at all; a refused drag leaves
            /// _dragId null.
            /// </summary>
            public void OnBeginDrag(PointerEventData data)
            {
                BeginDrag(Id, data);
            }

            public void OnDrag(PointerEventData data)
            {
                MoveGhost(data);
            }

            /// <summary>
            /// EndDrag runs after any drop, so DropOn has already read _dragId; calling it again
            /// only hides the ghost.
            /// </summary>
            public void OnEndDrag(PointerEventData data)
            {
                EndDrag();
            }
        }

        private sealed class SlotInput : MonoBehaviour, IDropHandler, IPointerClickHandler, IPointerEnterHandler
        {
            /// <summary>
            /// Slot index, the same one used for ClassTalents and the Slots list.
            /// </summary>
            internal int Index;

            public void OnPointerEnter(PointerEventData data)
            {
                // Hovering a filled slot selects its node, so the detail panel shows that ability;
                // an empty slot leaves the selection alone.
                string id = _class != null ? ClassTalents.SlotId(_class, Index) : null;
                if (id != null)
                {
                    Hover(id); // show what the slot holds
                }
            }

            public void OnDrop(PointerEventData data)
            {
                // The EventSystem sends the drop to the slot under the pointer before the node's
                // end-drag call, while _dragId is still set.
                DropOn(Index);
            }

            public void OnPointerClick(PointerEventData data)
            {
                if (data.button == PointerEventData.InputButton.Right)
                {
                    // A right click empties the slot.
                    ClearSlot(Index);
                }
                else if (data.button == PointerEventData.InputButton.Left)
                {
                    // A left click puts the selected node's ability here.
                    DropSelected(Index);
                }
            }
        }

        // Only a learned, confirmed ability can be dragged onto the bar.
        private static void BeginDrag(string id, PointerEventData data)
        {
            // Rank is asked without Pending, so pending ranks play no part here: an ability
            // learned in this session but not yet confirmed is refused.
            TalentNode node = Find(id);
            if (node == null || node.Ability == null || ClassTalents.Rank(_class, id) <= 0)
            {
                // Clearing _dragId makes MoveGhost and DropOn ignore the rest of this refused
                // drag.
                _dragId = null;
                // Rune nodes are refused without a message; only an unlearned ability gets the
                // hint.
                if (node != null && node.Ability != null)
                {
                    Say(L("Learn and confirm it first, then drag it onto the bar.",
                        "Сначала изучите и подтвердите, потом перетащите на панель."), true);
                }
                return;
            }
            _dragId = id;
            _ghost.sprite = node.Ability.Icon;
            _ghost.gameObject.SetActive(true);
            // Moved last so the ghost draws above every other widget of the window.
            _ghost.transform.SetAsLastSibling();
            MoveGhost(data);
        }

        private static void MoveGhost(PointerEventData data)
        {
            if (_dragId == null || _ghost == null)
            {
                return;
            }
            // Converts the screen point to a window-local point; the window's pivot is its centre,
            // which matches the ghost's centre anchor, so the point serves directly as the
            // anchored position even while the window is scaled.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _window, data.position, data.pressEventCamera, out Vector2 local))
            {
                _ghost.rectTransform.anchoredPosition = local;
            }
        }

        private static void EndDrag()
        {
            _dragId = null;
            if (_ghost != null)
            {
                _ghost.gameObject.SetActive(false);
            }
        }

        private static void DropOn(int slot)
        {
            // _dragId is read before EndDrag clears it; after a refused drag it is null, and Put
            // returns at once because Find gets null.
            string id = _dragId;
            EndDrag();
            Put(id, slot);
        }

        private static void DropSelected(int slot)
        {
            TalentNode node = Find(_selected);
            // Same rule as dragging: only a rank asked for without Pending counts.
            if (node != null && node.Ability != null && ClassTalents.Rank(_class, node.Id) > 0)
            {
                Put(node.Id, slot);
                return;
            }
            Say(L("Drag a learned ability from the tree onto this slot.",
                "Перетащите изученную способность из древа на этот слот."), false);
        }

        private static void Put(string id, int slot)
        {
            TalentNode node = Find(id);
            if (node == null || node.Ability == null || _class == null)
            {
                return;
            }
            // ClassTalents.Assign can refuse; its refusal text is then shown as a warning and
            // nothing changes here.
            if (!ClassTalents.Assign(_class, slot, id))
            {
                Say(ClassTalents.CombatRefusal, true);
                return;
            }
            // Both languages share one pattern; Abilities.KeyLabel gives the slot's key text.
            Say(string.Format(L("«{0}» → {1}.", "«{0}» → {1}."), node.Name, Abilities.KeyLabel(slot)), false);
        }

        private static void ClearSlot(int slot)
        {
            // An already empty slot is ignored without a message.
            if (_class == null || ClassTalents.SlotId(_class, slot) == null)
            {
                return;
            }
            // Assigning null empties the slot, and ClassTalents can refuse this like any other
            // assignment.
            if (!ClassTalents.Assign(_class, slot, null))
            {
                Say(ClassTalents.CombatRefusal, true);
                return;
            }
            Say(string.Format(L("Slot {0} is empty.", "Слот {0} пуст."), Abilities.KeyLabel(slot)), false);
        }

        private static void Hover(string id)
        {
            // Refresh runs only on a real change, so moving the pointer within one node doesn't
            // redraw the window on every event.
            if (_selected != id && _dragId == null)
            {
                _selected = id;
                Refresh();
            }
        }

        /// <summary>
        /// Lookup in the shown tree; a missing tree and a null id both give null.
        /// </summary>
        private static TalentNode Find(string id) { return _tree == null || id == null ? null : _tree.Find(id); }

        /// <summary>
        /// Every status message also redraws the whole window, which is how the effect of a click
        /// becomes visible.
        /// </summary>
        private static void Say(string message, bool warn)
        {
            _message = message;
            _warn = warn;
            Refresh();
        }

        // ---- actions (nothing saved until Confirm) ------------------------

        // A left click adds one rank; with shift down it keeps adding while
        // a rank can still be added.
        private static void Add(string id, bool all)
        {
            TalentNode node = Find(id);
            if (node == null)
            {
                return;
            }
            // The clicked node becomes the selected one even when the add is refused, so the
            // detail panel shows why.
            _selected = id;
            // WhyNot gets Pending, so its answer takes the ranks not yet confirmed into account;
            // null means a rank can be added.
            string why = ClassTalents.WhyNot(_class, node, Pending);
            if (why != null)
            {
                Say(why, true);
                return;
            }
            int added = 0;
            // The do-while adds at least one rank, which the check above allowed; with all set it
            // asks WhyNot again with the grown Pending and stops at the first reason. Example: a
            // node at 0 of 3 whose WhyNot first objects at Pending 3 ends with added = 3.
            do
            {
                int inHand;
                Pending.TryGetValue(id, out inHand);
                Pending[id] = inHand + 1;
                ++added;
            } while (all && ClassTalents.WhyNot(_class, node, Pending) == null);
            // The message shows how many ranks were added and the node's total from
            // ClassTalents.Total with Pending.
            Say(string.Format(L("«{0}»: +{1} (now {2}/{3}). Not confirmed yet: a right click takes it back.",
                "«{0}»: +{1} (теперь {2}/{3}). Не подтверждено: правый щелчок снимет."),
                node.Name, added, ClassTalents.Total(_class, id, Pending), node.Max), false);
        }

        private static void TakeBack(string id)
        {
            TalentNode node = Find(id);
            if (node == null)
            {
                return;
            }
            _selected = id;
            // The refusal text is chosen from Pending: a node that has pending ranks gets the
            // message about dependent nodes, one without gets the pointer to the coin reset.
            if (!ClassTalents.CanTakeBack(_class, node, Pending))
            {
                int inHand;
                Say(Pending.TryGetValue(id, out inHand) && inHand > 0
                    ? L("Other learned nodes lean on this rank.", "От этого ранга зависят другие узлы.")
                    : L("Confirmed ranks come back only with the reset for coins.",
                        "Подтверждённые ранги снимает только сброс за монеты."), true);
                return;
            }
            // Entries at zero are removed, so Pending.Count stays the number of nodes with
            // unconfirmed ranks; the Confirm and Cancel buttons and the summary's footnote read
            // it.
            Pending[id] -= 1;
            if (Pending[id] <= 0)
            {
                Pending.Remove(id);
            }
            Say(string.Format(L("A rank of «{0}» is taken back.", "Ранг «{0}» снят."), node.Name), false);
        }

        // Press Confirm: the pending ranks are handed over at once.
        private static void DoConfirm()
        {
            // There is nothing to do with an empty Pending; the button is disabled then as well.
            if (_class == null || Pending.Count == 0)
            {
                return;
            }
            // Pending is handed to ClassTalents and then cleared, so from here on the ranks are
            // read back only through ClassTalents.
            ClassTalents.Confirm(_class, Pending);
            Pending.Clear();
            Say(L("Confirmed. Now only the reset for coins takes these points back.",
                "Подтверждено. Теперь эти очки снимает только сброс за монеты."), false);
        }

        private static void DoReset()
        {
            if (_class == null)
            {
                return;
            }
            // Pending is dropped before the reset whether or not it succeeds; the message from
            // ClassTalents.Reset is shown as a warning when it fails.
            Pending.Clear();
            bool ok = ClassTalents.Reset(_class, out string message);
            Say(message, !ok);
        }

        // ---- refresh ------------------------------------------------------

        private static void Refresh()
        {
            // The timer is pushed forward first, so a redraw caused by input also delays the next
            // periodic one by half a second.
            _nextRefresh = Time.time + 0.5f;
            if (_root == null)
            {
                return;
            }
            RefreshHeader();
            RefreshTree();
            RefreshDetail();
            RefreshSum();
            RefreshBar();
        }

        private static void RefreshHeader()
        {
            Player player = Player.m_localPlayer;
            AbilityClass c = _class;
            ItemDrop.ItemData amulet = null;
            // The amulet item is looked up only for its icon; the class itself comes from _class.
            if (player != null && c != null)
            {
                Abilities.Equipped(player, out amulet);
            }
            bool has = _tree != null;
            _amuletIcon.gameObject.SetActive(has && amulet != null);
            // GetIcon is called only when the item has icons; otherwise the image gets no sprite.
            _amuletIcon.sprite = amulet != null && amulet.m_shared.m_icons != null &&
                amulet.m_shared.m_icons.Length > 0 ? amulet.GetIcon() : null;
            _className.text = has ? Levels.Localize(c.NameToken) : L("No class amulet", "Нет амулета класса");
            _className.color = has ? Hex("#d9954a") : Hex("#8a8679");
            _amuletLine.text = has ? AdrenalineLine() : string.Empty;

            int pool = ClassTalents.Points;
            int spent = has ? ClassTalents.Spent(c, Pending) : 0;
            // Example: 12 points with 9 spent, pending included, shows 3; overspending never shows
            // below 0, and without a tree a dash is shown.
            _points.text = has ? Mathf.Max(0, pool - spent).ToString(CultureInfo.InvariantCulture) : "—";
            // The level shown is the current level while Levels is on, else the maximum level.
            _pointsLine.text = has
                ? string.Format(L("level {0} · {1} points · spent {2}", "уровень {0} · {1} очков · вложено {2}"),
                    Levels.Enabled ? Levels.Level : Levels.MaxLevel, pool, spent)
                : string.Empty;

            // Coins are counted in the player's inventory by the coin item's name; without a
            // player or inventory the count is 0.
            int coins = player != null && player.GetInventory() != null
                ? player.GetInventory().CountItems("$item_coins", -1, true) : 0;
            _coins.text = coins.ToString(CultureInfo.InvariantCulture);
            _resetLabel.text = has
                ? string.Format(L("Reset: {0} coins", "Сброс: {0} монет"), ClassTalents.ResetCost(c))
                : L("Reset", "Сброс");
        }

        // The amulet gives adrenaline only: the attacks do not, so the window
        // says so next to the adrenaline the tree adds on top.
        private static string AdrenalineLine()
        {
            float amulet = ClassTalents.AdrenalinePerSecond;
            float total = ClassTalents.AdrenalineRate(_tree);
            string line = string.Format(L("The amulet gives only adrenaline: {0} a second by itself",
                "Амулет даёт только адреналин: {0} ед. в секунду сам"), Levels.Num(amulet));
            // The 0.001 margin keeps float noise from adding a talent total that only equals the
            // amulet's own rate.
            if (total > amulet + 0.001f)
            {
                line += string.Format(L(" ({0} with talents and the gem)", " ({0} с талантами и самоцветом)"),
                    Levels.Num(total));
            }
            return line + L(", attacks give none.", ", атаки его не дают.");
        }

        // A spent point must look taken straight away, so the heading sum and
        // each node's own count are redrawn from Pending too.
        private static void RefreshTree()
        {
            bool has = _tree != null;
            _noAmulet.gameObject.SetActive(!has);
            // With no class the notice asks for an amulet; with a class but no tree it says the
            // tree is missing.
            _noAmulet.text = _class == null
                ? L("Wear a class amulet: the window shows only the worn amulet's class.",
                    "Наденьте амулет класса: окно показывает только класс надетого амулета.")
                : L("This class has no talent tree yet: it comes in a later patch.",
                    "У этого класса пока нет древа талантов: оно появится в одном из следующих патчей.");
            for (int i = 0; i < Heads.Count; i++)
            {
                Heads[i].gameObject.SetActive(has);
            }
            if (!has)
            {
                return;
            }

            // Head i belongs to column L, C and R in that order, matching the three headings made
            // in Build.
            char[] columns = { 'L', 'C', 'R' };
            for (int i = 0; i < Heads.Count; ++i)
            {
                char column = columns[i];
                int spent = 0;
                foreach (TalentNode node in _tree.Nodes)
                {
                    if (node.Column != column)
                    {
                        continue;
                    }
                    // Spent per column is rank × cost summed over that column's nodes, pending
                    // included: two ranks at cost 1 plus one rank at cost 3 show "spent 5".
                    spent += ClassTalents.Total(_class, node.Id, Pending) * node.Cost;
                }
                string head = column == 'R' ? _tree.Right : column == 'L' ? _tree.Left : L("Shared", "Общие");
                Heads[i].text = head + "\n<size=55%><color=#a39e8f>" +
                    string.Format(L("spent {0}", "вложено {0}"), spent) + "</color></size>";
                Heads[i].color = column == 'R' ? _tree.RightColor : column == 'L' ? _tree.LeftColor : Hex("#d8b25e");
                // Centres a 260-wide heading on its column: L at 250 − 130 = 120.
                Heads[i].rectTransform.anchoredPosition = new Vector2(ColumnX[column] - 130f, -8f);
            }
            foreach (LinkView link in Links)
            {
                // A link is lit once its parent has any rank by Total with Pending, so a pending
                // rank lights it at once.
                bool learned = ClassTalents.Total(_class, link.From, Pending) > 0;
                Color color = learned ? Color.Lerp(link.Color, Color.white, 0.3f) : Hex("#464a58");
                // Lit links show the solid beam, unlit ones only the dashes; the arrow is tinted
                // either way.
                link.Line.enabled = learned;
                link.Line.color = color;
                link.Dashes.SetActive(!learned);
                // Passing true also finds the dash images while the Dashes object is inactive, so
                // they are tinted before they show.
                foreach (Image dash in link.Dashes.GetComponentsInChildren<Image>(true))
                {
                    dash.color = color;
                }
                link.Arrow.color = color;
            }
            foreach (NodeView view in Views)
            {
                TalentNode node = view.Node;
                // open means WhyNot would allow one more rank now, and max means the node is full;
                // both count Pending.
                int rank = ClassTalents.Total(_class, node.Id, Pending);
                bool bought = Pending.TryGetValue(node.Id, out int inHand) && inHand > 0;
                bool open = ClassTalents.WhyNot(_class, node, Pending) == null;
                bool max = rank >= node.Max;

                // An ult with no ranks counts as given up when another ult has any, which shades
                // it darker.
                bool givenUp = node.Kind == TalentKind.Ult && rank == 0 && OtherUltTaken(node);
                Color classColor = ColorOf(_tree, node);
                // The ring takes the class colour when learned, a light tone when open and grey
                // when locked.
                Color ringColor = rank > 0 ? classColor : open ? Hex("#c8aa64") : Hex("#3c4050");
                Color glowColor = rank > 0 ? classColor : Hex("#d8b25e");
                // Glow alpha is 0.85 when full, 0.55 when partly learned, 0.2 when open and
                // unlearned, and 0 when locked.
                glowColor.a = rank > 0 ? (max ? 0.85f : 0.55f) : (open ? 0.2f : 0f);
                view.Glow.color = glowColor;
                if (node.Kind == TalentKind.Rune)
                {
                    view.Ring.color = ringColor;
                    Color inner = classColor;
                    inner.a = rank > 0 ? 0.35f : 0f;
                    view.InnerGlow.color = inner;
                    view.Rune.color = rank > 0 ? Color.Lerp(classColor, Color.white, 0.55f) :
                        open ? Hex("#d2b670") : Hex("#545866");
                }
                else
                {
                    Color ult = Hex("#f2c94c");
                    // A learned ult's border takes the ult colour instead of the class colour, and
                    // its extra frame follows the border.
                    view.Ring.color = node.Kind == TalentKind.Ult && rank > 0 ? ult : ringColor;
                    if (view.UltFrame != null)
                    {
                        view.UltFrame.color = view.Ring.color;
                    }
                    view.Icon.color = rank > 0 ? Color.white : open ? new Color(0.8f, 0.8f, 0.8f) :
                        new Color(0.35f, 0.35f, 0.35f);
                    // The shade covers a locked, unlearned icon, and a given-up ult gets a darker
                    // shade.
                    view.Shade.gameObject.SetActive(givenUp || (rank == 0 && !open));
                    view.Shade.color = givenUp ? new Color(0.02f, 0.03f, 0.05f, 0.80f) :
                        new Color(0.02f, 0.03f, 0.05f, 0.45f);
                }
                view.Selected.SetActive(_selected == node.Id);
                view.Badge.text = rank + "/" + node.Max;
                // For the badge colour a pending rank wins over max, and max wins over the
                // default.
                view.Badge.color = bought ? Hex("#7fe05a") : max ? classColor : Hex("#b9b2a0");
            }
        }

        // An unlearned ult is shaded darker once another ult has ranks.
        private static bool OtherUltTaken(TalentNode ult)
        {
            // Ranks are counted with Pending, so a pending ult shades the other ults at once.
            foreach (TalentNode node in _tree.Nodes)
            {
                if (node != ult && node.Kind == TalentKind.Ult && ClassTalents.Total(_class, node.Id, Pending) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void RefreshDetail()
        {
            TalentNode node = Find(_selected);
            bool has = node != null;
            // Without a selected node every detail widget is hidden.
            _kind.gameObject.SetActive(has);
            _name.gameObject.SetActive(has);
            _rank.gameObject.SetActive(has);
            _desc.gameObject.SetActive(has);
            _next.gameObject.SetActive(has);
            _reason.gameObject.SetActive(has);
            _add.gameObject.SetActive(has);
            _addMax.gameObject.SetActive(has);
            _remove.gameObject.SetActive(has);
            if (!has)
            {
                return;
            }
            int rank = ClassTalents.Total(_class, node.Id, Pending);
            // Column name for the kind line; centre nodes are labelled shared.
            string col = node.Column == 'L' ? _tree.Left :
                node.Column == 'R' ? _tree.Right : L("Shared", "Общие");
            _kind.text = (node.Kind == TalentKind.Ult ? L("ULTIMATE", "УЛЬТИМАТИВНАЯ СПОСОБНОСТЬ") :
                node.Kind == TalentKind.Ability ? L("ABILITY", "СПОСОБНОСТЬ") :
                node.ClassPassive ? L("CLASS PASSIVE · RUNE", "ПАССИВКА КЛАССА · РУНА") :
                L("PASSIVE RUNE", "ПАССИВНАЯ РУНА")) + " · " + col.ToUpperInvariant();
            _name.text = node.Name;
            // A cost of 1 reads per rank; higher costs read as a number of points.
            string cost = node.Cost == 1 ? L("1 point a rank", "1 очко за ранг") :
                string.Format(L("{0} points", "{0} очка"), node.Cost);
            _rank.text = string.Format(L("rank {0} of {1} · {2}", "ранг {0} из {1} · {2}"), rank, node.Max, cost);
            string extra = string.Empty;
            if (node.Ability != null)
            {
                // What the ability costs and how long it sits, so the window
                // answers "can I afford this" and "how often".
                float adrenalineCost = node.Ability.Cost;
                float rate = ClassTalents.AdrenalineRate(_tree);
                // Example: a cost of 50 at a rate of 3 a second gives ceil(16.7), so "≈17 s"; with
                // a zero rate the fill time is left out.
                string fill = rate > 0f ? string.Format(L(" (fills in ≈{0} s)", " (накопится за ≈{0} с)"),
                    Mathf.CeilToInt(adrenalineCost / rate)) : string.Empty;
                extra = "\n<color=#a39e8f>" + string.Format(L("{0} adrenaline{1}, cooldown {2} s",
                    "{0} адреналина{1}, откат {2} с"), Mathf.CeilToInt(adrenalineCost), fill,
                    Levels.Num(node.Ability.Cooldown)) + "</color>";
                // The live numbers need the local player, and an empty result leaves the numbers
                // block out.
                string now = Player.m_localPlayer != null ? node.Ability.Numbers(Player.m_localPlayer) : null;
                if (!string.IsNullOrEmpty(now))
                {
                    extra += "\n\n<color=#e8c170>" + _tree.NumbersTitle + "</color> <size=85%><color=#a39e8f>" +
                        L("(before armor and resistances)", "(до брони и сопротивлений)") + "</color></size>\n" + now;
                }
            }
            // Auto-sizing fits the varied description into the fixed 174-unit box, shrinking from
            // 14 down to 11 points.
            _desc.enableAutoSizing = true;
            _desc.fontSizeMin = 11f;
            _desc.fontSizeMax = 14f;
            // Describe gets at least rank 1, so an unlearned node still shows what its first rank
            // does; the next-rank line appears only from rank 1 up to max − 1.
            _desc.text = (node.Describe != null ? node.Describe(Mathf.Max(1, rank)) : string.Empty) + extra;
            _next.text = rank > 0 && rank < node.Max && node.Describe != null
                ? L("Next rank: ", "Следующий ранг: ") + node.Describe(rank + 1)
                : string.Empty;

            string why = ClassTalents.WhyNot(_class, node, Pending);
            _reason.text = why ?? L("A rank can be added.", "Можно вложить очко.");
            // Green when a rank can be added, grey when the node is full, orange for any other
            // reason.
            _reason.color = why == null ? Hex("#7fe05a") : rank >= node.Max ? Hex("#b9b2a0") : Hex("#f0a35e");
            _add.interactable = why == null;
            _addMax.interactable = why == null;
            // Take back is enabled by CanTakeBack, the same check TakeBack makes.
            _remove.interactable = ClassTalents.CanTakeBack(_class, node, Pending);
        }

        private static void RefreshSum()
        {
            if (_tree == null)
            {
                _sum.text = string.Empty;
                return;
            }
            List<string> abilities = new List<string>();
            List<string> runes = new List<string>();
            foreach (TalentNode node in _tree.Nodes)
            {
                // Only nodes with ranks, pending included, are listed; those with a Pending entry
                // get a green star.
                int rank = ClassTalents.Total(_class, node.Id, Pending);
                if (rank <= 0)
                {
                    continue;
                }
                string unconfirmed = Pending.ContainsKey(node.Id) ? " <color=#7fe05a>*</color>" : string.Empty;
                // Active nodes are listed by name on one line; the others are listed as runes with
                // rank/max and their description at that rank.
                if (node.Active)
                {
                    abilities.Add((node.Kind == TalentKind.Ult ? "<color=#f2c94c>" + L("Ultimate: ", "Ульта: ") + "</color>" : string.Empty) +
                        node.Name + unconfirmed);
                }
                else
                {
                    runes.Add("<color=#e8c170>" + node.Name + " " + rank + "/" + node.Max + "</color>" + unconfirmed +
                        "\n<size=90%>" + (node.Describe != null ? node.Describe(rank) : string.Empty) + "</size>");
                }
            }
            string sum = "<color=#a39e8f><size=85%>" + L("ABILITIES", "СПОСОБНОСТИ") + "</size></color>\n" +
                (abilities.Count > 0 ? string.Join(" · ", abilities.ToArray()) : L("None yet.", "Пока ни одной."));
            sum += "\n\n<color=#a39e8f><size=85%>" + L("RUNES", "РУНЫ") + "</size></color>\n" +
                (runes.Count > 0 ? string.Join("\n", runes.ToArray()) : L("No runes learned.", "Руны не изучены."));
            // The footnote explaining the star appears only while something is unconfirmed.
            if (Pending.Count > 0)
            {
                sum += "\n\n<size=85%><color=#7fe05a>*</color> " + L("not confirmed", "не подтверждено") + "</size>";
            }
            _sum.text = sum;
        }

        private static void RefreshBar()
        {
            bool has = _tree != null;
            for (int i = 0; i < Slots.Count; i++)
            {
                SlotView slot = Slots[i];
                // Without a tree the slots are hidden, as are Confirm and Cancel below.
                slot.Box.gameObject.SetActive(has);
                if (!has)
                {
                    continue;
                }
                // The slot's contents come from ClassTalents.SlotAbility; an ability without an
                // icon gets a clear image.
                Ability ability = ClassTalents.SlotAbility(_class, i);
                slot.Key.text = Abilities.KeyLabel(i);
                slot.Icon.sprite = ability != null ? ability.Icon : null;
                slot.Icon.color = ability?.Icon != null ? Color.white : Color.clear;
                slot.Name.text = ability != null ? Levels.Localize(ability.Name) : L("empty", "пусто");
                slot.Name.color = ability != null ? Hex("#e8e2d0") : Hex("#8a8679");
                slot.Border.effectColor = ability != null ? Hex("#d9954a") : Hex("#3a3f4c");
            }
            // A set message wins; while it is empty, pending ranks prompt for Confirm, and
            // otherwise the controls hint is shown.
            _messageText.text = Pending.Count > 0 && string.IsNullOrEmpty(_message)
                ? L("Unconfirmed ranks: press «Confirm».", "Есть неподтверждённые ранги: нажмите «Подтвердить».")
                : string.IsNullOrEmpty(_message)
                ? L("Left click +1 · Shift+right click to the maximum · right click takes back · drag a learned ability onto the bar.",
                    "ЛКМ — +1 · Shift+ПКМ — до максимума · ПКМ — снять · изученную способность перетащите на панель.")
                : _message;
            _messageText.color = _warn ? Hex("#f0a35e") : Hex("#e8e2d0");
            _confirm.gameObject.SetActive(has);
            _cancel.gameObject.SetActive(has);
            // Confirm and Cancel can be clicked only while there are pending ranks.
            _confirm.interactable = Pending.Count > 0;
            _cancel.interactable = Pending.Count > 0;
        }

        // ---- widgets ------------------------------------------------------

        private static RectTransform Panel(string name, RectTransform parent, float x, float y, float w, float h)
        {
            // A filled box with a thin outline; the returned rect is the parent for the panel's
            // texts.
            Image back = Img(name, parent, x, y, w, h, Hex("#0e1320"));
            Outline outline = back.gameObject.AddComponent<Outline>();
            outline.effectColor = Hex("#2a2f3c");
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            return back.rectTransform;
        }

        // An empty box anchored at its parent's top-left corner, x to the
        // right and y down from it.
        private static RectTransform Area(string name, Transform parent, float x, float y, float w, float h)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // y is negated: Area(…, 20, 30, …) puts the box's top-left corner 20 right of and 30
            // below the parent's top-left corner.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            // Anchors 0 to 1 with zero offsets make the rect exactly its parent's size.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static Image Img(string name, Transform parent, float x, float y, float w, float h, Color color,
            Sprite sprite = null)
        {
            Image image = Area(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // Raycasts are off by default; the callers that need clicks, such as node frames,
            // slots and buttons, turn them back on.
            image.raycastTarget = false;
            return image;
        }

        // Text never takes the pointer, so hovers reach the nodes under it.
        private static TMP_Text Text(string name, Transform parent, float x, float y, float w, float h,
            float size, Color color, TextAlignmentOptions align, bool bold = false)
        {
            RectTransform rect = Area(name, parent, x, y, w, h);
            // Below 20 points the font asset's own material is used, from 20 up the HUD text's
            // shared material, or the HUD material whenever the font has none.
            TextMeshProUGUI text = Shared.AddText(rect.gameObject, _font,
                size < 20f && _font != null && _font.material != null ? _font.material : _fontMaterial);
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.richText = true;
            // Wrapping is on, and rich text is enabled for the colour and size tags that the
            // refresh methods write.
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            return text;
        }

        private static (Button, TMP_Text) Btn(string name, Transform parent, float x, float y, float w, float h,
            string label, Color back, Color fore, Color border, System.Action onClick)
        {
            Image image = Img(name, parent, x, y, w, h, back.a > 0f ? back : new Color(0f, 0f, 0f, 0.01f));
            // Img turned raycasts off, so they are turned back on for the button to receive
            // clicks.
            image.raycastTarget = true;
            image.gameObject.AddComponent<Outline>().effectColor = border;
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1.25f, 1.20f, 1.10f, 1f);
            // Disabled buttons draw at 40 % alpha, which is how interactable = false shows.
            colors.disabledColor = new Color(1f, 1f, 1f, 0.4f);
            button.colors = colors;
            button.onClick.AddListener(() => onClick());
            TMP_Text text = Text(name + "Label", image.rectTransform, 0f, 0f, w, h, 14f, fore,
                TextAlignmentOptions.Center, true);
            text.text = label;
            // Both parts are returned: callers keep the Button to toggle it, or the label to
            // rewrite it.
            return (button, text);
        }

        private static Color Hex(string hex)
        {
            // An unparsable string gives magenta instead of an exception.
            return ColorUtility.TryParseHtmlString(hex, out Color color) ? color : Color.magenta;
        }

        private static Sprite Rune(char rune)
        {
            if (Runes.TryGetValue(rune, out Sprite sprite))
            {
                return sprite;
            }
            // A glyph image is used when the DLL carries one for the
            // character, else the rune image.
            string code = ((int)rune).ToString("x4", CultureInfo.InvariantCulture);
            sprite = typeof(TalentWindow).Assembly.GetManifestResourceInfo(
                "QUAVETO.Icons.glyph_" + code + ".png") != null
                    ? LoadSprite("glyph_" + code + ".png") : LoadSprite("rune_" + code + ".png");
            // The result is cached even when it is null.
            Runes[rune] = sprite;
            return sprite;
        }

        private static Sprite LoadSprite(string file)
        {
            // Without a graphics device no texture can be made, so no sprite is returned.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null;
            }
            try
            {
                using (Stream stream = typeof(TalentWindow).Assembly.GetManifestResourceStream("QUAVETO.Icons." + file))
                {
                    if (stream == null)
                    {
                        Shared.Log.LogWarning("QUAVETO: image " + file + " is not in the DLL.");
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read can return fewer bytes than asked, so it loops until the buffer
                    // is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                    }
                    // The 2×2 texture is only a starting point; LoadImage replaces its size and
                    // pixels with the decoded image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "quaveto_" + file };
                    // LoadImage is static, so it is invoked with a null target; a false or
                    // non-bool result means the bytes did not decode.
                    if (LoadImage == null || LoadImage.Invoke(null, new object[] { texture, bytes }) as bool? != true)
                    {
                        return null;
                    }
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    // The sprite covers the whole texture, pivoted at its centre, at 100 pixels
                    // per unit.
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex)
            {
                Shared.Log.LogWarning("QUAVETO: image " + file + " failed: " + ex.Message);
                return null;
            }
        }

        // Escape closes the window instead of opening the game menu, also
        // in the frame in which the window was just closed.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class MenuPatch
        {
            private static bool Prefix()
            {
                // Returning false from a Harmony prefix skips Menu.Update for this frame, so
                // Escape closes the window and does nothing else.
                if (TalentWindow.IsOpen || _closedFrame == Time.frameCount)
                {
                    if (ZInput.GetKeyDown(KeyCode.Escape, true))
                    {
                        // In the frame the window closed, Close finds it inactive and does
                        // nothing, but the menu still skips its update.
                        TalentWindow.Close();
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
