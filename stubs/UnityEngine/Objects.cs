// Stand-in for Unity's scene objects (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour,
// Camera, Light, Renderer, Mesh, Material, Shader, Texture2D, Resources): a real hierarchy with components,
// positions and rotations, and a real camera projection. Nothing is drawn; the renderer is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's scene objects: each GameObject adds itself to Engine.objects and keeps its
    /// components in a list that starts with its Transform, and positions, rotations and scales are
    /// composed up the parent chain for world queries, bounds and a simple camera projection.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        public string name = "";
        internal bool destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object o) { if (!(o is null)) Engine.destroying.Add(o); }
        public static void DestroyImmediate(Object o) { if (!(o is null)) Engine.DestroyNow(o); }
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
        /// <summary>
        /// The mode argument is ignored, so an InstanceID request gives the same order as None;
        /// Unity sorts by instance ID in that case.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode = FindObjectsSortMode.None) where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c != null).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on)
        {
            if (active == on) return;
            active = on;
            if (on) foreach (var b in GetComponentsInChildren<MonoBehaviour>()) Engine.Awake(b);
        }
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Awake(b);
            return c;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault(c => (c as Object) != null);
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = new List<T>();
            Collect(transform, includeInactive, all);
            return all.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> into) where T : class
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.components.OfType<T>().Where(c => (c as Object) != null));
            foreach (var child in t.children.ToArray()) Collect(child, inactive, into);
        }
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unlike Unity's primitives, the mesh is an eight-corner box of the shape's extent
            // with four triangles, and the collider added is a plain Collider rather than Unity's
            // box, sphere, capsule or mesh collider.
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            // A box of the primitive's own extent, enough for bounds; the shapes themselves are the renderer's.
            var half = type == PrimitiveType.Plane ? new Vector3(5, 0, 5) : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0)
                     : type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(0.5f, 1, 0.5f) : new Vector3(0.5f, 0.5f, 0.5f);
            var v = new List<Vector3>();
            for (var i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            mesh.SetVertices(v);
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6 }, 0);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Collider : Component { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale; var rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT is null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = parentT is null ? p : parentT.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform p) { for (var t = this; !(t is null); t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t is null) return null; }
            return t;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine { internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>(); internal object wait; internal bool done; internal MonoBehaviour owner; }
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public class WaitForEndOfFrame : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public static void print(object message) => Debug.Log(message);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f);
        public float depth;
        public bool allowHDR = true;
        public static Camera main => Object.FindObjectsByType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        public float aspect => (float)Screen.width / Math.Max(1, Screen.height);
        public Matrix4x4 projectionMatrix
        {
            // Only m00 and m11 are set; the depth entries that Unity builds from the near and far
            // planes stay zero, so this matrix gives only the x and y scaling used by the two
            // methods below.
            get { var m11 = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f); return new Matrix4x4 { m11 = m11, m00 = m11 / aspect }; }
        }
        /// <summary>
        /// Does nothing, where Unity restores the projection it computes from the field of view.
        /// </summary>
        public void ResetProjectionMatrix() { }
        /// <summary>Pixels from the bottom left, and the depth along the view in z.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var m = projectionMatrix;
            var z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3((v.x * m.m00 / z + 1f) / 2f * Screen.width, (v.y * m.m11 / z + 1f) / 2f * Screen.height, v.z);
        }
        public Ray ScreenPointToRay(Vector3 s)
        {
            var m = projectionMatrix;
            var dir = new Vector3((2f * s.x / Screen.width - 1f) / m.m00, (2f * s.y / Screen.height - 1f) / m.m11, 1f);
            var world = transform.rotation * dir;
            return new Ray(transform.position + world * nearClipPlane, world);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21.8f, shadowStrength = 1f;
        public Color color = Color.white;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        /// <summary>
        /// In Unity the material and materials getters give this renderer its own copies; here they
        /// return the shared ones, so a change reaches every renderer that shares them.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        /// <summary>The world box around the mesh's corners.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 lo = local.min, hi = local.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (var i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        readonly List<int[]> subMeshes = new List<int[]>();
        public Bounds bounds;
        public int subMeshCount { get => subMeshes.Count; set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); while (subMeshes.Count > value) subMeshes.RemoveAt(value); } }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes.Clear(); subMeshes.Add(value); } }
        public int[] GetTriangles(int sub) => subMeshes[sub];
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; subMeshes.Clear(); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        /// <summary>
        /// Unlike Unity, whose SetTriangles recalculates bounds by default, this leaves bounds
        /// unchanged until RecalculateBounds is called.
        /// </summary>
        public void SetTriangles(int[] t, int sub) { if (subMeshCount <= sub) subMeshCount = sub + 1; subMeshes[sub] = t; }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every channel writes uv, where Unity keeps one set
        /// per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void RecalculateBounds() => bounds = Around(Enumerable.Range(0, vertices.Length));
        public Rendering.SubMeshDescriptor GetSubMesh(int i) => new Rendering.SubMeshDescriptor { bounds = Around(subMeshes[i]) };
        Bounds Around(IEnumerable<int> indices)
        {
            var any = false; var b = new Bounds();
            foreach (var i in indices) { if (!any) b = new Bounds(vertices[i], Vector3.zero); else b.Encapsulate(vertices[i]); any = true; }
            return b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var s in subMeshes)
                for (var i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(vertices[s[i + 1]] - vertices[s[i]], vertices[s[i + 2]] - vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties;
        Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        public bool isSupported => true;
        /// <summary>The built-in pipeline's shaders; no render pipeline package is installed.</summary>
        public static Shader Find(string name) =>
            name == "Standard" ? new Shader(name, "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor")
            : name == "Unlit/Color" ? new Shader(name, "_Color")
            : name == "glTF/PbrMetallicRoughness" ? new Shader(name, "baseColorFactor", "emissiveFactor", "_EmissionColor")
            : null;
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); name = shader.name; }
        public Material(Material m) { shader = m.shader; name = m.name; values = new Dictionary<string, object>(m.values); keywords = new HashSet<string>(m.keywords); renderQueue = m.renderQueue; }
        public bool HasProperty(string n) => shader.properties.Contains(n);
        public void SetFloat(string n, float v) => values[n] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) && v is Color c ? c : Color.black;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => values.TryGetValue("_MainTex_ST", out var v) ? (Vector2)v : Vector2.zero; set => values["_MainTex_ST"] = value; }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixels(Color[] c) { if (c.Length != pixels.Length) throw new ArgumentException("wrong pixel count"); pixels = (Color[])c.Clone(); }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>Reads the size of a PNG or JPEG image and resizes to it; the pixels are the renderer's.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unlike Unity, which decodes the image, only the width and height are read, and the
            // pixels are reset to all-zero colours.
            int w = 0, h = 0;
            if (data.Length > 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
                h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            }
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (var i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    var marker = data[i + 1];
                    var len = data[i + 2] << 8 | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3) { h = data[i + 5] << 8 | data[i + 6]; w = data[i + 7] << 8 | data[i + 8]; break; }
                    i += 2 + len;
                }
            }
            if (w <= 0 || h <= 0) return false;
            width = w; height = h; pixels = new Color[w * h];
            return true;
        }
    }

    /// <summary>Project assets loaded by path. This build ships no Resources folder, so nothing is found.</summary>
    public static class Resources
    {
        /// <summary>
        /// Always null, where Unity loads the asset found at the path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static void UnloadUnusedAssets() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct SubMeshDescriptor { public Bounds bounds; }
    public static class GraphicsSettings { public static object currentRenderPipeline => null; }
}
