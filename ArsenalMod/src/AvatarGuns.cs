using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using S2_AR.WoodKit;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace ArsenalMod;

/// <summary>
/// Guns in hands. Each weapon's avatar equippable is a copy of its donor's that carries our own asset path.
/// When the game equips that path, the donor is loaded instead and the game sets it up as usual; then the donor's
/// meshes are swapped for our model, dressed with the saved skin and attachments, and kept in step with the donor
/// every frame.
/// </summary>
internal static class AvatarGuns
{
    public const string Prefix = "WoodArsenal/";

    /// <summary>Arsenal weapon id -> the donor's asset path.</summary>
    private static readonly Dictionary<string, string> DonorPath = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Weapons currently dressed in some avatar's hand, checked every frame by Update.
    /// </summary>
    private static readonly List<Dressed> Live = new();
    private static readonly HashSet<string> Reported = new();
    private static bool _warned;
    /// <summary>
    /// Set while Before calls SetEquippable itself, so that nested call runs as the game's own.
    /// </summary>
    private static bool _inside;

    /// <summary>Which weapons have a donor to borrow from at all.</summary>
    public static bool HasDonor(string id) => id != null && DonorPath.TryGetValue(id, out string d) && !string.IsNullOrEmpty(d);

    public static void Prepare(GameObject clone, GunSpec g, GameObject holder)
    {
        try
        {
            Equippable_Viewmodel ev = clone.GetComponent<Equippable_Viewmodel>();
            AvatarEquippable ae = ev != null ? ev.AvatarEquippable : null;
            // Remember the donor's asset path and point the viewmodel at a copy of its equippable whose path names our weapon.
            if (ae == null || string.IsNullOrEmpty(ae.AssetPath)) return;
            DonorPath[g.Id] = ae.AssetPath;
            GameObject hand = Object.Instantiate(ae.gameObject, holder.transform);
            hand.name = "ar_Hand_" + g.Id;
            AvatarEquippable hae = hand.GetComponent<AvatarEquippable>();
            if (hae == null) { Object.Destroy(hand); return; }
            // Only the copy carries our path. The donor's own equippable keeps its path.
            hae.AssetPath = Prefix + g.Id;
            ev.AvatarEquippable = hae;
        }
        catch (System.Exception e) { Kit.Log?.Warning($"Arsenal: the {g.Name} in the hand ({e.Message})."); }
    }

    public static void Patch(Harmony h)
    {
        try
        {
            // For our asset paths, SetEquippable loads the donor instead and the result is dressed with our model.
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(Avatar), nameof(Avatar.SetEquippable));
            if (m != null)
                h.Patch(m, prefix: new HarmonyMethod(typeof(AvatarGuns), nameof(Before)));
        }
        catch (System.Exception e) { Kit.Log?.Warning($"Arsenal: guns in the hand stay the game's models ({e.Message})."); }
    }

    /// <summary>
    /// Harmony prefix. Returning true lets the game's method run; returning false skips it and
    /// hands back __result.
    /// </summary>
    private static bool Before(Avatar __instance, string assetPath, ref AvatarEquippable __result)
    {
        if (_inside || assetPath == null || !assetPath.StartsWith(Prefix, System.StringComparison.Ordinal)) return true;
        string id = assetPath.Substring(Prefix.Length);
        if (!DonorPath.TryGetValue(id, out string donor) || string.IsNullOrEmpty(donor)) return true;
        AvatarEquippable equipped = null;
        _inside = true;
        try { equipped = __instance.SetEquippable(donor); }
        finally { _inside = false; }
        // A dressing failure is logged once per session. The donor is still returned, so the hand
        // keeps the game's weapon.
        try { if (equipped != null) Dress(__instance, equipped, id); }
        catch (System.Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning($"Arsenal: dressing the gun in the hand ({e.Message})."); } }
        __result = equipped;
        return false;
    }

    /// <summary>
    /// Swap the donor's weapon for ours inside the avatar's own setup: the donor's meshes are emptied, ours is
    /// parented to its main mesh, placed by the authored first-person seat or by the mesh's shape, and mirrored
    /// to the donor from then on.
    /// </summary>
    private static void Dress(Avatar avatar, AvatarEquippable ae, string id)
    {
        GunSpec g = Guns.Get(id);
        if (g == null) return;
        Transform root = ae.transform;

        // The donor's main mesh is the anchor: the biggest mesh that is not a muzzle or flash; a mesh named
        // after the trigger marks the grip.
        MeshRenderer main = null;
        Transform trigger = null;
        float best = 0f;
        var meshParts = new List<MeshFilter>();
        // Inactive renderers are included.
        foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r == null) continue;
            MeshFilter f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;
            string nm = r.name;
            if (nm.IndexOf("Muzzle", System.StringComparison.OrdinalIgnoreCase) >= 0
             || nm.IndexOf("Flash", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
            // When several meshes match, the last one wins. A trigger mesh is still a candidate
            // for main and is emptied with the rest.
            if (nm.IndexOf("Trigger", System.StringComparison.OrdinalIgnoreCase) >= 0) trigger = r.transform;
            // size measured with the mesh's world scale
            float sz = Vector3.Scale(f.sharedMesh.bounds.size, r.transform.lossyScale).magnitude;
            // Strict comparison: on a tie, the first mesh found stays main.
            if (sz > best) { best = sz; main = r; }
            meshParts.Add(f);
        }
        if (main == null) return;

        Mesh mainMesh = main.GetComponent<MeshFilter>().sharedMesh;  // compared with the mesh the seat was authored on
        // An authored seat is used when it was made for this same mesh; otherwise the place and axes come from the shape.
        (Vector3, Quaternion, float)? seat = GunFactory.SeatOf(id);
        // Seats are authored against a mesh by name, so any other mesh falls back to Shape.
        bool seated = seat.HasValue && GunFactory.MainMeshOf(id) == mainMesh.name;
        Vector3 at;
        Quaternion q;
        if (seated)
        {
            at = seat.Value.Item1;
            q = seat.Value.Item2;
        }
        else
        {
            Shape(main.transform, root, mainMesh.bounds, trigger, out at, out q);
        }

        // Undo the main mesh's own scale relative to the equippable, so our model is sized in the equippable's space.
        float unit = 1f / Mathf.Max(0.0001f, Mathf.Abs(main.transform.lossyScale.x) / Mathf.Max(0.0001f, Mathf.Abs(root.lossyScale.x)));

        // The donor's meshes are emptied; its other parts stay.
        foreach (MeshFilter f in meshParts) f.sharedMesh = null;

        // Parented under the donor's main mesh, so it follows whatever the game animates.
        GameObject gun = Object.Instantiate(ArsModels.Gun(g), main.transform, false);
        gun.name = "AR_HandModel";
        gun.SetActive(true);
        // per-donor tilt, size and offset on top of the seat
        Donor dn = g.Donor;
        gun.transform.localRotation = q * Quaternion.Euler(GunFactory.Tilt[dn]);
        gun.transform.localScale = Vector3.one * unit * GunFactory.Size[dn];
        // The offset is in model units, scaled by unit and turned by the seat rotation.
        gun.transform.localPosition = at + q * (GunFactory.Offset[dn] * unit);

        var dr = new Dressed { Main = main, Model = gun.transform, GunId = id };
        // Includes the hidden attachments, so ones shown later are mirrored too.
        foreach (Renderer r in gun.GetComponentsInChildren<Renderer>(true)) dr.Ours.Add(r);
        // Compared by native pointer. If the lookup throws, Mine stays false.
        try { dr.Mine = Player.Local != null && Player.Local.Avatar != null && Player.Local.Avatar.Pointer == avatar.Pointer; }
        catch { }
        // Other avatars' guns get no loadout, so they show the default dress.
        ArsModels.Apply(gun.transform, g, dr.Mine ? Loadouts.Of(id) : null);
        dr.Version = Loadouts.Version;
        // Runs at once so the first frame already matches the donor.
        Mirror(dr);
        Live.Add(dr);
        // One line per weapon and run with dev keys on: where the gun was put and at what unit.
        if (S2_AR.ElleFen.FortifyApi.DevKeys && Reported.Add(id))
            Kit.Log?.Msg($"Arsenal: {g.Name} in the hand on '{main.name}' (mesh {mainMesh.name}, {(seated ? "first-person seat" : "shape")}), unit {unit:0.###}, {(dr.Mine ? "yours" : "someone else's")}.");

    }

    /// <summary>
    /// No authored seat for this weapon: forward is the longest bounds axis, pointing from the trigger towards the
    /// centre; up is the larger of the other two, pointing the same way; the anchor is the trigger, or the centre
    /// when there is none.
    /// </summary>
    private static void Shape(Transform main, Transform root, Bounds b, Transform trigger, out Vector3 at, out Quaternion rot)
    {
        Vector3 fwd = main.InverseTransformDirection(root.forward).normalized;
        Vector3 up = main.InverseTransformDirection(root.up).normalized;
        // Without a trigger, the root's axes, expressed in main's space, are kept.
        if (trigger != null)
        {
            Vector3 t = main.InverseTransformPoint(trigger.position);
            // The gun's length is the axis its bounds run along most; forward is the way the centre sits from the trigger.
            Vector3 e = b.size;
            // On a tie, x beats y and y beats z.
            Vector3 fa = e.x >= e.y && e.x >= e.z ? Vector3.right : e.y >= e.z ? Vector3.up : Vector3.forward;
            float fd = Vector3.Dot(b.center - t, fa);
            fwd = fa * (fd >= 0f ? 1f : -1f);
            // up is the larger of the two remaining axes
            var others = new List<Vector3> { Vector3.right, Vector3.up, Vector3.forward };
            others.Remove(fa);
            Vector3 ua = Mathf.Abs(Vector3.Dot(e, others[0])) >= Mathf.Abs(Vector3.Dot(e, others[1])) ? others[0] : others[1];
            float ud = Vector3.Dot(b.center - t, ua);
            up = ua * (ud >= 0f ? 1f : -1f);
            at = t;
        }
        else at = b.center;
        rot = Quaternion.LookRotation(fwd, up);
    }

    public static void Update()
    {
        // Runs backwards so RemoveAt does not skip an entry.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            Dressed d = Live[i];
            bool dead = true;
            // If the check throws, dead stays true and the entry is dropped.
            try { dead = d.Main == null || d.Model == null; } catch { }
            if (dead) { Live.RemoveAt(i); continue; }
            try
            {
                Mirror(d);
                // Only our own gun follows loadout changes; the version check skips repeat
                // dressing.
                if (d.Mine && d.Version != Loadouts.Version)
                {
                    d.Version = Loadouts.Version;
                    GunSpec g = Guns.Get(d.GunId);
                    if (g != null) ArsModels.Apply(d.Model, g, Loadouts.Of(d.GunId));
                }
            }
            catch { Live.RemoveAt(i); }
        }

        if (_selfie != null) FollowSelfie();
    }

    private sealed class Dressed
    {
        public Renderer Main;                                 // the donor's weapon mesh the game draws
        public Transform Model;                               // the weapon model glued onto it
        public string GunId;
        public bool Mine;
        public List<Renderer> Ours = new();                   // ours, kept in the donor's render state
        public int Version = -1;
    }

    /// <summary>The donor's weapon is the anchor for everything: whatever the game does to it, ours follows.</summary>
    private static void Mirror(Dressed d)
    {
        Renderer src = d.Main;
        bool on = src.enabled && src.gameObject.activeInHierarchy;
        ShadowCastingMode shadow = src.shadowCastingMode;
        int layer = src.gameObject.layer;
        bool off = false;
        uint mask = 1u;
        // If these cannot be read, they default to rendered and mask 1.
        try { off = src.forceRenderingOff; mask = src.renderingLayerMask; } catch { }
        foreach (Renderer r in d.Ours)
        {
            if (r == null) continue;
            if (r.gameObject.layer != layer) r.gameObject.layer = layer;
            if (r.shadowCastingMode != shadow) r.shadowCastingMode = shadow;
            if (r.enabled != on) r.enabled = on;
            try { if (r.forceRenderingOff != off) r.forceRenderingOff = off; if (r.renderingLayerMask != mask) r.renderingLayerMask = mask; } catch { }
        }
    }

    /// <summary>Forget the dressed guns and drop the selfie camera.</summary>
    public static void Reset()
    {
        // Only forgets the entries. The models stay under the donor meshes they were parented to.
        Live.Clear();
        if (_selfie != null) { Object.Destroy(_selfie); _selfie = null; }
    }

    /// <summary>[dev] A camera over the right shoulder of our own body, watching our own hand.</summary>
    public static void DevSelfie()
    {
        Player p = Player.Local;
        if (p == null) return;
        if (_selfie != null)
        {
            Object.Destroy(_selfie); _selfie = null;
            try { p.SetThirdPersonMeshesVisibility(false); } catch { }
            Kit.Log?.Msg("Dev: selfie camera off.");
            return;
        }
        try { p.SetThirdPersonMeshesVisibility(true); } catch { }
        _selfie = new GameObject("ar_SelfieCam");
        Camera c = _selfie.AddComponent<Camera>();
        // Depth 60 draws over cameras of lower depth. The rect fills x 0.58–0.98 and y 0.06–0.54
        // of the screen.
        c.depth = 60f;
        c.fieldOfView = 40f;
        c.nearClipPlane = 0.05f;
        c.rect = new Rect(0.58f, 0.06f, 0.4f, 0.48f);
        FollowSelfie();
        Kit.Log?.Msg($"Dev: selfie camera on. {Live.Count} Arsenal gun(s) in hands right now.");
    }

    private static GameObject _selfie;

    private static void FollowSelfie()
    {
        Player p = Player.Local;
        if (p == null || _selfie == null) return;
        Transform body = p.transform;
        Vector3 look = body.position + Vector3.up * 1.15f + body.forward * 0.25f;
        // 1.7 ahead, 0.7 to the right and 1.45 up from the body, looking back at a point 1.15 up
        // and 0.25 ahead.
        _selfie.transform.position = body.position + body.forward * 1.7f + body.right * 0.7f + Vector3.up * 1.45f;
        _selfie.transform.LookAt(look);
    }
}
