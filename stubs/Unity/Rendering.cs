// Stand-in for UnityEngine's rendering holders: Renderer (MeshRenderer, SkinnedMeshRenderer) with
// materials and a real world-space bounds, Material and its named properties, Shader,
// MaterialPropertyBlock, Light, TrailRenderer, Gradient and AnimationCurve. They keep what is set
// on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    /// <summary>A post-processing profile asset (held, never applied).</summary>
    public partial class VolumeProfile : ScriptableObject { }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public partial class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        [NonSerialized] bool m_Instanced;
        MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }

        /// <summary>This renderer's own copies of its materials (made on first use, as Unity does).</summary>
        public Material[] materials
        {
            get
            {
                // Copies are made only on the first call. Materials assigned after that are handed
                // back as they are, where Unity makes a new instance of any material this renderer
                // does not already own.
                if (!m_Instanced)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                        if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    m_Instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                return materials[0];
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties?.Copy();
        /// <summary>
        /// The material index is ignored, so the block replaces the one for the whole renderer.
        /// Unity keeps a separate block for each material slot under this overload.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) dest.CopyFrom(m_Block);
        }

        /// <summary>The world axis-aligned box around the mesh (a point at the object when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalMeshBounds(out bool has);
                if (!has) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(local, transform);
            }
        }
        public Bounds localBounds { get => LocalMeshBounds(out _); set => m_LocalBounds = value; }
        Bounds? m_LocalBounds;

        internal virtual Bounds LocalMeshBounds(out bool has)
        {
            if (m_LocalBounds is Bounds b) { has = true; return b; }
            Mesh mesh = m_GameObject.GetComponent<MeshFilter>()?.sharedMesh;
            has = mesh != null;
            return has ? mesh.bounds : default;
        }

        internal static Bounds TransformBounds(Bounds local, Transform t)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return world;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>
        /// A MeshFilter on the object is read before sharedMesh, and the box follows the object's
        /// transform, not rootBone. Unity's skinned renderer ignores MeshFilter and places its
        /// bounds by rootBone.
        /// </summary>
        internal override Bounds LocalMeshBounds(out bool has)
        {
            Bounds b = base.LocalMeshBounds(out has);
            if (has || sharedMesh == null) return b;
            has = true;
            return sharedMesh.bounds;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new();
        static readonly Dictionary<string, int> s_Ids = new();
        static readonly List<string> s_Names = new();

        /// <summary>The shader of that name (made on first request, never null).</summary>
        public static Shader Find(string name)
        {
            // Any name yields a shader, made on its first request, where Unity returns null for a
            // shader it cannot find.
            if (!s_Shaders.TryGetValue(name, out Shader s) || !s) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                s_Ids[name] = id = s_Names.Count;
                s_Names.Add(name);
            }
            return id;
        }
        internal static string IdToName(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "";

        /// <summary>The properties a material of this shader has before anything is set: URP's
        /// Lit (and its legacy names) unless the name says Unlit.</summary>
        internal bool HasDefault(string property)
        {
            // Only these names count as declared, so HasProperty is false for other URP Lit
            // properties such as _BumpMap until they are set, and true for any name set on the
            // material. Unity answers from the shader's property list.
            switch (property)
            {
                case "_BaseMap": case "_BaseColor": case "_MainTex": case "_Color": return true;
                case "_EmissionColor": case "_Smoothness": case "_Metallic": return !name.Contains("Unlit");
                default: return false;
            }
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> m_Props = new();
        readonly HashSet<string> m_Keywords = new();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source.m_Props) m_Props[p.Key] = p.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }

        /// <summary>Stand-in: the blank material given where the game expects art it cannot load.</summary>
        internal static Material Default => s_Default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        static Material s_Default;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor(m_Props.ContainsKey("_BaseColor") || !m_Props.ContainsKey("_Color") ? "_BaseColor" : "_Color");
            set { SetColor("_BaseColor", value); SetColor("_Color", value); }
        }
        public Texture mainTexture
        {
            get => GetTexture(m_Props.ContainsKey("_BaseMap") || !m_Props.ContainsKey("_MainTex") ? "_BaseMap" : "_MainTex");
            set { SetTexture("_BaseMap", value); SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string name) => m_Props.ContainsKey(name) || (shader != null && shader.HasDefault(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        /// <summary>
        /// Unset colours are white for the two base names and black otherwise, where Unity takes
        /// each default from the shader.
        /// </summary>
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c
            : name == "_BaseColor" || name == "_Color" ? Color.white : Color.black;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : name == "_Smoothness" ? 0.5f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    /// <summary>Per-renderer property overrides (held, a renderer keeps a copy).</summary>
    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Props = new();

        public void Clear() => m_Props.Clear();
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public void SetTexture(int nameID, Texture value) => m_Props[Shader.IdToName(nameID)] = value;

        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            b.CopyFrom(this);
            return b;
        }
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var p in other.m_Props) m_Props[p.Key] = p.Value;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// This body is empty, where Unity's Clear removes the points the trail has laid down; this
        /// trail keeps none.
        /// </summary>
        public void Clear() { }
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys (held, not evaluated).</summary>
    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keys (held, not evaluated).</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }

        /// <summary>
        /// The keys carry no tangents, where Unity's Linear gives both keys the slope between the
        /// two points as their in and out tangents.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
