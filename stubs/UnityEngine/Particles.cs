// Stand-in for the Unity engine (UnityEngine): particle systems and their module settings.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, ConeVolume, Circle, SingleSidedEdge, MeshRenderer, SkinnedMeshRenderer, BoxShell, BoxEdge, Donut, Rectangle, Sprite, SpriteRenderer }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemGradientMode { Color, Gradient }

    public class ParticleSystemRenderer : Renderer { }

    // Module handles are structs pointing at their system; their setters write into its settings.
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public MinMaxCurve startSize = 1f, startLifetime = 5f, startSpeed = 5f;
            public int maxParticles = 1000;
            public bool loop = true, playOnAwake = true;

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, normalOffset, meshSpawnSpread;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public MeshRenderer meshRenderer;
            public ParticleSystemMeshShapeType meshShapeType;
            public ParticleSystemShapeMultiModeValue meshSpawnMode;
            public MinMaxCurve meshSpawnSpeed = 1f;

            public bool emissionEnabled = true;
            public float rateOverTime = 10f, rateOverDistance;

            public bool customEnabled;
            public ParticleSystemCustomDataMode[] customModes = new ParticleSystemCustomDataMode[2];
            public MinMaxGradient[] customColors = { new MinMaxGradient(Color.white), new MinMaxGradient(Color.white) };

            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = new MinMaxGradient(new Gradient());
        }

        /// <summary>
        /// The settings only hold values: this stub has no Play, Stop or simulation and never emits
        /// particles, unlike Unity's ParticleSystem.
        /// </summary>
        [SerializeField] internal Settings m_Settings = new Settings();

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        [Serializable]
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            [SerializeField] Color m_Color;
            [SerializeField] Gradient m_Gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; m_Color = color; m_Gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; m_Color = default; m_Gradient = gradient; }
            public Color color { get => m_Color; set => m_Color = value; }
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            Settings S => _ps.m_Settings;
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            Settings S => _ps.m_Settings;
            public bool enabled { get => S.shapeEnabled; set => S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
            public Vector3 position { get => S.shapePosition; set => S.shapePosition = value; }
            public Vector3 rotation { get => S.shapeRotation; set => S.shapeRotation = value; }
            public Vector3 scale { get => S.shapeScale; set => S.shapeScale = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => S.skinnedMeshRenderer; set => S.skinnedMeshRenderer = value; }
            public MeshRenderer meshRenderer { get => S.meshRenderer; set => S.meshRenderer = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => S.meshShapeType; set => S.meshShapeType = value; }
            public float normalOffset { get => S.normalOffset; set => S.normalOffset = value; }
            public ParticleSystemShapeMultiModeValue meshSpawnMode { get => S.meshSpawnMode; set => S.meshSpawnMode = value; }
            public MinMaxCurve meshSpawnSpeed { get => S.meshSpawnSpeed; set => S.meshSpawnSpeed = value; }
            public float meshSpawnSpread { get => S.meshSpawnSpread; set => S.meshSpawnSpread = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            Settings S => _ps.m_Settings;
            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public float rateOverTimeMultiplier { get => S.rateOverTime; set => S.rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => S.rateOverDistance; set => S.rateOverDistance = value; }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem _ps;
            internal CustomDataModule(ParticleSystem ps) { _ps = ps; }
            Settings S => _ps.m_Settings;
            public bool enabled { get => S.customEnabled; set => S.customEnabled = value; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => S.customModes[(int)stream];
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => S.customColors[(int)stream];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => S.customColors[(int)stream] = gradient;
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            Settings S => _ps.m_Settings;
            public bool enabled { get => S.colorEnabled; set => S.colorEnabled = value; }
            public MinMaxGradient color { get => S.colorOverLifetime; set => S.colorOverLifetime = value; }
        }
    }
}
