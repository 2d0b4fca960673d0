// Stands in for the game's ParticleIntensityScaler (the glow of an item by its level).
using UnityEngine;

public class ParticleIntensityScaler : MonoBehaviour
{
    public int maxQuality = 4;
    public float itemDropLevelMultiplier = 1f;
    public float intensity;
    public int lastItemDropLevel;

    public void SetQuality(int quality)
    {
        lastItemDropLevel = quality;
        ApplyIntensity();
    }

    public void ApplyIntensity() => EvaluateIntensityColor(intensity);

    public Color EvaluateIntensityColor(float intensity) => Color.white * intensity;
}
