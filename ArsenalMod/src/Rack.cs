/*
 * Tracks every placed object whose spec id is "ar_rack" as a Box. Each Box pairs the placement
 * with a RackSlots owner of six item slots, and the slots are loaded from and saved to the
 * placement's Text as a serialized ItemSet. Placement callbacks keep Boxes current. TryUse shows
 * the prompt and opens the game's StorageMenu on a box. Slot edits arrive through RackSlots, which
 * calls Touched to save and mark the models stale. Each frame, Update follows the open menu and
 * redraws any box whose ShownVersion differs from Loadouts.Version, hanging gun models on the
 * rack's children named Slot0 to Slot5.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using S2_AR.ElleFen;
using S2_AR.WoodKit;

namespace ArsenalMod;

/// A gun rack: a StorageMenu with a model on every storage slot, the models following the
/// items put into it. The box is a serialized item set.
internal static class Rack
{
    public const int Size = 6;
    public static readonly List<Box> Boxes = new List<Box>();

    internal sealed class Box
    {
        public S2_AR.WoodKit.Placement.Placed Placed;
        public RackSlots Owner;
        public IItemSlotOwner Iface;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> Slots;
        /// <summary>
        /// One model and its gun id per slot index, used to keep a model when the same gun is still
        /// in that slot.
        /// </summary>
        public readonly GameObject[] Shown = new GameObject[Size];
        public readonly string[] ShownId = new string[Size];
        /// <summary>
        /// Setting this to -1 makes Update redraw the box on its next pass, unless Loadouts.Version
        /// is itself -1.
        /// </summary>
        public int ShownVersion = -1;
    }

    private static Box Of(S2_AR.WoodKit.Placement.Placed p)
    {
        foreach (var b in Boxes) if (b.Placed == p) return b;
        return null;
    }

    public static void OnCreated(S2_AR.WoodKit.Placement.Placed p)
    {
        if (p?.Spec?.Id != "ar_rack") return;
        var box = new Box { Placed = p };
        box.Owner = new RackSlots();
        // Wraps the same native pointer as the owner so the game can use it through its
        // IItemSlotOwner interface.
        box.Iface = new IItemSlotOwner(box.Owner.Pointer);
        box.Slots = box.Owner.ItemSlots;
        for (int i = 0; i < Size; i++)
        {
            var slot = new ItemSlot();
            slot.SetSlotOwner(box.Iface);
            if (!box.Slots.Contains(slot)) box.Slots.Add(slot);
        }
        if (!string.IsNullOrEmpty(p.Text))
        {
            try
            {
                // A failed parse leaves the slots empty. The rack is registered either way, and an
                // exception is only logged.
                if (ItemSet.TryDeserialize(p.Text, out var set) && set != null) set.LoadTo(box.Slots);
            }
            catch (Exception e) { Kit.Log?.Warning("A gun rack's contents couldn't be read: " + e.Message); }
        }
        Boxes.Add(box);
    }

    public static void OnRemoved(S2_AR.WoodKit.Placement.Placed p)
    {
        var b = Of(p);
        if (b != null)
        {
            // Closing first writes the open rack's contents to its record before the box is
            // dropped.
            if (_open == b) Close();
            Boxes.Remove(b);
        }
    }

    public static void Reset()
    {
        Close();
        Boxes.Clear();
    }

    /// A slot changed: the box goes back to its record.
    public static void Touched(RackSlots owner)
    {
        // Boxes are matched by native Pointer, so a different managed wrapper for the same object
        // still finds its box.
        foreach (var b in Boxes) if (b.Owner != null && b.Owner.Pointer == owner.Pointer) { Store(b); b.ShownVersion = -1; return; }
    }

    private static void Store(Box b)
    {
        try
        {
            // Serializes every slot to JSON in the placement's Text, then asks Placement to
            // persist that record. Failures are only logged, and Text may already have changed.
            b.Placed.Text = new ItemSet(b.Slots).GetJSON();
            Placement.UpdateRecord(b.Placed);
        }
        catch (Exception e) { Kit.Log?.Warning("Couldn't write a gun rack's contents: " + e.Message); }
    }

    private static int Used(Box b)
    {
        int n = 0;
        for (int i = 0; i < b.Slots.Count; i++) if (b.Slots[i]?.ItemInstance != null) n++;
        return n;
    }

    /// Only an empty rack is picked up.
    public static bool CanPickUp(S2_AR.WoodKit.Placement.Placed p)
    {
        var b = Of(p);
        return b == null || Used(b) == 0;
    }

    public static int CountOn(string id)
    {
        int n = 0;
        foreach (var b in Boxes) for (int i = 0; i < b.Slots.Count; i++)
        {
            var it = b.Slots[i]?.ItemInstance;
            // Quantities are summed across every rack, and the id comparison ignores case. Two
            // slots each holding one of the gun count as 2.
            if (it != null && string.Equals(it.ID, id, StringComparison.OrdinalIgnoreCase)) n += it.Quantity;
        }
        return n;
    }

    private static Box _open;
    private static float _nextLabel;

    public static bool TryUse(S2_AR.WoodKit.Placement.Placed p, RaycastHit hit, out string hint)
    {
        var b = Of(p);
        hint = null;
        // False tells the caller this placement is not a rack, so it can handle the placement some
        // other way.
        if (b == null) return false;
        // The pick-up hint appears only when no slot is used, which matches CanPickUp.
        string pickUp = Used(b) == 0 ? "    [Hold Right Click] Pick up" : "";
        hint = $"[{FortifyApi.UseKey}] Open gun rack ({Used(b)}/{Size})    [R] Workbench{pickUp}";
        if (FortifyApi.KeyDown(FortifyApi.UseKey)) Open(b);
        else if (FortifyApi.KeyDown(KeyCode.R)) ArsenalScreen.ShowWorkbench();
        return true;
    }

    private static void Open(Box b)
    {
        try
        {
            var sm = Singleton<StorageMenu>.Instance;
            // Opening is skipped while the menu is already open. _open is set only after the menu
            // call returns without throwing.
            if (sm == null || sm.IsOpen) return;
            sm.Open(b.Iface, "Gun Rack", $"{Used(b)} of {Size} hooks used", null);
            _open = b;
        }
        catch (Exception e) { Kit.Log?.Warning("Couldn't open the gun rack: " + e.Message); }
    }

    private static void Close()
    {
        if (_open != null) { Store(_open); _open.ShownVersion = -1; }
        _open = null;
    }

    public static void Update()
    {
        if (_open != null)
        {
            bool open = false;
            // An exception here counts as closed.
            try { open = Singleton<StorageMenu>.Instance != null && Singleton<StorageMenu>.Instance.IsOpen; } catch { }
            // The rack is also closed once its placed object is gone, which saves its contents.
            if (!open || _open.Placed.Go == null) Close();
            else if (Time.unscaledTime > _nextLabel)
            {
                // While the menu is open, the subtitle and the models refresh every 0.25 seconds,
                // so the hooks follow items moved in the menu.
                _nextLabel = Time.unscaledTime + 0.25f;
                try
                {
                    var sub = Singleton<StorageMenu>.Instance.SubtitleLabel;
                    if (sub != null) sub.text = $"{Used(_open)} of {Size} hooks used";
                }
                catch { }
                _open.ShownVersion = -1;
            }
        }

        foreach (var b in Boxes)
        {
            if (b.ShownVersion != Loadouts.Version) Show(b);
        }
    }

    private static void Show(Box b)
    {
        // The version is recorded first, so a box with no object, or with a missing Slot child, is
        // not retried until the version changes again.
        b.ShownVersion = Loadouts.Version;
        if (b.Placed.Go == null) return;
        for (int i = 0; i < Size; i++)
        {
            ItemInstance inst = i < b.Slots.Count ? b.Slots[i]?.ItemInstance : null;
            GunSpec gun = inst != null ? Guns.Get(inst.ID) : null;
            // A model is removed when its slot is empty, holds an item that is not a gun, or holds
            // a different gun id.
            if (b.Shown[i] != null && (gun == null || b.ShownId[i] != gun.Id))
            {
                UnityEngine.Object.Destroy(b.Shown[i]);
                b.Shown[i] = null;
                b.ShownId[i] = null;
            }
            if (gun == null) continue;
            if (b.Shown[i] == null)
            {
                var spot = ArsModels.Find(b.Placed.Go.transform, "Slot" + i);
                if (spot == null) continue;
                var go = UnityEngine.Object.Instantiate(ArsModels.Gun(gun), spot, false);
                go.SetActive(true);
                go.name = "ar_RackGun";
                // Long guns stand on their butt, handguns hang on a peg.
                var bb = ArsModels.LocalBounds(go);
                if (gun.Long)
                {
                    go.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.right);
                    // The model's forward axis points up. The bounds' lowest z point, centred in x
                    // and y, lands on the slot origin, so the butt rests there.
                    go.transform.localPosition = -(go.transform.localRotation * new Vector3(bb.center.x, bb.center.y, bb.min.z));
                }
                else
                {
                    go.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.left);
                    // The model's forward axis points down, at a fixed offset of 0.72 above the
                    // slot origin.
                    go.transform.localPosition = new Vector3(0f, 0.72f, 0.01f);
                }
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                b.Shown[i] = go;
                b.ShownId[i] = gun.Id;
            }
            // Apply runs on every redraw, including for kept models, so loadout changes for that
            // gun id show up.
            ArsModels.Apply(b.Shown[i].transform, gun, Loadouts.Of(gun.Id));
        }
    }

    /// Dev: fills the nearest rack with a gun of each kind.
    public static void DevFill()
    {
        Box best = null;
        float bd = float.MaxValue;
        var pl = Player.Local;
        foreach (var b in Boxes)
        {
            if (b.Placed.Go == null || pl == null) continue;
            // The nearest rack is chosen by squared distance, which avoids a square root.
            float d = (b.Placed.Go.transform.position - pl.transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = b; }
        }
        if (best == null) return;
        int n = 0;
        var list = new System.Collections.Generic.List<GunSpec>();
        // Long guns are listed first, then handguns, and they fill slots 0 to 5 in that order.
        foreach (var g in Guns.All) if (g.Long) list.Add(g);
        foreach (var g in Guns.All) if (!g.Long) list.Add(g);
        foreach (var g in list)
        {
            if (n >= Size) break;
            var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(g.Id);
            // A gun with no registered definition does not take a slot.
            if (def == null) continue;
            // An occupied slot keeps its item but still takes that gun's turn.
            if (best.Slots[n].ItemInstance == null) best.Slots[n].SetStoredItem(def.GetDefaultInstance(1), true);
            n++;
        }
        Store(best);
        best.ShownVersion = -1;
        Kit.Log?.Msg($"Dev: {n} guns on the nearest rack.");
    }

}
