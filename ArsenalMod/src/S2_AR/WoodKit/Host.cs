namespace S2_AR.WoodKit;

using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S2_AR.ElleFen;
using UnityEngine;

/// <summary>
/// The mod's frame driver: registers the catalog, follows saves being loaded and left, and runs
/// the held-item placer, placing, using and picking up.
/// </summary>
internal static class Host {
    /// <summary>Set by the mod once it started; while false the kit does nothing.</summary>
    public static bool Ok { get; set; }
    internal static string Id, Title, Prefix;
    internal static MelonPreferences_Entry<bool> DevKeys;
    internal static bool InGame;
    private static Action _registered, _loaded, _unloaded;
    private static IntPtr _player;
    private static SaveManager _saves;

    public static void Init(MelonMod mod, string id, string title, string prefix, Action registered, Action loaded, Action unloaded) {
        Kit.Log = mod.LoggerInstance;
        Id = id; Title = title; Prefix = prefix;
        _registered = registered; _loaded = loaded; _unloaded = unloaded;
        var cat = MelonPreferences.GetCategory(id) ?? MelonPreferences.CreateCategory(id, title);
        DevKeys = cat.CreateEntry("DevKeys", false, "Developer keys",
            "Turns on the developer keys (Ctrl with a letter) and the developer log lines.");
    }

    /// <summary>Each frame. False while the mod is off or no game is loaded.</summary>
    public static bool Update() {
        if (!Ok) return false;
        try {
            if (!Registration.Registered && Registration.Run()) Call(_registered);
            var sm = Singleton<SaveManager>.Instance;
            if (sm != null && sm != _saves) { _saves = sm; sm.onSaveStart += FortifyApi.OnSave; }

            var lm = Singleton<LoadManager>.Instance;
            var pl = lm != null && lm.IsGameLoaded ? Player.Local : null;
            // A new player object is a new game, even without a menu in between.
            if (InGame && (pl == null || pl.Pointer != _player)) Leave();
            if (!InGame && pl != null) Enter(pl);
        } catch (Exception e) { Kit.Log?.Warning($"{Title}: {e.Message}"); }
        if (!InGame) return false;
        Placement.Update();
        DevGive();
        return true;
    }

    /// <summary>The kit's hint for this frame, if any.</summary>
    public static void DrawHint() {
        if (Placement.Hint != null) FortifyApi.Hint(Placement.Hint);
    }

    private static void Enter(Player pl) {
        InGame = true;
        _player = pl.Pointer;
        FortifyApi.ReadData();
        Placement.Restore();
        Call(_loaded);
    }

    private static void Leave() {
        InGame = false;
        _player = IntPtr.Zero;
        Call(_unloaded);
        Placement.Clear();
        FortifyApi.Clear();
    }

    private static void Call(Action a) {
        try { a?.Invoke(); } catch (Exception e) { Kit.Log?.Warning($"{Title}: {e.Message}"); }
    }

    // Ctrl is left to the mod's own dev keys, so a mod's Ctrl+key never also gives everything.
    private static void DevGive() {
        if (!FortifyApi.DevKeys || Kit.DevGiveKey == KeyCode.None || !InputUtil.RawDown(Kit.DevGiveKey)) return;
        if (InputUtil.RawHeld(KeyCode.LeftControl) || InputUtil.RawHeld(KeyCode.RightControl)) return;
        int n = 0;
        foreach (var s in Catalog.All) if (Kit.Give(s.Id, 1)) n++;
        Kit.Log?.Msg($"Dev: {n} of {Catalog.All.Count} {Title} items given.");
    }
}
