// Stands in for the game's Trap: a snare with its armed and unarmed looks and the area it hits.
using UnityEngine;

public class Trap : MonoBehaviour
{
    public GameObject m_visualArmed;
    public GameObject m_visualUnarmed;
    public GameObject m_AOE;
}
