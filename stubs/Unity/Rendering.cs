// Stand-in for Unity's engine: rendering (renderers, materials, shaders, textures, property blocks, lights).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        readonly List<Material> m_instances = new List<Material>();
        MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // Where the renderer is in the world; a test sets it.
        public Bounds bounds { get; set; }

        // The getter hands out a copy of the array, as Unity does.
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        // material and materials give this renderer its own copies of the shared materials, made on first use.
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        Material Own(int i)
        {
            if (i >= m_materials.Length || m_materials[i] == null || m_instances.Contains(m_materials[i])) return i < m_materials.Length ? m_materials[i] : null;
            var copy = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
            m_instances.Add(copy);
            return m_materials[i] = copy;
        }

        // The renderer keeps a copy of the block it is given.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties == null ? null : new MaterialPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_block != null) foreach (var p in m_block.m_values) dest.m_values[p.Key] = p.Value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// Each shader knows only the properties listed here, so HasProperty is false for any other
        /// name; Unity's Standard shader has many more, such as _Cutoff and _OcclusionMap, which
        /// read as missing here.
        /// </summary>
        static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", 2000, "_Color", "_MainTex", "_EmissionColor", "_BumpMap", "_Glossiness", "_Metallic"),
            ["Sprites/Default"] = new Shader("Sprites/Default", 3000, "_MainTex", "_Color"),
            ["Unlit/Color"] = new Shader("Unlit/Color", 2000, "_Color"),
            ["Unlit/Texture"] = new Shader("Unlit/Texture", 2000, "_MainTex"),
        };

        internal readonly HashSet<int> m_properties = new HashSet<int>();

        Shader(string name, int queue, params string[] properties)
        {
            this.name = name;
            renderQueue = queue;
            foreach (var p in properties) m_properties.Add(PropertyToID(p));
        }

        public int renderQueue { get; }

        // The built-in shaders are Standard, Sprites/Default, Unlit/Color and Unlit/Texture,
        // nothing else; any other name gives null.
        public static Shader Find(string name) => name != null && BuiltIn.TryGetValue(name, out var s) ? s : null;

        // The same name always gives the same id.
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; renderQueue = shader != null ? shader.renderQueue : 2000; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            m_values = new Dictionary<int, object>(source.m_values);
        }
        internal override Object CloneSelf() => new Material(this);

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        // A property is there when the shader has it or a value was set.
        public bool HasProperty(int id) => m_values.ContainsKey(id) || shader != null && shader.m_properties.Contains(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        // A colour never set reads white when the shader has it, otherwise clear.
        public Color GetColor(int id) => m_values.TryGetValue(id, out var v) && v is Color c ? c : HasProperty(id) ? Color.white : default;
        public void SetColor(int id, Color value) => m_values[id] = value;
        public Texture GetTexture(int id) => m_values.TryGetValue(id, out var v) ? v as Texture : null;
        public void SetTexture(int id, Texture value) => m_values[id] = value;
    }

    public class Texture : Object { }

    // Per-renderer values that override the material's.
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock source) { m_values = new Dictionary<int, object>(source.m_values); }

        public void Clear() => m_values.Clear();
        // A colour never set reads as (0, 0, 0, 0).
        public Color GetColor(int id) => m_values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public void SetColor(int id, Color value) => m_values[id] = value;
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
