/*
 * Pools camera-facing quad particles under one root that persists across scene loads, with at most
 * 500 live at once. Spark and Wisp go through Emit, which reuses a spare Bit or builds one with
 * Make, and Make first runs Ensure to create the root, materials and textures on demand. Update
 * must run each frame: it moves each particle with drag and rise, derives alpha and size from its
 * age, turns it toward Gun.Cam and sets its colour through one shared MaterialPropertyBlock.
 * Expired particles go back to Spare, and Clear sends back every live one at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlowDartMod
{
    // Particle pool. Each particle is a camera-facing quad with a generated white radial falloff texture;
    // its colour comes from a property block. Additive material makes the glow, alpha-blended material the smoke.
    internal static class Fx
    {
        /// <summary>
        /// One particle: Pos and Vel are simulated by Update, and Soft picks the smoke material and
        /// curves over the glow ones.
        /// </summary>
        private sealed class Bit
        {
            public GameObject Go;
            public Renderer R;
            public Vector3 Pos, Vel;
            public Color C;
            public float Born, Life, Size, Rise;
            public bool Soft;
        }

        /// <summary>
        /// The cap applies only to Live; Spare can grow without limit.
        /// </summary>
        private const int Max = 500;
        private static readonly List<Bit> Live = new();
        private static readonly Stack<Bit> Spare = new();
        private static readonly System.Random Rng = new();
        private static Transform _root;
        private static Material _glow, _smoke;
        private static MaterialPropertyBlock _mpb;

        /// <summary>
        /// Uniform value in [a,b): with a=2, b=4 and NextDouble 0.25 it returns 2.5.
        /// </summary>
        public static float R(float a, float b) { return a + (float)Rng.NextDouble() * (b - a); }
        /// <summary>
        /// Repeat wraps the hue, so 1.25 gives the same colour as 0.25.
        /// </summary>
        public static Color Hue(float h, float s = 0.85f, float v = 1f) { return Color.HSVToRGB(Mathf.Repeat(h, 1f), s, v); }

        public static void Spark(Vector3 at, Vector3 vel, Color c, float size, float life, float rise = 0.2f) { Emit(at, vel, c, size, life, rise, false); }
        public static void Wisp(Vector3 at, Vector3 vel, Color c, float size, float life) { Emit(at, vel, c, size, life, 0.35f, true); }

        private static void Emit(Vector3 at, Vector3 vel, Color c, float size, float life, float rise, bool soft)
        {
            // At the cap, a new request is dropped rather than recycling an old particle.
            if (Live.Count >= Max) return;
            var b = Spare.Count > 0 ? Spare.Pop() : Make();
            // Make returns null when building the quad throws, and the emit is skipped.
            if (b == null) return;
            b.Pos = at; b.Vel = vel; b.C = c; b.Size = size; b.Life = life; b.Rise = rise;
            b.Born = Time.time; b.Soft = soft;
            // The material is set on every emit because a pooled bit may last have been the other
            // kind.
            b.R.sharedMaterial = soft ? _smoke : _glow;
            b.Go.transform.position = at;
            // Zero scale keeps the quad invisible until Update gives it a size.
            b.Go.transform.localScale = Vector3.zero;
            b.Go.SetActive(true);
            Live.Add(b);
        }

        private static Bit Make()
        {
            try
            {
                Ensure();
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quads take no part in physics.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.name = "BD_Fx";
                go.transform.SetParent(_root, false);
                var r = go.GetComponent<Renderer>();
                // Particles neither cast nor receive shadows.
                try { r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; } catch { }
                // Created inactive; Emit activates it.
                go.SetActive(false);
                return new Bit { Go = go, R = r };
            }
            catch { return null; }
        }

        public static void Update()
        {
            if (Live.Count == 0) return;
            var cam = Gun.Cam();
            float now = Time.time, dt = Time.deltaTime;
            // One block serves every bit and is refilled before each renderer receives it.
            _mpb ??= new MaterialPropertyBlock();
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var b = Live[i];
                if (b.Go == null) { Live.RemoveAt(i); continue; }
                // Age is a 0-to-1 fraction of the lifetime: Life 2 with 1 second elapsed gives
                // 0.5.
                float age = (now - b.Born) / b.Life;
                if (age >= 1f)
                {
                    b.Go.SetActive(false);
                    Live.RemoveAt(i);
                    Spare.Push(b);
                    continue;
                }
                // Drag: at dt 0.02, velocity keeps 97.6% each frame; the Max stops a long frame
                // from reversing it.
                b.Vel *= Mathf.Max(0f, 1f - dt * 1.2f);
                // Rise acts as a steady upward acceleration.
                b.Vel += Vector3.up * b.Rise * dt;
                b.Pos += b.Vel * dt;
                // Smoke fades in over the first sixth of its life, to about 0.46 (0.55·5/6), then out. Sparks
                // fade in over the first tenth, then fall as 1−age². At age 0.5 that is 0.75.
                float a = b.Soft
                    ? 0.55f * Mathf.Clamp01(age * 6f) * (1f - age)
                    : Mathf.Clamp01(age * 10f) * (1f - age * age);
                // Smoke grows from half to 1.6 times Size; sparks pulse between 0.2 and 1.0 times
                // Size, starting at 0.6.
                float s = b.Soft ? Mathf.Lerp(b.Size * 0.5f, b.Size * 1.6f, age) : b.Size * (0.6f + 0.4f * Mathf.Sin(age * 18f));
                var t = b.Go.transform;
                t.position = b.Pos;
                t.localScale = new Vector3(s, s, s);
                // Faces the quad toward the camera, keeping the camera's up; without a camera the
                // last rotation stays.
                if (cam != null) t.rotation = Quaternion.LookRotation(b.Pos - cam.position, cam.up);
                // The glow material blends One/One and ignores alpha, so spark colour is
                // multiplied by alpha to fade; smoke is alpha-blended and keeps its colour.
                var col = b.Soft ? new Color(b.C.r, b.C.g, b.C.b, a)
                                 : new Color(b.C.r * a, b.C.g * a, b.C.b * a, a);
                // Setting both _BaseColor and _Color lets the colour reach either fallback shader.
                try { _mpb.SetColor("_BaseColor", col); _mpb.SetColor("_Color", col); b.R.SetPropertyBlock(_mpb); } catch { }
            }
        }

        // Hides every live particle and returns it to the pool.
        public static void Clear()
        {
            // Bits whose GameObject has been destroyed are dropped, not pooled.
            foreach (var b in Live)
                if (b.Go != null) { b.Go.SetActive(false); Spare.Push(b); }
            Live.Clear();
        }

        private static void Ensure()
        {
            if (_root == null)
            {
                var ro = new GameObject("BD_FxRoot");
                // The root and its pooled quads survive scene loads.
                UnityEngine.Object.DontDestroyOnLoad(ro);
                _root = ro.transform;
            }
            // The glow texture has a sharper core (power 2.2) than the broader smoke texture
            // (power 1.2).
            if (_glow == null) _glow = MakeMat("BD_Glow", Tex("BD_GlowTex", 0.5f, 2.2f), true);
            if (_smoke == null) _smoke = MakeMat("BD_Smoke", Tex("BD_SmokeTex", 0.48f, 1.2f), false);
        }

        private static Material MakeMat(string name, Texture2D tex, bool additive)
        {
            var s = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Transparent");
            var m = new Material(s) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            try
            {
                m.mainTexture = tex;
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                // In URP, _Surface 1 means transparent, and _Blend 2 means additive where 0 means
                // alpha.
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", additive ? 2f : 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", additive ? (int)BlendMode.One : (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                if (additive) m.EnableKeyword("_BLENDMODE_ADD");
                // Both queues sit in the transparent range, and glow at 3150 draws after smoke at
                // 3100.
                m.renderQueue = additive ? 3150 : 3100;
            }
            catch { }
            return m;
        }

        // White texture with a radial falloff in the alpha channel.
        private static Texture2D Tex(string name, float radius, float power)
        {
            // 48×48 RGBA pixels, four bytes each.
            byte[] px = new byte[48 * 48 * 4];
            for (int y = 0; y < 48; y++)
            for (int x = 0; x < 48; x++)
            {
                // Pixel centres are mapped into -0.5 to 0.5 about the texture centre.
                float dx = (x + 0.5f) / 48f - 0.5f, dy = (y + 0.5f) / 48f - 0.5f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                // For glow (radius 0.5, power 2.2), a pixel 0.25 from the centre gives d 0.5,
                // falloff about 0.218 and alpha 55; corners beyond the radius get 0.
                float fall = Mathf.Pow(Mathf.Clamp01(1f - d), power);
                int o = (y * 48 + x) * 4;
                // RGB is white so the colour comes entirely from the property block.
                px[o] = px[o + 1] = px[o + 2] = 255;
                px[o + 3] = (byte)(fall * 255f);
            }
            var t = new Texture2D(48, 48, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            // The managed byte array is wrapped in an Il2Cpp array for the interop call.
            t.LoadRawTextureData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(px));
            // No mipmaps are built, and the CPU-side copy is released after upload.
            t.Apply(false, true);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }
    }
}
