using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;
using S2_AR.ElleFen;
using S2_AR.WoodKit;

[assembly: MelonInfo(typeof(BlowDartMod.BlowCore), "Blow Dart", "1.0.0", "EldeLio")]

namespace BlowDartMod
{
    // Blow Dart: a bamboo blow dart that shoots darts dosed with a product from your pockets and makes whoever you hit trip out.

    public sealed class BlowCore : MelonMod
    {
        internal const float GunPrice = 450f;          // how much Stan The Arms Dealer sells the blow dart for
        internal const float DartPrice = 8f;           // how much a pack of darts costs
        // Prices for the dart vials.
        internal const float KetaminePrice = 60f;
        internal const float DxmPrice = 35f;
        internal const float SalviaPrice = 45f;
        internal const float CarfentanilPrice = 90f;
        // Price multiplier (1 normal ... 0 free), shown in the shop. Applies after a game restart.
        private static MelonPreferences_Entry<float> _price;
        private static MelonPreferences_Entry<float> _length;
        private static MelonPreferences_Entry<bool> _effects;
        /// <summary>
        /// Negative values clamp to 0 (free). A missing entry counts as 1, e.g. -0.5 gives 0 and
        /// 1.5 gives one and a half times the price.
        /// </summary>
        internal static float PriceMult { get { return Mathf.Max(0f, _price?.Value ?? 1f); } }
        internal static KeyCode SwitchKey = KeyCode.R;     // R: cycles what's loaded
        internal static KeyCode PartsKey  = KeyCode.G;     // G: the attachments window (not T: the game opens your texts with T)
        private static float _warnedAt = -100f;

        public override void OnInitializeMelon()
        {
            try
            {
                Host.Init(this, "BlowDart", "Blow Dart", "bd_", null, () =>
                {
                    Sfx.Prewarm();                              // load its sounds before you're holding the dart
                    Attach.Load();                              // and put back any attachments from your last save
                }, Unloaded);
                // Subscribed once here, so the attachments are written on every game save.
                FortifyApi.BeforeSave += Attach.Save;           // save the attachments with the game
                // Evaluated on each check, so it follows the windows as they open and close.
                Kit.Busy = () => Shop.Open || Attach.Open;          // windows open: skip pickup presses
                MelonPreferences_Category pref = MelonPreferences.GetCategory("BlowDart");
                _price = pref.CreateEntry<float>("PriceMultiplier", 1f, "Price multiplier",
                    "Multiplies Stan's prices for the blow dart and darts (1 = normal, 0 = free). Applies after a game restart.");
                _length = pref.CreateEntry<float>("TripLength", 1f, "Trip length",
                    "How long people trip after a dart (1 = normal, 2 = twice as long).");
                _effects = pref.CreateEntry<bool>("ProductEffects", true, "Product effects",
                    "ON (default): the darted person also gets your product's own effects (glowing, floating, long neck...). OFF: just the trip.");
                MelonPreferences_Entry<string> switchKeyPref = pref.CreateEntry<string>("SwitchDoseKey", "R", "Switch dose key",
                    "Key that cycles which product is loaded on the darts.");
                MelonPreferences_Entry<string> partsKeyPref = pref.CreateEntry<string>("AttachmentsKey", "G", "Attachments key",
                    "Key that opens the blow dart attachments (Arsenal parts). Not T: the game opens your texts with T.");
                // One-time move, so people with the old default (T) get the new one (G). They can still set it back to T.
                MelonPreferences_Entry<bool> moved = pref.CreateEntry<bool>("AttachmentsKeyMoved", false, "Attachments key moved off T", "Set by the mod. Leave it.", true);
                if (!moved.Value)
                {
                    if (string.Equals((partsKeyPref.Value ?? "").Trim(), "T", StringComparison.OrdinalIgnoreCase)) partsKeyPref.Value = "G";
                    // The flag is set whether or not the key was changed, so the move runs once
                    // only. A T chosen later by the player is never overwritten.
                    moved.Value = true;
                    // Saved straight away so the flag sticks even if the game closes before
                    // preferences are written.
                    try { pref.SaveToFile(false); } catch { }
                }
                SwitchKey = Keys.Parse(switchKeyPref.Value, KeyCode.R);
                PartsKey = Keys.Parse(partsKeyPref.Value, KeyCode.G);
                // Controller buttons for the same two actions. Default is the D-pad.
                MelonPreferences_Entry<string> padDose = pref.CreateEntry<string>("SwitchDoseButton", "dpad/right", "Switch dose button (controller)", "Controller button that cycles the loaded dose. Names: buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder, dpad/up, dpad/down, dpad/left, dpad/right. None to turn it off.");
                MelonPreferences_Entry<string> padAttach = pref.CreateEntry<string>("AttachmentsButton", "dpad/up", "Attachments button (controller)", "Controller button that opens the blow dart attachments.");
                // Pad buttons are matched by key value. If SwitchKey and PartsKey are set to the
                // same key, the dose button wins and the attachments button is never returned.
                Keys.PadFor = k => k == SwitchKey ? padDose.Value : k == PartsKey ? padAttach.Value : null;
                Kit.PriceMultiplier = () => PriceMult;
                Kit.DevGiveKey = KeyCode.Alpha9;

                FortifyApi.SetNotifyIcon("bd_blowgun");

                // ---- the gun, a crate of darts, and the four loads ----

                Catalog.Add(new ItemSpec
                {
                    Id = "bd_blowgun", Name = "Blow Dart", Kind = PlaceKind.Ground, Price = GunPrice, RotateStep = 0f, StackLimit = 1,
                    NotSold = true,                       // Stan's: sold by the arms dealer at the warehouse
                    IconColor = new Color(0.64f, 0.52f, 0.29f),   // the bamboo
                    BuildModel = BdModels.Blowgun,
                    IconModel = () =>
                    {
                        // a pivot for the tilt, and the gun offset so it sits round the middle
                        GameObject icon = new GameObject("bd_BlowgunIcon");
                        GameObject g = BdModels.Blowgun();
                        g.transform.SetParent(icon.transform, false);
                        g.transform.localPosition = new Vector3(-0.48f, 0f, 0f);   // centre the body on the pivot
                        g.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);  // barrel along the icon's length
                        icon.transform.rotation = Quaternion.Euler(0f, 0f, 32f);   // a little tilt so it doesn't look flat
                        return icon;
                    },
                    // Built after SwitchKey is parsed, so it names the configured key. A key
                    // changed later shows up here only after a restart.
                    Description = "A bamboo blow dart. Equip it, load a dose with " + SwitchKey + " (weed, shrooms, meth or coke from your pockets, plus LSD, opioids, PCP, ketamine, DXM or salvia with the EldeLio labs) and shoot people, cops included, to make them trip out. Takes Arsenal attachments.",
                });
                Catalog.Add(new ItemSpec
                {
                    Id = "bd_darts", Name = "Darts", Kind = PlaceKind.Ground, Price = DartPrice, RotateStep = 0f, StackLimit = 30,
                    NotSold = true,                       // Stan's too
                    IconColor = new Color(0.86f, 0.76f, 0.45f),   // pale bamboo
                    BuildModel = BdModels.DartPack,
                    Description = "Darts for the Blow Dart. Each shot uses one dart and one of the product you've loaded.",
                });

                // Dart solutions: a small vial of each load.
                (string Id, string Name, Dose Kind, float Price, string Desc)[] loads = new[]
                {
                    (Compat.KetamineId, "Ketamine Vial", Dose.Ketamine, KetaminePrice, "A dart dose. Whoever you hit sinks into the floor and leaves their body for a while."),
                    (Compat.DxmId, "DXM Syrup", Dose.Dxm, DxmPrice, "A dart dose of cough syrup. Whoever you hit goes full robot: jerky moves and beep boop."),
                    (Compat.SalviaId, "Salvia Extract", Dose.Salvia, SalviaPrice, "A dart dose. A short, wild trip: they hit the ground, spin, and think they're a zipper."),
                    (Compat.CarfentanilId, "Carfentanil Vial", Dose.Carfentanil, CarfentanilPrice, "The strongest opioid dart. Whoever you hit drops on the spot and sleeps it off, snoring."),
                };
                // All four vials share the same ground placement and stack of 20; only id, name,
                // price, tint and model differ.
                foreach ((string vid, string vname, Dose vd, float vprice, string vdesc) in loads)
                {
                    Catalog.Add(new ItemSpec
                    {
                        Id = vid, Name = vname, Kind = PlaceKind.Ground, Price = vprice, RotateStep = 0f, StackLimit = 20,
                        NotSold = true, IconColor = Compat.Tint(vd),
                        BuildModel = () => BdModels.Vial(vd),
                        Description = vdesc,
                    });
                    // Each vial id gets its own in-hand placement; the gun and darts get theirs
                    // below.
                    Kit.CustomPlace[vid] = Gun.HoldingVial;          // vials: held in hand
                }

                Kit.CustomPlace["bd_blowgun"] = Gun.Holding;
                Kit.CustomPlace["bd_darts"] = Gun.HoldingDarts;

                // Set only once every item is registered. If anything above throws, it stays false
                // and OnLateUpdate and OnGUI do nothing.
                Host.Ok = true;
                string labs = (Compat.LsdLab ? " LSD Lab" : "") + (Compat.PoppyLab ? " Poppy Lab" : "") + (Compat.AngelDustLab ? " Angel Dust Lab" : "") + (Compat.Arsenal ? " Arsenal" : "");
                // Each lab name carries its own leading space, so the list reads cleanly and is
                // empty when no pack is present.
                LoggerInstance.Msg("Blow Dart loaded (works with:" + labs + ", weed, shrooms, ketamine, DXM, salvia and carfentanil). Stan, the arms dealer at the warehouse, has a crate of blow darts.");
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Blow Dart couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Passed to Host.Init as the unload callback. It resets every static module so nothing
        /// carries over into the next load.
        /// </summary>
        private static void Unloaded()
        {
            Shop.Close();
            Attach.Reset();
            StanCrate.Reset();
            Gun.Reset();
            Darts.Reset();
            Trips.Reset();
            Fx.Clear();
        }

        // ---------------- per-frame ----------------

        public override void OnUpdate()
        {
            if (!Host.Update()) return;
            try { Ui.Capture(); } catch { }

            try
            {
                // Read every frame, so trip length and effects apply as soon as the preference
                // changes, unlike the price multiplier.
                Trips.LengthMult = _length?.Value ?? 1f;
                Trips.ProductEffects = _effects?.Value ?? true;

                StanCrate.Update();
                Shop.Update();
                Attach.Update();
                Gun.Update();
                Darts.Update();
                Trips.Update();
                Fx.Update();

                // Dev: Ctrl+9 gives a gun and a crate of darts; Ctrl+0, with Stan's crate in the world, puts you there.
                bool devMod = FortifyApi.KeyHeld(KeyCode.LeftControl) || FortifyApi.KeyHeld(KeyCode.RightControl);
                if (FortifyApi.DevKeys && devMod && FortifyApi.KeyDown(KeyCode.Alpha9))
                {
                    Compat.Give("bd_blowgun", 1); Compat.Give("bd_darts", 30);
                    Kit.Log?.Msg("Dev: a blow dart and 30 darts.");
                }
                if (FortifyApi.DevKeys && devMod && FortifyApi.KeyDown(KeyCode.Alpha0) && StanCrate.Here)   // Tp to Stan's crate
                {
                    // Stands the player 1.8 units out from the crate's front and 0.1 up, facing
                    // back toward it.
                    try { PlayerSingleton<PlayerMovement>.Instance.Teleport(StanCrate.Spot + StanCrate.Front * 1.8f + Vector3.up * 0.1f, Quaternion.LookRotation(-StanCrate.Front, Vector3.up), true); } catch { }
                }
            }
            catch (Exception e)
            {
                // At most one warning per 30 seconds of unscaled time, so pausing doesn't stretch
                // the gap. The -100 start lets the first error log at once.
                if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; LoggerInstance.Warning("Blow Dart: " + e.Message); }
            }
        }

        // LateUpdate: after Unity's animator
        public override void OnLateUpdate()
        {
            // Skipped until start-up has finished and while not in a game.
            if (!Host.Ok || !FortifyApi.InGame) return;
            try { Trips.LateUpdate(); } catch { }
        }

        // ---------------- screen ----------------

        public override void OnGUI()
        {
            if (!Host.Ok || !FortifyApi.InGame) return;
            // The return keeps the crosshair and hint from drawing over an open window.
            try { if (Shop.Open) { Shop.Draw(); return; } if (Attach.Open) { Attach.Draw(); return; } } catch { }   // an open window owns the screen
            try { Gun.Draw(); } catch { }                            // the crosshair while aiming
            // The crate hint shows only while no placement hint is up; otherwise Host draws its
            // own.
            if (StanCrate.Hint != null && Placement.Hint == null) FortifyApi.Hint(StanCrate.Hint);   // Stan's crate owns the corner hint
            else Host.DrawHint();
        }
    }

    // ---------------- the lab and arsenal links (reflection, so they stay optional) ----------------

    // Which optional packs are present, and what dose a held product counts as.
    internal static class Compat
    {
        // the four load ids, so the item code can tell them apart wherever they sit in a slot
        public const string KetamineId = "bd_ketamine", DxmId = "bd_dxm", SalviaId = "bd_salvia", CarfentanilId = "bd_carfentanil";
        public static bool LsdLab => Has("EldeLio.LsdLab");
        public static bool PoppyLab => Has("EldeLio.PoppyLab");
        public static bool Arsenal => Has("EldeLio.Arsenal");
        public static bool PreRollShop => Has("EldeLio.PreRollShop");
        public static bool AngelDustLab => Has("EldeLio.AngelDustLab");
        public static bool SteroidLab => Has("EldeLio.SteroidLab");
        /// <summary>
        /// Either the LSD Lab or the Poppy Lab is enough.
        /// </summary>
        public static bool RequirementMet => LsdLab || PoppyLab;

        /// <summary>
        /// Null while the player inventory singleton can't be reached; every caller goes through
        /// Slots or checks for null.
        /// </summary>
        public static PlayerInventory Inv { get { try { return PlayerSingleton<PlayerInventory>.Instance; } catch { return null; } } }
        private static readonly Dictionary<string, bool> Loaded = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // A pack counts as present if its assembly is loaded, or if the drug pack says it holds that lab.
        public static bool Has(string assembly)
        {
            // The cache ignores case, like the assembly name comparison below.
            bool v; if (Loaded.TryGetValue(assembly, out v)) return v;
            v = false;
            try { foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if (string.Equals(a.GetName().Name, assembly, StringComparison.OrdinalIgnoreCase)) { v = true; break; } } catch { }
            if (!v) v = InDrugPack(assembly);
            // Only hits are cached, so each lookup of a pack that stays absent repeats the full
            // assembly scan and the reflection call into the drug pack. A pack that loads later is
            // still found.
            if (v) Loaded[assembly] = v;     // remember hits, recheck the rest while they're missing
            return v;
        }

        private static bool InDrugPack(string assembly)
        {
            try
            {
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(a.GetName().Name, "EldeLio.DrugPack", StringComparison.OrdinalIgnoreCase))
                    {
                        // Looks for a public static DrugPack.DrugPackMod.HasLab taking the
                        // assembly name. If the type or method is absent, the pack counts as
                        // missing.
                        System.Reflection.MethodInfo m = a.GetType("DrugPack.DrugPackMod")?.GetMethod("HasLab", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                        // Stops at the first assembly named EldeLio.DrugPack.
                        return m != null && (bool)m.Invoke(null, new object[] { assembly });
                    }
            }
            catch { }
            return false;
        }

        // the dose a dart vial carries (None for anything else)
        public static Dose VialDose(string id)
        {
            switch (id)
            {
                case KetamineId:   return Dose.Ketamine;
                case DxmId:        return Dose.Dxm;
                case SalviaId:     return Dose.Salvia;
                case CarfentanilId:return Dose.Carfentanil;
                default:           return Dose.None;
            }
        }

        // ---- reading the product you've got in your hand ----

        public static string Label(Dose d)
        {
            switch (d)
            {
                case Dose.Lsd: return "LSD";
                case Dose.Opioid: return "Opioid";
                case Dose.Weed: return "Weed";
                case Dose.Shrooms: return "Shrooms";
                case Dose.Pcp: return "PCP";
                case Dose.Ketamine: return "Ketamine";
                case Dose.Dxm: return "DXM";
                case Dose.Salvia: return "Salvia";
                case Dose.Steroid: return "Steroids";
                case Dose.Carfentanil: return "Carfentanil";
                default: return "Empty";
            }
        }

        // each load's colour
        public static Color Tint(Dose d)
        {
            switch (d)
            {
                case Dose.Lsd:          return new Color(0.95f, 0.30f, 0.90f);   // neon pink
                case Dose.Opioid:       return new Color(0.45f, 0.60f, 1.00f);   // poppy blue
                case Dose.Weed:         return new Color(0.35f, 0.90f, 0.30f);   // weed green
                case Dose.Shrooms:      return new Color(1.00f, 0.75f, 0.20f);   // shroom gold
                case Dose.Pcp:          return new Color(1.00f, 0.20f, 0.15f);   // crimson
                case Dose.Ketamine:     return new Color(0.55f, 0.95f, 0.95f);   // pale cyan
                case Dose.Dxm:          return new Color(0.30f, 0.75f, 1.00f);   // syrup blue
                case Dose.Salvia:       return new Color(0.75f, 1.00f, 0.25f);   // sage
                case Dose.Steroid:      return new Color(0.30f, 0.85f, 0.20f);   // green
                case Dose.Carfentanil:  return new Color(0.25f, 0.30f, 0.95f);   // deep royal blue
                default:                return Color.white;
            }
        }

        // the dose a held item counts as: our dart vials by id, the labs' products by id prefix, the rest by drug type
        public static Dose Classify(ItemInstance item)
        {
            if (item == null) return Dose.None;
            // Vial ids are checked before the product cast, so a vial always counts as its own
            // dose, whatever its item type.
            try { Dose l = VialDose(item.ID); if (l != Dose.None) return l; } catch { }   // our dart vials
            ProductItemInstance p = null;
            try { p = item.TryCast<ProductItemInstance>(); } catch { }
            if (p == null) return Dose.None;
            string id = "";
            // Lower-cased so the prefix checks match any casing of the id.
            try { id = (item.ID ?? "").ToLowerInvariant(); } catch { }
            // Lab prefixes are checked before the drug type, so a lab's product counts as that
            // lab's dose even if its definition carries a drug type.
            if (id.StartsWith("eldelio.lsdlab:")) return Dose.Lsd;            // the LSD Lab's products
            if (id.StartsWith("eldelio.poppylab:")) return Dose.Opioid;        // the Poppy Lab's products
            if (id.StartsWith("eldelio.steroidlab:")) return Dose.Steroid;     // the Steroid Lab's products
            if (id.StartsWith("eldelio.angeldustlab:")) return Dose.Pcp;       // the Angel Dust Lab's products
            // DMT Lab products return None here, before they can reach the drug-type switch.
            if (id.StartsWith("eldelio.dmtlab:")) return Dose.None;            // the DMT Lab's products don't load
            ProductDefinition def;
            EDrugType t;
            try
            {
                def = p.Definition?.TryCast<ProductDefinition>();
                if (def == null) return Dose.None;
                t = def.DrugType;
            }
            catch { return Dose.None; }
            switch (t)
            {
                case EDrugType.Marijuana:       return Dose.Weed;
                case EDrugType.Shrooms:         return Dose.Shrooms;
                case EDrugType.Heroin:          return Dose.Opioid;
                // Meth and cocaine both load as the PCP dose.
                case EDrugType.Methamphetamine: return Dose.Pcp;
                case EDrugType.Cocaine:         return Dose.Pcp;
                default:                        return Dose.None;
            }
        }

        // ---- your inventory ----

        public static List<ItemSlot> Slots()
        {
            List<ItemSlot> list = new List<ItemSlot>();
            try
            {
                Il2CppSystem.Collections.Generic.List<ItemSlot> all = Inv?.GetAllInventorySlots();
                // Null slots are skipped and the rest copied into a managed list, so callers can
                // use foreach and never see null.
                if (all != null) for (int i = 0; i < all.Count; i++) if (all[i] != null) list.Add(all[i]);
            }
            catch { }
            return list;
        }

        // how many of one item you've got
        public static int Count(string id)
        {
            int n = 0;
            foreach (ItemSlot slot in Slots())
            {
                try { if (slot.ItemInstance != null && string.Equals(slot.ItemInstance.ID, id, StringComparison.OrdinalIgnoreCase)) n += slot.Quantity; } catch { }
            }
            return n;
        }

        // take n of something out of your pockets. If there aren't enough, nothing changes and nothing crashes.
        public static bool Take(string id, int n = 1)
        {
            // Checks the total before touching any slot, so a short count removes nothing.
            if (Count(id) < n) return false;
            foreach (ItemSlot slot in Slots())
            {
                if (n <= 0) break;
                try
                {
                    if (slot.ItemInstance != null && string.Equals(slot.ItemInstance.ID, id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Drains slots in order, e.g. taking 5 from slots of 3 and 4 leaves 0 and
                        // 2.
                        int take = Math.Min(n, slot.Quantity);
                        slot.ChangeQuantity(-take, false);
                        n -= take;
                    }
                }
                catch { }
            }
            return n <= 0;
        }

        // put n of an item in your pockets. Returns false if it didn't fit.
        public static bool Give(string id, int n = 1)
        {
            try
            {
                var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(id);
                ItemInstance inst = def?.GetDefaultInstance(n);
                PlayerInventory inv = Inv;
                // Checks fit before adding, so a full inventory gets nothing and the call returns
                // false.
                if (inst == null || inv == null || !inv.CanItemFitInInventory(inst, n)) return false;
                inv.AddItemToInventory(inst);
                return true;
            }
            catch { return false; }
        }

        // ---- the held product, whatever pack it came from ----

        // one entry per distinct item of a usable product, summed over all its slots
        public sealed class Load
        {
            public ItemSlot Slot;
            public string Id;
            public string Name;
            public Dose Kind;
            public int Qty;
        }

        /// <summary>
        /// Same four ids as the constants above, in the order the vials are registered.
        /// </summary>
        public static readonly string[] VialIds = { KetamineId, DxmId, SalviaId, CarfentanilId };

        public static List<Load> Loads()
        {
            List<Load> list = new List<Load>();
            Dictionary<string, Load> byId = new Dictionary<string, Load>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemSlot slot in Slots())
            {
                try
                {
                    ItemInstance inst = slot.ItemInstance;
                    if (inst == null || slot.Quantity <= 0) continue;
                    Dose kind = Classify(inst);
                    if (kind == Dose.None) continue;
                    Load found;
                    // One entry per id. Slot keeps the first slot found, and Qty sums every slot
                    // holding that id, e.g. slots of 3 and 4 give Qty 7.
                    if (byId.TryGetValue(inst.ID, out found)) { found.Qty += slot.Quantity; continue; }
                    Load load = new Load { Slot = slot, Id = inst.ID, Name = inst.Name, Kind = kind, Qty = slot.Quantity };
                    byId[inst.ID] = load;
                    list.Add(load);
                }
                catch { }
            }
            list.Sort(delegate(Load a, Load b)
            {
                // Kinds sort in the Dose enum's declared order, so the dose cycle follows that
                // order, then names A to Z.
                if (a.Kind != b.Kind) return a.Kind.CompareTo(b.Kind);      // by kind, then by name
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        // Take one unit out of the first slot of this item we find, and hand back a single-unit product copy of it (or null),
        // so the dose keeps the exact product it came from.
        public static bool TakeDose(string id, out ProductItemInstance product)
        {
            product = null;
            foreach (ItemSlot slot in Slots())
            {
                try
                {
                    ItemInstance inst = slot.ItemInstance;
                    if (inst == null || slot.Quantity <= 0) continue;
                    if (!string.Equals(inst.ID, id, StringComparison.OrdinalIgnoreCase)) continue;
                    // The copy is taken before the unit is removed. If the copy fails, product
                    // stays null but the unit is still taken and true is returned.
                    try { product = inst.GetCopy(1)?.TryCast<ProductItemInstance>(); } catch { }
                    slot.ChangeQuantity(-1, false);
                    return true;
                }
                catch { }
            }
            return false;
        }

    }
}
