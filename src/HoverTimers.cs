using System;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
  // The few things that go on without anyone watching and finish mid-trip - a crop, the fermenter, the food on the
  // stations, the beehive, picked berries and mushrooms growing back, a pet being tamed - each told when you come back
  // to look at them. None of the timers is synced: every one is a ZNet clock the client already computes for its own
  // display, so only what this player sees changes. RU: Несколько вещей, которые идут без присмотра и заканчиваются,
  // пока игрок в пути, - посев, ферментер, готовящаяся еда, улей, отрастание сорванных ягод и грибов, приручаемый
  // зверь, - показываются, когда игрок снова на них смотрит. Ни один таймер не синхронизируется: каждый - часы ZNet,
  // которые клиент уже считает для своего отображения, так что меняется только то, что видит этот игрок.
  internal static class HoverTimers
  {
    private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantView = Shared.FieldRef<Plant, ZNetView>("m_nview");
    private static readonly Func<Plant, float> GrowTime = Shared.BindMethod<Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));
    private static readonly Func<Plant, double> SincePlanted = Shared.BindMethod<Func<Plant, double>>(AccessTools.Method(typeof(Plant), "TimeSincePlanted"));
    private static readonly Func<Fermenter, int> FermenterContent = Shared.BindMethod<Func<Fermenter, int>>(AccessTools.Method(typeof(Fermenter), "GetContent"));
    private static readonly Func<Fermenter, double> FermentingFor = Shared.BindMethod<Func<Fermenter, double>>(AccessTools.Method(typeof(Fermenter), "GetFermentationTime"));
    private static readonly string[] SlotKeys = { "slot0", "slot1", "slot2", "slot3", "slot4", "slot5", "slot6", "slot7" };
    private static readonly StringBuilder Text = new StringBuilder();

    private static bool _replaced;
    private static ConfigEntry<bool> _plants;
    private static ConfigEntry<bool> _fermenter;
    private static ConfigEntry<bool> _cooking;
    private static ConfigEntry<bool> _beehive;
    private static ConfigEntry<bool> _pickables;
    private static ConfigEntry<bool> _taming;

    internal static void Bind(ConfigFile config)
    {
      // When the named mod is present all timers here stay off, so its hover text is not doubled.
      _replaced = Shared.Replaced("com.example.qolmod", "hover timers");
      _plants = Bind(config, "Plants", 1, "growing crops and saplings", "растущие посевы и саженцы");
      _fermenter = Bind(config, "Fermenter", 2, "the fermenter", "ферментер");
      _cooking = Bind(config, "Cooking", 3, "food on cooking stations and in ovens", "еду на стойках для готовки и в печах");
      _beehive = Bind(config, "Beehive", 4, "the next honey of a beehive", "следующий мёд в улье");
      _pickables = Bind(config, "PickableRespawn", 5, "picked berries, mushrooms and plants growing back", "отрастание сорванных ягод, грибов и растений");
      _taming = Bind(config, "Taming", 6, "animals being tamed", "приручаемых животных");
    }

    private static ConfigEntry<bool> Bind(ConfigFile config, string key, int order, string english, string russian)
    {
      return ConfigCategories.BindConfig(config, "HoverTimers", key, true,
        "EN: Shows the time left for " + english + " when you look at it. Your own setting. RU: Показывает оставшееся время (" + russian + ") при наведении. Личная настройка.",
        order: order);
    }

    private static bool On(ConfigEntry<bool> entry)
    {
      return !_replaced && entry != null && entry.Value;
    }

    // Seconds as 1h 05m, 3m 07s or 12s.
    internal static string Format(double seconds)
    {
      // Seconds round up, so 0.2 s shows as 1s; negative input shows 0s. 3725 s shows as 1h 02m
      // 05s trimmed to 1h 02m.
      int total = Mathf.CeilToInt((float)Math.Max(0d, seconds));
      int hours = total / 3600;
      int minutes = (total % 3600) / 60;
      int secs = total % 60;
      bool ru = Shared.IsRussian();
      string h = ru ? "ч" : "h";
      string m = ru ? "м" : "m";
      string s = ru ? "с" : "s";
      if (hours > 0)
      {
        return hours + h + " " + minutes.ToString("00") + m;
      }
      return minutes > 0
        ? minutes + m + " " + secs.ToString("00") + s
        : secs + s;
    }

    private static string Line(string english, string russian, double seconds)
    {
      return "\n<color=yellow>" + (Shared.IsRussian() ? russian : english) + " " + Format(seconds) + "</color>";
    }

    // Seconds until a picked pickable grows back, counted from the picked time its ZDO keeps; -1 when it is not
    // picked or never grows back.
    internal static double RespawnLeft(Pickable pickable)
    {
      ZNetView view = pickable.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || pickable.m_respawnTimeMinutes <= 0f)
      {
        return -1; // unsynced, or never grows back
      }
      ZDO zdo = view.GetZDO();
      // The picked time is kept as DateTime ticks and compared with the network time, not local
      // time.
      long stamp = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
      if (!zdo.GetBool(ZDOVars.s_picked, false) || stamp <= 1L)
      {
        return -1; // not picked, or no picked time kept
      }
      double since = (ZNet.instance.GetTime() - new DateTime(stamp)).TotalSeconds;
      double left = pickable.m_respawnTimeMinutes * 60d - since;
      // Returns -1 once the time has passed, so callers only need to check for a positive value.
      return left > 0d ? left : -1;
    }

    internal static string RespawnText(Pickable pickable, double left)
    {
      return Localization.instance.Localize(pickable.GetHoverName()) + Line("Grows back in", "Отрастёт через", left);
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    private static class PlantPatch
    {
      private static void Postfix(Plant __instance, ref string __result)
      {
        if (!On(_plants) || string.IsNullOrEmpty(__result) || __instance.GetStatus() != Plant.Status.Healthy
          || GrowTime == null || SincePlanted == null || PlantView == null)
        {
          return;
        }
        ZNetView view = PlantView(__instance);
        if (view == null || !view.IsValid())
        {
          return; // TimeSincePlanted reads the ZDO
        }
        // Only healthy plants reach this point, so the time shown is not for a plant that cannot
        // grow.
        double left = GrowTime(__instance) - SincePlanted(__instance);
        if (left > 0)
        {
          __result += Line("Grown in", "Вырастет через", left);
        }
      }
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    private static class FermenterPatch
    {
      private static void Postfix(Fermenter __instance, ref string __result)
      {
        if (!On(_fermenter) || FermenterContent == null || FermentingFor == null)
        {
          return;
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || FermenterContent(__instance) == 0)
        {
          return; // empty keeps the vanilla "Empty" line
        }
        double fermenting = FermentingFor(__instance);
        double left = __instance.m_fermentationDuration - fermenting;
        // A negative fermenting time is treated as not started and shows nothing.
        if (fermenting >= 0 && left > 0)
        {
          __result += Line("Ready in", "Готово через", left);
        }
      }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
    private static class CookingPatch
    {
      private static void Postfix(CookingStation __instance, ref string __result)
      {
        if (!On(_cooking) || __instance.m_slots == null || __instance.m_conversion == null)
        {
          return;
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
          return;
        }
        ZDO zdo = view.GetZDO();
        Text.Clear();
        // Only the slots that have keys listed above are read; a station with more slots shows the
        // first eight.
        for (int i = 0; i < __instance.m_slots.Length && i < SlotKeys.Length; ++i)
        {
          string raw = zdo.GetString(SlotKeys[i], "");
          if (string.IsNullOrEmpty(raw))
          {
            continue;
          }
          foreach (CookingStation.ItemConversion conversion in __instance.m_conversion)
          {
            if (conversion?.m_from == null || conversion.m_from.gameObject.name != raw)
            {
              continue;
            }
            // The slot's cooked time is kept under the same key as its item.
            float cooking = conversion.m_cookTime - zdo.GetFloat(SlotKeys[i], 0f);
            if (cooking <= 0)
            {
              break; // already done: the vanilla status line covers it
            }
            Text.Append("\n<color=yellow>").Append(Localization.instance.Localize(conversion.m_from.m_itemData.m_shared.m_name))
              .Append(": ").Append(Format(cooking)).Append("</color>");
            break;
          }
        }
        if (Text.Length > 0)
        {
          __result += Text.ToString();
        }
      }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    private static class BeehivePatch
    {
      private static void Postfix(Beehive __instance, ref string __result)
      {
        if (!On(_beehive) || BulkActions.HoneyLevel(__instance) >= __instance.m_maxHoney)
        {
          return; // full: the vanilla line already says honey is available
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
          return;
        }
        // The product value counts seconds toward the next unit, so the remainder is the seconds
        // per unit minus it.
        float left = __instance.m_secPerUnit - view.GetZDO().GetFloat(ZDOVars.s_product, 0f);
        if (left > 0)
        {
          __result += Line("Next honey in", "Мёд через", left);
        }
      }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static class PickablePatch
    {
      /// <summary>
      /// Runs before normal-priority postfixes so the text set here is in place for them.
      /// </summary>
      [HarmonyPriority(600)]
      private static void Postfix(Pickable __instance, ref string __result)
      {
        // Picked pickables usually have empty hover text, which is the only case filled in here.
        if (!On(_pickables) || !string.IsNullOrEmpty(__result))
        {
          return; // a pickable that still has its own text keeps it
        }
        double left = RespawnLeft(__instance);
        if (left > 0)
        {
          __result = RespawnText(__instance, left);
        }
      }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class TamingPatch
    {
      private static void Postfix(Tameable __instance, ref string __result)
      {
        if (!On(_taming) || __instance.IsTamed() || __instance.m_tamingTime <= 0)
        {
          return; // already tamed, or no taming time
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
          return;
        }
        float left = view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime);
        // A time left equal to the full taming time means taming has not begun, so nothing is
        // shown.
        if (left > 0 && left < __instance.m_tamingTime)
        {
          __result += Line("Tamed in", "Приручится через", left);
        }
      }
    }
  }
}
