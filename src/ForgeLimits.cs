/*
 * Limits how far gear can be refined with idols and scales the idols each refinement costs, using
 * two config strings that are parsed lazily and cached until they change. Bind must run before
 * IdolCost or Cap reads the config; before that, both read an empty string. Tier finds the idol in
 * a recipe from its prefab name, and Cap combines a boss cap, that tier and the MaxLevelByTier
 * list. Harmony patches apply Cap to requirement checks, the recipe panel and DoCrafting, and
 * apply IdolCost inside Requirement.GetAmount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace QUAVETO {
  // Per-tier cap on weapon/armor refinement with idols, by the tier of the
  // idol in the item's recipe. Only under [Difficulty] GearDamage = Mod,
  // server value wins. Upgrades without an idol in the recipe are uncapped.

  internal static class ForgeLimits {
    /// <summary>
    /// Sets the length of the cap array and is the tier given to Upgrader idols whose name has no
    /// digit (Tiers - 1 = 7).
    /// </summary>
    const int Tiers = 8; // 0 wood (Meadows), 1 bronze, 2 iron, 3 silver,
                         // 4 blackmetal, 5 black marble, 6 flametal, 7 Deep North

    static ConfigEntry<string> _maxByTier;
    /// <summary>
    /// Per-tier caps parsed from _maxByTier, or null until the next Cap call parses them again.
    /// </summary>
    static int[] _caps;
    static ConfigEntry<string> _costByLevel;
    /// <summary>
    /// Each entry is a parsed level:idols pair, and its second element is used as a multiplier.
    /// </summary>
    static int[][] _costSteps; // ascending {min level, percent}

    internal static void Bind(ConfigFile config) {
      _maxByTier = ConfigCategories.BindConfig(config, "ForgeOfPotential", "MaxLevelByTier",
          "15, 20, 25, 30, 35, 40, 45, 50",
          "EN: Only with [Difficulty] GearDamage = Mod. Highest level weapons and armor can be refined to with " +
          "idols, by the tier of the idol in their recipe, comma-separated from tier 0: wood (Meadows), bronze, " +
          "iron, silver, black metal, black marble, flametal, blood gold (Deep North). 0 = no cap for that tier. " +
          "Items already above keep their level but go no higher. Items without an idol in their recipe have no " +
          "cap. The server value wins."
          + " RU: Только при [Difficulty] GearDamage = Mod. Наибольший уровень, до которого оружие и броню можно "
          + "улучшить идолами, по тиру идола в их рецепте, через запятую с тира 0: дерево (Луга), бронза, железо, "
          + "серебро, чёрный металл, чёрный мрамор, огнеметалл, кровавое золото (Глубокий Север). 0 — без предела "
          + "для этого тира. Вещи выше предела сохраняют уровень, но дальше не улучшаются. Вещи без идола в рецепте "
          + "без предела. Решает сервер.", true, 5);
      Shared.Retune(_maxByTier, "15, 20, 25, 30, 35, 40, 45, 50");
      // Clearing the cache makes the next Cap call reparse, so a changed config value takes effect
      // without a restart.
      _maxByTier.SettingChanged += (_, __) => _caps = null;
      _costByLevel = ConfigCategories.BindConfig(config, "ForgeOfPotential", "IdolCostByLevel", "1:1, 11:2, 30:3",
          "EN: Only with [Difficulty] GearDamage = Vanilla. Idols one refinement attempt costs, by the level being " +
          "made: level:idols pairs, comma-separated, each from that level on. 1:1, 11:2, 30:3 = 1 idol up to level " +
          "10, 2 for levels 11-29, 3 from level 30. The recipe's idol count is multiplied by it. Also for the " +
          "workbench's wooden idols and crafting from chests. Empty = the game's one idol per attempt. The server " +
          "value wins."
          + " RU: Только при [Difficulty] GearDamage = Vanilla. Сколько идолов стоит одна попытка улучшения, по "
          + "уровню, который делается: пары уровень:идолы через запятую, каждая с этого уровня и выше. 1:1, 11:2, "
          + "30:3 — 1 идол до 10-го уровня, 2 на 11–29-м, 3 с 30-го. Число идолов в рецепте умножается на это. "
          + "Так же и деревянные идолы на верстаке, и крафт из сундуков. Пусто — как в игре, один идол за попытку. "
          + "Решает сервер.", true, 6);
      _costByLevel.SettingChanged += (_, __) => _costSteps = null;
    }

    // Idols a refinement attempt costs, by the level being made (GearDamage=Vanilla only).
    internal static int IdolCost(int amount, int level) {
      // Crafting level 1 is not a refinement, so only levels 2 and up are scaled, and only under
      // the Vanilla scheme.
      if (amount <= 0 || level <= 1 || !GearScheme.Vanilla) return amount;
      if (_costSteps == null) {
        var steps = new List<int[]>();
        string s = _costByLevel?.Value ?? string.Empty;
        // Pairs that are malformed, non-numeric or have a cost of 0 or less are skipped. An empty
        // string gives one empty part that fails the check, so no steps are added and the
        // multiplier stays 1.
        foreach (string part in s.Split(',')) {
          var kv = part.Split(':');
          if (kv.Length == 2 && int.TryParse(kv[0].Trim(), out int l)
              && int.TryParse(kv[1].Trim(), out int c) && c > 0) {
            steps.Add(new[] { l, c });
          }
        }
        // Sorting by level lets the loop below end on the highest step that applies, whatever
        // order the config lists them in.
        steps.Sort((a, b) => a[0].CompareTo(b[0]));
        _costSteps = steps.ToArray();
      }
      // Stepwise: past the top listed level the cost stays at its last step.
      long multiplier = 1;
      // With 1:1, 11:2, 30:3, level 15 matches 1 and 11, so the multiplier is 2 and a recipe
      // amount of 2 becomes 4. A level below the first listed step keeps the multiplier at 1.
      foreach (int[] st in _costSteps) {
        if (level >= st[0]) multiplier = st[1];
      }
      // The product is taken in long so a large configured cost cannot overflow, and it is clamped
      // to one million.
      return (int)Math.Min(1_000_000L, (long)amount * multiplier);
    }

    /// <summary>
    /// Caches each prefab's tier, including -1 for non-idols, so each name is parsed only once.
    /// </summary>
    static readonly Dictionary<ItemDrop, int> IdolTiers = new Dictionary<ItemDrop, int>();

    internal static int Tier(Recipe recipe) {
      if (recipe?.m_resources == null) return -1;
      foreach (Piece.Requirement r in recipe.m_resources) {
        ItemDrop prefab = r?.m_resItem;
        if (prefab == null) continue;
        // A name like Upgrader3… gives tier 3, and Upgrader followed by a non-digit gives 7. A
        // name that does not start with Upgrader, or is only 8 characters long, gives -1.
        if (!IdolTiers.TryGetValue(prefab, out int tier)) {
          string name = prefab.gameObject.name;
          // Upgrader<N><Material>: gold (Deep North) idols have no digit.
          tier = name.StartsWith("Upgrader", StringComparison.Ordinal) && name.Length > 8
              ? (char.IsDigit(name[8]) ? name[8] - '0' : Tiers - 1)
              : -1;
          IdolTiers[prefab] = tier;
        }
        // The first idol found in the recipe decides the tier, and any later idols are ignored.
        if (tier >= 0) return tier;
      }
      return -1;
    }

    internal static int Cap(Recipe recipe) {
      // A positive boss cap wins before the tier and scheme checks, so it also applies under the
      // Vanilla scheme.
      int bossCap = BossGear.LevelCap(recipe);
      if (bossCap > 0) return bossCap;
      int tier = Tier(recipe);
      // Returns 0 (no cap) for recipes without an idol and whenever GearScheme is Vanilla.
      if (tier < 0 || GearScheme.Vanilla) return 0;
      if (_caps == null) {
        var caps = new int[Tiers];
        // Missing, unparsable or negative entries leave 0 (no cap). For example, "15, 20" caps
        // tiers 0 and 1 and leaves tiers 2 to 7 uncapped, and entries past the eighth are ignored.
        string[] parts = (_maxByTier?.Value ?? string.Empty).Split(',');
        for (int i = 0; i < Tiers && i < parts.Length; i++) {
          caps[i] = int.TryParse(parts[i].Trim(), out int v) ? Math.Max(0, v) : 0;
        }
        _caps = caps;
      }
      // A digit of 8 or 9 in an idol name gives a tier past the array, which is treated as
      // uncapped.
      return tier < _caps.Length ? _caps[tier] : 0;
    }

    /// <summary>
    /// These reflect private InventoryGui members and are null if a member is not found. Callers
    /// use ?., so a null leaves their patch with nothing to act on.
    /// </summary>
    internal static readonly System.Reflection.FieldInfo SelectedField =
        AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    internal static readonly System.Reflection.FieldInfo CraftRecipeField =
        AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    internal static readonly System.Reflection.FieldInfo CraftItemField =
        AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    static readonly Type PairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
    internal static readonly System.Reflection.PropertyInfo PairRecipe =
        PairType == null ? null : AccessTools.Property(PairType, "Recipe");
    internal static readonly System.Reflection.PropertyInfo PairItem =
        PairType == null ? null : AccessTools.Property(PairType, "ItemData");

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    static class IdolCostPatch {
      /// <summary>
      /// Only when neither HeavyCrossbow nor StationUpgrades claims the requirement does an
      /// upgrader resource get the level scaling. The discount then applies to every result.
      /// </summary>
      static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result) {
        // Order matters: the upgrader-with-crafts case is owned by StationUpgrades.CraftAmount.
        if (!HeavyCrossbow.IdolCost(__instance, qualityLevel, ref __result)
            && !StationUpgrades.CraftAmount(__instance, qualityLevel, ref __result)
            && __instance.m_upgraderResource && __result > 0 && qualityLevel > 1) {
          __result = ForgeLimits.IdolCost(__result, qualityLevel);
        }
        StationUpgrades.Discount(__instance, qualityLevel, ref __result);
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int),
        typeof(int))]
    static class RequirementsPatch {
      /// <summary>
      /// This only turns true into false. With a cap of 25, quality 26 is reported as unmet, while
      /// 25 and below are unchanged.
      /// </summary>
      static void Postfix(Recipe recipe, int qualityLevel, ref bool __result) {
        if (__result) {
          int cap = ForgeLimits.Cap(recipe);
          if (cap > 0 && qualityLevel > cap) __result = false;
        }
      }
    }

    static bool Capped(Recipe recipe, ItemDrop.ItemData item, out int cap) {
      cap = Cap(recipe);
      // The check is quality >= cap because the next refinement would exceed it: an item at 25
      // with cap 25 would need level 26.
      return cap > 0 && item != null && item.m_quality >= cap;
    }

    static string Text(int cap) => Shared.IsRussian()
        ? "Предел для вещей этого тира: " + cap + " уровень"
        : "Highest level for this tier: " + cap;

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    static class PanelPatch {
      /// <summary>
      /// Replaces the craft-type label with the cap text while the selected item is already at its
      /// cap.
      /// </summary>
      static void Postfix(InventoryGui __instance, TMPro.TMP_Text ___m_itemCraftType) {
        var pair = SelectedField?.GetValue(__instance);
        Recipe recipe = pair == null ? null : PairRecipe?.GetValue(pair) as Recipe;
        ItemDrop.ItemData item = pair == null ? null : PairItem?.GetValue(pair) as ItemDrop.ItemData;
        if (___m_itemCraftType != null && Capped(recipe, item, out int cap)) {
          ___m_itemCraftType.gameObject.SetActive(true);
          ___m_itemCraftType.text = Text(cap);
        }
      }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class CraftPatch {
      /// <summary>
      /// Returning false skips the original DoCrafting and shows the cap message instead. A null
      /// item (a new craft) is never capped here.
      /// </summary>
      static bool Prefix(InventoryGui __instance, Player player) {
        var recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
        var item = CraftItemField?.GetValue(__instance) as ItemDrop.ItemData;
        if (!Capped(recipe, item, out int cap)) return true;
        player?.Message(MessageHud.MessageType.Center, Text(cap));
        return false;
      }
    }
  }
}
