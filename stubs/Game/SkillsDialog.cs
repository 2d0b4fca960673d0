// Stands in for the game's skills window (SkillsDialog): one row for each skill.
using System.Collections.Generic;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();
}
