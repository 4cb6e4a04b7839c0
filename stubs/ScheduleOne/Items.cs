// Stand-in for the game's item framework (definitions, instances, slots, slot owners, item sets, products):
// written from the callers, not the game.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class BaseItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        /// <summary>The most one slot holds.</summary>
        public int StackLimit = 10;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : BaseItemDefinition
    {
        /// <summary>The prefab held in the hand; null for items that can't be held.</summary>
        public Equippable Equippable;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
    }

    /// <summary>An item carrying a number, e.g. a gun's loaded rounds; new ones start at DefaultValue.</summary>
    public class IntegerItemDefinition : StorableItemDefinition
    {
        public int DefaultValue;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new IntegerItemInstance(this, quantity, DefaultValue);
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition { get; }
        public string ID => Definition.ID;
        public string Name => Definition.Name;
        public int Quantity { get; internal set; }

        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        /// <summary>A separate instance of the same item; a negative quantity keeps this one's.</summary>
        public virtual ItemInstance GetCopy(int quantity = -1) => new ItemInstance(Definition, quantity < 0 ? Quantity : quantity);

        internal virtual bool StacksWith(ItemInstance other) =>
            other != null && other.GetType() == GetType() && string.Equals(other.ID, ID, StringComparison.OrdinalIgnoreCase);

        public override string ToString() => $"{Name} ({ID}) x{Quantity}";
    }

    public class IntegerItemInstance : ItemInstance
    {
        public int Value;
        public IntegerItemInstance(ItemDefinition definition, int quantity, int value) : base(definition, quantity) => Value = value;
        public override ItemInstance GetCopy(int quantity = -1) => new IntegerItemInstance(Definition, quantity < 0 ? Quantity : quantity, Value);
        internal override bool StacksWith(ItemInstance other) => base.StacksWith(other) && ((IntegerItemInstance)other).Value == Value;
        public override string ToString() => base.ToString() + $" [{Value}]";
    }

    /// <summary>A slot filter set by the player; passed through only.</summary>
    public class SlotFilter { }

    /// <summary>One slot: an item instance (or none) and its count.</summary>
    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public bool IsLocked { get; private set; }
        public bool IsAddLocked { get; set; }

        /// <summary>Nothing here asks a slot for its owner: the storage window uses the owner it was opened on.</summary>
        public void SetSlotOwner(IItemSlotOwner owner) { }
        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;
        public void ClearStoredInstance(bool _internal = false) => ItemInstance = null;
        public void ChangeQuantity(int change, bool _internal = false) { if (ItemInstance != null) SetQuantity(Quantity + change); }

        /// <summary>Zero or less empties the slot.</summary>
        public void SetQuantity(int quantity, bool _internal = false)
        {
            if (quantity <= 0) ItemInstance = null;
            else if (ItemInstance != null) ItemInstance.Quantity = quantity;
        }

        public void ApplyLock(NetworkObject lockOwner, string lockReason, bool _internal = false) => IsLocked = true;
        public void RemoveLock(bool _internal = false) => IsLocked = false;
        /// <summary>No slot here filters by the player's choice.</summary>
        public void SetPlayerFilter(SlotFilter filter, bool _internal = false) { }

        /// <summary>No slot here has hard filters.</summary>
        public bool DoesItemMatchHardFilters(ItemInstance item) => true;

        /// <summary>How many of item this slot can still take.</summary>
        internal int Room(ItemInstance item) =>
            IsLocked || IsAddLocked ? 0 : ItemInstance == null ? item.Definition.StackLimit
            : ItemInstance.StacksWith(item) ? Math.Max(0, ItemInstance.Definition.StackLimit - Quantity) : 0;

        /// <summary>Puts up to n of item here (a copy when the slot is empty); returns how many went in.</summary>
        internal int Put(ItemInstance item, int n)
        {
            n = Math.Min(n, Room(item));
            if (n <= 0) return 0;
            if (ItemInstance == null) ItemInstance = item.GetCopy(n); else ItemInstance.Quantity += n;
            return n;
        }
    }

    /// <summary>
    /// The native view of a slot owner. The game talks to the object registered behind the pointer;
    /// this wrapper forwards each call to it by name.
    /// </summary>
    public class IItemSlotOwner : Il2CppSystem.Object
    {
        public IItemSlotOwner(IntPtr pointer) : base(pointer) { }

        private object Call(string name, params object[] args)
        {
            var target = StandIn.Bridge.Target(Pointer);
            return target.GetType().GetMethod(name).Invoke(target, args);
        }

        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots =>
            (Il2CppSystem.Collections.Generic.List<ItemSlot>)Call("get_ItemSlots");
        public void SetStoredInstance(NetworkConnection conn, int itemSlotIndex, ItemInstance instance) => Call(nameof(SetStoredInstance), conn, itemSlotIndex, instance);
        public void SetItemSlotQuantity(int itemSlotIndex, int quantity) => Call(nameof(SetItemSlotQuantity), itemSlotIndex, quantity);
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    /// <summary>Slot contents as JSON: one entry (ID, quantity, value) or null per slot.</summary>
    public class ItemSet
    {
        public sealed class Entry
        {
            public string ID { get; set; }
            public int Quantity { get; set; }
            public int? Value { get; set; }
        }

        public List<Entry> Items { get; set; } = new();

        public ItemSet() { }

        public ItemSet(Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
        {
            foreach (var s in slots)
                Items.Add(s?.ItemInstance == null ? null
                    : new Entry { ID = s.ItemInstance.ID, Quantity = s.Quantity, Value = (s.ItemInstance as IntegerItemInstance)?.Value });
        }

        public string GetJSON() => JsonSerializer.Serialize(this);

        public static bool TryDeserialize(string json, out ItemSet itemSet)
        {
            try { itemSet = JsonSerializer.Deserialize<ItemSet>(json); }
            catch (JsonException) { itemSet = null; }
            return itemSet != null;
        }

        /// <summary>Fills the slots in order; items no longer in the registry leave their slot empty.</summary>
        public void LoadTo(Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
        {
            for (var i = 0; i < slots.Count; i++)
            {
                var e = i < Items.Count ? Items[i] : null;
                var inst = e == null ? null : Registry.GetItem<ItemDefinition>(e.ID)?.GetDefaultInstance(e.Quantity);
                if (inst is IntegerItemInstance n && e.Value.HasValue) n.Value = e.Value.Value;
                slots[i].SetStoredItem(inst, true);
            }
        }
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, Shrooms, Heroin }

    public class ProductDefinition : StorableItemDefinition
    {
        public EDrugType DrugType;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity);
    }

    /// <summary>A product; its effects can be applied to an NPC as if they had taken it.</summary>
    public class ProductItemInstance : ItemInstance
    {
        public ProductItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
        public override ItemInstance GetCopy(int quantity = -1) => new ProductItemInstance(Definition, quantity < 0 ? Quantity : quantity);
        public void ApplyEffectsToNPC(NPC npc) => npc.Products.Add(ID);
        public void ClearEffectsFromNPC(NPC npc) => npc.Products.Remove(ID);
    }
}
