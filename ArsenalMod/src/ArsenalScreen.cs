/*
 * Draws an overlay menu where the player buys guns, ammo, parts and a gun rack, and fits parts and
 * paint to guns they own. It opens in shop mode with four tabs, or in bench mode with only the
 * workshop. All state is static. ShowShop or ShowWorkbench set the mode and tab and call Begin;
 * Update handles keys and the scroll wheel; Draw lays out the screen on a 1500 by 860 canvas
 * scaled to the window and hands the body to one tab's drawer. Buying goes through Buy, which
 * checks the item exists and fits, takes cash with Pay, hands it over with Give and refunds if
 * that fails, while part and paint changes are written to the shared Loadouts store and announced
 * with Loadouts.Changed.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.InputSystem;
using S2_AR.WoodKit;
using S2_AR.ElleFen;

namespace ArsenalMod;

/// <summary>
/// Stan's shop and the home workbench, drawn as an overlay. Opening and closing go through
/// the shared menu API.
/// </summary>
internal static class ArsenalScreen
{
    /// <summary>
    /// Menu id passed to both FortifyApi.OpenMenu and FortifyApi.CloseMenu, so the two calls must
    /// use the same string.
    /// </summary>
    private const string MenuName = "ar_screen";

    /// <summary>
    /// When false, Update and Draw return at once, and ShowShop and ShowWorkbench only act when it
    /// is false, so a second open request is ignored.
    /// </summary>
    public static bool Open;

    /// <summary>Opened from the Arsenal bench at home rather than from Stan.</summary>
    private static bool _bench;

    /// <summary>0 guns, 1 ammo, 2 parts, 3 workshop.</summary>
    private static int _tab;
    /// <summary>
    /// Index of the highlighted row in the current list. Update can push it past the last row; List
    /// clamps it to the valid range on the next draw.
    /// </summary>
    private static int _sel;
    /// <summary>
    /// Frame and unscaled time of the last Begin. Update uses them to ignore input during the first
    /// two frames and to ignore the use key for 0.3 s.
    /// </summary>
    private static int _openedFrame;
    private static float _openedAt;
    /// <summary>
    /// Vertical list scroll in canvas units. The wheel moves it 70 per step and keeps it at zero or
    /// above; List caps it at the last full page.
    /// </summary>
    private static float _scroll;

    /// <summary>
    /// Unscaled time after which the toast stops drawing; Toast sets it 5 seconds ahead.
    /// </summary>
    private static float _toastUntil;
    private static string _toast;

    /// <summary>
    /// Scale and top-left pixel offset of the canvas, recomputed at the start of every Draw. R and
    /// F read them, so every widget scales and centres with the window.
    /// </summary>
    private static float _s, _ox, _oy;

    /// <summary>Why the last Give() or Fits() failed, for the message.</summary>
    private static string _why;

    // palette
    private static readonly Color Bg      = new(0.06f, 0.06f, 0.065f, 0.97f);
    private static readonly Color Row     = new(0.12f, 0.12f, 0.13f, 1f);
    private static readonly Color RowSel  = new(0.22f, 0.12f, 0.10f, 1f);
    private static readonly Color Sub     = new(0.72f, 0.72f, 0.74f);
    private static readonly Color Red     = new(0.78f, 0.16f, 0.12f);
    private static readonly Color Amber   = new(0.90f, 0.62f, 0.22f);
    private static readonly Color Green   = new(0.22f, 0.52f, 0.26f);
    private static readonly Color Dim     = new(0.20f, 0.20f, 0.21f);
    private static readonly Color Steel   = new(0.28f, 0.30f, 0.34f);

    /// <summary>
    /// Order matches the _tab values 0 to 3. The switch in Draw sends any other value to the
    /// workshop.
    /// </summary>
    private static readonly string[] ShopTabs = { "Guns", "Ammo", "Parts", "Workshop" };

    /// <summary>
    /// Shop mode opens on the Guns tab; bench mode is fixed to the Workshop tab, since Draw shows
    /// it no tab buttons.
    /// </summary>
    public static void ShowShop() { if (Open) { return; } _bench = false; _tab = 0; Begin(); }
    public static void ShowWorkbench() { if (Open) { return; } _bench = true; _tab = 3; Begin(); }

    /// <summary>
    /// Resets the selection, scroll, toast and any pending close, then records the opening frame
    /// and time for the input guards in Update.
    /// </summary>
    private static void Begin()
    {
        Open = true;
        _sel = 0; _scroll = 0f; _toast = null;
        _closeAt = -1;
        _openedFrame = Time.frameCount;
        _openedAt = Time.unscaledTime;
        FortifyApi.OpenMenu(MenuName);
        // Raises the game's typing flag while the menu is open; Close lowers it. Any error from
        // the setter is swallowed.
        try { GameInput.IsTyping = true; } catch { }
        // At the bench with no owned guns, the toast explains why the workshop is empty.
        if (_tab == 3 && Owned().Count == 0) { Toast("You don't have any Arsenal guns yet. Stan sells them."); }
    }

    /// <summary>
    /// -1 means no close is pending. Otherwise it holds the frame number at or after which Update
    /// calls Close.
    /// </summary>
    private static int _closeAt = -1;

    /// <summary>
    /// Clearing Open first makes a repeated call return at the guard. The typing flag, menu
    /// registration and 3D preview are then all released.
    /// </summary>
    public static void Close()
    {
        if (!Open) { return; }
        Open = false;
        _closeAt = -1;
        try { GameInput.IsTyping = false; } catch { }
        FortifyApi.CloseMenu(MenuName);
        Preview.Hide();
    }

    public static void Update()
    {
        if (!Open) { return; }
        // While a close is pending, Update does nothing else until the target frame arrives, then
        // closes.
        if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) { Close(); } return; }
        // Skips input for the first two frames after opening, so the press that opened the menu is
        // not read again here.
        if (Time.frameCount - _openedFrame < 2) { return; }
        // Escape does not close at once. It schedules Close three frames later, and the pending
        // branch above handles it.
        if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
        // The use key closes the menu immediately, but only once 0.3 s have passed since opening.
        if (Time.unscaledTime - _openedAt > 0.3f && FortifyApi.KeyDown(FortifyApi.UseKey)) { Close(); return; }
        float wheel = 0f;
        try { wheel = Input.mouseScrollDelta.y; } catch { }
        // Falls back to the Input System mouse when the legacy scroll delta reads zero. The raw
        // value is divided by 120, so a reading of 120 counts as one step like the legacy delta.
        if (wheel == 0f) { try { var m = Mouse.current; if (m != null) { wheel = m.scroll.ReadValue().y / 120f; } } catch { } }
        // Scrolling up gives a positive wheel value and lowers _scroll. For example, one step down
        // from 100 gives 100 + 70 = 170.
        if (wheel != 0f) { _scroll = Mathf.Max(0f, _scroll - wheel * 70f); }
        // Arrow keys move the selection. Down has no upper bound here because List clamps it
        // against the row count when it draws.
        if (InputUtil.RawDown(KeyCode.DownArrow)) { _sel++; }
        if (InputUtil.RawDown(KeyCode.UpArrow)) { _sel = Mathf.Max(0, _sel - 1); }
    }

    /// <summary>
    /// Replaces any earlier toast. Draw shows it along the bottom edge for 5 seconds.
    /// </summary>
    private static void Toast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 5f; }

    // --- drawing --------------------------------------------------------------

    private static Rect R(float x, float y, float w, float h) => new(_ox + x * _s, _oy + y * _s, w * _s, h * _s);
    /// <summary>
    /// Scales a design font size and never returns below 9 points. Size 10 at scale 0.75 gives 7.5,
    /// which rounds to 8 and is raised to 9.
    /// </summary>
    private static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

    /// <summary>
    /// Draws text in canvas units through R and F. Text is bold unless bold is passed as false.
    /// </summary>
    private static void Label(float x, float y, float w, float h, string text, int size, Color c,
        TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold, true);

    /// <summary>
    /// Returns true only for a click while enabled. A disabled button is filled with Dim, shows
    /// grey text and takes no hover frame. Hovering blends the colour 18% toward white and adds a
    /// light frame.
    /// </summary>
    private static bool Button(float x, float y, float w, float h, string label, Color col, bool enabled = true, int size = 16)
    {
        var r = R(x, y, w, h);
        bool hv = enabled && Ui.Hover(r);
        var bg = !enabled ? Dim : (hv ? Color.Lerp(col, Color.white, 0.18f) : col);
        Ui.Fill(r, bg);
        if (hv) { Ui.Frame(r, new Color(1f, 1f, 1f, 0.45f), Mathf.Max(1f, 2f * _s)); }
        Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f), TextAnchor.MiddleCenter, true, true);
        return enabled && Ui.Click(r);
    }

    /// <summary>
    /// Rounds to whole dollars and formats with the current culture's grouping, so 1234.6 shows as
    /// $1,235.
    /// </summary>
    private static string Money(float v) => "$" + Mathf.Round(v).ToString("N0");

    /// <summary>
    /// Draws the item's registered icon sprite. If the definition, sprite or texture is missing, or
    /// a call throws, nothing is drawn.
    /// </summary>
    private static void Icon(float x, float y, float size, string itemId)
    {
        try
        {
            var def = Registry.GetItem<ItemDefinition>(itemId);
            var sp = def?.Icon;
            if (sp != null && sp.texture != null) { Ui.Image(R(x, y, size, size), sp.texture); }
        }
        catch { }
    }

    /// <summary>
    /// Count of this item id in the player's inventory. Returns 0 when there is no inventory
    /// instance or the lookup throws, so callers treat that as not having any.
    /// </summary>
    private static uint InPockets(string id)
    {
        try { return PlayerSingleton<PlayerInventory>.Instance?.GetAmountOfItem(id) ?? 0U; } catch { return 0U; }
    }

    /// <summary>Guns worth working on: one you carry, or one sitting on a rack you own.</summary>
    private static List<GunSpec> Owned()
    {
        // Builds a fresh list on every call, in the order of Guns.All. A gun counts if at least
        // one is in the pockets or Rack.CountOn reports one on a rack.
        var list = new List<GunSpec>();
        foreach (var g in Guns.All)
        {
            if (InPockets(g.Id) > 0 || Rack.CountOn(g.Id) > 0) { list.Add(g); }
        }
        return list;
    }

    /// <summary>
    /// Pays for a thing out of the cash actually in your pocket. Returns false (and says so) if
    /// there isn't enough, so you never get to fit or buy on credit.
    /// </summary>
    private static bool Pay(float cost, string what)
    {
        // A zero or negative cost succeeds without touching the wallet, which is what makes
        // everything free when the price multiplier is 0.
        if (cost <= 0f) { return true; }
        // allow a hair for rounding
        if (Cash + 0.01f < cost)
        {
            // For example, a $50 item with $49.99 in cash fails, because 49.99 + 0.01 is not below
            // 50... it passes; $49.98 fails and shows both amounts.
            Toast($"{what} costs {Money(cost)}. You've got {Money(Cash)} cash on you.");
            return false;
        }
        try
        {
            // Takes the cost as a negative change to the cash balance. If this throws, the player
            // is told and false is returned, so no goods are handed over.
            S1API.Money.Money.ChangeCashBalance(-cost, true, true);
            return true;
        }
        catch (Exception e)
        {
            Toast("Couldn't take the cash.");
            Kit.Log?.Warning("Arsenal: paying (" + e.Message + ").");
            return false;
        }
    }

    /// <summary>
    /// Global price multiplier, kept at zero or above. Every shown price and every charge is the
    /// base price times this.
    /// </summary>
    private static float Mult => Mathf.Max(0f, ArsenalCore.PriceMult);

    /// <summary>
    /// Cash read from S1API. A failed read returns 0, so Pay refuses any positive cost.
    /// </summary>
    private static float Cash { get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } } }

    /// <summary>Height of the turnable picture at the top of the gun tabs.</summary>
    private static float PicH => _tab == 3 ? 300f : 380f;

    /// <summary>The item's definition, with its stack limit raised to at least one.</summary>
    private static ItemDefinition Def(string id)
    {
        // Raises a stack limit below one to one on the shared definition itself. Both Give and
        // Fits call this before building an instance.
        var def = Registry.GetItem<ItemDefinition>(id);
        try { if (def != null && def.StackLimit < 1) { def.StackLimit = 1; } } catch { }
        return def;
    }

    /// <summary>An empty hotbar slot the item would sit in, or null.</summary>
    private static ItemSlot EmptySlot(PlayerInventory inv, ItemInstance item)
    {
        // Scans hotbar slots in order and returns the first that is empty, not locked, not
        // add-locked and whose hard filters accept the item (skipped when item is null). Any
        // exception gives null.
        try
        {
            var slots = inv.hotbarSlots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                var s = slots[i]; if (s == null) { continue; }
                if (s.ItemInstance != null) { continue; }
                if (s.IsLocked || s.IsAddLocked) { continue; }
                if (item != null && !s.DoesItemMatchHardFilters(item)) { continue; }
                return s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Hands an item into the pockets, and only reports success once the game agrees it happened.
    ///
    /// Stacked one to a pocket (the gun magazines and parts), the slot fit-check refuses a second
    /// copy, so we ask the game first and, failing that, use the first empty slot directly. Doing
    /// it this way is what stops a purchase that would otherwise take your money for nothing.
    /// </summary>
    private static bool Give(string id, int qty, bool check = true)
    {
        // Clears _why first, so only a failure in this call leaves a reason for NoRoom to read.
        _why = null;
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var def = Def(id);
            if (inv == null || def == null) { _why = inv == null ? "your inventory isn't ready" : "it isn't in the game"; return false; }
            var item = def.GetDefaultInstance(qty);
            if (item == null) { _why = "the game couldn't make one"; return false; }

            bool fits = false;
            // First path: if the inventory says the item fits, add it normally and report success
            // without checking the count.
            try { fits = inv.CanItemFitInInventory(item, qty); } catch { }
            if (fits) { inv.AddItemToInventory(item); return true; }

            // Second path: place the instance directly into an empty hotbar slot. A null result
            // leaves _why as "full", which NoRoom reports as a full hotbar.
            var slot = EmptySlot(inv, item);
            if (slot == null)
            {
                _why = "full";
                return false;
            }

            // Counts before and after placing, so success is only reported once the inventory
            // total actually rose.
            uint before = InPockets(id);
            slot.SetStoredItem(item, false);
            if (InPockets(id) > before)
            {
                Kit.Log?.Msg($"Arsenal: the game said {id} wouldn't fit (stack {def.StackLimit}), so it went straight into an empty slot.");
                return true;
            }

            _why = "the item didn't arrive";
            Kit.Log?.Warning($"Arsenal: {id} x{qty} wouldn't go into your pockets (stack {def.StackLimit}).");
            return false;
        }
        catch (Exception e) { _why = e.Message; Kit.Log?.Warning($"Arsenal: giving {id} ({e.Message})."); return false; }
    }

    /// <summary>Whether an item of this kind would fit in the pockets, without actually handing one over.</summary>
    private static bool Fits(string id, int qty)
    {
        // Runs the same two checks Give uses, the inventory's fit test then an empty hotbar slot,
        // but builds the instance only to test it and never stores it. A missing inventory or
        // definition returns false with _why left null.
        _why = null;
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var def = Def(id);
            if (inv == null || def == null) { return false; }
            var item = def.GetDefaultInstance(qty);
            if (item == null) { _why = "the game couldn't make one"; return false; }
            bool ok = false;
            try { ok = inv.CanItemFitInInventory(item, qty); } catch { }
            if (ok || EmptySlot(inv, item) != null) { return true; }
            _why = "full";
            return false;
        }
        catch (Exception e) { _why = e.Message; return false; }
    }

    /// <summary>
    /// Reads the _why left by the last Give or Fits, so it must be called right after one of them.
    /// Null or "full" gives the full-hotbar message. Any other reason is quoted, with the note that
    /// money wasn't taken when buying is true.
    /// </summary>
    private static string NoRoom(string name, bool buying = true)
        => (_why != null && _why != "full")
            ? $"Couldn't hand over the {name} ({_why}).{(buying ? " Your money wasn't taken." : "")}"
            : $"Your hotbar is full. Free up a slot for the {name}.";

    /// <summary>Puts cash back into the wallet. Used when a purchase's item can't be handed over.</summary>
    private static void Refund(float cost)
    {
        // Credits the amount back as a positive balance change. A zero or negative amount does
        // nothing, and a failure is only logged.
        if (cost <= 0f) { return; }
        try { S1API.Money.Money.ChangeCashBalance(cost, true, true); }
        catch (Exception e) { Kit.Log?.Warning("Arsenal: refund (" + e.Message + ")."); }
    }

    /// <summary>
    /// Refuses to sell something the game doesn't actually have. The game can't build an item it
    /// doesn't know (most often when S1API didn't load), and it writes an error to the log.
    /// </summary>
    private static bool Known(string id, string name)
    {
        // Checks the item registry directly. A missing entry, or a lookup that throws, both count
        // as unknown; the player gets a toast and the log gets a warning.
        bool known = false;
        try { known = Registry.GetItem<ItemDefinition>(id) != null; } catch { }

        if (!known)
        {
            Toast("The " + name + " didn't load, so it can't be sold. Please send your MelonLoader/Latest.log to EldeLio.");
            Kit.Log?.Warning("Arsenal: " + id + " isn't in the game's item list (did S1API load?).");
        }
        return known;
    }

    /// <summary>
    /// Unit price times Mult is charged per item. The two paths below differ in when a partial
    /// purchase can happen.
    /// </summary>
    private static void Buy(string id, int qty, float unit, string name)
    {
        if (!Known(id, name)) { return; }

        int stack = 1;
        // Stack limit from the registry, with at least 1. This picks the path: limit 1 with more
        // than one requested uses the per-item loop.
        try { stack = Mathf.Max(1, Registry.GetItem<ItemDefinition>(id)?.StackLimit ?? 1); } catch { }

        // A gun magazine or part sits one to a pocket, so buying several at once could only ever
        // hand over the first. Hand them over one by one instead, and stop at the first one that
        // won't take, rather than taking the money and handing over half a dozen.
        if (stack <= 1 && qty > 1)
        {
            // done counts items handed over and spent sums what was charged for them. blocked
            // holds the room message when the loop stopped for space.
            int done = 0;
            float spent = 0f;
            string blocked = null;
            for (int i = 0; i < qty; i++)
            {
                if (!Fits(id, 1)) { blocked = NoRoom(name); break; }          // hotbar / stack full
                // The cash test runs before Pay so a shortfall after the first item breaks
                // quietly; Pay's own toast only appears if Pay itself refuses.
                if (Cash + 0.01f < unit * Mult || !Pay(unit * Mult, name)) { break; } // out of money
                // Each unit is paid, then given. If giving fails, that unit's price is refunded
                // and the loop stops, so only the units actually handed over remain charged.
                if (!Give(id, 1, check: false))
                {
                    Refund(unit * Mult);                                       // never lose money over it
                    blocked = NoRoom(name);
                    break;
                }
                done++;
                spent += unit * Mult;
            }
            // Nothing bought and no room message means the cash test stopped the first round. Pay
            // is then called for the full amount so its shortfall toast explains why.
            if (done == 0)
            {
                if (blocked != null) { Toast(blocked); }
                else { Pay(unit * Mult * qty, name); } // funds: Pay() says so
            }
            else
            {
                // Names the partial count when the loop stopped early. For example, 3 of 4 mags at
                // $25 each reads "Bought 3 x ... for $75 (no room or cash for more)".
                Toast(done < qty ? $"Bought {done} x {name} for {Money(spent)} (no room or cash for more)." : $"Bought {done} x {name} for {Money(spent)}.");
            }
            return;
        }

        // Work out the price first, but take the cash only once the goods are safely in your
        // pockets.
        float cost = unit * qty * Mult;
        // The single-grant path checks room for the whole quantity, then charges the whole cost,
        // then gives. If the give fails, the whole cost is refunded.
        if (!Fits(id, qty))
        {
            Toast(NoRoom(name));
            return;
        }
        if (!Pay(cost, name)) { return; }
        if (!Give(id, qty, check: false))
        {
            Refund(cost);
            Toast(NoRoom(name));
            return;
        }
        Toast(qty > 1 ? $"Bought {qty} x {name} for {Money(cost)}." : $"Bought the {name} for {Money(cost)}.");
    }

    /// <summary>
    /// Recomputes the canvas scale and offset, draws the frame and header, then the tab strip (shop
    /// only), the active tab, the toast and the preview drag.
    /// </summary>
    public static void Draw()
    {
        if (!Open) { return; }
        // The smaller of the height and width ratios to 1080p, times 1.12, clamped to 0.5 to 2. At
        // 1920x1080 this gives 1.12, so the 1500x860 canvas becomes 1680x963 pixels.
        _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.12f, 0.50f, 2f);
        float W = 1500f, H = 860f;
        // Centres the canvas. At 1920x1080 with scale 1.12: ox = (1920 - 1680) / 2 = 120 and oy =
        // (1080 - 963.2) / 2 = 58.4.
        _ox = (Screen.width - W * _s) * 0.5f;
        _oy = (Screen.height - H * _s) * 0.5f;

        Ui.Fill(R(0, 0, W, H), Bg);
        Ui.Frame(R(0, 0, W, H), Red, Mathf.Max(1f, 2f * _s));
        Ui.Fill(R(0, 0, W, 6f), Red);

        Label(28, 16, 700, 44, _bench ? "WORKBENCH" : "STAN'S ARSENAL", 32, Color.white);
        Label(28, 58, 900, 22, _bench ? "Fit parts and paint your guns. Every gun of a kind shares its setup." : "Sixteen guns, ammo, parts and paint. Cash only, no questions.", 15, Sub, TextAnchor.MiddleLeft, false);
        Label(W - 520f, 18, 340f, 40, "Cash on you: " + Money(Cash), 18, Amber, TextAnchor.MiddleRight);

        // Returns straight after Close, so nothing else is drawn and the preview is not dragged on
        // that frame.
        if (Button(W - 160f, 18f, 132f, 40f, "Close (Esc)", Steel, true, 15)) { Close(); return; }

        // The bench shows only the workshop, so it gets no tabs.
        if (!_bench)
        {
            for (int i = 0; i < ShopTabs.Length; i++)
            {
                // Clicking the tab already shown does nothing. Switching tabs resets the selection
                // and scroll, so an index from one list is not carried into another.
                if (Button(28 + i * 170, 92f, 160f, 40f, ShopTabs[i], _tab == i ? Red : Row, true, 17) && _tab != i)
                { _tab = i; _sel = 0; _scroll = 0f; }
            }
        }

        // Content starts higher at the bench because there is no tab row there.
        float top = _bench ? 96f : 146f;

        switch (_tab)
        {
            case 0: DrawGuns(top, W, H); break;
            case 1: DrawAmmo(top, W, H); break;
            case 2: DrawParts(top, W, H); break;
            default: DrawWorkshop(top, W, H); break;
        }

        // Drawn after the tab content so it sits on top along the bottom edge, and only until
        // _toastUntil.
        if (_toast != null && Time.unscaledTime < _toastUntil)
        {
            Label(28, H - 38, W - 56, 30, _toast, 16, Amber, TextAnchor.MiddleCenter);
        }

        // hold the click on the picture to swing the gun round, which is how you see the far side
        bool dragging = false;
        // The hit area is the same rectangle Picture fills, including its tab-dependent height.
        // Drag is called every frame, with false when the mouse is up or outside the picture.
        try { dragging = InputUtil.MouseHeld(0) && Ui.Hover(R(560f, top, 912f, PicH)); } catch { }
        Preview.Drag(dragging, Ui.MousePos.x);
    }

    /// <summary>The list down the left. Returns the selected index.</summary>
    private static int List(float top, float H, int count, Action<int, float, float, bool> row, float rowH = 66f)
    {
        // Lays out a scrolling list in the left column, calls row for each visible index, and
        // updates _sel on click.
        const float x = 28f;
        float w = 510f;
        // List height runs to 54 units above the bottom. In the shop (top 146) that is 860 - 146 -
        // 54 = 660, so 66-unit rows show floor(660 / 66) = 10 at a time.
        float h = H - top - 54f;
        Ui.Fill(R(x, top, w, h), new Color(0f, 0f, 0f, 0.25f));

        int visible = Mathf.FloorToInt(h / rowH);
        // Caps scroll at the start of the last full page. Sixteen rows with ten visible allow (16
        // - 10) x 66 = 396 units.
        float maxScroll = Mathf.Max(0f, (count - visible) * rowH);
        _scroll = Mathf.Min(_scroll, maxScroll);
        // Keeps the selection inside the list. An empty list clamps it to 0, and callers index
        // their lists with the returned value.
        _sel = Mathf.Clamp(_sel, 0, Mathf.Max(0, count - 1));

        // The first visible row is the whole rows scrolled past. A scroll of 140 skips floor(140 /
        // 66) = 2 rows, and drawing starts at index 2 in the top slot.
        int first = Mathf.FloorToInt(_scroll / rowH);
        for (int i = first; i < count && i < first + visible; i++)
        {
            float y = top + (i - first) * rowH;
            var r = R(x + 4f, y + 3f, w - 8f, rowH - 6f);
            bool hv = Ui.Hover(r);
            Ui.Fill(r, i == _sel ? RowSel : (hv ? new Color(0.17f, 0.17f, 0.18f) : Row));
            if (i == _sel) { Ui.Fill(R(x + 4f, y + 3f, 4f, rowH - 6f), Red); }
            row(i, x + 14f, y + 3f, i == _sel);
            // A click updates the selection for the next frame. The detail panel drawn this frame
            // uses the value from before the click.
            if (Ui.Click(r)) { _sel = i; }
        }
        if (count > visible)
        {
            Label(x, top + h + 2f, w, 18, $"Scroll for more ({count} in all)", 12, Sub, TextAnchor.MiddleCenter, false);
        }
        return _sel;
    }

    /// <summary>
    /// Asks Preview to show the model under key, building it with make when Preview needs it, then
    /// paints Preview's texture into the area right of the list. The area is 300 units tall in the
    /// workshop and 380 elsewhere.
    /// </summary>
    private static void Picture(float top, string key, Func<GameObject> make, float size)
    {
        Preview.Show(key, make, size);
        var area = R(560f, top, 912f, PicH);
        Ui.Fill(area, new Color(0.075f, 0.07f, 0.065f, 1f));
        if (Preview.Texture != null) { Ui.Picture(area, Preview.Texture); }
        Ui.Frame(area, new Color(1f, 1f, 1f, 0.08f), 1f);
        Label(568f, top + PicH - 24f, 400f, 20f, "Drag to turn", 11, new Color(1f, 1f, 1f, 0.35f), TextAnchor.MiddleLeft, false);
    }

    /// <summary>
    /// A copy of a gun model with a finish and attachments applied, so the picture shows it
    /// the way you'd get it.
    /// </summary>
    internal static GameObject GunCopy(GunSpec g, Loadouts.Loadout l)
    {
        // Instantiates a fresh object from the model ArsModels supplies, activates it, and has
        // ArsModels apply the gun's finish and parts from the loadout. The gun tab passes a null
        // loadout.
        var o = UnityEngine.Object.Instantiate(ArsModels.Gun(g));
        o.SetActive(true);
        ArsModels.Apply(o.transform, g, l);
        return o;
    }

    /// <summary>How big to show it in the picture: long guns larger than handguns.</summary>
    internal static float GunSize(GunSpec g) => g.Long ? 1.05f : 0.42f;

    /// <summary>
    /// A stat row: label, a 240-unit track, a red fill at v clamped to 0..1, and the value text on
    /// the right.
    /// </summary>
    private static void Bar(float x, float y, string name, float v, string value)
    {
        Label(x, y, 120f, 22f, name, 14, Sub);
        Ui.Fill(R(x + 124f, y + 6f, 240f, 10f), new Color(1f, 1f, 1f, 0.08f));
        Ui.Fill(R(x + 124f, y + 6f, 240f * Mathf.Clamp01(v), 10f), Red);
        Label(x + 374f, y, 110f, 22f, value, 14, Color.white);
    }

    // --- guns -----------------------------------------------------------------
    private static void DrawGuns(float top, float W, float H)
    {
        // Lists every gun with its icon, kind, full-auto note, price and an owned marker. The
        // panel on the right describes the selected one.
        var all = Guns.All;
        int sel = List(top, H, all.Count, (i, x, y, on) =>
        {
            var g = all[i];
            Icon(x, y + 2f, 56f, g.Id);
            Label(x + 66f, y + 4f, 300f, 26f, g.Name, 18, Color.white);
            Label(x + 66f, y + 30f, 300f, 22f, g.Kind + (g.Auto ? ", full auto" : ""), 13, Sub, TextAnchor.MiddleLeft, false);
            Label(x + 330f, y + 4f, 150f, 26f, Money(g.Price * Mult), 17, Amber, TextAnchor.MiddleRight);
            if (InPockets(g.Id) != 0) { Label(x + 330f, y + 30f, 150f, 22f, "You have one", 12, new Color(0.55f, 0.9f, 0.55f), TextAnchor.MiddleRight, false); }
        });

        var spec = all[sel];

        // The key includes Loadouts.Version, so any loadout change produces a new key for the same
        // gun.
        Picture(top, "gun_" + spec.Id + "_" + Loadouts.Version, () => GunCopy(spec, null), GunSize(spec));

        float y2 = top + PicH + 12f;
        Label(560, y2, 600f, 36f, spec.Name.ToUpperInvariant(), 26, Color.white);
        Label(560, y2 + 36f, 900f, 44f, spec.Blurb, 15, Sub, TextAnchor.UpperLeft, false);

        float yb = y2 + 84f;
        // Damage per shot counts every pellet. For example, 20 damage with 8 pellets is 160,
        // filling 160 / 220 of the bar, labelled "20 x 8".
        float shot = spec.Damage * spec.Pellets;
        // Fixed scales, so the bars mean the same thing from one gun to the next.
        Bar(560f, yb, "Damage", shot / 220f, spec.Pellets > 1 ? $"{spec.Damage:0} x {spec.Pellets}" : $"{spec.Damage:0}");
        // Rate per minute is 60 over the cooldown, against a 900/min scale. A 0.1 s cooldown is
        // 600/min and fills two thirds of the bar.
        Bar(560f, yb + 26f, "Fire rate", (60f / spec.Cooldown) / 900f, $"{60f / spec.Cooldown:0}/min");
        Bar(560f, yb + 52f, "Range", spec.Range / 220f, $"{spec.Range:0} m");
        // Accuracy is 1 minus max spread over 24. A spread of 6 shows 75 and fills three quarters;
        // a spread of 24 or more shows zero or less, with an empty bar.
        Bar(560f, yb + 78f, "Accuracy", 1f - spec.MaxSpread / 24f, $"{Mathf.RoundToInt((1f - spec.MaxSpread / 24f) * 100f)}");
        Bar(560f, yb + 104f, "Magazine", spec.Mag / 50f, spec.ExtMag ? $"{spec.Mag} ({spec.MagExt})" : $"{spec.Mag}");

        // what fits on it
        var fits = new List<string>();
        foreach (var p in Parts.All) { if (Parts.Fits(spec, p.Id)) { fits.Add(p.Name); } }
        Label(1060f, yb, 410f, 22f, "TAKES", 13, Amber);
        Label(1060f, yb + 22f, 410f, 80f, fits.Count > 0 ? string.Join(", ", fits) : "No attachments", 14, Color.white, TextAnchor.UpperLeft, false);

        float yButtons = H - 104f;
        if (Button(1060f, yButtons, 200f, 50f, "Buy " + Money(spec.Price * Mult), Red, true, 17))
        { Buy(spec.Id, 1, spec.Price, spec.Name); }
        // Guns that load loose rounds sell 10 rounds; the others sell 2 magazines, or 2 loaders
        // for revolver-type guns. The price is the ammo unit price times the count times Mult.
        int rd = spec.Rounds ? 10 : 2;
        string lbl = spec.Rounds
            ? $"{rd} rounds {Money(spec.AmmoPrice * rd * Mult)}"
            : "2 " + (spec.Donor == Donor.Revolver ? "loaders" : "mags") + " " + Money(spec.AmmoPrice * rd * Mult);
        if (Button(1272f, yButtons, 200f, 50f, lbl, Steel, true, 15))
        { Buy(spec.AmmoId, rd, spec.AmmoPrice, spec.AmmoName); }
    }

    // --- ammo -----------------------------------------------------------------
    private static void DrawAmmo(float top, float W, float H)
    {
        // Lists the ammo for each gun, in gun order. "each" is appended to the price only for
        // loose rounds, because there the unit is a single round.
        var all = Guns.All;
        int sel = List(top, H, all.Count, (i, x, y, on) =>
        {
            var g = all[i];
            Icon(x, y + 2f, 56f, g.AmmoId);
            Label(x + 66f, y + 4f, 300f, 26f, g.AmmoName, 17, Color.white);
            Label(x + 66f, y + 30f, 300f, 22f, "For the " + g.Name, 13, Sub, TextAnchor.MiddleLeft, false);
            Label(x + 330f, y + 4f, 150f, 26f, Money(g.AmmoPrice * Mult) + (g.Rounds ? " each" : ""), 16, Amber, TextAnchor.MiddleRight);
            uint have = InPockets(g.AmmoId);
            if (have != 0) { Label(x + 330f, y + 30f, 150f, 22f, $"You have {have}", 12, new Color(0.55f, 0.9f, 0.55f), TextAnchor.MiddleRight, false); }
        });

        var spec = all[sel];
        // Ammo models are shown at a fixed size of 0.32, and the key is not versioned, since ammo
        // carries no loadout.
        Picture(top, "ammo_" + spec.Id, () => ArsModels.Copy(spec.AmmoModel), 0.32f);

        float yb = top + PicH + 12f;
        Label(560f, yb, 800f, 36f, spec.AmmoName.ToUpperInvariant(), 26, Color.white);
        string what = spec.Rounds
            ? $"Loose rounds for the {spec.Name}. It loads them one at a time, {spec.Mag} at most."
            : spec.Donor == Donor.Revolver
                ? $"A speed loader for the {spec.Name}: {spec.Mag} rounds, loaded into the cylinder one by one. Each takes a pocket slot."
                : $"A loaded magazine for the {spec.Name}: a full {spec.Mag} rounds{(spec.ExtMag ? $" ({spec.MagExt} with the Extended Mag Kit fitted)" : "")}. A reload uses one, and each takes a pocket slot.";
        Label(560f, yb + 38f, 900f, 50f, what, 15, Sub, TextAnchor.UpperLeft, false);

        // Three quantity buttons. Loose rounds come in 10, 20 or 40; magazines and loaders in 1, 2
        // or 4. The first button is red, the rest steel.
        int[] amounts = spec.Rounds ? new[] { 10, 20, 40 } : new[] { 1, 2, 4 };
        float yButtons = H - 104f;
        for (int i = 0; i < amounts.Length; i++)
        {
            int a = amounts[i];
            string unit = spec.Donor == Donor.Revolver ? "loader" : "mag";
            string lbl = spec.Rounds ? $"{a} rounds  {Money(spec.AmmoPrice * a * Mult)}" : $"{a} {unit}{(a > 1 ? "s" : "")}  {Money(spec.AmmoPrice * a * Mult)}";
            if (Button(560 + i * 304, yButtons, 292f, 50f, lbl, i == 0 ? Red : Steel, true, 16))
            { Buy(spec.AmmoId, a, spec.AmmoPrice, spec.AmmoName); }
        }
    }

    // --- parts ----------------------------------------------------------------
    private static void DrawParts(float top, float W, float H)
    {
        // one entry for the rack, which isn't really a part
        int count = Parts.All.Length + 1;
        // Every part gets a row, plus one more at the end for the rack, so index Parts.All.Length
        // means the rack.
        int sel = List(top, H, count, (i, x, y, on) =>
        {
            // Indexes past the parts array map to the rack's id, name and price.
            string id = i < Parts.All.Length ? Parts.All[i].Id : "ar_rack";
            string name = i < Parts.All.Length ? Parts.All[i].Name : "Gun Rack";
            // The rack sells at RackPrice, the price it is registered at.
            float price = i < Parts.All.Length ? Parts.All[i].Price : ArsenalCore.RackPrice;
            Icon(x, y + 2f, 56f, id);
            Label(x + 66f, y + 4f, 300f, 26f, name, 17, Color.white);
            Label(x + 66f, y + 30f, 300f, 22f, i < Parts.All.Length ? "Attachment" : "Wall rack for six guns, with a workbench", 13, Sub, TextAnchor.MiddleLeft, false);
            Label(x + 330f, y + 4f, 150f, 26f, Money(price * Mult), 16, Amber, TextAnchor.MiddleRight);
            uint have = InPockets(id);
            if (have != 0) { Label(x + 330f, y + 30f, 150f, 22f, $"You have {have}", 12, new Color(0.55f, 0.9f, 0.55f), TextAnchor.MiddleRight, false); }
        });

        // Parts show a gun that takes them. The rack, the extra last row, shows its own model.
        if (sel < Parts.All.Length)
        {
            var p = Parts.All[sel];
            // show the long gun it would fit, so the part is judged on a gun and not on a bare icon
            GunSpec host = null;
            // First choice is the first long gun in Guns.All that takes this part.
            foreach (var g in Guns.All) { if (Parts.Fits(g, p.Id) && g.Long) { host = g; break; } }
            // Otherwise the first gun of any kind that takes it: once host is set, the condition
            // stays false. If nothing takes the part, no picture is drawn.
            foreach (var g in Guns.All) { if (host == null && Parts.Fits(g, p.Id)) { host = g; } }
            if (host != null)
            {
                // A throwaway loadout with only this part set, so the preview shows the host gun
                // with just this attachment.
                var loadout = new Loadouts.Loadout(); loadout.Set(p.Id, true);
                Picture(top, "part_" + p.Id, () => GunCopy(host, loadout), GunSize(host));
            }

            float y = top + PicH + 12f;
            Label(560f, y, 800f, 36f, p.Name.ToUpperInvariant(), 26, Color.white);
            Label(560f, y + 38f, 900f, 50f, p.Blurb, 15, Sub, TextAnchor.UpperLeft, false);
            var fits = new List<string>();
            foreach (var g in Guns.All) { if (Parts.Fits(g, p.Id)) { fits.Add(g.Name); } }
            Label(560f, y + 94f, 900f, 22f, "FITS", 13, Amber);
            Label(560f, y + 116f, 900f, 60f, string.Join(", ", fits), 14, Color.white, TextAnchor.UpperLeft, false);
            Label(560f, y + 176f, 900f, 22f, "Fit it at the Workshop tab, or at a Gun Rack's workbench.", 13, Sub, TextAnchor.MiddleLeft, false);

            if (Button(1272f, H - 104f, 200f, 50f, "Buy " + Money(p.Price * Mult), Red, true, 17))
            { Buy(p.Id, 1, p.Price, p.Name); }
        }
        else
        {
            // The rack has its own stored model, shown at a larger size of 1.5.
            Picture(top, "rack", () => ArsModels.Copy("AR_Rack"), 1.5f);
            float y = top + PicH + 12f;
            Label(560f, y, 800f, 36f, "GUN RACK", 26, Color.white);
            Label(560f, y + 38f, 900f, 70f, "A walnut wall rack. Six guns stand in it with their parts and paint on show. Press E to put guns in or take them out, and R for the workbench, where you fit parts and paint your guns at home.", 15, Sub, TextAnchor.UpperLeft, false);
            if (Button(1272f, H - 104f, 200f, 50f, "Buy " + Money(ArsenalCore.RackPrice * Mult), Red, true, 17)) { Buy("ar_rack", 1, ArsenalCore.RackPrice, "Gun Rack"); }
        }
    }

    // --- workshop -------------------------------------------------------------
    private static void DrawWorkshop(float top, float W, float H)
    {
        // Recomputed every frame from pockets and racks. With none owned, the preview is hidden
        // and only a hint is drawn, so the list below never receives an empty count.
        var owned = Owned();
        if (owned.Count == 0)
        {
            Preview.Hide();
            Label(28, top + 20f, W - 56f, 40f, "You don't have any Arsenal guns on you or on your racks yet.", 20, Color.white, TextAnchor.MiddleCenter);
            Label(28, top + 60f, W - 56f, 30f, _bench ? "Stan sells them at the warehouse." : "Buy one on the Guns tab.", 15, Sub, TextAnchor.MiddleCenter, false);
            return;
        }

        int sel = List(top, H, owned.Count, (i, x, y, on) =>
        {
            var g = owned[i];
            var l = Loadouts.Of(g.Id);
            Icon(x, y + 2f, 56f, g.Id);
            Label(x + 66f, y + 4f, 330f, 26f, g.Name, 18, Color.white);
            var sk = Skins.Get(l.Skin);
            Label(x + 66f, y + 30f, 400f, 22f, $"{l.Count} part{(l.Count == 1 ? "" : "s")} fitted, {sk?.Name ?? "Factory"} finish", 13, Sub, TextAnchor.MiddleLeft, false);
        });

        // The loadout comes from the shared store by gun id. Any change made here applies to every
        // gun of that kind.
        var spec = owned[sel];
        var lo = Loadouts.Of(spec.Id);
        // Versioned like the gun tab, so fitting a part or changing paint changes the key the
        // picture is built from.
        Picture(top, "ws_" + spec.Id + "_" + Loadouts.Version, () => GunCopy(spec, lo), GunSize(spec));

        // --- fit or take off parts ---
        float ypart = top + PicH + 14f;
        Label(560f, ypart, 440f, 26f, "PARTS", 15, Amber);
        ypart += 30f;

        // One 50-unit row per part this gun takes, with one action. A fitted part can be taken
        // off; one in the pockets can be fitted; in the shop it can be bought and fitted; at the
        // bench a label points to the shop.
        foreach (var p in Parts.All)
        {
            if (!Parts.Fits(spec, p.Id)) { continue; }
            bool fitted = lo.Has(p.Id);
            uint have = InPockets(p.Id);
            var row = R(560f, ypart, 440f, 46f);
            Ui.Fill(row, Row);
            Icon(566f, ypart + 3f, 40f, p.Id);
            Label(612f, ypart + 2f, 230f, 24f, p.Name, 15, Color.white);
            Label(612f, ypart + 24f, 230f, 20f, fitted ? "Fitted" : (have != 0 ? $"You have {have}" : "Not fitted"), 12, fitted ? new Color(0.55f, 0.9f, 0.55f) : Sub, TextAnchor.MiddleLeft, false);
            if (fitted)
            {
                if (Button(850f, ypart + 6f, 142f, 34f, "Take off", Steel, true, 14))
                { TakeOff(spec, lo, p); }
            }
            else if (have != 0)
            {
                if (Button(850f, ypart + 6f, 142f, 34f, "Fit", Green, true, 15))
                { FitPart(spec, lo, p, buy: false); }
            }
            else if (!_bench)
            {
                // the bench only fits parts you brought home; Stan sells them
                if (Button(850f, ypart + 6f, 142f, 34f, "Buy & fit " + Money(p.Price * Mult), Red, true, 12))
                { FitPart(spec, lo, p, buy: true); }
            }
            else
            {
                Label(850f, ypart + 6f, 142f, 34f, "At Stan's", 12, Sub, TextAnchor.MiddleCenter, false);
            }
            ypart += 50f;
        }
        // The position has only moved past the heading, so no part rows were drawn. The sums are
        // the same additions, so the equality holds exactly.
        if (ypart == top + PicH + 14f + 30f)
        {
            Label(560f, ypart, 440f, 30f, "Nothing fits this one.", 14, Sub, TextAnchor.MiddleLeft, false);
        }

        // --- the paint shop ---
        Label(1020, top + PicH + 14f, 450f, 26f, "PAINT", 15, Amber);
        // the swatches start under the PAINT heading
        float ypaint = top + PicH + 14f;
        // DrawPaint adds the 30-unit heading gap, so the swatches line up with the first part row.
        DrawPaint(spec, lo, W, top, ref ypaint);
    }

    /// <summary>
    /// When the part is bought, it is paid for at the current price. Otherwise one is removed from
    /// the pockets. Only after that succeeds is the part marked fitted and Loadouts.Changed called.
    /// </summary>
    private static void FitPart(GunSpec g, Loadouts.Loadout l, Parts.Part p, bool buy)
    {
        // sights share one rail, so a second one swaps the first rather than stacking on it
        if ((p.Id == "ar_reddot" || p.Id == "ar_scope") && l.Has(p.Id == "ar_reddot" ? "ar_scope" : "ar_reddot"))
        {
            // taking the old one off has to work, or the old sight would be lost
            if (!TakeOff(g, l, Parts.Get(p.Id == "ar_reddot" ? "ar_scope" : "ar_reddot"))) { return; }
        }

        // Buying charges the part price times Mult and needs no free slot, since the part goes
        // straight onto the gun.
        if (buy)
        {
            if (!Pay(p.Price * Mult, p.Name)) { return; }
        }
        else
        {
            // fitting one you carry takes it out of your pockets
            try { PlayerSingleton<PlayerInventory>.Instance.RemoveAmountOfItem(p.Id, 1); }
            catch { Toast("Couldn't take it out of your pockets."); return; }
        }

        // The loadout changes only after payment or removal succeeded. A failure in either returns
        // first and leaves the gun as it was.
        l.Set(p.Id, true);
        Loadouts.Changed();
        Toast(p.Name + " fitted to your " + g.Name + ".");
    }

    /// <summary>Takes a part off and puts it back in your pockets. Refuses (and says why) if your hotbar is full.</summary>
    private static bool TakeOff(GunSpec g, Loadouts.Loadout l, Parts.Part p)
    {
        // Gives the part back first and clears it from the loadout only once that succeeds. With a
        // full hotbar the part stays fitted, the toast says why, and false is returned so FitPart
        // abandons a sight swap.
        if (!Give(p.Id, 1, check: true))
        {
            Toast(NoRoom(p.Name, buying: false));
            return false;
        }
        l.Set(p.Id, false);
        Loadouts.Changed();
        Toast(p.Name + " taken off your " + g.Name + ". It's in your pockets.");
        return true;
    }

    /// <summary>
    /// Each finish is paid for once per loadout, so once per gun kind. Finishes already in the
    /// owned set switch for free, including going back to one used before.
    /// </summary>
    private static void PaintGun(GunSpec g, Loadouts.Loadout l, Skins.Skin s)
    {
        // Pay must succeed before the finish is added to the owned set, so a failed payment
        // changes nothing.
        if (!l.Owned.Contains(s.Id))
        {
            if (!Pay(s.Price * Mult, $"The {s.Name} finish")) { return; }
            l.Owned.Add(s.Id);
        }
        // A successful switch changes the skin in the shared loadout and announces it with
        // Loadouts.Changed. Picking "factory" gets its own wording.
        l.Skin = s.Id;
        Loadouts.Changed();
        Toast(s.Id == "factory" ? $"Your {g.Name} is back to its factory finish." : $"Your {g.Name} now has the {s.Name} finish.");
    }

    /// <summary>
    /// Draws the finish swatches in a grid under the paint heading. Clicking one that isn't in use
    /// calls PaintGun.
    /// </summary>
    private static void DrawPaint(GunSpec g, Loadouts.Loadout l, float W, float top, ref float y)
    {
        // Moves y past the 30-unit heading gap, matching the gap before the first part row on the
        // left.
        y += 30f;
        const float x = 1020f;
        const float sw = 86f, sh = 58f, gap = 4f;
        // Five swatches per row. Each cell is 86 wide plus a 4 gap, so columns step 90 and rows
        // step 62.
        int per = 5;
        for (int i = 0; i < Skins.All.Length; i++)
        {
            var s = Skins.All[i];
            float sx = x + (i % per) * (sw + gap);
            // Integer division gives the row. The eighth finish (index 7) lands in column 2, row
            // 1: x = 1020 + 180 = 1200, y = start + 62.
            float sy = y + (i / per) * (sh + gap);
            var r = R(sx, sy, sw, sh);
            bool on = l.Skin == s.Id;
            bool owned = l.Owned.Contains(s.Id);
            Ui.Fill(r, Row);
            var sp = Skins.Swatch(s);
            if (sp != null) { Ui.Image(R(sx + 4f, sy + 4f, sw - 8f, 26f), sp); }
            // Names longer than 12 characters drop to size 10 so they fit the 82-unit label.
            Ui.Text(R(sx + 2f, sy + 31f, sw - 4f, 14f), s.Name, F(s.Name.Length > 12 ? 10 : 11), Color.white, TextAnchor.MiddleCenter, true, false);
            Label(sx + 2f, sy + 44f, sw - 4f, 13f, on ? "In use" : (owned ? "Owned" : Money(s.Price * Mult)), 10, on ? new Color(0.55f, 0.9f, 0.55f) : (owned ? Sub : Amber), TextAnchor.MiddleCenter, false);
            if (on) { Ui.Frame(r, Red, Mathf.Max(1f, 2f * _s)); }
            else if (Ui.Hover(r)) { Ui.Frame(r, new Color(1f, 1f, 1f, 0.4f), 1f); }

            // The finish already in use ignores clicks, so re-selecting it neither charges nor
            // shows a toast.
            if (!on && Ui.Click(r)) { PaintGun(g, l, s); }
        }
    }
}
