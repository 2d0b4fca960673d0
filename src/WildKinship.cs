/*
 * Works out how many stars a beast tamed by this player gains, from the amulet level, talent or
 * passive stars and the Taming skill, and writes that with aura, taming speed and a tamer flag
 * into the player's ZDO. Publish writes only on the ZDO owner and only when a value changed, using
 * the _published fields as a cache. A Harmony postfix on SEMan.ModifySkillLevel adds the passive's
 * Taming levels, and a prefix on Character.Damage reports hits by tagged tamed beasts owned by the
 * local player to BeastTaming. BeastSkinLeftover, on Player.Load, consumes a saved health value
 * from custom data and resets maximum health to the food total.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Пассивка Повелителя: при приручении к звёздам амулета (по его уровню) добавляет свои
    // звёзды (PassiveStars) и даёт уровни к навыку «Приручение» (PassiveTamingSkill).
    internal sealed class WildKinship : PassiveAbility
    {
        /// <summary>
        /// Set by the constructor; both patches return early while it is null.
        /// </summary>
        internal static WildKinship Instance;

        /// <summary>
        /// Null until BindExtra runs; each read falls back to the binding's default.
        /// </summary>
        ConfigEntry<int> _stars, _skillStars, _skillStarsLevel;
        ConfigEntry<string> _amuletStars;
        ConfigEntry<float> _taming;
        // Разбор амулетной строки — раз на строку.
        string _amuletParsedFrom;
        /// <summary>
        /// Cached parse result, valid only while the setting still equals _amuletParsedFrom.
        /// </summary>
        int[] _amuletParsed;
        // Что уже лежит в ZDO владельца: без изменений заново не пишем.
        Player _publishedFor;
        /// <summary>
        /// The null _publishedFor means the first Publish for any player always writes.
        /// </summary>
        int _publishedStars = -1;
        float _publishedAura = -1f;
        float _publishedSpeed = -1f;
        int _publishedTamer = -1;

        internal WildKinship() : base("WildKinship", "passive_wild_kinship") { Instance = this; }

        protected override string English { get { return "Wild Kinship"; } }
        protected override string Russian { get { return "Дикое родство"; } }
        protected override string SummaryEn { get { return "Beasts you tame get +1 star (more with the amulet); +10 to Taming."; } }
        protected override string SummaryRu { get { return "Прирученные вами звери получают +1★ (с амулетом больше); +10 к «Приручению»."; } }
        protected override float DefaultAdrenalineChance { get { return 0f; } }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _stars = ConfigCategories.BindConfig(config, section, "PassiveStars", 1,
                "EN: Stars the passive adds to every beast the Beastmaster tames (the Sleep Arrow or feeding), once, at the taming. " +
                "RU: Сколько звёзд пассивка добавляет каждому зверю, которого приручает Повелитель (Сонной стрелой или кормлением), один раз, при приручении.",
                true, order++, new AcceptableValueRange<int>(0, 15));
            // A free-form string with no range check; AmuletStars does the parsing and clamping.
            _amuletStars = ConfigCategories.BindConfig(config, section, "AmuletStarsByLevel", "1, 1, 1, 1, 2, 2, 2, 3",
                "EN: Stars the amulet adds at the taming, by its level from 1 to 8, comma separated (with or without the passive). " +
                "RU: Сколько звёзд добавляет амулет при приручении, по его уровню с 1-го по 8-й, через запятую (с пассивкой и без).",
                true, order++, null, null, null);
            _skillStars = ConfigCategories.BindConfig(config, section, "SkillStars", 1,
                "EN: Stars added at the taming when the Taming skill is at SkillStarsLevel or above. " +
                "RU: Сколько звёзд добавляется при приручении, если навык «Приручение» не ниже SkillStarsLevel.",
                true, order++, new AcceptableValueRange<int>(0, 15));
            _skillStarsLevel = ConfigCategories.BindConfig(config, section, "SkillStarsLevel", 99,
                "EN: Taming level that gives SkillStars. RU: Уровень «Приручения», с которого даются SkillStars.",
                true, order++, new AcceptableValueRange<int>(1, 100));
            _taming = ConfigCategories.BindConfig(config, section, "PassiveTamingSkill", 10f,
                "EN: Levels the passive adds to Taming (the game counts it like any skill bonus, up to 100). " +
                "RU: Сколько уровней пассивка добавляет к «Приручению» (игра считает её как любую прибавку к навыку, до 100).",
                true, order++, new AcceptableValueRange<float>(0f, 100f));
        }

        // Звёзды амулета по его уровню; строка разбирается заново только после её смены.
        int AmuletStars(int quality)
        {
            string raw = _amuletStars?.Value ?? "1, 1, 1, 1, 2, 2, 2, 3";
            // Re-parses only when the raw string differs from the cached one.
            if (_amuletParsed == null || raw != _amuletParsedFrom)
            {
                System.Collections.Generic.List<int> levels = new System.Collections.Generic.List<int>();
                foreach (string part in raw.Split(','))
                {
                    int value;
                    // Entries that are not integers are skipped and each value is clamped to 0–15,
                    // so "1, x, 20" gives [1, 15].
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        levels.Add(Mathf.Clamp(value, 0, 15));
                }
                // A string with no valid entry falls back to a single level worth 1 star.
                _amuletParsed = levels.Count > 0 ? levels.ToArray() : new[] { 1 };
                _amuletParsedFrom = raw;
            }
            // Quality is clamped to the list length: with the default list, quality 5 gives 2,
            // quality 10 gives 3 and quality 0 gives 1.
            return _amuletParsed[Mathf.Clamp(quality, 1, _amuletParsed.Length) - 1];
        }

        internal int StarsFor(Player player)
        {
            ItemDrop.ItemData amulet;
            // Only the holder of this class's amulet gets any stars; the out amulet is used below
            // only after this check passes.
            if (player == null || Class == null || !Class.On || !Abilities.Enabled
                || Abilities.Equipped(player, out amulet) != Class)
                return 0;
            // The amulet's stars are always counted once the check passes.
            int result = AmuletStars(amulet.m_quality);
            // Звёзды древа, если оно в силе, заменяют звёзды пассивки.
            int kinship = BeastmasterTalents.KinshipStarsNow;
            // For example an amulet at quality 8 (3 stars), passive stars 1 and Taming at 99 with
            // SkillStars 1 gives 5.
            if (kinship >= 0)
                result += kinship;
            else if (ActiveFor(player))
                result += Mathf.Max(0, _stars?.Value ?? 1);
            // Навык «Приручение» от SkillStarsLevel добавляет свои звёзды — независимо от пассивки.
            if (BeastTaming.Skill != Skills.SkillType.None
                && player.GetSkillLevel(BeastTaming.Skill) >= Mathf.Clamp(_skillStarsLevel?.Value ?? 99, 1, 100))
                result += Mathf.Max(0, _skillStars?.Value ?? 1);
            // Capped at 15 whatever the sources add up to.
            return Mathf.Clamp(result, 0, 15);
        }

        // Хозяин ZDO кладёт в него то, что должны видеть все — звёзды, коэффициент ауры,
        // скорость приручения и признак владельца оружия.
        internal void Publish(Player player)
        {
            // Uses the m_nview field when its reference was resolved, otherwise the component
            // lookup.
            ZNetView nview = ViewRef != null ? ViewRef(player) : player.GetComponent<ZNetView>();
            // Only the owner writes, so non-owners change nothing.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;
            int stars = StarsFor(player);
            float aura = AmuletBonus.TamedBoost(player);
            // Скорость приручения владельца: навык и, у носителя оружия, прибавка древа.
            // Шкала начинается с 1.
            bool myTamer; int myTamerInt; float speed;
            {
                ItemDrop.ItemData amulet;
                // This repeats the amulet check from StarsFor so the tamer flag and the tree bonus
                // follow the same rule as the stars.
                myTamer = Class != null && Class.On && Abilities.Enabled
                    && Abilities.Equipped(player, out amulet) == Class;
                myTamerInt = myTamer ? 1 : 0;
                // A skill factor of 0.5 with a tree bonus of 0.2 gives 1.7; without the amulet it
                // is 1.5.
                speed = 1f + BeastTaming.SkillFactor(player)
                    + (myTamer ? BeastmasterTalents.ShepherdTaming : 0f);
            }
            // Skips the write when nothing changed, with small tolerances so float jitter does not
            // cause rewrites.
            if (player == _publishedFor && stars == _publishedStars
                && Mathf.Abs(aura - _publishedAura) < 0.01f
                && Mathf.Abs(speed - _publishedSpeed) < 0.005f
                && myTamerInt == _publishedTamer)
                return;
            ZDO zdo = nview.GetZDO();
            zdo.Set(BeastTaming.PlayerStarsKey, stars);
            zdo.Set(BeastTaming.PlayerAuraKey, aura);
            zdo.Set(BeastTaming.PlayerTameSpeedKey, speed);
            zdo.Set(BeastTaming.PlayerTamerKey, myTamerInt);
            // The cache is updated only after all four values are written.
            _publishedFor = player;
            _publishedStars = stars;
            _publishedAura = aura;
            _publishedSpeed = speed;
            _publishedTamer = myTamerInt;
        }

        /// <summary>
        /// Resolved once; when it is null the skill patch finds no character and adds nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter =
            Shared.FieldRef<SEMan, Character>("m_character");
        // Поле Character.m_nview; если его нет — GetComponent.
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");

        // Навык «Приручения» на SE-уровне: наша прибавка после модификаторов игры.
        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class SkillPatch
        {
            private static void Postfix(SEMan __instance, Skills.SkillType skill, ref float level)
            {
                // A None skill means Taming is not available, so nothing is added.
                if (Instance == null || skill != BeastTaming.Skill || skill == Skills.SkillType.None)
                    return;
                Character character = SemanCharacter != null ? SemanCharacter(__instance) : null;
                // Added after the game's own modifiers and only for a character with the passive
                // active; a level of 40 with the default becomes 50.
                if (character != null && Instance.ActiveFor(character))
                    level += Mathf.Max(0f, Instance._taming?.Value ?? 10f);
            }
        }

        // Удар приручённого зверя (с BeastTag) по кому-то: у его владельца сообщаем BeastTaming.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class BeastHitPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Hits of type 217 are ignored, and an empty BeastTag.Live set ends the check
                // before any component lookups.
                if (Instance == null || hit == null || hit.m_hitType == (HitData.HitType)217
                    || BeastTag.Live.Count == 0)
                    return;
                Character attacker = hit.GetAttacker();
                // Only tamed non-player attackers carrying BeastTag count; a beast hitting itself
                // does not.
                if (attacker == null || attacker.IsPlayer() || !attacker.IsTamed()
                    || attacker == __instance || attacker.GetComponent<BeastTag>() == null)
                    return;
                Player mine = Player.m_localPlayer;
                // Only the client whose player owns the beast reports the hit, so each hit is
                // reported at most once per owner.
                if (mine == null || BeastTaming.OwnerOf(attacker) != mine.GetPlayerID())
                    return;
                BeastTaming.BeastHit(attacker);
            }
        }

    }

    // При загрузке игрока: если записан остаток здоровья, запись снимается, максимум
    // здоровья возвращается к значению еды, а здоровье ставится из записи.
    internal static class BeastSkinLeftover
    {
        /// <summary>
        /// Custom-data key holding the saved health as an invariant-culture float string.
        /// </summary>
        const string DataKey = "quaveto_beastSkin";

        /// <summary>
        /// Mirrors GetTotalFoodValue's three out parameters so the bound delegate can call it.
        /// </summary>
        delegate void FoodValues(Player player, out float hp, out float stamina, out float eitr);
        // Метод ищется один раз, не на каждую загрузку.
        static readonly FoodValues FoodMethod = Shared.BindMethod<FoodValues>(
            AccessTools.Method(typeof(Player), "GetTotalFoodValue"));

        [HarmonyPatch(typeof(Player), "Load")]
        private static class LoadPatch
        {
            private static void Postfix(Player __instance)
            {
                string raw;
                if (__instance?.m_customData == null || !__instance.m_customData.TryGetValue(DataKey, out raw))
                    return;
                // The entry is removed before parsing, so it is consumed once even when its value
                // is invalid.
                __instance.m_customData.Remove(DataKey);
                float leftover;
                if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out leftover) || leftover <= 0f)
                    return;
                // Starts from the current maximum; it stays so when FoodMethod is null.
                float food = __instance.GetMaxHealth();
                try { float stamina, eitr; FoodMethod?.Invoke(__instance, out food, out stamina, out eitr); }
                catch (Exception) { food = __instance.GetMaxHealth(); }
                // At least 1, so the maximum and the clamp range below never drop to zero.
                food = Mathf.Max(1f, food);
                __instance.SetMaxHealth(food);
                // A saved 150 against a food total of 80 gives 80 health; a saved 0.3 gives 1.
                __instance.SetHealth(Mathf.Clamp(leftover, 1f, food));
            }
        }
    }
}
