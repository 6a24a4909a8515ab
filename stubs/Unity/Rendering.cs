// Stand-in for Unity's rendering objects (engine not available here): Mesh with the built-in
// primitives, Shader with a small table of the shaders in use, Material, MaterialPropertyBlock,
// the Renderer family, MeshFilter, SystemInfo and the UnityEngine.Rendering enums. Nothing is
// drawn; the data is held so the code's edits can be read back, and BakeMesh really skins.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public static class SystemInfo
    {
        // A real device, so the plug-in's recolouring runs as on a client.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        int[] _triangles = new int[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        internal bool readable = true;

        public Mesh() { }

        public bool isReadable => readable;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        // Like Unity, the getters hand back copies, and an unreadable mesh gives empty arrays.
        public Vector3[] vertices { get => Read(_vertices); set => _vertices = Copy(value); }
        /// <summary>
        /// These setters accept an array of any length. Unity logs an error and ignores normals,
        /// tangents, uv, colors or boneWeights whose length differs from vertexCount.
        /// </summary>
        public Vector3[] normals { get => Read(_normals); set => _normals = Copy(value); }
        public Vector4[] tangents { get => Read(_tangents); set => _tangents = Copy(value); }
        public Vector2[] uv { get => Read(_uv); set => _uv = Copy(value); }
        public Color[] colors { get => Read(_colors); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => Read(_boneWeights); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }
        public int[] triangles
        {
            get => Read(_triangles);
            // A bad length or an out-of-range index throws ArgumentException here, while Unity
            // logs the error without throwing. Unlike Unity, assigning triangles here does not
            // recalculate bounds, so call RecalculateBounds afterwards when they matter.
            set
            {
                var t = Copy(value);
                if (t.Length % 3 != 0) throw new ArgumentException("Mesh.triangles: the array length must be a multiple of 3.");
                foreach (int i in t)
                    if (i < 0 || i >= _vertices.Length)
                        throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + _vertices.Length);
                _triangles = t;
            }
        }

        T[] Read<T>(T[] a) => readable ? (T[])a.Clone() : new T[0];
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _uv = new Vector2[0];
            _colors = new Color[0]; _triangles = new int[0]; _boneWeights = new BoneWeight[0];
        }

        /// <summary>
        /// This body is empty. In Unity this call is only a hint that the mesh's buffers will
        /// change often, and it has no effect on the mesh data, so nothing is lost.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Per-vertex tangents from the uv layout (w = handedness), as Unity computes them.
        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            if (_uv.Length == count && _normals.Length == count)
            {
                for (int i = 0; i + 2 < _triangles.Length; i += 3)
                {
                    int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 s = (e1 * d2.y - e2 * d1.y) * r, t = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += s; tan[b] += s; tan[c] += s;
                    bit[a] += t; bit[b] += t; bit[c] += t;
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t == Vector3.zero) t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        // Shared built-in meshes as Unity makes them: cube 1, sphere diameter 1, cylinder and capsule
        // 2 tall and 1 across, plane 10 x 10 facing up, quad 1 x 1 facing -z.
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>
        /// The sizes follow Unity's primitives but the tessellation does not. Arc steps every 15°
        /// and Revolve uses 16 sides, giving 17 vertices per profile point. The sphere has 13 × 17
        /// = 221 vertices, where Unity's has 515. The capsule has 14 × 17 = 238. The cube's 24
        /// vertices match Unity's.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out Mesh mesh) && mesh) return mesh;
            switch (type)
            {
                case PrimitiveType.Cube: mesh = Cube(); break;
                case PrimitiveType.Plane: mesh = Flat(10f, Vector3.up); break;
                case PrimitiveType.Quad: mesh = Flat(1f, Vector3.back); break;
                case PrimitiveType.Sphere: mesh = Revolve(Arc(0f, 0.5f, 0, 180)); break;
                case PrimitiveType.Capsule: mesh = Revolve(Arc(0.5f, 0.5f, 0, 90).Concat(Arc(-0.5f, 0.5f, 90, 180)).ToList()); break;
                default:
                    mesh = Revolve(new List<(float, float, Vector2)>
                    {
                        (0f, 1f, new Vector2(0, 1)), (0.5f, 1f, new Vector2(0, 1)),
                        (0.5f, 1f, new Vector2(1, 0)), (0.5f, -1f, new Vector2(1, 0)),
                        (0.5f, -1f, new Vector2(0, -1)), (0f, -1f, new Vector2(0, -1)),
                    }, true);
                    break;
            }
            mesh.name = type.ToString();
            mesh.RecalculateBounds();
            return primitives[type] = mesh;
        }

        // A half circle profile (radius, height, normal in the r-y plane) from angle a0 to a1 off +y.
        static List<(float r, float y, Vector2 n)> Arc(float centerY, float radius, int a0, int a1)
        {
            var list = new List<(float, float, Vector2)>();
            for (int a = a0; a <= a1; a += 15)
            {
                float t = a * Mathf.Deg2Rad;
                var n = new Vector2(Mathf.Sin(t), Mathf.Cos(t));
                list.Add((radius * n.x, centerY + radius * n.y, n));
            }
            return list;
        }

        // Turns a profile about the y axis; pairs mark hard edges when split is set.
        static Mesh Revolve(List<(float r, float y, Vector2 n)> profile, bool split = false)
        {
            const int sides = 16;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i < profile.Count; i++)
                for (int s = 0; s <= sides; s++)
                {
                    float ang = s * 2f * Mathf.PI / sides, c = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    var p = profile[i];
                    v.Add(new Vector3(p.r * c, p.y, p.r * sn));
                    n.Add(new Vector3(p.n.x * c, p.n.y, p.n.x * sn).normalized);
                    uv.Add(new Vector2(s / (float)sides, i / (float)(profile.Count - 1)));
                }
            for (int i = 0; i + 1 < profile.Count; i += split ? 2 : 1)
                for (int s = 0; s < sides; s++)
                {
                    int a = i * (sides + 1) + s, b = a + sides + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            return new Mesh { _vertices = v.ToArray(), _normals = n.ToArray(), _uv = uv.ToArray(), _triangles = t.ToArray() };
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (var face in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
                AddQuad(face, 1f, v, n, uv, t);
            return new Mesh { _vertices = v.ToArray(), _normals = n.ToArray(), _uv = uv.ToArray(), _triangles = t.ToArray() };
        }

        static Mesh Flat(float size, Vector3 facing)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            AddQuad(facing, size, v, n, uv, t);
            for (int i = 0; i < v.Count; i++) v[i] -= facing * (size / 2f);
            return new Mesh { _vertices = v.ToArray(), _normals = n.ToArray(), _uv = uv.ToArray(), _triangles = t.ToArray() };
        }

        static void AddQuad(Vector3 normal, float size, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            Vector3 side = Math.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 other = Vector3.Cross(normal, side);
            int start = v.Count;
            float h = size / 2f;
            foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                v.Add((normal + side * a + other * b) * h);
                n.Add(normal);
                uv.Add(new Vector2((a + 1) / 2, (b + 1) / 2));
            }
            t.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }
    }

    public sealed class Shader : Object
    {
        internal struct Property { public string name; public ShaderPropertyType type; public object value; }
        internal readonly List<Property> properties = new List<Property>();

        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> table = new Dictionary<string, Shader>();

        static Shader()
        {
            Color white = Color.white, black = new Color(0, 0, 0, 1), tint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            Define("Hopoo Games/Deferred/Standard", ("_Color", white), ("_MainTex", null), ("_NormalTex", null), ("_NormalStrength", 1f),
                ("_EmTex", null), ("_EmColor", black), ("_EmPower", 1f), ("_Smoothness", 0f), ("_SpecularStrength", 0f),
                ("_Fade", 1f), ("_Cull", 2f));
            Define("Legacy Shaders/Particles/Additive", ("_TintColor", tint), ("_MainTex", null));
            Define("Sprites/Default", ("_Color", white), ("_MainTex", null));
            Define("Hopoo Games/FX/Cloud Remap", ("_TintColor", white), ("_MainTex", null), ("_RemapTex", null),
                ("_Cloud1Tex", null), ("_Cloud2Tex", null), ("_Boost", 1f), ("_AlphaBoost", 1f), ("_InvFade", 1f));
            Define("Standard", ("_Color", white), ("_MainTex", null), ("_BumpMap", null), ("_EmissionColor", black),
                ("_EmissionMap", null), ("_Glossiness", 0.5f), ("_Metallic", 0f));
        }

        Shader() { }

        // Adds a shader to the built-in table; a property's type follows its default (Color, float,
        // otherwise a texture).
        internal static Shader Define(string name, params (string name, object value)[] props)
        {
            var shader = new Shader { name = name };
            foreach (var (prop, value) in props)
                shader.properties.Add(new Property
                {
                    name = prop,
                    value = value,
                    type = value is Color ? ShaderPropertyType.Color : value is float ? ShaderPropertyType.Float : ShaderPropertyType.Texture,
                });
            return table[name] = shader;
        }

        /// <summary>
        /// Only the names added through Define, including the ones in the static constructor, can
        /// be found. Any other name gives null, even though Unity's Find looks up any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && table.TryGetValue(name, out Shader s) ? s : null;

        /// <summary>
        /// Ids here are 1, 2, 3, and so on, in order of first use, so an id depends on which names
        /// were asked for earlier. Code should only compare ids obtained in the same run, as with
        /// Unity.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].name);
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public int FindPropertyIndex(string name) => properties.FindIndex(p => p.name == name);
    }

    public class Material : Object
    {
        Shader _shader;
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            _shader = source._shader;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        // Setting a shader fills in the defaults of the properties the material does not have yet.
        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
                if (value == null) return;
                foreach (var p in value.properties)
                {
                    int id = Shader.PropertyToID(p.name);
                    if (p.type == ShaderPropertyType.Color) { if (!colors.ContainsKey(id)) colors[id] = (Color)p.value; }
                    else if (p.type == ShaderPropertyType.Texture) { if (!textures.ContainsKey(id)) textures[id] = (Texture)p.value; }
                    else if (!floats.ContainsKey(id)) floats[id] = (float)p.value;
                }
            }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => _shader != null && _shader.FindPropertyIndex(name) >= 0;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => colors[id] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => floats[id] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => textures.TryGetValue(id, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => textures[id] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colours are held. Unity's block also stores floats, vectors, textures and matrices,
        /// none of which can be set on this one.
        /// </summary>
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public bool isEmpty => colors.Count == 0;
        public void Clear() => colors.Clear();

        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => colors.TryGetValue(Shader.PropertyToID(name), out Color c) ? c : default;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.Clear();
            foreach (var p in colors) other.colors[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        Material[] materials_ = new Material[0];
        [NonSerialized] readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Like Unity: "visible" means it would be drawn now.
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.inScene
                                 && gameObject.activeInHierarchy && HasGeometry;
        internal virtual bool HasGeometry => true;

        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set
            {
                if (materials_.Length == 0) materials_ = new Material[1];
                else materials_ = (Material[])materials_.Clone();
                materials_[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])materials_.Clone();
            set => materials_ = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => block.CopyTo(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear();
            else properties.CopyTo(block);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool HasGeometry
        {
            get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh && f.sharedMesh.vertexCount > 0; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override bool HasGeometry => sharedMesh && sharedMesh.vertexCount > 0;

        // Linear-blend skinning with the bones' current transforms. The result is in this renderer's
        // space without its scale (Unity's BakeMesh(mesh) with useScale false).
        public void BakeMesh(Mesh mesh)
        {
            Mesh source = sharedMesh;
            mesh.Clear();
            if (!source) return;
            Vector3[] v = source.vertices, n = source.normals;
            BoneWeight[] w = source.boneWeights;
            Matrix4x4[] bind = source.bindposes;
            Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[bind.Length];
            for (int i = 0; i < bind.Length; i++)
                skin[i] = i < bones.Length && bones[i] ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero;

            var outV = new Vector3[v.Length];
            var outN = new Vector3[n.Length];
            Vector3 scale = transform.lossyScale;
            for (int i = 0; i < v.Length; i++)
            {
                if (w.Length != v.Length || skin.Length == 0)
                {
                    outV[i] = Vector3.Scale(v[i], scale);
                    if (i < n.Length) outN[i] = n[i];
                    continue;
                }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Add(ref p, ref q, bw.boneIndex0, bw.weight0, skin, v[i], n, i);
                Add(ref p, ref q, bw.boneIndex1, bw.weight1, skin, v[i], n, i);
                Add(ref p, ref q, bw.boneIndex2, bw.weight2, skin, v[i], n, i);
                Add(ref p, ref q, bw.boneIndex3, bw.weight3, skin, v[i], n, i);
                outV[i] = p;
                if (i < n.Length) outN[i] = q.normalized;
            }
            mesh.vertices = outV;
            mesh.normals = outN;
            // Only uv, colors and triangles are carried over besides the skinned positions and
            // normals. The baked mesh has no tangents, while Unity's BakeMesh also skins tangents.
            mesh.uv = source.uv;
            mesh.colors = source.colors;
            mesh.triangles = source.triangles;
            mesh.RecalculateBounds();
        }

        static void Add(ref Vector3 p, ref Vector3 q, int bone, float weight, Matrix4x4[] skin, Vector3 v, Vector3[] n, int i)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            if (i < n.Length) q += skin[bone].MultiplyVector(n[i]) * weight;
        }
    }
}
