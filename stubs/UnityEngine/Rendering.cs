// Stand-in for the game's Unity engine: shaders and their globals, materials, textures,
// meshes and renderers, render and quality settings, and the post-processing Volume.
// Nothing is drawn; every object keeps what is written to it.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Shader : Object
    {
        private static readonly string[] BuiltIn =
        {
            "Standard", "Sprites/Default", "UI/Default", "Unlit/Transparent",
            "Legacy Shaders/Particles/Alpha Blended", "Internal-Colored"
        };
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        public static Shader Find(string name)
        {
            if (!BuiltIn.Contains(name)) return null;
            if (!Found.TryGetValue(name, out Shader shader)) Found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalColor(int nameID, Color value) => Globals[nameID] = value;
        public static float GetGlobalFloat(int nameID) => Globals.TryGetValue(nameID, out object v) ? (float)v : 0f;
        public static Color GetGlobalColor(int nameID) => Globals.TryGetValue(nameID, out object v) ? (Color)v : default;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source) : this(source.shader) { CopyPropertiesFromMaterial(source); }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// True only for properties given a value on this material, unlike Unity, which answers
        /// from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => _props[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => _props.TryGetValue(Shader.PropertyToID(name), out object v) ? (float)v : 0f;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public Color GetColor(string name) => _props.TryGetValue(Shader.PropertyToID(name), out object v) ? (Color)v : default;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        // Values, keywords and render queue, as the engine copies them.
        public void CopyPropertiesFromMaterial(Material mat)
        {
            _props.Clear();
            foreach (var kv in mat._props) _props[kv.Key] = kv.Value;
            _keywords.Clear();
            _keywords.UnionWith(mat._keywords);
            renderQueue = mat.renderQueue;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => Colors[nameID] = value;
        public Color GetColor(int nameID) => Colors.TryGetValue(nameID, out Color c) ? c : default;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            _pixels = new Color[width * height];
        }

        public int width { get; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// The getters return the stored arrays themselves, so writing into one changes the mesh,
        /// unlike Unity, whose array getters return copies.
        /// </summary>
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Color[] colors { get; private set; } = new Color[0];
        public int[] triangles { get; private set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        public void MarkDynamic() { }
        public void SetVertices(Vector3[] inVertices) => vertices = (Vector3[])inVertices.Clone();
        /// <summary>
        /// The channel is ignored and uv is always filled, unlike Unity, which writes the given UV
        /// channel.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) => uv = (Vector2[])uvs.Clone();
        public void SetColors(Color[] inColors) => colors = (Color[])inColors.Clone();
        /// <summary>
        /// The submesh is ignored and the indices are not checked against the vertex count, unlike
        /// Unity, which reports out-of-range indices.
        /// </summary>
        public void SetTriangles(int[] inTriangles, int submesh) => triangles = (int[])inTriangles.Clone();

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            colors = new Color[0];
            triangles = new int[0];
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                for (int i = 0; i < 3; i++)
                {
                    min[i] = Mathf.Min(min[i], v[i]);
                    max[i] = Mathf.Max(max[i], v[i]);
                }
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        // Copies the block's values, as the engine does.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Colors.Clear();
            foreach (var kv in properties.Colors) _block.Colors[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Colors.Clear();
            foreach (var kv in _block.Colors) dest.Colors[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class ReflectionProbe : Behaviour { }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.CloseFit;
        public static float shadowDistance { get; set; } = 150f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : Object
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public class VolumeComponent
    {
        public bool active { get; set; } = true;
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value) { this.value = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f);
        public VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
    }
}
