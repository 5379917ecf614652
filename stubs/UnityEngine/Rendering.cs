// Stand-in for the Unity engine (UnityEngine): rendering parts as plain data. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Models rendering objects as plain data: a material keeps its values and keywords in
    /// collections keyed by name, a shader lists the properties it declares, and renderer bounds
    /// come from a mesh or local bounds moved by a transform.
    /// </summary>
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum KeyCode { None = 0, RightShift = 303, LeftShift = 304 }

    public class Texture : Object { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal readonly HashSet<string> Properties;
        public int renderQueue = 2000;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<string>(properties);
        }

        public static int PropertyToID(string property)
        {
            if (!s_ids.TryGetValue(property, out int id)) s_ids[property] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values;
        private readonly HashSet<string> _keywords;
        public Shader shader { get; }
        public int renderQueue { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            renderQueue = shader.renderQueue;
            _values = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out object v) && v is T t ? t : fallback;

        public bool HasProperty(string property) => shader.Properties.Contains(property);
        public float GetFloat(string property) => Get(property, 0f);
        public void SetFloat(string property, float value) => _values[property] = value;
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public Vector2 GetTextureScale(string property) => Get(property + "_ST.scale", new Vector2(1, 1));
        public void SetTextureScale(string property, Vector2 value) => _values[property + "_ST.scale"] = value;
        public Color color { get => Get("_Color", Color.white); set => _values["_Color"] = value; }
        public Texture mainTexture => GetTexture("_MainTex");
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get("_MainTex_ST.offset", Vector2.zero); set => _values["_MainTex_ST.offset"] = value; }
        /// <summary>
        /// Read-only here, while Unity's shaderKeywords can also be assigned.
        /// </summary>
        public string[] shaderKeywords => _keywords.ToArray();
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds.Transformed(transform.localToWorldMatrix) : base.bounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds => localBounds.Transformed((rootBone != null ? rootBone : transform).localToWorldMatrix);
    }

    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public struct LOD
    {
        public Renderer[] renderers;
        public LOD(Renderer[] renderers) { this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();
        /// <summary>
        /// Returns the stored array itself, so changing its entries changes the group; Unity's
        /// GetLODs returns a copy.
        /// </summary>
        public LOD[] GetLODs() => _lods;
        public void SetLODs(LOD[] lods) => _lods = lods;
    }

    public class Animator : Behaviour
    {
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; } = true;
    }
}
