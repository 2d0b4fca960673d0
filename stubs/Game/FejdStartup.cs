// Stands in for the game's start screen (FejdStartup).
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public Animator m_menuAnimator;

    public void Start()
    {
    }
}
