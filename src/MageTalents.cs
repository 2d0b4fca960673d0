/*
 * Builds the mage's talent tree, binds its settings and applies the talents in play through
 * Harmony patches. Bind fills the config entries; until it runs, each reader falls back to its
 * default. Build creates the nodes and wires Configure, ExtraAdrenaline and OnKill into the tree.
 * Register must run before OnKill can grant Heart of Winter charges. On a hit, the Damage prefix
 * boosts the local mage's magic and sets flag bits in HitData.m_toolTier; the RPC_Damage prefix
 * reads and strips those bits, applies Thermal Shock and records the hit in Glows, and the OnDeath
 * prefix turns a recent record into an Afterglow flare.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>Talents of the mage.</summary>
    internal static class MageTalents
    {
        /// <summary>
        /// Config section shared by every entry bound in Bind.
        /// </summary>
        private const string Section = "Talents.Mage";

        /// <summary>
        /// Bit flag ORed into HitData.m_toolTier by the Damage prefix to ask the receiving side for
        /// Thermal Shock.
        /// </summary>
        private const short ShockMark = 64;
        /// <summary>
        /// Second flag in m_toolTier, the sign bit of a 16-bit short, so it never overlaps
        /// ShockMark; it asks the receiving side to remember the hit for Afterglow.
        /// </summary>
        private const short AfterglowMark = -32768;

        // --- config -----------------------------------------------------
        private static ConfigEntry<float> _forgeHeat, _eitrFlow, _shock, _winterRegen,
            _afterglowShare, _afterglowRadius, _afterglowCooldown,
            _wisdomDamage, _wisdomRegen, _deepWell, _masterSkill,
            _bonds, _frenzy, _empowerFrost, _empowerPoison, _boneArmor, _helMark, _helMarkSeconds,
            _guardHealth, _guardSeconds, _guardCooldown, _guardRadius;
        /// <summary>
        /// Integer entry, kept apart because the charge count is a whole number with its own 1 to
        /// 20 range.
        /// </summary>
        private static ConfigEntry<int> _winterStacks;
        private static ConfigEntry<float> _winterSeconds;

        /// <summary>
        /// Returns the Russian text when Shared.IsRussian says so, otherwise the English text.
        /// </summary>
        private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;

        /// <summary>
        /// Formats a number for descriptions and tooltips through Levels.Num.
        /// </summary>
        private static string N(float value) => Levels.Num(value);

        /// <summary>
        /// Reads a per-rank setting, using the fallback when the entry is still null (before Bind)
        /// and clamping negatives to 0; for example an unbound _forgeHeat gives 5.
        /// </summary>
        private static float Per(ConfigEntry<float> entry, float fallback) =>
            Mathf.Max(0, entry?.Value ?? fallback);

        // ---------------------------------------------------------------
        // Tree
        // ---------------------------------------------------------------

        private static bool MageTree => ClassTalents.Active?.Class?.Id == "Mage";

        /// <summary>
        /// Talent ranks count only while the active class is the mage, so the servant accessors
        /// below return 0 or false for any other class.
        /// </summary>
        private static int Rank(string key) => MageTree ? ClassTalents.RankOf(key) : 0;

        /// <summary>"Elements" and "Blood" of twenty-one nodes.</summary>
        internal static TalentTree Build(AbilityClass c, Ability breath, Ability shards,
            Ability frostBreath, Ability shield, Ability blink, Ability servants, Ability legion)
        {
            // Left column "Elements" and right column "Blood", each with its own colour;
            // NumbersEn/Ru head the live figures shown with the current staff.
            var tree = new TalentTree
            {
                Class = c,
                LeftEn = "Elements", LeftRu = "Стихии",
                RightEn = "Blood", RightRu = "Кровь",
                LeftColor = new Color32(236, 150, 70, 255),
                RightColor = new Color32(200, 50, 70, 255),
                NumbersEn = "With your staff now",
                NumbersRu = "С вашим посохом сейчас",
            };
            // Configure fills the class status effect with Master of Magic and Seidr Wisdom values
            // whenever the tree rebuilds it.
            tree.Configure = Configure;
            // Adds Deep Well on top of the base adrenaline rate: the per-rank value times the
            // rank, so 2 ranks at the default 1 give +2 a second.
            tree.ExtraAdrenaline = () => Per(_deepWell, 1f) * ClassTalents.RankOf("DeepWell");
            // Kills are routed to OnKill, which grows the Heart of Winter stack.
            tree.OnKill = OnKill;

            // Elements, left column, top to bottom.
            tree.Nodes.Add(Act("L0", "FireBreath", breath, TalentKind.Ability));
            // Every rune gets a describe callback taking the rank r, so text is built on demand
            // from current config; at rank 3 and the default 5 this reads +15%.
            tree.Nodes.Add(Rune("L1", "ForgeHeat", 'ᚲ', 3, "Forge Heat", "Жар горна",
                r => L($"+{N(Per(_forgeHeat, 5f) * r)}% fire damage of the mage's elemental magic.",
                    $"+{N(Per(_forgeHeat, 5f) * r)}% урона огнём магии стихий мага.")));
            // Two ranks at the default 10% show −20%; the matching cut is applied in EitrPatch.
            tree.Nodes.Add(Rune("L2", "EitrFlow", 'ᛚ', 2, "Eitr Flow", "Поток эйтра",
                r => L($"−{N(Per(_eitrFlow, 10f) * r)}% eitr for every attack with a staff of elemental magic.",
                    $"−{N(Per(_eitrFlow, 10f) * r)}% эйтра на каждую атаку посохом магии стихий.")));
            // Active ability nodes take their text from the ability's own summary.
            tree.Nodes.Add(Act("L3", "IceShards", shards, TalentKind.Ability));
            // A single-rank rune, so its text ignores r and shows the flat percent.
            tree.Nodes.Add(Rune("L4", "ThermalShock", 'ᚺ', 1, "Thermal Shock", "Термошок",
                r => L($"Fire hits a slowed or frozen target {N(Per(_shock, 25f))}% harder; frost hits " +
                    $"a burning one {N(Per(_shock, 25f))}% harder and puts the fire out.",
                    $"Огонь бьёт замедленную или замёрзшую цель на {N(Per(_shock, 25f))}% сильнее; холод " +
                    $"бьёт горящую на {N(Per(_shock, 25f))}% сильнее и гасит огонь.")));
            // Text shows the per-charge bonus for rank r and the charge cap from WinterStacks;
            // OnKill applies the real multiplier.
            tree.Nodes.Add(Rune("L5", "WinterHeart", 'ᛁ', 2, "Heart of Winter", "Сердце зимы",
                r => L($"A kill gives a charge: +{N(Per(_winterRegen, 10f) * r)}% eitr regeneration per charge, " +
                    $"up to {WinterStacks} charges. It lasts {N(Per(_winterSeconds, 20f))} s, every kill renews the time.",
                    $"Убийство даёт заряд: +{N(Per(_winterRegen, 10f) * r)}% к восстановлению эйтра за каждый " +
                    $"заряд, до {WinterStacks} зарядов. Держится {N(Per(_winterSeconds, 20f))} с, новое убийство обновляет время.")));
            // Single rank; the text mirrors the share, radius and cooldown Flare uses.
            tree.Nodes.Add(Rune("L6", "Afterglow", 'ᛊ', 1, "Afterglow", "Остаточный жар",
                r => L($"An enemy killed by the mage's fire flares up: {N(Per(_afterglowShare, 30f))}% of the killing hit as fire " +
                    $"to every enemy within {N(Per(_afterglowRadius, 3f))} m; no more than once every {N(Per(_afterglowCooldown, 5f))} s.",
                    $"Враг, убитый огнём мага, вспыхивает: {N(Per(_afterglowShare, 30f))}% добивающего удара огнём всем врагам в {N(Per(_afterglowRadius, 3f))} м; " +
                    $"не чаще раза в {N(Per(_afterglowCooldown, 5f))} с.")));
            // Ultimate node at the foot of the Elements column.
            tree.Nodes.Add(Act("L7", "FrostBreath", frostBreath, TalentKind.Ult));

            // Blood, right column, top to bottom.
            var wisdom = Rune("C0", "SeidrWisdom", 'ᚨ', 3, "Seidr Wisdom", "Мудрость сейда",
                r => L($"Class passive: +{N(Per(_wisdomDamage, 2f) * r)}% damage of elemental and blood magic, " +
                    $"+{N(Per(_wisdomRegen, 2f) * r)}% eitr regeneration.",
                    $"Пассивка класса: +{N(Per(_wisdomDamage, 2f) * r)}% урона магии стихий и крови, " +
                    $"+{N(Per(_wisdomRegen, 2f) * r)}% к восстановлению эйтра."));
            // Marks Seidr Wisdom as the class passive; its regen part goes through Configure and
            // its damage part through the Damage prefix.
            wisdom.ClassPassive = true;
            tree.Nodes.Add(wisdom);
            var well = Rune("C1", "DeepWell", 'ᛈ', 2, "Deep Well", "Глубокий колодец",
                r => L($"+{N(Per(_deepWell, 1f) * r)} adrenaline a second on top of the amulet's.",
                    $"+{N(Per(_deepWell, 1f) * r)} ед. адреналина в секунду сверх амулета."));
            // After names the node this one follows in the column, chaining C1 to C0 and C2 to C1
            // below.
            well.After = "C0";
            tree.Nodes.Add(well);
            // Five ranks; each adds skill levels through Configure rather than a percent.
            var master = Rune("C2", "MagicMaster", 'ᛞ', 5, "Master of Magic", "Мастер магии",
                r => L($"+{N(Per(_masterSkill, 2f) * r)} to Elemental magic and Blood magic.",
                    $"+{N(Per(_masterSkill, 2f) * r)} к магии стихий и магии крови."));
            master.After = "C1";
            tree.Nodes.Add(master);
            // Eitr Shield and Blink sit in the centre block with ids C3 and C5.
            tree.Nodes.Add(Act("C3", "EitrShield", shield, TalentKind.Ability));
            tree.Nodes.Add(Act("C5", "Teleport", blink, TalentKind.Ability));
            // Servants head the Blood column; the runes below feed values to BloodServants through
            // the accessors further down.
            tree.Nodes.Add(Act("R0", "Servants", servants, TalentKind.Ability));
            // Each rank adds the same percent to the servants' health and damage; the servants
            // read it through BondsPercent.
            tree.Nodes.Add(Rune("R1", "StrongBonds", 'ᛒ', 3, "Strong Bonds", "Крепкие узы",
                r => L($"+{N(Per(_bonds, 5f) * r)}% health and damage of the servants.",
                    $"+{N(Per(_bonds, 5f) * r)}% здоровья и урона прислужников.")));
            // Read by the servants through FrenzyPercent.
            tree.Nodes.Add(Rune("R2", "Frenzy", 'ᚢ', 3, "Berserk", "Берсерк",
                r => L($"The servants attack {N(Per(_frenzy, 5f) * r)}% faster.",
                    $"Прислужники атакуют на {N(Per(_frenzy, 5f) * r)}% быстрее.")));
            // Flat percents, not per rank, read through EmpowerFrost and EmpowerPoison.
            tree.Nodes.Add(Rune("R3", "Empower", 'ᛃ', 1, "Empowered Servants", "Улучшение прислужников",
                r => L($"Passive: the swordsman's blows add {N(Per(_empowerFrost, 30f))}% frost, " +
                    $"the archer's arrows {N(Per(_empowerPoison, 30f))}% poison.",
                    $"Пассивка: удары мечника добавляют {N(Per(_empowerFrost, 30f))}% холода, " +
                    $"стрелы лучника — {N(Per(_empowerPoison, 30f))}% яда.")));
            // Read through BoneArmorPercent; 2 ranks at 10% show 20%.
            tree.Nodes.Add(Rune("R4", "BoneArmor", 'ᛟ', 2, "Bone Armor", "Костяная броня",
                r => L($"The servants take {N(Per(_boneArmor, 10f) * r)}% less damage.",
                    $"Прислужники получают на {N(Per(_boneArmor, 10f) * r)}% меньше урона.")));
            // The mark's length comes from HelMarkSeconds; the bonus is added in the Damage
            // prefix.
            tree.Nodes.Add(Rune("R5", "HelMark", 'ᚦ', 1, "Hel's Mark", "Метка Хель",
                r => L($"A servant's hit marks the target for {N(Per(_helMarkSeconds, 5f))} s: the mage's " +
                    $"spells hit it {N(Per(_helMark, 10f))}% harder.",
                    $"Удар прислужника метит цель на {N(Per(_helMarkSeconds, 5f))} с: заклинания мага бьют её на {N(Per(_helMark, 10f))}% сильнее.")));
            // Trigger values are read by the servant code through Guard, GuardHealthPercent,
            // GuardSeconds, GuardCooldown and GuardRadius.
            tree.Nodes.Add(Rune("R6", "FaithfulGuard", 'ᛉ', 1, "Faithful Guard", "Верный страж",
                r => L($"Below {N(Per(_guardHealth, 30f))}% health the swordsman leaps to the mage and draws the " +
                    $"enemies within {N(Per(_guardRadius, 10f))} m for {N(Per(_guardSeconds, 5f))} s; no more than once every {N(Per(_guardCooldown, 30f))} s.",
                    $"Когда здоровья меньше {N(Per(_guardHealth, 30f))}%, мечник прыгает к магу и на {N(Per(_guardSeconds, 5f))} с стягивает на себя " +
                    $"врагов в {N(Per(_guardRadius, 10f))} м; не чаще раза в {N(Per(_guardCooldown, 30f))} с.")));
            // Ultimate node closing the Blood column.
            tree.Nodes.Add(Act("R7", "HelLegion", legion, TalentKind.Ult));
            return tree;
        }

        /// <summary>
        /// Active-ability node with one rank; its description ignores the rank and localizes the
        /// ability summary.
        /// </summary>
        private static TalentNode Act(string id, string key, Ability ability, TalentKind kind) =>
            new TalentNode
            {
                Id = id, Key = key, Ability = ability, Kind = kind, Max = 1,
                Describe = _ => Abilities.Localize(ability.Summary),
            };

        /// <summary>
        /// Rune node with a glyph, a rank cap and bilingual names; describe gets the rank to show.
        /// </summary>
        private static TalentNode Rune(string id, string key, char rune, int max, string en,
            string ru, Func<int, string> describe) =>
            new TalentNode { Id = id, Key = key, Kind = TalentKind.Rune, Rune = rune, Max = max,
                NameEn = en, NameRu = ru, Describe = describe };

        // ---------------------------------------------------------------
        // Config
        // ---------------------------------------------------------------

        internal static void Bind(ConfigFile config)
        {
            // Running counter so each entry gets the next display order in the order it is bound
            // here.
            int order = 1;
            // Local binder for float entries: joins both languages into one description, takes the
            // next order and limits the value to 0 through max.
            ConfigEntry<float> F(string key, float value, string en, string ru, float max) =>
                config.BindConfig(Section, key, value, "EN: " + en + " RU: " + ru, true, order++,
                    new AcceptableValueRange<float>(0f, max));

            // Each default here matches the fallback the readers pass to Per, so behaviour is the
            // same before and after binding.
            _forgeHeat = F("ForgeHeatPercent", 5f,
                "Forge Heat: percent more fire damage of the mage's elemental magic per rank.",
                "Жар горна: на сколько процентов больше урон огнём магии стихий мага за ранг.", 100f);
            // Capped at 45, so two ranks cut at most 90%; EitrPatch also keeps at least 10% of the
            // cost.
            _eitrFlow = F("EitrFlowPercent", 10f,
                "Eitr Flow: percent less eitr per attack with a staff of elemental magic, per rank.",
                "Поток эйтра: на сколько процентов меньше эйтра на атаку посохом магии стихий за ранг.", 45f);
            _shock = F("ThermalShockPercent", 25f,
                "Thermal Shock: percent more fire on a slowed or frozen target and frost on a burning one.",
                "Термошок: на сколько процентов больше огонь по замедленной или замёрзшей цели и холод по горящей.", 200f);
            _winterRegen = F("WinterHeartRegenPercent", 10f,
                "Heart of Winter: percent more eitr regeneration per charge and rank.",
                "Сердце зимы: на сколько процентов быстрее восстановление эйтра за заряд и ранг.", 100f);
            // Integer range 1 to 20, the same bounds WinterStacks clamps to.
            _winterStacks = config.BindConfig(Section, "WinterHeartCharges", 3,
                "EN: Heart of Winter: most charges. RU: Сердце зимы: наибольшее число зарядов.", true, order++,
                new AcceptableValueRange<int>(1, 20));
            _winterSeconds = F("WinterHeartSeconds", 20f,
                "Heart of Winter: seconds the charges last after the last kill.",
                "Сердце зимы: сколько секунд держатся заряды после последнего убийства.", 300f);
            _afterglowShare = F("AfterglowPercent", 30f,
                "Afterglow: fire of the flare as a percent of the killing hit.",
                "Остаточный жар: огонь вспышки в процентах от добивающего удара.", 300f);
            _afterglowRadius = F("AfterglowRadius", 3f,
                "Afterglow: radius of the flare in meters.",
                "Остаточный жар: радиус вспышки в метрах.", 15f);
            _afterglowCooldown = F("AfterglowCooldown", 5f,
                "Afterglow: seconds before another flare can come.",
                "Остаточный жар: через сколько секунд может быть следующая вспышка.", 300f);
            _wisdomDamage = F("SeidrWisdomDamagePercent", 2f,
                "Seidr Wisdom: percent more damage of elemental and blood magic per rank.",
                "Мудрость сейда: на сколько процентов больше урон магии стихий и крови за ранг.", 50f);
            _wisdomRegen = F("SeidrWisdomRegenPercent", 2f,
                "Seidr Wisdom: percent more eitr regeneration per rank.",
                "Мудрость сейда: на сколько процентов быстрее восстановление эйтра за ранг.", 50f);
            _deepWell = F("DeepWellAdrenaline", 1f,
                "Deep Well: adrenaline a second per rank, on top of [Talents] AdrenalinePerSecond.",
                "Глубокий колодец: адреналина в секунду за ранг сверх [Talents] AdrenalinePerSecond.", 20f);
            _masterSkill = F("MagicMasterSkill", 2f,
                "Master of Magic: Elemental magic and Blood magic per rank.",
                "Мастер магии: магии стихий и магии крови за ранг.", 20f);
            _bonds = F("StrongBondsPercent", 5f,
                "Strong Bonds: percent more health and damage of the servants per rank.",
                "Крепкие узы: на сколько процентов больше здоровье и урон прислужников за ранг.", 100f);
            _frenzy = F("BerserkPercent", 5f,
                "Berserk: percent faster attacks of the servants per rank.",
                "Берсерк: на сколько процентов быстрее атакуют прислужники за ранг.", 100f);
            _empowerFrost = F("EmpowerFrostPercent", 30f,
                "Empowered Servants: frost the swordsman's blow adds, in percent of the blow.",
                "Улучшение прислужников: сколько холода добавляет удар мечника, в процентах от удара.", 300f);
            _empowerPoison = F("EmpowerPoisonPercent", 30f,
                "Empowered Servants: poison the archer's arrow adds, in percent of the arrow.",
                "Улучшение прислужников: сколько яда добавляет стрела лучника, в процентах от стрелы.", 300f);
            _boneArmor = F("BoneArmorPercent", 10f,
                "Bone Armor: percent less damage the servants take per rank.",
                "Костяная броня: на сколько процентов меньше урона получают прислужники за ранг.", 45f);
            _helMark = F("HelMarkPercent", 10f,
                "Hel's Mark: percent more damage of the mage's spells on a marked target.",
                "Метка Хель: на сколько процентов сильнее заклинания мага по помеченной цели.", 200f);
            _helMarkSeconds = F("HelMarkSeconds", 5f,
                "Hel's Mark: seconds a servant's hit marks the target.",
                "Метка Хель: на сколько секунд удар прислужника метит цель.", 60f);
            // Capped at 90 percent of the mage's health.
            _guardHealth = F("FaithfulGuardHealthPercent", 30f,
                "Faithful Guard: the mage's health in percent below which the swordsman comes.",
                "Верный страж: здоровье мага в процентах, ниже которого приходит мечник.", 90f);
            _guardSeconds = F("FaithfulGuardSeconds", 5f,
                "Faithful Guard: seconds the enemies go for the swordsman.",
                "Верный страж: сколько секунд враги бьют мечника.", 30f);
            _guardCooldown = F("FaithfulGuardCooldown", 30f,
                "Faithful Guard: seconds before it can come again.",
                "Верный страж: через сколько секунд он может прийти снова.", 600f);
            _guardRadius = F("FaithfulGuardRadius", 10f,
                "Faithful Guard: meters around the mage whose enemies are drawn.",
                "Верный страж: в скольких метрах вокруг мага враги переключаются на мечника.", 40f);
            // These two values are written into the cached class effect by Configure, so a change
            // must drop the cache to be seen; the other settings are read live on each use.
            EventHandler dirty = (_, __) => ClassTalents.ForgetCache();
            _wisdomRegen.SettingChanged += dirty;
            _masterSkill.SettingChanged += dirty;
        }

        /// <summary>
        /// Charge cap, clamped again to 1 through 20 and defaulting to 3 before Bind.
        /// </summary>
        private static int WinterStacks => Mathf.Clamp(_winterStacks?.Value ?? 3, 1, 20);

        /// <summary>Strong Bonds for the servants.</summary>
        internal static float BondsPercent => Per(_bonds, 5f) * Rank("StrongBonds");

        /// <summary>Berserk for the servants.</summary>
        internal static float FrenzyPercent => Per(_frenzy, 5f) * Rank("Frenzy");

        /// <summary>The imbue Empowered Servants gives.</summary>
        internal static float EmpowerFrost => Rank("Empower") > 0 ? Per(_empowerFrost, 30f) : 0f;

        /// <summary>
        /// Flat poison imbue for the archer, 0 unless Empower has a rank.
        /// </summary>
        internal static float EmpowerPoison => Rank("Empower") > 0 ? Per(_empowerPoison, 30f) : 0f;

        /// <summary>
        /// Per rank, so 2 ranks at the default 10 give 20.
        /// </summary>
        internal static float BoneArmorPercent => Per(_boneArmor, 10f) * Rank("BoneArmor");

        /// <summary>
        /// True only while the mage tree is active and Hel's Mark has a rank.
        /// </summary>
        internal static bool HelMark => Rank("HelMark") > 0;

        /// <summary>
        /// Never shorter than 0.5 s, even if the setting is 0.
        /// </summary>
        internal static float HelMarkSeconds => Mathf.Max(0.5f, Per(_helMarkSeconds, 5f));

        internal static bool Guard => Rank("FaithfulGuard") > 0;

        internal static float GuardHealthPercent => Per(_guardHealth, 30f);

        /// <summary>
        /// At least 1 s of taunt even when configured lower.
        /// </summary>
        internal static float GuardSeconds => Mathf.Max(1f, Per(_guardSeconds, 5f));

        /// <summary>
        /// May be 0, which leaves no wait between guards.
        /// </summary>
        internal static float GuardCooldown => Per(_guardCooldown, 30f);

        /// <summary>
        /// At least 1 m so the taunt always reaches some area.
        /// </summary>
        internal static float GuardRadius => Mathf.Max(1f, Per(_guardRadius, 10f));

        /// <summary>
        /// Writes current talent values into the class status effect; called through
        /// tree.Configure, and its output is cached until ClassTalents.ForgetCache.
        /// </summary>
        private static void Configure(SE_Stats effect)
        {
            // Master of Magic gives both magic skills the same level bonus; at rank 3 and the
            // default 2 that is +6 each.
            float mastery = Per(_masterSkill, 2f) * ClassTalents.RankOf("MagicMaster");
            // With no ranks the skill slots are set to None so the effect raises no skill.
            effect.m_skillLevel = mastery > 0 ? Skills.SkillType.ElementalMagic : Skills.SkillType.None;
            effect.m_skillLevelModifier = mastery;
            effect.m_skillLevel2 = mastery > 0 ? Skills.SkillType.BloodMagic : Skills.SkillType.None;
            effect.m_skillLevelModifier2 = mastery;

            float wisdom = Per(_wisdomRegen, 2f) * ClassTalents.RankOf("SeidrWisdom");
            // Seidr Wisdom regen as a multiplier; rank 3 at 2% gives 1.06.
            effect.m_eitrRegenMultiplier = 1f + wisdom / 100f;

            float power = Per(_wisdomDamage, 2f) * ClassTalents.RankOf("SeidrWisdom");
            // The tooltip only reports the damage bonus; the bonus itself is applied in the Damage
            // prefix, and the tooltip stays empty at rank 0.
            effect.m_tooltip = power > 0 ? L("Magic damage +" + N(power) + "%", "Урон магии +" + N(power) + "%") : string.Empty;
        }

        /// <summary>Heart of Winter: charges of the kills.</summary>
        private static TalentStackEffect _winter;

        /// <summary>
        /// Time.time before which no new flare may start; it starts at 0, so the first flare is
        /// never held back.
        /// </summary>
        private static float _afterglowReady;

        /// <summary>
        /// Fire-hit effects borrowed from the staff fireball, fetched on the first flare and reused
        /// after.
        /// </summary>
        private static EffectList _blast;

        /// <summary>
        /// Creates the Heart of Winter status effect and registers the texts; later calls return at
        /// once because _winter is already set.
        /// </summary>
        internal static void Register()
        {
            if (_winter != null) return;
            _winter = ScriptableObject.CreateInstance<TalentStackEffect>();
            _winter.name = "SE_QUAVETO_WinterHeart";
            _winter.m_name = "$quaveto_tal_winterheart";
            _winter.m_icon = Abilities.LoadIcon("talent_winter_heart");
            Shared.AddTexts(Texts);
        }

        /// <summary>On a kill the stack of Heart of Winter grows.</summary>
        private static void OnKill(Player player)
        {
            int rank = ClassTalents.RankOf("WinterHeart");
            // Nothing happens without a rank or before Register has made the effect.
            if (rank <= 0 || _winter == null) return;
            // Adds one charge that lasts the configured seconds, capped at WinterStacks; a null
            // result means no effect came back.
            var got = ClassTalents.Stack(player, _winter, Per(_winterSeconds, 20f), WinterStacks);
            // The regen multiplier scales with rank and charges: rank 2, 3 charges, 10% gives 1 +
            // 10·2·3/100 = 1.6.
            if (got != null)
                got.m_eitrRegenMultiplier = 1f + Per(_winterRegen, 10f) * rank * got.m_stacks / 100f;
        }

        /// <summary>Is it the mage's own elemental or blood magic.</summary>
        private static bool IsMagic(Skills.SkillType skill) =>
            skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;

        /// <summary>What the killing hit burns with: target -> hit and when.</summary>
        private static readonly ConditionalWeakTable<Character, Glow> Glows =
            new ConditionalWeakTable<Character, Glow>();

        /// <summary>
        /// One remembered hit: who dealt it, how much it did and when it landed, kept per target in
        /// Glows so dead characters drop out of the table.
        /// </summary>
        private sealed class Glow
        {
            /// <summary>
            /// Network id of the attacker, resolved back to a Character when the flare goes off.
            /// </summary>
            internal ZDOID Attacker;
            internal float Damage;
            /// <summary>
            /// Time.time of the hit; DeathPatch ignores records older than 1.5 s.
            /// </summary>
            internal float At;
        }

        /// <summary>Afterglow, after the death itself.</summary>
        private static void Flare(Character dead, Glow glow)
        {
            // The attacker is found again by its ZDOID; if the scene or the object is gone, no
            // flare happens and the cooldown is not started.
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(glow.Attacker) : null;
            Character source = obj != null ? obj.GetComponent<Character>() : null;
            if (source == null) return;
            // The cooldown starts before any damage is dealt, so an enemy killed by this very
            // flare cannot start another one until it runs out.
            _afterglowReady = Time.time + Per(_afterglowCooldown, 5f);
            Vector3 at = dead.GetCenterPoint();
            // Flare fire is a share of the recorded hit: 200 damage at 30% gives 60 fire to each
            // enemy.
            float fire = glow.Damage * Per(_afterglowShare, 30f) / 100f;
            var list = new List<Character>();
            // The radius is clamped to 0.5 through 15 m whatever the setting holds.
            Character.GetCharactersInRange(at, Mathf.Clamp(Per(_afterglowRadius, 3f), 0.5f, 15f), list);
            foreach (var other in list)
            {
                // Skips the corpse itself, the already dead, all players, and anyone the attacker
                // does not count as an enemy.
                if (other == null || other == dead || other.IsDead() || other.IsPlayer() ||
                    !BaseAI.IsEnemy(source, other)) continue;
                // The flare is an ElementalMagic hit credited to the attacker, so when that is the
                // local mage it passes through the Damage prefix above and gets its bonuses too.
                HitData hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_fire = fire },
                    m_skill = Skills.SkillType.ElementalMagic,
                    m_point = other.GetCenterPoint(),
                    m_dir = (other.transform.position - at).normalized,
                    m_pushForce = 10f, m_hitType = HitData.HitType.PlayerHit,
                };
                hit.SetAttacker(source);
                other.Damage(hit);
            }
            if (_blast == null)
                _blast = ArmedBolt.HitEffectsOf("StaffFireball");
            // The visual plays once at the corpse, even when no one was in range.
            AbilityFx.PlayList(_blast, at, Quaternion.identity);
        }

        /// <summary>
        /// Key, English and Russian triples registered by Register through Shared.AddTexts; the
        /// keys are the $ tokens used by status effects, abilities and servant names.
        /// </summary>
        private static readonly (string key, string en, string ru)[] Texts =
        {
            ("quaveto_tal_winterheart", "Heart of Winter", "Сердце зимы"),

            ("quaveto_ab_firebreath", "Fire Breath", "Огненное дыхание"),
            ("quaveto_ab_firebreath_desc", "You stand and breathe a stream of flames from your hands towards the crosshair " +
                "for a few seconds: every enemy in it burns, and wood and grass catch fire. A dodge breaks it.",
                "Вы стоите на месте и несколько секунд выдыхаете из рук струю огня по прицелу: все враги в ней " +
                "горят, дерево и трава загораются. Уворот прерывает."),

            ("quaveto_ab_iceshards", "Ice Shards", "Ледяные осколки"),
            ("quaveto_ab_iceshards_desc", "You stand and throw ice balls one after another towards the crosshair: " +
                "each bursts with frost on the target and around it and slows.",
                "Вы стоите на месте и бросаете по прицелу ледяные шары один за другим: каждый взрывается холодом " +
                "по цели и вокруг неё и замедляет."),

            ("quaveto_ab_frostbreath", "Frost Breath", "Морозное дыхание"),
            ("quaveto_ab_frostbreath_desc", "Ultimate: you stand and for a few seconds send a beam of frost from your " +
                "staff towards the crosshair; every enemy before you is hurt, frostbitten and slowed. A dodge breaks it.",
                "Ульта: вы стоите на месте и несколько секунд бьёте из посоха морозным лучом по прицелу; все " +
                "враги перед вами ранены, обморожены и замедлены. Уворот прерывает."),

            ("quaveto_ab_teleport", "Blink", "Телепорт"),
            ("quaveto_ab_teleport_desc", "A blink forward along the ground; walls stop it. " +
                "For a moment after it nothing hurts you.",
                "Рывок вперёд по земле; стены его останавливают. На миг после него вас ничто не ранит."),

            ("quaveto_ab_raiseservants", "Raise Servants", "Призыв прислужников"),
            ("quaveto_ab_raiseservants_desc", "You raise two skeletons that serve you for good: a swordsman in icy " +
                "colours and an archer in venom green. They keep at your side; cast again, it raises the one that fell.",
                "Вы поднимаете двух скелетов, которые служат вам постоянно: мечника в ледяных оттенках и лучника " +
                "в ядовитых. Они держатся рядом; повторный каст поднимает павшего."),

            ("quaveto_ab_hellegion", "Hel's Legion", "Легион Хель"),
            ("quaveto_ab_hellegion_desc", "Ultimate: you open a gate next to you that lets out allied skeletons for a " +
                "while; they attack every enemy around you, and the ones left behind vanish.",
                "Ульта: вы открываете рядом врата, которые какое-то время выпускают союзных скелетов; они нападают " +
                "на всех врагов вокруг вас, а отставшие исчезают."),

            ("enemy_quaveto_servant_sword", "Icebound Swordsman", "Ледяной мечник"),
            ("enemy_quaveto_servant_archer", "Venom Archer", "Ядовитый лучник"),
        };

        // ---------------------------------------------------------------
        // Patches
        // ---------------------------------------------------------------

        /// <summary>Eitr Flow: less eitr per attack with a staff of elemental magic.</summary>
        [HarmonyPatch(typeof(Attack), "GetAttackEitr",
            new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        private static class EitrPatch
        {
            // Runs after the game computes an attack's eitr cost and scales that result.
            private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                // Only acts on a positive cost for the local player with the mage tree active.
                if (__result <= 0 || !MageTree || character == null || character != Player.m_localPlayer) return;
                int flow = ClassTalents.RankOf("EitrFlow");
                // Only staves of the ElementalMagic skill get the cut, never below 10%: 2 ranks at
                // 10% leave 0.8 of the cost.
                if (flow > 0 && weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.ElementalMagic)
                    __result *= Mathf.Max(0.1f, 1f - Per(_eitrFlow, 10f) * flow / 100f);
            }
        }

        /// <summary>Seidr Wisdom, Hel's Mark, Forge Heat, Thermal Shock, Afterglow: the mage's own hit on the enemy.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class MarkPatch
        {
            /// <summary>
            /// Runs where the hit is dealt, before it is sent on; the flags set here travel inside
            /// the HitData to the RPC_Damage prefix.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only the mage's elemental or blood magic against a non-player target counts.
                if (hit == null || !IsMagic(hit.m_skill) || !MageTree || __instance == null || __instance.IsPlayer()) return;
                Player me = Player.m_localPlayer;
                // Only hits the local player dealt are boosted.
                if (me == null || hit.GetAttacker() != me) return;
                // Seidr Wisdom and Hel's Mark add together into one factor for every damage type:
                // rank 3 wisdom (6%) on a marked target (10%) gives 1.16.
                float power = 1f + Per(_wisdomDamage, 2f) * ClassTalents.RankOf("SeidrWisdom") / 100f;
                if (ClassTalents.RankOf("HelMark") > 0 && BloodServants.HelMarked(__instance))
                    power += Per(_helMark, 10f) / 100f;
                // The factor is applied only when a bonus exists, leaving unbonused hits
                // untouched.
                if (power > 1f) hit.m_damage.Modify(power);
                // The rest applies to elemental magic only; blood magic stops here.
                if (hit.m_skill != Skills.SkillType.ElementalMagic) return;
                int heat = ClassTalents.RankOf("ForgeHeat");
                // Forge Heat multiplies fire after the shared factor: 100 fire ×1.16 = 116, then
                // rank 3 (15%) gives 133.4.
                if (heat > 0)
                    hit.m_damage.m_fire *= 1f + Per(_forgeHeat, 5f) * heat / 100f;
                // The flag is set whatever the target's state; the chilled or burning check
                // happens on the receiving side.
                if (ClassTalents.RankOf("ThermalShock") > 0)
                    hit.m_toolTier |= ShockMark;
                // Afterglow is flagged only when the hit still carries fire after the changes
                // above.
                if (ClassTalents.RankOf("Afterglow") > 0 && hit.m_damage.m_fire > 0)
                    hit.m_toolTier |= AfterglowMark;
            }
        }

        /// <summary>Thermal Shock on fire meeting frost; Afterglow remembers the hit.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakePatch
        {
            /// <summary>
            /// Runs first so the flag bits are read and stripped before any other prefix sees
            /// m_toolTier.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Hits without either flag pass through untouched.
                if (hit == null || __instance == null || (hit.m_toolTier & (ShockMark | AfterglowMark)) == 0) return;
                // Flags count only on non-player targets hit by a player, the same kind of hit
                // that could have set them.
                if (__instance.IsPlayer() || !(hit.GetAttacker() is Player)) return;
                bool shock = (hit.m_toolTier & ShockMark) != 0;
                bool afterglow = (hit.m_toolTier & AfterglowMark) != 0;
                // Both bits are cleared so the hit goes on with its tool tier as it was before the
                // flags.
                hit.m_toolTier = (short)(hit.m_toolTier & ~(ShockMark | AfterglowMark));
                SEMan se = __instance.GetSEMan();
                if (shock && se != null)
                {
                    // One factor for both directions of Thermal Shock: the default 25 gives ×1.25.
                    float more = 1f + Per(_shock, 25f) / 100f;
                    // Fire on a slowed or frozen target, frost on a burning one.
                    if (hit.m_damage.m_fire > 0 && CrossbowTalents.IsChilled(__instance))
                        hit.m_damage.m_fire *= more;
                    if (hit.m_damage.m_frost > 0 && se.HaveStatusEffect(SEMan.s_statusEffectBurning))
                    {
                        // Frost on a burning target is boosted and the burning is removed, so each
                        // frost hit can use the bonus only while the burn lasts.
                        hit.m_damage.m_frost *= more;
                        se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                    }
                }
                // Records the hit for DeathPatch; the amount is measured after the Thermal Shock
                // boost.
                if (afterglow)
                {
                    // The flare waits for the death itself: the enemy may survive the hit.
                    Glows.Remove(__instance);
                    // Any earlier record is removed first because ConditionalWeakTable.Add throws
                    // on a key that is already present; the newest hit wins.
                    Glows.Add(__instance, new Glow
                    {
                        Attacker = hit.m_attacker,
                        Damage = Abilities.CombatDamage(hit.m_damage),
                        At = Time.time,
                    });
                }
            }
        }

        /// <summary>Afterglow: the enemy flares up after the killing hit.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            /// <summary>
            /// Runs before the game handles the death, while the character and its position still
            /// exist.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance == null || !Glows.TryGetValue(__instance, out var glow)) return;
                // A record older than 1.5 s or a flare still on cooldown ends here; the record
                // stays until a later hit replaces it.
                if (Time.time - glow.At > 1.5f || Time.time < _afterglowReady) return;
                // The record is taken out before the flare so one death can use it just once.
                Glows.Remove(__instance);
                // A failing flare is logged as a warning and never stops the death from being
                // handled.
                try { Flare(__instance, glow); }
                catch (Exception e) { Shared.Log.LogWarning("QUAVETO: Afterglow failed: " + e.Message); }
            }
        }
    }
}
