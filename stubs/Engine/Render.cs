// Stand-in for UnityEngine's rendering, camera, light, animator and audio objects: written from the callers, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine.AI
{
    /// <summary>Placeholder: the callers import the namespace and use nothing from it.</summary>
    public class NavMeshAgent : Behaviour { }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18
    }

    public class Shader : Object
    {
        private static readonly string[] Urp = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_Cutoff", "_AlphaClip", "_Metallic", "_Smoothness", "_EmissionColor" };
        private static readonly string[] Plain = { "_Color", "_MainTex" };
        private static readonly string[] Known = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Simple Lit",
            "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Sprites/Default", "UI/Default", "Standard" };
        private static readonly Dictionary<string, Shader> Made = new();
        internal string[] Props;

        /// <summary>The shaders a URP game ships; null for any other name.</summary>
        public static Shader Find(string name)
        {
            if (!Known.Contains(name)) return null;
            if (!Made.TryGetValue(name, out var s))
                Made[name] = s = new Shader { name = name, Props = name.StartsWith("Universal") ? Urp : Plain };
            return s;
        }
    }

    /// <summary>A material: its shader, properties by name, keywords and tags.</summary>
    public class Material : Object
    {
        internal Dictionary<string, object> Values = new();
        internal HashSet<string> Keywords = new();
        internal Dictionary<string, string> Tags = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { name = source.name; CopyFrom(source); }

        private void CopyFrom(Material m)
        {
            shader = m.shader; renderQueue = m.renderQueue;
            Values = new(m.Values); Keywords = new(m.Keywords); Tags = new(m.Tags);
        }
        internal override Object Clone() { var c = (Material)base.Clone(); c.CopyFrom(this); return c; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => Values.ContainsKey(name) || (shader?.Props?.Contains(name) ?? false);
        public void SetColor(string name, Color value) => Values[name] = value;
        public Color GetColor(string name) => Values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => Values[name] = value;
        public float GetFloat(string name) => Values.TryGetValue(name, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => Values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public Texture GetTexture(string name) => Values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetOverrideTag(string tag, string val) => Tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => Tags.TryGetValue(tag, out var v) ? v : "";
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => Keywords.Contains(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new();
        public void SetColor(string name, Color value) => Colors[name] = value;
        public Color GetColor(string name) => Colors.TryGetValue(name, out var c) ? c : default;
    }

    public class Mesh : Object
    {
        private Vector3[] _v = Array.Empty<Vector3>();
        private readonly List<int[]> _subs = new() { Array.Empty<int>() };

        /// <summary>Setting the vertices recomputes the bounds.</summary>
        public Il2CppStructArray<Vector3> vertices { get => _v; set { _v = (Vector3[])value ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public Il2CppStructArray<int> triangles { get => _subs.SelectMany(t => t).ToArray(); set { subMeshCount = 1; _subs[0] = (int[])value; } }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _v.Length;
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(Array.Empty<int>()); if (_subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); }
        }
        public void SetTriangles(int[] tris, int submesh) => _subs[submesh] = tris;
        public int[] GetTriangles(int submesh) => _subs[submesh];

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>Per-vertex normals from the faces around each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_v[t[i + 1]] - _v[t[i]], _v[t[i + 2]] - _v[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            normals = n.Select(x => x.normalized).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = Array.Empty<Material>();
        private bool _own;
        internal MaterialPropertyBlock Block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { _mats = new[] { value }; _own = false; } }
        /// <summary>A copy: edit it and assign it back.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials { get => _mats; set { _mats = (Material[])value ?? Array.Empty<Material>(); _own = false; } }
        /// <summary>This renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get { if (!_own && sharedMaterial is not null) { _mats[0] = new Material(_mats[0]) { name = _mats[0].name + " (Instance)" }; _own = true; } return sharedMaterial; }
            set { sharedMaterial = value; _own = true; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => Block = properties;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (Block != null) foreach (var (k, v) in Block.Colors) dest.Colors[k] = v; }

        /// <summary>World box around the mesh (MeshFilter on the same object), else a point.</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m is null) return new Bounds(t.position, Vector3.zero);
                Bounds lb = m.bounds, b = new(t.TransformPoint(lb.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _pts = Array.Empty<Vector3>();
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, value); }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public bool useWorldSpace { get; set; } = true;
        public void SetPosition(int index, Vector3 position) => _pts[index] = position;
        public Vector3 GetPosition(int index) => _pts[index];
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public virtual bool isReadable => false;
    }

    /// <summary>Pixels kept on the CPU; row 0 is the bottom row.</summary>
    public class Texture2D : Texture
    {
        private Color32[] _px;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        { this.width = width; this.height = height; format = textureFormat; _px = new Color32[width * height]; }
        internal override Object Clone() { var c = (Texture2D)base.Clone(); c._px = (Color32[])_px.Clone(); return c; }

        public TextureFormat format { get; }
        public override bool isReadable => _readable;

        /// <summary>Exactly width × height × 4 bytes, RGBA.</summary>
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            if (data.Length != _px.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _px.Length; i++) _px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void SetPixels32(Il2CppStructArray<Color32> colors) => ((Color32[])colors).CopyTo(_px, 0);
        public Il2CppStructArray<Color32> GetPixels32() => _readable ? _px : throw new UnityException("Texture '" + name + "' is not readable.");
        public void SetPixels(Color[] colors) { for (int i = 0; i < _px.Length; i++) _px[i] = colors[i]; }
        public void SetPixel(int x, int y, Color color) => _px[y * width + x] = color;
        public Color GetPixel(int x, int y) => _px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void Apply() => Apply(true, false);
        /// <summary>makeNoLongerReadable: GetPixels32 no longer works afterwards.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) _readable = false; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; }
        public int antiAliasing { get; set; } = 1;
        private bool _created;
        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main => GameObject.All.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
            .SelectMany(g => g.Components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        /// <summary>Vertical, in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        /// <summary>Normalised viewport, origin bottom-left.</summary>
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float aspect => targetTexture is not null ? (float)targetTexture.width / targetTexture.height
            : Screen.width * rect.width / (Screen.height * rect.height);
        public int pixelWidth => targetTexture?.width ?? (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture?.height ?? (int)(Screen.height * rect.height);

        /// <summary>x, y in 0..1 across the view; z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * p.z;
            return new Vector3(0.5f + p.x / (2 * h * aspect), 0.5f + p.y / (2 * h), p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float h = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            var d = new Vector3((pos.x - 0.5f) * 2 * h * aspect, (pos.y - 0.5f) * 2 * h, 1);
            return new Ray(transform.position, transform.rotation * d);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, 0));
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    /// <summary>Bones are the descendants named after HumanBodyBones members ("Head", "Neck", ...);
    /// a rig with a "Hips" or "Head" bone is human.</summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) is not null || GetBoneTransform(HumanBodyBones.Head) is not null;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
            => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == humanBoneId.ToString());
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _until = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying => clip is not null && (loop ? _until > float.NegativeInfinity : Time.time < _until);
        public void Play() => _until = Time.time + (clip?.length ?? 0);
        public void Stop() => _until = float.NegativeInfinity;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
