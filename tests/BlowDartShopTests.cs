// The Blow Dart's crate at Stan's, the shop, the attachments page, preferences, dev keys, the
// optional packs and leaving the game, each typed into the stand-in game as a player does. Slots 10-19.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;
using Xunit;
using static Play;

public class BlowDartShopTests
{
    /// <summary>
    /// The reach prompt for the crate; tests look for it on screen to show that the shop is closed
    /// and the crate can be used again.
    /// </summary>
    const string Hint = "[E] Buy a blow dart and darts from Stan (cash only)";

    /// <summary>
    /// Reads the position from what "find" prints: three signed decimals in parentheses followed by
    /// "active True", parsed as x, y and z, so an inactive or missing object fails the assertion
    /// instead of returning a position.
    /// </summary>
    static float[] Pos(string name)
    {
        var m = Regex.Match(Play.Run("find " + name), @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\), active True");
        Assert.True(m.Success, name + " is not in the world");
        return new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value)).ToArray();
    }

    /// <summary>
    /// Distance on the ground plane, ignoring height (index 1); for example (0, 0, 1.8) to (0, 5,
    /// 5) gives sqrt(0 + 3.2²) = 3.2.
    /// </summary>
    static float Flat(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[2] - b[2]) * (a[2] - b[2]));

    /// <summary>
    /// Moves to the customer's spot, faces the crate and presses E; E only works on the crate when
    /// it is looked at from within reach, as the first test shows.
    /// </summary>
    static void OpenShop() => Play.Run("goto 0 0 1.8", "lookat bd_StansCrate", "key E");

    /// <summary>
    /// Presses R, aims at the named character and clicks the left button down and up; callers wait
    /// afterwards before checking what the dart did.
    /// </summary>
    static void Shoot(string who) => Play.Run("key R", "lookat " + who, "lmb down", "lmb up");

    [Fact]
    public void CrateStandsBesideStanAndOpensTheShop()
    {
        Play.Load(10);
        // Stan is taken to stand at (0, 0, 5); the crate must sit on the floor (y 0) and be 1 to 5
        // units from him across the ground.
        float[] crate = Pos("bd_StansCrate"), stan = { 0, 0, 5 };
        Assert.Equal(0f, crate[1]);
        Assert.InRange(Flat(crate, stan), 1f, 5f);
        Assert.True(Flat(crate, Pos("ar_StansArsenal")) > 1.5f, "the crate stands in Arsenal's display");
        // From far off it offers nothing, and E does nothing.
        Play.Run("goto 8 0 -6", "lookat bd_StansCrate", "key E");
        Assert.DoesNotContain("Buy a blow dart", Play.Screen());
        // From the customer's spot in front of Stan it is in reach.
        Play.Run("goto 0 0 1.8", "lookat bd_StansCrate");
        Assert.Contains(Hint, Play.Screen());
        Play.Run("key E");
        Assert.Contains("STAN'S BLOW DARTS", Play.Screen());
        Play.Run("key Escape", "frames 4");
    }

    [Fact]
    public void ShopSellsAtTheRegisteredPricesAndHandsTheCursorBack()
    {
        Play.Load(11);
        OpenShop();
        string s = Play.Screen();
        Assert.Contains("STAN'S BLOW DARTS", s);
        // The slot starts with $1,000; every row is matched with "] " before it and a newline
        // after it, so "Darts   $8" cannot also match a longer price such as "$80".
        Assert.Contains("Cash: $1,000", s);
        foreach (var row in new[] { "Blow Dart   $450", "Darts   $8", "Ketamine Vial   $60", "DXM Syrup   $35", "Salvia Extract   $45", "Carfentanil Vial   $90" })
            Assert.Contains("] " + row + "\n", s);
        // Worked numbers: 1000 - 450 for the blow dart - 5 × 60 for the vials leaves the $250
        // checked below.
        Click("Blow Dart", "Buy");
        Click("Ketamine Vial", "Buy 5");
        s = Play.Screen();
        Assert.Contains("Bought 5 x Ketamine Vial for $300.", s);
        Assert.Contains("Blow Dart   $450   (have 1)", s);
        Assert.Contains("Cash: $250", s);
        string inv = Play.Run("inv");
        Assert.Contains("Blow Dart (bd_blowgun) x1", inv);
        Assert.Contains("Ketamine Vial (bd_ketamine) x5", inv);
        Assert.Contains("Cash $250", inv);
        // While the shop is open, turning to look at someone is refused.
        Assert.Contains("The view is held by a menu.", Play.Run("lookat Anna"));
        // Close closes it and the hint (cursor locked) is back.
        Click(null, "Close");
        Play.Run("frames 2");
        s = Play.Screen();
        Assert.DoesNotContain("STAN'S BLOW DARTS", s);
        Assert.Contains(Hint, s);
    }

    [Fact]
    public void ShopBuysWhatTheCashAllowsAndRefusesWhatItCannot()
    {
        Play.Load(12);
        // Escape in the first two frames after opening is ignored; later it closes.
        Play.Run("goto 0 0 1.8", "lookat bd_StansCrate", "hold E", "key Escape", "release E", "frames 5");
        Assert.Contains("STAN'S BLOW DARTS", Play.Screen());
        // With $20 and darts at $8, asking for 30 buys only what the cash covers: 20 / 8 rounds
        // down to 2, costing $16.
        Play.Run("cash 20");
        Click("Darts", "Buy 30");
        Assert.Contains("Bought 2 x Darts for $16.", Play.Screen());
        // With no cash the purchase is refused with the unit price in the message.
        Play.Run("cash 0");
        Click("Darts", "Buy 10");
        Assert.Contains("Not enough cash. Stan wants $8 each, cash only.", Play.Screen());
        Play.Run("cash 1000");
        // With the pockets full the sale is refused as a whole: cash stays at $1000 and no blow
        // dart is added.
        FillPockets();
        Click("Blow Dart", "Buy");
        Assert.Contains("No room in your pockets.", Play.Screen());
        Assert.Contains("Cash $1000", Play.Run("inv"));
        Assert.DoesNotContain("bd_blowgun", Play.Run("inv"));
        Play.Run("key Escape", "frames 4");
        Assert.Contains(Hint, Play.Screen());
    }

    [Fact]
    public void AttachmentsFitShowAndComeBackAfterLoading()
    {
        Play.Load(13, 60);
        // Equips the blow dart in slot 1 and opens the attachments page with G; only two of the
        // six parts listed are in the pockets.
        Play.Run("give bd_blowgun 1", "give ar_reddot 1", "give ar_scope 1", "equip 1", "key G", "frames 3");
        string s = Play.Screen();
        Assert.Contains("BLOW DART ATTACHMENTS", s);
        foreach (var part in new[] { "Red Dot Sight", "Long Scope", "Suppressor", "Laser Sight", "Foregrip", "Extended Mag Kit" })
            Assert.Contains("] " + part + "\n", s);
        // The number in the button is how many of that part are held; attaching takes the part out
        // of the pockets and shows the Att_RedDot model.
        Click("Red Dot Sight", "Attach (1)");
        Assert.Contains("Put the Red Dot Sight on the blow dart.", Play.Screen());
        Assert.Contains("active True", Play.Run("find Att_RedDot"));
        Assert.DoesNotContain("ar_reddot", Play.Run("inv"));
        // A second optic swaps with the first.
        Click("Long Scope", "Attach (1)");
        Assert.Contains("Swapped the Red Dot Sight for the Long Scope.", Play.Screen());
        Assert.Contains("No active object", Play.Run("find Att_RedDot"));
        Assert.Contains("active True", Play.Run("find Att_Scope"));
        // The swapped-out red dot goes back to the pockets, and the scope leaves them.
        Assert.Contains("Red Dot Sight (ar_reddot) x1", Play.Run("inv"));
        Assert.DoesNotContain("ar_scope", Play.Run("inv"));
        Play.Run("key G", "frames 4");
        Assert.DoesNotContain("BLOW DART ATTACHMENTS", Play.Screen());
        // The fitted scope is kept with the save.
        Play.Run("save", "menu", "load 13", "frames 30", "equip 1");
        Assert.Contains("active True", Play.Run("find Att_Scope"));
        Play.Run("key G", "frames 3");
        Assert.Contains("Long Scope  (attached)", Play.Screen());
        // Taking a part off returns it to the pockets and hides its model.
        Click("Long Scope", "Take off");
        Assert.Contains("Took the Long Scope off.", Play.Screen());
        Assert.Contains("Long Scope (ar_scope) x1", Play.Run("inv"));
        Assert.Contains("No active object", Play.Run("find Att_Scope"));
        Play.Run("key Escape", "frames 4");
        Assert.DoesNotContain("BLOW DART ATTACHMENTS", Play.Screen());
    }

    [Fact]
    public void AttachmentsStayOnWhenThePocketsAreFull()
    {
        Play.Load(14, 60);
        // Two scopes are given so that attaching one still leaves a scope in its slot.
        Play.Run("give bd_blowgun 1", "give ar_reddot 1", "give ar_scope 2", "equip 1", "key G", "frames 3");
        Click("Red Dot Sight", "Attach (1)");
        FillPockets();
        // Fitting the scope frees no slot (two of them), so the red dot cannot come back.
        Click("Long Scope", "Attach (2)");
        Assert.Contains("No room to take off the Red Dot Sight first.", Play.Screen());
        // The refused attach changes nothing: both scopes are still held and the red dot stays on.
        Assert.Contains("Long Scope (ar_scope) x2", Play.Run("inv"));
        // Taking off with full pockets is refused too, and the part stays fitted and visible.
        Click("Red Dot Sight", "Take off");
        string s = Play.Screen();
        Assert.Contains("No room in your pockets for the Red Dot Sight.", s);
        Assert.Contains("Red Dot Sight  (attached)", s);
        Assert.Contains("active True", Play.Run("find Att_RedDot"));
        Play.Run("key Escape", "frames 4");
    }

    [Fact]
    public void PricesAndKeysFromThePreferencesApplyAfterARestart()
    {
        // A fresh temporary folder holds only this preferences file, so one run's settings are not
        // read by another.
        string ud = Path.Combine(Path.GetTempPath(), "bd-prefs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ud);
        // A negative price multiplier, the old attachments key T and a lower-case dose key "f".
        File.WriteAllText(Path.Combine(ud, "MelonPreferences.cfg"), "[BlowDart]\nPriceMultiplier = -0.5\nAttachmentsKey = \"T\"\nSwitchDoseKey = \"f\"\n");
        // Each "find @X" names no object, so its "No active object named @" message marks a cut:
        // o[0] is the shop screen, o[1] the screen after T, o[2] after G and o[3] after F. The
        // last command sets the attachments key back to T for the second start.
        var o = Play.Restart(ud, "load 1", "wait 20", "goto 0 0 1.8", "lookat bd_StansCrate", "key E", "screen", "key Escape", "frames 5",
            "give bd_blowgun 1", "give weed 1", "equip 1", "find @T", "key T", "frames 3", "screen",
            "find @G", "key G", "frames 3", "screen", "key Escape", "frames 5", "find @F", "key F", "screen",
            "pref BlowDart AttachmentsKey T").Split("No active object named @");
        Assert.Equal(4, o.Length);
        // A negative multiplier prices everything at $0, not below zero.
        foreach (var row in new[] { "Blow Dart   $0", "Darts   $0", "Ketamine Vial   $0", "DXM Syrup   $0", "Salvia Extract   $0", "Carfentanil Vial   $0" })
            Assert.Contains(row + "\n", o[0]);
        // The old T moved to G once; the dose key is read by name.
        Assert.DoesNotContain("BLOW DART ATTACHMENTS", o[1]);
        Assert.Contains("[G] or [Esc] to close", o[2]);
        Assert.Contains("Loaded: Weed", o[3]);
        // A T set later stays T.
        var again = Play.Restart(ud, "load 1", "frames 5", "give bd_blowgun 1", "equip 1", "key T", "frames 3", "screen");
        Assert.Contains("[T] or [Esc] to close", again);
        Directory.Delete(ud, true);
    }

    [Fact]
    public void PadButtonForTheAttachmentsFollowsThePreferences()
    {
        Play.Load(15, 120);
        // The finally puts the pad button back to D-pad up even when an assertion fails, so the
        // preference is not left changed.
        try
        {
            // The controller: D-pad up opens the page, until another button is chosen.
            Play.Run("give bd_blowgun 1", "equip 1", "pad dpad/up", "frames 3");
            Assert.Contains("BLOW DART ATTACHMENTS", Play.Screen());
            // Once buttonNorth is chosen, D-pad up no longer opens the page.
            Play.Run("key Escape", "frames 5", "pref BlowDart AttachmentsButton buttonNorth", "pad dpad/up", "frames 3");
            Assert.DoesNotContain("BLOW DART ATTACHMENTS", Play.Screen());
            Play.Run("pad buttonNorth", "frames 3");
            Assert.Contains("BLOW DART ATTACHMENTS", Play.Screen());
            Play.Run("key Escape", "frames 5");
        }
        finally { Play.Run("pref BlowDart AttachmentsButton dpad/up"); }
    }

    [Fact]
    public void DevKeysGiveADartKitAndTakeYouToTheCrate()
    {
        Play.Load(16);
        // With dev keys off, Ctrl+9 gives nothing.
        Play.Run("ctrl 9");
        Assert.DoesNotContain("bd_", Play.Run("inv"));
        try
        {
            // With dev keys on, Ctrl+9 gives one blow dart and 30 darts.
            Play.Run("pref BlowDart DevKeys true", "ctrl 9");
            string inv = Play.Run("inv");
            Assert.Contains("Blow Dart (bd_blowgun) x1", inv);
            Assert.Contains("Darts (bd_darts) x30", inv);
            // From a spot far away, Ctrl+0 puts the player 1.6 to 2 units from the crate across
            // the ground.
            Play.Run("goto 8 0 -6", "ctrl 0");
            float[] crate = Pos("bd_StansCrate"), at = Pos("Player");
            Assert.InRange(Flat(crate, at), 1.6f, 2f);
            // Facing it: walking forward goes towards it.
            Play.Run("hold W", "frames 15", "release W");
            Assert.True(Flat(crate, Pos("Player")) < 1.2f);
        }
        finally { Play.Run("pref BlowDart DevKeys False"); }
    }

    [Fact]
    public void OptionalPacksAreFoundByTheirAssembly()
    {
        Play.Load(17);
        OpenShop();
        string s = Play.Screen();
        // With Arsenal present, the shop names Arsenal parts and does not name the two labs.
        Assert.Contains("weed and shrooms from your pockets work too. Arsenal parts fit.", s);
        Assert.DoesNotContain("LSD Lab", s);
        Assert.DoesNotContain("Poppy Lab", s);
        Play.Run("key Escape", "frames 4");

        // The same game without Arsenal's assembly beside it.
        string o = Play.RestartWithout("EldeLio.Arsenal", null, "load 1", "wait 20", "find bd_StansCrate", "goto 0 0 1.8",
            "lookat bd_StansCrate", "key E", "screen", "key Escape", "frames 5", "give bd_blowgun 1", "give ar_scope 1",
            "equip 1", "key G", "frames 3", "screen");
        Assert.DoesNotContain("Loading Arsenal", o);
        Assert.Contains("bd_StansCrate at", o);
        Assert.Contains("STAN'S BLOW DARTS", o);
        Assert.DoesNotContain("Arsenal parts fit.", o);
        Assert.Contains("Install the Arsenal mod to put scopes, lasers, grips and more on your blow dart.", o);
        // Only text after the attachments heading is searched, so the page lists no Arsenal parts
        // even though a scope was given.
        Assert.DoesNotContain("Long Scope", o.Substring(o.IndexOf("BLOW DART ATTACHMENTS")));
    }

    [Fact]
    public void LeavingTheGameClosesEverythingAndLoadStartsClean()
    {
        Play.Load(18);
        Play.Run("give bd_blowgun 1", "give bd_darts 5", "give weed 3", "equip 1", "goto -7 0 -2");
        // The dart leaves its effect on Anna after a short wait.
        Shoot("Anna");
        Play.Run("wait 3");
        Assert.Contains("bd_trip", Npc("Anna"));
        // A dart in flight and the page open when the player leaves.
        Play.Run("lookat Ben", "lmb down", "lmb up", "key G", "frames 3");
        Assert.Contains("BLOW DART ATTACHMENTS", Play.Screen());
        // Marks where the log stands, so only lines from leaving and loading again are checked.
        int from = Log.Lines.Count;
        Play.Run("menu");
        Assert.Contains("No active object", Play.Run("find bd_StansCrate"));
        Play.Run("load 18", "wait 20");
        string log = Play.LogSince(from);
        Assert.DoesNotContain("[WARNING]", log);
        Assert.DoesNotContain("[ERROR]", log);
        // The dart fired at Ben before leaving never lands afterwards.
        Assert.DoesNotContain("darted", log);
        Assert.DoesNotContain("BLOW DART ATTACHMENTS", Play.Screen());
        // The new game keeps no dart effect on Anna and no Blow Dart items.
        Assert.DoesNotContain("bd_trip", Npc("Anna"));
        Assert.DoesNotContain("bd_", Play.Run("inv"));
        // The dose loaded before is forgotten: the first in dose order is up.
        Play.Run("give bd_blowgun 1", "give weed 1", "give heroin 1", "equip 1", "frames 30");
        Assert.Contains("OPIOID  Heroin x1", Play.Screen());
        Play.Run("equip 0");
        // The shop too: it closes, and the new game's cursor is locked again.
        OpenShop();
        Play.Run("menu", "load 18", "wait 20");
        Assert.DoesNotContain("STAN'S BLOW DARTS", Play.Screen());
        Play.Run("goto 0 0 1.8", "lookat bd_StansCrate");
        Assert.Contains(Hint, Play.Screen());
    }
}
