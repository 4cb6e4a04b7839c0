// Drives the stand-in game the way a player does: one game per test run, started once (the mod loader
// starts each part once), with typed commands; results are read from the log, the GUI record and the world.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandIn;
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
