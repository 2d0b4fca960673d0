/*
 * Builds the Beastmaster talent tree and carries its effects from the player to her tamed beasts
 * and their targets, across machines. Build assembles the nodes with rank-scaled texts, Bind reads
 * every number from the config, and Register creates the two status effects. The player's client
 * packs her ranks and boosts into her own ZDO through Publish, Copy moves them onto a beast's ZDO,
 * and the Harmony patches on damage, death and drops read them back on the machine that owns the
 * creature involved. A flag bit in the hit's tool tier carries the Prey Mark between machines, and
 * a routed RPC carries a beast's kill.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // The Beastmaster's own class talents: Pack Leader, Thick Hide, Blood Bond, Pack Instinct turn
    // the howl and the beasts around, Scent of Blood builds on kills, Lick the Wounds heals out of
    // a fight, Master Tamer and Shepherd work on taming and breeding. On the hunt side Hunting Down
    // and Prey Mark follow the Tranquilizer, Huntsman's Knack boosts bows, Skinning adds spoils and
    // Drover slows. The hooks mostly run on the machine that owns the creature.
    internal static class BeastmasterTalents
    {
        /// <summary>
        /// Config section for every entry bound in Bind, including SkinningItems.
        /// </summary>
        private const string Section = "Talents.Beastmaster";
        /// <summary>
        /// Name of the routed RPC. RpcPatch registers it and KillPatch invokes it, so both sides
        /// must use this same string.
        /// </summary>
        private const string KillRpc = "QUAVETO_BeastKill";
        /// <summary>
        /// Flag that Hunter ORs into hit.m_toolTier on the attacker's side. TakePatch reads it on
        /// the victim's machine and strips it again, so the mark travels with the hit itself.
        /// </summary>
        private const short PreyBit = 0x100;
        // The mod's own hit type, passed over by these hooks.
        private const HitData.HitType ModHitType = (HitData.HitType)217;

        // Ranks packed in one int on the beast's ZDO for the creature's own machine: bits 0-1
        // Thick Hide 0..3, bit 2 Blood Bond, bit 3 Pack Instinct, bit 4 Lick the Wounds, bits 5-7
        // Shepherd 0..7, bit 8 Master Tamer, bit 9 Prey Mark, bit 10 Drover, bits 11-12 Skinning.
        private const int HideShift = 0, HideWidth = 2, BondShift = 2, InstinctShift = 3, LickShift = 4;
        /// <summary>
        /// Example: Thick Hide 2 and Shepherd 3 pack as 2 | 3 &lt;&lt; 5 = 98. Field(98, 5, 3) =
        /// (98 &gt;&gt; 5) &amp; 7 = 3 reads Shepherd back. A value wider than its field would
        /// spill into the next one, which is why Ranks clamps each field.
        /// </summary>
        private const int ShepherdShift = 5, ShepherdWidth = 3, MasterShift = 8, PreyShift = 9, DroverShift = 10, SkinShift = 11, SkinWidth = 2;

        /// <summary>
        /// The config entries stay null until Bind runs. Every reader goes through Per, BloodStacks
        /// or KinshipStars, which fall back to the defaults meanwhile.
        /// </summary>
        private static ConfigEntry<float> _veteran, _kinshipSkill;
        private static ConfigEntry<int> _kinshipStars;
        private static ConfigEntry<float> _leader, _hide, _hideRadius;
        private static ConfigEntry<float> _bondSeconds, _bondCooldown;
        private static ConfigEntry<float> _instinct, _instinctMost, _instinctRadius;
        private static ConfigEntry<float> _blood;
        private static ConfigEntry<int> _bloodStacks;
        private static ConfigEntry<float> _bloodSeconds;
        private static ConfigEntry<float> _lick;
        private static ConfigEntry<float> _masterChance;
        private static ConfigEntry<float> _shepherdTaming, _shepherdBreeding;
        private static ConfigEntry<float> _deepSleep;
        private static ConfigEntry<float> _trail, _trailSeconds;
        private static ConfigEntry<float> _preySeconds, _prey, _preyRange;
        private static ConfigEntry<float> _huntsman;
        private static ConfigEntry<float> _skin;
        private static ConfigEntry<string> _skinItems;
        private static ConfigEntry<float> _drover, _droverSeconds;

        /// <summary>
        /// Created once in Register. _bloodEffect also serves as Register's guard against running
        /// twice.
        /// </summary>
        private static TalentStackEffect _bloodEffect;
        /// <summary>
        /// The Drover slow that TakePatch puts on a creature hit by a beast.
        /// </summary>
        private static BeastSlowEffect _slow;

        // Short strings, localised by hand.
        private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;
        private static string N(float value) => Levels.Num(value);

        /// <summary>
        /// Assembles the tree: left nodes L0–L7, right nodes R0–R7 and centre nodes C0–C5. Each
        /// Describe closure takes the rank r and reads the config when it is called, so the texts
        /// follow config changes without a rebuild. Rune nodes scale their numbers by r only where
        /// the text multiplies by it; Blood Bond, Pack Instinct, Prey Mark, Drover and Master Tamer
        /// show fixed values.
        /// </summary>
        internal static TalentTree Build(AbilityClass c, Ability howl, Ability tranquilizer,
            Ability sicEm, Ability net, Ability wildHunt, Ability skadi)
        {
            var tree = new TalentTree
            {
                Class = c,
                LeftEn = "Pack", LeftRu = "Стая",
                RightEn = "Hunt", RightRu = "Охота",
                LeftColor = new Color32(0xC4, 0x80, 0x46, 0xFF), RightColor = new Color32(0x78, 0xB0, 0x6E, 0xFF),
                NumbersEn = "With your beasts now", NumbersRu = "С вашими зверями сейчас",
                Configure = Configure,
                ExtraAdrenaline = () => Per(_veteran, 1f) * ClassTalents.RankOf("Veteran"),
                OnKill = OnKill
            };

            // Act nodes always have Max 1 and take their text from the ability's own instance or
            // summary.
            tree.Nodes.Add(Act("L0", "PackHowl", howl, TalentKind.Ability, r => Abilities.Localize(howl.Summary)));
            // Example: rank 3 at the default 5% shows +15%.
            tree.Nodes.Add(Rune("L1", "PackLeader", 'ᚺ', 3, "Pack Leader", "Вожак", r =>
                L($"+{N(Per(_leader, 5f) * r)}% beasts' damage from Pack Howl.",
                  $"+{N(Per(_leader, 5f) * r)}% к урону зверей от Клича стаи.")));
            // The node caps at rank 2, while Ranks packs it in a 2-bit field that holds up to 3.
            tree.Nodes.Add(Rune("L2", "ThickHide", 'ᛉ', 2, "Thick Hide", "Толстая шкура", r =>
                L($"Your beasts within {N(Per(_hideRadius, 30f))} m of you take {N(Per(_hide, 5f) * r)}% less damage.",
                  $"Ваши звери в {N(Per(_hideRadius, 30f))} м от вас получают на {N(Per(_hide, 5f) * r)}% меньше урона.")));
            tree.Nodes.Add(Rune("L3", "BloodBond", 'ᛒ', 1, "Blood Bond", "Кровная связь", r =>
                L($"A deadly blow leaves your beast 1 health and {N(Per(_bondSeconds, 3f))} s without damage; each beast once every {N(Per(_bondCooldown, 90f))} s.",
                  $"Смертельный удар оставляет вашему зверю 1 здоровья и {N(Per(_bondSeconds, 3f))} с без урона; у каждого зверя раз в {N(Per(_bondCooldown, 90f))} с.")));
            tree.Nodes.Add(Rune("L4", "PackInstinct", 'ᚹ', 1, "Pack Instinct", "Стайный инстинкт", r =>
                L($"Your beast deals +{N(Per(_instinct, 5f))}% damage for every other beast of yours within {N(Per(_instinctRadius, 10f))} m, up to +{N(Per(_instinctMost, 15f))}%.",
                  $"Ваш зверь наносит +{N(Per(_instinct, 5f))}% урона за каждого другого вашего зверя в {N(Per(_instinctRadius, 10f))} м, до +{N(Per(_instinctMost, 15f))}%.")));
            // Example: rank 2 at 3% with the full 3 charges gives 3 × 2 × 3 = +18% beast damage;
            // OnKill builds the same product for the tooltip.
            tree.Nodes.Add(Rune("L5", "BloodScent", 'ᚢ', 2, "Scent of Blood", "Запах крови", r =>
                L($"A kill, yours or your beast's, gives a charge: +{N(Per(_blood, 3f) * r)}% damage to your beasts per charge, up to {BloodStacks} charges. It lasts {N(Per(_bloodSeconds, 20f))} s, every kill renews the time.",
                  $"Убийство (ваше или вашего зверя) даёт заряд: +{N(Per(_blood, 3f) * r)}% урона вашим зверям за каждый заряд, до {BloodStacks} зарядов. Держится {N(Per(_bloodSeconds, 20f))} с, новое убийство обновляет время.")));
            tree.Nodes.Add(Rune("L6", "LickWounds", 'ᛚ', 1, "Lick the Wounds", "Зализать раны", r =>
                L($"Out of a fight your beasts heal {N(Per(_lick, 3f))}% of their health a second.",
                  $"Вне боя ваши звери восстанавливают {N(Per(_lick, 3f))}% здоровья в секунду.")));
            // When WildHunt.Instance is null, the text falls back to the ability's localized
            // summary.
            tree.Nodes.Add(Act("L7", "WildHunt", wildHunt, TalentKind.Ult, r => WildHunt.Instance?.Text() ?? Abilities.Localize(wildHunt.Summary)));

            // The hunter's side: the Tranquilizer, the hunt of the beasts around it and the
            // skinning of its game.
            tree.Nodes.Add(Act("R0", "Tranquilizer", tranquilizer, TalentKind.Ability, r => SleepArrow.Instance?.Text() ?? Abilities.Localize(tranquilizer.Summary)));
            tree.Nodes.Add(Rune("R1", "DeepSleep", 'ᛜ', 3, "Deep Sleep", "Глубокий сон", r =>
                L($"The Tranquilizer holds a beast {N(Per(_deepSleep, 1f) * r)} s longer.",
                  $"Транквилизатор держит зверя на {N(Per(_deepSleep, 1f) * r)} с дольше.")));
            // The window is checked in milliseconds in Hunter: 3 s means the beast's last hit must
            // be at most 3000 ms old.
            tree.Nodes.Add(Rune("R2", "Trail", 'ᚱ', 2, "Hunting Down", "Травля", r =>
                L($"+{N(Per(_trail, 5f) * r)}% damage of yours to a target your beast is fighting (hit it within {N(Per(_trailSeconds, 3f))} s).",
                  $"+{N(Per(_trail, 5f) * r)}% вашего урона по цели, с которой бьётся ваш зверь (бил её последние {N(Per(_trailSeconds, 3f))} с).")));
            tree.Nodes.Add(Rune("R3", "PreyMark", 'ᛏ', 1, "Prey Mark", "Метка добычи", r =>
                L($"Your hit marks the target for {N(Per(_preySeconds, 8f))} s: your beasts within {N(Per(_preyRange, 30f))} m go for it and deal it {N(Per(_prey, 15f))}% more damage.",
                  $"Ваше попадание метит цель на {N(Per(_preySeconds, 8f))} с: ваши звери в {N(Per(_preyRange, 30f))} м идут на неё и бьют её на {N(Per(_prey, 15f))}% сильнее.")));
            tree.Nodes.Add(Rune("R4", "Huntsman", 'ᛈ', 2, "Huntsman's Knack", "Охотничья сноровка", r =>
                L($"+{N(Per(_huntsman, 5f) * r)}% bow and crossbow damage.",
                  $"+{N(Per(_huntsman, 5f) * r)}% урона луков и арбалетов.")));
            tree.Nodes.Add(Rune("R5", "Skinning", 'ᚠ', 2, "Skinning", "Свежевание", r =>
                L($"+{N(Per(_skin, 10f) * r)}% meat and hides from the game killed by you or your beasts.",
                  $"+{N(Per(_skin, 10f) * r)}% мяса и шкур с добычи, убитой вами или вашими зверями.")));
            tree.Nodes.Add(Rune("R6", "Drover", 'ᛇ', 1, "Drover", "Загонщик", r =>
                L($"A target your beast hits is {N(Per(_drover, 20f))}% slower for {N(Per(_droverSeconds, 2f))} s.",
                  $"Цель, которую бьёт ваш зверь, на {N(Per(_droverSeconds, 2f))} с медленнее на {N(Per(_drover, 20f))}%.")));
            // Same fallback as the other Act nodes: the instance's own text, else the summary.
            tree.Nodes.Add(Act("R7", "SkadisHunt", skadi, TalentKind.Ult, r => SkadisHunt.Instance?.Text() ?? Abilities.Localize(skadi.Summary)));

            // The class passive: its skill bonus scales with rank, while the star bonus is granted
            // at any rank above zero (see KinshipStarsNow).
            tree.Nodes.Add(new TalentNode
            {
                Id = "C0", Key = "WildKinship", Kind = TalentKind.Rune, Rune = 'ᛟ', Max = 3, ClassPassive = true,
                NameEn = "Wild Kinship", NameRu = "Дикое родство", Describe = r =>
                    L($"Class passive: +{N(Per(_kinshipSkill, 5f) * r)} to Taming; a beast you tame gets +{KinshipStars}★ (once, at any rank).",
                      $"Пассивка класса: +{N(Per(_kinshipSkill, 5f) * r)} к «Приручению»; прирученный вами зверь получает +{KinshipStars}★ (одна, при любом ранге).")
            });
            // After chains the centre column: Veteran follows Wild Kinship, and Master Tamer
            // follows Veteran.
            tree.Nodes.Add(new TalentNode
            {
                Id = "C1", Key = "Veteran", After = "C0", Kind = TalentKind.Rune, Rune = 'ᚨ', Max = 2,
                NameEn = "Veteran", NameRu = "Ветеранство", Describe = r =>
                    L($"+{N(Per(_veteran, 1f) * r)} adrenaline a second on top of the amulet's.",
                      $"+{N(Per(_veteran, 1f) * r)} ед. адреналина в секунду сверх амулета.")
            });
            tree.Nodes.Add(new TalentNode
            {
                Id = "C2", Key = "MasterTamer", After = "C1", Kind = TalentKind.Rune, Rune = 'ᛗ', Max = 1,
                NameEn = "Master Tamer", NameRu = "Мастер приручения", Describe = r =>
                    L($"An offspring of your tamed beasts is born Armored with a {N(Per(_masterChance, 25f))}% chance, even of parents without an affix.",
                      $"Потомок ваших прирученных зверей с шансом {N(Per(_masterChance, 25f))}% рождается Бронированным, даже если у родителей аффиксов нет.")
            });
            tree.Nodes.Add(Act("C3", "SicEm", sicEm, TalentKind.Ability, r => SicEm.Instance?.Text() ?? Abilities.Localize(sicEm.Summary)));
            // The node caps at rank 4; the packed field is 3 bits wide and so holds up to 7.
            tree.Nodes.Add(Rune("C4", "Shepherd", 'ᛃ', 4, "Shepherd", "Пастух", r =>
                L($"Taming near you is {N(Per(_shepherdTaming, 3f) * r)}% faster; your beasts breed {N(Per(_shepherdBreeding, 5f) * r)}% faster.",
                  $"Приручение рядом с вами на {N(Per(_shepherdTaming, 3f) * r)}% быстрее; ваши звери размножаются на {N(Per(_shepherdBreeding, 5f) * r)}% быстрее.")));
            tree.Nodes.Add(Act("C5", "HuntingNet", net, TalentKind.Ability, r => HuntingNet.Instance?.Text() ?? Abilities.Localize(net.Summary)));
            return tree;
        }

        /// <summary>
        /// Ability nodes: one rank, no rune, no name of their own.
        /// </summary>
        private static TalentNode Act(string id, string key, Ability ability, TalentKind kind, Func<int, string> describe) =>
            new TalentNode {Id = id, Key = key, Ability = ability, Kind = kind, Max = 1, Describe = describe};

        /// <summary>
        /// Rune nodes with a rank cap and bilingual names.
        /// </summary>
        private static TalentNode Rune(string id, string key, char rune, int max, string en, string ru, Func<int, string> describe) =>
            new TalentNode {Id = id, Key = key, Kind = TalentKind.Rune, Rune = rune, Max = max, NameEn = en, NameRu = ru, Describe = describe};

        /// <summary>
        /// A missing entry yields the fallback, and a negative value becomes 0. Example: a null
        /// entry with fallback 5 gives 5, and a value of -3 gives 0.
        /// </summary>
        private static float Per(ConfigEntry<float> entry, float fallback) => Mathf.Max(0f, entry?.Value ?? fallback);

        /// <summary>
        /// Must run before the values are read in earnest. Until it does, every reader sees the
        /// hard-coded fallbacks.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The local helpers increment this counter on each bind, so the entries are ordered as
            // they are bound below.
            var order = 1;
            // Float entries always range from 0 to the given max.
            ConfigEntry<float> F(string key, float value, string en, string ru, float max) =>
                ConfigCategories.BindConfig(config, Section, key, value,
                    "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<float>(0f, max), null, null);
            ConfigEntry<int> I(string key, int value, string en, string ru, int min, int max) =>
                ConfigCategories.BindConfig(config, Section, key, value,
                    "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<int>(min, max), null, null);
            // This max of 50 levels per rank times 3 ranks bounds the Taming boost that Configure
            // writes.
            _kinshipSkill = F("WildKinshipSkill", 5f, "Wild Kinship: Taming levels per rank.", "Дикое родство: уровней «Приручения» за ранг.", 50f);
            _kinshipStars = I("WildKinshipStars", 1,
                "Wild Kinship: stars a beast you tame gets, once at any rank (the amulet's AmuletStarsByLevel and the skill's SkillStars come apart).",
                "Дикое родство: сколько звёзд получает прирученный вами зверь, одна прибавка при любом ранге (звёзды амулета AmuletStarsByLevel и навыка SkillStars — отдельно).", 0, 5);
            _veteran = F("VeteranAdrenaline", 1f, "Veteran: adrenaline a second per rank, on top of [Talents] AdrenalinePerSecond.", "Ветеранство: адреналина в секунду за ранг сверх [Talents] AdrenalinePerSecond.", 20f);
            _masterChance = F("MasterTamerChance", 25f, "Master Tamer: percent chance that an offspring of your tamed beasts is born Armored.", "Мастер приручения: шанс в процентах, что потомок ваших прирученных зверей родится Бронированным.", 100f);
            _shepherdTaming = F("ShepherdTamingPercent", 3f, "Shepherd: percent faster taming near you per rank.", "Пастух: на сколько процентов быстрее приручение рядом с вами за ранг.", 50f);
            _shepherdBreeding = F("ShepherdBreedingPercent", 5f, "Shepherd: percent faster breeding of your beasts per rank (more often pregnant, shorter pregnancy).", "Пастух: на сколько процентов быстрее размножаются ваши звери за ранг (чаще беременеют, короче беременность).", 50f);
            _leader = F("PackLeaderPercent", 5f, "Pack Leader: percent added to Pack Howl's beasts' damage per rank.", "Вожак: сколько процентов прибавляется к урону зверей от Клича стаи за ранг.", 100f);
            _hide = F("ThickHidePercent", 5f, "Thick Hide: percent less damage your beasts take per rank.", "Толстая шкура: на сколько процентов меньше урона получают ваши звери за ранг.", 45f);
            _hideRadius = F("ThickHideRadius", 30f, "Thick Hide: meters from you within which it works.", "Толстая шкура: в скольких метрах от вас она действует.", 200f);
            _bondSeconds = F("BloodBondSeconds", 3f, "Blood Bond: seconds without damage after a deadly blow left the beast 1 health.", "Кровная связь: сколько секунд без урона после смертельного удара, оставившего зверю 1 здоровья.", 30f);
            _bondCooldown = F("BloodBondCooldown", 90f, "Blood Bond: seconds before it can save the same beast again.", "Кровная связь: через сколько секунд она может снова спасти того же зверя.", 3600f);
            _instinct = F("PackInstinctPercent", 5f, "Pack Instinct: percent more damage for every other beast of yours nearby.", "Стайный инстинкт: на сколько процентов больше урона за каждого другого вашего зверя рядом.", 50f);
            _instinctMost = F("PackInstinctMaxPercent", 15f, "Pack Instinct: most percent it adds.", "Стайный инстинкт: наибольшая прибавка в процентах.", 200f);
            _instinctRadius = F("PackInstinctRadius", 10f, "Pack Instinct: meters within which the other beasts count.", "Стайный инстинкт: в скольких метрах считаются другие звери.", 50f);
            _blood = F("BloodScentPercent", 3f, "Scent of Blood: percent more damage of your beasts per charge and rank.", "Запах крови: на сколько процентов больше урон ваших зверей за заряд и ранг.", 50f);
            // The 1..20 range matches the clamp in BloodStacks.
            _bloodStacks = I("BloodScentCharges", 3, "Scent of Blood: most charges.", "Запах крови: наибольшее число зарядов.", 1, 20);
            _bloodSeconds = F("BloodScentSeconds", 20f, "Scent of Blood: seconds the charges last after the last kill.", "Запах крови: сколько секунд держатся заряды после последнего убийства.", 300f);
            _lick = F("LickWoundsPercent", 3f, "Lick the Wounds: percent of its health a beast out of a fight (not alerted) heals every second.", "Зализать раны: сколько процентов здоровья в секунду восстанавливает зверь вне боя (не встревожен).", 50f);
            _deepSleep = F("DeepSleepSeconds", 1f, "Deep Sleep: seconds the Tranquilizer holds a beast longer per rank.", "Глубокий сон: на сколько секунд дольше Транквилизатор держит зверя за ранг.", 30f);
            _trail = F("TrailPercent", 5f, "Hunting Down: percent more damage of yours per rank to a target your beast is fighting.", "Травля: на сколько процентов больше ваш урон за ранг по цели, с которой бьётся ваш зверь.", 100f);
            _trailSeconds = F("TrailSeconds", 3f, "Hunting Down: a target counts while your beast hit it within this many seconds.", "Травля: цель считается, пока ваш зверь бил её не больше стольких секунд назад.", 30f);
            _preySeconds = F("PreyMarkSeconds", 8f, "Prey Mark: seconds the mark of your hit lasts.", "Метка добычи: сколько секунд держится метка вашего попадания.", 60f);
            _prey = F("PreyMarkPercent", 15f, "Prey Mark: percent more damage your beasts deal to a marked target.", "Метка добычи: на сколько процентов сильнее ваши звери бьют меченую цель.", 200f);
            _preyRange = F("PreyMarkRange", 30f, "Prey Mark: meters within which your beasts go for a marked target.", "Метка добычи: в скольких метрах ваши звери идут на меченую цель.", 100f);
            _huntsman = F("HuntsmanPercent", 5f, "Huntsman's Knack: percent more bow and crossbow damage per rank.", "Охотничья сноровка: на сколько процентов больше урон луков и арбалетов за ранг.", 100f);
            _skin = F("SkinningPercent", 10f, "Skinning: percent more of the listed spoils (SkinningItems) per rank, from creatures killed by you or your beasts.", "Свежевание: на сколько процентов больше добычи из списка (SkinningItems) за ранг, с существ, убитых вами или вашими зверями.", 200f);
            // A free comma list with no range check. SkinList parses it lazily and re-parses
            // whenever the string changes.
            _skinItems = ConfigCategories.BindConfig(config, Section, "SkinningItems",
                "RawMeat, DeerMeat, NeckTail, WolfMeat, LoxMeat, HareMeat, ChickenMeat, SerpentMeat, BugMeat, AsksvinMeat, VoltureMeat, BoneMawSerpentMeat, BjornMeat, LeatherScraps, DeerHide, TrollHide, WolfPelt, LoxPelt, BjornHide, ScaleHide, AsksvinHide, Feathers, WolfHairBundle",
                "EN: Skinning: the meat and hides it adds to (item prefabs, comma separated; unknown names are skipped). RU: Свежевание: к какому мясу и шкурам оно прибавляет (префабы предметов через запятую; неизвестные имена пропускаются).", true, order++, null, null, null);
            _drover = F("DroverPercent", 20f, "Drover: percent slower a target is after your beast's hit.", "Загонщик: на сколько процентов медленнее цель после удара вашего зверя.", 90f);
            _droverSeconds = F("DroverSeconds", 2f, "Drover: seconds the slowing lasts.", "Загонщик: сколько секунд длится замедление.", 30f);
            // Only this entry clears the talent cache when changed, so a new Taming bonus per rank
            // is picked up without a restart.
            _kinshipSkill.SettingChanged += (_, __) => ClassTalents.ForgetCache();
        }

        /// <summary>
        /// Clamped again because the entry may be null (default 3) or edited past its range.
        /// </summary>
        private static int BloodStacks => Mathf.Clamp(_bloodStacks?.Value ?? 3, 1, 20);
        private static int KinshipStars => Mathf.Clamp(_kinshipStars?.Value ?? 1, 0, 5);

        // The Beastmaster's tree and the ranks read on the player's own client.
        internal static bool BeastmasterTree => ClassTalents.Active?.Class?.Id == "Beastmaster";
        internal static float LeaderPercent => BeastmasterTree ? Per(_leader, 5f) * ClassTalents.RankOf("PackLeader") : 0f;
        internal static float DeepSleepSeconds => BeastmasterTree ? Per(_deepSleep, 1f) * ClassTalents.RankOf("DeepSleep") : 0f;
        /// <summary>
        /// Returned as a fraction, not a percent: rank 4 at 3% gives 0.12.
        /// </summary>
        internal static float ShepherdTaming => BeastmasterTree ? Per(_shepherdTaming, 3f) * ClassTalents.RankOf("Shepherd") / 100f : 0f;

        // -1 off the Beastmaster's tree, 0 when the talent is off, else Wild Kinship's stars.
        internal static int KinshipStarsNow =>
            BeastmasterTree ? (ClassTalents.RankOf("WildKinship") > 0 ? KinshipStars : 0) : -1;

        // ZDO keys: the player's ranks and boosts, the beast's copy of them, and the marks on creatures.
        internal static readonly int PlayerRanksKey = "quaveto_bmTal".GetStableHashCode();
        internal static readonly int PlayerTamingKey = "quaveto_bmTaming".GetStableHashCode();
        private static readonly int PlayerBloodKey = "quaveto_bmBlood".GetStableHashCode();
        private static readonly int PlayerSkadiKey = "quaveto_bmSkadi".GetStableHashCode();
        internal static readonly int TamerRanksKey = "quaveto_tamerTal".GetStableHashCode();
        private static readonly int TamerTamingKey = "quaveto_tamerTaming".GetStableHashCode();
        private static readonly int BondReadyKey = "quaveto_bondReady".GetStableHashCode();
        private static readonly int BondGuardKey = "quaveto_bondGuard".GetStableHashCode();
        private static readonly int PreyByKey = "quaveto_preyBy".GetStableHashCode();
        private static readonly int PreyUntilKey = "quaveto_preyUntil".GetStableHashCode();
        private static readonly int BeastHitByKey = "quaveto_beastHitBy".GetStableHashCode();
        private static readonly int BeastHitAtKey = "quaveto_beastHitAt".GetStableHashCode();

        /// <summary>
        /// Not gated by the tree, because TakePatch reads it on the victim's machine, which may not
        /// be the hunter's.
        /// </summary>
        internal static float PreySeconds => Per(_preySeconds, 8f);

        /// <summary>
        /// Fills the class status effect. With no Wild Kinship rank, or no Taming skill registered,
        /// the skill target is None, so the modifier has nothing to act on. The tooltip is left
        /// empty unless Huntsman's Knack has a rank.
        /// </summary>
        private static void Configure(SE_Stats effect)
        {
            var boost = Per(_kinshipSkill, 5f) * ClassTalents.RankOf("WildKinship");
            effect.m_skillLevel = boost > 0f && BeastTaming.Skill != Skills.SkillType.None ? BeastTaming.Skill : Skills.SkillType.None;
            effect.m_skillLevelModifier = boost;
            var huntsman = Per(_huntsman, 5f) * ClassTalents.RankOf("Huntsman");
            effect.m_tooltip = huntsman > 0f ? L($"Bow and crossbow damage +{N(huntsman)}%", $"Урон луков и арбалетов +{N(huntsman)}%") : string.Empty;
        }

        /// <summary>
        /// Safe to call more than once: the null check on _bloodEffect returns early, and both
        /// effects are created together.
        /// </summary>
        internal static void Register()
        {
            if (_bloodEffect != null) return;
            _bloodEffect = ScriptableObject.CreateInstance<TalentStackEffect>();
            _bloodEffect.name = "SE_QUAVETO_BloodScent";
            _bloodEffect.m_name = "$quaveto_tal_bloodscent";
            _bloodEffect.m_icon = Abilities.LoadIcon("talent_blood_scent");
            _slow = ScriptableObject.CreateInstance<BeastSlowEffect>();
            _slow.name = "SE_QUAVETO_BeastSlow";
            _slow.m_name = "$quaveto_tal_drover";
            _slow.m_icon = Abilities.LoadIcon("talent_drover");
            // Of the two effects, only the slow is handed to ItemManager here; TakePatch applies
            // it by name hash.
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_slow, false));
            Shared.AddTexts(Texts);
        }

        // A kill of the player's own, or one of her beast's forwarded to her: Skadi's Hunt and a
        // Scent of Blood charge.
        private static void OnKill(Player player)
        {
            // Skadi's Hunt is told of every kill, with or without Scent of Blood.
            SkadisHunt.Instance?.OnKill(player);
            var scent = ClassTalents.RankOf("BloodScent");
            if (scent <= 0 || _bloodEffect == null) return;
            // Stack adds a charge, capped at BloodStacks, and resets the duration; anything not a
            // TalentStackEffect ends here without a tooltip.
            if (!(ClassTalents.Stack(player, _bloodEffect, Per(_bloodSeconds, 20f), BloodStacks) is TalentStackEffect blood)) return;
            var boost = Per(_blood, 3f) * scent * blood.m_stacks;
            blood.m_tooltip = L($"Your beasts deal +{N(boost)}% damage.", $"Ваши звери наносят +{N(boost)}% урона.");
        }

        // A beast's kill, broadcast: the client of its owner takes it as her own.
        private static void OnBeastKill(long sender, long owner)
        {
            var player = Player.m_localPlayer;
            if (player != null && player.GetPlayerID() == owner && !player.IsDead() && BeastmasterTree)
                OnKill(player);
        }

        // The hunter's charge: its boost in percent to the beasts' damage.
        private static float BloodNow(Player player)
        {
            var scent = ClassTalents.RankOf("BloodScent");
            var state = scent > 0 && _bloodEffect != null
                ? player.GetSEMan()?.GetStatusEffect(_bloodEffect.NameHash()) as TalentStackEffect : null;
            return state != null ? Per(_blood, 3f) * scent * state.m_stacks : 0f;
        }

        /// <summary>
        /// Example: Field(0b1100, 2, 2) = (12 &gt;&gt; 2) &amp; 3 = 3.
        /// </summary>
        private static int Field(int bits, int shift, int width) => (bits >> shift) & ((1 << width) - 1);

        // The ranks packed for the beast's machine.
        private static int Ranks()
        {
            if (!BeastmasterTree) return 0;
            return Mathf.Clamp(ClassTalents.RankOf("ThickHide"), 0, 3)
                | (ClassTalents.RankOf("BloodBond") > 0 ? 1 : 0) << BondShift
                | (ClassTalents.RankOf("PackInstinct") > 0 ? 1 : 0) << InstinctShift
                | (ClassTalents.RankOf("LickWounds") > 0 ? 1 : 0) << LickShift
                | Mathf.Clamp(ClassTalents.RankOf("Shepherd"), 0, 7) << ShepherdShift
                | (ClassTalents.RankOf("MasterTamer") > 0 ? 1 : 0) << MasterShift
                | (ClassTalents.RankOf("PreyMark") > 0 ? 1 : 0) << PreyShift
                | (ClassTalents.RankOf("Drover") > 0 ? 1 : 0) << DroverShift
                | Mathf.Clamp(ClassTalents.RankOf("Skinning"), 0, 3) << SkinShift;
        }

        // The player's half: ranks, taming boost, the blood charge's boost and Skadi's Hunt,
        // each written only on change.
        internal static void Publish(Player player, ZDO zdo)
        {
            var ranks = Ranks();
            if (zdo.GetInt(PlayerRanksKey) != ranks) zdo.Set(PlayerRanksKey, ranks);
            // The taming boost is written even off the tree, since it comes from the skill level
            // and not from a talent.
            var taming = BeastTaming.Skill != Skills.SkillType.None ? player.GetSkillLevel(BeastTaming.Skill) * BeastTaming.SkillPetPercent : 0f;
            if (Mathf.Abs(zdo.GetFloat(PlayerTamingKey) - taming) > 0.01f) zdo.Set(PlayerTamingKey, taming);
            var blood = BeastmasterTree ? BloodNow(player) : 0f;
            if (Mathf.Abs(zdo.GetFloat(PlayerBloodKey) - blood) > 0.01f) zdo.Set(PlayerBloodKey, blood);
            // Skadi's Hunt on, for the beast side.
            var skadi = BeastmasterTree && SkadisHunt.Instance != null && SkadisHunt.Instance.IsOn(player) ? 1 : 0;
            if (zdo.GetInt(PlayerSkadiKey) != skadi) zdo.Set(PlayerSkadiKey, skadi);
        }

        // The master's ranks and taming boost, copied onto her beast.
        internal static void Copy(ZDO beast, ZDO master)
        {
            var ranks = master.GetInt(PlayerRanksKey);
            if (beast.GetInt(TamerRanksKey) != ranks) beast.Set(TamerRanksKey, ranks);
            var taming = Mathf.Max(0f, master.GetFloat(PlayerTamingKey));
            if (Mathf.Abs(beast.GetFloat(TamerTamingKey) - taming) > 0.01f) beast.Set(TamerTamingKey, taming);
        }

        // The taming boost copied onto the beast.
        internal static float TamingBoost(ZDO beast) => beast == null ? 0f : Mathf.Clamp(beast.GetFloat(TamerTamingKey), 0f, 1000f);

        /// <summary>
        /// A null ZDO reads as 0, so every packed field reads as unlearned.
        /// </summary>
        private static int Kept(ZDO beast) => beast == null ? 0 : beast.GetInt(TamerRanksKey);

        // Faster breeding of a beast of the Shepherd's hand: a factor on its breeding.
        internal static float BreedFactor(ZDO beast) => 1f + Per(_shepherdBreeding, 5f) * Field(Kept(beast), ShepherdShift, ShepherdWidth) / 100f;

        // Master Tamer's roll at a birth.
        internal static bool RollArmored(ZDO parent) =>
            parent != null && Field(Kept(parent), MasterShift, 1) > 0
            && UnityEngine.Random.value * 100f < Per(_masterChance, 25f);

        // -- the beast's own machine: Lick the Wounds, Sic 'Em! and the Prey Mark's hunt ----------

        // A beast's tick: regeneration out of a fight, then the hunt for Sic 'Em!'s target or a marked prey.
        internal static void BeastTick(BeastTag tag, ZDO zdo, Player master, ZDO masterZdo)
        {
            var kept = Kept(zdo);
            var character = tag.Character;
            var monster = tag.Monster;
            // The current target is read through a field reference; it stays null if the monster
            // or the reference is missing.
            var target = monster != null && TargetRef != null ? TargetRef(monster) : null;
            // Heals only while the beast is hurt, not alerted and has no target. Example: max
            // health 200 at 3% heals 6 per call.
            if (Field(kept, LickShift, 1) > 0 && !character.IsDead() && character.GetHealth() < character.GetMaxHealth()
                 && (tag.AI == null || !tag.AI.IsAlerted()) && target == null)
                character.Heal(character.GetMaxHealth() * Per(_lick, 3f) / 100f, false);

            // Sic 'Em!: while on, the chosen target stands in for the mark and the hunt below.
            if (monster != null && TargetRef != null)
            {
                if (tag.SicTarget != null)
                {
                    // As long as the order is running and its target lives, the target is forced
                    // back each tick and the prey search below is skipped.
                    if (Time.time < tag.SicUntil && !tag.SicTarget.IsDead())
                    {
                        if (target != tag.SicTarget) { TargetRef(monster) = tag.SicTarget; AlertMethod?.Invoke(monster, true); }
                        return;
                    }
                    // The order has expired or its target has died; clearing it lets the prey hunt
                    // take over.
                    tag.SicTarget = null;
                }
                // A running Skadi's Hunt on the master lets the beast hunt marked prey even
                // without the Prey Mark bit.
                var skadi = masterZdo != null && masterZdo.GetInt(PlayerSkadiKey) == 1;
                if (Field(kept, PreyShift, 1) == 0 && !skadi) return;
                var owner = zdo.GetLong(BeastTaming.OwnerKey, 0L);
                // A beast with no recorded owner cannot match a mark.
                if (owner == 0L) return;
                // Keeps its target while that is a live prey of the owner.
                if (target != null && !target.IsDead() && IsPreyOf(target, owner)) return;

                // Prey found within the range wins by strict distance, so on a tie the first one
                // found stays.
                Character best = null;
                var bestDistance = float.MaxValue;
                // The nearest prey of the owner in range.
                Around.Clear();
                Character.GetCharactersInRange(tag.transform.position, Per(_preyRange, 30f), Around);
                foreach (var candidate in Around)
                {
                    // Players, tamed creatures, the beast itself and the dead are never chosen,
                    // whatever their marks.
                    if (candidate == null || candidate == character || candidate.IsDead() || candidate.IsPlayer()
                        || candidate.IsTamed() || !IsPreyOf(candidate, owner)) continue;
                    var distance = Vector3.Distance(candidate.transform.position, tag.transform.position);
                    if (distance >= bestDistance) continue;
                    best = candidate;
                    bestDistance = distance;
                }
                if (best != null)
                {
                    TargetRef(monster) = best;
                    AlertMethod?.Invoke(monster, true);
                }
            }
        }

        // The mark on a ZDO and whether its time is out.
        private static bool IsPreyOf(Character creature, long owner)
        {
            var zdo = BeastTaming.ZdoOf(creature);
            return zdo != null && zdo.GetLong(PreyByKey) == owner && zdo.GetLong(PreyUntilKey) > Chieftains.NowMs;
        }

        // A living beast for the hooks: its Character, alive, tamed, its View and the ZDO valid.
        private static BeastTag BeastOf(Character character)
        {
            if (character == null || character.IsPlayer() || !character.IsTamed()) return null;
            var tag = BeastTaming.TagOf(character);
            return tag != null && tag.View != null && tag.View.IsValid() ? tag : null;
        }

        // The hunter's ranks on a hit: Huntsman's Knack on the bow and the crossbow, the Hunting Down
        // on the prey her beast fights, the Prey Mark's bit on the hit.
        private static void Hunter(Player player, Character target, HitData hit)
        {
            if (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows)
            {
                var huntsman = Per(_huntsman, 5f) * ClassTalents.RankOf("Huntsman");
                if (huntsman > 0f) hit.ApplyModifier(1f + huntsman / 100f);
            }
            var trail = ClassTalents.RankOf("Trail");
            var preyZdo = trail > 0 ? BeastTaming.ZdoOf(target) : null;
            // Needs the beast streak that TakePatch left on the target: same owner ID, and the
            // last beast hit within the window. Example: 3 s means at most 3000 ms.
            if (preyZdo != null && preyZdo.GetLong(BeastHitByKey, 0L) == player.GetPlayerID()
                && Chieftains.NowMs - preyZdo.GetLong(BeastHitAtKey, 0L) <= (long)(Per(_trailSeconds, 3f) * 1000f))
                hit.ApplyModifier(1f + Per(_trail, 5f) * trail / 100f);
            if (!target.IsTamed() && (ClassTalents.RankOf("PreyMark") > 0 || (SkadisHunt.Instance != null && SkadisHunt.Instance.IsOn(player))))
                hit.m_toolTier = (short)(hit.m_toolTier | PreyBit);
        }

        // A hit of the player's beast on its machine: Pack Instinct, Scent of Blood, the Prey Mark
        // and Sic 'Em!.
        private static void Beast(BeastTag tag, Character target, HitData hit)
        {
            var zdo = tag.View.GetZDO();
            var kept = Kept(zdo);
            var owner = zdo.GetLong(BeastTaming.OwnerKey, 0L);
            var boost = 0f;

            // Pack Instinct: the other beasts of yours nearby.
            if (Field(kept, InstinctShift, 1) > 0 && owner != 0L)
            {
                var radius = Per(_instinctRadius, 10f);
                var count = 0;
                // Only live tamed beasts of the same owner within the radius count; the hitting
                // beast itself never counts.
                foreach (var other in BeastTag.Live)
                {
                    if (other == null || other == tag || other.Character == null || other.Character.IsDead()
                        || !other.Character.IsTamed() || Vector3.Distance(other.transform.position, tag.transform.position) > radius) continue;
                    if (BeastTaming.OwnerOf(other.Character) == owner) count++;
                }
                boost += Mathf.Min(Per(_instinctMost, 15f), count * Per(_instinct, 5f));
            }

            // Scent of Blood: the hunter's charge, read from her ZDO.
            var playerZdo = owner != 0L ? BeastTaming.PlayerById(owner) is Player hunter ? BeastTaming.ZdoOf(hunter) : null : null;
            if (playerZdo != null) boost += Mathf.Max(0f, playerZdo.GetFloat(PlayerBloodKey));

            if (owner != 0L && IsPreyOf(target, owner)) boost += Per(_prey, 15f);
            if (tag.SicTarget != null && tag.SicTarget == target && Time.time < tag.SicUntil && SicEm.Instance != null)
                boost += SicEm.Instance.DamagePercent;
            // With no boost the hit is left untouched.
            if (boost > 0f) hit.ApplyModifier(1f + boost / 100f);
        }

        // -- Skinning ------------------------------------------------------------------------------

        private static string _skinParsedFrom;
        /// <summary>
        /// Ordinal comparison: the prefab names must match exactly, case included.
        /// </summary>
        private static readonly HashSet<string> SkinNames = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<Character> Around = new List<Character>();
        private static readonly AccessTools.FieldRef<Character, HitData> LastHitRef = Shared.FieldRef<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<CharacterDrop, Character> DropCharacterRef = Shared.FieldRef<CharacterDrop, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef = Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Null when SetAlerted cannot be bound; the ?.Invoke calls then change the target without
        /// alerting.
        /// </summary>
        private static readonly Action<BaseAI, bool> AlertMethod =
            Shared.BindMethod<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] {typeof(bool)}));

        /// <summary>
        /// Splits on commas, trims each part and skips empty ones. The set is rebuilt only when the
        /// config string changes.
        /// </summary>
        private static HashSet<string> SkinList()
        {
            var list = _skinItems?.Value ?? string.Empty;
            if (list != _skinParsedFrom)
            {
                SkinNames.Clear();
                foreach (var part in list.Split(','))
                    if (part.Trim().Length > 0) SkinNames.Add(part.Trim());
                _skinParsedFrom = list;
            }
            return SkinNames;
        }

        /// <summary>
        /// Registers the kill RPC as the game starts, so OnBeastKill can receive broadcasts.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix() => ZRoutedRpc.instance?.Register<long>(KillRpc, OnBeastKill);
        }

        // Huntsman's Knack, the Hunting Down and the Prey Mark on the hunter's side, the beasts' boosts on theirs.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class GivePatch
        {
            /// <summary>
            /// Runs on the attacker's side. It bails out cheaply when no beast is live and the
            /// local player is not on this tree.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || hit.m_hitType == ModHitType || (BeastTag.Live.Count == 0 && !BeastmasterTree)) return;
                var attacker = hit.GetAttacker();
                if (attacker == null || attacker == __instance) return;
                if (attacker is Player player)
                {
                    // Only the local player's own hits on non-players get the hunter talents, read
                    // from her own ranks.
                    if (player == Player.m_localPlayer && BeastmasterTree && !__instance.IsPlayer()) Hunter(player, __instance, hit);
                }
                else if (BeastOf(attacker) is BeastTag tag && tag.View.IsOwner()) Beast(tag, __instance, hit);
            }
        }

        // On the machine of the hit creature: the Prey Mark, Thick Hide, the Hunting Down streak and the Drover slow.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakePatch
        {
            /// <summary>
            /// Runs ahead of other prefixes of lower priority, so the Prey bit is stripped from
            /// m_toolTier before they read it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || __instance.IsPlayer() || hit.m_hitType == ModHitType) return;
                var zdo = BeastTaming.ZdoOf(__instance);
                // Only the owner of the victim's ZDO writes marks and streaks, so other peers do
                // not write them twice.
                if (zdo == null || !zdo.IsOwner()) return;

                var attacker = hit.GetAttacker();
                // Prey Mark: the hunter's mark on the victim's ZDO.
                if ((hit.m_toolTier & PreyBit) != 0)
                {
                    // Strips the bit even when the attacker is not a player, so the tool tier goes
                    // back to its value.
                    hit.m_toolTier = (short)(hit.m_toolTier & ~PreyBit);
                    if (attacker is Player hunter)
                    {
                        zdo.Set(PreyByKey, hunter.GetPlayerID());
                        // Example: 8 s puts the end at NowMs + 8000.
                        zdo.Set(PreyUntilKey, Chieftains.NowMs + (long)(PreySeconds * 1000f));
                    }
                }

                // Beasts take the Thick Hide branch and return, so beast-on-beast hits leave no
                // streak and no slow.
                if (BeastOf(__instance) != null)
                {
                    // Thick Hide: a beast near its master takes less.
                    var ranks = Field(Kept(zdo), HideShift, HideWidth);
                    var master = ranks > 0 ? BeastTaming.PlayerById(zdo.GetLong(BeastTaming.OwnerKey, 0L)) : null;
                    if (master != null && !master.IsDead() && Vector3.Distance(master.transform.position, __instance.transform.position) <= Per(_hideRadius, 30f))
                        hit.ApplyModifier(Mathf.Max(0.1f, 1f - Per(_hide, 5f) * ranks / 100f));
                    return;
                }

                // A creature hit by a beast: the Hunting Down streak and the Drover slow.
                var tag = BeastOf(attacker);
                // Only untamed creatures hit by a beast get the streak and the slow.
                if (tag == null || __instance.IsTamed()) return;
                var beastZdo = tag.View.GetZDO();
                var by = beastZdo.GetLong(BeastTaming.OwnerKey, 0L);
                // The streak records the beast's owner and the time; Hunter on that owner's
                // machine reads both back.
                if (by != 0L)
                {
                    zdo.Set(BeastHitByKey, by);
                    zdo.Set(BeastHitAtKey, Chieftains.NowMs);
                }
                // Duration × 10 as an int (2 s → 20, clamped 1..300) and the percent (clamped
                // 0..90) are passed as the effect's integer and float levels.
                if (Field(Kept(beastZdo), DroverShift, 1) > 0 && _slow != null)
                    __instance.GetSEMan()?.AddStatusEffect(_slow.NameHash(), true,
                        Mathf.Clamp(Mathf.RoundToInt(Per(_droverSeconds, 2f) * 10f), 1, 300),
                        Mathf.Clamp(Per(_drover, 20f), 0f, 90f), -1);
            }
        }

        // Blood Bond: on the beast's machine, before the damage runs.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class BondPatch
        {
            /// <summary>
            /// Runs on the beast's owning machine, before the damage lands. During the guard window
            /// every hit is zeroed. Outside it, a hit that would kill is zeroed once per cooldown:
            /// example health 40, hit 55 sets health 1, guard now + 3000 ms, ready now + 90000 ms.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || __instance.IsPlayer() || __instance.IsDead() || !__instance.IsTamed()) return;
                var tag = BeastOf(__instance);
                if (tag == null || !tag.View.IsOwner()) return;
                var zdo = tag.View.GetZDO();
                var now = Chieftains.NowMs;
                if (zdo.GetLong(BondGuardKey) > now)
                {
                    hit.ApplyModifier(0f);
                    return;
                }
                // Needs the Blood Bond bit and an expired cooldown; BondReadyKey is 0 until the
                // first save.
                if (Field(Kept(zdo), BondShift, 1) == 0 || zdo.GetLong(BondReadyKey) > now) return;
                var health = __instance.GetHealth();
                // Only a blow at least equal to the remaining health triggers the save; a smaller
                // one passes unchanged.
                if (health <= 0f || hit.GetTotalDamage() < health) return;
                hit.ApplyModifier(0f);
                __instance.SetHealth(1f);
                zdo.Set(BondGuardKey, now + (long)(Per(_bondSeconds, 3f) * 1000f));
                zdo.Set(BondReadyKey, now + (long)(Per(_bondCooldown, 90f) * 1000f));
                AbilityFx.Play(__instance.GetCenterPoint(), Quaternion.identity, "fx_GP_Activation", "vfx_HealthUpgrade");
            }
        }

        // A wild creature killed by a beast: the kill is broadcast for the beast's owner.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class KillPatch
        {
            /// <summary>
            /// Runs on the machine that owns the dead creature, so one peer broadcasts each kill.
            /// Tamed victims and kills with no live beast around are ignored.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer() || __instance.IsTamed() || LastHitRef == null || BeastTag.Live.Count == 0) return;
                var zdo = BeastTaming.ZdoOf(__instance);
                if (zdo == null || !zdo.IsOwner()) return;
                var attacker = LastHitRef(__instance)?.GetAttacker();
                // Only a killer that passes BeastOf yields an owner. A player's own kill is taken
                // elsewhere, through the tree's OnKill.
                var owner = attacker is Character killer && BeastOf(killer) is BeastTag tag ? BeastTaming.OwnerOf(tag.Character) : 0L;
                // Target 0 sends to every peer; OnBeastKill picks out the owner.
                if (owner != 0L) ZRoutedRpc.instance?.InvokeRoutedRPC(0L, KillRpc, owner);
            }
        }

        // Skinning: the listed spoils of a creature killed by the master or her beast, +X% each.
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class SkinPatch
        {
            /// <summary>
            /// Low priority runs after postfixes of normal priority, so the extra is added to the
            /// list as they leave it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null || __result.Count == 0 || DropCharacterRef == null || LastHitRef == null) return;
                var victim = DropCharacterRef(__instance);
                var attacker = victim != null ? LastHitRef(victim)?.GetAttacker() : null;
                // A player killer is read from her own packed ranks; a beast killer from its copy
                // of its master's ranks. Any other killer gives 0, and the method returns.
                int kept;
                if (attacker is Player hunter)
                {
                    var zdo = BeastTaming.ZdoOf(hunter);
                    kept = zdo != null ? zdo.GetInt(PlayerRanksKey) : 0;
                }
                else
                    kept = BeastOf(attacker) != null ? Kept(BeastTaming.ZdoOf(attacker)) : 0;
                var rank = Field(kept, SkinShift, SkinWidth);
                if (rank <= 0) return;
                var percent = Per(_skin, 10f) * rank / 100f;
                var skin = SkinList();
                for (var i = 0; i < __result.Count; i++)
                {
                    var drop = __result[i];
                    if (drop.Key == null || drop.Value <= 0 || !skin.Contains(drop.Key.name)) continue;
                    var exact = drop.Value * percent;
                    // Fractions are rounded at random: 3 items at 20% give 0.6, so one extra item
                    // with a 60% chance; 10 items at 20% give exactly 2.
                    var extra = Mathf.FloorToInt(exact) + (UnityEngine.Random.value < exact - Mathf.Floor(exact) ? 1 : 0);
                    if (extra > 0) __result[i] = new KeyValuePair<GameObject, int>(drop.Key, drop.Value + extra);
                }
            }
        }

        // -- texts ---------------------------------------------------------------------------------

        private static readonly (string key, string en, string ru)[] Texts =
        {
            ("quaveto_tal_bloodscent", "Scent of Blood", "Запах крови"),
            ("quaveto_tal_drover", "Driven", "Загнан"),
            ("quaveto_ab_sicem", "Sic 'Em!", "Взять!"),
            ("quaveto_ab_sicem_desc", "Your beasts around go for the creature under your crosshair, fight only it for 10 s and hit it 20% harder.", "Ваши звери вокруг идут на существо под прицелом, 10 с бьют только его и на 20% сильнее."),
            ("quaveto_ab_huntingnet", "Hunting Net", "Ловчая сеть"),
            ("quaveto_ab_huntingnet_desc", "A thrown net: enemies within 4 m of it are 60% slower for 4 s, beasts and animals are held 1.5 s; bosses and chieftains are only slowed.", "Брошенная сеть: враги в 4 м от неё на 4 с медленнее на 60%, звери и животные удержаны 1,5 с; боссы и вожаки только замедлены."),
            ("quaveto_ab_wildhunt", "Wild Hunt", "Дикая охота"),
            ("quaveto_ab_wildhunt_desc", "Ultimate: the Spirit Caller's beasts rise for the two strongest essences of your pack and fight for 30 s (their fall loses no essence); your living beasts around deal 25% more damage.", "Ульта: за две сильнейшие сущности копилки встают звери Призывателя духов и бьются 30 с (их гибель сущность не теряет); ваши живые звери вокруг наносят на 25% больше урона."),
            ("quaveto_ab_skadishunt", "Skadi's Hunt", "Охота Скади"),
            ("quaveto_ab_skadishunt_desc", "Ultimate: 10 s +30% damage and +20% speed; every hit marks its target as prey; every kill adds 2 s, up to 20 s.", "Ульта: 10 с +30% урона и +20% скорости; каждое попадание ставит метку добычи; каждое убийство добавляет 2 с, всего до 20 с."),
            ("msg_quaveto_sicem", "Sic 'em! {0} beasts go for {1}", "Взять! Зверей: {0}, цель — {1}"),
            ("msg_quaveto_sicem_none", "No creature under the crosshair", "Под прицелом нет существа"),
            ("msg_quaveto_wildhunt", "The Wild Hunt rides: {0} spirits, {1} beasts", "Дикая охота: духов {0}, зверей {1}"),
            ("msg_quaveto_wildhunt_none", "No essence in the pack and no beast of yours around", "В копилке нет сущностей, и рядом нет ваших зверей")
        };
    }
}
