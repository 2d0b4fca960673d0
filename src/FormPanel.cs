/*
 * Builds a horizontal strip of cards on the game HUD, one per entry in BeastForm.Specs, each with
 * a trophy icon, a number key, a name and a status note. Show builds the UI once on first use,
 * fills every card from the player's current state, and opens the strip with a ten-second
 * deadline. The deadline and the other closing conditions are only checked when Tick runs. StateOf
 * decides each form's status; Fill uses it for display and Choose uses it to pick a message or
 * trigger the transformation.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO;

// 変身スキル専用の候補盤. カードを横一列で並べ、選ぶとその形態へ入る.
internal static class FormPanel
{
    private const float CellWidth  = 92f;
    private const float CellHeight = 112f;

    /// <summary>
    /// Null until Build succeeds, so it doubles as the "already built" flag.
    /// </summary>
    static RectTransform _root;
    static TMP_Text      _title;
    static Cell[]        _cells;
    /// <summary>
    /// Absolute Time.time deadline set by Show.
    /// </summary>
    static float         _closeAt;

    internal static bool IsOpen => _root != null && _root.gameObject.activeSelf;

    internal static void Show(Player player)
    {
        // If the HUD is not ready, Build fails and Show does nothing.
        if (!Build()) return;
        Fill(player);
        _root.gameObject.SetActive(true);
        // For example, opened at time 100, Tick closes it on the first call after time 110.
        _closeAt = Time.time + 10f;
    }

    internal static void Close()
    {
        if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
    }

    // 時間切れ、死亡、変身中、メニュー、Esc、武器の持ち替えで閉じる.
    internal static void Tick(Player player)
    {
        if (!IsOpen) return;

        // Also closes when the equipped weapon's class no longer matches the class BeastSkin
        // belongs to.
        if (Time.time > _closeAt || player == null || player.IsDead() || BeastForm.Active
            || Menu.IsVisible() || ZInput.GetKeyDown(KeyCode.Escape, true) || BeastSkin.Instance == null
            || Abilities.Equipped(player, out _) != BeastSkin.Instance.Class) Close();
    }

    /// <summary>
    /// Checks run in a fixed order, so a form reports only the first unmet condition: not enabled,
    /// then weapon quality, then missing essence. Callers must ensure BeastSkin.Instance is not
    /// null; Choose checks this.
    /// </summary>
    static State StateOf(Player player, BeastForm.Spec spec, out int stars)
    {
        stars = 0;
        if (!BeastSkin.Instance.FormOn(spec)) return State.Soon;
        // 武器の品質が形態に要る段階より低いと解放されない.
        Abilities.Equipped(player, out ItemDrop.ItemData weapon);
        // For example, a weapon of quality 2 against a required level of 3 yields State.Level, as
        // does having no weapon.
        if (weapon == null || weapon.m_quality < BeastSkin.Instance.LevelOf(spec)) return State.Level;
        BeastPack.Essence essence = BeastPack.Strongest(player, spec.Prefab);
        if (essence == null) return State.NoEssence;
        // Stars are the essence level minus one, clamped at zero: level 3 gives 2, levels 1 and 0
        // give 0.
        stars = Mathf.Max(0, essence.Level - 1);
        return State.Ready;
    }

    // 変身させて、一覧を畳む.
    internal static void Choose(Player player, int index)
    {
        // An out-of-range index returns silently with no message.
        if (BeastSkin.Instance == null || index < 0 || index >= BeastForm.Specs.Length) return;
        BeastForm.Spec spec = BeastForm.Specs[index];
        string name = BeastForm.NameOf(spec);
        switch (StateOf(player, spec, out _))
        {
            case State.Soon:
                player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bs_soon", name));
                break;
            case State.Level:
                player.Message(MessageHud.MessageType.Center, Abilities.Format(
                    "$msg_quaveto_bs_level", name, BeastSkin.Instance.LevelOf(spec)));
                break;
            case State.NoEssence:
                player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bs_need", name));
                break;
            default:
                AbilityClass def = BeastSkin.Instance.Class;
                // The skill slot is BeastSkin's position in its class pool; a missing class or
                // absent skill gives -1 and nothing happens.
                int skill = def == null ? -1 : def.Pool.IndexOf(BeastSkin.Instance);
                if (skill < 0) return;
                BeastSkin.Choice = spec;
                // The chosen spec is exposed through BeastSkin.Choice only for the duration of
                // TryUse. The finally block clears it even if TryUse throws, so later uses never
                // see a stale choice.
                try { Abilities.TryUse(player, skill); }
                finally { BeastSkin.Choice = null; }
                // If the transformation did not start, the panel stays open so another form can be
                // picked.
                if (BeastForm.Active) Close();
                break;
        }
    }

    static void Fill(Player player)
    {
        if (_title != null) _title.text = Abilities.Localize("$quaveto_bs_title");

        // Stops at the shorter of the two arrays.
        for (int n = 0; n < _cells.Length && n < BeastForm.Specs.Length; n++)
        {
            BeastForm.Spec spec = BeastForm.Specs[n];
            Cell cell = _cells[n];
            State state = StateOf(player, spec, out int stars);

            Sprite icon = BeastForm.TrophyOf(spec);
            cell.Icon.sprite = icon;
            cell.Icon.enabled = icon != null;
            // Cards that are not ready get a dimmed icon and a darker background.
            cell.Icon.color = state == State.Ready ? Color.white : new Color(0.4f, 0.4f, 0.4f, 0.85f);
            cell.Back.color = state == State.Ready
                ? new Color(0.16f, 0.11f, 0.06f, 0.88f)
                : new Color(0.06f, 0.06f, 0.06f, 0.8f);

            // Keys are one-based, so the first card shows "1"; the invariant culture keeps the
            // digits independent of locale.
            cell.Key.text = (n + 1).ToString(CultureInfo.InvariantCulture);
            cell.Name.text = BeastForm.NameOf(spec);

            switch (state)
            {
                case State.Ready:
                    // Shows the star count from StateOf, for example "2★" for an essence of level
                    // 3.
                    cell.Note.text = "<color=#ffd76e>" + (stars > 0 ? stars + "★" : "0★") + "</color>";
                    break;
                case State.Soon:
                    cell.Note.text = "<color=#9a9a9a>" + Abilities.Localize("$quaveto_bs_soon") + "</color>";
                    break;
                case State.Level:
                    cell.Note.text = "<color=#ff8f7a>" + Abilities.Format("$quaveto_bs_level",
                        BeastSkin.Instance.LevelOf(spec)) + "</color>";
                    break;
                default:
                    cell.Note.text = "<color=#ff8f7a>" + Abilities.Localize("$quaveto_bs_noessence") + "</color>";
                    break;
            }
        }
    }

    enum State { Ready, Soon, Level, NoEssence }

    sealed class Cell
    {
        internal Image    Back;
        internal Image    Icon;
        internal TMP_Text Key;
        internal TMP_Text Name;
        internal TMP_Text Note;
    }

    static bool Build()
    {
        // Once built, the same objects are reused on every Show.
        if (_root != null) return true;
        Hud hud = Hud.instance;
        if (hud == null || hud.m_rootObject == null) return false;

        var go = new GameObject("QUAVETO_BeastSkinPanel", typeof(RectTransform));
        _root = (RectTransform)go.transform;
        _root.SetParent(hud.m_rootObject.transform, false);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
        _root.pivot = new Vector2(0.5f, 1f);
        _root.anchoredPosition = new Vector2(0f, -110f);
        // The panel is one cell wide per form, for example 4 forms give 368 units.
        _root.sizeDelta = new Vector2(CellWidth * BeastForm.Specs.Length, 142f);

        // Borrows the font and material of an existing HUD label so the text matches; if it is
        // null, Text keeps the default font.
        TMP_Text font = hud.m_gpName;
        _title = Text(_root, "Title", font, 18f, new Vector2(0f, 0f),
            new Vector2(CellWidth * BeastForm.Specs.Length, 26f), TextAlignmentOptions.Center);
        _title.rectTransform.anchorMin = _title.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        _title.rectTransform.pivot = new Vector2(0.5f, 1f);
        _title.color = new Color(1f, 0.86f, 0.6f, 1f);

        _cells = new Cell[BeastForm.Specs.Length];

        for (int n = 0; n < _cells.Length; n++)
        {
            var card = new GameObject("Form" + (n + 1), typeof(RectTransform), typeof(Image));
            RectTransform box = (RectTransform)card.transform;
            box.SetParent(_root, false);
            box.anchorMin = box.anchorMax = new Vector2(0f, 1f);
            box.pivot = new Vector2(0.5f, 1f);
            // Card centres sit at CellWidth times (n + 0.5) from the left edge, 46 and 138 for the
            // first two. Each card is 8 units narrower than its slot to leave a gap, and sits 30
            // units down, below the title.
            box.anchoredPosition = new Vector2(CellWidth * (n + 0.5f), -30f);
            box.sizeDelta = new Vector2(CellWidth - 8f, CellHeight);

            var cell = new Cell { Back = card.GetComponent<Image>() };
            // Turning raycasts off keeps the panel from catching pointer input.
            cell.Back.raycastTarget = false;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            RectTransform art = (RectTransform)icon.transform;
            art.SetParent(box, false);
            art.anchorMin = art.anchorMax = new Vector2(0.5f, 1f);
            art.pivot = new Vector2(0.5f, 1f);
            art.anchoredPosition = new Vector2(0f, -8f);
            art.sizeDelta = new Vector2(56f, 56f);
            cell.Icon = icon.GetComponent<Image>();
            cell.Icon.raycastTarget = false;
            cell.Icon.preserveAspect = true;

            cell.Key = Text(box, "Key", font, 18f, new Vector2(6f, -2f),
                new Vector2(24f, 24f), TextAlignmentOptions.TopLeft);
            cell.Key.rectTransform.anchorMin = cell.Key.rectTransform.anchorMax = new Vector2(0f, 1f);
            cell.Key.rectTransform.pivot = new Vector2(0f, 1f);
            cell.Key.color = new Color(1f, 0.8f, 0.45f, 1f);

            cell.Name = Text(box, "Name", font, 14f, new Vector2(0f, 24f),
                new Vector2(82f, 20f), TextAlignmentOptions.Center);
            cell.Note = Text(box, "Note", font, 12f, new Vector2(0f, 6f),
                new Vector2(82f, 18f), TextAlignmentOptions.Center);
            _cells[n] = cell;
        }

        // Created hidden; Show activates it only after Fill has run.
        go.SetActive(false);
        return true;
    }

    /// <summary>
    /// Labels are anchored at the parent's bottom centre, so position offsets from there unless the
    /// caller re-anchors, as the title and key do. Name and Note therefore sit 24 and 6 units above
    /// the card's bottom.
    /// </summary>
    static TMP_Text Text(RectTransform parent, string name, TMP_Text font, float size,
                           Vector2 position, Vector2 box, TextAlignmentOptions align)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = position;
        rect.sizeDelta = box;

        var label = go.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font.font;
            label.fontSharedMaterial = font.fontSharedMaterial;
        }

        label.fontSize = size;
        label.alignment = align;
        label.richText = true;
        label.raycastTarget = false;
        // Long text is cut with an ellipsis instead of wrapping, so it never grows past its box.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.color = Color.white;
        return label;
    }
}
