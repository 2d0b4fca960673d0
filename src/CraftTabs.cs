/*
 * Adds a column of biome tabs and a custom order to the recipe list of selected crafting stations
 * by patching the inventory GUI's recipe list update. Before the game builds the list, the prefix
 * counts recipes per biome, shows or hides the buttons, and removes recipes outside the selected
 * tab; its out state tells the postfix whether to sort the entries the game then created. Each
 * Recipe's biome and sort data are worked out once and cached. Listed materials give biomes
 * directly, while other items inherit theirs through their own recipes or through smelter, cooking
 * station and fermenter conversions. A tab click stores the choice for that station and re-runs
 * the panel update through a reflected delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QUAVETO;

// Crafting tabs: a column of biome buttons left of the recipe list on the
// crafting panel of the stations in Stations: All first, then every biome
// that has recipes at the station. A recipe belongs to the biome of its
// latest ingredient, raised to the station's floor. The selected tab is
// remembered per station until the game is closed. Only what this player
// sees changes.
//
// Sorting too: what can be crafted now comes first, then food by fork
// color, weapons, armor, tools, ammo and the rest, each strongest first.
internal static class CraftTabs
{
  /// <summary>
  /// Name of the GameObject that holds the tab buttons under the crafting panel.
  /// </summary>
  private const string RootName = "quaveto_biome_tabs";
  /// <summary>
  /// Tab value for no biome filter; it is also the first value EnsureTabs builds, so the buttons
  /// run from -1 through 9.
  /// </summary>
  private const int AllTab = -1;
  private const int Mistlands = 6;
  private const int DeepNorth = 8;
  /// <summary>
  /// The last TabTokens index, and the biome given to any recipe whose biome can't be found;
  /// TabTier maps it to -1.
  /// </summary>
  private const int Other = 9;
  /// <summary>
  /// Width of every button and of the column root.
  /// </summary>
  private const float TabWidth = 128f;
  /// <summary>
  /// Space below the repair button before the column starts, and between buttons.
  /// </summary>
  private const float Gap = 4f;
  /// <summary>
  /// Label color of the selected tab; the others are white.
  /// </summary>
  private static readonly Color SelectedText = new(1f, 0.85f, 0.3f, 1f);

  private static ConfigEntry<bool> _enabled = null!, _sort = null!;
  private static ConfigEntry<string> _stations = null!, _foodOrder = null!;
  /// <summary>
  /// Item prefab names per biome: the array index is the biome, in the same order as TabTokens.
  /// Known() splits each string on spaces. A name listed under two indexes keeps the later, higher
  /// one, because each later list overwrites the earlier entry.
  /// </summary>
  private static readonly string[] Materials =
  {
      "Wood Resin LinenThread CookedMeat MeatPlatter RawMeat RawMeatCooked AncientSeed",
      "Stone RoundLog Coal Creeper Leather LeatherScraps DeerHide TrollHide Flint Tin Copper Bronze Iron Chitin OreGold Silver MushroomYellow Blueberries Thistle Carrot",
      "OreTin CopperScrap TinScrap Blackmetal BlackmetalScrap BlackCore SurtlingCore Softtissue SurtlingCoreChunk Eitr HardAntler Wolf WolfPelt WolfFang Bilehead BugMeat WolfMeat WolfMeatCooked Neck NeckTail HaldorCandy HildirCandy HildirCandyShared",
      "Ooze Crystal JuteRed LoxMeat ScaleHide IronScrap Mechanism TrophyWolf TrophyDeathsquito TrophyLox DeerMeat DeerMeatCooked NeckTailCooked Chain AncientBark Black Void Needle Resin HardAntlerChitin BloodBag YggdrasilWood WitheredBone GreydwarfEye MoltenCore IronNails ScaleHideDark HardAntlerPickaxe PoisonGland Thunderstone TrophyTheElder Coal",
      "Amber AmberPearl BlackMarble Iron Obsidian FireflyButt FreezeGland GiantSpineFragment GuckSack JuteBlue LinenRope LoxPudding LoxPuddingCooked LoxMeatCooked LoxPie MushroomBlue MushroomJotunPuffs SoftTissue ThunderBrew TrollHideCloak ThunderStone Finewood RoundLog YggdrasilHeartwood Ruby SilverNecklace CarrotSoup QueensJam TrophyTheHive",
      "SwordIronFire BlackmetalFlameAxe ShieldIronBuckler ShieldWood KnightHelm Helmet BoneArmor GoblinShaman_Hildir2 TrophySkeletonHildir TrophyBonemass KnightArmor SwordBronze AxeBronze ThornsLeather AxeCopper ChickenEgg QueenBee GoblinShaman Misthare ShieldBoneTower ShieldBanner SwordCopper HelmetMidsummerCrown HelmetMidsummerCrownWinter SwordIron IronNails ShieldBronzeBuckler VikingShield ArmorRagsChest HelmetIron HelmetFenring HelmetFenringFrost MistHat LoxCloakHat BronzeNails LoxCloakHatCape SwordBlackmetal SledgeIron CapeOdin ArmorIronChest CapeDeerHide LoxSaddle Wishbone Sap ArmorFenringChest ArmorLeatherChest ArmorLeatherLegs HelmetTrollLeather HelmetLeatherCrown HelmetMidsummerCrownSpring ArmorTrollLeatherChest ArmorTrollLeatherLegs Charcoal HelmetPointyHat LoxSaddle@ride TrophyCultist KnightHelmet LoxCloakHatLong HelmetDvergr Bow PickaxeIron Iron TrophyGoblinKing CloudBottle Hoe ArmorFenringLegs ArmorIronLegs IronFence Crossbow SledgeDemolisher StickNew TrophyCultistGolden AlaskanSummit IceShard IceShardNoMelee TrophyFuling TrophyFulingShaman Pickaxe HelmetDrake ShieldIronSquare AmbersStaff AcornNeck AxeIron HelmetMidsummerCrownAutumn ArmorDressFineChest ArmorDressFineLegs ArmorOdinChest ArmorOdinLegs HelmetUlfy DvergrFlametor DvergrFlametor_bare FlametorHotShield GuardStone CarrotSeeds GoblinShaman_Hildir Factory_WritingGroupXP GuardStone_W",
      "ArmorFadingFrostChest ArmorFadingFrostLegs ArmorFinewoodChest ArmorFinewoodLegs ArmorNomadChest ArmorNomadLegs ArmorPaddedCuirass ArmorPaddedGreaves ArmorRootChest ArmorRootLegs ArmorTrollFurChest ArmorTrollFurLegs ArmorWolfChest ArmorWolfLegs ArmorWoodChest ArmorWoodLegs ArmorRaideroddeChest ArmorRaideroddeLegs BarrelMisthare Asksvin AsksvinFur Eikthyrnir Feathers RawSausageFresh TrophyAsksvin TrophyCharred LinenBandage CharredScrap TrophyChar_Melee ChickenEggFertilized SwordBlackAxe StaffTesla HelmetBarbute HelmetRoot2 BlackmetalRusty ArmorBronzeChest HelmetCarapace HelmetPadded HelmetSallet HelmetSkierGoggles HelmetStaller HelmetTier2 HelmetWolfJaw ShieldBanded ShieldBlackmetalTower ShieldCarapace ShieldCarapaceBuckler ShieldCarapaceTower ShieldFrost HelmetFrost StaffCarapace SwordBronzeFantasy SwordSilver AxeBlackmetal AxeFlint ArmorDvergerChest ArmorDvergerLegs HelmetDverger ShieldDvergerRound ShieldDvergerTower SledgeElderstone SwordFlametal SwordIronFantasy TankardAnniversary SpearFlint ArmorBlackmetalChest ArmorBlackmetalLegs SpearWolfFang AxeForester ArmorCarapaceChest ArmorCarapaceLegs AxeIronRusty AxeRockstone ArmorMageChest ArmorMageLegs BossStone ArmorRedwoodChest ArmorRedwoodLegs BowFineWood BowHuntsman BowSplit Club HelmetMidsummerPictureFrame HauberkTrader_markkinat LeatherMantelemany LeatherStinginess LeatherValamas2 TrophyTheFuture ArmorLTunCuirass ArmorLTunGreaves HelmetLamellar Cloudberries CloudberryPie CloudberrySeeds Pickaxe_Flint SpearAbyssal SpearBlackmetal SpearCarapace SpearChitin SpearElderBark ArmorCarpentryApron ArmorCloakApron Deathsquito Head_Seeker FirTree Sprout_Fir HelmetCarpentry HelmetFiremansHat HelmetLeatherFootball HelmetLeatherFootballValheim HelmetLeatherLStun HelmetLightFang HelmetRoot HelmetRootValheim HelmetSwamp HelmetToadsHat HelmetWarBarbut HelmetWarCap HelmetWarCapLStun ShieldSerpentscale ShieldWoodRoundMetal ShieldWoodTower SledgeStagbreaker SpudSeeds SpearHornAxe SpearLeviathanAxe TrophyDvergrKingpin HoePaved HoeStagbreaker StaffShield TrophySeekerBrute TrophySeekerQueen CloudberryJam ArrowFrost MapTable3 MatOrnate SpearBronze Rock1_darklands SupplyCrate TrophyCracklingHider Rock2_darklands Rock3_darklands TrophyDeathsquitoHunter HelmetHuginn AurTree Sprout_Aur TurnipSeeds Vass_Wood TrophyQueen TrophySeekerSoldier CharredDrum Jute_Testa SpearWood SpearFlamethrower",
      "Honeyglazed GoblinTotem Onion OnionSeeds TentPotH Flute KnightHelmetIronMustache HelmetHorns HelmetHorns2 PactMask Thunderbrew TrophyPack TrophySeekerHelmet ArmorWarOldChest HelmetWarOld Heart"
  };
  // Products whose biome is set directly instead of from their ingredients.
  private static readonly Dictionary<string, int> ResultBiome = new()
  {
    { "TankardAnniversary", 4 }, { "HelmetMidsummerCrown", 4 },
    { "HelmetMidsummerCrownWinter", 4 },
    { "ArmorPaddedCuirass", DeepNorth }, { "ArmorPaddedGreaves", DeepNorth },
    { "ArmorRootChest", DeepNorth }, { "ArmorRootLegs", DeepNorth },
    { "HauberkTrader_markkinat", DeepNorth }, { "SpearElderBark", DeepNorth },
  };
  // The black forge and the Galdr table start at the Mistlands.
  private static readonly Dictionary<string, int> StationFloor = new()
  {
    { "blackforge", Mistlands }, { "piece_magetable", Mistlands },
  };
  /// <summary>
  /// Localization tokens indexed by biome. Their count of 10 sizes the per-biome counts array and
  /// sets how many buttons exist besides All.
  /// </summary>
  private static readonly string[] TabTokens =
  {
      "$quaveto_tab_meadows", "$quaveto_tab_blackforest", "$quaveto_tab_swamp",
      "$quaveto_tab_mountain", "$quaveto_tab_plains", "$quaveto_tab_ocean",
      "$quaveto_tab_mistlands", "$quaveto_tab_ashlands", "$quaveto_tab_deepnorth",
      "$quaveto_tab_other",
  };
  /// <summary>
  /// Lazily built map from prefab name to biome, taken from Materials.
  /// </summary>
  private static Dictionary<string, int>? _known;
  /// <summary>
  /// Per-Recipe cache of biome and sort data. Nothing in this class removes entries, so each recipe
  /// keeps the result of its first lookup.
  /// </summary>
  private static readonly Dictionary<Recipe, Info> Infos = new();
  /// <summary>
  /// The scene the conversion maps were built from; a different ZNetScene.instance triggers a
  /// rebuild.
  /// </summary>
  private static ZNetScene? _conversionScene;
  /// <summary>
  /// Maps a conversion's input prefab name to the first output seen for it.
  /// </summary>
  private static readonly Dictionary<string, ItemDrop> Results = new();
  /// <summary>
  /// Maps a conversion's output prefab name to the first input seen for it.
  /// </summary>
  private static readonly Dictionary<string, ItemDrop> Sources = new();
  /// <summary>
  /// Parsed Stations setting; set to null when the setting changes so it is parsed again.
  /// </summary>
  private static HashSet<string>? _stationSet;
  /// <summary>
  /// Rank of each fork color index (health 0, stamina 1, balanced 2, eitr 3); set to null when
  /// FoodOrder changes.
  /// </summary>
  private static int[]? _forkRank;
  /// <summary>
  /// Selected tab per station prefab name, held in memory only.
  /// </summary>
  private static readonly Dictionary<string, int> SelectedTab = new();
  /// <summary>
  /// Lets WarnOnce log the first failure only.
  /// </summary>
  private static bool _warned;
  /// <summary>
  /// Memo of derived item biomes, including -1 for items with no known source.
  /// </summary>
  private static readonly Dictionary<string, int> ItemBiomes = new();
  /// <summary>
  /// Weapon kinds in display order. The index becomes Info.Sub; a skill not listed gets 7, and
  /// shields get 8.
  /// </summary>
  private static readonly Skills.SkillType[] WeaponOrder =
  {
    Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Axes,
    Skills.SkillType.Clubs, Skills.SkillType.Polearms,
    Skills.SkillType.Spears, Skills.SkillType.Bows
  };
  /// <summary>
  /// Armor slots in display order. Hands, utility and trinket items get -1 from IndexOf and so sort
  /// just ahead of shoulders.
  /// </summary>
  private static readonly ItemDrop.ItemData.ItemType[] ArmorOrder =
  {
    ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Helmet,
    ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs
  };
  /// <summary>
  /// Delegate to the game's non-public panel update. It stays null if the method isn't found, and
  /// both callers check for that.
  /// </summary>
  private static readonly Action<InventoryGui, bool>? UpdateCraftingPanel =
      AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui),
          "UpdateCraftingPanel", new[] { typeof(bool) }));
  // The pairs the panel iterates, so the order matches what is on screen.
  private static readonly FieldInfo? AvailableField =
      AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
  /// <summary>
  /// Nested pair type of the game's list. If it isn't found, the properties below are null and
  /// SortList returns without sorting.
  /// </summary>
  private static readonly Type? PairType =
      AccessTools.TypeByName("InventoryGui+RecipeDataPair");
  private static readonly PropertyInfo? PairRecipe =
      AccessTools.Property(PairType, "Recipe");
  private static readonly PropertyInfo? PairItem =
      AccessTools.Property(PairType, "ItemData");
  private static readonly PropertyInfo? PairElement =
      AccessTools.Property(PairType, "InterfaceElement");
  private static readonly PropertyInfo? PairCanCraft =
      AccessTools.Property(PairType, "CanCraft");
  /// <summary>
  /// Root of the tab column, created once by EnsureTabs and reused afterwards.
  /// </summary>
  private static RectTransform? _root;
  /// <summary>
  /// Buttons in biome order, with All first.
  /// </summary>
  private static readonly List<Tab> Tabs = new();
  /// <summary>
  /// Station the visible tabs belong to. OnTab stores its choice under this name, and while it is
  /// null, clicks do nothing.
  /// </summary>
  private static string? _tabStation;
  /// <summary>
  /// Key, English and Russian label for each tab; the TabTokens are these keys with a leading $.
  /// </summary>
  private static readonly (string, string, string)[] Texts =
  {
      ("quaveto_tab_all", "All", "Все"),
      ("quaveto_tab_meadows", "Meadows", "Луга"),
      ("quaveto_tab_blackforest", "Black Forest", "Чёрный лес"),
      ("quaveto_tab_swamp", "Swamp", "Болото"),
      ("quaveto_tab_mountain", "Mountain", "Горы"),
      ("quaveto_tab_plains", "Plains", "Равнины"),
      ("quaveto_tab_ocean", "Ocean", "Океан"),
      ("quaveto_tab_mistlands", "Mistlands", "Туманные земли"),
      ("quaveto_tab_ashlands", "Ashlands", "Пепельные земли"),
      ("quaveto_tab_deepnorth", "Deep North", "Глубокий север"),
      ("quaveto_tab_other", "Other", "Прочее"),
  };

  /// <summary>
  /// Creates the four settings in order 1 to 4 and hooks their changes. Edits to stations or food
  /// order drop the parsed cache first, then every change redraws the panel if it is open.
  /// </summary>
  internal static void Bind(ConfigFile config)
  {
    _enabled = ConfigCategories.BindConfig(config, "CraftTabs", "Enabled",
        true,
        "EN: Biome tabs on the crafting panel of the stations in Stations: a column of buttons left of the recipe list, All first, then each biome that has recipes at this station. A recipe belongs to the biome of its latest ingredient; the black forge and the Galdr table start at the Mistlands. Each station remembers its tab until you quit. Only changes what this player sees. RU: Вкладки биомов на панели крафта станций из Stations: столбик кнопок слева от списка рецептов, сначала «Все», потом каждый биом, где на этой станции есть рецепты. Рецепт относится к биому самого позднего ингредиента; у чёрной кузницы и стола гальдров всё начинается с Туманных земель. Каждая станция помнит свою вкладку до выхода из игры. Меняет только то, что видит этот игрок.",
        false, 1, null, null, null);
    _sort = ConfigCategories.BindConfig(config, "CraftTabs", "Sort", true,
        "EN: When true, the recipe list of these stations is sorted: what you can craft now first; food by fork color (FoodOrder), strongest first; gear as weapons, armor, tools, ammo, other, each by kind (swords, axes... helmets, chests...) and strongest first. RU: Если true, список рецептов этих станций сортируется: сначала то, что можно сделать сейчас; еда по цвету вилки (FoodOrder), сильные выше; снаряжение: оружие, броня, инструменты, боеприпасы, прочее, внутри по виду (мечи, топоры... шлемы, нагрудники...) и от сильного к слабому.",
        false, 2, null, null, null);
    _stations = ConfigCategories.BindConfig(config, "CraftTabs", "Stations",
        "piece_cauldron, piece_preptable, forge, blackforge, piece_workbench, piece_magetable",
        "EN: Prefab names of the stations with tabs and sorting, comma-separated: cauldron, food preparation table, forge, black forge, workbench, Galdr table. RU: Имена префабов станций с вкладками и сортировкой через запятую: котёл, разделочный стол, кузница, чёрная кузница, верстак, стол гальдров.",
        false, 3, null, null, null);
    _foodOrder = ConfigCategories.BindConfig(config, "CraftTabs", "FoodOrder",
        "Health, Stamina, Balanced, Eitr",
        "EN: Order of the fork colors in the food list: Health (red), Stamina (yellow), Balanced (white), Eitr (purple). Inside a color the strongest dish comes first: by health, stamina, all three, or eitr. RU: Порядок цветов вилки в списке еды: Health (красные), Stamina (жёлтые), Balanced (белые), Eitr (фиолетовые). Внутри цвета сильные выше: по здоровью, выносливости, сумме всех трёх или эйтру.",
        false, 4, null, null, null);
    _stations.SettingChanged += delegate { _stationSet = null; Refresh(); };
    _foodOrder.SettingChanged += delegate { _forkRank = null; Refresh(); };
    _enabled.SettingChanged += delegate { Refresh(); };
    _sort.SettingChanged += delegate { Refresh(); };
    Shared.AddTexts(Texts);
  }

  /// <summary>
  /// Builds the map on first use, with each name pointing to the index of its Materials string.
  /// </summary>
  private static Dictionary<string, int> Known()
  {
    if (_known != null) return _known;
    _known = new Dictionary<string, int>();
    for (var biome = 0; biome < Materials.Length; biome++)
      foreach (var name in Materials[biome].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        _known[name] = biome;
    return _known;
  }

  private static HashSet<string> Stations()
  {
    if (_stationSet == null)
    {
      // Case-insensitive, so "Forge" in the setting matches the prefab "forge".
      _stationSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Pieces are trimmed and blanks skipped. For example, " forge, ,blackforge" yields forge and
      // blackforge.
      foreach (var piece in (_stations?.Value ?? "").Split(','))
        if (piece.Trim().Length > 0) _stationSet.Add(piece.Trim());
    }
    return _stationSet;
  }

  /// <summary>
  /// Turns FoodOrder into a rank per color. For example, "Eitr, Health" gives the order [3,0], then
  /// appends the missing colors to make [3,0,1,2]. So eitr ranks 0, health 1, stamina 2 and
  /// balanced 3. Unknown names and repeats are skipped.
  /// </summary>
  private static int[] ForkRank()
  {
    if (_forkRank != null) return _forkRank;
    var names = new[] { "health", "stamina", "balanced", "eitr" };
    var order = new List<int>();
    foreach (var piece in (_foodOrder?.Value ?? "").Split(','))
    {
      var color = Array.IndexOf(names, piece.Trim().ToLowerInvariant());
      if (color >= 0 && !order.Contains(color)) order.Add(color);
    }
    // Colors left out of the setting follow in default order, so every color gets a rank.
    for (var color = 0; color < names.Length; color++)
      if (!order.Contains(color)) order.Add(color);
    _forkRank = new int[names.Length];
    for (var index = 0; index < order.Count; index++) _forkRank[order[index]] = index;
    return _forkRank;
  }

  /// <summary>
  /// Rebuilds both conversion maps from every scene prefab with a smelter, cooking station or
  /// fermenter. It returns early without a scene, or when the maps were already built for the
  /// current one.
  /// </summary>
  private static void EnsureConversions()
  {
    var scene = ZNetScene.instance;
    if (scene == null || scene == _conversionScene) return;
    _conversionScene = scene;
    Results.Clear();
    Sources.Clear();
    foreach (var prefab in scene.m_prefabs)
    {
      if (prefab == null) continue;
      var smelter = prefab.GetComponent<Smelter>();
      if (smelter?.m_conversion != null)
        foreach (var conversion in smelter.m_conversion)
          AddConversion(conversion?.m_from, conversion?.m_to);
      var station = prefab.GetComponent<CookingStation>();
      if (station?.m_conversion != null)
        foreach (var conversion in station.m_conversion)
          AddConversion(conversion?.m_from, conversion?.m_to);
      var fermenter = prefab.GetComponent<Fermenter>();
      if (fermenter?.m_conversion != null)
        foreach (var conversion in fermenter.m_conversion)
          AddConversion(conversion?.m_from, conversion?.m_to);
    }
  }

  // First conversion wins.
  private static void AddConversion(ItemDrop? from, ItemDrop? to)
  {
    // Conversions missing either end are skipped.
    if (from == null || to == null) return;
    if (!Results.ContainsKey(from.gameObject.name))
      Results[from.gameObject.name] = to;
    if (!Sources.ContainsKey(to.gameObject.name))
      Sources[to.gameObject.name] = from;
  }

  /// <summary>
  /// Looks up an item's biome in this order: the Materials list, then the memo, then the Mold rule.
  /// Failing those, it checks the recipe that makes the item, and then the input of a conversion
  /// that yields it.
  /// </summary>
  private static int ItemBiome(ItemDrop drop, int depth)
  {
    var name = drop.gameObject.name;
    if (Known().TryGetValue(name, out var own)) return own;
    if (ItemBiomes.TryGetValue(name, out var memo)) return memo;
    // Molds count as the deep north.
    if (name.StartsWith("Mold", StringComparison.Ordinal)) return DeepNorth;
    // Chains deeper than this return -1 and are not memoized. Each recipe level adds one to depth.
    if (depth > 8) return -1;
    var biome = -1;
    var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
    if (recipe != null) biome = RecipeBiome(recipe, depth + 1);
    // Falls back to the conversion input only when the recipe gave nothing; source != drop skips
    // an item that converts into itself.
    if (biome < 0 && Sources.TryGetValue(name, out var source) &&
        source != null && source != drop)
      biome = ItemBiome(source, depth + 1);
    // The result is stored even when it is -1, so an item without a source isn't searched again.
    ItemBiomes[name] = biome;
    return biome;
  }

  /// <summary>
  /// Gives the tier of a recipe's biome through TabTier, or -1 without a recipe or scene.
  /// </summary>
  internal static int RecipeTier(Recipe recipe)
  {
    if (recipe == null || ZNetScene.instance == null) return -1;
    return TabTier(BiomeOf(recipe));
  }

  /// <summary>
  /// Worked mapping: biomes 0, 1 and 2 stay as they are, 3 becomes 2, 4 through 8 become 3 through
  /// 7, and 9 or negative values become -1.
  /// </summary>
  private static int TabTier(int biome)
  {
    if (biome < 0 || biome >= Other) return -1;
    if (biome > 3) return biome - 1;
    return Mathf.Min(biome, 2);
  }

  // The biome of the latest ingredient; upgrade-only and empty requirements
  // don't count.
  private static int RecipeBiome(Recipe recipe, int depth)
  {
    // Starting at -1 makes a recipe with no counted ingredients return -1. For example,
    // ingredients of biome 1 and 3 give 3, or 1 when only one ingredient is required.
    var latest = -1;
    var earliest = int.MaxValue;
    // A null resource array counts as empty.
    foreach (var requirement in recipe.m_resources ?? new Piece.Requirement[0])
    {
      if (requirement?.m_resItem == null ||
          requirement.m_amount <= 0 || requirement.m_upgraderResource) continue;
      var biome = ItemBiome(requirement.m_resItem, depth);
      // Ingredients of unknown biome are ignored rather than making the whole recipe unknown.
      if (biome < 0) continue;
      latest = Math.Max(latest, biome);
      earliest = Math.Min(earliest, biome);
    }
    // Only one of them is needed: the earliest decides.
    if (recipe.m_requireOnlyOneIngredient) return earliest != int.MaxValue ? earliest : -1;
    return latest;
  }

  /// <summary>
  /// Always returns a value from 0 to 9; a null recipe counts as Other.
  /// </summary>
  internal static int BiomeOf(Recipe recipe)
  {
    if (recipe == null) return Other;
    return InfoOf(recipe).Biome;
  }

  /// <summary>
  /// Computes the biome and sort data once per Recipe and caches them. A recipe without an item
  /// stays Other in both biome and kind.
  /// </summary>
  private static Info InfoOf(Recipe recipe)
  {
    if (Infos.TryGetValue(recipe, out var info)) return info;
    info = new Info { Biome = Other, Kind = Kind.Other };
    var item = recipe.m_item;
    if (item != null)
    {
      // The conversion maps must exist before RecipeBiome and Result read Sources and Results.
      EnsureConversions();
      var product = item.gameObject.name;
      // A ResultBiome entry replaces the ingredient search; the station floor is still applied
      // after it.
      var biome = ResultBiome.TryGetValue(product, out var own)
          ? own : RecipeBiome(recipe, 0);
      // The floor only raises a known biome. For example, latest ingredient biome 2 at the black
      // forge gives 6. An unknown -1 stays unknown and becomes Other.
      if (biome >= 0 && recipe.m_craftingStation != null &&
          StationFloor.TryGetValue(Utils.GetPrefabName(recipe.m_craftingStation.gameObject),
              out var floor))
        biome = Math.Max(biome, floor);
      info.Biome = biome >= 0 ? biome : Other;
      Classify(Result(item), info);
    }
    Infos[recipe] = info;
    return info;
  }

  // What the product turns into decides its kind: the conversion's output,
  // the cooked item for uncooked ones.
  private static ItemDrop.ItemData.SharedData Result(ItemDrop item)
  {
    // A conversion's output decides first, so an input is sorted as what it becomes.
    if (Results.TryGetValue(item.gameObject.name, out var product) &&
        product?.m_itemData?.m_shared != null)
      return product.m_itemData.m_shared;
    var name = item.gameObject.name;
    // "Uncooked" is 8 characters, so a prefab named XUncooked is looked up as X.
    if (name.EndsWith("Uncooked", StringComparison.Ordinal) && ObjectDB.instance != null)
    {
      var cooked = ObjectDB.instance.GetItemPrefab(name.Substring(0, name.Length - 8))
          ?.GetComponent<ItemDrop>();
      if (cooked?.m_itemData?.m_shared != null) return cooked.m_itemData.m_shared;
    }
    // Otherwise it uses the item in m_appendToolTip when set, and the item's own data when not.
    return (item.m_itemData.m_shared.m_appendToolTip?.m_itemData?.m_shared ??
            item.m_itemData.m_shared);
  }

  /// <summary>
  /// Fills Kind, Sub, Fork, Main and Total from the shared data. Anything with a positive food stat
  /// counts as food; everything else is sorted by item type.
  /// </summary>
  private static void Classify(ItemDrop.ItemData.SharedData s, Info info)
  {
    var food = s.m_food;
    var stamina = s.m_foodStamina;
    var eitr = s.m_foodEitr;
    if (food > 0f || stamina > 0f || eitr > 0f)
    {
      info.Kind = Kind.Food;
      info.Total = food + stamina + eitr;
      // Worked example: 50 health, 20 stamina and 0 eitr gives Fork 0 with Main 50, because 20 <
      // 25. 30 health and 30 stamina gives Fork 2 with Main 60. Eitr needs both other stats below
      // half of it.
      if (food < eitr / 2 && stamina < eitr / 2) { info.Fork = 3; info.Main = eitr; }
      else if (stamina < food / 2) { info.Fork = 0; info.Main = food; }
      else if (food < stamina / 2) { info.Fork = 1; info.Main = stamina; }
      else { info.Fork = 2; info.Main = info.Total; }
      return;
    }
    var d = s.m_damages;
    // Sum of the eight combat damage types; pickaxe damage is added only for tools.
    var damage = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning +
                 d.m_poison + d.m_spirit;
    switch (s.m_itemType)
    {
      case ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
          or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Hands
          or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility
          or ItemDrop.ItemData.ItemType.Trinket:
        info.Kind = Kind.Armor;
        info.Sub = Array.IndexOf(ArmorOrder, s.m_itemType);
        info.Main = s.m_armor;
        break;
      case ItemDrop.ItemData.ItemType.Shield:
        info.Kind = Kind.Weapon;
        // Shields come after the weapons, by block power.
        info.Sub = WeaponOrder.Length + 1;
        info.Main = s.m_blockPower;
        break;
      case ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow
          or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Attach_Atgeir
          or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
        if (s.m_skillType == Skills.SkillType.Pickaxes || s.m_skillType == Skills.SkillType.Farming)
        {
          // Pickaxes and farming tools, each with their own kind.
          info.Kind = Kind.Tool;
          info.Sub = s.m_skillType == Skills.SkillType.Pickaxes ? 0 : 1;
          info.Main = d.m_pickaxe + damage;
        }
        else if (damage <= 0f && s.m_skillType != Skills.SkillType.ElementalMagic &&
                 s.m_skillType != Skills.SkillType.BloodMagic)
        {
          // No damage and no magic: not a weapon.
          info.Kind = Kind.Other;
        }
        else
        {
          info.Kind = Kind.Weapon;
          var index = Array.IndexOf(WeaponOrder, s.m_skillType);
          info.Sub = index >= 0 ? index : WeaponOrder.Length;
          info.Main = damage;
        }
        break;
      case ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool:
        info.Kind = Kind.Tool;
        info.Sub = 2;
        // Tools without a combat skill are ranked by tool tier.
        info.Main = s.m_toolTier;
        break;
      case ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable:
        info.Kind = Kind.Ammo;
        info.Main = damage;
        break;
      default:
        info.Kind = Kind.Other;
        break;
    }
    // For non-food items Total mirrors Main, so Compare's Total step only separates dishes.
    info.Total = info.Main;
  }

  // Anything else comes last.
  private static int GroupKey(Info info)
  {
    // Food takes keys 0 to 3, weapons 10 to 18, armor 39 to 43, tools 60 to 62, ammo 80 and
    // everything else 90. Lower keys sort first.
    return info.Kind switch
    {
      Kind.Food => ForkRank()[info.Fork],
      Kind.Weapon => 10 + info.Sub,
      Kind.Armor => 40 + info.Sub,
      Kind.Tool => 60 + info.Sub,
      Kind.Ammo => 80,
      _ => 90
    };
  }

  /// <summary>
  /// Returns the prefab name of the player's current station only if it is listed in Stations;
  /// otherwise null.
  /// </summary>
  private static string? ActiveStation()
  {
    var station = Player.m_localPlayer != null
        ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
    if (station == null) return null;
    var name = Utils.GetPrefabName(station.gameObject);
    return Stations().Contains(name) ? name : null;
  }

  /// <summary>
  /// Redraws only while the inventory is visible and a local player exists.
  /// </summary>
  private static void Refresh()
  {
    var gui = InventoryGui.instance;
    if (gui != null && InventoryGui.IsVisible() && Player.m_localPlayer != null &&
        UpdateCraftingPanel != null)
      UpdateCraftingPanel(gui, false);
  }

  private static void WarnOnce(Exception ex)
  {
    if (_warned) return;
    _warned = true;
    Shared.Log.LogWarning("QUAVETO: crafting tabs failed, the list stays as the game made it. " + ex);
  }

  /// <summary>
  /// Reorders the game's list of recipe pairs in place and moves each row element to its new slot.
  /// It does nothing when there are fewer than two entries or a reflected member is missing.
  /// </summary>
  private static void SortList(InventoryGui gui)
  {
    if (AvailableField?.GetValue(gui) is not IList available || available.Count < 2 ||
        PairRecipe == null || PairElement == null || PairCanCraft == null) return;
    var entries = new List<Entry>(available.Count);
    for (var index = 0; index < available.Count; index++)
    {
      var pair = available[index]!;
      // A pair without a recipe or item aborts before the list is cleared, so the game's order
      // stays as it was.
      if (PairRecipe.GetValue(pair, null) is not Recipe recipe || recipe.m_item == null)
        return;
      entries.Add(new Entry
      {
        Pair = pair, Index = index,
        Element = PairElement.GetValue(pair, null) as GameObject,
        Info = InfoOf(recipe),
        CanCraft = (bool)PairCanCraft.GetValue(pair, null)!,
        Name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name),
        Quality = PairItem?.GetValue(pair, null) is ItemDrop.ItemData item ? item.m_quality : 0,
      });
    }
    // Compare ends on the original index, so the result is fully determined even though List.Sort
    // is not stable.
    entries.Sort(Compare);
    // Refilled in sorted order so anything the game reads later matches the screen.
    available.Clear();
    for (var index = 0; index < entries.Count; index++)
    {
      available.Add(entries[index].Pair);
      if (entries[index].Element != null &&
          entries[index].Element!.transform is RectTransform element)
        element.anchoredPosition = new Vector2(0f, index * -gui.m_recipeListSpace);
    }
  }

  // What can be crafted now first, then the kinds, their strength, the name,
  // the quality and the original order.
  private static int Compare(Entry a, Entry b)
  {
    // true.CompareTo(false) is 1, so recipes that can be crafted now come first.
    var order = b.CanCraft.CompareTo(a.CanCraft);
    if (order == 0) order = GroupKey(a.Info).CompareTo(GroupKey(b.Info));
    // Strength is compared in descending order, as is Total, and quality further down.
    if (order == 0) order = b.Info.Main.CompareTo(a.Info.Main);
    if (order == 0) order = b.Info.Total.CompareTo(a.Info.Total);
    if (order == 0) order = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
    if (order == 0) order = b.Quality.CompareTo(a.Quality);
    return order == 0 ? a.Index.CompareTo(b.Index) : order;
  }

  // Built on the crafting panel from copies of the repair button.
  private static bool EnsureTabs(InventoryGui gui)
  {
    // Built once, then reused; a failed build leaves _root null, so the next call tries again.
    if (_root != null) return true;
    Tabs.Clear();
    if (gui.m_repairButton == null || gui.m_crafting == null) return false;
    var go = new GameObject(RootName, typeof(RectTransform));
    _root = (RectTransform)go.transform;
    _root.SetParent(gui.m_crafting, false);
    // The root is anchored to the panel's top-left corner with a top-right pivot, so
    // anchoredPosition places the column's top-right corner.
    _root.anchorMin = _root.anchorMax = new Vector2(0f, 1f);
    _root.pivot = new Vector2(1f, 1f);
    _root.sizeDelta = new Vector2(TabWidth, 0f);
    // Labels copy the font of the game's craft tab when it exists.
    var font = gui.m_tabCraft != null ? gui.m_tabCraft.GetComponentInChildren<TMP_Text>(true) : null;
    for (var biome = AllTab; biome < TabTokens.Length; biome++)
    {
      var tab = MakeTab(gui.m_repairButton.gameObject, font, biome);
      // If any button fails, the whole column is torn down.
      if (tab == null) { UnityEngine.Object.Destroy(go); _root = null; Tabs.Clear(); return false; }
      Tabs.Add(tab);
    }
    return true;
  }

  /// <summary>
  /// Clones the repair button into a labelled tab for one biome. It returns null when the clone has
  /// no Button or Text child.
  /// </summary>
  private static Tab? MakeTab(GameObject template, TMP_Text? font, int biome)
  {
    var go = UnityEngine.Object.Instantiate(template, _root!, false);
    go.name = "tab_" + (biome == AllTab ? "all" : biome.ToString());
    go.SetActive(true);
    // What the template carries besides the button.
    foreach (var tooltip in go.GetComponentsInChildren<UITooltip>(true))
      UnityEngine.Object.DestroyImmediate(tooltip);
    foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
      UnityEngine.Object.DestroyImmediate(pad);
    foreach (var color in go.GetComponentsInChildren<ButtonImageColor>(true))
      UnityEngine.Object.DestroyImmediate(color);
    TMP_Text text = null!;
    GameObject glow = null!;
    // Runs backwards because destroying a child shifts the indexes of later children. It keeps one
    // Text child and the Glow children and destroys every other child.
    for (var index = go.transform.childCount - 1; index >= 0; index--)
    {
      var child = go.transform.GetChild(index);
      if (child.name == "Text" && text == null) text = child.GetComponent<TMP_Text>();
      else if (child.name == "Glow") glow = child.gameObject;
      else UnityEngine.Object.DestroyImmediate(child.gameObject);
    }
    var button = go.GetComponent<Button>();
    if (button == null || text == null) { UnityEngine.Object.Destroy(go); return null; }
    // A new event drops the click listeners copied from the repair button.
    button.onClick = new Button.ButtonClickedEvent();
    // The lambda captures the method parameter, so each button keeps its own biome.
    button.onClick.AddListener(new UnityAction(() => { OnTab(biome); }));
    button.interactable = true;
    text.gameObject.SetActive(true);
    if (font != null)
    {
      text.font = font.font;
      text.fontSharedMaterial = font.fontSharedMaterial;
    }
    text.text = Localization.instance.Localize(
        biome == AllTab ? "$quaveto_tab_all" : TabTokens[biome]);
    text.enableAutoSizing = true;
    text.fontSizeMin = 9f;
    text.fontSizeMax = 16f;
    text.textWrappingMode = TextWrappingModes.Normal;
    text.alignment = TextAlignmentOptions.Center;
    text.raycastTarget = false;
    var textRect = (RectTransform)text.transform;
    textRect.anchorMin = Vector2.zero;
    textRect.anchorMax = Vector2.one;
    textRect.pivot = new Vector2(0.5f, 0.5f);
    textRect.anchoredPosition = Vector2.zero;
    // With stretched anchors, this insets the label 5 units on the left and right and 2 on the top
    // and bottom.
    textRect.sizeDelta = new Vector2(-10f, -4f);
    if (glow != null)
    {
      var shade = glow.GetComponent<Image>();
      if (shade != null)
      {
        var color = shade.color;
        color.a = 0.9f;
        shade.color = color;
        shade.raycastTarget = false;
      }
      // Glow stays off until ShowTabs marks the selected tab.
      glow.SetActive(false);
    }
    var rect = (RectTransform)go.transform;
    rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
    rect.pivot = new Vector2(1f, 1f);
    return new Tab { Biome = biome, Root = go, Rect = rect, Text = text, Glow = glow };
  }

  /// <summary>
  /// Hides the column when either the station or the counts are null. Otherwise it places the
  /// column below the repair button and down to the bottom of the list, showing All plus each biome
  /// with recipes.
  /// </summary>
  private static void ShowTabs(InventoryGui gui, string? station, int[]? counts, int selected)
  {
    _tabStation = station;
    if (station == null || counts == null)
    {
      if (_root != null) _root.gameObject.SetActive(false);
      return;
    }
    if (!EnsureTabs(gui)) return;
    _root!.gameObject.SetActive(true);
    var panel = gui.m_crafting;
    var corners = new Vector3[4];
    ((RectTransform)gui.m_repairButton.transform).GetWorldCorners(corners);
    var right = panel.InverseTransformPoint(corners[2]);
    var top = panel.InverseTransformPoint(corners[0]);
    // The bottom of the list limits the column.
    ((gui.m_recipeListRoot.parent as RectTransform) ?? gui.m_recipeListRoot)
        .GetWorldCorners(corners);
    var bottom = panel.InverseTransformPoint(corners[0]).y;
    var rect = panel.rect;
    var columnTop = top.y - Gap;
    // Converts panel-local points into an offset from the root's top-left anchor.
    _root.anchoredPosition = new Vector2(right.x - rect.xMin, columnTop - rect.yMax);
    var shown = 0;
    foreach (var tab in Tabs)
      if (tab.Biome == AllTab || counts[tab.Biome] > 0) shown++;
    // Worked example: 400 units for 5 buttons gives (400 - 16) / 5 = 76.8, clamped to 44. 300
    // units for 11 buttons gives 23.6, clamped to 24.
    var height = Mathf.Clamp((columnTop - bottom - Gap * (shown - 1)) / Mathf.Max(1, shown),
        24f, 44f);
    var y = 0f;
    foreach (var tab in Tabs)
    {
      var on = tab.Biome == AllTab || counts[tab.Biome] > 0;
      tab.Root.SetActive(on);
      if (!on) continue;
      tab.Rect.sizeDelta = new Vector2(TabWidth, height);
      tab.Rect.anchoredPosition = new Vector2(0f, y);
      y -= height + Gap;
      var active = tab.Biome == selected;
      if (tab.Glow != null) tab.Glow.SetActive(active);
      tab.Text.color = active ? SelectedText : Color.white;
    }
  }

  /// <summary>
  /// Stores the choice for the station whose tabs are showing and rebuilds the panel, which runs
  /// the prefix again with the new filter.
  /// </summary>
  private static void OnTab(int biome)
  {
    if (_tabStation == null) return;
    SelectedTab[_tabStation] = biome;
    var gui = InventoryGui.instance;
    if (gui == null || UpdateCraftingPanel == null) return;
    UpdateCraftingPanel(gui, false);
    // Back to the top of the list.
    if (gui.m_recipeListScroll != null) gui.m_recipeListScroll.value = 1f;
  }

  /// <summary>
  /// Cached per recipe. Biome runs from 0 to 9; Sub orders kinds within a group; Main is the
  /// strength compared first, and Total the second comparison.
  /// </summary>
  private sealed class Info
  {
    internal int Biome;
    internal Kind Kind;
    internal int Sub;
    // Food only.
    internal int Fork;
    internal float Main;
    internal float Total;
  }

  [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
  private static class RecipeListPatch
  {
    /// <summary>
    /// Runs before the game builds the rows. It filters the recipes list in place and passes the
    /// sort setting to Postfix through __state.
    /// </summary>
    private static void Prefix(InventoryGui __instance, List<Recipe> recipes,
      out bool __state)
    {
      __state = false;
      try
      {
        var station = ActiveStation();
        var tabs = station != null && _enabled != null && _enabled.Value;
        // Tabs are hidden at unlisted stations and when the feature is disabled.
        if (!tabs) ShowTabs(__instance, null, null, AllTab);
        if (station == null) return;
        // Sorting is decided separately, so it can run with tabs turned off.
        __state = _sort != null && _sort.Value;
        if (!tabs || recipes == null) return;
        var counts = new int[TabTokens.Length];
        foreach (var recipe in recipes)
          if (recipe != null) counts[InfoOf(recipe).Biome]++;
        // A saved tab whose biome has no recipes at the moment falls back to All.
        if (!SelectedTab.TryGetValue(station, out var selected) ||
            (selected != AllTab && counts[selected] == 0)) selected = AllTab;
        ShowTabs(__instance, station, counts, selected);
        if (selected != AllTab)
          recipes.RemoveAll(r => r == null || InfoOf(r).Biome != selected);
      }
      catch (Exception ex) { WarnOnce(ex); }
    }

    /// <summary>
    /// Sorts only when Prefix found a listed station with sorting on.
    /// </summary>
    private static void Postfix(InventoryGui __instance, bool __state)
    {
      if (!__state) return;
      try { SortList(__instance); }
      catch (Exception ex) { WarnOnce(ex); }
    }
  }

  /// <summary>
  /// One tab button and the parts ShowTabs updates.
  /// </summary>
  private sealed class Tab
  {
    internal int Biome;
    internal GameObject Root = null!;
    internal RectTransform Rect = null!;
    internal TMP_Text Text = null!;
    internal GameObject? Glow;
  }

  /// <summary>
  /// One row of the game's list. Pair is the game's object put back in sorted order, and Index is
  /// its original position for the final tiebreak.
  /// </summary>
  private struct Entry
  {
    internal object Pair;
    internal GameObject? Element;
    internal Info Info;
    internal bool CanCraft;
    internal string Name;
    internal int Quality;
    internal int Index;
  }

  /// <summary>
  /// The declaration order doesn't decide sorting; GroupKey assigns the order.
  /// </summary>
  private enum Kind { Food, Weapon, Armor, Tool, Ammo, Other }
}
