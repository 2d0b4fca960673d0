/*
 * Gives bosses timed spells on top of their normal attacks, read from a per-boss string such as
 * "Fireball:20, Aspect:25". Bind registers the settings, and Parse turns each ability string into
 * a cached list of Entry values. Tick takes a BossCaster and that list on each check and picks
 * what to charge. Release then performs the spell through BossSpells, and Cast starts its cooldown
 * on the caster. The Harmony patches attach BossFamily and BossCaster when a creature starts, make
 * different families enemies under BossesFight, apply a fixed max health from the ZDO, hold the AI
 * of a charging boss and repeat a boss's projectile attack for Double Cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // EN: One boss spell. Its number is kept in the caster's ZDO keys and sent in RPCs, so the order
    // stays: None is 0.
    // RU: Одна способность босса. Её номер хранится в ключах ZDO заклинателя и уходит в RPC, поэтому
    // порядок не меняется: None — 0.
    internal enum BossAbility { None = 0, PoisonCocoon, Fireball, Lightning, GravityField, DoubleCast, Aspect }

    // EN: Boss spells: a boss casts the spells of its Abilities list (Poison Cocoon, Fireball,
    // Lightning Strike, Gravity Field, Double Cast, Aspect), each on its own cooldown and no two
    // closer than CastGap. Holds the settings, the console command and the patches that attach
    // the caster and the boss side to a creature.
    // RU: Способности боссов: босс применяет способности из своего списка Abilities (ядовитый
    // кокон, огненный шар, удар молний, гравитационное поле, двойной каст, аспект), у каждой свой
    // откат, и между двумя не меньше CastGap. Здесь настройки, консольная команда и патчи, которые
    // вешают на моба заклинателя и сторону босса.
    static class BossAbilities
    {
        // EN: Instance state of the creature, on its ZDO; read when the creature starts.
        // RU: Состояние экземпляра на его ZDO; читается при старте моба.
        internal const string ZdoSummoner = "quaveto_bossSummoner";
        /// <summary>
        /// A non-empty value makes StartPatch treat the creature as an aspect and use this string
        /// as its ability key, instead of looking the key up from the creature itself.
        /// </summary>
        internal const string ZdoAbilityKey = "quaveto_bossAbilityKey";
        /// <summary>
        /// Read by FixedHealthPatch after every SetupMaxHealth; a value above zero replaces the max
        /// health the game computed, and zero or absent leaves it alone.
        /// </summary>
        internal const string ZdoFixedHealth = "quaveto_fixedMaxHealth";
        /// <summary>
        /// Set once by Tick when the aspect is summoned. It lives on the ZDO rather than in a
        /// field, so the aspect is not called again when the creature's components start anew.
        /// </summary>
        internal const string ZdoAspectCalled = "quaveto_aspectCalled";
        // EN: The side of a boss when bosses fight each other (BossesFight). Empty = taken from
        // the boss's key or from the boss of its aspect.
        // RU: Сторона босса, когда боссы дерутся друг с другом (BossesFight). Пусто — берётся из
        // ключа босса или из босса его аспекта.
        internal const string ZdoFamily = "quaveto_bossFamily";

        /// <summary>
        /// Backing entries for the properties below; they stay null until Bind runs, and each
        /// property then falls back to a default of its own.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _checkSeconds;
        private static ConfigEntry<bool> _bossesFight;
        private static ConfigEntry<float> _castGap;

        /// <summary>
        /// Cache of Parse results keyed by the raw string, never cleared. Equal strings get the
        /// same List instance, so a caller that changed a returned list would change it for every
        /// boss sharing that string.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> Parsed = new Dictionary<string, List<Entry>>();

        /// <summary>
        /// For the three direct spells Value is handed to the caster as the cooldown after a cast.
        /// For Aspect it is the health percent at or below which the aspect is summoned. For
        /// GravityField it goes to TrackHealth with the health percent.
        /// </summary>
        internal sealed class Entry
        {
            internal BossAbility Ability;
            internal float Value;
        }

        internal static bool Enabled
        {
            // True before Bind, so bosses cast spells with the default behaviour even if settings
            // were never loaded.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static float CheckSeconds
        {
            // The clamp applies to the stored value too, so a hand-edited 0.1 still yields 0.5 s
            // and 100 yields 30 s; before Bind it is 1 s.
            get { return Mathf.Clamp(_checkSeconds != null ? _checkSeconds.Value : 1f, 0.5f, 30f); }
        }

        internal static bool BossesFight
        {
            // Off until the setting is bound; the console command and FightPatch both go through
            // this.
            get { return _bossesFight != null && _bossesFight.Value; }
        }

        internal static float CastGap
        {
            // Defaults to 30 s before Bind and is clamped to 0–600 whatever the file holds.
            get { return Mathf.Clamp(_castGap != null ? _castGap.Value : 30f, 0f, 600f); }
        }

        /// <summary>
        /// Public entries that stay null until Bind; readers in this class, such as ThroughArmor
        /// and Capped, check for null before using them.
        /// </summary>
        internal static ConfigEntry<float> CocoonSpeed, CocoonTurn, CocoonSeconds, CocoonRadius;
        internal static ConfigEntry<string> CocoonPoison, CocoonSpawns;
        internal static ConfigEntry<int> CocoonMaxAlive, CocoonLevel;
        internal static ConfigEntry<float> FireballSpeedPercent, FireballRadius;
        internal static ConfigEntry<string> FireballDamage, FireballBurn;
        internal static ConfigEntry<float> FireballMaxRange;
        internal static ConfigEntry<bool> FireballDestroys;
        internal static ConfigEntry<float> GravitySeconds, GravityRadius, GravitySpeedPercent;
        internal static ConfigEntry<string> LightningDamage;
        internal static ConfigEntry<float> LightningRadius;
        internal static ConfigEntry<int> LightningStrikes;
        internal static ConfigEntry<float> LightningInterval;
        internal static ConfigEntry<bool> ShowTimers;
        internal static ConfigEntry<float> AspectHealthPercent;
        internal static ConfigEntry<float> ChargeSeconds;
        internal static ConfigEntry<bool> ChargeStandStill, ChargeStaggerCancels, ChargeMessage;
        internal static ConfigEntry<float> SpellHitMaxHealth;
        internal static ConfigEntry<float> SpellDotMaxHealth;
        internal static ConfigEntry<bool> SpellsUseArmor;
        internal static ConfigEntry<float> AspectChargePercent;

        // EN: With SpellsUseArmor, a spell's damage to a player goes through the player's armor.
        // RU: При SpellsUseArmor урон способности по игроку проходит через его броню.
        internal static float ThroughArmor(Character target, float damage)
        {
            // Damage is returned unchanged when the setting is unbound or off, and zero or
            // negative damage is never passed to the armor step.
            if (SpellsUseArmor == null || !SpellsUseArmor.Value || damage <= 0f)
            {
                return damage;
            }

            // Only players are reduced by armor; a creature hit by a spell takes the full amount
            // here.
            Player player = target as Player;
            return player == null ? damage : Shared.ApplyArmor(damage, player.GetBodyArmor());
        }

        // EN: The share cap: the most one spell can take at once from a player, percent of the
        // player's max health. Zero or less means no cap.
        // RU: Долевой потолок: больше одна способность не может снять с игрока разом, в процентах
        // от его макс. здоровья. Ноль или меньше — без потолка.
        internal static float Capped(Character target, float damage, ConfigEntry<float> share)
        {
            // Example: a player with 300 max health and a share of 25 gets a cap of 75, so 120
            // damage becomes 75 and 50 stays 50. Creatures and a share of zero or less are never
            // capped.
            float percent = share != null ? share.Value : 0f;
            if (percent <= 0f || !(target is Player))
            {
                return damage;
            }

            return Mathf.Min(damage, target.GetMaxHealth() * percent / 100f);
        }

        internal static void Bind(ConfigFile config)
        {
            // Must run before the ability system is used; every entry here is read through the
            // static fields and properties above, which otherwise fall back to their defaults or
            // stay null.
            _enabled = ConfigCategories.BindConfig(config, "BossAbilities",
                "Enabled", true,
                "EN: When true, bosses cast the spells in the Abilities list of their own section ([Bosses.<Boss>]). False = vanilla bosses. The server value wins. RU: Если true, боссы применяют способности из списка Abilities своей секции ([Bosses.<босс>]). False — ванильные боссы. Решает сервер.",
                true, 1, null, null, null);
            _checkSeconds = ConfigCategories.BindConfig(config, "BossAbilities",
                "CheckSeconds", 1f,
                "EN: How often a boss in a fight checks its spells, seconds: it casts one whose cooldown is over (and CastGap has passed). RU: Как часто босс в бою проверяет способности, в секундах: он применяет ту, у которой кончился откат (и прошла пауза CastGap).",
                true, 2, new AcceptableValueRange<float>(0.5f, 30f), null, null);
            Shared.Retune(_checkSeconds, 2f);
            Shared.Retune(_checkSeconds, 4f);
            _bossesFight = ConfigCategories.BindConfig(config, "BossAbilities",
                "BossesFight", false,
                "EN: When true, bosses of different kinds are enemies and fight each other: each boss with its aspect and its cocoon creatures against the others (two of the same boss stay together). Players are still everyone's enemy. Console: g3a3bossfight [on|off]. False = vanilla, all bosses are one side. RU: Если true, разные боссы — враги и дерутся друг с другом: каждый босс со своим аспектом и мобами из коконов против остальных (два одинаковых босса остаются заодно). Игроки по-прежнему враги всем. Консоль: g3a3bossfight [on|off]. False — как в игре, все боссы на одной стороне.",
                true, 3, null, null, null);
            _castGap = ConfigCategories.BindConfig(config, "BossAbilities", "CastGap",
                30f,
                "EN: Fewest seconds between two spells of a boss, whatever they are; the gravity field and the guaranteed casts wait for it too (a Double Cast is one cast). RU: Наименьшая пауза в секундах между двумя способностями босса, какими бы они ни были; гравитационное поле и обязательные касты тоже её ждут (двойной каст — один каст).",
                true, 4, new AcceptableValueRange<float>(0f, 600f), null, null);
            CocoonSpeed = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonSpeed", 10.5f,
                "EN: Poison Cocoon: flight speed, meters a second (a player runs about 7). RU: Ядовитый кокон: скорость полёта, метров в секунду (игрок бежит около 7).",
                true, 11, new AcceptableValueRange<float>(2f, 60f), null, null);
            Shared.Retune(CocoonSpeed, 14f);
            CocoonTurn = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonTurnDegrees", 60f,
                "EN: Poison Cocoon: how fast it turns after its target, degrees a second; a sharp dodge to the side still beats it. 0 = flies straight. RU: Ядовитый кокон: как быстро он доворачивает за целью, градусов в секунду; резкий уход в сторону всё ещё спасает. 0 — летит прямо.",
                true, 12, new AcceptableValueRange<float>(0f, 720f), null, null);
            Shared.Retune(CocoonTurn, 120f);
            CocoonSeconds = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonSeconds", 8f,
                "EN: Poison Cocoon: seconds it chases before it bursts on its own. RU: Ядовитый кокон: сколько секунд он преследует, прежде чем лопнуть сам.",
                true, 13, new AcceptableValueRange<float>(1f, 30f), null, null);
            CocoonRadius = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonRadius", 5f,
                "EN: Poison Cocoon: radius of the burst, meters. RU: Ядовитый кокон: радиус разрыва в метрах.",
                true, 14, new AcceptableValueRange<float>(1f, 20f), null, null);
            CocoonPoison = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonPoison", "50%",
                "EN: Poison Cocoon: poison everyone in the burst takes over Affixes/DotSeconds, past the armor unless SpellsUseArmor (poison resistance counts). A number is fixed damage; with % it is a share of the boss's strongest hit with its stars and the players online (50% = half of it). RU: Ядовитый кокон: яд, который все в разрыве получают за Affixes/DotSeconds, мимо брони, если не включено SpellsUseArmor (сопротивление яду учитывается). Число — фиксированный урон; с % — доля сильнейшего удара босса с его звёздами и игроками онлайн (50% — половина).",
                true, 15, null, null, null);
            Shared.Retune(CocoonPoison, "30%");
            CocoonSpawns = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonSpawns", "Skeleton:2, Blob:1",
                "EN: Poison Cocoon: creatures that come out of the burst, prefab:count, comma separated. They drop nothing and give no experience. RU: Ядовитый кокон: мобы, выходящие из разрыва, префаб:число, через запятую. Лута и опыта с них нет.",
                true, 16, null, null, null);
            Shared.Retune(CocoonSpawns, "Skeleton:2, Blob:2");
            CocoonLevel = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonLevel", 5,
                "EN: Poison Cocoon: level of the creatures that come out, as the game counts it (level 5 = 4 stars). 0 = they roll their stars like any creature of the world. RU: Ядовитый кокон: уровень мобов из кокона, как его считает игра (уровень 5 = 4 звезды). 0 — звёзды бросаются как у любого моба мира.",
                true, 18, new AcceptableValueRange<int>(0, 16), null, null);
            CocoonMaxAlive = ConfigCategories.BindConfig(config, "BossAbilities",
                "CocoonMaxAlive", 6,
                "EN: Poison Cocoon: most creatures of one boss's cocoons alive at a time; past it a cocoon only poisons. RU: Ядовитый кокон: сколько мобов из коконов одного босса может быть живо сразу; сверх этого кокон только отравляет.",
                true, 17, new AcceptableValueRange<int>(0, 50), null, null);
            FireballSpeedPercent = ConfigCategories.BindConfig(config, "BossAbilities",
                "FireballSpeedPercent", 75f,
                "EN: Fireball: flight speed, percent of Yagluth's meteor; it flies straight at where the target was and does not follow. RU: Огненный шар: скорость полёта в процентах от метеора Яглута; летит прямо туда, где была цель, и не преследует.",
                true, 26, new AcceptableValueRange<float>(10f, 300f), null, null);
            FireballRadius = ConfigCategories.BindConfig(config, "BossAbilities",
                "FireballRadius", 10f,
                "EN: Fireball: radius of the blast, meters. RU: Огненный шар: радиус взрыва в метрах.",
                true, 21, new AcceptableValueRange<float>(1f, 30f), null, null);
            FireballDamage = ConfigCategories.BindConfig(config, "BossAbilities",
                "FireballDamage", "50%",
                "EN: Fireball: fire damage of the blast at once to everyone in it but the boss (its own creatures too); the armor stops it only with SpellsUseArmor, the fire resistance does, a dodge roll avoids it. A number is fixed damage; with % it is a share of the boss's strongest hit with its stars and the players online (50% = half of it). RU: Огненный шар: урон огнём от взрыва сразу всем в радиусе; броня режет только при SpellsUseArmor, сопротивление огню режет, уклонение спасает. Число — фиксированный урон; с % — доля сильнейшего удара босса с его звёздами и игроками онлайн (50% — половина).",
                true, 22, null, null, null);
            FireballBurn = ConfigCategories.BindConfig(config, "BossAbilities",
                "FireballBurn", "50%",
                "EN: Fireball: then everyone in the blast burns for this much over Affixes/DotSeconds, past the armor unless SpellsUseArmor (fire resistance counts). A number is fixed damage; with % it is a share of the boss's strongest hit with its stars and the players online (50% = half of it). RU: Огненный шар: затем все в радиусе горят на столько за Affixes/DotSeconds, мимо брони, если не включено SpellsUseArmor (сопротивление огню учитывается). Число — фиксированный урон; с % — доля сильнейшего удара босса с его звёздами и игроками онлайн (50% — половина).",
                true, 23, null, null, null);
            Shared.Retune(FireballDamage, "30%");
            Shared.Retune(FireballBurn, "30%");
            FireballMaxRange = ConfigCategories.BindConfig(config, "BossAbilities",
                "FireballMaxRange", 0f,
                "EN: Fireball: furthest target, meters; the boss must see it (nothing solid in between). 0 = no limit. RU: Огненный шар: самая дальняя цель в метрах; босс должен её видеть (между ними ничего твёрдого). 0 — без предела.",
                true, 24, new AcceptableValueRange<float>(0f, 1000f), null, null);
            FireballDestroys = ConfigCategories.BindConfig(config, "BossAbilities",
                "FireballDestroys", true,
                "EN: Fireball: when true, the blast destroys everything destructible in its radius: buildings, rocks, ore, trees, logs; the ground stays. RU: Огненный шар: если true, взрыв разрушает всё разрушаемое в радиусе: постройки, камни, руду, деревья, брёвна; земля не меняется.",
                true, 25, null, null, null);
            GravitySeconds = ConfigCategories.BindConfig(config, "BossAbilities",
                "GravitySeconds", 3f,
                "EN: Gravity Field: how long players are pulled, seconds. RU: Гравитационное поле: сколько секунд игроков затягивает.",
                true, 31, new AcceptableValueRange<float>(0.5f, 15f), null, null);
            GravityRadius = ConfigCategories.BindConfig(config, "BossAbilities",
                "GravityRadius", 100f,
                "EN: Gravity Field: players within this many meters of the boss are pulled. RU: Гравитационное поле: затягивает игроков в этом радиусе от босса, в метрах.",
                true, 32, new AcceptableValueRange<float>(5f, 300f), null, null);
            GravitySpeedPercent = ConfigCategories.BindConfig(config, "BossAbilities",
                "GravitySpeedPercent", 80f,
                "EN: Gravity Field: pull speed, percent of the player's run speed; below 100 a player running away still gets free. RU: Гравитационное поле: скорость затягивания в процентах от скорости бега игрока; ниже 100 убегающий игрок может вырваться.",
                true, 33, new AcceptableValueRange<float>(5f, 300f), null, null);
            LightningDamage = ConfigCategories.BindConfig(config, "BossAbilities",
                "LightningDamage", "20%",
                "EN: Lightning Strike: damage of each strike to everyone in its circle (players, tamed ones and the boss's own creatures, never the boss); the armor stops it only with SpellsUseArmor, the lightning resistance does, a dodge roll avoids it. A number is fixed damage; with % it is a share of the boss's strongest hit with its stars and the players online. RU: Удар молний: урон каждого удара всем в круге (игрокам, прирученным и мобам самого босса, но не боссу); броня режет только при SpellsUseArmor, сопротивление молнии режет, уклонение спасает. Число — фиксированный урон; с % — доля сильнейшего удара босса с его звёздами и игроками онлайн.",
                true, 41, null, null, null);
            LightningRadius = ConfigCategories.BindConfig(config, "BossAbilities",
                "LightningRadius", 5f,
                "EN: Lightning Strike: radius of the circle around the spot where the target stood when the spell went off; a ring on the ground marks it until the last strike. RU: Удар молний: радиус круга вокруг места, где стояла цель в момент применения; кольцо на земле отмечает его до последнего удара.",
                true, 42, new AcceptableValueRange<float>(1f, 40f), null, null);
            Shared.Retune(LightningRadius, 10f);
            LightningStrikes = ConfigCategories.BindConfig(config, "BossAbilities",
                "LightningStrikes", 3,
                "EN: Lightning Strike: how many times lightning hits the circle. RU: Удар молний: сколько раз молния бьёт в круг.",
                true, 43, new AcceptableValueRange<int>(1, 20), null, null);
            LightningInterval = ConfigCategories.BindConfig(config, "BossAbilities",
                "LightningInterval", 2f,
                "EN: Lightning Strike: seconds before each strike (the first comes this long after the ring appears): time to leave the circle. 3 strikes every 2 s = 6 s. RU: Удар молний: сколько секунд до каждого удара (первый — через столько после появления кольца): время выйти из круга. 3 удара раз в 2 с — 6 с.",
                true, 44, new AcceptableValueRange<float>(0.5f, 10f), null, null);
            Shared.Retune(LightningInterval, 3f);
            AspectHealthPercent = ConfigCategories.BindConfig(config, "BossAbilities",
                "AspectHealthPercent", 25f,
                "EN: Aspect: its health, percent of the boss's max health (25 = 75% less). RU: Аспект: его здоровье в процентах от макс. здоровья босса (25 — на 75% меньше).",
                true, 50, new AcceptableValueRange<float>(1f, 200f), null, null);
            SpellHitMaxHealth = ConfigCategories.BindConfig(config, "BossAbilities",
                "SpellHitMaxHealthPercent", 25f,
                "EN: The most one fireball blast or one lightning strike of a boss takes from a player, percent of the player's max health, after the resistances: whatever the boss's stars and damage, no spell kills at once. 0 = no limit. RU: Сколько максимум один взрыв огненного шара или один удар молнии босса снимает с игрока, в процентах от его макс. здоровья, после сопротивлений: при любых звёздах и уроне босса ни одна способность не убивает сразу. 0 — без предела.",
                true, 51, new AcceptableValueRange<float>(0f, 100f), null, null);
            SpellDotMaxHealth = ConfigCategories.BindConfig(config, "BossAbilities",
                "SpellDotMaxHealthPercent", 10f,
                "EN: The most the poison of one cocoon or the burn of one fireball takes from a player over its whole time, percent of the player's max health. 0 = no limit. RU: Сколько максимум яд одного кокона или горение одного огненного шара снимает с игрока за всё время действия, в процентах от его макс. здоровья. 0 — без предела.",
                true, 52, new AcceptableValueRange<float>(0f, 100f), null, null);
            SpellsUseArmor = ConfigCategories.BindConfig(config, "BossAbilities",
                "SpellsUseArmor", true,
                "EN: When true, a boss's fireball blast and burn, lightning strikes and cocoon poison go through the player's armor like a blow (the game's armor rule), then the resistances and the caps above: a player whose gear is behind takes clearly more, one at the boss's tier at level 20 about a fifth of the health from a spell at 75% of the boss's strongest hit. False = past the armor (only the resistances and the caps). RU: Если true, взрыв и горение огненного шара, удары молний и яд кокона босса проходят через броню игрока, как удар (правило брони игры), затем сопротивления и потолки выше: игрок с отставшим снаряжением получает заметно больше, а со снаряжением тира босса на 20-м уровне — около пятой части здоровья от заклинания в 75% сильнейшего удара босса. False — мимо брони (только сопротивления и потолки).",
                true, 53, null, null, null);
            AspectChargePercent = ConfigCategories.BindConfig(config, "BossAbilities",
                "AspectChargePercent", 150f,
                "EN: How long an aspect prepares its spells, percent of ChargeSeconds (150 = half as long again: 3 s become 4.5 s). The aspect casts the boss's spells; a longer wind-up keeps a boss and its aspect from landing spells at once. RU: Сколько аспект готовит свои способности, в процентах от ChargeSeconds (150 — в полтора раза дольше: 3 с становятся 4,5 с). Аспект применяет способности босса; более долгая подготовка не даёт боссу и аспекту накрыть заклинаниями одновременно.",
                true, 54, new AcceptableValueRange<float>(100f, 300f), null, null);
            ChargeSeconds = ConfigCategories.BindConfig(config, "BossAbilities",
                "ChargeSeconds", 3f,
                "EN: Seconds a boss prepares every spell before it goes off: an attack animation, the spell's glow and a message to the players near. Time to step aside or break it. 0 = at once. RU: Сколько секунд босс готовит каждую способность перед применением: анимация атаки, свечение способности и сообщение игрокам рядом. Время отойти или сорвать каст. 0 — сразу.",
                true, 5, new AcceptableValueRange<float>(0f, 10f), null, null);
            ChargeStandStill = ConfigCategories.BindConfig(config, "BossAbilities",
                "ChargeStandStill", true,
                "EN: When true, the boss stands still and does not attack while it prepares a spell (it keeps facing its target). RU: Если true, босс стоит на месте и не атакует, пока готовит способность (поворачивается к цели).",
                true, 6, null, null, null);
            ChargeStaggerCancels = ConfigCategories.BindConfig(config, "BossAbilities",
                "ChargeStaggerCancels", true,
                "EN: When true, staggering the boss while it prepares breaks the spell and starts its cooldown over; the next spell still waits CastGap. RU: Если true, оглушение босса во время подготовки срывает способность, и её откат начинается заново; следующая всё равно ждёт CastGap.",
                true, 7, null, null, null);
            ChargeMessage = ConfigCategories.BindConfig(config, "BossAbilities",
                "ChargeMessage", true,
                "EN: Personal: when true, a message in the middle of the screen tells which spell a boss near you is preparing. RU: Личная: если true, сообщение посреди экрана говорит, какую способность готовит босс рядом.",
                false, 8, null, null, null);
            ShowTimers = ConfigCategories.BindConfig(config, "BossAbilities",
                "ShowTimers", true,
                "EN: Personal: when true, a boss's bar shows its spells' timers above the name, and the spell it is preparing. RU: Личная: если true, над именем босса на его полосе видны таймеры способностей и способность, которую он готовит.",
                false, 9, null, null, null);
        }

        /// <summary>
        /// Example: "Fireball:20, Aspect, Gravity:30%" gives Fireball 20, Aspect 25 (its default
        /// when no number follows) and GravityField 30, the percent sign being stripped. Unknown
        /// names are logged and skipped, and duplicates are kept in order, so CooldownOf sees only
        /// the first.
        /// </summary>
        internal static List<Entry> Parse(string raw)
        {
            // Null is cached under the empty string; that yields one empty part, no warning and an
            // empty list.
            raw = raw ?? string.Empty;
            List<Entry> cached;
            // The cache is checked first, so the warning for an unknown name is logged only the
            // first time a given string is parsed.
            if (Parsed.TryGetValue(raw, out cached))
            {
                return cached;
            }

            cached = new List<Entry>();
            char[] percent = { '%' };
            char[] colon = { ':' };
            foreach (string part in raw.Split(','))
            {
                // Only the text before the first colon names the ability; a missing or unreadable
                // number keeps the default without any warning.
                string[] pair = part.Split(colon);
                BossAbility ability = IdOf(pair[0]);
                if (ability == BossAbility.None)
                {
                    // Blank parts, such as those left by a trailing comma, are skipped silently;
                    // only non-blank unknown names are reported.
                    if (pair[0].Trim().Length > 0)
                    {
                        Shared.Log.LogWarning("QUAVETO: unknown boss ability '" + pair[0].Trim() + "' (PoisonCocoon, Fireball, Lightning, GravityField, DoubleCast, Aspect).");
                    }

                    continue;
                }

                // Aspect defaults to 25 percent health. Every other ability defaults to 0, which
                // Tick and Release treat as switched off for the three spells.
                float value = ability == BossAbility.Aspect ? 25f : 0f;
                float number;
                if (pair.Length > 1 && float.TryParse(pair[1].Trim().TrimEnd(percent).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    value = number;
                }

                // Negative numbers become 0. GravityField and Aspect are capped at 100 because
                // their values are compared with health percent, and all others are capped at
                // 3600.
                cached.Add(new Entry { Ability = ability, Value = Mathf.Clamp(value, 0f, ability == BossAbility.GravityField || ability == BossAbility.Aspect ? 100f : 3600f) });
            }

            // The list is stored even when empty, so an all-unknown string is warned about once
            // and later returns the cached empty list.
            Parsed[raw] = cached;
            return cached;
        }

        private static BossAbility IdOf(string id)
        {
            // Trimmed and lower-cased, so " FireBall " and "fireball" match. Cocoon, gravity and
            // lightningstrike are accepted as aliases, and "none" or any other word gives None.
            switch ((id ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "poisoncocoon": case "cocoon": return BossAbility.PoisonCocoon;
                case "fireball": return BossAbility.Fireball;
                case "gravityfield": case "gravity": return BossAbility.GravityField;
                case "doublecast": return BossAbility.DoubleCast;
                case "lightning": case "lightningstrike": return BossAbility.Lightning;
                case "aspect": return BossAbility.Aspect;
                default: return BossAbility.None;
            }
        }

        internal static float CooldownOf(List<Entry> list, BossAbility ability)
        {
            // Only the first matching entry counts; a missing ability gives 0, which the callers
            // treat the same as a disabled one.
            Entry found = list.Find(delegate (Entry e) { return e.Ability == ability; });
            return found != null ? found.Value : 0f;
        }

        internal static bool IsSpell(BossAbility ability)
        {
            // Only these three are cast as standalone spells with their own cooldown;
            // GravityField, DoubleCast and Aspect are handled separately in Tick, Release and
            // Cast.
            return ability == BossAbility.PoisonCocoon || ability == BossAbility.Fireball || ability == BossAbility.Lightning;
        }

        internal static bool IsSummon(Character character)
        {
            // A creature without a valid ZDO is never counted as summoned; any non-empty summoner
            // string counts.
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(ZdoSummoner, ""));
        }

        // EN: One check of a boss in a fight: the aspect once below its health share, then the
        // gravity field when due, else the ready spell that has waited longest.
        // RU: Одна проверка босса в бою: аспект один раз ниже своей доли здоровья, затем
        // гравитационное поле, если пора, иначе готовая способность, дольше всех ждавшая.
        internal static void Tick(BossCaster caster, List<Entry> list)
        {
            // The aspect check runs before the stagger and target checks, so a staggered boss or
            // one with no target still calls its aspect once it is low enough.
            Character boss = caster.Character;
            float healthPercent = boss.GetHealthPercentage() * 100f;
            Entry aspect = list.Find(delegate (Entry e) { return e.Ability == BossAbility.Aspect; });
            // Aspects never call an aspect of their own. Example: with Aspect:25, a boss at 24
            // percent health qualifies and one at 26 percent does not.
            if (aspect != null && !caster.IsAspect && healthPercent <= aspect.Value)
            {
                ZDO zdo = caster.View.GetZDO();
                // The flag is written before SummonAspect is called, so the aspect is requested
                // once per boss even if the boss later heals and drops again.
                if (!zdo.GetBool(ZdoAspectCalled, false))
                {
                    zdo.Set(ZdoAspectCalled, true);
                    BossSpells.SummonAspect(boss, caster.Key);
                }
            }

            // Health is tracked on every check, including the ones that return early below, so a
            // drop while staggered or without a target is still seen.
            caster.TrackHealth(healthPercent, CooldownOf(list, BossAbility.GravityField));
            // A staggered boss starts nothing new this check; a later check tries again.
            if (boss.IsStaggering())
            {
                return;
            }

            Character target = caster.Target();
            if (target == null)
            {
                return;
            }

            // Engage receives the list as soon as a target exists, before the CastGap test.
            caster.Engage(list);
            // CastGap applies to every cast, including the gravity field, so nothing below runs
            // until the gap has passed.
            if (!caster.GapOver)
            {
                return;
            }

            // The gravity field goes ahead of all ready spells. GravityDue is cleared only when
            // the charge actually begins, so if CanCast refuses, the field stays pending for the
            // next check. It is never doubled.
            if (caster.GravityDue && BossSpells.CanCast(BossAbility.GravityField, boss, target))
            {
                caster.GravityDue = false;
                caster.BeginCharge(BossAbility.GravityField, target, false);
                return;
            }

            // Only direct spells with a positive value that the caster reports as ready are
            // gathered here.
            List<Entry> ready = new List<Entry>();
            foreach (Entry entry in list)
            {
                if (IsSpell(entry.Ability) && entry.Value > 0f && caster.Ready(entry.Ability))
                {
                    ready.Add(entry);
                }
            }

            // Ascending by ReadyAt, so the spell that became ready earliest, and has therefore
            // waited longest, is tried first.
            ready.Sort(delegate (Entry a, Entry b) { return caster.ReadyAt(a.Ability).CompareTo(caster.ReadyAt(b.Ability)); });
            // The first spell CanCast accepts is charged, and TakeDouble is asked only for that
            // one. If none is accepted, the check ends with nothing started.
            foreach (Entry entry in ready)
            {
                if (BossSpells.CanCast(entry.Ability, boss, target))
                {
                    caster.BeginCharge(entry.Ability, target, caster.TakeDouble(list));
                    return;
                }
            }
        }

        // EN: The cast itself, after the charge. With Double Cast a second, other spell follows
        // (the same one if no other goes off); the Gravity Field is never doubled.
        // RU: Само заклинание, после подготовки. С двойным кастом следует вторая, другая
        // способность (та же, если другая не сработала); гравитационное поле не удваивается.
        internal static void Release(BossCaster caster, BossAbility ability, Character target, bool doubled, List<Entry> list)
        {
            // Nothing more happens when the first spell did not go off, when Double Cast was not
            // rolled, or when the spell is the gravity field.
            if (!Cast(caster, ability, target, list) || !doubled || ability == BossAbility.GravityField)
            {
                return;
            }

            // Candidates for the second cast are the other enabled direct spells; DoubleCast,
            // Aspect and GravityField entries are excluded by IsSpell.
            List<BossAbility> other = new List<BossAbility>();
            foreach (Entry entry in list)
            {
                if (IsSpell(entry.Ability) && entry.Value > 0f && entry.Ability != ability)
                {
                    other.Add(entry.Ability);
                }
            }

            // Random picks without replacement: a spell that fails to go off is removed, so each
            // is tried at most once. The loop stops at the first one that fires.
            while (other.Count > 0)
            {
                int pick = UnityEngine.Random.Range(0, other.Count);
                if (Cast(caster, other[pick], target, list))
                {
                    return;
                }

                other.RemoveAt(pick);
            }

            // Reached only when no other spell went off, including when the list holds a single
            // spell. The same spell is then cast again, and its result is not checked.
            Cast(caster, ability, target, list);
        }

        private static bool Cast(BossCaster caster, BossAbility ability, Character target, List<Entry> list)
        {
            Character boss = caster.Character;
            bool fired;
            // DoubleCast, Aspect and None are not castable here and return false, so Release
            // treats them as not fired.
            switch (ability)
            {
                case BossAbility.PoisonCocoon: fired = BossSpells.Cocoon(boss, target); break;
                case BossAbility.Fireball: fired = BossSpells.Fireball(boss, target); break;
                case BossAbility.Lightning: fired = BossSpells.Lightning(boss, target); break;
                // The gravity field needs no target; it is cast around the boss only.
                case BossAbility.GravityField: fired = BossSpells.Gravity(boss); break;
                default: fired = false; break;
            }

            // Only direct spells start a cooldown; a fired gravity field sets none here, as its
            // timing comes from GravityDue.
            if (fired && IsSpell(ability))
            {
                caster.Used(ability, CooldownOf(list, ability));
            }

            return fired;
        }

        // EN: Drops the death effects that fire projectiles or spawn abilities; the rest stays.
        // RU: Убирает из эффектов смерти снаряды и способности спавна; остальное остаётся.
        private static void StripChain(Character character)
        {
            // A character without death effects, or with no effect prefab array, is left alone.
            EffectList death = character.m_deathEffects;
            if (death == null || death.m_effectPrefabs == null)
            {
                return;
            }

            List<EffectList.EffectData> keep = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData entry in death.m_effectPrefabs)
            {
                GameObject prefab = entry != null ? entry.m_prefab : null;
                // The true argument also searches inactive children, so a projectile or spawn
                // ability on a disabled child object is removed as well.
                if (prefab != null && (prefab.GetComponentInChildren<Projectile>(true) != null || prefab.GetComponentInChildren<SpawnAbility>(true) != null))
                {
                    continue;
                }

                keep.Add(entry);
            }

            // A new EffectList is assigned only when something was removed. It carries only the
            // kept prefabs, so any other settings of the old list are not copied.
            if (keep.Count != death.m_effectPrefabs.Length)
            {
                character.m_deathEffects = new EffectList { m_effectPrefabs = keep.ToArray() };
            }
        }

        internal static void RegisterCommands()
        {
            // Arguments "on", "1" and "true" turn the setting on, and no argument toggles it. Any
            // other word, such as "off" or "0", turns it off. Example: with the setting off, a
            // bare g3a3bossfight turns it on.
            new Terminal.ConsoleCommand("g3a3bossfight", "[QUAVETO] g3a3bossfight [on|off]: bosses of different kinds fight each other", delegate (Terminal.ConsoleEventArgs args)
            {
                // Before Bind there is nothing to switch, and the command returns a message string
                // instead of true.
                if (_bossesFight == null)
                {
                    return "QUAVETO settings are not loaded";
                }

                string arg = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : string.Empty;
                _bossesFight.Value = arg == "on" || arg == "1" || arg == "true" || arg.Length == 0 && !_bossesFight.Value;
                // The new value is echoed to the console the command came from, when there is one.
                if (args.Context != null)
                {
                    args.Context.AddString("QUAVETO: BossesFight = " + _bossesFight.Value);
                }

                return true;
            }, true, false, false, false, false, false, null, false, false, false);
        }

        [HarmonyPatch]
        private static class StartPatch
        {
            /// <summary>
            /// Both Start methods are patched; the BossFamily guard in the postfix keeps a second
            /// run on the same creature from adding components again.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "Start");
                yield return AccessTools.Method(typeof(Humanoid), "Start");
            }

            private static void Postfix(Character __instance)
            {
                // Whenever a caster is added below, a BossFamily is added too, because the family
                // falls back to the key. So an existing BossFamily reliably marks a creature that
                // was already handled; players are never handled.
                if (__instance == null || __instance.IsPlayer() || __instance.GetComponent<BossFamily>() != null)
                {
                    return;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // EN: A summoned creature loses the projectiles and spawns of its death effects.
                // RU: Призванный моб теряет снаряды и спавны из своих эффектов смерти.
                if (zdo != null && !string.IsNullOrEmpty(zdo.GetString(ZdoSummoner, "")))
                {
                    // Done before the key lookup, so a summoned creature loses these death effects
                    // whether or not it becomes a caster.
                    StripChain(__instance);
                }

                // A key stored on the ZDO marks an aspect; otherwise the key comes from BossTuning
                // for the creature itself, and the creature is not an aspect.
                string key = zdo != null ? zdo.GetString(ZdoAbilityKey, "") : string.Empty;
                bool aspect = !string.IsNullOrEmpty(key);
                if (!aspect)
                {
                    key = BossTuning.KeyOf(__instance);
                }

                // Family order is the ZDO value first, then the ability key, then the key of the
                // boss whose aspect this prefab is, as reported by BossSpells.BossOfAspect.
                string family = zdo != null ? zdo.GetString(ZdoFamily, "") : string.Empty;
                if (string.IsNullOrEmpty(family))
                {
                    family = !string.IsNullOrEmpty(key) ? key : BossTuning.KeyOfPrefab(BossSpells.BossOfAspect(Plugin.GetPrefabName(__instance.gameObject)));
                }

                if (!string.IsNullOrEmpty(family))
                {
                    __instance.gameObject.AddComponent<BossFamily>().Family = family;
                }

                // A creature can receive a family without a key; it then takes sides in boss
                // fights but casts nothing.
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }

                // The caster is set up with its key and aspect flag immediately after it is added.
                BossCaster caster = __instance.gameObject.AddComponent<BossCaster>();
                caster.Key = key;
                caster.IsAspect = aspect;
            }
        }

        // EN: With BossesFight, untamed creatures of different boss sides are enemies; within
        // one side everything is as in the game.
        // RU: С BossesFight неприручённые мобы разных сторон боссов — враги; внутри одной
        // стороны всё как в игре.
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        private static class FightPatch
        {
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                // The patch can only turn a non-enemy into an enemy; it never makes enemies
                // friendly. Tamed creatures on either side are left out, so they keep the game's
                // usual rules.
                if (__result || !BossAbilities.BossesFight || a == null || b == null || a.IsTamed() || b.IsTamed())
                {
                    return;
                }

                BossFamily fa = a.GetComponent<BossFamily>();
                // Both creatures need a BossFamily; the second lookup is skipped when the first
                // has none. Two creatures of the same family string stay friendly.
                BossFamily fb = fa != null ? b.GetComponent<BossFamily>() : null;
                if (fb != null && fa.Family != fb.Family)
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static class FixedHealthPatch
        {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes on SetupMaxHealth, so the
            /// fixed value replaces whatever they set.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Zero, a missing key or an invalid view all leave the computed max health as it
                // is.
                float fixedMax = zdo != null ? zdo.GetFloat(ZdoFixedHealth, 0f) : 0f;
                if (fixedMax > 0f)
                {
                    __instance.SetMaxHealth(fixedMax);
                }
            }
        }

        // EN: While a boss charges a spell and ChargeStandStill is on (or unset), its AI is held:
        // it stops moving and keeps facing its target.
        // RU: Пока босс готовит способность и ChargeStandStill включено (или не задано), его ИИ
        // стоит: босс не двигается и поворачивается к цели.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class ChargePatch
        {
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                BossCaster caster;
                // The empty-dictionary test returns at once while no boss is charging. Charging is
                // keyed by the MonsterAI instance, so only charging bosses are held.
                if (BossCaster.Charging.Count == 0 || !BossCaster.Charging.TryGetValue(__instance, out caster))
                {
                    return true;
                }

                // Only an explicit false lets the AI run while charging; an unbound setting holds
                // the boss.
                if (BossAbilities.ChargeStandStill != null && !BossAbilities.ChargeStandStill.Value)
                {
                    return true;
                }

                // Skipping the original UpdateAI stops both movement and attacks for this frame,
                // and __result is set to true for the game's caller.
                __instance.StopMoving();
                caster.Face();
                __result = true;
                return false;
            }
        }

        // EN: With Double Cast, a boss's own projectile attack fires a second time shortly after.
        // RU: С двойным кастом собственная атака снарядом босса срабатывает второй раз чуть позже.
        [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
        private static class VanillaDoublePatch
        {
            /// <summary>
            /// Private members are reached by reflection. If either is not found it is null, and
            /// the postfix then does nothing.
            /// </summary>
            private static readonly System.Reflection.FieldInfo CharacterField =
                AccessTools.Field(typeof(Attack), "m_character");
            private static readonly System.Reflection.MethodInfo Trigger =
                AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered");
            /// <summary>
            /// Set only while the repeated call runs. The second call fires this postfix again, and
            /// the flag stops it from scheduling a third shot.
            /// </summary>
            private static bool _again;

            private static void Postfix(Attack __instance)
            {
                if (_again || !BossAbilities.Enabled || __instance == null || CharacterField == null || Trigger == null)
                {
                    return;
                }

                Character owner = CharacterField.GetValue(__instance) as Character;
                // Only a non-player owner with a BossCaster counts. The caster must report Owner,
                // and TakeDouble must pass for the caster's own list.
                BossCaster caster = owner != null && !owner.IsPlayer() ? owner.GetComponent<BossCaster>() : null;
                if (caster == null || !caster.Owner || !caster.TakeDouble(caster.List()))
                {
                    return;
                }

                // EN: The second shot comes 0.4 s later, unless the boss is gone or dead.
                // RU: Второй выстрел — через 0,4 с, если босс жив и на месте.
                AffixEffects.After(0.4f, delegate ()
                {
                    // The null test uses Unity's destroyed-object check, so a boss removed in the
                    // meantime is skipped as well as a dead one.
                    if (owner == null || owner.IsDead())
                    {
                        return;
                    }

                    // The flag is raised just around the repeated call and cleared in finally, so
                    // an exception from the invoked method cannot leave Double Cast blocked for
                    // every later attack.
                    _again = true;
                    try
                    {
                        Trigger.Invoke(__instance, null);
                    }
                    finally
                    {
                        _again = false;
                    }
                });
            }
        }
    }
}
