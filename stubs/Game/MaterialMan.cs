// Stands in for the game's MaterialMan: keeps the shader values set on an object's materials until they are reset.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    private readonly Dictionary<(GameObject, int), Color> m_values = new Dictionary<(GameObject, int), Color>();

    private void Awake() => instance = this;

    public void SetValue(GameObject go, int nameID, Color value, bool shared)
    {
        m_values[(go, nameID)] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        m_values.Remove((go, nameID));
    }
}
