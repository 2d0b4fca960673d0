// Stands in for the game's BaseAI (a creature's brain: what it follows, where it moves, whether it is alerted).
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_passiveAggresive;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public Vector3 m_randomMoveTarget;
    public float m_randomMoveUpdateTimer;
    public bool m_reachedRandomMoveTarget;

    public bool m_alerted;
    public bool m_sleeping;
    public GameObject m_follow;
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public Vector3 m_moveTarget;
    public Vector3 m_lookTarget;
    public float m_riderSkill;
    public DateTime m_spawnTime = DateTime.Now;

    protected virtual void Awake()
    {
        BaseAIInstances.Add(this);
        m_spawnTime = DateTime.Now;
    }

    protected virtual void OnDestroy() => BaseAIInstances.Remove(this);

    public virtual bool UpdateAI(float dt) => true;

    public void SetAlerted(bool alert) => m_alerted = alert;

    public void Alert() => SetAlerted(true);

    public bool IsAlerted() => m_alerted;

    public virtual Character GetTargetCreature() => null;

    public bool IsSleeping() => m_sleeping;

    public float GetRiderSkill() => m_riderSkill;

    public void SetPatrolPoint()
    {
        m_patrolPoint = transform.position;
        m_patrol = true;
    }

    public void ResetPatrolPoint() => m_patrol = false;

    public void Follow(GameObject go, float dt) => m_follow = go;

    /// <summary>
    /// Only records the target; unlike the game, nothing moves or finds a path.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_moveTarget = point;
        return Vector3.Distance(transform.position, point) <= dist;
    }

    public void MoveTowards(Vector3 dir, bool run) => m_moveTarget = transform.position + dir;

    public void StopMoving() => m_moveTarget = transform.position;

    public void LookAt(Vector3 point) => m_lookTarget = point;

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted) => m_lookTarget == point;

    /// <summary>
    /// Empty here, so the creature never wanders as it does in the game.
    /// </summary>
    public void RandomMovement(float dt) { }

    public void ResetRandomMovement()
    {
        m_randomMoveUpdateTimer = 0f;
        m_reachedRandomMoveTarget = true;
    }

    /// <summary>
    /// Distance only: the game's sight check also uses the view angle and line of sight.
    /// </summary>
    public bool CanSeeTarget(Character target) =>
        target != null && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;

    public TimeSpan GetTimeSinceSpawned() => DateTime.Now - m_spawnTime;

    // A tamed creature is on the players' side.
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && SideOf(a) != SideOf(b);

    private static Character.Faction SideOf(Character character) => character.IsTamed() ? Character.Faction.Players : character.GetFaction();

    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, Character target, bool passiveAggresive) =>
        target != null && Vector3.Distance(eyePoint, target.transform.position) <= Mathf.Max(hearRange, viewRange);

    public static Character FindClosestCreature(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, bool passiveAggresive, bool includePlayers = true, bool includeTamed = true,
        bool includeEnemies = true, List<Character> onlyTargets = null)
    {
        Character closest = null;
        // The include flags and IsEnemy are not applied here, so friends, tamed creatures and
        // players all count.
        foreach (Character character in onlyTargets ?? Character.GetAllCharacters())
        {
            if (character == null || character.transform == me) continue;
            if (!CanSenseTarget(me, eyePoint, hearRange, viewRange, viewAngle, alerted, mistVision, character, passiveAggresive)) continue;
            if (closest == null || Vector3.Distance(eyePoint, character.transform.position) < Vector3.Distance(eyePoint, closest.transform.position))
                closest = character;
        }
        return closest;
    }
}
