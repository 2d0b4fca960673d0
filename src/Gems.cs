/*
 * Adds a catalog of gems that are set into gear, and their effects. Register clones each gem from
 * the Ruby prefab, and Bind reads every tuning value, with each reader falling back to the default
 * while an entry is unbound. A gem goes in when InsertPatch catches a drag onto an item at a
 * station; TryInsert checks it and Write appends its id to a comma-separated list in the item's
 * custom data under Key. The Harmony patches read that list through Of, Has, Holds and the cached
 * WornCount, and change damage, armor, regen, stamina, food, speed, stealth, fishing, chopping,
 * mining and Haldor's stock. Several effects use static flags that a prefix sets and a finalizer
 * clears, or stamps that allow one run per frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using static QUAVETO.Shared;
using Random = UnityEngine.Random;

namespace QUAVETO
{
    internal static class Gems
    {
        /// <summary>
        /// One catalog entry. Describe, Fits and SlotText pick behaviour by Id and Slot. ClassId
        /// ties the gem to a class for InPlay, PassiveBoost and HoldsClassGem. Item stays null
        /// until Register has added the prefab.
        /// </summary>
        internal sealed class Gem
        {
            /// <summary>
            /// Id is the token stored in item custom data and the key of ById. If an id changes, Of
            /// drops the old token and items that carried it lose that gem.
            /// </summary>
            public string Id;
            public string Prefab;
            public string English;
            public string Russian;
            public string LoreEnglish;
            public string LoreRussian;
            /// <summary>
            /// Slot decides which items accept the gem in Fits and which line SlotText prints.
            /// Armor means armor pieces and shields.
            /// </summary>
            public Slot Slot;
            /// <summary>
            /// Top and Bottom are RGB triples in 0..1 that go to IconRecolor.Gem. Bottom stays null
            /// for one-colour gems. Only Top feeds the tooltip Color.
            /// </summary>
            public float[] Top;
            public float[] Bottom;
            /// <summary>
            /// When null, a Weapon-slot gem fits any item that IsWeapon accepts. When set, the
            /// item's skill type must be in this list.
            /// </summary>
            public Skills.SkillType[] Weapons;
            /// <summary>
            /// Stays null for the general gems. Each ClassId in All appears on exactly one gem,
            /// which PassiveBoost and HoldsClassGem rely on because they stop at the first match.
            /// </summary>
            public string ClassId;
            /// <summary>
            /// Set only when ItemManager accepted the clone. The console command and Haldor's
            /// offers skip gems whose Item is still null.
            /// </summary>
            public GameObject Item;

            // верхний цвет, осветлённый для надписи в подсказке
            public string Color
            {
                // Each channel of Top goes through Lift before it is turned into hex. For Fenrir's
                // Fang (0.75, 0.02, 0.05) the channels become 0.8875, 0.267 and 0.2925, a lighter
                // red that stays readable on the dark tooltip.
                get { return "#" + ColorUtility.ToHtmlStringRGB(new Color(Lift(Top[0]), Lift(Top[1]), Lift(Top[2]))); }
            }

            /// <summary>
            /// Maps 0 to 0.25 and scales by 0.85, then clamps. Any channel from about 0.882 upward
            /// comes out at full 1.
            /// </summary>
            private static float Lift(float c) { return Mathf.Clamp01(0.25f + c * 0.85f); }
        }

        /// <summary>
        /// The catalog order is the order used by Texts, the console command, Haldor's offers and
        /// the ClassId lookups. Ids and prefab names must be unique: ById keeps the last entry for
        /// a repeated id. Sockets never grants more than All.Length.
        /// </summary>
        internal static readonly Gem[] All = new[]
        {
            new Gem
            {
                // C wraps three floats into the array that Top and Bottom expect. Gems without a
                // Bottom line pass null as their second colour.
                Id = "venom", Prefab = "QUAVETO_GemVenom", Slot = Slot.Weapon,
                Top = C(0.25f, 0.9f, 0.2f),
                English = "Jörmungandr's Tear", Russian = "Слеза Ёрмунганда",
                LoreEnglish = "A drop of the World Serpent's venom, hardened into stone.",
                LoreRussian = "Капля яда Мирового Змея, застывшая камнем."
            },
            new Gem
            {
                Id = "rime", Prefab = "QUAVETO_GemRime", Slot = Slot.Weapon,
                Top = C(0.15f, 0.35f, 1f),
                English = "Niflheim Rime", Russian = "Иней Нифльхейма",
                LoreEnglish = "Cold from the first world never thaws.",
                LoreRussian = "Холод первого мира не тает никогда."
            },
            new Gem
            {
                Id = "fang", Prefab = "QUAVETO_GemFang", Slot = Slot.Weapon,
                Top = C(0.75f, 0.02f, 0.05f),
                English = "Fenrir's Fang", Russian = "Клык Фенрира",
                LoreEnglish = "Broken from the jaw that will swallow Odin.",
                LoreRussian = "Обломок пасти, что проглотит Одина."
            },
            new Gem
            {
                Id = "thirst", Prefab = "QUAVETO_GemThirst", Slot = Slot.Weapon,
                Top = C(0.42f, 0.04f, 0.12f),
                English = "Hati's Thirst", Russian = "Жажда Хати",
                LoreEnglish = "The wolf chasing the moon is never full.",
                LoreRussian = "Волк, гонящий луну, не бывает сыт."
            },
            new Gem
            {
                Id = "breath", Prefab = "QUAVETO_GemBreath", Slot = Slot.Weapon,
                Top = C(0.55f, 0.85f, 1f),
                English = "Ymir's Breath", Russian = "Дыхание Имира",
                LoreEnglish = "The last breath of the frost giant, caught in ice.",
                LoreRussian = "Последний выдох ледяного великана, пойманный во льду."
            },
            new Gem
            {
                Id = "root", Prefab = "QUAVETO_GemRoot", Slot = Slot.Weapon,
                Top = C(0.05f, 0.38f, 0.1f),
                English = "Yggdrasil's Root", Russian = "Корень Иггдрасиля",
                LoreEnglish = "A splinter of the World Tree that still grows.",
                LoreRussian = "Щепа Мирового Древа, что всё ещё растёт."
            },
            new Gem
            {
                Id = "nott", Prefab = "QUAVETO_GemNott", Slot = Slot.Armor,
                Top = C(0.2f, 0.2f, 0.26f),
                English = "Nótt's Eye", Russian = "Око Нотт",
                LoreEnglish = "Night wraps its wearer closer than any mail.",
                LoreRussian = "Ночь укрывает того, кто его носит, плотнее любой кольчуги."
            },
            new Gem
            {
                Id = "skadi", Prefab = "QUAVETO_GemSkadi", Slot = Slot.Armor,
                Top = C(0.95f, 0.97f, 1f),
                English = "Skadi's Snow", Russian = "Снег Скади",
                LoreEnglish = "Snow from the huntress's mountains, hard as a shield.",
                LoreRussian = "Снег с гор охотницы, твёрдый, как щит."
            },
            new Gem
            {
                Id = "sol", Prefab = "QUAVETO_GemSol", Slot = Slot.Armor,
                Top = C(1f, 0.85f, 0.1f),
                English = "Sól's Spark", Russian = "Искра Соль",
                LoreEnglish = "A spark fallen from the sun's chariot.",
                LoreRussian = "Искра, упавшая с колесницы солнца."
            },
            new Gem
            {
                Id = "idunn", Prefab = "QUAVETO_GemIdunn", Slot = Slot.Armor,
                Top = C(1f, 0.5f, 0.5f),
                English = "Idunn's Apple", Russian = "Яблоко Идунн",
                LoreEnglish = "A seed of the apples that keep the gods young.",
                LoreRussian = "Косточка яблок, что хранят богов молодыми."
            },
            new Gem
            {
                Id = "heimdall", Prefab = "QUAVETO_GemHeimdall", Slot = Slot.Shield,
                Top = C(1f, 0.5f, 0.05f),
                English = "Heimdall's Amber", Russian = "Янтарь Хеймдалля",
                LoreEnglish = "Amber from the foot of Bifröst. Nothing gets past its keeper.",
                LoreRussian = "Янтарь от подножия Биврёста. Мимо его стража не пройти."
            },
            new Gem
            {
                Id = "ullr", Prefab = "QUAVETO_GemUllr", Slot = Slot.Shield,
                Top = C(0.55f, 0.55f, 0.6f),
                English = "Ullr's Ward", Russian = "Щит Улля",
                LoreEnglish = "Skalds call a shield Ullr's ship: whatever strikes it sails back.",
                LoreRussian = "Скальды зовут щит кораблём Улля: что в него ударит, к тому и вернётся."
            },
            new Gem
            {
                Id = "mimir", Prefab = "QUAVETO_GemMimir", Slot = Slot.Armor,
                Top = C(0.55f, 0.15f, 0.85f),
                English = "Mimir's Well", Russian = "Источник Мимира",
                LoreEnglish = "A drop of the well Odin paid an eye for.",
                LoreRussian = "Капля из источника, за который Один отдал глаз."
            },
            new Gem
            {
                Id = "freyja", Prefab = "QUAVETO_GemFreyja", Slot = Slot.Armor,
                Top = C(0.85f, 0.1f, 0.25f), Bottom = C(0.5f, 0.1f, 0.85f),
                English = "Freyja's Seiðr", Russian = "Сейд Фрейи",
                LoreEnglish = "Seiðr magic of the Vanir, bound in a stone.",
                LoreRussian = "Колдовство ванов, заключённое в камень."
            },
            new Gem
            {
                Id = "sleipnir", Prefab = "QUAVETO_GemSleipnir", Slot = Slot.Armor,
                Top = C(1f, 0.85f, 0.1f), Bottom = C(0.15f, 0.35f, 1f),
                English = "Sleipnir's Stride", Russian = "Поступь Слейпнира",
                LoreEnglish = "Struck from the rock by the eight hooves.",
                LoreRussian = "Выбит из скалы восемью копытами."
            },
            new Gem
            {
                Id = "dvalin", Prefab = "QUAVETO_GemDvalin", Slot = Slot.Pickaxe,
                Top = C(0.3f, 0.9f, 0.75f), Bottom = C(0.75f, 0.45f, 0.2f),
                English = "Dvalin's Vein", Russian = "Жила Двалина",
                LoreEnglish = "The dwarf smith hears the ore sing in the stone.",
                LoreRussian = "Кузнец-цверг слышит, как руда поёт в камне."
            },
            new Gem
            {
                Id = "ask", Prefab = "QUAVETO_GemAsk", Slot = Slot.Axe,
                Top = C(0.62f, 0.4f, 0.16f), Bottom = C(0.35f, 0.6f, 0.15f),
                English = "Ask's Heartwood", Russian = "Сердцевина Аска",
                LoreEnglish = "From the ash tree the gods made the first man of.",
                LoreRussian = "Из ясеня, из которого боги сделали первого человека."
            },
            new Gem
            {
                Id = "ran", Prefab = "QUAVETO_GemRan", Slot = Slot.Rod,
                Top = C(0.1f, 0.22f, 0.6f), Bottom = C(0.2f, 0.85f, 0.8f),
                English = "Rán's Net", Russian = "Сеть Ран",
                LoreEnglish = "A knot of the sea goddess's net. The deep gives up its best.",
                LoreRussian = "Узел сети морской богини. Глубина отдаёт лучшее."
            },
            new Gem
            {
                Id = "tyr", Prefab = "QUAVETO_GemTyr", Slot = Slot.Weapon,
                Top = C(1f, 0.22f, 0.08f), Bottom = C(0.95f, 0.75f, 0.1f),
                English = "Týr's Valor", Russian = "Доблесть Тюра",
                LoreEnglish = "The god who gave his hand to the wolf never strikes half-hearted.",
                LoreRussian = "Бог, отдавший руку волку, не бьёт вполсилы."
            },
            new Gem
            {
                Id = "huginn", Prefab = "QUAVETO_GemHuginn", Slot = Slot.Weapon,
                Top = C(0.25f, 0.15f, 0.75f), Bottom = C(0.8f, 0.82f, 0.88f),
                English = "Huginn's Feather", Russian = "Перо Хугина",
                LoreEnglish = "Odin's raven of thought is back before the thought is done.",
                LoreRussian = "Ворон-мысль Одина возвращается раньше, чем додумана мысль."
            },
            new Gem
            {
                Id = "surtr", Prefab = "QUAVETO_GemSurtr", Slot = Slot.Weapon,
                Top = C(1f, 0.7f, 0.1f), Bottom = C(0.6f, 0.03f, 0f),
                English = "Surtr's Ember", Russian = "Уголь Сурта",
                LoreEnglish = "A coal from the sword that will set the world alight.",
                LoreRussian = "Уголь с меча, что подожжёт мир."
            },
            new Gem
            {
                Id = "bodvar", Prefab = "QUAVETO_GemBodvar", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Bows },
                ClassId = "Swordsman",
                Top = C(0.1f, 0.08f, 0.08f), Bottom = C(0.75f, 0.05f, 0.05f),
                English = "Bödvar's Hide", Russian = "Шкура Бёдвара",
                LoreEnglish = "The bear-warrior fought on while his body slept.",
                LoreRussian = "Воин-медведь сражался, пока его тело спало."
            },
            new Gem
            {
                Id = "egil", Prefab = "QUAVETO_GemEgil", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Bows },
                ClassId = "Archer",
                Top = C(0.7f, 1f, 0.12f),
                English = "Egil's Arrow", Russian = "Стрела Эгиля",
                LoreEnglish = "The archer who shot an apple off his son's head never missed.",
                LoreRussian = "Лучник, сбивший яблоко с головы сына, не знал промаха."
            },
            new Gem
            {
                Id = "volund", Prefab = "QUAVETO_GemVolund", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Crossbows },
                ClassId = "Crossbowman",
                Top = C(1f, 0.15f, 0.75f),
                English = "Völund's Bolt", Russian = "Болт Вёлунда",
                LoreEnglish = "The smith of the elves forged wings; a bolt was easier.",
                LoreRussian = "Кузнец альвов выковал себе крылья; болт был проще."
            },
            new Gem
            {
                Id = "gungnir", Prefab = "QUAVETO_GemGungnir", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Spears, Skills.SkillType.Polearms },
                ClassId = "Spearman",
                Top = C(0.55f, 0.6f, 0.08f), Bottom = C(0.5f, 0.15f, 0.8f),
                English = "Shard of Gungnir", Russian = "Осколок Гунгнира",
                LoreEnglish = "A chip of Odin's spear, which never misses its mark.",
                LoreRussian = "Скол копья Одина, что не минует цели."
            },
            new Gem
            {
                Id = "galdr", Prefab = "QUAVETO_GemGaldr", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.ElementalMagic },
                ClassId = "Mage",
                Top = C(0.06f, 0.1f, 0.4f), Bottom = C(1f, 0.8f, 0.3f),
                English = "Odin's Galdr", Russian = "Гальдр Одина",
                LoreEnglish = "A spell-song the Allfather learned hanging nine nights on the tree.",
                LoreRussian = "Песнь-заклятье, что Всеотец узнал, провисев девять ночей на древе."
            },
            new Gem
            {
                Id = "nidhogg", Prefab = "QUAVETO_GemNidhogg", Slot = Slot.Armor,
                Top = C(0f, 0.55f, 0.4f), Bottom = C(0.05f, 0.08f, 0.06f),
                English = "Níðhöggr's Scale", Russian = "Чешуя Нидхёгга",
                LoreEnglish = "A scale of the dragon gnawing the World Tree's root.",
                LoreRussian = "Чешуя дракона, что грызёт корни Мирового Древа."
            },
            new Gem
            {
                Id = "vidar", Prefab = "QUAVETO_GemVidar", Slot = Slot.Shield,
                Top = C(0.85f, 0.7f, 0.45f),
                English = "Víðarr's Shoe", Russian = "Башмак Видара",
                LoreEnglish = "Leather of the shoe that will step into the wolf's jaw.",
                LoreRussian = "Кожа башмака, что наступит волку в пасть."
            },
            new Gem
            {
                Id = "hrungnir", Prefab = "QUAVETO_GemHrungnir", Slot = Slot.Armor, ClassId = "Tank",
                Top = C(0.35f, 0.45f, 0.6f), Bottom = C(0.8f, 0.1f, 0.1f),
                English = "Hrungnir's Stone", Russian = "Твердь Хрунгнира",
                LoreEnglish = "The giant with a heart of stone held a stone shield.",
                LoreRussian = "Великан с каменным сердцем держал каменный щит."
            },
            new Gem
            {
                Id = "mjolnir", Prefab = "QUAVETO_GemMjolnir", Slot = Slot.Weapon,
                Top = C(0.7f, 0.95f, 1f), Bottom = C(1f, 0.95f, 0.3f),
                English = "Mjölnir's Spark", Russian = "Искра Мьёльнира",
                LoreEnglish = "Where the hammer strikes, the sky answers.",
                LoreRussian = "Куда бьёт молот, туда отвечает небо."
            },
            new Gem
            {
                Id = "baldr", Prefab = "QUAVETO_GemBaldr", Slot = Slot.Weapon,
                Top = C(1f, 1f, 0.85f), Bottom = C(1f, 0.85f, 0.55f),
                English = "Baldr's Light", Russian = "Свет Бальдра",
                LoreEnglish = "The brightest of the gods; the dead cannot bear his light.",
                LoreRussian = "Светлейший из богов; мёртвые не выносят его света."
            },
            new Gem
            {
                Id = "garm", Prefab = "QUAVETO_GemGarm", Slot = Slot.Weapon,
                Top = C(0.45f, 0.2f, 0.1f), Bottom = C(0.15f, 0.02f, 0.02f),
                English = "Garmr's Claw", Russian = "Коготь Гарма",
                LoreEnglish = "The hound at Hel's gate goes for the weakest.",
                LoreRussian = "Пёс у ворот Хель бросается на слабейшего."
            },
            new Gem
            {
                Id = "loki", Prefab = "QUAVETO_GemLoki", Slot = Slot.Weapon,
                Top = C(0.2f, 0.75f, 0.35f), Bottom = C(0.1f, 0.05f, 0.2f),
                English = "Loki's Shadow", Russian = "Тень Локи",
                LoreEnglish = "The trickster never strikes where he is looked for.",
                LoreRussian = "Обманщик бьёт не там, где его ждут."
            },
            new Gem
            {
                Id = "magni", Prefab = "QUAVETO_GemMagni", Slot = Slot.Weapon,
                Top = C(0.6f, 0.62f, 0.65f), Bottom = C(1f, 0.45f, 0.1f),
                English = "Magni's Weight", Russian = "Тяжесть Магни",
                LoreEnglish = "Thor's son, three nights old, lifted the giant's leg off his father.",
                LoreRussian = "Сын Тора трёх ночей от роду поднял ногу великана с отца."
            },
            new Gem
            {
                Id = "hel", Prefab = "QUAVETO_GemHel", Slot = Slot.Weapon,
                Top = C(0.85f, 0.85f, 0.9f), Bottom = C(0.08f, 0.08f, 0.12f),
                English = "Hel's Harvest", Russian = "Жатва Хель",
                LoreEnglish = "Half alive, half dead, she takes her share and gives a share back.",
                LoreRussian = "Наполовину живая, наполовину мёртвая — берёт свою долю и отдаёт долю назад."
            },
            new Gem
            {
                Id = "bergelmir", Prefab = "QUAVETO_GemBergelmir", Slot = Slot.Armor,
                Top = C(0.3f, 0.75f, 0.95f), Bottom = C(1f, 0.35f, 0.15f),
                English = "Bergelmir's Heart", Russian = "Сердце Бергельмира",
                LoreEnglish = "The one giant who lived through Ymir's flood of blood.",
                LoreRussian = "Единственный великан, переживший кровавый потоп Имира."
            },
            new Gem
            {
                Id = "aegir", Prefab = "QUAVETO_GemAegir", Slot = Slot.Armor,
                Top = C(0.1f, 0.55f, 0.55f), Bottom = C(0.9f, 0.95f, 0.95f),
                English = "Ægir's Cauldron", Russian = "Котёл Эгира",
                LoreEnglish = "The sea giant brews ale for the gods, and the cauldron is never empty.",
                LoreRussian = "Морской великан варит богам пиво, и котёл не пустеет."
            },
            new Gem
            {
                Id = "frigg", Prefab = "QUAVETO_GemFrigg", Slot = Slot.Armor,
                Top = C(1f, 0.65f, 0.45f), Bottom = C(0.75f, 0.25f, 0.35f),
                English = "Frigg's Hearth", Russian = "Очаг Фригг",
                LoreEnglish = "The queen of Asgard spins by the fire, and the house rests.",
                LoreRussian = "Царица Асгарда прядёт у огня, и в доме покой."
            },
            new Gem
            {
                Id = "valkyrie", Prefab = "QUAVETO_GemValkyrie", Slot = Slot.Armor,
                Top = C(0.9f, 0.9f, 0.95f), Bottom = C(0.45f, 0.65f, 0.95f),
                English = "Valkyrie's Feather", Russian = "Перо валькирии",
                LoreEnglish = "Shed by a swan-maiden; who wears it lands softly.",
                LoreRussian = "Обронено девой-лебедем; кто его носит, приземляется мягко."
            },
            new Gem
            {
                Id = "njord", Prefab = "QUAVETO_GemNjord", Slot = Slot.Armor,
                Top = C(0.15f, 0.6f, 0.35f), Bottom = C(0.05f, 0.3f, 0.5f),
                English = "Njörðr's Gift", Russian = "Дар Ньёрда",
                LoreEnglish = "The lord of the shore lends the sea's strength to those who swim.",
                LoreRussian = "Владыка берега даёт силу моря тем, кто плывёт."
            },
            new Gem
            {
                Id = "hod", Prefab = "QUAVETO_GemHod", Slot = Slot.Armor,
                Top = C(0.35f, 0.3f, 0.45f),
                English = "Höðr's Whisper", Russian = "Шёпот Хёда",
                LoreEnglish = "The blind god moves unheard and unseen.",
                LoreRussian = "Слепой бог ходит неслышно и незримо."
            },
            new Gem
            {
                Id = "sigyn", Prefab = "QUAVETO_GemSigyn", Slot = Slot.Shield,
                Top = C(0.7f, 0.6f, 0.9f), Bottom = C(0.95f, 0.95f, 1f),
                English = "Sigyn's Bowl", Russian = "Чаша Сигюн",
                LoreEnglish = "She holds the bowl over the bound Loki and never tires.",
                LoreRussian = "Она держит чашу над скованным Локи и не устаёт."
            },
            new Gem
            {
                Id = "volva", Prefab = "QUAVETO_GemVolva", Slot = Slot.Armor,
                Top = C(0.95f, 0.3f, 0.75f), Bottom = C(0.2f, 0.9f, 0.95f),
                English = "Völva's Eye", Russian = "Око Вёльвы",
                LoreEnglish = "The seeress saw the fate of the gods; who wears her eye sees their own path further.",
                LoreRussian = "Провидица видела судьбу богов; кто носит её око, видит свой путь дальше."
            },
            new Gem
            {
                Id = "saehrimnir", Prefab = "QUAVETO_GemSaehrimnir", Slot = Slot.Armor,
                Top = C(0.95f, 0.45f, 0.12f), Bottom = C(1f, 0.85f, 0.35f),
                English = "Sæhrímnir's Feast", Russian = "Пир Сехримнира",
                LoreEnglish = "The boar of Valhalla is eaten every evening and whole again by morning.",
                LoreRussian = "Вепря Вальхаллы съедают каждый вечер, а к утру он снова цел."
            },
            new Gem
            {
                Id = "draupnir", Prefab = "QUAVETO_GemDraupnir", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Clubs },
                ClassId = "Priest",
                Top = C(1f, 0.84f, 0.35f), Bottom = C(0.96f, 0.95f, 0.88f),
                English = "Draupnir's Ring", Russian = "Кольцо Драупнир",
                LoreEnglish = "Odin laid the ring on Baldr's pyre; every ninth night it drips eight more.",
                LoreRussian = "Один положил кольцо на костёр Бальдра; каждую девятую ночь с него капают ещё восемь."
            },
            new Gem
            {
                Id = "naglfar", Prefab = "QUAVETO_GemNaglfar", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Knives },
                ClassId = "Necromancer",
                Top = C(0.86f, 0.82f, 0.68f), Bottom = C(0.08f, 0.32f, 0.14f),
                English = "Naglfar's Nail", Russian = "Гвоздь Нагльфара",
                LoreEnglish = "A nail of the ship built from the dead's nails; it sails at the end of the world.",
                LoreRussian = "Гвоздь из борта корабля, собранного из ногтей мертвецов; он отплывёт в конце мира."
            },
            new Gem
            {
                Id = "gleipnir", Prefab = "QUAVETO_GemGleipnir", Slot = Slot.Weapon,
                Weapons = new[] { Skills.SkillType.Bows, Skills.SkillType.Crossbows },
                ClassId = "Beastmaster",
                Top = C(0.62f, 0.66f, 0.72f), Bottom = C(0.55f, 0.32f, 0.12f),
                English = "Gleipnir's Fetter", Russian = "Путы Глейпнир",
                LoreEnglish = "A link of the fetter the dwarves made from a cat's step and a fish's breath; even Fenrir could not break it.",
                LoreRussian = "Звено пут, что цверги сплели из шума кошачьих шагов и дыхания рыб; даже Фенрир не смог их порвать."
            },
        };

        /// <summary>
        /// Filled by the static constructor with ordinal, case-sensitive keys. Of uses it to turn
        /// stored tokens back into gems, so a token in another case is not found.
        /// </summary>
        private static readonly Dictionary<string, Gem> ById = new Dictionary<string, Gem>(StringComparer.Ordinal);
        /// <summary>
        /// Maps the localization token in m_name to its gem. It is filled only for prefabs that
        /// were added, so GemOf finds nothing before Register succeeds.
        /// </summary>
        private static readonly Dictionary<string, Gem> ByName = new Dictionary<string, Gem>(StringComparer.Ordinal);
        /// <summary>
        /// Every entry stays null until Bind runs. Readers use ?. with a fallback equal to the
        /// bound default, so the code works unbound with the default numbers.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _sockets;
        private static ConfigEntry<float> _venomPercent, _venomSeconds, _venomMax;
        private static ConfigEntry<float> _rimeFrost, _rimeSlow, _rimeSeconds;
        private static ConfigEntry<float> _fangChance, _fangMultiplier;
        private static ConfigEntry<float> _thirstPercent, _thirstCap;
        private static ConfigEntry<float> _breathChance, _breathRadius, _breathDamage, _breathSlow, _breathSlowSeconds, _breathCooldown;
        private static ConfigEntry<float> _rootChance, _rootSeconds, _rootImmunity;
        private static ConfigEntry<float> _nottArmor, _skadiResist, _solStamina, _idunnHealth, _heimdallBlock, _ullrReflect, _mimirEitr, _freyjaEitr, _sleipnirSpeed;
        private static ConfigEntry<float> _dvalinOre, _dvalinCarry;
        private static ConfigEntry<float> _askChop, _askChance;
        private static ConfigEntry<int> _askExtra;
        private static ConfigEntry<float> _ranStamina, _ranChance;
        private static ConfigEntry<float> _tyrDamage, _huginnSpeed, _surtrChance, _surtrFire, _surtrBurn, _surtrSeconds;
        private static ConfigEntry<float> _classBoost, _classTalentAdrenaline, _classTalentReserve;
        private static ConfigEntry<float> _nidhoggArmor, _vidarSlow;
        private static ConfigEntry<float> _mjolnirChance, _mjolnirDamage, _mjolnirRadius;
        private static ConfigEntry<int> _mjolnirJumps;
        private static ConfigEntry<float> _baldrSpirit, _garmDamage, _garmHealth, _lokiBackstab, _magniStagger, _helStamina, _helHealth;
        private static ConfigEntry<float> _bergelmirResist, _aegirFood, _friggRested, _valkyrieFall, _njordSwim, _hodStealth, _sigynBlock;
        private static ConfigEntry<int> _volvaRanks;
        private static ConfigEntry<float> _saehrimnirFood;
        private static ConfigEntry<bool> _sold;
        private static ConfigEntry<int> _price;
        private static ConfigEntry<string> _soldAfter;

        /// <summary>
        /// Parsed, sorted (level, sockets) pairs from SocketsByLevel. Bind sets it to null when
        /// that setting changes, and Sockets rebuilds it on the next call.
        /// </summary>
        private static int[][] _socketSteps;
        /// <summary>
        /// Becomes true only when at least one gem prefab was added. It stops a second Register,
        /// and it gates insertion, the console command and Haldor's offers.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Status effect templates built in Register. ApplyEffects rewrites their speed and
        /// duration whenever a related setting changes, so no new registration is needed.
        /// </summary>
        private static SE_Stats _rimeSe;
        private static SE_Stats _breathSe;
        private static SE_Stats _rootSe;

        /// <summary>
        /// Reflection handles to private InventoryGui members used by InsertPatch. Each is checked
        /// for null before use, so a missing member turns insertion off instead of throwing.
        /// </summary>
        private static readonly FieldInfo DragGoField = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly MethodInfo SetupDragMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo UpdateCraftingMethod = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        /// <summary>
        /// A delegate bound to Humanoid.GetCurrentBlocker, read by the Ullr and Sigyn block patches
        /// to learn which item is blocking.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker = Shared.BindMethod<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

        /// <summary>
        /// True while Breath or Mjolnir deal their own hits. WeaponHitPatch returns at once for
        /// those hits, so the extra damage cannot trigger the weapon gems again.
        /// </summary>
        private static bool _inBurst;
        /// <summary>
        /// Time before which no new Ymir's Breath burst may start. It is set only when a burst
        /// actually happens.
        /// </summary>
        private static float _nextBreath;
        /// <summary>
        /// Frame stamps. A swing that hits several characters calls Damage several times in one
        /// frame, and these stamps let Breath and Thirst act only on the first of those calls.
        /// </summary>
        private static int _breathFrame = -1;
        private static int _thirstFrame = -1;
        /// <summary>
        /// ZDOID to the time until which that character cannot be rooted again. It is cleared all
        /// at once when it grows past 200 entries, so older immunities can end early.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> RootImmune = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scratch list shared by Breath and Mjolnir. Each clears it before filling it, and they
        /// run one after the other inside the same prefix.
        /// </summary>
        private static readonly List<Character> Around = new List<Character>();
        /// <summary>
        /// Time of the last Worn rebuild. It starts at -1 so the first WornCount call always
        /// rebuilds.
        /// </summary>
        private static float _countsAt = -1f;
        private static readonly Dictionary<string, int> Worn = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Cache for Dvalin's carry bonus: _carry holds the last inventory scan and _carryAt its
        /// time, refreshed at most every 0.5 s.
        /// </summary>
        private static float _carryAt = -1f;
        private static bool _carry;
        /// <summary>
        /// Typed accessors for the private m_nview of trees, logs and stumps. Chop reads the synced
        /// health from their ZDO through them.
        /// </summary>
        private static readonly AccessTools.FieldRef<TreeBase, ZNetView> TreeViewRef = Shared.FieldRef<TreeBase, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TreeLog, ZNetView> LogViewRef = Shared.FieldRef<TreeLog, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Destructible, ZNetView> StumpViewRef = Shared.FieldRef<Destructible, ZNetView>("m_nview");
        /// <summary>
        /// A delegate bound to FishingFloat.GetOwner, used to find whose rod a float belongs to.
        /// </summary>
        private static readonly Func<FishingFloat, Character> FloatOwner = Shared.BindMethod<Func<FishingFloat, Character>>(AccessTools.Method(typeof(FishingFloat), "GetOwner"));
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItemRef = Shared.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacterRef = Shared.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimAnimatorRef = Shared.FieldRef<CharacterAnimEvent, Animator>("m_animator");
        /// <summary>
        /// Attack speed factor computed in HastePatch on each fixed update of the local player's
        /// animation events, and read by HasteEventPatch.
        /// </summary>
        private static float _haste = 1f;
        /// <summary>
        /// A hit type value that the code uses only as a marker. Surtr sets it on the outgoing hit,
        /// and SurtrTagPatch recognises it and puts PlayerHit back.
        /// </summary>
        internal const HitData.HitType SurtrTag = (HitData.HitType)214;
        /// <summary>
        /// True only while RPC_Damage runs for a hit that carried SurtrTag. SurtrBurnPatch reads it
        /// to give that hit's burning its own length.
        /// </summary>
        private static bool _surtrBurning;
        /// <summary>
        /// Stamina factor for the current BlockAttack call. SigynScope sets it and clears it again,
        /// and SigynStaminaPatch applies it to UseStamina.
        /// </summary>
        private static float _blockStamina = 1f;

        /// <summary>
        /// Config section shared by every entry that Bind creates.
        /// </summary>
        private const string Section = "Gems";
        /// <summary>
        /// Custom data key whose value is the comma-separated list of gem ids set into an item.
        /// </summary>
        internal const string Key = "quaveto_gems";

        /// <summary>
        /// Weapon, Shield, Pickaxe, Axe and Rod each match one kind of item. Armor falls to the
        /// default branch in Fits and SlotText, where it accepts armor pieces and shields.
        /// </summary>
        internal enum Slot { Weapon, Armor, Shield, Pickaxe, Axe, Rod }

        /// <summary>
        /// Fills ById once, before any other static member of Gems is used.
        /// </summary>
        static Gems()
        {
            foreach (Gem gem in All) ById[gem.Id] = gem;
        }

        /// <summary>
        /// Reads true before Bind runs, so the checks that use Enabled pass until the setting
        /// exists.
        /// </summary>
        internal static bool Enabled { get { return _enabled == null || _enabled.Value; } }

        /// <summary>
        /// These clamps repeat the ranges of VenomSeconds and VenomMaxSeconds for callers outside
        /// this class, with 6 and 12 as the defaults when unbound.
        /// </summary>
        internal static float VenomSeconds { get { return Mathf.Clamp(_venomSeconds?.Value ?? 6f, 1f, 60f); } }
        internal static float VenomMaxSeconds { get { return Mathf.Clamp(_venomMax?.Value ?? 12f, 1f, 600f); } }

        /// <summary>
        /// Builds one RGB triple for the catalog's Top and Bottom fields.
        /// </summary>
        private static float[] C(float r, float g, float b) { return new[] { r, g, b }; }

        /// <summary>
        /// Binds every setting in declaration order. The order counter goes up by one per entry so
        /// the entries keep this order. Settings that feed the status effect templates are hooked
        /// at the end to ApplyEffects; the others are read when they are used.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Increased by each bind. Float takes it by ref, so the int entries bound directly and
            // the float entries share one sequence.
            int order = 0;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, weapons, armor, shields, pickaxes, axes and the fishing rod have sockets for the Gems of the Aesir that chieftains drop ([Chieftains]). A gem works only set into an item: drag it by hand onto the item in your inventory at the Forge of Potential (Meadows gear also at the workbench); it always goes in and the level stays. One gem of a kind per item; gems never come out. False turns the gems' effects and putting them in off; gems already in items stay there. The server value wins. RU: Если true, у оружия, брони, щитов, кирок, топоров и удочки есть гнёзда для Самоцветов асов, которые роняют вожаки ([Chieftains]). Самоцвет действует, только когда вставлен в вещь: вручную перетащите его на вещь в инвентаре у Кузницы возможностей (вещи Лугов — и у верстака); он вставляется всегда, уровень не меняется. Один самоцвет каждого вида на вещь; вынуть самоцвет нельзя. False отключает действие самоцветов и вставку; уже вставленные остаются в вещах. Решает сервер.",
                true, order++, null, null, null);
            // Pairs are read by Sockets. A pair that does not parse is skipped, so a typo only
            // removes that step.
            _sockets = ConfigCategories.BindConfig(config, Section, "SocketsByLevel", "1:1, 6:2, 11:3, 21:4, 31:5",
                "EN: Sockets by the item's level: level:sockets pairs, comma-separated, each from that level on. 1:1, 6:2, 11:3, 21:4, 31:5 = 1 socket up to level 5, 2 at 6-10, 3 at 11-20, 4 at 21-30, 5 from 31. When an item loses a level and with it a socket, the last gem put in is destroyed. RU: Гнёзда по уровню вещи: пары уровень:гнёзда через запятую, каждая с этого уровня. 1:1, 6:2, 11:3, 21:4, 31:5 — 1 гнездо до 5-го уровня, 2 на 6–10-м, 3 на 11–20-м, 4 на 21–30-м, 5 с 31-го. Если вещь теряет уровень и с ним гнездо, последний вставленный самоцвет разрушается.",
                true, order++, null, null, null);
            // Clears the parsed steps so the next Sockets call rereads the new value.
            _sockets.SettingChanged += (_, __) => _socketSteps = null;

            // Each call below binds one float with its range. The percent values are divided by
            // 100 later through Pct, never here.
            _venomPercent = Float(config, "VenomPoisonPercent", 25f, 0f, 500f, ref order,
                "Jörmungandr's Tear: poison added to a hit, in percent of the hit's damage.",
                "Слеза Ёрмунганда: яд к удару в процентах от урона удара.");
            _venomSeconds = Float(config, "VenomSeconds", 6f, 1f, 60f, ref order,
                "Jörmungandr's Tear: seconds the poison of one hit lasts; a new hit adds its poison and its seconds to what is left.",
                "Слеза Ёрмунганда: сколько секунд действует яд одного удара; новый удар прибавляет свой яд и свои секунды к оставшимся.");
            _venomMax = Float(config, "VenomMaxSeconds", 12f, 1f, 600f, ref order,
                "Jörmungandr's Tear: the stacked poison never lasts longer than this; its damage still adds up.",
                "Слеза Ёрмунганда: сложенный яд не длится дольше этого; урон всё равно складывается.");
            _rimeFrost = Float(config, "RimeFrostPercent", 30f, 0f, 500f, ref order,
                "Niflheim Rime: frost added to a hit, in percent of the hit's damage.",
                "Иней Нифльхейма: мороз к удару в процентах от урона удара.");
            _rimeSlow = Float(config, "RimeSlowPercent", 30f, 0f, 90f, ref order,
                "Niflheim Rime: the target moves this percent slower; a new hit only renews it.",
                "Иней Нифльхейма: цель двигается на столько процентов медленнее; новый удар только продлевает.");
            _rimeSeconds = Float(config, "RimeSlowSeconds", 3f, 0.5f, 30f, ref order,
                "Niflheim Rime: seconds the slow lasts.", "Иней Нифльхейма: сколько секунд длится замедление.");
            _fangChance = Float(config, "FangChancePercent", 20f, 0f, 100f, ref order,
                "Fenrir's Fang: chance of a hit dealing FangMultiplier times its damage.",
                "Клык Фенрира: шанс, что удар нанесёт урон, умноженный на FangMultiplier.");
            _fangMultiplier = Float(config, "FangMultiplier", 2f, 1f, 10f, ref order,
                "Fenrir's Fang: how many times the damage of a lucky hit.", "Клык Фенрира: во сколько раз больше урон удачного удара.");
            _thirstPercent = Float(config, "ThirstLifestealPercent", 5f, 0f, 100f, ref order,
                "Hati's Thirst: health back in percent of the damage the hit deals after the target's resistances; only the main target of a swing or a volley.",
                "Жажда Хати: возврат здоровья в процентах от урона удара после сопротивлений цели; только с основной цели удара или залпа.");
            _thirstCap = Float(config, "ThirstMaxHealthPercent", 10f, 0f, 100f, ref order,
                "Hati's Thirst: at most this percent of your max health per hit.",
                "Жажда Хати: не больше этого процента вашего здоровья за удар.");
            _breathChance = Float(config, "BreathChancePercent", 20f, 0f, 100f, ref order,
                "Ymir's Breath: chance of a frost burst around the target on a hit, at most once per BreathCooldownSeconds.",
                "Дыхание Имира: шанс ледяного взрыва вокруг цели при ударе, не чаще раза в BreathCooldownSeconds.");
            _breathRadius = Float(config, "BreathRadius", 5f, 1f, 20f, ref order, "Ymir's Breath: radius of the burst in meters.", "Дыхание Имира: радиус взрыва в метрах.");
            _breathDamage = Float(config, "BreathDamagePercent", 50f, 0f, 500f, ref order,
                "Ymir's Breath: frost of the burst to every enemy in the radius, in percent of the hit's damage.",
                "Дыхание Имира: мороз взрыва каждому врагу в радиусе в процентах от урона удара.");
            _breathSlow = Float(config, "BreathSlowPercent", 50f, 0f, 90f, ref order,
                "Ymir's Breath: how much slower the enemies in the burst move, in percent.",
                "Дыхание Имира: на сколько процентов медленнее двигаются враги во взрыве.");
            _breathSlowSeconds = Float(config, "BreathSlowSeconds", 1f, 0.2f, 10f, ref order,
                "Ymir's Breath: seconds the slow lasts.", "Дыхание Имира: сколько секунд длится замедление.");
            _breathCooldown = Float(config, "BreathCooldownSeconds", 1f, 0f, 30f, ref order,
                "Ymir's Breath: the burst comes at most once in this many seconds.",
                "Дыхание Имира: взрыв не чаще раза в столько секунд.");
            _rootChance = Float(config, "RootChancePercent", 15f, 0f, 100f, ref order,
                "Yggdrasil's Root: chance to root the target in place; never bosses or chieftains.",
                "Корень Иггдрасиля: шанс обездвижить цель; не действует на боссов и вожаков.");
            _rootSeconds = Float(config, "RootSeconds", 1.5f, 0.2f, 10f, ref order,
                "Yggdrasil's Root: seconds the target stays rooted (shorter than the nature Splitner's root).",
                "Корень Иггдрасиля: сколько секунд цель обездвижена (короче, чем корни природного Сплитнера).");
            _rootImmunity = Float(config, "RootImmunitySeconds", 7f, 0f, 60f, ref order,
                "Yggdrasil's Root: after a root the same target cannot be rooted again for this many seconds.",
                "Корень Иггдрасиля: после корней ту же цель нельзя обездвижить столько секунд.");
            _nottArmor = Float(config, "NottArmorPercent", 25f, 0f, 200f, ref order,
                "Nótt's Eye: the item's armor goes up by this percent.", "Око Нотт: броня вещи растёт на этот процент.");
            _skadiResist = Float(config, "SkadiResistPercent", 10f, 0f, 90f, ref order,
                "Skadi's Snow: pierce and blunt damage you take is this percent less (each worn gem adds its own, up to 90).",
                "Снег Скади: колющий и дробящий урон по вам на этот процент меньше (каждый надетый самоцвет добавляет свой, до 90).");
            _solStamina = Float(config, "SolStaminaRegenPercent", 25f, 0f, 500f, ref order,
                "Sól's Spark: stamina regen goes up by this percent (the game's rules stay: none while attacking or swimming).",
                "Искра Соль: восстановление выносливости больше на этот процент (правила игры прежние: не идёт при атаке и плавании).");
            _idunnHealth = Float(config, "IdunnHealthRegenPercent", 25f, 0f, 500f, ref order,
                "Idunn's Apple: health regen goes up by this percent.", "Яблоко Идунн: восстановление здоровья больше на этот процент.");
            _heimdallBlock = Float(config, "HeimdallBlockPercent", 20f, 0f, 500f, ref order,
                "Heimdall's Amber (shields): block power, and with it the parry, goes up by this percent.",
                "Янтарь Хеймдалля (щиты): сила блока, а с ней и парирование, больше на этот процент.");
            _ullrReflect = Float(config, "UllrReflectPercent", 30f, 0f, 500f, ref order,
                "Ullr's Ward (shields): a blocked hit sends this percent of its damage back to the attacker; not to bosses or chieftains.",
                "Щит Улля (щиты): заблокированный удар возвращает атакующему этот процент своего урона; не боссам и не вожакам.");
            _mimirEitr = Float(config, "MimirEitrRegenPercent", 30f, 0f, 500f, ref order,
                "Mimir's Well: eitr regen goes up by this percent.", "Источник Мимира: восстановление эйтра больше на этот процент.");
            _freyjaEitr = Float(config, "FreyjaEitr", 50f, 0f, 1000f, ref order, "Freyja's Seiðr: max eitr added.", "Сейд Фрейи: прибавка к наибольшему эйтру.");
            _sleipnirSpeed = Float(config, "SleipnirRunSpeedPercent", 5f, 0f, 100f, ref order,
                "Sleipnir's Stride: movement speed goes up by this percent, counted with the gear's own speed modifiers (the item tooltips' total shows it).",
                "Поступь Слейпнира: скорость передвижения больше на этот процент, вместе с модификаторами скорости снаряжения (её показывает «Всего» в подсказках вещей).");
            _dvalinOre = Float(config, "DvalinOreDamagePercent", 25f, 0f, 500f, ref order,
                "Dvalin's Vein (pickaxes): the pickaxe's hits on ore deposits deal this percent more.",
                "Жила Двалина (кирки): удары киркой по рудным жилам на этот процент сильнее.");
            _dvalinCarry = Float(config, "DvalinCarryWeight", 100f, 0f, 2000f, ref order,
                "Dvalin's Vein (pickaxes): carry weight added while a pickaxe with it is in the inventory (once, however many).",
                "Жила Двалина (кирки): прибавка к переносимому весу, пока кирка с ней в инвентаре (один раз, сколько бы их ни было).");
            _askChop = Float(config, "AskChopDamagePercent", 25f, 0f, 500f, ref order,
                "Ask's Heartwood (axes): chopping trees, logs and stumps deals this percent more.",
                "Сердцевина Аска (топоры): рубка деревьев, брёвен и пней на этот процент сильнее.");
            _askChance = Float(config, "AskExtraChancePercent", 25f, 0f, 100f, ref order,
                "Ask's Heartwood (axes): when your hit fells a tree or breaks a log or stump, chance of AskExtraAmount more of each wood, resin and feathers it drops.",
                "Сердцевина Аска (топоры): когда ваш удар валит дерево или разбивает бревно или пень, шанс получить ещё AskExtraAmount каждой древесины, смолы и перьев из его добычи.");
            // Integer settings cannot go through Float, so they are bound directly with an int
            // range. The same pattern is used for MjolnirJumps and VolvaTreeRanks.
            _askExtra = ConfigCategories.BindConfig(config, Section, "AskExtraAmount", 2,
                "EN: Ask's Heartwood (axes): how many more of each. RU: Сердцевина Аска (топоры): сколько ещё каждого.",
                true, order++, new AcceptableValueRange<int>(0, 50), null, null);
            _ranStamina = Float(config, "RanStaminaPercent", 25f, 0f, 90f, ref order,
                "Rán's Net (fishing rod): fishing takes this percent less stamina.", "Сеть Ран (удочка): рыбалка тратит на этот процент меньше выносливости.");
            _ranChance = Float(config, "RanBetterFishChancePercent", 10f, 0f, 100f, ref order,
                "Rán's Net (fishing rod): chance that a caught fish is one level better (up to the fish's top level).",
                "Сеть Ран (удочка): шанс, что пойманная рыба на уровень лучше (до наибольшего уровня рыбы).");
            _tyrDamage = Float(config, "TyrDamagePercent", 10f, 0f, 500f, ref order,
                "Týr's Valor (weapons): the weapon's damage, every type, goes up by this percent (its tooltip shows it).",
                "Доблесть Тюра (оружие): урон оружия, всех типов, больше на этот процент (видно в подсказке оружия).");
            _huginnSpeed = Float(config, "HuginnAttackSpeedPercent", 15f, 0f, 100f, ref order,
                "Huginn's Feather (weapons): attacks, the bow's draw and the crossbow's reload are this percent faster; stamina costs stay.",
                "Перо Хугина (оружие): атаки, натяжение лука и перезарядка арбалета на этот процент быстрее; расход выносливости прежний.");
            _surtrChance = Float(config, "SurtrChancePercent", 15f, 0f, 100f, ref order,
                "Surtr's Ember (weapons): chance that a hit also burns.", "Уголь Сурта (оружие): шанс, что удар ещё и обожжёт.");
            _surtrFire = Float(config, "SurtrFirePercent", 50f, 0f, 500f, ref order,
                "Surtr's Ember: fire dealt at once, in percent of the hit's damage (the target's fire resistance counts).",
                "Уголь Сурта: урон огнём сразу в процентах от урона удара (сопротивление цели огню учитывается).");
            _surtrBurn = Float(config, "SurtrBurnPercent", 50f, 0f, 500f, ref order,
                "Surtr's Ember: burning over SurtrBurnSeconds, in percent of the hit's damage.",
                "Уголь Сурта: горение за SurtrBurnSeconds в процентах от урона удара.");
            _surtrSeconds = Float(config, "SurtrBurnSeconds", 3f, 1f, 30f, ref order, "Surtr's Ember: seconds the burning lasts.", "Уголь Сурта: сколько секунд длится горение.");
            _classBoost = Float(config, "ClassGemPassivePercent", 50f, 0f, 500f, ref order,
                "Class gems (Bödvar's Hide - Swordsman, swords (with the talent tree also axes, clubs, knives and bows); Egil's Arrow - Archer, bows; Völund's Bolt - Crossbowman, crossbows; Shard of Gungnir - Spearman, spears and atgeirs; Odin's Galdr - Mage, staffs; Hrungnir's Stone - Tank, armor and shields): one level more of the class's passive, its effect numbers this percent higher (chances, damage shares, regen, pierce, reload, heal, armor; not rests, lengths, adrenaline or Berserk's damage taken). Only with the class amulet on and the passive opened; the weapon gem while that weapon is in hand. Several do not add up.",
                "Самоцветы классов (Шкура Бёдвара — Мечник, мечи (с древом талантов ещё топоры, дубины, ножи и луки); Стрела Эгиля — Лучник, луки; Болт Вёлунда — Арбалетчик, арбалеты; Осколок Гунгнира — Копьеносец, копья и атгейры; Гальдр Одина — Маг, посохи; Твердь Хрунгнира — Танк, броня и щиты): пассивка класса на уровень выше, её числа больше на этот процент (шансы, доли урона, реген, колющий урон, перезарядка, лечение, броня; не отдых, не длительность, не адреналин и не получаемый урон Берсерка). Только с амулетом класса и открытой пассивкой; оружейный — пока это оружие в руках. Несколько не складываются.");
            _classTalentAdrenaline = Float(config, "ClassGemTalentAdrenaline", 1f, 0f, 100f, ref order,
                "Class gem of a class with a talent tree (from 2.0.63: Völund's Bolt, the crossbowman): adrenaline the amulet gains every second more, with the class amulet on and the gem in the weapon in hand.",
                "Самоцвет класса с древом талантов (с 2.0.63 — Болт Вёлунда, арбалетчик): на сколько больше адреналина в секунду набирает амулет, когда он надет, а самоцвет в оружии в руках.");
            _classTalentReserve = Float(config, "ClassGemTalentReserve", 50f, 0f, 1000f, ref order,
                "Class gem of a class with a talent tree: adrenaline the amulet holds more (a reserve), on the same terms.",
                "Самоцвет класса с древом талантов: на сколько больше адреналина вмещает амулет (запас), на тех же условиях.");
            _nidhoggArmor = Float(config, "NidhoggArmor", 50f, 0f, 1000f, ref order,
                "Níðhöggr's Scale (armor and shields): armor added by each worn item with it.",
                "Чешуя Нидхёгга (броня и щиты): прибавка к броне от каждой надетой вещи с ней.");
            _vidarSlow = Float(config, "VidarShieldSlowPercent", 50f, 0f, 100f, ref order,
                "Víðarr's Shoe (shields): the shield's own slow on movement is this percent smaller (100 = none).",
                "Башмак Видара (щиты): замедление передвижения от самого щита меньше на этот процент (100 — нет совсем).");
            _mjolnirChance = Float(config, "MjolnirChancePercent", 10f, 0f, 100f, ref order,
                "Mjölnir's Spark (weapons): chance that a hit calls lightning on the target, which then jumps to enemies nearby.",
                "Искра Мьёльнира (оружие): шанс, что удар вызовет молнию в цель, и она перескочит на врагов рядом.");
            _mjolnirDamage = Float(config, "MjolnirDamagePercent", 40f, 0f, 500f, ref order,
                "Mjölnir's Spark: lightning to the target and to each enemy it jumps to, in percent of the hit's damage.",
                "Искра Мьёльнира: молния цели и каждому врагу, на которого она перескочит, в процентах от урона удара.");
            _mjolnirJumps = ConfigCategories.BindConfig(config, Section, "MjolnirJumps", 2,
                "EN: Mjölnir's Spark: how many more enemies the lightning jumps to. RU: Искра Мьёльнира: на скольких ещё врагов перескакивает молния.",
                true, order++, new AcceptableValueRange<int>(0, 10), null, null);
            _mjolnirRadius = Float(config, "MjolnirRadius", 6f, 1f, 30f, ref order,
                "Mjölnir's Spark: how far from the target the lightning jumps, in meters.",
                "Искра Мьёльнира: на каком расстоянии от цели перескакивает молния, в метрах.");
            _baldrSpirit = Float(config, "BaldrSpiritPercent", 20f, 0f, 500f, ref order,
                "Baldr's Light (weapons): spirit damage added to a hit, in percent of its damage; the game's spirit hurts only the undead (skeletons, draugr, ghosts, Bonemass).",
                "Свет Бальдра (оружие): урон духом к удару в процентах от его урона; дух в игре ранит только нежить (скелетов, драугров, призраков, Костемасса).");
            _garmDamage = Float(config, "GarmDamagePercent", 30f, 0f, 500f, ref order,
                "Garmr's Claw (weapons): hits on a target below GarmHealthPercent of its health deal this percent more.",
                "Коготь Гарма (оружие): удары по цели, у которой меньше GarmHealthPercent здоровья, сильнее на этот процент.");
            _garmHealth = Float(config, "GarmHealthPercent", 30f, 1f, 100f, ref order,
                "Garmr's Claw: below this percent of its health a target counts as weak.",
                "Коготь Гарма: ниже этого процента здоровья цель считается слабой.");
            _lokiBackstab = Float(config, "LokiSneakAttackPercent", 50f, 0f, 500f, ref order,
                "Loki's Shadow (weapons): the sneak attack bonus (a hit on an enemy that has not noticed you) is this percent bigger.",
                "Тень Локи (оружие): бонус удара из скрытности (по врагу, который вас не заметил) больше на этот процент.");
            _magniStagger = Float(config, "MagniStaggerPercent", 40f, 0f, 500f, ref order,
                "Magni's Weight (weapons): the hits stagger this percent more.", "Тяжесть Магни (оружие): удары оглушают на этот процент сильнее.");
            _helStamina = Float(config, "HelStaminaPercent", 10f, 0f, 100f, ref order,
                "Hel's Harvest (weapons): a killing blow gives back this percent of max stamina.",
                "Жатва Хель (оружие): добивающий удар возвращает этот процент выносливости.");
            _helHealth = Float(config, "HelHealthPercent", 5f, 0f, 100f, ref order,
                "Hel's Harvest: a killing blow gives back this percent of max health.",
                "Жатва Хель: добивающий удар возвращает этот процент здоровья.");
            _bergelmirResist = Float(config, "BergelmirResistPercent", 10f, 0f, 90f, ref order,
                "Bergelmir's Heart (armor and shields): fire, frost, lightning and poison damage you take is this percent less (each worn gem adds its own, up to 90).",
                "Сердце Бергельмира (броня и щиты): урон огнём, морозом, молнией и ядом по вам на этот процент меньше (каждый надетый — свои, до 90).");
            _aegirFood = Float(config, "AegirFoodPercent", 15f, 0f, 300f, ref order,
                "Ægir's Cauldron (armor and shields): food lasts this percent longer (each worn gem adds its own).",
                "Котёл Эгира (броня и щиты): еда действует на этот процент дольше (каждый надетый — свои).");
            _friggRested = Float(config, "FriggRestedPercent", 20f, 0f, 300f, ref order,
                "Frigg's Hearth (armor and shields): Rested lasts this percent longer (each worn gem adds its own).",
                "Очаг Фригг (броня и щиты): «Отдых» длится на этот процент дольше (каждый надетый — свои).");
            _valkyrieFall = Float(config, "ValkyrieFallPercent", 50f, 0f, 90f, ref order,
                "Valkyrie's Feather (armor and shields): fall damage is this percent less (each worn gem adds its own, up to 90).",
                "Перо валькирии (броня и щиты): урон от падения на этот процент меньше (каждый надетый — свои, до 90).");
            _njordSwim = Float(config, "NjordSwimStaminaPercent", 30f, 0f, 90f, ref order,
                "Njörðr's Gift (armor and shields): swimming takes this percent less stamina (each worn gem adds its own, up to 90).",
                "Дар Ньёрда (броня и щиты): плавание тратит на этот процент меньше выносливости (каждый надетый — свои, до 90).");
            _hodStealth = Float(config, "HodStealthPercent", 25f, 0f, 90f, ref order,
                "Höðr's Whisper (armor and shields): your noise and how easily enemies see you are this percent less (each worn gem adds its own, up to 90).",
                "Шёпот Хёда (броня и щиты): ваш шум и заметность для врагов меньше на этот процент (каждый надетый — свои, до 90).");
            _sigynBlock = Float(config, "SigynBlockStaminaPercent", 25f, 0f, 90f, ref order,
                "Sigyn's Bowl (shields): blocking with the shield takes this percent less stamina.",
                "Чаша Сигюн (щиты): блок этим щитом тратит на этот процент меньше выносливости.");
            _volvaRanks = ConfigCategories.BindConfig(config, Section, "VolvaTreeRanks", 1,
                "EN: Völva's Eye (armor and shields, unique): this many more ranks to every skill of the Vegvisir of Skills that has at least one rank, above its maximum too; keystones get nothing. Several worn do not add up. RU: Око Вёльвы (броня и щиты, уникальный): на столько рангов больше у каждого умения Вегвизира умений, где вложен хотя бы один ранг, в том числе сверх предела; ключевым умениям ничего. Несколько надетых не складываются.",
                true, order++, new AcceptableValueRange<int>(0, 10), null, null);
            _saehrimnirFood = Float(config, "SaehrimnirFoodPercent", 20f, 0f, 300f, ref order,
                "Sæhrímnir's Feast (armor and shields): the health, stamina and eitr your food gives are this percent more; the health regen of food stays. Several worn do not add up.",
                "Пир Сехримнира (броня и щиты): здоровье, выносливость и эйтр от еды больше на этот процент; восстановление здоровья от еды прежнее. Несколько надетых не складываются.");

            // HaldorSells, HaldorPrice and HaldorRequiredKey are read only by HaldorPatch, each
            // time Haldor's stock is built.
            _sold = ConfigCategories.BindConfig(config, Section, "HaldorSells", true,
                "EN: When true, Haldor sells every Gem of the Aesir for HaldorPrice coins each, as many as you like, once HaldorRequiredKey is in the world. RU: Если true, Халдор продаёт все Самоцветы асов по HaldorPrice монет за штуку, сколько угодно, когда в мире есть ключ HaldorRequiredKey.",
                true, order++, null, null, null);
            _price = ConfigCategories.BindConfig(config, Section, "HaldorPrice", 1000,
                "EN: Coins for one gem at Haldor's. RU: Цена одного самоцвета у Халдора в монетах.",
                true, order++, new AcceptableValueRange<int>(1, 1000000), null, null);
            // An empty or whitespace value makes HaldorPatch skip the world key check, so the gems
            // are on sale from the start.
            _soldAfter = ConfigCategories.BindConfig(config, Section, "HaldorRequiredKey", "defeated_gdking",
                "EN: World key after which Haldor sells the gems. defeated_eikthyr = Eikthyr, defeated_gdking = the Elder (default), defeated_bonemass = Bonemass, defeated_dragon = Moder; empty = from the start. RU: Ключ мира, после которого Халдор продаёт самоцветы. defeated_eikthyr — Эйктюр, defeated_gdking — Древний (по умолчанию), defeated_bonemass — Костемасс, defeated_dragon — Модер; пусто — сразу.",
                true, order++, null, null, null);

            // Rime, Breath and Root slow or hold targets through shared SE_Stats templates. These
            // hooks copy new values into the templates, while the other settings are read live
            // when they are needed.
            _rimeSlow.SettingChanged += (_, __) => ApplyEffects();
            _rimeSeconds.SettingChanged += (_, __) => ApplyEffects();
            _breathSlow.SettingChanged += (_, __) => ApplyEffects();
            _breathSlowSeconds.SettingChanged += (_, __) => ApplyEffects();
            _rootSeconds.SettingChanged += (_, __) => ApplyEffects();
        }

        /// <summary>
        /// Joins the two texts into one "EN: … RU: …" description, adds a float range of min..max,
        /// and bumps order once per call.
        /// </summary>
        private static ConfigEntry<float> Float(ConfigFile config, string key, float value, float min, float max, ref int order, string en, string ru)
        {
            return ConfigCategories.BindConfig(config, Section, key, value, "EN: " + en + " RU: " + ru, true, order++,
                new AcceptableValueRange<float>(min, max), null, null);
        }

        /// <summary>
        /// Turns a percent setting into a fraction and floors it at 0. A setting of 25 gives 0.25,
        /// a negative value gives 0, and an unbound entry uses the fallback.
        /// </summary>
        private static float Pct(ConfigEntry<float> entry, float fallback) { return Mathf.Max(0f, entry?.Value ?? fallback) / 100f; }

        /// <summary>
        /// Creates one item per gem, three status effects and the texts. It returns early when
        /// already registered, when PrefabManager is not ready, or when the Ruby donor prefab is
        /// absent. Any exception is logged and leaves _registered false.
        /// </summary>
        internal static void Register()
        {
            // PrefabManager.Instance may not exist yet early in startup. The call simply does
            // nothing until then.
            if (_registered || PrefabManager.Instance == null) return;
            if (PrefabManager.Instance.GetPrefab("Ruby") == null)
            {
                Log.LogWarning("QUAVETO: the gems' donor (Ruby) is missing; no gems.");
                return;
            }

            try
            {
                // The texts go in first so the $item_quaveto_gem_ and $se_quaveto_gem_ tokens set
                // below already resolve.
                AddTexts(Texts());
                int added = 0;
                foreach (Gem gem in All)
                {
                    // Each gem is a clone of Ruby under its own prefab name, so it keeps Ruby's
                    // model and item behaviour except for what is changed below.
                    CustomItem item = new CustomItem(gem.Prefab, "Ruby");
                    ItemDrop.ItemData.SharedData shared = item.ItemDrop?.m_itemData?.m_shared;
                    // A clone without ItemDrop shared data is skipped. Its gem then keeps a null
                    // Item and never gets into ByName.
                    if (shared == null) continue;
                    shared.m_name = "$item_quaveto_gem_" + gem.Id;
                    shared.m_description = "$item_quaveto_gem_" + gem.Id + "_desc";
                    // The item value is set to 0, and the item is allowed through portals.
                    shared.m_value = 0;
                    shared.m_teleportable = true;

                    // One recolor delegate from the gem's two colours is used for both the
                    // inventory icon and the model, so they look the same.
                    Action<float[], int, int> recolor = IconRecolor.Gem(gem.Top, gem.Bottom);
                    StaffIcons.Apply(item.ItemDrop, recolor, gem.Prefab);
                    StaffIcons.RecolorModel(item.ItemPrefab, recolor, gem.Prefab);
                    // Item and ByName are filled only when the add succeeds. Otherwise the gem
                    // stays out of GemOf, Haldor and the console command.
                    if (ItemManager.Instance.AddItem(item))
                    {
                        gem.Item = item.ItemPrefab;
                        ByName[shared.m_name] = gem;
                        added++;
                    }
                }

                // The effect templates are built after the items, and ApplyEffects gives them
                // their slow and duration before they are handed to ItemManager.
                _rimeSe = MakeSlow("SE_QUAVETO_GemRime", "$se_quaveto_gem_rime", "Frost");
                _breathSe = MakeSlow("SE_QUAVETO_GemBreath", "$se_quaveto_gem_breath", "Frost");
                _rootSe = MakeRoot();
                ApplyEffects();
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_rimeSe, false));
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_breathSe, false));
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_rootSe, false));

                // Registration counts as done only when at least one gem was added. With zero
                // gems, a later call may try again.
                _registered = added > 0;
                Log.LogInfo("QUAVETO: " + added + " gems registered.");
            }
            catch (Exception ex) { Log.LogError("QUAVETO: gems failed. " + ex); }
        }

        /// <summary>
        /// Looks the name up in ObjectDB by its stable hash and keeps the result only if it is of
        /// type T. If that finds nothing, it scans every loaded object of type T by name. Returns
        /// null when neither finds it.
        /// </summary>
        private static T FindEffect<T>(string name) where T : StatusEffect
        {
            if (ObjectDB.instance != null)
            {
                StatusEffect fromDb = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
                if (fromDb is T match) return match;
            }
            // This scan also covers effects that are not in ObjectDB yet, such as those of prefabs
            // loaded but not registered.
            foreach (T found in Resources.FindObjectsOfTypeAll<T>())
                if (found.name == name) return found;
            return null;
        }

        /// <summary>
        /// Builds an empty SE_Stats with the given name and text tokens. Only the icon is copied
        /// from the effect named look; speed and duration come later from ApplyEffects.
        /// </summary>
        private static SE_Stats MakeSlow(string name, string token, string look)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = token;
            se.m_tooltip = token + "_tt";
            // Without the Frost effect the slow simply has no icon.
            StatusEffect other = FindEffect<StatusEffect>(look);
            if (other != null) se.m_icon = other.m_icon;
            return se;
        }

        /// <summary>
        /// Builds the root effect from a copy of the Immobilized effect when it exists, with its
        /// own name and text tokens.
        /// </summary>
        private static SE_Stats MakeRoot()
        {
            // берём Immobilized как основу, иначе свой со скоростью -1000
            SE_Stats baseRoot = FindEffect<SE_Stats>("Immobilized");
            // The copy gets its own name so adding it does not touch the game's Immobilized
            // effect.
            SE_Stats se = AbilityHits.CloneEffect(baseRoot, "SE_QUAVETO_GemRoot");
            se.m_name = "$se_quaveto_gem_root";
            se.m_tooltip = "$se_quaveto_gem_root_tt";
            // Without the base effect, a speed modifier of -1000 stands in for a hard hold on the
            // target.
            if (baseRoot == null) se.m_speedModifier = -1000f;
            return se;
        }

        /// <summary>
        /// Copies the current settings into the three templates. RimeSlowPercent 30 becomes
        /// m_speedModifier -0.3. The durations are clamped to the same ranges as their settings. A
        /// template that was never built is skipped.
        /// </summary>
        private static void ApplyEffects()
        {
            if (_rimeSe != null)
            {
                _rimeSe.m_speedModifier = -Pct(_rimeSlow, 30f);
                _rimeSe.m_ttl = Mathf.Clamp(_rimeSeconds?.Value ?? 3f, 0.5f, 30f);
            }
            if (_breathSe != null)
            {
                _breathSe.m_speedModifier = -Pct(_breathSlow, 50f);
                _breathSe.m_ttl = Mathf.Clamp(_breathSlowSeconds?.Value ?? 1f, 0.2f, 10f);
            }
            if (_rootSe != null) _rootSe.m_ttl = Mathf.Clamp(_rootSeconds?.Value ?? 1.5f, 0.2f, 10f);
        }

        /// <summary>
        /// Returns null both for a null gem and for a gem whose prefab was never added.
        /// </summary>
        internal static GameObject PrefabOf(Gem gem)
        {
            return gem == null ? null : gem.Item;
        }

        /// <summary>
        /// True for gems without a class. A class gem is in play when its class is not found in
        /// Abilities.Classes or when that class is on. HaldorPatch uses this to hide gems of
        /// classes that are off.
        /// </summary>
        internal static bool InPlay(Gem gem)
        {
            if (gem == null) return false;
            // Gems without a ClassId are never hidden by class settings.
            if (gem.ClassId == null) return true;
            AbilityClass owner = Abilities.Classes.Find(cl => cl.Id == gem.ClassId);
            return owner == null || owner.On;
        }

        /// <summary>
        /// Linear search that matches either the id or the prefab name, ignoring case. Returns null
        /// when nothing matches.
        /// </summary>
        internal static Gem Find(string idOrPrefab)
        {
            foreach (Gem gem in All)
                if (string.Equals(gem.Id, idOrPrefab, StringComparison.OrdinalIgnoreCase) || string.Equals(gem.Prefab, idOrPrefab, StringComparison.OrdinalIgnoreCase)) return gem;
            return null;
        }

        /// <summary>
        /// Decides whether an item is itself a gem by its shared m_name through ByName. It works
        /// only for gems that were registered.
        /// </summary>
        internal static Gem GemOf(ItemDrop.ItemData item)
        {
            return item?.m_shared == null || !ByName.TryGetValue(item.m_shared.m_name, out Gem gem) ? null : gem;
        }

        // Кэш разбора строки самоцветов из данных предмета.
        private static readonly Dictionary<string, Gem[]> Parsed = new Dictionary<string, Gem[]>(StringComparer.Ordinal);
        /// <summary>
        /// One shared empty result. Callers never change the arrays from Of, because the same array
        /// is returned to every caller with the same raw string.
        /// </summary>
        private static readonly Gem[] None = new Gem[0];

        /// <summary>
        /// Reads the gem list of an item. With no custom data, no Key or an empty value, it returns
        /// None.
        /// </summary>
        internal static Gem[] Of(ItemDrop.ItemData item)
        {
            // An item without custom data or without the key has no gems, and the lookup stops
            // here without any parsing.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw)) return None;
            if (!Parsed.TryGetValue(raw, out Gem[] gems))
            {
                List<Gem> list = new List<Gem>();
                // Tokens are trimmed, and unknown ids are dropped. "venom, rime,old" gives [venom,
                // rime] if "old" is not in ById.
                foreach (string token in raw.Split(','))
                    if (ById.TryGetValue(token.Trim(), out Gem gem)) list.Add(gem);
                gems = list.ToArray();
                // Cached by the exact raw string, so items holding the same list share one array,
                // and each distinct list is parsed only once.
                Parsed[raw] = gems;
            }
            return gems;
        }

        /// <summary>
        /// True when the item's parsed list contains the id; ordinal comparison through ==.
        /// </summary>
        private static bool Has(ItemDrop.ItemData item, string id)
        {
            foreach (Gem gem in Of(item)) if (gem.Id == id) return true;
            return false;
        }

        /// <summary>
        /// Stores the gems' ids joined with "," in list order, so the last gem in the list is the
        /// newest one. An empty list removes the key, which also lets Holds stop early on items
        /// with no custom data.
        /// </summary>
        private static void Write(ItemDrop.ItemData item, IList<Gem> gems)
        {
            // Removing the key instead of storing an empty string leaves the item looking like one
            // that never held a gem.
            if (gems.Count == 0) { item.m_customData.Remove(Key); return; }
            string[] names = new string[gems.Count];
            for (int i = 0; i < gems.Count; i++) names[i] = gems[i].Id;
            item.m_customData[Key] = string.Join(",", names);
        }

        // Гнёзда по уровню: пары уровень:гнёзда, берётся последняя пройденная ступень.
        internal static int Sockets(int level)
        {
            // Parses the steps once and caches them. With "1:1, 6:2, 11:3, 21:4, 31:5" and level
            // 8, the loop below sets 1 at step 1, then 2 at step 6, and stops changing at 11, so
            // the result is 2.
            if (_socketSteps == null)
            {
                List<int[]> steps = new List<int[]>();
                foreach (string part in (_sockets?.Value ?? string.Empty).Split(','))
                {
                    string[] pair = part.Split(':');
                    // A part is taken only when it has exactly one colon, both sides parse as int,
                    // and the socket count is not negative.
                    if (pair.Length == 2 && int.TryParse(pair[0].Trim(), out int l) && int.TryParse(pair[1].Trim(), out int s) && s >= 0)
                        steps.Add(new[] { l, s });
                }
                // Sorting lets the loop below keep the last step reached whatever order the user
                // wrote the pairs in.
                steps.Sort((a, b) => a[0].CompareTo(b[0]));
                _socketSteps = steps.ToArray();
            }
            int sockets = 0;
            // Level 0, or any level below the first step, keeps 0 sockets. Each step reached
            // overwrites the count.
            foreach (int[] t in _socketSteps) if (level >= t[0]) sockets = t[1];
            // An item never gets more sockets than there are gems in the catalog, and never fewer
            // than 0.
            return Mathf.Clamp(sockets, 0, All.Length);
        }

        /// <summary>
        /// Weapon item types that are not pickaxes or fishing rods. An item of a weapon type with
        /// the Axes skill passes, so weapon gems also fit such axes.
        /// </summary>
        private static bool IsWeapon(ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            // Pickaxes and rods are weapon-typed but have their own gem slots, so they are left
            // out here.
            return (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) && shared.m_skillType != Skills.SkillType.Pickaxes && !IsRod(shared);
        }
        private static bool IsSkill(ItemDrop.ItemData.SharedData shared, Skills.SkillType skill) { return shared != null && shared.m_skillType == skill; }

        // Удочка: своего типа предмета в игре нет — по навыку, имени или поплавку.
        private static bool IsRod(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return false;
            if (shared.m_skillType == Skills.SkillType.Fishing || shared.m_name == "$item_fishingrod") return true;
            GameObject shot = shared.m_attack?.m_attackProjectile;
            return shot != null && shot.GetComponent<FishingFloat>() != null;
        }

        /// <summary>
        /// The four armor pieces; shields are checked apart. Capes and other equipment types return
        /// false.
        /// </summary>
        private static bool IsArmor(ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Matches a gem's Slot against the target's shared data. The Armor branch (default)
        /// accepts both armor pieces and shields.
        /// </summary>
        private static bool Fits(Gem gem, ItemDrop.ItemData.SharedData shared)
        {
            bool shield = shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            switch (gem.Slot)
            {
                case Slot.Weapon:
                    // A class gem such as Egil's Arrow, with Weapons = [Bows], fits only a bow. A
                    // gem without a list fits every weapon that IsWeapon accepts.
                    return IsWeapon(shared) && (gem.Weapons == null || System.Array.IndexOf(gem.Weapons, shared.m_skillType) >= 0);
                case Slot.Shield: return shield;
                case Slot.Pickaxe: return IsSkill(shared, Skills.SkillType.Pickaxes);
                case Slot.Axe: return IsSkill(shared, Skills.SkillType.Axes);
                case Slot.Rod: return IsRod(shared);
                // Slot.Armor ends here, so Nótt's Eye and the other armor gems can also go into
                // shields.
                default: return shield || IsArmor(shared);
            }
        }

        /// <summary>
        /// True for items that have a gem slot of any kind. Axes have no branch of their own here;
        /// an axe counts only when IsWeapon accepts its item type.
        /// </summary>
        private static bool Socketable(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (IsWeapon(item.m_shared) || IsArmor(item.m_shared) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || IsSkill(item.m_shared, Skills.SkillType.Pickaxes) || IsRod(item.m_shared));
        }

        // Вставка — у Кузницы возможностей; вещи Лугов — и у верстака тоже
        private static bool AtStation(Player player, ItemDrop.ItemData item)
        {
            // No station in use means no insertion.
            CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
            if (station == null) return false;
            // A station marked m_upgrader accepts every item.
            if (station.m_upgrader) return true;
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            // The workbench accepts only items whose recipe WorkbenchIdols marks as Meadows gear.
            // An item with no recipe is refused there.
            return station.m_name == "$piece_workbench" && recipe != null && WorkbenchIdols.IsMeadowsGear(recipe);
        }

        /// <summary>
        /// Inserts one gem after four checks in a fixed order: it must fit, the player must be at a
        /// station, the item must not hold it already, and a socket must be free. Message is always
        /// set, either with the reason or with the new count.
        /// </summary>
        private static bool TryInsert(Player player, ItemDrop.ItemData item, Gem gem, out string message)
        {
            message = null;
            string name = L(gem.English, gem.Russian);
            // The slot check comes first, so a gem that can never fit says where it goes instead
            // of asking for a station.
            if (!Fits(gem, item.m_shared)) { message = L(name + " goes into: ", name + " вставляется только в: ") + SlotText(gem).ToLowerInvariant(); return false; }
            if (!AtStation(player, item)) { message = L("Gems are set at the Forge of Potential (Meadows gear also at the workbench)", "Самоцветы вставляются у Кузницы возможностей (вещи Лугов — и у верстака)"); return false; }
            Gem[] now = Of(item);
            // One gem of each kind per item. The match is by reference, which works because each
            // gem is a single catalog object.
            if (System.Array.IndexOf(now, gem) >= 0) { message = L("This item already holds " + name, "В этой вещи уже есть " + name); return false; }
            int sockets = Sockets(item.m_quality);
            // At level 7 with the default steps an item has 2 sockets, and with 2 gems in it the
            // message reads "No free socket: 2/2".
            if (now.Length >= sockets) { message = L(string.Format("No free socket: {0}/{1}", now.Length, sockets), string.Format("Нет свободного гнезда: {0}/{1}", now.Length, sockets)); return false; }
            // A new list is built because Of returns a shared cached array. The gem goes at the
            // end, so CarryPatch removes it first if a socket is lost.
            List<Gem> list = new List<Gem>(now) { gem };
            Write(item, list);
            message = L(string.Format("{0} is set ({1}/{2})", name, list.Count, sockets), string.Format("{0} вставлен ({1}/{2})", name, list.Count, sockets));
            return true;
        }

        /// <summary>
        /// Builds the localized effect line for a gem from the current settings, with fallbacks
        /// equal to the defaults, so the tooltips follow setting changes at once. Class gems fall
        /// into the default branch.
        /// </summary>
        private static string Describe(Gem gem)
        {
            float v = _venomPercent?.Value ?? 25f;
            switch (gem.Id)
            {
                case "venom":
                    return L("adds poison of " + N(v) + "% of the attack's damage over " + N(VenomSeconds) + " s; new hits stack it up to " + N(VenomMaxSeconds) + " s", "добавляет яд в размере " + N(v) + "% от урона атаки за " + N(VenomSeconds) + " с; новые удары складывают его до " + N(VenomMaxSeconds) + " с");
                case "rime":
                    return L("+" + N(_rimeFrost?.Value ?? 30f) + "% of the attack's damage as frost; the target is " + N(_rimeSlow?.Value ?? 30f) + "% slower for " + N(_rimeSeconds?.Value ?? 3f) + " s", "+" + N(_rimeFrost?.Value ?? 30f) + "% от урона атаки холодом; цель медленнее на " + N(_rimeSlow?.Value ?? 30f) + "% на " + N(_rimeSeconds?.Value ?? 3f) + " с");
                case "fang":
                    // A multiplier of exactly 2 is shown as "double". Any other value is shown as
                    // "x" and the number, for example "x2.5".
                    float mult = Mathf.Clamp(_fangMultiplier?.Value ?? 2f, 1f, 10f);
                    bool doubled = Mathf.Approximately(mult, 2f);
                    return L(N(_fangChance?.Value ?? 20f) + "% chance to deal " + (doubled ? "double" : "x" + N(mult)) + " damage", N(_fangChance?.Value ?? 20f) + "% шанс нанести " + (doubled ? "двойной урон" : "урон x" + N(mult)));
                case "thirst":
                    return L("heals you for " + N(_thirstPercent?.Value ?? 5f) + "% of the damage dealt to the main target, up to " + N(_thirstCap?.Value ?? 10f) + "% of your max health per hit", "лечит на " + N(_thirstPercent?.Value ?? 5f) + "% от урона по основной цели, не больше " + N(_thirstCap?.Value ?? 10f) + "% вашего здоровья за удар");
                case "breath":
                    return L(N(_breathChance?.Value ?? 20f) + "% chance to deal frost damage of " + N(_breathDamage?.Value ?? 50f) + "% of the attack to every enemy within " + N(_breathRadius?.Value ?? 5f) + " m and slow them by " + N(_breathSlow?.Value ?? 50f) + "% for " + N(_breathSlowSeconds?.Value ?? 1f) + " s; at most once every " + N(_breathCooldown?.Value ?? 1f) + " s", N(_breathChance?.Value ?? 20f) + "% шанс нанести урон холодом в размере " + N(_breathDamage?.Value ?? 50f) + "% от атаки всем врагам в радиусе " + N(_breathRadius?.Value ?? 5f) + " м и замедлить их на " + N(_breathSlow?.Value ?? 50f) + "% на " + N(_breathSlowSeconds?.Value ?? 1f) + " с; не чаще раза в " + N(_breathCooldown?.Value ?? 1f) + " с");
                case "root":
                    return L(N(_rootChance?.Value ?? 15f) + "% chance to root the target for " + N(_rootSeconds?.Value ?? 1.5f) + " s (not bosses or chieftains)", N(_rootChance?.Value ?? 15f) + "% шанс обездвижить цель на " + N(_rootSeconds?.Value ?? 1.5f) + " с (кроме боссов и вожаков)");
                case "nott":
                    return L("+" + N(_nottArmor?.Value ?? 25f) + "% to this item's armor", "+" + N(_nottArmor?.Value ?? 25f) + "% к броне этой вещи");
                case "skadi":
                    return L("-" + N(_skadiResist?.Value ?? 10f) + "% pierce and blunt damage taken", "-" + N(_skadiResist?.Value ?? 10f) + "% получаемого колющего и дробящего урона");
                case "sol":
                    return L("+" + N(_solStamina?.Value ?? 25f) + "% to stamina regeneration", "+" + N(_solStamina?.Value ?? 25f) + "% к восстановлению выносливости");
                case "idunn":
                    return L("+" + N(_idunnHealth?.Value ?? 25f) + "% to health regeneration", "+" + N(_idunnHealth?.Value ?? 25f) + "% к восстановлению здоровья");
                case "heimdall":
                    return L("+" + N(_heimdallBlock?.Value ?? 20f) + "% to block power and parry", "+" + N(_heimdallBlock?.Value ?? 20f) + "% к силе блока и парирования");
                case "ullr":
                    return L("blocking returns " + N(_ullrReflect?.Value ?? 30f) + "% of the damage to the attacker (not bosses or chieftains)", "блок возвращает атакующему " + N(_ullrReflect?.Value ?? 30f) + "% урона (кроме боссов и вожаков)");
                case "mimir":
                    return L("+" + N(_mimirEitr?.Value ?? 30f) + "% to eitr regeneration", "+" + N(_mimirEitr?.Value ?? 30f) + "% к восстановлению эйтра");
                case "freyja":
                    return L("+" + N(_freyjaEitr?.Value ?? 50f) + " max eitr", "+" + N(_freyjaEitr?.Value ?? 50f) + " к запасу эйтра");
                case "sleipnir":
                    return L("+" + N(_sleipnirSpeed?.Value ?? 5f) + "% to movement speed", "+" + N(_sleipnirSpeed?.Value ?? 5f) + "% к скорости передвижения");
                case "dvalin":
                    return L("+" + N(_dvalinOre?.Value ?? 25f) + "% damage to ore; +" + N(_dvalinCarry?.Value ?? 100f) + " carry weight while the pickaxe is in your inventory", "+" + N(_dvalinOre?.Value ?? 25f) + "% к урону по руде; +" + N(_dvalinCarry?.Value ?? 100f) + " к переносимому весу, пока кирка в инвентаре");
                case "ask":
                    return L(string.Format("+{0}% to chopping; {1}% chance of +{2} wood, resin and feathers from what you fell", N(_askChop?.Value ?? 25f), N(_askChance?.Value ?? 25f), _askExtra?.Value ?? 2), string.Format("+{0}% к рубке; {1}% шанс получить ещё {2} древесины, смолы и перьев с того, что срубили", N(_askChop?.Value ?? 25f), N(_askChance?.Value ?? 25f), _askExtra?.Value ?? 2));
                case "ran":
                    return L("-" + N(_ranStamina?.Value ?? 25f) + "% stamina spent fishing; " + N(_ranChance?.Value ?? 10f) + "% chance of a fish one level higher", "-" + N(_ranStamina?.Value ?? 25f) + "% расхода выносливости на рыбалке; " + N(_ranChance?.Value ?? 10f) + "% шанс поймать рыбу на уровень выше");
                case "tyr":
                    return L("+" + N(_tyrDamage?.Value ?? 10f) + "% to weapon damage", "+" + N(_tyrDamage?.Value ?? 10f) + "% к урону оружия");
                case "huginn":
                    return L("+" + N(_huginnSpeed?.Value ?? 15f) + "% to attack speed, bow draw and crossbow reload", "+" + N(_huginnSpeed?.Value ?? 15f) + "% к скорости атаки, натяжения лука и перезарядки арбалета");
                case "surtr":
                    return L(N(_surtrChance?.Value ?? 15f) + "% chance to deal fire damage of " + N(_surtrFire?.Value ?? 50f) + "% of the attack at once and " + N(_surtrBurn?.Value ?? 50f) + "% more as burning over " + N(_surtrSeconds?.Value ?? 3f) + " s", N(_surtrChance?.Value ?? 15f) + "% шанс нанести урон огнём в размере " + N(_surtrFire?.Value ?? 50f) + "% от атаки сразу и ещё " + N(_surtrBurn?.Value ?? 50f) + "% горением за " + N(_surtrSeconds?.Value ?? 3f) + " с");
                case "nidhogg":
                    return L("+" + N(_nidhoggArmor?.Value ?? 50f) + " armor", "+" + N(_nidhoggArmor?.Value ?? 50f) + " к броне");
                case "vidar":
                    return L("the shield slows you " + N(_vidarSlow?.Value ?? 50f) + "% less", "щит замедляет на " + N(_vidarSlow?.Value ?? 50f) + "% меньше");
                case "mjolnir":
                    return L(string.Format("{0}% chance to deal lightning damage of {1}% of the attack; it jumps to {2} more enemies within {3} m", N(_mjolnirChance?.Value ?? 10f), N(_mjolnirDamage?.Value ?? 40f), _mjolnirJumps?.Value ?? 2, N(_mjolnirRadius?.Value ?? 6f)), string.Format("{0}% шанс нанести урон молнией в размере {1}% от атаки; молния перескакивает ещё на {2} врагов в радиусе {3} м", N(_mjolnirChance?.Value ?? 10f), N(_mjolnirDamage?.Value ?? 40f), _mjolnirJumps?.Value ?? 2, N(_mjolnirRadius?.Value ?? 6f)));
                case "baldr":
                    return L("+" + N(_baldrSpirit?.Value ?? 20f) + "% of the attack as spirit damage (hurts only the undead)", "+" + N(_baldrSpirit?.Value ?? 20f) + "% от урона атаки духом (ранит только нежить)");
                case "garm":
                    return L("+" + N(_garmDamage?.Value ?? 30f) + "% damage to targets below " + N(_garmHealth?.Value ?? 30f) + "% health", "+" + N(_garmDamage?.Value ?? 30f) + "% к урону по целям, у которых меньше " + N(_garmHealth?.Value ?? 30f) + "% здоровья");
                case "loki":
                    return L("+" + N(_lokiBackstab?.Value ?? 50f) + "% to sneak attack damage", "+" + N(_lokiBackstab?.Value ?? 50f) + "% к урону удара из скрытности");
                case "magni":
                    return L("+" + N(_magniStagger?.Value ?? 40f) + "% to stagger", "+" + N(_magniStagger?.Value ?? 40f) + "% к оглушению врага");
                case "hel":
                    return L("a killing blow restores " + N(_helStamina?.Value ?? 10f) + "% stamina and " + N(_helHealth?.Value ?? 5f) + "% health", "добивающий удар восстанавливает " + N(_helStamina?.Value ?? 10f) + "% выносливости и " + N(_helHealth?.Value ?? 5f) + "% здоровья");
                case "bergelmir":
                    return L("-" + N(_bergelmirResist?.Value ?? 10f) + "% fire, frost, lightning and poison damage taken", "-" + N(_bergelmirResist?.Value ?? 10f) + "% получаемого урона огнём, холодом, молнией и ядом");
                case "aegir":
                    return L("+" + N(_aegirFood?.Value ?? 15f) + "% to food duration", "+" + N(_aegirFood?.Value ?? 15f) + "% к длительности еды");
                case "frigg":
                    return L("+" + N(_friggRested?.Value ?? 20f) + "% to Rested duration", "+" + N(_friggRested?.Value ?? 20f) + "% к длительности «Отдыха»");
                case "valkyrie":
                    return L("-" + N(_valkyrieFall?.Value ?? 50f) + "% fall damage", "-" + N(_valkyrieFall?.Value ?? 50f) + "% урона от падения");
                case "njord":
                    return L("-" + N(_njordSwim?.Value ?? 30f) + "% stamina spent swimming", "-" + N(_njordSwim?.Value ?? 30f) + "% расхода выносливости при плавании");
                case "hod":
                    return L("+" + N(_hodStealth?.Value ?? 25f) + "% to stealth", "+" + N(_hodStealth?.Value ?? 25f) + "% к эффекту скрытности");
                case "volva":
                    // TreeRanks(config: true) returns the setting itself, so the tooltip shows the
                    // bonus even when the eye is not worn.
                    return L(string.Format("unique: +{0} rank to every learned skill of the Vegvisir of Skills (not the keystones); several do not add up", TreeRanks(config: true)), string.Format("уникальный: +{0} к рангу каждого изученного умения Вегвизира умений (кроме ключевых); несколько не складываются", TreeRanks(config: true)));
                case "saehrimnir":
                    return L("+" + N(_saehrimnirFood?.Value ?? 20f) + "% to the health, stamina and eitr of food (not its regen); several do not add up", "+" + N(_saehrimnirFood?.Value ?? 20f) + "% к здоровью, выносливости и эйтру от еды (не к регенерации); несколько не складываются");
                case "sigyn":
                    return L("-" + N(_sigynBlock?.Value ?? 25f) + "% stamina spent blocking", "-" + N(_sigynBlock?.Value ?? 25f) + "% расхода выносливости при блоке");
                case "gleipnir":
                    // The text depends on whether the Beastmaster's talent tree is on: with it,
                    // the adrenaline lines are added to the essence line.
                    if (TalentClass("Beastmaster")) return L(string.Format("the Beastmaster's pack holds +{0} essence, +{1} adrenaline a second and +{2} adrenaline the amulet holds, with the class amulet on", GleipnirCapacity(), N(_classTalentAdrenaline?.Value ?? 1f), N(_classTalentReserve?.Value ?? 50f)), string.Format("копилка Повелителя зверей +{0} сущность, +{1} адреналина в секунду и +{2} адреналина в запас амулета, когда надет амулет класса", GleipnirCapacity(), N(_classTalentAdrenaline?.Value ?? 1f), N(_classTalentReserve?.Value ?? 50f)));
                    return L(string.Format("the Beastmaster's pack holds +{0} essence, with the class amulet on", GleipnirCapacity()), string.Format("копилка Повелителя зверей +{0} сущность, когда надет амулет класса", GleipnirCapacity()));
                default:
                    // A class with an active talent tree gets the adrenaline text. A class without
                    // one gets the passive boost text on the next line.
                    if (gem.ClassId != null && TalentClass(gem.ClassId)) return L("+" + N(_classTalentAdrenaline?.Value ?? 1f) + " adrenaline a second and +" + N(_classTalentReserve?.Value ?? 50f) + " adrenaline the amulet holds, with the class amulet on", "+" + N(_classTalentAdrenaline?.Value ?? 1f) + " адреналина в секунду и +" + N(_classTalentReserve?.Value ?? 50f) + " адреналина в запас амулета, когда надет амулет класса");
                    // ClassNames returns English class, Russian class, English passive and Russian
                    // passive, in that order.
                    if (gem.ClassId != null) { ValueTuple<string, string, string, string> names = ClassNames(gem.ClassId); return L("+" + N(_classBoost?.Value ?? 50f) + "% to the numbers of the " + names.Item1 + "'s passive «" + names.Item3 + "», with the class amulet on", "+" + N(_classBoost?.Value ?? 50f) + "% к числам пассивки «" + names.Item4 + "» (" + names.Item2 + "), когда надет амулет класса"); }
                    return string.Empty;
            }
        }

        /// <summary>
        /// Text for the "Goes into" line and for TryInsert's refusal. A weapon gem with a skill
        /// list names those weapons through WeaponsText.
        /// </summary>
        private static string SlotText(Gem gem)
        {
            switch (gem.Slot)
            {
                // Weapon gems without a list say they fit every weapon, with bows, crossbows and
                // staffs named.
                case Slot.Weapon: return gem.Weapons == null ? L("Weapons (bows, crossbows, staffs too)", "Оружие (и луки, арбалеты, посохи)") : WeaponsText(gem.Weapons);
                case Slot.Shield: return L("Shields", "Щиты");
                case Slot.Pickaxe: return L("Pickaxes", "Кирки");
                case Slot.Axe: return L("Axes", "Топоры");
                case Slot.Rod: return L("Fishing rod", "Удочка");
                default: return L("Armor and shields", "Броня и щиты");
            }
        }

        // Оружие по типу навыка, а не по имени предмета
        private static string WeaponsText(Skills.SkillType[] skills)
        {
            // One entry per skill in the gem's list, in list order.
            List<string> kinds = new List<string>();
            foreach (Skills.SkillType skill in skills)
                switch (skill)
                {
                    case Skills.SkillType.Swords: kinds.Add(L("Swords", "Мечи")); break;
                    case Skills.SkillType.Bows: kinds.Add(L("Bows", "Луки")); break;
                    case Skills.SkillType.Crossbows: kinds.Add(L("Crossbows", "Арбалеты")); break;
                    case Skills.SkillType.Spears: kinds.Add(L("Spears", "Копья")); break;
                    case Skills.SkillType.Polearms: kinds.Add(L("atgeirs", "атгейры")); break;
                    case Skills.SkillType.ElementalMagic: kinds.Add(L("Elemental magic staffs", "Посохи магии стихий")); break;
                    // Skills without their own text appear under their enum name. Bödvar's list
                    // therefore reads "Swords and Axes and Clubs and Knives and Bows".
                    default: kinds.Add(skill.ToString()); break;
                }
            // Uses the localized joiner, so Gungnir shows "Spears and atgeirs".
            return string.Join(L(" and ", " и "), kinds.ToArray());
        }

        // Сумма урона попадания по видам удара и стихиям
        private static float Combat(HitData.DamageTypes d)
        {
            // Leaves out the generic m_damage and the chop and pickaxe fields, so a hit that has
            // only generic damage sums to 0 and WeaponHitPatch ignores it.
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>
        /// Roots a target by chance, then makes it immune for a while.
        /// </summary>
        private static void TryRoot(Character target, bool boss)
        {
            // Bosses and chieftains never roll. The chance is rolled before the immunity check, so
            // a roll is spent even on an immune target.
            if (boss || _rootSe == null || Random.value * 100f >= (_rootChance?.Value ?? 15f)) return;
            ZDOID id = target.GetZDOID();
            // The immunity time is only read here, never cleaned up for a single entry. It simply
            // runs out.
            if (RootImmune.TryGetValue(id, out float until) && Time.time < until) return;
            // Bounding the map by clearing it all keeps it from growing across a long session.
            if (RootImmune.Count > 200) RootImmune.Clear();
            // The immunity covers the root and the wait after it. With 1.5 s of root and 7 s of
            // immunity, the same target can be rooted again only 8.5 s later.
            RootImmune[id] = Time.time + Mathf.Clamp(_rootSeconds?.Value ?? 1.5f, 0.2f, 10f) + Mathf.Max(0f, _rootImmunity?.Value ?? 7f);
            target.GetSEMan()?.AddStatusEffect(_rootSe.NameHash(), true);
            AbilityFx.Play(target.transform.position, Quaternion.identity, "fx_greenroots_projectile_hit");
        }

        // Один раз за кадр: лечение от урона после сопротивлений цели
        private static void Thirst(Player player, Character target, HitData hit)
        {
            // The stamp is set before any work, so only the first Damage call of a frame can heal.
            if (_thirstFrame == Time.frameCount) return;
            _thirstFrame = Time.frameCount;
            // Works on a copy so resistances do not change the hit the game is about to apply.
            HitData resisted = hit.Clone();
            HitData.DamageModifier modifier;
            resisted.ApplyResistance(target.GetDamageModifiers(), out modifier);
            // Runs after the gem loop, so the heal also counts venom, rime and Fang's multiplier.
            // A 100 slash hit on a target that halves slash gives 50, and at 5% that heals 2.5.
            float heal = Combat(resisted.m_damage) * Pct(_thirstPercent, 5f);
            // The cap is a share of max health. With 200 max health and a 10% cap, one hit never
            // heals more than 20. Heals of 0.05 or less are skipped.
            heal = Mathf.Min(heal, player.GetMaxHealth() * Pct(_thirstCap, 10f));
            if (heal > 0.05f) player.Heal(heal, true);
        }

        private static void Breath(Player player, Character target, float total)
        {
            // Both the frame stamp and the cooldown must allow the burst before the chance is
            // rolled.
            if (_breathFrame == Time.frameCount || Time.time < _nextBreath) return;
            _breathFrame = Time.frameCount;
            // The frame is marked before the roll, so one frame never rolls twice. A failed roll
            // does not start the cooldown.
            if (Random.value * 100f >= (_breathChance?.Value ?? 20f)) return;
            // The cooldown starts only on a successful roll. At 0 s, bursts are limited only by
            // the chance and the once-per-frame rule.
            _nextBreath = Time.time + Mathf.Max(0f, _breathCooldown?.Value ?? 1f);

            Vector3 point = target.transform.position;
            float radius = Mathf.Clamp(_breathRadius?.Value ?? 5f, 1f, 20f);
            // Total is the hit's damage before Garm, Fang or the other gems changed it. With 80
            // total at 50%, every enemy in the radius takes 40 frost.
            float damage = total * Pct(_breathDamage, 50f);
            AbilityFx.Play(point, Quaternion.identity, "fx_DvergerMage_Nova_ring", "sfx_dverger_ice_aoe_start");

            Around.Clear();
            // Fills the shared scratch list. The struck target is in range too, so it also gets
            // the slow and the frost.
            Character.GetCharactersInRange(point, radius, Around);
            // Kept set until the finally block, so the Damage calls below skip WeaponHitPatch even
            // if one of them throws.
            _inBurst = true;
            try
            {
                foreach (Character near in Around)
                {
                    // Skips the player, the dead, and anyone BaseAI does not call an enemy of the
                    // player.
                    if (near == null || near == player || near.IsDead() || !BaseAI.IsEnemy(player, near)) continue;
                    if (_breathSe != null) near.GetSEMan()?.AddStatusEffect(_breathSe.NameHash(), true);
                    // The slow is applied even when the damage setting is 0. Only the hit is
                    // skipped then.
                    if (damage <= 0f) continue;
                    HitData elementalHit = new HitData
                    {
                        m_point = near.GetCenterPoint(),
                        m_dir = (near.transform.position - point).normalized,
                        m_hitType = HitData.HitType.PlayerHit,
                        m_skill = Skills.SkillType.None,
                        m_skillRaiseAmount = 0f,
                        m_dodgeable = false,
                        m_blockable = false,
                        m_radius = radius
                    };
                    elementalHit.m_damage.m_frost = damage;
                    elementalHit.SetAttacker(player);
                    near.Damage(elementalHit);
                }
            }
            finally { _inBurst = false; }
        }

        /// <summary>
        /// Counts how many equipped armor pieces and shields of the local player hold a gem, which
        /// is how the stacking worn effects scale. It returns 0 for every other character, and for
        /// everyone when gems are off.
        /// </summary>
        private static int WornCount(Character character, string id)
        {
            Player player = Player.m_localPlayer;
            // This is how all worn effects apply only to the local player: other characters and
            // NPCs always count zero.
            if (!Enabled || player == null || character != player) return 0;
            // The counts are rebuilt at most every 0.25 s, so an equipment change takes effect
            // within that time.
            if (Time.time - _countsAt > 0.25f || _countsAt < 0f)
            {
                _countsAt = Time.time;
                Worn.Clear();
                // Each equipped item adds one per gem in it. A helmet and a chest both holding
                // Skadi's Snow count 2.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
                    if (item?.m_shared != null && (IsArmor(item.m_shared) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
                        foreach (Gem gem in Of(item))
                            Worn[gem.Id] = Worn.TryGetValue(gem.Id, out int now) ? now + 1 : 1;
            }
            return Worn.TryGetValue(id, out int count) ? count : 0;
        }

        /// <summary>
        /// Returns the local player's current weapon when this hit came from that weapon's skill
        /// and the weapon holds the gem. It returns null otherwise, so hits from other players or
        /// other skills are left alone.
        /// </summary>
        private static ItemDrop.ItemData ToolWith(HitData hit, Skills.SkillType skill, string id)
        {
            Player player = Player.m_localPlayer;
            // The hit's skill has to match too, so the same player hitting with another kind of
            // tool gets nothing.
            if (!Enabled || hit == null || player == null || hit.GetAttacker() != player || hit.m_skill != skill) return null;
            ItemDrop.ItemData tool = player.GetCurrentWeapon();
            // The held tool is checked again, since the hit's skill and the tool in hand may
            // differ.
            return tool?.m_shared == null || tool.m_shared.m_skillType != skill || !Has(tool, id) ? null : tool;
        }

        // Урон по рудной жиле киркой
        private static void OreHit(HitData hit, Component deposit, DropTable drops)
        {
            // ApplyModifier scales the whole hit: 25% makes every damage type 1.25 times larger.
            // LevelPerks.IsOreDeposit decides what counts as ore.
            if (ToolWith(hit, Skills.SkillType.Pickaxes, "dvalin") != null && LevelPerks.IsOreDeposit(deposit, drops))
                hit.ApplyModifier(1f + Pct(_dvalinOre, 25f));
        }

        // Рубка топором с сердцевиной Аска: больше урона и шанс добавочной добычи, если удар валит цель
        private static void Chop(HitData hit, Component target, ZNetView view, float health, HitData.DamageModifiers modifiers, int minTier, DropTable drops)
        {
            // Only hits with chop damage from an axe holding Ask's Heartwood go on.
            if (ToolWith(hit, Skills.SkillType.Axes, "ask") == null || hit.m_damage.m_chop <= 0f) return;
            // The chop boost comes before the kill check, so a boosted swing can be the one that
            // fells the target.
            hit.m_damage.m_chop *= 1f + Pct(_askChop, 25f);

            // The extra drop needs a valid network view, a drop table, and a tool tier at least
            // the target's minimum. The chop boost above still applies when a check here fails.
            if (view == null || !view.IsValid() || drops?.m_drops == null || hit.m_toolTier < minTier) return;
            HitData resisted = hit.Clone();
            HitData.DamageModifier modifier;
            resisted.ApplyResistance(modifiers, out modifier);
            float total = resisted.GetTotalDamage();
            // Reads the synced health and uses the component's base health when none is stored
            // yet.
            float before = view.GetZDO().GetFloat(ZDOVars.s_health, health);
            // Extra drops roll only when the resisted hit reaches the remaining health: 40 damage
            // against 35 health rolls, 30 does not. A target already at 0 is skipped.
            if (before <= 0f || total < before) return;

            // The extra chance is rolled only for a hit that fells the target.
            if (Random.value * 100f >= (_askChance?.Value ?? 25f)) return;
            int n = Mathf.Max(0, _askExtra?.Value ?? 2);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (DropTable.DropData drop in drops.m_drops)
            {
                GameObject prefab = drop.m_item;
                // Each prefab is handled once even when the table lists it several times, and only
                // names that IsWoodLike accepts are spawned.
                if (prefab == null || !seen.Add(prefab.name) || !IsWoodLike(prefab.name)) continue;
                for (int i = 0; i < n; i++)
                {
                    Vector2 off = Random.insideUnitCircle * 0.5f;
                    // The copies are spread within 0.5 m around the hit point and stacked upward:
                    // with 2 extras they appear 0.6 m and 0.8 m above it, each with a random yaw.
                    UnityEngine.Object.Instantiate(prefab, hit.m_point + new Vector3(off.x, 0.6f + i * 0.2f, off.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                }
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive substring checks against the prefab name, plus the exact name
        /// RoundLog.
        /// </summary>
        private static bool IsWoodLike(string name)
        {
            return name.IndexOf("Wood", StringComparison.Ordinal) >= 0 || name == "RoundLog" || name.IndexOf("Bark", StringComparison.Ordinal) >= 0 || name.IndexOf("Resin", StringComparison.Ordinal) >= 0 || name.IndexOf("Feather", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True when the owner is the local player and the weapon they hold is a rod with Rán's
        /// Net. Every other owner gives false.
        /// </summary>
        private static bool RodWithRan(Character owner)
        {
            if (!Enabled || owner == null || owner != Player.m_localPlayer) return false;
            ItemDrop.ItemData tool = ((Player)owner).GetCurrentWeapon();
            return IsRod(tool?.m_shared) && Has(tool, "ran");
        }

        /// <summary>
        /// Display names for the class lines in Describe. Every id not listed, Tank included, gets
        /// the Tank names.
        /// </summary>
        internal static ValueTuple<string, string, string, string> ClassNames(string classId)
        {
            switch (classId)
            {
                case "Swordsman": return ValueTuple.Create("Swordsman", "Мечник", "Berserk", "Берсерк");
                case "Archer": return ValueTuple.Create("Archer", "Лучник", "Elemental Arrows", "Стихийные стрелы");
                case "Crossbowman": return ValueTuple.Create("Crossbowman", "Арбалетчик", "Master Shooter", "Мастер стрельбы");
                case "Spearman": return ValueTuple.Create("Spearman", "Копьеносец", "Venom Strike", "Ядовитый удар");
                case "Mage": return ValueTuple.Create("Mage", "Маг", "Falling Stars", "Падающие звёзды");
                case "Priest": return ValueTuple.Create("Priest of Baldr", "Жрец Бальдра", "Aura of Nobility", "Аура Благородства");
                case "Necromancer": return ValueTuple.Create("Necromancer", "Некромант", "Soul Harvest", "Жатва душ");
                case "Beastmaster": return ValueTuple.Create("Beastmaster", "Повелитель зверей", "Wild Kinship", "Дикое родство");
                // The default branch also catches unknown ids, so they show as Tank instead of
                // failing.
                default: return ValueTuple.Create("Tank", "Танк", "Bulwark", "Твердыня");
            }
        }

        // Доля самоцветов в радиусе светлячка, в процентах: ни один самоцвет этой сборки его не
        // расширяет, поэтому 0
        internal static float WispPercent(Player player) { return 0f; }

        // Классовый самоцвет — числа пассивки класса выше, пока самоцвет в оружии в руках
        // (или на надетой вещи для неоружейного); несколько не складываются.
        internal static float PassiveBoost(string classId)
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || player == null || classId == null) return 1f;
            // Only the class's own gem decides: a weapon gem must be in the weapon in hand, any
            // other gem worn. With 50% the factor is 1.5, and several copies still give 1.5.
            foreach (Gem gem in All)
            {
                if (gem.ClassId != classId) continue;
                // This return makes the first gem of the class final. Since each ClassId appears
                // once in All, no second gem is ever checked.
                if (gem.Slot == Slot.Weapon ? !Has(player.GetCurrentWeapon(), gem.Id) : WornCount(player, gem.Id) <= 0) return 1f;
                return 1f + Pct(_classBoost, 50f);
            }
            return 1f;
        }

        // Есть ли у класса включённое древо талантов
        private static bool TalentClass(string classId)
        {
            // Uses the class found by id. ClassTalents.IsOn is given null when no class has that
            // id.
            return ClassTalents.IsOn(Abilities.Classes.Find(cl => cl.Id == classId));
        }

        // Активно ли древо талантов именно этого класса
        private static bool WornTalentClass(string classId)
        {
            // True only while the active talent tree is this class's tree.
            return ClassTalents.Active != null && ClassTalents.Active.Class.Id == classId;
        }

        // Сколько адреналина в секунду прибавляет амулет, пока активен его класс, а его самоцвет — в руках или на надетой вещи
        internal static float TalentAdrenaline(string classId)
        {
            // Both conditions are needed: the class's tree must be active, and its gem must be
            // held or worn. Otherwise it adds nothing.
            if (!WornTalentClass(classId) || !HoldsClassGem(classId)) return 0f;
            return Mathf.Max(0f, _classTalentAdrenaline?.Value ?? 1f);
        }

        // На сколько больше адреналина вмещает амулет, на тех же условиях
        internal static float TalentReserve(string classId)
        {
            if (!WornTalentClass(classId) || !HoldsClassGem(classId)) return 0f;
            return Mathf.Max(0f, _classTalentReserve?.Value ?? 50f);
        }

        // Самоцвет класса в оружии в руках (оружейный) или на надетой вещи (остальные)
        internal static bool HoldsClassGem(string classId)
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || player == null || classId == null) return false;
            foreach (Gem gem in All)
            {
                if (gem.ClassId != classId) continue;
                // The class's single gem decides the answer, so the loop ends at the first match.
                return gem.Slot == Slot.Weapon ? Has(player.GetCurrentWeapon(), gem.Id) : WornCount(player, gem.Id) > 0;
            }
            return false;
        }

        // Сколько Путы Глейпнир добавляют к копилке Повелителя зверей
        private static int GleipnirCapacity()
        {
            // Reports 1 when the pack feature has no instance, and the feature's own value
            // otherwise.
            return CallOfThePack.Instance == null ? 1 : CallOfThePack.Instance.GemCapacity;
        }

        // Око Вёльвы: на сколько рангов больше у изученных умений Вегвизира умений;
        // config — просто значение из настроек, для подсказки
        internal static int TreeRanks(bool config = false)
        {
            // Clamped to 0..10 as in its setting. With config true the tooltip gets this number
            // whether or not the gem is worn.
            int n = Mathf.Clamp(_volvaRanks?.Value ?? 1, 0, 10);
            if (config) return n;
            Player player = Player.m_localPlayer;
            // Several worn Völva's Eyes still give n, since only "at least one" is checked. With
            // the setting at 0 nothing is given.
            return n <= 0 || !Enabled || player == null || WornCount(player, "volva") <= 0 ? 0 : n;
        }

        /// <summary>
        /// The empty custom data check skips parsing for the many items that hold no gem at all.
        /// </summary>
        private static bool Holds(ItemDrop.ItemData item, string id)
        {
            return Enabled && item?.m_customData != null && item.m_customData.Count > 0 && Has(item, id);
        }

        // Множитель скорости от Пера Хугина
        private static float HuginnFactor(ItemDrop.ItemData weapon)
        {
            // 15% gives 1.15. Without the gem, or with gems off, the factor is 1.
            return Holds(weapon, "huginn") ? 1f + Pct(_huginnSpeed, 15f) : 1f;
        }

        /// <summary>
        /// On a chance roll, adds instant fire and a burning part to the hit. Both are based on the
        /// hit's total before the gems.
        /// </summary>
        private static void Surtr(Character target, HitData hit, float total)
        {
            if (Random.value * 100f >= (_surtrChance?.Value ?? 15f)) return;
            HitData instant = new HitData();
            // Scales the instant fire by LevelPerks.FireGivenFactor, then applies the target's
            // resistances to it.
            instant.m_damage.m_fire = total * Pct(_surtrFire, 50f) * LevelPerks.FireGivenFactor;
            HitData.DamageModifier fire;
            instant.ApplyResistance(target.GetDamageModifiers(), out fire);
            // The resisted amount is added to the generic m_damage field rather than to fire. With
            // 100 total at 50% and a target that halves fire, 25 is added here.
            hit.m_damage.m_damage += instant.m_damage.m_fire;
            // The burning part goes into m_fire unresisted here. With 100 total and 50%, 50 fire
            // is added for the game's burning to handle.
            hit.m_damage.m_fire += total * Pct(_surtrBurn, 50f);
            // Only a plain PlayerHit is tagged, so another tag already set on the hit is kept.
            // SurtrTagPatch turns it back into PlayerHit where the damage is applied.
            if (hit.m_hitType == HitData.HitType.PlayerHit) hit.m_hitType = SurtrTag;
            AbilityFx.Play(hit.m_point, Quaternion.identity, "fx_fireball_staff_explosion");
        }

        /// <summary>
        /// On a chance roll, adds lightning to the struck target, then chains the same amount to
        /// the nearest other enemies.
        /// </summary>
        private static void Mjolnir(Player player, Character target, HitData hit, float total)
        {
            if (Random.value * 100f >= (_mjolnirChance?.Value ?? 10f)) return;
            float damage = total * Pct(_mjolnirDamage, 40f);
            // The first strike adds its lightning to the hit itself, so the target takes it
            // through its resistances as part of that hit.
            hit.m_damage.m_lightning += damage;
            AbilityFx.Play(target.transform.position, Quaternion.identity, "fx_JotunWitch_LightningBolt_Explosion");

            // Jumps are clamped to 0..10. Zero jumps, or zero damage, stops after the first
            // strike.
            int jumps = Mathf.Clamp(_mjolnirJumps?.Value ?? 2, 0, 10);
            if (jumps <= 0 || damage <= 0f) return;
            Vector3 center = target.transform.position;
            Around.Clear();
            Character.GetCharactersInRange(center, Mathf.Clamp(_mjolnirRadius?.Value ?? 6f, 1f, 30f), Around);
            // Sorting by squared distance from the target sends jumps to the nearest enemies
            // first. With 2 jumps and enemies at 2, 4 and 5 m, the ones at 2 and 4 m are hit.
            Around.Sort((a, b) => ((a.transform.position - center).sqrMagnitude).CompareTo((b.transform.position - center).sqrMagnitude));
            _inBurst = true;
            try
            {
                foreach (Character near in Around)
                {
                    if (jumps <= 0) break;
                    // The struck target, the player, the dead and non-enemies never use up a jump.
                    // Each jump deals the full amount, without falloff.
                    if (near == null || near == target || near == player || near.IsDead() || !BaseAI.IsEnemy(player, near)) continue;
                    jumps--;
                    HitData jump = new HitData
                    {
                        m_point = near.GetCenterPoint(),
                        m_dir = (near.transform.position - center).normalized,
                        m_hitType = HitData.HitType.PlayerHit,
                        m_skill = Skills.SkillType.None,
                        m_skillRaiseAmount = 0f,
                        m_dodgeable = false,
                        m_blockable = false
                    };
                    jump.m_damage.m_lightning = damage;
                    jump.SetAttacker(player);
                    near.Damage(jump);
                    AbilityFx.Play(near.transform.position, Quaternion.identity, "fx_JotunWitch_LightningBolt_Explosion");
                }
            }
            finally { _inBurst = false; }
        }

        /// <summary>
        /// Restores stamina and health when this hit kills. It works on a resisted copy and leaves
        /// the real hit alone.
        /// </summary>
        private static void Hel(Player player, Character target, HitData hit)
        {
            HitData resisted = hit.Clone();
            HitData.DamageModifier modifier;
            resisted.ApplyResistance(target.GetDamageModifiers(), out modifier);
            HitData.DamageTypes d = resisted.m_damage;
            // The sum leaves out fire, poison and spirit, so only the direct damage types decide
            // whether the blow kills.
            float dealt = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_frost + d.m_lightning;
            // Checked against current health, so a hit of 30 on a target with 30 health counts as
            // a kill.
            if (dealt < target.GetHealth()) return;
            player.AddStamina(player.GetMaxStamina() * Pct(_helStamina, 10f));
            float heal = player.GetMaxHealth() * Pct(_helHealth, 5f);
            if (heal > 0.05f) player.Heal(heal, true);
        }

        // Защиты: каждый надетый самоцвет уменьшает урон по вам, с потолком
        private static float Keep(Character character, string id, ConfigEntry<float> percent, float fallback)
        {
            // Turns the number of worn copies into the share of damage that is kept.
            int n = WornCount(character, id);
            // Each copy adds its percent and the total is capped at 90%. Two Valkyrie's Feathers
            // at 50% reach the cap, so 0.1 of the fall damage is kept.
            return n <= 0 ? 1f : 1f - Mathf.Min(0.9f, n * Pct(percent, fallback));
        }

        /// <summary>
        /// Recognises Haldor by an object name starting with "Haldor" or a display name containing
        /// it, ignoring case. A null m_name counts as empty.
        /// </summary>
        private static bool IsHaldor(Trader trader)
        {
            return trader != null && (trader.name.StartsWith("Haldor", StringComparison.OrdinalIgnoreCase) || (trader.m_name ?? string.Empty).IndexOf("haldor", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Chooses the Russian text when IsRussian says so, otherwise the English text.
        /// </summary>
        private static string L(string en, string ru) { return IsRussian() ? ru : en; }

        /// <summary>
        /// Formats numbers for the tooltips with the invariant culture, so the separator is always
        /// a dot.
        /// </summary>
        private static string N(float value)
        {
            // Whole numbers have no decimals: 2.0 becomes "2". Others keep one decimal: 1.27
            // becomes "1.3".
            return Mathf.Approximately(value, Mathf.Round(value)) ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two tokens per gem (name and lore), then the name and tooltip of each of the three
        /// status effects. The keys have no leading $, unlike the m_name values set in Register.
        /// </summary>
        private static IEnumerable<ValueTuple<string, string, string>> Texts()
        {
            foreach (Gem gem in All)
            {
                yield return ValueTuple.Create("item_quaveto_gem_" + gem.Id, gem.English, gem.Russian);
                yield return ValueTuple.Create("item_quaveto_gem_" + gem.Id + "_desc", gem.LoreEnglish, gem.LoreRussian);
            }
            yield return ValueTuple.Create("se_quaveto_gem_rime", "Niflheim Rime", "Иней Нифльхейма");
            yield return ValueTuple.Create("se_quaveto_gem_rime_tt", "Slowed by frost.", "Замедлен морозом.");
            yield return ValueTuple.Create("se_quaveto_gem_breath", "Ymir's Breath", "Дыхание Имира");
            yield return ValueTuple.Create("se_quaveto_gem_breath_tt", "Slowed by frost.", "Замедлен морозом.");
            yield return ValueTuple.Create("se_quaveto_gem_root", "Yggdrasil's Root", "Корень Иггдрасиля");
            yield return ValueTuple.Create("se_quaveto_gem_root_tt", "Held by roots.", "Удерживается корнями.");
        }

        // Команда g3a3gem <id|all> [число] (по умолчанию 1), только при читерах
        internal static void RegisterCommands()
        {
            // The command needs a local player and finished registration. The first argument picks
            // an id or all, the second a count.
            new Terminal.ConsoleCommand("g3a3gem", "[QUAVETO] g3a3gem <id|all> [count]: gives Gems of the Aesir (cheats on)", new Terminal.ConsoleEventFailable(args =>
            {
                if (Player.m_localPlayer == null || !_registered) return "no player or no gems";
                string which = args.Length > 1 ? args[1] : "all";
                // A count that is missing or does not parse gives 1. Any number is clamped to
                // 1..100.
                int count = args.Length > 2 && int.TryParse(args[2], out int c) ? Mathf.Clamp(c, 1, 100) : 1;
                foreach (Gem gem in All)
                    if (which == "all" || string.Equals(gem.Id, which, StringComparison.OrdinalIgnoreCase))
                        if (gem.Item != null) Player.m_localPlayer.GetInventory().AddItem(gem.Item.name, count, 1, 0, 0L, string.Empty, true, false);
                // The list of ids is printed on every call, even when the id matched nothing.
                args.Context?.AddString("QUAVETO: ids " + string.Join(", ", System.Array.ConvertAll(All, g => g.Id)));
                return true;
            }), true);
        }

        /// <summary>
        /// Takes over a click on an inventory item while a gem is being dragged. Returning false
        /// consumes the click after insertion or refusal. Returning true lets the game handle it,
        /// for example to swap items.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class InsertPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                // Everything the insertion needs must be there, and a drag must be in progress, or
                // the game handles the click.
                if (!Enabled || !_registered || item == null || grid == null || DragGoField == null) return true;
                GameObject go = DragGoField.GetValue(__instance) as GameObject;
                if (go == null) return true;
                ItemDrop.ItemData gemItem = DragItemField?.GetValue(__instance) as ItemDrop.ItemData;
                Inventory from = DragInventoryField?.GetValue(__instance) as Inventory;
                Player player = Player.m_localPlayer;
                Gem gem = GemOf(gemItem);
                // The dragged item must be a gem still in its source inventory. The target must be
                // socketable, in the player's own inventory, and not the gem itself.
                if (gem == null || player == null || from == null || !from.ContainsItem(gemItem) || !Socketable(item) || grid.GetInventory() != player.GetInventory() || item == gemItem) return true;
                // Away from a station the click still goes to the game after the message, so
                // normal drag behaviour is kept.
                if (!AtStation(player, item)) { player.Message(MessageHud.MessageType.Center, L("Gems are set at the Forge of Potential (Meadows gear also at the workbench)", "Самоцветы вставляются у Кузницы возможностей (вещи Лугов — и у верстака)")); return true; }
                if (TryInsert(player, item, gem, out string message))
                {
                    // Only one gem leaves the stack, and only after a successful insert. A refused
                    // insert keeps the gem.
                    from.RemoveItem(gemItem, 1);
                    player.GetCurrentCraftingStation()?.m_craftItemDoneEffects?.Create(player.transform.position, Quaternion.identity);
                }
                player.Message(MessageHud.MessageType.Center, message);
                // Clears the drag and refreshes the crafting panel whether the insert worked or
                // not, so the gem does not stay held after a refusal.
                SetupDragMethod?.Invoke(__instance, new object[] { null, null, 1 });
                UpdateCraftingMethod?.Invoke(__instance, new object[] { false });
                return false;
            }
        }

        /// <summary>
        /// Carries an item's gem list through an upgrade. The prefix saves the list, position and
        /// name of the item being upgraded. The postfix finds the new item at the same grid
        /// position and gives it the list.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CarryPatch
        {
            private struct Carry { public string Raw; public Vector2i Position; public string Name; }

            /// <summary>
            /// Only an upgrade item with a non-empty gem list is remembered. Otherwise Raw stays
            /// null and the postfix does nothing.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData ___m_craftUpgradeItem, out Carry __state)
            {
                __state = default(Carry);
                ItemDrop.ItemData source = ___m_craftUpgradeItem;
                if (source?.m_customData != null && source.m_customData.TryGetValue(Key, out string raw) && !string.IsNullOrEmpty(raw))
                    __state = new Carry { Raw = raw, Position = source.m_gridPos, Name = source.m_shared.m_name };
            }

            /// <summary>
            /// Gems follow the item only to an item that sits at the saved slot, has the same name,
            /// and has no gem list of its own.
            /// </summary>
            private static void Postfix(Player player, Carry __state)
            {
                if (__state.Raw == null || player == null) return;
                ItemDrop.ItemData made = player.GetInventory().GetItemAt(__state.Position.x, __state.Position.y);
                // An item that already has its own list keeps it unchanged.
                if (made?.m_shared == null || made.m_shared.m_name != __state.Name || made.m_customData.ContainsKey(Key)) return;
                made.m_customData[Key] = __state.Raw;
                Gem[] gems = Of(made);
                int sockets = Sockets(made.m_quality);
                // When the new level has at least as many sockets as gems, all the gems stay.
                if (gems.Length <= sockets) return;
                List<Gem> kept = new List<Gem>(gems);
                List<string> lost = new List<string>();
                // Removes from the end of the list, which is the newest gem. Three gems at a level
                // with 2 sockets lose the third, and its name is reported.
                while (kept.Count > sockets) { lost.Add(L(kept[kept.Count - 1].English, kept[kept.Count - 1].Russian)); kept.RemoveAt(kept.Count - 1); }
                Write(made, kept);
                player.Message(MessageHud.MessageType.TopLeft, L("A socket is lost, the gem is destroyed: ", "Гнездо потеряно, самоцвет разрушен: ") + string.Join(", ", lost.ToArray()));
            }
        }

        /// <summary>
        /// Adds gem text to the item tooltip. A gem item gets its effect, slot and how it is used.
        /// A socketable item gets its socket count and the effect of each gem in it.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipPatch
        {
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
            {
                if (item?.m_shared == null) return;
                Gem gem = GemOf(item);
                // The gem's own text shows even with gems off, because this branch comes before
                // the Enabled check.
                if (gem != null)
                {
                    __result += "\n\n<color=" + gem.Color + ">" + Describe(gem) + "</color>\n" + L("Goes into", "Вставляется в") + ": " + SlotText(gem) + ".\n" + L("Works only set into an item: drag it onto the item in your inventory at the Forge of Potential.", "Действует, только когда вставлен в вещь: перетащите его на вещь в инвентаре у Кузницы возможностей.");
                    return;
                }
                if (!Enabled || !Socketable(item)) return;
                Gem[] gems = Of(item);
                // Sockets are counted for the level the tooltip shows, at least 1, so a preview of
                // another quality shows that level's count.
                int sockets = Sockets(Mathf.Max(1, qualityLevel));
                // An item with no sockets at this level and no gems gets no socket line at all.
                if (sockets <= 0 && gems.Length == 0) return;
                StringBuilder sb = new StringBuilder();
                sb.Append("\n\n").Append(L("Gem sockets", "Гнёзда самоцветов")).Append(": <color=orange>").Append(gems.Length).Append('/').Append(sockets).Append("</color>");
                foreach (Gem inner in gems) sb.Append("\n<color=").Append(inner.Color).Append(">- ").Append(L(inner.English, inner.Russian)).Append("</color>: ").Append(Describe(inner));
                __result += sb.ToString();
            }
        }

        // Оружейные самоцветы при ударе игрока
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class WeaponHitPatch
        {
            /// <summary>
            /// Low priority lets other Damage prefixes run first. The gems then read the damage
            /// after those prefixes changed it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Burst and chain hits come back through here and leave at _inBurst, so they never
                // trigger the weapon gems themselves.
                if (_inBurst || !Enabled || hit == null || __instance == null || __instance.IsDead()) return;
                Player player = Player.m_localPlayer;
                if (player == null || __instance == player || hit.GetAttacker() != player) return;
                ItemDrop.ItemData tool = player.GetCurrentWeapon();
                // The hit must use the held weapon's skill, which keeps other damage the player
                // causes apart from the weapon's gems.
                if (tool?.m_shared == null || hit.m_skill != tool.m_shared.m_skillType) return;
                Gem[] gems = Of(tool);
                if (gems.Length == 0) return;
                // Captured before Garm and Fang, so the additive gems below scale with the
                // original damage and not with a crit.
                float total = Combat(hit.m_damage);
                if (total <= 0f) return;
                // Bosses and chieftains are exempt from the root.
                bool important = Plugin.IsBoss(__instance) || Chieftains.Is(__instance);

                // GetHealthPercentage is a fraction, so the default 30 compares with 0.3, and such
                // a hit deals 1.3 times its damage.
                if (Has(tool, "garm") && __instance.GetHealthPercentage() < Pct(_garmHealth, 30f))
                    hit.m_damage.Modify(1f + Pct(_garmDamage, 30f));
                // Each damage field is multiplied one by one, including the generic one. A crit at
                // 2 turns 40 slash and 10 fire into 80 and 20.
                if (Has(tool, "fang") && Random.value * 100f < (_fangChance?.Value ?? 20f))
                {
                    float mult = Mathf.Clamp(_fangMultiplier?.Value ?? 2f, 1f, 10f);
                    hit.m_damage.m_damage *= mult;
                    hit.m_damage.m_blunt *= mult;
                    hit.m_damage.m_slash *= mult;
                    hit.m_damage.m_pierce *= mult;
                    hit.m_damage.m_fire *= mult;
                    hit.m_damage.m_frost *= mult;
                    hit.m_damage.m_lightning *= mult;
                    hit.m_damage.m_poison *= mult;
                    hit.m_damage.m_spirit *= mult;
                    AbilityFx.Play(hit.m_point, Quaternion.identity, "fx_crit");
                }

                // The additive gems use the pre-crit total but write into the hit, so the crit
                // does not multiply them. For 100 total, venom adds 25 poison.
                foreach (Gem gem in gems)
                    switch (gem.Id)
                    {
                        case "venom":
                            hit.m_damage.m_poison += total * Pct(_venomPercent, 25f);
                            // Tags the hit with BossGear.GemVenomTag only when it still has the
                            // plain PlayerHit type and the weapon is not a venom weapon by
                            // BossGear.IsVenomWeapon.
                            if (hit.m_hitType == HitData.HitType.PlayerHit && !BossGear.IsVenomWeapon(tool.m_shared)) hit.m_hitType = BossGear.GemVenomTag;
                            break;
                        case "rime":
                            hit.m_damage.m_frost += total * Pct(_rimeFrost, 30f);
                            if (_rimeSe != null) __instance.GetSEMan()?.AddStatusEffect(_rimeSe.NameHash(), true);
                            break;
                        case "root": TryRoot(__instance, important); break;
                        case "surtr": Surtr(__instance, hit, total); break;
                        case "baldr": hit.m_damage.m_spirit += total * Pct(_baldrSpirit, 20f); break;
                        case "loki": hit.m_backstabBonus *= 1f + Pct(_lokiBackstab, 50f); break;
                        case "magni": hit.m_staggerMultiplier *= 1f + Pct(_magniStagger, 40f); break;
                        case "mjolnir": Mjolnir(player, __instance, hit, total); break;
                    }
                // A second pass, so Thirst, Breath and Hel see the hit after every gem in the
                // first pass has changed it.
                foreach (Gem gem in gems)
                    if (gem.Id == "thirst") Thirst(player, __instance, hit);
                    else if (gem.Id == "breath") Breath(player, __instance, total);
                    else if (gem.Id == "hel") Hel(player, __instance, hit);
            }
        }

        // Око Нотт — процент к броне вещи; Чешуя Нидхёгга — прибавка к броне
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
        private static class ArmorPatch
        {
            // Nótt's Eye scales the item's armor and rounds it. Níðhöggr's Scale is then added on
            // top. Armor 20 with 25% becomes 25, and with the scale it becomes 75.
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Items with no armor are skipped, so a gem in a weapon changes nothing here.
                if (Enabled && __result > 0f && __instance?.m_customData != null && __instance.m_customData.Count > 0 && Has(__instance, "nott")) __result = Mathf.Round(__result * (1f + Pct(_nottArmor, 25f)));
                // Чешуя — здесь только на броню, щит считается отдельно
                if (__instance?.m_shared != null && IsArmor(__instance.m_shared) && Holds(__instance, "nidhogg")) __result += Mathf.Max(0f, _nidhoggArmor?.Value ?? 50f);
            }
        }

        // Янтарь Хеймдалля — сила блока щита
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) })]
        private static class BlockPatch
        {
            // A multiplier on the shield's block power. With 20%, a block power of 50 becomes 60.
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Enabled && __instance?.m_customData != null && __instance.m_customData.Count > 0 && Has(__instance, "heimdall")) __result *= 1f + Pct(_heimdallBlock, 20f);
            }
        }

        /// <summary>
        /// Lowers the blunt and pierce damage the local player takes, on the receiving side. Low
        /// priority puts it after SurtrTagPatch's first-priority prefix.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class SkadiPatch
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                int n = hit == null ? 0 : WornCount(__instance, "skadi");
                if (n <= 0) return;
                // Two Skadi's Snow at 10% keep 0.8 of blunt and pierce. The cap means at least 10%
                // always gets through.
                float keep = 1f - Mathf.Min(0.9f, n * Pct(_skadiResist, 10f));
                hit.m_damage.m_blunt *= keep;
                hit.m_damage.m_pierce *= keep;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        private static class StaminaPatch
        {
            /// <summary>
            /// Copies add up: two Sól's Sparks at 25% multiply stamina regen by 1.5.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float staminaMultiplier)
            {
                int n = WornCount(___m_character, "sol");
                if (n > 0) staminaMultiplier *= 1f + n * Pct(_solStamina, 25f);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
        private static class HealthPatch
        {
            /// <summary>
            /// Health regen stacks the same way as stamina: each worn Idunn's Apple adds its
            /// percent to one multiplier.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float regenMultiplier)
            {
                int n = WornCount(___m_character, "idunn");
                if (n > 0) regenMultiplier *= 1f + n * Pct(_idunnHealth, 25f);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
        private static class EitrRegenPatch
        {
            /// <summary>
            /// Each worn Mimir's Well adds its percent to the eitr regen multiplier.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float eitrMultiplier)
            {
                int n = WornCount(___m_character, "mimir");
                if (n > 0) eitrMultiplier *= 1f + n * Pct(_mimirEitr, 30f);
            }
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class EitrPatch
        {
            /// <summary>
            /// A flat amount per worn Freyja's Seiðr, added to the eitr from food. Two copies at 50
            /// give 100.
            /// </summary>
            private static void Postfix(Player __instance, ref float eitr)
            {
                int n = WornCount(__instance, "freyja");
                if (n > 0) eitr += n * Mathf.Max(0f, _freyjaEitr?.Value ?? 50f);
            }
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class FeastPatch
        {
            /// <summary>
            /// First priority makes this run before EitrPatch on the same method, so Freyja's flat
            /// eitr is added after the feast bonus and is not scaled by it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (WornCount(__instance, "saehrimnir") <= 0) return;
                float bonus = Pct(_saehrimnirFood, 20f);
                // Only the part above the player's base is scaled: hp 175 with base 25 gives 150
                // from food, and 20% of that adds 30 for 205.
                hp += Mathf.Max(0f, hp - __instance.m_baseHP) * bonus;
                stamina += Mathf.Max(0f, stamina - __instance.m_baseStamina) * bonus;
                // Eitr is scaled whole, since no base amount is taken off it here.
                eitr += Mathf.Max(0f, eitr) * bonus;
            }
        }

        // Скорость: Поступь Слейпнира — к модификаторам снаряжения, Башмак Видара — меньше замедления от щита
        [HarmonyPatch(typeof(Player), "UpdateModifiers")]
        private static class SpeedPatch
        {
            /// <summary>
            /// Writes into the first slot of the equipment modifier array, which the code treats as
            /// movement speed. Sleipnir's Stride adds to it, and Víðarr's Shoe takes back part of a
            /// shield's slow.
            /// </summary>
            private static void Postfix(Player __instance, float[] ___m_equipmentModifierValues)
            {
                if (___m_equipmentModifierValues == null || ___m_equipmentModifierValues.Length == 0) return;
                int n = WornCount(__instance, "sleipnir");
                // Two Sleipnir's Strides at 5% add 0.1 to the speed modifier.
                if (n > 0) ___m_equipmentModifierValues[0] += n * Pct(_sleipnirSpeed, 5f);
                ItemDrop.ItemData shield = LeftItemRef != null ? LeftItemRef(__instance) : null;
                // Only a slowing shield gains: a -0.05 shield with 50% gets +0.025 back, so -0.025
                // remains. The percent is clamped to 0..1, so the shield never ends up speeding
                // the player up.
                if (shield?.m_shared != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && shield.m_shared.m_movementModifier < 0f && Holds(shield, "vidar")) ___m_equipmentModifierValues[0] -= shield.m_shared.m_movementModifier * Mathf.Clamp01(Pct(_vidarSlow, 50f));
            }
        }

        // Что запомнить между префиксом и постфиксом блока для Щита Улля
        private struct BlockState { public float Damage; public Character Attacker; }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class UllrPatch
        {
            /// <summary>
            /// Records the incoming damage before the block lowers it, but only for the local
            /// player blocking another attacker with an Ullr's Ward shield.
            /// </summary>
            private static void Prefix(Humanoid __instance, HitData hit, Character attacker, out BlockState __state)
            {
                __state = default(BlockState);
                if (!Enabled || hit == null || __instance != Player.m_localPlayer || attacker == null || attacker == __instance) return;
                ItemDrop.ItemData shield = CurrentBlocker?.Invoke(__instance);
                // Only a shield that is the current blocker counts, so a gem in a shield that is
                // merely carried does nothing.
                if (shield?.m_shared == null || shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || !Has(shield, "ullr")) return;
                __state.Damage = Combat(hit.m_damage);
                __state.Attacker = attacker;
            }

            /// <summary>
            /// Reflects only when the block worked and the attacker is alive and not a boss or
            /// chieftain.
            /// </summary>
            private static void Postfix(Humanoid __instance, bool __result, BlockState __state)
            {
                Character attacker = __state.Attacker;
                // A default state has a null Attacker, which ends the postfix for every case the
                // prefix skipped.
                if (!__result || attacker == null || attacker.IsDead() || __state.Damage <= 0f || Plugin.IsBoss(attacker) || Chieftains.Is(attacker)) return;
                ZNetView zview = attacker.GetComponent<ZNetView>();
                if (zview == null || !zview.IsValid()) return;
                // The reflected hit is pierce damage, tagged with BossGear.ThornsTag, with no
                // stagger. It cannot be blocked or dodged. 60 blocked damage at 30% sends back 18.
                HitData back = new HitData
                {
                    m_damage = { m_pierce = __state.Damage * Pct(_ullrReflect, 30f) },
                    m_point = attacker.GetCenterPoint(),
                    m_dir = (attacker.transform.position - __instance.transform.position).normalized,
                    m_hitType = BossGear.ThornsTag,
                    m_blockable = false,
                    m_dodgeable = false,
                    m_staggerMultiplier = 0f
                };
                back.SetAttacker(__instance);
                // Sent as RPC_Damage through the attacker's view, so the damage is applied where
                // that attacker is simulated.
                zview.InvokeRPC("RPC_Damage", back);
            }
        }

        // Рудные жилы: MineRock5 и MineRock
        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class VeinPatch
        {
            /// <summary>
            /// Both kinds of mine rock pass their drop table to OreHit, which decides whether the
            /// target is ore.
            /// </summary>
            private static void Prefix(MineRock5 __instance, HitData hit) { OreHit(hit, __instance, __instance.m_dropItems); }
        }

        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class RockPatch
        {
            private static void Prefix(MineRock __instance, HitData hit) { OreHit(hit, __instance, __instance.m_dropItems); }
        }

        // Жила Двалина: прибавка к переносимому весу, пока кирка с ней в инвентаре (один раз)
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static class CarryWeightPatch
        {
            /// <summary>
            /// Dvalin's Vein raises carry weight once if any pickaxe in the inventory holds it. Two
            /// such pickaxes still give one bonus.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null || __instance != Player.m_localPlayer) return;
                // The inventory is scanned at most every 0.5 s, because the game asks for max
                // carry weight often.
                if (Time.time - _carryAt > 0.5f || _carryAt < 0f)
                {
                    _carryAt = Time.time;
                    _carry = false;
                    foreach (ItemDrop.ItemData item in ((Humanoid)__instance).GetInventory().GetAllItems())
                        if (IsSkill(item?.m_shared, Skills.SkillType.Pickaxes) && Has(item, "dvalin")) { _carry = true; break; }
                }
                if (_carry) __result += Mathf.Max(0f, _dvalinCarry?.Value ?? 100f);
            }
        }

        /// <summary>
        /// Trees, logs and stumps all go through Chop. Each passes its own health, resistances,
        /// minimum tool tier and drops.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class TreePatch
        {
            private static void Prefix(TreeBase __instance, HitData hit) { Chop(hit, __instance, TreeViewRef != null ? TreeViewRef(__instance) : null, __instance.m_health, __instance.m_damageModifiers, __instance.m_minToolTier, __instance.m_dropWhenDestroyed); }
        }

        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static class LogPatch
        {
            /// <summary>
            /// Logs keep their damage modifiers in m_damages, where trees use m_damageModifiers.
            /// </summary>
            private static void Prefix(TreeLog __instance, HitData hit) { Chop(hit, __instance, LogViewRef != null ? LogViewRef(__instance) : null, __instance.m_health, __instance.m_damages, __instance.m_minToolTier, __instance.m_dropWhenDestroyed); }
        }

        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static class StumpPatch
        {
            /// <summary>
            /// A Destructible of tree type, such as a stump, goes through Chop with its
            /// DropOnDestroyed table. Any other Destructible that has drops goes to OreHit.
            /// </summary>
            private static void Prefix(Destructible __instance, HitData hit)
            {
                DropOnDestroyed drop = __instance.GetComponent<DropOnDestroyed>();
                // A tree-type Destructible with no DropOnDestroyed still gets the chop boost. Chop
                // stops before the extra drop because its table is null.
                if (__instance.m_destructibleType == DestructibleType.Tree)
                    Chop(hit, __instance, StumpViewRef != null ? StumpViewRef(__instance) : null, __instance.m_health, __instance.m_damages, __instance.m_minToolTier, drop?.m_dropWhenDestroyed);
                else if (drop != null)
                    OreHit(hit, __instance, drop.m_dropWhenDestroyed);
            }
        }

        /// <summary>
        /// Stamina factor that is below 1 only while a Rán's Net float updates. FishingStaminaPatch
        /// reads it.
        /// </summary>
        private static float _fishingStamina = 1f;

        // Сеть Ран: пока обновляется поплавок её удочки, выносливость тратится меньше
        [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
        private static class FishingStaminaScope
        {
            /// <summary>
            /// With 25%, stamina used during the float's update costs 0.75 of normal. The share is
            /// capped so at least 10% is always paid.
            /// </summary>
            private static void Prefix(FishingFloat __instance) { _fishingStamina = FloatOwner != null && RodWithRan(FloatOwner.Invoke(__instance)) ? 1f - Mathf.Min(0.9f, Pct(_ranStamina, 25f)) : 1f; }
            /// <summary>
            /// The finalizer runs even when FixedUpdate throws, so the factor can never stay
            /// lowered for stamina used elsewhere.
            /// </summary>
            private static void Finalizer() { _fishingStamina = 1f; }
        }

        [HarmonyPatch(typeof(Player), "UseStamina")]
        private static class FishingStaminaPatch
        {
            /// <summary>
            /// Both this and SigynStaminaPatch change the same argument. Each acts only while its
            /// own scope is open.
            /// </summary>
            private static void Prefix(ref float v) { if (_fishingStamina < 1f) v *= _fishingStamina; }
        }

        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        private static class BetterFishPatch
        {
            /// <summary>
            /// Before the catch is handed over, a chance may raise the fish by one quality level.
            /// This happens only for the local player's Rán's Net rod.
            /// </summary>
            private static void Prefix(Fish fish, Character owner)
            {
                if (fish == null || !RodWithRan(owner) || Random.value * 100f >= (_ranChance?.Value ?? 10f)) return;
                ItemDrop drop = fish.GetComponent<ItemDrop>();
                ItemDrop.ItemData item = drop?.m_itemData;
                // The top is the fish's max quality but never below 5: a quality 2 fish becomes 3,
                // a fish already at the top stays as it is.
                if (item?.m_shared == null || item.m_quality >= Mathf.Max(5, item.m_shared.m_maxQuality)) return;
                drop.SetQuality(item.m_quality + 1);
                ((Player)owner).Message(MessageHud.MessageType.TopLeft, L("Rán's Net: a better fish!", "Сеть Ран: рыба получше!"));
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
        private static class TyrPatch
        {
            // Scales every damage type the weapon reports, so the tooltip and the real hits both
            // include Týr's Valor. 10% turns 50 slash into 55.
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) { if (Holds(__instance, "tyr")) __result.Modify(1f + Pct(_tyrDamage, 10f)); }
        }

        // Перо Хугина и таланты Мечника: атака игрока анимируется быстрее
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class HastePatch
        {
            /// <summary>
            /// Computes the local player's attack speed factor while they attack. The animator
            /// speed is raised only when it is at exactly 1, so a speed already set by other code
            /// is left alone.
            /// </summary>
            private static void Postfix(CharacterAnimEvent __instance)
            {
                Player player = Player.m_localPlayer;
                if (player == null || AnimCharacterRef == null || AnimAnimatorRef == null || AnimCharacterRef.Invoke(__instance) != player) return;
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                // Huginn's Feather and the Swordsman talent multiply together. Outside an attack
                // the factor drops back to 1, which also ends HasteEventPatch's scaling.
                _haste = player.InAttack() ? HuginnFactor(weapon) * SwordsmanTalents.AttackSpeed(player, weapon) : 1f;
                Animator animator = AnimAnimatorRef.Invoke(__instance);
                // A factor at or below 1 never touches the animator.
                if (_haste > 1f && animator != null && Mathf.Abs(animator.speed - 1f) < 0.001f) animator.speed = _haste;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class HasteEventPatch
        {
            /// <summary>
            /// Also scales the speed that animation events ask for, so the events keep pace with
            /// the faster animation.
            /// </summary>
            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                if (_haste > 1f && AnimCharacterRef != null && Player.m_localPlayer != null && AnimCharacterRef.Invoke(__instance) == Player.m_localPlayer) speedScale *= _haste;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
        private static class DrawPatch
        {
            /// <summary>
            /// Only a draw in progress is sped up. A draw at 0.5 with 1.15 reads 0.575, and the
            /// result never goes past 1.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (__result > 0f && __result < 1f && __instance == Player.m_localPlayer) __result = Mathf.Min(1f, __result * HuginnFactor(__instance.GetCurrentWeapon()));
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
        private static class ReloadPatch
        {
            /// <summary>
            /// Divides the reload time: 2 s with 15% becomes about 1.74 s.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                float factor = HuginnFactor(__instance);
                if (factor > 1f) __result /= factor;
            }
        }

        // Метка Угля Сурта снимается, а горение этого удара получает свою длительность
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class SurtrTagPatch
        {
            /// <summary>
            /// First priority runs before the low-priority damage prefixes, so they see the hit as
            /// PlayerHit, and the flag is set before any burning is added.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(HitData hit)
            {
                _surtrBurning = false;
                if (hit != null && hit.m_hitType == SurtrTag)
                {
                    // Putting PlayerHit back means the rest of the damage code treats the hit as a
                    // normal player hit.
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    _surtrBurning = true;
                }
            }

            /// <summary>
            /// The finalizer clears the flag after every RPC_Damage, even one that throws, so the
            /// next hit's burning is not changed.
            /// </summary>
            private static void Finalizer() { _surtrBurning = false; }
        }

        [HarmonyPatch(typeof(SE_Burning), "AddFireDamage")]
        private static class SurtrBurnPatch
        {
            /// <summary>
            /// While the flag is set, this burning ticks once a second for SurtrBurnSeconds,
            /// clamped to 1..30.
            /// </summary>
            private static void Prefix(SE_Burning __instance)
            {
                if (_surtrBurning)
                {
                    __instance.m_damageInterval = 1f;
                    __instance.m_ttl = Mathf.Clamp(_surtrSeconds?.Value ?? 3f, 1f, 30f);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        private static class NidhoggShieldPatch
        {
            /// <summary>
            /// Adds Níðhöggr's Scale when a shield holding it is in the left hand. ArmorPatch
            /// leaves shields out, so the bonus is added only once.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                ItemDrop.ItemData shield = LeftItemRef != null ? LeftItemRef(__instance) : null;
                if (shield?.m_shared != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && Holds(shield, "nidhogg")) __result += Mathf.Max(0f, _nidhoggArmor?.Value ?? 50f);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ElementsPatch
        {
            /// <summary>
            /// Only the local player's incoming damage is changed. Burning and poison ticks are
            /// left out of the elemental cut.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance != Player.m_localPlayer) return;
                // A hit of type Burning or Poisoned keeps its full amount here.
                float elemental = hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned ? 1f : Keep(__instance, "bergelmir", _bergelmirResist, 10f);
                if (elemental < 1f)
                {
                    hit.m_damage.m_fire *= elemental;
                    hit.m_damage.m_frost *= elemental;
                    hit.m_damage.m_lightning *= elemental;
                    hit.m_damage.m_poison *= elemental;
                }
                // Fall damage is scaled as a whole through ApplyModifier.
                if (hit.m_hitType == HitData.HitType.Fall)
                {
                    float fall = Keep(__instance, "valkyrie", _valkyrieFall, 50f);
                    if (fall < 1f) hit.ApplyModifier(fall);
                }
            }
        }

        // Котёл Эгира: за одно обновление еда убывает медленнее
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class FoodPatch
        {
            /// <summary>
            /// Records each food's remaining time before the update, but only when the local player
            /// wears Ægir's Cauldron.
            /// </summary>
            private static void Prefix(Player __instance, out List<KeyValuePair<Player.Food, float>> __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer || WornCount(__instance, "aegir") <= 0) return;
                __state = new List<KeyValuePair<Player.Food, float>>();
                foreach (Player.Food food in __instance.GetFoods()) __state.Add(new KeyValuePair<Player.Food, float>(food, food.m_time));
            }

            /// <summary>
            /// Adds back part of the time each food lost in this update, which slows how fast food
            /// runs out.
            /// </summary>
            private static void Postfix(Player __instance, List<KeyValuePair<Player.Food, float>> __state)
            {
                if (__state == null) return;
                float bonus = WornCount(__instance, "aegir") * Pct(_aegirFood, 15f);
                // With 15%, rest is 1 - 1/1.15, about 0.13: giving that share of each loss back
                // makes food last 1.15 times as long. Two cauldrons give 0.3 and about 0.23.
                float rest = 1f - 1f / (1f + bonus);
                foreach (KeyValuePair<Player.Food, float> was in __state)
                {
                    float fell = was.Value - was.Key.m_time;
                    // Losses of 5 s or more, no loss at all, and food that has run out are left
                    // alone.
                    if (fell <= 0f || fell >= 5f || was.Key.m_time <= 0f) continue;
                    was.Key.m_time += fell * rest;
                }
            }
        }

        /// <summary>
        /// Saves the two Rested fields so the postfix can put them back. Set says whether the
        /// prefix changed anything.
        /// </summary>
        private struct RestedState { public float Base; public float PerComfort; public bool Set; }

        // Очаг Фригг: на время расчёта «Отдых» длится дольше
        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        private static class RestedPatch
        {
            /// <summary>
            /// Scales the base and per-comfort Rested times only for this one update. With two
            /// Frigg's Hearths at 20%, both are multiplied by 1.4.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(SE_Rested __instance, out RestedState __state)
            {
                __state = default(RestedState);
                int n = __instance.m_character == Player.m_localPlayer ? WornCount(__instance.m_character, "frigg") : 0;
                if (n <= 0) return;
                float factor = 1f + n * Pct(_friggRested, 20f);
                __state = new RestedState { Base = __instance.m_baseTTL, PerComfort = __instance.m_TTLPerComfortLevel, Set = true };
                __instance.m_baseTTL *= factor;
                __instance.m_TTLPerComfortLevel *= factor;
            }

            /// <summary>
            /// Putting the fields back keeps the factor from building up on each call.
            /// </summary>
            private static void Postfix(SE_Rested __instance, RestedState __state)
            {
                if (!__state.Set) return;
                __instance.m_baseTTL = __state.Base;
                __instance.m_TTLPerComfortLevel = __state.PerComfort;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage")]
        private static class SwimPatch
        {
            /// <summary>
            /// Swimming stamina is cut by the share Keep computes, for example 0.7 of normal with
            /// one Njörðr's Gift at 30%.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float staminaUse)
            {
                float keep = Keep(___m_character, "njord", _njordSwim, 30f);
                if (keep < 1f) staminaUse *= keep;
            }
        }

        // Шёпот Хёда: меньше заметность и шум
        [HarmonyPatch(typeof(Player), "GetStealthFactor")]
        private static class StealthPatch
        {
            /// <summary>
            /// Scales the stealth factor by the share kept after Höðr's Whisper: one gem at 25%
            /// gives 0.75.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                float keep = Keep(__instance, "hod", _hodStealth, 25f);
                if (keep < 1f) __result *= keep;
            }
        }

        [HarmonyPatch(typeof(Character), "AddNoise")]
        private static class NoisePatch
        {
            /// <summary>
            /// The first parameter of AddNoise is the noise amount, and it is cut by the same share
            /// as the stealth factor.
            /// </summary>
            private static void Prefix(Character __instance, ref float __0)
            {
                float keep = Keep(__instance, "hod", _hodStealth, 25f);
                if (keep < 1f) __0 *= keep;
            }
        }

        // Чаша Сигюн: блок этим щитом тратит меньше выносливости (до 90%)
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class SigynScope
        {
            /// <summary>
            /// Opens the block scope: the factor is reset first, then lowered only when the local
            /// player's current blocker holds Sigyn's Bowl.
            /// </summary>
            private static void Prefix(Humanoid __instance)
            {
                _blockStamina = 1f;
                // With 25%, a block costs 0.75 of its stamina. The share is clamped to 0..0.9.
                if (__instance == Player.m_localPlayer && CurrentBlocker != null && Holds(CurrentBlocker.Invoke(__instance), "sigyn")) _blockStamina = 1f - Mathf.Clamp(Pct(_sigynBlock, 25f), 0f, 0.9f);
            }

            private static void Finalizer() { _blockStamina = 1f; }
        }

        [HarmonyPatch(typeof(Player), "UseStamina")]
        private static class SigynStaminaPatch
        {
            /// <summary>
            /// Within that scope, block stamina is reduced; at any other time the factor is 1 and
            /// nothing changes.
            /// </summary>
            private static void Prefix(ref float v) { if (_blockStamina < 1f) v *= _blockStamina; }
        }

        // Халдор продаёт самоцветы после ключа мира
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        private static class HaldorPatch
        {
            /// <summary>
            /// Adds every registered, in-play gem to Haldor's stock once the world key is set.
            /// </summary>
            private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
            {
                if (!Enabled || !_registered || __result == null || _sold == null || !_sold.Value || !IsHaldor(__instance)) return;
                string unlockKey = (_soldAfter?.Value ?? string.Empty).Trim();
                // An empty key needs no check. A set key needs ZoneSystem and that global key, or
                // Haldor sells no gems.
                if (unlockKey.Length > 0 && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(unlockKey))) return;

                int price = Mathf.Max(1, _price?.Value ?? 1000);
                foreach (Gem gem in All)
                {
                    ItemDrop itemDrop = gem.Item != null ? gem.Item.GetComponent<ItemDrop>() : null;
                    // Gems without a prefab, and class gems whose class is off, are not offered.
                    if (itemDrop == null || !InPlay(gem)) continue;
                    Trader.TradeItem offer;
                    // One TradeItem per gem is reused on every call, so the Contains check below
                    // finds it and the stock never lists a gem twice.
                    if (!Offers.TryGetValue(gem, out offer))
                    {
                        offer = new Trader.TradeItem { m_prefab = itemDrop, m_stack = 1, m_name = string.Empty, m_tooltip = string.Empty, m_requiredGlobalKey = string.Empty, m_buyKey = string.Empty, m_incrementKey = string.Empty, m_buyPlayerEffects = new EffectList() };
                        Offers[gem] = offer;
                    }
                    offer.m_price = price;
                    // The price is refreshed each call so a change to HaldorPrice shows the next
                    // time the stock is built.
                    if (!__result.Contains(offer)) __result.Add(offer);
                }
            }
        }

        /// <summary>
        /// Holds the reused offers, keyed by gem. It is filled only by HaldorPatch.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Gem, Trader.TradeItem> Offers = new System.Collections.Generic.Dictionary<Gem, Trader.TradeItem>();
    }
}
