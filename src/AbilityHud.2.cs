using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO
{
    /// <summary>The action bar. Four slots sit to the right of the vanilla bottom bars, which keep their
    /// own links: the sword and shield below, the met-up guardian power above. Each slot has its own
    /// cooldown that the vanilla timer bar on the power slot cannot give. The charge bar is the
    /// amulet's adrenaline bar moved up (and does not exist while the amulet is out).</summary>
    internal static class AbilityHud
    {
        private const float SlotStep = 76f;
        private const float ChargeWidth = 200f;
        private const float ChargeHeight = 8f;
        private const float ChargeY = 80f;       // above the icons; the quick-attack label takes the 90-58 row
        private static ConfigEntry<float> _height;
        private static bool _warned;
        private sealed class Slot
        {
            public GameObject Root;
            public Image Icon;
            public Image Shade;        // one cooldown sweep per slot: never over another ability's icon
            public TMP_Text Key;
            public TMP_Text Info;
            public GameObject Frame;   // the selected-power frame, on armed spells
            public Image Rim;          // the gear's tier colour around the icon
            public string ShownText;   // the cost label as shown, so it is rebuilt only when it changes
            public bool ShownEnough;
            public int ShownNumber;
            public bool ShownRussian;
            public int ShownLeft = int.MinValue;     // what the label on the icon shows,
            public int ShownCost = int.MinValue;     // and of what
            public int ShownCharges = int.MinValue;  // and of which
            public int ShownKind = int.MinValue;     // the passive's label: closed / active / cooling / ready
        }

        /// <summary>The slots' height in HUD units above the bottom edge. Each player's own, and
        /// live.</summary>
        internal static void Bind(ConfigFile config)
        {
            _height = ConfigCategories.BindConfig(config, "Abilities", "HudHeight", 20f,
                "EN: Height of the ability slots above the bottom of the screen, in HUD units. The vanilla bars start at about 115; the slots with their texts and the amulet's adrenaline bar take about 90 above this line. Each player's own setting. RU: Высота ячеек способностей над нижним краем экрана, в единицах HUD. Ванильные полоски начинаются примерно с 115; ячейки с подписями и полоска адреналина амулета занимают около 90 над этой линией. Своя у каждого игрока.",
                false, 7, new AcceptableValueRange<float>(0f, 1000f));
            _height.SettingChanged += (_, __) => Place();
        }

        /// <summary>Shows the bar while an ability class is equipped and neither the build nor the ship
        /// HUD is up, and paints each slot: icon, cooldown sweep, tier rim and cost label.</summary>
        private static void Refresh(Hud hud, Player player)
        {
            ItemDrop.ItemData item = null;
            var shown = Abilities.Enabled ? Abilities.Equipped(player, out item) : null;
            if (shown == null || hud.m_buildHud.activeSelf || hud.m_shipHudRoot.activeSelf)
            {
                if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                return;
            }
            if (_panel == null && !Build(hud)) return;
            if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);

            var charge = Abilities.Charge(item);
            bool armed = Abilities.HasWeapon(player, shown);
            var metal = shown.TierAt(item.m_quality).Metal;

            if (_chargeFill != null)
                _chargeFill.fillAmount = Mathf.Clamp01(charge / Abilities.MaxAdrenalineOf(item));
            if (_chargeText != null)
            {
                int whole = Mathf.FloorToInt(charge);
                if (whole != _shownCharge)
                {
                    _shownCharge = whole;
                    _chargeText.text = whole.ToString();
                }
            }
            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                // Slot 3 is always the passive's slot; it has no press, cost or charges, so it is
                // painted by its own method and never asks for a slot ability.
                if (i == 3)
                {
                    RefreshPassive(slot, shown, metal);
                    continue;
                }
                var a = Abilities.SlotAbility(shown, i);
                if (slot.Root.activeSelf != (a != null)) slot.Root.SetActive(a != null);
                if (a == null) continue;
                float left = Abilities.CooldownLeft(a, item.m_quality);
                // The 0.01 slack keeps a charge that has float rounding just under the cost from
                // greying out an ability the player can pay for, e.g. 39.999 against a cost of 40.
                bool ready = charge + 0.01f >= a.Cost
                    && (a.EitrCost <= 0f || player.HaveEitr(a.EitrCost));
                // Usable needs all three: no cooldown left, enough charge and eitr, and the weapon
                // condition the ability itself sets.
                bool usable = left <= 0f && ready && a.WeaponReady(player, armed);
                var sprite = a.HudIcon(player);
                // The sweep is given the same sprite as the icon so its radial fill traces the
                // icon's shape; a null sprite keeps the last one shown.
                if (sprite != null && slot.Icon.sprite != sprite) { slot.Icon.sprite = sprite; slot.Shade.sprite = sprite; }
                slot.Icon.color = usable ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.9f);
                if (slot.Rim != null) slot.Rim.color = usable ? metal : Color.Lerp(metal, Color.black, 0.35f);

                // A zero cooldown would divide by zero, so the sweep is simply empty then.
                // Example: 6 s left of a 12 s cooldown fills half.
                slot.Shade.fillAmount = left > 0f && a.Cooldown > 0f ? Mathf.Clamp01(left / a.Cooldown) : 0f;
                // An Image with no sprite draws a plain square, so the sweep is hidden until a
                // sprite is set and whenever it is empty.
                slot.Shade.enabled = slot.Shade.sprite != null && slot.Shade.fillAmount > 0f;

                if (slot.Key != null) slot.Key.text = Abilities.KeyLabel(i);
                if (slot.Info != null)
                    // Only rebuilt when something it shows has changed: the label is in the HUD refresh,
                    // which runs every frame.
                {
                    int cost = Mathf.CeilToInt(a.Cost);
                    // Seconds are rounded up so the label shows 1s until the cooldown is fully
                    // over, never 0s while still cooling.
                    int cd = left > 0f ? Mathf.CeilToInt(left) : 0;
                    // -1 means no charges label: the ability has no charges, or it is cooling and
                    // the seconds take the place.
                    int charges = a.HasCharges && left <= 0f ? Abilities.ChargesLeft(a, item.m_quality) : -1;
                    // ShownText being null marks a slot never painted, so the first frame always
                    // writes its label even when the cached numbers happen to match.
                    if (slot.ShownText == null || cd != slot.ShownLeft || cost != slot.ShownCost
                        || ready != slot.ShownEnough || charges != slot.ShownCharges)
                    {
                        slot.ShownLeft = cd; slot.ShownCost = cost; slot.ShownEnough = ready;
                        slot.ShownCharges = charges;
                        string coin = cd > 0 ? cd + "s"
                            : ready ? "<color=#ffc86e>" + cost + "</color>"
                            : "<color=#ff6e6e>" + cost + "</color>";
                        slot.ShownText = charges >= 0 ? coin + " <color=#bfe6a0>x" + charges + "</color>" : coin;
                        slot.Info.text = slot.ShownText;
                    }
                }
                if (slot.Frame != null)
                {
                    var armedNow = a.IsArmed(player);
                    if (slot.Frame.activeSelf != armedNow) slot.Frame.SetActive(armedNow);
                }
            }
        }

        /// <summary>The passive's slot: its own timer, no press, no key. Hidden while the class's
        /// talents are on.</summary>
        private static void RefreshPassive(Slot slot, AbilityClass c, Color metal)
        {
            // The passive's slot hides when there is no passive, when it is switched off, or while
            // the class's talents are on.
            var p = c.Passive != null && c.Passive.On && !ClassTalents.IsOn(c) ? c.Passive : null;
            if (slot.Root.activeSelf != (p != null)) slot.Root.SetActive(p != null);
            if (p == null) return;

            if (p.Icon != null && slot.Icon.sprite != p.Icon) { slot.Icon.sprite = p.Icon; slot.Shade.sprite = p.Icon; }
            bool open = Levels.PassiveOpen(p);
            // A closed passive counts as having no time left, so it never shows a sweep, only the
            // dim icon and the closed label.
            float effectLeft = open ? p.CooldownLeft : 0f;
            float cooldownTotal = p.CooldownTotal;
            slot.Icon.color = !open ? new Color(0.3f, 0.3f, 0.3f, 0.8f)
                : effectLeft > 0f ? new Color(0.45f, 0.45f, 0.45f, 0.9f) : Color.white;
            slot.Shade.fillAmount = effectLeft > 0f && cooldownTotal > 0f ? Mathf.Clamp01(effectLeft / cooldownTotal) : 0f;
            slot.Shade.enabled = slot.Shade.sprite != null && slot.Shade.fillAmount > 0f;
            if (slot.Rim != null)
                slot.Rim.color = open && effectLeft <= 0f ? metal : Color.Lerp(metal, Color.black, 0.35f);

            if (slot.Key != null) slot.Key.text = Shared.IsRussian() ? "пасс." : "pass.";
            float left = open ? p.ShownSeconds : 0f;
            if (slot.Info != null)
            {
                bool ru = Shared.IsRussian();
                // Kinds: 0 closed, 1 effect running (green seconds), 2 cooling (plain seconds), 3
                // ready (no text). Open with seconds shown wins over cooling.
                int kind; switch (open) { case false: kind = 0; break; case true when left > 0f: kind = 1; break; default: kind = effectLeft > 0f ? 2 : 3; break; }
                int n = kind == 2 ? Mathf.CeilToInt(effectLeft) : kind == 1 ? Mathf.CeilToInt(left) : 0;
                // The language is part of the cache, so switching it rebuilds the closed label at
                // once.
                if (slot.ShownText == null || kind != slot.ShownKind || n != slot.ShownNumber || ru != slot.ShownRussian)
                {
                    slot.ShownKind = kind; slot.ShownNumber = n; slot.ShownRussian = ru;
                    slot.ShownText = kind == 2 ? n + "s"
                        : kind == 1 ? "<color=#bfe6a0>" + n + "s</color>"
                        : kind == 0 ? "<color=#ff8f7a>" + (ru ? "закр." : "closed") + "</color>" : string.Empty;
                    slot.Info.text = slot.ShownText;
                }
            }
            // The selected frame marks the passive while its effect runs, the same frame the armed
            // spells use.
            if (slot.Frame != null && slot.Frame.activeSelf != left > 0f) slot.Frame.SetActive(left > 0f);
        }

        /// <summary>The four slots, each a copy of the vanilla guardian-power icon with its button and
        /// tooltip handler removed, and with its own cooldown sweep and tier rim.</summary>
        private static bool Build(Hud hud)
        {
            var icon = hud.m_gpRoot;
            // The slots are copied from the vanilla power icon and placed beside it under the same
            // parent, so without either there is nothing to build from; Refresh tries again next
            // frame.
            if (icon == null || icon.parent == null) return false;
            // Its own panel beside the vanilla power icon.
            var panelGo = new GameObject("QUAVETO_AbilityBar", typeof(RectTransform));
            _panel = (RectTransform)panelGo.transform;
            _panel.SetParent(icon.parent, false);
            _panel.anchorMin = new Vector2(0.5f, 0f);
            _panel.anchorMax = new Vector2(0.5f, 0f);
            _panel.pivot = new Vector2(0.5f, 0f);
            // Width 304 is four slots at SlotStep 76; slot centres sit at 38, 114, 190 and 266.
            _panel.sizeDelta = new Vector2(304f, 64f);
            // Place runs before the slots exist so the panel starts at the configured height;
            // later changes come through the SettingChanged handler.
            Place();

            if (_rim == null) _rim = Abilities.LoadIcon("ability_rim");
            MakeChargeBar(hud, _panel);
            _slots = new Slot[4];
            for (int i = 0; i < _slots.Length; i++)
            {
                // The copy keeps the vanilla layout, font and frame, and is then reshaped into a
                // fixed 64 by 64 slot anchored at the panel's bottom left.
                var go = Object.Instantiate(icon.gameObject, _panel, false);
                go.name = "QUAVETO_Ability" + (i + 1);
                go.SetActive(true);
                var rect = (RectTransform)go.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0f);
                // i + 0.5 puts each pivot in the middle of its 76-unit step, e.g. slot 0 at x 38.
                rect.anchoredPosition = new Vector2(SlotStep * (i + 0.5f), 0f);
                rect.sizeDelta = new Vector2(64f, 64f);
                var slot = new Slot { Root = go };
                var iconChild = go.transform.Find("Icon");
                if (iconChild != null)
                {
                    // The copy is a picture only: no tooltip handler and no button.
                    foreach (var c in iconChild.GetComponents<Component>())
                        if (c != null && c.GetType().Name == "UIInputHandler") Object.DestroyImmediate(c);
                    var button = iconChild.GetComponent<Button>();
                    // DestroyImmediate rather than Destroy so the components are gone before this
                    // frame's input and layout see the copy.
                    if (button != null) Object.DestroyImmediate(button);
                    slot.Icon = iconChild.GetComponent<Image>();
                }
                // Returning false leaves _panel null, so Build runs again on the next refresh.
                if (slot.Icon == null)
                {
                    // A stripped copy would leave a dead element on the bar with no sign of why.
                    Object.Destroy(panelGo);
                    _panel = null;
                    return false;
                }
                slot.Icon.raycastTarget = false;
                slot.Key = go.transform.Find("Name")?.GetComponent<TMP_Text>();
                slot.Info = go.transform.Find("TimeText")?.GetComponent<TMP_Text>();
                slot.Frame = go.transform.Find("selected")?.gameObject;
                if (slot.Frame != null) slot.Frame.SetActive(false);
                var timeBar = go.transform.Find("TimeBar");
                // The vanilla timer bar is a single bar for the power; each slot shows its own
                // sweep instead.
                if (timeBar != null) timeBar.gameObject.SetActive(false);
                if (slot.Info != null) slot.Info.richText = true;
                // The cooldown sweep is this copy's own, with its own sprite: sharing one would leave the
                // last fill over whatever ability shares the slot.
                slot.Shade = MakeShade(iconChild, go.transform);
                if (_rim != null)
                    slot.Rim = MakeRim(iconChild, go.transform, slot.Shade.transform.GetSiblingIndex() + 1);
                _slots[i] = slot;
            }
            return true;
        }

        /// <summary>The adrenaline bar on its own plate above the icons, with the value written to its
        /// right; the fill borrows the vanilla bar's sprite and colour.</summary>
        private static void MakeChargeBar(Hud hud, RectTransform panel)
        {
            // The vanilla fill, for its sprite and colour.
            var vanilla = hud.m_adrenalineBarFast != null && hud.m_adrenalineBarFast.m_bar != null
                ? hud.m_adrenalineBarFast.m_bar.GetComponent<Image>() : null;
            var go = new GameObject("QUAVETO_AbilityCharge", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(panel, false);
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, ChargeY);
            rect.sizeDelta = new Vector2(ChargeWidth, ChargeHeight);
            var bkg = Stretch(new GameObject("bkg", typeof(RectTransform), typeof(Image)), rect).GetComponent<Image>();
            bkg.color = new Color(0f, 0f, 0f, 0.55f);
            bkg.raycastTarget = false;
            _chargeFill = Stretch(new GameObject("fill", typeof(RectTransform), typeof(Image)), rect)
                .GetComponent<Image>();
            // With no vanilla fill found, the bar is a plain orange filled rect in place of the
            // vanilla sprite and colour.
            _chargeFill.sprite = vanilla != null ? vanilla.sprite : null;
            _chargeFill.color = vanilla != null ? vanilla.color : new Color(1f, 0.62f, 0.2f, 1f);
            _chargeFill.type = Image.Type.Filled;
            _chargeFill.fillMethod = Image.FillMethod.Horizontal;
            _chargeFill.fillOrigin = 0;
            _chargeFill.fillAmount = 0f;
            _chargeFill.raycastTarget = false;
            // The value written to the right of the bar, in the game's own font.
            TMP_Text vanillaText = hud.m_gpName;
            var textGo = new GameObject("value", typeof(RectTransform), typeof(TextMeshProUGUI));
            var textRect = (RectTransform)textGo.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = new Vector2(1f, 0.5f);
            textRect.anchorMax = new Vector2(1f, 0.5f);
            textRect.pivot = new Vector2(0f, 0.5f);
            textRect.anchoredPosition = new Vector2(6f, 0f);
            textRect.sizeDelta = new Vector2(40f, 18f);
            _chargeText = textGo.GetComponent<TextMeshProUGUI>();
            // Reset so the first refresh always writes the number even if it equals the last one
            // cached before a rebuild.
            _shownCharge = int.MinValue;
            if (vanillaText != null)
            {
                _chargeText.font = vanillaText.font;
                _chargeText.fontSharedMaterial = vanillaText.fontSharedMaterial;
            }
            _chargeText.fontSize = 14f;
            _chargeText.alignment = TextAlignmentOptions.Left;
            _chargeText.color = _chargeFill.color;
            _chargeText.raycastTarget = false;
        }

        private static GameObject Stretch(GameObject go, RectTransform parent)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }

        /// <summary>The gear's tier colour drawn around the icon: the icon's size, over the cooldown
        /// sweep.</summary>
        private static Image MakeRim(Transform icon, Transform parent, int sibling)
        {
            var go = new GameObject("TierRim", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.SetSiblingIndex(sibling);
            var source = (RectTransform)icon;
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.anchoredPosition = source.anchoredPosition;
            rect.sizeDelta = source.sizeDelta;
            var image = go.GetComponent<Image>();
            image.sprite = _rim;
            image.raycastTarget = false;
            return image;
        }
        private static Sprite _rim;

        /// <summary>The cooldown sweep, per slot, drawn just after the icon.</summary>
        private static Image MakeShade(Transform icon, Transform parent)
        {
            var go = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.SetSiblingIndex(icon.GetSiblingIndex() + 1);
            var source = (RectTransform)icon;
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.anchoredPosition = source.anchoredPosition;
            rect.sizeDelta = source.sizeDelta;
            var image = go.GetComponent<Image>();
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = 2;
            image.fillClockwise = false;   // count down, not up
            image.fillAmount = 0f;
            image.color = new Color(0f, 0f, 0f, 0.65f);
            image.raycastTarget = false;
            return image;
        }

        private static void Place()
        {
            // Before Bind has run the height falls back to the config's default of 20.
            if (_panel != null) _panel.anchoredPosition = new Vector2(0f, _height?.Value ?? 20f);
        }

        private static RectTransform _panel;
        private static Slot[] _slots;
        private static Image _chargeFill;
        private static TMP_Text _chargeText;
        private static int _shownCharge = int.MinValue;

        /// <summary>After the vanilla refresh, so the icons are current and their own paint is the last word.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
        private static class HudPatch
        {
            static void Postfix(Hud __instance, Player player)
            {
                try { AbilityHud.Refresh(__instance, player); }
                catch (System.Exception e)
                {
                    // Only the first failure is logged; this runs every frame and would otherwise
                    // flood the log.
                    if (_warned) return;
                    _warned = true;
                    Shared.Log.LogWarning("QUAVETO: ability HUD failed: " + e);
                }
            }
        }
    }
}
