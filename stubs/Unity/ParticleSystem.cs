// Stands in for UnityEngine.ParticleSystem and its modules: keeps the module settings src reads and writes; emits nothing.
namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, TwoConstants }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Cone, Box }

    public class ParticleSystem : Component
    {
        MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        MinMaxCurve _startSpeed = new MinMaxCurve(5f), _startLifetime = new MinMaxCurve(5f);
        MinMaxCurve _rateOverTime = new MinMaxCurve(10f), _rateOverDistance = new MinMaxCurve(0f);
        float _startSpeedMultiplier = 1f;
        ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        bool _emissionEnabled = true;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        float _angle = 25f, _randomDirectionAmount;
        Vector3 _shapePosition, _shapeScale = Vector3.one;


        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public float startSpeedMultiplier { get => _s._startSpeedMultiplier; set => _s._startSpeedMultiplier = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public ParticleSystemScalingMode scalingMode { get => _s._scalingMode; set => _s._scalingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emissionEnabled; set => _s._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _s._rateOverDistance; set => _s._rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public float angle { get => _s._angle; set => _s._angle = value; }
            public float randomDirectionAmount { get => _s._randomDirectionAmount; set => _s._randomDirectionAmount = value; }
            public Vector3 position { get => _s._shapePosition; set => _s._shapePosition = value; }
            public Vector3 scale { get => _s._shapeScale; set => _s._shapeScale = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
