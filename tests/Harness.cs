// Drives the stand-in game the way a player does: one game per test run, started once (the mod loader
// starts each part once), with typed commands; results are read from the log, the GUI record and the world.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Play
{
    public static readonly string UserData = Path.Combine(Path.GetTempPath(), "bdar-tests-" + Guid.NewGuid().ToString("N"));

    static Play()
    {
        Log.Quiet = true;
        Sim.Start(UserData);
    }

    /// <summary>Runs the commands in order and returns what they printed.</summary>
    public static string Run(params string[] commands) => string.Join("\n", commands.Select(Sim.Run));

    /// <summary>Leaves any game, loads the slot and lets the parts settle.</summary>
    public static void Load(int slot, int frames = 1200)
    {
        Frame.Reset();   // what an earlier test left held is let go
        Run("menu", "load " + slot, "frames " + frames);
    }

    /// <summary>The log lines written since the given count.</summary>
    public static string LogSince(int from) => string.Join("\n", Log.Lines.Skip(from));

    public static string Screen() => Sim.Run("screen");

    /// <summary>Clicks the middle of the nth text on screen that reads exactly `label`.</summary>
    public static void Tap(string label, int nth = 0)
    {
        var all = Regex.Matches(Screen(), @"^\w+ \[(\d+) (\d+) (\d+) (\d+)\] " + Regex.Escape(label) + "$", RegexOptions.Multiline);
        Assert.True(all.Count > nth, "not on screen: " + label);
        int N(int g) => int.Parse(all[nth].Groups[g].Value);
        Run($"click {N(1) + N(3) / 2} {N(2) + N(4) / 2}");
    }

    /// <summary>Clicks the button labelled text, on the row whose label starts with row (any row when null).</summary>
    public static string Click(string row, string text)
    {
        var e = GuiLog.Entries.Where(g => !string.IsNullOrEmpty(g.Text)).ToList();
        float top = row == null ? 0 : e.First(g => g.Text.StartsWith(row)).Rect.y;
        var b = e.First(g => g.Text == text && g.Rect.y >= top && (row == null || g.Rect.y < top + 70)).Rect;
        return Run($"click {b.center.x:0} {b.center.y:0}");
    }

    /// <summary>Walks up to Stan's Arsenal display and opens the shop, on the given tab.</summary>
    public static void Shop(string tab = "Guns")
    {
        Run("goto 1.2 0 2", "lookat ar_StansArsenal", "key E");
        Assert.Contains("] STAN'S ARSENAL", Screen());
        if (tab != "Guns") Tap(tab);
    }

    /// <summary>Puts the gun rack held in the given hotbar slot on the warehouse wall.</summary>
    public static void PlaceRack(int hotbar) => Run($"equip {hotbar}", "goto 0 0 3", "lookat WarehouseWall", "click 960 540", "frames 3", "equip 0");

    /// <summary>Gives one of an item at a time until only `leaveFree` hotbar slots are empty.</summary>
    public static void FillPockets(int leaveFree = 0)
    {
        foreach (var id in new[] { "weed", "meth", "cocaine", "shrooms", "heroin", "grandfatherclock", "m1911mag", "revolvercylinder" })
            if (Run("inv").Split('\n').Count(l => l.EndsWith(": empty")) > leaveFree) Run($"give {id} 1");
    }

    /// <summary>The `npcs` line of the named person.</summary>
    public static string Npc(string name) => Run("npcs").Split('\n').First(l => l.StartsWith(name + " "));

    /// <summary>The first of t and its descendants (depth first) with the given name.</summary>
    public static Transform Find(Transform t, string name) =>
        t.name == name ? t : Enumerable.Range(0, t.childCount).Select(i => Find(t.GetChild(i), name)).FirstOrDefault(f => f != null);

    /// <summary>Arsenal's record in the slot's save folder.</summary>
    public static string SaveData(int slot) => File.ReadAllText(Path.Combine(UserData, "Saves", "SaveGame_" + slot, "Arsenal.json"));

    /// <summary>Starts the stand-in game as its own process, as a player does, with the given user-data
    /// folder (a new one when null), types the commands and returns all it printed.</summary>
    public static string Restart(string userData, params string[] commands) => RestartWithout(null, userData, commands);

    /// <summary>The same, from a copy of the game's folder without the named part's assembly (none when null).</summary>
    public static string RestartWithout(string part, string userData, params string[] commands)
    {
        string dir = AppContext.BaseDirectory;
        if (part != null)
        {
            dir = Path.Combine(Path.GetTempPath(), "bdar-without-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
                if (Path.GetFileName(f) != part + ".dll") File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        }
        var start = new ProcessStartInfo("dotnet", Path.Combine(dir, "Game.dll"))
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.Environment["STANDIN_USERDATA"] = userData ?? Path.Combine(Path.GetTempPath(), "bdar-run-" + Guid.NewGuid().ToString("N"));
        using var game = Process.Start(start);
        var output = game.StandardOutput.ReadToEndAsync();
        foreach (var c in commands) game.StandardInput.WriteLine(c);
        game.StandardInput.Close();
        game.WaitForExit();
        if (part != null) Directory.Delete(dir, true);
        return output.Result;
    }
}
