// Stand-in for the mod loader and the game's main loop: loads the parts (EldeLio.*.dll) by their MelonInfo,
// runs the frames (game update, mods' OnUpdate, OnLateUpdate, OnGUI) and carries out the typed commands.
// Written from the callers (the parts), not from any loader's source.
namespace StandIn;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

public static class Sim {
    public const float Dt = 1f / 60f;
    private static readonly List<MelonMod> Mods = new();
    public static bool Started { get; private set; }

    /// <summary>Boots the game with the parts found beside this program (EldeLio.*.dll).</summary>
    public static void Start(string userData) {
        var dir = AppContext.BaseDirectory;
        var parts = Directory.GetFiles(dir, "EldeLio.*.dll").OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(f))));
        Start(userData, parts);
    }

    /// <summary>Boots the game, loading the given parts like the mod loader: each part's MelonInfo names its mod class.</summary>
    public static void Start(string userData, IEnumerable<Assembly> parts) {
        if (Started) return;
        Started = true;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(userData);
        MelonEnvironment.UserDataDirectory = userData;
        foreach (var asm in parts) {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) continue;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            // The Harmony instance is only created here; nothing in Start applies the part's
            // patches, whereas MelonLoader applies a mod assembly's HarmonyPatch attributes when
            // it loads the mod, unless the mod opts out.
            mod.HarmonyInstance = new HarmonyLib.Harmony(asm.GetName().Name);
            Log.Write($"Loading {info.Name} v{info.Version} by {info.Author}");
            Mods.Add(mod);
        }
        // Of the MelonMod callbacks, this stub calls only OnInitializeMelon here and OnUpdate,
        // OnLateUpdate and OnGUI in Step; MelonLoader also calls OnLateInitializeMelon,
        // OnFixedUpdate and the scene-loaded callbacks.
        foreach (var mod in Mods) Call(mod, mod.OnInitializeMelon);
        World.Boot();
        Step();
    }

    /// <summary>One frame: the game, then each mod's OnUpdate, OnLateUpdate and OnGUI.</summary>
    public static void Step() {
        // Every frame here begins with the same length, Dt (1/60 s), whereas in a running Unity
        // game the frame time varies with load.
        Frame.Begin(Dt);
        World.Update();
        foreach (var mod in Mods) Call(mod, mod.OnUpdate);
        Frame.AfterUpdate();
        World.LateUpdate();
        foreach (var mod in Mods) Call(mod, mod.OnLateUpdate);
        GuiLog.Begin();
        // Each mod's OnGUI runs once per frame here, unlike Unity, which calls OnGUI at least for
        // the layout and repaint events and again for input events.
        foreach (var mod in Mods) Call(mod, mod.OnGUI);
        World.OnGUI();
        Frame.End();
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Step(); }

    private static void Call(MelonMod mod, Action a) {
        try { a(); }
        catch (Exception e) { Log.Write($"[{mod.Info.Name}] [ERROR] {e}"); }
    }

    /// <summary>Carries out one typed command and returns what it prints (empty for none).</summary>
    public static string Run(string line) {
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith('#')) return "";
        string Arg(int i) => i < w.Length ? w[i] : throw new ArgumentException("usage: " + Usage(w[0]));
        int I(int i) => int.Parse(Arg(i), CultureInfo.InvariantCulture);
        float F(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
        Vector3 V(int i) => new Vector3(F(i), F(i + 1), F(i + 2));
        string Then(int frames, string text = "") { Frames(frames); return text; }
        switch (w[0].ToLowerInvariant()) {
            // The game logs what these did.
            case "load": World.Load(I(1)); return Then(1);
            case "save": World.Save(); return Then(1);
            case "menu": World.Leave(); return Then(1);
            case "frames": return Then(I(1));
            case "wait": return Then(Mathf.CeilToInt(F(1) / Dt));
            case "key": Frame.Tap(Key(Arg(1))); return Then(2);
            case "hold": Frame.Press(Key(Arg(1))); return Then(1);
            case "release": Frame.Release(Key(Arg(1))); return Then(1);
            case "ctrl":
                Frame.Press(KeyCode.LeftControl); Frame.Tap(Key(Arg(1))); Frames(1);
                Frame.Release(KeyCode.LeftControl); return Then(1);
            case "pad": Frame.TapPad(Arg(1)); return Then(2);
            case "mouse": Frame.SetMouseGui(F(1), F(2)); return Then(1);
            case "click": Frame.SetMouseGui(F(1), F(2)); Frame.TapMouse(0); return Then(2);
            case "lmb": Button(0, Arg(1)); return Then(1);
            case "rmb": Button(1, Arg(1)); return Then(1);
            case "scroll": Frame.Scroll(F(1)); return Then(1);
            case "goto": return Then(1, World.Goto(V(1)));
            case "look": return Then(1, World.Look(V(1)));
            case "lookat": return Then(1, World.LookAt(Arg(1)));
            case "cash": return World.Cash(F(1));
            case "give": return World.Give(Arg(1), w.Length > 2 ? I(2) : 1);
            case "equip": return Then(1, World.Equip(I(1)));
            case "inv": return World.Inv();
            case "screen": return GuiLog.Dump();
            case "npcs": return World.Npcs();
            case "storage": return World.Storage();
            case "storage-put": return Then(1, World.StoragePut(I(1), I(2)));
            case "storage-take": return Then(1, World.StorageTake(I(1), I(2)));
            case "pref": Prefs.Set(Arg(1), Arg(2), string.Join(' ', w.Skip(3))); return "Set " + Arg(1) + "." + Arg(2) + ".";
            case "lobby": return World.Lobby(ulong.Parse(Arg(1)), ulong.Parse(Arg(2)));
            case "find": return World.FindObject(Arg(1));
            default: return "Unknown command: " + w[0] + ". Commands: " + string.Join(", ", Commands);
        }
    }

    private static readonly string[] Commands = {
        "load N", "save", "menu", "quit", "frames N", "wait SECONDS", "key K", "hold K", "release K", "ctrl K",
        "pad BUTTON", "mouse X Y", "click X Y", "lmb down|up", "rmb down|up", "scroll D", "goto X Y Z", "look X Y Z",
        "lookat NAME", "cash N", "give ID N", "equip N", "inv", "screen", "npcs", "storage", "storage-put HOTBAR SLOT",
        "storage-take SLOT HOTBAR", "pref CATEGORY ENTRY VALUE", "lobby ID OWNER", "find NAME"
    };

    private static string Usage(string cmd) => Commands.FirstOrDefault(c => c.Split(' ')[0] == cmd) ?? cmd;

    private static void Button(int b, string state) {
        if (state == "down") Frame.PressMouse(b); else Frame.ReleaseMouse(b);
    }

    /// <summary>A key by its KeyCode name in any case; a single digit means the number row.</summary>
    public static KeyCode Key(string name) =>
        name.Length == 1 && char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0') : Enum.Parse<KeyCode>(name, true);
}
