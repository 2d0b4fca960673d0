/*
 * Draws an experience bar at the top of the HUD by patching Hud.Update with a postfix that calls
 * Refresh every frame. Refresh decides whether the bar should be visible, builds the UI objects
 * through Build the first time they are needed, and then updates fill, colour and label no more
 * than four times a second. All state lives in static fields shared by these methods, so there is
 * a single bar for the whole game. Only the first exception is logged; later ones are swallowed
 * silently.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO
{
    /// <summary>
    ///     An experience bar at the top of the HUD.
    ///
    ///     It hides itself while there is no local player, while the player has switched it off,
    ///     and once the maximum level is reached. It is built the first time it is shown.
    /// </summary>
    internal static class LevelHud
    {
        /// <summary>
        /// Violet fills the bar below Levels.Cap, and Gold fills it at or above the cap.
        /// </summary>
        static readonly Color Violet = new Color(0.55f, 0.25f, 0.84f, 1f);
        static readonly Color Gold = new Color(0.86f, 0.64f, 0.24f, 1f);
        const float Height = 14f;
        /// <summary>
        /// Twenty segments give nineteen tick marks, placed at i/20 of the width.
        /// </summary>
        const int Segments = 20;

        static RectTransform _root;
        static Image _fill;
        static Image _shine;
        static RectTransform _ticks;

        static TMP_Text _text;
        /// <summary>
        /// Time.time before which Refresh skips updating the content.
        /// </summary>
        static float _next;
        static string _shown;
        /// <summary>
        /// Last width applied by Place; zero forces a resize on the first refresh.
        /// </summary>
        static float _width;
        /// <summary>
        /// Set after the first logged exception so a failure that repeats every frame does not
        /// flood the log.
        /// </summary>
        static bool _warned;

        [HarmonyPatch(typeof(Hud), "Update")]
        static class HudPatch
        {
            /// <summary>
            /// Catching here keeps a broken bar from throwing out of the HUD's own update.
            /// </summary>
            static void Postfix(Hud __instance)
            {
                try
                {
                    Refresh(__instance);
                }
                catch (Exception e)
                {
                    if (_warned) return;
                    _warned = true;
                    Shared.Log.LogWarning("QUAVETO: experience bar failed: " + e);
                }
            }
        }

        static void Refresh(Hud hud)
        {
            // A missing XpBar setting counts as switched on.
            bool wanted = Player.m_localPlayer != null && Levels.Enabled && (Levels.XpBar == null || Levels.XpBar.Value) && Levels.Level < Levels.MaxLevel;

            if (!wanted)
            {
                // The bar is only deactivated, never destroyed, so it can be shown again without
                // rebuilding.
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }

            // If the HUD root or the font template is not ready, Build creates nothing and leaves
            // _root null, so the next frame tries again.
            if (_root == null && !Build(hud)) return;
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            // Visibility is checked every frame, but content is refreshed at most every 0.25 s; at
            // Time.time 10.1, the next update waits until 10.35.
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;

            float width = Levels.XpBarWidth?.Value ?? 640f;
            // Place runs only when the configured width actually changes; the default width is
            // 640.
            if (!Mathf.Approximately(width, _width)) Place(width);
            // The pivot sits at the top edge, so a positive setting moves the bar down; the
            // default is 8.
            _root.anchoredPosition = new Vector2(0f, -(Levels.XpBarY?.Value ?? 8f));

            int level = Levels.Level;
            int need = Levels.Need(level);
            float xp = Levels.Xp;
            bool capped = level >= Levels.Cap;

            // Clamping keeps surplus experience from overfilling the bar: with xp 150 and need 600
            // the fill is 0.25, and with xp 700 it is 1.
            _fill.fillAmount = Mathf.Clamp01(xp / need);
            _fill.color = capped ? Gold : Violet;
            _shine.fillAmount = _fill.fillAmount;

            string compose;
            string boss = capped ? Levels.NextBossKey : null;
            // The boss message replaces the numbers only at the cap, when a boss key exists and
            // the experience has already reached the requirement.
            bool bossBlocked = capped && boss != null && xp >= need;
            if (bossBlocked)
            {
                compose = string.Format(Levels.L("Level {0} — the next opens after {1}", "Уровень {0} — следующий после победы над «{1}»"), level, LevelWindow.BossName(boss));
            }
            else
            {
                // Flooring means 99.9 percent shows as 99, so 100 appears only when the bar is
                // full.
                float percent = Mathf.Clamp01(xp / need) * 100f;
                compose = string.Format(Levels.L("Level {0}   {1} / {2} ({3}%)", "Уровень {0}   {1} / {2} ({3}%)"),
                    level, LevelWindow.Group(Mathf.FloorToInt(xp)), LevelWindow.Group(need), Mathf.FloorToInt(percent).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // Only assign the text when it has changed.
            if (compose != _shown)
            {
                _shown = compose;
                _text.text = compose;
            }
        }

        /// <summary>
        /// Objects are created in drawing order, because later siblings render on top: the border
        /// layers first, then the fill, the shine, the ticks and the text.
        /// </summary>
        static bool Build(Hud hud)
        {
            // The bar hangs under the HUD's root object.
            Transform parent = hud.m_rootObject != null ? hud.m_rootObject.transform : null;
            TMP_Text template = hud.m_gpName;
            if (parent == null || template == null) return false;

            _root = new GameObject("QUAVETO_XpBar", typeof(RectTransform)).transform as RectTransform;
            _root.SetParent(parent, false);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
            _root.pivot = new Vector2(0.5f, 1f);

            // Border, frame and lining behind the fill.
            Child("Outer", _root, Color.black, 3f).color = new Color(0f, 0f, 0f, 0.70f);
            Child("Frame", _root, new Color(0.42f, 0.33f, 0.20f, 1f), 2f);
            Child("Inside", _root, new Color(0.040f, 0.035f, 0.060f, 0.92f), 1f);

            _fill = Child("Fill", _root, Violet, 0f);
            MakeFilled(_fill);

            _shine = Child("Shine", _root, new Color(1f, 1f, 1f, 0.18f), 0f);
            MakeFilled(_shine);
            // The shine covers only the upper 45 percent of the bar.
            _shine.rectTransform.anchorMin = new Vector2(0f, 0.55f);

            // Nineteen marks divide the bar into twenty five-percent steps.
            _ticks = new GameObject("Ticks", typeof(RectTransform)).transform as RectTransform;
            _ticks.SetParent(_root, false);
            _ticks.anchorMin = Vector2.zero;
            _ticks.anchorMax = Vector2.one;
            // The ticks are inset one pixel so they stay inside the frame.
            _ticks.offsetMin = new Vector2(1f, 1f);
            _ticks.offsetMax = new Vector2(-1f, -1f);
            for (int i = 1; i < Segments; i++)
            {
                var mark = new GameObject("Tick" + i, typeof(RectTransform), typeof(Image));
                var rect = (RectTransform)mark.transform;
                rect.SetParent(_ticks, false);
                rect.anchorMin = new Vector2(i / (float)Segments, 0f);
                rect.anchorMax = new Vector2(i / (float)Segments, 1f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(1f, 0f);
                Image image = mark.GetComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0.55f);
                image.raycastTarget = false;
            }

            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var textRect = (RectTransform)text.transform;
            textRect.SetParent(_root, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text area extends two pixels above and below the 14-pixel bar.
            textRect.offsetMin = new Vector2(0f, -2f);
            textRect.offsetMax = new Vector2(0f, 2f);
            _text = text.GetComponent<TextMeshProUGUI>();
            _text.font = template.font;
            _text.fontSharedMaterial = template.fontSharedMaterial;
            _text.fontSize = 12f;
            _text.alignment = TextAlignmentOptions.Center;
            _text.color = new Color(1f, 0.97f, 0.9f, 1f);
            _text.raycastTarget = false;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.outlineWidth = 0.22f;
            _text.outlineColor = Color.black;

            // These resets make the first refresh resize the bar, assign the text and run at once.
            _width = 0f;
            _shown = null;
            _next = 0f;
            return true;
        }

        static void Place(float width)
        {
            _width = width;
            _root.sizeDelta = new Vector2(width, Height);
        }

        /// <summary>
        /// The child is stretched over its parent and then enlarged by grow on every side;
        /// raycastTarget is turned off so the bar does not catch clicks.
        /// </summary>
        static Image Child(string name, RectTransform parent, Color color, float grow)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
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

        /// A Filled image needs a sprite to draw; a white one takes on the image's colour.
        static void MakeFilled(Image image)
        {
            image.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
            // The bar fills from left to right.
            image.fillOrigin = (int)Image.OriginHorizontal.Left;
            // It starts empty until the first refresh sets the fill.
            image.fillAmount = 0f;
        }
    }
}
