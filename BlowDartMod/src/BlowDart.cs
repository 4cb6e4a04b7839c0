/*
 * Places a clickable crate near the arms-dealer NPC and runs a cash-only shop menu for the blow
 * dart, darts and dose items. StanCrate.Update retries Build every 3 seconds until the crate
 * exists. After that, on each Update it casts a ray from the player camera at the crate's box
 * collider and calls Shop.Show when the use key is pressed. Shop keeps an Open flag and a pending
 * close frame: its Update watches for Escape, and Draw lays out the rows whose buttons call Buy.
 * The crate prompt is suppressed while Shop.Open or Attach.Open is set.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using S2_AR.ElleFen;
using WoodKit = S2_AR.WoodKit;

namespace BlowDartMod
{
    // ------------------------------------------------------------ Stan's crate
    static class StanCrate
    {
        static GameObject _crate;
        static BoxCollider _box;
        /// <summary>
        /// Earliest unscaled time for the next Build attempt; with _tries it limits how often and
        /// how long the crate search is retried.
        /// </summary>
        static float _nextTry;
        /// <summary>
        /// Build attempts so far. Update only tries while this is at most 60, so setting it to 99
        /// after an exception stops all retries.
        /// </summary>
        static int _tries;

        public static bool Here { get { return _crate != null; } }
        public static Vector3 Spot { get { return _crate != null ? _crate.transform.position : Vector3.zero; } }
        public static Vector3 Front
        {
            // Build turns the crate so its forward points away from the customer spot, so the
            // reversed forward faces the customer.
            get { return _crate != null ? -_crate.transform.forward : Vector3.forward; }
        }
        public static string Hint;

        public static void Reset()
        {
            if (_crate != null) UnityEngine.Object.Destroy(_crate);
            // Clearing _stanSeenAt restarts the 16-second wait for other mods' cases on the next
            // Build.
            _crate = null; _box = null; _tries = 0; _nextTry = 0; _stanSeenAt = -1; Hint = null;
        }

        public static void Update()
        {
            // Cleared first so the prompt only stays set on an Update where the player is still
            // aiming at the crate.
            Hint = null;
            if (_crate == null)
            {
                // The condition is checked before the increment, so at most 61 attempts run, 3
                // seconds apart. A Build that returns early because no dealer exists yet still
                // uses up an attempt.
                if (Time.unscaledTime >= _nextTry && _tries <= 60 && WoodKit.Registration.Registered)
                {
                    _nextTry = Time.unscaledTime + 3f; _tries++;
                    try { Build(); } catch (Exception e) { WoodKit.Kit.Log?.Warning("Blow Dart: the crate at Stan's (" + e.Message + ")."); _tries = 99; }
                }
                return;
            }
            if (Shop.Open || Attach.Open) return;
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance?.Camera;
                if (_box == null) _box = _crate.GetComponent<BoxCollider>();
                if (cam != null && Cursor.lockState == CursorLockMode.Locked)
                {
                    Vector3 d = cam.transform.position - _crate.transform.position;
                    // The squared distance allows up to 7 m between camera and crate, and the ray
                    // from the screen centre must hit the box within 3.5 m. A locked cursor means
                    // no menu has the mouse.
                    if (d.sqrMagnitude <= 7f * 7f && _box != null && _box.Raycast(new Ray(cam.transform.position, cam.transform.forward), out _, 3.5f))
                    {
                        Hint = "[" + FortifyApi.UseKey + "] Buy a blow dart and darts from Stan (cash only)";
                        if (FortifyApi.KeyDown(FortifyApi.UseKey)) Shop.Show();
                    }
                }
            }
            catch { }
        }

        static void Build()
        {
            var allArms = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Dialogue.DialogueController_ArmsDealer>();
            if (allArms == null || allArms.Length == 0) return;
            // Time of the first Build that found a dealer; the wait below is measured from here.
            if (_stanSeenAt < 0) _stanSeenAt = Time.unscaledTime;
            // Other mods may place their own case at Stan's. While theirs is still
            // missing, wait up to about 16s for it before placing ours.
            bool arsenalCase = Compat.Arsenal && GameObject.Find("ar_StansArsenal") == null;
            bool throwablesCase = Compat.Has("EldeLio.Throwables") && GameObject.Find("tw_StansCrate") == null;
            // For example, if Arsenal is loaded but its case object is not yet in the scene, Build
            // returns early every 3 seconds until 16 seconds have passed since the dealer was
            // first seen. After that it places the crate anyway.
            if ((arsenalCase || throwablesCase) && Time.unscaledTime - _stanSeenAt < 16f) return;

            var dlg = allArms[0];
            Transform stanAt = dlg.transform;
            // Uses the NPC's root transform when the dialogue controller sits below it, so
            // position and facing are the character's own.
            try { var npc = dlg.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>(); if (npc != null) stanAt = npc.transform; } catch { }
            Vector3 sp = stanAt.position;
            Vector3 front = stanAt.forward; front.y = 0; front.Normalize();
            // If the NPC's forward is nearly vertical, flattening leaves a near-zero vector, so
            // world forward is used instead.
            if (front.sqrMagnitude < 0.5f) front = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, front);
            // Stands for where a customer's head would be: 3.2 m in front of Stan and 1.6 m up.
            Vector3 customerSpot = sp + front * 3.2f + Vector3.up * 1.6f;

            // Look for a flat clear floor beside Stan.
            Vector3 pos = default(Vector3);
            Quaternion rot = default(Quaternion);
            bool found = false;
            // Candidates are tried with ahead as the outer loop and side as the inner one, 60 in
            // all. The first that passes every check wins, so the order sets the preference.
            float[] aheads = { 2.0f, 1.4f, 2.6f, 3.2f, 1.0f, 3.8f };
            float[] sides = { 2.4f, -2.4f, 3.2f, -3.2f, 1.4f, -1.4f, 4.0f, -4.0f, 4.8f, -4.8f };
            foreach (float ahead in aheads)
            {
                foreach (float side in sides)
                {
                    Vector3 above = sp + right * side + front * ahead + Vector3.up * 1.5f;
                    // The mask skips layer 2, Unity's Ignore Raycast layer. The ray starts 1.5 m
                    // up and reaches 3.5 m down, and the floor it hits must lie within 0.4 m of
                    // Stan's height.
                    if (!Physics.Raycast(above, Vector3.down, out var g, 3.5f, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(g.point.y - sp.y) > 0.4f) continue;
                    Vector3 away = (customerSpot - g.point); away.y = 0;
                    // Skips points within about 0.55 m of the customer spot, where the look
                    // direction would be unreliable.
                    if (away.sqrMagnitude < 0.3f) continue;
                    Quaternion r = Quaternion.LookRotation(-away.normalized, Vector3.up);
                    Vector3 mid = g.point + Vector3.up * 0.55f;
                    // The half-extents give a box about 1.2 × 1.0 × 0.8 m that starts 0.05 m above
                    // the floor, so the floor itself does not count as blocking.
                    if (Physics.CheckBox(mid, new Vector3(0.6f, 0.5f, 0.4f), r, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                    // No wall between the customer's spot and the crate.
                    Vector3 seg = mid - customerSpot;
                    // The ray stops 0.5 m short of the crate's centre so the crate area itself is
                    // not hit. A hit on any NPC collider, such as Stan himself, does not count as
                    // a wall.
                    if (Physics.Raycast(customerSpot, seg.normalized, out var w, seg.magnitude - 0.5f, ~(1 << 2), QueryTriggerInteraction.Ignore)
                        && w.collider != null && w.collider.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() == null) continue;
                    pos = g.point; rot = r; found = true;
                    break;
                }
                if (found) break;
            }
            if (!found)
            {
                // The fallback is 2.2 m ahead and 2.6 m to the right, turned so that Front matches
                // Stan's own facing.
                pos = sp + front * 2.2f + right * 2.6f;
                rot = Quaternion.LookRotation(-front, Vector3.up);
                WoodKit.Kit.Log?.Msg("Blow Dart: no clear spot by Stan, so the crate goes beside his table.");
            }

            _crate = BdModels.Crate();
            _crate.name = "bd_StansCrate";
            _crate.transform.SetPositionAndRotation(pos, rot);
            var bc = _crate.AddComponent<BoxCollider>();
            // This box is what the aim raycast in Update tests against, and it is also found again
            // there by GetComponent.
            bc.center = new Vector3(0, 0.35f, 0);
            bc.size = new Vector3(0.95f, 0.75f, 0.55f);
            WoodKit.Kit.Log?.Msg($"Blow Dart: the dart crate is at Stan's ({pos.x:0.0},{pos.y:0.0},{pos.z:0.0}).");
        }
        /// <summary>
        /// A value of -1 means no dealer has been seen since the last Reset.
        /// </summary>
        static float _stanSeenAt = -1f;
    }

    // --------------------------------------------------------- Stan's shop box
    static class Shop
    {
        public static bool Open;
        static int _openedFrame;
        static string _toast;
        static float _toastUntil;

        public static void Show()
        {
            if (Open) return;
            Open = true;
            // Clears any close left pending so a fresh open is not shut at once.
            _closeAt = -1;
            _toast = null;
            // Escape is ignored for the first 2 frames after opening.
            _openedFrame = Time.frameCount;
            FortifyApi.OpenMenu("bd_shop");
            // Set here and cleared again in Close; any failure is ignored.
            try { Il2CppScheduleOne.GameInput.IsTyping = true; } catch { }
        }
        public static void Close()
        {
            if (!Open) return;
            Open = false;
            _closeAt = -1;
            try { Il2CppScheduleOne.GameInput.IsTyping = false; } catch { }
            FortifyApi.CloseMenu("bd_shop");
        }
        public static void Update()
        {
            if (!Open) return;
            // Closing waits a few frames. Escape pressed on frame 100 sets _closeAt to 103, and
            // Close runs on the first Update at frame 103 or later. Until then Update returns
            // early and no further Escape is read.
            if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
            if (Time.frameCount - _openedFrame >= 2 && WoodKit.InputUtil.RawDown(KeyCode.Escape)) _closeAt = Time.frameCount + 3;
        }

        // Cash only; the price comes from the registered item when there is one.
        static float Price(string id)
        {
            try
            {
                // A registered item's base price, rounded, wins over the constants below and is
                // not scaled by PriceMult. Only the fallback constants are scaled.
                var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(id);
                if (def != null) return Mathf.Round(def.BasePurchasePrice);
            }
            catch { }
            float dollars;
            switch (id)
            {
                case "bd_blowgun": dollars = BlowCore.GunPrice; break;
                case "bd_ketamine": dollars = BlowCore.KetaminePrice; break;
                case "bd_dxm": dollars = BlowCore.DxmPrice; break;
                case "bd_salvia": dollars = BlowCore.SalviaPrice; break;
                case "bd_carfentanil": dollars = BlowCore.CarfentanilPrice; break;
                // Any id not listed falls back to the dart price, which includes "bd_darts".
                default: dollars = BlowCore.DartPrice; break; // darts
            }
            return Mathf.Round(dollars * BlowCore.PriceMult);
        }

        static void Buy(string id, int n)
        {
            var inv = Compat.Inv;
            var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(id);
            if (inv == null || def == null) return;
            float each = Price(id);
            float cash = 0;
            try { cash = S1API.Money.Money.GetCashBalance(); } catch { }
            // A price of zero or less lets the whole request through. Otherwise the amount is
            // limited by cash, e.g. $95 at $10 each turns a request for 30 into 9.
            int canAfford = each <= 0 ? n : Mathf.FloorToInt(cash / each);
            n = Math.Min(n, canAfford);
            if (n <= 0) { Toast("Not enough cash. Stan wants $" + each.ToString("N0") + " each, cash only."); return; }
            var inst = def.GetDefaultInstance(n);
            // Space is checked before any money is taken, so a full inventory costs nothing.
            if (inst == null || !inv.CanItemFitInInventory(inst, n)) { Toast("No room in your pockets."); return; }
            // If taking the cash throws, the method returns before adding the item.
            try { if (each > 0) S1API.Money.Money.ChangeCashBalance(-each * n, true, true); }
            catch (Exception e) { WoodKit.Kit.Log?.Warning("Blow Dart: paying Stan (" + e.Message + ")."); return; }
            inv.AddItemToInventory(inst);
            Toast("Bought " + n + " x " + def.Name + " for $" + (each * n).ToString("N0") + ".");
        }
        /// <summary>
        /// The message is shown by Draw for 3 seconds of unscaled time.
        /// </summary>
        static void Toast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 3f; }

        public static void Draw()
        {
            if (!Open) return;
            // UI scale follows screen height against 1080 and is clamped to 0.9–2.0, so at 2160 px
            // everything is drawn twice as large.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.9f, 2.0f);
            int Px(int n) => Mathf.RoundToInt(n * s);
            const float PageW = 660f, PageH = 740f;
            float x0 = (Screen.width - PageW * s) * 0.5f, y0 = (Screen.height - PageH * s) * 0.5f;
            // S maps coordinates on the 660 × 740 page to a screen rectangle, scaled and centred.
            Rect S(float sx, float sy, float rw, float rh) => new Rect(x0 + sx * s, y0 + sy * s, rw * s, rh * s);
            Color accent = Compat.Tint(Dose.Lsd);
            WoodKit.Ui.Fill(S(0, 0, PageW, PageH), new Color(0.060f, 0.060f, 0.065f, 0.97f));
            WoodKit.Ui.Frame(S(0, 0, PageW, PageH), accent, Mathf.Max(1f, 2 * s));
            WoodKit.Ui.Fill(S(0, 0, PageW, 6), accent);
            WoodKit.Ui.Text(S(24, 18, 400, 40), "STAN'S BLOW DARTS", Px(26), Color.white, TextAnchor.MiddleLeft);
            float cash = 0; try { cash = S1API.Money.Money.GetCashBalance(); } catch { }
            WoodKit.Ui.Text(S(400, 18, 236, 40), "Cash: $" + cash.ToString("N0"), Px(17), new Color(0.6f, 0.9f, 0.55f), TextAnchor.MiddleRight);

            Row(S, Px, 0, "bd_blowgun", "Blow Dart", "Equip it in your hotbar. Shoots darts dipped in your own product. Takes Arsenal parts.", new[] { 1 });
            Row(S, Px, 1, "bd_darts", "Darts", "One dart per shot. Each shot also uses one dose you've loaded with [" + BlowCore.SwitchKey + "].", new[] { 10, 30 });
            Row(S, Px, 2, "bd_ketamine", "Ketamine Vial", "One dart dose. They sink into the floor and leave their body.", new[] { 1, 5 });
            Row(S, Px, 3, "bd_dxm", "DXM Syrup", "One dart dose. Full robot mode: jerky moves, beep boop.", new[] { 1, 5 });
            Row(S, Px, 4, "bd_salvia", "Salvia Extract", "One dart dose. Short and wild: down on the ground, spinning.", new[] { 1, 5 });
            Row(S, Px, 5, "bd_carfentanil", "Carfentanil Vial", "One opioid dart dose. They drop on the spot and sleep it off.", new[] { 1, 5 });

            // Names whichever lab mods are loaded; the weed and shrooms text is always shown.
            string stamp = (Compat.LsdLab ? "LSD Lab, " : "") + (Compat.PoppyLab ? "Poppy Lab, " : "") + (Compat.AngelDustLab ? "Angel Dust Lab (PCP), " : "") + "weed and shrooms from your pockets work too." + (Compat.Arsenal ? " Arsenal parts fit." : "");
            WoodKit.Ui.Text(S(24, PageH - 88, 460, 40), stamp, Px(15), new Color(0.75f, 0.75f, 0.78f), TextAnchor.MiddleLeft);
            if (_toast != null && Time.unscaledTime < _toastUntil)
                WoodKit.Ui.Text(S(24, PageH - 48, 460, 30), _toast, Px(15), new Color(1f, 0.85f, 0.5f), TextAnchor.MiddleLeft);
            // The Close button schedules closing 2 frames ahead, the same deferred path Update
            // uses for Escape.
            if (WoodKit.Ui.Button(S(500, PageH - 52, 136, 36), "Close", true, false, Px(16))) _closeAt = Time.frameCount + 2;
        }

        static void Row(Func<float, float, float, float, Rect> S, Func<int, int> Px, int i, string id, string fallbackName, string blurb, int[] buys)
        {
            // Rows are 88 units tall and 96 apart from y = 70, so the sixth row ends at 638, above
            // the footer text at 652.
            float rowY = 70 + i * 96;
            WoodKit.Ui.Fill(S(20, rowY, 620, 88), new Color(0.11f, 0.11f, 0.12f));
            string name = fallbackName;
            Sprite icon = null;
            try
            {
                var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(id);
                // A registered definition replaces the fallback name and supplies the icon.
                // Without one, the row shows the given name and no picture.
                if (def != null) { name = def.Name; icon = def.Icon; }
            }
            catch { }
            if (icon != null && icon.texture != null)
                WoodKit.Ui.Picture(S(30, rowY + 8, 72, 72), icon.texture);
            float each = Price(id);
            int have = Compat.Count(id);
            WoodKit.Ui.Text(S(124, rowY + 6, 330, 30), name + "   $" + each.ToString("N0") + (have > 0 ? "   (have " + have + ")" : ""), Px(19), Color.white, TextAnchor.MiddleLeft);
            WoodKit.Ui.Text(S(124, rowY + 36, 340, 50), blurb, Px(15), new Color(0.7f, 0.7f, 0.73f), TextAnchor.UpperLeft);
            for (int b = 0; b < buys.Length; b++)
            {
                int n = buys[b];
                // One button per quantity, stacked 40 units apart; a quantity of 1 is labelled
                // just "Buy".
                if (WoodKit.Ui.Button(S(480, rowY + 6 + b * 40, 150, 36), n == 1 ? "Buy" : "Buy " + n, true, false, Px(16))) Buy(id, n);
            }
        }

        /// <summary>
        /// A value of -1 means no close is pending.
        /// </summary>
        static int _closeAt = -1;
    }
}
