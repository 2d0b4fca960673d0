// Stands in for the game's MonsterAI (a hostile creature's brain: its target and follow target).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// UpdateAI always returns true, UpdateTarget does nothing, and DoAttack succeeds for any non-null
/// target. SetFollowTarget writes the followed player's name, or an empty string, to the ZDO.
/// MakeTame tames the creature and clears its target.
/// </summary>
public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public EffectList m_alertedEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceSensedTargetCreature;
    public bool m_despawnInDay;
    public bool m_eventCreature;
    public bool m_huntPlayer;

    public override bool UpdateAI(float dt) => true;

    public void UpdateTarget(float dt) { }

    public bool DoAttack(Character target) => target != null;

    public void SetTarget(Character attacker) => m_targetCreature = attacker;

    public override Character GetTargetCreature() => m_targetCreature;

    public GameObject GetFollowTarget() => m_follow;

    // The creature keeps the name of the player it follows on its ZDO.
    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        ZNetView view = GetComponent<ZNetView>();
        Player player = go != null ? go.GetComponent<Player>() : null;
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_follow, player != null ? player.GetPlayerName() : "");
    }

    public void MakeTame()
    {
        Character character = GetComponent<Character>();
        if (character != null) character.SetTamed(true);
        m_targetCreature = null;
    }

    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;

    public void SetEventCreature(bool despawn) => m_eventCreature = despawn;

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
}
