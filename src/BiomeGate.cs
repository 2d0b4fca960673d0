using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// EN: Hardcore rule, off by default. Until the trophy of a biome's boss hangs on its stone
/// at the starting altar, the weapons, armor, shields, arrows and bolts of the biomes after
/// it count as level 1 at ClosedPercent of their damage, armor and block, and cannot be
/// upgraded past level 1. An item's tier is the higher of its recipe's idol tier and its
/// crafting tab tier. Everything comes off the moment the rule is off.
/// RU: Хардкорное правило, по умолчанию выключено. Пока трофей босса биома не висит на своём
/// камне у алтаря, оружие, броня, щиты, стрелы и болты следующих биомов считаются 1-го уровня,
/// дают ClosedPercent урона, брони и блока и не улучшаются выше 1-го уровня. Тир вещи - больший
/// из тира идола рецепта и тира вкладки ремесла. Выключение правила снимает всё.
/// </summary>
internal static class BiomeGate
{
    internal const string Section = "BiomeGate";
    private const string KeyPrefix = "quaveto_altar_";
    private const int Tiers = 8;

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<string> _trophies = null!;
    private static ConfigEntry<int> _closedPercent = null!;
    private static ConfigEntry<bool> _message = null!;

    internal static void Bind(ConfigFile config)
    {
        int order = 0;
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", false,
            "EN: Hardcore rule, off by default. Biome gates: until the trophy of a biome's "
            + "boss hangs on its stone at the starting altar, the weapons, armor, shields, "
            + "arrows and bolts of the next biomes count as level 1 (gear upgraded before the "
            + "gates came on too) at ClosedPercent of their damage, armor and block and cannot "
            + "be upgraded past level 1 (no Eikthyr trophy on the altar: Black Forest gear is "
            + "weak and stays at level 1). It counts for the whole server. Food, class amulets, "
            + "gems and the Vegvisir are not touched. "
            + "RU: Хардкорное правило, по умолчанию выключено. Ворота биомов: пока трофей "
            + "босса биома не висит на своём камне у алтаря в стартовой зоне, оружие, броня, "
            + "щиты, стрелы и болты следующих биомов считаются 1-го уровня (и улучшенные до "
            + "включения ворот) и дают ClosedPercent своего урона, брони и блока, выше 1-го "
            + "уровня не улучшаются (без трофея Эйктюра на алтаре снаряжение Чёрного леса "
            + "слабое и остаётся 1-го уровня). Считается на весь сервер. Еда, классовые "
            + "амулеты, самоцветы и Вегвизир не затрагиваются.",
            synced: true, order: order++);
        _trophies = ConfigCategories.BindConfig(config, Section, "AltarTrophies",
            DefaultTrophies,
            "EN: Boss trophies in biome order, comma separated: the first opens the Black "
            + "Forest, the second the Swamp and so on. A trophy counts once it hangs on its "
            + "stone at the starting altar (world key quaveto_altar_<trophy>, devcommands "
            + "setkey/removekey work too). A trophy that has no stone in the game counts by "
            + "the boss's world key of [Levels] BossKeys at the same place. "
            + "RU: Трофеи боссов по порядку биомов, через запятую: первый открывает Чёрный лес, "
            + "второй Болото и так далее. Трофей засчитывается, когда висит на своём камне у "
            + "алтаря в стартовой зоне (ключ мира quaveto_altar_<трофей>, работают и setkey/removekey "
            + "в devcommands). Трофей, у которого в игре нет камня, засчитывается по мировому "
            + "ключу босса из [Levels] BossKeys на том же месте.",
            synced: true, order: order++);
        _closedPercent = ConfigCategories.BindConfig(config, Section, "ClosedPercent", 10,
            "EN: Percent of its damage, armor and block a closed biome's item keeps, at any "
            + "level. 10 = 90% weaker. "
            + "RU: Сколько процентов урона, брони и блока сохраняет вещь закрытого биома, на "
            + "любом уровне. 10 = на 90% слабее.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 100));
        _message = ConfigCategories.BindConfig(config, Section, "Message", true,
            "EN: A message when you equip gear of a closed biome, and when a biome opens. "
            + "Personal. "
            + "RU: Сообщение, когда надеваете вещь закрытого биома, и когда биом открывается. "
            + "Личная настройка.",
            synced: false, order: order++);

        _enabled.SettingChanged += (_, _) => { _openAt = -1f; };
        _trophies.SettingChanged += (_, _) => { _trophyList = null; _openAt = -1f; };
    }

    private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;

    internal static void Invalidate()
    {
        _itemsDb = null;
    }

    /// <summary>
    /// EN: the default boss trophies, one per biome gate. RU: трофеи боссов по умолчанию,
    /// по одному на ворота биома.
    /// </summary>
    private const string DefaultTrophies =
        "TrophyEikthyr, TrophyTheElder, TrophyBonemass, TrophyDragonQueen, TrophyGoblinKing, "
        + "TrophySeekerQueen, TrophyFader";

    private static string[]? _trophyList;
    private static string[]? _altarKeys;
    private static ObjectDB? _itemsDb;

    private static string[] Trophies()
    {
        if (_trophyList == null)
        {
            List<string> parsed = new List<string>();
            foreach (string raw in (_trophies?.Value ?? "").Split(new[] { ',' }))
            {
                string name = raw.Trim();
                if (name.Length > 0)
                {
                    parsed.Add(name);
                }
            }

            _trophyList = parsed.ToArray();
            _altarKeys = new string[_trophyList.Length];
            for (int i = 0; i < _trophyList.Length; i++)
            {
                _altarKeys[i] = (KeyPrefix + _trophyList[i]).ToLowerInvariant();
            }
        }

        return _trophyList;
    }

    /// <summary>
    /// EN: the stone's trophy prefab name becomes its world key: "quaveto_altar_trophyeikthyr".
    /// RU: имя префаба трофея на камне становится ключом мира.
    /// </summary>
    private static string AltarKey(string trophy)
    {
        return (KeyPrefix + trophy).ToLowerInvariant();
    }

    /// <summary>
    /// EN: 0..7: how many biomes are open, counting the trophies in order. A trophy counts by
    /// its altar world key or, when no boss stone in the game holds it, by the boss's world
    /// key of [Levels] BossKeys at the same place. RU: 0..7: сколько биомов открыто, по
    /// трофеям по порядку. Трофей засчитывается по ключу алтаря, а если ни один камень
    /// босса в игре его не держит, по мировому ключу босса из [Levels] BossKeys.
    /// </summary>
    internal static int OpenTier
    {
        get
        {
            if (Time.time >= _openAt)
            {
                Refresh();
            }

            return _open;
        }
    }

    private static void Refresh()
    {
        // EN: rechecked at most once a second. RU: перепроверка не чаще раза в секунду.
        _openAt = Time.time + 1f;
        ZoneSystem zones = ZoneSystem.instance;
        // When the rule is off or there is no ZoneSystem, everything counts as open (7). Closed()
        // then gates nothing.
        int open = Tiers - 1;
        if (_enabled != null && _enabled.Value && zones != null)
        {
            // Finds the first boss whose trophy is not done. It stops at the first gap, so a later
            // trophy never opens a tier while an earlier one is missing. Example: trophies 1 and 3
            // on the altar and trophy 2 missing gives an open tier of 1.
            for (open = 0; open < Tiers - 1 && Done(zones, open); open++)
            {
            }
        }

        int previous = _open;
        bool sameSession = zones != null && ReferenceEquals(zones, _openZones);
        bool wasOn = _openOn;
        _open = open;
        _openZones = zones;
        _openOn = _enabled != null && _enabled.Value;
        // The opening note fires only when the tier rises within the same ZoneSystem with the rule
        // on at both checks. Joining a world, or switching the rule on, therefore does not show a
        // burst of "way is open" lines for biomes that were already open.
        if (sameSession && wasOn && _openOn && open > previous && _message != null && _message.Value
            && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(
                MessageHud.MessageType.Center,
                string.Format(L("The way is open: {0}. Its gear works in full.",
                    "Путь открыт: {0}. Снаряжение этого биома работает в полную силу."),
                    L(BiomeEn[open], BiomeRu[open])));
        }
    }

    /// <summary>
    /// EN: boss i done: its altar key is set, or its trophy has no stone and the boss's world
    /// key is set. The latter is judged only once the ZNetScene is up. RU: босс i пройден:
    /// ключ алтаря стоит, или у трофея нет камня и стоит мировой ключ босса. Второе
    /// проверяется только когда ZNetScene уже есть.
    /// </summary>
    private static bool Done(ZoneSystem zones, int i)
    {
        string[] trophies = Trophies();
        // A list shorter than the seven gates counts the missing places as done. An empty list
        // opens every biome.
        if (i >= trophies.Length)
        {
            return true;
        }

        if (zones.GetGlobalKey(_altarKeys![i]))
        {
            return true;
        }

        // The stones must be read before the "no stone" test. Until a ZNetScene exists,
        // _stoneScene stays null and only the altar key can count.
        EnsureStones();
        // The fallback is limited to trophies that no stone prefab takes. A trophy that does have
        // a stone counts only once it actually hangs there.
        if (_stoneScene != null && !StoneTrophies.Contains(trophies[i]))
        {
            // The boss key is matched by position: place i in AltarTrophies pairs with place i of
            // [Levels] BossKeys. Reordering one list without the other pairs a trophy with the
            // wrong key.
            string? key = Levels.BossKeyAt(i);
            return !string.IsNullOrEmpty(key) && zones.GetGlobalKey(key!);
        }

        return false;
    }

    /// <summary>
    /// EN: the display name of the boss at place i, for the chat lines. RU: имя босса на
    /// месте i, для строк чата.
    /// </summary>
    private static string BossName(int index)
    {
        string? key = Levels.BossKeyAt(index);
        if (!string.IsNullOrEmpty(key))
        {
            return LevelWindow.BossName(key!);
        }

        string[] trophies = Trophies();
        GameObject? prefab = index < trophies.Length && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(trophies[index])
            : null;
        string? named = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
        // Falls back from the localized item name to the raw trophy name, and then to "?" when the
        // index lies past the list.
        return named == null ? (index < trophies.Length ? trophies[index] : "?") : Levels.Localize(named);
    }

    /// <summary>
    /// EN: boss stone prefab name to the trophy its item stand takes. RU: имя префаба камня
    /// босса и трофей, который принимает его подставка.
    /// </summary>
    private static readonly Dictionary<string, string> StonePrefabs = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// EN: the trophies the boss stones take. RU: трофеи, которые принимают камни боссов.
    /// </summary>
    private static readonly HashSet<string> StoneTrophies = new HashSet<string>(StringComparer.Ordinal);

    // EN: the scene the boss stones were read from: a new ZNetScene re-arms the read.
    // RU: сцена, из которой прочитаны камни боссов: новый ZNetScene читает их заново.
    private static ZNetScene? _stoneScene;

    /// <summary>
    /// EN: the server scan's state: done, the stone prefab and the resume index within it.
    /// RU: состояние серверного скана: завершён, префаб камня и точка возобновления в нём.
    /// </summary>
    private static bool _scanDone;

    private static int _scanStone;
    private static int _scanIndex;
    private static List<string>? _scanPrefabs;
    private const int ScanStepsPerFrame = 40;
    private static readonly List<ZDO> Found = new List<ZDO>();
    private static float _nextTick;

    private static void EnsureStones()
    {
        ZNetScene scene = ZNetScene.instance;
        // Reading is skipped while the same ZNetScene stays, so the prefab walk runs once per
        // scene.
        if (scene == null || scene == _stoneScene)
        {
            return;
        }

        _stoneScene = scene;
        StonePrefabs.Clear();
        StoneTrophies.Clear();
        foreach (GameObject prefab in scene.m_prefabs)
        {
            BossStone? stone = prefab != null ? prefab.GetComponentInChildren<BossStone>(true) : null;
            ItemStand? stand = stone != null ? stone.m_itemStand : null;
            // Only the first supported item of a stand is taken as the stone's trophy. Stands with
            // no supported item are not counted as stones.
            if (stand?.m_supportedItems == null || stand.m_supportedItems.Count == 0
                || stand.m_supportedItems[0] == null)
            {
                continue;
            }

            string trophy = stand.m_supportedItems[0].gameObject.name;
            StonePrefabs[prefab!.name] = trophy;
            StoneTrophies.Add(trophy);
        }

        List<string> listed = new List<string>();
        foreach (KeyValuePair<string, string> row in StonePrefabs)
        {
            listed.Add(row.Key + "=" + row.Value);
        }

        Shared.Log.LogInfo("QUAVETO: biome gates — boss stones: "
            + (listed.Count > 0 ? string.Join(", ", listed.ToArray()) : "none found") + ".");
    }

    /// <summary>
    /// EN: sets a listed trophy's altar world key once; keys are never taken down here.
    /// RU: ставит ключ алтаря трофея из списка один раз; ключи здесь не снимаются.
    /// </summary>
    private static void SetAltarKey(string trophy, string where)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || string.IsNullOrEmpty(trophy)
            || Array.IndexOf(Trophies(), trophy) < 0)
        {
            return;
        }

        string key = AltarKey(trophy);
        // The key is set once and never cleared here. Taking a trophy off a stone does not close
        // the biome again; only removekey does that.
        if (zones.GetGlobalKey(key))
        {
            return;
        }

        zones.SetGlobalKey(key);
        // Forces the next OpenTier read to recheck at once instead of waiting up to a second.
        _openAt = -1f;
        Shared.Log.LogInfo("QUAVETO: biome gates — " + trophy + " is on the altar (" + where + "), "
            + "world key " + key + ".");
    }

    /// <summary>
    /// EN: server only: every boss stone instance that holds an item sets its trophy's key,
    /// including stones that were already full. Done in parts, a fixed number of steps per
    /// frame. RU: только сервер: каждый экземпляр камня босса с предметом ставит ключ своего
    /// трофея, включая уже заполненные камни. По частям, фиксированное число шагов за кадр.
    /// </summary>
    private static void Scan()
    {
        if (_scanPrefabs == null)
        {
            EnsureStones();
            if (_stoneScene == null)
            {
                return;
            }

            _scanPrefabs = new List<string>(StonePrefabs.Keys);
            _scanStone = 0;
            _scanIndex = 0;
            Found.Clear();
        }

        // Each pass is one bounded call into the ZDO walk. This spreads a large world over many
        // frames; 40 steps per frame caps the work in each Update.
        for (int step = 0; step < ScanStepsPerFrame; step++)
        {
            if (_scanStone >= _scanPrefabs.Count)
            {
                _scanDone = true;
                return;
            }

            string prefab = _scanPrefabs[_scanStone];
            // A false result means this prefab's walk is still going. _scanIndex holds its resume
            // point, so the same prefab continues on the next step.
            if (!ZDOMan.instance!.GetAllZDOsWithPrefabIterative(prefab, Found, ref _scanIndex))
            {
                continue;
            }

            foreach (ZDO zdo in Found)
            {
                // A nonzero item hash on the ZDO means the stand holds something. Stones filled
                // before the mod came in open their gate this way too.
                if (zdo != null && zdo.GetInt(ZDOVars.s_item, 0) != 0)
                {
                    SetAltarKey(StonePrefabs[prefab], "server scan");
                }
            }

            Found.Clear();
            // Resets the resume index for the next prefab. Without this reset, the next prefab
            // would start mid-way.
            _scanIndex = 0;
            _scanStone++;
        }
    }

    /// <summary>
    /// EN: Filled once per ObjectDB: every recipe's weapon, armor, shield or ammo with its
    /// idol tier and crafting tab tier. RU: Заполняется один раз на ObjectDB: оружие, броня,
    /// щиты и боеприпасы каждого рецепта с тиром идола и тиром вкладки ремесла.
    /// </summary>
    private static void EnsureItems()
    {
        ObjectDB db = ObjectDB.instance;
        // Waits for ZNetScene because the tier lookups below depend on prefabs. The table is
        // rebuilt only when the ObjectDB instance changes or Invalidate clears it.
        if (db == null || db == _itemsDb || ZNetScene.instance == null)
        {
            return;
        }

        _itemsDb = db;
        Items.Clear();
        Ungated.Clear();
        if (db.m_recipes != null)
        {
        foreach (Recipe recipe in db.m_recipes)
        {
            ItemDrop.ItemData.SharedData? shared = recipe != null ? recipe.m_item?.m_itemData?.m_shared : null;
            // The first recipe for a SharedData wins; later recipes with the same item are
            // skipped.
            if (shared == null || Items.ContainsKey(shared))
            {
                continue;
            }

            Kind kind;
            int idol;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Ammo)
            {
                kind = Kind.Ammo;
                idol = ArmorLevels.AmmoTier(recipe!.m_item.name);
            }
            else if (type == ItemDrop.ItemData.ItemType.Shield)
            {
                kind = Kind.Shield;
                // -2 marks gear with no stat to scale: a shield with no block, armor with no
                // armor, or a weapon with no combat damage. Such items are left out of both
                // tables.
                idol = shared.m_blockPower > 0f ? ForgeLimits.Tier(recipe!) : -2;
            }
            else if (type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder)
            {
                kind = Kind.Armor;
                idol = shared.m_armor > 0f || shared.m_armorPerLevel > 0f
                    ? ForgeLimits.Tier(recipe!) : -2;
            }
            else if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                && type != ItemDrop.ItemData.ItemType.Bow)
            {
                continue;
            }
            else
            {
                kind = Kind.Weapon;
                idol = Combat(shared.m_damages) > 0f ? ForgeLimits.Tier(recipe!) : -2;
            }

            if (idol == -2)
            {
                continue;
            }

            int tab = CraftTabs.RecipeTier(recipe!);
            // The higher tier wins. Example: idol tier 2 and tab tier 3 gives tier 3, so the item
            // is closed until three trophies are on the altar.
            int tier = Math.Max(idol, tab);
            Gated info = new Gated { Kind = kind, Tier = tier, Idol = idol, Tab = tab };
            // Tier 0 (Meadows), negative tiers and tiers of 7 and above are never gated. They are
            // kept in Ungated only so the console can show their tiers.
            if (tier <= 0 || tier >= Tiers)
            {
                Ungated[shared] = info;
                continue;
            }

            Items[shared] = info;
        }
        }
    }

    /// <summary>
    /// EN: the sum of the combat damage types. RU: сумма боевых типов урона.
    /// </summary>
    private static float Combat(HitData.DamageTypes d)
    {
        // Spirit is left out of this sum, so a weapon with only spirit damage is not treated as
        // combat gear, although its spirit damage is still scaled when it is gated.
        return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison;
    }

    private static bool Closed(ItemDrop.ItemData.SharedData? shared)
    {
        if (shared == null || _enabled == null || !_enabled.Value)
        {
            return false;
        }

        int open = OpenTier;
        // With everything open, the item table does not need to be built.
        if (open >= Tiers - 1)
        {
            return false;
        }

        EnsureItems();
        // An item is closed when its tier lies past the open tier. Example: open 2 (Swamp) closes
        // tier 3 (Mountains) and above.
        return Items.TryGetValue(shared, out Gated info) && info.Tier > open;
    }

    /// <summary>
    /// EN: the fraction a closed item keeps: the rule's knob, 10 percent by default. RU:
    /// сколько вещь закрытого биома сохраняет: ручка правила, по умолчанию 10%.
    /// </summary>
    private static float ClosedFactor => Mathf.Clamp(_closedPercent?.Value ?? 10, 0, 100) / 100f;

    /// <summary>
    /// EN: 1 for an item that is not closed. RU: 1 для вещи, которая не закрыта.
    /// </summary>
    internal static float Factor(ItemDrop.ItemData? item)
    {
        return Closed(item?.m_shared) ? ClosedFactor : 1f;
    }

    internal static bool UpgradeLocked(Recipe? recipe)
    {
        return Closed(recipe?.m_item?.m_itemData?.m_shared);
    }

    /// <summary>
    /// EN: a closed item's quality argument above 1 reads as level 1. RU: аргумент качества
    /// закрытой вещи выше 1 читается как 1-й уровень.
    /// </summary>
    private static void AtLevelOne(ItemDrop.ItemData? item, ref int quality)
    {
        // Only qualities above 1 are lowered. A call made for level 1 or 0 passes through
        // unchanged.
        if (quality > 1 && Closed(item?.m_shared))
        {
            quality = 1;
        }
    }

    /// <summary>
    /// EN: the forge line: which boss's trophy the upgrade waits for. RU: строка кузницы:
    /// трофея какого босса ждёт улучшение.
    /// </summary>
    private static string LockText()
    {
        int open = OpenTier;
        return string.Format(L("Upgrades open after the trophy of {0} is on the altar",
            "Улучшение откроется, когда трофей босса «{0}» будет на алтаре"),
            BossName(Mathf.Clamp(open, 0, Tiers - 1)));
    }

    private static string? Line(ItemDrop.ItemData? item)
    {
        if (!Closed(item?.m_shared))
        {
            return null;
        }

        return string.Format(CultureInfo.InvariantCulture,
            L("The trophy of {0} is not on the altar: this gear counts as level 1 at {1}% "
              + "and cannot be upgraded past level 1.",
              "Трофей босса «{0}» не на алтаре: вещь считается 1-го уровня и работает на {1}%, "
              + "улучшение выше 1-го уровня закрыто."),
            BossName(OpenTier), Mathf.Round(ClosedFactor * 100f));
    }

    /// <summary>
    /// EN: one line when a closed item is equipped, for the local player only. RU: одна
    /// строка при надевании закрытой вещи, только для локального игрока.
    /// </summary>
    private static void Tell(Humanoid? who, ItemDrop.ItemData? item)
    {
        // Equipping also runs for other humanoids, so the note is limited to the local player.
        if (_message == null || !_message.Value || who == null || who != Player.m_localPlayer)
        {
            return;
        }

        string? line = Line(item);
        if (line != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, line!);
        }
    }

    internal static void RegisterCommand()
    {
        new Terminal.ConsoleCommand("g3a3gate",
            "[QUAVETO] g3a3gate: biome gates — trophies on the altar, the open biome, and the "
            + "tier and factor of every equipped item",
            args =>
            {
                Player? player = Player.m_localPlayer;
                if (player == null || ZoneSystem.instance == null)
                {
                    return "start a world first";
                }

                // The console check forces a fresh read so it shows the current state, not a value
                // up to a second old.
                _openAt = -1f;
                int open = OpenTier;
                EnsureItems();
                List<string> lines = new List<string>();
                string[] trophies = Trophies();
                StringBuilder names = new StringBuilder();
                for (int i = 0; i < trophies.Length; i++)
                {
                    names.Append(i == 0 ? "" : ", ").Append(trophies[i])
                        .Append(ZoneSystem.instance.GetGlobalKey(_altarKeys![i]) ? " +" : " -");
                }

                lines.Add("QUAVETO gates: " + (_enabled != null && _enabled.Value ? "on" : "OFF")
                    + ", open up to " + BiomeEn[open] + " (tier " + open + "); altar: "
                    + names);
                foreach (ItemDrop.ItemData equipped in player!.GetInventory().GetEquippedItems())
                {
                    if (equipped?.m_shared == null)
                    {
                        continue;
                    }

                    string name = equipped.m_dropPrefab != null
                        ? equipped.m_dropPrefab.name : equipped.m_shared.m_name;
                    string head = name + " L" + equipped.m_quality;
                    if (!Items.TryGetValue(equipped.m_shared, out Gated info)
                        && !Ungated.TryGetValue(equipped.m_shared, out info))
                    {
                        lines.Add("  " + head + ": no tier (not gear with a recipe) — not gated");
                        continue;
                    }

                    // Factor goes through Closed. With the rule off it gives 100% even for items
                    // listed in the table.
                    float factor = Factor(equipped);
                    lines.Add("  " + head + ": " + info.Kind + ", idol tier " + info.Idol
                        + ", tab tier " + info.Tab + " -> tier " + info.Tier + ", factor " + Pct(factor)
                        + (info.Kind == Kind.Weapon || info.Kind == Kind.Ammo
                            ? ", damage " + Mathf.Round(Combat(equipped.GetDamage())) : "")
                        + (info.Kind == Kind.Armor ? ", armor " + equipped.GetArmor() : "")
                        + (info.Kind == Kind.Shield
                            ? ", block " + Mathf.Round(equipped.GetBaseBlockPower() * factor) : ""));
                }

                foreach (string line in lines)
                {
                    args.Context?.AddString(line);
                    Shared.Log.LogInfo(line);
                }

                return true;
            });
    }

    /// <summary>
    /// EN: the Russian report rows of the gates. RU: русские строки отчёта о воротах.
    /// </summary>
    internal static void Report(StringBuilder sb)
    {
        sb.AppendLine("== ВОРОТА БИОМОВ: трофеи на алтаре ==");
        if (_enabled == null || !_enabled.Value)
        {
            sb.AppendLine("Выключены ([BiomeGate] Enabled = false).");
            sb.AppendLine();
            return;
        }

        // Forces a fresh read so the report matches the keys as they stand.
        _openAt = -1f;
        int open = OpenTier;
        EnsureItems();
        ZoneSystem zones = ZoneSystem.instance;
        string[] trophies = Trophies();
        StringBuilder names = new StringBuilder();
        for (int i = 0; i < trophies.Length; i++)
        {
            // EN: a trophy with no stone is marked, with the world key it is judged by.
            // RU: трофей без камня помечен, со своим мировым ключом.
            bool on = zones != null && zones.GetGlobalKey(_altarKeys![i]);
            names.Append(i == 0 ? "" : ", ").Append(trophies[i])
                .Append(on ? " — на алтаре" : " — нет");
            if (_stoneScene != null && !StoneTrophies.Contains(trophies[i]))
            {
                names.Append(" (камня нет, ключ ").Append(Levels.BossKeyAt(i) ?? "?").Append(')');
            }
        }

        int[] items = new int[Tiers];
        foreach (Gated info in Items.Values)
        {
            // Items holds only tiers 1..7, which keeps this index inside the array.
            items[info.Tier]++;
        }

        StringBuilder tabs = new StringBuilder();
        // EN: tiers 1..7 in order. RU: тиры 1..7 по порядку.
        for (int tier = 1; tier < Tiers; tier++)
        {
            tabs.Append(tier == 1 ? "" : ", ").Append(BiomeRu[tier]).Append(' ').Append(items[tier]);
        }

        sb.AppendLine("Открыто сейчас: " + BiomeRu[open] + " (тир " + open + "). " + names);
        sb.AppendLine("Вещи закрытых биомов: " + Pct(ClosedFactor)
            + " урона, брони и блока на любом уровне, улучшение выше 1-го уровня закрыто. "
            + "Вещей под воротами по тирам: " + tabs + ".");
        sb.AppendLine();
    }

    /// <summary>
    /// EN: "90%". RU: "90%".
    /// </summary>
    private static string Pct(float factor)
    {
        return (Mathf.Round(factor * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// EN: biome names by tier 0..7, Meadows through Deep North. RU: имена биомов по тиру
    /// 0..7, от Лугов до Глубокого Севера.
    /// </summary>
    private static readonly string[] BiomeEn =
        { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

    private static readonly string[] BiomeRu =
        { "Луга", "Чёрный лес", "Болото", "Горы", "Равнины", "Туманные земли", "Пепельные земли", "Глубокий Север" };

    private static readonly string[] BiomeOfRu =
        { "Лугов", "Чёрного леса", "Болота", "Гор", "Равнин", "Туманных земель", "Пепельных земель", "Глубокого Севера" };

    private struct Gated
    {
        internal Kind Kind;
        internal int Tier;
        internal int Idol;
        internal int Tab;
    }

    // EN: one per SharedData: where several recipes share one, the first gated recipe wins.
    // RU: один на SharedData: если рецепты делят его, побеждает первый закрытый рецепт.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, Gated> Items
        = new Dictionary<ItemDrop.ItemData.SharedData, Gated>();
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, Gated> Ungated
        = new Dictionary<ItemDrop.ItemData.SharedData, Gated>();

    /// <summary>
    /// EN: the gate is open through this tier; 7 is all open. RU: ворота открыты до этого
    /// тира; 7 - открыто всё.
    /// </summary>
    private static int _open = Tiers - 1;
    // EN: the chat note on a biome opening needs the same session and the rule already on
    // at the previous check. RU: уведомление об открытии биома требует того же сеанса и
    // правила, включённого ещё при прошлой проверке.
    private static ZoneSystem? _openZones;
    private static bool _openOn;
    private enum Kind { Weapon, Armor, Shield, Ammo }
    /// <summary>
    /// A value of -1 makes the next OpenTier read recheck at once. The setting handlers and
    /// SetAltarKey use it to drop the one-second cache.
    /// </summary>
    private static float _openAt = -1f;

    /// <summary>
    /// EN: the server the stone scan ran for; a new one restarts the scan. RU: сервер,
    /// для которого шёл скан камней; новый запускает скан заново.
    /// </summary>
    private static ZNet? _scanNet;

    /// <summary>
    /// EN: the once-a-second recheck on every peer, and the boss stone scan on the server.
    /// RU: перепроверка раз в секунду на каждом пире и скан камней боссов на сервере.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Update")]
    private static class TickPatch
    {
        private static void Postfix()
        {
            ZNet? net = ZNet.instance;
            if (net == null)
            {
                return;
            }

            // EN: each peer's own tick, so the open gate's message is personal. RU: свой
            // тик пира, так что сообщение об открытии адресовано ему самому.
            if (_enabled != null && _enabled.Value && Time.time >= _nextTick
                && Player.m_localPlayer != null)
            {
                _nextTick = Time.time + 1f;
                _ = OpenTier;
            }

            if (!net.IsServer() || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            // A new ZNet means a new world or server, so the scan starts over from the first stone
            // prefab.
            if (net != _scanNet)
            {
                _scanNet = net;
                _scanDone = false;
                _scanPrefabs = null;
            }

            if (_scanDone)
            {
                return;
            }

            try
            {
                Scan();
            }
            catch (Exception error)
            {
                // A failed scan is not retried on this server, which keeps one exception from
                // being logged every frame.
                _scanDone = true;
                Shared.Log.LogWarning("QUAVETO: biome gates — boss stone scan failed: " + error.Message);
            }
        }
    }

    /// <summary>
    /// EN: a boss stone turned on sets the altar key of the trophy it takes. RU: включённый
    /// камень босса ставит ключ алтаря своего трофея.
    /// </summary>
    [HarmonyPatch(typeof(BossStone), "SetActivated")]
    private static class StonePatch
    {
        private static void Postfix(BossStone __instance, bool active)
        {
            // Only turning a stone on sets a key; turning it off leaves the key in place.
            if (!active)
            {
                return;
            }

            List<ItemDrop>? supported = __instance != null ? __instance.m_itemStand?.m_supportedItems : null;
            if (supported != null && supported.Count > 0 && supported[0] != null)
            {
                SetAltarKey(supported[0].gameObject.name, "stone");
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
        new Type[] { typeof(int), typeof(float) })]
    private static class DamagePatch
    {
        // High priority makes this prefix run before other mods' prefixes, so they see a closed
        // item's quality already lowered to level 1.
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ItemDrop.ItemData __instance, ref int __0)
        {
            AtLevelOne(__instance, ref __0);
        }

        [HarmonyPriority(Priority.High)]
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            float factor = Factor(__instance);
            if (factor >= 1f)
            {
                return;
            }

            __result.m_blunt *= factor;
            __result.m_slash *= factor;
            __result.m_pierce *= factor;
            __result.m_fire *= factor;
            __result.m_frost *= factor;
            __result.m_lightning *= factor;
            __result.m_poison *= factor;
            // Spirit is scaled here although Combat leaves it out. A gated item loses all damage
            // types evenly.
            __result.m_spirit *= factor;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor),
        new Type[] { typeof(int), typeof(float) })]
    private static class ArmorPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ItemDrop.ItemData __instance, ref int __0)
        {
            AtLevelOne(__instance, ref __0);
        }

        [HarmonyPriority(Priority.High)]
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // EN: never below zero: a piece that had no level-1 armor stays without it.
            // RU: не ниже нуля: у вещи без брони на 1-м уровне её и нет.
            float factor = __result > 0f ? Factor(__instance) : 1f;
            if (factor < 1f)
            {
                // Rounds to whole armor points. Example: 24 armor at 10% gives 2.4, which rounds
                // to 2.
                __result = Mathf.Round(__result * factor);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower),
        new Type[] { typeof(int), typeof(float) })]
    private static class BlockPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ItemDrop.ItemData __instance, ref int __0)
        {
            AtLevelOne(__instance, ref __0);
        }

        [HarmonyPriority(Priority.High)]
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // EN: a shield with nothing at level 1 blocks with nothing. RU: щит без блока
            // на 1-м уровне блокирует ничем.
            float factor = __result > 0f ? Factor(__instance) : 1f;
            if (factor < 1f)
            {
                // Block is left unrounded, unlike armor.
                __result = __result * factor;
            }
        }
    }

    /// <summary>
    /// EN: an upgrade past level 1 of a closed item has no requirements met. RU: улучшению
    /// закрытой вещи выше 1-го уровня требований не хватает.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    private static class UpgradeRequirementsPatch
    {
        private static void Postfix(Recipe recipe, int qualityLevel, ref bool __result)
        {
            // Level 1 crafting stays allowed; only upgrades to quality 2 and above are refused for
            // a closed recipe.
            if (__result && qualityLevel > 1 && UpgradeLocked(recipe))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// EN: the crafting panel says why a selected closed item cannot be upgraded. RU: панель
    /// ремесла объясняет, почему выбранную закрытую вещь не улучшить.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    private static class UpgradePanelPatch
    {
        /// <summary>
        /// Low priority lets this run after other postfixes, so the lock text is what stays on the
        /// panel.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(InventoryGui __instance, TMP_Text ___m_itemCraftType)
        {
            object? pair = ForgeLimits.SelectedField?.GetValue(__instance);
            Recipe? recipe = pair != null ? ForgeLimits.PairRecipe?.GetValue(pair) as Recipe : null;
            ItemDrop.ItemData? item = pair != null ? ForgeLimits.PairItem?.GetValue(pair) as ItemDrop.ItemData : null;
            if (___m_itemCraftType != null && item != null && UpgradeLocked(recipe))
            {
                ___m_itemCraftType.gameObject.SetActive(true);
                ___m_itemCraftType.text = LockText();
            }
        }
    }

    /// <summary>
    /// EN: an upgrade of a closed item is refused with the lock line. RU: улучшение закрытой
    /// вещи отклоняется со строкой о замке.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class UpgradeCraftPatch
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            Recipe? recipe = ForgeLimits.CraftRecipeField?.GetValue(__instance) as Recipe;
            // Only a craft that targets an existing item, which is an upgrade, is blocked. New
            // level 1 crafts of closed gear still go through.
            if (!(ForgeLimits.CraftItemField?.GetValue(__instance) is ItemDrop.ItemData) || !UpgradeLocked(recipe))
            {
                return true;
            }

            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, LockText());
            }

            // Returning false skips the original craft, so no materials are used.
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class TooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            string? line = Line(item);
            if (line != null)
            {
                __result = __result + "\n\n<color=#FF5A5A>" + line + "</color>";
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    private static class EquipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __result)
        {
            // A note is shown only for successful equips that play their effects. This keeps
            // equips that pass false for the effects from printing the line.
            if (__result && triggerEquipEffects)
            {
                Tell(__instance, item);
            }
        }
    }
}
