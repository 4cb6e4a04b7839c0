using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S1API.Items.Storable;
using S2_AR.WoodKit;
using UnityEngine;

namespace ArsenalMod;

// <summary>Makes new guns by copying the game's own.</summary>
internal static class GunFactory
{
    private static GameObject? _holder;
    private static bool _done;
    private static bool _iconsDone;
    private static float _next;

    public static readonly Dictionary<string, Made> ById = new(StringComparer.OrdinalIgnoreCase);

    // The three donor guns, found by asking the game rather than by name.
    private static readonly Dictionary<Donor, ItemDefinition> Donors = new();

    // Where each donor's guns sit, how tilted and how big. Flat per donor, so a change
    // falls on every gun of that donor.
    internal static readonly Dictionary<Donor, Vector3> Offset = new()
    {
        [Donor.Pistol] = Vector3.zero, [Donor.Revolver] = Vector3.zero, [Donor.Shotgun] = Vector3.zero
    };
    internal static readonly Dictionary<Donor, float> Size = new()
    {
        [Donor.Pistol] = 1f, [Donor.Revolver] = 1f, [Donor.Shotgun] = 1f
    };
    internal static readonly Dictionary<Donor, Vector3> Tilt = new()
    {
        [Donor.Pistol] = Vector3.zero, [Donor.Revolver] = Vector3.zero, [Donor.Shotgun] = Vector3.zero
    };

    // Per gun, in the frame of the game's mesh it sits on: where its model's centre sits,
    // the rotation that lines its bore with the donor's, and the scale that undoes the
    // mesh's own.
    private static readonly Dictionary<string, (Vector3 Center, Quaternion Align, float Scale)> Seat = new();

    // The name of the game's mesh each gun's model sits on.
    private static readonly Dictionary<string, string> MainMesh = new();

    public static bool Ready => _done;

    public static (Vector3 Center, Quaternion Align, float Scale)? SeatOf(string? id) =>
        id != null && Seat.TryGetValue(id, out var s) ? s : null;

    public static string? MainMeshOf(string? id) => id != null && MainMesh.TryGetValue(id, out var m) ? m : null;

    public static Made? Of(string? id) => id != null && ById.TryGetValue(id, out var m) ? m : null;

    public static void TryMake()
    {
        // Unscaled time, so the once-a-second check keeps running while the game is paused.
        if (_done || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        try
        {
            // Nothing is made until the registry exists and holds this item. Any throw while
            // checking counts as not ready.
            if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists("grandfatherclock")) return;
        }
        catch { return; }
        // _done is set before the donor search, so a throw or a missing donor below is never
        // retried. Everything after this line runs at most once.
        _done = true;

        try { FindDonors(); }
        catch (Exception ex)
        {
            Kit.Log?.Warning($"Arsenal: couldn't look at the game's guns ({ex.Message}).");
            return;
        }
        // Only a pistol or a shotgun counts here, because the fallbacks below draw only from those
        // two.
        if (!Donors.ContainsKey(Donor.Pistol) && !Donors.ContainsKey(Donor.Shotgun))
        {
            Kit.Log?.Warning("Arsenal: the game's guns weren't found, so there are no new guns.");
            return;
        }

        // The holder is inactive, so gun copies made under it stay inactive in the hierarchy. It
        // survives scene loads.
        _holder = new GameObject("ar_GunPrefabs");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var made = 0;
        foreach (var g in Guns.All)
            // A gun that won't be made is a warning in this list, not a save that won't load.
            try { if (Make(g)) made++; }
            catch (Exception ex) { Kit.Log?.Warning($"Arsenal: the {g.Name} couldn't be made ({ex.Message})."); }
        Kit.Log?.Msg($"Arsenal: {made} of {Guns.All.Count} guns made.");
    }

    private static void FindDonors()
    {
        var items = Registry.Instance.GetAllItems();
        var list = "";
        for (var i = 0; items != null && i < items.Count; i++)
        {
            var def = items[i];
            if (def == null || def.Equippable == null) continue;
            var wep = def.Equippable.GetComponent<Equippable_RangedWeapon>();
            if (wep == null) continue;
            // Ids with the ar_ prefix are skipped so a gun of this mod is never taken as a donor.
            if (def.ID != null && def.ID.StartsWith("ar_", StringComparison.OrdinalIgnoreCase)) continue; // not our clones
            var storable = def.TryCast<StorableItemDefinition>();
            var ammo = wep.Magazine;
            list += $"\n  {def.ID} '{def.Name}' ${storable?.BasePurchasePrice:0} [{wep.GetIl2CppType().Name}] dmg {wep.Damage} cd {wep.FireCooldown} range {wep.Range} spread {wep.MinSpread}-{wep.MaxSpread} " +
                   $"fov {wep.MinAimFOVReduction}-{wep.MaxAimFOVReduction} mag {wep.MagazineSize} reload {wep.ReloadType} ({wep.ReloadStartTime}/{wep.ReloadIndividalTime}/{wep.ReloadEndTime}, " +
                   $"'{wep.ReloadStartAnimTrigger}' '{wep.ReloadIndividualAnimTrigger}' '{wep.ReloadEndAnimTrigger}') cock {wep.MustBeCocked}/{wep.CockedByDefault}/{wep.AutoCockAfterReload} {wep.CockTime} '{wep.CockAnimTrigger}' " +
                   $"fire [{(wep.FireAnimTriggers != null ? string.Join(",", wep.FireAnimTriggers) : "")}] accDrop {wep.AccuracyDropPerShot} accTime {wep.AccuracyChangeDuration} aim {wep.AimDuration} head {wep.HeadshotMultiplier} " +
                   $"impact {wep.ImpactForce} ammo '{ammo?.ID}' ({ammo?.GetIl2CppType().Name}, ${ammo?.BasePurchasePrice:0}, stack {ammo?.StackLimit})";
            // The first revolver and the first pump shotgun win. The pistol slot takes the first
            // other ranged weapon, and m1911 replaces it whenever it turns up.
            if (wep.TryCast<Equippable_Revolver>() != null) { if (!Donors.ContainsKey(Donor.Revolver)) Donors[Donor.Revolver] = def; }
            else if (wep.TryCast<Equippable_PumpShotgun>() != null) { if (!Donors.ContainsKey(Donor.Shotgun)) Donors[Donor.Shotgun] = def; }
            else if (!Donors.ContainsKey(Donor.Pistol) || string.Equals(def.ID, "m1911", StringComparison.OrdinalIgnoreCase)) Donors[Donor.Pistol] = def;
        }
        Kit.Log?.Msg("Arsenal: the game's guns:" + list);
        // The fallback order matters. With only a shotgun found, the revolver slot stays empty,
        // because the pistol slot is filled from the shotgun only after this line. Revolver guns
        // are then not made.
        if (!Donors.ContainsKey(Donor.Revolver) && Donors.TryGetValue(Donor.Pistol, out var a)) Donors[Donor.Revolver] = a;
        if (!Donors.ContainsKey(Donor.Shotgun) && Donors.TryGetValue(Donor.Pistol, out var b)) Donors[Donor.Shotgun] = b;
        if (!Donors.ContainsKey(Donor.Pistol) && Donors.TryGetValue(Donor.Shotgun, out var c)) Donors[Donor.Pistol] = c;
        foreach (var d in Donors)
            Kit.Log?.Msg($"Arsenal: {d.Key} guns are built on '{d.Value.Name}'.");
        foreach (var d in Donors) DumpOnce(d.Value);
    }

    // The named things on a gun's model and where each sits in the gun's own frame:
    // what makes the next one findable.
    private static readonly HashSet<string> Dumped = new();

    private static void DumpOnce(ItemDefinition d)
    {
        // The ID is recorded even when dev keys are off, so each donor is looked at at most once.
        if (!Dumped.Add(d.ID) || !S2_AR.ElleFen.FortifyApi.DevKeys) return;
        var lines = new System.Text.StringBuilder();
        var root = d.Equippable.transform;
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            var bits = new List<string>();
            foreach (var c in t.GetComponents<Component>())
                if (c != null && c.TryCast<Transform>() == null)
                    bits.Add(c.GetIl2CppType().Name);
            lines.Append($"\n  {Path(t, root)} pos {root.InverseTransformPoint(t.position)} scale {t.lossyScale.x:0.###},{t.lossyScale.y:0.###},{t.lossyScale.z:0.###} [{string.Join(",", bits)}]");
        }
        Kit.Log?.Msg($"Arsenal: '{d.Name}' held model:{lines}");
    }

    internal static string Path(Transform t, Transform root)
    {
        var parts = new List<string>();
        // The root's own name is left out, so the root itself gives an empty path.
        for (var c = t; c != null && c != root; c = c.parent) parts.Add(c.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static bool Make(GunSpec g)
    {
        if (!Donors.TryGetValue(g.Donor, out var donor)) return false;
        var clone = UnityEngine.Object.Instantiate(donor.Equippable.gameObject, _holder!.transform);
        clone.name = "Equippable_" + g.Id;
        var weapon = clone.GetComponent<Equippable_RangedWeapon>();
        if (weapon == null) return false;

        var made = new Made { Spec = g, Prefab = clone };

        // The magazine: a copy of the donor's, or of the pistol's for guns that load a
        // magazine rather than rounds.
        var donorMag = weapon.Magazine;
        // A magazine gun on the shotgun takes the pistol's magazine; revolvers and guns loading
        // rounds keep their donor's.
        if (g.Donor != Donor.Revolver && !g.Rounds && Donors.TryGetValue(Donor.Pistol, out var pistol))
        {
            var pw = pistol.Equippable.GetComponent<Equippable_RangedWeapon>();
            if (pw != null && pw.Magazine != null) donorMag = pw.Magazine;
        }
        if (donorMag != null)
        {
            // The copy gets the new ID and price, so the donor's own ammunition stays as it was.
            var mag = UnityEngine.Object.Instantiate(donorMag);
            mag.name = g.AmmoId;
            mag.ID = g.AmmoId;
            mag.Name = g.AmmoName;
            mag.Description = g.Rounds
                ? $"Rounds for the {g.Name}."
                : g.Donor == Donor.Revolver
                    ? $"A speed loader with {g.Mag} rounds for the {g.Name}."
                    : $"A loaded magazine for the {g.Name}.";
            mag.BasePurchasePrice = g.AmmoPrice;
            if (g.Rounds) mag.StackLimit = Mathf.Max(mag.StackLimit, 40);
            // If the magazine is a count rather than an object, it starts full, at the larger size.
            var count = mag.TryCast<IntegerItemDefinition>();
            // E.g. Mag 8 and MagExt 12 give 12, so one count fills an extended magazine.
            if (count != null) count.DefaultValue = Mathf.Max(g.Mag, g.MagExt);
            mag.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Add(mag);
            made.Ammo = mag;
            weapon.Magazine = mag;
        }

        Tune(weapon, g, null);

        // A copy, so the donor item keeps its ID, name and price.
        var item = UnityEngine.Object.Instantiate(donor);
        item.name = g.Id;
        item.ID = g.Id;
        item.Name = g.Name;
        item.Description = g.Blurb;
        item.Equippable = clone.GetComponent<Equippable>();
        item.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sp = item.TryCast<StorableItemDefinition>();
        if (sp != null) sp.BasePurchasePrice = g.Price;
        // A gun that is itself a count starts with a full magazine.
        var ip = item.TryCast<IntegerItemDefinition>();
        // Unlike the ammunition, this uses the plain size, not the extended one.
        if (ip != null) ip.DefaultValue = g.Mag;
        Add(item);
        made.Def = item;

        // The model comes after, and if it can't be built the gun keeps the game's own.
        try { Dress(clone, g); }
        catch (Exception ex) { Kit.Log?.Warning($"Arsenal: the {g.Name} model ({ex.Message})."); }

        // What it looks like on the player: grown out of the prefab, after the model is
        // settled, so it sees which parts it has.
        AvatarGuns.Prepare(clone, g, _holder!);

        // Only a gun that got this far is listed. One that returned false or threw is absent.
        ById[g.Id] = made;
        return true;
    }

    // Brings a weapon's numbers from a spec, scaled from the donor where the spec
    // is a multiplier, and adjusted for the attachments in a loadout, if any.
    public static void Tune(Equippable_RangedWeapon w, GunSpec g, Loadouts.Loadout? l)
    {
        // With no donor, the donor-scaled numbers below stay whatever the weapon already had.
        var d = Donors.TryGetValue(g.Donor, out var donorDef) ? donorDef.Equippable.GetComponent<Equippable_RangedWeapon>() : null;
        w.Damage = g.Damage;
        w.FireCooldown = g.Cooldown;
        w.Range = g.Range;
        w.HeadshotMultiplier = g.Headshot;
        if (d != null)
        {
            w.ImpactForce = d.ImpactForce * g.Impact;
            // E.g. a donor drop of 0.1, AccDrop 1.2 and a grip on an underbarrel gun give 0.1 ×
            // 1.2 × 0.55 = 0.066.
            w.AccuracyDropPerShot = d.AccuracyDropPerShot * g.AccDrop * (l != null && l.Grip && g.Under ? 0.55f : 1f);
            w.AimDuration = d.AimDuration * (l != null && l.Optic == "ar_reddot" && g.RedDot ? 0.75f : 1f);
        }
        var laserFine = l != null && l.Laser && g.Laser;
        var gripFine = l != null && l.Grip && g.Under;
        w.MinSpread = g.MinSpread * (laserFine ? 0.5f : 1f);
        // Laser and grip stack: 0.55 × 0.85 = 0.4675 of the spec's maximum spread.
        w.MaxSpread = g.MaxSpread * (laserFine ? 0.55f : 1f) * (gripFine ? 0.85f : 1f);
        // A red dot zooms a little more than the iron sight, a scope much more.
        var aim = g.AimFov;
        if (l != null && l.Optic == "ar_reddot" && g.RedDot) aim += 6f;
        // Scope example: AimFov 10 gives max(28, 42) = 42, and AimFov 30 gives 48. Optic holds one
        // name, so red dot and scope never both apply.
        if (l != null && l.Optic == "ar_scope" && g.Scope) aim = Mathf.Max(aim + 18f, 42f);
        // The lower zoom is always 85% of the upper.
        w.MinAimFOVReduction = aim * 0.85f;
        w.MaxAimFOVReduction = aim;
        // The larger magazine needs both the attachment and a spec that allows it.
        w.MagazineSize = l != null && l.ExtMag && g.ExtMag ? g.MagExt : g.Mag;
        var pump = w.TryCast<Equippable_PumpShotgun>();
        if (pump != null) pump.PelletCount = g.Pellets;
        // A shotgun-based gun that doesn't cock by hand is always ready to fire, and with
        // magazine reloads on, reloads a magazine at once.
        if (g.Donor == Donor.Shotgun && !g.Cocks)
        {
            w.MustBeCocked = false;
            w.CockedByDefault = true;
            if (!g.Rounds && ArsenalCore.MagReload)
            {
                w.ReloadType = Equippable_RangedWeapon.EReloadType.Magazine;
                w.ReloadStartTime = 1.45f;
                w.ReloadStartAnimTrigger = "Cock";
                w.AutoCockAfterReload = false;
            }
            // Off again: the donor's own reload, since the held copy was made with it on.
            else if (!g.Rounds && d != null)
            { w.ReloadType = d.ReloadType; w.ReloadStartTime = d.ReloadStartTime; w.ReloadStartAnimTrigger = d.ReloadStartAnimTrigger; w.AutoCockAfterReload = d.AutoCockAfterReload; }
        }
        // Round-by-round shotgun loads are 20% faster than the donor's, except on ar_lever.
        if (g.Rounds && g.Donor == Donor.Shotgun && d != null && g.Id != "ar_lever")
            w.ReloadIndividalTime = d.ReloadIndividalTime * 0.8f;
        // A sound failure is swallowed, and the numbers set above still stand.
        try
        {
            if (w.FireSound != null)
            {
                var suppressed = l != null && l.Suppressor && g.Muzzle;
                w.FireSound.PitchMultiplier = g.Pitch * (suppressed ? 1.3f : 1f);
                w.FireSound.VolumeMultiplier = g.Volume * (suppressed ? 0.3f : 1f);
            }
        }
        catch { }
    }

    private static void Add(ItemDefinition def)
    {
        Registry.Instance.AddToRegistry(def);
        // S1API is asked to keep a reference to the definition, so it outlives a refresh
        // of the game's registry until a save that needs it is loaded.
        try
        {
            // Found by reflection. If the type or method is missing, nothing is retained and
            // nothing is logged. Only a throw is logged.
            var asm = typeof(ItemCreator).Assembly;
            var reg = asm.GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry");
            reg?.GetMethod("Retain", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.Invoke(null, new object[] { def.ID, def });
        }
        catch (Exception ex) { Kit.Log?.Warning($"Arsenal: couldn't pin {def.ID} ({ex.Message})."); }
    }

    // Puts a gun's model in the game's shape: the game's gun mesh found as the biggest part,
    // its own parts hidden, then the new model set on that mesh so it lies the way that gun does.
    private static void Dress(GameObject clone, GunSpec g)
    {
        var root = clone.transform;
        MeshRenderer? gun = null;
        Transform? trigger = null;
        var span = 0f;
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
        {
            // Muzzle flash renderers are never picked as the gun.
            if (r == null || Path(r.transform, root).Contains("Muzzle Flash")) continue; // effects that travel with the gun
            var mr = r.TryCast<MeshRenderer>();
            if (mr == null) continue;
            var mf = r.GetComponent<MeshFilter>();
            // If several renderers are named like a trigger, the last one found is used.
            if (r.name.IndexOf("Trigger", StringComparison.OrdinalIgnoreCase) >= 0) trigger = r.transform;
            // A renderer without a mesh gets zero bounds and so is never picked as the gun.
            var box = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default;
            // The diagonal of the mesh's box at its world scale, so a small mesh scaled up can
            // still win.
            var s = Vector3.Scale(box.size, r.transform.lossyScale).magnitude;
            if (s > span)
            {
                span = s;
                gun = mr; // the biggest part is the gun itself; the sights and slide are smaller
            }
        }
        if (gun == null)
        {
            Kit.Log?.Warning($"Arsenal: no gun mesh in '{clone.name}', so the {g.Name} looks like the game's gun.");
            return;
        }
        var gunBox = gun.GetComponent<MeshFilter>().sharedMesh.bounds;
        // In the gun's own frame: where the barrel points, and the world's "up" there.
        var fwd = gun.transform.InverseTransformDirection(root.forward).normalized;
        var up = gun.transform.InverseTransformDirection(root.up).normalized;
        // Only the x scale is read, so the undoing scale assumes the mesh scales evenly.
        var gs = Mathf.Abs(gun.transform.lossyScale.x);
        // Every mesh is hidden, the game's gun mesh included, before the model is added at the
        // next step. So the new model is never switched off by this loop.
        foreach (var r in clone.GetComponentsInChildren<MeshRenderer>(true))
            if (r != null && !Path(r.transform, root).Contains("Muzzle Flash")) r.enabled = false; // flash and smoke stay
        var model = UnityEngine.Object.Instantiate(ArsModels.Gun(g), gun.transform, false);
        model.name = "AR_Model";
        model.SetActive(true);
        // Seated at the trigger, or at the mesh's centre where there is none.
        var align = Quaternion.LookRotation(fwd, up);
        // The trigger's position is taken in the gun mesh's frame, the same frame as the mesh
        // bounds used when there is no trigger.
        var anchor = trigger != null ? gun.transform.InverseTransformPoint(trigger.position) : gunBox.center;
        // Clamped so a zero scale can't divide by zero; the seat scale then tops out at 10000.
        var myScale = Mathf.Max(0.0001f, gs);
        // Seat must be stored before Place, which returns without a seat. Seat scale is 1/gs, e.g.
        // a mesh at lossy scale 0.01 gives 100.
        Seat[g.Id] = (anchor, align, 1f / myScale);
        try { MainMesh[g.Id] = gun.GetComponent<MeshFilter>().sharedMesh?.name; } catch { }
        Place(model.transform, g);
        // Its parts take the layer the gun's parts have, so the camera sees them the same way.
        var layer = gun.gameObject.layer;
        foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        // No shadows from the model's parts.
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Where the flash, the smoke and the shells come from: the model's own markers.
        var muzzle = ArsModels.Find(model.transform, "Muzzle");
        var ejectPort = ArsModels.Find(model.transform, "Eject");
        // Effect points are moved to the model's markers. A point stays where the donor had it
        // when the model lacks that marker.
        foreach (var t in clone.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            if (muzzle != null && t.name == "Muzzle Flash") t.position = muzzle.position;
            if (muzzle != null && (t.name == "MuzzlePoint" || t.name == "Smoke Particles")) t.position = muzzle.position;
            if (ejectPort != null && t.name.StartsWith("Shell Ejection", StringComparison.Ordinal)) t.position = ejectPort.position;
        }
        if (S2_AR.ElleFen.FortifyApi.DevKeys)
            Kit.Log?.Msg($"Arsenal: {g.Name} on '{Path(gun.transform, root)}' (scale {myScale:0.###}), trigger {(trigger != null ? Path(trigger, root) : "none")} at {anchor}.");
    }

    // Sets a dressed gun's model where its seat and its donor's tilt, size and offset tell it to be.
    public static void Place(Transform? model, GunSpec g)
    {
        if (model == null || !Seat.TryGetValue(g.Id, out var s)) return;
        var d = g.Donor;
        model.localRotation = s.Align * Quaternion.Euler(Tilt[d]);
        model.localScale = Vector3.one * s.Scale * Size[d];
        // The offset is turned by Align and multiplied by the seat scale. With seat scale 100, an
        // offset of 0.001 is 0.1 local units, which the mesh's 0.01 scale brings back to 0.001 in
        // the world.
        model.localPosition = s.Center + s.Align * (Offset[d] * s.Scale);
    }

    public static void Nudge(Donor d, Vector3 move, Vector3 turn, float grow, Transform? held)
    {
        Offset[d] += move;
        Tilt[d] += turn;
        // Size multiplies rather than adds: two nudges of 1.1 give 1.21.
        Size[d] *= grow;
        // Both the stored prefabs and the copy in hand are re-placed, so the change shows at once.
        foreach (var m in ById.Values) if (m.Spec.Donor == d && m.Prefab != null)
            Place(ArsModels.Find(m.Prefab.transform, "AR_Model"), m.Spec);
        if (held != null)
        {
            var hs = Guns.Get(Held.HeldId);
            if (hs != null && hs.Donor == d) Place(ArsModels.Find(held, "AR_Model"), hs);
        }
        var o = Offset[d];
        var t = Tilt[d];
        // Every nudge lands in the log, so the live value can be read back from there.
        Kit.Log?.Msg($"Dev: {d} offset ({o.x:0.000}f, {o.y:0.000}f, {o.z:0.000}f) tilt ({t.x:0.0}f, {t.y:0.0}f, {t.z:0.0}f) size {Size[d]:0.000}f.");
    }

    // Renders the sprite for each gun and for each ammunition: a gun fills more of the
    // frame than its ammunition. A sprite that's blank is left to a later try.
    public static int RenderIcons()
    {
        // Returns a nonzero count while anything is left to do; 0 means every icon is in place.
        if (!_done) return 1; // not yet made: try again
        var pending = 0;
        foreach (var m in ById.Values)
        {
            if (!m.GunIcon)
            {
                var sprite = Icon(() =>
                {
                    var g = UnityEngine.Object.Instantiate(ArsModels.Gun(m.Spec));
                    g.SetActive(true);
                    g.transform.rotation = Quaternion.Euler(0f, 0f, m.Spec.Long ? 18f : 0f) * Quaternion.Euler(0f, 90f, 0f);
                    return g;
                }, 0.9f);
                if (sprite != null) { m.Def.Icon = sprite; m.GunIcon = true; } else pending++;
            }
            if (m.Ammo != null && !m.AmmoIcon)
            {
                var sprite = Icon(() =>
                {
                    var g = ArsModels.Copy(m.Spec.AmmoModel);
                    // A magazine the long way, standing up; a speedloader flat with the
                    // bullets pointing in.
                    g.transform.rotation = m.Spec.AmmoModel == "AR_MagItem"
                        ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.Euler(-25f, 160f, 0f);
                    return g;
                }, 0.75f);
                if (sprite != null) { m.Ammo.Icon = sprite; m.AmmoIcon = true; } else pending++;
            }
        }
        return pending;
    }

    // Paints a sprite of a model with S1API's icon maker, away from the scene, and throws
    // the model away afterwards.
    private static Sprite? Icon(Func<GameObject> make, float frame)
    {
        GameObject? tree = null;
        try
        {
            tree = make();
            // Set far below the scene so the capture doesn't pick up the world.
            tree.transform.position = new Vector3(0f, -500f, 0f);
            var sprite = S1API.Rendering.IconFactory.GenerateIconSprite(tree.transform, 256, false, true, frame);
            // An empty capture is declined, so it doesn't hide the stand-in icon.
            if (sprite != null && !HasPixels(sprite)) sprite = null;
            if (sprite != null)
            {
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sprite.texture != null) sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            return sprite;
        }
        catch (Exception ex) { Kit.Log?.Warning($"Arsenal: icon ({ex.Message})."); return null; }
        finally { if (tree != null) UnityEngine.Object.Destroy(tree); }
    }

    // Whether the capture has anything painted in it, sampling every seventh pixel.
    private static bool HasPixels(Sprite s)
    {
        try
        {
            var t = s.texture;
            // An unreadable texture counts as painted, so its sprite is kept.
            if (t == null || !t.isReadable) return true; // can't tell: give it the benefit
            var px = t.GetPixels32();
            // Every seventh pixel is checked, and an alpha above 10 counts as painted.
            for (var i = 0; i < px.Length; i += 7)
                if (px[i].a > 10) return true;
            return false;
        }
        catch { return true; }
    }

    // Puts an item into the player's inventory.
    public static void Give(string id, int qty)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        var def = Registry.GetItem<ItemDefinition>(id);
        // Does nothing when there's no inventory or the ID isn't registered.
        if (inv == null || def == null) return;
        inv.AddItemToInventory(def.GetDefaultInstance(qty));
    }

    internal sealed class Made
    {
        public GunSpec Spec = null!;
        public ItemDefinition Def = null!;
        /// <summary>
        /// Null when neither the donor nor the pistol had a magazine.
        /// </summary>
        public StorableItemDefinition? Ammo;
        public GameObject? Prefab;
        public bool GunIcon;
        public bool AmmoIcon;
    }
}
