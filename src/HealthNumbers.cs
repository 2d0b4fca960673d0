using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO;

// Local-only health readouts on the vanilla hud: a flat {current} / {max} over a creature's health bar.
// * one TMP readout per hud, added as the last sibling so it is drawn over the bar;
// * keyed off the hud itself, so each hud reads the character it was built for;
// * client-only: Character.GetHealth/GetMaxHealth are read as this client sees them.
//
// Off by default: it changes what the player's own hud shows.
internal static class HealthNumbers
{
    const string TextName = "quaveto_health_numbers";

    static ConfigEntry<bool> _bosses, _creatures;
    static ConfigEntry<int> _creatureBarWidth;

    // Bosses and other creatures have separate entries; both default off.
    internal static void Bind(ConfigFile config)
    {
        _bosses = ConfigCategories.BindConfig(config, "Bosses", "HealthNumbers", false,
                "EN: Test feature. Shows the boss health as numbers over its health bar, e.g. 1700 / 1700; they drop as the boss takes damage. Only changes what this player sees. " +
                "RU: Тестовая механика. Показывает здоровье босса цифрами поверх его полоски, например 1700 / 1700; при уроне числа уменьшаются. Меняет только то, что видит этот игрок.",
                false, order: 4);
        _creatures = ConfigCategories.BindConfig(config, "Hud", "CreatureHealthNumbers", false,
                "EN: Test feature. Shows the health of creatures (not bosses), tamed ones included, as numbers inside their health bar, e.g. 85 / 120; the bar grows a bit taller to fit them. Only changes what this player sees. " +
                "RU: Тестовая механика. Показывает здоровье мобов (не боссов), включая прирученных, цифрами внутри их полоски, например 85 / 120; полоска для этого чуть выше. Меняет только то, что видит этот игрок.",
                false, order: 1);
        _creatureBarWidth = ConfigCategories.BindConfig(config, "Hud", "CreatureBarWidth", 130,
                "EN: Width of the creature health bar in percent of vanilla while CreatureHealthNumbers is on. 100 = vanilla. " +
                "RU: Ширина полоски здоровья мобов в процентах от ванильной, пока включён CreatureHealthNumbers. 100 = как в ванили.",
                false, 2, new AcceptableValueRange<int>(100, 250));
    }

    // Percent of vanilla, clamped the way the slider promises - an out-of-range config file must not
    // stretch the bar offscreen.
    static float CreatureBarWidth()
    {
        // This also covers the case before Bind has run, where the null entry falls back to 130,
        // which is 1.3.
        return Mathf.Clamp(_creatureBarWidth?.Value ?? 130, 100, 250) / 100f;
    }

    // EnemyHud's HudData is a private nested class, so its fields come through reflection.
    static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
    static readonly Type HudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
    static readonly AccessTools.FieldRef<object, Character> CharacterRef = HudRef<Character>("m_character");
    static readonly AccessTools.FieldRef<object, GameObject> GuiRef = HudRef<GameObject>("m_gui");
    static readonly AccessTools.FieldRef<object, TextMeshProUGUI> NameRef = HudRef<TextMeshProUGUI>("m_name");

    // A hud whose own health text is set already shows the figures, so it gets no second readout.
    static readonly AccessTools.FieldRef<object, TextMeshProUGUI> VanillaTextRef = HudRef<TextMeshProUGUI>("m_healthText");

    // When this readout can't be wired up (a future rename, a stripped build) the feature quietly does nothing -
    // the vanilla hud is in no way worse off.
    static AccessTools.FieldRef<object, T> HudRef<T>(string name)
    {
        try
        {
            // When the nested type is absent, every FieldRef is null. Callers check for null
            // before use.
            return HudDataType == null ? null : AccessTools.FieldRefAccess<T>(HudDataType, name);
        }
        catch (Exception e)
        {
            Shared.Log.LogWarning("QUAVETO: cannot bind EnemyHud.HudData." + name + ": " + e.Message);
            return null;
        }
    }

    // Builds the readout in the name's font. Bosses get it stretched over their health frame; other creatures
    // get it beside the bar, with the bar grown to fit the figures and the readout laid out over the grown bar.
    static TextMeshProUGUI Create(RectTransform health, TextMeshProUGUI name, bool boss)
    {
        GameObject go = new GameObject(TextName, typeof(RectTransform));
        RectTransform t = (RectTransform)go.transform;
        // A creature bar is scaled by BarGrowth, so its readout sits beside it under the parent,
        // where the text is not stretched with the bar. Boss bars are never scaled.
        t.SetParent(boss ? health : health.parent, false);
        // Drawn over the host's other children.
        t.SetAsLastSibling();

        TextMeshProUGUI text = Shared.AddText(go, name != null ? name.font : null,
                name != null ? name.fontSharedMaterial : null);

        if (boss)
        {
            t.anchorMin = Vector2.zero;
            t.anchorMax = Vector2.one;
            t.offsetMin = Vector2.zero;
            t.offsetMax = Vector2.zero;
            // The text is at least 14, and otherwise 1.3 times the frame height. For example, a
            // 20-high frame gives 26.
            text.fontSize = Mathf.Max(14f, health.rect.height * 1.3f);
        }
        else
        {
            // A step smaller than the name, or 12 when there is no name to go by.
            text.fontSize = name != null ? name.fontSize * 0.75f : 12f;
            // The bar is grown first, then the readout is laid out off the bar's rect.
            BarGrowth growth = go.AddComponent<BarGrowth>();
            // The target height is 1.15 times the font size, leaving room around the figures.
            growth.Grow(health, text.fontSize * 1.15f, CreatureBarWidth());
            Rect hr = health.rect;
            // The health frame's own layout - anchors, pivot and position - enlarged by the growth factors.
            t.anchorMin = health.anchorMin;
            t.anchorMax = health.anchorMax;
            t.pivot = health.pivot;
            t.anchoredPosition = health.anchoredPosition;
            // This grows the frame's size by the growth factors. For example, a 100-wide bar at
            // width factor 1.3 adds 30.
            t.sizeDelta = health.sizeDelta + new Vector2(hr.width * (growth.Width - 1f),
                    hr.height * (growth.Height - 1f));
        }

        text.margin = Vector4.zero;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        text.color = Color.white;
        return text;
    }

    // Once per frame, right after vanilla updates the huds. Players and huds that already carry vanilla's own
    // health text are skipped; bosses and other creatures follow their own entries.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class UpdateHudsPatch
    {
        static void Postfix(EnemyHud __instance)
        {
            bool showBosses = _bosses != null && _bosses.Value;
            bool showCreatures = _creatures != null && _creatures.Value;
            float creatureBarWidth = CreatureBarWidth();
            // Any failed reflection binding ends the pass, leaving vanilla huds untouched.
            if (!(HudsField?.GetValue(__instance) is IDictionary hudData) || CharacterRef == null || GuiRef == null)
                return;

            foreach (object hud in hudData.Values)
            {
                Character c = CharacterRef(hud);
                GameObject gui = GuiRef(hud);
                if (c == null || gui == null || c.IsPlayer())
                    continue;
                // Without the health-text binding, no hud is treated as showing vanilla figures.
                if (VanillaTextRef != null && VanillaTextRef(hud) != null)
                    continue;

                HudNumbers numbers = gui.GetComponent<HudNumbers>();
                // The "Health" child is the readout's host.
                if (numbers == null)
                {
                    numbers = gui.AddComponent<HudNumbers>();
                    // The lookup runs only when the component is first added. If there is no
                    // "Health" child, the hud is skipped on every frame after.
                    numbers.Health = gui.transform.Find("Health");
                }
                if (numbers.Health == null)
                    continue;

                bool boss = c.IsBoss();
                if (!(boss ? showBosses : showCreatures)
                        || (numbers.Growth != null &&
                        !Mathf.Approximately(numbers.Growth.Width, creatureBarWidth)))
                {
                    // A toggled-off readout comes off entirely, and a width change rebuilds it - the bar's
                    // growth is undone either way.
                    if (numbers.Text != null)
                    {
                        numbers.Growth?.Revert();
                        // Destroy only takes effect at the end of the frame, so the old object
                        // stays under the host until then. Renaming it keeps it apart from a fresh
                        // readout built under TextName in the same frame.
                        numbers.Text.gameObject.name = TextName + "_old";
                        UnityEngine.Object.Destroy(numbers.Text.gameObject);
                    }
                    numbers.Text = null;
                    numbers.Growth = null;
                    // The int.MinValue sentinel never equals a real reading, because hp is clamped
                    // to zero or above. So a rebuilt readout is always written on its first frame
                    // back.
                    numbers.Hp = int.MinValue;
                    continue;
                }

                if (numbers.Text == null)
                {
                    numbers.Text = Create((RectTransform)numbers.Health, NameRef != null ? NameRef(hud) : null, boss);
                    numbers.Growth = numbers.Text != null ? numbers.Text.GetComponent<BarGrowth>() : null;
                    numbers.Hp = int.MinValue;
                    if (numbers.Text == null)
                        continue;
                }
                // Vanilla can deactivate the hud's children, so the readout is switched back on
                // when it has been turned off.
                if (!numbers.Text.gameObject.activeSelf)
                    numbers.Text.gameObject.SetActive(true);

                // Only on change: writing the string every frame would dirty the mesh for nothing.
                int hp = Mathf.CeilToInt(Mathf.Max(0f, c.GetHealth()));
                int maxHp = Mathf.CeilToInt(c.GetMaxHealth());
                if (hp == numbers.Hp && maxHp == numbers.Max)
                    continue;
                numbers.Hp = hp;
                numbers.Max = maxHp;
                numbers.Text.text = hp + " / " + maxHp;
            }
        }
    }

    // Scales a creature's health bar to the given width factor and to at least the given height, and lifts
    // the siblings above it by what it grew; Revert undoes both.
    sealed class BarGrowth : MonoBehaviour
    {
        /// <summary>
        /// This stays 1 until Grow runs. Once set, it is what the postfix compares against the
        /// configured width.
        /// </summary>
        internal float Width { get; private set; } = 1f;
        internal float Height { get; private set; } = 1f;

        readonly List<RectTransform> _lifted = new List<RectTransform>();

        RectTransform _health;
        Vector3 _originalScale;
        float _lift;

        internal void Grow(RectTransform health, float height, float width)
        {
            Width = width;
            float barHeight = health.rect.height;
            // With a zero or negative rect there is nothing to scale. Width is still recorded so
            // the width check in the postfix sees a match and does not rebuild every frame.
            // _health stays null, so Revert is a no-op.
            if (barHeight <= 0f)
                return;
            _health = health;
            _originalScale = health.localScale;
            // This is a factor of the bar's own height and is never below 1. For example, a 5-high
            // bar asked for 15 gets Height 3 and a lift of 10. A bar already taller than asked
            // stays unscaled.
            Height = Mathf.Max(1f, height / barHeight);
            _lift = barHeight * (Height - 1f);
            health.localScale = new Vector3(_originalScale.x * Width, _originalScale.y * Height, _originalScale.z);
            // Scaling happens about the pivot, so the bar also grows downward by pivot.y * lift.
            // This shift puts its bottom edge back where it was. For example, with pivot.y 0.5 and
            // a lift of 10, the bar moves up by 5.
            health.anchoredPosition += new Vector2(0f, health.pivot.y * _lift);

            // Only what sits above the bar in the same frame follows it up, so the rest of the hud does not move.
            float top = health.localPosition.y;
            foreach (Transform sibling in health.parent)
            {
                // The readout itself is a sibling of the bar and must not be lifted with the rest.
                if (sibling == health || sibling == transform)
                    continue;
                if (!(sibling is RectTransform rt) || sibling.localPosition.y <= top)
                    continue;
                rt.anchoredPosition += new Vector2(0f, _lift);
                _lifted.Add(rt);
            }
        }

        internal void Revert()
        {
            if (_health == null)
                return;
            _health.localScale = _originalScale;
            _health.anchoredPosition -= new Vector2(0f, _health.pivot.y * _lift);
            foreach (RectTransform rt in _lifted)
            {
                // A lifted sibling may have been destroyed since Grow.
                if (rt != null)
                    rt.anchoredPosition -= new Vector2(0f, _lift);
            }
            // Clearing the bar makes a second Revert do nothing instead of undoing the shift
            // twice.
            _health = null;
        }
    }

    // The hud's readout state, kept on the gui object itself.
    sealed class HudNumbers : MonoBehaviour
    {
        internal Transform Health;
        internal TextMeshProUGUI Text;
        internal BarGrowth Growth;
        /// <summary>
        /// Both start at the sentinel so the first reading always differs.
        /// </summary>
        internal int Hp = int.MinValue;
        internal int Max = int.MinValue;
    }
}
