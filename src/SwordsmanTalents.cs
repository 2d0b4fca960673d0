/*
 * Builds the Swordsman talent tree, binds its settings and patches game methods with Harmony so
 * the tree's bonuses reach combat for the local player. Build creates the nodes, and their
 * description lambdas read the settings each time they are called; before Bind runs, every entry
 * is null and readers use the defaults given beside them. Register creates the Bloodlust and
 * bleeding status effects once. Every hook first checks that the local player is involved and that
 * the Swordsman tree is active. Hit effects travel as bit marks in hit.m_toolTier: the
 * Character.Damage prefix sets them on the attacker's side, and the RPC_Damage prefix reads and
 * strips them. Static fields carry state from prefixes to postfixes, both for parries and for
 * bleeding.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using SkillType = Skills.SkillType;

namespace QUAVETO
{
    // The Swordsman's talent tree (Fury / Steel), its configuration and the Harmony hooks
    // that apply its effects in combat.
    internal static class SwordsmanTalents
    {
        /// <summary>
        /// Melee skills of the class; bows are left out here and are added only by IsClassWeapon.
        /// </summary>
        private static readonly SkillType[] Melee =
        {
            SkillType.Axes, SkillType.Swords, SkillType.Clubs, SkillType.Knives
        };

        /// <summary>
        /// Config section name shared by every entry bound in Bind.
        /// </summary>
        private const string Section = "Talents.Swordsman";

        /// <summary>
        /// These entries stay null until Bind runs; every reader goes through Per or a clamped
        /// property that falls back to the default, so descriptions and hooks still work before
        /// binding.
        /// </summary>
        private static ConfigEntry<float> _berserkRegen, _sharpEdge, _bloodthirst;
        private static ConfigEntry<float> _woundsChance, _woundsShare, _woundsSeconds;
        /// <summary>
        /// The charge count is an int entry, so it is bound outside the float helper and read
        /// through BloodlustStacks.
        /// </summary>
        private static ConfigEntry<float> _bloodlust; private static ConfigEntry<int> _bloodlustStacks; private static ConfigEntry<float> _bloodlustSeconds;
        private static ConfigEntry<float> _execution, _executionHealth;
        private static ConfigEntry<float> _tempering;
        private static ConfigEntry<float> _gripBlock, _gripParry;
        private static ConfigEntry<float> _duelist, _duelistSeconds;
        private static ConfigEntry<float> _unbending, _unbendingHealth;
        private static ConfigEntry<float> _weakSpot;
        private static ConfigEntry<float> _veteran, _weaponMaster, _hardening;

        /// <summary>
        /// Created once in Register; while it is null, AttackSpeed and OnKill skip Bloodlust
        /// entirely.
        /// </summary>
        private static TalentStackEffect _bloodlustEffect;
        /// <summary>
        /// The bleeding status effect, registered with Jotunn in Register; the RPC_Damage postfix
        /// opens no bleeding while it is null.
        /// </summary>
        private static BleedEffect _bleed;
        /// <summary>
        /// Localization rows as (key, English, Russian), handed to Shared.AddTexts in Register.
        /// </summary>
        private static readonly (string Key, string En, string Ru)[] Texts =
        {
            ("quaveto_tal_bloodlust", "Bloodlust", "Кровавый азарт"),
            ("se_quaveto_bleed", "Bleeding", "Кровотечение"),
            ("se_quaveto_disarmed", "Disarmed", "Разоружён"),
            ("se_quaveto_onslaught", "Shaken", "Сбит с ног"),
            ("quaveto_ab_onslaught", "Onslaught", "Натиск"),
            ("quaveto_ab_onslaught_desc", "A dash of up to 8 m where you look; the first enemy takes 120% of a blow and is slowed by 40% for 3 s (bosses and chieftains take the damage only).", "Рывок до 8 м туда, куда вы смотрите; первый враг получает 120% удара и на 3 с замедляется на 40% (боссы и вожаки получают только урон)."),
            ("quaveto_ab_disarmingstrike", "Disarming Strike", "Разоружающий удар"),
            ("quaveto_ab_disarmingstrike_desc", "A heavy blow, 130% of a hit; for 6 s the target deals 30% less damage (chieftains too; bosses take the damage only).", "Тяжёлый удар, 130% удара; 6 с цель наносит на 30% меньше урона (вожаки тоже; боссы получают только урон)."),
            ("quaveto_ab_stunningarrow", "Stunning Arrow", "Оглушающая стрела"),
            ("quaveto_ab_stunningarrow_desc", "Takes a bow from the bag; the next fully drawn arrow deals 150% damage and staggers (bosses and chieftains take the damage only). Then the melee weapon is back in hand.", "Берёт лук из сумки; следующая стрела с полным натяжением наносит 150% урона и оглушает (боссы и вожаки получают только урон). Затем в руках снова оружие ближнего боя."),
            ("quaveto_ab_berserkerrage", "Berserker Rage", "Ярость берсерка"),
            ("quaveto_ab_berserkerrage_desc", "Ultimate: 12 s, +25% melee damage, melee attacks 15% faster, every melee blow heals 5% of its damage.", "Ульта: 12 с +25% урона ближнего боя, атаки ближнего боя на 15% быстрее, каждый удар ближнего боя лечит на 5% своего урона."),
            ("quaveto_ab_bladedance", "Blade Dance", "Танец клинков"),
            ("quaveto_ab_bladedance_desc", "Ultimate: 10 s, every block is a parry and every parry strikes the attacker back for 100% of a blow; 15% faster movement.", "Ульта: 10 с каждый блок — парирование, и каждое парирование бьёт атакующего на 100% удара; скорость передвижения +15%."),
        };

        /// <summary>
        /// The language is checked on every call, so a description lambda shows the current
        /// language each time it is invoked.
        /// </summary>
        private static string L(string en, string ru) { return Shared.IsRussian() ? ru : en; }
        private static string N(float value) { return Levels.Num(value); }

        /// <summary>
        /// Left branch L0 to L7 is Fury, right branch R0 to R7 is Steel, and C0 to C5 sit in the
        /// centre. Each Describe lambda gets the rank r and reads the settings when it runs, so
        /// changed values show without rebuilding the tree.
        /// </summary>
        internal static TalentTree Build(AbilityClass c, Ability thrust, Ability whirl, Ability riposte,
            Onslaught onslaught, DisarmingStrike disarming, StunningArrow stunning, BerserkerRage rage, BladeDance dance)
        {
            TalentTree t = new TalentTree { Class = c, LeftEn = "Fury", LeftRu = "Ярость", RightEn = "Steel", RightRu = "Сталь", LeftColor = new Color32(232, 112, 92, 255), RightColor = new Color32(176, 196, 222, 255) };
            t.Configure = Configure;
            // Veteran's extra adrenaline is the per-rank value times the rank; with the default of
            // 1 and rank 2, that gives 2 a second.
            t.ExtraAdrenaline = () => Per(_veteran, 1f) * ClassTalents.RankOf("Veteran");
            // A kill adds a Bloodlust charge through OnKill.
            t.OnKill = OnKill;

            t.Nodes.Add(Act("L0", "TripleThrust", thrust, TalentKind.Ability, r => Abilities.Localize(thrust.Summary)));
            // The per-rank percent times the rank; with the default of 5 and rank 3, the text
            // reads +15%.
            t.Nodes.Add(Rune("L1", "SharpEdge", '\u16CF', 3, "Sharp Edge", "Острое лезвие", r => L("+" + N(Per(_sharpEdge, 5f) * r) + "% damage of Triple Thrust and Blade Whirl.", "+" + N(Per(_sharpEdge, 5f) * r) + "% урона Тройного укола и Вихря клинка.")));
            t.Nodes.Add(Rune("L2", "Bloodthirst", '\u16A6', 2, "Bloodthirst", "Жажда боя", r => L("Melee attacks cost " + N(Per(_bloodthirst, 10f) * r) + "% less stamina.", "Атаки ближнего боя стоят на " + N(Per(_bloodthirst, 10f) * r) + "% меньше выносливости.")));
            t.Nodes.Add(Act("L3", "BladeWhirl", whirl, TalentKind.Ability, r => Abilities.Localize(whirl.Summary)));
            // Deep Wounds has one rank, so r is unused. WoundsShare is a fraction and is shown
            // times 100, so 0.30 reads as 30%.
            t.Nodes.Add(Rune("L4", "DeepWounds", '\u16BA', 1, "Deep Wounds", "Глубокие раны", r => L("A melee blow has a " + N(WoundsChance) + "% chance to make the target bleed: " + N(WoundsShare * 100f) + "% of the blow as slash over " + N(WoundsSeconds) + " s (its slash resistance counts).", "Удар ближнего боя с шансом " + N(WoundsChance) + "% вызывает кровотечение: " + N(WoundsShare * 100f) + "% удара режущим уроном за " + N(WoundsSeconds) + " с (сопротивление режущему учитывается).")));
            // Only the speed per charge scales with rank; the charge cap and the duration do not.
            t.Nodes.Add(Rune("L5", "Bloodlust", '\u16A2', 2, "Bloodlust", "Кровавый азарт", r => L("Every kill gives a charge: melee attacks " + N(Per(_bloodlust, 3f) * r) + "% faster per charge, up to " + BloodlustStacks + " charges; they last " + N(Per(_bloodlustSeconds, 15f)) + " s, a kill renews the time.", "Каждое убийство даёт заряд: атаки ближнего боя на " + N(Per(_bloodlust, 3f) * r) + "% быстрее за заряд, до " + BloodlustStacks + " зарядов; держатся " + N(Per(_bloodlustSeconds, 15f)) + " с, убийство обновляет время.")));
            t.Nodes.Add(Rune("L6", "Execution", '\u16C7', 1, "Execution", "Добивание", r => L("+" + N(Per(_execution, 15f)) + "% damage to targets below " + N(ExecutionHealth) + "% health.", "+" + N(Per(_execution, 15f)) + "% урона по целям, у которых меньше " + N(ExecutionHealth) + "% здоровья.")));
            t.Nodes.Add(Act("L7", "BerserkerRage", rage, TalentKind.Ult, r => rage.Text()));

            // The riposte argument must be a BuffAbility, because the description casts it to read
            // Duration and the cast throws for any other type.
            t.Nodes.Add(Act("R0", "Riposte", riposte, TalentKind.Ability, r => L("For " + N(((BuffAbility)riposte).Duration) + " s every block is a parry: it staggers the attacker and blocks harder with the amulet's level.", N(((BuffAbility)riposte).Duration) + " с каждый блок — парирование: оглушает атакующего и держит удар сильнее с уровнем амулета.")));
            t.Nodes.Add(Rune("R1", "Tempering", '\u16C1', 3, "Tempering", "Закалка", r => L("+" + N(Per(_tempering, 3f) * r) + "% armor of the worn helmet, chest, legs and cape.", "+" + N(Per(_tempering, 3f) * r) + "% брони надетых шлема, нагрудника, поножей и плаща.")));
            t.Nodes.Add(Rune("R2", "SteelGrip", '\u16C3', 2, "Steel Grip", "Стальной хват", r => L("+" + N(Per(_gripBlock, 15f) * r) + "% block power and +" + N(Per(_gripParry, 10f) * r) + "% parry bonus.", "+" + N(Per(_gripBlock, 15f) * r) + "% силы блока и +" + N(Per(_gripParry, 10f) * r) + "% бонуса парирования.")));
            t.Nodes.Add(Act("R3", "DisarmingStrike", disarming, TalentKind.Ability, r => disarming.Text()));
            t.Nodes.Add(Rune("R4", "DuelistTraining", '\u16CA', 2, "Duelist's Training", "Выучка дуэлянта", r => L("After a parry the next blow within " + N(Per(_duelistSeconds, 3f)) + " s deals +" + N(Per(_duelist, 15f) * r) + "% damage.", "После парирования следующий удар в течение " + N(Per(_duelistSeconds, 3f)) + " с наносит +" + N(Per(_duelist, 15f) * r) + "% урона.")));
            t.Nodes.Add(Rune("R5", "Unbending", '\u16D7', 2, "Unbending", "Несгибаемость", r => L("Below " + N(UnbendingHealth) + "% health, +" + N(Per(_unbending, 10f) * r) + "% armor of the worn gear.", "Пока здоровья меньше " + N(UnbendingHealth) + "%, +" + N(Per(_unbending, 10f) * r) + "% брони надетых вещей.")));
            t.Nodes.Add(Rune("R6", "WeakSpot", '\u16B7', 1, "Weak Spot", "Слабое место", r => L("+" + N(Per(_weakSpot, 10f)) + "% damage to disarmed and staggered enemies.", "+" + N(Per(_weakSpot, 10f)) + "% урона по разоружённым и оглушённым врагам.")));
            t.Nodes.Add(Act("R7", "BladeDance", dance, TalentKind.Ult, r => dance.Text()));

            // The class passive C0 heads the centre chain that Veteran and Weapon Master follow.
            TalentNode berserk = Rune("C0", "Berserk", '\u16D2', 3, "Berserk", "Берсерк", r => L("Class passive: +" + N(Per(_berserkRegen, 8f) * r) + "% health and stamina regeneration.", "Пассивка класса: +" + N(Per(_berserkRegen, 8f) * r) + "% к восстановлению здоровья и выносливости."));
            berserk.ClassPassive = true;
            t.Nodes.Add(berserk);
            TalentNode veteran = Rune("C1", "Veteran", '\u16D6', 2, "Veteran", "Ветеранство", r => L("+" + N(Per(_veteran, 1f) * r) + " adrenaline a second on top of the amulet's.", "+" + N(Per(_veteran, 1f) * r) + " ед. адреналина в секунду сверх амулета."));
            // After names the node that precedes this one: Veteran follows C0, and Weapon Master
            // follows C1.
            veteran.After = "C0";
            t.Nodes.Add(veteran);
            TalentNode master = Rune("C2", "WeaponMaster", '\u16DF', 3, "Weapon Master", "Мастер оружия", r => L("+" + N(Per(_weaponMaster, 3f) * r) + " to the Swords, Axes, Clubs and Knives skills.", "+" + N(Per(_weaponMaster, 3f) * r) + " к навыкам «Мечи», «Топоры», «Дубины» и «Ножи»."));
            master.After = "C1";
            t.Nodes.Add(master);
            t.Nodes.Add(Act("C3", "Onslaught", onslaught, TalentKind.Ability, r => onslaught.Text()));
            t.Nodes.Add(Rune("C4", "BattleHardening", '\u16A8', 2, "Battle Hardening", "Боевая закалка", r => L("+" + N(Per(_hardening, 5f) * r) + "% damage of swords, axes, clubs, knives and bows.", "+" + N(Per(_hardening, 5f) * r) + "% урона мечей, топоров, дубин, ножей и луков.")));
            t.Nodes.Add(Act("C5", "StunningArrow", stunning, TalentKind.Ability, r => stunning.Text()));
            return t;
        }

        /// <summary>
        /// Ability nodes always have one rank and take their ability object; no rune glyph or own
        /// name is set here.
        /// </summary>
        private static TalentNode Act(string id, string key, Ability ability, TalentKind kind, Func<int, string> describe)
        {
            return new TalentNode { Id = id, Key = key, Ability = ability, Kind = kind, Max = 1, Describe = describe };
        }

        /// <summary>
        /// Rune nodes carry a glyph, a rank cap and their own English and Russian names.
        /// </summary>
        private static TalentNode Rune(string id, string key, char rune, int max, string en, string ru, Func<int, string> describe)
        {
            return new TalentNode { Id = id, Key = key, Kind = TalentKind.Rune, Rune = rune, Max = max,
                NameEn = en, NameRu = ru, Describe = describe };
        }

        /// <summary>
        /// Returns the entry's value, or the fallback when the entry is unbound. Negative values
        /// are clamped to 0, so a negative setting switches a bonus off instead of inverting it;
        /// for example, -5 gives 0.
        /// </summary>
        private static float Per(ConfigEntry<float> entry, float fallback)
        {
            return Mathf.Max(0f, entry == null ? fallback : entry.Value);
        }

        /// <summary>
        /// Binds every Swordsman setting in display order; order counts up with each entry, so the
        /// listing follows the order of the calls below.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            int order = 1;
            // Binds a float with the range 0 to max and a bilingual description; order++ gives
            // each entry the next position.
            ConfigEntry<float> F(string key, float value, string en, string ru, float max)
            {
                return ConfigCategories.BindConfig(config, Section, key, value,
                    "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<float>(0f, max));
            }
            _berserkRegen = F("BerserkRegenPerRank", 8f, "Berserk: percent faster health and stamina regeneration per rank ([Abilities.Swordsman] PassiveRegenPercent and PassiveDamageTakenPercent do not count with the tree).", "Берсерк: на сколько процентов быстрее восстанавливаются здоровье и выносливость за ранг ([Abilities.Swordsman] PassiveRegenPercent и PassiveDamageTakenPercent с древом не действуют).", 100f);
            _sharpEdge = F("SharpEdgePercent", 5f, "Sharp Edge: percent more damage of Triple Thrust and Blade Whirl per rank.", "Острое лезвие: на сколько процентов больше урон Тройного укола и Вихря клинка за ранг.", 100f);
            _bloodthirst = F("BloodthirstStaminaPercent", 10f, "Bloodthirst: percent less stamina a melee attack costs per rank.", "Жажда боя: на сколько процентов меньше выносливости стоит атака ближнего боя за ранг.", 50f);
            _woundsChance = F("DeepWoundsChance", 15f, "Deep Wounds: percent chance that a melee blow makes the target bleed.", "Глубокие раны: шанс в процентах, что удар ближнего боя вызовет кровотечение.", 100f);
            _woundsShare = F("DeepWoundsDamage", 0.30f, "Deep Wounds: the bleeding's whole damage as a share of the blow (before armor), dealt as slash in equal ticks once a second; a new bleeding restarts the time and keeps the stronger tick.", "Глубокие раны: весь урон кровотечения в долях удара (до брони), режущим уроном равными долями раз в секунду; новое кровотечение начинает время заново и оставляет более сильную долю.", 5f);
            _woundsSeconds = F("DeepWoundsSeconds", 5f, "Deep Wounds: seconds the bleeding lasts.", "Глубокие раны: сколько секунд длится кровотечение.", 30f);
            _bloodlust = F("BloodlustSpeedPercent", 3f, "Bloodlust: percent faster melee attacks per charge and rank.", "Кровавый азарт: на сколько процентов быстрее атаки ближнего боя за заряд и ранг.", 50f);
            // Uses order++ as well, so the int entry keeps its place between the float entries.
            _bloodlustStacks = ConfigCategories.BindConfig(config, Section, "BloodlustCharges", 3,
                "EN: Bloodlust: most charges. RU: Кровавый азарт: наибольшее число зарядов.", true, order++,
                new AcceptableValueRange<int>(1, 10));
            _bloodlustSeconds = F("BloodlustSeconds", 15f, "Bloodlust: seconds the charges last after the last kill.", "Кровавый азарт: сколько секунд держатся заряды после последнего убийства.", 120f);
            _execution = F("ExecutionPercent", 15f, "Execution: percent more damage to a target below ExecutionHealthPercent health.", "Добивание: на сколько процентов больше урон по цели, у которой меньше ExecutionHealthPercent здоровья.", 200f);
            _executionHealth = F("ExecutionHealthPercent", 30f, "Execution: the target's health in percent below which it works.", "Добивание: ниже скольких процентов здоровья цели оно действует.", 100f);
            _tempering = F("TemperingArmorPercent", 3f, "Tempering: percent more armor of the worn helmet, chest, legs and cape per rank.", "Закалка: на сколько процентов больше броня надетых шлема, нагрудника, поножей и плаща за ранг.", 100f);
            _gripBlock = F("SteelGripBlockPercent", 15f, "Steel Grip: percent more block power per rank.", "Стальной хват: на сколько процентов больше сила блока за ранг.", 200f);
            _gripParry = F("SteelGripParryPercent", 10f, "Steel Grip: percent more parry bonus per rank.", "Стальной хват: на сколько процентов больше бонус парирования за ранг.", 200f);
            _duelist = F("DuelistPercent", 15f, "Duelist's Training: percent more damage of the next blow after a parry, per rank.", "Выучка дуэлянта: на сколько процентов больше урон следующего удара после парирования за ранг.", 200f);
            _duelistSeconds = F("DuelistSeconds", 3f, "Duelist's Training: seconds after the parry the bonus waits for a blow.", "Выучка дуэлянта: сколько секунд после парирования прибавка ждёт удара.", 30f);
            _unbending = F("UnbendingArmorPercent", 10f, "Unbending: percent more armor of the worn gear per rank while health is below UnbendingHealthPercent.", "Несгибаемость: на сколько процентов больше броня надетых вещей за ранг, пока здоровья меньше UnbendingHealthPercent.", 200f);
            _unbendingHealth = F("UnbendingHealthPercent", 30f, "Unbending: health in percent below which it works.", "Несгибаемость: ниже скольких процентов здоровья она действует.", 100f);
            _weakSpot = F("WeakSpotPercent", 10f, "Weak Spot: percent more damage to disarmed and staggered enemies.", "Слабое место: на сколько процентов больше урон по разоружённым и оглушённым врагам.", 200f);
            _veteran = F("VeteranAdrenaline", 1f, "Veteran: adrenaline a second per rank, on top of [Talents] AdrenalinePerSecond.", "Ветеранство: адреналина в секунду за ранг сверх [Talents] AdrenalinePerSecond.", 20f);
            _weaponMaster = F("WeaponMasterSkill", 3f, "Weapon Master: Swords, Axes, Clubs and Knives skill per rank.", "Мастер оружия: навыков «Мечи», «Топоры», «Дубины» и «Ножи» за ранг.", 20f);
            _hardening = F("BattleHardeningPercent", 5f, "Battle Hardening: percent more damage of swords, axes, clubs, knives and bows per rank.", "Боевая закалка: на сколько процентов больше урон мечей, топоров, дубин, ножей и луков за ранг.", 100f);

            // Only Weapon Master, Battle Hardening, Tempering and Berserk clear the ClassTalents
            // cache when changed; the other settings are read fresh on each use in this class.
            EventHandler changed = (_, __) => ClassTalents.ForgetCache();
            _weaponMaster.SettingChanged += changed;
            _hardening.SettingChanged += changed;
            _tempering.SettingChanged += changed;
            _berserkRegen.SettingChanged += changed;
        }

        /// <summary>
        /// These properties repeat the config ranges over the defaults. WoundsSeconds has a floor
        /// of 1, so a setting of 0 still bleeds for 1 s.
        /// </summary>
        private static int BloodlustStacks { get { return Mathf.Clamp(_bloodlustStacks == null ? 3 : _bloodlustStacks.Value, 1, 10); } }
        private static float WoundsChance { get { return Mathf.Clamp(_woundsChance == null ? 15f : _woundsChance.Value, 0f, 100f); } }
        private static float WoundsShare { get { return Mathf.Clamp(_woundsShare == null ? 0.30f : _woundsShare.Value, 0f, 5f); } }
        private static float WoundsSeconds { get { return Mathf.Clamp(_woundsSeconds == null ? 5f : _woundsSeconds.Value, 1f, 30f); } }
        private static float ExecutionHealth { get { return Mathf.Clamp(_executionHealth == null ? 30f : _executionHealth.Value, 0f, 100f); } }
        private static float UnbendingHealth { get { return Mathf.Clamp(_unbendingHealth == null ? 30f : _unbendingHealth.Value, 0f, 100f); } }
        /// <summary>
        /// True only while the active tree belongs to the class with Id "Swordsman"; the hooks
        /// check it so another class's tree gets none of these bonuses.
        /// </summary>
        private static bool SwordsmanTree { get { return ClassTalents.Active != null && ClassTalents.Active.Class != null && ClassTalents.Active.Class.Id == "Swordsman"; } }

        // ---- the class's melee weapons -------------------------------------------------------

        internal static bool IsMelee(SkillType skill)
        {
            return Array.IndexOf(Melee, skill) >= 0;
        }

        private static bool IsClassWeapon(SkillType skill)
        {
            // Bows count as class weapons for Battle Hardening and the hit marks, but not for the
            // melee-only effects.
            return IsMelee(skill) || skill == SkillType.Bows;
        }

        internal static bool HoldsMelee(Player player)
        {
            // A null player or an empty hand counts as not holding melee.
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            return weapon != null && weapon.m_shared != null && IsMelee(weapon.m_shared.m_skillType);
        }

        // The basic attack (L0) needs a melee weapon in hand with the tree on; without the
        // tree it keeps its own rule.
        internal static bool MeleeReady(Player player, AbilityClass c, bool classWeapon)
        {
            // With the tree off, the caller's own weapon rule decides.
            if (c == null || !ClassTalents.IsOn(c))
            {
                return classWeapon;
            }
            return HoldsMelee(player);
        }

        /// <summary>
        /// Returns null when the tree is off, which means there is no message; otherwise it returns
        /// a formatted notice that the ability needs melee gear.
        /// </summary>
        internal static string MeleeMissing(Ability ability, AbilityClass c)
        {
            if (c == null || !ClassTalents.IsOn(c))
            {
                return null;
            }
            return Abilities.Format("$msg_quaveto_ab_weapon", Abilities.Localize(ability.Name),
                Abilities.Localize("$quaveto_ab_gear_melee"));
        }

        internal static float SharpEdge
        {
            // A damage multiplier; with the default of 5 and rank 2 it gives 1 + 10/100 = 1.10.
            get { return 1f + Per(_sharpEdge, 5f) * ClassTalents.RankOf("SharpEdge") / 100f; }
        }

        internal static float BerserkRegen
        {
            // A percent, not a multiplier; it is 0 outside the Swordsman tree. With rank 3 and the
            // default of 8 it gives 24.
            get { return SwordsmanTree ? Per(_berserkRegen, 8f) * ClassTalents.RankOf("Berserk") : 0f; }
        }

        // Bloodlust and the rage's quickness shorten the attack time.
        internal static float AttackSpeed(Player player, ItemDrop.ItemData weapon)
        {
            // A return of 1 means the attack time is unchanged.
            if (!SwordsmanTree || weapon == null || weapon.m_shared == null || !IsMelee(weapon.m_shared.m_skillType))
            {
                return 1f;
            }
            float percent = 0f;
            int bloodlust = ClassTalents.RankOf("Bloodlust");
            // Bloodlust adds percent per charge times rank times the current charges; for example,
            // 3 × 2 × 3 charges = 18%.
            if (bloodlust > 0 && _bloodlustEffect != null
                && player.GetSEMan()?.GetStatusEffect(_bloodlustEffect.NameHash()) is TalentStackEffect stack)
            {
                percent += Per(_bloodlust, 3f) * bloodlust * stack.m_stacks;
            }
            if (BerserkerRage.IsRaging(player))
            {
                percent += BerserkerRage.SpeedPercent;
            }
            // The percentages add before conversion: 18% from Bloodlust plus a rage bonus of 15
            // gives 1.33.
            return 1f + percent / 100f;
        }

        // The status tip lists the tree's passive bonuses.
        private static void Configure(SE_Stats effect)
        {
            // Rows are added only for nonzero bonuses; with no ranks, the tooltip becomes an empty
            // string.
            List<string> rows = new List<string>();
            float skills = Per(_weaponMaster, 3f) * ClassTalents.RankOf("WeaponMaster");
            if (skills > 0f)
            {
                rows.Add(L("Swords, Axes, Clubs, Knives +" + N(skills), "Мечи, Топоры, Дубины, Ножи +" + N(skills)));
            }
            float hardening = Per(_hardening, 5f) * ClassTalents.RankOf("BattleHardening");
            if (hardening > 0f)
            {
                rows.Add(L("Damage of the class's weapons +" + N(hardening) + "%", "Урон оружия класса +" + N(hardening) + "%"));
            }
            float armor = Per(_tempering, 3f) * ClassTalents.RankOf("Tempering");
            if (armor > 0f)
            {
                rows.Add(L("Gear armor +" + N(armor) + "%", "Броня вещей +" + N(armor) + "%"));
            }
            float regen = Per(_berserkRegen, 8f) * ClassTalents.RankOf("Berserk");
            if (regen > 0f)
            {
                rows.Add(L("Health and stamina regeneration +" + N(regen) + "%", "Восстановление здоровья и выносливости +" + N(regen) + "%"));
            }
            effect.m_tooltip = string.Join("\n", rows.ToArray());
        }

        /// <summary>
        /// Runs its body once, guarded by _bloodlustEffect. Only the bleeding effect is added to
        /// ItemManager here; the Bloodlust effect is kept in this class and applied through
        /// ClassTalents.Stack.
        /// </summary>
        internal static void Register()
        {
            if (_bloodlustEffect != null)
            {
                return;
            }
            _bloodlustEffect = ScriptableObject.CreateInstance<TalentStackEffect>();
            _bloodlustEffect.name = "SE_QUAVETO_Bloodlust";
            _bloodlustEffect.m_name = "$quaveto_tal_bloodlust";
            _bloodlustEffect.m_icon = Abilities.LoadIcon("talent_bloodlust");

            _bleed = ScriptableObject.CreateInstance<BleedEffect>();
            _bleed.name = "SE_QUAVETO_Bleed";
            _bleed.m_name = "$se_quaveto_bleed";
            _bleed.m_icon = Abilities.LoadIcon("talent_bleed");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_bleed, false));
            Shared.AddTexts(Texts);
        }

        private static void OnKill(Player player)
        {
            if (ClassTalents.RankOf("Bloodlust") > 0 && _bloodlustEffect != null)
            {
                // Passes the duration and charge cap; ClassTalents.Stack receives both on every
                // kill, which is how a kill renews the time.
                ClassTalents.Stack(player, _bloodlustEffect, Per(_bloodlustSeconds, 15f), BloodlustStacks);
            }
        }

        /// <summary>
        /// Time.time deadline for Duelist's Training, set in Parried and reset to 0 by the first
        /// qualifying blow; 0 means no open window.
        /// </summary>
        private static float _duelistUntil;

        /// <summary>
        /// Carries the parry decision from BlockAttack's prefix to its postfix; both reset it, so
        /// no stale value reaches the next block.
        /// </summary>
        private static bool _parrying;

        // ---- the swordsman hooks --------------------------------------------------------------
        // Ordinary Harmony methods that only act while the player has the tree on.

        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class SkillPatch
        {
            /// <summary>
            /// ___m_character is SEMan's private field, injected by Harmony. For the local player's
            /// melee skills, Weapon Master adds its value times the rank; 3 × 3 gives +9 levels.
            /// </summary>
            private static void Postfix(Character ___m_character, SkillType skill, ref float level)
            {
                if (___m_character == Player.m_localPlayer && ___m_character != null && IsMelee(skill) && SwordsmanTree)
                {
                    level += Per(_weaponMaster, 3f) * ClassTalents.RankOf("WeaponMaster");
                }
            }
        }

        // The melee weapons' damage; the rage hands in its share through the same hook.
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        private static class AttackPatch
        {
            /// <summary>
            /// Battle Hardening covers bows as well, while the rage's damage share applies only to
            /// melee.
            /// </summary>
            private static void Postfix(Character ___m_character, SkillType skill, ref HitData hitData)
            {
                if (___m_character == null || ___m_character != Player.m_localPlayer || hitData == null
                    || !IsClassWeapon(skill) || !SwordsmanTree)
                {
                    return;
                }
                float percent = Per(_hardening, 5f) * ClassTalents.RankOf("BattleHardening");
                // ___m_character equals Player.m_localPlayer here, so the cast to Player succeeds.
                if (IsMelee(skill) && BerserkerRage.IsRaging((Player)___m_character))
                {
                    percent += BerserkerRage.DamagePercent;
                }
                if (percent > 0f)
                {
                    // The percentages add: Hardening at 5 × 2 = 10 plus a rage bonus of 25 gives
                    // Modify(1.35).
                    hitData.m_damage.Modify(1f + percent / 100f);
                }
            }
        }

        // Bloodthirst lowers the stamina cost of melee attacks.
        [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
        private static class StaminaPatch
        {
            private static void Postfix(Character ___m_character, float baseStaminaUse, ref float staminaUse)
            {
                if (___m_character == null || ___m_character != Player.m_localPlayer || !SwordsmanTree
                    || !HoldsMelee((Player)___m_character))
                {
                    return;
                }
                // Capped at 90%. The cut is taken from the base cost rather than from the already
                // modified cost; for example, a base of 20 at 20% subtracts 4, and the result
                // never drops below 0.
                float percent = Mathf.Min(90f, Per(_bloodthirst, 10f) * ClassTalents.RankOf("Bloodthirst"));
                if (percent > 0f)
                {
                    staminaUse = Mathf.Max(0f, staminaUse - baseStaminaUse * percent / 100f);
                }
            }
        }

        // Tempering and Unbending raise the worn gear's armor.
        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        private static class ArmorPatch
        {
            /// <summary>
            /// The helmet, chest, legs and cape bonus is computed from ShieldWall.GearArmor, not
            /// from __result, so other changes to body armor do not compound it.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != Player.m_localPlayer || !SwordsmanTree)
                {
                    return;
                }
                float percent = Per(_tempering, 3f) * ClassTalents.RankOf("Tempering");
                int unbend = ClassTalents.RankOf("Unbending");
                // GetHealthPercentage is a fraction, so it is scaled to percent before the
                // compare; at 0.25 health, 25 < 30 turns Unbending on.
                if (unbend > 0 && __instance.GetHealthPercentage() * 100f < UnbendingHealth)
                {
                    percent += Per(_unbending, 10f) * unbend;
                }
                if (percent > 0f)
                {
                    // The bonus is rounded to a whole number; for example, gear armor of 40 at 19%
                    // adds 7.6, which becomes 8.
                    __result += Mathf.Round(ShieldWall.GearArmor(__instance) * percent / 100f);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(float) })]
        private static class BlockPowerPatch
        {
            // Scales only items the local player has equipped, and skips results of 0 or less;
            // with rank 2 and the default of 15, block power is multiplied by 1.30.
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                Player player = Player.m_localPlayer;
                if (__result <= 0f || player == null || !SwordsmanTree || !player.IsItemEquiped(__instance))
                {
                    return;
                }
                __result *= 1f + Per(_gripBlock, 15f) * ClassTalents.RankOf("SteelGrip") / 100f;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyTimedBlockBonus")]
        private static class ParryBonusPatch
        {
            private static void Postfix(Character ___m_character, ref float timedBlockBonus)
            {
                if (___m_character != null && ___m_character == Player.m_localPlayer && SwordsmanTree)
                {
                    // The parry bonus is scaled by the Steel Grip rank; for example, rank 2 gives
                    // × 1.20.
                    timedBlockBonus *= 1f + Per(_gripParry, 10f) * ClassTalents.RankOf("SteelGrip") / 100f;
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class ParryPatch
        {
            /// <summary>
            /// Reads Humanoid's private block timer; if the field is not found, it is null and the
            /// prefix never marks a parry.
            /// </summary>
            private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
                Shared.FieldRef<Humanoid, float>("m_blockTimer");

            /// <summary>
            /// Low priority makes this prefix run after most other BlockAttack prefixes, so it
            /// reads the block timer as they leave it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Humanoid __instance)
            {
                _parrying = false;
                if (BlockTimer == null || !(__instance is Player player) || player != Player.m_localPlayer || !SwordsmanTree)
                {
                    return;
                }
                // The left-hand item blocks when there is one; otherwise the current weapon does.
                ItemDrop.ItemData shield = player.LeftItem ?? player.GetCurrentWeapon();
                float timer = BlockTimer(__instance);
                // A block counts as a parry only if the blocker has a timed-block bonus above 1
                // and the timer is in the range from 0 up to, but not including, 0.25.
                _parrying = shield?.m_shared != null && shield.m_shared.m_timedBlockBonus > 1f
                    && timer >= 0f && timer < 0.25f;
            }

            /// <summary>
            /// The flag is consumed whatever the outcome; only a block that succeeded (__result
            /// true) runs the parry effects.
            /// </summary>
            private static void Postfix(Humanoid __instance, Character attacker, bool __result)
            {
                if (!_parrying)
                {
                    return;
                }
                _parrying = false;
                if (!__result || !(__instance is Player player) || player != Player.m_localPlayer)
                {
                    return;
                }
                // A failure in a parry effect is logged as a warning, so the block itself still
                // completes.
                try
                {
                    Parried(player, attacker);
                }
                catch (Exception e)
                {
                    Shared.Log.LogWarning("QUAVETO: a swordsman parry effect failed: " + e.Message);
                }
            }
        }

        private static void Parried(Player player, Character attacker)
        {
            if (ClassTalents.RankOf("DuelistTraining") > 0)
            {
                // Each parry resets the window; with the default of 3, the next blow must land
                // within 3 s.
                _duelistUntil = Time.time + Per(_duelistSeconds, 3f);
            }
            // Blade Dance's counter-strike is made only against a living attacker that is not a
            // player.
            if (attacker != null && !attacker.IsDead() && !(attacker is Player))
            {
                BladeDance.Parried(player, attacker);
            }
        }

        // Deep Wounds: the bleeding is read from the blow in RPC_Damage's prefix and opened
        // in its postfix once the blow has landed.
        private static Character _bleedTarget;
        /// <summary>
        /// Set by the RPC_Damage prefix and read by its postfix for the same character;
        /// _bleedTarget is cleared once it is read.
        /// </summary>
        private static float _bleedTotal;
        private static ZDOID _bleedFrom;

        /// <summary>
        /// Runs on the attacker's side before the hit is sent, so it adjusts the hit and writes the
        /// marks the receiving side reads.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class HitPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null)
                {
                    return;
                }

                // Stunning Arrow's mark leaves the hit here; bosses and chieftains keep their feet.
                if ((hit.m_toolTier & StunArrowMark) != 0
                    && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer)
                {
                    // The stun-arrow bit is always removed here, so it never travels onward.
                    // Bosses and chieftains get a stagger multiplier of 1, so they take the damage
                    // without the extra stagger.
                    hit.m_toolTier = (short)(hit.m_toolTier & ~StunArrowMark);
                    if (Plugin.IsBoss(__instance) || Chieftains.Is(__instance))
                    {
                        hit.m_staggerMultiplier = 1f;
                    }
                }

                Player player = Player.m_localPlayer;
                // The rest applies only to the local player's class-weapon hits on targets that
                // are not players, with the Swordsman tree active.
                if (player == null || __instance.IsPlayer() || hit.GetAttacker() != player
                    || !IsClassWeapon(hit.m_skill) || !SwordsmanTree)
                {
                    return;
                }
                bool melee = IsMelee(hit.m_skill);
                // While SwordsmanStrikes.Striking is true, Duelist's Training and Deep Wounds are
                // skipped; lifesteal and the other marks still apply.
                bool striking = SwordsmanStrikes.Striking;

                // Duelist's Training: the first blow inside the window strikes harder.
                if (melee && !striking && _duelistUntil > 0f && Time.time < _duelistUntil
                    && hit.GetTotalDamage() > 0f)
                {
                    // The window is closed by the first melee blow that deals damage; for example,
                    // rank 2 × 15 multiplies that blow by 1.30.
                    _duelistUntil = 0f;
                    hit.ApplyModifier(1f + Per(_duelist, 15f) * ClassTalents.RankOf("DuelistTraining") / 100f);
                }

                // The rage's lifesteal: a share of the blow's damage.
                float basic = Abilities.CombatDamage(hit.m_damage);
                if (melee && basic > 0f && BerserkerRage.IsRaging(player))
                {
                    player.Heal(basic * BerserkerRage.LifestealPercent / 100f, false);
                }

                // The marks that the receiving side reads.
                if (melee && !striking && ClassTalents.RankOf("DeepWounds") > 0
                    && UnityEngine.Random.value * 100f < WoundsChance)
                {
                    hit.m_toolTier = (short)(hit.m_toolTier | BleedMark);
                }
                // Execution and Weak Spot are marked on every qualifying hit, bows included; their
                // health, stagger and disarm conditions are checked in TakePatch.
                if (ClassTalents.RankOf("Execution") > 0)
                {
                    hit.m_toolTier = (short)(hit.m_toolTier | ExecutionMark);
                }
                if (ClassTalents.RankOf("WeakSpot") > 0)
                {
                    hit.m_toolTier = (short)(hit.m_toolTier | WeakSpotMark);
                }
                DisarmingStrike.Mark(__instance, hit);
            }
        }

        // Marks carried in hit.m_toolTier from the attacker to the damage RPC.
        internal const short BleedMark = 0x80;
        /// <summary>
        /// Each mark is its own bit, so the marks combine with | and are removed with &amp; ~mark,
        /// while the other bits of m_toolTier stay as they were.
        /// </summary>
        internal const short ExecutionMark = 0x20;
        internal const short WeakSpotMark = 0x10;
        internal const short StunArrowMark = 0x8;

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakePatch
        {
            /// <summary>
            /// First priority runs this prefix before other RPC_Damage prefixes, so the marks are
            /// read and removed and the damage is adjusted before those prefixes see the hit.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // A hit with none of the three marks passes through untouched.
                if (hit == null || __instance == null || (hit.m_toolTier & (BleedMark | ExecutionMark | WeakSpotMark)) == 0)
                {
                    return;
                }
                // Strip the marks where they are read, so a blocked or nulled blow cannot leak them.
                bool wantBleed = (hit.m_toolTier & BleedMark) != 0;
                bool wantExecution = (hit.m_toolTier & ExecutionMark) != 0;
                bool wantWeakSpot = (hit.m_toolTier & WeakSpotMark) != 0;
                hit.m_toolTier = (short)(hit.m_toolTier & ~(BleedMark | ExecutionMark | WeakSpotMark));
                // The marks are already stripped at this point, so a hit on a player or a dead
                // target, or from an attacker that is not a player, leaves with no marks and no
                // effect.
                if (__instance.IsPlayer() || __instance.IsDead() || !(hit.GetAttacker() is Player))
                {
                    return;
                }
                // Execution has one rank and uses the flat value; a target at 25% health, below
                // the default threshold of 30, takes × 1.15.
                if (wantExecution && __instance.GetHealthPercentage() * 100f < ExecutionHealth)
                {
                    hit.ApplyModifier(1f + Per(_execution, 15f) / 100f);
                }
                // Weak Spot applies when the target is staggering or disarmed; both conditions are
                // checked as the blow arrives.
                if (wantWeakSpot && (__instance.IsStaggering() || DisarmingStrike.IsDisarmed(__instance)))
                {
                    hit.ApplyModifier(1f + Per(_weakSpot, 10f) / 100f);
                }
                if (wantBleed)
                {
                    _bleedTarget = __instance;
                    // The total comes from the damage after Execution and Weak Spot but before the
                    // target's own handling; 100 damage at 0.30 gives 30 in total.
                    _bleedTotal = Abilities.CombatDamage(hit.m_damage) * WoundsShare;
                    _bleedFrom = hit.m_attacker;
                }
            }

            private static void Postfix(Character __instance, HitData hit)
            {
                // Only the character stored by the prefix opens a bleeding, and the stored target
                // is cleared before any other check, so a skipped bleeding cannot fire on a later
                // blow.
                if (_bleedTarget == null || _bleedTarget != __instance)
                {
                    return;
                }
                Character target = _bleedTarget;
                float total = _bleedTotal;
                _bleedTarget = null;
                // If the landed hit shows no damage at this point, or the target has died, no
                // bleeding is opened.
                if (hit == null || hit.GetTotalDamage() <= 0f || target.IsDead() || total <= 0f
                    || _bleed == null)
                {
                    return;
                }
                // The attacker's ZDOID from the prefix is passed as the bleeding's source,
                // together with the total damage and the clamped duration.
                BleedEffect.Open(target, _bleed, _bleedFrom, total, WoundsSeconds);
            }
        }
    }
}
