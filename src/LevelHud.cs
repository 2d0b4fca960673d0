/*
 * Refresh runs after every Hud.Update through the postfix. It hides the bar when there is no local
 * player, levels are off, the bar setting is false or the level has reached MaxLevel. It builds
 * the bar the first time it is needed, then updates width, offset, fill and text at most every
 * quarter second. The static fields carry this across frames, and _shown keeps the text from being
 * reassigned when it hasn't changed.
 */
using System;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO;

// The experience bar: a slim bar the width chosen in the settings, hung from the top of the player HUD,
// with the level and the experience written inside. At the level cap it turns gold and, once full, names
// the boss that opens the next level.
internal static class LevelHud
{
    private const float Height = 14f;
    /// <summary>
    /// 20 segments give 19 tick marks at 5% steps.
    /// </summary>
    private const int Segments = 20;
    private static readonly Color Violet = new(0.55f, 0.25f, 0.84f, 1f);
    private static readonly Color Gold = new(0.86f, 0.64f, 0.24f, 1f);

    private static RectTransform _root;
    private static Image _fill;
    private static Image _shine;
    private static RectTransform _ticks;
    private static TMP_Text _text;
    private static float _next;
    private static string _shown;
    /// <summary>
    /// The width last applied; Build resets it to 0 so the first refresh always places the bar.
    /// </summary>
    private static float _width;
    private static bool _warned;

    private static void Refresh(Hud hud)
    {
        // A null XpBar entry counts as shown; only an explicit false hides the bar.
        if (Player.m_localPlayer == null || !Levels.Enabled || Levels.XpBar is { Value: false }
            || Levels.Level >= Levels.MaxLevel)
        {
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }

            return;
        }

        // Build fails while the HUD root or font is missing; _root then stays null and the next
        // frame tries again.
        if (_root == null && !Build(hud))
        {
            return;
        }

        if (!_root.gameObject.activeSelf)
        {
            _root.gameObject.SetActive(true);
        }

        // Visibility is checked every frame, but the content only every 0.25 s.
        if (Time.time < _next)
        {
            return;
        }

        _next = Time.time + 0.25f;
        float wanted = Levels.XpBarWidth?.Value ?? 640f;
        if (!Mathf.Approximately(wanted, _width))
        {
            Place(wanted);
        }

        _root.anchoredPosition = new Vector2(0f, -(Levels.XpBarY?.Value ?? 8f));
        int level = Levels.Level;
        int need = Levels.Need(level);
        float xp = Levels.Xp;
        bool capped = level >= Levels.Cap;
        // For example, 1500 of 2000 gives a fill of 0.75 and 75%; extra experience clamps at a
        // full bar.
        _fill.fillAmount = Mathf.Clamp01(xp / need);
        _fill.color = capped ? Gold : Violet;
        _shine.fillAmount = _fill.fillAmount;

        string boss = capped ? Levels.NextBossKey : null;
        // At Cap, once a next boss is known and the bar is full, the bar names that boss instead
        // of showing numbers.
        string text = capped && boss != null && xp >= need
            ? string.Format(Levels.L("Level {0} — the next opens after {1}", "Уровень {0} — следующий после победы над «{1}»"), level, LevelWindow.BossName(boss))
            : string.Format(Levels.L("Level {0}   {1} / {2} ({3}%)", "Уровень {0}   {1} / {2} ({3}%)"),
                level, LevelWindow.Group(Mathf.FloorToInt(xp)), LevelWindow.Group(need),
                Mathf.FloorToInt(Mathf.Clamp01(xp / need) * 100f).ToString(CultureInfo.InvariantCulture));

        if (text != _shown)
        {
            _shown = text;
            _text.text = text;
        }
    }

    // The bar is built by hand out of UI images and a text on the player HUD.
    private static bool Build(Hud hud)
    {
        Transform parent = hud.m_rootObject != null ? hud.m_rootObject.transform : null;
        // The text borrows this HUD label's font and material so that it matches the HUD.
        TMP_Text font = hud.m_gpName;
        if (parent == null || font == null)
        {
            return false;
        }

        _root = new GameObject("QUAVETO_XpBar", typeof(RectTransform)).transform as RectTransform;
        _root.SetParent(parent, false);
        // Anchored and pivoted at top centre, so the negative y set in Refresh moves the bar down
        // from the top edge.
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
        _root.pivot = new Vector2(0.5f, 1f);

        // Each layer grows past the bar by 3, 2 and 1 px in turn and is drawn over the one before,
        // which leaves a 1 px black ring around a 1 px frame.
        Image outer = Child("Outer", _root, Color.black, 3f);
        outer.color = new Color(0f, 0f, 0f, 0.7f);
        Child("Frame", _root, new Color(0.42f, 0.33f, 0.2f, 1f), 2f);
        Child("Inside", _root, new Color(0.04f, 0.035f, 0.06f, 0.92f), 1f);
        _fill = Child("Fill", _root, Violet, 0f);
        MakeFilled(_fill);
        _shine = Child("Shine", _root, new Color(1f, 1f, 1f, 0.18f), 0f);
        MakeFilled(_shine);
        // The shine covers only the top 45% of the fill as a highlight.
        _shine.rectTransform.anchorMin = new Vector2(0f, 0.55f);

        _ticks = new GameObject("Ticks", typeof(RectTransform)).transform as RectTransform;
        _ticks.SetParent(_root, false);
        _ticks.anchorMin = Vector2.zero;
        _ticks.anchorMax = Vector2.one;
        _ticks.offsetMin = new Vector2(1f, 1f);
        _ticks.offsetMax = new Vector2(-1f, -1f);
        for (int i = 1; i < Segments; i++)
        {
            GameObject tick = new("Tick" + i, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)tick.transform;
            rect.SetParent(_ticks, false);
            // Each tick is 1 px wide and as tall as the bar, placed at i / 20 of the width inside
            // a 1 px inset.
            rect.anchorMin = new Vector2((float)i / Segments, 0f);
            rect.anchorMax = new Vector2((float)i / Segments, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(1f, 0f);
            Image mark = tick.GetComponent<Image>();
            mark.color = new Color(0f, 0f, 0f, 0.55f);
            mark.raycastTarget = false;
        }

        GameObject label = new("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform text = (RectTransform)label.transform;
        text.SetParent(_root, false);
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = new Vector2(0f, -2f);
        text.offsetMax = new Vector2(0f, 2f);
        _text = label.GetComponent<TextMeshProUGUI>();
        _text.font = font.font;
        _text.fontSharedMaterial = font.fontSharedMaterial;
        _text.fontSize = 12f;
        _text.alignment = TextAlignmentOptions.Center;
        _text.color = new Color(1f, 0.97f, 0.9f, 1f);
        _text.raycastTarget = false;
        _text.textWrappingMode = TextWrappingModes.NoWrap;
        _text.outlineWidth = 0.22f;
        _text.outlineColor = Color.black;

        // Clearing the caches makes the first Refresh after a build apply the width and text at
        // once.
        _width = 0f;
        _shown = null;
        _next = 0f;
        return true;
    }

    private static void Place(float width)
    {
        _width = width;
        _root.sizeDelta = new Vector2(width, Height);
    }

    /// <summary>
    /// Stretches the image over the parent and grows it by the given number of pixels beyond each
    /// edge.
    /// </summary>
    private static Image Child(string name, RectTransform parent, Color color, float grow)
    {
        GameObject go = new(name, typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(-grow, -grow);
        rect.offsetMax = new Vector2(grow, grow);
        Image image = go.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private static void MakeFilled(Image image)
    {
        // A Filled image needs a sprite, so a white one is made from the built-in texture, and it
        // fills from the left.
        image.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        image.type = Image.Type.Filled;
        image.fillMethod = Image.FillMethod.Horizontal;
        image.fillOrigin = (int)Image.OriginHorizontal.Left;
        image.fillAmount = 0f;
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class HudPatch
    {
        /// <summary>
        /// Exceptions are caught so the HUD's own update goes on; only the first one is logged.
        /// </summary>
        private static void Postfix(Hud __instance)
        {
            try
            {
                Refresh(__instance);
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Shared.Log.LogWarning("QUAVETO: experience bar failed: " + e);
                }
            }
        }
    }
}
