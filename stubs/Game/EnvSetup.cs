// Stands in for the game's EnvSetup: one kind of weather, by name, with its day colours.
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public Color m_sunColorDay = Color.white;
    public float m_lightIntensityDay = 1f;
    public Color m_ambColorDay = Color.white;
    public Color m_fogColorSunDay = Color.white;
    public float m_sunAngle;
}
