/*
 * Adds a craftable hoe with two road pieces that are never placed as objects. Instead, each strike
 * either sets a remembered stake or lays a straight road strip from that stake to the player's
 * feet. Bind reads the clamped settings, and Register clones the vanilla hoe and road pieces into
 * a tool with its own piece table. Two Harmony patches drive the tool: the UpdatePlacementGhost
 * postfix moves the ghost to the feet, rechecks the pending strip a few times a second and draws
 * the colored preview, while the TryPlacePiece prefix hands each strike to Strike. All state is
 * static and shared by those two paths.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUAVETO
{
    // The road builder's hoe. Its first stroke plants a stake where you stand,
    // walking on and striking again lays a road from that stake to your feet:
    // laid straight, level across, an even slope, with a shoulder that blends
    // into the ground, and with the growth that stood on the strip cleared away.
    // The strip itself is handed to RoadStrip.Send.
    internal static class RoadTool
    {
        /// <summary>
        /// Config section that every setting of this tool is bound under.
        /// </summary>
        private const string Section = "RoadTool";

        /// <summary>
        /// Internal name of the cloned hoe item. It is also the key passed to the icon recolor.
        /// </summary>
        internal const string ItemPrefab = "QUAVETO_RoadHoe";
        private const string Donor = "Hoe";
        private const string TableName = "_G3A3RoadHoeTable";
        /// <summary>
        /// Localization key of the hoe. HoldsTool recognises the tool by its "$"-prefixed form in
        /// the item's shared name.
        /// </summary>
        private const string Token = "item_quaveto_roadhoe";

        private const string DirtPrefab = "quaveto_road_dirt";
        private const string DirtDonor = "mud_road_v2";
        private const string DirtToken = "piece_quaveto_road_dirt";

        private const string PavedPrefab = "quaveto_road_paved";
        private const string PavedDonor = "paved_road_v2";
        private const string PavedToken = "piece_quaveto_road_paved";

        /// <summary>
        /// Fallback recipe for ParseRecipe, in the same Prefab:amount form the Recipe setting uses.
        /// </summary>
        private const string DefaultRecipe = "Wood:10, Stone:5";

        private const float MinLength = 1.5f;   // a shorter strip is a mistake, not a road
        private const float NearLimit = 0.75f; // of the slope limit: close to the line
        /// <summary>
        /// How often, in seconds, Update reruns Check while a stake is set, so the sampling loop
        /// does not run every frame.
        /// </summary>
        private const float CheckSeconds = 0.2f;

        /// <summary>
        /// Field references to private game fields read and written by this class. Ghost,
        /// BuildPieces, RightItem and Zanim are null-checked where they are read; Status is written
        /// without a check.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            Shared.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            Shared.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
            Shared.FieldRef<Player, PieceTable>("m_buildPieces");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            Shared.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            Shared.FieldRef<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// Config entries stay null until Bind runs, and the properties below fall back to their
        /// defaults in that case.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _width;
        private static ConfigEntry<float> _shoulder;
        private static ConfigEntry<float> _maxSlope;
        private static ConfigEntry<float> _maxSegment;
        private static ConfigEntry<float> _maxCutFill;
        private static ConfigEntry<float> _clearMargin;
        private static ConfigEntry<string> _recipe;

        /// <summary>
        /// Treated as on until Bind has run, so an unbound tool is not switched off.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// Each property clamps to the same range as its AcceptableValueRange, so an edited file
        /// cannot widen it. For example, a Width of 12 reads as 10, and an unbound Width reads as
        /// 5.
        /// </summary>
        private static float Width => Mathf.Clamp(_width?.Value ?? 5f, 3f, 10f);
        private static float Shoulder => Mathf.Clamp(_shoulder?.Value ?? 2f, 0f, 6f);
        private static float MaxSlope => Mathf.Clamp(_maxSlope?.Value ?? 20f, 5f, 35f);
        private static float MaxSegment => Mathf.Clamp(_maxSegment?.Value ?? 40f, 10f, 60f);
        /// <summary>
        /// The fallback of 8 is also the upper clamp, so the unbound value and the highest allowed
        /// value agree.
        /// </summary>
        private static float MaxCutFill => Mathf.Clamp(_maxCutFill?.Value ?? 8f, 1f, 8f);
        private static float ClearMargin => Mathf.Clamp(_clearMargin?.Value ?? 1f, 0f, 4f);

        /// <summary>
        /// Chooses the English or Russian text at call time, so a language switch shows up on the
        /// next message.
        /// </summary>
        private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;

        /// <summary>
        /// Binds every setting in a fixed display order, with order counting up from 1, then
        /// registers the localized texts. Register and the properties read these entries, and an
        /// entry that was never bound makes them fall back to defaults.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            int order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, the road builder's hoe is crafted at the workbench. Its first stroke sets a stake " +
                "where you stand; walk on and the next stroke lays a road from the stake to your feet: Width wide, " +
                "level across, an even slope, soft shoulders, as dirt or paving, with the world's growth on it gone " +
                "(no drop). Ore and boulders stay. AltPlace takes the stake away. Applies when a world loads. The " +
                "server value wins. RU: Если true, на верстаке делается дорожная мотыга. Первый взмах ставит веху там, " +
                "где вы стоите; идите дальше, и следующий взмах кладёт дорогу от вехи до ваших ног: шириной Width, " +
                "ровную поперёк, с ровным уклоном и мягкими обочинами, грунтовую или мощёную, а растительность на ней " +
                "пропадает (без добычи). Руда и валуны остаются. AltPlace снимает веху. Действует при загрузке " +
                "мира. Решает сервер.",
                true, order++);
            _width = ConfigCategories.BindConfig(config, Section, "Width", 5f,
                "EN: Width of the road in meters (a cart is about 2 m wide, a lox about 3.5 m). RU: Ширина дороги в " +
                "метрах (телега около 2 м, локс около 3,5 м).",
                true, order++, new AcceptableValueRange<float>(3f, 10f));
            _shoulder = ConfigCategories.BindConfig(config, Section, "Shoulder", 2f,
                "EN: Meters on each side where the road blends into the ground, so a cut or a fill gets a slope " +
                "instead of a wall. RU: Сколько метров с каждой стороны дорога плавно сходится с землёй, чтобы у " +
                "выемки или насыпи был откос, а не стенка.",
                true, order++, new AcceptableValueRange<float>(0f, 6f));
            _maxSlope = ConfigCategories.BindConfig(config, Section, "MaxSlopeDegrees", 20f,
                "EN: The steepest slope in degrees a strip may have; steeper is not laid (lead the road across the " +
                "hillside). RU: Самый крутой уклон в градусах; круче дорога не кладётся (ведите её наискось по " +
                "склону).",
                true, order++, new AcceptableValueRange<float>(5f, 35f));
            _maxSegment = ConfigCategories.BindConfig(config, Section, "MaxSegment", 40f,
                "EN: The longest strip in meters from the stake to your feet. RU: Самый длинный отрезок в метрах от " +
                "вехи до ваших ног.",
                true, order++, new AcceptableValueRange<float>(10f, 60f));
            _maxCutFill = ConfigCategories.BindConfig(config, Section, "MaxCutFill", 8f,
                "EN: How many meters the road may cut into the ground or rise above it anywhere on the strip. " +
                "RU: На сколько метров дорога может врезаться в землю или подняться над ней в любой точке отрезка.",
                true, order++, new AcceptableValueRange<float>(1f, 8f));
            _clearMargin = ConfigCategories.BindConfig(config, Section, "ClearMargin", 1f,
                "EN: Meters past the shoulders where the world's growth is removed as well. RU: Сколько метров за " +
                "обочинами тоже расчищается от растительности.",
                true, order++, new AcceptableValueRange<float>(0f, 4f));
            _recipe = ConfigCategories.BindConfig(config, Section, "Recipe", DefaultRecipe,
                "EN: The road builder's hoe's recipe at the workbench: Prefab:amount, comma separated. A broken " +
                "list keeps the default. Applies on restart. RU: Рецепт дорожной мотыги на верстаке: " +
                "Префаб:количество через запятую. Ошибка в списке — рецепт по умолчанию. Действует после перезапуска.",
                true, order++);
            // The Texts keys carry no "$"; items and pieces refer to them with a "$" prefix.
            Shared.AddTexts(Texts);
        }

        /// <summary>
        /// Builds the item and its two pieces once. It quits quietly when the tool is disabled or
        /// Jotunn's prefab manager is not ready yet, so it can be called again later.
        /// </summary>
        internal static void Register()
        {
            if (_registered || PrefabManager.Instance == null || !Enabled) return;
            try
            {
                // All three donors are checked before anything is created, so a missing one leaves
                // no half-built tool behind.
                if (PrefabManager.Instance.GetPrefab(Donor) == null ||
                    PrefabManager.Instance.GetPrefab(DirtDonor) == null ||
                    PrefabManager.Instance.GetPrefab(PavedDonor) == null)
                {
                    Shared.Log.LogWarning("QUAVETO: cannot make the road builder's hoe, a vanilla prefab is missing.");
                    return;
                }
                // Set before building, so an exception further down does not cause a second
                // attempt to build the table or the item.
                _registered = true;

                // A separate piece table keeps only the two road pieces on this hoe's build menu.
                // CanRemovePieces is false, so the tool cannot deconstruct.
                var table = new CustomPieceTable(TableName, new PieceTableConfig { CanRemovePieces = false });
                PieceManager.Instance.AddPieceTable(table);

                var itemConfig = new ItemConfig
                {
                    Name = "$item_quaveto_roadhoe",
                    Description = "$item_quaveto_roadhoe_desc",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1
                };
                // With Recipe "Wood:10, Stone:5" this adds two requirements: Wood ×10 and Stone
                // ×5.
                foreach ((string prefab, int amount) in ParseRecipe(_recipe?.Value))
                    itemConfig.AddRequirement(prefab, amount, 0);

                var item = new CustomItem(ItemPrefab, Donor, itemConfig);
                // The clone copies the vanilla hoe's shared data. Name, description and piece
                // table are overwritten here, so the item does not open the vanilla hoe's menu.
                ItemDrop.ItemData.SharedData shared = item.ItemDrop?.m_itemData?.m_shared;
                if (shared != null)
                {
                    shared.m_name = "$item_quaveto_roadhoe";
                    shared.m_description = "$item_quaveto_roadhoe_desc";
                    shared.m_buildPieces = table.PieceTable;     // a table of its own
                    shared.m_useDurability = false;              // our road tool never wears out
                    // The icon is recolored only when there is a real graphics device. A headless
                    // server, whose device type is Null, keeps the donor icon.
                    if (shared.m_icons != null && shared.m_icons.Length > 0 &&
                        shared.m_icons[0] != null && SystemInfo.graphicsDeviceType !=
                        GraphicsDeviceType.Null)
                    {
                        // The delegate hands the icon's pixel buffer to TintNeutrals.
                        Sprite icon = StaffIcons.Recolor(shared.m_icons[0], delegate(float[] px, int w, int h)
                        {
                            IconRecolor.TintNeutrals(px, 0.55f, 0.6f, 0.68f, 0.9f, 0.45f);
                        }, ItemPrefab);
                        if (icon != null) shared.m_icons = new[] { icon };
                    }
                }

                // If the item is refused, the pieces are never created. _dirt and _paved stay
                // null, and IsOurs then matches nothing.
                if (!ItemManager.Instance.AddItem(item))
                {
                    Shared.Log.LogError("QUAVETO: failed to register the road builder's hoe.");
                    return;
                }
                _dirt = AddPiece(DirtPrefab, DirtDonor, DirtToken);
                _paved = AddPiece(PavedPrefab, PavedDonor, PavedToken);
                Shared.Log.LogInfo("QUAVETO: road builder's hoe registered as " + ItemPrefab);
            }
            catch (Exception e)
            {
                Shared.Log.LogError("QUAVETO: road builder's hoe failed. " + e);
            }
        }

        // A clone of the road pieces: keep their shape and model, but not their
        // TerrainOp, which would level the ground on its own. The road is laid
        // by the hoe's stake to feet strip instead.
        private static Piece AddPiece(string name, string donor, string token)
        {
            // The piece is cloned from the vanilla road piece and keeps its model, icon and place
            // effect.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, donor);
            var op = prefab.GetComponent<TerrainOp>();
            // DestroyImmediate removes the component at once, so the stored prefab no longer
            // carries a TerrainOp.
            if (op != null) UnityEngine.Object.DestroyImmediate(op);
            var config = new PieceConfig { Name = "$" + token, Description = "$" + token + "_desc", PieceTable = TableName };
            var custom = new CustomPiece(prefab, false, config);
            PieceManager.Instance.AddPiece(custom);
            // Prefers the Piece that Jotunn wraps and falls back to the prefab's own component.
            Piece piece = custom.Piece != null ? custom.Piece : prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$" + token;
                piece.m_description = "$" + token + "_desc";
                // An empty requirement list and no crafting station mean the strip costs nothing
                // to lay. The only cost is the hoe itself.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_craftingStation = null;
            }
            return piece;
        }

        // Prefab:amount pairs, comma separated. A list with a mistake in it keeps
        // the default.
        private static List<(string, int)> ParseRecipe(string value)
        {
            // Any bad part aborts the whole list and switches to the default. Partial lists are
            // never kept.
            var list = new List<(string, int)>();
            // Null becomes empty. "".Split(',') yields one empty part, which fails the ':' test,
            // so an empty setting also gives the default.
            foreach (string part in (value ?? string.Empty).Split(','))
            {
                string[] split = part.Split(':');
                // A part is rejected for any of these: it is not exactly Name:number, the name is
                // blank, the amount is not a positive whole number, or the prefab is unknown.
                // Prefab existence is checked only when the prefab manager exists.
                if (split.Length != 2 || split[0].Trim().Length == 0 || !int.TryParse(split[1].Trim(), out int amount)
                    || amount <= 0 || (PrefabManager.Instance != null && PrefabManager.Instance.GetPrefab(split[0].Trim()) == null))
                    return value != DefaultRecipe ? ParseRecipe(DefaultRecipe) : new List<(string, int)> { ("Wood", 10) };
                list.Add((split[0].Trim(), amount));
            }
            return list;
        }

        /// <summary>
        /// Reference comparison against the two registered pieces. A null piece never matches.
        /// </summary>
        private static bool IsOurs(Piece piece)
            => piece != null && (piece == _dirt || piece == _paved);

        /// <summary>
        /// Reads the right-hand item and matches its shared name against the hoe's localization
        /// key.
        /// </summary>
        private static bool HoldsTool(Player player)
        {
            ItemDrop.ItemData right = player != null && RightItem != null ? RightItem((Humanoid)player) : null;
            return right?.m_shared != null && right.m_shared.m_name == "$item_quaveto_roadhoe";
        }

        // The ground under the player, to the centimetre: the stake sits there and
        // every strip point is measured from it.
        private static bool Feet(Player player, out Vector3 feet)
        {
            // The start value is the player's position, so a caller still receives a position on
            // failure. Only a true result promises terrain height.
            feet = player.transform.position;
            // Fails in the air, while swimming, or where no heightmap is loaded. Strike and Update
            // both refuse to stake or measure in those cases.
            if (!player.IsOnGround() || player.IsSwimming() || !Heightmap.GetHeight(feet, out float height)) return false;
            feet.y = height;
            return true;
        }

        // ---- the strip -------------------------------------------------------

        private static bool _hasStake;
        /// <summary>
        /// The stake is kept between strikes. After each laid strip it moves to where that strip
        /// ended.
        /// </summary>
        private static Vector3 _stake;
        private static bool _joined;        // the stake was another road, to be joined
        /// <summary>
        /// The fields from _verdict to _deepest hold the last result of Check. Summary, Strike and
        /// the preview read them afterwards.
        /// </summary>
        private static Verdict _verdict;
        private static string _reason;
        private static float _length;
        private static float _slope;
        private static float _deepest;
        /// <summary>
        /// Time.time at which Update may rerun Check. Zero means right away.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// The last summary sent to the centre HUD, so the same text is not shown again every
        /// check.
        /// </summary>
        private static string _shown;

        /// <summary>
        /// Short is under MinLength. Near fits, but its slope is above NearLimit of MaxSlope. Bad
        /// is refused, with the reason in _reason.
        /// </summary>
        private enum Verdict { Short, Good, Near, Bad }

        // The strip itself against the world, sampled along its length. A point
        // in a no-build zone, under someone else's ward or on unloaded ground
        // refuses the whole strip.
        private static void Check(Vector3 a, Vector3 b)
        {
            // _reason and _deepest are reset first, so a result from an earlier call never leaks
            // into this one.
            _reason = null;
            _deepest = 0f;
            // Length is measured flat, and the slope comes from the height change over that flat
            // length. For example, 20 m across with 5 m of rise gives atan2(5, 20) ≈ 14.0°.
            Vector2 delta = RoadStrip.Flat(b) - RoadStrip.Flat(a);
            _length = delta.magnitude;
            _slope = _length > 0.01f ? Mathf.Atan2(Mathf.Abs(b.y - a.y), _length) * Mathf.Rad2Deg : 0f;

            // The tests run cheapest first. Length and slope need no world lookups, so an
            // obviously wrong strip never reaches the sampling loop.
            if (_length < MinLength) { _verdict = Verdict.Short; return; }
            if (_length > MaxSegment) { Bad(L("too long: {0:0} m, at most {1:0} m", "слишком длинно: {0:0} м, можно до {1:0} м"), _length, MaxSegment); return; }
            if (_slope > MaxSlope) { Bad(L("too steep: {0:0}° > {1:0}°, lead the road across the slope", "слишком круто: {0:0}° > {1:0}°, ведите дорогу наискось"), _slope, MaxSlope); return; }

            // A quarter turn of the flat direction, half a road width long, so the samples at s =
            // -1 and s = 1 fall on the two road edges.
            Vector3 sideway = new Vector3(-delta.y, 0f, delta.x).normalized * (Width * 0.5f);
            // About one row per metre, both ends included. For example, 20.3 m gives 21 steps, so
            // 22 rows of 3 points, which is 66 samples.
            int steps = Mathf.CeilToInt(_length);
            float limit = MaxCutFill;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                // The road height at this row comes from a straight interpolation between the
                // stake height and the feet height. That is what gives the strip an even slope.
                Vector3 middle = Vector3.Lerp(a, b, t);
                for (int s = -1; s <= 1; s++)
                {
                    Vector3 p = middle + sideway * s;
                    if (Location.IsInsideNoBuildLocation(p)) { Bad(L("no building here", "здесь строить нельзя"), 0f, 0f); return; }
                    if (!PrivateArea.CheckAccess(p, 0f, false, false)) { Bad(L("someone else's ward is in the way", "мешает чужой оберег"), 0f, 0f); return; }
                    if (!Heightmap.GetHeight(p, out float ground)) { Bad(L("the ground there is not loaded", "земля там ещё не загружена"), 0f, 0f); return; }
                    // Each edge is compared with the centre height, since the road is level
                    // across. The largest gap anywhere becomes the strip's cut or fill depth.
                    _deepest = Mathf.Max(_deepest, Mathf.Abs(ground - middle.y));
                }
            }
            if (_deepest > limit) { Bad(L("too deep a cut or fill: {0:0.0} m, at most {1:0} m", "слишком глубокая выемка или насыпь: {0:0.0} м, можно до {1:0} м"), _deepest, limit); return; }
            // With the default 20° limit, Near starts above 15°. So 14° is Good, while a 6 m rise
            // over 20 m, at about 16.7°, is Near.
            _verdict = _slope > MaxSlope * NearLimit ? Verdict.Near : Verdict.Good;
        }

        /// <summary>
        /// Messages without placeholders are passed 0, 0. string.Format ignores the unused
        /// arguments.
        /// </summary>
        private static void Bad(string format, float first, float second)
        {
            _verdict = Verdict.Bad;
            _reason = string.Format(format, first, second);
        }

        private static string Summary()
        {
            // Good and Near share the same text. Only the preview color tells them apart.
            switch (_verdict)
            {
                case Verdict.Short: return L("Stake set. Walk on and strike again.", "Веха стоит. Идите дальше и взмахните ещё раз.");
                case Verdict.Bad: return _reason;
                default: return string.Format(L("{0:0} m · {1:0}°", "{0:0} м · {1:0}°"), _length, _slope);
            }
        }

        // ---- building --------------------------------------------------------

        // The placement key strikes: no ghost ring, no terrain, no needless damage;
        // the tool lays a strip from the stake to the player's feet.
        private static bool Strike(Player player, Piece piece)
        {
            // The check runs at strike time, so a server turning the tool off after registration
            // still stops it here.
            if (!Enabled) { player.Message(MessageHud.MessageType.Center, L("The road builder's hoe is turned off on this server.", "Дорожная мотыга выключена на этом сервере.")); return false; }

            // The alternate place key never lays anything. With a stake it removes the stake;
            // without one it does nothing.
            if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"))
            {
                if (_hasStake)
                {
                    DropStake();
                    player.Message(MessageHud.MessageType.Center, L("Stake taken away.", "Веха снята."));
                }
                // Returning false reports that nothing was placed.
                return false;
            }

            if (!Feet(player, out Vector3 feet))
            {
                player.Message(MessageHud.MessageType.Center, L("Stand on the ground.", "Встаньте на землю."));
                return false;
            }
            if (!_hasStake)
            {
                // The first stake is not joined. SetStake leaves the verdict at Short, so Summary
                // below shows the walk-on hint.
                SetStake(feet, false);
                Swing(player, piece, feet);
                player.Message(MessageHud.MessageType.Center, Summary());
                return true;
            }

            // The strip is rechecked at the moment of the strike. The preview's last result may be
            // up to CheckSeconds old.
            Check(_stake, feet);
            if (_verdict == Verdict.Short) { player.Message(MessageHud.MessageType.Center, L("Walk away from the stake first.", "Сначала отойдите от вехи.")); return false; }
            if (_verdict == Verdict.Bad) { player.Message(MessageHud.MessageType.Center, _reason); return false; }

            var strip = new RoadStrip.Strip
            {
                A = _stake,
                B = feet,
                Width = Width,
                Shoulder = Shoulder,
                Paint = piece == _paved ? RoadStrip.Paint.Paved : RoadStrip.Paint.Dirt,
                Joined = _joined
            };
            // Growth is cleared before the strip is sent, working from the same stake and feet
            // points.
            ClearGrowth(strip);
            RoadStrip.Send(strip);
            Swing(player, piece, feet);
            player.Message(MessageHud.MessageType.Center, string.Format(L("Road laid: {0:0} m, {1:0}°", "Дорога готова: {0:0} м, {1:0}°"), _length, _slope));
            // The new stake is the end of this strip and is marked joined, so the next strike
            // continues the road from here.
            SetStake(feet, true);
            return true;
        }

        /// <summary>
        /// The hoe swing and the piece's place sound and effect are played without placing
        /// anything. Each step is skipped when its parts are missing.
        /// </summary>
        private static void Swing(Player player, Piece piece, Vector3 at)
        {
            // The player turns to the camera's look direction first, so the swing plays facing
            // where they look.
            player.FaceLookDirection();
            ItemDrop.ItemData right = RightItem != null ? RightItem(player) : null;
            ZSyncAnimation animation = Zanim != null ? Zanim(player) : null;
            if (right?.m_shared?.m_attack != null && animation != null)
                animation.SetTrigger(right.m_shared.m_attack.m_attackAnimation);
            piece.m_placeEffect?.Create(at, Quaternion.identity);
        }

        /// <summary>
        /// Resets the check timer and the shown text, so the next Update rechecks at once and posts
        /// its message even if the text matches an older one.
        /// </summary>
        private static void SetStake(Vector3 at, bool joined)
        {
            _hasStake = true;
            _stake = at;
            _joined = joined;
            _verdict = Verdict.Short;
            _nextCheck = 0f;
            _shown = null;
        }

        /// <summary>
        /// The preview is hidden here, because Update only hides it on its own once the tool is put
        /// away.
        /// </summary>
        private static void DropStake()
        {
            _hasStake = false;
            _joined = false;
            _shown = null;
            Preview.Hide();
        }

        // The world's bushes and trees that stand on the strip and its shoulders
        // are thrown away, so the road is made of path rather than laid over
        // brush. Pieces, creatures, dropped items, ore and boulders stay.
        private static void ClearGrowth(RoadStrip.Strip strip)
        {
            // ZNetScene is needed to destroy networked objects, so nothing is cleared without it.
            if (ZNetScene.instance == null) return;
            // Half the road width plus the shoulder and the margin. With defaults that is 2.5 + 2
            // + 1 = 5.5 m on each side.
            float across = strip.Width * 0.5f + strip.Shoulder + ClearMargin;
            // A copy of the strip, widened to the whole cleared band and given no shoulder. It
            // serves only to test whether an object stands inside that band.
            var probe = new RoadStrip.Strip
            {
                A = strip.A,
                B = strip.B,
                Width = across * 2f,
                Shoulder = 0f,
                Joined = strip.Joined
            };
            Vector3 flat = strip.B - strip.A; flat.y = 0f;
            float length = flat.magnitude;
            Quaternion boxRotation = length > 0.01f ? Quaternion.LookRotation(flat / length, Vector3.up) : Quaternion.identity;
            Vector3 center = strip.Center;
            // A box aligned with the strip, a band wide on each side and a band past each end,
            // with MaxCutFill + 12 m of height. For example, a 20 m strip with defaults gives half
            // extents of (5.5, 20, 15.5).
            Vector3 half = new Vector3(across, MaxCutFill + 12f, length * 0.5f + across);
            // Every layer and trigger colliders are included. NonAlloc fills at most the 1024
            // slots of Hits, and any further colliders are not visited.
            int hits = Physics.OverlapBoxNonAlloc(center, half, Hits, boxRotation, ~0, QueryTriggerInteraction.Collide);
            Seen.Clear();
            for (int i = 0; i < hits; i++)
            {
                ZNetView view = Hits[i] != null ? Hits[i].GetComponentInParent<ZNetView>() : null;
                // One object often has several colliders. Seen makes sure each networked object is
                // handled once per call.
                if (view == null || !Seen.Add(view) || !view.IsValid()) continue;
                GameObject go = view.gameObject;
                if (!Clearable(view, go)) continue;
                Vector3 at = go.transform.position;
                // The box is a rough first cut. Only objects whose ground position lies on the
                // probe strip's shape are removed.
                if (!RoadStrip.Shape(in probe, at.x, at.z, 0f, out _, out _)) continue;
                // Objects inside a location, such as dungeon or village grounds, are left standing
                // even when they lie on the strip.
                if (Location.IsInsideLocation(at, 0f)) continue;
                // Ownership is taken before the destroy call, so the clearing player is the one
                // who removes the object from the network.
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            // Both shared buffers are emptied afterwards, so no references to destroyed objects
            // linger until the next strike.
            Seen.Clear();
            Array.Clear(Hits, 0, hits);
        }

        private static bool Clearable(ZNetView view, GameObject go)
        {
            // Pieces, creatures, dropped items and both kinds of mine rock are never cleared,
            // whatever their prefab.
            if (go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null ||
                go.GetComponent<ItemDrop>() != null || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null)
                return false;
            // Growth is decided first by the object's prefab hash through RoadClear.IsGrowth.
            // Anything else must be a tree, a log, or a destructible of tree type.
            if (RoadClear.IsGrowth(view.GetZDO().GetPrefab())) return true;
            var destructible = go.GetComponent<Destructible>();
            return go.GetComponent<TreeLog>() != null || go.GetComponent<TreeBase>() != null ||
                   (destructible != null && destructible.m_destructibleType == DestructibleType.Tree);
        }

        // ---- the ghost -------------------------------------------------------

        private static GameObject _ghostOf;
        /// <summary>
        /// Found once per ghost object and cached by _ghostOf, so the child search does not run
        /// every frame.
        /// </summary>
        private static CircleProjector _circle;

        // After vanilla has started its own preview, with the ghost carried to the
        // player's feet and widened into the road. Without a stake nothing more is
        // drawn: the ordinary ghost already is the stake's plan.
        private static void Update(Player player)
        {
            // Putting the hoe away drops the stake. Coming back to the tool starts a new road.
            if (!HoldsTool(player))
            {
                if (_hasStake) DropStake();
                Preview.Hide();
                return;
            }
            PieceTable table = BuildPieces != null ? BuildPieces(player) : null;
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            // Leaving place mode, dying or picking another piece only hides the preview. The stake
            // is kept.
            if (!player.InPlaceMode() || player.IsDead() || table == null || ghost == null || !IsOurs(table.GetSelectedPiece()))
            {
                Preview.Hide();
                return;
            }

            bool here = Feet(player, out Vector3 feet);
            if (here)
            {
                // The ghost follows the feet rather than the cursor and is marked Valid, so it
                // reads as placeable wherever the player can stand.
                ghost.transform.position = feet;
                ghost.SetActive(true);
                Status(player) = Player.PlacementStatus.Valid;
            }
            if (_ghostOf != ghost)
            {
                _ghostOf = ghost;
                _circle = ghost.GetComponentInChildren<CircleProjector>(true);
            }
            // The outline is widened to the road itself.
            if (_circle != null) _circle.m_radius = Width * 0.5f;

            // With no stake, or with the player off the ground, there is nothing to measure. Only
            // the widened ghost stays.
            if (!_hasStake || !here)
            {
                Preview.Hide();
                return;
            }
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckSeconds;
                Check(_stake, feet);
                string text = Summary();
                // Messages are posted only when the text changes, so an unchanged result does not
                // re-post the same text every CheckSeconds.
                if (text != _shown)
                {
                    _shown = text;
                    player.Message(MessageHud.MessageType.Center, text);
                }
            }
            // Drawn every frame, with the latest verdict, which may be up to CheckSeconds old.
            Preview.Show(_stake, feet, Width, _verdict);
        }

        // Lines along the strip's middle and edges and its stake post: green
        // when the strip fits, orange near the slope limit, red when it cannot
        // be laid. Created on first use, so a dedicated server never makes one.
        private static class Preview
        {
            /// <summary>
            /// Number of points on each edge line, letting the edges follow the ground between
            /// stake and feet.
            /// </summary>
            private const int EdgePoints = 24;

            private static GameObject _root;
            private static LineRenderer _middle;
            private static LineRenderer _left;
            private static LineRenderer _right;
            private static LineRenderer _post;
            private static Material _material;

            /// <summary>
            /// Deactivates the preview only when it exists and is shown. Calling it again, or
            /// before Build, does nothing.
            /// </summary>
            internal static void Hide()
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
            }

            internal static void Show(Vector3 a, Vector3 b, float width, Verdict verdict)
            {
                // Without a usable shader the preview is skipped without any message.
                if (!Build()) return;
                _root.SetActive(true);

                Color color;
                switch (verdict)
                {
                    case Verdict.Good: color = new Color(0.45f, 0.92f, 0.4f, 0.9f); break;
                    case Verdict.Near: color = new Color(1f, 0.85f, 0.3f, 0.9f); break;
                    case Verdict.Bad: color = new Color(1f, 0.35f, 0.3f, 0.9f); break;
                    // Short strips, still too close to the stake, are drawn in pale grey.
                    default: color = new Color(0.9f, 0.9f, 0.9f, 0.7f); break;
                }
                // A small lift keeps the centre line from sinking into the ground it runs over.
                Vector3 lift = Vector3.up * 0.12f;
                _middle.SetPosition(0, a + lift);
                _middle.SetPosition(1, b + lift);
                _post.SetPosition(0, a);
                // The post is 2.2 m tall and marks where the stake is.
                _post.SetPosition(1, a + Vector3.up * 2.2f);

                Vector3 delta = b - a;
                delta.y = 0f;
                // When the feet are almost over the stake there is no direction, and both edges
                // fall onto the centre line.
                Vector3 sideway = delta.sqrMagnitude > 0.0001f
                    ? new Vector3(-delta.z, 0f, delta.x).normalized * (width * 0.5f)
                    : Vector3.zero;
                Edge(_left, a - sideway, b - sideway);
                Edge(_right, a + sideway, b + sideway);

                foreach (LineRenderer line in new[] { _middle, _left, _right, _post })
                {
                    line.startColor = color;
                    line.endColor = color;
                }
            }

            // An edge is laid over its points' ground, never below it.
            private static void Edge(LineRenderer line, Vector3 a, Vector3 b)
            {
                // Points run from a to b inclusive, using i / 23. Each is raised to the terrain
                // wherever the ground lies above the straight line, so the edges show over cuts.
                for (int i = 0; i < EdgePoints; i++)
                {
                    Vector3 p = Vector3.Lerp(a, b, i / (float)(EdgePoints - 1));
                    if (Heightmap.GetHeight(p, out float ground) && ground > p.y) p.y = ground;
                    line.SetPosition(i, p + Vector3.up * 0.12f);
                }
            }

            private static bool Build()
            {
                // Created lazily, the first time a stake is previewed. Later calls reuse it.
                if (_root != null) return true;
                if (_material == null)
                {
                    // The first shader that exists is used: a sprite shader, then an additive
                    // particle shader, then a flat unlit color.
                    Shader shader = Shader.Find("Sprites/Default") ??
                                    Shader.Find("Legacy Shaders/Particles/Additive") ??
                                    Shader.Find("Unlit/Color");
                    if (shader == null) return false;
                    _material = new Material(shader);
                }
                _root = new GameObject("quaveto_road_preview");
                // DontDestroyOnLoad keeps the preview objects alive across scene loads, so _root
                // stays valid.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _middle = Line("middle", 2, 0.12f);
                _left = Line("left", EdgePoints, 0.18f);
                _right = Line("right", EdgePoints, 0.18f);
                _post = Line("post", 2, 0.15f);
                return true;
            }

            /// <summary>
            /// Builds one child line in world space. Its two cap vertices round the ends, and it
            /// neither casts nor receives shadows.
            /// </summary>
            private static LineRenderer Line(string name, int points, float width)
            {
                var go = new GameObject(name);
                go.transform.SetParent(_root.transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.material = _material;
                line.useWorldSpace = true;
                line.positionCount = points;
                line.widthMultiplier = width;
                line.numCapVertices = 2;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                return line;
            }
        }

        // ---- patches ---------------------------------------------------------

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class TryPlacePiecePatch
        {
            // A road piece struck with the road builder's hoe places nothing
            // itself: no ghost ring, no terrain op, no damage, and a strip from
            // the stake to the player appears instead. Every other piece places
            // normally.
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Any other piece falls through to the game's own placement.
                if (!IsOurs(piece)) return true;
                try
                {
                    // Strike's answer becomes the method's result: true when a stake was set or a
                    // road was laid.
                    __result = Strike(__instance, piece);
                }
                catch (Exception e)
                {
                    __result = false;
                    Shared.Log.LogWarning("QUAVETO: the road builder's hoe failed: " + e.Message);
                }
                // Returning false skips the game's TryPlacePiece for the road pieces, even after
                // an exception.
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class UpdatePlacementGhostPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player drives the preview and the stake, and only after Register
                // has built the tool.
                if (__instance != Player.m_localPlayer || !_registered) return;
                try
                {
                    Update(__instance);
                }
                catch (Exception e)
                {
                    // On any error the preview is hidden, so stale lines are not left in the
                    // world.
                    Preview.Hide();
                    Shared.Log.LogWarning("QUAVETO: the road builder's hoe preview failed: " + e.Message);
                }
            }
        }

        // ---- registration ----------------------------------------------------

        private static bool _registered;
        /// <summary>
        /// The registered clones that IsOurs compares against. Both stay null until Register
        /// succeeds.
        /// </summary>
        private static Piece _dirt;
        private static Piece _paved;

        /// <summary>
        /// Shared buffers for ClearGrowth, reused between strikes.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[1024];
        private static readonly HashSet<ZNetView> Seen = new HashSet<ZNetView>();

        /// <summary>
        /// Text keys without the "$" prefix, each with its English and Russian text, added by Bind
        /// through Shared.AddTexts.
        /// </summary>
        private static readonly (string key, string en, string ru)[] Texts =
        {
            ("item_quaveto_roadhoe", "Road builder's hoe", "Дорожная мотыга"),
            ("item_quaveto_roadhoe_desc",
             "Lays wide roads by stakes. Strike once to set a stake where you stand, walk on and strike again: " +
             "the road from the stake to your feet is leveled across, sloped evenly and cleared of bushes, trees " +
             "and stones. Ore and boulders stay. Too steep a slope is not laid: lead the road across it. " +
             "Alternative place key: take the stake away.",
             "Кладёт широкие дороги по вехам. Взмах ставит веху там, где вы стоите; идите дальше и взмахните ещё " +
             "раз: дорога от вехи до ваших ног ровная поперёк, с ровным уклоном и без кустов, деревьев и камней. " +
             "Руда и валуны остаются. Слишком крутой подъём не кладётся — ведите дорогу наискось. Клавиша " +
             "альтернативной установки снимает веху."),
            ("piece_quaveto_road_dirt", "Dirt road", "Грунтовая дорога"),
            ("piece_quaveto_road_dirt_desc", "A wide leveled dirt road from the stake to your feet.", "Широкая ровная грунтовая дорога от вехи до ваших ног."),
            ("piece_quaveto_road_paved", "Paved road", "Мощёная дорога"),
            ("piece_quaveto_road_paved_desc", "A wide paved road from the stake to your feet (faster than dirt).", "Широкая мощёная дорога от вехи до ваших ног (быстрее грунтовой)."),
        };
    }
}
