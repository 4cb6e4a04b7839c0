// Drives the stand-in game the way a player does: one game per test run, started once (the mod loader
// starts each part once), with typed commands; results are read from the log, the GUI record and the world.
using System;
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
    public static void Load(int slot, int frames = 1200) => Run("menu", "load " + slot, "frames " + frames);

    /// <summary>The log lines written since the given count.</summary>
    public static string LogSince(int from) => string.Join("\n", Log.Lines.Skip(from));

    public static string Screen() => Sim.Run("screen");
}
