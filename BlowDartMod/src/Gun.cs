using System;
using System.Collections.Generic;
using S2_AR.ElleFen;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;
using S2_AR.WoodKit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

// The Blow Dart: the held model, the sights, the laser and the shot.
namespace BlowDartMod;

internal static class Gun
{
    // The registry ids of the two new items.
    public const string GunId = "bd_blowgun";
    public const string DartsId = "bd_darts";

    private static GameObject? _held; private static string? _loadId;
    private static List<Compat.Load> _loads = new();
    private static float _nextScan, _readyAt;
    // How far down the sights the player is, 0 hip, 1 down the sights, and the
    // darts left in the magazine.
    private static float _aimK, _fovFor; private static bool _fovOn; private static int _quiver = 3;
    // The hip FOV, and the time after which it may be read back again.
    private static float _baseFov = -1f, _baseSettleAt;
    // How far the weapon has been pushed back by the last shot, decaying.
    private static float _kick;
    // The laser dot, textures and drawing.
    private static LineRenderer? _laser; private static GameObject? _laserDot;
    private static Texture2D? _scopeTex, _dotTex;
    private static string? _toast; private static float _toastUntil;
    private static int _darts;

    // True when the Blow Dart is what the player is holding.
    public static bool Active => Time.frameCount - _frame <= 2; private static int _frame = -10;
    public static bool Aiming => Active && _aimK > 0.5f;

    // The player's camera, falling back to Camera.main.
    public static Transform? Cam()
    {
        try
        {
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc != null && pc.Camera != null) return pc.Camera.transform;
        }
        catch { }
        return Camera.main == null ? null : Camera.main.transform;
    }

    // The hint shown while the darts are held.
    public static bool HoldingDarts(ItemSpec s, Camera cam, Player pl, out string hint)
    {
        hint = "Darts: equip the Blow Dart to shoot them. Each shot uses one dart and one dose from your pockets.";
        return true;
    }

    // The hint shown while a dose is held.
    public static bool HoldingVial(ItemSpec s, Camera cam, Player pl, out string hint)
    {
        hint = $"{s.Name}: a dart dose. Equip the Blow Dart and press [{BlowCore.SwitchKey}] to load it.";
        return true;
    }

    public static bool Holding(ItemSpec s, Camera cam, Player pl, out string hint)
    {
        // Holding runs each frame the weapon is out; stamping the frame keeps Active true for two
        // frames after the last call, and Update tears everything down once it lapses.
        _frame = Time.frameCount;
        var ct = cam != null ? cam.transform : Cam();
        Rescan();
        var l = Current();
        // Keys and mouse only act when the cursor is hidden and neither panel is open, so clicks
        // in menus do not shoot, aim or switch.
        var free = !Cursor.visible && !Attach.Open && !Shop.Open;
        // The switch key cycles the dose the dart carries.
        if (free && FortifyApi.KeyDown(BlowCore.SwitchKey))
        {
            Rescan(true);
            if (_loads.Count == 0) Toast("Nothing to load. Carry LSD, opioids, weed, shrooms, PCP, ketamine, DXM or salvia.");
            else
            {
                var i = 0;
                for (int j = 0; j < _loads.Count; j++)
                    if (string.Equals(_loads[j].Id, _loadId, StringComparison.OrdinalIgnoreCase)) i = j;
                l = _loads[(i + 1) % _loads.Count]; _loadId = l.Id;
                Sfx.Load(); Toast($"Loaded: {Compat.Label(l.Kind)} ({l.Name})");
            }
        }
        // The parts key changes what is fitted to it.
        if (free && FortifyApi.KeyDown(BlowCore.PartsKey)) Attach.Show();
        // Right mouse is the sights.
        var aiming = free && MouseHeld(1);
        // The aim amount moves at 7 per second, so going fully onto or off the sights takes about
        // 0.14 s.
        _aimK = Mathf.MoveTowards(_aimK, aiming ? 1f : 0f, Time.deltaTime * 7f);
        FieldOfView(ct, aiming);
        Pose(ct);
        Laser(ct);
        if (free && Keys.MouseDown(0)) Shoot(ct, pl!, l);
        hint = null;
        return true;
    }

    // A mouse button held, through the legacy input first and the Input System
    // if that throws.
    private static bool MouseHeld(int button)
    {
        try { return Input.GetMouseButton(button); } catch { }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current; if (m == null) return false;
            return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
        }
        catch { return false; }
    }

    /// <summary>
    /// Unscaled time keeps the toast's timeout running while the game is paused or slowed.
    /// </summary>
    public static void Toast(string s, float secs = 2.5f) { _toast = s; _toastUntil = Time.unscaledTime + secs; }

    // The dose that is loaded, falling back to the first one to hand.
    private static Compat.Load? Current()
    {
        if (_loads.Count == 0) return null;
        foreach (var q in _loads) if (string.Equals(q.Id, _loadId, StringComparison.OrdinalIgnoreCase)) return q;
        // A loaded dose that has run out or left the pockets falls back to the first, and that
        // becomes the loaded id.
        _loadId = _loads[0].Id; return _loads[0];
    }

    // Reads the doses and darts in the pockets, at most every 0.3 seconds
    // unless asked for now.
    private static void Rescan(bool now = false)
    {
        if (!now && Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 0.3f;
        _loads = Compat.Loads();
        _darts = Compat.Count(DartsId);
    }

    // How far the sights pull, from the glass fitted.
    private static float Zoom()
    {
        var s = Attach.Current;
        if (s.Optic == "ar_scope") return 4f;
        if (s.Optic == "ar_reddot") return 1.6f;
        return 1.25f;
    }

    // The camera's FOV, overridden once per change while aiming and released after.
    private static void FieldOfView(Transform? ct, bool aiming)
    {
        try
        {
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc == null) return;
            if (aiming)
            {
                var z = Zoom();
                if (!_fovOn || !Mathf.Approximately(_fovFor, z))
                {
                    // With no hip FOV read yet, 70° is assumed.
                    var b = _baseFov; if (b <= 1f) b = 70f;
                    // The zoom divides the tangent of the half angle, not the angle. With a 70°
                    // hip FOV and the scope's 4x, tan(35°) = 0.700 becomes 0.175, giving 2 × 9.93°
                    // ≈ 19.9°; with no optic's 1.25x it gives about 58.5°.
                    var v = Mathf.Atan(Mathf.Tan(b * 0.5f * Mathf.Deg2Rad) / z) * 2f * Mathf.Rad2Deg;
                    pc.OverrideFOV(v, 0.12f); _fovOn = true; _fovFor = z;
                }
            }
            else if (_fovOn)
            {
                pc.StopFOVOverride(0.12f); _fovOn = false;
                // The hip FOV is not read back for 0.4 s after release, well past the 0.12 s
                // blend, so the zoomed value is never taken as the hip one.
                _baseSettleAt = Time.time + 0.4f;
            }
            // The hip FOV is read back only once the override has settled and
            // no other override is active.
            else if (Time.time >= _baseSettleAt && pc.Camera != null && !pc.fovOverriden)
                _baseFov = pc.Camera.fieldOfView;
        }
        catch { }
    }

    // The weapon, at the hip low in the view, up on the sights in the middle,
    // with the fitted parts shown. A scope hides the weapon once fully aimed.
    private static int _partsVer = -1;
    private static void Pose(Transform? ct)
    {
        if (ct == null) return;
        // A new model has _partsVer reset so the fitted parts are applied to it on the next line.
        if (_held == null) { _held = BdModels.Blowgun(); _held.name = "BD_Held"; _partsVer = -1; }
        if (_partsVer != Attach.Version) { _partsVer = Attach.Version; BdModels.ShowParts(_held, Attach.Current); }
        if (_held!.transform.parent != ct) _held.transform.SetParent(ct, false);
        // A shot's kick of 0.035 drains at 0.25 per second, so the weapon is back in about 0.14 s.
        _kick = Mathf.MoveTowards(_kick, 0f, Time.deltaTime * 0.25f);
        // Smoothstep of the aim amount.
        var k = _aimK * _aimK * (3f - 2f * _aimK);
        // The kick pushes the weapon back along the camera's forward axis.
        var hip = new Vector3(0.13f, -0.2f, 0.16f);
        var sights = new Vector3(0f, Attach.Current.Optic == "ar_scope" ? -0.1f : -0.072f, 0.04f);
        var hand = (1f - k) * Mathf.Sin(Time.time * 1.6f) * 0.004f;
        _held.transform.localPosition = Vector3.Lerp(hip, sights, k) +
            new Vector3(hand, Mathf.Abs(hand), -_kick);
        _held.transform.localRotation = Quaternion.Slerp(Quaternion.Euler(9f, -9f, 4f), Quaternion.Euler(-0.6f, 0f, 0f), k);
        // The scope view hides the weapon; a red dot or no optic is still seen down it.
        var through = Attach.Current.Optic == "ar_scope" && _aimK > 0.92f;
        // SetActive is only called when the state has to change. Hiding the weapon also hides the
        // laser, which checks activeInHierarchy.
        if (_held.activeSelf == through) _held.SetActive(!through);
    }

    private static void Laser(Transform? ct)
    {
        if (!Attach.Current.Laser || _held == null || !_held.activeInHierarchy || ct == null) { HideLaser(); return; }
        try
        {
            if (_laser == null)
            {
                var go = new GameObject("BD_Laser"); Object.DontDestroyOnLoad(go);
                _laser = go.AddComponent<LineRenderer>();
                var m = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")) { name = "BD_LaserMat", hideFlags = HideFlags.DontUnloadUnusedAsset };
                var red = m.color = new Color(1f, 0.08f, 0.05f, 1f);
                // URP shaders read _BaseColor rather than the main colour.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", red);
                _laser.material = m; _laser.positionCount = 2;
                _laser.startWidth = 0.0035f; _laser.endWidth = 0.002f;
                _laser.useWorldSpace = true;
                _laser.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _laserDot = FortifyApi.Part(go.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.025f,
                    FortifyApi.Glow("bd_laserdot", new Color(1f, 0.08f, 0.05f)));
            }
            // From the laser module's tip, or the camera when there is none.
            var tip = _held.transform.Find("Att_Laser/LaserTip");
            var start = tip != null ? tip.position : ct.position;
            // The beam and dot reach at most 60 m, ending on the first thing hit within that.
            var far = ct.position + ct.forward * 60f;
            if (RayFirst(ct.position, ct.forward, 60f, out var hit)) far = hit.point;
            _laser!.gameObject.SetActive(true);
            _laser.SetPosition(0, start); _laser.SetPosition(1, far);
            _laserDot!.transform.position = far;
        }
        catch { }
    }

    private static void HideLaser()
    {
        if (_laser != null && _laser.gameObject.activeSelf) _laser.gameObject.SetActive(false);
    }

    // A collider belonging to a sound or ambience volume, judged by the names
    // of it and its parents.
    private static bool SoundZone(Collider c)
    {
        for (Transform? t = c.transform; t != null; t = t.parent)
        {
            // Names are lower-cased so "Audio" and "Sound" match; a null name counts as empty.
            var n = (t.name ?? "").ToLowerInvariant();
            if (n.Contains("sound") || n.Contains("audio") || n.Contains("ambien")) return true;
        }
        return false;
    }

    // The nearest collider along the ray, on every layer but Ignore Raycast,
    // skipping triggers, the player and sound volumes.
    public static bool RayFirst(Vector3 from, Vector3 dir, float len, out RaycastHit best)
    {
        best = default; var found = false;
        try
        {
            var hits = Physics.RaycastAll(from, dir, len, ~(1 << 2), QueryTriggerInteraction.Ignore);
            var near = float.MaxValue;
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<Player>() != null) continue;
                // RaycastAll returns hits in no set order, so the nearest is picked by distance.
                // The player's own colliders are skipped so the beam and shots do not stop on the
                // body.
                if (h.distance < near && !SoundZone(h.collider)) { near = h.distance; best = h; found = true; }
            }
        }
        catch { }
        return found;
    }

    // One dart off the pile, carrying the loaded dose, with one dose taken.
    private static void Shoot(Transform? ct, Player? pl, Compat.Load? load)
    {
        if (ct == null || pl == null || Time.time < _readyAt) return;
        if (load == null) { Toast("Load a dose first: carry LSD, opioids, weed, shrooms, PCP, ketamine, DXM or salvia."); return; }
        if (Compat.Count(DartsId) <= 0) { Toast("Out of darts. Stan sells packs by his table."); return; }
        // The dart is taken before the dose so that a failed dose can hand the dart back, and a
        // shot never costs a dart without a dose.
        if (!Compat.Take(DartsId, 1)) return;
        if (!Compat.TakeDose(load.Id, out var product)) { Compat.Give(DartsId, 1); Rescan(true); return; }
        var s = Attach.Current;
        // Spread is a radius in degrees. Aimed down a scope with a grip it is 0.05 × 0.5 = 0.025°.
        // From the hip with neither laser nor grip it is 2.2°.
        var err = _aimK > 0.8f
            ? (s.Optic == "ar_scope" ? 0.05f : s.Optic == "ar_reddot" ? 0.15f : 0.35f) * (s.Grip ? 0.5f : 1f)
            : (s.Laser ? 0.25f : 2.2f) * (s.Grip ? 0.8f : 1f);
        var offset = Random.insideUnitCircle * err;
        // The circle's x turns the shot about the camera's up axis and y about its right axis, so
        // the offset lands evenly around the crosshair.
        var dir = Quaternion.AngleAxis(offset.x, ct.up) * Quaternion.AngleAxis(offset.y, ct.right) * ct.forward;
        var muzzle = ct.position + ct.forward * 0.3f - ct.up * 0.03f;
        var speed = s.Optic == "ar_scope" ? 62f : 44f;
        Darts.Launch(muzzle, dir * speed, s.Optic == "ar_scope" ? 1.2f : 2.6f, load.Kind, product, load.Name);
        Sfx.Puff(s.Suppressor);
        _kick = 0.035f;
        // The extended magazine holds three darts, then it has to be reloaded;
        // the shots between are faster.
        if (s.ExtMag)
        {
            _quiver--;
            // With the extended magazine, three shots come 0.3 s apart and the third forces a 1.6
            // s reload, 2.2 s per three darts. Without it every shot waits 1.1 s, 3.3 s per three,
            // and the quiver count is left alone.
            if (_quiver <= 0) { _quiver = 3; _readyAt = Time.time + 1.6f; }
            else _readyAt = Time.time + 0.3f;
        }
        else _readyAt = Time.time + 1.1f;
        Rescan(true);
    }

    public static void Update()
    {
        // Cleanup only runs once more than two frames have passed without Holding, so one skipped
        // call does not drop the weapon.
        if (Active) return;
        if (_held != null) { Object.Destroy(_held); _held = null; }
        HideLaser();
        _aimK = 0f;
        // The FOV override is released when the weapon is put away, so the camera does not stay
        // zoomed.
        if (_fovOn) { try { PlayerSingleton<PlayerCamera>.Instance?.StopFOVOverride(0.12f); } catch { } _fovOn = false; }
    }

    public static void Reset()
    {
        if (_held != null) Object.Destroy(_held);
        _held = null; _fovOn = false; _aimK = 0f; _loads.Clear(); _loadId = null; HideLaser();
    }

    // The sight picture: a black bezel around a transparent centre, cached.
    private static Texture2D ScopeTex()
    {
        if (_scopeTex != null) return _scopeTex;
        var b = new byte[256 * 256 * 4];
        for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
        {
            var dx = (x + 0.5f) / 256f - 0.5f; var dy = (y + 0.5f) / 256f - 0.5f;
            // Radius from the centre runs 0 to about 0.707 of the width. Alpha is 0 inside 0.44
            // and reaches 1 at 0.48 (0.46 gives 0.5), so the corners are an opaque black bezel
            // around a clear circle.
            var a = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.44f) / 0.04f);
            var p = (y * 256 + x) * 4;
            b[p] = b[p + 1] = b[p + 2] = 0; b[p + 3] = (byte)(a * 255f);
        }
        _scopeTex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "BD_Scope", wrapMode = TextureWrapMode.Clamp };
        _scopeTex.LoadRawTextureData(new Il2CppStructArray<byte>(b)); _scopeTex.Apply(false, true);
        _scopeTex.hideFlags = HideFlags.DontUnloadUnusedAsset; return _scopeTex;
    }

    private static Texture2D DotTex()
    {
        if (_dotTex != null) return _dotTex;
        var b = new byte[32 * 32 * 4];
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            var dx = (x + 0.5f) / 32f - 0.5f; var dy = (y + 0.5f) / 32f - 0.5f;
            // Alpha is (0.5 − 2r) × 4: full out to r = 0.125 and gone at r = 0.25, a soft disc
            // across the middle half. The pixels are white so GUI.color sets the tint.
            var a = Mathf.Clamp01((0.5f - Mathf.Sqrt(dx * dx + dy * dy) * 2f) * 4f);
            var p = (y * 32 + x) * 4;
            b[p] = b[p + 1] = b[p + 2] = 255; b[p + 3] = (byte)(a * 255f);
        }
        _dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "BD_Dot", wrapMode = TextureWrapMode.Clamp };
        _dotTex.LoadRawTextureData(new Il2CppStructArray<byte>(b)); _dotTex.Apply(false, true);
        _dotTex.hideFlags = HideFlags.DontUnloadUnusedAsset; return _dotTex;
    }

    private static void Dot(float cx, float cy, float size, Color c)
    {
        // The previous GUI colour is put back so later drawing is not tinted.
        var prev = GUI.color; GUI.color = c;
        Ui.Image(new Rect(cx - size * 0.5f, cy - size * 0.5f, size, size), DotTex());
        GUI.color = prev;
    }

    // Dose, darts and quiver, the key list, and the sight overlay.
    public static void Draw()
    {
        if (!Active) return;
        // UI scales with screen height against 1080, held to 0.9 to 2: 720p would give 0.67 and is
        // raised to 0.9; 2160 gives 2.
        var s = Mathf.Clamp(Screen.height / 1080f, 0.9f, 2f);
        var cx = Screen.width * 0.5f; var cy = Screen.height * 0.5f;
        var at = Attach.Current;
        if (_aimK > 0.92f)
        {
            if (at.Optic == "ar_scope")
            {
                // The scope picture is a square the height of the screen, centred, with black bars
                // filling the sides. At 1920×1080, x0 = 420; the bars overlap the square by a
                // pixel so no seam shows.
                var size = (float)Screen.height; var x0 = cx - size * 0.5f;
                FortifyApi.UiFill(new Rect(0, 0, x0 + 1, Screen.height), Color.black);
                FortifyApi.UiFill(new Rect(x0 + size - 1, 0, Screen.width - x0 - size + 2, Screen.height), Color.black);
                Ui.Image(new Rect(x0, 0, size, size), ScopeTex());
                var reticle = new Color(0, 0, 0, 0.9f);
                FortifyApi.UiFill(new Rect(x0 + size * 0.06f, cy - 1 * s, size * 0.88f, 2 * s), reticle);
                FortifyApi.UiFill(new Rect(cx - 1 * s, size * 0.06f, 2 * s, size * 0.88f), reticle);
                FortifyApi.UiFill(new Rect(x0 + size * 0.06f, cy - 3 * s, size * 0.30f, 6 * s), reticle);
                FortifyApi.UiFill(new Rect(x0 + size * 0.64f, cy - 3 * s, size * 0.30f, 6 * s), reticle);
                FortifyApi.UiFill(new Rect(cx - 3 * s, cy + size * 0.14f, 6 * s, size * 0.30f), reticle);
                Dot(cx, cy, 6 * s, new Color(1f, 0.15f, 0.1f, 0.95f));
            }
            else if (at.Optic == "ar_reddot") Dot(cx, cy, 9 * s, new Color(1f, 0.1f, 0.08f, 0.95f));
            else Dot(cx, cy, 6 * s, new Color(1f, 1, 1, 0.8f));
        }
        var l = Current();
        var panelW = 400f * s; var h = 76f * s;
        var panel = new Rect(Screen.width - panelW - 24f * s, Screen.height - h - 120f * s, panelW, h);
        FortifyApi.UiFill(panel, new Color(0, 0, 0, 0.7f));
        var tint = l != null ? Compat.Tint(l.Kind) : new Color(0.75f, 0.75f, 0.75f);
        FortifyApi.UiFill(new Rect(panel.x, panel.y, 6 * s, h), tint);
        var doseText = l != null ? $"{Compat.Label(l.Kind).ToUpperInvariant()}  {l.Name} x{l.Qty}" : "NO DOSE LOADED";
        FortifyApi.UiText(new Rect(panel.x + 16 * s, panel.y + 6 * s, panelW - 24 * s, 32 * s), doseText, Mathf.RoundToInt(20 * s), tint, TextAnchor.MiddleLeft, true);
        var tail = $"Darts: {_darts}" + (at.ExtMag ? $"   Quiver: {_quiver}/3" : "") + (Time.time < _readyAt ? "   loading..." : "");
        FortifyApi.UiText(new Rect(panel.x + 16 * s, panel.y + 40 * s, panelW - 24 * s, 30 * s), tail, Mathf.RoundToInt(18 * s), Color.white, TextAnchor.MiddleLeft, true);
        // Without the Arsenal mod the parts key is left out; the loop runs over keys, so the
        // fourth label is then not drawn.
        var keys = Compat.Arsenal
            ? new[] { "Left Click", "Right Click", BlowCore.SwitchKey.ToString(), BlowCore.PartsKey.ToString() }
            : new[] { "Left Click", "Right Click", BlowCore.SwitchKey.ToString() };
        var what = new[] { "Shoot", "Aim", "Switch dose", "Attachments" };
        var row = 28f * s; var keysH = keys.Length * row + 16f * s;
        // The key panel's height follows the number of rows and it sits 8 px (scaled) above the
        // dose panel.
        var kp = new Rect(panel.x, panel.y - keysH - 8f * s, panelW, keysH);
        FortifyApi.UiFill(kp, new Color(0, 0, 0, 0.7f));
        for (int i = 0; i < keys.Length; i++)
        {
            var r = new Rect(kp.x + 16 * s, kp.y + 8 * s + i * row, panelW - 24 * s, row);
            FortifyApi.UiText(new Rect(r.x, r.y, 150 * s, row), "[" + keys[i] + "]", Mathf.RoundToInt(18 * s), new Color(1f, 0.85f, 0.45f), TextAnchor.MiddleLeft, true);
            FortifyApi.UiText(new Rect(r.x + 156 * s, r.y, r.width - 156 * s, row), what[i], Mathf.RoundToInt(18 * s), Color.white, TextAnchor.MiddleLeft, true);
        }
        if (_toast != null && Time.unscaledTime < _toastUntil)
        {
            var tr = new Rect(cx - 420 * s, Screen.height * 0.6f, 840 * s, 40 * s);
            FortifyApi.UiFill(tr, new Color(0, 0, 0, 0.6f));
            FortifyApi.UiText(tr, _toast, Mathf.RoundToInt(20 * s), new Color(1f, 0.9f, 0.6f), TextAnchor.MiddleCenter, true);
        }
    }
}

// The Blow Dart's sounds: a soft puff for the shot, a short thunk as a dart
// lands, a click as a dose is loaded and a springy boing. Generated in code,
// since the mod ships no audio to load.
internal static class Sfx
{
    private static AudioClip? _puff, _thunk, _load, _boing;
    private static AudioSource? _2d;
    private static bool _made;

    private static AudioClip Make(string name, float seconds, Func<float, System.Random, float> f)
    {
        // Clips are mono at 22050 Hz; 0.22 s gives 4851 samples.
        var n = (int)(seconds * 22050f);
        var data = new float[n];
        // The seed comes from the name's length, so each clip sounds the same every run; bd_puff
        // and bd_load, both seven letters, share seed 924.
        var r = new System.Random(name.Length * 131 + 7);
        // Samples are held to -1..1, the range an AudioClip takes.
        for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(f(i / 22050f, r), -1f, 1f);
        var c = AudioClip.Create(name, n, 1, 22050, false);
        c.SetData(new Il2CppStructArray<float>(data), 0);
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    private static void Ensure()
    {
        // The flag is set first, so building is attempted once even if it throws.
        if (_made) return; _made = true;
        var go = new GameObject("BD_Audio"); Object.DontDestroyOnLoad(go);
        _2d = go.AddComponent<AudioSource>(); _2d.spatialBlend = 0f; _2d.playOnAwake = false;
        // A soft breath: a low filtered rush.
        float lp = 0f;
        _puff = Make("bd_puff", 0.22f, (t, r) =>
        {
            // The attack rises over 1/400 s, 2.5 ms, and the decay leaves about 0.3% by the clip's
            // end.
            var env = Mathf.Exp(-t * 26f) * Mathf.Clamp01(t * 400f);
            var noise = (float)(r.NextDouble() * 2 - 1);
            // A one-pole low-pass on white noise gives the soft breath; the state lives outside
            // the lambda because each sample depends on the last.
            lp += (noise - lp) * 0.35f;
            return (lp * env * 0.9f) + Mathf.Sin(t * 2f * Mathf.PI * 190f) * env * 0.12f;
        });
        // A dart landing: a sharp falling click with filtered noise and a short tail.
        float lp2 = 0f;
        _thunk = Make("bd_thunk", 0.12f, (t, r) =>
        {
            var env = Mathf.Exp(-t * 55f);
            var noise = (float)(r.NextDouble() * 2 - 1);
            lp2 += (noise - lp2) * 0.25f;
            var click = Mathf.Sin(t * 2f * Mathf.PI * (240f - t * 900f)) * 0.6f + lp2 * 0.5f;
            return click * env;
        });
        // A dose going in.
        _load = Make("bd_load", 0.09f, (t, r) =>
        {
            var snap = Mathf.Sin(t * 2f * Mathf.PI * 2100f) * Mathf.Exp(-t * 90f) * 0.35f;
            var drag = (float)(r.NextDouble() - 0.5) * Mathf.Exp(-t * 160f) * 0.3f;
            return snap + drag;
        });
        // A springy boing with a wobbling pitch.
        _boing = Make("bd_boing", 0.5f, (t, r) =>
        {
            // The pitch wobbles 160 Hz around 220 Hz at 30 rad/s, about 4.8 Hz, settling as the
            // wobble decays.
            var f = 220f + 160f * Mathf.Sin(t * 30f) * Mathf.Exp(-t * 4f);
            return Mathf.Sin(t * 2f * Mathf.PI * f) * Mathf.Exp(-t * 5f) * 0.3f;
        });
    }

    // Builds the clips up front rather than on the first shot.
    public static void Prewarm() { try { Ensure(); } catch { } }

    /// <summary>
    /// A suppressor drops the shot from 0.7 to 0.25 volume.
    /// </summary>
    public static void Puff(bool quiet) { try { Ensure(); _2d!.PlayOneShot(_puff, quiet ? 0.25f : 0.7f); } catch { } }
    public static void Load() { try { Ensure(); _2d!.PlayOneShot(_load, 0.6f); } catch { } }

    // A spatial sound at a point, fading linearly to the range. Its own
    // object, destroyed once the clip has run out.
    public static void At(Vector3 pos, string which, float volume, float range = 18f)
    {
        try
        {
            Ensure();
            var clip = which == "boing" ? _boing! : _thunk!;
            var go = new GameObject("BD_Sound") { transform = { position = pos } };
            var src = go.AddComponent<AudioSource>(); src.clip = clip; src.volume = volume; src.spatialBlend = 1f;
            // Linear rolloff keeps full volume within 1.5 m and goes silent at the range.
            src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1.5f; src.maxDistance = range;
            // The object outlives the clip by 0.2 s so the tail is not cut off.
            src.Play(); Object.Destroy(go, clip.length + 0.2f);
        }
        catch { }
    }
}
