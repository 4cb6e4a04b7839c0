/*
 * Registers a MelonLoader mod that adds guns, gun parts and a wall gun rack to the game, and
 * drives their per-frame logic. OnInitializeMelon injects RackSlots into IL2CPP, hooks the host's
 * load and unload callbacks, creates the price and controller-button preferences, adds a catalog
 * item for each part plus the rack, wires the rack handlers into Kit and applies the Harmony
 * patches. Host.Ok is set only if all of those steps finish. The update and GUI methods return
 * early until the host is ready, and they wrap subsystems in try/catch so one failure does not
 * stop the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using S2_AR.ElleFen;
using S2_AR.WoodKit;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppSteamworks;

[assembly: MelonInfo(typeof(ArsenalMod.ArsenalCore), "Arsenal", "1.0.0", "EldeLio")]

namespace ArsenalMod
{
    public sealed class ArsenalCore : MelonMod
    {
        /// <summary>
        /// Base price given to the Gun Rack catalog entry.
        /// </summary>
        internal const float RackPrice = 1000f;
        /// <summary>
        /// Stays null until OnInitializeMelon creates it; until then PriceMult falls back to 1.
        /// </summary>
        private static MelonPreferences_Entry<float> _price;
        /// <summary>
        /// Once-per-load flags for the icon coroutine and the where-to-find-Stan notice; Loaded
        /// clears both.
        /// </summary>
        private static bool _iconsAsked, _toldWhere;
        /// <summary>
        /// True reloads long guns a magazine at a time, false a round at a time; Ctrl+Q flips it
        /// and calls Loadouts.Changed.
        /// </summary>
        internal static bool MagReload = true;
        /// <summary>
        /// Running index into Guns.All for the N dev key: it grows by 2 per press, is wrapped with
        /// modulo and is never reset.
        /// </summary>
        private static int _devGive;
        /// <summary>
        /// Kept so DevToggleAim can patch with the same Harmony instance later.
        /// </summary>
        internal static HarmonyLib.Harmony H;
        /// <summary>
        /// Read each time it is called, so a changed preference value shows up on the next read.
        /// </summary>
        internal static float PriceMult => _price?.Value ?? 1f;
        /// <summary>Full auto calls Fire directly instead of queueing shots; a dev key toggles it.</summary>
        internal static bool AutoDirect;

        /// <summary>
        /// The order matters: the type injection comes first, and Host.Ok is the last step, so any
        /// exception leaves it unset and only an error is logged.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                // An injected IL2CPP type must be registered before any instance is created; the
                // interface list lets game code treat a RackSlots as an IItemSlotOwner.
                ClassInjector.RegisterTypeInIl2Cpp<RackSlots>(new RegisterTypeOptions
                    { Interfaces = new Il2CppInterfaceCollection(new[] { typeof(IItemSlotOwner) }) });

                // Hands Loaded and Unloaded to the host as callbacks.
                Host.Init(this, "Arsenal", "Arsenal", "ar_", null, Loaded, Unloaded);
                // Loadouts are written through the BeforeSave event.
                FortifyApi.BeforeSave += Loadouts.Save;

                // The price knob: one number, applied to Stan's prices and the parts.
                _price = MelonPreferences.GetCategory("Arsenal").CreateEntry("PriceMultiplier", 1f,
                    "Price multiplier", "Multiplies every price at Stan's Arsenal (1 = normal, 0 = free).");
                // Kit reads the multiplier through this delegate rather than a copied value.
                Kit.PriceMultiplier = () => PriceMult;

                // Reuses the category if it already exists and creates it otherwise.
                var cat = MelonPreferences.GetCategory("ArsenalController") ??
                          MelonPreferences.CreateCategory("ArsenalController", "Arsenal: controller buttons");
                var padUse = cat.CreateEntry("InteractButton", "buttonWest", "Interact button",
                    "Controller button for Stan's shop and the gun rack (your interact key on keyboard). " +
                    "Names: buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder, " +
                    "leftStickPress, rightStickPress, dpad/up, dpad/down, dpad/left, dpad/right, start, select. None to turn it off.");
                var padBench = cat.CreateEntry("WorkbenchButton", "buttonNorth", "Workbench button",
                    "Controller button that opens the workbench at a gun rack (R on keyboard).");
                // Maps a keyboard key to a controller button name: the use key gives padUse's
                // value, R gives padBench's value, and any other key gives null.
                Keys.PadFor = key =>
                    key == FortifyApi.UseKey ? padUse.Value :
                    key == KeyCode.R ? padBench.Value : null;

                // Each part becomes a ground-placed, unsold catalog item stacking to 5; BuildModel
                // captures p and copies a fresh model on every call.
                foreach (var p in Parts.All)
                {
                    Catalog.Add(new ItemSpec
                    {
                        Id = p.Id, Name = p.Name, Kind = PlaceKind.Ground, Price = p.Price, RotateStep = 0,
                        StackLimit = 5, NotSold = true, IconColor = new Color(0.10f, 0.10f, 0.12f),
                        Description = p.Blurb + " Fit it at a Gun Rack's workbench or at Stan's.",
                        BuildModel = () => ArsModels.Copy(p.Model),
                        // The magazine's icon model is turned a quarter round.
                        IconModel = p.Model == "AR_MagItem"
                            ? () => { var m = ArsModels.Copy(p.Model); m.transform.rotation = Quaternion.Euler(0, 90, 0); return m; }
                            : null
                    });
                    // Placing a part goes through HoldingPart, which only supplies a hint.
                    Kit.CustomPlace[p.Id] = HoldingPart;
                }

                // The rack: a walnut wall display.
                Catalog.Add(new ItemSpec
                {
                    Id = "ar_rack", Name = "Gun Rack", Kind = PlaceKind.Wall, Price = RackPrice,
                    RotateStep = 0, StackLimit = 2, NotSold = true, IconColor = new Color(0.3f, 0.18f, 0.08f),
                    BuildModel = () =>
                    {
                        var m = ArsModels.Copy("AR_Rack");
                        // The box is 1.12 wide, 1.30 tall and 0.14 deep, centred 0.07 forward, so
                        // it covers the rack standing out from the wall.
                        var col = m.AddComponent<UnityEngine.BoxCollider>();
                        col.center = new Vector3(0, 0.02f, 0.07f);
                        col.size = new Vector3(1.12f, 1.30f, 0.14f);
                        return m;
                    },
                    Description = "A walnut wall rack for six guns, with a workbench. Press E to put guns in or take them out, R to fit parts and paint."
                });
                // The use, create, remove and pick-up rules for the rack are all delegated to
                // Rack.
                Kit.Use["ar_rack"] = Rack.TryUse;
                Kit.Created += Rack.OnCreated;
                Kit.Removed += Rack.OnRemoved;
                Kit.CanPickUp = Rack.CanPickUp;
                // Kit sees itself as busy while the Arsenal screen is open.
                Kit.Busy = () => ArsenalScreen.Open;
                Kit.DevGiveKey = KeyCode.F12;

                // Stored before patching so later dev toggles reuse it.
                H = HarmonyInstance;
                Held.Patch(HarmonyInstance);
                Held.PatchReload(HarmonyInstance);
                AvatarGuns.Patch(HarmonyInstance);
                Ads.Patch(HarmonyInstance);
                // Reached only if every step above succeeded.
                Host.Ok = true;
                LoggerInstance.Msg("Arsenal loaded. Stan's display is next to him at the warehouse.");
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Arsenal couldn't start: " + e.Message +
                    ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Loads the save's loadouts and clears the once-flags, so icons are rendered again and the
        /// notice is checked again for this save.
        /// </summary>
        private static void Loaded()
        {
            Loadouts.Load();
            _iconsAsked = false;
            _toldWhere = false;
        }

        /// <summary>
        /// Closes the screen first, then clears per-save state in every subsystem.
        /// </summary>
        private static void Unloaded()
        {
            ArsenalScreen.Close();
            Held.Reset();
            AvatarGuns.Reset();
            Ads.Reset();
            Stan.Reset();
            Rack.Reset();
            Preview.Unload();
            Loadouts.Unload();
        }

        // ----------------------------------------------------------------- Held parts

        private static bool HoldingPart(ItemSpec s, Camera cam, Player pl, out string hint)
        {
            // Always returns true, with a hint naming where the part can be fitted.
            hint = s.Name + ": fit it to a gun at a Gun Rack's workbench, or at Stan's Arsenal.";
            return true;
        }

        // --------------------------------------------------------------------- Life

        public override void OnUpdate()
        {
            // Runs every frame before the host check, with any exception ignored.
            try { GunFactory.TryMake(); } catch { }
            // A false result skips all the game-side updates for this frame.
            if (!Host.Update()) return;

            try { Ui.Capture(); } catch { }

            try
            {
                // Starts the icon coroutine once per load, as soon as the gun factory is ready.
                if (!_iconsAsked && GunFactory.Ready)
                {
                    _iconsAsked = true;
                    MelonCoroutines.Start(Icons());
                }
                Held.Update();
                AvatarGuns.Update();
                Stan.Update();
                TellWhereOnce();
                Rack.Update();
                ArsenalScreen.Update();

                // Dev keys work only when FortifyApi.DevKeys is on and either Ctrl key is held.
                if (FortifyApi.DevKeys && (FortifyApi.KeyHeld(KeyCode.LeftControl) || FortifyApi.KeyHeld(KeyCode.RightControl)))
                    DevKeys();
            }
            catch (Exception e)
            {
                // Logs at most one warning per 30 seconds of unscaled time; since _warnedAt starts
                // at -100, the first warning is logged at once.
                float now = Time.unscaledTime;
                if (now - _warnedAt > 30f) { _warnedAt = now; LoggerInstance.Warning("Arsenal: " + e.Message); }
            }
        }

        public override void OnLateUpdate()
        {
            if (!Host.Ok) return;
            try { Ads.LateUpdate(); } catch { }
        }

        private static float _warnedAt = -100f;

        /// <summary>
        /// The flag limits the check to once per load, and the stored "WhereTold" value keeps the
        /// notice from being shown again once it has been set.
        /// </summary>
        private static void TellWhereOnce()
        {
            if (!_toldWhere && FortifyApi.DataReady && Stan.Here)
            {
                _toldWhere = true;
                if (FortifyApi.GetData("WhereTold") != "1")
                {
                    FortifyApi.Notify("Arsenal", "Stan sells the new guns at the warehouse. His display is right next to him: walk up and press E.");
                    FortifyApi.SetData("WhereTold", "1");
                }
            }
        }

        // --------------------------------------------------------------------- Dev

        private static void DevKeys()
        {
            // Gives the next two guns in order, wrapping around. With 5 guns and _devGive at 4, it
            // gives the guns at index 4 and 0. Guns with Rounds come with 20 ammo, and the others
            // come with 1 ammo item.
            if (FortifyApi.KeyDown(KeyCode.N))
            {                            // the next two guns each time
                for (int k = 0; k < 2; k++)
                {
                    GunSpec s = Guns.All[(_devGive + k) % Guns.All.Count];
                    GunFactory.Give(s.Id, 1);
                    GunFactory.Give(s.AmmoId, s.Rounds ? 20 : 1);
                }
                Kit.Log?.Msg($"Dev: guns {(_devGive % Guns.All.Count) + 1}-{(_devGive % Guns.All.Count) + 2} given.");
                _devGive += 2;
            }
            if (FortifyApi.KeyDown(KeyCode.M))
            {
                foreach (string id in new[] { "ar_autopistol", "ar_draco", "ar_arp" })
                {
                    // Unknown ids are skipped.
                    GunSpec s = Guns.Get(id);
                    if (s == null) continue;
                    GunFactory.Give(s.Id, 1);
                    GunFactory.Give(s.AmmoId, 1);
                }
                Kit.Log?.Msg("Dev: the Auto Pistol, Draco and ARP given.");
            }
            if (FortifyApi.KeyDown(KeyCode.T)) { GunFactory.Give("ar_rack", 1); foreach (var p in Parts.All) GunFactory.Give(p.Id, 1); Kit.Log?.Msg("Dev: a rack and the parts given."); }
            if (FortifyApi.KeyDown(KeyCode.Z)) ArsenalScreen.ShowShop();
            // Teleports the player 2.4 units in front of Stan and 0.1 up, facing him.
            if (FortifyApi.KeyDown(KeyCode.End) && Stan.Here)
            {                      // back to Stan
                try { PlayerSingleton<PlayerMovement>.Instance.Teleport(Stan.Spot + Stan.Front * 2.4f + Vector3.up * 0.1f,
                      Quaternion.LookRotation(-Stan.Front, Vector3.up), true); } catch { }
            }
            if (FortifyApi.KeyDown(KeyCode.H)) DevInfo();
            if (FortifyApi.KeyDown(KeyCode.Y)) AvatarGuns.DevSelfie();
            if (FortifyApi.KeyDown(KeyCode.K)) Ads.DevToggleAim(H);
            if (FortifyApi.KeyDown(KeyCode.Delete)) { AutoDirect = !AutoDirect; Kit.Log?.Msg("Dev: full auto by " + (AutoDirect ? "calling Fire" : "queueing shots") + "."); }
            if (FortifyApi.KeyDown(KeyCode.Q)) { MagReload = !MagReload; Loadouts.Changed(); Kit.Log?.Msg("Dev: long guns reload " + (MagReload ? "a magazine at a time" : "a round at a time") + "."); }
            if (FortifyApi.KeyDown(KeyCode.F)) Rack.DevFill();
            // Arrow keys move the model 0.005 on x/y, PageUp/PageDown move it 0.01 on z,
            // Minus/Equals scale it by 0.97/1.03, and ;/'/,/. turn it 1 degree. If both scale keys
            // are pressed in one frame, Equals wins because it is checked last.
            GunSpec hs = Held.Spec;
            if (hs != null && Held.Weapon != null)
            {
                // One tap nudges, rotates or scales the held gun's model.
                Vector3 step = Vector3.zero;
                if (FortifyApi.KeyDown(KeyCode.LeftArrow)) step.x -= 0.005f;
                if (FortifyApi.KeyDown(KeyCode.RightArrow)) step.x += 0.005f;
                if (FortifyApi.KeyDown(KeyCode.UpArrow)) step.y += 0.005f;
                if (FortifyApi.KeyDown(KeyCode.DownArrow)) step.y -= 0.005f;
                if (FortifyApi.KeyDown(KeyCode.PageUp)) step.z += 0.010f;
                if (FortifyApi.KeyDown(KeyCode.PageDown)) step.z -= 0.010f;
                float grow = 1f;
                if (FortifyApi.KeyDown(KeyCode.Minus)) grow = 0.97f;
                if (FortifyApi.KeyDown(KeyCode.Equals)) grow = 1.03f;
                Vector3 rot = Vector3.zero;
                if (FortifyApi.KeyDown(KeyCode.Semicolon)) rot.x -= 1;
                if (FortifyApi.KeyDown(KeyCode.Quote)) rot.x += 1;
                if (FortifyApi.KeyDown(KeyCode.Comma)) rot.y -= 1;
                if (FortifyApi.KeyDown(KeyCode.Period)) rot.y += 1;
                // Nudge is called only when some key changed something this frame.
                if (step != Vector3.zero || rot != Vector3.zero || grow != 1f)
                    GunFactory.Nudge(hs.Donor, step, rot, grow, Held.Weapon.transform);
            }
        }

        /// <summary>
        /// Logs the held weapon's live ammo, aim, spread and reload state, plus where its model
        /// sits.
        /// </summary>
        private static void DevInfo()
        {
            Equippable_RangedWeapon w = Held.Weapon;
            if (w == null) { Kit.Log?.Msg("Dev: not holding an Arsenal gun."); return; }
            try
            {
                Kit.Log?.Msg($"Dev: {Held.Spec.Name}: ammo {w.Ammo}/{w.MagazineSize}, aim {w.Aim:0.00}, accuracy {w.Accuracy:0.00}, since fire {w.TimeSinceFire:0.00}, reloading {w.IsReloading}, cocked {w.IsCocked}, reload {w.ReloadType}, mag item '{w.Magazine?.ID}', dmg {w.Damage}, cd {w.FireCooldown}, spread {w.MinSpread}-{w.MaxSpread}, fov {w.MaxAimFOVReduction}, auto {(AutoDirect ? "Fire()" : "queue")}, pos {w.transform.localPosition}.");
                // The model's position is logged only if an AR_Model child is found.
                Transform m = ArsModels.Find(w.transform, "AR_Model");
                if (m != null) Kit.Log?.Msg($"Dev: model at {m.localPosition} scale {m.localScale.x:0.###} under '{m.parent?.name}'.");
            }
            catch (Exception e) { Kit.Log?.Msg("Dev: " + e.Message); }
        }

        // ---------------------------------------------------------------- Drawing

        public override void OnGUI()
        {
            // Draws nothing until the mod has loaded and a game is in progress.
            if (!Host.Ok || !FortifyApi.InGame) return;
            try { Ads.DevCheck(); } catch { }
            try
            {
                // While the screen is open, the return skips held-gun drawing and both hints.
                if (ArsenalScreen.Open) { ArsenalScreen.Draw(); return; }
                Held.Draw();
            }
            catch { }
            // Stan's hint takes priority over the host's hint.
            if (Stan.Hint != null) FortifyApi.Hint(Stan.Hint);
            else Host.DrawHint();
        }

        // ------------------------------------------------------------------ Icons

        private static IEnumerator Icons()
        {
            // Up to six passes; a pass that leaves weak icons waits and tries again.
            for (int pass = 0; pass < 6; pass++)
            {
                // The first pass waits 10 seconds and later passes wait 6; unscaled time keeps the
                // wait going while the game is paused.
                float wait = Time.unscaledTime + (pass == 0 ? 10f : 6f);
                while (Time.unscaledTime < wait) yield return null;
                // An exception leaves weak at 0, which also ends the passes.
                int weak = 0;
                try { weak = GunFactory.RenderIcons(); }
                catch (Exception e) { Kit.Log?.Warning("Arsenal: icons (" + e.Message + ")."); }
                // Stops once a pass reports no weak icons; otherwise it tries again, up to six
                // passes.
                if (weak == 0) break;
            }
        }
    }
}
