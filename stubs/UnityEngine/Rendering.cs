// Stand-in for Unity's rendering data holders: textures, sprites, PNG loading (size from the
// header), shaders, materials, meshes, renderers, colliders, audio sources, gradients and particle
// systems. Nothing is drawn; values set are stored and read back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off,
        Front,
        Back
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        private static Texture2D? s_white;
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4);
                    Array.Fill(s_white.m_pixels, new Color32(255, 255, 255, 255));
                }
                return s_white;
            }
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        /// <summary>
        /// An array of any length is taken and replaces the pixels. Unity rejects an array whose
        /// length does not match the texture size.
        /// </summary>
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        public void SetPixels(Color[] colors) => m_pixels = Array.ConvertAll(colors, c => (Color32)c);

        /// <summary>
        /// Does nothing; in Unity this uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true)
        {
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color32[w * h];
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] s_pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the image size from a PNG header; the pixels are not decoded and stay clear.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted, while Unity's LoadImage also reads JPG.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(s_pngSignature)) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are dropped, whereas Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Shader : Object
    {
        private static readonly string[] s_builtIn = { "UI/Default", "Sprites/Default", "Standard", "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended" };
        /// <summary>
        /// Every shader reports just these two properties, so HasProperty is false for any other
        /// name, whatever the shader.
        /// </summary>
        internal readonly HashSet<string> m_properties = new HashSet<string> { "_MainTex", "_Color" };

        /// <summary>
        /// Each call makes a new Shader, so two finds of one name compare unequal under Object's
        /// ==. Unity returns the same loaded shader.
        /// </summary>
        public static Shader? Find(string name) => Array.IndexOf(s_builtIn, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader? shader)
        {
            this.shader = shader;
        }

        public Shader? shader { get; }
        public Texture? mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 mainTextureOffset { get; set; }
        /// <summary>
        /// Fixed at 2000 whatever the shader. Unity reports the shader's own queue until one is
        /// set, such as 3000 for a transparent shader.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => shader != null && shader.m_properties.Contains(name);
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetInt(string name, int value) => m_values[name] = value;
        /// <summary>
        /// Only reads values stored under the name, and no setter here stores a texture, so this
        /// gives null even after mainTexture is set. In Unity, mainTexture is the _MainTex texture.
        /// </summary>
        public Texture? GetTexture(string name) => m_values.TryGetValue(name, out object? v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public class Mesh : Object
    {
        /// <summary>
        /// A public array, so writing vertices[i] changes the mesh. In Unity the vertices getter
        /// returns a copy that must be assigned back.
        /// </summary>
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Color[] colors = Array.Empty<Color>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        internal Vector3 m_boundsMin;
        internal Vector3 m_boundsMax;

        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            m_boundsMin = m_boundsMax = vertices[0];
            foreach (Vector3 v in vertices)
            {
                m_boundsMin = new Vector3(MathF.Min(m_boundsMin.x, v.x), MathF.Min(m_boundsMin.y, v.y), MathF.Min(m_boundsMin.z, v.z));
                m_boundsMax = new Vector3(MathF.Max(m_boundsMax.x, v.x), MathF.Max(m_boundsMax.y, v.y), MathF.Max(m_boundsMax.z, v.z));
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh? sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A plain field shared as assigned. Unity's material getter gives each renderer its own
        /// copy of the material.
        /// </summary>
        public Material? material;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;
        public Vector3 center;
    }

    public class LODGroup : Component
    {
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public float maxDistance = 500f;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        Mesh
    }

    public enum ParticleSystemMeshShapeType
    {
        Vertex,
        Edge,
        Triangle
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Mesh
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public int sortingOrder;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [NonSerialized] private bool m_playing;
        [NonSerialized] private bool m_paused;
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        public bool isPlaying => m_playing;
        public bool isPaused => m_paused;

        public void Play()
        {
            m_playing = true;
            m_paused = false;
        }

        public void Pause()
        {
            m_playing = false;
            m_paused = true;
        }

        /// <summary>
        /// Both arguments are ignored and only the flags change. Unity stops children when
        /// withChildren is set and clears live particles for StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            m_playing = false;
            m_paused = false;
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient? gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public class MainModule
        {
            public bool loop { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public class ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public Mesh? mesh { get; set; }
            public ParticleSystemMeshShapeType meshShapeType { get; set; }
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }
    }
}
