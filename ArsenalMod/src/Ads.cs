namespace ArsenalMod;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using S2_AR.ElleFen;
using S2_AR.WoodKit;
using UnityEngine;

/// <summary>
/// Aiming down the sights: hold the aim button and the gun comes up to your eye instead
/// of sitting level with your hip.
/// It moves the drawn arms, not the gun item, so the item stays exactly what the game made.
/// Moved at the node the game itself moves, so the game's own sway and walk and sprint
/// motion come along unchanged.
/// </summary>
internal static class Ads {
    /// <summary>The switch.</summary>
    public static bool Enabled = true;

    /// <summary>Where each gun's sights sit, once measured.</summary>
    private sealed class Sight {
        /// <summary>
        /// A point in the drawn model's own space. Measure always sets x to 0; What is the label
        /// used in logs.
        /// </summary>
        public Vector3 At;
        public string What;
    }
    /// <summary>
    /// Keyed by gun id and optic, as "id|Att_Scope" or "id|iron". A null result is stored too, so a
    /// gun with nothing to aim along is not measured again until Reset.
    /// </summary>
    private static readonly Dictionary<string, Sight> Cache = new Dictionary<string, Sight>();
    private static readonly HashSet<string> Reported = new HashSet<string>();

    private static Transform _mover;            // the node we move
    private static Transform _lens;             // the red-dot lens we have hidden, if any
    private static Vector3 _basePos;            // wherever the game had it before any of this
    /// <summary>
    /// What Run last wrote. If the node holds anything else next frame, the game moved it.
    /// </summary>
    private static Vector3 _wrotePos;
    private static Quaternion _baseRot;
    private static Quaternion _wroteRot;
    private static bool _have;                  // the pose above was taken
    private static float _weight;                 // how far up the sights are right now

    private static string _sightKey;
    private static Sight _sight;                // the sights last looked up, for _sightKey
    private static bool _warned;
    private static bool _hooked;                // the ViewmodelAvatar hook was made
    private static bool _eyeTold;
    private static float _checkAt;

    /// <summary>
    /// -1 matches no frame, so LateUpdate does the work until the hook has run once.
    /// </summary>
    private static int _doneFrame = -1;

    /// <summary>Let go of everything and forget the measured sights.</summary>
    public static void Reset() {
        // Release comes first so the node gets its pose back before the sights are forgotten.
        Release();
        Cache.Clear();
    }

    /// <summary>Run after the game has posed the arms, once per drawn frame.</summary>
    public static void Patch(Harmony h) {
        try {
            MethodInfo m = AccessTools.Method(typeof(ViewmodelAvatar), nameof(ViewmodelAvatar.SetBoneTransforms));
            if (m != null) {
                h.Patch(m, postfix: new HarmonyMethod(typeof(Ads), nameof(AfterArms)));
                _hooked = true;
            }
        } catch (System.Exception ex) {
            Kit.Log?.Warning("Arsenal: aiming down the sights will be a little off (" + ex.Message + ").");
        }
    }

    private static void AfterArms() {
        // Exceptions are kept out of the game's own method. The frame is marked done even when Run
        // threw, so LateUpdate does not try it again that frame.
        try { Run(); } catch { }
        _doneFrame = Time.frameCount;
    }

    /// <summary>
    /// Also once a frame, in case the hook could not be made or did not run this frame.
    /// </summary>
    public static void LateUpdate() {
        // Run is outside any try here, so an exception reaches whoever calls LateUpdate.
        if (!_hooked || _doneFrame != Time.frameCount) {
            // Not an error - the hook just didn't run this frame, so this is the fallback path.
            Run();
        }
    }

    // ---------------------------------------------------------------------

    static void Run() {
        Il2CppScheduleOne.Equipping.Equippable_RangedWeapon weapon = Held.Weapon;
        Transform model = Held.Model;
        if (weapon == null || model == null || Held.Spec == null) { Release(); return; }

        Transform moved = null;
        try { moved = Mover(weapon.transform); } catch { }
        if (moved == null) { Release(); return; }

        // For a new node, its current pose becomes the base and the sights start down.
        if (!_have || moved != _mover) {
            Release();
            _mover = moved;
            _basePos = moved.localPosition;
            _baseRot = moved.localRotation;
            _have = true;
            _wrotePos = _basePos;
            _wroteRot = _baseRot;
            _weight = 0f;
        } else if (moved.localPosition != _wrotePos || moved.localRotation != _wroteRot) {
            // The game has moved it itself - a new avatar, a new idle loop - so start
            // again from where it is now.
            _basePos = moved.localPosition;
            _baseRot = moved.localRotation;
        }

        // The game's pose first, this frame as every frame.
        moved.localPosition = _basePos;
        moved.localRotation = _baseRot;

        // How far the aim is held, where that means something. Reloading or a menu on
        // the screen brings the sights down.
        float want = Held.Aim;
        if (Held.Reloading || Held.InMenu) want = 0f;
        // The sights rise at once but fall at 8 per second, so going from 1 to 0 takes 0.125 s.
        _weight = want >= _weight ? want : Mathf.MoveTowards(_weight, want, Time.deltaTime * 8f);

        // The red-dot lens is hidden while you are looking through it, so it does not
        // draw over the picture; otherwise it shows as the maker meant.
        Loadouts.Loadout l = Held.Loadout;
        // The lens hides once the sights are more than 0.3 of the way up.
        Lens(l != null && l.Optic == "ar_reddot" && Held.Spec.RedDot && _weight > 0.3f, model);

        // With nothing posed, the base counts as written, so next frame's comparison sees no
        // change.
        if (_weight < 0.001f || !Enabled) { _wrotePos = _basePos; _wroteRot = _baseRot; return; }

        try {
            Transform cam = Eye(model);
            // Returning here leaves the node at its base while the recorded written pose is last
            // frame's. When the two differ, next frame re-takes the base from the node.
            if (cam == null) return;
            Sight s = SightOf(model, l);
            if (s == null) return;
            Pose(moved, model, cam, s, _weight);
        } catch (System.Exception ex) {
            moved.localPosition = _basePos;
            moved.localRotation = _baseRot;
            // A one-shot warning, not a hot-loop log.
            if (!_warned) { _warned = true; Kit.Log?.Warning("Arsenal: aiming down the sights (" + ex.Message + ")."); }
        }
        _wrotePos = moved.localPosition;
        _wroteRot = moved.localRotation;
    }

    /// <summary>
    /// The camera the gun is drawn through: the overlay camera where it is on and draws
    /// the gun's layer, otherwise the main camera.
    /// </summary>
    private static Transform Eye(Transform model) {
        PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
        if (pc == null) return null;
        Camera main = pc.Camera;
        Camera over = null;
        try { over = pc.OverlayCamera; } catch { }

        // Use the layer of the first active renderer, or the model's own if there is none. The
        // camera is chosen by whether it draws this layer.
        int lay = model.gameObject.layer;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(false))
            if (r != null) { lay = r.gameObject.layer; break; }

        if (FortifyApi.DevKeys && !_eyeTold && main != null) {
            _eyeTold = true;
            Transform parent = _mover != null ? _mover.parent : null;
            string Where(Transform t) => t == null ? "none" : Fmt(parent != null ? parent.InverseTransformPoint(t.position) : t.position);
            string overlay = over == null ? "none"
                : $"fov {over.fieldOfView:0} near {over.nearClipPlane:0.###} on {over.isActiveAndEnabled} draws it {(over.cullingMask & (1 << lay)) != 0} at {Where(over.transform)}";
            Kit.Log?.Msg($"Arsenal: the gun is drawn on layer {LayerMask.LayerToName(lay)} ({lay}); main camera fov {main.fieldOfView:0} near {main.nearClipPlane:0.###} draws it {(main.cullingMask & (1 << lay)) != 0} at {Where(main.transform)}; overlay camera {overlay}; arms at {Fmt(_basePos)} under '{parent?.name}' (scale {(parent != null ? parent.lossyScale.x : 1f):0.###}).");
        }

        // The camera that renders the gun this frame, not just the one in the overlay slot.
        if (over == null || !over.isActiveAndEnabled || (over.cullingMask & (1 << lay)) == 0) over = main;

        return over != null ? over.transform : null;
    }

    /// <summary>
    /// The node to move: the viewmodel avatar's own transform when the gun hangs under it,
    /// otherwise the gun itself.
    /// </summary>
    private static Transform Mover(Transform gun) {
        ViewmodelAvatar av = null;
        try { av = Singleton<ViewmodelAvatar>.Instance; } catch { }
        if (av != null) {
            Transform hand = av.transform;
            // Use the avatar only when the gun hangs somewhere below it, since otherwise moving
            // the avatar would not carry the gun.
            for (Transform t = gun.parent; t != null; t = t.parent)
                if (t == hand) return hand;
        }
        return gun;
    }

    /// <summary>
    /// Turn and shift the mover so that the sights line up on the camera's line of sight,
    /// by <paramref name="weight"/> of the way.
    ///
    /// Turning by the angle between the barrel and the view, and then shifting by the one
    /// offset that lands the sights on the camera axis once turned, brings the sights dead
    /// centre no matter where the gun is held.
    /// </summary>
    private static void Pose(Transform mover, Transform model, Transform cam, Sight s, float weight) {
        Transform wrist = mover.parent;
        // The vectors named W below are in the mover's parent space, the same space as
        // localPosition. Without a parent they stay in world space.
        System.Func<Vector3, Vector3> dir = world => (wrist != null ? wrist.InverseTransformDirection(world) : world).normalized;
        System.Func<Vector3, Vector3> point = world => wrist != null ? wrist.InverseTransformPoint(world) : world;

        Vector3 sightW = point(model.TransformPoint(s.At));
        Vector3 barrelW = dir(model.TransformDirection(Vector3.forward));
        Vector3 upW = dir(model.TransformDirection(Vector3.up));
        Vector3 eyeW = point(cam.position);
        Vector3 lookW = dir(cam.forward);
        Vector3 camUpW = dir(cam.up);

        // Normalizing a zero vector gives zero, so its square length falls under 0.5.
        if (barrelW.sqrMagnitude < 0.5f || lookW.sqrMagnitude < 0.5f) return; // a scale of zero gives no direction to turn to
        // How far ahead of the eye the sights lie along the view. Lined up, they keep this
        // distance.
        float reach = Vector3.Dot(sightW - eyeW, lookW);
        if (reach <= 0.0001f) return; // behind you - there is nothing sensible to turn to

        // Maps the barrel's frame onto the camera's: forward goes to the view and the gun's up to
        // the camera's up, so roll is levelled too.
        Quaternion turn = Quaternion.LookRotation(lookW, camUpW)
                        * Quaternion.Inverse(Quaternion.LookRotation(barrelW, upW));
        // Weight 0 applies none of the turn and 1 applies all of it; values between slerp.
        Quaternion blend = Quaternion.Slerp(Quaternion.identity, turn, weight);

        // Turning swings the sights round the mover's own position; the shift then puts
        // them where they should be on the camera axis, at the same distance ahead.
        Vector3 anchorW = _basePos;
        Vector3 orbit = anchorW + blend * (sightW - anchorW);
        Vector3 target = eyeW + lookW * reach;
        // At weight 0.5 the sights go halfway from where they hang to the camera axis.
        Vector3 want = Vector3.Lerp(sightW, target, weight);
        Vector3 shift = want - orbit;

        // The turn is in parent space, so it goes to the left of the base rotation.
        mover.localRotation = blend * _baseRot;
        mover.localPosition = _basePos + shift;
        // Reported.Add is false on repeats, so each held gun and sight is logged once.
        if (FortifyApi.DevKeys && weight > 0.98f && Reported.Add(Held.HeldId + "|" + s.What)) {
            float turnDeg = Quaternion.Angle(Quaternion.identity, turn);
            Kit.Log?.Msg($"Arsenal: {Held.Spec.Name} aimed down the {s.What} ({Fmt(s.At)} on the model), sights moved {(target - sightW).magnitude * 100f:0.0} and turned {turnDeg:0.0} deg, {reach * 100f:0.0} from your eye (game units x100; moving '{mover.name}' under '{mover.parent?.name}').");
        }
    }
    private static string Fmt(Vector3 v) { return $"({v.x:0.000}, {v.y:0.000}, {v.z:0.000})"; }

    /// <summary>The sights of the held gun with its fitted optic, measured once per gun and optic.</summary>
    /// <param name="l">The loadout of the gun being held, if any - only its optic matters here.</param>
    /// <param name="model">The drawn gun's own root.</param>
    private static Sight SightOf(Transform model, Loadouts.Loadout l) {
        GunSpec spec = Held.Spec;
        // An optic counts only when the loadout fits it and the gun's spec allows it; otherwise
        // the iron sights are used.
        string optic = l != null && l.Optic == "ar_reddot" && spec.RedDot ? "Att_RedDot"
                     : l != null && l.Optic == "ar_scope" && spec.Scope ? "Att_Scope" : null;
        string key = spec.Id + "|" + (optic ?? "iron");
        if (_sightKey == key && _sight != null) return _sight;

        if (!Cache.TryGetValue(key, out Sight s)) { s = Measure(model, optic); Cache[key] = s; }
        _sightKey = key;
        _sight = s;
        return s;
    }

    private static Sight Measure(Transform model, string optic) {
        // How far back the shooter's eye is, along the barrel, in this model's own numbers.
        float back = 0;
        Transform eye = ArsModels.Find(model, "A_Optic");
        // The eye's depth is A_Optic's position along the model's z, and stays 0 when there is no
        // A_Optic.
        if (eye != null) back = model.InverseTransformPoint(eye.position).z;

        // With a sight fitted, the eye goes to the centre of its lens. Otherwise the
        // iron sight's dot, at the eye's distance.
        if (optic != null) {
            Transform body = ArsModels.Find(model, optic);
            Transform lens = body != null ? ArsModels.Find(body, "ar_lens") : null;
            Vector3? c = Centre(model, lens);
            // Aim at the lens centre, on the model's centre line, at the lens's own depth.
            if (c.HasValue) return new Sight { At = new Vector3(0, c.Value.y, c.Value.z), What = optic == "Att_Scope" ? "scope" : "red dot" };
        }
        Vector3? dot = Centre(model, ArsModels.Find(model, "ar_dot"));
        // For iron sights, use the dot's height at the eye's depth.
        if (dot.HasValue) return new Sight { At = new Vector3(0, dot.Value.y, back), What = "sights" };

        // No sights found: aim along the top of the gun's own metal.
        float top = float.NegativeInfinity;
        foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true)) {
            if (r == null || Skip(r.transform, model)) continue;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            Bounds b = mf.sharedMesh.bounds;
            // The eight corners of the mesh bounds, one sign per bit: i = 5 gives (+, -, +).
            for (int i = 0; i < 8; i++) {
                Vector3 p = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                // Going from mesh space through world into model space lets rotated and scaled
                // parts be compared on one scale.
                Vector3 local = model.InverseTransformPoint(r.transform.TransformPoint(p));
                if (local.y > top) top = local.y;
            }
        }
        if (float.IsNegativeInfinity(top)) return null;
        // The aim point sits 0.004 model units above the highest corner.
        return new Sight { At = new Vector3(0, top + 0.004f, back), What = "sights" };
    }

    /// <summary>Attachments, magazines and the bore are not part of the gun's top line.</summary>
    /// <param name="t">The part to test.</param>
    /// <param name="root">The drawn gun's own root.</param>
    private static bool Skip(Transform t, Transform root) {
        // The walk stops below the root, so the root's own name never excludes anything.
        for (Transform u = t; u != null && u != root; u = u.parent) {
            string n = u.name ?? "";
            if (n.StartsWith("Att_", System.StringComparison.Ordinal) || n.StartsWith("Mag", System.StringComparison.Ordinal) || n == "ar_bore") return true;
        }
        return false;
    }

    private static Vector3? Centre(Transform model, Transform part) {
        if (part == null) return null;
        MeshFilter mf = part.GetComponent<MeshFilter>();
        // When the part itself has no mesh, the first child with one stands in.
        if (mf == null || mf.sharedMesh == null) {
            foreach (MeshFilter f in part.GetComponentsInChildren<MeshFilter>(true))
                if (f != null && f.sharedMesh != null) { mf = f; break; }
            if (mf == null || mf.sharedMesh == null) return null;
        }
        return model.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// Hide the red-dot lens while it is being looked through, and show it again
    /// otherwise.
    /// </summary>
    private static void Lens(bool clear, Transform model) {
        Transform next = null;
        if (clear) {
            Transform body = ArsModels.Find(model, "Att_RedDot");
            next = body != null ? ArsModels.Find(body, "ar_lens") : null;
        }
        // A lens is shown again only when it is no longer the one to hide.
        if (_lens != null && _lens != next) Show(_lens, true);
        _lens = next;
        // The lens is hidden every frame, but Show writes only renderers whose state differs.
        if (next != null) Show(next, false);
    }

    private static void Show(Transform t, bool on) {
        try {
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled != on) r.enabled = on;
        } catch { }
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// Report where the sights ended up on screen, and where the barrel points.</summary>
    public static void DevCheck() {
        if (!FortifyApi.DevKeys) return;
        if (_weight < 0.98f || _sight == null) return;   // nothing settled to report on
        // Unscaled time keeps the two-second spacing while game time is slowed or paused.
        if (Time.unscaledTime < _checkAt) return;
        _checkAt = Time.unscaledTime + 2f;
        try {
            Transform model = Held.Model;
            PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
            Camera cam = pc != null ? pc.Camera : null;
            if (model == null || cam == null) return;

            // Measured on the main camera, not on the camera Eye picks.
            Vector3 sc = cam.WorldToViewportPoint(model.TransformPoint(_sight.At));
            Vector3 far = cam.WorldToViewportPoint(model.TransformPoint(_sight.At + Vector3.forward * 0.1f));
            Kit.Log?.Msg($"Dev: sights on screen at ({sc.x:0.000}, {sc.y:0.000}), {sc.z * 100f:0.0} out; 10 cm along the barrel at ({far.x:0.000}, {far.y:0.000}) (aim {_weight:0.00}, lined up {Enabled}, after the arms {_doneFrame == Time.frameCount}).");
        } catch (System.Exception ex) { Kit.Log?.Msg("Dev: sights check (" + ex.Message + ")."); }
    }

    /// <summary>
    /// Development aid: hold the aim button down without touching it, then turn the
    /// sights off, then let go again.
    /// </summary>
    private static bool _devAim, _devAimPatched;
    public static void DevToggleAim(Harmony h) {
        if (!_devAimPatched) {
            _devAimPatched = true;
            try {
                h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.GameInput), nameof(Il2CppScheduleOne.GameInput.GetButton), new System.Type[] {
                    typeof(Il2CppScheduleOne.GameInput.ButtonCode) }),
                    prefix: new HarmonyMethod(typeof(Ads), nameof(BeforeGetButton)));
            } catch (System.Exception ex) { Kit.Log?.Warning("Dev: aim hold (" + ex.Message + ")."); }
        }
        // Each call steps through three states: held with lining up on, held with it off, let go.
        // After letting go, lining up stays off until the next call turns it on.
        if (!_devAim) { _devAim = true; Enabled = true; }
        else if (Enabled) Enabled = false;
        else _devAim = false;
        Kit.Log?.Msg($"Dev: aim button {(_devAim ? "held down" : "let go")}, aiming down the sights {(Enabled ? "on" : "off (the game's own aim)")}.");
    }

    /// <summary>While the development hold is on, the aim button reads as held.</summary>
    private static bool BeforeGetButton(Il2CppScheduleOne.GameInput.ButtonCode buttonCode, ref bool __result) {
        // Returning false skips the game's GetButton and hands back __result. Only SecondaryClick
        // is forced.
        if (!_devAim || buttonCode != Il2CppScheduleOne.GameInput.ButtonCode.SecondaryClick) return true;
        __result = true;
        return false;
    }

    // ---------------------------------------------------------------------

    /// <summary>Put back what we moved, and let go - the gun went away, or another took its place.
    /// Only while the value is still what we wrote; if the game has moved it since, its pose stays.</summary>
    public static void Release() {
        try {
            if (_have && _mover != null && _mover.localPosition == _wrotePos && _mover.localRotation == _wroteRot) {
                _mover.localPosition = _basePos;
                _mover.localRotation = _baseRot;
            }
        } catch { }
        // The lens is shown again even when the pose was left to the game.
        if (_lens != null) { Show(_lens, true); _lens = null; }
        _have = false;
        _mover = null;
        _weight = 0f;
        _sightKey = null;
        _sight = null;
    }
}

/// <summary>
/// What other mods may ask of this one about its guns.
/// </summary>
public static class ArsenalApi {
    /// <summary>
    /// Part of what other mods read; the row format below goes with it.
    /// </summary>
    public const int Version = 1;

    /// <summary>Every gun Arsenal sells, id|name|kind|price|damage|donor per row.</summary>
    public static string[] NpcGuns() {
        var rows = new List<string>();
        foreach (GunSpec g in Guns.All) {
            if (g == null || string.IsNullOrEmpty(g.Id)) continue;
            // InvariantCulture keeps '.' as the decimal point whatever the player's locale, so
            // readers can split on '|' and parse. Donor is written as its number.
            rows.Add(g.Id + "|" + g.Name + "|" + g.Kind + "|" + g.Price.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + g.Damage.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ((int)g.Donor).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return rows.ToArray();
    }

    /// <summary>The avatar equippable path for a gun: its own where one exists, otherwise the
    /// game's shotgun, revolver or pistol, by the gun's donor. Null for an unknown id.</summary>
    public static string NpcPath(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        // A gun with its own avatar model gets its own path. Any donor other than shotgun or
        // revolver falls to the pistol.
        if (AvatarGuns.HasDonor(id)) return AvatarGuns.Prefix + id;
        GunSpec g = Guns.Get(id);
        if (g == null) return null;
        if (g.Donor == Donor.Shotgun) return "Avatar/Equippables/PumpShotgun";
        if (g.Donor == Donor.Revolver) return "Avatar/Equippables/Revolver";
        return "Avatar/Equippables/M1911";
    }
    /// <summary>The item id for a gun, or null for an unknown one.</summary>
    public static string ItemId(string id) {
        // A known id passes through unchanged, because the item id and the gun id are the same
        // string.
        if (Guns.Get(id) == null) return null;
        return id;
    }
}
