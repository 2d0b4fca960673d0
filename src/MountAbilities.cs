/*
 * Gives tamed, saddled lox, Askvin and moose three keyed abilities and a passive gathering slot,
 * all driven from the local player's Update. InputPatch reads keys 1–3 and finds the ridden beast
 * through the saddle's doodad controller. It stores ability cooldowns as millisecond deadlines in
 * the beast's ZDO, and leap end times in the static Leaping map. TickPatch runs every 0.2 s over
 * the saddled beasts this client owns, calling Think for strikes, leap shoves and unridden
 * targeting, and on every fifth tick Gather. DamagePatch then scales each hit by the Striking
 * mark, the passive bonus, or only the rider factor while _shoving is set. Static maps keyed by
 * Character carry state between these hooks and are pruned on each tick.
 */
namespace QUAVETO;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

// The player rides a tamed lox, Askvin or moose: keys 1/2/3 give the beast abilities.
//
// 1 — the beast's own blow: lox Stomp, Askvin Lunge Strike (it staggers),
//     moose Antler Strike;
// 2 — Leap: the beast runs faster for a few seconds and throws aside every enemy
//     it runs into (a full blow of its plain attack each, once per leap);
// 3 — the passive Beast Fury, its own strikes in the saddle switched on and off by
//     the key: the saddled beast's blows land harder, it strikes enemies next to it
//     by itself, it rests its stamina faster, and eating fills it up.
//
// A beast wearing a Pack Saddle also gathers the materials near it into its pack.
internal static class MountAbilities {
    /// <summary>
    /// Config section shared by every entry that Bind and Float register.
    /// </summary>
    private const string Section = "Mounts";
    /// <summary>
    /// ZDO key names whose stable hashes (Cd1Hash, Cd2Hash) hold each ability's deadline, so a
    /// cooldown is stored on the beast's networked object rather than only in this client's memory.
    /// </summary>
    private const string ZdoCd1 = "quaveto_mountCd1";
    private const string ZdoCd2 = "quaveto_mountCd2";
    /// <summary>
    /// TickPatch runs its body at most once per 0.2 s. Every fifth such tick is a full one, so full
    /// pruning, unridden targeting and gathering run roughly once a second.
    /// </summary>
    private const float TickSeconds = 0.2f;
    /// <summary>
    /// Cap on drops stored per beast in one Gather call. Gather only runs on full ticks, so this is
    /// about 8 items per beast per second at most.
    /// </summary>
    private const int GatherPerTick = 8;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<string> _attacks;
    private static ConfigEntry<KeyCode>[] _keys;
    private static ConfigEntry<float> _ability1Damage, _ability1Cooldown,
        _stagger,
        _leapSeconds, _leapSpeed, _leapCooldown, _leapPush,
        _passiveDamage, _fightRange, _staminaRegen;
    // Resource gathering (the fourth, passive slot in the saddle): while its rider
    // is on, it picks the materials up near it into its pack, with its own radius.
    private static ConfigEntry<bool> _gather;
    private static ConfigEntry<float> _gatherRadius;
    private static ConfigEntry<string> _gatherExclude;

    /// <summary>
    /// The GatherExclude text last parsed into Excluded. It starts null, so the first Gatherable
    /// call always parses, even for an empty setting.
    /// </summary>
    private static string _excludeParsed;
    /// <summary>
    /// Layer mask cached by ItemMask; 0 means it has not been looked up yet.
    /// </summary>
    private static int _itemMask;
    /// <summary>
    /// The AbilityAttacks text last parsed into AttackWords; WordsFor reparses only when the
    /// setting differs from it.
    /// </summary>
    private static string _attacksParsed;
    /// <summary>
    /// Time.time before which TickPatch returns at once.
    /// </summary>
    private static float _nextTick;
    /// <summary>
    /// Incremented once per tick; every multiple of 5 marks a full tick.
    /// </summary>
    private static int _tickCount;
    /// <summary>
    /// Number of owned saddled beasts of the three kinds found on the last tick. DamagePatch
    /// returns at once while it is 0, so no hit is modified on a client that owns none of them.
    /// </summary>
    private static int _ownedSaddled;
    /// <summary>
    /// True only while Throw is inside candidate.Damage. It is reset in a finally block, and
    /// DamagePatch reads it to give leap shoves the rider factor alone.
    /// </summary>
    private static bool _shoving;

    /// <summary>
    /// The three supported species. Prefab is compared with == against the tag's species prefab.
    /// Only the Askvin has Stuns, which lets DamagePatch raise the stagger of its ability 1.
    /// </summary>
    private static readonly Kind[] Kinds = {
        new() { Prefab = "Lox", En = "Stomp", Ru = "Топот", Icon = "mount_stomp" },
        new() { Prefab = "Asksvin", En = "Lunge Strike", Ru = "Рывок с ударом", Icon = "mount_lunge", Stuns = true },
        new() { Prefab = "Moose", En = "Antler Strike", Ru = "Удар рогами", Icon = "mount_antlers" },
    };

    /// <summary>
    /// Bound to Player's non-public TakeInput. When the binding exists and returns false,
    /// InputPatch ignores the pressed key.
    /// </summary>
    private static readonly Func<Player, bool> TakeInput =
        Shared.BindMethod<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    /// <summary>
    /// Each reflected field reference below may be null, and the code checks for that before use.
    /// Without DoodadRef no ride is detected; without ControlDir the leap steering patch stays
    /// idle; without TargetRef unridden targeting is skipped; without RegenTimer the stamina bonus
    /// is skipped.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, IDoodadController> DoodadRef =
        Shared.FieldRef<Player, IDoodadController>("m_doodadController");
    private static readonly AccessTools.FieldRef<Sadle, Vector3> ControlDir =
        Shared.FieldRef<Sadle, Vector3>("m_controlDir");
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef =
        Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<Sadle, float> RegenTimer =
        Shared.FieldRef<Sadle, float>("m_staminaRegenTimer");

    private static readonly int SaddleHash = ZDOVars.s_haveSaddleHash;
    private static readonly int Cd1Hash = ZdoCd1.GetStableHashCode();
    private static readonly int Cd2Hash = ZdoCd2.GetStableHashCode();
    /// <summary>
    /// A ZDO bool written only by the beast's owner in Gather and read on any client by Gathering
    /// and GatherPickupPatch.
    /// </summary>
    private static readonly int GatherHash = "quaveto_gathering".GetStableHashCode();

    /// <summary>
    /// One buffer shared by Gather and GatherPickupPatch for OverlapSphereNonAlloc. A single query
    /// returns at most 128 colliders, and any beyond that are not seen.
    /// </summary>
    private static readonly Collider[] GatherHits = new Collider[128];
    /// <summary>
    /// Beasts whose gathering flag was set at the last refresh, rebuilt at most every 0.5 s.
    /// _gatherersAt starts at -10, so the first Prefix always rebuilds the list.
    /// </summary>
    private static readonly List<Character> Gatherers = new List<Character>();
    /// <summary>
    /// Drops whose m_autoPickup the pickup Prefix turned off, so the Finalizer can turn exactly
    /// those back on.
    /// </summary>
    private static readonly List<ItemDrop> Held = new List<ItemDrop>();
    private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static float _gatherersAt = -10f;

    /// <summary>
    /// Beast to the Time.time until which its hits count as ability 1. UseAbility1 sets the mark 3
    /// s ahead, and Think can clear it earlier.
    /// </summary>
    private static readonly Dictionary<Character, float> Striking = new Dictionary<Character, float>();
    /// <summary>
    /// Beast to the Time.time at which its leap ends.
    /// </summary>
    private static readonly Dictionary<Character, float> Leaping = new Dictionary<Character, float>();
    /// <summary>
    /// Enemies already shoved during the current leap, so that each enemy takes one blow per leap.
    /// InputPatch replaces the set when a leap starts, and it is dropped along with the beast's
    /// Leaping or Striking entry.
    /// </summary>
    private static readonly Dictionary<Character, HashSet<Character>> Thrown =
        new Dictionary<Character, HashSet<Character>>();
    /// <summary>
    /// Beast to the time of its last automatic strike in the saddle, used for pacing. A full prune
    /// drops entries idle for more than 60 s.
    /// </summary>
    private static readonly Dictionary<Character, float> LastAuto = new Dictionary<Character, float>();
    /// <summary>
    /// Prefab to the attack words parsed from AbilityAttacks; prefab keys are matched
    /// case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string[]> AttackWords =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Prefabs whose attack list has already been logged, so each prefab is logged once while this
    /// set lives.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Icon cache by name. A null result from LoadIcon is stored too and is not retried.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    private static readonly Dictionary<Character, BeastAttacks> AttackCache = new Dictionary<Character, BeastAttacks>();
    /// <summary>
    /// Scratch list for keys to remove, because a Dictionary cannot be changed while it is being
    /// enumerated. Prune and PruneOne both clear it before each use.
    /// </summary>
    private static readonly List<Character> Gone = new List<Character>();

    /// <summary>
    /// One supported species: its prefab, ability 1's name in English and Russian, its icon name,
    /// and whether ability 1 staggers.
    /// </summary>
    internal sealed class Kind {
        internal string Prefab;
        internal string En;
        internal string Ru;
        internal string Icon;
        internal bool Stuns;
    }

    /// <summary>
    /// The attacks picked for one beast. Words records the AbilityAttacks text they were picked
    /// under, so changing that setting makes AttacksOf pick again.
    /// </summary>
    private sealed class BeastAttacks {
        internal ItemDrop.ItemData Ability;
        internal ItemDrop.ItemData Plain;
        internal string Words;
    }

    /// <summary>
    /// False until Bind has created the entry, so every patch does nothing before configuration
    /// exists.
    /// </summary>
    internal static bool Enabled { get { return _enabled != null && _enabled.Value; } }

    // Seconds each of the beast's abilities waits before it can be used again.
    internal static float Ability1Cooldown
    { get { return Mathf.Clamp(_ability1Cooldown?.Value ?? 10f, 1f, 600f); } }

    /// <summary>
    /// Clamped to the config's own range, and falls back to 30 s before Bind has run.
    /// </summary>
    internal static float LeapCooldown
    { get { return Mathf.Clamp(_leapCooldown?.Value ?? 30f, 1f, 600f); } }

    // Switched by a mount's third ability in the saddle.
    private static bool _autoInSaddle = true;
    /// <summary>
    /// A local, unsynced switch. Think reads it only for the beast the local player is riding, so
    /// other ridden beasts this client owns keep striking by themselves.
    /// </summary>
    internal static bool AutoInSaddle { get { return _autoInSaddle; } }

    /// <summary>
    /// Registers every Mounts entry in display order, with order advancing after each one. Keys are
    /// per player (synced: false); all other entries are synced. It must run before Enabled can be
    /// true.
    /// </summary>
    internal static void Bind(ConfigFile config) {
        int order = 1;
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
            "EN: When true, a player riding a tamed lox, Askvin or moose gets the beast's abilities on" +
            " keys 1/2/3 (the hotbar's 1-3 do nothing in the saddle, an amulet's abilities hide meanwhile):" +
            " 1 its own blow (lox: Stomp, Askvin: Lunge Strike that staggers, moose: Antler Strike)," +
            " 2 Leap, 3 the passive Beast Fury (the saddled beast hits harder and strikes enemies next" +
            " to it by itself; key 3 switches that on and off). No adrenaline, only cooldowns." +
            " RU: Если true, игрок верхом на прирученном локсе, асквине или лосе получает способности зверя" +
            " на клавишах 1/2/3 (хотбар 1–3 в седле не работает, способности амулета на это время скрыты):" +
            " 1 — его удар (локс: «Топот», асквин: «Рывок с ударом» с оглушением, лось: «Удар рогами»)," +
            " 2 — «Скачок», 3 — пассивная «Ярость зверя» (осёдланный зверь бьёт сильнее и сам атакует" +
            " врагов рядом; клавиша 3 включает и выключает это). Без адреналина, только перезарядки.",
            synced: true, order: order++);

        // Format is "Prefab: word|word" with commas between beasts. WordsFor parses it and
        // AttacksOf compares against it to invalidate its cache.
        _attacks = ConfigCategories.BindConfig(config, Section, "AbilityAttacks",
            "Lox: stomp, Asksvin: dash|charge|jump|lunge|ram, Moose: antler|horn|ram|charge",
            "EN: Which of the beast's own attacks is its ability 1: Prefab: words of the attack's name" +
            " separated by |, comma between beasts. With no match the strongest attack is taken." +
            " The names a beast has are written to the log the first time you ride it." +
            " RU: Какая из собственных атак зверя — его способность 1: Префаб: слова из имени атаки" +
            " через |, звери через запятую. Если ничего не подошло, берётся самая сильная атака." +
            " Имена атак зверя пишутся в лог при первой поездке на нём.",
            synced: true, order: order++);

        // Exactly three key entries, indexed 0..2 by InputPatch and KeyLabel.
        _keys = new ConfigEntry<KeyCode>[3];
        KeyCode[] defaults = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3 };
        for (int i = 0; i < 3; i++) {
            _keys[i] = ConfigCategories.BindConfig(config, Section, "Key" + (i + 1), defaults[i],
                "EN: Key of the saddled beast's ability " + (i + 1)
                + (i == 2 ? " (switches Beast Fury's own strikes in the saddle)" : "")
                + ". Each player's own setting. RU: Клавиша способности " + (i + 1) + " осёдланного зверя"
                + (i == 2 ? " (включает и выключает удары «Ярости зверя» в седле)" : "")
                + ". Своя у каждого игрока.",
                synced: false, order: order++);
        }

        // Each range given here is clamped again, with the same bounds, wherever the value is
        // read, and those reads fall back to the same default before Bind has run.
        _ability1Damage = Float(config, "Ability1DamagePercent", 130f, 10f, 1000f, ref order,
            "Damage of ability 1 in percent of the beast's own attack.",
            "Урон способности 1 в процентах от собственной атаки зверя.");
        _ability1Cooldown = Float(config, "Ability1Cooldown", 10f, 1f, 600f, ref order,
            "Seconds before ability 1 can be used again.", "Секунд до повторного применения способности 1.");
        _stagger = Float(config, "LungeStaggerMultiplier", 4f, 1f, 50f, ref order,
            "The Askvin's Lunge Strike staggers: its stagger is this many times the blow's (bosses resist as usual).",
            "«Рывок с ударом» асквина оглушает: ошеломление во столько раз сильнее обычного удара (боссы сопротивляются как обычно).");

        _leapSeconds = Float(config, "LeapSeconds", 3f, 0.5f, 20f, ref order,
            "Leap: seconds the beast runs faster; it runs straight ahead unless steered.",
            "«Скачок»: сколько секунд зверь бежит быстрее; без управления — прямо вперёд.");
        _leapSpeed = Float(config, "LeapSpeedPercent", 60f, 0f, 500f, ref order,
            "Leap: percent more run speed.", "«Скачок»: на сколько процентов быстрее бег.");
        _leapCooldown = Float(config, "LeapCooldown", 30f, 1f, 600f, ref order,
            "Seconds before Leap can be used again.", "Секунд до повторного «Скачка».");
        _leapPush = Float(config, "LeapPushForce", 60f, 0f, 500f, ref order,
            "Leap: how hard every enemy in the way is thrown aside; it also takes a full blow of the beast's" +
            " attack (100%), once per enemy per leap.",
            "«Скачок»: насколько сильно отбрасывается каждый враг на пути; он же получает полный удар атаки" +
            " зверя (100%), один раз за скачок.");

        _passiveDamage = Float(config, "PassiveDamagePercent", 25f, 0f, 500f, ref order,
            "Beast Fury: percent more damage of a saddled lox, Askvin or moose, ridden or not (not added to ability 1).",
            "«Ярость зверя»: на сколько процентов больше урон осёдланного локса, асквина или лося, верхом или нет (к способности 1 не прибавляется).");
        _staminaRegen = Float(config, "StaminaRegenPercent", 100f, 0f, 1000f, ref order,
            "Beast Fury: percent faster stamina regeneration of a saddled lox, Askvin or moose (100 = twice as fast);" +
            " eating also fills its stamina.",
            "«Ярость зверя»: на сколько процентов быстрее восстанавливается выносливость осёдланного локса, асквина или лося (100 — вдвое быстрее); еда тоже полностью её восполняет.");
        _fightRange = Float(config, "FightRange", 20f, 5f, 60f, ref order,
            "Beast Fury without a rider: the saddled beast goes for an enemy within this many meters.",
            "«Ярость зверя» без наездника: осёдланный зверь нападает на врага в стольких метрах.");

        // Turns off only the gathering slot; CanGather and GatherPickupPatch both check it.
        _gather = ConfigCategories.BindConfig(config, Section, "Gather", true,
            "EN: Resource gathering (the fourth, passive slot in the saddle): while you ride a beast wearing a" +
            " Pack Saddle, it picks up the materials lying within GatherRadius into its pack, as long as there" +
            " is room; players near it leave those to the beast, so nothing goes back and forth."
            + " RU: «Сбор ресурсов» (четвёртый, пассивный слот в седле): пока вы едете на звере во вьюке, он" +
            " подбирает материалы в радиусе GatherRadius к себе во вьюк, пока есть место; игроки рядом" +
            " оставляют их зверю, так что ничего не мечется между ними.",
            synced: true, order: order++);
        _gatherRadius = Float(config, "GatherRadius", 10f, 2f, 30f, ref order,
            "Resource gathering: meters around the beast it picks materials up in.",
            "«Сбор ресурсов»: в скольких метрах вокруг зверя он подбирает материалы.");
        // Comma-separated prefab names, trimmed and compared case-insensitively in Gatherable.
        _gatherExclude = ConfigCategories.BindConfig(config, Section, "GatherExclude", "",
            "EN: Resource gathering: item prefabs the beast never picks up, comma separated" +
            " (its own food is never picked up). RU: «Сбор ресурсов»: префабы предметов, которые зверь не" +
            " подбирает, через запятую (свою еду он не подбирает никогда).",
            synced: true, order: order++);
    }

    /// <summary>
    /// Binds one synced float with an acceptable range, joins the two language texts, and advances
    /// the caller's order through the ref.
    /// </summary>
    private static ConfigEntry<float> Float(ConfigFile config, string key, float value, float min, float max,
                                            ref int order, string en, string ru) {
        return ConfigCategories.BindConfig(config, Section, key, value,
            "EN: " + en + " RU: " + ru, synced: true, order: order++,
            acceptableValues: new AcceptableValueRange<float>(min, max));
    }

    /// <summary>
    /// Goes through the character's BeastTaming tag and its species prefab; untagged characters and
    /// other species give null.
    /// </summary>
    private static Kind KindOf(Character character) {
        BeastTag tag = character != null ? BeastTaming.TagOf(character) : null;
        return KindOf(tag?.Species?.Prefab);
    }

    private static Kind KindOf(string prefab) {
        if (prefab == null) { return null; }
        foreach (Kind kind in Kinds) {
            if (kind.Prefab == prefab) { return kind; }
        }
        return null;
    }

    /// <summary>
    /// Null when the character is null, has no ZNetView, or its view is not valid.
    /// </summary>
    private static ZDO ZdoOf(Character character) {
        ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    /// <summary>
    /// Requires both tameness and the game's own saddle flag in the ZDO.
    /// </summary>
    private static bool Saddled(Character character) {
        ZDO zdo = ZdoOf(character);
        return zdo != null && character.IsTamed() && zdo.GetBool(SaddleHash);
    }

    // The saddled beast its rider sits on, or null beyond that.
    internal static Character Ridden(Player player, out Kind kind) {
        kind = null;
        // A disabled mod, a missing player, a missing DoodadRef or a player who is not riding all
        // give null.
        if (!Enabled || player == null || DoodadRef == null || !player.IsRiding()) { return null; }
        Sadle sadle = DoodadRef(player) as Sadle;
        if (sadle == null) { return null; }
        Character beast = sadle.GetCharacter();
        kind = KindOf(beast);
        // kind is set before the tamed check, so it can be non-null while the result is null. A
        // null beast gives a null kind, so IsTamed is never called on null.
        return kind != null && beast.IsTamed() ? beast : null;
    }

    internal static bool InSaddle(Player player) {
        Kind _;
        return Ridden(player, out _) != null;
    }

    /// <summary>
    /// Network time in seconds, and 0 when there is no ZNet. Cooldown deadlines are written and
    /// compared on this clock.
    /// </summary>
    private static double Now {
        get {
            ZNet net = ZNet.instance;
            return net == null ? 0 : net.GetTimeSeconds();
        }
    }

    /// <summary>
    /// Ability 1 reads Cd1Hash; any other number reads Cd2Hash. The deadline is stored in
    /// milliseconds. For example, a 10 s cooldown started at Now = 1000 stores 1010000, and at Now
    /// = 1004.3 this returns 5.7. An unset key reads 0, which is far in the past, so the result is
    /// clamped to 0.
    /// </summary>
    internal static float CooldownLeft(Character beast, int ability) {
        ZDO zdo = ZdoOf(beast);
        if (zdo == null) { return 0; }
        double until = zdo.GetLong(ability == 1 ? Cd1Hash : Cd2Hash) / 1000.0;
        return Mathf.Max(0, (float)(until - Now));
    }

    /// <summary>
    /// Does nothing when the beast has no valid ZDO. The deadline is Now plus seconds, in
    /// milliseconds.
    /// </summary>
    private static void StartCooldown(Character beast, int ability, float seconds) {
        ZDO zdo = ZdoOf(beast);
        zdo?.Set(ability == 1 ? Cd1Hash : Cd2Hash, (long)((Now + seconds) * 1000.0));
    }

    /// <summary>
    /// Prefers the drop prefab's name and falls back to the shared item name. The same name is
    /// logged and matched against the configured words.
    /// </summary>
    private static string AttackName(ItemDrop.ItemData item) {
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    /// <summary>
    /// Collects the items that count as weapons and carry attack data. A null inventory gives an
    /// empty list.
    /// </summary>
    private static List<ItemDrop.ItemData> Attacks(Humanoid beast) {
        var found = new List<ItemDrop.ItemData>();
        Inventory inventory = beast != null ? beast.GetInventory() : null;
        if (inventory == null) { return found; }
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
            if (item?.m_shared?.m_attack != null && item.IsWeapon()) { found.Add(item); }
        }
        return found;
    }

    // The words the configuration names for this prefab, parsed from the synced text.
    private static string[] WordsFor(string prefab) {
        string raw = _attacks?.Value ?? string.Empty;
        if (_attacksParsed != raw) {
            _attacksParsed = raw;
            AttackWords.Clear();
            foreach (string group in raw.Split(',')) {
                int colon = group.IndexOf(':');
                // A group with no colon, or nothing before its colon, is skipped.
                if (colon <= 0) { continue; }
                var words = new List<string>();
                foreach (string word in group.Substring(colon + 1).Split('|')) {
                    if (word.Trim().Length > 0) { words.Add(word.Trim()); }
                }
                // Empty words are dropped, so "Moose:" yields an empty array and the
                // strongest-attack fallback. A later group for the same prefab overwrites an
                // earlier one.
                AttackWords[group.Substring(0, colon).Trim()] = words.ToArray();
            }
        }
        string[] found;
        // An unlisted prefab yields an empty array, which also leads to the fallback.
        return AttackWords.TryGetValue(prefab, out found) ? found : Array.Empty<string>();
    }

    // The beast's own configured blow: first the words the configuration names
    // for its prefab, else the strongest attack it has.
    private static ItemDrop.ItemData AbilityAttack(Humanoid beast, Kind kind, List<ItemDrop.ItemData> attacks) {
        // Logs the beast's attack names the first time this prefab is seen, so the words can be
        // chosen from the log.
        if (Logged.Add(kind.Prefab)) {
            var names = new System.Text.StringBuilder();
            foreach (ItemDrop.ItemData item in attacks) {
                names.Append(names.Length > 0 ? ", " : "").Append(AttackName(item));
            }
            Shared.Log.LogInfo("QUAVETO mount: " + kind.Prefab + " attacks: " + names);
        }
        // The order of the words decides the pick. With "dash|charge", an attack whose name
        // contains "charge" is used only if no attack name contains "dash". Matching is a
        // case-insensitive substring test.
        foreach (string word in WordsFor(kind.Prefab)) {
            foreach (ItemDrop.ItemData item in attacks) {
                if (AttackName(item).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return item;
                }
            }
        }
        // Fallback: highest total damage, with ties keeping the earlier item. An empty list gives
        // null.
        ItemDrop.ItemData stronger = null;
        float damage = -1f;
        foreach (ItemDrop.ItemData item in attacks) {
            float d = item.GetDamage().GetTotalDamage();
            if (d > damage) { damage = d; stronger = item; }
        }
        return stronger;
    }

    // The beast's plain attack: the shortest-reaching one other than its ability,
    // else its ability, so leaping and Beast Fury always have something.
    private static ItemDrop.ItemData PlainAttack(List<ItemDrop.ItemData> attacks, ItemDrop.ItemData ability) {
        // Ties in AI attack range keep the earlier item. If no attack is left besides the ability,
        // the ability itself is returned, and both are null when the list is empty.
        ItemDrop.ItemData plain = null;
        foreach (ItemDrop.ItemData item in attacks) {
            if (item == ability) { continue; }
            if (plain == null || item.m_shared.m_aiAttackRange < plain.m_shared.m_aiAttackRange) {
                plain = item;
            }
        }
        return plain ?? ability;
    }

    // The beast's attacks never change, and the search walks its whole inventory,
    // so each beast keeps its own; the words configured win over the strongest
    // attack. The ability is an item the beast carries, so the cached one is
    // checked against its inventory before it is reused.
    private static BeastAttacks AttacksOf(Humanoid beast, Kind kind) {
        string words = _attacks?.Value ?? string.Empty;
        Inventory inventory = beast.GetInventory();
        BeastAttacks found;
        // The cache is reused only under the same words, with a non-null ability that is still in
        // the inventory and a plain attack that is also still there. A beast with no attacks is
        // therefore searched again on every call.
        if (AttackCache.TryGetValue(beast, out found) && found.Words == words
            && found.Ability != null && inventory != null && inventory.ContainsItem(found.Ability)
            && (found.Plain == null || inventory.ContainsItem(found.Plain))) {
            return found;
        }
        List<ItemDrop.ItemData> attacks = Attacks(beast);
        ItemDrop.ItemData ability = AbilityAttack(beast, kind, attacks);
        found = new BeastAttacks { Ability = ability,
            Plain = PlainAttack(attacks, ability), Words = words };
        AttackCache[beast] = found;
        return found;
    }

    // The beast performs the attack itself, facing the target as the player aims:
    // StartAttack expands to the attack animation, its own KnockBack and its
    // DamageRadius, so it is the vanilla blow.
    private static bool Strike(Humanoid beast, ItemDrop.ItemData attack, Character target) {
        // Refuses while the beast is already attacking, staggering or dead; callers treat false as
        // "no blow started".
        if (beast == null || attack == null || beast.InAttack() || beast.IsStaggering() || beast.IsDead()) {
            return false;
        }
        // The chosen attack item is equipped first, because StartAttack uses the current weapon.
        if (beast.GetCurrentWeapon() != attack) { beast.EquipItem(attack, false); }
        if (target != null) {
            // Turns the beast to face the target on the ground plane only. If the target is within
            // 0.1 m horizontally, the look direction is left alone rather than normalizing a
            // near-zero vector.
            Vector3 toward = target.transform.position - beast.transform.position;
            toward.y = 0;
            if (toward.sqrMagnitude > 0.01f) { beast.SetLookDir(toward.normalized); }
        }
        return beast.StartAttack(target, false);
    }

    // Ability 1: the beast's own configured blow, marked so its hits get the
    // ability's damage, then its cooldown starts.
    private static bool UseAbility1(Character beast, Kind kind, Character target, bool message) {
        // A non-Humanoid or a beast still cooling down returns false without a message.
        var humanoid = beast as Humanoid;
        if (humanoid == null || CooldownLeft(beast, 1) > 0) { return false; }
        ItemDrop.ItemData attack = AttacksOf(humanoid, kind).Ability;
        if (!Strike(humanoid, attack, target)) {
            if (message) {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Levels.L("The beast cannot strike now", "Зверь сейчас не может ударить"));
            }
            return false;
        }
        // The mark lasts 3 s at most. Think removes it once under 2.6 s remain, that is after 0.4
        // s, and the beast is no longer attacking, so only this blow's hits get ability damage.
        // The cooldown starts only when a blow actually began.
        Striking[beast] = Time.time + 3f;
        StartCooldown(beast, 1, Ability1Cooldown);
        return true;
    }

    // Expired marks and beasts that are gone.
    private static void Prune(bool full) {
        // Striking and Leaping are pruned on every tick; LastAuto and AttackCache only on full
        // ticks.
        if (Striking.Count > 0) { PruneOne(Striking); }
        if (Leaping.Count > 0) { PruneOne(Leaping); }
        if (full && LastAuto.Count > 0) {
            Gone.Clear();
            foreach (KeyValuePair<Character, float> pair in LastAuto) {
                // Drops destroyed beasts, which Unity's == reports as null, and pacing entries
                // older than 60 s.
                if (pair.Key == null || Time.time - pair.Value > 60f) { Gone.Add(pair.Key); }
            }
            foreach (Character key in Gone) { LastAuto.Remove(key); }
        }
        if (full && AttackCache.Count > 0) {
            Gone.Clear();
            foreach (KeyValuePair<Character, BeastAttacks> pair in AttackCache) {
                // Cached attacks are dropped when their beast is destroyed or dead.
                if (pair.Key == null || pair.Key.IsDead()) { Gone.Add(pair.Key); }
            }
            foreach (Character key in Gone) { AttackCache.Remove(key); }
        }
    }

    /// <summary>
    /// Removes expired or destroyed entries from the given map, and the same keys from Thrown.
    /// </summary>
    private static void PruneOne(Dictionary<Character, float> map) {
        Gone.Clear();
        foreach (KeyValuePair<Character, float> pair in map) {
            if (pair.Key == null || pair.Value < Time.time) { Gone.Add(pair.Key); }
        }
        foreach (Character key in Gone) {
            map.Remove(key);
            Thrown.Remove(key);
        }
    }

    // One owned saddled beast, once per tick: the leap running out with its rider,
    // and fighting: ridden, its plain blow at an enemy in front of it, paced by the
    // blow's own interval; without a rider, its own AI set on the nearest enemy and
    // ability 1 once it is close.
    private static void Think(BeastTag tag, Kind kind, bool full) {
        Character beast = tag.Character;
        bool ridden = beast.HaveRider();

        float leapEnds;
        // While a leap lasts, a ridden beast shoves what it runs into. An unridden beast has its
        // leap cancelled along with its shove set.
        if (Leaping.TryGetValue(beast, out leapEnds) && leapEnds > Time.time) {
            if (ridden) { Throw(beast, kind); }
            else { Leaping.Remove(beast); Thrown.Remove(beast); }
        }
        // Forgotten when the blow ended.
        float markUntil;
        // The mark is set 3 s ahead, so under 2.6 s left means at least 0.4 s have passed. That
        // gives the blow time to start before InAttack is trusted to report its end.
        if (Striking.TryGetValue(beast, out markUntil)
            && markUntil - Time.time < 2.6f && !beast.InAttack()) {
            Striking.Remove(beast);
        }

        var animal = beast as Humanoid;
        // Nothing new starts while a blow is in progress, so automatic strikes and ability 1 never
        // overlap one.
        if (animal == null || beast.InAttack()) { return; }

        if (ridden) {
            // The rider steers: every enemy it lays into takes the beast's own
            // plain blow, on that blow's own cooldown.
            if (!_autoInSaddle) {
                Kind _;
                // Only the local rider's own mount waits when Beast Fury is switched off.
                if (Ridden(Player.m_localPlayer, out _) == beast) { return; }
            }
            ItemDrop.ItemData own = AttacksOf(animal, kind).Plain;
            if (own == null) { return; }
            // Reach is the attack's AI range plus the beast's radius. For example, a range of 2.5
            // and a radius of 1.5 look for enemies up to 4 m away, in front of it.
            float reach = own.m_shared.m_aiAttackRange + beast.GetRadius();
            Character around = NearestEnemy(beast, reach, true);
            // Pace is the attack's own AI interval, at least 1 s. LastAuto is updated only when
            // StartAttack actually began a blow.
            float pace = Mathf.Max(1f, own.m_shared.m_aiAttackInterval);
            float last;
            if (around != null && (!LastAuto.TryGetValue(beast, out last) || Time.time - last >= pace)
                && Strike(animal, own, around)) {
                LastAuto[beast] = Time.time;
            }
            return;
        }

        // Unridden targeting runs on full ticks only, about once a second.
        if (!full) { return; }
        var ai = tag.Monster;
        if (ai == null || TargetRef == null) { return; }
        Character target = TargetRef(ai);
        // A live target the AI already has is kept. Otherwise the nearest enemy within FightRange,
        // in any direction, is written into the AI's target field and the AI is alerted.
        if (target == null || target.IsDead()) {
            float range = Mathf.Clamp(_fightRange?.Value ?? 20f, 5f, 60f);
            target = NearestEnemy(beast, range, false);
            if (target == null) { return; }
            TargetRef(ai) = target;
            ai.Alert();
        }
        // The gap is centre distance minus the target's radius. For example, at 5 m with a target
        // radius of 0.5 and a beast radius of 2, 4.5 < 5, so ability 1 fires without a message.
        if (CooldownLeft(beast, 1) <= 0 && Vector3.Distance(beast.transform.position, target.transform.position)
            - target.GetRadius() < beast.GetRadius() + 3f) {
            UseAbility1(beast, kind, target, false);
        }
    }

    // The nearest enemy of the beast within range and, when front is set, in
    // front of it.
    private static Character NearestEnemy(Character beast, float range, bool front) {
        // best starts at range, so only candidates whose surface is within range count. Distance
        // runs from the beast's centre to the candidate's surface in 3D, and each closer or
        // equally close candidate replaces the previous one.
        Character closest = null;
        float best = range;
        Vector3 at = beast.transform.position;
        foreach (Character candidate in Character.GetAllCharacters()) {
            if (candidate == null || candidate == beast || candidate.IsDead() || !BaseAI.IsEnemy(beast, candidate)) {
                continue;
            }
            Vector3 delta = candidate.transform.position - at;
            float distance = delta.magnitude - candidate.GetRadius();
            if (distance > best) { continue; }
            delta.y = 0;
            // The front test uses the horizontal offset: a dot product of at least 0.2 means
            // within about 78° of the beast's forward. Candidates within 0.1 m horizontally pass
            // this test.
            if (front && delta.sqrMagnitude > 0.01f
                && Vector3.Dot(beast.transform.forward, delta.normalized) < 0.2f) {
                continue;
            }
            closest = candidate;
            best = distance;
        }
        return closest;
    }

    // The leap each enemy it runs into once over: thrown aside, and it takes a
    // full blow of the beast's own plain attack, as a forward shove.
    private static void Throw(Character beast, Kind kind) {
        // Players are never shoved, and enemies already in this leap's set are skipped.
        float force = Mathf.Clamp(_leapPush?.Value ?? 60f, 0f, 500f);
        HashSet<Character> shoved;
        if (!Thrown.TryGetValue(beast, out shoved)) { Thrown[beast] = shoved = new HashSet<Character>(); }
        var damage = new HitData.DamageTypes();
        float stagger = 1f;
        bool fetched = false;
        // Reach is the beast's radius plus 2.5 m on the ground plane, limited to the half-plane in
        // front of it (dot product of at least 0).
        float radius = beast.GetRadius() + 2.5f;
        Vector3 at = beast.transform.position;
        Vector3 forward = beast.transform.forward;
        foreach (Character candidate in Character.GetAllCharacters()) {
            if (candidate == null || candidate == beast || candidate.IsDead() || shoved.Contains(candidate)
                || candidate.IsPlayer() || !BaseAI.IsEnemy(beast, candidate)) {
                continue;
            }
            Vector3 delta = candidate.transform.position - at;
            delta.y = 0;
            if (delta.magnitude - candidate.GetRadius() > radius
                || (delta.sqrMagnitude > 0.01f && Vector3.Dot(forward, delta.normalized) < 0f)) {
                continue;
            }
            // The damage is looked up once per call, and only when some candidate qualifies.
            // Without a Humanoid or a plain attack, damage stays empty and stagger stays 1, so the
            // enemy is only pushed.
            if (!fetched) {
                fetched = true;
                if (beast is Humanoid animal) {
                    ItemDrop.ItemData strike = AttacksOf(animal, kind).Plain;
                    if (strike != null) {
                        damage = strike.GetDamage();
                        // Scaled like a real swing: the attack's own damage multiplier times the
                        // creature damage factor.
                        damage.Modify(strike.m_shared.m_attack.m_damageMultiplier
                            * Plugin.CreatureDamageFactor(beast));
                        stagger = strike.m_shared.m_attack.m_staggerMultiplier;
                    }
                }
            }
            // Added before the hit is dealt, so the enemy is not hit twice within the same leap.
            shoved.Add(candidate);
            // Cross(up, forward) points to the beast's right; its sign follows the side the enemy
            // is on. With forward along +z, an enemy at positive x is pushed forward and right,
            // about 45° off the path.
            Vector3 sideways = Vector3.Cross(Vector3.up, forward)
                * (Vector3.Dot(Vector3.Cross(Vector3.up, forward), delta) >= 0 ? 1f : -1f);
            var hit = new HitData {
                m_point = candidate.GetCenterPoint(),
                m_dir = (forward + sideways).normalized,
                m_pushForce = force,
                m_staggerMultiplier = stagger,
                m_damage = damage.Clone(),
                m_hitType = HitData.HitType.EnemyHit,
                m_blockable = true,
                m_dodgeable = true,
            };
            hit.SetAttacker(beast);
            // Lets DamagePatch recognise this hit as a shove, so it gets neither ability nor Beast
            // Fury damage.
            _shoving = true;
            try { candidate.Damage(hit); }
            finally { _shoving = false; }
        }
    }

    // Fed beast: refills its stamina, just as a refreshed stamina bar shows.
    internal static void Fed(Character beast) {
        // Only the beast's owner, and only for one of the three kinds carrying a saddle flag, sets
        // the ZDO stamina to the saddle's maximum.
        if (!Enabled || beast == null || KindOf(beast) == null) { return; }
        Sadle saddle = beast.GetComponentInChildren<Sadle>();
        var view = beast.GetComponent<ZNetView>();
        if (saddle == null || view == null || !view.IsValid() || !view.IsOwner()
            || !view.GetZDO().GetBool(SaddleHash)) { return; }
        view.GetZDO().Set(ZDOVars.s_stamina, saddle.GetMaxStamina());
    }

    private static float GatherRadius {
        get { return Mathf.Clamp(_gatherRadius?.Value ?? 10f, 2f, 30f); }
    }

    /// <summary>
    /// Looked up once. If the "item" layer resolves to 0, the lookup repeats on every use.
    /// </summary>
    private static int ItemMask {
        get { return _itemMask != 0 ? _itemMask : (_itemMask = LayerMask.GetMask("item")); }
    }

    // The slot is on: gathering is on, the beast wears a Pack Saddle with its pack.
    internal static bool CanGather(Character beast) {
        // && binds tighter than ||, so before Bind has run a null _gather does not block
        // gathering. The beast also needs a pack holder with Has set and a container.
        if (!Enabled || _gather != null && !_gather.Value) { return false; }
        LoxPackHolder holder;
        return beast != null && LoxPackHolder.ByCharacter.TryGetValue(beast, out holder)
            && holder.Has && holder.Container != null;
    }

    // For the beast's displays: it is picking something up now.
    internal static bool Gathering(Character beast) {
        // Reads the owner's ZDO flag, so any client can show it.
        ZDO zdo = ZdoOf(beast);
        return zdo != null && zdo.GetBool(GatherHash);
    }

    // Worth taking: a material the player's auto pickup would take, not stuck in
    // tar, not on the exclude list, and not something the beast eats.
    private static bool Gatherable(ItemDrop drop, Character beast) {
        // Only materials flagged for auto pickup and not in tar pass the first test.
        ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
        if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Material
            || !drop.m_autoPickup || drop.InTar()) { return false; }
        string raw = _gatherExclude?.Value ?? string.Empty;
        // The exclude set is rebuilt only when the setting's text changes.
        if (raw != _excludeParsed) {
            _excludeParsed = raw;
            Excluded.Clear();
            foreach (string part in raw.Split(',')) {
                if (part.Trim().Length > 0) { Excluded.Add(part.Trim()); }
            }
        }
        if (Excluded.Count > 0 && Excluded.Contains(Utils.GetPrefabName(drop.gameObject))) { return false; }
        // Items whose shared name matches anything the beast's MonsterAI consumes are left on the
        // ground.
        var monster = beast != null ? beast.GetComponent<MonsterAI>() : null;
        if (monster?.m_consumeItems != null) {
            foreach (ItemDrop food in monster.m_consumeItems) {
                if (food != null && food.m_itemData?.m_shared?.m_name == shared.m_name) { return false; }
            }
        }
        return true;
    }

    // One owned saddled beast, on every tick: picks up the materials near it into
    // its pack while it is gathering; near it, its rider's own pickup leaves them
    // be, as the beast's.
    private static void Gather(BeastTag tag) {
        Character beast = tag.Character;
        // Gathering needs a rider as well as the slot, so an unridden beast never gathers.
        bool gathering = CanGather(beast) && beast.HaveRider();
        bool room = false;
        if (gathering && LoxPackHolder.ByCharacter.TryGetValue(beast, out LoxPackHolder holder)) {
            int taken = 0;
            Vector3 at = beast.transform.position;
            int found = Physics.OverlapSphereNonAlloc(at, GatherRadius, GatherHits, ItemMask);
            // Stops once 8 drops have been stored, even if more were found.
            for (int i = 0; i < found && taken < GatherPerTick; i++) {
                ItemDrop drop = GatherHits[i] != null && GatherHits[i].attachedRigidbody != null
                    ? GatherHits[i].attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (drop == null || !Gatherable(drop, beast)) { continue; }
                var view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }
                // A drop that cannot be picked up yet gets an ownership request and is left for a
                // later full tick.
                if (!drop.CanPickup(false)) { drop.RequestOwn(); continue; }
                // Only successful stores count toward the cap.
                if (LoxPack.Store(holder, drop)) { taken++; }
            }
            room = LoxPack.HasRoom(holder);
        }
        ZDO zdo = tag.View.GetZDO();
        // The flag is true only while the beast gathers and its pack still has room. When the pack
        // fills, the flag clears and GatherPickupPatch stops withholding drops from players. The
        // ZDO is written only when the value changes.
        bool now = gathering && room;
        if (zdo.GetBool(GatherHash) != now) { zdo.Set(GatherHash, now); }
    }

    // The ability's name in the player's language.
    internal static string Name1(Kind kind) {
        // Empty for a null kind.
        return kind != null ? Levels.L(kind.En, kind.Ru) : "";
    }

    internal static Sprite Icon(int slot, Kind kind) {
        // Slot 0 is the kind's own icon, 1 Leap, 2 Beast Fury, and any other slot the pack icon. A
        // null kind in slot 0 gives null.
        string name = slot == 0 ? kind?.Icon : slot == 1 ? "mount_leap" : slot == 2 ? "mount_fury" : "item_loxpack";
        if (name == null) { return null; }
        Sprite icon;
        if (!Icons.TryGetValue(name, out icon)) { Icons[name] = icon = Abilities.LoadIcon(name); }
        return icon;
    }

    // The bound key, for the saddle's icons.
    internal static string KeyLabel(int slot) {
        // Empty for an unbound or out-of-range slot. "Alpha1" becomes "1"; other keys keep their
        // enum name.
        KeyCode key = _keys != null && slot >= 0 && slot < 3 && _keys[slot] != null ? _keys[slot].Value : KeyCode.None;
        return key == KeyCode.None ? "" : key.ToString().Replace("Alpha", "");
    }

    /// <summary>
    /// False once the end time has passed, even before Prune removes the entry.
    /// </summary>
    internal static bool IsLeaping(Character beast) {
        float until;
        return beast != null && Leaping.TryGetValue(beast, out until) && until > Time.time;
    }

    // Console: what the nearest saddled beast is doing.
    internal static void RegisterCommands() {
        new Terminal.ConsoleCommand("g3a3mountai",
            "[QUAVETO] g3a3mountai: what the nearest saddled lox, Askvin or moose is doing (its AI's target, follow, alert, attack)",
            new Terminal.ConsoleEventFailable(args => {
                Player player = Player.m_localPlayer;
                if (player == null) { return false; }
                Character nearest = null;
                float best = float.MaxValue;
                // Picks the nearest loaded saddled beast of the three kinds by distance to the
                // local player, whoever owns it.
                foreach (BeastTag tag in BeastTag.Live) {
                    if (tag?.Character == null || KindOf(tag.Character) == null || !Saddled(tag.Character)) { continue; }
                    float distance = Vector3.Distance(tag.transform.position, player.transform.position);
                    if (distance < best) { best = distance; nearest = tag.Character; }
                }
                if (nearest == null) {
                    args.Context.AddString("No saddled lox, Askvin or moose loaded.");
                    return true;
                }
                var ai = nearest.GetBaseAI() as MonsterAI;
                var view = nearest.GetComponent<ZNetView>();
                Character target = ai != null && TargetRef != null ? TargetRef(ai) : null;
                Sadle saddle = nearest.GetComponentInChildren<Sadle>(true);
                var humanoid = nearest as Humanoid;
                // One line with owner, rider, saddle user, steering, AI target, follow, alert,
                // attack state, weapon and both cooldowns.
                args.Context.AddString(
                    string.Format("{0} {1:0.0} m: owner {2}, rider {3}, ", Utils.GetPrefabName(nearest.gameObject), best,
                        view != null && view.IsOwner() ? "me" : "other", nearest.HaveRider())
                    + string.Format("valid user {0}, control {1}, ", saddle != null && saddle.HaveValidUser(),
                        saddle != null && ControlDir != null ? ControlDir(saddle).ToString() : "-")
                    + "target " + (target != null ? Utils.GetPrefabName(target.gameObject) : "none")
                    + ", follow " + (ai != null && ai.GetFollowTarget() != null ? ai.GetFollowTarget().name : "none")
                    + ", "
                    + string.Format("alerted {0}, in attack {1}, weapon {2}, ", ai != null && ai.IsAlerted(),
                        nearest.InAttack(),
                        humanoid != null && humanoid.GetCurrentWeapon() != null
                            ? AttackName(humanoid.GetCurrentWeapon()) : "none")
                    + string.Format("cooldowns {0:0}/{1:0} s", CooldownLeft(nearest, 1), CooldownLeft(nearest, 2)));
                return true;
            }));
    }

    // Keys 1/2/3 in the saddle: ability 1, Leap, and Beast Fury's own strikes on
    // and off; only the beast's owner can command it.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class InputPatch {
        /// <summary>
        /// Only the local player's Update reads keys.
        /// </summary>
        private static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer || _keys == null
                || !Enabled) { return; }
            // The first key pressed, in slot order, wins; the others wait for a later frame.
            int pressed = -1;
            for (int i = 0; i < 3; i++) {
                KeyCode key = _keys[i] != null ? _keys[i].Value : KeyCode.None;
                if (key != KeyCode.None && ZInput.GetKeyDown(key, false)) { pressed = i; break; }
            }
            // The ride and ownership are checked only after a key was pressed.
            if (pressed < 0 || TakeInput != null && !TakeInput(__instance)) { return; }
            Character beast = Ridden(__instance, out Kind kind);
            if (beast == null) { return; }
            var view = beast.GetComponent<ZNetView>();
            // Only the owner of the beast's ZDO can command it, because cooldowns and marks are
            // written on the owner's side.
            if (view == null || !view.IsValid() || !view.IsOwner()) {
                __instance.Message(MessageHud.MessageType.Center,
                    Levels.L("The beast does not obey yet", "Зверь пока не слушается"));
                return;
            }
            switch (pressed) {
                case 0: {
                    float left = CooldownLeft(beast, 1);
                    if (left > 0) {
                        __instance.Message(MessageHud.MessageType.Center,
                            Levels.L($"{kind.En}: {Mathf.CeilToInt(left)} s", $"{kind.Ru}: {Mathf.CeilToInt(left)} с"));
                    } else {
                        // The target is the nearest enemy within 8 m in front, or null, in which
                        // case the blow starts untargeted.
                        UseAbility1(beast, kind, NearestEnemy(beast, 8f, true), message: true);
                    }
                    break;
                }
                case 1: {
                    float left = CooldownLeft(beast, 2);
                    if (left > 0) {
                        __instance.Message(MessageHud.MessageType.Center,
                            Levels.L($"Leap: {Mathf.CeilToInt(left)} s", $"Скачок: {Mathf.CeilToInt(left)} с"));
                    } else {
                        // Starts the leap with a fresh shove set and starts its cooldown at once.
                        Leaping[beast] = Time.time + Mathf.Clamp(_leapSeconds?.Value ?? 3f, 0.5f, 20f);
                        Thrown[beast] = new HashSet<Character>();
                        StartCooldown(beast, 2, LeapCooldown);
                        AbilityFx.Play(beast.transform.position, beast.transform.rotation, "vfx_sledge_hit");
                    }
                    break;
                }
                case 2: {
                    // Flips only this client's switch.
                    _autoInSaddle = !_autoInSaddle;
                    __instance.Message(MessageHud.MessageType.Center,
                        _autoInSaddle
                            ? Levels.L("Beast Fury: the beast strikes by itself", "Ярость зверя: зверь бьёт сам")
                            : Levels.L("Beast Fury: the beast waits for you", "Ярость зверя: зверь ждёт команды"));
                    break;
                }
            }
        }
    }

    // In the saddle the hotbar's keys 1-3 are the beast's abilities instead.
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    private static class HotbarPatch {
        /// <summary>
        /// Returning false skips the game's UseHotbarItem. Only indexes 1 to 3 are blocked, and
        /// only for the local player while riding one of the three kinds.
        /// </summary>
        private static bool Prefix(Player __instance, int index) {
            return index < 1 || index > 3 || !Enabled || __instance != Player.m_localPlayer
                   || !InSaddle(__instance);
        }
    }

    // Once per tick, on every saddled beast this client owns: its fighting and
    // leaping, and every fifth tick its gathering.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class TickPatch {
        private static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer || !Enabled || Time.time < _nextTick) { return; }
            // The next tick is scheduled from now, so frames that missed a tick do not pile up.
            _nextTick = Time.time + TickSeconds;
            bool full = ++_tickCount % 5 == 0;
            Prune(full);
            int owned = 0;
            foreach (BeastTag tag in BeastTag.Live) {
                // Only this client's own beasts are handled, so one client drives each beast's AI,
                // marks and ZDO writes.
                if (tag == null || tag.Character == null || tag.View == null || !tag.View.IsValid()
                    || !tag.View.IsOwner()) { continue; }
                Kind kind = KindOf(tag.Species?.Prefab);
                if (kind == null || tag.Character.IsDead() || !tag.Character.IsTamed()
                    || !tag.View.GetZDO().GetBool(SaddleHash)) { continue; }
                owned++;
                Think(tag, kind, full);
                if (full) { Gather(tag); }
            }
            _ownedSaddled = owned; // recounted at most every 0.2 s; the damage patch reads it for free
        }
    }

    // Beast Fury's stamina: once its regeneration delay has run out, a saddled beast
    // of the three kinds regains the configured percent of the game's own rate on top.
    [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
    private static class StaminaPatch {
        private static void Postfix(Sadle __instance, float dt) {
            // 100 becomes 1.0, meaning as much again as the game's own regeneration.
            float percent = Mathf.Clamp(_staminaRegen?.Value ?? 100f, 0f, 1000f) / 100f;
            // Waits until the saddle's own regeneration delay has run out.
            if (!Enabled || percent <= 0 || RegenTimer == null || RegenTimer(__instance) > 0) { return; }
            float stam = __instance.GetStamina();
            float max = __instance.GetMaxStamina();
            if (max <= 0 || stam >= max) { return; }
            Character beast = __instance.GetCharacter();
            Tameable tameable = __instance.GetTameable();
            if (beast == null || tameable == null || beast.InAttack() || beast.IsSwimming()
                || KindOf(beast) == null) { return; }
            // Sadle.UpdateStamina's own rate, hungry or not
            float regen = tameable.IsHungry() ? __instance.m_staminaRegenHungry : __instance.m_staminaRegen;
            // Faster when emptier. With regen 2 and 30 of 120 stamina, rate = 2 + 0.75·2 = 3.5 per
            // s; at percent 1.0 and dt 0.02, 0.07 is added on top.
            float rate = regen + (1f - stam / max) * regen;
            float add = rate * dt * percent;
            var view = beast.GetComponent<ZNetView>();
            // Only the owner writes, capped at maximum stamina.
            if (view != null && view.IsValid() && view.IsOwner()) {
                view.GetZDO().Set(ZDOVars.s_stamina, Mathf.Min(max, stam + add));
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
    private static class EatPatch {
        /// <summary>
        /// Every eaten item on a tame passes here; Fed filters for the three saddled kinds.
        /// </summary>
        private static void Postfix(Tameable __instance) {
            Fed(__instance != null ? __instance.GetComponent<Character>() : null);
        }
    }

    // The leap: while it lasts the beast runs along the rider's steering, straight
    // ahead when there is none.
    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    private static class LeapMovePatch {
        /// <summary>
        /// Returning false replaces the game's UpdateRiding for this frame, and __result reports
        /// that riding was handled.
        /// </summary>
        private static bool Prefix(Sadle __instance, ref bool __result) {
            if (Leaping.Count == 0 || ControlDir == null || !__instance.HaveValidUser()) { return true; }
            Character beast = __instance.GetCharacter();
            float until;
            if (beast == null || !Leaping.TryGetValue(beast, out until) || until < Time.time) { return true; }
            var ai = beast.GetBaseAI() as MonsterAI;
            if (ai == null) { return true; }
            Vector3 heading = ControlDir(__instance);
            // With no steering input the beast keeps its current facing.
            if (heading.sqrMagnitude < 0.01f) { heading = beast.transform.forward; }
            ai.MoveTowards(heading, true);
            ai.ResetRandomMovement();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
    private static class LeapSpeedPatch {
        /// <summary>
        /// Runs for every character, so an empty Leaping map returns at once. For example, 60
        /// percent multiplies the run speed factor by 1.6.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result) {
            float until;
            if (Leaping.Count > 0 && Leaping.TryGetValue(__instance, out until) && until > Time.time) {
                __result *= 1f + Mathf.Clamp(_leapSpeed?.Value ?? 60f, 0f, 500f) / 100f;
            }
        }
    }

    // Every blow of a saddled beast of the three kinds, ridden or not: the Riding
    // rider boost, then ability 1's damage and stagger for its own blows, Beast Fury
    // for all others. Leaping's own shoves get only the rider boost.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class DamagePatch {
        private static void Prefix(Character __instance, HitData hit) {
            // Checks the cheap conditions first: disabled, no owned saddled beasts, or a hit with
            // no attacker.
            if (!Enabled || _ownedSaddled == 0 || hit == null || hit.m_attacker.IsNone()) { return; }
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer() || !attacker.IsTamed()) { return; }
            Kind kind = KindOf(attacker);
            if (kind == null || !Saddled(attacker)) { return; }
            float rider = Riding.DamageFactor(attacker);
            // The Riding factor applies to every saddled blow, shoves included, but only above 1.
            if (rider > 1.0001f) { hit.ApplyModifier(rider); }
            if (_shoving) { return; }
            float until;
            // A marked blow gets ability 1's percent instead of Beast Fury: 130 gives ×1.3, and
            // the Askvin's stagger is also multiplied, by 4 by default.
            if (Striking.TryGetValue(attacker, out until) && until > Time.time) {
                hit.ApplyModifier(Mathf.Clamp(_ability1Damage?.Value ?? 130f, 10f, 1000f) / 100f);
                if (kind.Stuns) {
                    hit.m_staggerMultiplier *= Mathf.Clamp(_stagger?.Value ?? 4f, 1f, 50f);
                }
                return;
            }
            // All other blows: 25 gives ×1.25. With a rider factor of 1.1 the total is 1.1 × 1.25
            // = 1.375.
            hit.ApplyModifier(1f + Mathf.Clamp(_passiveDamage?.Value ?? 25f, 0f, 500f) / 100f);
        }
    }

    // The beast gathers first: the materials around a saddled, gathering beast are
    // taken out of the pickup sweep while the player's own runs. Prefix resolves the
    // gatherers (a full scan at most twice a second) and withholds the pickable
    // drops about the beasts; the Finalizer restores them whatever the sweep did.
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    private static class GatherPickupPatch {
        /// <summary>
        /// Held is cleared first, so the Finalizer only restores drops from this call.
        /// </summary>
        private static void Prefix(Player __instance) {
            Held.Clear();
            if (__instance != Player.m_localPlayer || !Enabled || _gather != null && !_gather.Value) { return; }
            if (Time.time - _gatherersAt > 0.5f) {
                _gatherersAt = Time.time;
                Gatherers.Clear();
                foreach (BeastTag tag in BeastTag.Live) {
                    if (tag?.Character != null && tag.View != null && tag.View.IsValid()
                        && tag.View.GetZDO().GetBool(GatherHash)) {
                        Gatherers.Add(tag.Character);
                    }
                }
            }
            if (Gatherers.Count == 0) { return; }
            float reach = GatherRadius;
            Vector3 at = __instance.transform.position;
            foreach (Character beast in Gatherers) {
                // Beasts farther than the radius plus 15 m from the player are skipped; with a 10
                // m radius that is 25 m, compared as squared distances.
                if (beast == null || (beast.transform.position - at).sqrMagnitude > (reach + 15f) * (reach + 15f)) {
                    continue;
                }
                int found = Physics.OverlapSphereNonAlloc(beast.transform.position, reach, GatherHits, ItemMask);
                for (int i = 0; i < found; i++) {
                    ItemDrop drop = GatherHits[i] != null && GatherHits[i].attachedRigidbody != null
                        ? GatherHits[i].attachedRigidbody.GetComponent<ItemDrop>() : null;
                    if (drop == null || !Gatherable(drop, beast)) { continue; }
                    // Gatherable already required m_autoPickup to be true, so only drops that were
                    // pickable are held, and all of them are turned back on afterwards.
                    drop.m_autoPickup = false;
                    Held.Add(drop);
                }
            }
        }

        /// <summary>
        /// As a Harmony finalizer it runs even when AutoPickup throws, so no drop is left
        /// unpickable.
        /// </summary>
        private static void Finalizer() {
            foreach (ItemDrop drop in Held) {
                if (drop != null) { drop.m_autoPickup = true; }
            }
            Held.Clear();
        }
    }
}
