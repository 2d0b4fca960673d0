/*
 * Adds two three-piece armor sets cloned from existing donor items and keeps their armor, recipes
 * and set bonus in step with the settings. Bind creates the config entries. Register then clones
 * each donor through Jotunn, builds one SE_Stats per set to serve as every piece's set status
 * effect, and calls EnsureRecipes. EnsureRecipes needs a loaded ObjectDB. It recomputes armor from
 * the donor's unscaled armor and the recipe from the donor's recipe. It runs again after
 * ZNetScene.Awake and, coalesced, after any bound setting changes.
 */
using BepInEx.Configuration; // ConfigEntry<>
using HarmonyLib; // Harmony
using System.Collections.Generic; // the pieces dictionary
using UnityEngine; // GameObject

namespace QUAVETO
{
  // Two armor sets for the Beastmaster. Bearkin Garb of the Black Forest is made from the bear set,
  // Pack Warden's Garb of the Plains from the vilebone set. Three pieces each, and wearing all
  // three adds Taming, Sneak and a little run speed.
  internal static class BeastArmor
  {
    private const string Section = "BeastArmor";
    /// <summary>
    /// Slot index 0, 1 and 2 mean head, chest and legs throughout. The index picks the donor, the
    /// piece names and the prefab and token parts, so slot 1 of Plains gives the prefab
    /// QUAVETO_BeastChestPlains.
    /// </summary>
    private static readonly string[] SlotKeys = new string[] { "Head", "Chest", "Legs" };

    /// <summary>
    /// Holds the fixed description of one set plus what registration fills in: the five config
    /// entries, the shared SE_Stats and the three pieces indexed by slot.
    /// </summary>
    private sealed class ArmorSet
    {
      /// <summary>
      /// Key forms the set name, prefab names, tokens, config section and effect names, so it must
      /// differ between sets. Donors, PieceEnglish and PieceRussian are indexed by slot.
      /// </summary>
      internal string Key, English, Russian, BonusEnglish, BonusRussian, DescEnglish, DescRussian;
      internal string[] Donors, PieceEnglish, PieceRussian;
      /// <summary>
      /// Shared by all three pieces as m_setName, so the game counts them as one set; for Key
      /// "Plains" this gives "quaveto_beast_plains".
      /// </summary>
      internal string SetName { get { return "quaveto_beast_" + Key.ToLowerInvariant(); } }
      /// <summary>
      /// Tier chooses the initial station in AddPiece (4 or more gives the Forge, otherwise the
      /// Workbench) and the idol name Upgrader{Tier}Armor in EnsureRecipes.
      /// </summary>
      internal int Tier;
      /// <summary>
      /// These bonus values serve as the config defaults and as fallbacks while the entries are
      /// still null. Speed is a percent.
      /// </summary>
      internal float Taming, Sneak, Speed;
      /// <summary>
      /// The recolor callback takes a pixel buffer plus width and height, and is handed to the
      /// icon, model and material recolorers.
      /// </summary>
      internal System.Action<float[], int, int> Color;
      /// <summary>
      /// A slot stays null when its donor was missing or Jotunn rejected the clone.
      /// </summary>
      internal readonly BeastArmor.ArmorPiece[] Pieces = new BeastArmor.ArmorPiece[3];
      internal ConfigEntry<float> ArmorEntry, RecipeEntry, TamingEntry, SneakEntry, SpeedEntry;
      /// <summary>
      /// There is one effect per set. It is created once and reused on later Register calls, and
      /// its skill and speed values are set in EnsureRecipes rather than at creation.
      /// </summary>
      internal SE_Stats Effect;
    }

    /// <summary>
    /// Links a registered item back to its set and slot. Shared and Item are filled only after
    /// Jotunn has accepted the item.
    /// </summary>
    private sealed class ArmorPiece
    {
      internal BeastArmor.ArmorSet Set;
      internal int Slot;
      internal string Prefab, Donor, Token;
      internal ItemDrop.ItemData.SharedData Shared;
      internal GameObject Item;
    }

    private static readonly BeastArmor.ArmorSet[] Sets = new BeastArmor.ArmorSet[]
    {
      new BeastArmor.ArmorSet
      {
        Key = "BlackForest", Tier = 1,
        Donors = new string[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs" },
        English = "Bearkin Garb", Russian = "Облачение медвежьего родства",
        BonusEnglish = "Kin of the Bear", BonusRussian = "Родня медведя",
        PieceEnglish = new string[] { "Bearkin Headdress", "Bearkin Mantle", "Bearkin Loincloth" },
        PieceRussian = new string[] { "Головной убор медвежьего родства", "Накидка медвежьего родства", "Повязка медвежьего родства" },
        DescEnglish = "Bear hide worked by one who sleeps beside bears. The forest's beasts take its wearer for their own.",
        DescRussian = "Медвежья шкура, выделанная тем, кто спит рядом с медведями. Звери леса принимают носящего за своего.",
        Taming = 10f, Sneak = 10f, Speed = 5f, Color = BeastArmor.BearkinColor,
      },
      new BeastArmor.ArmorSet
      {
        Key = "Plains", Tier = 4,
        Donors = new string[] { "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs" },
        English = "Pack Warden's Garb", Russian = "Облачение стража стаи",
        BonusEnglish = "Warden of the Pack", BonusRussian = "Страж стаи",
        PieceEnglish = new string[] { "Pack Warden's Visage", "Pack Warden's Cage", "Pack Warden's Drapes" },
        PieceRussian = new string[] { "Маска стража стаи", "Клетка стража стаи", "Набедренник стража стаи" },
        DescEnglish = "Rotbear bone bound with linen. The pack follows the smell of it through the tall grass.",
        DescRussian = "Кость гнилоступа, стянутая льном. Стая идёт за этим запахом сквозь высокую траву.",
        Taming = 15f, Sneak = 30f, Speed = 10f, Color = BeastArmor.WardenColor,
      },
    };

    private static readonly Dictionary<ItemDrop.ItemData.SharedData, BeastArmor.ArmorPiece> ByShared =
      new Dictionary<ItemDrop.ItemData.SharedData, BeastArmor.ArmorPiece>();

    private static bool Enabled
    {
      // Reads as true until Bind has created the entry, so recipes rewritten before binding stay
      // enabled.
      get { return (object)BeastArmor._enabled == null || BeastArmor._enabled.Value; }
    }

    private static ConfigEntry<bool> _enabled;

    /// <summary>
    /// True once at least one piece was added. While it is false, EnsureRecipes does nothing and
    /// Register keeps trying to add pieces.
    /// </summary>
    private static bool _registered;

    // Several settings changing at once: rebuild the recipes only once afterwards.
    private static bool _pending;

    /// <summary>
    /// Every bound setting routes here. The first change sets _pending and schedules one
    /// EnsureRecipes through AffixEffects.After with zero delay. Further changes return early until
    /// that callback clears the flag.
    /// </summary>
    private static void Changed(object sender, System.EventArgs args)
    {
      if (BeastArmor._pending)
        return;
      BeastArmor._pending = true;
      AffixEffects.After(
        0.0f,
        (System.Action) (() =>
        {
          // The flag is cleared before rebuilding, so a setting change raised during the rebuild
          // schedules another pass.
          BeastArmor._pending = false;
          BeastArmor.EnsureRecipes();
        }));
    }

    /// <summary>
    /// Until this runs, every entry is null, and the ?? fallbacks in EnsureRecipes and
    /// RewriteRecipe supply the table defaults.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
      BeastArmor._enabled = ConfigCategories.BindConfig<bool>(
        config, "BeastArmor", "Enabled", true,
        "EN: When true, adds the Beastmaster's two armor sets: the Bearkin Garb of the Black " +
        "Forest (from the bear set) and the Pack Warden's Garb of the Plains (from the vilebone " +
        "set), at the originals' stations, stronger than them and costing more. A whole set " +
        "gives Taming, Sneak and run speed. False: no recipes; pieces already made stay and keep " +
        "working. The server value wins. RU: Если true, добавляет два комплекта Повелителя " +
        "зверей: «Облачение медвежьего родства» Чёрного леса (из медвежьего набора) и " +
        "«Облачение стража стаи» Равнин (из гнилокостного), на станциях оригиналов, крепче них " +
        "и дороже. Полный комплект даёт «Приручение», скрытность и скорость бега. False — " +
        "рецептов нет; уже сделанные вещи остаются и работают. Решает сервер.",
        true, new int?(1));
      BeastArmor._enabled.SettingChanged += (System.EventHandler) BeastArmor.Changed;
      foreach (BeastArmor.ArmorSet set in BeastArmor.Sets)
      {
        // Each set gets its own section, such as BeastArmor.Plains, and its own order counter,
        // which numbers its five entries 1 to 5 in the order they are bound.
        string section = "BeastArmor." + set.Key;
        int order = 1;
        set.ArmorEntry = ConfigCategories.BindConfig<float>(
          config, section, "ArmorPercent", 125f,
          "EN: Armor of each piece of " + set.English + " as a percent of the original piece's " +
          "(before the tier percent of [Difficulty] GearDamage = Mod). RU: Броня каждой " +
          "части набора «" + set.Russian + "» в процентах от брони оригинала (до процента тира при " +
          "[Difficulty] GearDamage = Mod).",
          true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(10f, 1000f));
        set.RecipeEntry = ConfigCategories.BindConfig<float>(
          config, section, "RecipePercent", 150f,
          "EN: Materials of each piece (craft and upgrade) as a percent of the original's, each " +
          "rounded up; the Forge of Potential also asks for the tier's idol. RU: Материалы " +
          "каждой части (крафт и улучшение) в процентах от оригинала, каждое с округлением " +
          "вверх; Кузница возможностей просит ещё идол тира.",
          true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(10f, 1000f));
        // The bonus defaults come from the set table, giving 10/10/5 for BlackForest and 15/30/10
        // for Plains.
        set.TamingEntry = ConfigCategories.BindConfig<float>(
          config, section, "SetTaming", set.Taming,
          "EN: Levels the whole set adds to Taming. RU: Сколько уровней «Приручения» добавляет " +
          "полный комплект.",
          true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(0.0f, 100f));
        set.SneakEntry = ConfigCategories.BindConfig<float>(
          config, section, "SetSneak", set.Sneak,
          "EN: Levels the whole set adds to Sneak. RU: Сколько уровней скрытности добавляет " +
          "полный комплект.",
          true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(0.0f, 100f));
        set.SpeedEntry = ConfigCategories.BindConfig<float>(
          config, section, "SetRunSpeed", set.Speed,
          "EN: Percent faster movement with the whole set. RU: На сколько процентов быстрее " +
          "движение с полным комплектом.",
          true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(0.0f, 100f));
        // All five entries feed Changed, so editing any of them reapplies the armor, recipes and
        // bonus of both sets.
        set.ArmorEntry.SettingChanged += (System.EventHandler) BeastArmor.Changed;
        set.RecipeEntry.SettingChanged += (System.EventHandler) BeastArmor.Changed;
        set.TamingEntry.SettingChanged += (System.EventHandler) BeastArmor.Changed;
        set.SneakEntry.SettingChanged += (System.EventHandler) BeastArmor.Changed;
        set.SpeedEntry.SettingChanged += (System.EventHandler) BeastArmor.Changed;
      }
    }

    /// <summary>
    /// Can be called repeatedly. Once registered, it only reruns EnsureRecipes. Otherwise it adds
    /// the texts, makes each set's effect and adds each empty slot, counting the successes.
    /// </summary>
    internal static void Register()
    {
      // AddPiece reads PrefabManager.Instance, so this returns before touching any state while
      // that instance is absent.
      if (Jotunn.Managers.PrefabManager.Instance == null)
        return;
      if (BeastArmor._registered)
      {
        BeastArmor.EnsureRecipes();
        return;
      }
      try
      {
        Shared.AddTexts(BeastArmor.Texts());
        int added = 0;
        foreach (BeastArmor.ArmorSet set in BeastArmor.Sets)
        {
          // The effect must exist before AddPiece runs, because AddPiece stores it as each piece's
          // set status effect.
          set.Effect = set.Effect ?? BeastArmor.MakeEffect(set);
          for (int slot = 0; slot < 3; ++slot)
          {
            if (set.Pieces[slot] == null && BeastArmor.AddPiece(set, slot))
              ++added;
          }
        }
        // If every donor was missing, _registered stays false, EnsureRecipes returns at once and
        // the next Register tries again. A partial success counts as registered, and its empty
        // slots are not retried.
        BeastArmor._registered = added > 0;
        BeastArmor.EnsureRecipes();
        Shared.Log.LogInfo((object) string.Format("QUAVETO: {0} Beastmaster armor pieces registered.", (object) added));
      }
      catch (System.Exception ex)
      {
        // Any exception ends this call and is logged. Pieces that were already added stay
        // registered.
        Shared.Log.LogError((object) ("QUAVETO: Beastmaster armor failed. " + (ex == null ? null : ex.ToString())));
      }
    }

    /// <summary>
    /// Clones one donor into a new item and returns true only when Jotunn accepts it. On false,
    /// nothing is stored for the slot. For BlackForest slot 0 this gives the prefab
    /// QUAVETO_BeastHeadBlackForest and the token item_quaveto_beast_head_blackforest.
    /// </summary>
    private static bool AddPiece(BeastArmor.ArmorSet set, int slot)
    {
      string donor = set.Donors[slot];
      if ((UnityEngine.Object) Jotunn.Managers.PrefabManager.Instance.GetPrefab(donor) == (UnityEngine.Object) null)
      {
        Shared.Log.LogWarning((object) ("QUAVETO: Beastmaster armor: " + donor + " is missing."));
        return false;
      }
      BeastArmor.ArmorPiece piece = new BeastArmor.ArmorPiece
      {
        Set = set, Slot = slot, Donor = donor,
        Prefab = "QUAVETO_Beast" + BeastArmor.SlotKeys[slot] + set.Key,
        Token = "item_quaveto_beast_" + BeastArmor.SlotKeys[slot].ToLowerInvariant() + "_" + set.Key.ToLowerInvariant(),
      };
      // The station and level set here are only initial. RewriteRecipe copies the donor recipe's
      // stations and minimum level once that recipe is found.
      Jotunn.Configs.ItemConfig cfg = new Jotunn.Configs.ItemConfig()
      {
        Name = "$" + piece.Token, Description = "$" + piece.Token + "_desc",
        CraftingStation = set.Tier >= 4 ? Jotunn.Configs.CraftingStations.Forge : Jotunn.Configs.CraftingStations.Workbench,
        RepairStation = set.Tier >= 4 ? Jotunn.Configs.CraftingStations.Forge : Jotunn.Configs.CraftingStations.Workbench,
        MinStationLevel = 2,
      };
      // A single leather scrap is the initial requirement. RewriteRecipe replaces the whole
      // resource list once ObjectDB is ready.
      cfg.AddRequirement("LeatherScraps", 1, 0);
      Jotunn.Entities.CustomItem custom = new Jotunn.Entities.CustomItem(piece.Prefab, donor, cfg);
      ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
      // Without shared item data nothing can be configured, so the piece is dropped before it
      // reaches Jotunn.
      if (shared == null)
        return false;
      shared.m_name = "$" + piece.Token;
      shared.m_description = "$" + piece.Token + "_desc";
      // The donor's own equip effect is cleared, so only the set effect applies.
      shared.m_equipStatusEffect = (StatusEffect) null;
      // The shared set name, a set size of 3 and the set status effect together grant the bonus
      // when all three pieces are worn.
      shared.m_setName = set.SetName;
      shared.m_setSize = 3;
      shared.m_setStatusEffect = (StatusEffect) set.Effect;
      // The same Color callback goes to the icons, the model and the material, each keyed by the
      // prefab name.
      StaffIcons.Apply(custom.ItemDrop, set.Color, piece.Prefab);
      StaffIcons.RecolorModel(custom.ItemPrefab, set.Color, piece.Prefab);
      BossGear.RecolorArmorMaterial(shared, set.Color, piece.Prefab);
      if (!Jotunn.Managers.ItemManager.Instance.AddItem(custom))
      {
        Shared.Log.LogError((object) ("QUAVETO: failed to register " + piece.Prefab));
        return false;
      }
      // These are stored only after AddItem succeeded, so a null slot means the piece is not
      // registered.
      piece.Shared = shared;
      piece.Item = custom.ItemPrefab;
      set.Pieces[slot] = piece;
      BeastArmor.ByShared[shared] = piece;
      // The chest piece (slot 1) lends its first icon to the set effect. If the chest is not
      // registered, this code never sets the effect's icon.
      if (slot == 1 && (UnityEngine.Object) set.Effect != (UnityEngine.Object) null && shared.m_icons != null && shared.m_icons.Length != 0)
        set.Effect.m_icon = shared.m_icons[0];
      return true;
    }

    private static SE_Stats MakeEffect(BeastArmor.ArmorSet set)
    {
      // Sets the regen multipliers to 1. m_name is the token that Texts maps to the bonus name.
      SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
      se.name = "SE_QUAVETO_Beast" + set.Key;
      se.m_name = "$se_quaveto_beast_" + set.Key.ToLowerInvariant();
      se.m_healthRegenMultiplier = se.m_staminaRegenMultiplier = se.m_eitrRegenMultiplier = 1f;
      return se;
    }

    /// <summary>
    /// Every value is recomputed from the settings and the donor rather than from the previous
    /// result, so repeated runs give the same outcome.
    /// </summary>
    internal static void EnsureRecipes()
    {
      // The Wood lookup makes this wait until ObjectDB holds items. Before that, donors and idols
      // could not be found.
      if ((UnityEngine.Object) ObjectDB.instance == (UnityEngine.Object) null || !BeastArmor._registered || (UnityEngine.Object) ObjectDB.instance.GetItemPrefab("Wood") == (UnityEngine.Object) null)
        return;
      foreach (BeastArmor.ArmorSet set in BeastArmor.Sets)
      {
        if ((UnityEngine.Object) set.Effect != (UnityEngine.Object) null)
        {
          set.Effect.m_skillLevel = BeastTaming.Skill;
          // Negative settings are raised to 0. With no entry, the set's table value applies.
          set.Effect.m_skillLevelModifier = Mathf.Max(0.0f, set.TamingEntry?.Value ?? set.Taming);
          set.Effect.m_skillLevel2 = Skills.SkillType.Sneak;
          set.Effect.m_skillLevelModifier2 = Mathf.Max(0.0f, set.SneakEntry?.Value ?? set.Sneak);
          // The speed percent becomes a fraction, so SetRunSpeed 10 gives an m_speedModifier of
          // 0.1.
          set.Effect.m_speedModifier = Mathf.Max(0.0f, set.SpeedEntry?.Value ?? set.Speed) / 100f;
          // The Contains check keeps repeated runs from adding the same effect to ObjectDB twice.
          if (ObjectDB.instance.m_StatusEffects != null && !ObjectDB.instance.m_StatusEffects.Contains((StatusEffect) set.Effect))
            ObjectDB.instance.m_StatusEffects.Add((StatusEffect) set.Effect);
        }
        // Tier 1 looks up Upgrader1Armor and tier 4 looks up Upgrader4Armor. If the idol is
        // absent, it is null and no idol requirement is added.
        ItemDrop idol = ObjectDB.instance.GetItemPrefab("Upgrader" + set.Tier.ToString() + "Armor")?.GetComponent<ItemDrop>();
        foreach (BeastArmor.ArmorPiece piece in set.Pieces)
        {
          if (piece?.Shared == null)
            continue;
          ItemDrop donor = ObjectDB.instance.GetItemPrefab(piece.Donor)?.GetComponent<ItemDrop>();
          ItemDrop.ItemData.SharedData reference = (object) donor == null ? (ItemDrop.ItemData.SharedData) null : donor.m_itemData?.m_shared;
          // Armor is the donor's unscaled armor times ArmorPercent, rounded. A donor at 20 with
          // 125 percent gives 25. Without the donor, the armor keeps its current value.
          if (reference != null)
            piece.Shared.m_armor = Mathf.Round(ArmorLevels.UnscaledArmor(reference) * Mathf.Max(0.0f, set.ArmorEntry?.Value ?? 125f) / 100f);
          BeastArmor.RewriteRecipe(piece, donor, idol);
        }
      }
      // Runs once, after every piece of both sets has its new base armor.
      ArmorLevels.Apply();
    }

    /// <summary>
    /// Replaces the piece's recipe resources with the donor's materials scaled by RecipePercent,
    /// adds the tier idol, and copies the donor's stations and level.
    /// </summary>
    private static void RewriteRecipe(BeastArmor.ArmorPiece piece, ItemDrop donor, ItemDrop idol)
    {
      Recipe recipe = !((UnityEngine.Object) piece.Item != (UnityEngine.Object) null) ? (Recipe) null : ObjectDB.instance.GetRecipe(piece.Item.GetComponent<ItemDrop>()?.m_itemData);
      Recipe source = !((UnityEngine.Object) donor != (UnityEngine.Object) null) ? (Recipe) null : ObjectDB.instance.GetRecipe(donor.m_itemData);
      // Without the piece's own recipe there is nothing to rewrite. A missing donor recipe does
      // not stop the method; the recipe then gets at most the idol and ends up disabled.
      if ((UnityEngine.Object) recipe == (UnityEngine.Object) null)
        return;
      // The factor is never below 0.1. RecipePercent 150 gives 1.5.
      float factor = Mathf.Max(0.1f, (piece.Set.RecipeEntry?.Value ?? 150f) / 100f);
      List<Piece.Requirement> resources = new List<Piece.Requirement>();
      bool hasMaterials;
      if (source?.m_resources != null)
      {
        // Amounts are scaled and rounded up, with 0.001 subtracted so exact products are not
        // pushed up: 4 x 1.5 = 6 stays 6, and 5 x 1.5 = 7.5 becomes 8. Zero amounts stay zero.
        foreach (Piece.Requirement r in source.m_resources)
        {
          // Upgrader resources and items whose prefab name starts with Upgrader are left out, so
          // the donor's own idol is not copied alongside the tier idol.
          if (!((UnityEngine.Object) r?.m_resItem == (UnityEngine.Object) null) && !r.m_upgraderResource && !((UnityEngine.Object) r.m_resItem.gameObject).name.StartsWith("Upgrader", System.StringComparison.Ordinal))
            resources.Add(new Piece.Requirement()
            {
              m_resItem = r.m_resItem,
              m_amount = r.m_amount > 0 ? Mathf.CeilToInt((float) r.m_amount * factor - 0.001f) : 0,
              m_amountPerLevel = r.m_amountPerLevel > 0 ? Mathf.CeilToInt((float) r.m_amountPerLevel * factor - 0.001f) : 0,
              m_recover = r.m_recover,
            });
        }
      }
      // Counted before the idol is added, so a recipe whose only requirement would be the idol
      // stays disabled.
      hasMaterials = resources.Count > 0;
      // One idol is required per craft rather than per level. It is flagged as an upgrader
      // resource and is not recovered.
      if ((UnityEngine.Object) idol != (UnityEngine.Object) null)
        resources.Add(new Piece.Requirement()
        {
          m_resItem = idol,
          m_amount = 1,
          m_amountPerLevel = 0,
          m_recover = false,
          m_upgraderResource = true,
        });
      recipe.m_resources = resources.ToArray();
      // Turning Enabled off only disables the recipe. The items stay registered.
      recipe.m_enabled = BeastArmor.Enabled & hasMaterials;
      // Without a donor recipe, the stations set at registration remain.
      if (!((UnityEngine.Object) source != (UnityEngine.Object) null))
        return;
      recipe.m_craftingStation = source.m_craftingStation;
      recipe.m_repairStation = source.m_repairStation;
      recipe.m_minStationLevel = source.m_minStationLevel;
    }

    /// <summary>
    /// Yields (token, English, Russian) triples. Each set gives three names, three descriptions
    /// that share the set's text, and then the bonus name. The tokens must match those built in
    /// AddPiece and MakeEffect.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(string, string, string)> Texts()
    {
      foreach (BeastArmor.ArmorSet set in BeastArmor.Sets)
      {
        for (int slot = 0; slot < 3; ++slot)
        {
          string token = "item_quaveto_beast_" + BeastArmor.SlotKeys[slot].ToLowerInvariant() + "_" + set.Key.ToLowerInvariant();
          yield return (token, set.PieceEnglish[slot], set.PieceRussian[slot]);
          yield return (token + "_desc", set.DescEnglish, set.DescRussian);
        }
        yield return ("se_quaveto_beast_" + set.Key.ToLowerInvariant(), set.BonusEnglish, set.BonusRussian);
      }
    }

    private static void BearkinColor(float[] px, int width, int height)
    {
      IconRecolor.TintNeutrals(px, 0.42f, 0.26f, 0.14f, 0.45f, 0.35f);
      IconRecolor.Shift(px, 0.08f, 0.06f, 0.06f, 1.15f, 0.9f, 0.15f);
    }

    private static void WardenColor(float[] px, int width, int height)
    {
      IconRecolor.TintNeutrals(px, 0.38f, 0.44f, 0.24f, 0.5f, 0.35f);
    }

    // Once the world's prefabs are there, rebuild the armor values and recipes.
    [HarmonyPatch(typeof (ZNetScene), "Awake")]
    [HarmonyPriority(0)]
    private static class WorldRecipePatch
    {
      /// <summary>
      /// With Harmony priority 0, this postfix runs after other postfixes on ZNetScene.Awake.
      /// EnsureRecipes still returns early if ObjectDB is not ready.
      /// </summary>
      private static void Postfix()
      {
        BeastArmor.EnsureRecipes();
      }
    }
  }
}
