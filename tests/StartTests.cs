/*
 * Loads slot 1 and checks each mod's start-up line in the log, that no line at all is a warning or
 * an error, and that each mod's object is active in the world.
 */
using System.Linq;
using StandIn;
using Xunit;

public class StartTests
{
    private static string StartLog()
    {
        Play.Load(1, 600);
        // Joins every log line written so far into one string for substring checks.
        return string.Join("\n", Log.Lines);
    }

    [Fact]
    public void BlowDartStartsAndSeesArsenal()
    {
        string log = StartLog();
        Assert.Contains("[Blow Dart] Blow Dart loaded (works with: Arsenal, weed", log);
        Assert.DoesNotContain(Log.Lines, l => l.Contains("[ERROR]") || l.Contains("[WARNING]"));
        Assert.Contains("active True", Play.Run("find bd_StansCrate"));
    }

    [Fact]
    public void ArsenalStartsAndMakesItsGuns()
    {
        string log = StartLog();
        Assert.Contains("[Arsenal] Arsenal loaded. Stan's display is next to him", log);
        Assert.Contains("Arsenal: 16 of 16 guns made.", log);
        Assert.Contains("active True", Play.Run("find ar_StansArsenal"));
    }
}
