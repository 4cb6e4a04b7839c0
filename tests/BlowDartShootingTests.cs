// The Blow Dart held, loaded, aimed and shot, its darts in flight and the trips they start, each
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
using UnityEngine;
using Xunit;
using static Play;
using Object = UnityEngine.Object;

/// <summary>
/// Facts give items and drive the player through typed commands. They then read the inventory
/// listing, the screen dump, the NPC status text and live transforms. Preferences changed for a
/// fact go back through With, even when an assertion fails.
/// </summary>
public class BlowDartShootingTests
{
    /// <summary>
    /// First throws when no NPC has the name, so a missing person fails at the lookup rather than
    /// later.
    /// </summary>
    static NPC Person(string name) => Object.FindObjectsOfType<NPC>().First(n => n.name == name);

    static float Fov => PlayerSingleton<PlayerCamera>.Instance.Camera.fieldOfView;

    /// <summary>
    /// When the listing has no darts line, the match fails and Groups[1].Value is "". The
    /// out-of-darts check relies on that.
    /// </summary>
    static string Darts() => Regex.Match(Play.Run("inv"), @"Darts \(bd_darts\) x(\d+)").Groups[1].Value;

    /// <summary>Darts loose in the world (the crate's dressing is a child of the crate).</summary>
    static List<Transform> Loose() => Object.FindObjectsOfType<Transform>().Where(t => t.name == "bd_Dart" && t.parent == null).ToList();

    /// <summary>A blow dart in slot 1, darts in slot 2, the given doses after; holding the blow dart.</summary>
    static void Armed(params string[] doses) => Armed(30, doses);

    /// <summary>
    /// Items land in the order given: the blow dart in slot 1, the darts in slot 2 and the doses
    /// from slot 3. With one dose, the next thing given therefore goes to slot 4. The 20 frames let
    /// the held model settle.
    /// </summary>
    static void Armed(int darts, params string[] doses)
    {
        Play.Run("give bd_blowgun 1", "give bd_darts " + darts);
        foreach (var d in doses) Play.Run("give " + d);
        Play.Run("equip 1", "frames 20");
    }

    /// <summary>Fits the Arsenal parts through the blow dart's attachments page (G).</summary>
    static void Fit(params string[] parts)
    {
        // G opens the page. Each part is given just before its row's Attach click, so there is one
        // to attach. G again closes the page, with four frames for the held model to update.
        Play.Run("key G", "frames 2");
        foreach (var p in parts)
        {
            Play.Run("give " + p + " 1", "frames 1");
            Play.Click(Row[p], "Attach (1)");
        }
        Play.Run("key G", "frames 4");
    }

    /// <summary>
    /// The keys are the item ids that are given, and the values are the row labels the attachments
    /// page shows for them.
    /// </summary>
    static readonly Dictionary<string, string> Row = new()
    {
        ["ar_reddot"] = "Red Dot Sight", ["ar_scope"] = "Long Scope", ["ar_suppressor"] = "Suppressor",
        ["ar_laser"] = "Laser Sight", ["ar_grip"] = "Foregrip", ["ar_extmag"] = "Extended Mag Kit",
    };

    static string Shoot(string who) => Play.Run("lookat " + who, "click 960 540");

    /// <summary>Follows the dart for two 0.1 s steps: its speed (m/s) and fall (m/s²); returns the three places.</summary>
    static List<Vector3> Flies(Transform dart, float speed, float fall)
    {
        var p = new List<Vector3>();
        // Three samples taken six frames apart are two 0.1 s steps at the 60 frames a second these
        // timings assume.
        for (int i = 0; i < 3; i++) { p.Add(dart.position); Play.Run("frames 6"); }
        // Speed is the distance of the first step divided by 0.1 s, checked to whole m/s.
        Assert.Equal(speed, (p[1] - p[0]).magnitude / 0.1f, 0);
        // The second difference y2 - 2y1 + y0 equals acceleration times the step squared (0.01
        // s²). For example, heights 0, -0.013 and -0.052 give -0.026 / 0.01 = -2.6 m/s², checked
        // to one decimal.
        Assert.Equal(fall, (p[2].y - 2 * p[1].y + p[0].y) / 0.01f, 1);
        return p;
    }

    [Fact]
    public void HoldingShowsTheModelWithItsPartsAndTheHud()
    {
        Play.Load(20);
        Armed();
        var held = GameObject.Find("BD_Held");
        Assert.NotNull(held);
        // Parenting to the camera makes the model move with the view.
        Assert.Same(PlayerSingleton<PlayerCamera>.Instance.Camera.transform, held.transform.parent);
        Assert.False(held.transform.Find("Att_Laser").gameObject.activeSelf);
        var screen = Play.Screen();
        Assert.Contains("NO DOSE LOADED", screen);
        Assert.Contains("Darts: 30", screen);
        foreach (var k in new[] { "[Left Click]", "[Right Click]", "[R]", "[G]", "Attachments" }) Assert.Contains(k, screen);
        Fit("ar_laser");
        Assert.True(GameObject.Find("BD_Held").transform.Find("Att_Laser").gameObject.activeSelf);
        // The 30 frames give the HUD time to notice the weed and list it as a dose.
        Play.Run("give weed 5", "frames 30");
        Assert.Contains("WEED  Weed x5", Play.Screen());
        // The darts and a vial show their own hints instead, and the model goes.
        Play.Run("equip 2", "frames 5");
        Assert.Contains("Darts: equip the Blow Dart to shoot them.", Play.Screen());
        Assert.Null(GameObject.Find("BD_Held"));
        Play.Run("give bd_ketamine 1");
        // The vial's slot is read from the listing, since it depends on how many items were given
        // before it.
        Play.Run("equip " + Regex.Match(Play.Run("inv"), @"(\d): Ketamine Vial").Groups[1].Value, "frames 3");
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
        // The unaimed view is 70°, so its half angle is 35°. Dividing that half angle's tangent by
        // the zoom and doubling the resulting angle gives the aimed view. For example, 4x gives
        // 2·atan(0.700/4) ≈ 19.9°, and 1.25x gives about 58.5°.
        float Zoomed(float z) => 2f * Mathf.Atan(Mathf.Tan(35f * Mathf.Deg2Rad) / z) * Mathf.Rad2Deg;
        var held = GameObject.Find("BD_Held").transform;
        Assert.Equal(0.13f, held.localPosition.x, 2);
        Assert.Equal(70f, Fov, 1);
        Play.Run("rmb down", "frames 30");
        Assert.Equal(Zoomed(1.25f), Fov, 1);
        // Aiming brings the model from x 0.13 to the centre line and moves it up and forward.
        Assert.Equal(new Vector3(0f, -0.072f, 0.04f), held.localPosition);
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
        // After look 3 1.6 6, the beam must end at the spot looked at, x 3 and z 6.
        Assert.Equal(6f, laser.GetPosition(1).z, 1);
        Assert.Equal(3f, laser.GetPosition(1).x, 1);
        // The beam's first child marks its far end, and its start is the laser part's LaserTip.
        Assert.Equal(laser.GetPosition(1), laser.transform.GetChild(0).position);
        Assert.Equal(GameObject.Find("BD_Held").transform.Find("Att_Laser/LaserTip").position, laser.GetPosition(0));
        Fit("ar_scope");
        Play.Run("rmb down", "frames 30");
        Assert.Equal(Zoomed(4f), Fov, 1);
        // While scoped, a full-height overlay is drawn, and the model and the beam are removed.
        // Both come back when the button is let go.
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
        // Arsenal's gun rack on the wall, to shoot a dart into.
        Play.Run("give ar_rack 1", "goto 8 0 3", "look 8 1.5 6", "equip 4", "frames 5", "click 960 540", "equip 1", "frames 5");
        Play.Run("goto 5 0 -10", "look 5 1.6 6", "lmb down");
        Play.Run("lmb up");
        // A single shot costs one of the 30 darts and one of the two weed.
        Assert.Equal("29", Darts());
        Assert.Contains("Weed (weed) x1", Play.Run("inv"));
        // In flight: 44 m/s, falling at 2.6 m/s².
        var dart = Assert.Single(Loose());
        Flies(dart, 44f, -2.6f);
        // It sticks in the wall.
        Play.Run("wait 0.5");
        // The dart stops at z 5.97, just short of the z 6 spot aimed at on the wall.
        Assert.Equal(5.97f, dart.position.z, 2);
        var stuck = dart.position;
        // One in the rack goes as soon as the rack is taken down.
        Play.Run("goto 8 0 1", "look 8 1.5 6", "rmb down", "frames 20", "click 960 540", "rmb up", "frames 20");
        var inRack = Loose().Single(d => d != dart);
        Assert.InRange(inRack.position.z, 5.5f, 5.95f);
        // With nothing in hand, holding the right button for 0.8 s at the rack takes it back, as
        // the inventory check shows.
        Play.Run("equip 0", "goto 8 0 3", "look 8 1.5 6", "rmb down", "wait 0.8", "rmb up");
        Assert.Contains("Gun Rack (ar_rack) x1", Play.Run("inv"));
        // Unity's overloaded == reports a destroyed object as null while the C# reference is still
        // set. Assert.Null would see the reference, so the operator is used here.
        Assert.True(inRack == null);
        // The one in the wall stays 14 s.
        Play.Run("wait 10");
        Assert.Equal(stuck, dart.position);
        Play.Run("wait 2");
        Assert.Empty(Loose());
    }

    [Fact]
    public void ShotsWaitTheirTurnFollowTheFittedPartsAndNeedDartsAndADose()
    {
        Play.Load(24);
        // Seven darts let the quiver run out within this fact.
        Armed(7);
        Play.Run("goto 5 0 -30", "look 5 1.6 6", "click 960 540");
        // Without a dose the shot is refused and no dart is spent.
        Assert.Contains("Load a dose first:", Play.Screen());
        Assert.Equal("7", Darts());
        // The given weed is loaded, and the first shot leaves 6 darts. A click 0.5 s later is
        // refused ("loading..."), but one 1.1 s after the first shot fires.
        Play.Run("give weed 20", "frames 20", "click 960 540", "wait 0.5", "click 960 540");
        Assert.Equal("6", Darts());
        Assert.Contains("loading...", Play.Screen());
        Play.Run("wait 0.6", "click 960 540");
        Assert.Equal("5", Darts());
        // The Extended Mag Kit: three quick shots, then 1.6 s.
        Fit("ar_extmag");
        Play.Run("wait 1.2");
        // With clicks 0.3 s apart, three shots go (4, 3, 2) and the fourth is refused while the
        // kit reloads.
        foreach (var left in new[] { "4", "3", "2", "2" }) { Play.Run("click 960 540", "wait 0.3"); Assert.Equal(left, Darts()); }
        Assert.Contains("Quiver: 3/3", Play.Screen());
        Play.Run("wait 1.3", "click 960 540");
        Assert.Equal("1", Darts());
        // The scope: faster (62 m/s) and flatter (1.2 m/s²), and aimed, dead on.
        Fit("ar_scope");
        Play.Run("wait 2", "rmb down", "frames 30", "click 960 540", "frames 1");
        // Earlier darts flew from z -30 toward z 6, so the dart with the lowest z is the one just
        // fired.
        var p = Flies(Loose().OrderBy(d => d.position.z).First(), 62f, -1.2f);
        // Aimed with the scope, the dart flies at x 5 within 0.01 of the x it was aimed along.
        Assert.InRange(p[1].x, 4.99f, 5.01f);
        Play.Run("rmb up", "wait 2");
        // Out of darts: the shot is refused and the dose kept.
        Assert.Equal("", Darts());
        // The weed count is read before the refused shot and must be unchanged after it.
        int weed = int.Parse(Regex.Match(Play.Run("inv"), @"Weed \(weed\) x(\d+)").Groups[1].Value);
        Play.Run("click 960 540");
        Assert.Contains("Out of darts. Stan sells packs by his table.", Play.Screen());
        Assert.Contains($"Weed (weed) x{weed}", Play.Run("inv"));
    }

    /// <summary>
    /// Ouch matches any of the five lines a person says when hit. Closing matches the "last" line
    /// said when a trip ends.
    /// </summary>
    const string Ouch = "\"(Ow!|Hey! What was that\\?|Did a bug just bite me\\?|Ouch! Who did that\\?|Was that\\.\\.\\. a dart\\?)\"";
    const string Closing = "last \"(\\.\\.\\.what just happened\\?|I need to sit down\\.|Never again\\.|That was\\.\\.\\. a lot\\.|Where am I\\? Oh\\. Here\\.)\"";

    /// <summary>Runs the body with the preference set, and puts it back after.</summary>
    static void With(string entry, string value, string was, Action body)
    {
        Play.Run($"pref BlowDart {entry} {value}");
        // The finally block writes back whatever was passes, so the caller must give the value the
        // preference had before.
        try { body(); } finally { Play.Run($"pref BlowDart {entry} {was}"); }
    }

    /// <summary>How many of the body, its spine and head are turned from their rest pose.</summary>
    static int Posed(string name) => Person(name).Avatar.GetComponentsInChildren<Transform>()
        .Count(t => t.name is "Avatar" or "Spine" or "Head" && Quaternion.Angle(t.localRotation, Quaternion.identity) > 0.01f);

    [Fact]
    public void ADartInAPersonStartsATripAndAllIsPutBackAtTheEnd()
    {
        Play.Load(25);
        Armed("weed 2");
        // A TripLength of 0.2 scales the weed trip down so it ends in about 9 s.
        With("TripLength", "0.2", "1", () =>
        {
            Shoot("Stan");
            Play.Run("frames 10");
            var stan = Npc("Stan");
            Assert.Matches("says " + Ouch, stan);
            Assert.Contains("vo Hurt (1)", stan);
            Assert.DoesNotContain("effects", stan);
            Assert.DoesNotContain("speed control", stan);
            // Kicked in (1.8 s): the product's own effects, the trip speed, the glow, the pose.
            Play.Run("wait 2");
            stan = Npc("Stan");
            // The trip speed appears both as the person's speed and as a speed control entry named
            // bd_trip.
            Assert.Contains("speed 0.18", stan);
            Assert.Contains("speed control bd_trip=0.18@100", stan);
            Assert.Contains("effects weed", stan);
            var glow = Person("Stan").transform.Find("BD_TripGlow").GetComponent<Light>();
            Assert.Equal(new Color(0.35f, 0.90f, 0.30f), glow.color);
            Assert.Equal(3, Posed("Stan"));
            Play.Run("wait 2.7");
            // Particles come every 0.09 s, some of the time: after a few seconds some float by his head.
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "BD_Fx" && (t.position - new Vector3(0, 1.9f, 5)).magnitude < 1f);
            var said = Npc("Stan");
            // The words are matched case-insensitively, and the whole status text is passed so
            // that a failure shows what was said.
            Assert.True(Regex.IsMatch(said, "says \"[^\"]*(?i:hehe|haha|dude|slop|moon|snack|doing)"), said);
            // 1.8 s + 35 s × 0.2: still tripping at 8.5 s, over by 9.2 s.
            Play.Run("wait 3.6");
            Assert.Contains("bd_trip", Npc("Stan"));
            // 10 frames (about 0.17 s) plus 2 + 2.7 + 3.6 s is about 8.47 s, still before 8.8 s.
            // The further 0.7 s reaches about 9.17 s, when the trip is over and everything is
            // restored.
            Play.Run("wait 0.7");
            stan = Npc("Stan");
            Assert.DoesNotContain("bd_trip", stan);
            Assert.DoesNotContain("effects", stan);
            Assert.Contains("scale 1.00 speed 1.00", stan);
            Assert.Matches(Closing, stan);
            Assert.Null(Person("Stan").transform.Find("BD_TripGlow"));
            Assert.Equal(0, Posed("Stan"));
        });
    }

    [Fact]
    public void TheSameDoseAddsTimeAnotherReplacesTheTripAndEffectsCanBeOff()
    {
        Play.Load(26);
        Armed("weed 3", "shrooms 2");
        // A TripLength of 0 still gives trips, because the scale is raised to its least, 0.2,
        // which the timings below rely on.
        With("TripLength", "0", "1", () =>
        {
            Shoot("Stan");
            // The second weed dart lands about 3 s into the first trip.
            Play.Run("wait 3", "click 960 540", "frames 10");
            Assert.Contains("says \"Oh no... MORE?\"", Npc("Stan"));
            // Ends 3 s (15 s × 0.2, the least a trip's length is scaled by) later than the 8.8 s it had.
            Play.Run("wait 7.5");
            Assert.Contains("bd_trip=0.18", Npc("Stan"));
            // R loads the shrooms. Their dart replaces the weed trip at once, and nothing of the
            // new trip shows until it kicks in.
            Play.Run("key R", "click 960 540", "frames 10");
            var stan = Npc("Stan");
            Assert.Matches("says " + Ouch, stan);
            Assert.DoesNotContain("effects", stan);
            Assert.DoesNotContain("bd_trip", stan);
            Play.Run("wait 2");
            Assert.Contains("bd_trip=0.30", Npc("Stan"));
            Assert.Contains("effects shrooms", Npc("Stan"));
            // With ProductEffects off, only the blow dart's own trip.
            With("ProductEffects", "false", "true", () =>
            {
                // R cycles back to the one weed left, and the player moves within reach of Anna.
                Play.Run("key R", "goto -8 0 -1");
                Shoot("Anna");
                Play.Run("wait 2.5");
                var anna = Npc("Anna");
                Assert.Contains("bd_trip=0.18", anna);
                Assert.DoesNotContain("effects", anna);
            });
        });
    }

    [Fact]
    public void OpioidsNodOffAgainSalviaFlingsThemDownTwiceCarfentanilKeepsThemDown()
    {
        Play.Load(27);
        // Each shot uses one dose, so Stan gets heroin, Anna salvia and Carla carfentanil, in that
        // order.
        Armed("heroin 1", "bd_salvia 1", "bd_carfentanil 1");
        With("TripLength", "2", "1", () =>
        {
            // Each dose used up, the next one to hand is loaded.
            Shoot("Stan");
            Play.Run("goto -8 0 -1", "wait 1.2");
            Shoot("Anna");
            Play.Run("goto 9 0 0", "wait 1.2");
            Shoot("Carla");
            Play.Run("wait 2");
            Assert.Contains("ragdolled", Npc("Carla"));
            Assert.Contains("ragdolled", Npc("Anna"));
            Assert.Contains("Yell", Npc("Anna"));
            Assert.DoesNotContain("ragdoll", Npc("Stan"));
            // Carfentanil: up early, straight back down.
            Person("Carla").Movement.DeactivateRagdoll();
            Play.Run("frames 5");
            Assert.Contains("ragdolled; ragdolls 2", Npc("Carla"));
            Play.Run("wait 30");
            // After 30 more seconds, the heroin has nodded Stan off at least twice.
            Assert.Matches("ragdolls [2-9]", Npc("Stan"));
            Assert.Contains("ragdolled; ragdolls 2", Npc("Carla"));
            // Salvia's 50 s trip: down twice, no more, and over.
            Play.Run("wait 20");
            var anna = Npc("Anna");
            Assert.Contains("ragdolls 2;", anna);
            Assert.DoesNotContain("bd_trip", anna);
            Assert.Matches(Closing, anna);
        });
    }

    [Fact]
    public void PcpAndSteroidsGrowThemSteroidsTurnThemGreenAndPunchShroomsChangeTheirSize()
    {
        Play.Load(28);
        // A product of the Steroid Lab, as that pack would register it.
        var roid = ScriptableObject.CreateInstance<ProductDefinition>();
        // Registering the definition under this id lets give and the dose list find it like any
        // other product.
        roid.name = roid.ID = "EldeLio.SteroidLab:tren";
        roid.Name = "Tren";
        roid.StackLimit = 20;
        Registry.Instance.AddToRegistry(roid);
        Armed("shrooms 1", "meth 1", "EldeLio.SteroidLab:tren 1");
        // Anna stands beside Stan, so his punch lands on her, with damage 15 and one ragdoll.
        Person("Anna").transform.position = new Vector3(1.5f, 0f, 5f);
        With("TripLength", "0.2", "1", () =>
        {
            // Three shots 1.2 s apart use the doses in order: shrooms on Ben, meth on Carla and
            // tren on Stan.
            Play.Run("goto 9 0 -3");
            Shoot("Ben");
            Play.Run("goto 9 0 0", "wait 1.2");
            Shoot("Carla");
            Play.Run("goto 0 0 1", "wait 1.2");
            Shoot("Stan");
            Play.Run("wait 4.5");
            Assert.Contains("scale 1.18", Npc("Carla"));
            var stan = Npc("Stan");
            Assert.Contains("scale 1.45", stan);
            Assert.Contains("skin bd_roid_green", stan);
            Assert.Contains("weight bd_roid_bulk", stan);
            var anna = Npc("Anna");
            Assert.Contains("damage 15", anna);
            Assert.Contains("ragdolls 1", anna);
            Assert.DoesNotContain("scale 1.00", Npc("Ben"));
            // Six seconds later every size, skin and weight change has been put back.
            Play.Run("wait 6");
            foreach (var who in new[] { "Ben", "Carla", "Stan" })
            {
                var n = Npc(who);
                Assert.Contains("scale 1.00 speed 1.00", n);
                Assert.DoesNotContain("skin", n);
                Assert.DoesNotContain("weight", n);
            }
        });
    }

    [Fact]
    public void ADartedCopStopsChasingAndSeesNothingUntilHeComesDown()
    {
        Play.Load(29);
        Armed("meth 1");
        // Slot 4 holds the pistol, after the blow dart, the darts and the meth.
        Play.Run("give m1911 1", "give m1911mag 1", "goto -6 0 -6", "lookat Dale");
        // A shot from the pistol sets him on the player.
        Play.Run("equip 4", "frames 5", "click 960 540", "frames 5");
        // The pistol shot has to start both behaviours first, so the dart is seen to stop them.
        Assert.Contains("active Combat; active Pursuit", Npc("Dale"));
        With("TripLength", "0.2", "1", () =>
        {
            Play.Run("equip 1", "frames 3");
            Shoot("Dale");
            Play.Run("wait 3");
            var dale = Npc("Dale");
            // While he trips, Dale's vision is zero, and combat and pursuit are each disabled
            // once.
            Assert.Contains("vision 0.00", dale);
            Assert.Contains("disabled Combat x1", dale);
            Assert.Contains("disabled Pursuit x1", dale);
            Assert.DoesNotContain("active", dale);
            Play.Run("wait 7");
            dale = Npc("Dale");
            // After the trip the vision entry is gone, so his sight is no longer held at zero.
            Assert.DoesNotContain("vision", dale);
            Assert.DoesNotContain("bd_trip", dale);
            Assert.Matches(Closing, dale);
        });
    }
}
