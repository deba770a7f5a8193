// Stand-in for UnityEngine (renderers, assets, UI, input), not the real library.
// Renderers, meshes, materials and shaders: plain data holders with small real behaviour
// (bounds from mesh bounds and matrices, linear-blend BakeMesh, property blocks, property ids).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Texture }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Arrays are replaced, never changed in place: a component copy (Instantiate) may share them.
        private Material[] _materials = Array.Empty<Material>();
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// In this stub only enabled, forceRenderingOff and activeInHierarchy decide this; in Unity
        /// isVisible is true only while some camera renders the object, so an off-screen or culled
        /// renderer reads false there but true here.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                Material[] m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (_block != null) properties.CopyFrom(_block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { _block = null; return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _block = copy;
        }

        // World AABB of the local bounds seen through BoundsMatrix.
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalRenderBounds();
                Matrix4x4 m = BoundsMatrix();
                if (local == null) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                return TransformBounds(local.Value, m);
            }
        }

        internal virtual Bounds? LocalRenderBounds() => null;
        internal virtual Matrix4x4 BoundsMatrix() => transform.localToWorldMatrix;

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 mn = b.min, mx = b.max;
            Bounds r = new Bounds(m.MultiplyPoint3x4(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return r;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalRenderBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();
        private Bounds _localBounds;
        private bool _hasLocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : Array.Empty<Transform>();
        }

        // Bounds in rootBone (else own transform) space; the mesh bounds until set.
        public Bounds localBounds
        {
            get => _hasLocalBounds ? _localBounds : (sharedMesh != null ? sharedMesh.bounds : default);
            set { _localBounds = value; _hasLocalBounds = true; }
        }

        /// <summary>
        /// updateWhenOffscreen is only stored: bounds always come from localBounds (or the mesh
        /// bounds) placed by the root bone, never from the current skinned pose, whereas Unity
        /// recomputes them from the animated mesh each frame when that flag is on.
        /// </summary>
        internal override Bounds? LocalRenderBounds() => _hasLocalBounds || sharedMesh != null ? localBounds : null;
        internal override Matrix4x4 BoundsMatrix() => (rootBone != null ? rootBone : transform).localToWorldMatrix;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // Linear blend skinning of the shared mesh at the current bone pose, into this renderer's
        // space (without its scale unless useScale).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src == null) return;
            Vector3[] v = src.vertices, n = src.normals;
            Matrix4x4[] bind = src.bindposes;
            BoneWeight[] w = src.boneWeights;
            Transform[] b = _bones;
            Vector3[] outV = new Vector3[v.Length];
            Vector3[] outN = n.Length == v.Length ? new Vector3[v.Length] : Array.Empty<Vector3>();
            bool skinned = w.Length == v.Length && bind.Length > 0 && b.Length > 0;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4?[b.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (!skinned) { outV[i] = v[i]; if (outN.Length > 0) outN[i] = n[i]; continue; }
                Vector3 p = Vector3.zero, q = Vector3.zero;
                float total = 0f;
                BoneWeight bw = w[i];
                for (int k = 0; k < 4; k++)
                {
                    int bi = k == 0 ? bw.boneIndex0 : k == 1 ? bw.boneIndex1 : k == 2 ? bw.boneIndex2 : bw.boneIndex3;
                    float wt = k == 0 ? bw.weight0 : k == 1 ? bw.weight1 : k == 2 ? bw.weight2 : bw.weight3;
                    if (wt <= 0f || bi < 0 || bi >= b.Length || bi >= bind.Length || b[bi] == null) continue;
                    if (skin[bi] == null) skin[bi] = toLocal * b[bi].localToWorldMatrix * bind[bi];
                    Matrix4x4 m = skin[bi].Value;
                    p += m.MultiplyPoint3x4(v[i]) * wt;
                    if (outN.Length > 0) q += m.MultiplyVector(n[i]) * wt;
                    total += wt;
                }
                if (total <= 0f) { outV[i] = v[i]; if (outN.Length > 0) outN[i] = n[i]; continue; }
                outV[i] = p * (1f / total);
                if (outN.Length > 0) outN[i] = q.normalized;
            }
            mesh.vertices = outV;
            mesh.normals = outN;
            mesh.uv = src.uv;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Copy(value); }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
            }
        }

        // All submeshes' indices in order; assigning makes a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                if (!ValidIndices(value)) return;
                _subMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Console.Error.WriteLine($"Mesh.GetTriangles: submesh {submesh} out of range (subMeshCount {_subMeshes.Count}) on '{name}'.");
                return Array.Empty<int>();
            }
            return (int[])_subMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Console.Error.WriteLine($"Mesh.SetTriangles: submesh {submesh} out of range (subMeshCount {_subMeshes.Count}) on '{name}'.");
                return;
            }
            if (!ValidIndices(triangles)) return;
            _subMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _uv = Array.Empty<Vector2>();
            _bindposes = Array.Empty<Matrix4x4>(); _boneWeights = Array.Empty<BoneWeight>();
            _subMeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        protected internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m._vertices = Copy(_vertices); m._normals = Copy(_normals); m._uv = Copy(_uv);
            m._bindposes = Copy(_bindposes); m._boneWeights = Copy(_boneWeights);
            m._subMeshes = _subMeshes.ConvertAll(Copy);
            return m;
        }

        private bool ValidIndices(int[] t)
        {
            if (t == null) throw new ArgumentNullException(nameof(triangles));
            if (t.Length % 3 != 0) { Console.Error.WriteLine($"Mesh '{name}': index count {t.Length} is not a multiple of 3."); return false; }
            foreach (int i in t)
                if (i < 0 || i >= _vertices.Length)
                {
                    Console.Error.WriteLine($"Mesh '{name}': failed setting triangles, index {i} references a vertex out of bounds ({_vertices.Length}).");
                    return false;
                }
            return true;
        }

        private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        private static readonly Dictionary<string, Shader> s_registry = new Dictionary<string, Shader>();
        private readonly List<(string name, ShaderPropertyType type)> _props = new List<(string, ShaderPropertyType)>();

        // Made by the stand-ins (asset bundles, game); Find returns the last one made under a name.
        internal Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            if (properties != null) _props.AddRange(properties);
            lock (s_registry) s_registry[name] = this;
        }

        public int renderQueue { get; internal set; } = 2000;

        public static Shader Find(string name)
        {
            lock (s_registry)
                return name != null && s_registry.TryGetValue(name, out Shader s) && s != null ? s : null;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_names.Count + 1;
                    s_ids[name] = id;
                    s_names.Add(name);
                }
                return id;
            }
        }

        /// <summary>
        /// An id that PropertyToID never handed out throws here, so every Material call taking such
        /// an id throws too; Unity accepts any integer id and just finds no property for it.
        /// </summary>
        internal static string IDToName(int id)
        {
            lock (s_ids)
            {
                if (id < 1 || id > s_names.Count) throw new ArgumentException($"Unknown shader property id {id}.");
                return s_names[id - 1];
            }
        }

        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => _props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _props[propertyIndex].type;
        internal bool Declares(string property) => _props.Exists(p => p.name == property);
        internal IEnumerable<string> TextureProperties()
        {
            foreach (var p in _props)
                if (p.type == ShaderPropertyType.Texture) yield return p.name;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;
        private Shader _shader;

        public Material(Shader shader)
        {
            _shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.renderQueue : 2000);
            set => _renderQueue = value;
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // The shader's declared properties, plus any value this material was given.
        public bool HasProperty(string name) =>
            (_shader != null && _shader.Declares(name)) || _textures.ContainsKey(name) || _colors.ContainsKey(name) || _floats.ContainsKey(name);
        /// <summary>
        /// Both overloads also count names that only got a value on this material; Unity's
        /// HasProperty asks the material's shader alone, so such a name is true here but false
        /// there.
        /// </summary>
        public bool HasProperty(int nameID) => HasProperty(Shader.IDToName(nameID));

        /// <summary>
        /// A missing texture or color silently gives null or the default Color in this stub; Unity
        /// returns the same but also logs an error that the material has no such property.
        /// </summary>
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) && t != null ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IDToName(nameID));
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IDToName(nameID), value);
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.IDToName(nameID));
        public void SetColor(string name, Color value) => _colors[name] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            _textures = new Dictionary<string, Texture>(mat._textures);
            _colors = new Dictionary<string, Color>(mat._colors);
            _floats = new Dictionary<string, float>(mat._floats);
            _keywords = new HashSet<string>(mat._keywords);
        }

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (_shader != null) names.AddRange(_shader.TextureProperties());
            foreach (string n in _textures.Keys)
                if (!names.Contains(n)) names.Add(n);
            return names.ToArray();
        }

        protected internal override Object CloneAsset()
        {
            var m = (Material)base.CloneAsset();
            m.CopyPropertiesFromMaterial(this);
            return m;
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public bool isEmpty => _colors.Count == 0 && _floats.Count == 0 && _textures.Count == 0;
        public void Clear() { _colors.Clear(); _floats.Clear(); _textures.Clear(); }
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            foreach (var kv in o._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in o._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in o._textures) _textures[kv.Key] = kv.Value;
        }
    }
}
