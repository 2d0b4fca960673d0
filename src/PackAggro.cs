using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Pack aggro: when a player or one of their tamed beasts hits a wild creature, the other
    // same-kind creatures around it join the fight too. Their own AI keeps them fighting once
    // their target is set.
    internal static class PackAggro
    {
        private const string Section = "PackAggro";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius, _cooldown;
        private static ConfigEntry<int> _maxJoin;
        private static float _pruneAt;

        /// <summary>
        /// An unbound setting means the feature is off.
        /// </summary>
        private static bool Enabled => _enabled != null && _enabled.Value;

        internal static void Bind(ConfigFile config)
        {
            int order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, a wild creature you or your beasts hit calls its kin around into the fight (the same kind: greydwarfs, draugrs, fulings...). Pulling them one by one no longer works. The server value wins. RU: Если true, дикий моб, которого ударили вы или ваши звери, зовёт в бой сородичей вокруг (того же рода: серые карлики, драугры, фулинги...). Выманивать по одному больше не выйдет. Решает сервер.",
                synced: true, order: order++);
            _radius = ConfigCategories.BindConfig(config, Section, "Radius", 18f,
                "EN: Meters around the hit creature its kin join from. RU: Из скольких метров вокруг ударенного моба приходят сородичи.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(3f, 60f));
            _maxJoin = ConfigCategories.BindConfig(config, Section, "MaxJoin", 8,
                "EN: Most kin one call brings. RU: Сколько сородичей больше всего приходит на один зов.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 50));
            _cooldown = ConfigCategories.BindConfig(config, Section, "CooldownSeconds", 3f,
                "EN: Seconds before the same creature calls again. RU: Через сколько секунд тот же моб может позвать снова.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0.5f, 60f));
        }

        // "Same kind": the creature group where the setup has one, else the prefab name.
        private static string KinOf(Character character) =>
            string.IsNullOrEmpty(character.m_group) ? Utils.GetPrefabName(character.gameObject) : character.m_group;

        // Only the owner of a creature's network object sets its target.
        private static readonly System.Action<MonsterAI, Character> SetTarget =
            Shared.BindMethod<System.Action<MonsterAI, Character>>(AccessTools.Method(
                typeof(MonsterAI), nameof(MonsterAI.SetTarget), new[] { typeof(Character) }));

        /// <summary>
        /// The field is private; it is read through a field reference that may be null, which the
        /// loop checks.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");

        // The time each creature may call again.
        private static readonly Dictionary<Character, float> Ready = new Dictionary<Character, float>();

        // After a hit lands: the attacker is a player or a tamed beast, the hit one a wild,
        // non-boss monster. Kin within the radius that have no target yet join in.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CallPatch
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                // Players, tamed creatures and creatures without a MonsterAI never call their kin.
                if (!Enabled || hit == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed() || !(__instance.GetBaseAI() is MonsterAI)) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == __instance) return;                       // fall damage and self-hits don't count
                // Only hits from players or tamed beasts count, and a boss never calls.
                if ((!attacker.IsPlayer() && !attacker.IsTamed()) || Plugin.IsBoss(__instance)) return;

                float now = Time.time;
                if (Ready.TryGetValue(__instance, out float next) && now < next) return;      // this creature just called
                // The cooldown starts even when no kin join. With the default of 3 s, the next
                // call can come 3 s later.
                Ready[__instance] = now + Mathf.Clamp(_cooldown?.Value ?? 3f, 0.5f, 60f);

                if (now >= _pruneAt)                                               // drop calls of creatures long gone
                {
                    // The scan of the dictionary runs at most once every 30 s.
                    _pruneAt = now + 30f;
                    var done = new List<Character>();
                    foreach (var pair in Ready)
                        if (pair.Key == null || pair.Value < now) done.Add(pair.Key);
                    foreach (Character gone in done) Ready.Remove(gone);
                }

                string kin = KinOf(__instance);
                // Distances are compared squared, so 18 m is tested against 324.
                float r = Mathf.Clamp(_radius?.Value ?? 18f, 3f, 60f);
                int left = Mathf.Clamp(_maxJoin?.Value ?? 8, 1, 50);
                Vector3 center = __instance.transform.position;
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (left <= 0) break;
                    if (other == null || other == __instance || other.IsPlayer() || other.IsTamed() || other.IsDead()) continue;
                    if ((other.transform.position - center).sqrMagnitude > r * r) continue;
                    // Creatures that already have a target keep it. Bosses and other kinds are
                    // skipped.
                    if (!(other.GetBaseAI() is MonsterAI ai) || ai.GetTargetCreature() != null || KinOf(other) != kin || Plugin.IsBoss(other)) continue;
                    // Each joiner counts toward the limit, whether or not this copy owns it.
                    left--;
                    // The owner sets the target; every copy is alerted.
                    ZNetView view = ViewRef != null ? ViewRef(other) : null;
                    // Only the owner sets the target; on other copies the creature is only
                    // alerted.
                    if (view != null && view.IsValid() && view.IsOwner() && SetTarget != null) SetTarget(ai, attacker);
                    ai.Alert();
                }
            }
        }
    }
}
