// Stands in for the game's VisEquipment: where a character's equipped items are shown on its body.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public GameObject m_rightItemInstance;
}
