/*
 * Gives the local player a speed and run-stamina status effect while standing on hoe-made road,
 * and offers paint-mask road tests to other code. A Harmony postfix on the player's Update calls
 * Tick, which throttles itself to CheckSeconds and rebuilds the two effects through MakeEffects
 * whenever the ObjectDB changes. Tick reads the paint under the player's last ground heightmap and
 * adds, updates or removes each effect through Set. Bind must run first, because the postfix does
 * nothing while _enabled is unset. The grace timer and the last surface are static and track only
 * the local player.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Ground made into a road with the hoe makes the local player faster: leveled ground, path and other dirt give
// one bonus, paved road a larger one, and running on either costs less stamina.
//
// A client-side buff: two status effects with a speed modifier of their own. The ground under the local player
// is looked at every quarter of a second.
//
// What counts is the terrain's paint mask: red is dirt, blue is paved road, and cultivated ground (green) is no road.
//
// The effects are built once per ObjectDB, and their icons come from the hoe's "mud road" and "paved road"
// pieces, so the stat tooltip reads like the build menu.
internal static class Roads
{
    private static readonly AccessTools.FieldRef<Character, Heightmap> GroundHeightmap =
        Shared.FieldRef<Character, Heightmap>("m_lastGroundHeightmap");

    /// <summary>
    /// Keys and translations registered by Bind. The effects' names and tooltip refer to these keys
    /// with a leading $.
    /// </summary>
    private static readonly (string key, string english, string russian)[] Texts =
    [
        ("se_quaveto_road", "Road", "Дорога"),
        ("se_quaveto_road_paved", "Paved road", "Мощёная дорога"),
        ("se_quaveto_road_tooltip", "A road made with the hoe is underfoot.", "Под ногами дорога, проложенная мотыгой.")
    ];

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _dirtSpeed = null!;
    private static ConfigEntry<float> _pavedSpeed = null!;
    private static ConfigEntry<float> _runStamina = null!;

    /// <summary>
    /// Template effects handed to AddStatusEffect. Set configures a template before adding it, and
    /// also configures the copy already on the player when there is one.
    /// </summary>
    private static SE_Stats _dirt = null!;
    private static SE_Stats _paved = null!;
    // What the two effects were built from, so a second world or a reload rebuilds them instead of handing
    // out the first world's icons.
    private static ObjectDB _effectsOf = null!;

    private const float CheckSeconds = 0.25f; // how often the player's ground is looked at
    private const float GraceSeconds = 1f;    // how long the effect holds after leaving the road, so a run
                                              // along a road's edge does not flicker the effect on and off
    private const float PaintShare = 0.5f;

    private enum Surface { None, Dirt, Paved }

    private static float _nextCheck;
    private static Surface _lastSurface;
    /// <summary>
    /// Starting at float.MinValue keeps the grace test false until the player first stands on road.
    /// </summary>
    private static float _lastOnRoad = float.MinValue;

    private const string DirtTool = "mud_road_v2"; // the hoe's "mud road" piece
    private const string PavedTool = "paved_road_v2"; // the hoe's "paved road" piece

    internal static void Bind(ConfigFile config)
    {
        _enabled = config.BindConfig("Roads", "Enabled", true,
            "EN: When true, ground made into a road with the hoe makes you faster: leveled ground, path and other " +
            "dirt, and paved road (more). Running on any of them also costs less stamina. A \"Road\" effect shows " +
            "while you are on one. Natural ground does not count; only the dirt some locations (villages) already " +
            "have does. Building floors are not ground. The server value wins. " +
            "RU: Если true, земля, превращённая мотыгой в дорогу, ускоряет: выровненная земля, тропа и другая " +
            "грязь, и мощёная дорога (сильнее). Бег по ним ещё и тратит меньше выносливости. Пока вы на дороге, " +
            "виден эффект «Дорога». Обычная земля не считается, только грязь, которая уже есть у некоторых локаций " +
            "(деревень). Полы построек — не земля. Решает сервер.", true, 1, null, null, null);
        _dirtSpeed = config.BindConfig("Roads", "DirtSpeedPercent", 10f,
            "EN: Movement speed bonus in percent on leveled ground, path and other dirt. " +
                "RU: Прибавка к скорости в процентах на выровненной земле, тропе и другой грязи.", true, 2, new AcceptableValueRange<float>(0f, 100f), null, null);
        _pavedSpeed = config.BindConfig("Roads", "PavedSpeedPercent", 20f,
            "EN: Movement speed bonus in percent on paved road. " +
                "RU: Прибавка к скорости в процентах на мощёной дороге.", true, 3, new AcceptableValueRange<float>(0f, 100f), null, null);
        _runStamina = config.BindConfig("Roads", "RunStaminaSavingPercent", 25f,
            "EN: How much less stamina running costs on any road, in percent. " +
                "RU: На сколько процентов меньше выносливости тратит бег по любой дороге.", true, 4, new AcceptableValueRange<float>(0f, 100f), null, null);

        RoadClear.Bind(config);

        Shared.AddTexts(Texts);
    }

    // Whether the terrain there is road. Dirt is the red channel, paved road the blue one; cultivated ground
    // (green) is never road, and paved excludes plain dirt.
    internal static bool IsRoadAt(Vector3 point, bool paved = false)
    {
        Heightmap map = Heightmap.FindHeightmap(point);

        if (map == null) return false;

        Color mask = map.GetPaintMask(point);

        // A mask of (0.6, 0.2, 0.1) is dirt road but not paved. A mask of (0.1, 0.6, 0.7) is no
        // road at all, because green exceeds half.
        return mask.g <= PaintShare && (mask.b >= PaintShare || (!paved && mask.r >= PaintShare));
    }

    // Road at the point or at one of eight points on a circle of the given radius around it.
    internal static bool IsRoadNear(Vector3 point, float radius, bool paved = false)
    {
        if (IsRoadAt(point, paved)) return true;
        for (int i = 0; i < 8; i++)
        {
            // The samples step by 45 degrees, starting along +x.
            float angle = i * Mathf.PI / 4f;
            if (IsRoadAt(point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, paved)) return true;
        }
        return false;
    }

    private static Surface Under(Player player)
    {
        // A player who is airborne, swimming or attached to something gets no surface.
        if (!player.IsOnGround() || player.IsSwimming() || player.IsAttached() || GroundHeightmap == null) return Surface.None;

        Heightmap hmap = GroundHeightmap(player);
        if (hmap == null) return Surface.None;

        Color mask = hmap.GetPaintMask(player.transform.position);
        if (mask.g > PaintShare) return Surface.None;

        // Paved wins over dirt when both channels reach half, which matches IsRoadAt.
        return mask.b >= PaintShare ? Surface.Paved :
            mask.r >= PaintShare ? Surface.Dirt : Surface.None;
    }

    private static void Tick(Player player)
    {
        float now = Time.time;
        if (now < _nextCheck) return;
        // The ground is checked at most every quarter second. For example, a check at time 10.1
        // sets the next one for 10.35.
        _nextCheck = now + CheckSeconds;

        SEMan seman = player.GetSEMan();
        if (seman == null || !MakeEffects()) return;

        // Off the road, the road the player was on a moment ago still counts.
        Surface now_on = Surface.None;
        // With the feature disabled or the player dead, now_on stays None, and both effects are
        // removed on this tick.
        if (_enabled.Value && !player.IsDead())
        {
            // If the player was last on road at 4.2 and is off it at 5.0, the last surface still
            // counts. From 5.2 on it does not.
            Surface surface = Under(player);
            if (surface != Surface.None)
            {
                _lastSurface = surface;
                _lastOnRoad = now;
                now_on = surface;
            }
            else if (now - _lastOnRoad < GraceSeconds) now_on = _lastSurface;
        }

        // Both effects are set on every check, so moving from dirt to paved removes one effect and
        // adds the other in the same tick.
        Set(seman, _dirt, now_on == Surface.Dirt, _dirtSpeed.Value);
        Set(seman, _paved, now_on == Surface.Paved, _pavedSpeed.Value);
    }

    private static void Set(SEMan seman, SE_Stats effect, bool on, float speedPercent)
    {
        int hash = effect.NameHash();

        if (!on)
        {
            if (seman.HaveStatusEffect(hash)) seman.RemoveStatusEffect(hash, true);
            return;
        }

        Configure(effect, speedPercent);

        // An effect already on the player gets the new modifiers in place instead of being added
        // again.
        if (seman.GetStatusEffect(hash) is SE_Stats on_player) Configure(on_player, speedPercent);
        else seman.AddStatusEffect(effect);
    }

    private static void Configure(SE_Stats effect, float speedPercent)
    {
        // A 20 percent bonus gives a speed modifier of 0.2, and a 25 percent saving gives a run
        // drain modifier of -0.25.
        effect.m_speedModifier = Mathf.Clamp(speedPercent, 0f, 100f) / 100f;
        effect.m_runStaminaDrainModifier = -Mathf.Clamp(_runStamina.Value, 0f, 100f) / 100f;
    }

    private static bool MakeEffects()
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null) return false;

        // The effects are rebuilt only when the ObjectDB instance differs from the one they were
        // built from, or when an effect is missing.
        if (_effectsOf == db && _dirt != null && _paved != null) return true;
        _effectsOf = db;

        _dirt = MakeEffect(db, "SE_QUAVETO_RoadDirt", "$se_quaveto_road", DirtTool);
        _paved = MakeEffect(db, "SE_QUAVETO_RoadPaved", "$se_quaveto_road_paved", PavedTool);
        return true;
    }

    private static SE_Stats MakeEffect(ObjectDB db, string id, string name, string tool)
    {
        SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = id;
        effect.m_name = name;
        effect.m_tooltip = "$se_quaveto_road_tooltip";
        effect.m_icon = ToolIcon(db, tool);
        return effect;
    }

    // The icon of the hoe's piece with that name; the hoe's own icon when there is none.
    private static Sprite ToolIcon(ObjectDB db, string tool)
    {
        // The prefab named Hoe supplies the piece table searched below. Without it the icon is
        // null.
        ItemDrop.ItemData? hoe = db.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData;

        PieceTable? table = hoe?.m_shared?.m_buildPieces;

        if (table != null && table.m_pieces != null)
            foreach (GameObject? piece in table.m_pieces)
                if (piece != null && piece.name == tool)
                {
                    Sprite? piece_icon = piece.GetComponent<Piece>()?.m_icon;
                    if (piece_icon != null) return piece_icon;
                }

        return hoe != null ? hoe.GetIcon() : null!;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class UpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player ticks, and only once Bind has set _enabled.
            if (__instance == Player.m_localPlayer && _enabled != null) Tick(__instance);
        }
    }
}
