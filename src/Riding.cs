using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace QUAVETO
{
    // Riding a saddled beast: a faster run that grows with the rider's own Riding skill, and riding
    // XP a second at a walk and at a run.
    internal static class Riding
    {
        private const string Section = "Riding";

        // The game's own factor for a running beast: 1 + rider skill * 0.25.
        private const float VanillaRunShare = 0.25f;

        private static ConfigEntry<float> _runSpeed;   // percent more run speed at Riding level 100
        private static ConfigEntry<float> _walkXp;     // Riding XP a second, walking
        private static ConfigEntry<float> _runXp;      // Riding XP a second, running (game: 1)
        private static ConfigEntry<float> _beastDamage; // percent more beast damage at Riding level 100

        /// <summary>
        /// Percent to fraction, clamped to 0..3, so 60 gives 0.6. Before Bind it falls back to 60.
        /// </summary>
        internal static float RunShare
        {
            get { return Mathf.Clamp(_runSpeed?.Value ?? 60f, 0f, 300f) / 100f; }
        }
        internal static float DamageShare
        {
            get { return Mathf.Clamp(_beastDamage?.Value ?? 30f, 0f, 300f) / 100f; }
        }

        // The ridden beast's damage multiplier, growing with the rider's skill. 1 for a riderless
        // beast.
        internal static float DamageFactor(Character beast)
        {
            if (beast == null || !beast.HaveRider())
            {
                return 1f;
            }
            BaseAI ai = beast.GetBaseAI();
            if (ai == null)
            {
                return 1f;
            }
            // Rider skill is a 0..1 fraction, with level 100 being 1. Skill 0.5 at 30% gives 1.15.
            return 1f + Mathf.Clamp01(ai.GetRiderSkill()) * DamageShare;
        }

        internal static void Bind(ConfigFile config)
        {
            _runSpeed = ConfigCategories.BindConfig(config, Section, "RunSpeedPercent", 60f,
                "EN: Percent more run speed of a saddled beast (lox, Askvin and the others you can ride) at the rider's Riding level 100; each level gives a hundredth of it (60: +0.6% a level). The game gives 25%; this takes its place. 0 = no bonus. The server value wins. RU: На сколько процентов быстрее бежит осёдланный зверь (локс, асквин и другие, на ком можно ездить) при навыке «Верховая езда» наездника 100; каждый уровень даёт сотую часть (60: +0,6% за уровень). В игре 25%; эта настройка заменяет их. 0 — без прибавки. Решает сервер.",
                order: 1, acceptableValues: new AcceptableValueRange<float>(0f, 300f));
            _walkXp = ConfigCategories.BindConfig(config, Section, "WalkXp", 0.5f,
                "EN: Riding skill experience for every second in the saddle at a walk (the game gives none). RU: Опыт навыка «Верховая езда» за каждую секунду в седле шагом (в игре — нисколько).",
                order: 2, acceptableValues: new AcceptableValueRange<float>(0f, 10f));
            _runXp = ConfigCategories.BindConfig(config, Section, "RunXp", 1f,
                "EN: Riding skill experience for every second in the saddle at a run (the game gives 1). RU: Опыт навыка «Верховая езда» за каждую секунду в седле бегом (в игре 1).",
                order: 3, acceptableValues: new AcceptableValueRange<float>(0f, 10f));
            _beastDamage = ConfigCategories.BindConfig(config, Section, "BeastDamagePercent", 30f,
                "EN: Percent more damage of a saddled beast's blows while you ride it, at your Riding level 100; each level gives a hundredth of it (30: +0.3% a level). 0 = no bonus. The server value wins. RU: На сколько процентов больше урон ударов осёдланного зверя, пока вы на нём едете, при навыке «Верховая езда» 100; каждый уровень даёт сотую часть (30: +0,3% за уровень). 0 — без прибавки. Решает сервер.",
                order: 4, acceptableValues: new AcceptableValueRange<float>(0f, 300f));
        }

        // Sadle's speed and skill timer are private. The speed enum is resolved by name; when it
        // cannot be, the game's own skill tick stays in place.
        private static object EnumValue(string name)
        {
            // Null when the field is missing, is not an enum, or lacks the name. Callers then keep
            // the game's behaviour.
            try { return SpeedField != null && SpeedField.FieldType.IsEnum ? System.Enum.Parse(SpeedField.FieldType, name) : null; }
            catch (System.ArgumentException) { return null; }
        }
        /// <summary>
        /// Declared above Walk and Run because static initializers run in text order and EnumValue
        /// reads SpeedField.
        /// </summary>
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Sadle), "m_speed");
        private static readonly AccessTools.FieldRef<Sadle, float> SkillTimer = Shared.FieldRef<Sadle, float>("m_raiseSkillTimer");
        private static readonly object Walk = EnumValue("Walk");
        private static readonly object Run = EnumValue("Run");

        // A ridden beast's run speed: the game's rider-skill share is replaced by RunSpeedPercent.
        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        private static class RunPatch
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (!__instance.HaveRider())
                {
                    return;
                }
                BaseAI ai = __instance.GetBaseAI();
                float skill = ai != null ? ai.GetRiderSkill() : 0f;
                if (skill > 0f)
                {
                    // The game's share is divided out and this one put in. At skill 0.5, 1.125
                    // becomes 1.3, so the result is multiplied by 1.3 / 1.125. At skill 0 both
                    // factors are 1, hence the skip.
                    float factor = 1f + skill * VanillaRunShare;
                    __result *= (1f + skill * RunShare) / factor;
                }
            }
        }

        // Riding XP once a second, by walking or running speed.
        [HarmonyPatch(typeof(Sadle), "UpdateRidingSkill")]
        private static class SkillPatch
        {
            private static bool Prefix(Sadle __instance, float dt)
            {
                // When the private members could not be resolved or there is no local player, the
                // game's own tick runs.
                if (SkillTimer == null || Walk == null || Run == null || Player.m_localPlayer == null)
                {
                    return true;
                }
                ref float timer = ref SkillTimer(__instance);
                timer += dt;
                if (timer <= 1f)
                {
                    // Returning false skips the game's tick, so the timer is kept here alone.
                    return false;
                }
                // Reset to zero rather than reduced by one, so the excess over a second is
                // dropped.
                timer = 0f;
                object speed = SpeedField.GetValue(__instance);
                // A speed that is neither Walk nor Run earns nothing, and an amount of 0 is not
                // raised.
                float amount = Walk.Equals(speed) ? (_walkXp?.Value ?? 0.5f)
                    : (Run.Equals(speed) ? (_runXp?.Value ?? 1f) : 0f);
                if (amount > 0f)
                {
                    Player.m_localPlayer.RaiseSkill(Skills.SkillType.Ride, amount);
                }
                return false;
            }
        }
    }
}
