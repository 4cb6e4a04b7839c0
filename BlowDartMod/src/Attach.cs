/*
 * Keeps the blow dart's attachment loadout and runs the in-game page where parts are put on and
 * taken off. One shared State in Current holds an optic slot and four on/off parts. Load reads it
 * from a pipe-separated string stored under "Attachments", and Save writes it back. Show opens the
 * page, Update watches each frame for the close keys, and Draw paints the rows and calls Toggle
 * when a button is pressed. Toggle moves a part between the pockets and the loadout, then bumps
 * Version and saves.
 */
using UnityEngine;
using S2_AR.WoodKit;
using ElleFen = S2_AR.ElleFen;
using ItemDefinition = Il2CppScheduleOne.ItemFramework.ItemDefinition;

namespace BlowDartMod
{
    internal static class Attach
    {
        public const string RedDot = "ar_reddot";
        public const string Scope = "ar_scope";
        public const string Suppressor = "ar_suppressor";
        public const string Laser = "ar_laser";
        public const string Grip = "ar_grip";
        public const string ExtMag = "ar_extmag";

        /// <summary>
        /// The optic is a single string slot, so the red dot and the scope exclude each other; the
        /// other four parts are independent flags.
        /// </summary>
        public sealed class State
        {
            /// <summary>
            /// An empty string means no optic, and Load and Toggle compare against "" for that
            /// case.
            /// </summary>
            public string Optic = "";
            public bool Suppressor, Laser, Grip, ExtMag;
            /// <summary>
            /// Any id not listed returns false, so an unknown part always reads as not attached.
            /// </summary>
            public bool Has(string part) => part switch
            {
                RedDot => Optic == RedDot,
                Scope => Optic == Scope,
                Attach.Suppressor => Suppressor,
                Attach.Laser => Laser,
                Attach.Grip => Grip,
                Attach.ExtMag => ExtMag,
                _ => false,
            };
            public void Set(string part, bool on)
            {
                switch (part)
                {
                    case RedDot:
                    case Scope:
                        // Turning an optic on replaces whatever optic was there. Turning one off
                        // clears the slot only if that same optic is fitted: with Optic
                        // "ar_scope", Set(RedDot, false) leaves the scope on.
                        Optic = on ? part : (Optic == part ? "" : Optic);
                        break;
                    case Attach.Suppressor: Suppressor = on; break;
                    case Attach.Laser: Laser = on; break;
                    case Attach.Grip: Grip = on; break;
                    // Unknown ids match no case and change nothing.
                    case Attach.ExtMag: ExtMag = on; break;
                }
            }
        }

        /// <summary>
        /// Load and Reset replace this with a new instance, so a reference taken earlier still
        /// points at the old State.
        /// </summary>
        public static State Current = new State();
        /// <summary>
        /// Incremented by every Load, Reset and Toggle.
        /// </summary>
        public static int Version;

        // The parts page.
        public static bool Open;
        private static int _openedFrame;
        /// <summary>
        /// -1 means no close is pending; otherwise this is the frame on which Update closes the
        /// page.
        /// </summary>
        private static int _closeAt = -1;
        private static string _toast;
        /// <summary>
        /// Unscaled time until which the toast replaces the footer hint.
        /// </summary>
        private static float _toastUntil;

        public static void Load()
        {
            Current = new State();
            try
            {
                var d = ElleFen.FortifyApi.GetData("Attachments");
                if (!string.IsNullOrEmpty(d))
                {
                    // The expected form is optic|suppressor|laser|grip|extmag, with "1" for on:
                    // "ar_scope|1|0|0|1" gives a scope, suppressor and extended mag. Fewer than
                    // five fields leaves the fresh empty State.
                    var p = d.Split('|');
                    if (p.Length >= 5)
                    {
                        // An optic id other than the two known ones loads as no optic.
                        Current.Optic = p[0] == RedDot || p[0] == Scope ? p[0] : "";
                        Current.Suppressor = p[1] == "1";
                        Current.Laser = p[2] == "1";
                        Current.Grip = p[3] == "1";
                        Current.ExtMag = p[4] == "1";
                    }
                }
            }
            catch { }
            // Version rises even when nothing was stored or the read threw.
            Version++;
        }

        public static void Save()
        {
            try
            {
                var s = Current;
                // Writes the same five fields Load reads. With no optic the string starts with a
                // pipe, which Load reads back as an empty optic.
                ElleFen.FortifyApi.SetData("Attachments",
                    $"{s.Optic}|{(s.Suppressor ? "1" : "0")}|{(s.Laser ? "1" : "0")}|{(s.Grip ? "1" : "0")}|{(s.ExtMag ? "1" : "0")}");
            }
            catch { }
        }

        public static void Reset()
        {
            // Closing first clears the typing flag and the menu. The loadout is then dropped
            // without giving any parts back to the pockets.
            Close();
            Current = new State();
            Version++;
        }

        public static void Show()
        {
            if (Open) return;
            Open = true;
            _closeAt = -1;
            _toast = null;
            // Update uses this frame to ignore input for the next two frames.
            _openedFrame = Time.frameCount;
            ElleFen.FortifyApi.OpenMenu("bd_parts");
            // Close clears this flag again.
            try { Il2CppScheduleOne.GameInput.IsTyping = true; } catch { }
        }

        public static void Close()
        {
            if (!Open) return;
            Open = false;
            _closeAt = -1;
            try { Il2CppScheduleOne.GameInput.IsTyping = false; } catch { }
            ElleFen.FortifyApi.CloseMenu("bd_parts");
        }

        public static void Update()
        {
            if (!Open) return;
            // Once a close is scheduled, keys are no longer read; the page just waits for the
            // frame count to reach _closeAt.
            if (_closeAt >= 0)
            {
                if (Time.frameCount >= _closeAt) Close();
                return;
            }
            // Two frames' grace, so the key that opened the page does not
            // close it in the same breath.
            if (Time.frameCount - _openedFrame < 2) return;
            // A press on frame 100 schedules the close for frame 103.
            if (InputUtil.RawDown(KeyCode.Escape) || InputUtil.RawDown(BlowCore.PartsKey))
                _closeAt = Time.frameCount + 3;
        }

        /// <summary>
        /// These are fallback names plus the descriptions. Their order sets the row order in Draw.
        /// </summary>
        private static readonly (string Id, string Name, string Desc)[] Parts =
        {
            (RedDot, "Red Dot Sight", "Right-click to aim a little closer, with a red dot right where the dart goes."),
            (Scope, "Long Scope", "4x zoom when you right-click, and the darts fly faster and drop less."),
            (Suppressor, "Suppressor", "A whisper baffle on the end: the puff is almost silent."),
            (Laser, "Laser Sight", "A red laser shows where the dart lands. Dead-on from the hip."),
            (Grip, "Foregrip", "Steadier hands: less sway while you line up a shot."),
            (ExtMag, "Extended Mag Kit", "Turns into a dart quiver: three quick shots before you reload."),
        };

        private static string NameOf(string id)
        {
            try
            {
                // The registry's item name wins. If the lookup throws or returns null, the name
                // from Parts is used, then the raw id.
                var def = Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(id);
                if (def != null) return def.Name;
            }
            catch { }
            foreach (var (pid, name, _) in Parts) if (pid == id) return name;
            return id;
        }

        private static void Toggle(string id)
        {
            var s = Current;
            if (s.Has(id))
            {
                // Taking it off is the way back: if it has nowhere to go,
                // it stays on rather than vanishing.
                if (!Compat.Give(id, 1))
                {
                    Toast("No room in your pockets for the " + NameOf(id) + ".");
                    return;
                }
                s.Set(id, false);
                Toast("Took the " + NameOf(id) + " off. It's back in your pockets.");
            }
            else
            {
                // The part is taken from the pockets first, so a failed take leaves the loadout
                // untouched.
                if (!Compat.Take(id, 1))
                {
                    Toast("You need a " + NameOf(id) + " in your pockets. Stan's Arsenal sells them.");
                    return;
                }
                // An optic is replaceable: the old one comes back out.
                if ((id == Scope || id == RedDot) && s.Optic != "" && s.Optic != id)
                {
                    var old = s.Optic;
                    if (!Compat.Give(old, 1))
                    {
                        Compat.Give(id, 1);
                        Toast("No room to take off the " + NameOf(old) + " first.");
                        return;
                    }
                    Toast("Swapped the " + NameOf(old) + " for the " + NameOf(id) + ".");
                }
                else
                Toast("Put the " + NameOf(id) + " on the blow dart.");
                // For an optic, Set overwrites the slot, which also removes the optic that was
                // just given back.
                s.Set(id, true);
            }
            // Failed paths return early, so only a real change bumps Version and saves.
            Version++;
            Save();
        }

        private static void Toast(string s)
        {
            _toast = s;
            // Unscaled time keeps the three-second toast independent of Time.timeScale.
            _toastUntil = Time.unscaledTime + 3f;
        }

        public static void Draw()
        {
            if (!Open) return;
            // The scale is relative to a 1080-pixel height, clamped from 0.9 to 2. At 1440 high, s
            // is about 1.33 and the panel is about 907 by 813.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.9f, 2f);
            float w = 680 * s, h = 610 * s;
            float x0 = (Screen.width - w) * 0.5f, y0 = (Screen.height - h) * 0.5f;
            int F(int p) => Mathf.RoundToInt(p * s);
            // Layout numbers are in 680 by 610 panel units; R scales them and offsets them into
            // the centred panel.
            Rect R(float x, float y, float rw, float rh) => new(x0 + x * s, y0 + y * s, rw * s, rh * s);

            var accent = Compat.Tint(Dose.Lsd);
            Ui.Fill(R(0, 0, 680, 610), new Color(0.06f, 0.06f, 0.065f, 0.97f));
            Ui.Frame(R(0, 0, 680, 610), accent, Mathf.Max(1f, 2f * s));
            Ui.Fill(R(0, 0, 680, 6), accent);
            Ui.Text(R(24, 16, 520, 40), "BLOW DART ATTACHMENTS", F(26), Color.white, TextAnchor.MiddleLeft, true, true);
            Ui.Text(R(24, 58, 632, 28),
                "Uses Arsenal parts from your pockets. Take one off to get it back.", F(15), new Color(0.78f, 0.78f, 0.8f),
                TextAnchor.MiddleLeft, true, false);

            // Without Arsenal, only a notice is drawn and no buttons exist.
            if (!Compat.Arsenal)
            {
                Ui.Text(R(24, 200, 632, 120),
                    "Install the Arsenal mod to put scopes, lasers, grips and more on your blow dart.",
                    F(20), new Color(1f, 0.8f, 0.4f), TextAnchor.MiddleCenter, true, true);
            }
            else
            for (int i = 0; i < Parts.Length; i++)
            {
                var (id, name, desc) = Parts[i];
                // Rows step 72 units from y 100, so the sixth row sits at 460 and ends at 524,
                // above the footer at 566.
                float y = 100 + i * 72;
                bool on = Current.Has(id);
                int have = Compat.Count(id);
                Ui.Fill(R(20, y, 640, 64), on ? new Color(0.14f, 0.11f, 0.15f) : new Color(0.11f, 0.11f, 0.12f));
                Ui.Text(R(34, y + 4, 420, 28), NameOf(id) + (on ? "  (attached)" : ""), F(18),
                    on ? accent : Color.white, TextAnchor.MiddleLeft, true, true);
                Ui.Text(R(34, y + 28, 456, 36), desc, F(14), new Color(0.72f, 0.72f, 0.75f),
                    TextAnchor.MiddleLeft, true, true);
                string label = on ? "Take off" : (have > 0 ? $"Attach ({have})" : "None in pockets");
                // The button is enabled if any of that part is in the pockets or it is attached,
                // so an attached part can always be taken off.
                if (Ui.Button(R(500, y + 12, 146, 40), label, have > 0 || on, on, F(15)))
                    Toggle(id);
            }

            // The toast shows until it expires; after that the footer falls back to the close-key
            // hint.
            if (_toast != null && Time.unscaledTime < _toastUntil)
                Ui.Text(R(24, 566, 632, 30), _toast, F(15), new Color(1f, 0.85f, 0.5f), TextAnchor.MiddleLeft, true, true);
            else
                Ui.Text(R(24, 566, 632, 30), $"[{BlowCore.PartsKey}] or [Esc] to close", F(16), new Color(0.6f, 0.6f, 0.63f),
                    TextAnchor.MiddleLeft, true, true);
        }
    }
}
