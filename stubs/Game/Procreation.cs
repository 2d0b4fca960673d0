// Stands in for the game's Procreation (a tamed creature's breeding).
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private int m_lovePoints;
    private bool m_pregnant;
    private float m_pregnantSince;

    private void Start() => InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);

    // A tamed creature with a partner near and room for more of its kind gains love; with enough it may get pregnant, and
    // once the pregnancy has run its offspring is born beside it.
    public void Procreate()
    {
        Character character = GetComponent<Character>();
        if (character == null || !character.IsTamed() || m_offspring == null) return;
        if (m_pregnant)
        {
            if (Time.time - m_pregnantSince < m_pregnancyDuration) return;
            m_pregnant = false;
            Instantiate(m_offspring, transform.position + transform.forward * m_spawnOffset, transform.rotation);
            return;
        }
        string kind = Utils.GetPrefabName(gameObject);
        string young = Utils.GetPrefabName(m_offspring);
        int near = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            string name = Utils.GetPrefabName(other.gameObject);
            if (name != kind && name != young) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= m_totalCheckRange) near++;
            if (other != character && name == kind && distance <= m_partnerCheckRange) partner = true;
        }
        if (near >= m_maxCreatures || !partner || ++m_lovePoints < m_requiredLovePoints) return;
        m_lovePoints = 0;
        if (Random.value > m_pregnancyChance) return;
        m_pregnant = true;
        m_pregnantSince = Time.time;
    }
}
