using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static QUAVETO.Shared;

namespace QUAVETO;

/// <summary>
/// Haldor's extra inventory rows as one buyable item that repeats up to five times, each time dearer. Vanilla sells two, at 1000 after Moder
/// and again at 2000 after the Queen; with a four-row inventory and the game's nine-row limit that is the whole range anyway. The merged entry
/// takes the first row's price by default: after the Elder that is 1000, then 2000, 4000, 8000, 16000. Buying again later mostly means money.
/// </summary>
internal static class Pockets
{
  private const string RowsKey = "invrows"; // the game's own key, as in the vanilla rows
  private const string BuyKey = "quaveto_pockets";
  private const int VanillaRows = 4;
  private const int GameMaxRows = 9; // 4 base + 5

  private static ConfigEntry<bool> _enabled;
  private static ConfigEntry<int> _maxPurchases;
  private static ConfigEntry<int> _basePrice;
  private static ConfigEntry<float> _priceGrowth;
  private static ConfigEntry<string> _requiredKey;

  private static readonly Dictionary<Trader.TradeItem, Trader.TradeItem> Merged = new();

  internal static void Bind(ConfigFile config)
  {
    _enabled = ConfigCategories.BindConfig<bool>(config, "Pockets", "Enabled", true,
        "EN: When true, Haldor sells extra inventory rows as one item that can be bought several times, each time dearer. It appears once RequiredKey is set in the world (after the Elder by default). False keeps vanilla: two rows, 1000 after Moder and 2000 after the Queen. " +
        "RU: Если true, Халдор продаёт дополнительные ряды инвентаря одним товаром, который можно купить несколько раз, и каждый раз дороже. Появляется, когда в мире есть ключ RequiredKey (по умолчанию после Древнего). False — ваниль: два ряда, 1000 после Модера и 2000 после Королевы.",
        true, 1, null, null, null);
    _maxPurchases = ConfigCategories.BindConfig<int>(config, "Pockets", "MaxPurchases", 5,
        "EN: How many extra rows can be bought. Vanilla allows 2. The inventory starts with 4 rows and the game allows at most 9, so 5 is the limit (the default). Lowering it never takes rows away. " +
        "RU: Сколько дополнительных рядов можно купить. В ванили 2. Инвентарь начинается с 4 рядов, игра допускает не больше 9, поэтому предел 5 (по умолчанию). Уменьшение не отнимает купленные ряды.",
        true, 2, new AcceptableValueRange<int>(1, 5), null, null);
    Retune(_maxPurchases, 4);
    _basePrice = ConfigCategories.BindConfig<int>(config, "Pockets", "BasePrice", 1000,
        "EN: Coins for the first extra row. Vanilla is 1000. RU: Цена первого дополнительного ряда в монетах. Ваниль 1000.",
        true, 3, new AcceptableValueRange<int>(1, 1_000_000), null, null);
    _priceGrowth = ConfigCategories.BindConfig<float>(config, "Pockets", "PriceGrowth", 2f,
        "EN: Each next row costs this many times the previous one. 2 with BasePrice 1000 gives 1000, 2000, 4000, 8000, 16000. " +
        "RU: Во сколько раз каждый следующий ряд дороже предыдущего. 2 при BasePrice 1000 даёт 1000, 2000, 4000, 8000, 16000.",
        true, 4, new AcceptableValueRange<float>(1f, 10f), null, null);
    _requiredKey = ConfigCategories.BindConfig<string>(config, "Pockets", "RequiredKey", "defeated_gdking",
        "EN: World key after which Haldor offers the rows. defeated_gdking = the Elder (default), defeated_eikthyr = Eikthyr, defeated_bonemass = Bonemass, defeated_dragon = Moder (vanilla's first row); empty = vanilla's key. " +
        "RU: Ключ мира, после которого Халдор предлагает ряды. defeated_gdking — Древний (по умолчанию), defeated_eikthyr — Эйктюр, defeated_bonemass — Костемасс, defeated_dragon — Модер (как первый ванильный ряд); пусто — ключ ванили.",
        true, 5, null, null, null);
  }

  /// <summary>
  /// A row entry is recognised by having no prefab and raising the game's row key; real goods
  /// always carry a prefab.
  /// </summary>
  private static bool IsRowItem(Trader.TradeItem item) =>
      item != null && item.m_prefab == null && item.m_incrementKey == RowsKey;

  /// <summary>
  /// Price for the row after `bought` earlier ones: base times growth to the power of bought. With
  /// 1000 and 2 the fifth purchase (bought 4) is 16000. Growth of up to 10 and a base up to a
  /// million can pass int range, so the rounded double is capped at int.MaxValue before the cast.
  /// </summary>
  private static int Price(int bought)
  {
    double raw = _basePrice.Value * Math.Pow(_priceGrowth.Value, bought);
    return (int)Math.Min(int.MaxValue, Math.Round(raw));
  }

  /// <summary>One clone per template row, renamed "Inventory Rows (2/5)" with the next price each time: one cell in the menu, five purchases over its life.</summary>
  private static Trader.TradeItem Entry(Trader.TradeItem template, List<Trader.TradeItem> rows, int bought, int max)
  {
    // One clone is kept per template and mutated on every call, so the same entry object comes
    // back each time the shop list is built.
    if (!Merged.TryGetValue(template, out var item))
    {
      item = new Trader.TradeItem
      {
        m_prefab = null,
        m_stack = 1,
        m_requiredGlobalKey = template.m_requiredGlobalKey,
        m_levelUpEffect = template.m_levelUpEffect,
        m_buyPlayerEffects = template.m_buyPlayerEffects,
        m_tooltip = template.m_tooltip,
        m_buyKey = BuyKey,
        m_incrementKey = RowsKey,
        m_incrementAmount = 1
      };
      Merged[template] = item;
    }

    // The icon follows the vanilla row for this count, capped at the last one.
    item.m_icon = rows[Mathf.Min(bought, rows.Count - 1)].m_icon;
    // The template's name is localized before the count is appended, because the appended text
    // would stop it from being found as a localization token.
    string name = Localization.instance != null ? Localization.instance.Localize(template.m_name) : template.m_name;
    item.m_name = $"{name} ({bought + 1}/{max})";
    item.m_price = Price(bought);
    return item;
  }

  [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
  private static class AvailableItemsPatch
  {
    private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
    {
      if (_enabled == null || !_enabled.Value || __result == null || Player.m_localPlayer == null) { return; }

      // The row entries straight from the shop's own list; nothing of ours is in the returned copy yet, so this is always vanilla's two.
      List<Trader.TradeItem> rows = null;
      foreach (var row in __instance.m_items)
      {
        if (IsRowItem(row))
        {
          (rows ??= new List<Trader.TradeItem>()).Add(row);
        }
      }
      if (rows == null) { return; }

      // Both vanilla rows are removed before the key check, so when the required key is missing no
      // row at all is offered.
      __result.RemoveAll(IsRowItem); // vanilla's two rows presort as cheaper than the merged one and always show first; ours replaces both
      var template = rows[0];
      // A blank RequiredKey falls back to the first vanilla row's own key; an empty resulting key
      // means no gate.
      string key = _requiredKey != null && !string.IsNullOrWhiteSpace(_requiredKey.Value) ? _requiredKey.Value.Trim() : template.m_requiredGlobalKey;
      if (!string.IsNullOrEmpty(key) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key))) { return; }

      var inventory = Player.m_localPlayer.GetInventory();
      int height = inventory.GetHeight();
      // Purchases are read back from the inventory height, so rows bought in vanilla count too: a
      // six-row inventory means two bought and the entry shows 3/5.
      int bought = Mathf.Max(0, height - VanillaRows);
      // The clamp keeps the limit within 1..5 even if the config file holds a value outside its
      // range.
      int max = Mathf.Clamp(_maxPurchases.Value, 1, VanillaRows + 1);
      // Nothing is offered once the limit or the game's nine-row cap is reached; a lowered limit
      // just hides the entry and removes nothing.
      if (bought >= max || height >= GameMaxRows) { return; }

      __result.Add(Entry(template, rows, bought, max));
    }
  }
}
