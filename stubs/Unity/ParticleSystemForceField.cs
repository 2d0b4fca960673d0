// Stands in for Unity's ParticleSystemForceField: keeps its range.
namespace UnityEngine
{
    public class ParticleSystemForceField : Behaviour
    {
        public float endRange;
    }
}
