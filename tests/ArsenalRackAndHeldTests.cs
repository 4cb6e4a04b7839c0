// Arsenal's gun rack, the gun in your hand, aiming down the sights, suppressors, guns in avatars' hands, guest
// loadouts and leaving the game, and a placed item kept through a reload; slots 40-49.
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using StandIn;
using UnityEngine;
using Xunit;
using static Play;

public class ArsenalRackAndHeldTests
{
    /// <summary>Taps `label` (see Play.Tap) and lets three frames pass.</summary>
    private static void Tap(string label, int nth = 0)
    {
        // Play.Tap is qualified because this private Tap hides the statically imported one, so an
        // unqualified Tap(label, nth) here would call itself forever.
        Play.Tap(label, nth);
        // The three frames let the tapped control take effect before the caller reads the screen,
        // inventory or scene.
        Run("frames 3");
    }

    /// <summary>At Stan's Arsenal's Workshop tab (the first gun listed is chosen): taps `label` `times` times.</summary>
    private static void Workshop(string label, int times = 1, int nth = 0)
    {
        Shop("Workshop");
        // Each pass is a separate tap with its own three frames, so Workshop("Fit", 2) fits two
        // carried parts one after the other.
        for (int i = 0; i < times; i++) Tap(label, nth);
        // Escape closes the shop, and five frames pass so the caller's next equip, move or check
        // runs with the shop shut.
        Run("key Escape", "frames 5");
    }

    /// <summary>
    /// A held item that is not a ranged weapon makes this cast throw InvalidCastException, and an
    /// empty hand gives null.
    /// </summary>
    private static Equippable_RangedWeapon Weapon() => (Equippable_RangedWeapon)PlayerSingleton<PlayerInventory>.Instance.equippable;

    /// <summary>
    /// Object here is UnityEngine.Object, and FindObjectsOfType returns only active objects, so a
    /// hidden display gun is not counted.
    /// </summary>
    private static Transform[] RackGuns() => Object.FindObjectsOfType<Transform>().Where(t => t.name == "ar_RackGun").ToArray();

    [Fact]
    public void GunRackHangsHandgunsStandsLongGunsAndFitsPartsAtItsBench()
    {
        Play.Load(40, 120);
        Run("give ar_rack 1", "give ar_compact9 1", "give ar_rifle 1", "give ar_reddot 1");
        PlaceRack(1);
        Run("lookat ar_rack", "key E");
        Assert.StartsWith("Gun Rack (0 of 6 hooks used)\n1: empty", Run("storage"));
        // Inventory holds the rack in slot 1, the handgun in 2 and the rifle in 3; twenty frames
        // pass so the rack can show its display guns before they are counted.
        Run("storage-put 2 1", "storage-put 3 2", "frames 20");
        Assert.StartsWith("Gun Rack (2 of 6 hooks used)\n1: Compact 9", Run("storage"));
        var guns = RackGuns();
        Assert.Equal(2, guns.Length);
        // A forward.y below -0.99 keeps the barrel within about 8 degrees of straight down, since
        // acos(0.99) is about 8.1 degrees.
        Assert.True(guns.Single(g => g.parent.name == "Slot0").forward.y < -0.99f);   // the handgun hangs
        Assert.True(guns.Single(g => g.parent.name == "Slot1").forward.y > 0.99f);    // the long gun stands
        // Written to the record at the change: a save with the menu still open has both.
        Run("save");
        // The rack's record is read from the slot 40 save as the string property Kit.Placed, so
        // both gun ids must be in that string.
        var record = JsonDocument.Parse(SaveData(40)).RootElement.GetProperty("Kit.Placed").GetString();
        Assert.Contains("ar_compact9", record);
        Assert.Contains("ar_rifle", record);
        // Taking one gun back off the rack must also remove its display model, leaving one.
        Run("storage-take 2 3", "frames 2");
        Assert.Single(RackGuns());
        // R: the bench lists your guns (one on the rack, one carried) and fits the part you carry.
        Run("key Escape", "frames 3", "key R", "frames 3");
        var bench = Play.Screen();
        Assert.Contains("WORKBENCH", bench);
        // The "] " prefix and trailing newline tie each match to a whole list entry; Slim 43X was
        // never given, so it must not be listed.
        Assert.Contains("] Compact 9\n", bench);
        Assert.Contains("] Assault Rifle\n", bench);
        Assert.DoesNotContain("] Slim 43X\n", bench);
        // With nth 0, Fit acts on the first match, and the rack's one remaining gun is then
        // checked for the fitted red dot.
        Tap("Fit");
        Run("key Escape", "frames 5");
        Assert.True(Find(RackGuns().Single(), "Att_RedDot").gameObject.activeSelf);
    }

    [Fact]
    public void GunRackGoesOnWallsOnlyAndIsPickedUpOnlyEmptyWithRoom()
    {
        Play.Load(41, 120);
        // Looking level from (0, 0, 3) towards (0, 0, 4) shows the wall prompt instead of placing
        // the rack.
        Run("give ar_rack 1", "give ar_snub 1", "equip 1", "goto 0 0 3", "look 0 0 4");
        Assert.Contains("Gun Rack: look at a wall within 4 m to place it.", Play.Screen());
        // The click places nothing, so the rack stays held in slot 1.
        Run("click 960 540", "frames 3");
        Assert.Contains("1*: Gun Rack", Run("inv"));
        PlaceRack(1);
        // Not empty: it stays.
        Run("lookat ar_rack", "key E", "storage-put 2 1", "key Escape", "frames 3", "rmb down", "wait 1", "rmb up");
        Assert.Contains("active True", Run("find ar_rack"));
        // The rack stays out of the pockets because the pick-up was refused.
        Assert.DoesNotContain("Gun Rack", Run("inv"));
        Assert.Contains("1: Snub Nose", Run("key E", "storage"));
        Run("storage-take 1 2", "key Escape", "frames 3");
        // Empty, but no room in the pockets: it stays.
        FillPockets();
        Run("rmb down", "wait 1", "rmb up");
        Assert.Contains("active True", Run("find ar_rack"));
        Assert.DoesNotContain("Gun Rack", Run("inv"));
    }

    [Fact]
    public void HeldLongGunTakesItsLoadoutScopeAndReloadMotion()
    {
        Play.Load(42, 120);
        Run("give ar_marksman 1", "give ar_marksman_ammo 2", "give ar_scope 1", "give ar_extmag 1");
        Workshop("Fit", 2);
        Run("equip 1", "goto 3 0 3", "look 3 2 6");
        var w = Weapon();
        var model = Find(w.transform, "AR_Model");
        // The extended magazine gives 20 rounds, and the scope sets the aim field-of-view
        // reduction to 42.
        Assert.Equal(20, w.MagazineSize);
        Assert.Equal(42f, w.MaxAimFOVReduction);
        Run("lmb down", "wait 0.5", "lmb up");
        Assert.Contains("1*: Marksman Rifle (ar_marksman) x1 [9]", Run("inv"));
        Run("rmb down", "wait 0.5");
        // The scope overlay is 1080 wide and starts at x 420, so on a 1920-wide screen it is
        // centred: 420 + 1080 + 420 = 1920.
        Assert.Contains("DrawTexture [420 0 1080 1080] 512x512", Play.Screen());
        // The true argument also covers inactive children, so every part of the model is hidden
        // while the scope overlay shows.
        Assert.All(model.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        Run("rmb up", "frames 20");
        Assert.DoesNotContain("DrawTexture", Play.Screen());
        Assert.All(model.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
        var mag = Find(model, "MagExt");
        // At 0.65 s into the reload the magazine is out; 1.5 s later it is back at its local
        // origin and the rifle holds 20.
        Run("key R", "wait 0.65");
        Assert.False(mag.gameObject.activeSelf);   // out for the swap
        Run("wait 1.5");
        Assert.True(mag.gameObject.activeSelf);
        Assert.Equal(Vector3.zero, mag.localPosition);
        Assert.Contains("1*: Marksman Rifle (ar_marksman) x1 [20]", Run("inv"));
    }

    [Fact]
    public void HeldGunFiresByItsModeShowsDotAndLaserAndCutsRounds()
    {
        Play.Load(43, 120);
        Run("cash 5000", "give ar_compact9 1", "give ar_smg 1", "give ar_compact9_ammo 1", "give ar_extmag 1", "give ar_laser 1");
        Workshop("Fit", 2);
        Run("equip 1", "goto 3 0 3", "look 3 2 6", "key R", "wait 1.5");
        Assert.Contains("1*: Compact 9 (ar_compact9) x1 [24]", Run("inv"));
        Assert.Equal(1.5f, Weapon().MinSpread);   // halved by the laser
        Run("lmb down", "wait 0.5", "lmb up");
        Assert.Contains("x1 [23]", Run("inv"));
        // The laser dot lands on the aimed point (3, 2, 6).
        Assert.Contains("ar_LaserDot at (3.0, 2.0, 6.0), active True", Run("find ar_LaserDot"));
        // The red dot (bought and fitted at Stan's) shows past 60 % aim only.
        Workshop("Buy & fit $600");
        Run("equip 1", "goto 3 0 3", "look 3 2 6", "rmb down", "frames 2");
        // Two frames into aiming is still below 60 % aim, so no dot is drawn yet; four more frames
        // pass that point.
        Assert.DoesNotContain("DrawTexture", Play.Screen());
        Run("frames 4");
        // The 32-pixel dot starts at (944, 524), so its centre is (944 + 16, 524 + 16) = (960,
        // 540), the screen centre.
        Assert.Contains("DrawTexture [944 524 32 32] 64x64", Play.Screen());
        Run("rmb up", "equip 2", "lmb down", "wait 0.5", "lmb up");
        // Half a second of held fire from the SMG must spend some rounds, so any count from 20 to
        // 24 passes.
        Assert.Matches(@"2\*: Compact SMG \(ar_smg\) x1 \[2[0-4]\]", Run("inv"));
        // The kit taken off at Stan's: the loaded rounds are cut to the standard magazine.
        Run("equip 1");
        // The nth of 2 taps the third "Take off" match, counting from the default of 0.
        Workshop("Take off", 1, 2);
        Assert.Contains("x1 [15]", Run("inv"));
    }

    [Fact]
    public void AimingDownTheSightsPutsTheRedDotOnTheLineOfSightAndLetsGo()
    {
        Play.Load(44, 120);
        Run("cash 5000", "give ar_compact9 1");
        Workshop("Buy & fit $600");
        LinesUp("Att_RedDot");
        // A long gun through its scope.
        Run("menu", "load 44", "frames 120", "cash 5000", "give ar_marksman 1");
        Workshop("Buy & fit $1,500");
        LinesUp("Att_Scope");
    }

    /// <summary>Aims the held gun: the optic's lens is on the line of sight, and the arms go back on release.</summary>
    private static void LinesUp(string optic)
    {
        Run("equip 1", "goto 3 0 3", "look 3 2 6");
        var arms = Singleton<ViewmodelAvatar>.Instance.transform;
        // The arms' resting pose is kept as a tuple so the same pair can be compared after
        // release.
        var pose = (arms.localPosition, arms.localRotation);
        Run("rmb down", "wait 0.5");
        var lens = Find(Find(Weapon().transform, optic), "ar_lens").GetComponentInChildren<MeshFilter>();
        // The centre of the lens mesh's bounds is moved to world space and then to viewport space,
        // where (0.5, 0.5) is the middle of the screen; the 0.001 margin is about 2 pixels on a
        // 1920-wide screen.
        var v = PlayerSingleton<PlayerCamera>.Instance.Camera.WorldToViewportPoint(lens.transform.TransformPoint(lens.sharedMesh.bounds.center));
        Assert.InRange(v.x, 0.499f, 0.501f);
        Assert.InRange(v.y, 0.499f, 0.501f);
        Assert.NotEqual(pose.localPosition, arms.localPosition);
        Run("rmb up", "frames 20");
        // Tuple equality uses Vector3 and Quaternion Equals, which is exact, so the arms must
        // return to the very pose they left.
        Assert.Equal(pose, (arms.localPosition, arms.localRotation));
    }

    [Fact]
    public void SuppressorKeepsShotsFromBeingHeardAndHidesTheFlash()
    {
        Play.Load(45, 120);
        Run("give ar_compact9 1", "give ar_suppressor 1", "equip 1", "goto 3 0 3", "look 3 2 6");
        var w = Weapon();
        // The loudness is read before the suppressor is fitted, for the comparison at the end.
        float loud = w.FireSound.VolumeMultiplier;
        Assert.Equal(Vector3.one, Find(w.transform, "Muzzle Flash").localScale);
        Run("click 960 540", "frames 5");
        // Each of the five listeners hears the first, unsuppressed shot once.
        Assert.Equal(5, Regex.Matches(Run("npcs"), "heard Shotfire x1").Count);
        Workshop("Fit");
        // The second shot leaves 13 rounds; no listener's count rises to x2, so the suppressed
        // shot went unheard.
        Run("goto 3 0 3", "look 3 2 6", "click 960 540", "frames 5");
        Assert.Contains("x1 [13]", Run("inv"));
        var npcs = Run("npcs");
        Assert.Equal(5, Regex.Matches(npcs, "heard Shotfire x1").Count);
        Assert.DoesNotContain("x2", npcs);
        Assert.Equal(Vector3.zero, Find(w.transform, "Muzzle Flash").localScale);
        Assert.True(w.FireSound.VolumeMultiplier < loud);
    }

    [Fact]
    public void GunInYourAvatarsHandIsTheArsenalModelWithYourLoadout()
    {
        Play.Load(46, 120);
        Run("give ar_compact9 1", "give ar_reddot 1");
        Workshop("Fit");
        Run("equip 1");
        var hand = Find(Player.Local.Avatar.transform, "AR_HandModel");
        // The model in the avatar's hand replaces its parent's mesh, so the parent's MeshFilter is
        // left with a null mesh.
        Assert.Null(hand.parent.GetComponent<MeshFilter>().sharedMesh);   // the donor's mesh gave way
        var dot = Find(hand, "Att_RedDot").gameObject;
        Assert.True(dot.activeSelf);
        Workshop("Take off");
        // The same dot object goes inactive, so taking a part off updates the model already in the
        // hand.
        Assert.False(dot.activeSelf);
        Run("equip 0");
        Assert.Null(Find(Player.Local.Avatar.transform, "AR_HandModel"));
    }

    [Fact]
    public void GuestLoadoutsAreKeptPerLobbyOwnerAndHostsUseTheSave()
    {
        Play.Load(47, 60);
        // The finally block clears the lobby, so a failed assert does not leave later tests
        // running as a guest.
        try
        {
            Run("lobby 5 777", "menu", "load 47", "frames 120", "give ar_compact9 1", "give ar_reddot 1");
            Workshop("Fit");
            Run("save");
            // The guest loadout is filed under the lobby owner 777 in the user data folder, and
            // the save itself gets no Loadouts.
            Assert.StartsWith("ar_compact9|ar_reddot|", File.ReadAllText(Path.Combine(Play.UserData, "Arsenal", "Coop", "777.txt")));
            Assert.DoesNotContain("Loadouts", SaveData(47));
            // Each visit rejoins as a guest under the given owner and reports whether a red dot is
            // active on the held gun.
            string Visit(string owner) => Run("menu", $"lobby 9 {owner}", "load 47", "frames 60", "equip 1", "find Att_RedDot");
            Assert.Contains("No active object", Visit("888"));
            Assert.Contains("active True", Visit("777"));
            Assert.Contains("No active object", Visit("76561190000000001"));
        }
        finally { Run("lobby 0 0"); }
    }

    [Fact]
    public void LeavingTheGameResetsTheHeldGunTheRacksAndTheScreen()
    {
        Play.Load(48, 120);
        Run("give ar_compact9 1", "give ar_laser 1");
        Workshop("Fit");
        Run("equip 1", "goto 3 0 3", "look 3 2 6", "rmb down", "frames 30");
        Assert.Contains("active True", Run("find ar_LaserBeam"));
        // Leaving for the menu while the right button is still held must still turn the laser beam
        // off.
        Run("menu", "rmb up");
        Assert.Contains("No active object", Run("find ar_LaserBeam"));
        // Left, unsaved, with a gun on a rack and the rack's bench open.
        Run("load 48", "frames 60", "give ar_rack 1", "give ar_snub 1");
        PlaceRack(1);
        Run("lookat ar_rack", "key E", "storage-put 2 1", "key Escape", "frames 3", "key R", "frames 3");
        Assert.Contains("WORKBENCH", Play.Screen());
        Run("menu");
        Assert.DoesNotContain("WORKBENCH", Play.Screen());
        // After leaving, the cursor is unlocked and visible, so the menu can be used.
        Assert.True(Cursor.lockState == CursorLockMode.None && Cursor.visible);
        Run("load 48", "frames 60");
        Shop("Workshop");
        // Nothing was saved, so the reloaded game has neither the rack nor its gun for the shop to
        // list.
        Assert.Contains("You don't have any Arsenal guns on you or on your racks yet.", Play.Screen());
        // A gun given after the reset can be equipped with key 1, so the held-gun state left over
        // from before does not block it.
        Run("key Escape", "frames 5", "give ar_compact9 1", "key 1");
        Assert.Contains("1*: Compact 9", Run("inv"));
    }

    [Fact]
    public void PlacedRackComesBackWithItsContentsAndIsPickedUpEmpty()
    {
        Play.Load(49, 120);
        Run("give ar_rack 1", "give ar_compact9 1");
        PlaceRack(1);
        // The whole find output is kept so the rack's placement can be compared after the reload.
        var at = Run("find ar_rack");
        Assert.Contains("active True", at);
        Run("lookat ar_rack", "key E", "storage-put 2 1", "key Escape", "save", "menu", "load 49", "frames 60");
        // An identical find string means the rack came back where it was and still active.
        Assert.Equal(at, Run("find ar_rack"));
        Run("goto 0 0 3", "lookat ar_rack", "key E");
        Assert.Contains("1: Compact 9", Run("storage"));
        // Once the gun is taken off, the empty rack can be picked up, and it returns to the
        // inventory.
        Run("storage-take 1 2", "key Escape", "rmb down", "wait 1", "rmb up");
        Assert.Contains("No active object", Run("find ar_rack"));
        Assert.Contains("Gun Rack (ar_rack) x1", Run("inv"));
    }
}
