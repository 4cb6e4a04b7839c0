// Stand-in for the game's local player (body, camera, pockets, movement): written from the callers, not the game.
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        private static Player _local;
        public static Player Local { get => _local == null ? null : _local; internal set => _local = value; }

        /// <summary>The third-person body, hidden from its own first-person view.</summary>
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar { get; internal set; }

        public void SetThirdPersonMeshesVisibility(bool visible) => Avatar.ShowMeshes(visible);
    }

    /// <summary>The first-person camera: FOV overrides blend in over the given time.</summary>
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        internal const float HipFOV = 70f;
        public Camera Camera { get; internal set; }
        public Camera OverlayCamera { get; internal set; }
        /// <summary>False: the game does not turn the view.</summary>
        public bool canLook = true;
        public bool fovOverriden { get; private set; }
        private float _fov = HipFOV, _target = HipFOV, _rate;

        public void OverrideFOV(float fov, float time) { fovOverriden = true; Blend(fov, time); }
        public void StopFOVOverride(float time) { fovOverriden = false; Blend(HipFOV, time); }

        private void Blend(float to, float time)
        {
            _target = to;
            _rate = time > 0f ? Mathf.Abs(to - _fov) / time : 0f;
            if (time <= 0f) _fov = to;
        }

        /// <summary>Once a frame: toward the target FOV, less the held weapon's aim zoom.</summary>
        internal void UpdateFOV(float zoom)
        {
            _fov = Mathf.MoveTowards(_fov, _target, _rate * Time.deltaTime);
            Camera.fieldOfView = _fov - zoom;
        }

        /// <summary>Turns the body to the direction's heading and the camera to its pitch.</summary>
        internal void LookAlong(Vector3 dir)
        {
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 1e-8f) Player.Local.transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
            transform.localRotation = Quaternion.Euler(-Mathf.Atan2(dir.y, flat.magnitude) * Mathf.Rad2Deg, 0f, 0f);
        }
    }

    /// <summary>The pockets: eight hotbar slots, one of them possibly held.</summary>
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly Il2CppSystem.Collections.Generic.List<ItemSlot> hotbarSlots = new();
        /// <summary>The hotbar slot being held, null when none.</summary>
        public ItemSlot equippedSlot { get; private set; }
        /// <summary>The live equippable made for the held item, null when none.</summary>
        public Equippable equippable { get; private set; }
        private ItemInstance _held;

        public PlayerInventory() { for (var i = 0; i < 8; i++) hotbarSlots.Add(new ItemSlot()); }

        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllInventorySlots() => new(hotbarSlots);

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            var room = 0;
            foreach (var s in hotbarSlots) room += s.Room(item);
            return room >= quantity;
        }

        /// <summary>Stacks onto matching slots first, then fills empty ones; what doesn't fit is lost.</summary>
        public void AddItemToInventory(ItemInstance item)
        {
            var n = item.Quantity;
            foreach (var s in hotbarSlots) if (s.ItemInstance != null) n -= s.Put(item, n);
            foreach (var s in hotbarSlots) if (s.ItemInstance == null) n -= s.Put(item, n);
        }

        public uint GetAmountOfItem(string id)
        {
            uint n = 0;
            foreach (var s in hotbarSlots) if (Is(s, id)) n += (uint)s.Quantity;
            return n;
        }

        public void RemoveAmountOfItem(string id, int amount = 1)
        {
            foreach (var s in hotbarSlots)
                if (amount > 0 && Is(s, id)) { var t = Math.Min(amount, s.Quantity); s.ChangeQuantity(-t); amount -= t; }
        }

        private static bool Is(ItemSlot s, string id) => s.ItemInstance != null && string.Equals(s.ItemInstance.ID, id, StringComparison.OrdinalIgnoreCase);

        /// <summary>Holds hotbar slot hotbarIndex (0-based); -1, or the held index again, puts it away.</summary>
        public void Equip(int hotbarIndex)
        {
            var same = equippedSlot != null && hotbarSlots.IndexOf(equippedSlot) == hotbarIndex;
            Drop();
            equippedSlot = null;
            if (same || hotbarIndex < 0 || hotbarIndex >= hotbarSlots.Count) return;
            equippedSlot = hotbarSlots[hotbarIndex];
            Hold();
        }

        /// <summary>Each frame: the hand follows the held slot's contents.</summary>
        internal void Refresh()
        {
            if (equippedSlot != null && equippedSlot.ItemInstance != _held) { Drop(); Hold(); }
        }

        private void Hold()
        {
            _held = equippedSlot.ItemInstance;
            var prefab = _held?.Definition.Equippable;
            var hand = Singleton<ViewmodelAvatar>.Instance?.Hand;
            if (prefab == null || hand == null) return;
            equippable = Instantiate(prefab.gameObject, hand, false).GetComponent<Equippable>();
            equippable.Equip(_held);
            if (equippable is Equippable_Viewmodel v && v.AvatarEquippable != null)
                Player.Local?.Avatar.SetEquippable(v.AvatarEquippable.AssetPath);
        }

        private void Drop()
        {
            if (equippable != null)
            {
                Destroy(equippable.gameObject);
                Player.Local?.Avatar.SetEquippable("");
            }
            equippable = null;
            _held = null;
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool canMove = true;

        /// <summary>Puts the player's feet at position, facing along rotation.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool flag)
        {
            Player.Local.transform.position = position;
            PlayerSingleton<PlayerCamera>.Instance.LookAlong(rotation * Vector3.forward);
        }
    }
}
