// Stand-in for the Unity engine (UnityEngine): meshes, renderers, materials, shaders, particle
// systems, audio, logging and the inspector attributes. Nothing is drawn or heard: each keeps what
// is set so that a run can read it. Written from the calls in src/, not the engine's code.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Serialization
{
    /// <summary>
    /// This attribute and the ones below drop their constructor arguments, so oldName, min, max or
    /// tooltip cannot be read back as they can in Unity.
    /// </summary>
    public sealed class FormerlySerializedAsAttribute : System.Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}

namespace UnityEngine
{
    public sealed class RangeAttribute : System.Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class TooltipAttribute : System.Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class HideInInspector : System.Attribute { }
    public sealed class ExecuteInEditMode : System.Attribute { }
    public sealed class ContextMenu : System.Attribute { public ContextMenu(string itemName) { } }

    public static class Debug
    {
        /// <summary>
        /// This writes to standard output and ignores context, where Unity logs to its console and
        /// links the entry to that object.
        /// </summary>
        public static void LogWarning(object message, Object context) => System.Console.WriteLine("Warning: " + message);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        /// <summary>
        /// The channel is ignored, so every channel overwrites uv. SetTriangles likewise ignores
        /// submesh and leaves bounds alone, where Unity recalculates them by default.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
                for (int i = 0; i < 3; i++) { min[i] = Mathf.Min(min[i], v[i]); max[i] = Mathf.Max(max[i], v[i]); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
    }

    /// <summary>
    /// Find never gives null, unlike Unity, which returns null for a shader name it cannot find.
    /// </summary>
    public sealed class Shader : Object
    {
        /// <summary>A blank placeholder of that name: the real shaders come with the asset bundle.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source)
        {
            shader = source.shader; color = source.color; name = source.name;
            floats = new Dictionary<string, float>(source.floats);
        }

        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // A null block throws here, whereas Unity clears the renderer's block when passed
            // null.
            block.floats.Clear();
            foreach (var pair in properties.floats) block.floats[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock destination)
        {
            destination.floats.Clear();
            foreach (var pair in block.floats) destination.floats[pair.Key] = pair.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum ParticleSystemRenderMode { Billboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemSimulationSpace { Local, World }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public ParticleSystemSortMode sortMode;
        public Mesh mesh;
    }

    /// <summary>Keeps its modules' settings and the particles emitted, which age and die each frame;
    /// they do not move.</summary>
    public sealed class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        readonly List<EmitParams> particles = new List<EmitParams>();
        readonly List<float> ages = new List<float>();

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public bool isPlaying { get; private set; }
        public int particleCount => particles.Count;

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Clear() { particles.Clear(); ages.Clear(); }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++) { particles.Add(emitParams); ages.Add(0); }
        }

        internal void Simulate(float dt)
        {
            if (!gameObject.activeInHierarchy) return;
            for (int i = particles.Count - 1; i >= 0; i--)
                if ((ages[i] += dt) >= particles[i].startLifetime) { particles.RemoveAt(i); ages.RemoveAt(i); }
        }

        internal override void Added()
        {
            all.Add(this);
            gameObject.AddComponent<ParticleSystemRenderer>();
        }

        internal override void Removed() => all.Remove(this);

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, rotation;
            public Color startColor;
        }

        public struct MinMaxCurve
        {
            public float multiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
        }

        public sealed class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public float startSpeed = 5, startLifetime = 5, startSize = 1;
        }

        public sealed class EmissionModule { public bool enabled = true; }
        public sealed class ShapeModule { public bool enabled = true; }

        public sealed class NoiseModule
        {
            public bool enabled, damping;
            public float strength, frequency, scrollSpeed;
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public Gradient color;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This stays playing until Stop, whereas Unity's isPlaying also turns false when the clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
