/*
 * Builds a fixed skill tree when the type initializes: Midgard gets five nodes, and each of eight
 * outer worlds gets three ranked nodes plus a single-rank keystone at the world's own position.
 * Every node goes into an ordered list and an ordinal id lookup, which Find reads. The config
 * fields stay null until Bind runs, so each tuning property falls back to its built-in default
 * until then. Bind creates a ranks entry and a per-rank entry for every non-keystone node, binds
 * the keystone tunings, and then calls ForceTree. Each card's Args closure reads the properties
 * when it is invoked, so the numbers it returns follow the current config values.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // The world tree: Midgard in the middle with five abilities, and eight worlds
    // around it with three ranked abilities and a keystone each. Args hands a node's
    // card the numbers its text speaks.
    internal static class LevelTree
    {
        /// <summary>
        /// The config section that every entry Bind creates is bound under.
        /// </summary>
        internal const string Section = "Levels.Tree";
        /// <summary>
        /// Upper bound for every node's ranks setting, and also the default for ThirdSkillLevel.
        /// </summary>
        internal const int MaxRanks = 10;

        // The values the keystones and Thrift are tuned against, each bound with a
        // description in both languages, its default and a range.
        private static ConfigEntry<int> _thirdLevel, _keyLevel, _keyCost;
        private static ConfigEntry<float> _odinArmor;
        private static ConfigEntry<int> _songEvery;
        private static ConfigEntry<float> _springHeal, _thriftShare;
        private static ConfigEntry<float> _oreRadius, _oreDamage, _burden;
        private static ConfigEntry<float> _flameChance, _flameDamage, _flameCooldown;
        private static ConfigEntry<float> _breathChance, _breathDamage, _breathCooldown;
        private static ConfigEntry<float> _gatesMinutes, _gatesSeconds;

        /// <summary>
        /// Example: before Bind, _thirdLevel is null, so this yields 10; a value below zero would
        /// be lifted to 0 by Mathf.Max.
        /// </summary>
        internal static int ThirdSkillLevel => Mathf.Max(0, _thirdLevel?.Value ?? 10);
        internal static int KeystoneLevel => Mathf.Max(0, _keyLevel?.Value ?? 20);
        /// <summary>
        /// Floored at 1, so a keystone costs at least one point even if the entry held 0.
        /// </summary>
        internal static int KeystoneCost => Mathf.Max(1, _keyCost?.Value ?? 2);
        /// <summary>
        /// Stored as a percent and returned as a fraction: 25 gives 0.25, and the ak closure
        /// multiplies it back to 25 for the card.
        /// </summary>
        internal static float OdinChestArmor => Mathf.Max(0f, _odinArmor?.Value ?? 25f) / 100f;
        /// <summary>
        /// Never below 2, matching the bound range, so the value cannot fall to 1, which would mean
        /// every spell.
        /// </summary>
        internal static int SongEvery => Mathf.Max(2, _songEvery?.Value ?? 5);
        internal static float SpringHeal => Mathf.Max(0f, _springHeal?.Value ?? 5f);
        /// <summary>
        /// Clamped into 0..1 after dividing: 50 gives 0.5, and anything over 100 would still give
        /// 1.
        /// </summary>
        internal static float ThriftShare => Mathf.Clamp01((_thriftShare?.Value ?? 50f) / 100f);
        internal static float OreRadius => Mathf.Max(0f, _oreRadius?.Value ?? 2f);
        /// <summary>
        /// Shares are only floored at zero, not clamped, so a stored 150 becomes 1.5.
        /// </summary>
        internal static float OreShare => Mathf.Max(0f, _oreDamage?.Value ?? 50f) / 100f;
        internal static float BurdenShare => Mathf.Max(0f, _burden?.Value ?? 100f) / 100f;
        /// <summary>
        /// The chance is clamped to 0..1: 15 becomes 0.15, and the uk closure shows 15 again after
        /// multiplying by 100.
        /// </summary>
        internal static float FlameChance => Mathf.Clamp01((_flameChance?.Value ?? 15f) / 100f);
        internal static float FlameShare => Mathf.Max(0f, _flameDamage?.Value ?? 150f) / 100f;
        internal static float FlameCooldown => Mathf.Max(0f, _flameCooldown?.Value ?? 12f);
        internal static float BreathChance => Mathf.Clamp01((_breathChance?.Value ?? 15f) / 100f);
        internal static float BreathShare => Mathf.Max(0f, _breathDamage?.Value ?? 150f) / 100f;
        internal static float BreathCooldown => Mathf.Max(0f, _breathCooldown?.Value ?? 12f);
        /// <summary>
        /// Stored in minutes, returned in seconds: 15 becomes 900, and the hk closure divides by 60
        /// to show 15 again.
        /// </summary>
        internal static float GatesCooldown => Mathf.Max(0f, _gatesMinutes?.Value ?? 15f) * 60f;

        // How much faster N ranks of Hardening dry you, read back through the node's
        // own per-rank value.
        internal static float HardeningDry(int rank) { return Mathf.Max(0f, (Find("m4")?.Per ?? 5f) * 2f * rank) / 100f; }
        /// <summary>
        /// Seconds as stored, with no unit change, floored at zero.
        /// </summary>
        internal static float GatesSeconds => Mathf.Max(0f, _gatesSeconds?.Value ?? 3f);
        /// <summary>
        /// Midgard holds the centre nodes; its last constructor argument is null, where every outer
        /// world passes a string.
        /// </summary>
        internal static readonly TreeWorld Midgard = new TreeWorld("midgard", "Midgard", "Мидгард",
            "Survival", "Выживание", 'ᛗ', "#e8c170", 555f, 414f, null);

        /// <summary>
        /// Order matters: the static constructor picks worlds by index, 0 for the a branch through
        /// 7 for the h branch, and each keystone takes its world's rune and position.
        /// </summary>
        internal static readonly TreeWorld[] Worlds = {
            new TreeWorld("asgard", "Asgard", "Асгард", "Combat and lightning", "Бой и молния", 'ᚨ', "#f0d36b", 555f, 74f, "right"),
            new TreeWorld("alfheim", "Alfheim", "Альвхейм", "Magic and eitr", "Магия и эйтр", 'ᛚ', "#8fc4ff", 250f, 159f, "left"),
            new TreeWorld("vanaheim", "Vanaheim", "Ванахейм", "Nature, poison, healing", "Природа, яд, лечение", 'ᚠ', "#9fd36f", 860f, 159f, "right"),
            new TreeWorld("svartalfheim", "Svartalfheim", "Свартальвхейм", "Craft and mining", "Ремесло и добыча", 'ᛟ', "#d1a77a", 160f, 414f, "below"),
            new TreeWorld("jotunheim", "Jotunheim", "Йотунхейм", "Strength and stamina", "Сила и выносливость", 'ᚦ', "#aebcd8", 950f, 414f, "below"),
            new TreeWorld("niflheim", "Niflheim", "Нифльхейм", "Frost", "Мороз", 'ᛁ', "#86e0ee", 250f, 669f, "below"),
            new TreeWorld("muspelheim", "Muspelheim", "Муспельхейм", "Fire", "Огонь", 'ᚲ', "#ff8a47", 860f, 669f, "below"),
            new TreeWorld("helheim", "Helheim", "Хельхейм", "Death and summoning", "Смерть и призыв", 'ᚺ', "#c1cbb0", 555f, 754f, "right")
        };

        /// <summary>
        /// Filled in insertion order by Add, so Bind binds settings in declaration order: Midgard
        /// first, then each world's three ranks and keystone.
        /// </summary>
        internal static readonly List<TreeNode> Nodes = new List<TreeNode>();
        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive, so "M4" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, TreeNode> ById =
            new Dictionary<string, TreeNode>(StringComparer.Ordinal);

        /// <summary>
        /// Runs after the static field initializers, so Worlds, Nodes and ById already exist when
        /// Mid and Branch add nodes; the config entries are still null here, and the closures set
        /// at the end read them only later.
        /// </summary>
        static LevelTree()
        {
            // Midgard nodes get the explicit ids m1 to m5 and their own coordinates; only m5 names
            // a previous node, m3.
            Mid("m1", "Porter's Strength", "Сила носильщика", 'ᚢ', 5, 20f,
                "+{0} carry weight", "+{0} к грузоподъёмности", 512.7f, 323.4f);
            Mid("m2", "Second Wind", "Второе дыхание", 'ᛖ', 5, 5f,
                "+{0}% stamina regeneration", "+{0}% к восстановлению выносливости", 597.3f, 323.4f);
            Mid("m3", "Iron Stomach", "Крепкий желудок", 'ᛃ', 5, 3f,
                "+{0}% food duration", "+{0}% к длительности еды", 512.7f, 504.6f);
            // Hardening's text has a second slot, {1}, which the m4 closure fills from
            // HardeningDry rather than from the per-rank value directly.
            Mid("m4", "Hardening", "Закалка", 'ᛒ', 5, 5f,
                "−{0}% wet penalty, you dry {1}% faster", "−{0}% к штрафу сырости, высыхание на {1}% быстрее", 597.3f, 504.6f);
            Mid("m5", "Warrior's Vigor", "Бодрость воина", 'ᛞ', 5, 2f,
                "Rested lasts {0} minutes longer", "«Бодрость» длится на {0} мин дольше", 480f, 559f, "m3");

            // Each branch passes three x,y pairs in order, one pair per ranked node, then three
            // ranked tuples and the keystone's names and text, which carry no rune, rank count or
            // per-rank value.
            Branch("a", Worlds[0], new[] { 555f, 274f, 555f, 214f, 555f, 154f },
                ("Sharp Blade", "Острый клинок", 'ᛏ', 5, 3f, "+{0}% melee damage", "+{0}% к урону ближнего боя"),
                ("Thor's Wrath", "Гнев Тора", 'ᛊ', 5, 3f, "+{0}% lightning damage", "+{0}% к урону молнией"),
                ("Ancestors' Shield", "Щит предков", 'ᛉ', 5, 3f, "+{0}% block power", "+{0}% к силе блока"),
                ("Odin's Gaze", "Взгляд Одина", "+{0}% armor of the worn chest piece", "+{0}% к броне надетого нагрудника"));
            Branch("f", Worlds[1], new[] { 447.6f, 324.2f, 386.2f, 272.9f, 324.8f, 221.6f },
                ("Light of the Elves", "Свет альвов", 'ᛇ', 5, 10f, "+{0} eitr", "+{0} к эйтру"),
                ("Eitr Flow", "Поток эйтра", 'ᛚ', 5, 5f, "+{0}% eitr regeneration", "+{0}% к восстановлению эйтра"),
                ("Subtle Magic", "Тонкая магия", 'ᛜ', 3, 3f, "−{0}% staff spell cost", "−{0}% к цене заклинаний посохов"),
                ("Song of the Elves", "Песнь альвов", "One staff spell in {0} costs no eitr", "Каждое {0}-е заклинание посоха не тратит эйтр"));
            Branch("v", Worlds[2], new[] { 662.4f, 324.2f, 723.8f, 272.9f, 785.2f, 221.6f },
                ("Freyja's Gift", "Дар Фрейи", 'ᚠ', 5, 3f, "+{0}% healing", "+{0}% к лечению"),
                ("Venom Thorns", "Ядовитые шипы", 'ᚷ', 5, 3f, "+{0}% poison damage", "+{0}% к урону ядом"),
                ("Herbalist", "Травник", 'ᛃ', 5, 2f, "{0}% chance of a double harvest", "{0}% шанс двойного урожая"),
                ("Spring of the Vanir", "Весна ванов", "Health regeneration: +{0} more health every tick (every 10 s)", "Восстановление здоровья: ещё +{0} за каждый тик (раз в 10 с)"));
            // Thrift (s3) is the only ranked node besides m4 whose text has a {1}; the s3 closure
            // fills it from ThriftShare.
            Branch("s", Worlds[3], new[] { 415f, 414f, 335f, 414f, 255f, 414f },
                ("Jack of All Trades", "Мастер на все руки", 'ᛟ', 5, 2f, "+{0} to Farming, Crafting and Cooking", "+{0} к навыкам «Земледелие», «Ремесло» и «Кулинария»"),
                ("Miner's Eye", "Глаз рудокопа", 'ᛞ', 5, 5f, "{0}% chance of an extra ore, stone or wood on each pickaxe or axe hit", "{0}% шанс выбить лишнюю руду, камень или дерево каждым ударом кирки или топора"),
                ("Thrift", "Бережливость", 'ᚹ', 5, 2f, "{0}% chance to get {1}% of a craft's materials back", "{0}% шанс вернуть {1}% материалов крафта"),
                ("Ore Digger", "Рудокоп", "A pickaxe hit on ore or stone also strikes everything of it within {0} m for {1}% of its damage", "Удар киркой по руде или камню бьёт и всё вокруг в радиусе {0} м на {1}% своего урона"));
            Branch("j", Worlds[4], new[] { 695f, 414f, 775f, 414f, 855f, 414f },
                ("Broad Shoulders", "Крепкие плечи", 'ᚢ', 5, 5f, "+{0} stamina", "+{0} к выносливости"),
                ("Giant's Stride", "Шаг великана", 'ᚱ', 5, 4f, "−{0}% stamina for running and jumping", "−{0}% к расходу выносливости на бег и прыжки"),
                ("Jotun Blood", "Кровь йотуна", 'ᚦ', 3, 10f, "+{0} health", "+{0} к здоровью"),
                ("Jotun's Burden", "Ноша йотуна", "Megingjord (when worn) adds {0}% more carry weight", "Мегингьорд (если надет) даёт на {0}% больше грузоподъёмности"));
            Branch("n", Worlds[5], new[] { 447.6f, 503.8f, 386.2f, 555.1f, 324.8f, 606.4f },
                ("Hoarfrost", "Иней", 'ᛁ', 5, 3f, "+{0}% frost damage", "+{0}% к урону морозом"),
                ("Northern Blood", "Северная кровь", 'ᚾ', 5, 3f, "−{0}% frost and freezing damage taken, −{0}% cold penalties", "−{0}% к получаемому урону морозом и от замерзания, −{0}% к штрафам холода"),
                ("Cold Blood", "Хладнокровие", 'ᛁ', 3, 10f, "−{0}% stamina use in the cold", "−{0}% к расходу выносливости на холоде"),
                ("Breath of Niflheim", "Дыхание Нифльхейма", "A hit has a {0}% chance to deal {1}% of its damage as frost on top (once per {2} s)", "Удар с шансом {0}% наносит сверху ещё {1}% своего урона морозом (не чаще раза в {2} с)"));
            Branch("u", Worlds[6], new[] { 662.4f, 503.8f, 723.8f, 555.1f, 785.2f, 606.4f },
                ("Surtr's Spark", "Искра Сурта", 'ᚲ', 5, 3f, "+{0}% fire damage", "+{0}% к урону огнём"),
                ("Fire Skin", "Огненная кожа", 'ᛈ', 5, 3f, "−{0}% fire and lava damage taken", "−{0}% к получаемому урону огнём и лавой"),
                ("Fire Worshipper", "Огнепоклонник", 'ᛜ', 3, 10f, "−{0}% heat and scorch penalties (Heat, Ash rain)", "−{0}% к штрафам жары и зноя («Зной», «Пепельный дождь»)"),
                ("Surtr's Flame", "Пламя Сурта", "A hit has a {0}% chance to deal {1}% of its damage as fire on top (once per {2} s)", "Удар с шансом {0}% наносит сверху ещё {1}% своего урона огнём (не чаще раза в {2} с)"));
            Branch("h", Worlds[7], new[] { 555f, 554f, 555f, 614f, 555f, 674f },
                ("Cold Hand", "Холодная рука", 'ᚺ', 5, 5f, "+{0}% health and damage of your summons and tamed beasts", "+{0}% к здоровью и урону призванных и прирученных животных"),
                ("Price of Death", "Цена смерти", 'ᛇ', 3, 10f, "−{0}% skill loss on death", "−{0}% к потере навыков при смерти"),
                ("Whisper of Hel", "Шёпот Хель", 'ᚾ', 5, 2f, "+{0}% attack speed of your summons and tamed beasts", "+{0}% к скорости атаки призванных и прирученных животных"),
                ("Gates of Hel", "Врата Хель", "Once every {0} minutes a deadly blow leaves you at 1 health with {1} s of invulnerability", "Раз в {0} мин смертельный удар оставляет 1 здоровье и даёт {1} с неуязвимости"));

            // Keystones have a per-rank value of 0, so their card numbers come from these
            // closures. Find returns a node for each id because Branch created prefix plus "k" for
            // every world; an id that was never added would make the assignment throw.
            Find("ak").Args = _ => new object[] { OdinChestArmor * 100f };
            Find("fk").Args = _ => new object[] { SongEvery };
            Find("vk").Args = _ => new object[] { SpringHeal };
            Find("s3").Args = _ => new object[] { ThriftShare * 100f };
            // The array follows the text's slots, {0} radius in meters and {1} share as a percent,
            // so the defaults give 2 and 50.
            Find("sk").Args = _ => new object[] { OreRadius, OreShare * 100f };
            Find("jk").Args = _ => new object[] { BurdenShare * 100f };
            // Three slots for chance, share and cooldown: the defaults give 15, 150 and 12.
            Find("uk").Args = _ => new object[] { FlameChance * 100f, FlameShare * 100f, FlameCooldown };
            Find("nk").Args = _ => new object[] { BreathChance * 100f, BreathShare * 100f, BreathCooldown };
            // Converts the seconds back to minutes for {0}: 900 / 60 = 15.
            Find("hk").Args = _ => new object[] { GatesCooldown / 60f, GatesSeconds };
            // Only this closure uses its rank argument: with 5 per rank and rank 3, HardeningDry
            // gives 0.30 and the card shows 30.
            Find("m4").Args = rank => new object[] { HardeningDry(rank) * 100f };
        }

        /// <summary>
        /// The player's summon bonus points, which give the blood mage more servants. No node of
        /// this tree gives any, so the servants stay two, as Raise Servants tells.
        /// </summary>
        internal static int SummonBonus(Player player) { return 0; }

        /// <summary>
        /// A null id returns null before the dictionary is touched, since its lookup would throw on
        /// a null key; an unknown id also returns null.
        /// </summary>
        internal static TreeNode Find(string id) { return id != null && ById.TryGetValue(id, out TreeNode node) ? node : null; }

        // Binds the settings, then moves the listed ones to the values of newer releases.
        internal static void Bind(ConfigFile config)
        {
            // n is incremented after every BindConfig call, giving each entry a distinct,
            // increasing number in binding order: the three level settings, then two per ranked
            // node, then the keystone tunings.
            int n = 1;
            // Its default is MaxRanks, 10, matching the fallback in ThirdSkillLevel.
            _thirdLevel = ConfigCategories.BindConfig(config, Section, "ThirdSkillLevel", MaxRanks,
                "EN: Character level the 3rd skill of every branch needs. RU: С какого уровня персонажа открывается 3-е умение каждой ветви.", true, n++, new AcceptableValueRange<int>(0, 10000), null, null);
            _keyLevel = ConfigCategories.BindConfig(config, Section, "KeystoneLevel", 20,
                "EN: Character level a world's keystone needs. RU: С какого уровня персонажа открывается ключевое умение мира.", true, n++, new AcceptableValueRange<int>(0, 10000), null, null);
            _keyCost = ConfigCategories.BindConfig(config, Section, "KeystoneCost", 2,
                "EN: Points a keystone costs. RU: Сколько очков стоит ключевое умение.", true, n++, new AcceptableValueRange<int>(1, 100), null, null);
            // Keystones are skipped, so they get no Ranks or PerRank setting; their numbers come
            // only from the dedicated entries below.
            foreach (TreeNode node in Nodes) if (!node.Key)
            {
                // The key comes from the node's KeyName, the default is the max given at
                // construction, and the range caps ranks at MaxRanks.
                node.MaxEntry = ConfigCategories.BindConfig(config, Section, node.KeyName + "Ranks", node.DefaultMax,
                    "EN: Ranks of " + node.En + " (" + node.World.En + "), a point each. RU: Сколько рангов у умения «" + node.Ru + "» (" + node.World.Ru + "), по очку за ранг.", true, n++, new AcceptableValueRange<int>(1, MaxRanks), null, null);
                // The description rewrites the card text with placeholders: {0} becomes N, and {1}
                // becomes 2N for m4, because HardeningDry doubles the per-rank value, or
                // ThriftReturnPercent otherwise, which among bound nodes only s3 uses.
                node.PerEntry = ConfigCategories.BindConfig(config, Section, node.KeyName + "PerRank", node.DefaultPer,
                    "EN: What one rank of " + node.En + " gives: " + node.TextEn.Replace("{0}", "N").Replace("{1}", node.Id == "m4" ? "2N" : "ThriftReturnPercent") + ". RU: Сколько даёт один ранг умения «" + node.Ru + "»: " + node.TextRu.Replace("{0}", "N").Replace("{1}", node.Id == "m4" ? "2N" : "ThriftReturnPercent") + ".", true, n++, new AcceptableValueRange<float>(0f, 10000f), null, null);
            }
            _odinArmor = ConfigCategories.BindConfig(config, Section, "OdinsGazeChestArmorPercent", 25f,
                "EN: Odin's Gaze (Asgard keystone): percent more armor from the worn chest piece. RU: Взгляд Одина (ключевое Асгарда): на сколько процентов больше брони даёт надетый нагрудник.", true, n++, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _songEvery = ConfigCategories.BindConfig(config, Section, "SongOfTheElvesEvery", 5,
                "EN: Song of the Elves (Alfheim keystone): every this-many-th staff spell costs no eitr. RU: Песнь альвов (ключевое Альвхейма): каждое такое по счёту заклинание посоха не тратит эйтр.", true, n++, new AcceptableValueRange<int>(2, 100), null, null);
            _springHeal = ConfigCategories.BindConfig(config, Section, "SpringOfTheVanirHeal", 5f,
                "EN: Spring of the Vanir (Vanaheim keystone): health added to every 10-second regeneration tick. RU: Весна ванов (ключевое Ванахейма): сколько здоровья прибавляется к каждому 10-секундному тику восстановления.", true, n++, new AcceptableValueRange<float>(0f, 1000f), null, null);
            // The range here is 0..100, and ThriftShare also clamps after dividing.
            _thriftShare = ConfigCategories.BindConfig(config, Section, "ThriftReturnPercent", 50f,
                "EN: Thrift: percent of a craft's materials that come back when it triggers. RU: Бережливость: сколько процентов материалов крафта возвращается, когда она срабатывает.", true, n++, new AcceptableValueRange<float>(0f, 100f), null, null);
            _oreRadius = ConfigCategories.BindConfig(config, Section, "OreDiggerRadius", 2f,
                "EN: Ore Digger (Svartalfheim keystone): meters around a pickaxe hit on ore or stone within which everything of the same deposit is hit too. RU: Рудокоп (ключевое Свартальвхейма): в скольких метрах от удара киркой по руде или камню бьётся и всё остальное той же залежи.", true, n++, new AcceptableValueRange<float>(0f, 10f), null, null);
            _oreDamage = ConfigCategories.BindConfig(config, Section, "OreDiggerDamagePercent", 50f,
                "EN: Ore Digger: what the pieces around take, in percent of the pickaxe hit (the piece struck takes the whole hit). RU: Рудокоп: сколько получают куски вокруг, в процентах от удара кирки (сам кусок получает весь удар).", true, n++, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _burden = ConfigCategories.BindConfig(config, Section, "JotunsBurdenPercent", 100f,
                "EN: Jotun's Burden (Jotunheim keystone): how much more carry weight a worn Megingjord (any belt that adds carry weight) gives, in percent (100 = twice). RU: Ноша йотуна (ключевое Йотунхейма): на сколько процентов больше грузоподъёмности даёт надетый Мегингьорд (любой пояс с прибавкой веса); 100 — вдвое.", true, n++, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _flameChance = ConfigCategories.BindConfig(config, Section, "SurtrsFlameChance", 15f,
                "EN: Surtr's Flame (Muspelheim keystone): chance in percent that a hit of yours on a creature deals extra fire. RU: Пламя Сурта (ключевое Муспельхейма): шанс в процентах, что ваш удар по существу нанесёт добавочный огонь.", true, n++, new AcceptableValueRange<float>(0f, 100f), null, null);
            _flameDamage = ConfigCategories.BindConfig(config, Section, "SurtrsFlameDamagePercent", 150f,
                "EN: Surtr's Flame: the extra fire in percent of the hit's damage. RU: Пламя Сурта: добавочный огонь в процентах от урона удара.", true, n++, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _flameCooldown = ConfigCategories.BindConfig(config, Section, "SurtrsFlameCooldown", 12f,
                "EN: Surtr's Flame: seconds before it can trigger again. RU: Пламя Сурта: через сколько секунд может сработать снова.", true, n++, new AcceptableValueRange<float>(0f, 600f), null, null);
            _breathChance = ConfigCategories.BindConfig(config, Section, "NiflheimsBreathChance", 15f,
                "EN: Breath of Niflheim (Niflheim keystone): chance in percent that a hit of yours on a creature deals extra frost. RU: Дыхание Нифльхейма (ключевое Нифльхейма): шанс в процентах, что ваш удар по существу нанесёт добавочный мороз.", true, n++, new AcceptableValueRange<float>(0f, 100f), null, null);
            _breathDamage = ConfigCategories.BindConfig(config, Section, "NiflheimsBreathPercent", 150f,
                "EN: Breath of Niflheim: the extra frost in percent of the hit's damage. RU: Дыхание Нифльхейма: добавочный мороз в процентах от урона удара.", true, n++, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _breathCooldown = ConfigCategories.BindConfig(config, Section, "NiflheimsBreathCooldown", 12f,
                "EN: Breath of Niflheim: seconds before it can trigger again. RU: Дыхание Нифльхейма: через сколько секунд может сработать снова.", true, n++, new AcceptableValueRange<float>(0f, 600f), null, null);
            _gatesMinutes = ConfigCategories.BindConfig(config, Section, "GatesOfHelMinutes", 15f,
                "EN: Gates of Hel (Helheim keystone): minutes before it can save you again. RU: Врата Хель (ключевое Хельхейма): через сколько минут может спасти снова.", true, n++, new AcceptableValueRange<float>(0f, 600f), null, null);
            _gatesSeconds = ConfigCategories.BindConfig(config, Section, "GatesOfHelSeconds", 3f,
                "EN: Gates of Hel: seconds of invulnerability after the saving blow. RU: Врата Хель: сколько секунд неуязвимости после спасения.", true, n++, new AcceptableValueRange<float>(0f, 60f), null, null);
            // Must come last: it reads the MaxEntry and PerEntry values set in the loop above and
            // the keystone entries just bound, which would still be null if it ran earlier.
            ForceTree();
        }

        // Moves the listed settings to the values of the release named with them.
        private static void ForceTree()
        {
            // Each listed id has its ranks and per-rank entries passed with the same values the
            // static constructor gave that node as defaults, for example m1 with 5 ranks and 20
            // per rank.
            foreach ((string id, int ranks, float per) in new (string, int, float)[] {
                ("m1", 5, 20f), ("m3", 5, 3f), ("m5", 5, 2f), ("a2", 5, 3f), ("v2", 5, 3f),
                ("s1", 5, 2f), ("s3", 5, 2f), ("n1", 5, 3f), ("u1", 5, 3f), ("h3", 5, 2f)
            })
            {
                // Find gives null for an unknown id, and ?. then passes null entries on instead of
                // throwing here.
                TreeNode node = Find(id);
                Shared.ForceOnce(node?.MaxEntry, ranks, "2.0.63");
                Shared.ForceOnce(node?.PerEntry, per, "2.0.63");
            }
            // v3 is passed only its per-rank entry, 2, which is again its declared default.
            Shared.ForceOnce(Find("v3")?.PerEntry, 2f, "2.0.63");
            Shared.ForceOnce(_odinArmor, 25f, "2.0.63");
            Shared.ForceOnce(_oreRadius, 2f, "2.0.63");
            Shared.ForceOnce(_oreDamage, 50f, "2.0.63");
            Shared.ForceOnce(_burden, 100f, "2.0.63");
            Shared.ForceOnce(_flameChance, 15f, "2.0.63");
            Shared.ForceOnce(_flameDamage, 150f, "2.0.63");
            Shared.ForceOnce(_flameCooldown, 12f, "2.0.63");
            Shared.ForceOnce(_breathChance, 15f, "2.0.63");
            Shared.ForceOnce(_breathDamage, 150f, "2.0.63");
            Shared.ForceOnce(_breathCooldown, 12f, "2.0.63");
            // These two per-rank entries are passed with a different tag string than the ones
            // above, each with its declared default of 3.
            Shared.ForceOnce(Find("v1")?.PerEntry, 3f, "2.0.66");
            Shared.ForceOnce(Find("f3")?.PerEntry, 3f, "2.0.66");
            // 2.0.69: five ranks for Northern Blood, Fire Skin, Ancestors' Shield and Hardening.
            foreach ((string id, float per) in new (string, float)[] {
                ("n2", 3f), ("u2", 3f), ("a3", 3f), ("m4", 5f)
            })
            {
                // Each of these four nodes is passed 5 ranks and its declared per-rank default;
                // Find looks the id up again on every call.
                Shared.ForceOnce(Find(id)?.MaxEntry, 5, "2.0.69");
                Shared.ForceOnce(Find(id)?.PerEntry, per, "2.0.69");
            }
            // Only the minutes entry is passed here; the GatesSeconds entry is not.
            Shared.ForceOnce(_gatesMinutes, 15f, "2.0.69");
        }

        /// <summary>
        /// Midgard nodes pass false for both boolean arguments and have no previous node unless
        /// prev is given.
        /// </summary>
        private static void Mid(string id, string en, string ru, char rune, int max, float per,
            string textEn, string textRu, float x, float y, string prev = null)
        {
            Add(new TreeNode(id, Midgard, en, ru, rune, max, per, textEn, textRu, x, y, false, prev, false));
        }

        /// <summary>
        /// Builds four nodes per world: ids prefix1 to prefix3 for the ranked nodes and prefix plus
        /// "k" for the keystone.
        /// </summary>
        private static void Branch(string prefix, TreeWorld world, float[] at,
            (string en, string ru, char rune, int max, float per, string textEn, string textRu) one,
            (string en, string ru, char rune, int max, float per, string textEn, string textRu) two,
            (string en, string ru, char rune, int max, float per, string textEn, string textRu) three,
            (string en, string ru, string textEn, string textRu) key)
        {
            // Packing the tuples into an array lets one loop handle all three ranked nodes.
            var rank = new[] { one, two, three };
            for (int i = 0; i < 3; i++)
            {
                var c = rank[i];
                // at[i*2] and at[i*2+1] are the pair for node i. The flag after them is true only
                // for the third node, and each node after the first names the one before it: a1
                // names none, a2 names a1, a3 names a2.
                Add(new TreeNode(prefix + (i + 1), world, c.en, c.ru, c.rune, c.max, c.per, c.textEn, c.textRu,
                    at[i * 2], at[i * 2 + 1], i == 2, i > 0 ? prefix + i : null, false));
            }
            // The keystone uses the world's rune and coordinates, one rank with 0 per rank, and
            // names the third ranked node as its previous node. It is the only node created with
            // the last argument true.
            Add(new TreeNode(prefix + "k", world, key.en, key.ru, world.Rune, 1, 0f, key.textEn, key.textRu,
                world.X, world.Y, false, prefix + "3", true));
        }

        /// <summary>
        /// Nodes keeps every node in order, while the indexer assignment means a repeated id would
        /// replace the earlier node in ById but appear twice in Nodes.
        /// </summary>
        private static void Add(TreeNode node)
        {
            Nodes.Add(node);
            ById[node.Id] = node;
        }
    }
}
