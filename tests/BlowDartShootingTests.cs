// Issue 6: the Blow Dart held, loaded, aimed and shot, its darts in flight and the trips they start, each
// typed into the stand-in game as a player does. Slots 20-29.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class BlowDartShootingTests
{
    static string Npc(string name) => Play.Run("npcs").Split('\n').First(l => l.StartsWith(name + " "));

    static NPC Person(string name) => Object.FindObjectsOfType<NPC>().First(n => n.name == name);

    static float Fov => PlayerSingleton<PlayerCamera>.Instance.Camera.fieldOfView;

    static string Darts() => Regex.Match(Play.Run("inv"), @"Darts \(bd_darts\) x(\d+)").Groups[1].Value;

    /// <summary>Darts loose in the world (the crate's dressing is a child of the crate).</summary>
    static List<Transform> Loose() => Object.FindObjectsOfType<Transform>().Where(t => t.name == "bd_Dart" && t.parent == null).ToList();

    /// <summary>A blow dart in slot 1, darts in slot 2, the given doses after; holding the blow dart.</summary>
    static void Armed(params string[] doses) => Armed(30, doses);

    static void Armed(int darts, params string[] doses)
    {
        Play.Run("give bd_blowgun 1", "give bd_darts " + darts);
        foreach (var d in doses) Play.Run("give " + d);
        Play.Run("equip 1", "frames 20");
    }

    /// <summary>Fits the Arsenal parts through the blow dart's attachments page (G).</summary>
    static void Fit(params string[] parts)
    {
        Play.Run("key G", "frames 2");
        foreach (var p in parts)
        {
            Play.Run("give " + p + " 1", "frames 1");
            var e = GuiLog.Entries.Where(g => !string.IsNullOrEmpty(g.Text)).ToList();
            var row = e.First(g => g.Text.StartsWith(Row[p])).Rect.y;
            var b = e.First(g => g.Text == "Attach (1)" && g.Rect.y >= row && g.Rect.y < row + 70).Rect;
            Play.Run($"click {b.center.x:0} {b.center.y:0}");
        }
        Play.Run("key G", "frames 4");
    }

    static readonly Dictionary<string, string> Row = new()
    {
        ["ar_reddot"] = "Red Dot Sight", ["ar_scope"] = "Long Scope", ["ar_suppressor"] = "Suppressor",
        ["ar_laser"] = "Laser Sight", ["ar_grip"] = "Foregrip", ["ar_extmag"] = "Extended Mag Kit",
    };

    static string Shoot(string who) => Play.Run("lookat " + who, "click 960 540");

    [Fact]
    public void HoldingShowsTheModelWithItsPartsAndTheHud()
    {
        Play.Load(20);
        Armed();
        var held = GameObject.Find("BD_Held");
        Assert.NotNull(held);
        Assert.Same(PlayerSingleton<PlayerCamera>.Instance.Camera.transform, held.transform.parent);
        Assert.False(held.transform.Find("Att_Laser").gameObject.activeSelf);
        var screen = Play.Screen();
        Assert.Contains("NO DOSE LOADED", screen);
        Assert.Contains("Darts: 30", screen);
        foreach (var k in new[] { "[Left Click]", "[Right Click]", "[R]", "[G]", "Attachments" }) Assert.Contains(k, screen);
        Fit("ar_laser");
        Assert.True(GameObject.Find("BD_Held").transform.Find("Att_Laser").gameObject.activeSelf);
        Play.Run("give weed 5", "frames 30");
        Assert.Contains("WEED  Weed x5", Play.Screen());
        // The darts and a vial show their own hints instead, and the model goes.
        Play.Run("equip 2", "frames 5");
        Assert.Contains("Darts: equip the Blow Dart to shoot them.", Play.Screen());
        Assert.Null(GameObject.Find("BD_Held"));
        Play.Run("give bd_ketamine 1", "equip 5", "frames 3");
        Assert.Contains("Ketamine Vial: a dart dose. Equip the Blow Dart and press [R] to load it.", Play.Screen());
        Assert.DoesNotContain("Darts: 30", Play.Screen());
    }

    [Fact]
    public void SwitchKeyCyclesTheDosesInDoseOrder()
    {
        Play.Load(21);
        Armed();
        Play.Run("key R");
        Assert.Contains("Nothing to load. Carry LSD", Play.Screen());
        Play.Run("give bd_ketamine 2", "give shrooms 1", "give weed 3", "give heroin 1", "frames 30");
        Assert.Contains("OPIOID  Heroin x1", Play.Screen());
        foreach (var (toast, panel) in new[] { ("Weed (Weed)", "WEED  Weed x3"), ("Shrooms (Shrooms)", "SHROOMS  Shrooms x1"),
                     ("Ketamine (Ketamine Vial)", "KETAMINE  Ketamine Vial x2"), ("Opioid (Heroin)", "OPIOID  Heroin x1") })
        {
            Play.Run("key R");
            var screen = Play.Screen();
            Assert.Contains("Loaded: " + toast, screen);
            Assert.Contains(panel, screen);
        }
    }

    [Fact]
    public void AimingZoomsByTheOpticAndTheLaserMarksTheSpot()
    {
        Play.Load(22);
        Armed();
        float Zoomed(float z) => 2f * Mathf.Atan(Mathf.Tan(35f * Mathf.Deg2Rad) / z) * Mathf.Rad2Deg;
        Assert.Equal(70f, Fov, 1);
        Play.Run("rmb down", "frames 30");
        Assert.Equal(Zoomed(1.25f), Fov, 1);
        Play.Run("rmb up", "frames 30");
        Assert.Equal(70f, Fov, 1);
        Fit("ar_reddot", "ar_laser");
        Play.Run("rmb down", "frames 30");
        Assert.Equal(Zoomed(1.6f), Fov, 1);
        // Put away while aiming: the view is let go.
        Play.Run("equip 0", "frames 30");
        Assert.Equal(70f, Fov, 1);
        Play.Run("rmb up", "equip 1", "look 3 1.6 6", "frames 5");
        var laser = GameObject.Find("BD_Laser").GetComponent<LineRenderer>();
        Assert.Equal(6f, laser.GetPosition(1).z, 1);
        Assert.Equal(3f, laser.GetPosition(1).x, 1);
        Assert.Equal(laser.GetPosition(1), laser.transform.GetChild(0).position);
        Fit("ar_scope");
        Play.Run("rmb down", "frames 30");
        Assert.Equal(Zoomed(4f), Fov, 1);
        Assert.Contains("DrawTexture [420 0 1080 1080] 256x256", Play.Screen());
        Assert.Null(GameObject.Find("BD_Held"));
        Assert.Null(GameObject.Find("BD_Laser"));
        Play.Run("rmb up", "frames 30");
        Assert.Equal(70f, Fov, 1);
        Assert.NotNull(GameObject.Find("BD_Held"));
        Assert.DoesNotContain("256x256", Play.Screen());
    }

    [Fact]
    public void AShotSpendsADartAndADoseAndTheDartFliesAndSticks()
    {
        Play.Load(23);
        Armed("weed 2");
        Play.Run("goto 5 0 -30", "look 5 1.6 6", "lmb down");
        Play.Run("lmb up");
        Assert.Equal("29", Darts());
        Assert.Contains("Weed (weed) x1", Play.Run("inv"));
        // In flight: 44 m/s, falling at 2.6 m/s².
        var dart = Assert.Single(Loose());
        var p = new List<Vector3>();
        for (int i = 0; i < 3; i++) { p.Add(dart.position); Play.Run("frames 6"); }
        const float dt = 0.1f;
        Assert.Equal(44f, (p[1] - p[0]).magnitude / dt, 0);
        Assert.Equal(-2.6f, (p[2].y - 2 * p[1].y + p[0].y) / (dt * dt), 1);
        // It sticks in the wall and goes 14 s later.
        Play.Run("wait 1");
        Assert.Equal(5.97f, dart.position.z, 1);
        var stuck = dart.position;
        Play.Run("wait 12");
        Assert.Equal(stuck, dart.position);
        Play.Run("wait 2");
        Assert.Empty(Loose());
    }

    [Fact]
    public void ShotsWaitTheirTurnFollowTheFittedPartsAndNeedDartsAndADose()
    {
        Play.Load(24);
        Armed(7);
        Play.Run("goto 5 0 -30", "look 5 1.6 6", "click 960 540");
        Assert.Contains("Load a dose first:", Play.Screen());
        Assert.Equal("7", Darts());
        Play.Run("give weed 20", "frames 20", "click 960 540", "wait 0.5", "click 960 540");
        Assert.Equal("6", Darts());
        Assert.Contains("loading...", Play.Screen());
        Play.Run("wait 0.6", "click 960 540");
        Assert.Equal("5", Darts());
        // The Extended Mag Kit: three quick shots, then 1.6 s.
        Fit("ar_extmag");
        Play.Run("wait 1.2");
        foreach (var left in new[] { "4", "3", "2", "2" }) { Play.Run("click 960 540", "wait 0.3"); Assert.Equal(left, Darts()); }
        Assert.Contains("Quiver: 3/3", Play.Screen());
        Play.Run("wait 1.3", "click 960 540");
        Assert.Equal("1", Darts());
        // The scope: faster (62 m/s) and flatter (1.2 m/s²), and aimed, dead on.
        Fit("ar_scope");
        Play.Run("wait 2", "rmb down", "frames 30", "click 960 540", "frames 1");
        var dart = Loose().OrderBy(d => d.position.z).First();
        var p = new List<Vector3>();
        for (int i = 0; i < 3; i++) { p.Add(dart.position); Play.Run("frames 6"); }
        Assert.Equal(62f, (p[1] - p[0]).magnitude / 0.1f, 0);
        Assert.Equal(-1.2f, (p[2].y - 2 * p[1].y + p[0].y) / 0.01f, 1);
        Assert.Equal(5f, p[1].x, 2);
        Play.Run("rmb up", "wait 2");
        // Out of darts: the shot is refused and the dose kept.
        Assert.Null(Darts() is "" ? null : Darts());
        int weed = int.Parse(Regex.Match(Play.Run("inv"), @"Weed \(weed\) x(\d+)").Groups[1].Value);
        Play.Run("click 960 540");
        Assert.Contains("Out of darts. Stan sells packs by his table.", Play.Screen());
        Assert.Contains($"Weed (weed) x{weed}", Play.Run("inv"));
    }
}
