/*
 * Keeps the list of objects the player has put down and stores it in the save's data as JSON
 * records under one key. Host calls Restore after the save's data is read and Clear on leaving,
 * before that data is dropped. Update runs each frame in a game: it runs the held item's placer or
 * the default placement, raycasts from the camera, runs the use hook of a placed object within
 * reach, and times a held right click to pick it up. Each add or removal rewrites every record.
 */
namespace S2_AR.WoodKit;

using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using S2_AR.ElleFen;
using UnityEngine;

/// <summary>
/// Items put down in the world: the held item's placer or placement, using and picking up what
/// is looked at, and the records kept in the save's data.
/// </summary>
internal static class Placement {
    /// <summary>One placed object. The same instance is passed to every hook for it.</summary>
    internal sealed class Placed {
        /// <summary>
        /// Null for a restored record whose Id is no longer in the catalog; such an object has no
        /// model and is never looked at.
        /// </summary>
        public ItemSpec Spec;
        /// <summary>The live model; null when it could not be built.</summary>
        public GameObject Go;
        /// <summary>The mod's own text, saved with the object.</summary>
        public string Text;
        /// <summary>
        /// Kept apart from Spec, so a record without a known item still saves its Id.
        /// </summary>
        internal string Id;
        /// <summary>
        /// The saved pose, set once when placed or restored; it is not read back from Go.
        /// </summary>
        internal Vector3 Pos;
        internal Quaternion Rot;
    }

    /// <summary>
    /// The JSON shape of one record: P is position x, y, z and R is rotation x, y, z, w. They are
    /// properties because System.Text.Json writes public properties by default.
    /// </summary>
    private sealed class Rec {
        public string Id { get; set; }
        public float[] P { get; set; }
        public float[] R { get; set; }
        public string Text { get; set; }
    }

    private const string Key = "Kit.Placed";
    /// <summary>
    /// Distances in metres, hold in seconds. The raycast stops at PlaceReach, so the use reach of 3
    /// m always lies inside it.
    /// </summary>
    private const float PlaceReach = 4f, UseReach = 3f, PickUpHold = 0.6f;
    /// <summary>The hint for this frame, or null.</summary>
    public static string Hint { get; private set; }
    internal static readonly List<Placed> All = new();
    /// <summary>
    /// The object whose right-click hold is being timed; null whenever the hold breaks.
    /// </summary>
    private static Placed _picking;
    private static float _pickStart;

    /// <summary>Writes p's record (its Text included) back into the save's data.</summary>
    public static void UpdateRecord(Placed p) => Save();

    /// <summary>
    /// Writes all of All, unbuilt objects included; SetData drops it when no save's data is loaded.
    /// </summary>
    private static void Save() {
        var recs = new List<Rec>();
        foreach (var p in All)
            recs.Add(new Rec { Id = p.Id, Text = p.Text, P = new[] { p.Pos.x, p.Pos.y, p.Pos.z },
                               R = new[] { p.Rot.x, p.Rot.y, p.Rot.z, p.Rot.w } });
        FortifyApi.SetData(Key, JsonSerializer.Serialize(recs));
    }

    /// <summary>Builds the records of the loaded save.</summary>
    internal static void Restore() {
        string json = FortifyApi.GetData(Key);
        if (string.IsNullOrEmpty(json)) return;
        List<Rec> recs;
        try { recs = JsonSerializer.Deserialize<List<Rec>>(json); }
        catch (Exception e) { Kit.Log?.Warning("Placed items couldn't be read: " + e.Message); return; }
        foreach (var r in recs) {
            // Malformed records are skipped, so the next Save leaves them out.
            if (r?.Id == null || r.P?.Length != 3 || r.R?.Length != 4) continue;
            // A record whose item is gone or fails to build is kept, so the next save still has it.
            var p = new Placed { Id = r.Id, Spec = Catalog.Get(r.Id), Text = r.Text,
                                 Pos = new Vector3(r.P[0], r.P[1], r.P[2]), Rot = new Quaternion(r.R[0], r.R[1], r.R[2], r.R[3]) };
            All.Add(p);
            if (p.Spec != null) Build(p);
        }
    }

    /// <summary>On leaving a save: the models go, without Removed (the mod resets itself).</summary>
    internal static void Clear() {
        // Created hooks are not matched by Removed here.
        foreach (var p in All) if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        All.Clear();
        _picking = null;
        Hint = null;
    }

    private static void Build(Placed p) {
        try {
            var go = p.Spec.BuildModel();
            go.name = p.Spec.Id;
            // Moved to the scene root and switched on, so the model is live even if BuildModel
            // left it under an inactive holder. On failure Go stays null and Created is not
            // raised.
            go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(p.Pos, p.Rot);
            go.SetActive(true);
            p.Go = go;
        } catch (Exception e) { Kit.Log?.Warning($"{p.Spec.Name} couldn't be built: {e.Message}"); return; }
        Kit.Announce(p, true);
    }

    internal static void Update() {
        Hint = null;
        Camera cam = null;
        Player pl = null;
        PlayerInventory inv = null;
        try {
            cam = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (cam == null) cam = Camera.main;
            pl = Player.Local;
            inv = PlayerSingleton<PlayerInventory>.Instance;
        } catch { }
        // A free cursor is locked: no mod menu open, since OpenMenu unlocks it.
        bool free = Cursor.lockState == CursorLockMode.Locked && !Kit.IsBusy();

        // The held item: its own placer, or the default placement.
        var slot = inv?.equippedSlot;
        var spec = Catalog.Get(slot?.ItemInstance?.ID);
        bool handled = false;
        if (spec != null && Kit.CustomPlace.TryGetValue(spec.Id, out var placer)) {
            // The placer runs even while a menu is open, but its hint only shows with a locked
            // cursor.
            try { handled = placer(spec, cam, pl, out string h); if (Cursor.lockState == CursorLockMode.Locked) Hint = h; }
            catch (Exception e) { Kit.Log?.Warning($"{spec.Name}: {e.Message}"); }
        }
        if (cam == null || !free) { _picking = null; return; }

        var ray = new Ray(cam.transform.position, cam.transform.forward);
        bool hit = Look(ray, pl, out RaycastHit rh);
        var seen = hit ? Of(rh.collider) : null;
        // A placed object under the crosshair blocks placing there; the hit reaches at most 4 m.
        if (spec != null && !handled && seen == null) Place(spec, slot, cam, hit ? rh : (RaycastHit?)null);
        // An object seen at 3.5 m blocks placing yet is too far to use or pick up.
        var target = seen != null && rh.distance <= UseReach ? seen : null;
        if (target == null) { _picking = null; return; }

        if (Kit.Use.TryGetValue(target.Spec.Id, out var use)) {
            try { if (use(target, rh, out string h)) Hint = h; }
            catch (Exception e) { Kit.Log?.Warning($"{target.Spec.Name}: {e.Message}"); }
        }
        PickUp(target, inv);
    }

    private static void Place(ItemSpec spec, Il2CppScheduleOne.ItemFramework.ItemSlot slot, Camera cam, RaycastHit? at) {
        bool wall = spec.Kind == PlaceKind.Wall;
        // Floor: normal.y above 0.7, within about 45° of flat. Wall: |normal.y| below 0.3, within
        // about 17° of upright.
        bool ok = at.HasValue && (wall ? Mathf.Abs(at.Value.normal.y) < 0.3f : at.Value.normal.y > 0.7f);
        if (!ok) { Hint = $"{spec.Name}: look at {(wall ? "a wall" : "the floor")} within {PlaceReach:0} m to place it."; return; }
        Hint = $"[Left Click] Place {spec.Name}";
        if (!InputUtil.MouseDown(0)) return;
        Quaternion rot;
        if (wall) rot = Quaternion.LookRotation(at.Value.normal, Vector3.up);
        else {
            // Faces the player.
            Vector3 f = cam.transform.position - at.Value.point;
            f.y = 0f;
            // The camera straight above the point gives no flat direction, so the rotation falls
            // back to identity.
            rot = f.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(f.normalized, Vector3.up) : Quaternion.identity;
        }
        var p = new Placed { Id = spec.Id, Spec = spec, Pos = at.Value.point, Rot = rot };
        // The item is taken first; if that throws, nothing is placed.
        try { slot.ChangeQuantity(-1, false); } catch (Exception e) { Kit.Log?.Warning($"{spec.Name}: {e.Message}"); return; }
        All.Add(p);
        // Saved before Build, so the record stays even if the model fails.
        Save();
        Build(p);
    }

    private static void PickUp(Placed p, PlayerInventory inv) {
        if (!InputUtil.MouseHeld(1)) {
            _picking = null;
            if (Hint == null) Hint = $"[Hold Right Click] Pick up {p.Spec.Name}";
            return;
        }
        // Looking at another object restarts the timer.
        if (_picking != p) { _picking = p; _pickStart = Time.unscaledTime; }
        // After 0.3 s held, t is 0.5 and the hint shows 50%.
        float t = (Time.unscaledTime - _pickStart) / PickUpHold;
        if (t < 1f) { Hint = $"Picking up {p.Spec.Name}... {Mathf.FloorToInt(t * 100f)}%"; return; }
        _picking = null;
        bool can = true;
        // If CanPickUp throws, can stays true and the pick-up goes on.
        try { can = Kit.CanPickUp == null || Kit.CanPickUp(p); } catch { }
        if (!can) return;
        // The hold restarts from zero, since _picking is already null.
        if (!Kit.Give(p.Spec.Id, 1)) { Hint = "No room in your pockets."; return; }
        All.Remove(p);
        Save();
        Kit.Announce(p, false);
        // Go is never null here, since Of only returns objects with a model.
        UnityEngine.Object.Destroy(p.Go);
    }

    /// <summary>The nearest solid hit along the ray, the player's own colliders left out.</summary>
    private static bool Look(Ray ray, Player pl, out RaycastHit best) {
        best = default;
        bool any = false;
        Transform me = pl != null ? pl.transform : null;
        // Layer 2, Unity's Ignore Raycast layer, and trigger colliders are skipped.
        foreach (var h in Physics.RaycastAll(ray, PlaceReach, ~(1 << 2), QueryTriggerInteraction.Ignore)) {
            if (h.collider == null || (me != null && h.collider.transform.IsChildOf(me))) continue;
            if (!any || h.distance < best.distance) { best = h; any = true; }
        }
        return any;
    }

    private static Placed Of(Collider c) {
        if (c == null) return null;
        // IsChildOf is also true for the root itself, so a collider on the model or any child
        // counts.
        foreach (var p in All) if (p.Go != null && c.transform.IsChildOf(p.Go.transform)) return p;
        return null;
    }
}
