/*
 * Gives creatures that already have an affix an optional second trait, Berserker or Necromancer,
 * stored as an int in the creature's ZDO so every peer reads the same value. Roll writes the value
 * once at spawn. Active filters it against current config and creature kind, and Decorate appends
 * the coloured word to the name. A Berserker's successful attacks go through StartAttackPatch into
 * AttackStarted, which arms a series that TickSeries keeps firing; the shared Haste dictionary
 * tells the two animation patches how much to speed up repeat hits. A Necromancer's TryRaise
 * spawns marked copies, and the Start, death, damage and skill patches strip kill credit and
 * combat skill gain from fights with them. Bind must run before Roll, Allowed or Active, because
 * they read the bound entries' Value without null checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Номер суффикса хранится на мобе (ZDO), поэтому порядок не меняется: None — 0.
    internal enum Suffix { None = 0, Berserk, Necromancer }

    // Суффиксы: «Бронированный грейдворф-некромант». Ещё одна особенность, выбираемая по
    // шансу биома (SuffixChance) и весу каждого суффикса. У моба может быть и аффикс, и суффикс.
    internal static class AffixSuffixes
    {
        /// <summary>
        /// Per-suffix data plus its bound config entries. The Raw strings remember the last text
        /// parsed, so BiomeMask and ExcludeList are rebuilt only when the config text changes.
        /// </summary>
        internal sealed class Settings
        {
            internal Suffix Suffix;
            internal string Key;
            internal string En;
            /// <summary>
            /// Four Russian forms, picked in Decorate by the gender index from Affixes.GenderOf,
            /// clamped to 0..3.
            /// </summary>
            internal string[] Ru;
            internal Color Color;
            /// <summary>
            /// Used only as the default value of the Exclude entry in Bind.
            /// </summary>
            internal string DefaultExclude;
            /// <summary>
            /// Null until Bind runs; Allowed and Active dereference these directly.
            /// </summary>
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<int> Weight;
            internal ConfigEntry<bool> InRaids;
            internal ConfigEntry<string> Biomes;
            internal ConfigEntry<string> Exclude;
            /// <summary>
            /// Starts as null, so the first MaskOf call parses even an empty Biomes string, because
            /// "" differs from null.
            /// </summary>
            internal string BiomesRaw;
            /// <summary>
            /// All nine biomes, the same mask MaskOf falls back to when the list is empty or has no
            /// valid name.
            /// </summary>
            internal Heightmap.Biome BiomeMask = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
                | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands
                | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
            /// <summary>
            /// Starts as null, so the first Excluded call always parses the list.
            /// </summary>
            internal string ExcludeRaw;
            /// <summary>
            /// Trimmed, non-empty entries of the Exclude string. An entry ending in * is matched as
            /// a prefix.
            /// </summary>
            internal readonly List<string> ExcludeList = new List<string>();
        }

        /// <summary>
        /// Stored suffix value: 0 means not rolled yet, -1 means rolled without a suffix or
        /// removed, and 1 or 2 is a Suffix value.
        /// </summary>
        internal const string ZdoSuffix = "quaveto_suffix";
        /// <summary>
        /// Set only on Necromancer copies, holding the summoner's ZDOID; NecroCopy.Live entries are
        /// compared against it.
        /// </summary>
        internal const string ZdoNecroOf = "quaveto_necroOf";
        /// <summary>
        /// Expiry time of a copy in milliseconds from Chieftains.NowMs. Any positive value marks
        /// the creature as a copy in IsNecroCopy.
        /// </summary>
        internal const string ZdoNecroEnd = "quaveto_necroEnd";
        /// <summary>
        /// Hashes are computed once so ZDO reads and writes skip hashing the key string.
        /// </summary>
        private static readonly int SuffixHash = ZdoSuffix.GetStableHashCode();
        private static readonly int NecroEndHash = ZdoNecroEnd.GetStableHashCode();

        // Радиус в метрах, в котором считаются копии всех некромантов для ZoneCap.
        private const float ZoneRadius = 64f;
        /// <summary>
        /// The array order is also the order of the weighted roll in Roll: with weights 10 and 30,
        /// roll 0..9 gives Berserk and 10..39 gives Necromancer.
        /// </summary>
        private static readonly Settings[] All = new[]
        {
            new Settings
            {
                Suffix = Suffix.Berserk, Key = "Berserk",
                En = "Berserker", Ru = new[] { "берсерк", "берсерк", "берсерк", "берсерки" },
                Color = new Color(1f, 0.38f, 0.2f),
                DefaultExclude = "Draugr_Ranged, GoblinArcher, Charred_Archer*, Charred_Mage, Dverger*, GoblinShaman*, Greydwarf_Shaman*, Surtling, Hatchling, Frysling, JotunWitch, FallenWarrior, Leech, FallenValkyrie, Morgen, Abomination, Troll*, StoneGolem, Gjall, Tick, Blob*, Deathsquito, Seeker, SeekerBrute, Serpent, BonemawSerpent, GoblinBrute*, Barka, ElakingMole, FrostWisp",
            },
            new Settings
            {
                Suffix = Suffix.Necromancer, Key = "Necromancer",
                En = "Necromancer", Ru = new[] { "некромант", "некромант", "некромант", "некроманты" },
                Color = new Color(0.55f, 0.95f, 0.7f),
                DefaultExclude = "Troll*, Abomination, Morgen, FallenValkyrie, StoneGolem, Gjall, GoblinBrute*, SeekerBrute, Serpent, BonemawSerpent, Bjorn, Unbjorn, Barka, ElakingMole, Lox, Tick, Deathsquito, BlobElite, BlobLava, FrostWisp",
            }
        };

        /// <summary>
        /// Tuning entries set in Bind. Each use clamps the value again and falls back to its
        /// default when the entry is still null.
        /// </summary>
        private static ConfigEntry<int> _hits;
        private static ConfigEntry<int> _animSpeed;
        private static ConfigEntry<int> _extraDamage;
        private static ConfigEntry<float> _seriesCooldown;
        private static ConfigEntry<float> _raiseCooldown;
        private static ConfigEntry<int> _starsLess;
        private static ConfigEntry<int> _maxAlive;
        private static ConfigEntry<int> _zoneCap;
        private static ConfigEntry<float> _lifeSeconds;

        /// <summary>
        /// Accessors for private fields of game types, obtained through Shared.FieldRef.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, HitData> LastHitRef = Shared.FieldRef<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttackRef = Shared.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacterRef = Shared.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimAnimatorRef = Shared.FieldRef<CharacterAnimEvent, Animator>("m_animator");

        // Берсерк: ускорение анимации повторных ударов для каждого персонажа в серии.
        private static readonly Dictionary<Character, float> Haste = new Dictionary<Character, float>();

        /// <summary>
        /// Time.frameCount of the latest hit between the local player and a copy. -1 matches no
        /// frame, and CopySkillPatch compares against it.
        /// </summary>
        private static int _copyHitFrame = -1;

        /// <summary>
        /// Returns null for a null character, a missing accessor, or a view that is null or
        /// invalid.
        /// </summary>
        private static ZDO ZdoOf(Character character)
        {
            // The ViewRef null check keeps this safe to call before the field accessor is
            // resolved.
            var view = character != null && ViewRef != null ? ViewRef(character) : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Binds five entries per suffix in section Affixes.Suffix.&lt;Key&gt;, then the Berserker
        /// series and Necromancer copy tuning.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            foreach (var s in All)
            {
                var section = "Affixes.Suffix." + s.Key;
                // Defaults to true, so both suffixes can appear until switched off.
                s.Enabled = config.BindConfig(section, "Enabled", true,
                    "EN: When true, special creatures (those with an affix) can also be " + s.En + "s: the word stands after the name (\"Armored Greydwarf " + s.En + "\"). The chance is SuffixChance of the creature's biome (in each [Biomes.<biome>] section), which suffix by the Weight of each. Chieftains, the Bonecaller, bosses and their minions, copies of Splitting and Necromancer creatures never get one. False = none (those already born behave like plain special creatures). " +
                    "RU: Если true, особые мобы (с аффиксом) могут быть ещё и «" + s.Ru[0] + "»: слово стоит после имени («Бронированный грейдворф-" + s.Ru[0] + "»). Шанс — SuffixChance биома моба (в секции каждого биома [Biomes.<биом>]), какой суффикс — по весу Weight каждого. Вожаки, Костезов Хель, боссы и их свита, копии Делящихся и некромантов суффиксов не получают. False — суффикса нет (уже рождённые ведут себя как обычные особые).", true, 1);
                // Weight 0 removes this suffix from the roll in Allowed; the range caps it at 100.
                s.Weight = config.BindConfig(section, "Weight", 10,
                    "EN: How often this suffix comes compared with the other (a creature that gets a suffix picks one by weight). 0 = never. " +
                    "RU: Насколько часто выпадает этот суффикс по сравнению с другим (моб, получивший суффикс, выбирает один по весу). 0 — никогда.", true, 2, new AcceptableValueRange<int>(0, 100));
                s.InRaids = config.BindConfig(section, "InRaids", true,
                    "EN: When true, raid creatures can get this suffix too (with the chance of the raid's biome). " +
                    "RU: Если true, мобы рейдов тоже могут получить этот суффикс (с шансом биома рейда).", true, 3);
                // Parsed lazily by MaskOf; an empty string means every biome.
                s.Biomes = config.BindConfig(section, "Biomes", string.Empty,
                    "EN: Biomes where this suffix can appear, comma separated: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Empty = all. " +
                    "RU: Биомы, где может появиться этот суффикс, через запятую: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Пусто — все.",
                    true, 4);
                s.Exclude = config.BindConfig(section, "Exclude", s.DefaultExclude,
                    "EN: Creature prefabs that never get this suffix (raid creatures too), comma separated; a trailing * matches any ending. Also stops it on creatures already born with it. " +
                    "RU: Префабы мобов, которые никогда не получают этот суффикс (мобы рейдов тоже), через запятую; * в конце — любое окончание. Выключает его и у уже рождённых.", true, 5);
                // Only Enabled and Exclude trigger AffixState.RefreshAll. Weight, InRaids and
                // Biomes are read in Allowed and only affect later rolls.
                s.Enabled.SettingChanged += (_, __) => AffixState.RefreshAll();
                s.Exclude.SettingChanged += (_, __) => AffixState.RefreshAll();
            }

            // Series length counts the first hit: 3 means one normal attack plus two repeats,
            // because AttackStarted stores Hits - 1.
            _hits = config.BindConfig("Affixes.Suffix.Berserk", "Hits", 3,
                "EN: Hits in a series: after an attack the Berserker repeats it at once until it has struck this many times (the first included). " +
                "RU: Ударов в серии: после атаки берсерк сразу повторяет её, пока не ударит столько раз (вместе с первым).", true, 10, new AcceptableValueRange<int>(2, 6));
            _animSpeed = config.BindConfig("Affixes.Suffix.Berserk", "AnimSpeedPercent", 150,
                "EN: Speed of the repeated attacks' animation, percent: 150 = 1.5x as fast. The first attack of a series is as usual. " +
                "RU: Скорость анимации повторных ударов в процентах: 150 — в 1,5 раза быстрее. Первая атака серии — как обычно.", true, 11, new AcceptableValueRange<int>(100, 300));
            _extraDamage = config.BindConfig("Affixes.Suffix.Berserk", "ExtraHitDamagePercent", 60,
                "EN: Damage of each repeated hit, percent of the first one. " +
                "RU: Урон каждого повторного удара в процентах от первого.", true, 12, new AcceptableValueRange<int>(10, 100));
            _seriesCooldown = config.BindConfig("Affixes.Suffix.Berserk", "SeriesCooldown", 20f,
                "EN: Seconds from the start of a series until the next one can start; between them it attacks as a plain creature. " +
                "RU: Секунд от начала серии до следующей; между ними моб бьёт как обычный.", true, 13, new AcceptableValueRange<float>(3f, 120f));

            // Copy cooldown. TryRaise applies it only once a copy is actually spawned.
            _raiseCooldown = config.BindConfig("Affixes.Suffix.Necromancer", "Cooldown", 20f,
                "EN: Seconds between copies: while the Necromancer fights, it raises a copy of itself this often. " +
                "RU: Секунд между копиями: пока некромант в бою, он призывает свою копию так часто.", true, 10, new AcceptableValueRange<float>(5f, 120f));
            _starsLess = config.BindConfig("Affixes.Suffix.Necromancer", "StarsLess", 1,
                "EN: Copies have this many stars fewer than the Necromancer (never below 0: a 0-star one raises 0-star copies). " +
                "RU: У копий на столько звёзд меньше, чем у некроманта (не меньше 0: у моба без звёзд копии тоже без звёзд).", true, 11, new AcceptableValueRange<int>(0, 15));
            _maxAlive = config.BindConfig("Affixes.Suffix.Necromancer", "MaxAlive", 2,
                "EN: Most copies of one Necromancer alive at a time. " +
                "RU: Наибольшее число живых копий одного некроманта одновременно.", true, 12, new AcceptableValueRange<int>(1, 6));
            // The 64 m in the description matches ZoneRadius, which TryRaise uses to count copies.
            _zoneCap = config.BindConfig("Affixes.Suffix.Necromancer", "ZoneCap", 12,
                "EN: Most copies of all Necromancers within 64 m; past it no Necromancer there raises more. " +
                "RU: Наибольшее число копий всех некромантов в радиусе 64 м; сверх него некроманты там больше не призывают.", true, 13, new AcceptableValueRange<int>(1, 50));
            // Converted to milliseconds and written as the copy's expiry in TryRaise.
            _lifeSeconds = config.BindConfig("Affixes.Suffix.Necromancer", "LifeSeconds", 60f,
                "EN: Seconds a copy lives; then it vanishes (also when its Necromancer dies or is gone). Copies have no affix or suffix and give nothing: no loot, idols, gems, experience, skill or kill counted. " +
                "RU: Сколько секунд живёт копия; потом исчезает (и когда её некромант погиб или пропал). У копий нет аффиксов и суффиксов, и они ничего не дают: ни лута, ни идолов, ни самоцветов, ни опыта, ни навыков, ни счёта убийств.", true, 14, new AcceptableValueRange<float>(10f, 600f));
        }

        // Проверка суффиксов: спавн особого моба с заданным суффиксом перед игроком.
        internal static void RegisterCommands()
        {
            // Console command that spawns a test creature 8 m ahead of the local player, facing
            // back toward them, with a forced affix and suffix.
            new Terminal.ConsoleCommand("g3a3suffix", "[QUAVETO] g3a3suffix berserk|necro [prefab] [stars] [affix]: a special creature with this suffix 8 m ahead (default Greydwarf, 1 star, a random affix but Splitting)", args =>
            {
                var player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null) return "no player";
                string word = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : string.Empty;
                // Matches by prefix, so "berserk", "ber" and "necro" all work; any other word
                // gives None and the usage text.
                Suffix suffix = word.StartsWith("ber", StringComparison.Ordinal) ? Suffix.Berserk : word.StartsWith("nec", StringComparison.Ordinal) ? Suffix.Necromancer : Suffix.None;
                if (suffix == Suffix.None) return "usage: g3a3suffix berserk|necro [prefab] [stars] [affix]";
                string prefab = args.Length > 2 ? args[2].Trim() : "Greydwarf";
                var go = ZNetScene.instance.GetPrefab(prefab);
                if (go == null || go.GetComponent<Character>() == null) return "no creature prefab '" + prefab + "'";
                // Stars default to 1 and are clamped to 0..15. The level set below is stars + 1,
                // so 1 star is level 2.
                int stars = args.Length > 3 && int.TryParse(args[3], out var parsed) ? Mathf.Clamp(parsed, 0, 15) : 1;
                // Random.Range with int bounds excludes the maximum, so the random affix is one of
                // the values 1..6.
                var affix = args.Length > 4 ? Affixes.ByName(args[4]) : (Affix)UnityEngine.Random.Range(1, 7);
                if (affix == Affix.None || (affix == Affix.Splitting && suffix == Suffix.Necromancer)) return "pick an affix (a Necromancer is never Splitting)";
                var pos = player.transform.position + player.transform.forward * 8f + Vector3.up * 0.5f;
                var character = UnityEngine.Object.Instantiate(go, pos, Quaternion.LookRotation(-player.transform.forward)).GetComponent<Character>();
                var zdo = ZdoOf(character);
                if (zdo == null) return "the creature has no network object";
                Plugin.SetRolledLevel(character, stars + 1);
                Affixes.Force(character, affix);
                // Writes the suffix directly. Roll returns early on any non-zero value, so a later
                // roll for this ZDO leaves it alone.
                zdo.Set(SuffixHash, (int)suffix);
                var cfg = Of(suffix);
                // Repeats the main checks of Active so the message can say the creature will
                // behave as a plain special one.
                bool excluded = !Affixes.Eligible(character) || Excluded(cfg, prefab) || !cfg.Enabled.Value || !Affixes.Enabled;
                args.Context?.AddString("QUAVETO: " + prefab + " " + stars + "* " + affix + " " + cfg.En + " made" + (excluded ? " (but excluded or switched off here: it acts as a plain one)" : string.Empty));
                return true;
            }, true, false, false, false, false, false, null, false, false, false);
        }

        /// <summary>
        /// Linear search over All; returns null for Suffix.None or any value without settings.
        /// </summary>
        internal static Settings Of(Suffix suffix)
        {
            foreach (var s in All) if (s.Suffix == suffix) return s;
            return null;
        }

        /// <summary>
        /// Reads the raw ZDO value without any config checks.
        /// </summary>
        internal static Suffix SuffixOf(Character character)
        {
            var zdo = ZdoOf(character);
            int value = zdo != null ? zdo.GetInt(SuffixHash, 0) : 0;
            // Only 1 and 2 map to a suffix. Both 0 (not rolled) and -1 (no suffix) give None.
            return value > 0 && value <= 2 ? (Suffix)value : Suffix.None;
        }

        // Действующий суффикс: суффикс включён, у моба есть аффикс, он не босс, не вожак, не Костезов,
        // не копия Делящегося или некроманта и не в списке Exclude.
        internal static Suffix Active(Character character)
        {
            // Players, tamed creatures and a disabled affix system never have an active suffix,
            // whatever is stored.
            if (!Affixes.Enabled || character == null || character.IsPlayer() || character.IsTamed()) return Suffix.None;
            Suffix suffix = SuffixOf(character);
            var cfg = Of(suffix);
            // A stored suffix counts only while that suffix is enabled and the creature still has
            // an affix.
            if (cfg == null || !cfg.Enabled.Value || Affixes.AffixOf(character) == Affix.None) return Suffix.None;
            // Repeats the roll-time rule at runtime: a Splitting creature, by first or second
            // affix, is never a Necromancer.
            if (suffix == Suffix.Necromancer && (Affixes.AffixOf(character) == Affix.Splitting || Affixes.SecondOf(character) == Affix.Splitting)) return Suffix.None;
            // Exclude is checked here too, so editing the list switches the suffix off on
            // creatures already born with it.
            if (Plugin.IsBoss(character) || Chieftains.Is(character) || Bonecaller.Is(character) || Affixes.IsCopy(character) || IsNecroCopy(character) || Excluded(cfg, Plugin.GetPrefabName(character.gameObject))) return Suffix.None;
            return suffix;
        }

        // Копия некроманта: в её ZDO записан конец срока жизни.
        internal static bool IsNecroCopy(Character character) =>
            (ZdoOf(character)?.GetLong(NecroEndHash, 0L) ?? 0L) > 0L;

        // Список «Exclude» разбирается заново лишь при смене строки: имя префаба целиком
        // или начало имени перед * на конце.
        private static bool Excluded(Settings s, string prefab)
        {
            // Example: "Troll*, Lox" parses to two entries. "Troll*" matches any prefab starting
            // with "troll" in any case, and "Lox" matches only that exact name in any case. Empty
            // items such as the one between ",," are dropped.
            string raw = s.Exclude?.Value ?? string.Empty;
            if (raw != s.ExcludeRaw)
            {
                s.ExcludeRaw = raw;
                s.ExcludeList.Clear();
                foreach (var item in raw.Split(','))
                {
                    var name = item.Trim();
                    if (name.Length > 0) s.ExcludeList.Add(name);
                }
            }
            foreach (var entry in s.ExcludeList)
            {
                bool match = entry.EndsWith("*", StringComparison.Ordinal)
                    ? prefab.StartsWith(entry.Substring(0, entry.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(prefab, entry, StringComparison.OrdinalIgnoreCase);
                if (match) return true;
            }
            return false;
        }

        // Маска биомов списка, пустой результат = все (как у аффиксов).
        private static Heightmap.Biome MaskOf(Settings s)
        {
            // Tokens are parsed case-insensitively as Heightmap.Biome names; tokens that fail to
            // parse are skipped.
            string raw = s.Biomes?.Value ?? string.Empty;
            if (raw != s.BiomesRaw)
            {
                s.BiomesRaw = raw;
                Heightmap.Biome mask = 0;
                foreach (var token in raw.Split(','))
                    if (Enum.TryParse(token.Trim(), true, out Heightmap.Biome b)) mask |= b;
                // If nothing parsed, the mask falls back to all nine biomes, so a list of typos
                // behaves like an empty list.
                s.BiomeMask = mask == 0
                    ? Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
                        | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands
                        | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands
                    : mask;
            }
            return s.BiomeMask;
        }

        /// <summary>
        /// Decides whether one suffix may be rolled for a creature. Roll calls it twice per suffix,
        /// once to total the weights and once to pick, with the same arguments.
        /// </summary>
        private static bool Allowed(Settings s, Heightmap.Biome biome, bool raid, string prefab, Affix affix)
        {
            // A disabled suffix or a zero weight drops out of the roll completely.
            if (!s.Enabled.Value || s.Weight.Value <= 0) return false;
            if (raid && !s.InRaids.Value) return false;
            // Biome None skips the biome filter, so a creature without a known home biome can
            // still get any suffix.
            if (biome != Heightmap.Biome.None && (MaskOf(s) & biome) == 0) return false;
            // Rules out Necromancer for a Splitting affix at roll time; Active repeats the same
            // rule later.
            if (s.Suffix == Suffix.Necromancer && affix == Affix.Splitting) return false;
            return !Excluded(s, prefab);
        }

        // Бросок при спавне: шанс биома, затем суффикс по весу среди подходящих. Без суффикса
        // записывается -1, и бросок больше не повторяется.
        internal static void Roll(Character character, ZDO zdo, int affix, Heightmap.Biome home, bool raid)
        {
            // Any non-zero value, including -1, means the roll already happened, so every creature
            // rolls at most once.
            if (zdo == null || zdo.GetInt(SuffixHash, 0) != 0) return; // уже брошено
            int result = -1;
            // Only creatures with an affix roll. With SuffixChance 25, a Random.value below 0.25
            // passes, which is about a 25% chance.
            if (affix > 0 && UnityEngine.Random.value * 100f < BiomeSettings.SuffixChance(home))
            {
                string prefab = Plugin.GetPrefabName(character.gameObject);
                int total = 0;
                // Example: Berserk allowed with weight 10 and Necromancer excluded gives total 10,
                // so the roll always gives Berserk. A total of 0 leaves the result at -1.
                foreach (var s in All) total += Allowed(s, home, raid, prefab, (Affix)affix) ? s.Weight.Value : 0;
                if (total > 0)
                {
                    // Random.Range(0, total) gives 0..total-1. The loop subtracts each weight
                    // until the roll falls inside one of them.
                    int roll = UnityEngine.Random.Range(0, total);
                    foreach (var s in All)
                    {
                        int weight = Allowed(s, home, raid, prefab, (Affix)affix) ? s.Weight.Value : 0;
                        if (roll < weight) { result = (int)s.Suffix; break; }
                        roll -= weight;
                    }
                }
            }
            // Written even on a miss (-1), so the roll is never repeated for this ZDO.
            zdo.Set(SuffixHash, result);
        }

        // Принудительный аффикс: Делящийся некромантом не бывает, суффикс снимается.
        internal static void AffixForced(ZDO zdo, Affix affix)
        {
            // Forcing Splitting onto a stored Necromancer replaces its suffix with -1, the same as
            // a roll without a suffix.
            if (zdo != null && affix == Affix.Splitting && zdo.GetInt(SuffixHash, 0) == (int)Suffix.Necromancer)
                zdo.Set(SuffixHash, -1);
        }

        // Слово суффикса цветом после имени.
        internal static string Decorate(Character character, Suffix suffix, string name)
        {
            // Unknown suffixes leave the name unchanged.
            var s = Of(suffix);
            if (s == null) return name;
            var color = "#" + ColorUtility.ToHtmlStringRGB(s.Color);
            // Russian joins the word with a hyphen, "name-word"; English adds it after a space.
            if (Shared.IsRussian())
            {
                int index = Mathf.Clamp(Affixes.GenderOf(Plugin.GetPrefabName(character.gameObject)), 0, 3);
                return name + "-<color=" + color + ">" + s.Ru[index] + "</color>";
            }
            return name + " <color=" + color + ">" + s.En + "</color>";
        }

        // Повторяемые атаки: горизонтальные, вертикальные и по площади. Всё остальное (луки, заряжаемые,
        // зацикленные, расходуемые) обрывает серию.
        private static bool Repeatable(Attack attack) =>
            attack != null && !attack.m_loopingAttack && !attack.m_attach && !attack.m_attackKillsSelf
            && !attack.m_consumeItem && !attack.m_toggleFlying && !attack.m_requiresReload
            && !attack.m_bowDraw
            && (attack.m_attackType == Attack.AttackType.Horizontal
                || attack.m_attackType == Attack.AttackType.Vertical
                || attack.m_attackType == Attack.AttackType.Area);

        /// <summary>
        /// Runs on the owner after each successful StartAttack of a Berserker. It either applies a
        /// repeat hit, ends the series, or starts a new series once the cooldown has passed.
        /// </summary>
        private static void AttackStarted(AffixState state, Humanoid humanoid, bool secondary)
        {
            // The attack object is read back after StartAttack, so the damage change below applies
            // to the attack that just started.
            var attack = CurrentAttackRef != null ? CurrentAttackRef(humanoid) : null;
            if (!Repeatable(attack))
            {
                // Неповторяемая атака обрывает серию.
                if (state.SeriesActive) EndSeries(state);
                return;
            }
            // Repeat attacks come from TickSeries calling StartAttack, which passes through here
            // again. With Hits 3 the count goes 2, then 1, then 0.
            if (state.SeriesActive && state.SeriesLeft > 0)
            {
                // Повторный удар: ослабленный и разогнанный.
                attack.m_damageMultiplier *= Mathf.Clamp(_extraDamage?.Value ?? 60, 10, 100) / 100f;
                state.SeriesLeft--;
                // Gives the next repeat a 0.15 s wait and moves the 4 s deadline forward, so a
                // stalled series ends on its own in TickSeries.
                state.SeriesWait = Time.time + 0.15f;
                state.SeriesDeadline = Time.time + 4f;
                // The Haste entry is what the animation patches read; it stays until EndSeries
                // removes it.
                Haste[humanoid] = Mathf.Clamp(_animSpeed?.Value ?? 150, 100, 300) / 100f;
                return;
            }
            // An active series with no hits left is closed before a new one may start.
            if (state.SeriesActive) EndSeries(state);
            // The cooldown runs from the start of the previous series: a series started at t=100
            // with cooldown 20 allows the next at t=120.
            if (Time.time < state.NextSeries) return;
            state.NextSeries = Time.time + Mathf.Clamp(_seriesCooldown?.Value ?? 20f, 3f, 120f);
            state.SeriesActive = true;
            // Hits is clamped to 2..6, so one to five repeats follow the first attack.
            state.SeriesLeft = Mathf.Clamp(_hits?.Value ?? 3, 2, 6) - 1;
            // Repeats reuse the same primary or secondary attack choice as the first hit.
            state.SeriesSecondary = secondary;
            state.SeriesWait = Time.time + 0.15f;
            state.SeriesDeadline = Time.time + 4f;
        }

        /// <summary>
        /// Clears the series state and the Haste entry, so the animation patches stop speeding this
        /// character up.
        /// </summary>
        internal static void EndSeries(AffixState state)
        {
            state.SeriesActive = false;
            state.SeriesLeft = 0;
            if (state.Character != null) Haste.Remove(state.Character);
        }

        // Продолжение серии: после окончания анимации — следующий удар по своей цели,
        // если цель всё ещё рядом. Серия прерывается при оглушении, приручении, смерти, уходе цели.
        internal static void TickSeries(AffixState state, ZNetView view)
        {
            // Ends the series when this peer no longer owns the creature, or when it is dead,
            // tamed, staggering, past its deadline or no longer a Berserker.
            var character = state.Character;
            if (!(character is Humanoid humanoid) || view == null || !view.IsValid() || !view.IsOwner()
                || character.IsDead() || character.IsTamed() || character.IsStaggering() || Time.time > state.SeriesDeadline
                || state.Suffix != Suffix.Berserk)
            {
                EndSeries(state);
                return;
            }
            // Waits for the 0.15 s gap and for the current attack animation to finish before
            // starting the next hit.
            if (Time.time < state.SeriesWait || humanoid.InAttack()) return;
            if (state.SeriesLeft <= 0) { EndSeries(state); return; }
            var ai = character.GetBaseAI() as MonsterAI;
            var target = ai != null ? ai.GetTargetCreature() : null;
            var weapon = humanoid.GetCurrentWeapon();
            if (target == null || target.IsDead() || weapon == null) { EndSeries(state); return; }
            var toTarget = target.transform.position - character.transform.position;
            // Example: weapon AI range 2 and target radius 0.5 give a reach of 3.5 m. A range
            // under 1 counts as 1.
            float range = Mathf.Max(1f, weapon.m_shared.m_aiAttackRange) + target.GetRadius() + 1f;
            if (toTarget.magnitude > range) { EndSeries(state); return; }
            toTarget.y = 0f;
            // Turns the creature flat toward the target so the repeat hit lands in the right
            // direction.
            if (toTarget.sqrMagnitude > 0.01f) character.SetLookDir(toTarget.normalized, 0f);
            // StartAttack can fail while the weapon is on cooldown. The retry comes 0.05 s later
            // and is still bounded by the deadline.
            if (!humanoid.StartAttack(target, state.SeriesSecondary))
                state.SeriesWait = Time.time + 0.05f; // кулдаун оружия: попробовать ещё раз скоро
        }

        // Призыв копии: не чаще Cooldown секунд и только при живой цели; не сверх MaxAlive своих копий
        // и ZoneCap копий всех некромантов в радиусе ZoneRadius.
        internal static void TryRaise(AffixState state)
        {
            // NextRaise is first pushed 1 s ahead, so failed checks retry at most once per second.
            // The full Cooldown is applied only when a copy is really spawned.
            if (Time.time < state.NextRaise) return;
            state.NextRaise = Time.time + 1f;
            var character = state.Character;
            var ai = character.GetBaseAI() as MonsterAI;
            var target = ai != null ? ai.GetTargetCreature() : null;
            // Copies are raised only while the AI has a living target.
            if (target == null || target.IsDead() || ZNetScene.instance == null || ZNet.instance == null) return;
            var zdo = ZdoOf(character);
            if (zdo == null) return;
            ZDOID summoner = zdo.m_uid;
            var position = character.transform.position;
            int mine = 0, zone = 0;
            float radiusSq = ZoneRadius * ZoneRadius;
            // One pass counts this Necromancer's live copies by summoner ZDOID, and the copies of
            // any summoner within 64 m of it.
            foreach (var copy in NecroCopy.Live)
            {
                if (copy == null || copy.Character == null || copy.Character.IsDead()) continue;
                if (copy.Summoner == summoner) mine++;
                if ((copy.transform.position - position).sqrMagnitude <= radiusSq) zone++;
            }
            // Example: with MaxAlive 2, a Necromancer that already has two live copies raises none
            // until one of them is gone.
            if (mine >= Mathf.Clamp(_maxAlive?.Value ?? 2, 1, 6) || zone >= Mathf.Clamp(_zoneCap?.Value ?? 12, 1, 50)) return;
            // The copy is a new instance of the Necromancer's own prefab, found by name.
            var prefab = ZNetScene.instance.GetPrefab(Plugin.GetPrefabName(character.gameObject));
            if (prefab == null) return;
            state.NextRaise = Time.time + Mathf.Clamp(_raiseCooldown?.Value ?? 20f, 5f, 120f);
            var random = UnityEngine.Random.insideUnitCircle;
            // Spawn point on a ring 1.5 to 3 m around the Necromancer. A near-zero random vector
            // falls back to +x so normalizing is defined.
            var offset = (random.sqrMagnitude > 0.01f ? random.normalized : Vector2.right) * UnityEngine.Random.Range(1.5f, 3f);
            var spawnPosition = position + new Vector3(offset.x, 0.5f, offset.y);
            AbilityFx.Play(spawnPosition, Quaternion.identity, "fx_summon_skeleton_spawn");
            // Faces the copy back toward the Necromancer.
            var copyObject = UnityEngine.Object.Instantiate(prefab, spawnPosition, Quaternion.LookRotation(new Vector3(-offset.x, 0f, -offset.y)));
            var copyCharacter = copyObject.GetComponent<Character>();
            var view = copyObject.GetComponent<ZNetView>();
            if (copyCharacter == null || view == null || !view.IsValid()) return;
            var copyZdo = view.GetZDO();
            // -1 in the affix and suffix keys marks both as already rolled-empty, so the copy
            // starts without either.
            copyZdo.Set("quaveto_affix", -1); // копия голой породы: аффиксы и суффиксы не наследуются
            copyZdo.Set(SuffixHash, -1);
            copyZdo.Set(ZdoNecroOf, summoner);
            // Example: LifeSeconds 60 stores NowMs + 60000; this positive value is what
            // IsNecroCopy checks.
            copyZdo.Set(NecroEndHash, Chieftains.NowMs + (long)(Mathf.Clamp(_lifeSeconds?.Value ?? 60f, 10f, 600f) * 1000f));
            // Копия наследует родной биом и уровень рейда призывателя.
            var home = BiomeSettings.HomeBiome(character);
            if (home != Heightmap.Biome.None) copyZdo.Set("quaveto_biome", (int)home);
            // The raid tier is copied only when the Necromancer has one.
            int tier = zdo.GetInt("quaveto_raidTier", 0);
            if (tier > 0) copyZdo.Set("quaveto_raidTier", tier);
            // Example: if StarTiers.Stars returns 2 and StarsLess is 1, the copy has 1 star and
            // gets level 2; the result never goes below 0 stars.
            int stars = Mathf.Max(0, StarTiers.Stars(character.GetLevel()) - Mathf.Max(0, _starsLess?.Value ?? 1));
            Plugin.SetRolledLevel(copyCharacter, stars + 1);
            copyCharacter.GetBaseAI()?.Alert();
        }

        // Смерть Некроманта: все его копии исчезают.
        internal static void SummonerDied(Character summoner)
        {
            // Makes every live copy whose stored summoner matches this creature's ZDOID vanish.
            var zdo = ZdoOf(summoner);
            if (zdo == null || NecroCopy.Live.Count == 0) return;
            ZDOID uid = zdo.m_uid;
            // Iterates over a copy of NecroCopy.Live, so the loop is unaffected if Vanish changes
            // that collection.
            foreach (var copy in NecroCopy.Live.ToArray())
                if (copy != null && copy.Summoner == uid) copy.Vanish();
        }

        // Исчезновение копии: только у владельца, с эффектом и без смерти.
        internal static void Dismiss(Character character)
        {
            // Only the owner destroys the object. ZNetScene.Destroy removes it without going
            // through death, so no death effects or drops follow.
            var view = ViewRef(character);
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null) return;
            AbilityFx.Play(character.GetCenterPoint(), Quaternion.identity, "vfx_spawn");
            ZNetScene.instance.Destroy(character.gameObject);
        }

        // Из эффектов смерти убираются префабы, из которых что-то выпадает (камни, разрушаемое, дроп).
        internal static void StripBody(Character character)
        {
            // Death effects are filtered in place on the character: entries whose prefab holds a
            // MineRock5, MineRock, Destructible or DropOnDestroyed are removed, and entries with a
            // null prefab are kept.
            var effects = character.m_deathEffects;
            if (effects?.m_effectPrefabs == null) return;
            var kept = new List<EffectList.EffectData>();
            foreach (var data in effects.m_effectPrefabs)
            {
                var prefab = data?.m_prefab;
                if (prefab == null || (prefab.GetComponentInChildren<MineRock5>(true) == null
                    && prefab.GetComponentInChildren<MineRock>(true) == null
                    && prefab.GetComponentInChildren<Destructible>(true) == null
                    && prefab.GetComponentInChildren<DropOnDestroyed>(true) == null)) kept.Add(data);
            }
            // A new array is assigned only when something was removed.
            if (kept.Count != effects.m_effectPrefabs.Length) effects.m_effectPrefabs = kept.ToArray();
        }

        // Копия после появления (и на клиентах) получает компонент NecroCopy по сроку жизни в ZDO.
        [HarmonyPatch]
        private static class CopyStartPatch
        {
            /// <summary>
            /// Both Start methods are patched. The GetComponent check below keeps a Humanoid from
            /// getting NecroCopy twice when both postfixes run.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "Start");
                yield return AccessTools.Method(typeof(Humanoid), "Start");
            }
            private static void Postfix(Character __instance)
            {
                // Relies only on the synced ZDO expiry, so the component is added on every machine
                // where the copy starts.
                if (__instance != null && !__instance.IsPlayer() && __instance.GetComponent<NecroCopy>() == null
                    && IsNecroCopy(__instance)) __instance.gameObject.AddComponent<NecroCopy>();
            }
        }

        // Смерть копии: последний удар и отметки атаковавших игроков стираются — убийство никому не засчитывается.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CopyDeathPatch
        {
            /// <summary>
            /// Runs before other OnDeath prefixes, clearing the last hit and each player's attacker
            /// flag so nothing later sees who killed the copy.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer() || NecroCopy.Live.Count == 0) return;
                if (__instance.GetComponent<NecroCopy>() == null) return;
                if (LastHitRef != null) LastHitRef(__instance) = null;
                var zdo = ZdoOf(__instance);
                if (zdo != null && zdo.IsOwner() && ZNet.instance != null)
                    foreach (var peer in ZNet.instance.GetPlayerList())
                    {
                        // Only the ZDO owner clears the flags. The key is ZDOVars.s_attackers
                        // followed by each peer's name, and only flags that are set get rewritten.
                        string key = ZDOVars.s_attackers.ToString() + peer.m_name;
                        if (zdo.GetBool(key, false)) zdo.Set(key, false);
                    }
            }
        }

        // Кадр, в котором игрок бьёт копию.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CopyHitPatch
        {
            /// <summary>
            /// Records the frame in which the local player damages a copy.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (NecroCopy.Live.Count > 0 && hit != null && Player.m_localPlayer != null && __instance != null
                    && __instance.GetComponent<NecroCopy>() != null && hit.GetAttacker() == Player.m_localPlayer)
                    _copyHitFrame = Time.frameCount;
            }
        }

        // Кадр, в котором копия бьёт игрока.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CopyBlockPatch
        {
            /// <summary>
            /// Records the frame in which a hit from a copy reaches the local player.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (NecroCopy.Live.Count > 0 && hit != null && __instance != null && __instance == Player.m_localPlayer && hit.HaveAttacker())
                {
                    var attacker = hit.GetAttacker();
                    if (attacker != null && attacker.GetComponent<NecroCopy>() != null) _copyHitFrame = Time.frameCount;
                }
            }
        }

        // В кадре боя с копией игрок не поднимает боевых навыков; бег, плавание, прыжок и скрытность растут как обычно.
        [HarmonyPatch(typeof(Player), "RaiseSkill")]
        private static class CopySkillPatch
        {
            /// <summary>
            /// Returning false skips RaiseSkill, but only during the recorded frame and only for
            /// the local player.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player __instance, Skills.SkillType skill)
            {
                if (_copyHitFrame != Time.frameCount || __instance != Player.m_localPlayer) return true;
                // Movement and stealth skills still rise in that frame; any other skill is
                // blocked.
                return skill == Skills.SkillType.Run || skill == Skills.SkillType.Swim
                    || skill == Skills.SkillType.Jump || skill == Skills.SkillType.Sneak;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class StartAttackPatch
        {
            /// <summary>
            /// Only successful attacks of a non-player Berserker on its owner peer reach
            /// AttackStarted.
            /// </summary>
            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                if (!__result || __instance == null || __instance.IsPlayer() || !Affixes.Enabled) return;
                var state = __instance.GetComponent<AffixState>();
                if (state == null || state.Suffix != Suffix.Berserk) return;
                var view = ViewRef(__instance);
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                AttackStarted(state, __instance, secondaryAttack);
            }
        }

        // Пока идёт повторный удар, скорость аниматора поднимается до ускорения серии,
        // если она сейчас обычная (1).
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class HastePatch
        {
            /// <summary>
            /// Sets the animator speed to the series value only during an attack and only while the
            /// speed is exactly 1, so other speed changes are left as they are.
            /// </summary>
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (Haste.Count == 0 || AnimCharacterRef == null || AnimAnimatorRef == null) return;
                var character = AnimCharacterRef(__instance);
                if (character == null || !Haste.TryGetValue(character, out float speed) || !character.InAttack()) return;
                var animator = AnimAnimatorRef(__instance);
                if (animator != null && Mathf.Abs(animator.speed - 1f) < 0.001f) animator.speed = speed;
            }
        }

        // Событие анимации «Speed» тоже умножается на ускорение серии.
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class HasteEventPatch
        {
            /// <summary>
            /// Multiplies the scale passed to the Speed animation event: a 1.5 speed turns 0.8 into
            /// 1.2.
            /// </summary>
            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                if (Haste.Count == 0 || AnimCharacterRef == null) return;
                var character = AnimCharacterRef(__instance);
                if (character != null && Haste.TryGetValue(character, out float speed)) speedScale *= speed;
            }
        }
    }
}
