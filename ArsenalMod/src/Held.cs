using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using S2_AR.WoodKit;

namespace ArsenalMod
{
    /// <summary>
    /// The gun in your hand: its rigging, its sights, and firing. Scopes and the red dot are images drawn over the screen,
    /// and the laser is a line with a little dot where it lands.
    /// </summary>
    internal static class Held
    {
        /// <summary>
        /// Id of the gun in hand; Drop sets it back to null along with Spec and Weapon.
        /// </summary>
        public static string HeldId;
        public static GunSpec Spec;
        public static Equippable_RangedWeapon Weapon;

        private static IntPtr _ptr;
        private static Transform _model;
        private static Loadouts.Loadout _l;
        private static bool _scoped;
        private static float _aim;
        internal static Transform Model => _model;
        internal static float Aim => _aim;
        internal static Loadouts.Loadout Loadout => _l;
        internal static bool InMenu;

        /// <summary>All gone, for a new save.</summary>
        public static void Reset() => Drop();

        /// <summary>
        /// Each frame: finds the Arsenal gun in hand and keeps it tuned to its loadout, then runs the
        /// aim, scope, firing, reload motion and laser for it.
        /// </summary>
        public static void Update()
        {
            Equippable_RangedWeapon w = null;
            string id = null;
            GunSpec g = null;
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                id = inv != null ? inv.equippedSlot?.ItemInstance?.ID : null;
                g = Guns.Get(id);
                if (g != null && inv.equippable != null) w = inv.equippable.TryCast<Equippable_RangedWeapon>();
            }
            catch { }
            if (w == null) { if (_ptr != IntPtr.Zero) Drop(); return; }
            // A new weapon is told apart by its native pointer, not by the wrapper object.
            if (w.Pointer != _ptr)
            {
                Drop();
                HeldId = id; Spec = g; Weapon = w; _ptr = w.Pointer;
                _model = ArsModels.Find(w.transform, "AR_Model");
            }
            // A new gun (version -1) or a changed loadout is applied to the weapon.
            if (_version != Loadouts.Version) { _version = Loadouts.Version; _l = Loadouts.Of(HeldId); Refresh(); }

            // Any menu frees the cursor.
            InMenu = ArsenalScreen.Open || Cursor.visible || Cursor.lockState != CursorLockMode.Locked;
            try { _aim = InMenu ? 0f : Weapon.Aim; _wasReloading = Weapon.IsReloading; } catch { _aim = 0f; }
            SetScoped(_l.Optic == Parts.Scope && Spec.Scope && _aim > 0.9f && !InMenu && !Reloading);
            if (!InMenu) { if (Spec.Auto) AutoFire(); else Click(); }
            ReloadMotion();
            UpdateLaser(InMenu);
        }

        /// <summary>
        /// Clears every piece of held state. The timers go back to -10 so no reload motion or fire
        /// block carries over to the next gun.
        /// </summary>
        private static void Drop()
        {
            _reloadPose = false;
            // Ten seconds in the past is more than ReloadLength, so at time 0 the reload progress
            // is 10 / 1.45 ≈ 6.9, outside 0..1, and BeforeFire lets shots through.
            _reloadAt = -10f;
            HeldId = null;
            Spec = null;
            Weapon = null;
            _ptr = IntPtr.Zero;
            _model = null;
            _l = null;
            // -1 never equals Loadouts.Version, which starts at 0 and only counts up.
            _version = -1;
            _ammoWas = -1;
            SetScoped(false);
            Laser(false, default, default);
            InMenu = false;
            Ads.Release();
        }

        /// <summary>
        /// Applies the loadout to the live weapon. The clamp comes after Tune, so it reads the
        /// magazine size Tune leaves.
        /// </summary>
        private static void Refresh()
        {
            try
            {
                GunFactory.Tune(Weapon, Spec, _l);
                if (_model != null) ArsModels.Apply(_model, Spec, _l);
                // the suppressed muzzle flasher is off so the flash hides inside the tube
                bool quiet = _l.Suppressor && Spec.Muzzle;
                // The true argument includes inactive children, so a flasher that is switched off
                // now is still scaled.
                foreach (var t in Weapon.GetComponentsInChildren<Transform>(true))
                    if (t != null && t.name == "Muzzle Flash") t.localScale = quiet ? Vector3.zero : Vector3.one;

                var stack = Weapon.weaponItem;
                // Rounds already loaded beyond the magazine size are cut back to it, for example
                // when the extended mag comes off.
                if (stack != null && stack.Value > Weapon.MagazineSize) stack.Value = Weapon.MagazineSize;
            }
            catch (Exception e) { Kit.Log?.Warning($"Arsenal: setting up the {Spec?.Name} ({e.Message})."); }
        }

        // Full auto is a tap reaching the game's own loop, so the ROF upgrades pace it.
        private static void AutoFire()
        {
            bool held = false;
            // An input error counts as the button not being held.
            try { held = GameInput.GetButton(GameInput.ButtonCode.PrimaryClick); } catch { }
            if (!held) return;

            // fire straight away whenever the cooldown allows
            if (ArsenalCore.AutoDirect)
            {
                // Fires only when the cooldown has passed, the gun can fire and no reload is under
                // way. Otherwise this frame does nothing.
                try { if (Weapon.TimeSinceFire >= Weapon.FireCooldown && Weapon.CanFire(true) && !Weapon.IsReloading) Weapon.Fire(); }
                catch (Exception e) { if (UnityEngine.Time.frameCount % 300 == 0) Kit.Log?.Warning("Arsenal: full auto (" + e.Message + ")."); }
                return;
            }

            // queue a shot for the game's own loop
            try { Weapon.shotQueued = true; Weapon.timeSincePrimaryClick = 0f; }
            catch (Exception e) { if (UnityEngine.Time.frameCount % 300 == 0) Kit.Log?.Warning("Arsenal: full auto (" + e.Message + ")."); }
        }

        // A click queues a shot, read from GameInput and, failing that, from the mouse directly.
        private static void Click()
        {
            bool pressed = false;
            try { pressed = GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick); } catch { }
            // The mouse is read only if GameInput gave no press or threw.
            if (!pressed) { try { pressed = InputUtil.MouseDown(0); } catch { } }
            if (!pressed) return;
            try
            {
                // A shot fired under 0.08 s ago means this press was already spent.
                if (Weapon.TimeSinceFire < 0.08f) return;       // the real cooldown already took it
                // A shot that is already queued is left alone, so its click time isn't reset.
                if (!Weapon.shotQueued) { Weapon.shotQueued = true; Weapon.timeSincePrimaryClick = 0f; }
            }
            catch { }
        }

        private static bool _reloadPose, _wasReloading;
        private const float ReloadLength = 1.45f;

        /// <summary>Long-gun reload: the magazine comes out, the fresh one goes back in, with the gun tilted.</summary>
        private static void ReloadMotion()
        {
            // Runs only for the kind LongMag allows.
            if (_model == null || !LongMag) return;
            // Progress through the motion, from 0 to 1 over 1.45 s.
            float p = (UnityEngine.Time.time - _reloadAt) / ReloadLength;
            var mag = ArsModels.Find(_model, _l.ExtMag && Spec.ExtMag ? "MagExt" : "MagStd");

            // Outside the window the pose is restored once, guarded by _reloadPose, rather than
            // every frame.
            if (p < 0f || p >= 1f)
            {
                if (_reloadPose)
                {
                    _reloadPose = false;
                    GunFactory.Place(_model, Spec);
                    if (mag != null) { mag.localPosition = Vector3.zero; mag.gameObject.SetActive(true); }
                }
                return;
            }
            _reloadPose = true;
            // The pose is reset from Spec every frame before the tilt is multiplied in, so the
            // tilt never builds up.
            GunFactory.Place(_model, Spec);

            // Eases in over the first 22% and out over the last 22%. From 0.22 to 0.78 the dip is
            // 1, giving -10° pitch and 30° roll.
            float dip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p / 0.22f)) *
                        (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - 0.78f) / 0.22f)));
            _model.localRotation *= Quaternion.Euler(-10f * dip, 0f, 30f * dip);
            if (mag != null)
            {
                // The mag slides out from 0.18 to 0.42, is away until 0.55 and returns by 0.78. At
                // p = 0.30, d = 0.5, so the mag sits 0.1 down and 0.015 forward.
                float d = p < 0.18f ? 0f : p < 0.42f ? (p - 0.18f) / 0.24f : p < 0.55f ? 1f : p < 0.78f ? 1f - (p - 0.55f) / 0.23f : 0f;
                mag.gameObject.SetActive(p < 0.42f || p > 0.55f);   // the mag is hidden while it's swapped
                mag.localPosition = new Vector3(0f, -0.4f * d * d, 0.03f * d);
            }
        }

        /// <summary>
        /// Both patches share one try, so if the Reload patch throws, Fire is not patched either.
        /// </summary>
        public static void PatchReload(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon), nameof(Equippable_RangedWeapon.Reload)),
                    postfix: new HarmonyMethod(typeof(Held), nameof(AfterReload)));
                h.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon), nameof(Equippable_RangedWeapon.Fire)),
                    prefix: new HarmonyMethod(typeof(Held), nameof(BeforeFire)));
            }
            catch (Exception e) { Kit.Log?.Warning("Arsenal: the long-gun reload (" + e.Message + ")."); }
        }

        public static float LastShot = -10f;
        internal static bool Reloading => _reloadPose || _wasReloading;

        private static bool LongMag => Spec != null && !Spec.Rounds && Spec.Donor == Donor.Shotgun;

        private static int _version = -1;
        private static int _ammoWas = -1;
        private static float _reloadAt = -10f;

        // When the game starts reloading the held long gun, the reload motion starts with it.
        private static void AfterReload(Equippable_RangedWeapon __instance)
        {
            try
            {
                // Instances are matched by native pointer because two wrapper objects can stand
                // for the same game object. The IsReloading check means only a call that actually
                // started a reload counts.
                if (Weapon != null && __instance != null && __instance.Pointer == Weapon.Pointer && LongMag && __instance.IsReloading)
                    _reloadAt = UnityEngine.Time.time;
            }
            catch { }
        }

        // The held gun doesn't fire while its reload motion plays.
        private static bool BeforeFire(Equippable_RangedWeapon __instance)
        {
            try
            {
                if (Weapon != null && __instance != null && __instance.Pointer == Weapon.Pointer)
                {
                    // Returning false skips the game's Fire for ReloadLength after the reload
                    // began. LastShot records only the shots that go through.
                    if (UnityEngine.Time.time - _reloadAt < ReloadLength) return false;
                    LastShot = UnityEngine.Time.time;
                }
            }
            catch { }
            return true;
        }

        private static void SetScoped(bool on)
        {
            // Without this the renderers would be walked every frame.
            if (on == _scoped) return;
            _scoped = on;
            try
            {
                if (_model == null) return;
                // Hides the gun's renderers without disabling the objects, so their transforms
                // keep updating.
                foreach (var r in _model.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = on;
            }
            catch { }
        }

        private static Texture2D _scopeTex, _dotTex;

        /// <summary>While scoped the gun leaves the screen and the scope image covers it; otherwise the red dot shows when aiming.</summary>
        public static void Draw()
        {
            if (Spec == null || _l == null) return;
            float sw = Screen.width, sh = Screen.height;
            if (_scoped)
            {
                // the scope image is a square in the middle, with black either side
                float d = sh, x = (sw - d) * 0.5f;
                if (_scopeTex == null) _scopeTex = ScopeTexture();
                // one pixel of overlap so there's no seam where the two halves meet (a tint and a texture read as different colours)
                Ui.Fill(new Rect(0, 0, x + 1, sh), Color.black);
                Ui.Fill(new Rect(x + d - 1, 0, sw - x - d + 1, sh), Color.black);
                Ui.Image(new Rect(x, 0, d, d), _scopeTex);
                return;
            }
            // The dot shows only past 60% aim. Its size is 3% of screen height, 32.4 px at 1080.
            if (_l.Optic == Parts.RedDot && Spec.RedDot && _aim > 0.6f)
            {
                if (_dotTex == null) _dotTex = DotTexture();
                float s = sh * 0.03f;
                Ui.Image(new Rect(sw * 0.5f - s * 0.5f, sh * 0.5f - s * 0.5f, s, s), _dotTex);
            }
        }

        private static Texture2D ScopeTexture()
        {
            var px = new Color32[512 * 512];
            // 255.5 is the centre of a 512-pixel grid. r is 240.64 px, and past it the image is
            // opaque black after an 8 px fade.
            float c = 255.5f, r = 512 * 0.47f;

            for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
            {
                float dx = x - c, dy = y - c;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                byte shade = 0;
                if (dist > r) shade = 255;
                else if (dist > r - 8f) shade = (byte)(255f * (dist - (r - 8f)) / 8f);

                float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
                bool hair = (ax < 0.9f || ay < 0.9f) && dist < r;                                        // the fine cross
                bool thick = (ax < 3.2f && ay > r * 0.45f || ay < 3.2f && ax > r * 0.45f) && dist < r;  // the heavy posts toward the edge
                // Marks fall every 24 px along the fine cross, within 45% of r (about 108 px), so
                // they stop where the heavy posts begin.
                bool stadia = ax < 0.9f && Mathf.Abs(ay % 24f) < 1.2f && ay < r * 0.45f && ay > 4f ||
                              ay < 0.9f && Mathf.Abs(ax % 24f) < 1.2f && ax < r * 0.45f && ax > 4f;      // hash marks
                if (hair || thick) shade = 255;

                // Hash marks win over the centre dot, and the dot wins over the shade. Inside the
                // circle the shade's alpha is 0, so the view shows through.
                px[y * 512 + x] = stadia ? new Color32(0, 0, 0, 255) :
                                  dist < 2.4f ? new Color32(220, 30, 20, 255) :                          // the red centre dot
                                  new Color32(0, 0, 0, shade);
            }
            return Tex(px, 512);
        }

        private static Texture2D DotTexture()
        {
            const int s = 64;
            var px = new Color32[s * s];
            // Centre 31.5 of a 64 grid. The solid dot has a radius of about 5 px, the glow fades
            // out by 20 px at 35%, and a faint ring sits at 26 px.
            float c = s * 0.5f - 0.5f;
            for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
            {
                float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float dot = Mathf.Clamp01(5f - dist), glow = Mathf.Clamp01(1f - dist / 20f) * 0.35f, ring = Mathf.Clamp01(1.5f - Mathf.Abs(dist - 26f)) * 0.55f;
                float a = Mathf.Max(dot, Mathf.Max(glow, ring));
                // The core goes pale toward (255, 180, 150) while the edges stay deep red.
                px[y * s + x] = new Color32(255, (byte)(40 + 140 * dot), (byte)(30 + 120 * dot), (byte)(255 * a));
            }
            return Tex(px, s);
        }

        private static Texture2D Tex(Color32[] px, int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.SetPixels32(new Il2CppStructArray<Color32>(px));
            // No mipmaps are built and the pixels stay readable.
            t.Apply(false, false);
            t.wrapMode = TextureWrapMode.Clamp;
            // The textures are cached in static fields, so they must survive unloads of unused
            // assets.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        // ---------------------------------------------------------------- laser

        private static LineRenderer _beam;
        private static GameObject _dot;

        /// <summary>The beam runs from the laser's tip to whatever the camera is looking at, with a dot where it lands.</summary>
        private static void UpdateLaser(bool menu)
        {
            if (menu || _l == null || !_l.Laser || !Spec.Laser || _model == null || _scoped) { Laser(false, default, default); return; }
            var cam = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            var tip = ArsModels.Find(_model, "Beam");
            if (cam == null || tip == null) { Laser(false, default, default); return; }

            var ray = new Ray(cam.transform.position, cam.transform.forward);
            // With no hit the beam ends 60 m out and the dot stays hidden.
            var end = ray.origin + ray.direction * 60f;
            bool hit = false;
            // Layer 2 is Unity's Ignore Raycast layer. All hits are taken and the nearest one not
            // on the local player is kept, since RaycastAll gives no order.
            var hits = Physics.RaycastAll(ray, 60f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            var me = Player.Local;
            for (int i = 0; i < hits.Length; i++)
            {
                var rh = hits[i];
                if (rh.collider == null) continue;
                if (me != null && rh.collider.transform.IsChildOf(me.transform)) continue;
                if (rh.distance < best) { best = rh.distance; end = rh.point; hit = true; }
            }

            Laser(true, tip.position, end);
            if (_dot != null)
            {
                _dot.SetActive(hit);
                if (hit)
                {
                    // Pulled 1 cm back toward the camera so the sphere doesn't sink into the
                    // surface.
                    _dot.transform.position = end - ray.direction * 0.01f;
                    // 0.4% of the distance: 10 m gives 0.04. It stays at 0.012 under 3 m and
                    // reaches the 0.12 cap at 30 m.
                    _dot.transform.localScale = Vector3.one * Mathf.Clamp(best * 0.004f, 0.012f, 0.12f);
                }
            }
        }

        private static void Laser(bool on, Vector3 from, Vector3 to)
        {
            if (!on)
            {
                // The activeSelf checks skip SetActive calls that would change nothing.
                if (_beam != null && _beam.gameObject.activeSelf) _beam.gameObject.SetActive(false);
                if (_dot != null && _dot.activeSelf) _dot.SetActive(false);
                return;
            }
            // Built on first use, and kept across scene loads.
            if (_beam == null)
            {
                var go = new GameObject("ar_LaserBeam");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _beam = go.AddComponent<LineRenderer>();
                _beam.positionCount = 2;
                _beam.useWorldSpace = true;
                // Unlit is the URP shader. Sprites/Default covers the case where it can't be
                // found.
                var sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
                var m = new Material(sh) { name = "ar_laser" };
                var c = new Color(1f, 0.08f, 0.05f, 0.55f);
                // URP shaders read _BaseColor, while color sets _Color.
                m.color = c; try { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c); } catch { }
                _beam.sharedMaterial = m;
                _beam.startWidth = 0.0018f;
                _beam.endWidth = 0.006f;
                _beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _beam.receiveShadows = false;

                _dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _dot.name = "ar_LaserDot";
                var col = _dot.GetComponent<Collider>();
                // The sphere's collider is removed so the dot blocks no raycasts or physics.
                if (col != null) UnityEngine.Object.Destroy(col);
                var dm = new Material(sh) { name = "ar_laserdot" };
                c = new Color(1f, 0.15f, 0.1f, 1f);
                dm.color = c; try { if (dm.HasProperty("_BaseColor")) dm.SetColor("_BaseColor", c); } catch { }
                var dr = _dot.GetComponent<MeshRenderer>();
                dr.sharedMaterial = dm;
                dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Object.DontDestroyOnLoad(_dot);
            }
            if (!_beam.gameObject.activeSelf) _beam.gameObject.SetActive(true);
            _beam.SetPosition(0, from);
            _beam.SetPosition(1, to);
        }

        // ---------------------------------------------------------------- noise

        // While the held gun wears a suppressor, gunshot noise from within four metres of you is dropped, so nobody reacts to it.
        public static int Quiet, Shots;
        /// <summary>The radius the game gave the last gunshot noise.</summary>
        public static float LastRange;

        public static void Patch(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(NoiseUtility), nameof(NoiseUtility.EmitNoise));
                h.Patch(m, prefix: new HarmonyMethod(typeof(Held), nameof(BeforeNoise)));
            }
            catch (Exception e)
            {
                Kit.Log?.Warning("Arsenal: suppressors won't be quiet (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Prefix on EmitNoise. Returning false drops the noise entirely.
        /// </summary>
        private static bool BeforeNoise(Vector3 origin, ENoiseType type, ref float range)
        {
            try
            {
                // how many shots come through here, and at what range
                if (type == ENoiseType.Shotfire) { Shots++; LastRange = range; }

                if (type != ENoiseType.Shotfire) return true;
                var l = Held.Spec != null ? Held._l : null;
                if (l == null || !l.Suppressor || !Held.Spec.Muzzle) return true;
                var me = Player.Local;
                if (me == null) return true;
                // 16 is 4 m squared. The test is distance from the player only, so any gunshot
                // within 4 m is dropped.
                if ((origin - me.transform.position).sqrMagnitude > 16f) return true;
                Quiet++;
                return false;
            }
            catch
            {
                // On any error the noise goes through unchanged.
                return true;
            }
        }
    }
}
