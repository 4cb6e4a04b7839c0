// Arsenal's guns, their icons, Stan's display, the shop screen, the workshop, paint, loadouts in the save,
// ArsenalApi and the dev keys; slots 30-39.
extern alias Arsenal;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using StandIn;
using UnityEngine;
using Xunit;
using static Play;
using Api = Arsenal::ArsenalMod.ArsenalApi;

public class ArsenalShopTests
{
    /// <summary>
    /// Escape alone does not close the shop on the same frame (see the closing checks further
    /// down), so the three frames let it finish closing before the next command runs.
    /// </summary>
    private static void Close() => Run("key Escape", "frames 3");

    /// <summary>
    /// Returns the text of the first Label line in the screen dump whose second bracketed number is
    /// 979, which is where the shop's messages appear. When no such line is drawn the match fails
    /// and Groups[1].Value is an empty string.
    /// </summary>
    private static string Toast() => Regex.Match(Play.Screen(), @"^Label \[\d+ 979 \d+ \d+\] (.*)$", RegexOptions.Multiline).Groups[1].Value;

    /// <summary>The model the shop's turnable picture shows.</summary>
    private static Transform Pictured()
    {
        // Single throws unless exactly one child of the rig has a name not starting with
        // ar_Preview. That makes this also a check that the rig holds one model at a time beside
        // its own helpers.
        var rig = GameObject.Find("ar_PreviewRig").transform;
        return Enumerable.Range(0, rig.childCount).Select(rig.GetChild).Single(c => !c.name.StartsWith("ar_Preview"));
    }

    private static float Yaw(Transform t)
    {
        // Turning the forward axis by the local rotation and taking atan2 of x over z gives the
        // heading about the vertical axis in degrees, from -180 to 180. For example, a quarter
        // turn makes forward (1, 0, 0), so the result is 90.
        var f = t.localRotation * Vector3.forward;
        return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
    }

    private static Transform Held() => PlayerSingleton<PlayerInventory>.Instance.equippable.transform;

    /// <summary>
    /// activeSelf reads the part's own switch, so the result does not depend on whether a parent of
    /// the part is hidden.
    /// </summary>
    private static bool Shows(Transform gun, string part) => Find(gun, part).gameObject.activeSelf;

    /// <summary>
    /// sharedMaterial is read rather than material so that reading does not create a per-renderer
    /// copy, and the name compared is the skin material's own, such as ar_skin_cherry_body.
    /// </summary>
    private static string Paint(Transform gun) => Find(gun, "Body").GetComponent<Renderer>().sharedMaterial.name;

    [Fact]
    public void GunFactoryMakesSixteenGunsFromTheGamesOwn()
    {
        Play.Load(30, 120);
        string log = Play.LogSince(0);
        Assert.Contains("  m1911 'M1911' $1000 [Equippable_RangedWeapon] dmg 40 cd 0.15", log);
        Assert.Contains("  revolver 'Revolver' $1500 [Equippable_Revolver] dmg 60 cd 0.35", log);
        Assert.Contains("  pumpshotgun 'Pump Shotgun' $2500 [Equippable_PumpShotgun] dmg 12 cd 0.6", log);
        Assert.Contains("[Arsenal] Arsenal: Revolver guns are built on 'Revolver'.", log);
        Assert.Contains("[Arsenal] Arsenal: 16 of 16 guns made.", log);

        // Each row is id|name|class|price|damage|number, for example "ar_compact9|Compact
        // 9|Pistol|1800|45|0". So row[3] is the price and row[4] the damage, and both are checked
        // against the built item and its weapon component.
        var rows = Api.NpcGuns();
        Assert.Equal(16, rows.Length);
        foreach (var row in rows.Select(r => r.Split('|')))
        {
            var gun = Registry.GetItem<IntegerItemDefinition>(row[0]);
            var w = gun.Equippable.GetComponent<Equippable_RangedWeapon>();
            // Invariant culture keeps the parsing of prices and damage the same under any system
            // locale, whatever decimal separator that locale uses.
            Assert.Equal((row[1], float.Parse(row[3], CultureInfo.InvariantCulture), float.Parse(row[4], CultureInfo.InvariantCulture)), (gun.Name, gun.BasePurchasePrice, w.Damage));
            // The item's default value carries the magazine size. That size is the bracketed
            // number after a gun in the inventory listing: [15] for the Compact 9 and [2] for the
            // sawed-off.
            Assert.Equal(w.MagazineSize, gun.DefaultValue);
            // Assert.Same requires the magazine to be the very item registered under the gun's id
            // plus "_ammo", not merely an item with the same name.
            Assert.Same(Registry.GetItem<StorableItemDefinition>(row[0] + "_ammo"), w.Magazine);
            Assert.NotNull(Find(w.transform, "AR_Model"));
            Assert.False(w.transform.Find("Body").GetComponent<Renderer>().enabled);   // the donor's mesh is hidden
        }
        var shells = Registry.GetItem<StorableItemDefinition>("ar_sawedoff_ammo");
        Assert.Equal(("Buckshot Shells", 5f, 40), (shells.Name, shells.BasePurchasePrice, shells.StackLimit));
        // The donor M1911 keeps its own name, price, damage and magazine, so building sixteen guns
        // on it changed none of the game's values.
        var donor = Registry.GetItem<IntegerItemDefinition>("m1911");
        var dw = donor.Equippable.GetComponent<Equippable_RangedWeapon>();
        Assert.Equal(("M1911", 1000f, 40f, "m1911mag"), (donor.Name, donor.BasePurchasePrice, dw.Damage, dw.Magazine.ID));

        // As the player holds one: the sawed-off fires ten pellets and shows its own model.
        Run("give ar_sawedoff 1", "equip 1");
        // The cast throws if the held weapon is not a pump shotgun, so this line also proves that
        // the sawed-off is built as that class.
        Assert.Equal(10, ((Equippable_PumpShotgun)Held().GetComponent<Equippable_RangedWeapon>()).PelletCount);
        Assert.Contains("AR_Model at", Run("find AR_Model"));
        Assert.Contains("1*: Sawed-Off (ar_sawedoff) x1 [2]", Run("inv"));
    }

    [Fact]
    public void WithoutTheGamesRevolverTheRevolversAreBuiltOnThePistol()
    {
        // The variable is set before Restart so that the fresh game starts without the revolver,
        // and the finally block clears it so later restarts are unaffected even if the Restart
        // throws.
        Environment.SetEnvironmentVariable("STANDIN_NO_REVOLVER", "1");
        string output;
        try { output = Play.Restart(null, "load 30", "frames 60", "give revolver 1", "give ar_magnum 1", "give ar_magnum_ammo 1", "inv"); }
        finally { Environment.SetEnvironmentVariable("STANDIN_NO_REVOLVER", null); }
        Assert.Contains("No item 'revolver'.", output);
        Assert.Contains("Arsenal: Revolver guns are built on 'M1911'.", output);
        Assert.Contains("Arsenal: 16 of 16 guns made.", output);
        // The \n join requires the two items to sit in consecutive slots. The [6] shows that the
        // magnum's magazine size came through even though the pistol is its donor.
        Assert.Contains("1: Magnum Hunter (ar_magnum) x1 [6]\n2: .44 Speed Loader (ar_magnum_ammo) x1", output);
    }

    [Fact]
    public void IconsArePaintedFromTheModelsAFewSecondsAfterLoading()
    {
        // The 300 frames are the 5 s mark and the further 420 bring it to 12 s. Standing at 1.2 0
        // 2 puts the player within reach of the display, as the reach check in the next fact
        // shows.
        string output = Play.Restart(null, "load 39", "frames 300", "goto 1.2 0 2", "lookat ar_StansArsenal", "key E", "screen",
            "key Escape", "frames 420", "key E", "screen", "click 430 183", "screen");
        // Three screen commands draw the picture three times, so the split gives four pieces. Each
        // icon count therefore covers only what was drawn between two picture draws.
        var screens = output.Split("DrawTexture [880 222 757 426] 1280x720");   // the picture, once per screen
        Assert.Equal(4, screens.Length);
        // Counts whole lines that draw a 256x256 texture into a 63 by 63 box at x 167. The ^ and $
        // anchors together with Multiline make each match one full line.
        int Icons(string s) => Regex.Matches(s, @"^DrawTexture \[167 \d+ 63 63\] 256x256$", RegexOptions.Multiline).Count;
        Assert.Equal(0, Icons(screens[0]));     // 5 s in: none yet
        Assert.Equal(10, Icons(screens[1]));    // 12 s in: every gun in view...
        Assert.Equal(10, Icons(screens[2]));    // ...and every ammunition
        // After 700 frames in a freshly loaded slot the icon time has passed, so every gun and its
        // ammunition must by then carry a texture named after its cloned model.
        Play.Load(39, 700);
        foreach (var id in Api.NpcGuns().Select(r => r.Split('|')[0]))
        {
            Assert.Equal($"ar_Gun_{id}(Clone)_Icon", Registry.GetItem<ItemDefinition>(id).Icon.texture.name);
            Assert.EndsWith("(Clone)_Icon", Registry.GetItem<ItemDefinition>(id + "_ammo").Icon.texture.name);
        }
    }

    [Fact]
    public void StansDisplayStandsBesideHimAndOpensTheShop()
    {
        // Starting the count here means Skip(from) sees only lines written from now on. Reusing
        // the same starting point after the save and reload lets Single prove that the second load
        // added no notice.
        int from = Log.Lines.Count;
        Play.Load(31, 120);
        Assert.Single(Log.Lines.Skip(from), l => l.StartsWith("[Notification] Arsenal: Stan sells the new guns at the warehouse."));
        var at = GameObject.Find("ar_StansArsenal").transform.position;
        // The display must stand between 1.5 and 4 m from Stan, close enough to be found beside
        // him without overlapping him.
        Assert.InRange(Vector3.Distance(at, GameObject.Find("Stan").transform.position), 1.5f, 4f);
        Assert.NotNull(GameObject.Find("ar_StansArsenal").GetComponent<BoxCollider>());

        Run("lookat ar_StansArsenal", "frames 2");
        Assert.DoesNotContain("Stan's Arsenal", Play.Screen());          // 3.3 m away: out of reach
        Run("goto 1.2 0 2", "lookat ar_StansArsenal");
        Assert.Contains("] [E] Stan's Arsenal: guns, ammo and parts", Play.Screen());
        Run("key E");
        Assert.Contains("] STAN'S ARSENAL", Play.Screen());
        Close();

        // Told once per save: after saving, the next load says nothing.
        Run("save", "menu", "load 31", "frames 120");
        Assert.Single(Log.Lines.Skip(from), l => l.StartsWith("[Notification] Arsenal:"));
    }

    [Fact]
    public void ShopTabsListScrollStatsPictureAndClosing()
    {
        Play.Load(32, 120);
        Shop();
        string s = Play.Screen();
        // Shop() opens on the guns tab with the Compact 9 selected. These strings check its panel,
        // its $1,800 price, the two-magazine price and that the list holds 16 guns.
        foreach (var t in new[] { "] COMPACT 9", "] 375/min", "] 15 (24)", "] TAKES", "] Red Dot Sight, Suppressor, Laser Sight, Extended Mag Kit",
                     "] Buy $1,800", "] 2 mags $90", "] Scroll for more (16 in all)" })
            Assert.Contains(t, s);
        // One scroll notch moves the list down by a single row, so Slim 43X now sits in the row
        // starting at 241 230.
        Run("scroll -1");
        Assert.Contains("[241 230 336 29] Slim 43X", Play.Screen());   // one row down
        // The arrow keys move the selection and not only the view: two presses down select the
        // Hand Cannon, and one press up goes back to Slim 43X.
        Run("key DownArrow", "key DownArrow");
        Assert.Contains("] HAND CANNON", Play.Screen());
        Run("key UpArrow");
        Assert.Contains("] SLIM 43X", Play.Screen());

        // Drag the picture to turn it: 0.4 degree a pixel, and no spinning while held.
        Run("mouse 1200 400", "lmb down");
        // The starting heading is read after the button is down, so any idle turning before the
        // press does not count toward the measured change.
        float before = Yaw(Pictured());
        Run("mouse 1300 400", "frames 30");
        // The drag covers 100 pixels, and at 0.4 degree a pixel that is a change of -40. Adding
        // 540, taking % 360 and subtracting 180 wraps the difference into -180 to 180. Thus 170 to
        // 130 gives -40, and so does -170 to 150 across the seam (320 + 540 = 860, 860 % 360 =
        // 140, 140 - 180 = -40).
        Assert.Equal(-40f, (Yaw(Pictured()) - before + 540f) % 360f - 180f, 0.1f);
        Run("lmb up");

        try
        {
            // The multiplier reaches the shown price one frame later: the Hand Cannon's $4,200
            // doubles to $8,400. The finally block puts the multiplier back to 1 even if the check
            // fails.
            Run("pref Arsenal PriceMultiplier 2", "frames 1");
            Assert.Contains("] Buy $8,400", Play.Screen());
        }
        finally { Run("pref Arsenal PriceMultiplier 1", "frames 1"); }
        Assert.Contains("] Buy $4,200", Play.Screen());

        Tap("Ammo");
        Assert.Contains("] COMPACT 9 MAGAZINE", Play.Screen());
        // The four-magazine price is four times the $45 single price, just as the gun panel showed
        // two for $90.
        Assert.Contains("] 4 mags  $180", Play.Screen());
        Tap("Parts");
        Assert.Contains("] RED DOT SIGHT", Play.Screen());
        Assert.Contains("] Wall rack for six guns, with a workbench", Play.Screen());
        Tap("Workshop");
        Assert.Contains("] You don't have any Arsenal guns on you or on your racks yet.", Play.Screen());

        // Escape closes three frames on; E only after 0.3 s; or the Close button.
        Run("key Escape");
        Assert.Contains("] STAN'S ARSENAL", Play.Screen());
        // Escape leaves the shop open on the frame it is pressed, and two frames later the shop is
        // gone and the cursor is locked again.
        Run("frames 2");
        Assert.DoesNotContain("STAN'S ARSENAL", Play.Screen());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // The first E reopens the shop. The second comes within 0.3 s, so it is ignored. After 20
        // more frames a third E does close it, and the last E opens the shop again for the Close
        // button.
        Run("key E", "key E");
        Assert.Contains("] STAN'S ARSENAL", Play.Screen());
        Run("frames 20", "key E");
        Assert.DoesNotContain("STAN'S ARSENAL", Play.Screen());
        Run("key E");
        Tap("Close (Esc)");
        Assert.DoesNotContain("STAN'S ARSENAL", Play.Screen());
    }

    [Fact]
    public void BuyingPaysOnlyForWhatReachesThePockets()
    {
        Play.Load(33, 120);
        // $1,000 is short of the $1,800 gun, so the purchase is refused and nothing is taken, as
        // the later $3200 shows (5000 - 1800).
        Run("cash 1000");
        Shop();
        Tap("Buy $1,800");
        Assert.Equal("Compact 9 costs $1,800. You've got $1,000 cash on you.", Toast());
        Run("cash 5000");
        Tap("Buy $1,800");
        Assert.Equal("Bought the Compact 9 for $1,800.", Toast());
        Assert.StartsWith("Cash $3200\n1: Compact 9 (ar_compact9) x1 [15]\n2: empty", Run("inv"));

        // Magazines go one to a slot, and buying stops at the first without cash, then without room.
        Tap("Ammo");
        // At $45 a magazine, $100 pays for two ($90) and leaves $10, which is short of a third.
        // The four-pack therefore buys what it can and says so, and the inventory shows each
        // magazine in its own slot.
        Run("cash 100");
        Tap("4 mags  $180");
        Assert.Equal("Bought 2 x Compact 9 Magazine for $90 (no room or cash for more).", Toast());
        Assert.StartsWith("Cash $10\n1: Compact 9 (ar_compact9) x1 [15]\n2: Compact 9 Magazine (ar_compact9_ammo) x1\n3: Compact 9 Magazine (ar_compact9_ammo) x1\n4: empty", Run("inv"));
        Tap("4 mags  $180");
        // The refusal quotes the pack's full $180, not the price of the single magazine that $10
        // also can't cover.
        Assert.Equal("Compact 9 Magazine costs $180. You've got $10 cash on you.", Toast());
        Run("cash 1000");
        // With $1,000 but room for only one, a single magazine is bought for $45, leaving $955.
        // The final inventory check confirms that neither of the full-hotbar refusals that follow
        // takes any money.
        FillPockets(1);
        Tap("4 mags  $180");
        Assert.Equal("Bought 1 x Compact 9 Magazine for $45 (no room or cash for more).", Toast());
        Tap("1 mag  $45");
        Assert.Equal("Your hotbar is full. Free up a slot for the Compact 9 Magazine.", Toast());
        Tap("Guns");
        Tap("Buy $1,800");
        Assert.Equal("Your hotbar is full. Free up a slot for the Compact 9.", Toast());
        Assert.StartsWith("Cash $955\n", Run("inv"));
        Close();
    }

    [Fact]
    public void WorkshopFitsTakesOffAndSwapsSights()
    {
        Play.Load(34, 120);
        // $10,000 covers the $600 red dot and the $1,500 scope: 10000 - 600 - 1500 = 7900, as the
        // next inventory shows.
        Run("cash 10000", "give ar_magnum 1", "give ar_compact9 1");
        Shop("Workshop");
        // The workshop lists every Arsenal gun the player carries, so the Compact 9 appears even
        // though the Magnum Hunter is the gun worked on.
        Assert.Contains("] Compact 9", Play.Screen());
        Tap("Magnum Hunter");
        Tap("Buy & fit $600");
        Assert.Equal("Red Dot Sight fitted to your Magnum Hunter.", Toast());
        Tap("Buy & fit $1,500");                                         // the scope takes the rail, the red dot comes off
        Assert.StartsWith("Cash $7900\n1: Magnum Hunter (ar_magnum) x1 [6]\n2: Compact 9 (ar_compact9) x1 [15]\n3: Red Dot Sight (ar_reddot) x1\n4: empty", Run("inv"));
        Assert.Contains("] 1 part fitted, Factory finish", Play.Screen());
        Assert.True(Shows(Pictured(), "Att_Scope"));
        // Fitting the red dot from slot 3 frees that slot, and the scope it replaces lands in slot
        // 4, the first empty slot after it.
        Tap("Fit");                                                      // the red dot from the pockets: the scope comes off
        Assert.Contains("3: empty\n4: Long Scope (ar_scope) x1", Run("inv"));
        Assert.True(Shows(Pictured(), "Att_RedDot") && !Shows(Pictured(), "Att_Scope"));

        // No room: nothing comes off, not even for a swap.
        FillPockets(0);
        Tap("Take off");
        Assert.Equal("Your hotbar is full. Free up a slot for the Red Dot Sight.", Toast());
        Tap("Fit");
        Assert.Equal("Your hotbar is full. Free up a slot for the Red Dot Sight.", Toast());
        Assert.Contains("4: Long Scope (ar_scope) x1", Run("inv"));
        Close();
        // Equipping after the shop closes shows that the loadout is carried by the held gun, not
        // only by the shop's picture.
        Run("equip 1");
        Assert.True(Shows(Held(), "Att_RedDot") && !Shows(Held(), "Att_Scope"));
    }

    [Fact]
    public void PaintIsBoughtOncePerGunAndShowsInPictureHandAndRack()
    {
        Play.Load(35, 120);
        Run("cash 3000", "give ar_rack 1", "give ar_compact9 1");
        PlaceRack(1);
        // The gun, given after the rack and so in slot 2, goes onto the placed rack. That leaves
        // the player carrying no Arsenal gun, so the workshop has to find this one on the rack.
        Run("lookat ar_rack", "key E", "storage-put 2 1", "key Escape", "frames 3");
        Shop("Workshop");
        Assert.Contains("] Compact 9", Play.Screen());                   // owned on the rack
        Tap("Cherry Red");
        // $3,000 less the $1,500 Cherry Red leaves $1,500, which is short of Gold's $6,000.
        // Choosing Cherry Red again after Factory costs nothing because the finish is now owned.
        Assert.Equal("Your Compact 9 now has the Cherry Red finish.", Toast());
        Tap("Factory");
        Tap("Cherry Red");                                               // owned now: free
        Assert.Contains("] Owned", Play.Screen());
        Tap("Gold");
        Assert.Equal("The Gold finish costs $6,000. You've got $1,500 cash on you.", Toast());
        // The refused Gold leaves the picture on the cherry skin.
        Assert.Equal("ar_skin_cherry_body", Paint(Pictured()));
        Close();
        // The rack shows its own copy of the gun under the name ar_RackGun, and it must carry the
        // same finish as the gun in the shop.
        var rackGun = UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "ar_RackGun");
        Assert.Equal("ar_skin_cherry_body", Paint(rackGun));
        Run("goto 0 0 3", "lookat ar_rack", "key E", "storage-take 1 1", "key Escape", "frames 3", "equip 1");
        // The paint sits on the AR_Model child, because the donor's own Body renderer is hidden on
        // Arsenal guns.
        Assert.Equal("ar_skin_cherry_body", Paint(Find(Held(), "AR_Model")));
        Assert.StartsWith("Cash $1500\n", Run("inv"));
    }

    [Fact]
    public void LoadoutsComeBackWithTheSaveOnly()
    {
        Play.Load(36, 120);
        Run("cash 5000", "give ar_compact9 1");
        Shop("Workshop");
        // $2,500 buys and fits the part that later shows on the held gun as Att_Suppressor.
        Tap("Buy & fit $2,500");
        Tap("Blackout");
        Close();
        Run("save");
        // The saved row for the Compact 9 must already hold the fitted part and the blackout
        // finish at the moment of saving.
        Assert.Contains("ar_compact9||1|0|0|0|blackout|", SaveData(36));
        Shop("Workshop");
        Tap("Take off");                                                 // not saved: gone after the reload
        Close();
        // Going to the menu and loading again drops the unsaved Take off, so the fitted suppressor
        // and the owned finish both come back from the save.
        Run("menu", "load 36", "frames 60");
        Shop("Workshop");
        Assert.Contains("] 1 part fitted, Blackout finish", Play.Screen());
        Assert.Contains("] Owned", Play.Screen());
        Close();
        Run("equip 1");
        Assert.True(Shows(Held(), "Att_Suppressor"));
        Assert.Equal("ar_skin_blackout_body", Paint(Find(Held(), "AR_Model")));
    }

    [Fact]
    public void ArsenalApiListsTheGunsForOtherParts()
    {
        Play.Load(37, 60);
        var rows = Api.NpcGuns();
        // Only the first row's position is asserted, as the Compact 9. The other rows are checked
        // just for being present anywhere in the list.
        Assert.Equal("ar_compact9|Compact 9|Pistol|1800|45|0", rows[0]);
        Assert.Contains("ar_snub|Snub Nose|Revolver|900|65|1", rows);
        Assert.Contains("ar_rifle|Assault Rifle|Rifle|15000|48|2", rows);
        // Only Arsenal guns have a path and an item id: the game's own m1911 and revolver give
        // null for both.
        Assert.Equal(("WoodArsenal/ar_rifle", null), (Api.NpcPath("ar_rifle"), Api.NpcPath("m1911")));
        Assert.Equal(("ar_snub", null), (Api.ItemId("ar_snub"), Api.ItemId("revolver")));
        // A part handing an NPC the path gets the Arsenal gun in its hand.
        var held = GameObject.Find("Anna").GetComponent<NPC>().Avatar.SetEquippable(Api.NpcPath("ar_rifle"));
        Assert.NotNull(Find(held.transform, "AR_HandModel"));
    }

    [Fact]
    public void DevKeysDoWhatTheySay()
    {
        // In a game of its own: the keys change settings that last the session.
        string o = Play.Restart(null, "load 38", "frames 120", "ctrl N", "inv",
            "pref Arsenal DevKeys true", "ctrl T", "inv", "equip 1", "goto 0 0 3", "lookat WarehouseWall", "click 960 540", "frames 3", "equip 0", "ctrl F",
            "menu", "load 38", "frames 60", "ctrl M", "inv", "equip 3", "ctrl Q", "ctrl H", "ctrl Q", "ctrl H",
            "ctrl Delete", "ctrl Delete", "ctrl K", "frames 30", "ctrl H", "ctrl K", "ctrl K", "frames 30", "ctrl H",
            "ctrl Y", "find ar_SelfieCam", "ctrl Y", "ctrl LeftArrow", "ctrl H", "ctrl Comma", "ctrl Equals",
            "menu", "load 38", "frames 60", "ctrl N", "ctrl N", "inv", "ctrl Z", "screen", "key Escape", "frames 3", "goto 10 0 -10", "ctrl End", "screen");
        // Multiline makes ^ and $ match at line starts and ends. A \n inside a pattern demands
        // that the lines follow one another, while (.*\n)* allows any lines between them.
        void Has(string pattern) => Assert.Matches(new Regex(pattern, RegexOptions.Multiline), o);
        Has(@"Cash \$1000\n1: empty\n2: empty");                               // off by default: Ctrl+N gave nothing
        // Once DevKeys is on, Ctrl+T fills slots 1 to 7 with a rack and the six parts, in this
        // order.
        Has(@"^1: Gun Rack \(ar_rack\) x1\n2: Red Dot Sight .*\n3: Long Scope .*\n4: Suppressor .*\n5: Laser Sight .*\n6: Foregrip .*\n7: Extended Mag Kit .*\n8: empty");
        Has(@"Dev: 6 guns on the nearest rack\.");
        Has(@"^1: Auto Pistol \(ar_autopistol\) x1 \[17\]\n2: Auto Pistol Magazine .*\n3: Draco .*\n4: Draco Magazine .*\n5: ARP .*\n6: ARP Magazine");
        Has(@"Dev: long guns reload a round at a time\.\n.*Dev: Draco: ammo 30/30, aim 0\.00, .* reload Individual, mag item 'ar_draco_ammo', dmg 46, cd 0\.1, spread 3-15");
        Has(@"Dev: long guns reload a magazine at a time\.\n.*Dev: Draco: .* reload Magazine,");
        Has(@"Dev: full auto by calling Fire\.\n.*Dev: full auto by queueing shots\.");
        Has(@"Dev: aim button held down, aiming down the sights on\.\n(.*\n)*.*Dev: Draco: ammo 30/30, aim 1\.00");
        Has(@"Dev: aim button let go, .*\n.*Dev: Draco: ammo 30/30, aim 0\.00");
        Has(@"Dev: selfie camera on\.(.*\n)*ar_SelfieCam at .*, active True\.\n.*Dev: selfie camera off\.");
        // The offset line is printed first, and the model-position line must come somewhere after
        // it.
        Has(@"Dev: Shotgun offset \(-0\.005f, 0\.000f, 0\.000f\) tilt \(0\.0f, 0\.0f, 0\.0f\) size 1\.000f\.(.*\n)*.*Dev: model at \(-0\.");
        // Each size step adds 0.030: 1.000 becomes 1.030 on the next line.
        Has(@"Dev: Shotgun offset \(-0\.005f, 0\.000f, 0\.000f\) tilt \(0\.0f, -1\.0f, 0\.0f\) size 1\.000f\.\n.*size 1\.030f\.");
        Has(@"Dev: guns 1-2 given\.\n.*Dev: guns 3-4 given\.");
        Has(@"^8: Machine Pistol Magazine \(ar_machinepistol_ammo\) x1");
        Has(@"\] STAN'S ARSENAL");
        Has(@"\] \[E\] Stan's Arsenal: guns, ammo and parts\s*$");      // Ctrl+End: back in front of Stan's display
    }
}
