/*
 * Binds a "Balance" config section and registers the g3a3balance console command, which builds a
 * plain-text balance report and writes it to QUAVETO_balance.txt in the BepInEx config folder. The
 * report starts from prefab values the game supplies: creature health, the strongest hit among a
 * creature's items, and the stats of reference gear for each tier. It multiplies these by the
 * mod's star, biome, preset, multiplayer, boss and chieftain factors. It then prints hits to kill
 * and hits survived for each gear tier and level. Bind must run before the entries hold real
 * values; until then the accessors and Build fall back to built-in defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    internal static class BalanceReport
    {
        /// <summary>
        /// Section name shared by every entry bound below.
        /// </summary>
        private const string Section = "Balance";

        /// <summary>
        /// The reference preset and the follow switch are read outside the report through
        /// ReferencePreset and PresetsFollow; the other fields are read only when the report is
        /// built.
        /// </summary>
        private static ConfigEntry<DifficultyPreset> _reference;
        private static ConfigEntry<bool> _follow;
        /// <summary>
        /// Free-text lists, parsed each time the report is built, so a bad edit only changes the
        /// next report and never fails at bind time.
        /// </summary>
        private static ConfigEntry<string> _levels, _gateLevels, _health, _creatures, _bosses;
        private static ConfigEntry<int> _players;

        internal static void Bind(ConfigFile config)
        {
            _reference = ConfigCategories.BindConfig(config, Section, "ReferencePreset", DifficultyPreset.Easy,
                "EN: The preset the mod's numbers are tuned on; with PresetsFollowReference every other preset takes its numbers and keeps only its star range. How the numbers combine: creature health = the game's x (1 + HealthPerStar x stars) [Difficulty.<Preset>] x HealthPercent [Biomes.<biome>] x CreatureHealthPercent [Difficulty.<Preset>] x the players online [Multiplayer] x an affix; damage the same with DamagePerStar, DamagePercent and CreatureDamagePercent. Bosses: [Bosses] HealthPerStar and BossStars of the preset x [Bosses.<boss>] x BossHealthPercent of the preset (no biome). Chieftains: the creature of their biome with the preset's top stars x [Chieftains.<biome>] x ChieftainHealthPercent of the preset. Gear ([Balance.Gear], GearDamage = Mod): the game's base x the tier percent x (1 + percent a level x (level - 1)). Console g3a3balance writes all of it as tables to BepInEx/config/QUAVETO_balance.txt for the chosen preset. " +
                "RU: Пресет, на котором подобраны числа мода; при PresetsFollowReference остальные пресеты берут его числа и оставляют себе только диапазон звёзд. Как складываются числа: здоровье моба = игровое x (1 + HealthPerStar x звёзды) [Difficulty.<Пресет>] x HealthPercent [Biomes.<биом>] x CreatureHealthPercent [Difficulty.<Пресет>] x игроки онлайн [Multiplayer] x аффикс; урон так же с DamagePerStar, DamagePercent и CreatureDamagePercent. Боссы: [Bosses] HealthPerStar и BossStars пресета x [Bosses.<босс>] x BossHealthPercent пресета (без биома). Вожаки: моб своего биома с высшими звёздами пресета x [Chieftains.<биом>] x ChieftainHealthPercent пресета. Снаряжение ([Balance.Gear], GearDamage = Mod): игровая база x процент тира x (1 + процент за уровень x (уровень - 1)). Консоль g3a3balance пишет всё это таблицами в BepInEx/config/QUAVETO_balance.txt для выбранного пресета.", false, 1);
            _follow = ConfigCategories.BindConfig(config, Section, "PresetsFollowReference", true,
                "EN: When true, every preset takes its numbers from ReferencePreset (Easy) and keeps only its own star range (MinStars, MaxStars) and its own percents (CreatureHealthPercent ...): health, damage and loot per star; the day and night odds of the stars stretched over its range (Easy's 70, 10, 10, 5, 5 over 5 stars become the same curve over 4 or 6); boss stars and raid stars at the same place from the top as on Easy (Easy: bosses at its top star, raiders its top three). So tuning Easy tunes every preset, and a harder preset is harder only by its stars. The other presets' own keys of those numbers are kept but not used while this is on. False = every preset by its own section. The server value wins. " +
                "RU: Если true, каждый пресет берёт числа у ReferencePreset (Лёгкого) и оставляет себе только диапазон звёзд (MinStars, MaxStars) и свои проценты (CreatureHealthPercent ...): здоровье, урон и лут за звезду; шансы звёзд днём и ночью, растянутые на свой диапазон (70, 10, 10, 5, 5 Лёгкого на 5 звёзд становятся той же кривой на 4 или 6); звёзды боссов и рейдов на том же месте от верха, что на Лёгком (Лёгкий: боссы — на верхней звезде, рейды — три верхние). Так настройка Лёгкого настраивает все пресеты, а пресет тяжелее только своими звёздами. Свои ключи этих чисел у других пресетов остаются, но не используются, пока это включено. False — каждый пресет по своей секции. Решает сервер.", true, 2);
            // Editing either the follow switch or the reference preset changes how every preset
            // derives its numbers, so both raise StarTiers' change notification for whatever
            // listens to it.
            _follow.SettingChanged += (_, __) => StarTiers.RaiseChanged();
            _reference.SettingChanged += (_, __) => StarTiers.RaiseChanged();
            _levels = ConfigCategories.BindConfig(config, Section, "ReportLevels", "1, 6, 10, 20",
                "EN: g3a3balance: the gear levels the tables show, comma separated. RU: g3a3balance: уровни снаряжения в таблицах, через запятую.", false, 2);
            _gateLevels = ConfigCategories.BindConfig(config, Section, "ReportGateLevels", "6, 20, 2",
                "EN: g3a3balance, biome gates: the level of the old tier underleveled, of the old tier at its top, and of the new tier, comma separated (6, 20, 2: the Black Forest at 6 and at 20 against the Swamp's level 2, all in the Swamp). RU: g3a3balance, ворота биомов: уровень недокачанного старого тира, старого тира на вершине и нового тира, через запятую (6, 20, 2: Чёрный лес на 6 и на 20 против Болота на 2, всё в Болоте).", false, 3);
            _health = ConfigCategories.BindConfig(config, Section, "ReportHealthByTier", "115, 150, 230, 240, 250, 270, 325, 350",
                "EN: g3a3balance: the player's max health in each tier (25 base + the three best foods of that biome), comma-separated from tier 0 to tier 7; hits survived are counted against it. RU: g3a3balance: макс. здоровье игрока в каждом тире (25 база + три лучшие еды этого биома), через запятую с тира 0 до тира 7; по нему считается, сколько ударов игрок выдерживает.", false, 4);
            _creatures = ConfigCategories.BindConfig(config, Section, "ReportCreatures",
                "BlackForest:Greydwarf|Troll, Swamp:Draugr|Abomination, Mountain:Wolf|StoneGolem, Plains:Goblin|Lox, Mistlands:Seeker|SeekerBrute, Ashlands:Charred_Melee|Morgen, DeepNorth:GoblinDeepNorth|TrollFrost",
                "EN: g3a3balance: the creatures of each biome the gates are measured on, biome:prefab|prefab, comma separated (the biome keys of the [Biomes.<biome>] sections). RU: g3a3balance: мобы каждого биома, по которым меряются ворота, биом:префаб|префаб, через запятую (ключи биомов как в секциях [Biomes.<биом>]).", false, 5);
            _bosses = ConfigCategories.BindConfig(config, Section, "ReportBosses",
                "Eikthyr:0, gd_king:1, Bonemass:2, Dragon:3, GoblinKing:4, SeekerQueen:5, Fader:6, FrozenKing:7",
                "EN: g3a3balance: the bosses and the tier of the gear each is fought with, prefab:tier, comma separated. RU: g3a3balance: боссы и тир снаряжения, которым с каждым дерутся, префаб:тир, через запятую.", false, 6);
            // The 1..64 range matches the clamp applied again in Build.
            _players = ConfigCategories.BindConfig(config, Section, "ReportPlayers", 1,
                "EN: g3a3balance: players online the tables count with ([Multiplayer]). RU: g3a3balance: сколько игроков онлайн учитывают таблицы ([Multiplayer]).", false, 7, new AcceptableValueRange<int>(1, 64));
        }

        /// <summary>
        /// Before Bind runs, the reference preset defaults to Easy.
        /// </summary>
        internal static DifficultyPreset ReferencePreset => _reference?.Value ?? DifficultyPreset.Easy;
        /// <summary>
        /// Following is treated as on when the entry is not bound yet.
        /// </summary>
        internal static bool PresetsFollow => _follow == null || _follow.Value;

        internal static void RegisterCommand()
        {
            // Registered with isCheat false, so the report can be written without enabling cheats.
            new Terminal.ConsoleCommand("g3a3balance",
                "[QUAVETO] g3a3balance: writes the balance report (gear by tier and level, biome gates, bosses, chieftains) for the chosen preset to BepInEx/config/QUAVETO_balance.txt",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Prefabs come from ZNetScene and the gear lookups need ObjectDB, so the
                    // command refuses to run until a world is loaded.
                    if (ObjectDB.instance == null || ZNetScene.instance == null)
                    {
                        return "start a world first";
                    }
                    string path = Path.Combine(Paths.ConfigPath, "QUAVETO_balance.txt");
                    string text;
                    // Building and writing are kept apart. A failure while building logs the whole
                    // exception, while the console shows only its message.
                    try { text = Build(); }
                    catch (Exception error)
                    {
                        Shared.Log.LogWarning("QUAVETO: the balance report failed: " + error);
                        return "the report failed: " + error.Message;
                    }
                    // UTF-8 without a byte-order mark; the report mixes Russian and English text.
                    try { File.WriteAllText(path, text, new UTF8Encoding(false)); }
                    catch (Exception error) { return "could not write " + path + ": " + error.Message; }
                    args.Context?.AddString("QUAVETO: balance report written to " + path);
                    Shared.Log.LogInfo("QUAVETO: balance report written to " + path);
                    // A returned string is the error reply, and true means success after the path
                    // has been echoed to the console and the log.
                    return true;
                }, isCheat: false);
        }

        // ----- numbers -----

        private static int[] Ints(string text, int[] fallback)
        {
            // Keeps only positive integers: zero, negative and unparsable pieces are dropped. If
            // nothing survives, the fallback array is returned, so callers never receive an empty
            // array. Example: "6, x, -2, 20" gives [6, 20].
            var list = new System.Collections.Generic.List<int>();
            foreach (string piece in (text ?? string.Empty).Split(','))
            {
                if (int.TryParse(piece.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0) { list.Add(value); }
            }
            return list.Count > 0 ? list.ToArray() : fallback;
        }
        /// <summary>
        /// The tier is clamped into the list, so a short list repeats its last value. Example: with
        /// "100, 200", tier 5 reads 200.
        /// </summary>
        private static float PlayerHealth(int tier) { int[] list = Ints(_health?.Value, new[] { 115, 150, 230, 240, 250, 270, 325, 350 }); return list[Mathf.Clamp(tier, 0, list.Length - 1)]; }
        /// <summary>
        /// Sums seven damage types; m_damage and m_spirit are left out here, unlike in
        /// StrongestHit.
        /// </summary>
        private static float Living(HitData.DamageTypes d) => d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison;
        /// <summary>
        /// Base damage plus per-level damage times (level - 1), so level 1 is the bare base.
        /// Example: base 35 and 6 per level at L10 gives 35 + 6 x 9 = 89. A reference without
        /// shared data counts as 0.
        /// </summary>
        private static float Weapon(int tier, int level) => ArmorLevels.SharedOf(ArmorLevels.References(0)[tier]) is { } s ? Living(s.m_damages) + Living(s.m_damagesPerLevel) * Mathf.Max(0, level - 1) : 0f;
        /// <summary>
        /// Armor of one reference piece times 3, standing for a three-piece set, with per-level
        /// armor added the same way as weapon damage.
        /// </summary>
        private static float Armor(int tier, int level) => ArmorLevels.SharedOf(ArmorLevels.References(1)[tier]) is { } s ? 3f * (s.m_armor + s.m_armorPerLevel * Mathf.Max(0, level - 1)) : 0f;
        /// <summary>
        /// Block power of the tier's reference shield at the given level, with the same (level - 1)
        /// growth.
        /// </summary>
        private static float Shield(int tier, int level) => ArmorLevels.SharedOf(ArmorLevels.References(2)[tier]) is { } s ? s.m_blockPower + s.m_blockPowerPerLevel * Mathf.Max(0, level - 1) : 0f;

        /// <summary>
        /// Returns null for an empty name, a missing scene, an unknown prefab, or a prefab without
        /// a Humanoid; callers print a "missing" line or skip.
        /// </summary>
        private static Humanoid CreaturePrefab(string prefab)
        {
            GameObject go = !string.IsNullOrEmpty(prefab) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab.Trim()) : null;
            return go != null ? go.GetComponent<Humanoid>() : null;
        }
        /// <summary>
        /// Takes the largest single-item damage total across default items, random weapons and
        /// every item of every random set. It includes m_damage and m_spirit, and gives 0 when the
        /// creature carries no damaging item.
        /// </summary>
        private static float StrongestHit(Humanoid creature)
        {
            float best = 0f;
            void Take(GameObject item)
            {
                ItemDrop.ItemData data = item != null && item.GetComponent<ItemDrop>() is ItemDrop d ? d.m_itemData : null;
                if (data?.m_shared is { } s) { HitData.DamageTypes x = s.m_damages; best = Mathf.Max(best, x.m_damage + x.m_blunt + x.m_slash + x.m_pierce + x.m_fire + x.m_frost + x.m_lightning + x.m_poison + x.m_spirit); }
            }
            if (creature.m_defaultItems != null) { foreach (GameObject i in creature.m_defaultItems) { Take(i); } }
            if (creature.m_randomWeapon != null) { foreach (GameObject i in creature.m_randomWeapon) { Take(i); } }
            if (creature.m_randomSets != null)
            {
                foreach (Humanoid.ItemSet set in creature.m_randomSets) { if (set?.m_items != null) { foreach (GameObject i in set.m_items) { Take(i); } } }
            }
            return best;
        }

        // ----- formatting -----

        private static string N(float value) => Mathf.Abs(value) >= 100f ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture);
        /// <summary>
        /// Shows "-" when the weapon deals almost nothing, which avoids dividing by zero.
        /// </summary>
        private static string Hits(float health, float perHit) => perHit > 0.01f ? N(health / perHit) : "-";
        /// <summary>
        /// The hit is reduced by armor through Shared.ApplyArmor first. If almost nothing remains,
        /// the player survives without limit and "∞" is shown.
        /// </summary>
        private static string Survived(float health, float hit, float armor)
        { float applied = Shared.ApplyArmor(hit, armor); return applied > 0.01f ? N(health / applied) : "∞"; }

        /// <summary>
        /// Array position is the tier number 0..7; TierOf maps biome keys to tiers through this
        /// order.
        /// </summary>
        private static readonly Heightmap.Biome[] TierBiomes = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        /// <summary>
        /// Row labels for the tiers, in the same order as TierBiomes.
        /// </summary>
        private static readonly string[] TierNames = { "Луга", "Ч.лес", "Болото", "Горы", "Равнины", "Туман", "Пепел", "Г.Север" };

        private static string Build()
        {
            StringBuilder builder = new();
            // Clamped again so a value outside 1..64, or a missing entry, still gives a usable
            // player count.
            int players = Mathf.Clamp(_players?.Value ?? 1, 1, 64);
            int[] levels = Ints(_levels?.Value, new[] { 1, 6, 10, 20 });
            int[] gates = Ints(_gateLevels?.Value, new[] { 6, 20, 2 });
            // Missing second or third gate values default to 20 and 2. The first always exists
            // because Ints never returns an empty array. Example: "8" gives 8, 20, 2.
            int under = gates[0], maxOld = gates.Length > 1 ? gates[1] : 20, mid = gates.Length > 2 ? gates[2] : 2;
            int minStars = StarTiers.PresetMinStars(), maxStars = StarTiers.PresetMaxStars();

            // Stamped with the local time of the run.
            builder.AppendLine("QUAVETO 2.0.70 — отчёт баланса / balance report, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            builder.AppendLine("Пресет " + StarTiers.PresetName + " (числа подобраны на " + ReferencePreset + (PresetsFollow ? ", остальные пресеты берут его числа; сила пресета " + N(StarTiers.StrengthPercent) + "%" : string.Empty)
                + "), звёзды мобов " + minStars + "-" + maxStars + ", звёзды боссов " + StarTiers.BossStars() + ", игроков онлайн " + players + ", снаряжение " + (GearScheme.Vanilla ? "Vanilla" : "Mod")
                + (GearScheme.Vanilla ? string.Empty : ", кривая " + (!ArmorLevels.AutoCurveOn ? "Manual" : "Auto (" + N(ArmorLevels.LevelPercent) + "% за уровень, L" + ArmorLevels.ChainLevel + " = L2 следующего тира)")));
            builder.AppendLine("Удары — без навыка оружия, сопротивлений и блока: для сравнения тиров между собой. Броня — комплект из трёх вещей как эталон тира.");
            builder.AppendLine();

            // gear by tier and level
            builder.AppendLine("== СНАРЯЖЕНИЕ ПО ТИРАМ ==");
            // Tier percents exist only for the Mod gear scheme, so this line is left out under
            // Vanilla.
            if (!GearScheme.Vanilla) { builder.AppendLine("Проценты тиров: оружие " + JoinPercents(ArmorLevels.CurrentPercents(0)) + "; броня " + JoinPercents(ArmorLevels.CurrentPercents(1)) + "; щиты " + JoinPercents(ArmorLevels.CurrentPercents(2))); }
            var header = new StringBuilder("тир       оружие");
            foreach (int level in levels) { header.Append(" L" + level); }
            header.Append(" | броня"); foreach (int level in levels) { header.Append(" L" + level); }
            header.Append(" | щит L1/L20 | T = L2 следующего: оружие / броня");
            builder.AppendLine(header.ToString());
            // Eight fixed tiers; References(0..2) are indexed by tier, so each must hold at least
            // eight entries.
            for (int tier = 0; tier < 8; tier++)
            {
                var line = new StringBuilder(TierNames[tier].PadRight(9));
                foreach (int level in levels) { line.Append(" " + N(Weapon(tier, level))); }
                line.Append(" |"); foreach (int level in levels) { line.Append(" " + N(Armor(tier, level))); }
                line.Append(" | " + N(Shield(tier, 1)) + "/" + N(Shield(tier, 20)));
                // The top tier has no next tier to compare with.
                if (tier < 7)
                {
                    // Finds the level at which this tier's weapon and armor first reach the next
                    // tier's level-2 value, through MatchLevel.
                    line.Append(" | L" + MatchLevel(l => Weapon(tier, l), Weapon(tier + 1, 2))
                        + " / L" + MatchLevel(l => Armor(tier, l), Armor(tier + 1, 2)));
                }
                builder.AppendLine(line.ToString());
            }
            builder.AppendLine("Эталоны: " + string.Join(", ", ArmorLevels.References(0)) + " | " + string.Join(", ", ArmorLevels.References(1)) + " | " + string.Join(", ", ArmorLevels.References(2)));
            builder.AppendLine();
            // BiomeGate writes its own section into the same builder between the gear table and
            // the gates.
            BiomeGate.Report(builder);

            // biome gates against each tier's own creatures
            builder.AppendLine("== ВОРОТА БИОМОВ: удары до смерти моба / удары моба до смерти игрока ==");
            builder.AppendLine("Снаряжение: старый тир L" + under + " | старый тир L" + maxOld + " | новый тир L" + mid
                + ";  в каждом: звёзды " + minStars + " ; звёзды " + maxStars);
            // Each entry must be "biome:prefab|prefab" with exactly one colon. Meadows and unknown
            // keys give a tier below 1 and are skipped, because the scenarios need the tier below.
            foreach (string entry in (_creatures?.Value ?? string.Empty).Split(','))
            {
                string[] parts = entry.Split(':');
                if (parts.Length != 2) { continue; }
                int tier = TierOf(parts[0].Trim());
                if (tier < 1) { continue; }
                foreach (string prefab in parts[1].Split('|'))
                {
                    Humanoid creature = CreaturePrefab(prefab);
                    // An unknown prefab still gets a line, so typos in the config show up in the
                    // report.
                    if (creature == null) { builder.AppendLine("  " + prefab.Trim() + ": нет такого моба"); continue; }
                    var line = new StringBuilder("  " + TierNames[tier].PadRight(8) + " " + prefab.Trim().PadRight(16));
                    float maxHealth = creature.m_health;
                    float hit = StrongestHit(creature);
                    // each scenario against its own tier: underleveled on the tier below, top end there,
                    // and the tier's own gear at its own creatures (the gates pair each tier with the one below)
                    var scenarios = new[] { (tier - 1, under), (tier - 1, maxOld), (tier, mid) };
                    for (int s = 0; s < scenarios.Length; s++)
                    {
                        line.Append(s == 0 ? " " : " | ");
                        // Each scenario prints two cells, one at the preset's lowest and one at
                        // its highest star count.
                        for (int half = 0; half < 2; half++)
                        {
                            int stars = half == 0 ? minStars : maxStars;
                            // The star multiplier and damage factor are given stars + 1, while the
                            // preset factor is given stars itself. Health is then scaled by the
                            // biome, the preset's mob factor and the player count.
                            float health = maxHealth * StarTiers.HealthMultiplier(false, stars + 1) * BiomeSettings.FactorOf(TierBiomes[tier], true) * StarTiers.PresetFactorOf((int)StarTiers.Category.Mob, true, stars) * Multiplayer.FactorFor(players, true, false);
                            float attack = hit * StarTiers.DamageFactor(false, stars + 1) * BiomeSettings.FactorOf(TierBiomes[tier], false) * StarTiers.PresetFactorOf((int)StarTiers.Category.Mob, false, stars) * Multiplayer.FactorFor(players, false, false);
                            // Each cell is "hits to kill / hits survived". The player side uses
                            // the maximum health of the scenario's gear tier and the armor at its
                            // level.
                            line.Append((half == 0 ? string.Empty : " ; ") + Hits(health, Weapon(scenarios[s].Item1, scenarios[s].Item2)) + "/" + Survived(PlayerHealth(scenarios[s].Item1), attack, Armor(scenarios[s].Item1, scenarios[s].Item2)));
                        }
                    }
                    builder.AppendLine(line.ToString());
                }
            }
            builder.AppendLine();

            // bosses
            int boss = StarTiers.BossStarsEnabled ? StarTiers.BossStars() : 0;
            builder.AppendLine("== БОССЫ: снаряжение своего тира; удары до смерти босса / его сильнейших ударов выдерживает игрок; заклинание (огненный шар, молния) в % HP ==");
            var bossHeader = new StringBuilder("  босс         HP        удар  ");
            foreach (int level in levels) { bossHeader.Append(" | L" + level); }
            builder.AppendLine(bossHeader.ToString());
            foreach (string entry in (_bosses?.Value ?? string.Empty).Split(','))
            {
                string[] parts = entry.Split(':');
                // Entries whose tier is not a number in 0..7 are skipped without a line.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int tier) || tier < 0 || tier > 7) { continue; }
                string prefab = parts[0].Trim();
                Humanoid creature = CreaturePrefab(prefab);
                if (creature == null) { builder.AppendLine("  " + prefab + ": нет такого босса"); continue; }
                string key = BossTuning.KeyOfPrefab(prefab);
                float total = creature.m_health;
                // For FrozenKing, the health of the FrozenKing_p3 prefab is added when it exists,
                // so the figure covers both prefabs.
                if (key == "FrozenKing" && CreaturePrefab("FrozenKing_p3") is { } phase3) { total += phase3.m_health; }
                // Boss factor index 0 scales health here, index 1 scales the hit and index 2
                // scales spells. Bosses have no biome factor.
                float health = total * StarTiers.HealthMultiplier(true, boss + 1) * BossTuning.FactorOfKey(key, 0) * StarTiers.PresetFactorOf((int)StarTiers.Category.Boss, true, boss) * Multiplayer.FactorFor(players, true, true);
                float hit = StrongestHit(creature) * StarTiers.DamageFactor(true, boss + 1) * BossTuning.FactorOfKey(key, 1) * StarTiers.PresetFactorOf((int)StarTiers.Category.Boss, false, boss) * Multiplayer.FactorFor(players, false, true);
                string abilities = BossTuning.AbilitiesOf(key) ?? string.Empty;
                float spell = 0f;
                // A spell is derived from the boss's scaled hit through Affixes.Amount. When both
                // are listed, the larger of fireball and lightning is kept.
                if (abilities.IndexOf("Fireball", StringComparison.OrdinalIgnoreCase) >= 0) { spell = Mathf.Max(spell, Affixes.Amount(BossAbilities.FireballDamage?.Value, hit)); }
                if (abilities.IndexOf("Lightning", StringComparison.OrdinalIgnoreCase) >= 0) { spell = Mathf.Max(spell, Affixes.Amount(BossAbilities.LightningDamage?.Value, hit)); }
                spell *= BossTuning.FactorOfKey(key, 2);
                var line = new StringBuilder("  " + prefab.PadRight(12) + " " + N(health).PadRight(9) + " " + N(hit).PadRight(6));
                foreach (int level in levels)
                {
                    float armor = Armor(tier, level), self = PlayerHealth(tier);
                    line.Append(" | " + Hits(health, Weapon(tier, level)) + "/" + Survived(self, hit, armor));
                    if (spell > 0f)
                    {
                        // Armor reduces the spell only when SpellsUseArmor is set. A positive
                        // SpellHitMaxHealth caps the percent. Example: 70 applied against 350
                        // health is 20%, and a cap of 15 shows 15%.
                        float applied = BossAbilities.SpellsUseArmor != null && BossAbilities.SpellsUseArmor.Value ? Shared.ApplyArmor(spell, armor) : spell;
                        float cap = BossAbilities.SpellHitMaxHealth?.Value ?? 0f;
                        float percent = applied / self * 100f;
                        line.Append(" (" + N(cap > 0f ? Mathf.Min(percent, cap) : percent) + "%)");
                    }
                }
                // "?" marks a boss prefab with no tuning key.
                builder.AppendLine(line + "   [" + (string.IsNullOrEmpty(key) ? "?" : key) + "] " + abilities);
            }
            builder.AppendLine();

            // chieftains: the creature of their biome at the preset's top stars, on the tier's own gear;
            // hits against them, their hits to the player, and their two abilities,
            // each as a percent of the player's health on the tier's own armor
            builder.AppendLine("== ВОЖАКИ: звёзды " + maxStars + ", снаряжение своего тира; удары до смерти / ударов выдерживает игрок; способности в % HP ==");
            // Tier 0 is skipped; ChieftainKeys holds an empty key there.
            for (int tier = 1; tier < 8; tier++)
            {
                Chieftains.Kind kind = Chieftains.FindKind(ChieftainKeys[tier]);
                string prefab = kind != null ? kind.PrefabEntry?.Value : null;
                Humanoid creature = CreaturePrefab(prefab);
                // A missing chieftain kind or prefab is skipped without a line, unlike bosses and
                // gate creatures.
                if (kind == null || creature == null) { continue; }
                // The chieftain's own percents are clamped: health to 10..5000 and damage to
                // 10..1000, each defaulting to 100 when unset.
                float health = creature.m_health * StarTiers.HealthMultiplier(false, maxStars + 1) * BiomeSettings.FactorOf(TierBiomes[tier], true) * Mathf.Clamp(kind.Health?.Value ?? 100f, 10f, 5000f) / 100f * StarTiers.PresetFactorOf((int)StarTiers.Category.Chieftain, true, maxStars) * Multiplayer.FactorFor(players, true, false);
                float hit = StrongestHit(creature) * StarTiers.DamageFactor(false, maxStars + 1) * BiomeSettings.FactorOf(TierBiomes[tier], false) * Mathf.Clamp(kind.Damage?.Value ?? 100f, 10f, 1000f) / 100f * StarTiers.PresetFactorOf((int)StarTiers.Category.Chieftain, false, maxStars) * Multiplayer.FactorFor(players, false, false);
                var line = new StringBuilder("  " + TierNames[tier].PadRight(8) + " " + prefab.PadRight(16) + " " + N(health).PadRight(9) + " " + N(hit).PadRight(6));
                foreach (int level in levels)
                {
                    float armor = Armor(tier, level), self = PlayerHealth(tier);
                    line.Append(" | " + Hits(health, Weapon(tier, level)) + "/" + Survived(self, hit, armor));
                    // Each ability is a percent of the chieftain's scaled hit, reduced by the
                    // tier's armor, then shown against the tier's player health. A missing percent
                    // counts as 0.
                    float area = Shared.ApplyArmor(hit * (kind.Damage1Entry?.Value ?? 0f) / 100f, armor) / self * 100f;
                    float point = Shared.ApplyArmor(hit * (kind.Damage2Entry?.Value ?? 0f) / 100f, armor) / self * 100f;
                    line.Append(" (" + N(area) + "%, " + N(point) + "%)");
                }
                builder.AppendLine(line + "   " + kind.First + " " + N(kind.Damage1Entry?.Value ?? 0f) + "%, " + kind.Second + " " + N(kind.Damage2Entry?.Value ?? 0f) + "%");
            }
            return builder.ToString();
        }

        /// <summary>The level (1..1000) at which the value reaches the target, 0 when the target is 0.</summary>
        private static int MatchLevel(Func<int, float> value, float target)
        {
            // The 0.999 factor absorbs float rounding so an exact match is not missed. A target
            // never reached within 1000 levels reports 1000.
            if (target <= 0f) { return 0; }
            for (int level = 1; level <= 1000; level++) { if (value(level) >= target * 0.999f) { return level; } }
            return 1000;
        }

        /// <summary>Which tier (0..7) a biome key belongs to, -1 if unknown.</summary>
        private static int TierOf(string biomeKey)
        {
            // Keys are compared case-insensitively. A biome found in BiomeSettings but absent from
            // TierBiomes also gives -1 through Array.IndexOf.
            foreach ((Heightmap.Biome biome, string key, _, _) in BiomeSettings.All)
            {
                if (string.Equals(key, biomeKey, StringComparison.OrdinalIgnoreCase)) { return Array.IndexOf(TierBiomes, biome); }
            }
            return -1;
        }

        /// <summary>
        /// Percents are rounded to whole numbers for the header line.
        /// </summary>
        private static string JoinPercents(float[] values) { string[] text = new string[values.Length]; for (int i = 0; i < values.Length; i++) { text[i] = values[i].ToString("0", CultureInfo.InvariantCulture); } return string.Join(", ", text); }
        /// <summary>
        /// Chieftain kind keys indexed by tier, parallel to TierBiomes; the empty entry at tier 0
        /// is never looked up.
        /// </summary>
        private static readonly string[] ChieftainKeys = { string.Empty, "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
    }
}
