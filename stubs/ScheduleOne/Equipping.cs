// Stand-in for the game's held items (equippables, ranged weapons, the first-person arms) and gunshot noise:
// written from the callers, not the game.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Equipping
{
    /// <summary>A held item's live object, made under the first-person arms when its slot is held.</summary>
    public class Equippable : MonoBehaviour
    {
        internal virtual void Equip(ItemInstance item) { }
        internal virtual void Tick(float dt) { }
    }

    /// <summary>A held item with a third-person twin, loaded on the body by its asset path.</summary>
    public class Equippable_Viewmodel : Equippable
    {
        public AvatarEquippable AvatarEquippable;
    }

    /// <summary>
    /// A gun: the secondary button aims, a primary click queues a shot that fires once the cooldown allows,
    /// R reloads from the Magazine item in the pockets, and each shot makes gunshot noise.
    /// </summary>
    public class Equippable_RangedWeapon : Equippable_Viewmodel
    {
        public enum EReloadType { Magazine, Individual }

        public StorableItemDefinition Magazine;
        public int MagazineSize = 7;
        public float Damage = 40f, FireCooldown = 0.15f, Range = 40f, MinSpread = 1f, MaxSpread = 6f;
        public float MinAimFOVReduction = 8f, MaxAimFOVReduction = 10f, HeadshotMultiplier = 2f, ImpactForce = 30f;
        public float AccuracyDropPerShot = 0.2f, AccuracyChangeDuration = 0.5f, AimDuration = 0.15f;
        public EReloadType ReloadType;
        public float ReloadStartTime = 0.8f, ReloadIndividalTime = 0.5f, ReloadEndTime = 0.3f, CockTime = 0.4f;
        public string ReloadStartAnimTrigger = "Reload", ReloadIndividualAnimTrigger = "LoadRound", ReloadEndAnimTrigger = "ReloadEnd", CockAnimTrigger = "Cock";
        public string[] FireAnimTriggers = { "Fire" };
        public bool MustBeCocked, CockedByDefault = true, AutoCockAfterReload;
        /// <summary>The held item; its Value is the rounds loaded.</summary>
        public IntegerItemInstance weaponItem;
        public bool shotQueued;
        public float timeSincePrimaryClick = 99f;

        public float TimeSinceFire { get; private set; } = 99f;
        public float Aim { get; private set; }
        public float Accuracy { get; private set; } = 1f;
        public bool IsReloading { get; private set; }
        public bool IsCocked { get; private set; }
        public int Ammo => weaponItem?.Value ?? 0;
        public AudioSourceController FireSound => GetComponentInChildren<AudioSourceController>();

        private float _busy;
        private bool _cocking, _ending;

        protected virtual int Pellets => 1;

        internal override void Equip(ItemInstance item)
        {
            weaponItem = item as IntegerItemInstance;
            IsCocked = CockedByDefault;
        }

        public bool CanFire(bool checkAmmo) => !IsReloading && !_cocking && (IsCocked || !MustBeCocked) && (!checkAmmo || Ammo > 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            shotQueued = false;
            TimeSinceFire = 0f;
            if (Ammo > 0) weaponItem.Value--;
            if (MustBeCocked) IsCocked = false;
            var eye = PlayerSingleton<PlayerCamera>.Instance?.Camera?.transform;
            if (eye != null) for (var i = 0; i < Pellets; i++) Shoot(eye, Mathf.Lerp(MaxSpread, MinSpread, Accuracy));
            Accuracy = Mathf.Max(0f, Accuracy - AccuracyDropPerShot);
            NoiseUtility.EmitNoise(transform.position, ENoiseType.Shotfire, 30f);
        }

        /// <summary>Starts a reload when there is room in the gun and ammunition in the pockets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            if (IsReloading || weaponItem == null || Ammo >= MagazineSize || !HasAmmo) return;
            IsReloading = true;
            _ending = false;
            _busy = ReloadStartTime;
        }

        private bool HasAmmo => Magazine != null && PlayerSingleton<PlayerInventory>.Instance?.GetAmountOfItem(Magazine.ID) > 0;

        private void TakeAmmo() => PlayerSingleton<PlayerInventory>.Instance.RemoveAmountOfItem(Magazine.ID, 1);

        /// <summary>One ray inside the spread cone (degrees); the nearest NPC it meets is hurt.</summary>
        private void Shoot(Transform eye, float spread)
        {
            var off = Random.insideUnitCircle * Mathf.Tan(spread * 0.5f * Mathf.Deg2Rad);
            var dir = (eye.forward + eye.right * off.x + eye.up * off.y).normalized;
            RaycastHit best = default;
            var found = false;
            foreach (var h in Physics.RaycastAll(eye.position, dir, Range, ~(1 << 2), QueryTriggerInteraction.Ignore))
                if (h.collider.GetComponentInParent<Player>() == null && (!found || h.distance < best.distance)) { best = h; found = true; }
            var npc = found ? best.collider.GetComponentInParent<NPC>() : null;
            if (npc == null) return;
            var head = best.point.y > npc.transform.position.y + 1.5f * npc.transform.localScale.y;
            npc.Health.TakeDamage(Damage * (head ? HeadshotMultiplier : 1f), true);
            npc.Behaviour.CombatBehaviour.Enable();
        }

        internal override void Tick(float dt)
        {
            TimeSinceFire += dt;
            timeSincePrimaryClick += dt;
            Accuracy = Mathf.MoveTowards(Accuracy, 1f, dt / Mathf.Max(0.01f, AccuracyChangeDuration));
            var aim = GameInput.GetButton(GameInput.ButtonCode.SecondaryClick) && !IsReloading;
            Aim = Mathf.MoveTowards(Aim, aim ? 1f : 0f, dt / Mathf.Max(0.01f, AimDuration));
            if (_busy > 0f && (_busy -= dt) > 0f) return;
            if (_cocking) { _cocking = false; IsCocked = true; }
            if (IsReloading) { StepReload(); return; }
            if (StandIn.World.KeysFree && Input.GetKeyDown(KeyCode.R)) { Reload(); if (IsReloading) return; }
            if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) { shotQueued = true; timeSincePrimaryClick = 0f; }
            if (!shotQueued) return;
            // A click not served within a quarter second lapses; an uncocked gun cocks instead.
            if (timeSincePrimaryClick > 0.25f) shotQueued = false;
            else if (MustBeCocked && !IsCocked) { shotQueued = false; _cocking = true; _busy = CockTime; }
            else if (TimeSinceFire >= FireCooldown && CanFire(true)) Fire();
        }

        /// <summary>After the start time: a whole magazine, or a round every ReloadIndividalTime; then the end time.</summary>
        private void StepReload()
        {
            if (_ending)
            {
                IsReloading = false;
                if (AutoCockAfterReload) IsCocked = true;
                return;
            }
            if (Ammo < MagazineSize && HasAmmo)
            {
                TakeAmmo();
                weaponItem.Value = ReloadType == EReloadType.Magazine ? MagazineSize : Ammo + 1;
                if (ReloadType == EReloadType.Individual) { _busy = ReloadIndividalTime; return; }
            }
            _ending = true;
            _busy = ReloadEndTime;
        }
    }

    public class Equippable_Revolver : Equippable_RangedWeapon { }

    /// <summary>Each shot is PelletCount pellets of Damage each.</summary>
    public class Equippable_PumpShotgun : Equippable_RangedWeapon
    {
        public int PelletCount = 8;
        protected override int Pellets => PelletCount;
    }

    /// <summary>The first-person arms under the player camera; the held item hangs from Hand.</summary>
    public class ViewmodelAvatar : Singleton<ViewmodelAvatar>
    {
        internal Transform Hand;
        private static readonly Vector3 HipHand = new(0.22f, -0.2f, 0.45f), AimHand = new(0f, -0.12f, 0.4f);

        /// <summary>Poses the arms for this frame: the hand rises to the middle as the held gun aims.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBoneTransforms()
        {
            var gun = PlayerSingleton<PlayerInventory>.Instance?.equippable as Equippable_RangedWeapon;
            Hand.localPosition = Vector3.Lerp(HipHand, AimHand, gun != null ? gun.Aim : 0f);
            Hand.localRotation = Quaternion.identity;
        }
    }
}

namespace Il2CppScheduleOne.Noise
{
    public enum ENoiseType { Shotfire }

    public static class NoiseUtility
    {
        /// <summary>Every NPC within range hears it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EmitNoise(Vector3 origin, ENoiseType type, float range)
        {
            foreach (var npc in Object.FindObjectsOfType<NPC>())
                if ((npc.transform.position - origin).sqrMagnitude <= range * range) npc.HearNoise(origin, type);
        }
    }
}

namespace Il2CppScheduleOne.Audio
{
    /// <summary>A sound the object plays, e.g. a gun's shot.</summary>
    public class AudioSourceController : MonoBehaviour
    {
        public float PitchMultiplier = 1f, VolumeMultiplier = 1f;
    }
}
