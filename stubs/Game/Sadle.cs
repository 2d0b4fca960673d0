// Stands in for the game's Sadle (the saddle a rider sits in).
using UnityEngine;

public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Walk, Run }

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;

    public Speed m_speed;
    public Vector3 m_controlDir;
    public float m_raiseSkillTimer;
    public float m_staminaRegenTimer;
    public float m_stamina = 100f;
    public long m_user;

    public Character GetCharacter() => GetComponentInParent<Character>();

    public Tameable GetTameable() => GetComponentInParent<Tameable>();

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public bool HaveValidUser() => m_user != 0L;

    public bool UpdateRiding(float dt) => HaveValidUser();

    /// <summary>
    /// Stamina never changes in this stub, unlike the game's saddle, which regains it over time.
    /// </summary>
    public void UpdateStamina(float dt) { }

    public void UpdateRidingSkill(float dt) => m_raiseSkillTimer += dt;
}
