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
            // This stub knows only the fixed names in Known, while Unity finds any shader included
            // in the build.
            if (!Known.Contains(name)) return null;
            if (!Made.TryGetValue(name, out var s))
                Made[name] = s = new Shader { name = name, Props = name.StartsWith("Universal") ? Urp : Plain };
            return s;
        }
    }

    /// <summary>A material: its shader and properties by name.</summary>
    public class Material : Object
    {
        internal Dictionary<string, object> Values = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { name = source.name; shader = source.shader; renderQueue = source.renderQueue; Values = new(source.Values); }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => Values.TryGetValue("_Color", out var v) && v is Color c ? c : Color.white; set => SetColor("_Color", value); }
        public Texture mainTexture { set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => Values.ContainsKey(name) || (shader?.Props?.Contains(name) ?? false);
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetInt(string name, int value) => Values[name] = (float)value;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        /// <summary>Tags and keywords only steer drawing, which nothing here reads.</summary>
        public void SetOverrideTag(string tag, string val) { }
        public void EnableKeyword(string keyword) { }
    }

    /// <summary>Per-renderer overrides only steer drawing, which nothing here reads.</summary>
    public class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
    }

    public class Mesh : Object
    {
        private Vector3[] _v = Array.Empty<Vector3>();

        /// <summary>Setting the vertices recomputes the bounds.</summary>
        public Il2CppStructArray<Vector3> vertices { get => _v; set { _v = (Vector3[])value ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public Il2CppStructArray<int> triangles { get; set; }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>Normals only steer lighting, which nothing here reads.</summary>
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = Array.Empty<Material>();
        private bool _own;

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
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }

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
                    b.Encapsulate(t.TransformPoint(lb.Corner(i)));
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

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        { this.width = width; this.height = height; _px = new Color32[width * height]; }

        public override bool isReadable => _readable;

        /// <summary>Exactly width × height × 4 bytes, RGBA.</summary>
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            // Every format is held here as four bytes per pixel. So RGB24 or Alpha8 data sized for
            // its own format is refused, and so is data that is too long. Unity measures against
            // the texture's own format and complains only when the data is short.
            if (data.Length != _px.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _px.Length; i++) _px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void SetPixels32(Il2CppStructArray<Color32> colors) => ((Color32[])colors).CopyTo(_px, 0);
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode says, and an unreadable
        /// texture still answers. Unity repeats in Repeat mode and throws when the texture is not
        /// readable.
        /// </summary>
        public Color GetPixel(int x, int y) => _px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Il2CppStructArray<Color32> GetPixels32() => _readable ? _px : throw new UnityException("Texture '" + name + "' is not readable.");
        public void Apply() => Apply(true, false);
        /// <summary>makeNoLongerReadable: GetPixels32 no longer works afterwards.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) _readable = false; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>Nothing here draws into it, so there is nothing to allocate or free.</summary>
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept, and rect, pivot and pixelsPerUnit are dropped, while a Unity
        /// sprite keeps and reports them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new() { texture = texture };
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main => GameObject.All.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
            .SelectMany(g => g.Components.OfType<Camera>()).FirstOrDefault(c => c.enabled);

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

        /// <summary>x, y in 0..1 across the view; z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * p.z;
            return new Vector3(0.5f + p.x / (2 * h * aspect), 0.5f + p.y / (2 * h), p.z);
        }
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
        /// <summary>
        /// Unity takes both answers from the Avatar the animator uses. Here they come from
        /// transform names alone, so any object whose own or descendant transform is called "Head"
        /// counts as human.
        /// </summary>
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) is not null || GetBoneTransform(HumanBodyBones.Head) is not null;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
            => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == humanBoneId.ToString());
    }

    /// <summary>Nothing here plays sound: a clip keeps its length, not its samples.</summary>
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, frequency = frequency };
        /// <summary>
        /// The samples are dropped and true is returned, while Unity stores them in the clip.
        /// </summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples) => true;
    }

    /// <summary>Settings only: nothing here plays sound.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
