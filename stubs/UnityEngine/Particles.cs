// Stand-in for Unity's particle systems: a system keeps its settings (its modules write into it);
// no particle is ever made or drawn, so playing does nothing. Its renderer comes with it.
namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
        }

        public sealed class MainModule
        {
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
        }

        /// <summary>
        /// In Unity the modules are structs that write through to the system. Here each is a class
        /// the system holds, and CloneComponent gives the copy new ones.
        /// </summary>
        public MainModule main { get; private set; } = new();
        public EmissionModule emission { get; private set; } = new();
        public ShapeModule shape { get; private set; } = new();
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Play starts the system emitting.
        /// </summary>
        public void Play() { }

        internal override Object CloneComponent()
        {
            var copy = (ParticleSystem)base.CloneComponent();
            copy.main = new MainModule { startSpeed = main.startSpeed, startLifetime = main.startLifetime, startSize = main.startSize,
                startColor = main.startColor, maxParticles = main.maxParticles };
            copy.emission = new EmissionModule { rateOverTime = emission.rateOverTime };
            copy.shape = new ShapeModule { shapeType = shape.shapeType, angle = shape.angle, radius = shape.radius };
            return copy;
        }
    }
}
