/*
 * Builds its panel lazily on the first frame that needs it and, if building fails, tries again on
 * the next frame. Each frame Refresh decides which of three painters fills the four slots: a
 * ridden mount's abilities, a beast form's slots, or the equipped class's abilities with its
 * passive in the last slot. Every painter shares the static panel, slot and charge-bar fields.
 * Each slot remembers what it last printed, so TMP text is only rewritten when a shown number,
 * state or language changes. Setting ShownText to null on a slot forces the next painter to
 * rewrite it.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO
{
    // A bar of the equipped class's ability slots, cloned from the vanilla
    // guardian power slot, with a charge bar above it. Refreshed from the Hud's
    // guardian power update every frame. On a mount the same slots show the
    // mount's abilities and the charge bar is hidden.
    internal static class AbilityHud
    {
        /// <summary>
        /// Distance between slot centres. With four slots the centres fall at 38, 114, 190 and 266,
        /// which spans the 304-wide panel exactly (4 × 76).
        /// </summary>
        const float SlotStep = 76f;
        /// <summary>
        /// Charge bar size in HUD units. The bar is centred over the panel, so it is narrower than
        /// the four slots.
        /// </summary>
        const float ChargeWidth = 200f;
        const float ChargeHeight = 8f;
        /// <summary>
        /// Offset of the charge bar up from the panel's bottom edge, which clears the 64-tall slots
        /// and their texts.
        /// </summary>
        const float ChargeY = 80f;

        /// <summary>
        /// Null until Bind runs. Place then falls back to the same 20 used as the default.
        /// </summary>
        static ConfigEntry<float> _height;

        /// <summary>
        /// Widgets of one cloned slot, plus the values last written to its readout. The class
        /// painter compares ShownLeft, ShownCost, ShownEnough and ShownCharges. The mount painter
        /// uses ShownLeft, ShownKind and ShownRussian. The passive painter uses ShownKind,
        /// ShownNumber and ShownRussian.
        /// </summary>
        sealed class Slot
        {
            internal GameObject Root;
            internal Image Icon, Shade;
            internal TMP_Text Key, Info;
            /// <summary>
            /// The clone's "selected" child, shown while something in the slot is held or running.
            /// It is null if the clone has no such child.
            /// </summary>
            internal GameObject Frame;
            /// <summary>
            /// Stays null when the rim sprite could not be loaded, so every painter checks it
            /// before tinting.
            /// </summary>
            internal Image Rim;
            // Last printed readout, so the text is not reassigned every frame.
            internal string ShownText;
            internal int ShownNumber;
            /// <summary>
            /// int.MinValue is a value no readout produces, so a freshly built slot never matches
            /// its cache.
            /// </summary>
            internal int ShownLeft = int.MinValue, ShownCost = int.MinValue, ShownCharges = int.MinValue, ShownKind = int.MinValue;
            internal bool ShownEnough, ShownRussian;
        }

        /// <summary>
        /// Null until Build succeeds. Build sets it back to null when a slot lacks an icon image,
        /// so the next frame retries.
        /// </summary>
        static RectTransform _panel;
        /// <summary>
        /// Always four slots. Index 3 is the passive in class mode and gathering on a mount.
        /// </summary>
        static Slot[] _slots;
        static Image _chargeFill;
        static TMP_Text _chargeText;
        static Sprite _rim;
        /// <summary>
        /// Set after the first caught exception, so a refresh that keeps failing logs once rather
        /// than every frame.
        /// </summary>
        static bool _warned;
        static GameObject _chargeRoot;
        /// <summary>
        /// Which look is applied now, so SetMountMode only does work when the mode flips.
        /// </summary>
        static bool _mountMode;

        /// <summary>
        /// Binds the height and re-places the panel whenever the setting changes, so edits apply
        /// without rebuilding. Values are limited to 0..1000.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _height = ConfigCategories.BindConfig(config, "Abilities", "HudHeight", 20f,
                "EN: Height of the ability slots above the bottom of the screen, in HUD units. The vanilla bars start at about 115; the slots with their texts and the amulet's adrenaline bar take about 90 above this line. Each player's own setting. " +
                "RU: Высота ячеек способностей над нижним краем экрана, в единицах HUD. Ванильные полоски начинаются примерно с 115; ячейки с подписями и полоска адреналина амулета занимают около 90 над этой линией. Своя у каждого игрока.",
                false, 7, new AcceptableValueRange<float>(0f, 1000f));
            _height.SettingChanged += (_, __) => Place();
        }

        /// <summary>
        /// Raises the panel's bottom-centre pivot by the configured height. Before Build there is
        /// no panel and nothing happens; Build calls it once itself.
        /// </summary>
        static void Place()
        {
            if (_panel != null) _panel.anchoredPosition = new Vector2(0f, _height?.Value ?? 20f);
        }

        /// <summary>
        /// Last whole number written to the charge text. MakeChargeBar resets it so a rebuilt text
        /// is written on its first refresh.
        /// </summary>
        static int _shownCharge = int.MinValue;
        /// <summary>
        /// Rim tint used for mount slots in place of the class tier's metal colour.
        /// </summary>
        static readonly Color MountRim = new Color(0.72f, 0.5f, 0.3f, 1f);

        /// <summary>
        /// Runs each frame. A ridden mount takes priority and shows the bar unless the build HUD is
        /// open, even when no class is equipped. Otherwise the bar needs abilities enabled, an
        /// equipped class, and neither the build HUD nor the ship HUD showing. When those hold, it
        /// fills the charge bar and paints each slot.
        /// </summary>
        static void Refresh(Hud hud, Player player)
        {
            Character mount = MountAbilities.Ridden(player, out MountAbilities.Kind kind);
            if (mount != null && !hud.m_buildHud.activeSelf)
            {
                // Builds on first need. If building fails, this frame is skipped and the build is
                // tried again on the next.
                if (_panel == null && !Build(hud)) return;
                if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);
                SetMountMode(true);
                RefreshMount(mount, kind);
                return;
            }

            // Leaving mount mode shows the charge bar again and clears cached readouts before
            // class painting begins.
            SetMountMode(false);
            ItemDrop.ItemData amulet = null;
            // The reads of amulet below only happen once c is known to be non-null.
            AbilityClass c = Abilities.Enabled ? Abilities.Equipped(player, out amulet) : null;
            if (c == null || hud.m_buildHud.activeSelf || hud.m_shipHudRoot.activeSelf)
            {
                if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                return;
            }
            if (_panel == null && !Build(hud)) return;
            if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);

            float charge = Abilities.Charge(amulet);
            bool armed = Abilities.HasWeapon(player, c);
            Color metal = c.TierAt(amulet.m_quality).Metal;
            // The fill is charge over the amulet's maximum, clamped to 0..1. For example, 45 of a
            // 90 maximum fills half the bar.
            if (_chargeFill != null) _chargeFill.fillAmount = Mathf.Clamp01(charge / Abilities.MaxAdrenalineOf(amulet));
            if (_chargeText != null)
            {
                // Shows whole points rounded down, so 44.9 shows 44. The text is only reassigned
                // when that integer changes.
                int shown = Mathf.FloorToInt(charge);
                if (shown != _shownCharge) { _shownCharge = shown; _chargeText.text = shown.ToString(); }
            }

            for (int i = 0; i < _slots.Length; i++)
            {
                Slot s = _slots[i];
                // In a beast's form the slots show its two skills, its time and its blow.
                if (BeastForm.Slot(player, i, out BeastForm.HudSlot form)) { RefreshForm(s, form, metal); continue; }
                // In class mode the fourth slot belongs to the passive and gets no active ability.
                if (i == 3) { RefreshPassive(s, c, metal); continue; }
                Ability a = Abilities.SlotAbility(c, i);
                // SetActive is called only when visibility must change, which avoids a redundant
                // call every frame.
                if (s.Root.activeSelf != (a != null)) s.Root.SetActive(a != null);
                if (a == null) continue;

                float left = Abilities.CooldownLeft(a, amulet.m_quality);
                // The 0.01 slack lets a charge that is just short through float drift still count:
                // 29.995 against a cost of 30 passes. Eitr is only checked when the ability
                // actually costs some.
                bool enough = charge + 0.01f >= a.Cost && (a.EitrCost <= 0 || player.HaveEitr(a.EitrCost));
                // Ready needs the cooldown finished, enough resources, and the ability's own
                // weapon condition. Otherwise the icon is greyed and the rim darkened.
                bool ready = left <= 0f && enough && a.WeaponReady(player, armed);
                Sprite iconSprite = a.HudIcon(player);
                // Icon and shade share the sprite so the dark fill follows the icon. A null
                // HudIcon keeps whatever sprite was there before.
                if (iconSprite != null && s.Icon.sprite != iconSprite)
                {
                    s.Icon.sprite = iconSprite;
                    s.Shade.sprite = iconSprite;
                }
                s.Icon.color = ready ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.9f);
                if (s.Rim != null) s.Rim.color = ready ? metal : Color.Lerp(metal, Color.black, 0.35f);
                // The shade fraction is time left over the full cooldown: 3 s left of 12 gives
                // 0.25. It is zero when there is no cooldown.
                s.Shade.fillAmount = left > 0f && a.Cooldown > 0f ? Mathf.Clamp01(left / a.Cooldown) : 0f;
                s.Shade.enabled = s.Shade.sprite != null && s.Shade.fillAmount > 0f;
                if (s.Key != null) s.Key.text = Abilities.KeyLabel(i);
                if (s.Info != null)
                {
                    int cost = Mathf.CeilToInt(a.Cost);
                    int sec = left > 0f ? Mathf.CeilToInt(left) : 0;
                    // -1 means no charge count is printed. That covers abilities without charges
                    // and any ability still cooling down.
                    int charges = a.HasCharges && left <= 0f ? Abilities.ChargesLeft(a, amulet.m_quality) : -1;
                    if (s.ShownText == null || sec != s.ShownLeft || cost != s.ShownCost || enough != s.ShownEnough || charges != s.ShownCharges)
                    {
                        s.ShownLeft = sec; s.ShownCost = cost; s.ShownEnough = enough; s.ShownCharges = charges;
                        // While cooling, the readout shows seconds rounded up, so 2.1 s left shows
                        // 3s. Otherwise it shows the cost, gold when affordable and red when not.
                        // Any charge count is appended in green as xN.
                        string readout = sec > 0 ? sec + "s" :
                            (enough ? "<color=#ffc86e>" + cost + "</color>" : "<color=#ff6e6e>" + cost + "</color>");
                        s.ShownText = charges >= 0 ? readout + " <color=#bfe6a0>x" + charges + "</color>" : readout;
                        s.Info.text = s.ShownText;
                    }
                }
                if (s.Frame != null)
                {
                    // The frame is lit whenever IsArmed reports true for this player.
                    bool held = a.IsArmed(player);
                    if (s.Frame.activeSelf != held) s.Frame.SetActive(held);
                }
            }
        }

        // Mount look: hide the charge bar and reset the slots' cached texts and
        // frames, so the next refresh repaints them.
        static void SetMountMode(bool on)
        {
            // Before Build, _slots is null and the call changes nothing, so _mountMode keeps its
            // old value until the slots exist.
            if (_mountMode == on || _slots == null) return;
            _mountMode = on;
            if (_chargeRoot != null) _chargeRoot.SetActive(!on);
            foreach (Slot s in _slots)
            {
                s.ShownText = null;
                if (s.Frame != null) s.Frame.SetActive(false);
            }
        }

        // Mount slots: the two mount abilities with their cooldowns, the auto
        // toggle, and gathering in the fourth slot when the mount can gather.
        static void RefreshMount(Character mount, MountAbilities.Kind kind)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                Slot s = _slots[i];
                // Slots 0 to 2 are always open. Slot 3 opens only for a mount that can gather, and
                // is hidden otherwise.
                bool open = i < 3 || (i == 3 && MountAbilities.CanGather(mount));
                if (s.Root.activeSelf != open) s.Root.SetActive(open);
                if (!open) continue;
                Sprite iconSprite = MountAbilities.Icon(i, kind);
                if (iconSprite != null && s.Icon.sprite != iconSprite)
                {
                    s.Icon.sprite = iconSprite;
                    s.Shade.sprite = iconSprite;
                }
                // Only the first two slots have cooldowns. MountAbilities numbers them from 1,
                // hence i + 1.
                float left = i < 2 ? MountAbilities.CooldownLeft(mount, i + 1) : 0f;
                float cdTotal = i == 0 ? MountAbilities.Ability1Cooldown : i == 1 ? MountAbilities.LeapCooldown : 0f;
                // Ready means off cooldown for slots 0 and 1, the auto toggle being on for slot 2,
                // and gathering running for slot 3.
                bool ready = i < 2 ? left <= 0f : i == 2 ? MountAbilities.AutoInSaddle : MountAbilities.Gathering(mount);
                s.Icon.color = ready ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.9f);
                s.Shade.fillAmount = left > 0f && cdTotal > 0f ? Mathf.Clamp01(left / cdTotal) : 0f;
                s.Shade.enabled = s.Shade.sprite != null && s.Shade.fillAmount > 0f;
                if (s.Rim != null) s.Rim.color = ready ? MountRim : Color.Lerp(MountRim, Color.black, 0.35f);
                if (s.Key != null) s.Key.text = i == 3 ? (Shared.IsRussian() ? "пасс." : "pass.") : MountAbilities.KeyLabel(i);
                if (s.Info != null)
                {
                    bool ru = Shared.IsRussian();
                    int sec = left > 0f ? Mathf.CeilToInt(left) : 0;
                    // Packs the slot and its on/off state into one cache key. Slot 2 gives 4 or 5
                    // and slot 3 gives 6 or 7. The cooldown slots use 2, since their seconds are
                    // cached separately.
                    int state = i >= 2 ? (ready ? 1 : 0) + i * 2 : 2;
                    // The language is cached too, so switching it repaints the text.
                    if (s.ShownText == null || sec != s.ShownLeft || state != s.ShownKind || ru != s.ShownRussian)
                    {
                        s.ShownLeft = sec; s.ShownKind = state; s.ShownRussian = ru;
                        s.ShownText = i == 3
                            ? (ready ? "<color=#bfe6a0>" + (ru ? "сбор" : "gather") + "</color>"
                                     : "<color=#999999>" + (ru ? "полон" : "full") + "</color>")
                            : i == 2 ? (ready ? "<color=#bfe6a0>" + (ru ? "вкл." : "on") + "</color>"
                                              : "<color=#999999>" + (ru ? "выкл." : "off") + "</color>")
                            : (sec > 0 ? sec + "s" : string.Empty);
                        s.Info.text = s.ShownText;
                    }
                }
                if (s.Frame != null)
                {
                    // Only the leap slot lights its frame, and only while the mount is mid-leap.
                    bool held = i == 1 && MountAbilities.IsLeaping(mount);
                    if (s.Frame.activeSelf != held) s.Frame.SetActive(held);
                }
            }
        }

        // A form slot as BeastForm gives it. The cached readout is dropped, so the class's slots
        // repaint once the form ends.
        static void RefreshForm(Slot s, BeastForm.HudSlot form, Color metal)
        {
            // A slot the form hides returns before any of its widgets are touched.
            if (s.Root.activeSelf != form.Show) s.Root.SetActive(form.Show);
            if (!form.Show) return;
            if (form.Icon != null && s.Icon.sprite != form.Icon)
            {
                s.Icon.sprite = form.Icon;
                s.Shade.sprite = form.Icon;
            }
            s.Icon.color = form.Ready ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.9f);
            s.Shade.fillAmount = form.Left > 0f && form.Total > 0f ? Mathf.Clamp01(form.Left / form.Total) : 0f;
            s.Shade.enabled = s.Shade.sprite != null && s.Shade.fillAmount > 0f;
            if (s.Rim != null) s.Rim.color = form.Ready ? metal : Color.Lerp(metal, Color.black, 0.35f);
            if (s.Key != null) s.Key.text = form.Key;
            // Form readouts bypass the cache, so the live text is compared instead to avoid
            // rewriting it every frame.
            if (s.Info != null && s.Info.text != form.Info) s.Info.text = form.Info;
            s.ShownText = null;
            if (s.Frame != null && s.Frame.activeSelf != form.Lit) s.Frame.SetActive(form.Lit);
        }

        // The fourth slot: the class's passive, hidden when it is off or when the
        // class talent is on. Faded until its level opens it, with a cooldown
        // shade and a readout of its active time or cooldown.
        static void RefreshPassive(Slot slot, AbilityClass c, Color metal)
        {
            PassiveAbility passive = c.Passive != null && c.Passive.On && !ClassTalents.IsOn(c)
                ? c.Passive : null;
            if (slot.Root.activeSelf != (passive != null))
                slot.Root.SetActive(passive != null);
            if (passive == null) return;

            if (passive.Icon != null && slot.Icon.sprite != passive.Icon)
            {
                slot.Icon.sprite = passive.Icon;
                slot.Shade.sprite = passive.Icon;
            }
            // A closed passive ignores its cooldown and active time. It draws darkest, with no
            // shade, and its readout says it is closed.
            bool open = Levels.PassiveOpen(passive);
            float left = open ? passive.CooldownLeft : 0f;
            float total = passive.CooldownTotal;
            slot.Icon.color = !open ? new Color(0.3f, 0.3f, 0.3f, 0.8f)
                : left > 0f ? new Color(0.45f, 0.45f, 0.45f, 0.9f) : Color.white;
            slot.Shade.fillAmount = left > 0f && total > 0f ? Mathf.Clamp01(left / total) : 0f;
            slot.Shade.enabled = slot.Shade.sprite != null && slot.Shade.fillAmount > 0f;
            if (slot.Rim != null)
                slot.Rim.color = open && left <= 0f ? metal : Color.Lerp(metal, Color.black, 0.35f);
            if (slot.Key != null) slot.Key.text = Shared.IsRussian() ? "пасс." : "pass.";

            float shown = open ? passive.ShownSeconds : 0f;
            if (slot.Info != null)
            {
                bool ru = Shared.IsRussian();
                // The state codes are: 0 closed, 1 active time running, 2 cooling down, 3 idle.
                // Active time wins when both it and the cooldown are positive.
                int state = !open ? 0 : shown > 0f ? 1 : left > 0f ? 2 : 3;
                // Seconds round up, so 4.2 s shows 5s. States 0 and 3 carry no number.
                int sec = state == 2 ? Mathf.CeilToInt(left) : state == 1 ? Mathf.CeilToInt(shown) : 0;
                if (slot.ShownText == null || state != slot.ShownKind || sec != slot.ShownNumber || ru != slot.ShownRussian)
                {
                    slot.ShownKind = state; slot.ShownNumber = sec; slot.ShownRussian = ru;
                    // Active time shows in green, cooldown in plain text, closed in red, and idle
                    // shows nothing.
                    slot.ShownText = state == 2 ? sec + "s"
                        : state == 1 ? "<color=#bfe6a0>" + sec + "s</color>"
                        : state == 0 ? "<color=#ff8f7a>" + (ru ? "закр." : "closed") + "</color>"
                        : string.Empty;
                    slot.Info.text = slot.ShownText;
                }
            }
            // The frame is lit only while the passive's active time runs.
            if (slot.Frame != null && slot.Frame.activeSelf != shown > 0f) slot.Frame.SetActive(shown > 0f);
        }

        /// <summary>
        /// Creates the panel as a sibling of the guardian power root, anchored bottom-centre, then
        /// four clones of that root laid left to right. Returns false when the root or its parent
        /// is missing. It also returns false when a clone has no icon image; in that case _panel is
        /// left null so Refresh retries on a later frame.
        /// </summary>
        static bool Build(Hud hud)
        {
            RectTransform ghRoot = hud.m_gpRoot;
            if (ghRoot == null || ghRoot.parent == null) return false;

            var go = new GameObject("QUAVETO_AbilityBar", typeof(RectTransform));
            _panel = go.transform as RectTransform;
            _panel.SetParent(ghRoot.parent, false);
            _panel.anchorMin = new Vector2(0.5f, 0f);
            _panel.anchorMax = new Vector2(0.5f, 0f);
            _panel.pivot = new Vector2(0.5f, 0f);
            _panel.sizeDelta = new Vector2(304f, 64f);
            Place();
            // The rim sprite is loaded once and kept across rebuilds. If it fails to load, the
            // slots get no rim.
            if (_rim == null) _rim = Abilities.LoadIcon("ability_rim");
            MakeChargeBar(hud, _panel);

            _slots = new Slot[4];
            for (int i = 0; i < _slots.Length; i++)
            {
                var clone = UnityEngine.Object.Instantiate(ghRoot.gameObject, _panel, false);
                clone.name = "QUAVETO_Ability" + (i + 1);
                clone.SetActive(true);
                var rt = clone.transform as RectTransform;
                // Anchored at the panel's bottom-left, so x counts from the left edge and the four
                // slots span the panel's width.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(SlotStep * (i + 0.5f), 0f);
                rt.sizeDelta = new Vector2(64f, 64f);

                var slot = new Slot { Root = clone };

                Transform icon = clone.transform.Find("Icon");
                if (icon != null)
                {
                    // Drop the cloned input handler and button, so the slot is
                    // display only.
                    foreach (Component component in icon.GetComponents<Component>())
                    {
                        // Matched by type name, so the handler is removed without a typed
                        // reference to it. DestroyImmediate takes it off at once instead of at
                        // frame end.
                        if (component != null && component.GetType().Name == "UIInputHandler")
                            UnityEngine.Object.DestroyImmediate(component);
                    }
                    Button button = icon.GetComponent<Button>();
                    if (button != null) UnityEngine.Object.DestroyImmediate(button);
                    slot.Icon = icon.GetComponent<Image>();
                }
                // A clone without an icon image aborts the whole build. Destroying the panel
                // object also removes the clones already parented to it.
                if (slot.Icon == null)
                {
                    UnityEngine.Object.Destroy(go);
                    _panel = null;
                    return false;
                }
                slot.Icon.raycastTarget = false;

                // The vanilla name and time texts become the key label and readout. The selected
                // frame starts hidden and the time bar is always hidden.
                slot.Key = clone.transform.Find("Name")?.GetComponent<TMP_Text>();
                slot.Info = clone.transform.Find("TimeText")?.GetComponent<TMP_Text>();
                slot.Frame = clone.transform.Find("selected")?.gameObject;
                if (slot.Frame != null) slot.Frame.SetActive(false);
                Transform timeBar = clone.transform.Find("TimeBar");
                if (timeBar != null) timeBar.gameObject.SetActive(false);
                // Rich text must be on because every readout uses color tags.
                if (slot.Info != null) slot.Info.richText = true;

                slot.Shade = MakeShade(icon, clone.transform);
                // The rim is placed right after the shade, so it draws over the dark fill.
                if (_rim != null) slot.Rim = MakeRim(icon, clone.transform, slot.Shade.transform.GetSiblingIndex() + 1);
                _slots[i] = slot;
            }
            return true;
        }

        // The charge bar above the slots, in the vanilla adrenaline bar's sprite
        // and colour, with its running number to the right.
        static void MakeChargeBar(Hud hud, RectTransform panel)
        {
            // Borrows the fast adrenaline bar's sprite and colour when present. Otherwise the fill
            // gets no sprite and an orange fallback colour.
            Image source = hud.m_adrenalineBarFast != null && hud.m_adrenalineBarFast.m_bar != null
                ? hud.m_adrenalineBarFast.m_bar.GetComponent<Image>() : null;

            var root = new GameObject("QUAVETO_AbilityCharge", typeof(RectTransform));
            _chargeRoot = root;
            // A new charge root starts visible, so the mode is reset to match. A later switch to
            // mount mode then actually hides it.
            _mountMode = false;
            var rt = root.transform as RectTransform;
            rt.SetParent(panel, false);
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, ChargeY);
            rt.sizeDelta = new Vector2(ChargeWidth, ChargeHeight);

            // The backing is added first and the fill second, so the fill draws over the dark
            // backing.
            Image backing = Stretch(new GameObject("bkg", typeof(RectTransform), typeof(Image)), rt).GetComponent<Image>();
            backing.color = new Color(0f, 0f, 0f, 0.55f);
            backing.raycastTarget = false;

            _chargeFill = Stretch(new GameObject("fill", typeof(RectTransform), typeof(Image)), rt).GetComponent<Image>();
            _chargeFill.sprite = source != null ? source.sprite : null;
            _chargeFill.color = source != null ? source.color : new Color(1f, 0.62f, 0.2f, 1f);
            _chargeFill.type = Image.Type.Filled;
            _chargeFill.fillMethod = Image.FillMethod.Horizontal;
            _chargeFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _chargeFill.fillAmount = 0f;
            _chargeFill.raycastTarget = false;

            // The font and material come from the guardian power name text, so the number matches
            // the HUD type.
            TMP_Text proto = hud.m_gpName;
            var textGo = new GameObject("value", typeof(RectTransform), typeof(TextMeshProUGUI));
            var textRt = textGo.transform as RectTransform;
            textRt.SetParent(rt, false);
            // Anchored to the bar's right edge with a left pivot, so the number starts 6 units to
            // the right of the bar.
            textRt.anchorMin = new Vector2(1f, 0.5f);
            textRt.anchorMax = new Vector2(1f, 0.5f);
            textRt.pivot = new Vector2(0f, 0.5f);
            textRt.anchoredPosition = new Vector2(6f, 0f);
            textRt.sizeDelta = new Vector2(40f, 18f);
            _chargeText = textGo.GetComponent<TextMeshProUGUI>();
            // Reset so the new text is written on the next refresh.
            _shownCharge = int.MinValue;
            if (proto != null)
            {
                _chargeText.font = proto.font;
                _chargeText.fontSharedMaterial = proto.fontSharedMaterial;
            }
            _chargeText.fontSize = 14f;
            _chargeText.alignment = TextAlignmentOptions.Left;
            _chargeText.color = _chargeFill.color;
            _chargeText.raycastTarget = false;
        }

        /// <summary>
        /// Parents the object to fill its parent exactly, using full anchors and zero offsets, and
        /// returns it for chaining.
        /// </summary>
        static GameObject Stretch(GameObject go, RectTransform parent)
        {
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return go;
        }

        /// <summary>
        /// Copies the icon's rect, so the rim lies exactly over the icon, and inserts it at the
        /// given sibling position.
        /// </summary>
        static Image MakeRim(Transform icon, Transform parent, int sibling)
        {
            var go = new GameObject("TierRim", typeof(RectTransform), typeof(Image));
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.SetSiblingIndex(sibling);
            var iconRt = (RectTransform)icon;
            rt.anchorMin = iconRt.anchorMin;
            rt.anchorMax = iconRt.anchorMax;
            rt.pivot = iconRt.pivot;
            rt.anchoredPosition = iconRt.anchoredPosition;
            rt.sizeDelta = iconRt.sizeDelta;
            Image image = go.GetComponent<Image>();
            image.sprite = _rim;
            image.raycastTarget = false;
            return image;
        }

        // A radial dark fill over the icon for the cooldown.
        static Image MakeShade(Transform icon, Transform parent)
        {
            var go = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            // Inserted just after the icon, so the shade draws over it.
            rt.SetSiblingIndex(icon.GetSiblingIndex() + 1);
            var iconRt = (RectTransform)icon;
            rt.anchorMin = iconRt.anchorMin;
            rt.anchorMax = iconRt.anchorMax;
            rt.pivot = iconRt.pivot;
            rt.anchoredPosition = iconRt.anchoredPosition;
            rt.sizeDelta = iconRt.sizeDelta;
            Image image = go.GetComponent<Image>();
            image.type = Image.Type.Filled;
            // Fills radially from the top, counter-clockwise. Refresh sets fillAmount to the
            // cooldown fraction left, so the dark area shrinks toward zero as the cooldown ends.
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Top;
            image.fillClockwise = false;
            image.fillAmount = 0f;
            image.color = new Color(0f, 0f, 0f, 0.65f);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// A postfix, so the vanilla guardian power update runs first. Refresh then receives the
        /// same Hud and player.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
        static class HudPatch
        {
            static void Postfix(Hud __instance, Player player)
            {
                // Any exception is caught and kept from propagating out of the Hud update. Only
                // the first one is logged.
                try { Refresh(__instance, player); }
                catch (Exception e)
                {
                    if (!_warned) { _warned = true; Shared.Log.LogWarning("QUAVETO: ability HUD failed: " + e); }
                }
            }
        }
    }
}
