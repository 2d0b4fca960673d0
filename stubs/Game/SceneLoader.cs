// Stands in for the game's first scene loader (SceneLoader).
using UnityEngine;

public class SceneLoader : MonoBehaviour
{
    public bool _showLogos;

    public void Start()
    {
    }

    public void Update()
    {
    }
}
