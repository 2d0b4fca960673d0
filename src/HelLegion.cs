/*
 * Runs an ability that opens a gate behind the mage. The gate releases skeletons of two
 * alternating forms at a fixed pace for a limited time, and the mage then keeps those skeletons
 * close and sets them on enemies. Activate hands OpenGate to BloodServants.Cast; OpenGate fixes
 * the gate's place, spawn count and per-form stats and stores it in Open. A postfix on the local
 * player's FixedUpdate spawns from the gate when its time comes and every half second calls Lead.
 * Lead drops lost skeletons, unsummons those beyond the leash and points idle ones at the nearest
 * enemy within Radius of the mage. The lists are static, and the patch reaches the ability through
 * _instance.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace QUAVETO;

internal sealed class HelLegion : Ability
{
    /// <summary>
    /// Reads and writes MonsterAI's current target field; Lead checks it for null before use.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character?> TargetRef =
        Shared.FieldRef<MonsterAI, Character?>("m_targetCreature");

    /// <summary>
    /// Holds at most one gate, since OpenGate clears it before adding.
    /// </summary>
    private static readonly List<Gate> Open = new();
    /// <summary>
    /// Skeletons spawned by the gate that Lead still steers.
    /// </summary>
    private static readonly List<Character> Legion = new();
    /// <summary>
    /// Reused buffer for GetCharactersInRange, cleared at the start of each Lead.
    /// </summary>
    private static readonly List<Character> Near = new();
    /// <summary>
    /// Set by the constructor so the static Harmony patch can reach the configured values.
    /// </summary>
    private static HelLegion? _instance;
    /// <summary>
    /// Time.time after which Lead may run again; the tick moves it half a second ahead.
    /// </summary>
    private static float _nextLead;

    internal HelLegion() : base("HelLegion", "ability_hel_legion") => _instance = this;

    protected override float DefaultCost => 100f;

    protected override float DefaultCooldown => 70f;

    protected override bool OwnCooldown => true;

    protected override string English => "Hel's Legion";

    protected override string Russian => "Легион Хель";

    /// <summary>
    /// Each getter falls back to the default while its entry is unbound and clamps to the same
    /// range the entry accepts.
    /// </summary>
    private float Seconds => Mathf.Clamp(_seconds?.Value ?? 30f, 2f, 60f);

    private float Interval => Mathf.Clamp(_interval?.Value ?? 3f, 0.5f, 10f);

    private float Life => Mathf.Clamp(_life?.Value ?? 20f, 3f, 120f);

    /// <summary>
    /// Percent turned into a factor of at least 0.05: 50 gives 0.5.
    /// </summary>
    private float Share => Mathf.Max(0.05f, (_share?.Value ?? 50f) / 100f);

    private float Radius => Mathf.Clamp(_radius?.Value ?? 50f, 5f, 100f);

    private float Leash => Mathf.Clamp(_leash?.Value ?? 60f, 10f, 150f);

    /// <summary>
    /// Skeletons per gate: 30 s at one every 3 s gives 10, at one every 2.5 s gives 12. The small
    /// addition keeps a quotient like 9.9999 from flooring to 9, and at least one always spawns.
    /// </summary>
    private int Count => Mathf.Max(1, Mathf.FloorToInt(Seconds / Interval + 0.001f));

    [UsedImplicitly]
    private ConfigEntry<float>? _seconds, _interval, _life, _share, _radius, _leash;

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
        _seconds = config.BindConfig(section, "HelLegionSeconds", 30f,
            "EN: Seconds the gate stays open. RU: Сколько секунд открыты врата.",
            true, order++, new AcceptableValueRange<float>(2f, 60f));
        _interval = config.BindConfig(section, "HelLegionInterval", 3f,
            "EN: Seconds between two skeletons. RU: Через сколько секунд выходит следующий скелет.",
            true, order++, new AcceptableValueRange<float>(0.5f, 10f));
        _life = config.BindConfig(section, "HelLegionLifetime", 20f,
            "EN: Seconds each skeleton fights before it crumbles. RU: Сколько секунд сражается каждый скелет, прежде чем рассыпаться.",
            true, order++, new AcceptableValueRange<float>(3f, 120f));
        _share = config.BindConfig(section, "HelLegionPower", 50f,
            "EN: Health and blows of the legion's skeletons in percent of the servants' (the runes count for both). RU: Здоровье и удары скелетов легиона в процентах от прислужников (руны действуют на тех и других).",
            true, order++, new AcceptableValueRange<float>(5f, 300f));
        _radius = config.BindConfig(section, "HelLegionRadius", 50f,
            "EN: Meters around the mage within which the legion's skeletons attack every enemy. RU: В скольких метрах вокруг мага скелеты легиона нападают на всех врагов.",
            true, order++, new AcceptableValueRange<float>(5f, 100f));
        _leash = config.BindConfig(section, "HelLegionLeash", 60f,
            "EN: Meters a legion skeleton may fall behind the mage before it vanishes. RU: На сколько метров скелет легиона может отстать от мага, прежде чем исчезнет.",
            true, order++, new AcceptableValueRange<float>(10f, 150f));
        Shared.ForceOnce(_interval, 2.5f, "2.0.73b");
        Shared.ForceOnce(_seconds, 30f, "2.0.73f");
        Shared.ForceOnce(_life, 30f, "2.0.73f");
        Shared.ForceOnce(_share, 50f, "2.0.73f");
        Shared.ForceOnce(_interval, 3f, "2.0.77");
        Shared.ForceOnce(_life, 20f, "2.0.77");
    }

    /// <summary>
    /// Fails without the servant prefabs; otherwise Cast decides and calls OpenGate with the
    /// player.
    /// </summary>
    internal override bool Activate(Player player) =>
        BloodServants.Prefabs() != null && BloodServants.Cast(player, OpenGate);

    private void OpenGate(Player player)
    {
        Transform transform = player.transform;
        // The gate stands 2.5 m behind the mage.
        Vector3 at = transform.position - transform.forward * 2.5f;
        // NextAt starts at now, so the first skeleton comes on the next tick.
        Gate gate = new()
        {
            At = at,
            Left = Count,
            NextAt = Time.time,
            Health = new float[2],
            Hit = new float[2],
        };
        for (int form = 0; form < 2; form++)
        {
            // Health and blow for each form are computed once, at casting, scaled by Share, and
            // used for every skeleton this gate releases.
            BloodServants.Stats(player, form, Share, out gate.Health[form], out gate.Hit[form], out _);
        }
        // A new cast replaces a gate still open; skeletons already out stay in Legion.
        Open.Clear();
        Open.Add(gate);
        // The portal effect outlives the open time by one second.
        WorldFx.Copy("portal_wood", at, transform.eulerAngles.y, 1f, Seconds + 1f);
        WorldFx.FlashAll(at, new Color(0.5f, 0.85f, 1f), 12f, 5f, 1.5f);
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class TickPatch
    {
        [UsedImplicitly]
        private static void Postfix(Player __instance)
        {
            // Runs only for the local player and only while a gate or a skeleton is tracked.
            if ((Open.Count == 0 && Legion.Count == 0) || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (__instance.IsDead() || _instance == null)
            {
                // On death the lists are emptied; the skeletons are not unsummoned here, only no
                // longer led.
                Open.Clear();
                Legion.Clear();
                return;
            }
            HelLegion ability = _instance;
            if (Legion.Count > 0 && Time.time >= _nextLead)
            {
                _nextLead = Time.time + 0.5f;
                ability.Lead(__instance);
            }
            Gate? gate = Open.Count > 0 ? Open[0] : null;
            if (gate == null || Time.time < gate.NextAt)
            {
                return;
            }
            // Adding to NextAt instead of Time.time keeps the pace steady; after a lag, overdue
            // skeletons come on successive ticks.
            gate.NextAt += ability.Interval;
            // A slot is used up even when Spawn returns null.
            --gate.Left;
            Vector3 spot = gate.At + new Vector3(Random.Range(-0.8f, 0.8f), 0f, Random.Range(-0.8f, 0.8f));
            // Forms alternate 0, 1, 0, 1, starting from 0.
            int form = gate.Next++ % 2;
            Character? servant = BloodServants.Spawn(__instance, form, spot, 0L, ability.Life,
                gate.Health[form], gate.Hit[form]);
            if (servant != null)
            {
                MonsterAI brain = servant.GetComponent<MonsterAI>();
                if (brain != null)
                {
                    // Ranges are only raised, never lowered, so the skeleton can see foes across
                    // the whole Radius.
                    brain.m_viewRange = Mathf.Max(brain.m_viewRange, ability.Radius);
                    brain.m_alertRange = Mathf.Max(brain.m_alertRange, ability.Leash);
                }
                Legion.Add(servant);
            }
            // Closing the gate leaves the tick running while Legion still has members.
            if (gate.Left <= 0)
            {
                Open.Clear();
            }
        }
    }

    /// <summary>The skeletons follow the mage and fall on every enemy near him.</summary>
    private void Lead(Player player)
    {
        // Radius and leash are measured from the mage, not from the skeleton.
        Vector3 mine = player.transform.position;
        float radius = Radius;
        float leash = Leash;
        Near.Clear();
        bool fetched = false;
        // Walks backwards so RemoveAt does not skip members.
        for (int i = Legion.Count - 1; i >= 0; i--)
        {
            Character? member = Legion[i];
            ZNetView? netView = member != null ? member.GetComponent<ZNetView>() : null;
            // Members that are dead, destroyed or no longer owned here are dropped from tracking
            // without being unsummoned.
            if (member == null || member.IsDead() || netView == null || !netView.IsValid()
                || !netView.IsOwner())
            {
                Legion.RemoveAt(i);
                continue;
            }
            // Beyond the leash the skeleton is removed and unsummoned.
            if (Vector3.Distance(member.transform.position, mine) > leash)
            {
                Legion.RemoveAt(i);
                BloodServants.Unsummon(member);
                continue;
            }
            MonsterAI? brain = member.GetComponent<MonsterAI>();
            if (brain == null || TargetRef == null)
            {
                continue;
            }
            Character? target = TargetRef(brain);
            // A living target within Radius of the mage is kept, even if another enemy is nearer.
            if (target != null && !target.IsDead() && Vector3.Distance(target.transform.position, mine) <= radius)
            {
                continue;
            }
            // Characters in range are fetched at most once per Lead, and only when some skeleton
            // needs a target.
            if (!fetched)
            {
                fetched = true;
                Character.GetCharactersInRange(mine, radius, Near);
            }
            Character? foe = null;
            float near = float.MaxValue;
            foreach (Character candidate in Near)
            {
                // Skips players, dead characters, those flagged m_aiSkipTarget, and anything that
                // is not an enemy of this skeleton.
                if (candidate == null || candidate.IsDead() || candidate.IsPlayer()
                    || candidate.m_aiSkipTarget || !BaseAI.IsEnemy(member, candidate))
                {
                    continue;
                }
                // Nearness is measured to the skeleton itself, though the candidates come from
                // around the mage.
                float distance = Vector3.Distance(candidate.transform.position, member.transform.position);
                if (distance < near)
                {
                    near = distance;
                    foe = candidate;
                }
            }
            // With no foe found, the old target stays as it was.
            if (foe != null)
            {
                TargetRef(brain) = foe;
            }
        }
    }

    internal override string Numbers(Player player)
    {
        // Shows the swordsman's numbers (form 0) scaled by Share.
        BloodServants.Stats(player, 0, Share, out float health, out float hit, out _);
        return string.Format(Levels.L(
                "The gate stands {5} s: {0} skeletons, one every {1} s, each for {2} s, attacking every enemy within {6} m of you: a swordsman has {3} health and hits {4}.",
                "Врата стоят {5} с: {0} скелетов, по одному раз в {1} с, каждый на {2} с, нападают на всех врагов в {6} м от вас: у мечника {3} здоровья, удар {4}."),
            Count, Levels.Num(Interval), Levels.Num(Life), TalentNumbers.N(health), TalentNumbers.N(hit),
            Levels.Num(Seconds), Levels.Num(Radius));
    }

    /// <summary>
    /// One open gate: At is its spot, Left the skeletons still to come, Next counts spawns to
    /// alternate forms, NextAt is the time of the next spawn, and Health and Hit hold per-form
    /// values filled in by OpenGate.
    /// </summary>
    private sealed class Gate
    {
        internal Vector3 At;
        internal int Left;
        internal int Next;
        internal float NextAt;
        internal float[] Health = null!;
        internal float[] Hit = null!;
    }
}
