/*
 * Adds admin-built fortresses to the game. It registers a fortress hammer with its own piece
 * table, a Fortress Heart, a creature mark, biome and loot chests and a buildable copy of each
 * vanilla spawner, and it keeps all fortress state in ZDO fields. On the server, Game.Update
 * drives a heart scan that is spread over several frames. Every TickSeconds, Process checks each
 * heart: the first kill, looted chest, lost spawner, or lost or damaged written wall stamps a due
 * time, and once that time passes with nobody near, counters reset, chests are flagged to refill,
 * and spawners and walls come back. Harmony patches guard tagged pieces against damage, repair,
 * removal, drops and monster targeting, and block building and digging inside ban zones.
 * Blueprints save a heart's tagged pieces to text files and build them again, either by console
 * command or at world locations planned in unopened zones, and a routed RPC sends every fortress
 * position to peers for their map pins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Fortresses: build areas an admin marks out with a Fortress Hammer.
    /// 
    /// Pieces built with the hammer, or taken in by a Fortress Heart, belong
    /// to the fortress. Depending on the heart's mode they cannot be damaged,
    /// break only to siege weapons, or break as usual. When the fortress is
    /// disturbed (a kill inside it, a chest inside it emptied, a wall lost),
    /// then, once the configured number of game days have passed and no player
    /// is nearby, its creatures and spawners come back, its walls are rebuilt
    /// and every chest inside it is filled again with fresh loot.
    /// 
    /// The refresh runs on the server, the refresh counter lives in ZDO
    /// datafields, and the whole feature can be switched off in the config.
    /// </summary>
    internal static class Fortress
    {
        /// <summary>
        /// Prefab names the registration code clones under. ChestPrefix and LootPrefix are matched
        /// against Unity object names with StartsWith, and LootPrefix itself begins with
        /// ChestPrefix, so loot chests also pass every ChestPrefix check; FillPatch.Postfix relies
        /// on LootOf to tell the two apart.
        /// </summary>
        internal const string HammerPrefab = "QUAVETO_FortHammer";
        private const string TableName = "QUAVETO_FortHammerTable";
        internal const string HeartPrefab = "QUAVETO_FortHeart";
        internal const string SpawnerPrefab = "QUAVETO_FortSpawner";
        private const string ChestPrefix = "QUAVETO_FortChest_";
        private const string NestPrefix = "QUAVETO_FortNest_";
        private const string LootPrefix = "QUAVETO_FortChest_Loot";
        private const string NestToken = "$quaveto_fortnest";

        /// <summary>The biome chest families.</summary>
        private sealed class Tier
        {
            /// <summary>
            /// Key is the entry name in LootSources, the prefab suffix after ChestPrefix, and,
            /// lower-cased, the tail of the localisation token; English and Russian are only
            /// display text that AddTexts uses.
            /// </summary>
            internal readonly string Key;
            internal readonly string English;
            internal readonly string Russian;

            /// <summary>The vanilla chest the fortress chest copies.</summary>
            internal readonly string Look;

            /// <summary>The loot chest whose items the fortress chest rolls. LootSources can override it.</summary>
            internal string Loot;

            /// <summary>
            /// Plain field copy; Loot stays writable so RegisterChests can replace it from the
            /// LootSources config before the chest is cloned.
            /// </summary>
            internal Tier(string key, string english, string russian, string look, string loot)
            {
                Key = key;
                English = english;
                Russian = russian;
                Look = look;
                Loot = loot;
            }
        }

        /// <summary>A loot chest whose contents are set in the config.</summary>
        private sealed class LootTier
        {
            /// <summary>
            /// Key is both the entry name under [Fortress.Loot] and the prefab suffix after
            /// LootPrefix. Default is the item line bound as that entry's default, and
            /// FillFromConfig reads it directly whenever Entry is still null.
            /// </summary>
            internal readonly string Key;
            internal readonly string English;
            internal readonly string Russian;
            internal readonly string Look;
            internal readonly string Default;
            /// <summary>
            /// Set by Bind; a tier whose Entry was never bound still fills from Default.
            /// </summary>
            internal ConfigEntry<string> Entry;

            internal LootTier(string key, string english, string russian, string look, string loot)
            {
                Key = key;
                English = english;
                Russian = russian;
                Look = look;
                Default = loot;
            }
        }

        /// <summary>
        /// Serves as config section, piece table category and, through T, the display name of a
        /// heart that has no name of its own.
        /// </summary>
        private const string Category = "Fortress";
        /// <summary>
        /// Localisation tokens for the pieces; AddPiece always adds "_desc" for the description,
        /// and AddTexts registers both forms.
        /// </summary>
        private const string HammerToken = "$quaveto_forthammer";
        private const string HeartToken = "$quaveto_fortheart";
        private const string SpawnerToken = "$quaveto_fortspawner";
        private const string ChestToken = "$quaveto_fortchest";
        private const string InputToken = "$quaveto_fort_input";

        /// <summary>Marks a piece that belongs to a fortress.</summary>
        internal const string ZdoTag = "quaveto_fort";

        /// <summary>
        /// Per-heart overrides. RadiusOf and BanOf read a missing float as -1 and then fall back to
        /// config; DaysOf treats an int below 1 as unset.
        /// </summary>
        private const string ZdoName = "quaveto_fortName";
        private const string ZdoRadius = "quaveto_fortRadius";
        private const string ZdoBan = "quaveto_fortBan";
        private const string ZdoMinDays = "quaveto_fortMinDays";
        private const string ZdoMaxDays = "quaveto_fortMaxDays";

        /// <summary>The game time (in seconds) at which the fortress refreshes. 0 while nothing has disturbed it.</summary>
        private const string ZdoDue = "quaveto_fortDue";

        /// <summary>
        /// ZdoKills is read and zeroed on creature-mark ZDOs in Process, and a positive count makes
        /// Disturbed report the fortress as disturbed; ZdoAlive and ZdoMob are kept out of
        /// blueprints through SkipKeys.
        /// </summary>
        internal const string ZdoMob = "quaveto_fortMob";
        internal const string ZdoAlive = "quaveto_fortAlive";
        internal const string ZdoKills = "quaveto_fortKills";

        /// <summary>On a fortress chest: the fingerprint of its contents when it last filled.</summary>
        private const string ZdoFill = "quaveto_fortFill";

        /// <summary>On a heart: the spawners the fortress hammer placed, ';'-separated.</summary>
        private const string ZdoNests = "quaveto_fortNests";

        /// <summary>
        /// Routed RPC that the console 'reset' sends with a heart's ZDOID; OnReset handles it on
        /// the server only.
        /// </summary>
        private const string ResetRpc = "QUAVETO_FortReset";
        /// <summary>
        /// Seconds between two Process passes over all known hearts on the server.
        /// </summary>
        private const float TickSeconds = 10f;
        /// <summary>
        /// Pause between full heart scans, anchor scans, blueprint reloads and planning rounds; it
        /// is also how long an unresolved pending anchor is kept and how long pin syncing waits
        /// after a failure.
        /// </summary>
        private const float ScanSeconds = 60f;
        /// <summary>
        /// How many GetAllZDOsWithPrefabIterative calls one frame makes before the scan goes on in
        /// the next frame.
        /// </summary>
        private const int ScanStepsPerFrame = 40;
        /// <summary>
        /// Every fortress and loot chest gets a 6 by 4 inventory, 24 slots, whatever chest it was
        /// cloned from.
        /// </summary>
        private const int ChestWidth = 6;
        private const int ChestHeight = 4;

        /// <summary>
        /// Each entry gives the key, English and Russian names, the chest prefab cloned for the
        /// look, and the default item line in the Item:amount:chance[:quality] form that
        /// FillFromConfig reads. For example, "Coins:10-30:100" puts 10 to 30 coins in every fill,
        /// and "Ruby:1:15" adds one ruby on a 15 percent roll.
        /// </summary>
        private static readonly LootTier[] LootTiers = new[]
        {
            new LootTier("Common", "Common", "Обычный", "piece_chest_wood",
                "Coins:10-30:100, Wood:10-20:50, Resin:5-10:50, Flint:3-6:40, LeatherScraps:3-6:40, Honey:2-4:30, ArrowFlint:10-20:30"),
            new LootTier("Good", "Good", "Добротный", "QUAVETO_FineWoodChest",
                "Coins:30-60:100, Bronze:2-4:50, CopperOre:5-10:40, TinOre:5-10:40, ArrowBronze:10-20:40, TrollHide:2-4:30, AmberPearl:1-2:25, Ruby:1:15"),
            new LootTier("Rare", "Rare", "Редкий", "piece_chest",
                "Coins:60-120:100, Iron:3-6:60, Silver:2-5:40, WolfPelt:2-4:30, Obsidian:4-8:30, ArrowIron:15-25:40, Ruby:1-2:30, AmberPearl:1-3:30, Gem:1:10"),
            new LootTier("Epic", "Epic", "Эпический", "piece_chest_blackmetal",
                "Coins:120-250:100, BlackMetal:3-6:60, Silver:4-8:40, LinenThread:5-10:40, Needle:5-10:30, ArrowSilver:15-25:30, Ruby:2-3:40, Gem:1:20"),
            new LootTier("Legendary", "Legendary", "Легендарный", "piece_chest_blackmetal",
                "Coins:250-500:100, Eitr:3-6:50, BlackMetal:5-10:50, FlametalNew:3-6:30, Ruby:3-5:50, AmberPearl:3-5:50, Gem:1:40"),
        };
        /// <summary>
        /// Filled by RegisterLootChests, keyed by the stable hash of each loot chest prefab name;
        /// LootOf looks a container's prefab up here.
        /// </summary>
        private static readonly Dictionary<int, LootTier> LootByHash = new Dictionary<int, LootTier>();
        /// <summary>
        /// Item names already reported as unknown, compared case-insensitively, so a wrong name in
        /// a loot line is logged once per session instead of at every fill.
        /// </summary>
        private static readonly HashSet<string> LootWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Biome chests: key, names, the vanilla chest cloned for the look, and the loot chest
        /// whose DropTable is copied. Both names are read only at registration, which is why a
        /// LootSources change needs a restart.
        /// </summary>
        private static readonly Tier[] Tiers = new[]
        {
            new Tier("Meadows", "Meadows", "Луга", "piece_chest_wood", "TreasureChest_meadows"),
            new Tier("BlackForest", "Black Forest", "Чёрный лес", "piece_chest_wood", "TreasureChest_forestcrypt"),
            new Tier("Swamp", "Swamp", "Болото", "piece_chest_wood", "TreasureChest_sunkencrypt"),
            new Tier("Mountain", "Mountains", "Горы", "piece_chest", "TreasureChest_mountaincave"),
            new Tier("Plains", "Plains", "Равнины", "piece_chest", "TreasureChest_plains_stone"),
            new Tier("Mistlands", "Mistlands", "Туманные земли", "piece_chest_blackmetal", "TreasureChest_dvergrtower"),
            new Tier("Ashlands", "Ashlands", "Пепельные земли", "piece_chest_blackmetal", "TreasureChest_charredfortress"),
            new Tier("DeepNorth", "Deep North", "Глубокий Север", "piece_chest_blackmetal", "TreasureChest_deepnorth_village"),
        };

        /// <summary>The pieces already in the fortress hammer's table.</summary>
        private static readonly HashSet<GameObject> TablePieces = new HashSet<GameObject>();
        /// <summary>Every fortress chest prefab, by name hash.</summary>
        private static readonly HashSet<int> ChestHashes = new HashSet<int>();
        /// <summary>
        /// Stable hash of the creature mark prefab name; Collect and the info command compare ZDO
        /// prefab hashes with it to pick out creature marks.
        /// </summary>
        private static readonly int SpawnerHash = "QUAVETO_FortSpawner".GetStableHashCode();

        /// <summary>
        /// The getters and helpers below read these through ?. with the declared default and clamp
        /// them again to the range each entry declares.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _banRadius;
        private static ConfigEntry<int> _minDays;
        private static ConfigEntry<int> _maxDays;
        private static ConfigEntry<float> _spawnInterval;
        private static ConfigEntry<int> _spawnStars;
        private static ConfigEntry<int> _spawnAlive;
        private static ConfigEntry<int> _spawnPerCycle;
        private static ConfigEntry<float> _spawnRadius;
        private static ConfigEntry<float> _triggerDistance;
        private static ConfigEntry<float> _playerDistance;
        private static ConfigEntry<float> _lootMultiplier;
        private static ConfigEntry<float> _gemChance;
        private static ConfigEntry<string> _lootSources;
        private static ConfigEntry<bool> _showTimer;
        /// <summary>
        /// _registered is set once Register has found its vanilla prefabs, so later calls return at
        /// once. _warned lets WarnOnce log only the first failure.
        /// </summary>
        private static bool _registered;
        private static bool _warned;
        /// <summary>
        /// True only while the local admin holding the fortress hammer is inside UpdatePlacement;
        /// ConsumePatch, CreatorPatch and DropPatch change their behaviour only while it is set.
        /// </summary>
        private static bool _placing;
        /// <summary>Switched by 'g3a3fort player': true = the build ban stops the admin too, as if a player.</summary>
        private static bool _actAsPlayer;
        /// <summary>
        /// The fortress hammer's PieceTable, created in Register; TablePatch and FillTable compare
        /// table instances against it.
        /// </summary>
        private static PieceTable _table;
        /// <summary>
        /// Cursor and next start time of the heart scan that is spread over frames.
        /// </summary>
        private static int _scanIndex;
        private static float _nextScan;
        /// <summary>
        /// Time.time at which the next Process pass may run; GameUpdatePatch pushes it 600 s ahead
        /// after an exception.
        /// </summary>
        private static float _nextTick;
        /// <summary>Fortress Heart zdos, refreshed every so often so each tick is cheap.</summary>
        private static readonly List<ZDO> Hearts = new List<ZDO>();
        /// <summary>
        /// Buffer the iterative scan fills. It is copied into Hearts only when the scan reports
        /// completion, so a half-finished scan never replaces the list; _scanning starts true so
        /// the first server frame begins a scan.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        private static bool _scanning = true;
        /// <summary>Which prefab hashes are spawners of the game.</summary>
        private static readonly Dictionary<int, bool> NestPrefabs = new Dictionary<int, bool>();
        /// <summary>
        /// Filled by Collect for the heart being processed and read by Disturbed and Process in the
        /// same call, so they only ever hold one heart's creature marks and chests.
        /// </summary>
        private static readonly List<ZDO> Spawners = new List<ZDO>();
        private static readonly List<ZDO> Chests = new List<ZDO>();

        /// <summary>Randomiser for the refresh window and the loot rolls.</summary>
        private static readonly System.Random Rng = new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Access to ZDOMan's private per-sector ZDO lists. PiecesAround, Collect and FindNestZdo
        /// walk these ZDOs directly instead of scene objects, so pieces are found whether or not
        /// their objects are instantiated.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorsRef =
            Shared.FieldRef<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        /// <summary>
        /// Accessors for the private m_nview fields; Tagged and the patches check each accessor for
        /// null before using it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceViewRef =
            Shared.FieldRef<Piece, ZNetView>("m_nview");

        /// <summary>
        /// Lets SetCreator write a loaded Piece's private creator field to match its ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, long> CreatorRef =
            Shared.FieldRef<Piece, long>("m_creator");

        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearViewRef =
            Shared.FieldRef<WearNTear, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestViewRef =
            Shared.FieldRef<Container, ZNetView>("m_nview");
        /// <summary>
        /// Reads the player's right-hand item, which LocalFortAdmin compares with the fortress
        /// hammer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef =
            Shared.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        /// <summary>
        /// BanPatch reads the placement ghost and rewrites the placement status through these two.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef =
            Shared.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> StatusRef =
            Shared.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// HoverPatch calls FindHoverObject itself and writes the result into m_hovering.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> HoveringRef =
            Shared.FieldRef<Player, GameObject>("m_hovering");
        private static readonly MethodInfo FindHover =
            AccessTools.Method(typeof(Player), "FindHoverObject");
        /// <summary>
        /// Bound delegate to the private SetPlacementGhostValid; BanPatch calls it with false after
        /// switching the status to PrivateZone.
        /// </summary>
        private static readonly Action<Player, bool> SetGhostValid =
            Shared.BindMethod<Action<Player, bool>>(AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

        /// <summary>
        /// Reused lists. NoWalls is the empty input CheckWalls gets for an invulnerable fortress,
        /// and the other three receive its output for Process in the same call; DamagedWalls and
        /// DamagedShares stay index-aligned.
        /// </summary>
        private static readonly List<Wall> NoWalls = new List<Wall>();
        private static readonly List<Wall> MissingWalls = new List<Wall>();
        private static readonly List<ZDO> DamagedWalls = new List<ZDO>();
        private static readonly List<float> DamagedShares = new List<float>();

        /// <summary>
        /// Binds the [Fortress] entries, one [Fortress.Loot] line per LootTier, and then, through
        /// BindBlueprints, the ruined health, map, warden and world spawn settings. RegisterChests
        /// reads LootSources and LootMultiplier once at registration, while the loot lines are read
        /// again at every fill.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Only GameUpdatePatch reads this, and only to skip Process; heart scans, world
            // spawning and the protection patches keep running when it is false.
            _enabled = ConfigCategories.BindConfig(config, Category, "Enabled", true,
                "EN: When true, fortresses refresh: MinDays..MaxDays game days after a creature of a fortress dies or one of its chests is looted, its creatures come back and its chests roll new loot, once no player is near. Walls built with the fortress hammer stay invulnerable either way. The server value wins. RU: Если true, крепости обновляются: через MinDays..MaxDays игровых дней после гибели моба крепости или разграбления сундука возвращаются мобы и в сундуках появляется новый лут, когда рядом нет игроков. Постройки молота крепостей неуязвимы в любом случае. Решает сервер.",
                true, 1, null, null, null);
            // Default radius for hearts without their own ZdoRadius; RadiusOf clamps it again to
            // 5..200.
            _radius = ConfigCategories.BindConfig(config, Category, "Radius", 40f,
                "EN: Radius of a new Fortress Heart, in meters: its chests and creature marks inside it belong to the fortress, Shift+E on the heart marks every piece inside as invulnerable. Each heart can set its own. RU: Радиус нового Сердца крепости в метрах: сундуки и метки мобов внутри принадлежат крепости, Shift+E на Сердце делает неуязвимыми все постройки внутри. У каждого Сердца можно задать свой.",
                true, 2, new AcceptableValueRange<float>(5f, 200f), null, null);
            // BanOf uses this for hearts without their own ban radius; a result of 0 makes
            // InBanZone skip that heart.
            _banRadius = ConfigCategories.BindConfig(config, Category, "BuildBanRadius", 60f,
                "EN: Around a Fortress Heart nobody but admins builds, places portals or digs the ground within this many meters. 0 = no ban. Each heart can set its own. RU: Вокруг Сердца крепости в этом радиусе (м) никто, кроме админов, не строит, не ставит порталы и не копает землю. 0 — без запрета. У каждого Сердца можно задать свой.",
                true, 3, new AcceptableValueRange<float>(0f, 300f), null, null);
            // DaysOf uses MinDays and MaxDays when the heart's own values are below 1, and raises
            // max to min. For example, with MinDays 20 and MaxDays 15 every refresh window is
            // exactly 20 days.
            _minDays = ConfigCategories.BindConfig(config, Category, "MinDays", 12,
                "EN: Fewest game days from the first kill or looted chest to the refresh. Each heart can set its own. RU: Через сколько игровых дней самое раннее после первого убитого моба или разграбленного сундука крепость обновляется. У каждого Сердца можно задать свой.",
                true, 4, new AcceptableValueRange<int>(1, 365), null, null);
            _maxDays = ConfigCategories.BindConfig(config, Category, "MaxDays", 15,
                "EN: Most game days to the refresh; each cycle picks its time in between. RU: Через сколько игровых дней самое позднее; каждый цикл выбирает срок между ними.",
                true, 5, new AcceptableValueRange<int>(1, 365), null, null);
            // Read through SpawnInterval. NestUpdatePatch writes a positive value into a
            // hammer-placed spawner each update, and ParseMob raises it to at least 5 s for
            // creature marks.
            _spawnInterval = ConfigCategories.BindConfig(config, Category, "SpawnIntervalSeconds", 0f,
                "EN: A creature mark or a spawner placed with the fortress hammer puts a new creature every this many seconds while a player is near and fewer than SpawnMaxAlive of its creatures live. 0 = as the game's spawner has it (about 10 s for most nests); a creature mark then uses 10 s. A mark can set its own (a plain number). RU: Метка моба или спавнер, поставленный молотом крепостей, ставит нового моба раз в столько секунд, пока рядом игрок и живых меньше SpawnMaxAlive. 0 — как у самого спавнера в игре (у большинства гнёзд около 10 с); метка моба тогда — 10 с. У метки можно задать своё (просто число).",
                true, 6, new AcceptableValueRange<float>(0f, 86400f), null, null);
            // -1 leaves creature levels to the game. FixStars turns N stars into level N+1, so a
            // value of 5 makes level 6 creatures.
            _spawnStars = ConfigCategories.BindConfig(config, Category, "SpawnStars", -1,
                "EN: Stars of fortress creatures: -1 = as the difficulty's star system rolls them (day and night), 0 = none, 1 and up = always that many (the colored stars of the presets count on: 5 = yellow 5, 6 = red 1...). A mark can set its own (*3). RU: Звёзды мобов крепости: -1 — как бросает система звёзд сложности (день и ночь), 0 — без звёзд, 1 и больше — всегда столько (цветные звёзды пресетов считаются дальше: 5 — жёлтая 5, 6 — красная 1...). У метки можно задать своё (*3).",
                true, 7, new AcceptableValueRange<int>(-1, 15), null, null);
            // 0 keeps the vanilla spawner's own limit; for creature marks ParseMob then falls back
            // to MarkAlive.
            _spawnAlive = ConfigCategories.BindConfig(config, Category, "SpawnMaxAlive", 0,
                "EN: How many creatures of one mark or spawner live at once. 0 = as the game's spawner has it; a creature mark then keeps 3. A mark can set its own (x4). RU: Сколько мобов одной метки или спавнера живёт одновременно. 0 — как у самого спавнера в игре; метка моба тогда держит 3. У метки можно задать своё (x4).",
                true, 8, new AcceptableValueRange<int>(0, 50), null, null);
            // Counted per spawner in ZdoSpawned; Process zeroes that count at every refresh, which
            // is what lets the spawner run again.
            _spawnPerCycle = ConfigCategories.BindConfig(config, Category, "SpawnMaxPerCycle", 0,
                "EN: How many creatures one mark or spawner puts per fortress refresh; then it waits for the refresh. 0 = endless. A mark can set its own (/10). RU: Сколько мобов одна метка или спавнер ставит за цикл крепости; потом ждёт обновления. 0 — бесконечно. У метки можно задать своё (/10).",
                true, 9, new AcceptableValueRange<int>(0, 10000), null, null);
            _spawnRadius = ConfigCategories.BindConfig(config, Category, "SpawnRadius", 3f,
                "EN: A creature mark puts its creatures this many meters around itself, on the floor. RU: Метка ставит мобов в стольких метрах вокруг себя, на пол.",
                true, 10, new AcceptableValueRange<float>(0f, 20f), null, null);
            _triggerDistance = ConfigCategories.BindConfig(config, Category, "TriggerDistance", 35f,
                "EN: A creature mark puts its creature when a player comes this close, in meters. RU: Метка ставит моба, когда игрок подходит на столько метров.",
                true, 7, new AcceptableValueRange<float>(5f, 100f), null, null);
            // AnyoneNear adds this distance to the larger of the heart's radius and ban radius.
            _playerDistance = ConfigCategories.BindConfig(config, Category, "PlayerDistance", 30f,
                "EN: A fortress refreshes only while no player is within its radius (or ban radius, the larger) plus this many meters, and nothing of it is loaded. RU: Крепость обновляется, только пока ни одного игрока нет ближе её радиуса (или радиуса запрета, большего из них) плюс столько метров и ничего из неё не загружено.",
                true, 8, new AcceptableValueRange<float>(0f, 500f), null, null);
            // Scale multiplies the copied DropTable's drop count range at registration; the item
            // lines themselves are not touched.
            _lootMultiplier = ConfigCategories.BindConfig(config, Category, "LootMultiplier", 1.5f,
                "EN: How many item stacks a fortress chest rolls, times the vanilla chest of its biome. Takes effect after a restart. RU: Сколько стопок предметов выпадает в сундуке крепости, во сколько раз больше ванильного сундука её биома. Действует после перезапуска.",
                true, 9, new AcceptableValueRange<float>(0.1f, 10f), null, null);
            // Rolled in FillPatch.Postfix for biome chests only; loot chests get gems only through
            // their own Gem entries.
            _gemChance = ConfigCategories.BindConfig(config, Category, "GemChance", 10f,
                "EN: Chance, %, that a fortress chest also holds one Gem of the Aesir each time it fills. RU: Шанс (%), что в сундуке крепости при каждом заполнении есть ещё и один Самоцвет асов.",
                true, 10, new AcceptableValueRange<float>(0f, 100f), null, null);
            // RegisterChests splits this on commas and at the first colon of each entry; entries
            // without a colon or with nothing before it are skipped, and an empty prefab keeps the
            // tier's built-in Loot.
            _lootSources = ConfigCategories.BindConfig(config, Category, "LootSources",
                "Meadows:TreasureChest_meadows, BlackForest:TreasureChest_forestcrypt, Swamp:TreasureChest_sunkencrypt, Mountain:TreasureChest_mountaincave, Plains:TreasureChest_plains_stone, Mistlands:TreasureChest_dvergrtower, Ashlands:TreasureChest_charredfortress, DeepNorth:TreasureChest_deepnorth_village",
                "EN: The vanilla chest whose loot each fortress chest rolls, as Biome:prefab, comma-separated. Takes effect after a restart. RU: Чей ванильный лут выпадает в сундуке крепости каждого биома: Биом:префаб через запятую. Действует после перезапуска.",
                true, 11, null, null, null);
            // Numbers the loot entries 1, 2, 3... in LootTiers order within the [Fortress.Loot]
            // section.
            var tierOrder = 1;
            foreach (var tier in LootTiers)
            {
                tier.Entry = ConfigCategories.BindConfig(config, "Fortress.Loot", tier.Key, tier.Default,
                    "EN: What the " + tier.English + " loot chest of a fortress holds each time it fills, comma-separated: Item:amount:chance[:quality]. Item = the item's prefab name, or Gem (a random Gem of the Aesir); amount = 5 or 3-8; chance in % (100 if left out), each line rolls on its own; quality 1-4 for gear. Example: Coins:30-60:100, Iron:3-6:60, SwordIron:1:10:2, Gem:1:20. Takes effect at the next fill. RU: Что лежит в сундуке крепости «" + tier.Russian + "» при каждом заполнении, через запятую: Предмет:количество:шанс[:качество]. Предмет — имя префаба предмета или Gem (случайный Самоцвет асов); количество — 5 или 3-8; шанс в % (без него 100), каждая строка бросается отдельно; качество 1-4 для снаряжения. Пример: Coins:30-60:100, Iron:3-6:60, SwordIron:1:10:2, Gem:1:20. Действует со следующего заполнения.",
                    true, tierOrder++, null, null, null);
            }
            // HeartHover shows the state line to admins whatever this says.
            _showTimer = ConfigCategories.BindConfig(config, Category, "ShowTimer", true,
                "EN: When true, the Fortress Heart shows when the fortress refreshes. Since 2.0.46 only admins holding the fortress hammer see the heart at all. RU: Если true, на Сердце крепости видно, когда она обновится. С 2.0.46 Сердце видят только админы с молотом крепостей.",
                true, 12, null, null, null);
            BindBlueprints(config);
        }

        /// <summary>
        /// Chooses the language at each call, so text built later follows the current language.
        /// </summary>
        private static string T(string english, string russian)
        {
            return Shared.IsRussian() ? russian : english;
        }

        /// <summary>
        /// Only the first exception is logged; later ones are still caught by the callers and
        /// dropped silently.
        /// </summary>
        private static void WarnOnce(Exception ex)
        {
            if (!_warned) { _warned = true; Shared.Log.LogWarning("QUAVETO: fortress code failed, fortresses do not refresh. " + ex); }
        }

        /// <summary>
        /// Needs the vanilla Hammer, guard_stone and sign prefabs; if one is absent it warns and
        /// returns without setting _registered, so a later call tries again. The custom table has
        /// to exist before the hammer item points at it and before AddPiece adds pieces to
        /// TableName.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            var wardStone = PrefabManager.Instance.GetPrefab("guard_stone");
            var sign = PrefabManager.Instance.GetPrefab("sign");
            if (PrefabManager.Instance.GetPrefab("Hammer") == null || wardStone == null || sign == null)
            {
                Shared.Log.LogWarning("QUAVETO: cannot make the fortress hammer, a vanilla prefab is missing.");
                return;
            }
            _registered = true;

            // Tokens go in first so every piece registered below already has its name and
            // description text.
            AddTexts();

            // CanRemovePieces allows removal with this hammer at all; RemovePatch and StationPatch
            // still decide which pieces and for whom.
            var custom = new CustomPieceTable(TableName, new PieceTableConfig { CanRemovePieces = true });
            PieceManager.Instance.AddPieceTable(custom);
            _table = custom.PieceTable;

            // Clones the vanilla Hammer item; its shared data then gets the fortress name, the new
            // table and no durability.
            var item = new CustomItem(HammerPrefab, "Hammer");
            var shared = item.ItemDrop?.m_itemData?.m_shared;
            if (shared != null)
            {
                shared.m_name = HammerToken;
                shared.m_description = "$quaveto_forthammer_desc";
                shared.m_buildPieces = _table;
                shared.m_useDurability = false;
                // Recolouring needs a graphics device, so with the Null device of a headless
                // server the vanilla icon stays.
                if (shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    var icon = StaffIcons.Recolor(shared.m_icons[0], (pixels, w, h) =>
                        IconRecolor.TintNeutrals(pixels, 0.72f, 0.18f, 0.15f, 0.9f, 0.45f), HammerPrefab);
                    // A null result from StaffIcons.Recolor leaves the original icon array in
                    // place.
                    if (icon != null) shared.m_icons = new[] { icon };
                }
            }
            ItemManager.Instance.AddItem(item);

            // The anchor prefab is registered before the pieces; AddLocations later looks it up by
            // name.
            RegisterAnchor();
            RegisterHeart(wardStone);
            RegisterSpawner(sign);
            RegisterChests();
            RegisterLootChests();
            RegisterNests();
        }

        /// <summary>
        /// Registers every token the pieces and hover text use. The per-tier tokens are built from
        /// the lower-cased Key exactly as RegisterChests and RegisterLootChests build them, so both
        /// sides have to change together.
        /// </summary>
        private static void AddTexts()
        {
            Shared.AddText("jotunn_cat_fortress", Category, "Крепость");
            Shared.AddText(HammerToken, "Fortress hammer", "Молот крепостей");
            Shared.AddText("$quaveto_forthammer_desc", "Admin tool: builds every hammer piece for free, and fortress hearts, creature marks and fortress chests. What it builds cannot be broken.",
                "Инструмент админа: бесплатно строит всё, что строит молоток, а также сердца крепостей, метки мобов и сундуки крепости. Построенное им нельзя разрушить.");
            Shared.AddText(HeartToken, "Fortress Heart", "Сердце крепости");
            Shared.AddText("$quaveto_fortheart_desc", "The center of a fortress: its name, radius, build ban radius and refresh days.",
                "Центр крепости: имя, радиус, радиус запрета стройки и срок обновления.");
            Shared.AddText(SpawnerToken, "Creature mark", "Метка моба");
            Shared.AddText("$quaveto_fortspawner_desc", "A hidden creature spawner of the fortress. Write the creature and, if you like, the respawn minutes.",
                "Скрытый спавнер моба крепости. Впишите моба и, если нужно, минуты до респауна.");
            Shared.AddText(InputToken, Category, "Крепость");
            foreach (var item in LootTiers)
            {
                var token = "$quaveto_fortchest_loot_" + item.Key.ToLowerInvariant();
                Shared.AddText(token, item.English + " fortress chest", "Сундук крепости: " + item.Russian);
                Shared.AddText(token + "_desc", "Its loot is set in the config ([Fortress.Loot] " + item.Key + ") and comes back when the fortress refreshes.",
                    "Лут задаётся в конфиге ([Fortress.Loot] " + item.Key + ") и возвращается при обновлении крепости.");
            }
            Shared.AddText("$quaveto_fortnest_desc", "A spawner of the game. Destroyed by players, it comes back when the fortress refreshes.",
                "Спавнер из игры. Если игроки его разрушат, он вернётся при обновлении крепости.");
            foreach (var item in Tiers)
            {
                var token = "$quaveto_fortchest_" + item.Key.ToLowerInvariant();
                Shared.AddText(token, "Fortress chest (" + item.English + ")", "Сундук крепости (" + item.Russian + ")");
                Shared.AddText(token + "_desc", "Loot of the " + item.English + " that comes back when the fortress refreshes.",
                    "Лут биома «" + item.Russian + "», который возвращается при обновлении крепости.");
            }
        }

        /// <summary>
        /// Sets the token on the prefab's own Piece and on the PieceConfig so both agree. The
        /// description token is always the name token plus "_desc", which AddTexts registers.
        /// </summary>
        private static void AddPiece(GameObject prefab, string token, Sprite icon)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece != null) { piece.m_name = token; piece.m_description = token + "_desc"; }
            var config = new PieceConfig
            {
                Name = token,
                Description = token + "_desc",
                PieceTable = TableName,
                Category = Category,
                Icon = icon
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
        }

        /// <summary>
        /// Clones the ward stone and strips what makes it a ward: the PrivateArea after setting its
        /// effects to their display state, the WearNTear so the heart has no health to lose, and
        /// every EffectArea in its children; FortHeart takes their place.
        /// </summary>
        private static void RegisterHeart(GameObject ward)
        {
            var heart = PrefabManager.Instance.CreateClonedPrefab(HeartPrefab, ward);
            var area = heart.GetComponent<PrivateArea>();
            if (area != null)
            {
                // Leaves the enabled effect on, the in-range effect off and the area marker hidden
                // before the component that toggles them is removed, so the heart keeps that look.
                if (area.m_enabledEffect != null) area.m_enabledEffect.SetActive(true);
                if (area.m_inRangeEffect != null) area.m_inRangeEffect.SetActive(false);
                if (area.m_areaMarker != null) area.m_areaMarker.gameObject.SetActive(false);
                // DestroyImmediate because this is a prefab template being edited; Destroy would
                // only act at the end of the frame.
                UnityEngine.Object.DestroyImmediate(area);
            }
            var wear = heart.GetComponent<WearNTear>();
            if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
            foreach (var effect in heart.GetComponentsInChildren<EffectArea>(true))
                UnityEngine.Object.DestroyImmediate(effect);
            heart.AddComponent<FortHeart>();
            AddPiece(heart, HeartToken, ward.GetComponent<Piece>()?.m_icon);
        }

        /// <summary>
        /// Clones the sign, removes its Sign and WearNTear components, adds FortSpawner and reuses
        /// the sign's icon.
        /// </summary>
        private static void RegisterSpawner(GameObject sign)
        {
            var spawner = PrefabManager.Instance.CreateClonedPrefab(SpawnerPrefab, sign);
            var letters = spawner.GetComponent<Sign>();
            if (letters != null) UnityEngine.Object.DestroyImmediate(letters);
            var wear = spawner.GetComponent<WearNTear>();
            if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
            spawner.AddComponent<FortSpawner>();
            AddPiece(spawner, SpawnerToken, sign.GetComponent<Piece>()?.m_icon);
        }

        /// <summary>
        /// Applies the LootSources overrides, then for each Tier clones the look chest, gives it
        /// the fortress size and copies the loot chest's DropTable scaled by LootMultiplier. A tier
        /// whose look prefab or container is absent gets no chest at all; one whose loot chest is
        /// absent still gets a chest with an empty DropTable.
        /// </summary>
        private static void RegisterChests()
        {
            var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Entries look like "Swamp:TreasureChest_sunkencrypt"; keys are matched
            // case-insensitively.
            foreach (var item in (_lootSources?.Value ?? string.Empty).Split(','))
            {
                var colon = item.IndexOf(':');
                if (colon <= 0) continue;
                overrides[item.Substring(0, colon).Trim()] = item.Substring(colon + 1).Trim();
            }
            var multiplier = Mathf.Clamp(_lootMultiplier?.Value ?? 1.5f, 0.1f, 10f);

            foreach (var item in Tiers)
            {
                // loot.Length > 0 keeps the built-in source when the config gives a key with
                // nothing after the colon.
                if (overrides.TryGetValue(item.Key, out var loot) && loot.Length > 0) item.Loot = loot;
                var look = PrefabManager.Instance.GetPrefab(item.Look);
                if (look == null || look.GetComponent<Container>() == null)
                {
                    Shared.Log.LogWarning("QUAVETO: no fortress chest for " + item.Key + ", " + item.Look + " is missing.");
                    continue;
                }
                // The true argument also finds a Container on an inactive child of the loot chest
                // prefab.
                var source = PrefabManager.Instance.GetPrefab(item.Loot)?.GetComponentInChildren<Container>(true);
                if (source == null || source.m_defaultItems == null)
                    Shared.Log.LogWarning("QUAVETO: the fortress chest of " + item.Key + " stays empty, no loot chest " + item.Loot + ".");

                var name = ChestPrefix + item.Key;
                var container = PrefabManager.Instance.CreateClonedPrefab(name, look);
                var token = "$quaveto_fortchest_" + item.Key.ToLowerInvariant();
                var chestContainer = container.GetComponent<Container>();
                chestContainer.m_name = token;
                // every fortress chest has the same size, whatever chest it copies
                chestContainer.m_width = ChestWidth;
                chestContainer.m_height = ChestHeight;
                // Scales a Clone, so the vanilla chest's own drop count range stays as it was.
                chestContainer.m_defaultItems = source != null && source.m_defaultItems != null
                    ? Scale(source.m_defaultItems.Clone(), multiplier)
                    : new DropTable();
                // Collect and the info count find chest ZDOs by this hash.
                ChestHashes.Add(name.GetStableHashCode());
                AddPiece(container, token, look.GetComponent<Piece>()?.m_icon);
            }
        }

        private static int _nestCount;

        /// <summary>Every vanilla spawner as a buildable piece too, so the fortress hammer can place one, or take one away. Placed ones come back when the fortress refreshes.</summary>
        private static void RegisterNests()
        {
            // Walks the prefab cache and keeps root, networked SpawnArea prefabs that are neither
            // creatures nor pieces nor this mod's own, each name once.
            var seen = new HashSet<string>();
            var prefabs = PrefabManager.Cache.GetPrefabs(typeof(GameObject));
            if (prefabs == null) return;
            var icon = PrefabManager.Instance.GetPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            var found = new List<GameObject>();
            foreach (var entry in prefabs.Values)
            {
                var prefab = entry as GameObject;
                // A set parent means a child object, not a prefab on its own.
                if (prefab == null || prefab.transform.parent != null) continue;
                if (prefab.name.StartsWith("QUAVETO_", StringComparison.Ordinal)) continue;
                if (prefab.GetComponent<SpawnArea>() == null) continue;
                // only networked spawners that are neither creatures nor pieces themselves
                if (prefab.GetComponent<ZNetView>() == null || prefab.GetComponent<Character>() != null || prefab.GetComponent<Piece>() != null) continue;
                if (!seen.Add(prefab.name)) continue;
                // Spawns rejects spawners whose list is empty or holds anything but characters.
                if (!Spawns(prefab.GetComponent<SpawnArea>())) continue;
                if (prefab.GetComponentInChildren(typeof(TriggerPersistentEventOnDestroy), true) != null) continue;
                found.Add(prefab);
            }
            // Sorted by name so the pieces appear in the same order at every start, whatever order
            // the cache returns.
            found.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            foreach (var spawner in found)
            {
                // The clone's name begins with NestPrefix; NestUpdatePatch and NestSpawnPatch use
                // that to tell hammer-placed spawners from the world's own.
                var nest = PrefabManager.Instance.CreateClonedPrefab(NestPrefix + spawner.name, spawner);
                var piece = nest.AddComponent<Piece>();
                var hover = spawner.GetComponent<HoverText>();
                // A hover text that is a "$" token becomes the piece name; otherwise the raw
                // prefab name is shown.
                piece.m_name = hover != null && hover.m_text.StartsWith("$", StringComparison.Ordinal) ? hover.m_text : spawner.name;
                piece.m_description = "$quaveto_fortnest_desc";
                piece.m_canBeRemoved = true;
                // These flags let the nest be placed overlapping other objects and the ground.
                piece.m_clipEverything = true;
                piece.m_clipGround = true;
                // The trophy of a creature it spawns, else the hammer icon, which can itself be
                // null.
                var art = NestIcon(spawner.GetComponent<SpawnArea>()) ?? icon;
                var config = new PieceConfig
                {
                    Name = piece.m_name,
                    Description = piece.m_description,
                    PieceTable = TableName,
                    Category = Category,
                    Icon = art
                };
                PieceManager.Instance.AddPiece(new CustomPiece(nest, false, config));
                _nestCount++;
            }
            Shared.Log.LogInfo("QUAVETO: fortress hammer offers " + _nestCount + " vanilla spawners.");
        }

        /// <summary>A spawner that only ever puts out characters, and that has something to put out.</summary>
        private static bool Spawns(SpawnArea area)
        {
            // Returns false as soon as one entry is null or has no Character, so a spawner that
            // mixes creatures with anything else is rejected.
            if (area == null || area.m_prefabs == null || area.m_prefabs.Count == 0) return false;
            foreach (var spawn in area.m_prefabs)
                if (spawn == null || spawn.m_prefab == null || spawn.m_prefab.GetComponent<Character>() == null) return false;
            return true;
        }

        /// <summary>The trophy icon of what the spawner puts out, or null.</summary>
        private static Sprite NestIcon(SpawnArea area)
        {
            // Takes the first creature in list order whose drops include a prefab named Trophy...,
            // and returns that item's icon.
            if (area == null) return null;
            foreach (var spawn in area.m_prefabs)
            {
                var drop = spawn?.m_prefab != null ? spawn.m_prefab.GetComponent<CharacterDrop>() : null;
                if (drop == null) continue;
                foreach (var d in drop.m_drops)
                {
                    var item = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item != null && d.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal)) return item.m_itemData.GetIcon();
                }
            }
            return null;
        }

        /// <summary>
        /// Caches the answer per prefab hash, negative answers included. It only asks for a
        /// SpawnArea without a Character, so vanilla nests and their NestPrefix clones both count.
        /// </summary>
        private static bool IsNestPrefab(int hash)
        {
            if (NestPrefabs.TryGetValue(hash, out var known)) return known;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            known = prefab != null && prefab.GetComponent<SpawnArea>() != null && prefab.GetComponent<Character>() == null;
            NestPrefabs[hash] = known;
            return known;
        }

        // ---------------------------------------------------- fortress hammer spawners

        /// <summary>One spawner the fortress hammer has placed, kept on the heart's ZDO so it comes back every time.</summary>
        private struct Nest
        {
            /// <summary>
            /// Hash is the prefab hash, Position is in world coordinates and Yaw is the y rotation
            /// in degrees; WriteNests rounds the position to two decimals and the yaw to one.
            /// </summary>
            internal int Hash;
            internal Vector3 Position;
            internal float Yaw;
        }

        /// <summary>
        /// Parses "hash,x,y,z,yaw" items separated by ';'. Items with fewer than five fields or any
        /// number that does not parse are dropped silently, and a null heart gives an empty list;
        /// for example "123,10.5,30,-4.25,90" becomes a nest of hash 123 at (10.5, 30, -4.25)
        /// facing 90 degrees.
        /// </summary>
        private static List<Nest> ReadNests(ZDO heart)
        {
            var nests = new List<Nest>();
            foreach (var item in (heart?.GetString(ZdoNests, string.Empty) ?? string.Empty).Split(';'))
            {
                var field = item.Split(',');
                if (field.Length < 5) continue;
                if (int.TryParse(field[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var hash)
                    && TryNumber(field[1], out var x) && TryNumber(field[2], out var y)
                    && TryNumber(field[3], out var z) && TryNumber(field[4], out var yaw))
                    nests.Add(new Nest { Hash = hash, Position = new Vector3(x, y, z), Yaw = yaw });
            }
            return nests;
        }

        /// <summary>
        /// Rewrites the whole list each time. Invariant culture keeps '.' as the decimal mark, so
        /// the ',' field separator can't be confused with a number.
        /// </summary>
        private static void WriteNests(ZDO heart, List<Nest> nests)
        {
            var items = new List<string>();
            foreach (var nest in nests)
                items.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1:0.##},{2:0.##},{3:0.##},{4:0.#}",
                    nest.Hash, nest.Position.x, nest.Position.y, nest.Position.z, nest.Yaw));
            heart.Set(ZdoNests, string.Join(";", items));
        }

        /// <summary>
        /// The same hash within 1 m counts as the same nest. The rounding in WriteNests moves each
        /// axis by at most 0.005, well inside that.
        /// </summary>
        private static int FindNest(List<Nest> nests, int hash, Vector3 position)
        {
            for (var i = 0; i < nests.Count; i++)
                if (nests[i].Hash == hash && Vector3.Distance(nests[i].Position, position) < 1f) return i;
            return -1;
        }

        /// <summary>
        /// Returns the first heart in FortHeart.All whose own radius contains the point on the XZ
        /// plane; where fortresses overlap, list order decides, not nearness.
        /// </summary>
        private static FortHeart HeartAt(Vector3 point)
        {
            foreach (var heart in FortHeart.All)
            {
                var zdo = heart != null ? heart.Zdo : null;
                if (zdo != null && Utils.DistanceXZ(heart.transform.position, point) <= RadiusOf(zdo)) return heart;
            }
            return null;
        }

        /// <summary>
        /// Returns false only for a null heart, which CreatorPatch turns into the "will not come
        /// back" message; an entry already present returns true without writing anything.
        /// </summary>
        private static bool AddNest(ZDO heart, int hash, Vector3 position, float yaw)
        {
            if (heart == null) return false;
            var nests = ReadNests(heart);
            if (FindNest(nests, hash, position) < 0)
            {
                nests.Add(new Nest { Hash = hash, Position = position, Yaw = yaw });
                WriteNests(heart, nests);
            }
            return true;
        }

        /// <summary>
        /// Removes the matching entry from every heart that lists it, not just the nearest; each
        /// heart loses at most one, since FindNest returns the first match.
        /// </summary>
        private static void RemoveNest(int hash, Vector3 position)
        {
            foreach (var heart in FortHeart.All)
            {
                var zdo = heart != null ? heart.Zdo : null;
                if (zdo == null) continue;
                var nests = ReadNests(zdo);
                var index = FindNest(nests, hash, position);
                if (index < 0) continue;
                nests.RemoveAt(index);
                WriteNests(zdo, nests);
            }
        }

        /// <summary>
        /// The one-coin DropTable is never rolled while FillPatch.Prefix returns false for loot
        /// chests; their real contents come from the tier's config line, found through LootByHash.
        /// </summary>
        private static void RegisterLootChests()
        {
            foreach (var tier in LootTiers)
            {
                // Falls back to the plain wood chest when the tier's look prefab is absent.
                var look = PrefabManager.Instance.GetPrefab(tier.Look) ?? PrefabManager.Instance.GetPrefab("piece_chest_wood");
                if (look == null || look.GetComponent<Container>() == null) continue;
                var name = LootPrefix + tier.Key;
                var container = PrefabManager.Instance.CreateClonedPrefab(name, look);
                var token = "$quaveto_fortchest_loot_" + tier.Key.ToLowerInvariant();
                var chest = container.GetComponent<Container>();
                chest.m_name = token;
                chest.m_width = ChestWidth;
                chest.m_height = ChestHeight;
                var table = new DropTable();
                table.m_drops.Add(new DropTable.DropData { m_item = PrefabManager.Instance.GetPrefab("Coins"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
                chest.m_defaultItems = table;
                var hash = name.GetStableHashCode();
                ChestHashes.Add(hash);
                // Keyed by the same stable name hash that LootOf computes from a live container's
                // prefab name.
                LootByHash[hash] = tier;
                AddPiece(container, token, look.GetComponent<Piece>()?.m_icon);
            }
        }

        /// <summary>
        /// Multiplies the drop count range and rounds, keeping min at least 1 and max at least min.
        /// For example, 2..4 drops times 1.5 gives 3..6, and 1..1 times 0.1 stays 1..1.
        /// </summary>
        private static DropTable Scale(DropTable table, float multiplier)
        {
            table.m_dropMin = Mathf.Max(1, Mathf.RoundToInt(table.m_dropMin * multiplier));
            table.m_dropMax = Mathf.Max(table.m_dropMin, Mathf.RoundToInt(table.m_dropMax * multiplier));
            return table;
        }

        // ---------------------------------------------------- the loot chests' own loot

        /// <summary>The loot tier of a loot chest, null for any other chest.</summary>
        private static LootTier LootOf(Container chest)
        {
            // The name check is a cheap first filter; the answer comes from the prefab name hash,
            // and Utils.GetPrefabName strips the "(Clone)" suffix of an instantiated chest.
            if (!chest.name.StartsWith(LootPrefix, StringComparison.Ordinal)) return null;
            var name = Utils.GetPrefabName(chest.gameObject);
            return LootByHash.TryGetValue(name.GetStableHashCode(), out var tier) ? tier : null;
        }

        /// <summary>
        /// Builds the candidate list at each call from Gems.All, keeping gems with an ItemDrop
        /// prefab that Gems.InPlay allows; returns null when none qualify, and callers then add
        /// nothing.
        /// </summary>
        private static GameObject RandomGem()
        {
            var gems = new List<GameObject>();
            foreach (var gem in Gems.All)
            {
                var prefab = Gems.PrefabOf(gem);
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null && Gems.InPlay(gem)) gems.Add(prefab);
            }
            return gems.Count > 0 ? gems[Rng.Next(gems.Count)] : null;
        }

        /// <summary>
        /// Each entry split by ',' or ';' is Item[:amount[:chance[:quality]]] and rolls on its own.
        /// For example, "Iron:3-6:60" succeeds on 60 percent of fills and then adds 3 to 6 iron in
        /// one AddItem call.
        /// </summary>
        private static void FillFromConfig(Inventory inventory, LootTier tier)
        {
            foreach (var item in (tier.Entry?.Value ?? tier.Default).Split(',', ';'))
            {
                var field = item.Trim();
                if (field.Length == 0) continue;
                var parts = field.Split(':');
                var name = parts[0].Trim();
                int minAmount = 1, maxAmount = 1, quality = 1;
                float chance = 100f;
                if (parts.Length > 1)
                {
                    var bounds = parts[1].Split('-');
                    // A single number sets both ends, so "5" means exactly five; an amount that
                    // does not parse keeps 1.
                    if (TryNumber(bounds[0], out var low)) minAmount = maxAmount = Mathf.Max(1, Mathf.RoundToInt(low));
                    if (bounds.Length > 1 && TryNumber(bounds[1], out var high))
                        maxAmount = Mathf.Max(minAmount, Mathf.RoundToInt(high));
                }
                // Chance defaults to 100.
                if (parts.Length > 2 && TryNumber(parts[2], out var percent)) chance = percent;
                if (parts.Length > 3 && TryNumber(parts[3], out var wanted))
                    quality = Mathf.Clamp(Mathf.RoundToInt(wanted), 1, 10);
                // NextDouble is below 1, so a chance of 100 or more always passes and 0 or less
                // never does.
                if (Rng.NextDouble() * 100d >= chance) continue;
                // The upper bound of Next is exclusive, hence the +1 that makes maxAmount
                // reachable.
                var amount = Rng.Next(minAmount, maxAmount + 1);
                // Each unit of a Gem line gets its own RandomGem, so "Gem:2" may give two
                // different gems.
                if (name.Equals("Gem", StringComparison.OrdinalIgnoreCase))
                {
                    for (var n = 0; n < amount; n++)
                    {
                        var gem = RandomGem();
                        if (gem != null) inventory.AddItem(gem.name, 1, 1, 0, 0L, string.Empty, new Vector2i(-1, -1), false, false, false);
                    }
                    continue;
                }
                // Looked up by item prefab name in ObjectDB; a name with no ItemDrop is skipped
                // and logged once.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    if (LootWarned.Add(name)) Shared.Log.LogWarning("QUAVETO: [Fortress.Loot] " + tier.Key + ": no item named " + name + ", skipped.");
                    continue;
                }
                // An item whose max quality is 1 is always added at quality 1, so a quality field
                // on plain materials has no effect.
                quality = Mathf.Clamp(quality, 1, Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxQuality));
                inventory.AddItem(prefab.name, amount, quality, 0, 0L, string.Empty, new Vector2i(-1, -1), false, false, false);
            }
        }

        /// <summary>Copies the vanilla hammer's pieces into the fortress hammer's table.</summary>
        internal static void FillTable()
        {
            // Runs from TablePatch at each table refresh, so pieces added to the vanilla hammer
            // later are picked up too. The first call seeds TablePieces with the table's existing
            // pieces, and only pieces not seen before are appended, so the table never gets
            // duplicates.
            var shop = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (_table == null || shop == null || shop == _table) return;
            if (TablePieces.Count == 0) foreach (var piece in _table.m_pieces) TablePieces.Add(piece);
            foreach (var piece in shop.m_pieces)
                if (piece != null && TablePieces.Add(piece)) _table.m_pieces.Add(piece);
        }

        /// <summary>
        /// Uses Jotunn's SynchronizationManager admin flag for the local player; false when the
        /// manager is not there.
        /// </summary>
        internal static bool IsAdmin()
        {
            var manager = SynchronizationManager.Instance;
            return manager != null && manager.PlayerIsAdmin;
        }

        internal static bool IsFortHammer(ItemDrop.ItemData item)
        {
            return Shared.IsItem(item, HammerToken, HammerPrefab);
        }

        /// <summary>
        /// True only for an admin holding the fortress hammer in the right hand; most fortress-only
        /// actions and patches check this.
        /// </summary>
        internal static bool LocalFortAdmin()
        {
            var player = Player.m_localPlayer;
            return player != null && IsAdmin() && RightItemRef != null && IsFortHammer(RightItemRef(player));
        }

        /// <summary>Admins are exempt from the build ban, unless they act as a player.</summary>
        private static bool BanExempt()
        {
            return IsAdmin() && !_actAsPlayer;
        }

        /// <summary>
        /// Any nonzero ZdoTag marks a fortress piece; Release writes 0 instead of removing the key.
        /// </summary>
        internal static bool Tagged(ZNetView nview)
        {
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZdoTag, 0) != 0;
        }

        private static bool Tagged(Piece piece)
        {
            return piece != null && PieceViewRef != null && Tagged(PieceViewRef(piece));
        }

        private static bool Tagged(WearNTear wear)
        {
            return wear != null && WearViewRef != null && Tagged(WearViewRef(wear));
        }

        // ---------------------------------------------------- heart markup

        private static bool InBanZone(Vector3 point)
        {
            // Uses strict less-than on XZ distance, so a point exactly on the ban radius is
            // outside; hearts with a ban of 0 never block.
            foreach (var heart in FortHeart.All)
            {
                var zdo = heart != null ? heart.Zdo : null;
                var ban = BanOf(zdo);
                if (zdo != null && ban > 0f && Utils.DistanceXZ(heart.transform.position, point) < ban) return true;
            }
            return false;
        }

        /// <summary>
        /// An unnamed heart shows the category word "Fortress" in either language.
        /// </summary>
        internal static string NameOf(ZDO zdo)
        {
            var name = zdo != null ? zdo.GetString(ZdoName, string.Empty) : string.Empty;
            return name.Length > 0 ? name : T(Category, Category);
        }

        /// <summary>
        /// -1 is the unset marker; ApplySettings only ever stores values from 5 to 200.
        /// </summary>
        internal static float RadiusOf(ZDO zdo)
        {
            var radius = zdo != null ? zdo.GetFloat(ZdoRadius, -1f) : -1f;
            return radius >= 0f ? radius : Mathf.Clamp(_radius?.Value ?? 40f, 5f, 200f);
        }

        /// <summary>
        /// Same fallback as RadiusOf, but 0 is a valid stored value that switches the ban off for
        /// that heart.
        /// </summary>
        internal static float BanOf(ZDO zdo)
        {
            var ban = zdo != null ? zdo.GetFloat(ZdoBan, -1f) : -1f;
            return ban >= 0f ? ban : Mathf.Clamp(_banRadius?.Value ?? 60f, 0f, 300f);
        }

        /// <summary>
        /// For example, a heart with no own days and config 12 and 15 gives 12..15; a heart with
        /// min 20 and no max takes max 15 from config and then raises it to 20.
        /// </summary>
        private static void DaysOf(ZDO zdo, out int min, out int max)
        {
            min = zdo != null ? zdo.GetInt(ZdoMinDays, 0) : 0;
            max = zdo != null ? zdo.GetInt(ZdoMaxDays, 0) : 0;
            if (min < 1) min = Mathf.Clamp(_minDays?.Value ?? 12, 1, 365);
            if (max < 1) max = Mathf.Clamp(_maxDays?.Value ?? 15, 1, 365);
            max = Mathf.Max(min, max);
        }

        /// <summary>
        /// Length of a game day in seconds from EnvMan, or Plugin.TotalSeconds when EnvMan is
        /// absent or reports 0.
        /// </summary>
        private static long DaySeconds
        {
            get { return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : Plugin.TotalSeconds; }
        }

        /// <summary>
        /// Produces the '|' fields in the order ApplySettings reads them, for example "Fortress |
        /// 40 | 60 | 12-15 | intact | invulnerable".
        /// </summary>
        internal static string SettingsLine(ZDO zdo)
        {
            int min, max;
            DaysOf(zdo, out min, out max);
            return NameOf(zdo)
                + " | " + RadiusOf(zdo).ToString("0", CultureInfo.InvariantCulture)
                + " | " + BanOf(zdo).ToString("0", CultureInfo.InvariantCulture)
                + " | " + min + "-" + max
                + " | " + TypeWord(TypeOf(zdo)) + " | " + ModeWord(ModeOf(zdo));
        }

        /// <summary>How the fortress's walls take hits: 0 = invulnerable, 1 = siege weapons only, 2 = as usual.</summary>
        private const string ZdoMode = "quaveto_fortMode";

        /// <summary>0 = the intact fortress, 1 = the abandoned one.</summary>
        private const string ZdoType = "quaveto_fortType";

        /// <summary>The walls written on a heart: a package of prefab hash, position, rotation and health share per wall.</summary>
        private const string ZdoWalls = "quaveto_fortWalls";

        /// <summary>On a fortress piece: the mode it takes hits in (see ZdoMode).</summary>
        internal const string ZdoHit = "quaveto_fortHit";

        /// <summary>
        /// Blueprint files are the cleaned name plus this extension in BlueprintFolder;
        /// ListBlueprints and LoadBlueprints filter on it.
        /// </summary>
        private const string BlueprintExt = ".g3fort";

        /// <summary>
        /// Stored on hearts under ZdoMode and copied onto pieces under ZdoHit; HitAllowed decides
        /// from the piece's value.
        /// </summary>
        internal const int ModeInvulnerable = 0, ModeSiege = 1, ModeNormal = 2;

        /// <summary>Applies name | radius m | ban m | min-max days | type | mode.</summary>
        internal static void ApplySettings(FortHeart heart, string text)
        {
            // Only the local admin holding the hammer can apply settings, and ownership is claimed
            // first so this client's ZDO writes stand. Fields are positional: an empty name keeps
            // the name, a field that does not parse keeps that setting, and missing trailing
            // fields change nothing.
            var nview = heart != null ? heart.View : null;
            if (nview == null || !nview.IsValid() || text == null || !LocalFortAdmin()) return;
            nview.ClaimOwnership();
            var zdo = nview.GetZDO();
            var parts = text.Split('|');
            var name = parts[0].Trim();
            // Names are cut to 40 characters.
            if (name.Length > 0) zdo.Set(ZdoName, name.Length > 40 ? name.Substring(0, 40) : name);
            if (parts.Length > 1 && TryNumber(parts[1], out var radius)) zdo.Set(ZdoRadius, Mathf.Clamp(radius, 5f, 200f));
            if (parts.Length > 2 && TryNumber(parts[2], out var ban)) zdo.Set(ZdoBan, Mathf.Clamp(ban, 0f, 300f));
            if (parts.Length > 3)
            {
                // Days accept '-', an en dash or an em dash, and are stored as min then max
                // whichever way round they are written. For example, " Keep | 50 | 80 | 15-10 |
                // ruin | siege" gives radius 50, ban 80, days 10..15, abandoned, siege mode.
                var range = parts[3].Split('-', '–', '—');
                if (TryNumber(range[0], out var first))
                {
                    var second = first;
                    // A single number sets min and max to the same day count.
                    if (range.Length > 1 && TryNumber(range[1], out var other)) second = other;
                    var min = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(first, second)), 1, 365);
                    zdo.Set(ZdoMinDays, min);
                    zdo.Set(ZdoMaxDays, Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(first, second)), min, 365));
                }
            }
            if (parts.Length > 4 && ParseType(parts[4], out var type)) zdo.Set(ZdoType, type);
            if (parts.Length > 5 && ParseMode(parts[5], out var mode)) zdo.Set(ZdoMode, mode);
            // ApplyLook then pushes the new mode onto every tagged piece, sets the abandoned or
            // intact health and rewrites the wall list, so a mode or type change takes effect at
            // once.
            var look = ApplyLook(zdo, heart.transform.position);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                NameOf(zdo) + ": " + SettingsLine(zdo)
                + T("\nWalls written: ", "\nСтен в чертеже: ") + look, 0, null);
        }

        /// <summary>
        /// Commas become dots before parsing in invariant culture, so "2,5" reads as 2.5; null text
        /// simply fails.
        /// </summary>
        private static bool TryNumber(string text, out float value)
        {
            return float.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        internal static string HeartHover(FortHeart heart)
        {
            var zdo = heart != null ? heart.Zdo : null;
            if (zdo == null) return Localization.instance.Localize(HeartToken);
            var text = "<b>" + NameOf(zdo) + "</b>";
            var admin = IsAdmin();
            // The state line shows to admins always, and to other players while ShowTimer is on or
            // not yet bound.
            if (admin || _showTimer == null || _showTimer.Value) text += "\n" + StateText(zdo);
            // how the walls take hits
            text += "\n" + ModeText(ModeOf(zdo));
            // The full settings and the key hints are only for the admin holding the hammer; other
            // admins get a hint to take it.
            if (LocalFortAdmin())
            {
                int min, max;
                DaysOf(zdo, out min, out max);
                text += "\n" + T("Radius", "Радиус") + " " + RadiusOf(zdo).ToString("0") + T(" m, build ban ", " м, запрет стройки ") + BanOf(zdo).ToString("0")
                        + T(" m, refresh ", " м, обновление ") + min + "–" + max + T(" days", " дн.")
                        + "\n" + T("Look: ", "Вид: ") + TypeWord(TypeOf(zdo)) + T(", walls written: ", ", стен в чертеже: ") + ReadWalls(zdo).Count
                        + "\n" + T("Spawners in the list: ", "Спавнеров в списке: ") + ReadNests(zdo).Count
                        + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + T("Settings", "Настройки")
                        + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                        + T("Make every piece in the radius the fortress's, write the walls", "Сделать все постройки в радиусе частью крепости, записать стены");
            }
            else if (admin) text += "\n" + T("(take the fortress hammer to set it up)", "(возьмите молот крепостей, чтобы настроить)");
            return text;
        }

        private static string StateText(ZDO zdo)
        {
            // A due of 0 means no disturbance has been recorded since the last refresh.
            var due = zdo.GetLong(ZdoDue, 0L);
            if (due == 0L || ZNet.instance == null) return T("Untouched", "Нетронута");
            // For example, a due 300 s ahead with an 1800 s day shows "0.2 days". At 0.05 days or
            // less, or once due has passed, the text says the fortress waits for nobody to be
            // near; Math.Max keeps the divisor at least 1.
            var days = (due - ZNet.instance.GetTimeSeconds()) / (double)Math.Max(1L, DaySeconds);
            return days > 0.05
                ? T("Refreshes in ", "Обновится через ") + days.ToString("0.0") + T(" days", " дн.")
                : T("Refreshes once nobody is near", "Обновится, когда рядом никого не будет");
        }

        // ---------------------------------------------------- creature marks

        /// <summary>A creature mark's parameters, parsed from what the admin writes on it.</summary>
        internal sealed class MobSpec
        {
            /// <summary>
            /// Prefab is null when the name matched no creature; Shown is that creature's localised
            /// name, empty otherwise.
            /// </summary>
            internal GameObject Prefab;
            internal string Shown = string.Empty;
            /// <summary>
            /// Interval in seconds, Stars from -1 to 15, Alive at least 1, PerCycle 0 for no limit.
            /// </summary>
            internal float Interval;
            internal int Stars;
            internal int Alive;
            internal int PerCycle;

            /// <summary>A guaranteed affix, written as a "!" field.</summary>
            internal bool Special;
            /// <summary>
            /// Taken from Affixes.ByName on the text after '!'; ExtrasText shows '?' when it is
            /// Affix.None.
            /// </summary>
            internal Affix Affix;

            /// <summary>The fortress warden: a word boss/босс in the line.</summary>
            internal bool Boss;
        }

        /// <summary>Seconds between a creature mark's spawns when neither the config nor the mark sets it.</summary>
        private const float MarkInterval = 10f;

        /// <summary>Creatures a creature mark keeps alive when neither the config nor the mark sets it.</summary>
        private const int MarkAlive = 3;

        /// <summary>
        /// Each of these getters clamps its config value to the declared range and falls back to
        /// the declared default when unbound.
        /// </summary>
        internal static float SpawnInterval
        {
            get { return Mathf.Clamp(_spawnInterval?.Value ?? 0f, 0f, 86400f); }
        }

        internal static int SpawnStars
        {
            get { return Mathf.Clamp(_spawnStars?.Value ?? -1, -1, 15); }
        }

        internal static int SpawnAlive
        {
            get { return Mathf.Clamp(_spawnAlive?.Value ?? 0, 0, 50); }
        }

        internal static int SpawnPerCycle
        {
            get { return Mathf.Clamp(_spawnPerCycle?.Value ?? 0, 0, 10000); }
        }

        internal static float SpawnRadius
        {
            get { return Mathf.Clamp(_spawnRadius?.Value ?? 3f, 0f, 20f); }
        }

        /// <summary>"name 90 *5 x4 /10": a number = seconds to the next one, *N = stars from 0 up, xN = how many alive, /N = the cycle budget.</summary>
        internal static MobSpec ParseMob(string text)
        {
            // Starts from the config: an interval above 0 is raised to at least 5 s, otherwise
            // MarkInterval; Alive falls back to MarkAlive when the config says 0.
            var spec = new MobSpec
            {
                Interval = SpawnInterval > 0f ? Mathf.Max(5f, SpawnInterval) : MarkInterval,
                Stars = SpawnStars,
                Alive = SpawnAlive > 0 ? SpawnAlive : MarkAlive,
                PerCycle = SpawnPerCycle,
            };
            var name = new List<string>();
            // Tokens split on spaces and tabs are tested in this order: "!affix", the boss word,
            // "*N" or "★N" stars, "xN" with a Latin or Cyrillic x for alive, "/N" for the budget,
            // and a bare number after the first name word for the interval; anything else becomes
            // part of the name. For example, "Draugr Elite 90 *2 x4 /10 boss" gives the name
            // "Draugr Elite", 90 s, 2 stars, 4 alive, a budget of 10 and a warden.
            foreach (var raw in (text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A token that fails its number check falls through to the name, so "xyz" is a
                // name word, not an alive count.
                var symbol = raw[0];
                var value = raw.Substring(1);
                var flag = raw.ToLowerInvariant();
                if (symbol == '!') { spec.Special = true; spec.Affix = Affixes.ByName(value); }
                else if (flag == "boss" || flag == "босс") spec.Boss = true;
                else if ((symbol == '*' || symbol == '★') && TryNumber(value, out var star))
                    spec.Stars = Mathf.Clamp(Mathf.RoundToInt(star), -1, 15);
                else if ((symbol == 'x' || symbol == 'X' || symbol == 'х' || symbol == 'Х') && value.Length > 0 && TryNumber(value, out var alive))
                    spec.Alive = Mathf.Clamp(Mathf.RoundToInt(alive), 1, 50);
                else if (symbol == '/' && TryNumber(value, out var cycle))
                    spec.PerCycle = Mathf.Clamp(Mathf.RoundToInt(cycle), 0, 10000);
                else if (name.Count > 0 && TryNumber(raw, out var seconds)) spec.Interval = Mathf.Clamp(seconds, 5f, 86400f);
                else name.Add(raw);
            }
            // The name words are joined with single spaces and looked up by prefab or display
            // name.
            spec.Prefab = FindCreature(string.Join(" ", name));
            if (spec.Prefab != null) spec.Shown = Localization.instance.Localize(spec.Prefab.GetComponent<Character>().m_name);
            return spec;
        }

        /// <summary>On a creature: the level a fortress mark fixed for it.</summary>
        private const string ZdoStars = "quaveto_fortStars";

        /// <summary>
        /// N stars become level N+1, clamped to 1..16, so 0 stars is level 1. The level is stored
        /// in ZdoStars, which HasFixedStars reads, and applied at once; negative stars leave the
        /// creature alone.
        /// </summary>
        internal static void FixStars(Character character, int stars)
        {
            var nview = character != null ? character.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || stars < 0) return;
            var level = Mathf.Clamp(stars + 1, 1, 16);
            nview.GetZDO().Set(ZdoStars, level);
            character.SetLevel(level);
        }

        internal static bool HasFixedStars(Character character)
        {
            var nview = character != null ? character.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZdoStars, 0) > 0;
        }

        /// <summary>Stars as the text shows them: -1 = by difficulty, 0 and up = always that many.</summary>
        internal static string StarsText(int stars)
        {
            // For example, -1 gives "stars by difficulty", 0 "no stars" and 3 "★3".
            return stars < 0 ? T("stars by difficulty", "звёзды по сложности") : stars == 0 ? T("no stars", "без звёзд") : "★" + stars;
        }

        /// <summary>Cycle budget as the text shows it: 0 = endless, otherwise that many per fortress cycle.</summary>
        internal static string CycleText(int perCycle)
        {
            return perCycle <= 0 ? "∞" : "" + perCycle;
        }

        /// <summary>
        /// Built on the first lookup and cleared at each Game.Start. Keys are prefab names and
        /// localised names, compared case-insensitively; a localised name never replaces an
        /// existing key, while a later prefab name can replace a localised one.
        /// </summary>
        private static Dictionary<string, GameObject> _creatures;

        private static GameObject FindCreature(string name)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(name)) return null;
            if (_creatures == null)
            {
                _creatures = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var character = prefab != null ? prefab.GetComponent<Character>() : null;
                    // Players and prefabs without a ZNetView are left out, so only networked
                    // creatures can be named on a mark.
                    if (character == null || prefab.GetComponent<Player>() != null || prefab.GetComponent<ZNetView>() == null) continue;
                    _creatures[prefab.name] = prefab;
                    var shown = Localization.instance.Localize(character.m_name);
                    // Empty names and names starting with '[' are not added as keys.
                    if (!string.IsNullOrEmpty(shown) && !shown.StartsWith("[", StringComparison.Ordinal) && !_creatures.ContainsKey(shown))
                        _creatures[shown] = prefab;
                }
            }
            return _creatures.TryGetValue(name.Trim(), out var found) ? found : null;
        }

        internal static float TriggerDistance
        {
            get { return Mathf.Clamp(_triggerDistance?.Value ?? 35f, 5f, 100f); }
        }

        /// <summary>Parses a ZDOID written as user:id.</summary>
        internal static bool TryParseId(string text, out ZDOID id)
        {
            // Expects "user:id" with a signed long before the first colon and an unsigned int
            // after it, as IdText writes it; on failure id stays ZDOID.None.
            id = ZDOID.None;
            var colon = text.IndexOf(':');
            long user;
            uint part;
            if (colon <= 0
                || !long.TryParse(text.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                || !uint.TryParse(text.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out part)) return false;
            id = new ZDOID(user, part);
            return true;
        }

        internal static string IdText(ZDOID id)
        {
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks the sector lists of every zone the bounding square touches and keeps ZDOs within
        /// radius on XZ whose prefab has a Piece or SpawnArea and is no creature, item, ship or
        /// Vagon. The unsigned cast turns a negative sector index into a huge one, so one check
        /// skips indexes outside the array on both sides.
        /// </summary>
        private static List<ZDO> PiecesAround(Vector3 center, float radius)
        {
            var result = new List<ZDO>();
            var sectors = SectorsRef != null && ZDOMan.instance != null ? SectorsRef(ZDOMan.instance) : null;
            if (sectors == null || ZNetScene.instance == null) return result;
            var min = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
            var max = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
            for (int zx = min.x; zx <= max.x; zx++)
            {
                for (int zy = min.y; zy <= max.y; zy++)
                {
                    var sector = ZoneSystem.SectorToIndex(zx, zy).Sector;
                    var list = (ulong)sector < (ulong)sectors.Length ? sectors[sector] : null;
                    if (list == null) continue;
                    foreach (var zdo in list)
                    {
                        if (Utils.DistanceXZ(zdo.GetPosition(), center) > radius) continue;
                        var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                        // && binds tighter than ||, so this skips an unknown prefab and one that
                        // has neither a Piece nor a SpawnArea.
                        if (prefab == null || prefab.GetComponent<Piece>() == null && prefab.GetComponent<SpawnArea>() == null) continue;
                        if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null
                            || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null) continue;
                        result.Add(zdo);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the creator on the ZDO and, when the object is loaded here, on its Piece too;
        /// Adopt writes 0 and Release writes the local player's ID.
        /// </summary>
        private static void SetCreator(ZDO zdo, long creator)
        {
            zdo.Set(ZDOVars.s_creator, creator);
            var piece = ZNetScene.instance.FindInstance(zdo.m_uid)?.GetComponent<Piece>();
            if (piece != null && CreatorRef != null) CreatorRef(piece) = creator;
        }

        /// <summary>Pulls everything within the radius into the fortress.</summary>
        internal static void Adopt(FortHeart heart)
        {
            // Only the local fortress admin. For each piece in the radius apart from the heart, a
            // spawner joins the nest list, the tag is set and a nonzero creator is cleared; taken
            // counts pieces where the tag or the creator changed, so adopting twice reports 0 the
            // second time.
            var zdo = heart != null ? heart.Zdo : null;
            if (zdo == null || !LocalFortAdmin()) return;
            var taken = 0;
            foreach (var piece in PiecesAround(heart.transform.position, RadiusOf(zdo)))
            {
                if (piece == zdo) continue;
                var changed = false;
                // AddNest skips duplicates within 1 m, so adopting again keeps one entry per
                // spawner.
                if (IsNestPrefab(piece.GetPrefab())) AddNest(zdo, piece.GetPrefab(), piece.GetPosition(), piece.GetRotation().eulerAngles.y);
                if (piece.GetInt(ZdoTag, 0) == 0)
                {
                    piece.Set(ZdoTag, 1);
                    changed = true;
                }
                if (piece.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    SetCreator(piece, 0L);
                    changed = true;
                }
                if (changed) taken++;
            }
            // ApplyLook runs after tagging so the pieces taken in now are given the heart's mode
            // and written as walls.
            var look = ApplyLook(zdo, heart.transform.position);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                NameOf(zdo) + T(": pieces taken in: ", ": построек принято: ") + taken + T(", walls written: ", ", стен в чертеже: ") + look
                + T(", spawners in the list: ", ", спавнеров в списке: ") + ReadNests(zdo).Count, 0, null);
        }

        /// <summary>Lets the pieces inside go again.</summary>
        private static int Release(FortHeart heart)
        {
            // Clears the heart's nest list first, so its spawners no longer come back. Then it
            // untags each tagged piece in the radius, gives creatorless ones the local player as
            // creator, and returns how many it let go.
            var zdo = heart != null ? heart.Zdo : null;
            var player = Player.m_localPlayer;
            if (zdo == null || player == null) return 0;
            var released = 0;
            zdo.Set(ZdoNests, string.Empty);
            foreach (var piece in PiecesAround(heart.transform.position, RadiusOf(zdo)))
            {
                if (piece == zdo || piece.GetInt(ZdoTag, 0) == 0) continue;
                piece.Set(ZdoTag, 0);
                if (piece.GetLong(ZDOVars.s_creator, 0L) == 0L) SetCreator(piece, player.GetPlayerID());
                released++;
            }
            return released;
        }

        /// <summary>
        /// Strictly closer than range on XZ; hearts without a ZDO count as infinitely far, so they
        /// are never picked.
        /// </summary>
        private static FortHeart Nearest(Vector3 point, float range)
        {
            FortHeart found = null;
            var best = range;
            foreach (var heart in FortHeart.All)
            {
                var distance = heart != null && heart.Zdo != null ? Utils.DistanceXZ(heart.transform.position, point) : float.MaxValue;
                if (distance < best) { found = heart; best = distance; }
            }
            return found;
        }

        // ---------------------------------------------------- the refresh

        /// <summary>Keeps a re-scan going until the whole zone list has been seen.</summary>
        private static void ScanHearts()
        {
            // Between scans it waits until _nextScan; a new scan resets the cursor and the buffer.
            if (!_scanning)
            {
                if (Time.time < _nextScan) return;
                _scanning = true;
                _scanIndex = 0;
                Scan.Clear();
            }
            // Up to ScanStepsPerFrame calls per frame. The call that reports completion moves Scan
            // into Hearts, schedules the next scan and sends the pins, so peers' map marks follow
            // each completed scan.
            for (var step = 0; step < ScanStepsPerFrame; step++)
            {
                if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(HeartPrefab, Scan, ref _scanIndex)) continue;
                Hearts.Clear();
                Hearts.AddRange(Scan);
                Scan.Clear();
                _scanning = false;
                _nextScan = Time.time + ScanSeconds;
                SendPins();
                return;
            }
        }

        /// <summary>
        /// Same sector walk as PiecesAround, but it fills Spawners with creature-mark ZDOs and
        /// Chests with fortress and loot chest ZDOs; hammer-placed vanilla spawners are not
        /// collected here, since they are tracked through the heart's nest list.
        /// </summary>
        private static void Collect(Vector3 center, float radius)
        {
            Spawners.Clear();
            Chests.Clear();
            var sectors = SectorsRef(ZDOMan.instance);
            var min = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
            var max = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
            for (int zx = min.x; zx <= max.x; zx++)
            {
                for (int zy = min.y; zy <= max.y; zy++)
                {
                    var sector = ZoneSystem.SectorToIndex(zx, zy).Sector;
                    var list = (ulong)sector < (ulong)sectors.Length ? sectors[sector] : null;
                    if (list == null) continue;
                    foreach (var zdo in list)
                    {
                        var prefab = zdo.GetPrefab();
                        var spawner = prefab == SpawnerHash;
                        if (!spawner && !ChestHashes.Contains(prefab)) continue;
                        if (Utils.DistanceXZ(zdo.GetPosition(), center) > radius) continue;
                        (spawner ? Spawners : Chests).Add(zdo);
                    }
                }
            }
        }

        /// <summary>Nobody near, fortress disturbed long enough ago: bring the creatures back and roll new loot for every chest.</summary>
        private static void Process(ZDO heart, bool force)
        {
            // Server only. Without force, an untouched fortress that finds a disturbance only
            // stamps its due time and returns; a later tick does the refresh once due has passed
            // and nobody is near. force, used by the console reset, skips both waits and refreshes
            // at once.
            var center = heart.GetPosition();
            var radius = RadiusOf(heart);
            Collect(center, radius);
            var nests = ReadNests(heart);

            // spawners in the list that are gone
            var missing = 0;
            // FindNestZdo looks for each listed spawner in its zone and the eight around it.
            foreach (var nest in nests) if (FindNestZdo(nest) == null) missing++;

            // written walls that are gone or damaged count as a disturbance too
            var mode = ModeOf(heart);
            // An invulnerable fortress passes the empty list, so its walls are neither counted as
            // missing nor rebuilt.
            CheckWalls(heart, mode != ModeInvulnerable ? ReadWalls(heart) : NoWalls, MissingWalls, DamagedWalls, DamagedShares);
            missing += MissingWalls.Count + DamagedWalls.Count;

            var now = ZNet.instance.GetTimeSeconds();
            var due = heart.GetLong(ZdoDue, 0L);
            if (!force)
            {
                if (due == 0L)
                {
                    // Lost spawners or walls, kills, and looted chests all start the clock the
                    // same way.
                    if (missing > 0 || Disturbed())
                    {
                        int min, max;
                        DaysOf(heart, out min, out max);
                        // For example, 12..15 days with a roll of 0.5 gives 13.5 days; with an
                        // 1800 s day that stamps now + 24300 s.
                        var days = min + Rng.NextDouble() * (max - min);
                        heart.Set(ZdoDue, (long)(now + days * DaySeconds));
                        Shared.Log.LogInfo(string.Format("QUAVETO: fortress {0} at {1:0},{2:0} disturbed, refresh in {3:0.0} days.",
                            NameOf(heart), center.x, center.z, days));
                    }
                    return;
                }
                // Waits until due has passed and no peer or local player is in the active area or
                // within the larger of the radius and ban radius plus PlayerDistance.
                if (now < due || AnyoneNear(center, Mathf.Max(radius, BanOf(heart)))) return;
            }

            var revived = 0;
            // Totals the kills for the log, then zeroes each mark's kill count, per-cycle count
            // and next-time field.
            foreach (var zdo in Spawners)
            {
                revived += zdo.GetInt(ZdoKills, 0);
                zdo.Set(ZdoKills, 0);
                zdo.Set(ZdoSpawned, 0);
                zdo.Set(ZdoNext, 0L);
            }
            foreach (var zdo in Chests)
                zdo.Set("quaveto_refill", 1); // every chest refills itself the next time somebody opens it

            // the fortress hammer's own spawners: the ones somebody broke are built back, and every one starts its supply over
            var added = 0;
            foreach (var nest in nests)
            {
                // A standing spawner only gets its per-cycle count reset; a lost one gets a new
                // ZDO, and its object appears when its zone is loaded.
                var spawner = FindNestZdo(nest);
                if (spawner != null) spawner.Set(ZdoSpawned, 0);
                else if (MakeNest(nest)) added++;
            }

            // missing walls are rebuilt, damaged ones brought back to their written health
            var rebuilt = 0;
            // Rebuilt walls get the heart's current mode; damaged ones go back to the health share
            // written for them.
            foreach (var wall in MissingWalls) if (RebuildWall(wall, mode) != null) rebuilt++;
            for (var index = 0; index < DamagedWalls.Count; index++) SetHealth(DamagedWalls[index], DamagedShares[index]);

            // Back to untouched: the next disturbance stamps a fresh window.
            heart.Set(ZdoDue, 0L);
            Shared.Log.LogInfo(string.Format(
                "QUAVETO: fortress {0} at {1:0},{2:0} refreshed: {3} creatures had died, {4} chests, {5} spawners back, {6} walls rebuilt, {7} repaired{8}.",
                NameOf(heart), center.x, center.z, revived, Chests.Count, added, rebuilt, DamagedWalls.Count,
                force ? " (forced)" : string.Empty));
        }

        /// <summary>The ZDO of a spawner the hammer placed, if it still stands.</summary>
        private static ZDO FindNestZdo(Nest nest)
        {
            // Looks in the nest's zone and its eight neighbours for a ZDO of the same hash within
            // 1.5 m, a little wider than the 1 m FindNest uses.
            var sectors = SectorsRef(ZDOMan.instance);
            var zone = ZoneSystem.GetZone(nest.Position);
            for (int zx = zone.x - 1; zx <= zone.x + 1; zx++)
            {
                for (int zy = zone.y - 1; zy <= zone.y + 1; zy++)
                {
                    var sector = ZoneSystem.SectorToIndex(zx, zy).Sector;
                    var list = (ulong)sector < (ulong)sectors.Length ? sectors[sector] : null;
                    if (list == null) continue;
                    foreach (var zdo in list)
                        if (zdo.GetPrefab() == nest.Hash && Vector3.Distance(zdo.GetPosition(), nest.Position) < 1.5f) return zdo;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the persistent, type and distant flags from the prefab's ZNetView, sets the
        /// rotation from the yaw alone and tags the new ZDO; returns false when the hash has no
        /// prefab or ZNetView.
        /// </summary>
        private static bool MakeNest(Nest nest)
        {
            var prefab = ZNetScene.instance.GetPrefab(nest.Hash);
            var nview = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (nview == null) return false;
            var zdo = ZDOMan.instance.CreateNewZDO(nest.Position, nest.Hash);
            zdo.Persistent = nview.m_persistent;
            zdo.Type = nview.m_type;
            zdo.Distant = nview.m_distant;
            zdo.SetPrefab(nest.Hash);
            zdo.SetRotation(Quaternion.Euler(0f, nest.Yaw, 0f));
            zdo.Set(ZdoTag, 1);
            return true;
        }

        /// <summary>A chest whose contents differ from the fingerprint taken when it filled.</summary>
        private static bool Looted(ZDO chest)
        {
            // A chest counts as looted only if it has filled at least once (nonzero fingerprint),
            // is not waiting for a refill, and the hash of its stored item bytes differs from the
            // fingerprint.
            var drawn = chest.GetInt(ZdoFill, 0);
            return drawn != 0 && chest.GetInt("quaveto_refill", 0) == 0
                && Hash(chest.GetByteArray(ZDOVars.s_items, null)) != drawn;
        }

        /// <summary>
        /// Reads the lists of the last Collect, so it only holds for the heart Process is working
        /// on.
        /// </summary>
        private static bool Disturbed()
        {
            foreach (var zdo in Spawners)
                if (zdo.GetInt(ZdoKills, 0) > 0) return true;
            foreach (var zdo in Chests)
                if (Looted(zdo)) return true;
            return false;
        }

        /// <summary>
        /// Peers are checked by their reference position, then the local player of the server
        /// itself, if there is one.
        /// </summary>
        private static bool AnyoneNear(Vector3 center, float radius)
        {
            var far = radius + Mathf.Clamp(_playerDistance?.Value ?? 30f, 0f, 500f);
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && (ZNetScene.InActiveArea(center, peer.m_refPos) || Utils.DistanceXZ(center, peer.m_refPos) < far)) return true;
            var player = Player.m_localPlayer;
            return player != null && (ZNetScene.InActiveArea(center, player.transform.position) || Utils.DistanceXZ(center, player.transform.position) < far);
        }

        /// <summary>
        /// 32-bit xor-then-multiply over each byte. Null or empty data gives 1, and a result of 0
        /// is turned into 1, so a stored fingerprint is never 0, the value Looted reads as "never
        /// filled".
        /// </summary>
        private static int Hash(byte[] data)
        {
            if (data == null || data.Length == 0) return 1;
            unchecked
            {
                var value = (uint)2166136261;
                foreach (var b in data) value = (value ^ b) * 16777619u;
                return value == 0 ? 1 : (int)value;
            }
        }

        /// <summary>
        /// Server only. The sender must be the server itself or a peer whose host name ZNet reports
        /// as admin; a refused sender or an unknown ZDOID does nothing, and errors are logged once.
        /// </summary>
        private static void OnReset(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                var peer = ZNet.instance.GetPeer(sender);
                var allowed = sender == ZNet.GetUID()
                    || peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
                var zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
                if (allowed && zdo != null) Process(zdo, force: true);
            }
            catch (Exception ex) { WarnOnce(ex); }
        }

        /// <summary>
        /// One console command with subcommands: hammer, player, list and place need no heart,
        /// while reset, save, release and the default info act on the nearest heart within 300 m.
        /// </summary>
        internal static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("g3a3fort",
                "[QUAVETO] g3a3fort hammer|info|reset|release|player|save <name>|place <name>|list: the fortress hammer; the nearest Fortress Heart: its state, refresh it now, let its pieces go (no longer invulnerable); 'player' = the build ban stops you too; save the nearest fortress as a blueprint, build a blueprint where you stand (facing your way), list the blueprints",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    var player = Player.m_localPlayer;
                    if (player == null || ZNet.instance == null) return "no player";
                    // With no subcommand the command shows info.
                    var sub = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : "info";
                    if (sub == "hammer")
                    {
                        player.GetInventory().AddItem(HammerPrefab, 1, 1, 0, player.GetPlayerID(), player.GetPlayerName(), true, false);
                        return true;
                    }
                    if (sub == "player")
                    {
                        // The toggle lives only on this client and only for this session.
                        _actAsPlayer = !_actAsPlayer;
                        args.Context?.AddString("QUAVETO: the build ban " + (_actAsPlayer ? "stops you too (as a player)" : "does not stop you (admin)"));
                        return true;
                    }
                    // Everything after the subcommand, joined back with spaces, so blueprint names
                    // may contain spaces.
                    var extra = args.Length > 2 ? string.Join(" ", args.Args, 2, args.Args.Length - 2).Trim() : string.Empty;
                    if (sub == "list")
                    {
                        args.Context?.AddString("QUAVETO: " + ListBlueprints());
                        return true;
                    }
                    if (sub == "place")
                    {
                        if (extra.Length == 0) return "g3a3fort place <name>";
                        // build on the ground under the player
                        var point = player.transform.position;
                        float level;
                        // The blueprint is placed at ground height under the player and turned to
                        // the player's yaw.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out level)) point.y = level;
                        args.Context?.AddString("QUAVETO: " + extra + " - " + PlaceBlueprint(extra, point, player.transform.rotation.eulerAngles.y));
                        return true;
                    }
                    var heart = Nearest(player.transform.position, 300f);
                    if (heart == null) return "no Fortress Heart within 300 m";
                    var zdo = heart.Zdo;
                    if (sub == "reset")
                    {
                        // Only sends the heart's ZDOID to the server, which checks admin rights in
                        // OnReset; nothing changes on this client.
                        var package = new ZPackage();
                        package.Write(zdo.m_uid);
                        ZRoutedRpc.instance?.InvokeRoutedRPC(ResetRpc, package);
                        args.Context?.AddString("QUAVETO: " + NameOf(zdo) + " - refresh asked of the server");
                        return true;
                    }
                    if (sub == "save")
                    {
                        if (extra.Length == 0) return "g3a3fort save <name>";
                        // Writes the file under this client's BepInEx config folder.
                        args.Context?.AddString("QUAVETO: " + NameOf(zdo) + " - " + SaveBlueprint(heart, extra));
                        return true;
                    }
                    if (sub == "release")
                    {
                        args.Context?.AddString("QUAVETO: " + NameOf(zdo) + " - pieces let go: " + Release(heart));
                        return true;
                    }
                    // Counts, for the info line, the tagged pieces, creature marks and fortress or
                    // loot chests in the radius.
                    int markedNear = 0, spawnersNear = 0, chestsNear = 0;
                    foreach (var piece in PiecesAround(heart.transform.position, RadiusOf(zdo)))
                    {
                        markedNear += piece.GetInt(ZdoTag, 0) != 0 ? 1 : 0;
                        spawnersNear += piece.GetPrefab() == SpawnerHash ? 1 : 0;
                        chestsNear += ChestHashes.Contains(piece.GetPrefab()) ? 1 : 0;
                    }
                    args.Context?.AddString(string.Format("QUAVETO: {0}; {1}; {2:0} m away; invulnerable pieces {3}, creature marks {4}, chests {5}, spawners in the list {6}",
                        SettingsLine(zdo), StateText(zdo), Utils.DistanceXZ(player.transform.position, heart.transform.position),
                        markedNear, spawnersNear, chestsNear, ReadNests(zdo).Count));
                    return true;
                },
                true);
        }

        // ---------------------------------------------------- spawner behaviour

        private static readonly AccessTools.FieldRef<SpawnArea, ZNetView> AreaViewRef =
            Shared.FieldRef<SpawnArea, ZNetView>("m_nview");

        /// <summary>The ZDO of a spawner, null when it has none.</summary>
        private static ZDO AreaZdo(SpawnArea area)
        {
            // Null when the accessor, the view or its ZDO is not available.
            var nview = AreaViewRef != null ? AreaViewRef(area) : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>What one mark or spawner has put for the current refresh.</summary>
        internal const string ZdoSpawned = "quaveto_fortSpawned";
        internal const string ZdoNext = "quaveto_fortNext";

        /// <summary>A mark or spawner keeps no more of its creatures alive than the fortress wants, and only per cycle.</summary>
        [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
        private static class NestUpdatePatch
        {
            /// <summary>
            /// Only for spawners named with NestPrefix, that is, hammer-placed copies of vanilla
            /// spawners. Config values overwrite this instance's fields at every update: a positive
            /// alive count also widens the near radius to at least 30 m and the total cap to at
            /// least that count.
            /// </summary>
            private static bool Prefix(SpawnArea __instance)
            {
                if (!__instance.name.StartsWith(NestPrefix, StringComparison.Ordinal)) return true;
                var interval = Fortress.SpawnInterval;
                if (interval > 0f) __instance.m_spawnIntervalSec = interval;
                var alive = Fortress.SpawnAlive;
                if (alive > 0)
                {
                    __instance.m_maxNear = alive;
                    __instance.m_nearRadius = Mathf.Max(__instance.m_nearRadius, 30f);
                    __instance.m_maxTotal = Mathf.Max(__instance.m_maxTotal, alive);
                }
                var budget = Fortress.SpawnPerCycle;
                var zdo = budget > 0 ? Fortress.AreaZdo(__instance) : null;
                // With a budget, UpdateSpawn is skipped once ZdoSpawned has reached it, until
                // Process zeroes the count; with no budget or no valid ZDO the game runs as usual.
                return zdo == null || zdo.GetInt(ZdoSpawned, 0) < budget;
            }
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        private static class NestSpawnPatch
        {
            /// <summary>
            /// Counts only successful spawns, and only on the ZDO owner, so two clients never add
            /// to the same count.
            /// </summary>
            private static void Postfix(SpawnArea __instance, bool __result)
            {
                if (!__result || !__instance.name.StartsWith(NestPrefix, StringComparison.Ordinal)) return;
                var zdo = Fortress.AreaZdo(__instance);
                if (zdo != null && zdo.IsOwner()) zdo.Set(ZdoSpawned, zdo.GetInt(ZdoSpawned, 0) + 1);
                var stars = Fortress.SpawnStars;
                var instances = BaseAI.BaseAIInstances;
                // The newest BaseAI is taken as the creature just spawned, and its stars are fixed
                // only when it stands within the spawn radius plus 3 m of the spawner.
                var baby = stars >= 0 && instances.Count > 0 ? instances[instances.Count - 1] : null;
                if (baby != null && Utils.DistanceXZ(baby.transform.position, __instance.transform.position) <= __instance.m_spawnRadius + 3f)
                    Fortress.FixStars(baby.GetComponent<Character>(), stars);
            }
        }

        // ---------------------------------------------------- fortress chests

        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static class FillPatch
        {
            /// <summary>Loot chests fill from their config; other chests as the game does.</summary>
            private static bool Prefix(Container __instance)
            {
                // Loot chests fill from their config line, and returning false skips the game's
                // default fill; even after an exception the default fill stays skipped.
                var tier = Fortress.LootOf(__instance);
                if (tier == null) return true;
                try { Fortress.FillFromConfig(__instance.GetInventory(), tier); }
                catch (Exception ex) { Fortress.WarnOnce(ex); }
                return false;
            }

            private static void Postfix(Container __instance)
            {
                // Runs for biome chests and, through the shared prefix, loot chests as well; only
                // biome chests can get the extra gem, and both get the fingerprint.
                if (!__instance.name.StartsWith(ChestPrefix, StringComparison.Ordinal)) return;
                try
                {
                    var nview = ChestViewRef != null ? ChestViewRef(__instance) : null;
                    if (nview == null || !nview.IsValid()) return;
                    // the fingerprint of the rolled contents tells a refresh later that something was taken out
                    var inventory = __instance.GetInventory();
                    // LootOf returns null only for a biome chest, so loot chests get gems through
                    // their own Gem entries only.
                    var gem = Fortress.LootOf(__instance) == null && Fortress.Rng.NextDouble() * 100d < Mathf.Clamp(Fortress._gemChance?.Value ?? 10f, 0f, 100f) ? Fortress.RandomGem() : null;
                    if (gem != null)
                    {
                        // A cloned item data with its drop prefab and a stack of 1 is added
                        // instead of adding by name.
                        var item = gem.GetComponent<ItemDrop>().m_itemData.Clone();
                        item.m_dropPrefab = gem;
                        item.m_stack = 1;
                        inventory.AddItem(item);
                    }
                    var package = new ZPackage();
                    inventory.Save(package);
                    // The fingerprint covers the whole saved inventory, gem included; Looted later
                    // compares the stored item bytes with it.
                    nview.GetZDO().Set(ZdoFill, Fortress.Hash(package.GetArray()));
                }
                catch (Exception ex) { Fortress.WarnOnce(ex); }
            }
        }

        // ---------------------------------------------------- world hooks

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            /// <summary>
            /// At each game start: registers the reset RPC and clears the scan state and the
            /// creature cache, so nothing from an earlier world carries over.
            /// </summary>
            private static void Postfix()
            {
                ZRoutedRpc.instance?.Register<ZPackage>(ResetRpc, Fortress.OnReset);
                Fortress.Hearts.Clear();
                Fortress.Scan.Clear();
                Fortress._scanIndex = 0;
                Fortress._scanning = true;
                Fortress._nextTick = 0f;
                Fortress._creatures = null;
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class GameUpdatePatch
        {
            private static void Postfix()
            {
                // Server only, and only once ZNet, the ZDO manager, the scene and the environment
                // exist.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                    || ZNetScene.instance == null || EnvMan.instance == null) return;
                try
                {
                    Fortress.ScanHearts();
                    Fortress.ServerSpawnTick();
                    // The heart scan and world spawning run before this check, so they keep going
                    // with Enabled off.
                    if (Fortress._enabled == null || !Fortress._enabled.Value || Time.time < Fortress._nextTick) return;
                    Fortress._nextTick = Time.time + TickSeconds;
                    foreach (var heart in Fortress.Hearts)
                        if (heart != null && heart.IsValid()) Fortress.Process(heart, false);
                }
                catch (Exception ex)
                {
                    Fortress.WarnOnce(ex);
                    // After an exception the next Process pass waits 600 s; the scans keep being
                    // called every frame.
                    Fortress._nextTick = Time.time + 600f;
                }
            }
        }

        // ---------------------------------------------------- fortress piece protection

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class FreeBuildPatch
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // For the local fortress admin every requirement check passes, so any piece in the
                // table can be chosen without resources or stations.
                if (__instance != Player.m_localPlayer || !Fortress.LocalFortAdmin()) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class PlacementPatch
        {
            private static void Prefix(Player __instance)
            {
                // Set at the start of UpdatePlacement; the Finalizer clears it even when the
                // method throws, so it can't stay set afterwards.
                Fortress._placing = __instance == Player.m_localPlayer && Fortress.LocalFortAdmin();
            }

            private static void Finalizer()
            {
                Fortress._placing = false;
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class ConsumePatch
        {
            private static bool Prefix()
            {
                // No resources are taken for anything the fortress admin places.
                return !Fortress._placing;
            }
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class CreatorPatch
        {
            /// <summary>
            /// While the fortress admin places, the original SetCreator never runs, so the piece
            /// keeps no creator. Instead, on the owner, the piece is tagged, takes a
            /// non-invulnerable heart mode into ZdoHit, and a spawner joins the nest list of the
            /// heart it stands in.
            /// </summary>
            private static bool Prefix(Piece __instance)
            {
                if (!Fortress._placing) return true;
                var nview = Fortress.PieceViewRef != null ? Fortress.PieceViewRef(__instance) : null;
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    var zdo = nview.GetZDO();
                    zdo.Set(ZdoTag, 1);
                    var heart = Fortress.HeartAt(__instance.transform.position)?.Zdo;
                    // Invulnerable is 0, which is also what HitModeOf reads when ZdoHit is absent,
                    // so nothing is written for it.
                    if (heart != null && Fortress.ModeOf(heart) != Fortress.ModeInvulnerable) zdo.Set(ZdoHit, Fortress.ModeOf(heart));
                    if (__instance.GetComponent<SpawnArea>() != null
                        && !Fortress.AddNest(Fortress.HeartAt(__instance.transform.position)?.Zdo, zdo.GetPrefab(),
                            __instance.transform.position, __instance.transform.rotation.eulerAngles.y))
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            Fortress.T("No Fortress Heart here: this spawner will not come back", "Здесь нет Сердца крепости: этот спавнер не вернётся"), 0, null);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class TablePatch
        {
            private static void Prefix(PieceTable __instance, ref bool noPlacementCost)
            {
                // For the fortress table only: tops it up with the vanilla hammer's pieces and
                // marks placement as free.
                if (Fortress._table != null && __instance == Fortress._table)
                {
                    Fortress.FillTable();
                    noPlacementCost = true;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static class StationPatch
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // Lets the local fortress admin remove any piece; the station check and the
                // original method are skipped.
                if (__instance != Player.m_localPlayer || !Fortress.LocalFortAdmin()) return true;
                __result = true;
                return false;
            }
        }

        /// <summary>Marks the placement ghost invalid inside a build ban zone.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class BanPatch
        {
            private static void Postfix(Player __instance)
            {
                // Skipped for exempt admins, with no hearts in FortHeart.All, or when the
                // accessors are unavailable.
                if (__instance != Player.m_localPlayer || FortHeart.All.Count == 0 || Fortress.BanExempt()
                    || GhostRef == null || StatusRef == null) return;
                var ghost = GhostRef(__instance);
                // Only a Valid status is turned into PrivateZone, so a ghost already invalid for
                // another reason keeps that reason.
                if (ghost == null || StatusRef(__instance) != Player.PlacementStatus.Valid || !Fortress.InBanZone(ghost.transform.position)) return;
                StatusRef(__instance) = Player.PlacementStatus.PrivateZone;
                SetGhostValid?.Invoke(__instance, false);
            }
        }

        [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
        private static class DigPatch
        {
            private static bool Prefix(Vector3 hitPoint, GameObject prefab, Character character, ref GameObject __result)
            {
                // Only player hits are checked, and the exempt admin is let through only for the
                // local player.
                if (prefab == null || FortHeart.All.Count == 0 || !(character is Player)) return true;
                if (character == Player.m_localPlayer && Fortress.BanExempt()) return true;
                // only when the hit would actually change the ground
                if (prefab.GetComponentInChildren<TerrainModifier>() == null && prefab.GetComponentInChildren<TerrainOp>() == null) return true;
                if (!Fortress.InBanZone(hitPoint)) return true;
                // A null result and skipping the original stop the terrain effect from spawning
                // inside the ban zone.
                __result = null;
                return false;
            }
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static class RemovePatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // A tagged piece is removable by the local fortress admin only, whatever the game
                // decided.
                if (Fortress.Tagged(__instance)) __result = Fortress.LocalFortAdmin();
            }
        }

        [HarmonyPatch(typeof(WearNTear), "CanBeRemoved")]
        private static class WearPatch
        {
            private static void Postfix(WearNTear __instance, ref bool __result)
            {
                // Tagged pieces never count as removable for WearNTear.
                if (__result && Fortress.Tagged(__instance)) __result = false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class DamagePatch
        {
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                // A tagged piece drops the damage RPC unless its ZdoHit mode allows this hit.
                return !Fortress.Tagged(__instance) || Fortress.HitAllowed(Fortress.HitModeOf(__instance), hit);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class ApplyDamagePatch
        {
            private static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
            {
                // Same rule as DamagePatch for ApplyDamage, reporting false so the caller sees no
                // damage done.
                if (!Fortress.Tagged(__instance) || Fortress.HitAllowed(Fortress.HitModeOf(__instance), hitData)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>Hammering a fortress spawner (admin only, checked in CanBeRemoved) takes it back out of the list; fortress pieces drop nothing.</summary>
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static class DropPatch
        {
            private static bool Prefix(Piece __instance)
            {
                // A spawner dropping its resources while the admin is placing leaves every heart's
                // nest list, so a spawner the admin removes does not come back at the next
                // refresh.
                if (Fortress._placing && __instance.GetComponent<SpawnArea>() != null)
                {
                    var nview = Fortress.PieceViewRef != null ? Fortress.PieceViewRef(__instance) : null;
                    if (nview != null && nview.IsValid()) Fortress.RemoveNest(nview.GetZDO().GetPrefab(), __instance.transform.position);
                }
                // Tagged pieces drop nothing; all others drop as usual.
                return !Fortress.Tagged(__instance);
            }
        }

        // ---------------------------------------------------- fortress hammer hover

        [HarmonyPatch(typeof(Player), "UpdateHover")]
        private static class HoverPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only for the local fortress admin in place mode.
                if (__instance != Player.m_localPlayer || HoveringRef == null || FindHover == null || !__instance.InPlaceMode() || !Fortress.LocalFortAdmin()) return;
                var arguments = new object[2];
                FindHover.Invoke(__instance, arguments);
                // FindHoverObject's first out argument is written into m_hovering when it is a
                // live object, so the admin can still use what the crosshair points at while
                // building.
                if (arguments[0] is GameObject found && found != null) HoveringRef(__instance) = found;
            }
        }

        /// <summary>Monsters leave a fortress's pieces alone entirely.</summary>
        [HarmonyPatch(typeof(Piece), "IsPriorityTarget")]
        private static class PriorityTargetPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // Tagged pieces are never priority targets; RandomTargetPatch does the same for
                // random targets.
                if (__result && Fortress.Tagged(__instance)) __result = false;
            }
        }

        [HarmonyPatch(typeof(Piece), "IsRandomTarget")]
        private static class RandomTargetPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && Fortress.Tagged(__instance)) __result = false;
            }
        }

        // ---------------------------------------------------- looks and walls

        /// <summary>One wall written on a heart.</summary>
        private struct Wall
        {
            /// <summary>
            /// Health is the share of max health, 0..1, that the wall should have.
            /// </summary>
            internal int Hash;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float Health;
        }

        private static ConfigEntry<float> _ruinedMin;
        private static ConfigEntry<float> _ruinedMax;
        /// <summary>
        /// _skipKeys is built on the first call to SkipKeys. MaxHealth caches per prefab hash, with
        /// 0 for prefabs without WearNTear.
        /// </summary>
        private static HashSet<int> _skipKeys;
        private static readonly Dictionary<int, float> MaxHealth = new Dictionary<int, float>();
        /// <summary>
        /// SiegeMachine list RamHit refreshes at most every 2 s; the -10 start makes the first call
        /// refresh.
        /// </summary>
        private static SiegeMachine[] _rams = new SiegeMachine[0];
        private static float _ramsAt = -10f;

        private static void BindBlueprints(ConfigFile config)
        {
            _ruinedMin = ConfigCategories.BindConfig(config, Category, "RuinedHealthMin", 30f,
                "EN: An Abandoned fortress (set on its heart) keeps every piece at RuinedHealthMin..RuinedHealthMax percent of its health, so the game shows it worn or broken. RU: У заброшенной крепости (задаётся на Сердце) каждая постройка держит от RuinedHealthMin до RuinedHealthMax процентов здоровья, и игра показывает её потрёпанной или разбитой.",
                true, 13, new AcceptableValueRange<float>(1f, 100f), null, null);
            _ruinedMax = ConfigCategories.BindConfig(config, Category, "RuinedHealthMax", 60f,
                "EN: The top of the Abandoned health, in percent. RU: Верх здоровья построек заброшенной крепости в процентах.",
                true, 14, new AcceptableValueRange<float>(1f, 100f), null, null);
            BindMap(config);
            BindSpawn(config);
        }

        internal static int TypeOf(ZDO heart)
        {
            // Any stored value is clamped to 0 (intact) or 1 (abandoned).
            return heart == null ? 0 : Mathf.Clamp(heart.GetInt(ZdoType, 0), 0, 1);
        }

        internal static int ModeOf(ZDO heart)
        {
            return heart == null ? ModeInvulnerable : Mathf.Clamp(heart.GetInt(ZdoMode, 0), ModeInvulnerable, ModeNormal);
        }

        private static string TypeWord(int type)
        {
            return type == 1 ? T("abandoned", "заброшенная") : T("intact", "целая");
        }

        private static string ModeWord(int mode)
        {
            switch (mode)
            {
                case ModeSiege: return T("siege", "осада");
                case ModeNormal: return T("normal", "обычная");
                default: return T("invulnerable", "неуязвимая");
            }
        }

        private static string ModeText(int mode)
        {
            switch (mode)
            {
                case ModeSiege: return T("Walls break only to catapults and battering rams", "Стены ломаются только катапультами и таранами");
                case ModeNormal: return T("Walls can be broken", "Стены можно сломать");
                default: return T("Walls are invulnerable", "Стены неуязвимы");
            }
        }

        /// <summary>
        /// Matches by prefix and returns true only for a recognised word, so ApplySettings leaves
        /// the type alone on anything else.
        /// </summary>
        private static bool ParseType(string text, out int type)
        {
            var word = text.Trim().ToLowerInvariant();
            var abandoned = word.StartsWith("заб") || word.StartsWith("aban") || word.StartsWith("ruin");
            type = abandoned ? 1 : 0;
            return abandoned || word.StartsWith("цел") || word.StartsWith("int") || word.StartsWith("new");
        }

        /// <summary>
        /// "dest..." and its Russian counterpart also mean normal; any other word returns false and
        /// leaves the mode unchanged.
        /// </summary>
        private static bool ParseMode(string text, out int mode)
        {
            var word = text.Trim().ToLowerInvariant();
            mode = -1;
            if (word.StartsWith("неуяз") || word.StartsWith("inv")) mode = ModeInvulnerable;
            else if (word.StartsWith("осад") || word.StartsWith("sieg")) mode = ModeSiege;
            else if (word.StartsWith("обыч") || word.StartsWith("разр") || word.StartsWith("norm") || word.StartsWith("dest")) mode = ModeNormal;
            return mode >= 0;
        }

        /// <summary>
        /// 0 means the prefab has no WearNTear; ApplyLook, SaveBlueprint and PlaceBlueprint treat
        /// such pieces as having no health to track.
        /// </summary>
        private static float MaxHealthOf(int hash)
        {
            if (MaxHealth.TryGetValue(hash, out var health)) return health;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            var wear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            health = wear != null ? wear.m_health : 0f;
            MaxHealth[hash] = health;
            return health;
        }

        /// <summary>A random health share between RuinedHealthMin and RuinedHealthMax.</summary>
        private static float RuinedShare()
        {
            // The ends are swapped if min is above max. For example, 30..60 with a roll of 0.5
            // gives 0.45.
            var low = Mathf.Clamp(_ruinedMin?.Value ?? 30f, 1f, 100f);
            var high = Mathf.Clamp(_ruinedMax?.Value ?? 60f, 1f, 100f);
            if (high < low)
            {
                var swap = high;
                high = low;
                low = swap;
            }
            return (low + (float)Rng.NextDouble() * (high - low)) / 100f;
        }

        /// <summary>
        /// A missing health field counts as full, a prefab without max health gives 1, and the
        /// result is clamped to 0..1.
        /// </summary>
        private static float HealthShare(ZDO zdo)
        {
            var max = MaxHealthOf(zdo.GetPrefab());
            return max > 0f ? Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, max) / max) : 1f;
        }

        /// <summary>
        /// Takes ownership before writing, then sends RPC_HealthChanged to everybody when the
        /// object is loaded, so loaded copies see the new health.
        /// </summary>
        private static void SetHealth(ZDO zdo, float share)
        {
            var max = MaxHealthOf(zdo.GetPrefab());
            if (max <= 0f) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            var health = max * Mathf.Clamp01(share);
            zdo.Set(ZDOVars.s_health, health);
            var nview = ZNetScene.instance?.FindInstance(zdo);
            if (nview != null && nview.IsValid()) nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        }

        /// <summary>Gives every fortress piece the heart's hit mode and look, and writes the walls. Returns how many were written.</summary>
        private static int ApplyLook(ZDO heart, Vector3 center)
        {
            // For each tagged piece in the radius, it sets ZdoHit to the heart's mode; for pieces
            // with health, an abandoned fortress pulls full pieces down to a ruined share, and an
            // intact one brings damaged pieces back to full. Each such piece is recorded as a
            // wall, so the list is rebuilt from scratch on every call.
            var type = TypeOf(heart);
            var mode = ModeOf(heart);
            var walls = new List<Wall>();
            foreach (var zdo in PiecesAround(center, RadiusOf(heart)))
            {
                if (zdo == heart || zdo.GetInt(ZdoTag, 0) == 0) continue;
                if (zdo.GetInt(ZdoHit, 0) != mode) zdo.Set(ZdoHit, mode);
                if (MaxHealthOf(zdo.GetPrefab()) <= 0f) continue;
                var share = HealthShare(zdo);
                // 99.5 percent or more counts as full; an abandoned fortress leaves pieces that
                // are already damaged at their current share.
                if (type == 1 && share > 0.995f)
                {
                    share = RuinedShare();
                    SetHealth(zdo, share);
                }
                else if (type == 0 && share < 0.995f)
                {
                    share = 1f;
                    SetHealth(zdo, share);
                }
                walls.Add(new Wall { Hash = zdo.GetPrefab(), Position = zdo.GetPosition(), Rotation = zdo.GetRotation(), Health = share });
            }
            WriteWalls(heart, walls);
            return walls.Count;
        }

        private static void WriteWalls(ZDO heart, List<Wall> walls)
        {
            // Version 1 layout: int version, int count, then per wall an int hash, a Vector3, a
            // Quaternion and a float health share.
            var package = new ZPackage();
            package.Write(1);
            package.Write(walls.Count);
            foreach (var wall in walls)
            {
                package.Write(wall.Hash);
                package.Write(wall.Position);
                package.Write(wall.Rotation);
                package.Write(wall.Health);
            }
            heart.Set(ZdoWalls, package.GetArray());
        }

        /// <summary>The walls written on a heart.</summary>
        private static List<Wall> ReadWalls(ZDO heart)
        {
            var walls = new List<Wall>();
            var blob = heart != null ? heart.GetByteArray(ZdoWalls, null) : null;
            // Fewer than 8 bytes can't hold version and count. Another version gives no walls, and
            // a truncated package logs once and returns the walls read so far.
            if (blob == null || blob.Length < 8) return walls;
            try
            {
                var package = new ZPackage(blob);
                var version = package.ReadInt();
                if (version != 1) return walls;
                var count = package.ReadInt();
                for (var index = 0; index < count; index++)
                    walls.Add(new Wall { Hash = package.ReadInt(), Position = package.ReadVector3(), Rotation = package.ReadQuaternion(), Health = package.ReadSingle() });
            }
            catch (Exception ex) { WarnOnce(ex); }
            return walls;
        }

        /// <summary>
        /// Positions in tenths of a meter. For example, hash 7 at (1.04, 2, 3.96) gives
        /// "7:10:20:40", so a piece has to sit within about 5 cm of its written spot to match.
        /// </summary>
        private static string WallKey(int hash, Vector3 p)
        {
            return hash + ":" + Mathf.RoundToInt(p.x * 10f) + ":" + Mathf.RoundToInt(p.y * 10f) + ":" + Mathf.RoundToInt(p.z * 10f);
        }

        /// <summary>
        /// Indexes pieces by WallKey within the radius plus 2 m, then sorts each written wall into
        /// missing (no match) or damaged (more than 1 percent below its written share). Two pieces
        /// with the same key keep only the last one in the index.
        /// </summary>
        private static void CheckWalls(ZDO heart, List<Wall> walls, List<Wall> missing, List<ZDO> damaged, List<float> shares)
        {
            missing.Clear();
            damaged.Clear();
            shares.Clear();
            if (walls.Count == 0) return;
            var existing = new Dictionary<string, ZDO>();
            foreach (var zdo in PiecesAround(heart.GetPosition(), RadiusOf(heart) + 2f))
                existing[WallKey(zdo.GetPrefab(), zdo.GetPosition())] = zdo;
            foreach (var wall in walls)
            {
                ZDO piece;
                if (!existing.TryGetValue(WallKey(wall.Hash, wall.Position), out piece))
                {
                    missing.Add(wall);
                    continue;
                }
                if (HealthShare(piece) < wall.Health - 0.01f)
                {
                    damaged.Add(piece);
                    shares.Add(wall.Health);
                }
            }
        }

        /// <summary>
        /// Returns null when the hash has no prefab or the prefab has no ZNetView.
        /// </summary>
        private static ZDO MakePiece(int hash, Vector3 position, Quaternion rotation)
        {
            var prefab = ZNetScene.instance.GetPrefab(hash);
            var nview = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (nview == null) return null;
            var zdo = ZDOMan.instance.CreateNewZDO(position, hash);
            zdo.Persistent = nview.m_persistent;
            zdo.Type = nview.m_type;
            zdo.Distant = nview.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rotation);
            return zdo;
        }

        /// <summary>A lost wall, rebuilt as written, with the fortress's hit mode.</summary>
        private static ZDO RebuildWall(Wall wall, int mode)
        {
            // Health is written only when the wall was recorded below full; a full wall keeps
            // whatever health the new object starts with.
            var zdo = MakePiece(wall.Hash, wall.Position, wall.Rotation);
            if (zdo == null) return null;
            zdo.Set(ZdoTag, 1);
            zdo.Set(ZdoHit, mode);
            var max = MaxHealthOf(wall.Hash);
            if (max > 0f && wall.Health < 0.995f) zdo.Set(ZDOVars.s_health, max * wall.Health);
            return zdo;
        }

        // ---------------------------------------------------- blueprints

        private static string BlueprintFolder
        {
            // BepInEx config folder, then QUAVETO, then Forts.
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "QUAVETO"), "Forts"); }
        }

        private static string BlueprintPath(string name)
        {
            // Characters invalid in file names become '_', so "my/fort" is saved as
            // "my_fort.g3fort".
            var clean = new StringBuilder();
            foreach (var c in name.Trim())
                clean.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return Path.Combine(BlueprintFolder, clean + BlueprintExt);
        }

        /// <summary>ZDO keys a blueprint leaves out: ownership, health, contents and the fortress's own state.</summary>
        private static HashSet<int> SkipKeys()
        {
            // Built once: the game's creator, health, support, contents and spawn-time keys, plus
            // this file's own fortress keys as stable hashes.
            if (_skipKeys != null) return _skipKeys;
            _skipKeys = new HashSet<int>
            {
                ZDOVars.s_creator, ZDOVars.s_creatorName, ZDOVars.s_creatorIndex, ZDOVars.s_health, ZDOVars.s_support,
                ZDOVars.s_items, ZDOVars.s_addedDefaultItems, ZDOVars.s_spawnTime, ZDOVars.s_aliveTime,
                ZDOVars.s_spawnPoint, ZDOVars.s_patrolSpawnPoint
            };
            foreach (var key in new[] { ZdoTag, ZdoHit, ZdoDue, ZdoAlive, ZdoKills, ZdoSpawned, ZdoNext, ZdoFill, ZdoNests, ZdoWalls, "quaveto_refill", "quaveto_spawnReset" })
                _skipKeys.Add(key.GetStableHashCode());
            return _skipKeys;
        }

        /// <summary>A piece's own ZDO data as base64, "-" when there is none.</summary>
        private static string DataOf(ZDO zdo)
        {
            // Counts the kept fields first because the package starts with that count. Each field
            // is then a type code from 0 to 6, the key and the value, and ApplyData reads the same
            // codes.
            ZDOExtraData.GetData(zdo.m_uid, out var floats, out var vectors, out var quaternions, out var ints,
                out var longs, out var strings, out var bytes, out _);
            var skip = SkipKeys();
            var count = 0;

            void Count<TValue>(List<KeyValuePair<int, TValue>> list)
            {
                if (list == null) return;
                foreach (var pair in list)
                    if (!skip.Contains(pair.Key)) count++;
            }

            Count(floats);
            Count(vectors);
            Count(quaternions);
            Count(ints);
            Count(longs);
            Count(strings);
            Count(bytes);
            // "-" stands for no data: base64 never contains '-' or spaces, and an empty field
            // would shift the space-separated fields of the line.
            if (count == 0) return "-";

            var package = new ZPackage();
            package.Write(count);

            void Write<TValue>(List<KeyValuePair<int, TValue>> list, byte code, Action<TValue> write)
            {
                if (list == null) return;
                foreach (var pair in list)
                {
                    if (skip.Contains(pair.Key)) continue;
                    package.Write(code);
                    package.Write(pair.Key);
                    write(pair.Value);
                }
            }

            Write(floats, 0, value => package.Write(value));
            Write(vectors, 1, value => package.Write(value));
            Write(quaternions, 2, value => package.Write(value));
            Write(ints, 3, value => package.Write(value));
            Write(longs, 4, value => package.Write(value));
            Write(strings, 5, value => package.Write(value ?? string.Empty));
            Write(bytes, 6, value => package.Write(value ?? new byte[0]));
            return Convert.ToBase64String(package.GetArray());
        }

        private static void ApplyData(ZDO zdo, string text)
        {
            // An unknown type code stops reading, dropping the rest of that piece's data; bad
            // base64 throws to PlaceBlueprint, which logs once and keeps the piece.
            if (string.IsNullOrEmpty(text) || text == "-") return;
            var package = new ZPackage(Convert.FromBase64String(text));
            var count = package.ReadInt();
            for (var index = 0; index < count; index++)
            {
                var code = package.ReadByte();
                var key = package.ReadInt();
                switch (code)
                {
                    case 0: zdo.Set(key, package.ReadSingle()); break;
                    case 1: zdo.Set(key, package.ReadVector3()); break;
                    case 2: zdo.Set(key, package.ReadQuaternion()); break;
                    case 3: zdo.Set(key, package.ReadInt(), false); break;
                    case 4: zdo.Set(key, package.ReadLong()); break;
                    case 5: zdo.Set(key, package.ReadString()); break;
                    case 6: zdo.Set(key, package.ReadByteArray()); break;
                    default: return;
                }
            }
        }

        private static string F(float value)
        {
            // Up to four decimals with '.' as the decimal mark, matching what TryNumber reads
            // back.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string SaveBlueprint(FortHeart heart, string name)
        {
            // Calls ApplyLook first so tags, modes and health shares are current. It then writes
            // header lines and one "P" line per object, heart first, then every tagged piece in
            // the radius.
            var zdo = heart.Zdo;
            ApplyLook(zdo, heart.transform.position);
            var center = zdo.GetPosition();
            var inverse = Quaternion.Inverse(zdo.GetRotation());
            var lines = new List<string>
            {
                "G3A3FORT 1",
                "# " + name + ", saved " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " on " + ZNet.instance.GetWorldName(),
                "biome " + BiomeAt(zdo.GetPosition()),
                "name " + zdo.GetString(ZdoName, string.Empty),
                "type " + TypeOf(zdo),
            };
            var written = 0;
            var pieces = new List<ZDO> { zdo };
            foreach (var piece in PiecesAround(center, RadiusOf(zdo)))
                if (piece != zdo && piece.GetInt(ZdoTag, 0) != 0) pieces.Add(piece);
            foreach (var piece in pieces)
            {
                var prefab = ZNetScene.instance.GetPrefab(piece.GetPrefab());
                if (prefab == null) continue;
                // Position and rotation are stored relative to the heart's position and rotation,
                // so the blueprint can be placed at any spot and turned.
                var local = inverse * (piece.GetPosition() - center);
                var rotation = inverse * piece.GetRotation();
                var health = MaxHealthOf(piece.GetPrefab()) > 0f ? F(HealthShare(piece)) : "-";
                // Fields: P, prefab name, local x y z, rotation x y z w, health share or "-", then
                // the piece's data; PlaceBlueprint needs at least 11 of them.
                lines.Add(string.Join(" ", new[]
                {
                    "P", prefab.name, F(local.x), F(local.y), F(local.z),
                    F(rotation.x), F(rotation.y), F(rotation.z), F(rotation.w), health, DataOf(piece)
                }));
                written++;
            }
            Directory.CreateDirectory(BlueprintFolder);
            var path = BlueprintPath(name);
            // UTF-8 without a byte order mark, so the first line starts with the header text
            // itself.
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
            return written + T(" objects to ", " объектов в ") + path;
        }

        private static string PlaceBlueprint(string name, Vector3 point, float yaw)
        {
            // Reads every line that has at least 11 space-separated fields and starts with "P".
            // Unknown prefab names, numbers that do not parse, and prefabs without a ZNetView are
            // counted as unknown and skipped.
            var path = BlueprintPath(name);
            if (!File.Exists(path)) return T("no blueprint ", "нет чертежа ") + path;
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // The file must start with the "G3A3FORT" header.
            if (lines.Length == 0 || !lines[0].StartsWith("G3A3FORT")) return T("not a fortress blueprint: ", "это не чертёж крепости: ") + path;
            var turn = Quaternion.Euler(0f, yaw, 0f);
            ZDO heart = null;
            var nests = new List<Nest>();
            var built = 0;
            var unknown = 0;
            foreach (var line in lines)
            {
                var field = line.Split(' ');
                if (field.Length < 11 || field[0] != "P") continue;
                var prefab = ZNetScene.instance.GetPrefab(field[1]);
                if (prefab == null || !TryNumber(field[2], out var x) || !TryNumber(field[3], out var y) || !TryNumber(field[4], out var z)
                    || !TryNumber(field[5], out var rx) || !TryNumber(field[6], out var ry) || !TryNumber(field[7], out var rz) || !TryNumber(field[8], out var rw))
                {
                    unknown++;
                    continue;
                }
                var hash = prefab.name.GetStableHashCode();
                // Each offset is turned by the yaw about the target point. For example, with yaw
                // 90 a piece at local (0, 0, 10) lands 10 m along +x from the point.
                var position = point + turn * new Vector3(x, y, z);
                var rotation = turn * new Quaternion(rx, ry, rz, rw);
                var zdo = MakePiece(hash, position, rotation);
                if (zdo == null)
                {
                    unknown++;
                    continue;
                }
                try { ApplyData(zdo, field[10]); }
                catch (Exception ex) { WarnOnce(ex); }
                // The first heart line becomes the fortress heart and is not counted as a built
                // piece; SaveBlueprint writes the heart first, so it exists before the other
                // pieces.
                if (heart == null && prefab.name == HeartPrefab)
                {
                    heart = zdo;
                    heart.Set(ZdoTag, 1);
                    continue;
                }
                zdo.Set(ZdoTag, 1);
                var max = MaxHealthOf(hash);
                // Pieces with health get a random ruined share once the heart is known to be
                // abandoned.
                if (max > 0f && heart != null && TypeOf(heart) == 1) zdo.Set(ZDOVars.s_health, max * RuinedShare());
                // Spawners become the new heart's nest list, so they come back at later refreshes.
                if (IsNestPrefab(hash)) nests.Add(new Nest { Hash = hash, Position = position, Yaw = rotation.eulerAngles.y });
                built++;
            }
            // With a heart, the nest list is replaced, due is cleared, every tagged piece in the
            // radius takes the heart's mode, and the pieces with health become the written walls.
            if (heart != null)
            {
                WriteNests(heart, nests);
                heart.Set(ZdoDue, 0L);
                var mode = ModeOf(heart);
                var walls = new List<Wall>();
                foreach (var zdo in PiecesAround(point, RadiusOf(heart)))
                {
                    if (zdo == heart || zdo.GetInt(ZdoTag, 0) == 0) continue;
                    zdo.Set(ZdoHit, mode);
                    if (MaxHealthOf(zdo.GetPrefab()) > 0f)
                        walls.Add(new Wall { Hash = zdo.GetPrefab(), Position = zdo.GetPosition(), Rotation = zdo.GetRotation(), Health = HealthShare(zdo) });
                }
                WriteWalls(heart, walls);
            }
            Shared.Log.LogInfo(string.Format("QUAVETO: fortress blueprint {0} placed at {1:0},{2:0},{3:0}: {4} pieces, {5} unknown.",
                name, point.x, point.y, point.z, built, unknown));
            return built + T(" pieces built", " построек поставлено")
                + (unknown > 0 ? T(", unknown prefabs skipped: ", ", пропущено неизвестных: ") + unknown : string.Empty)
                + (heart == null ? T("; the blueprint has no heart", "; в чертеже нет Сердца") : string.Empty);
        }

        private static string ListBlueprints()
        {
            // Lists file names without the extension, or says where the folder should be when it
            // is empty or absent.
            if (!Directory.Exists(BlueprintFolder)) return T("no blueprints yet in ", "чертежей пока нет в ") + BlueprintFolder;
            var names = new List<string>();
            foreach (var file in Directory.GetFiles(BlueprintFolder, "*" + BlueprintExt))
                names.Add(Path.GetFileNameWithoutExtension(file));
            return names.Count != 0 ? string.Join(", ", names.ToArray()) : T("no blueprints yet in ", "чертежей пока нет в ") + BlueprintFolder;
        }

        // ---------------------------------------------------- hit modes

        private static int HitModeOf(WearNTear wear)
        {
            var nview = wear != null && WearViewRef != null ? WearViewRef(wear) : null;
            // A piece without a valid view reads as invulnerable.
            return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZdoHit, 0) : ModeInvulnerable;
        }

        private static bool HitAllowed(int mode, HitData hit)
        {
            // Normal mode lets every non-null hit through; siege mode lets only catapult hits
            // through, and SiegeTagPatch turns ram hits into catapult hits first.
            return hit != null && (mode == ModeNormal || mode == ModeSiege && hit.m_hitType == HitData.HitType.Catapult);
        }

        /// <summary>A skill-less hit next to a siege machine: a battering ram.</summary>
        private static bool RamHit(HitData hit)
        {
            // A hit with no skill within 10 m of any SiegeMachine counts as a ram hit.
            if (hit == null || hit.m_skill != Skills.SkillType.None) return false;
            if (Time.time - _ramsAt > 2f)
            {
                _ramsAt = Time.time;
                _rams = UnityEngine.Object.FindObjectsByType<SiegeMachine>(FindObjectsSortMode.None);
            }
            foreach (var ram in _rams)
                if (ram != null && Vector3.Distance(ram.transform.position, hit.m_point) < 10f) return true;
            return false;
        }

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static class SiegeTagPatch
        {
            private static void Prefix(WearNTear __instance, HitData hit)
            {
                // Only for tagged siege-mode pieces: a skill-less hit near a siege machine is
                // given the Catapult type in Damage, and the damage checks after it see that type.
                if (hit != null && hit.m_hitType != HitData.HitType.Catapult && Fortress.Tagged(__instance) && Fortress.HitModeOf(__instance) == Fortress.ModeSiege && Fortress.RamHit(hit))
                    hit.m_hitType = HitData.HitType.Catapult;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Repair")]
        private static class RepairPatch
        {
            private static bool Prefix(WearNTear __instance, ref bool __result)
            {
                // Only the local fortress admin can repair tagged pieces; others get false and the
                // original never runs.
                if (!Fortress.Tagged(__instance) || Fortress.LocalFortAdmin()) return true;
                __result = false;
                return false;
            }
        }

        // ---------------------------------------------------- wardens and map pins

        /// <summary>One fortress as the map knows it.</summary>
        private struct FortMark
        {
            /// <summary>
            /// Position of the heart or planned site, the name to show, and the type that picks the
            /// pin icon.
            /// </summary>
            internal Vector3 Position;
            internal string Name;
            internal int Type;
        }

        private const string PinsRpc = "QUAVETO_FortPins";
        internal const string ZdoBoss = "quaveto_fortBoss";

        private static ConfigEntry<float> _discover;
        private static ConfigEntry<bool> _mapNames;
        private static ConfigEntry<float> _bossHealth;
        private static ConfigEntry<float> _bossDamage;
        private static ConfigEntry<float> _bossScale;

        /// <summary>"x:z" of the fortresses the local player has come near, for the current world.</summary>
        private static HashSet<string> _seen;
        /// <summary>
        /// The customData key _seen was loaded under; a different world gives a different key and
        /// makes Seen reload.
        /// </summary>
        private static string _seenKey;
        /// <summary>
        /// OnPins sets this to 0, so new marks show at the next Minimap update.
        /// </summary>
        private static float _nextPinCheck;
        /// <summary>
        /// Icons are loaded on first use and kept.
        /// </summary>
        private static Sprite _pinIcon;
        private static Sprite _ruinIcon;

        /// <summary>
        /// Known holds the marks from the last pins RPC. FortPins maps "x:z|name|type" keys to
        /// pins, so a renamed or retyped fortress gets a new key, its old pin is removed and a new
        /// one added.
        /// </summary>
        private static readonly List<FortMark> Known = new List<FortMark>();
        private static readonly Dictionary<string, Minimap.PinData> FortPins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Hash of the warden key that ApplyMarkExtras writes and IsWarden reads.
        /// </summary>
        private static readonly int BossHash = ZdoBoss.GetStableHashCode();
        /// <summary>
        /// Resolved by reflection; AddMapPin fills whatever parameters it turns out to have.
        /// </summary>
        private static readonly MethodInfo AddPinMethod = AccessTools.Method(typeof(Minimap), "AddPin");

        private static void BindMap(ConfigFile config)
        {
            _mapNames = ConfigCategories.BindConfig(config, Category, "MapNames", true,
                "EN: When true, fortresses are marked on the world map and the minimap with the name written on their heart, once a player has come within DiscoverDistance. RU: Если true, крепости отмечаются на карте мира и мини-карте с именем, написанным на Сердце, когда игрок подошёл ближе DiscoverDistance.",
                true, 15, null, null, null);
            _discover = ConfigCategories.BindConfig(config, Category, "DiscoverDistance", 1000f,
                "EN: A fortress shows on a player's map once they come this close, meters, and stays there for that player in this world. 0 = every fortress shows at once. RU: Крепость появляется на карте игрока, когда он подходит на столько метров, и остаётся у него в этом мире. 0 — все крепости видны сразу.",
                true, 16, new AcceptableValueRange<float>(0f, 10000f), null, null);
            _bossHealth = ConfigCategories.BindConfig(config, Category, "MiniBossHealthPercent", 500f,
                "EN: A fortress warden (a creature mark with \"boss\" in its line) has this percent of its kind's health with the same stars. RU: Страж крепости (метка моба со словом «boss» в строке) имеет столько процентов здоровья своего вида с теми же звёздами.",
                true, 17, new AcceptableValueRange<float>(100f, 5000f), null, null);
            _bossDamage = ConfigCategories.BindConfig(config, Category, "MiniBossDamagePercent", 150f,
                "EN: A fortress warden's damage, percent of its kind's with the same stars. RU: Урон стража крепости в процентах от урона своего вида с теми же звёздами.",
                true, 18, new AcceptableValueRange<float>(10f, 1000f), null, null);
            _bossScale = ConfigCategories.BindConfig(config, Category, "MiniBossScalePercent", 130f,
                "EN: A fortress warden's size, percent of its kind's. RU: Размер стража крепости в процентах от своего вида.",
                true, 19, new AcceptableValueRange<float>(50f, 300f), null, null);
        }

        private static bool IsWarden(Character character)
        {
            var nview = character != null ? character.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(BossHash, 0) != 0;
        }

        /// <summary>
        /// A multiplier: 1 for ordinary creatures, and for example 5 for a warden at 500 percent;
        /// MiniBossDamage works the same way.
        /// </summary>
        internal static float MiniBossHealth(Character character)
        {
            return IsWarden(character) ? Mathf.Clamp(_bossHealth?.Value ?? 500f, 100f, 5000f) / 100f : 1f;
        }

        internal static float MiniBossDamage(Character character)
        {
            return IsWarden(character) ? Mathf.Clamp(_bossDamage?.Value ?? 150f, 10f, 1000f) / 100f : 1f;
        }

        private static float WardenScale
        {
            get { return Mathf.Clamp(_bossScale?.Value ?? 130f, 50f, 300f) / 100f; }
        }

        /// <summary>Gives a creature put by a mark its forced affix and, for a warden, its size and health.</summary>
        internal static void ApplyMarkExtras(Character character, MobSpec spec)
        {
            // The forced affix applies to any mark creature with a '!' field; the rest only to
            // wardens. It writes the warden flag, scales the creature, recomputes health through
            // BiomeSettings.SetupHealth and fills it to the new maximum.
            if (character == null || spec == null) return;
            if (spec.Special) Affixes.Force(character, spec.Affix);
            if (!spec.Boss) return;
            var nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            nview.GetZDO().Set(BossHash, 1, false);
            // The creature has already woken when this runs, so this scaling covers its first
            // load; WardenLookPatch scales it again in Awake whenever it loads later with the flag
            // set.
            character.transform.localScale *= WardenScale;
            BiomeSettings.SetupHealth(character);
            character.SetHealth(character.GetMaxHealth());
        }

        internal static string ExtrasText(MobSpec spec)
        {
            var text = string.Empty;
            if (spec.Special) text += " !" + (spec.Affix == Affix.None ? "?" : spec.Affix.ToString());
            if (spec.Boss) text += " " + T("boss", "босс");
            return text;
        }

        /// <summary>Sends every fortress, built and planned, to all peers for their maps.</summary>
        private static void SendPins()
        {
            // Built hearts from the last completed scan plus planned sites not yet built, sent to
            // everybody each time a heart scan completes; the layout is a count, then a Vector3, a
            // string and an int per mark, as OnPins reads them.
            if (ZRoutedRpc.instance == null) return;
            var marks = new List<FortMark>();
            foreach (var heart in Hearts)
                if (heart != null && heart.IsValid())
                    marks.Add(new FortMark { Position = heart.GetPosition(), Name = heart.GetString(ZdoName, string.Empty), Type = TypeOf(heart) });
            marks.AddRange(PlannedMarks());
            var package = new ZPackage();
            package.Write(marks.Count);
            foreach (var mark in marks)
            {
                package.Write(mark.Position);
                package.Write(mark.Name);
                package.Write(mark.Type);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, PinsRpc, package);
        }

        private static void OnPins(long sender, ZPackage package)
        {
            try
            {
                // Each message replaces the whole list; a truncated package logs once and keeps
                // the marks read so far.
                Known.Clear();
                var count = package.ReadInt();
                for (var index = 0; index < count; index++)
                    Known.Add(new FortMark { Position = package.ReadVector3(), Name = package.ReadString(), Type = package.ReadInt() });
                _nextPinCheck = 0f;
            }
            catch (Exception ex) { WarnOnce(ex); }
        }

        private static string MarkKey(Vector3 p)
        {
            // Rounded to whole meters, for example (100.4, 0, -20.6) gives "100:-21".
            return Mathf.RoundToInt(p.x) + ":" + Mathf.RoundToInt(p.z);
        }

        private static HashSet<string> Seen(Player player)
        {
            // The key includes the world UID, so each world keeps its own discovered list in the
            // player's customData as ';'-joined mark keys.
            var key = "quaveto_fortSeen_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0");
            if (_seen != null && _seenKey == key) return _seen;
            _seenKey = key;
            _seen = new HashSet<string>(StringComparer.Ordinal);
            if (player.m_customData.TryGetValue(key, out var stored))
                foreach (var item in stored.Split(';'))
                    if (item.Length > 0) _seen.Add(item);
            return _seen;
        }

        private static Sprite PinIcon(int type)
        {
            // Abandoned fortresses get the ruined pin icon, all others the plain one.
            if (type == 1) return _ruinIcon != null ? _ruinIcon : _ruinIcon = Abilities.LoadIcon("fort_pin_ruined");
            return _pinIcon != null ? _pinIcon : _pinIcon = Abilities.LoadIcon("fort_pin");
        }

        /// <summary>
        /// With MapNames off the wanted set stays empty and every fortress pin is removed.
        /// Otherwise, marks within DiscoverDistance become seen for good and are stored on the
        /// player; with a distance of 0 every mark shows without being stored as seen.
        /// </summary>
        private static void SyncFortPins(Minimap minimap)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var show = _mapNames == null || _mapNames.Value;
            var discover = Mathf.Max(0f, _discover?.Value ?? 1000f);
            var seen = Seen(player);
            var changed = false;
            var wanted = new Dictionary<string, FortMark>();
            if (show)
            {
                foreach (var mark in Known)
                {
                    var key = MarkKey(mark.Position);
                    if (!seen.Contains(key) && (discover <= 0f || Utils.DistanceXZ(player.transform.position, mark.Position) <= discover))
                        changed |= seen.Add(key);
                    if (discover <= 0f || seen.Contains(key))
                        wanted[key + "|" + mark.Name + "|" + mark.Type] = mark;
                }
            }
            // The seen list is saved only when a new mark was added.
            if (changed) player.m_customData[_seenKey] = string.Join(";", new List<string>(seen).ToArray());
            // Pins no longer wanted are removed first, then missing ones added as Boss pins with
            // the fortress icon.
            foreach (var key in new List<string>(FortPins.Keys))
            {
                if (wanted.ContainsKey(key)) continue;
                if (FortPins[key] != null) minimap.RemovePin(FortPins[key]);
                FortPins.Remove(key);
            }
            foreach (var pair in wanted)
            {
                if (FortPins.ContainsKey(pair.Key)) continue;
                // An unnamed fortress shows the category word.
                var name = pair.Value.Name.Length > 0 ? pair.Value.Name : T(Category, Category);
                var pin = AddMapPin(minimap, pair.Value.Position, name);
                var icon = PinIcon(pair.Value.Type);
                if (pin != null && icon != null) pin.m_icon = icon;
                FortPins[pair.Key] = pin;
            }
        }

        /// <summary>Minimap.AddPin by reflection, whatever optional parameters this game version has.</summary>
        private static Minimap.PinData AddMapPin(Minimap minimap, Vector3 at, string name)
        {
            // Fills position, pin type and name, then gives every other parameter its declared
            // default, false for a bool, a zeroed struct for other value types, or null.
            if (AddPinMethod == null) return null;
            var parameters = AddPinMethod.GetParameters();
            var values = new object[parameters.Length];
            values[0] = at;
            values[1] = Minimap.PinType.Boss;
            values[2] = name;
            for (var i = 3; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                values[i] = parameter.HasDefaultValue ? parameter.DefaultValue
                    : parameter.ParameterType == typeof(bool) ? (object)false
                    : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType)
                    : null;
            }
            return AddPinMethod.Invoke(minimap, values) as Minimap.PinData;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class WardenLookPatch
        {
            private static void Postfix(Character __instance)
            {
                // Scales the creature on each load when its ZDO already carries the warden flag.
                if (!__instance.IsPlayer() && Fortress.IsWarden(__instance))
                    __instance.transform.localScale *= Fortress.WardenScale;
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class WardenNamePatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // Wardens show "Warden" before their usual name.
                if (!__instance.IsPlayer() && Fortress.IsWarden(__instance))
                    __result = Fortress.T("Warden ", "Страж ") + __result;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class PinsRegisterPatch
        {
            private static void Postfix()
            {
                // Registers the pins RPC and clears the map state at each game start, so marks and
                // the seen list from another world do not carry over.
                ZRoutedRpc.instance?.Register<ZPackage>(PinsRpc, Fortress.OnPins);
                Fortress.Known.Clear();
                Fortress.FortPins.Clear();
                Fortress._seen = null;
                Fortress._seenKey = null;
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class PinsUpdatePatch
        {
            private static void Postfix(Minimap __instance)
            {
                // Syncs pins at most every 2 s; after an exception it waits ScanSeconds.
                if (Time.time < Fortress._nextPinCheck) return;
                Fortress._nextPinCheck = Time.time + 2f;
                try { Fortress.SyncFortPins(__instance); }
                catch (Exception ex)
                {
                    Fortress.WarnOnce(ex);
                    Fortress._nextPinCheck = Time.time + ScanSeconds;
                }
            }
        }

        // ---------------------------------------------------- fortresses the world spawns

        /// <summary>A saved blueprint and what its header says.</summary>
        private sealed class Blueprint
        {
            /// <summary>
            /// File is the file name without extension, Type 0 or 1, Biomes the OR of every biome
            /// named in the header, FortName the name line.
            /// </summary>
            internal string File;
            internal int Type;
            internal Heightmap.Biome Biomes;
            internal string FortName = string.Empty;
        }

        /// <summary>
        /// AnchorPrefab and AnchorRpc have the same text, but one names a prefab and the other an
        /// RPC.
        /// </summary>
        private const string AnchorPrefab = "QUAVETO_FortAnchor";
        private const string LocationPrefix = "QUAVETO_Fort_";
        private const string AnchorRpc = "QUAVETO_FortAnchor";

        /// <summary>ZDO field on an anchor: the blueprint already placed there.</summary>
        private const string ZdoBuilt = "quaveto_fortBuilt";

        /// <summary>
        /// Group given in the LocationConfig of every fortress location.
        /// </summary>
        private const string LocationGroup = "G3A3Fort";

        // why a site was turned down, for the log
        private const int MissBiome = 0;
        /// <summary>
        /// Indexes into Misses, one per reason a try was turned down, as the log line names them.
        /// </summary>
        private const int MissZone = 1;
        private const int MissFort = 2;
        private const int MissGround = 3;
        private const int MissImportant = 4;
        private const int MissSmall = 5;

        private static ConfigEntry<bool> _worldSpawn;
        private static ConfigEntry<float> _minBetween;
        private static ConfigEntry<float> _minFromLocations;
        private static ConfigEntry<float> _minFromCenter;
        private static ConfigEntry<float> _clearRadius;
        private static ConfigEntry<float> _maxDelta;
        /// <summary>
        /// Keeps AddLocations to one run even if the event fires again.
        /// </summary>
        private static bool _locationsAdded;
        private static float _nextPlan;
        private static float _nextBlueprints;
        private static float _nextAnchorTry;
        private static int _anchorIndex;
        private static bool _anchorScanning;
        private static float _nextAnchorScan;

        /// <summary>
        /// Biome, config key, Russian name for the description, and the default number of
        /// fortresses.
        /// </summary>
        private static readonly (Heightmap.Biome Biome, string Key, string Russian, int Count)[] SpawnBiomes =
        {
            (Heightmap.Biome.Meadows, "Meadows", "Луга", 1),
            (Heightmap.Biome.BlackForest, "BlackForest", "Чёрный лес", 3),
            (Heightmap.Biome.Swamp, "Swamp", "Болото", 2),
            (Heightmap.Biome.Mountain, "Mountain", "Горы", 3),
            (Heightmap.Biome.Plains, "Plains", "Равнины", 3),
            (Heightmap.Biome.Mistlands, "Mistlands", "Туманные земли", 2),
            (Heightmap.Biome.AshLands, "Ashlands", "Пепельные земли", 2),
            (Heightmap.Biome.DeepNorth, "DeepNorth", "Глубокий Север", 1),
        };

        private static readonly Dictionary<Heightmap.Biome, ConfigEntry<int>> SpawnCounts = new Dictionary<Heightmap.Biome, ConfigEntry<int>>();
        private static readonly List<ZDO> AnchorScan = new List<ZDO>();
        /// <summary>
        /// ZDOID mapped to the time it was first reported; BuildPending drops an entry whose ZDO
        /// still can't be found after ScanSeconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> PendingAnchors = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Biomes already warned about; Biome.None stands for the warning that the fortress
        /// locations are not in the game's list.
        /// </summary>
        private static readonly HashSet<Heightmap.Biome> MissingWarned = new HashSet<Heightmap.Biome>();
        /// <summary>
        /// Next time each biome may log its miss report again, 600 s apart.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, float> NextMissLog = new Dictionary<Heightmap.Biome, float>();
        private static readonly int[] Misses = new int[6];
        /// <summary>
        /// Private ZoneSystem state: location instances by zone, the set of generated zones and the
        /// water level; RegisterLocation and GetLocation are bound as delegates. Plan does nothing
        /// unless all of them resolved.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, ZoneSystem.LocationInstance>> InstancesRef =
            Shared.FieldRef<ZoneSystem, Dictionary<Vector2s, ZoneSystem.LocationInstance>>("m_locationInstances");
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedRef =
            Shared.FieldRef<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
        private static readonly AccessTools.FieldRef<ZoneSystem, float> WaterRef =
            Shared.FieldRef<ZoneSystem, float>("m_waterLevel");
        private static readonly Action<ZoneSystem, ZoneSystem.ZoneLocation, Vector3, bool> RegisterLocation =
            Shared.BindMethod<Action<ZoneSystem, ZoneSystem.ZoneLocation, Vector3, bool>>(AccessTools.Method(typeof(ZoneSystem), "RegisterLocation"));
        private static readonly Func<ZoneSystem, string, ZoneSystem.ZoneLocation> GetLocationByName =
            Shared.BindMethod<Func<ZoneSystem, string, ZoneSystem.ZoneLocation>>(AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(string) }));
        private static readonly List<Blueprint> Blueprints = new List<Blueprint>();

        private static void BindSpawn(ConfigFile config)
        {
            _worldSpawn = ConfigCategories.BindConfig(config, "Fortress.Spawn", "Enabled", true,
                "EN: When true, the world spawns fortresses itself from the blueprints in BepInEx/config/QUAVETO/Forts on the server: in places no player has opened yet, by the counts below, in new and old worlds alike. A biome without a blueprint gets none. The server value wins. RU: Если true, мир сам ставит крепости из чертежей в BepInEx/config/QUAVETO/Forts на сервере: в местах, куда ещё не ходили игроки, по числам ниже, и в новых, и в старых мирах. Биом без чертежа не получает крепостей. Решает сервер.",
                true, 0, null, null, null);
            var order = 1;
            foreach (var (biome, key, russian, count) in SpawnBiomes)
            {
                SpawnCounts[biome] = ConfigCategories.BindConfig(config, "Fortress.Spawn", key, count,
                    "EN: How many fortresses the " + key + " biome has in the world. Raising it adds new ones in places not yet opened; lowering it takes back only those not yet opened. RU: Сколько крепостей в биоме «" + russian + "» во всём мире. Если поднять — новые появятся в ещё не открытых местах; если снизить — убираются только ещё не открытые.",
                    true, order++, new AcceptableValueRange<int>(0, 100), null, null);
            }
            _minBetween = ConfigCategories.BindConfig(config, "Fortress.Spawn", "MinDistanceBetween", 1500f,
                "EN: Meters at least between two fortresses. RU: Сколько метров минимум между двумя крепостями.",
                true, order++, new AcceptableValueRange<float>(100f, 10000f), null, null);
            _minFromLocations = ConfigCategories.BindConfig(config, "Fortress.Spawn", "MinDistanceFromLocations", 300f,
                "EN: Meters at least from the important locations: boss altars, dungeons, crypts, traders, camps, villages (those with a map icon, an interior or large). Small ones (runestones, ruined huts, stone circles) only stay out of the clearing. RU: Сколько метров минимум до важных локаций: алтарей боссов, подземелий, склепов, торговцев, лагерей, деревень (со значком на карте, с подземельем внутри или крупных). Мелкие (рунные камни, разрушенные домики, каменные круги) только не должны попадать в вырубку.",
                true, order++, new AcceptableValueRange<float>(0f, 3000f), null, null);
            _minFromCenter = ConfigCategories.BindConfig(config, "Fortress.Spawn", "MinDistanceFromCenter", 1000f,
                "EN: Meters at least from the middle of the world (the start). RU: Сколько метров минимум от центра мира (старта).",
                true, order++, new AcceptableValueRange<float>(0f, 9000f), null, null);
            _clearRadius = ConfigCategories.BindConfig(config, "Fortress.Spawn", "ClearRadius", 45f,
                "EN: Radius, meters, cleared of trees and rocks and levelled where a fortress spawns. Takes effect after a restart (for places not yet opened). RU: Радиус в метрах, где на месте крепости вырубаются деревья и камни и выравнивается земля. Действует после перезапуска (для ещё не открытых мест).",
                true, order++, new AcceptableValueRange<float>(10f, 120f), null, null);
            _maxDelta = ConfigCategories.BindConfig(config, "Fortress.Spawn", "MaxTerrainDelta", 8f,
                "EN: The ground of a place may rise and fall at most this many meters within ClearRadius; steeper places are skipped. RU: Насколько метров максимум может подниматься и опускаться земля в пределах ClearRadius; более крутые места пропускаются.",
                true, order++, new AcceptableValueRange<float>(1f, 40f), null, null);
            // AddLocations runs when Jotunn reports the vanilla locations available;
            // _locationsAdded keeps it to one run.
            ZoneManager.OnVanillaLocationsAvailable += AddLocations;
        }

        private static void RegisterAnchor()
        {
            // A persistent, networked empty prefab carrying FortAnchor, added once by name.
            if (PrefabManager.Instance.GetPrefab(AnchorPrefab) != null) return;
            var anchor = PrefabManager.Instance.CreateEmptyPrefab(AnchorPrefab, true);
            anchor.GetComponent<ZNetView>().m_persistent = true;
            anchor.AddComponent<FortAnchor>();
            PrefabManager.Instance.AddPrefab(anchor);
        }

        /// <summary>One location per biome: an anchor on levelled, cleared ground, where a blueprint gets built once the zone opens.</summary>
        private static void AddLocations()
        {
            // Returns early when the anchor prefab is absent, so a later event can try again.
            if (_locationsAdded) return;
            try
            {
                var anchor = PrefabManager.Instance.GetPrefab(AnchorPrefab);
                if (anchor == null)
                {
                    Shared.Log.LogWarning("QUAVETO: no fortress anchor prefab; fortresses will not spawn by themselves.");
                    return;
                }
                _locationsAdded = true;
                // ClearRadius is read only here, which is why its change needs a restart.
                var clear = Mathf.Clamp(_clearRadius?.Value ?? 45f, 10f, 120f);
                foreach (var (biome, key, _, _) in SpawnBiomes)
                {
                    // Per biome, a location container gets a copy of the anchor at its centre and
                    // a TerrainModifier that levels, smooths and paints the ground.
                    var container = ZoneManager.Instance.CreateLocationContainer(LocationPrefix + key);
                    var copy = UnityEngine.Object.Instantiate(anchor, container.transform);
                    copy.name = AnchorPrefab;
                    copy.transform.localPosition = Vector3.zero;
                    var level = new GameObject("Level");
                    level.transform.SetParent(container.transform, false);
                    var terrain = level.AddComponent<TerrainModifier>();
                    terrain.m_level = true;
                    // For example, a clear radius of 45 levels and paints within 40 m and smooths
                    // out to 51 m.
                    terrain.m_levelRadius = Mathf.Max(4f, clear - 5f);
                    terrain.m_levelOffset = 0f;
                    terrain.m_smooth = true;
                    terrain.m_smoothRadius = clear + 6f;
                    terrain.m_smoothPower = 3f;
                    terrain.m_square = false;
                    terrain.m_paintCleared = true;
                    terrain.m_paintRadius = Mathf.Max(4f, clear - 5f);
                    terrain.m_paintType = TerrainModifier.PaintType.Dirt;
                    var location = container.GetComponent<Location>() ?? container.AddComponent<Location>();
                    location.m_exteriorRadius = clear;
                    location.m_clearArea = true;
                    location.m_noBuild = false;
                    // Quantity 0 leaves the count to Plan, which registers each instance itself.
                    var config = new LocationConfig
                    {
                        Biome = biome,
                        Quantity = 0,
                        Priotized = false,
                        ExteriorRadius = clear,
                        ClearArea = true,
                        RandomRotation = true,
                        SlopeRotation = false,
                        MinAltitude = 1f,
                        Group = LocationGroup
                    };
                    ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, true, config));
                }
                Shared.Log.LogInfo("QUAVETO: fortress locations registered (" + SpawnBiomes.Length + " biomes, clear radius " + clear.ToString("0") + " m).");
            }
            catch (Exception ex) { WarnOnce(ex); }
        }

        private static bool IsFortLocation(ZoneSystem.ZoneLocation location)
        {
            // Fortress locations are recognised by the LocationPrefix of their prefab name.
            return location != null && location.m_prefabName != null && location.m_prefabName.StartsWith(LocationPrefix, StringComparison.Ordinal);
        }

        /// <summary>Reads the header of every blueprint file; those without a biome are left out.</summary>
        private static void LoadBlueprints()
        {
            // Reads at most the first 12 lines of each file, stopping at the first "P " line.
            // Biome words are Heightmap.Biome names matched case-insensitively and OR-ed together,
            // and files with no recognised biome are left out, so world spawning never uses them;
            // the console can still place them.
            Blueprints.Clear();
            if (!Directory.Exists(BlueprintFolder)) return;
            foreach (var file in Directory.GetFiles(BlueprintFolder, "*" + BlueprintExt))
            {
                var blueprint = new Blueprint { File = Path.GetFileNameWithoutExtension(file) };
                try
                {
                    using (var reader = new StreamReader(file, Encoding.UTF8))
                    {
                        for (var index = 0; index < 12; index++)
                        {
                            var line = reader.ReadLine();
                            if (line == null || line.StartsWith("P ", StringComparison.Ordinal)) break;
                            if (line.StartsWith("biome ", StringComparison.Ordinal))
                            {
                                foreach (var word in line.Substring(6).Split(','))
                                    if (Enum.TryParse(word.Trim(), true, out Heightmap.Biome biome)) blueprint.Biomes |= biome;
                            }
                            else if (line.StartsWith("name ", StringComparison.Ordinal)) blueprint.FortName = line.Substring(5).Trim();
                            else if (line.StartsWith("type ", StringComparison.Ordinal) && int.TryParse(line.Substring(5).Trim(), out var type))
                                blueprint.Type = Mathf.Clamp(type, 0, 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WarnOnce(ex);
                    continue;
                }
                if (blueprint.Biomes != Heightmap.Biome.None) Blueprints.Add(blueprint);
            }
            // Sorted by file name so BlueprintFor picks the same one for a site on every server
            // start.
            Blueprints.Sort((a, b) => string.CompareOrdinal(a.File, b.File));
        }

        /// <summary>The blueprint a site gets: one of its biome's, picked by the site's position so it stays the same.</summary>
        private static Blueprint BlueprintFor(Vector3 point, Heightmap.Biome biome)
        {
            // The same site picks the same blueprint while its biome's matching list stays the
            // same; adding or removing a blueprint for that biome can change the pick for sites
            // not yet built.
            var matching = new List<Blueprint>();
            foreach (var blueprint in Blueprints)
                if ((blueprint.Biomes & biome) != 0) matching.Add(blueprint);
            if (matching.Count == 0) return null;
            // Mixes the rounded x and z into a seed, and the mask keeps it non-negative before the
            // modulo.
            var seed = Mathf.RoundToInt(point.x) * 73856093 ^ Mathf.RoundToInt(point.z) * 19349663;
            return matching[(seed & int.MaxValue) % matching.Count];
        }

        private static Heightmap.Biome BiomeAt(Vector3 point)
        {
            // None when the world generator is not there yet.
            return WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(point);
        }

        /// <summary>
        /// Called every server frame from GameUpdatePatch, whether or not Enabled is on. Blueprints
        /// reload every ScanSeconds, pending anchors are tried at most once a second, the anchor
        /// scan goes on, and planning runs every ScanSeconds, or 10 s after a round that left sites
        /// wanted.
        /// </summary>
        private static void ServerSpawnTick()
        {
            if (Time.time >= _nextBlueprints)
            {
                _nextBlueprints = Time.time + ScanSeconds;
                LoadBlueprints();
            }
            BuildPending();
            ScanAnchors();
            if (Time.time < _nextPlan) return;
            _nextPlan = Time.time + ScanSeconds;
            Plan();
        }

        /// <summary>Keeps each biome's count of planned fortress sites at its config value, in zones not yet opened.</summary>
        private static void Plan()
        {
            // Needs the generated locations and every private accessor. It first collects the
            // positions of every existing fortress site, so new ones keep their distance from
            // them.
            var zones = ZoneSystem.instance;
            if (zones == null || !zones.LocationsGenerated || WorldGenerator.instance == null || InstancesRef == null
                || GeneratedRef == null || RegisterLocation == null || GetLocationByName == null) return;
            var instances = InstancesRef(zones);
            var generated = GeneratedRef(zones);
            var spawn = _worldSpawn == null || _worldSpawn.Value;
            var ours = new List<Vector3>();
            foreach (var instance in instances.Values)
                if (IsFortLocation(instance.m_location)) ours.Add(instance.m_position);
            var stillWanted = false;
            foreach (var (biome, key, _, _) in SpawnBiomes)
            {
                var location = GetLocationByName(zones, LocationPrefix + key);
                if (location == null)
                {
                    if (MissingWarned.Add(Heightmap.Biome.None))
                        Shared.Log.LogWarning("QUAVETO: the fortress locations are not in the game's list; fortresses will not spawn by themselves.");
                    continue;
                }
                var hasBlueprint = false;
                foreach (var blueprint in Blueprints) hasBlueprint |= (blueprint.Biomes & biome) != 0;
                // The wanted count is the config value only while world spawning is on and the
                // biome has a blueprint; otherwise it is 0 and every waiting site of that biome is
                // taken back.
                var wanted = spawn && hasBlueprint ? Mathf.Clamp(SpawnCounts.TryGetValue(biome, out var entry) ? entry.Value : 0, 0, 100) : 0;
                if (spawn && !hasBlueprint && SpawnCounts.TryGetValue(biome, out var asked) && asked.Value > 0 && MissingWarned.Add(biome))
                    Shared.Log.LogInfo("QUAVETO: no fortress blueprint for " + key + " yet; none spawn there until one is saved with that biome.");
                var opened = 0;
                var waiting = new List<Vector2s>();
                foreach (var pair in instances)
                {
                    if (pair.Value.m_location != location) continue;
                    // Instances already placed or in a generated zone count as opened and are
                    // never removed; the rest are waiting.
                    if (pair.Value.m_placed || generated.Contains(pair.Key)) opened++;
                    else waiting.Add(pair.Key);
                }
                // Lowering the count removes waiting sites only, from the end of the list, so
                // opened sites stay even above the wanted count. For example, wanted 1 with 2
                // opened and 1 waiting removes the waiting one and adds none.
                while (opened + waiting.Count > wanted && waiting.Count > 0)
                {
                    var zone = waiting[waiting.Count - 1];
                    waiting.RemoveAt(waiting.Count - 1);
                    ours.Remove(instances[zone].m_position);
                    instances.Remove(zone);
                }
                // For example, wanted 3 with 1 opened and 1 waiting leaves 1 site to find.
                var missing = wanted - opened - waiting.Count;
                Array.Clear(Misses, 0, Misses.Length);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var tries = 0;
                // At most 6000 tries or 12 ms per biome per round, so planning never holds a frame
                // long.
                for (; missing > 0 && tries < 6000 && watch.ElapsedMilliseconds < 12L; tries++)
                {
                    if (!TrySite(zones, instances, generated, ours, biome, out var site)) continue;
                    RegisterLocation(zones, location, site, false);
                    ours.Add(site);
                    missing--;
                    Shared.Log.LogInfo(string.Format("QUAVETO: fortress site planned in {0} at {1:0},{2:0}.", key, site.x, site.z));
                }
                if (missing <= 0) continue;
                stillWanted = true;
                if (!NextMissLog.TryGetValue(biome, out var next) || Time.time >= next)
                {
                    NextMissLog[biome] = Time.time + 600f;
                    Shared.Log.LogInfo(string.Format(
                        "QUAVETO: {0} fortress site(s) still wanted in {1}; {2} tries this round: other biome {3}, opened or taken zone {4}, near a fortress {5}, water or slope {6}, near an altar/dungeon/trader/camp {7}, on a small ruin {8}.",
                        missing, key, tries, Misses[MissBiome], Misses[MissZone], Misses[MissFort], Misses[MissGround], Misses[MissImportant], Misses[MissSmall]));
                }
            }
            // Plans again in 10 s instead of ScanSeconds while any biome still lacks sites.
            if (stillWanted) _nextPlan = Time.time + 10f;
        }

        private static bool Important(ZoneSystem.ZoneLocation location)
        {
            // Prioritised locations, ones with a map icon, an interior, or an exterior radius of
            // at least 20 m count as important and keep the full MinDistanceFromLocations.
            return location != null && (location.m_prioritized || location.m_iconAlways || location.m_iconPlaced
                || location.m_interiorRadius > 0f || location.m_exteriorRadius >= 20f);
        }

        /// <summary>One random try at a site: right biome, unopened zone, far from other fortresses and locations, dry and flat enough.</summary>
        private static bool TrySite(ZoneSystem zones, Dictionary<Vector2s, ZoneSystem.LocationInstance> instances, HashSet<Vector2s> generated,
            List<Vector3> ours, Heightmap.Biome biome, out Vector3 site)
        {
            // Picks a point uniformly over the area of the ring between MinDistanceFromCenter and
            // 9800 m.
            site = Vector3.zero;
            var inner = Mathf.Clamp(_minFromCenter?.Value ?? 1000f, 0f, 9000f);
            var outer = 9800f;
            var angle = UnityEngine.Random.Range(0f, 6.2831855f);
            // Taking the root of a uniform value between the squared radii keeps the density even
            // over area; drawing the distance directly would crowd points near the centre.
            var distance = Mathf.Sqrt(UnityEngine.Random.Range(inner * inner, outer * outer));
            var point = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            if (BiomeAt(point) != biome)
            {
                Misses[MissBiome]++;
                return false;
            }
            var zone = ZoneSystem.GetZone(point);
            // The zone must be neither generated nor already holding a location.
            if (generated.Contains(zone) || instances.ContainsKey(zone))
            {
                Misses[MissZone]++;
                return false;
            }
            // MinDistanceBetween is at least 100 m here, whatever the config says.
            var between = Mathf.Max(100f, _minBetween?.Value ?? 1500f);
            foreach (var other in ours)
            {
                if (Utils.DistanceXZ(other, point) < between)
                {
                    Misses[MissFort]++;
                    return false;
                }
            }
            // 30 is used as the water level when the field can't be read.
            var water = WaterRef != null ? WaterRef(zones) : 30f;
            var clear = Mathf.Clamp(_clearRadius?.Value ?? 45f, 10f, 120f);
            var height = WorldGenerator.instance.GetHeight(point.x, point.z);
            var lowest = height;
            var highest = height;
            // Samples 12 directions 30 degrees apart, alternating the full and half clear radius,
            // plus the centre; the site is turned down if the lowest sample is under water level +
            // 1 m or the rise exceeds MaxTerrainDelta.
            for (var step = 0; step < 12; step++)
            {
                var turn = step * 3.1415927f / 6f;
                var reach = step % 2 == 0 ? clear : clear * 0.5f;
                var ground = WorldGenerator.instance.GetHeight(point.x + Mathf.Cos(turn) * reach, point.z + Mathf.Sin(turn) * reach);
                lowest = Mathf.Min(lowest, ground);
                highest = Mathf.Max(highest, ground);
            }
            if (lowest < water + 1f || highest - lowest > Mathf.Clamp(_maxDelta?.Value ?? 8f, 1f, 40f))
            {
                Misses[MissGround]++;
                return false;
            }
            var keepAway = Mathf.Max(0f, _minFromLocations?.Value ?? 300f);
            // Zones to check around the site's zone. For example, a keep-away of 300 m with a
            // clear radius of 45 gives ceil(300/64) + 1 = 6, a 13 by 13 block of zones.
            var zones64 = Mathf.CeilToInt(Mathf.Max(keepAway, clear + 40f) / 64f) + 1;
            for (var zx = zone.x - zones64; zx <= zone.x + zones64; zx++)
            {
                for (var zy = zone.y - zones64; zy <= zone.y + zones64; zy++)
                {
                    // Other fortress sites are skipped here, since the MinDistanceBetween check
                    // already covered them.
                    if (!instances.TryGetValue(new Vector2s(zx, zy), out var instance) || IsFortLocation(instance.m_location)) continue;
                    var important = Important(instance.m_location);
                    // Small locations only have to stay out of the clearing: clear radius plus
                    // their own exterior radius (10 if unknown) plus 5 m. For example, 45 + 8 + 5
                    // = 58 m.
                    var limit = important ? keepAway : clear + (instance.m_location?.m_exteriorRadius ?? 10f) + 5f;
                    if (Utils.DistanceXZ(instance.m_position, point) < limit)
                    {
                        Misses[important ? MissImportant : MissSmall]++;
                        return false;
                    }
                }
            }
            // The site keeps the world generator's height at its centre.
            site = new Vector3(point.x, height, point.z);
            return true;
        }

        /// <summary>An anchor came into being: the server builds its fortress, a client tells the server.</summary>
        internal static void AnchorSeen(ZDOID id)
        {
            // On the server the anchor is queued directly; a client sends its ID to the server,
            // which queues it in OnAnchor.
            if (ZNet.instance == null) return;
            if (ZNet.instance.IsServer())
            {
                PendingAnchors[id] = Time.time;
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(AnchorRpc, id);
        }

        private static void OnAnchor(long sender, ZDOID id)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) PendingAnchors[id] = Time.time;
        }

        private static void BuildPending()
        {
            // Once a second it goes over a copy of the keys, because entries are removed inside
            // the loop. An anchor whose ZDO exists leaves the queue and is built if it is still an
            // anchor, while one not found stays until ScanSeconds after its report.
            if (PendingAnchors.Count == 0 || Time.time < _nextAnchorTry) return;
            _nextAnchorTry = Time.time + 1f;
            foreach (var id in new List<ZDOID>(PendingAnchors.Keys))
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    if (Time.time - PendingAnchors[id] > ScanSeconds) PendingAnchors.Remove(id);
                    continue;
                }
                PendingAnchors.Remove(id);
                if (zdo.GetPrefab() == AnchorPrefab.GetStableHashCode()) BuildAt(zdo);
            }
        }

        /// <summary>
        /// Spread over frames like ScanHearts; after each full pass it builds every anchor without
        /// ZdoBuilt, which also covers anchors nobody reported.
        /// </summary>
        private static void ScanAnchors()
        {
            if (!_anchorScanning)
            {
                if (Time.time < _nextAnchorScan) return;
                _anchorScanning = true;
                _anchorIndex = 0;
                AnchorScan.Clear();
            }
            for (var step = 0; step < ScanStepsPerFrame; step++)
            {
                if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(AnchorPrefab, AnchorScan, ref _anchorIndex)) continue;
                foreach (var zdo in AnchorScan)
                    if (zdo != null && zdo.IsValid() && zdo.GetString(ZdoBuilt, string.Empty).Length == 0) BuildAt(zdo);
                AnchorScan.Clear();
                _anchorScanning = false;
                _nextAnchorScan = Time.time + ScanSeconds;
                return;
            }
        }

        private static void BuildAt(ZDO anchor)
        {
            // Nothing happens when the anchor is already built or world spawning is off, nor,
            // further down, when no blueprint fits the biome or its file is gone.
            if (anchor == null || !anchor.IsValid() || anchor.GetString(ZdoBuilt, string.Empty).Length > 0
                || _worldSpawn != null && !_worldSpawn.Value) return;
            var point = anchor.GetPosition();
            var blueprint = BlueprintFor(point, BiomeAt(point));
            if (blueprint == null || !File.Exists(BlueprintPath(blueprint.File))) return;
            // Set before placing, so each anchor is built at most once, even when placing throws.
            anchor.Set(ZdoBuilt, blueprint.File);
            try
            {
                // Placed at the anchor, turned by the anchor's yaw.
                var result = PlaceBlueprint(blueprint.File, point, anchor.GetRotation().eulerAngles.y);
                Shared.Log.LogInfo(string.Format("QUAVETO: fortress {0} spawned at {1:0},{2:0}: {3}.", blueprint.File, point.x, point.z, result));
                // Restarts the heart scan so the new heart joins Hearts and the next pins soon.
                _scanning = true;
                _scanIndex = 0;
                Scan.Clear();
            }
            catch (Exception ex) { WarnOnce(ex); }
        }

        /// <summary>Planned sites not yet built, as the map shows them.</summary>
        private static List<FortMark> PlannedMarks()
        {
            // Planned fortress sites with no heart within 5 m, named and typed from the blueprint
            // they would get; none while world spawning is off, and a site no blueprint fits shows
            // no mark.
            var marks = new List<FortMark>();
            var zones = ZoneSystem.instance;
            if (zones == null || InstancesRef == null || _worldSpawn != null && !_worldSpawn.Value) return marks;
            foreach (var instance in InstancesRef(zones).Values)
            {
                if (!IsFortLocation(instance.m_location)) continue;
                var built = false;
                foreach (var heart in Hearts)
                {
                    if (heart != null && heart.IsValid() && Utils.DistanceXZ(heart.GetPosition(), instance.m_position) < 5f)
                    {
                        built = true;
                        break;
                    }
                }
                var blueprint = built ? null : BlueprintFor(instance.m_position, BiomeAt(instance.m_position));
                if (blueprint != null)
                    marks.Add(new FortMark { Position = instance.m_position, Name = blueprint.FortName, Type = blueprint.Type });
            }
            return marks;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class AnchorRegisterPatch
        {
            private static void Postfix()
            {
                // Registers the anchor RPC and resets anchor state at each game start; planning
                // waits 20 s, and blueprints load on the first spawn tick.
                ZRoutedRpc.instance?.Register<ZDOID>(AnchorRpc, Fortress.OnAnchor);
                Fortress.PendingAnchors.Clear();
                Fortress.AnchorScan.Clear();
                Fortress._anchorIndex = 0;
                Fortress._anchorScanning = false;
                Fortress._nextAnchorScan = 0f;
                Fortress._nextPlan = Time.time + 20f;
                Fortress._nextBlueprints = 0f;
                Fortress.MissingWarned.Clear();
            }
        }
    }
}
