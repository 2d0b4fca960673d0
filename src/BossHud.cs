/*
 * Draws a row of boss ability icons, with cooldown sweeps and timers, above each boss's enemy
 * health bar. A Harmony postfix on EnemyHud.UpdateHuds walks the private hud dictionary through
 * reflection-bound field accessors and attaches a Row component to each boss's GUI object. It
 * builds the row's root and label once, then calls Refresh at most every 0.25 s. Refresh rebuilds
 * the slots only when the set of abilities and values changes, then reads the boss's ZDO to set
 * each slot's fill, text and rim colour. Icons are loaded once per ability and cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static QUAVETO.Shared;

namespace QUAVETO
{
    internal static class BossHud
    {
        const string RootName = "quaveto_boss_spells";
        /// <summary>
        /// Slot is the side length of one square icon and Spacing the gap between icons, both in UI
        /// units; Refresh uses both to centre the row.
        /// </summary>
        const float Slot = 44f;
        const float Spacing = 8f;

        /// <summary>
        /// Idle is the default rim, Ready marks a cooldown that has run out, and Casting marks the
        /// ability stored in the ZDO as being cast; Casting is also the label's text colour.
        /// </summary>
        static readonly Color RimIdle = new Color(0.75f, 0.6f, 0.32f, 1f), RimReady = new Color(0.45f, 0.9f, 0.45f, 1f), RimCasting = new Color(1f, 0.78f, 0.25f, 1f);

        /// <summary>
        /// Any of these bindings can be null when the game type lacks the member; the postfix then
        /// does nothing, except that a missing NameRef only makes the row hang from the GUI object
        /// instead of the name text.
        /// </summary>
        static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        static readonly Type HudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        static readonly AccessTools.FieldRef<object, Character> CharacterRef = HudRef<Character>("m_character");
        static readonly AccessTools.FieldRef<object, GameObject> GuiRef = HudRef<GameObject>("m_gui");
        static readonly AccessTools.FieldRef<object, TextMeshProUGUI> NameRef = HudRef<TextMeshProUGUI>("m_name");
        /// <summary>
        /// Holds whatever LoadIcon returned, null included, so each ability's icon is looked up
        /// only once.
        /// </summary>
        static readonly Dictionary<BossAbility, Sprite> Icons = new Dictionary<BossAbility, Sprite>();

        static AccessTools.FieldRef<object, T> HudRef<T>(string name)
        {
            // Returns null without logging when the inner HudData type was not found, and logs a
            // warning and returns null when binding the field throws.
            try { return HudDataType == null ? null : AccessTools.FieldRefAccess<T>(HudDataType, name); }
            catch (Exception e) { Log.LogWarning("QUAVETO: boss spell icons cannot bind EnemyHud.HudData." + name + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Anchors the root at the top centre of the name text with its pivot at the bottom, so the
        /// 600 by 74 area sits 6 units above the name and grows upward. The label font is 55% of
        /// the name size but at least 13, so a 24 size name gives 13.2 and a 20 size name gives 13.
        /// </summary>
        static void Build(Row row, TextMeshProUGUI name, Transform gui)
        {
            GameObject root = new GameObject(RootName, typeof(RectTransform));
            row.Root = (RectTransform)root.transform;
            row.Root.SetParent(name != null ? name.transform : gui, false);
            row.Root.anchorMin = new Vector2(0.5f, 1f);
            row.Root.anchorMax = new Vector2(0.5f, 1f);
            row.Root.pivot = new Vector2(0.5f, 0f);
            row.Root.anchoredPosition = new Vector2(0f, 6f);
            row.Root.sizeDelta = new Vector2(600f, 74f);
            row.Cast = Text(row.Root, name, Mathf.Max(13f, (name != null ? name.fontSize : 24f) * 0.55f));
            RectTransform label = (RectTransform)row.Cast.transform;
            label.anchorMin = new Vector2(0f, 1f);
            label.anchorMax = new Vector2(1f, 1f);
            label.pivot = new Vector2(0.5f, 0f);
            label.anchoredPosition = new Vector2(0f, 2f);
            label.sizeDelta = new Vector2(0f, 26f);
            row.Cast.color = RimCasting;
        }

        /// <summary>
        /// Copies font and material from like when it is given, otherwise passes nulls to AddText;
        /// raycastTarget is off so the text never catches pointer input.
        /// </summary>
        static TextMeshProUGUI Text(Transform parent, TextMeshProUGUI like, float size)
        {
            GameObject go = new GameObject("text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = AddText(go, like != null ? like.font : null, like != null ? like.fontSharedMaterial : null);
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.raycastTarget = false;
            tmp.richText = true;
            return tmp;
        }

        /// <summary>
        /// Abilities without a case of their own, DoubleCast among them, get the boss_double icon.
        /// </summary>
        static Sprite IconOf(BossAbility ability)
        {
            Sprite sprite;
            if (Icons.TryGetValue(ability, out sprite)) { return sprite; }
            string icon;
            switch (ability)
            {
                case BossAbility.PoisonCocoon: icon = "boss_cocoon"; break;
                case BossAbility.Fireball: icon = "boss_fireball"; break;
                case BossAbility.Lightning: icon = "boss_lightning"; break;
                case BossAbility.GravityField: icon = "boss_gravity"; break;
                default: icon = "boss_double"; break;
            }
            sprite = Abilities.LoadIcon(icon);
            Icons[ability] = sprite;
            return sprite;
        }

        static void Refresh(Row row, BossCaster caster, Character boss)
        {
            // The layout string is a signature of the abilities to show; for example Fireball with
            // a value of 12 adds its enum number, a colon, 12 and a comma. Aspect and zero values
            // are left out here and in the rebuild loop alike, so the slots follow the signature
            // order.
            List<BossAbilities.Entry> list = caster.List();
            string layout = string.Empty;
            foreach (BossAbilities.Entry e in list)
            {
                if (e.Ability != BossAbility.Aspect && e.Value > 0f) { layout += (int)e.Ability + ":" + e.Value + ","; }
            }
            if (layout != row.Layout)
            {
                row.Layout = layout;
                // Destroying the rim also removes the icon, sweep and timer, since they are its
                // children.
                foreach (SlotView old in row.Slots) { if (old.Rim != null) { UnityEngine.Object.Destroy(old.Rim.gameObject); } }
                row.Slots.Clear();
                TextMeshProUGUI like = row.Cast;
                foreach (BossAbilities.Entry e in list)
                {
                    if (e.Ability != BossAbility.Aspect && e.Value > 0f) { row.Slots.Add(MakeSlot(row.Root, like, e.Ability, e.Value)); }
                }
                // For three slots the width is 3 × 44 + 2 × 8 = 148, which puts the centres at
                // −52, 0 and 52; a y of Slot/2 sets each slot's bottom edge on the root's bottom.
                float width = row.Slots.Count * Slot + Math.Max(0, row.Slots.Count - 1) * Spacing;
                for (int i = 0; i < row.Slots.Count; i++)
                {
                    ((RectTransform)row.Slots[i].Rim.transform).anchoredPosition = new Vector2(-width / 2f + Slot / 2f + i * (Slot + Spacing), Slot / 2f);
                }
            }

            ZNetView nview = boss.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Without a valid ZDO the slots keep whatever state they were last drawn with.
            if (zdo == null) { return; }
            long now = BossCaster.Now();
            // The fight counts as open while the quaveto_bfight time is at most 30000 ms old;
            // outside it, timed slots show their full cooldown.
            bool open = now - zdo.GetLong("quaveto_bfight", 0L) <= 30000L;
            // An unset key reads as 0, which is then compared to each slot's ability.
            BossAbility casting = (BossAbility)zdo.GetInt("quaveto_bcast", 0);
            foreach (SlotView slot in row.Slots)
            {
                if (slot.Ability == BossAbility.GravityField)
                {
                    float gravity = zdo.GetFloat("quaveto_bgrav", 0f);
                    slot.Sweep.fillAmount = 0f;
                    // The gravity slot has no sweep; 37.8 shows as "37%", and 0 with a stored
                    // value of 25 shows as "-25%".
                    slot.Timer.text = gravity > 0f ? Mathf.FloorToInt(gravity) + "%" : "-" + Mathf.RoundToInt(slot.Cooldown) + "%";
                    slot.Rim.color = casting == slot.Ability ? RimCasting : RimIdle;
                }
                else
                {
                    // The cooldown key is the ZDO long "quaveto_bcd" plus the ability number, read as
                    // an end time in ms. For example, an end time 4500 ms after now gives 4.5 s
                    // left, and an end time already past clamps to 0.
                    float left = open ? Mathf.Max(0f, (zdo.GetLong("quaveto_bcd" + (int)slot.Ability, 0L) - now) / 1000f) : slot.Cooldown;
                    // For example, 4.5 s left of a 12 s cooldown fills 0.375 of the dial; a zero
                    // cooldown leaves it empty.
                    slot.Sweep.fillAmount = slot.Cooldown > 0f ? Mathf.Clamp01(left / slot.Cooldown) : 0f;
                    slot.Timer.text = left > 0.05f ? Clock(left) : string.Empty;
                    // Casting outranks ready, and ready outranks idle; under 0.05 s left counts as
                    // ready and also hides the timer.
                    slot.Rim.color = casting == slot.Ability ? RimCasting : left <= 0.05f ? RimReady : RimIdle;
                }
            }
        }

        /// <summary>
        /// Holds one icon's UI parts together with the ability and value it was built from.
        /// </summary>
        sealed class SlotView
        {
            internal BossAbility Ability;
            internal float Cooldown;
            internal Image Rim;
            internal Image Sweep;
            internal TextMeshProUGUI Timer;
        }

        /// <summary>
        /// Later siblings draw on top: the rim image acts as a coloured border, then the icon, then
        /// the same sprite as a dark translucent radial sweep starting at the top, then the timer
        /// text. The timer font size is 0.42 × 44 = 18.48. The icon turns dark grey when there is
        /// no sprite.
        /// </summary>
        static SlotView MakeSlot(RectTransform root, TextMeshProUGUI like, BossAbility ability, float cooldown)
        {
            GameObject go = new GameObject("slot_" + ability, typeof(RectTransform));
            RectTransform rim = (RectTransform)go.transform;
            rim.SetParent(root, false);
            rim.anchorMin = new Vector2(0.5f, 0f);
            rim.anchorMax = new Vector2(0.5f, 0f);
            rim.pivot = new Vector2(0.5f, 0.5f);
            rim.sizeDelta = new Vector2(Slot, Slot);
            Image imageRim = go.AddComponent<Image>();
            imageRim.color = RimIdle;
            imageRim.raycastTarget = false;

            Sprite sprite = IconOf(ability);
            Image icon = Child(rim, "icon", 3f);
            icon.sprite = sprite;
            icon.color = sprite != null ? Color.white : new Color(0.2f, 0.2f, 0.2f, 1f);
            Image sweep = Child(rim, "sweep", 3f);
            sweep.sprite = sprite;
            sweep.color = new Color(0f, 0f, 0f, 0.65f);
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = (int)Image.Origin360.Top;
            sweep.fillClockwise = false;
            sweep.fillAmount = 0f;

            TextMeshProUGUI timer = Text(rim, like, Slot * 0.42f);
            RectTransform timerRect = (RectTransform)timer.transform;
            timerRect.anchorMin = Vector2.zero;
            timerRect.anchorMax = Vector2.one;
            timerRect.offsetMin = Vector2.zero;
            timerRect.offsetMax = Vector2.zero;
            timer.color = Color.white;
            timer.fontStyle = FontStyles.Bold;
            timer.outlineWidth = 0.25f;
            timer.outlineColor = new Color32(0, 0, 0, 255);
            return new SlotView { Ability = ability, Cooldown = cooldown, Rim = imageRim, Sweep = sweep, Timer = timer };
        }

        /// <summary>
        /// Stretches the image over its parent, pulled in by inset on each side, so a 44 slot with
        /// inset 3 yields a 38 by 38 image.
        /// </summary>
        static Image Child(RectTransform parent, string name, float inset)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Returns the English or Russian name through Levels.L, and the enum name for anything
        /// unlisted.
        /// </summary>
        static string NameOf(BossAbility ability)
        {
            switch (ability)
            {
                case BossAbility.PoisonCocoon: return Levels.L("Poison Cocoon", "Ядовитый кокон");
                case BossAbility.Fireball: return Levels.L("Fireball", "Огненный шар");
                case BossAbility.Lightning: return Levels.L("Lightning", "Удар молний");
                case BossAbility.GravityField: return Levels.L("Gravity", "Гравитация");
                case BossAbility.DoubleCast: return Levels.L("Double Cast", "Двойной каст");
                default: return ability.ToString();
            }
        }

        static string Clock(float seconds)
        {
            // Rounds up, so 4.2 shows "5", 75.1 becomes 76 and shows "1:16", and exactly 60 shows
            // "1:00".
            int rounded = Mathf.CeilToInt(seconds);
            return rounded >= 60 ? rounded / 60 + ":" + (rounded % 60).ToString("00") : rounded.ToString();
        }

        /// <summary>
        /// Lives on the hud's GUI object. Layout is the last slot signature and Next is the
        /// Time.time at which the next refresh is allowed.
        /// </summary>
        sealed class Row : MonoBehaviour
        {
            internal RectTransform Root;
            internal TextMeshProUGUI Cast;
            internal string Layout;
            internal float Next;
            internal readonly List<SlotView> Slots = new List<SlotView>();
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        static class UpdateHudsPatch
        {
            static void Postfix(EnemyHud __instance)
            {
                IDictionary huds = HudsField?.GetValue(__instance) as IDictionary;
                if (huds == null || CharacterRef == null || GuiRef == null) { return; }
                // A missing ShowTimers setting counts as enabled.
                bool show = BossAbilities.Enabled && (BossAbilities.ShowTimers?.Value ?? true);
                foreach (object data in huds.Values)
                {
                    Character character = CharacterRef(data);
                    GameObject gui = GuiRef(data);
                    if (character == null || gui == null || !character.IsBoss()) { continue; }
                    BossCaster caster = character.GetComponent<BossCaster>();
                    Row row = gui.GetComponent<Row>();
                    // The row is hidden rather than destroyed, so it can reappear without being
                    // rebuilt.
                    if (!show || caster == null)
                    {
                        if (row != null && row.Root != null && row.Root.gameObject.activeSelf) { row.Root.gameObject.SetActive(false); }
                        continue;
                    }
                    if (row == null) { row = gui.AddComponent<Row>(); }
                    // Root is also null if the Unity object was destroyed, which makes Build run
                    // again.
                    if (row.Root == null) { Build(row, NameRef != null ? NameRef(data) : null, gui.transform); }
                    if (!row.Root.gameObject.activeSelf) { row.Root.gameObject.SetActive(true); }
                    // Next starts at 0, so a new row refreshes at once and then at most four times
                    // a second.
                    if (Time.time >= row.Next)
                    {
                        row.Next = Time.time + 0.25f;
                        Refresh(row, caster, character);
                    }
                }
            }
        }
    }
}
