/*
 * An Il2Cpp-injected object that answers the game's item-slot-owner calls over a list of ItemSlot,
 * backing a gun rack's storage menu. The IntPtr constructor wraps an existing native instance, and
 * the parameterless one creates a new one through ClassInjector. Setters that change contents
 * (stored instance and quantity) call Rack.Touched so the rack is saved and redrawn, while lock
 * and filter changes do not. Every setter ignores an index outside the list, and the queries skip
 * null slots.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using S2_AR.WoodKit;
using S2_AR.ElleFen;

namespace ArsenalMod;

/// The slot owner behind a gun rack's storage.
public class RackSlots : Il2CppSystem.Object
{
    private Il2CppSystem.Collections.Generic.List<ItemSlot> _slots;
    public RackSlots(IntPtr ptr) : base(ptr) { }
    public RackSlots() : base(Il2CppInterop.Runtime.Injection.ClassInjector.DerivedConstructorPointer<RackSlots>())
    {
        Il2CppInterop.Runtime.Injection.ClassInjector.DerivedConstructorBody(this);
    }

    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots
    {
        // Created on first read, so Rack can add slots right after construction.
        get => _slots ?? (_slots = new Il2CppSystem.Collections.Generic.List<ItemSlot>());
        set => _slots = value;
    }

    /// <summary>
    /// Returns null for an out-of-range index or an unset list, which turns bad indexes into
    /// no-ops.
    /// </summary>
    private ItemSlot At(int i) => _slots == null || i < 0 || i >= _slots.Count ? null : _slots[i];

    public void SetStoredInstance(NetworkConnection conn, int itemSlotIndex, ItemInstance instance)
    {
        var s = At(itemSlotIndex);
        if (s == null) return;
        // A null instance clears the slot instead of storing.
        if (instance != null) s.SetStoredItem(instance, true);
        else s.ClearStoredInstance(true);
        Rack.Touched(this);
    }

    public void SetItemSlotQuantity(int itemSlotIndex, int quantity)
    {
        var s = At(itemSlotIndex);
        if (s == null) return;
        s.SetQuantity(quantity, true);
        Rack.Touched(this);
    }

    public void SetSlotLocked(NetworkConnection conn, int itemSlotIndex, bool locked, NetworkObject lockOwner, string lockReason)
    {
        var s = At(itemSlotIndex);
        if (s == null) return;
        if (locked) s.ApplyLock(lockOwner, lockReason, true);
        else s.RemoveLock(true);
    }

    public void SetSlotFilter(NetworkConnection conn, int itemSlotIndex, SlotFilter filter)
    {
        var s = At(itemSlotIndex);
        if (s != null) s.SetPlayerFilter(filter, true);
    }

    /// <summary>
    /// Does nothing, so no slot data is sent from here.
    /// </summary>
    public void SendItemSlotDataToClient(NetworkConnection conn) { }

    public int GetQuantitySum()
    {
        int n = 0;
        // A null slot counts as zero.
        if (_slots != null) for (int i = 0; i < _slots.Count; i++) n += _slots[i]?.Quantity ?? 0;
        return n;
    }

    public int GetQuantityOfItem(string id)
    {
        int n = 0;
        if (_slots != null) for (int i = 0; i < _slots.Count; i++)
        {
            var it = _slots[i]?.ItemInstance;
            // Unlike Rack.CountOn, this id match is case-sensitive.
            if (it != null && it.ID == id) n += it.Quantity;
        }
        return n;
    }

    public int GetNonEmptySlotCount()
    {
        int n = 0;
        if (_slots != null) for (int i = 0; i < _slots.Count; i++) if (_slots[i]?.ItemInstance != null) n++;
        return n;
    }

    public ItemSlot GetFirstSlotContaining(string id)
    {
        if (_slots != null) for (int i = 0; i < _slots.Count; i++)
        {
            var it = _slots[i]?.ItemInstance;
            // Returns the slot with the lowest index, or null if no slot holds the id.
            if (it != null && it.ID == id) return _slots[i];
        }
        return null;
    }
}
