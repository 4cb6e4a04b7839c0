namespace S2_AR.WoodKit;

using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

/// <summary>Where an item may be put down.</summary>
internal enum PlaceKind { Ground, Wall }

/// <summary>One item of the mod: what the game's registry gets, and how it is built in the world.</summary>
internal sealed class ItemSpec {
    public string Id, Name, Description;
    public PlaceKind Kind;
    public float Price;
    /// <summary>Turn step while placing; every item uses 0: it faces the player, or out of its wall.</summary>
    public float RotateStep;
    public int StackLimit = 1;
    /// <summary>Kept out of the game's own shops: the mod sells it itself.</summary>
    public bool NotSold;
    /// <summary>The flat icon when no model icon can be rendered.</summary>
    public Color IconColor = Color.white;
    /// <summary>The placed model, and the icon's when IconModel is null.</summary>
    public Func<GameObject> BuildModel, IconModel;
}

/// <summary>The mod's hooks into the kit: its logger, item behaviours and the world-interaction switches.</summary>
internal static class Kit {
    /// <summary>Runs every frame the item is held. True: handled, no default placement.</summary>
    public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);
    /// <summary>Runs while a placed object is looked at. False: not handled.</summary>
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    public static MelonLogger.Instance Log;
    /// <summary>True while the mod's windows own the input: no placing, using or picking up.</summary>
    public static Func<bool> Busy;
    /// <summary>Applied to every price at registration.</summary>
    public static Func<float> PriceMultiplier;
    /// <summary>With DevKeys on, this key (without Ctrl) gives one of each catalog item.</summary>
    public static KeyCode DevGiveKey;
    public static readonly Dictionary<string, Placer> CustomPlace = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, UseHandler> Use = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>A placed object was built: placed, or restored on load.</summary>
    public static event Action<Placement.Placed> Created;
    /// <summary>A placed object was picked up.</summary>
    public static event Action<Placement.Placed> Removed;
    /// <summary>False vetoes a pick-up.</summary>
    public static Func<Placement.Placed, bool> CanPickUp { get; set; }

    internal static void Announce(Placement.Placed p, bool created) {
        try { (created ? Created : Removed)?.Invoke(p); }
        catch (Exception e) { Log?.Warning($"{p.Spec.Name}: {e.Message}"); }
    }

    internal static bool IsBusy() { try { return Busy != null && Busy(); } catch { return false; } }

    /// <summary>Gives n of an item; false when it is unknown or does not fit.</summary>
    internal static bool Give(string id, int n) {
        try {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var inst = Registry.GetItem<ItemDefinition>(id)?.GetDefaultInstance(n);
            if (inv == null || inst == null || !inv.CanItemFitInInventory(inst, n)) return false;
            inv.AddItemToInventory(inst);
            return true;
        } catch { return false; }
    }
}

/// <summary>The mod's items, registered with the game once its registry exists.</summary>
internal static class Catalog {
    internal static readonly List<ItemSpec> All = new();

    public static void Add(ItemSpec spec) => All.Add(spec);

    internal static ItemSpec Get(string id) {
        if (id != null) foreach (var s in All) if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }
}

/// <summary>Makes the game's item definitions for the catalog.</summary>
internal static class Registration {
    /// <summary>True once every catalog item is in the game's registry.</summary>
    public static bool Registered { get; private set; }

    /// <summary>Registers the catalog if the registry exists; true when done. Host calls it until then.</summary>
    internal static bool Run() {
        if (!Singleton<Registry>.InstanceExists) return false;
        float mult = 1f;
        try { if (Kit.PriceMultiplier != null) mult = Kit.PriceMultiplier(); } catch { }
        // The equippables live under an inactive holder: they never show, but the copies the game
        // makes when an item is held are active.
        var holder = new GameObject(Host.Prefix + "Equippables");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        foreach (var s in Catalog.All) {
            try {
                var def = ScriptableObject.CreateInstance<StorableItemDefinition>();
                def.name = s.Id;
                def.ID = s.Id;
                def.Name = s.Name;
                def.Description = s.Description;
                def.StackLimit = Math.Max(1, s.StackLimit);
                def.BasePurchasePrice = s.Price * mult;
                def.Icon = Icon(s);
                var eq = new GameObject(s.Id + "_Equippable");
                eq.transform.SetParent(holder.transform, false);
                def.Equippable = eq.AddComponent<Equippable>();
                Registry.Instance.AddToRegistry(def);
            } catch (Exception e) { Kit.Log?.Warning($"{s.Name} couldn't be registered: {e.Message}"); }
        }
        Registered = true;
        return true;
    }

    /// <summary>The model's picture, or a flat square of the item's colour.</summary>
    private static Sprite Icon(ItemSpec s) {
        GameObject m = null;
        try {
            m = (s.IconModel ?? s.BuildModel)?.Invoke();
            if (m != null) {
                // Far below the scene, so the capture shows nothing else.
                m.transform.position = new Vector3(0f, -500f, 0f);
                var sp = S1API.Rendering.IconFactory.GenerateIconSprite(m.transform, 256, false, true, 0.85f);
                if (sp != null) return sp;
            }
        } catch (Exception e) { Kit.Log?.Warning($"{s.Name}: icon ({e.Message})."); }
        finally { if (m != null) UnityEngine.Object.Destroy(m); }
        var px = new Color32[16];
        Color k = s.IconColor;
        var c = new Color32((byte)(Mathf.Clamp01(k.r) * 255f), (byte)(Mathf.Clamp01(k.g) * 255f), (byte)(Mathf.Clamp01(k.b) * 255f), 255);
        for (int i = 0; i < px.Length; i++) px[i] = c;
        var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        tex.SetPixels32(new Il2CppStructArray<Color32>(px));
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
    }
}
