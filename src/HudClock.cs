using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
  // A clock under the minimap's small biome name shows the time of day (dawn 06:00, dusk 18:00) as HH:MM and the
  // day, and changes only this player's screen.
  // RU: Часы под маленьким названием региона на мини-карте показывают время суток (рассвет 06:00, закат 18:00)
  // как ЧЧ:мм и день, и меняют только этот экран.
  internal static class HudClock
  {
    private static ConfigEntry<bool> _enabled;
    private static TMPro.TMP_Text _text;
    private static int _shownMinute = -1;
    private static int _shownDay = -1;

    internal static void Bind(ConfigFile config)
    {
      _enabled = ConfigCategories.BindConfig(config, "Hud", "Clock", true,
        "EN: When true, a clock under the minimap shows the time of day and the day, as 14:35 / Day 12 (24 hours; "
        + "dawn 06:00, dusk 18:00). Only changes what this player sees. RU: Если true, под мини-картой часы показывают время "
        + "суток и день: 14:35 / День 12 (24 часа; рассвет 06:00, закат 18:00). Меняет только то, что видит этот игрок.",
        order: 5);
      // Resetting the shown minute forces the text to be rewritten on the next update.
      _enabled.SettingChanged += (_, __) => _shownMinute = -1;
    }

    // Everything is checked from Update. The clock is a clone of the biome name's own TMP_Text, placed beside it
    // just below.
    private static void Refresh(Minimap map)
    {
      bool wanted = _enabled != null && _enabled.Value
        && Player.m_localPlayer != null && EnvMan.instance != null && ZNet.instance != null
        && map.m_biomeNameSmall != null;

      // The clock is built lazily and only once wanted, since the biome label may not exist
      // earlier.
      if (_text == null)
      {
        if (!wanted)
        {
          return;
        }
        _text = Create(map.m_biomeNameSmall);
        _shownMinute = -1;
      }

      if (_text.gameObject.activeSelf != wanted)
      {
        _text.gameObject.SetActive(wanted);
      }
      if (!wanted)
      {
        return;
      }

      // The day fraction times 1440 gives minutes; 0.5 gives 720, shown as 12:00. Clamped so a
      // fraction of 1 stays 23:59.
      int minute = Mathf.Clamp(Mathf.FloorToInt(Plugin.GetTrueDisplayFraction(null) * 1440f), 0, 1439);
      int day = EnvMan.instance.GetDay();
      // The text is set only when the minute or day changes, avoiding a TextMeshPro rebuild every
      // frame.
      if (minute != _shownMinute || day != _shownDay)
      {
        _shownMinute = minute;
        _shownDay = day;
        _text.text = (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00") + " / "
          + (Shared.IsRussian() ? "День " : "Day ") + day;
      }
    }

    private static TMPro.TMP_Text Create(TMPro.TMP_Text biome)
    {
      GameObject clock = UnityEngine.Object.Instantiate(biome.gameObject, biome.transform.parent, false);
      clock.name = "QUAVETO_Clock";
      TMPro.TMP_Text text = clock.GetComponent<TMPro.TMP_Text>();
      RectTransform source = (RectTransform)biome.transform;
      RectTransform target = (RectTransform)clock.transform;
      // Moves down by at least one line at 1.2 times the font size, even when the label's rect is
      // shorter.
      float step = Mathf.Max(source.rect.height, biome.fontSize * 1.2f);
      target.anchoredPosition = source.anchoredPosition - new Vector2(0f, step);
      // The clone starts blank so the biome name is never shown twice.
      text.text = "";
      return text;
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class UpdatePatch
    {
      private static void Postfix(Minimap __instance)
      {
        try
        {
          Refresh(__instance);
        }
        catch (Exception)
        {
          // A HUD clock never blocks the map it is written on.
        }
      }
    }
  }
}
