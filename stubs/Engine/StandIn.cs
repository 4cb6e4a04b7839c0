// The stand-in game's hand on the engine stand-ins: frame timing, input, the GUI record, the log and the scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    /// <summary>Drives a frame: Begin, (mods' OnUpdate), AfterUpdate, (late update, GUI), End. Input set
    /// between frames takes effect at the next Begin, which works out this frame's down and up edges.</summary>
    public static class Frame
    {
        // What the driver wants held, what is held this frame and last frame, and what is held for one frame only.
        private static readonly HashSet<object> Want = new(), Tapped = new();
        private static HashSet<object> _now = new(), _last = new();
        private static float _scrollNext;
        internal static float ScrollNow;
        internal static Vector2 Mouse;
        internal static bool PadUsed;

        internal static bool Held(object id) => _now.Contains(id);
        internal static bool Down(object id) => _now.Contains(id) && !_last.Contains(id);

        public static void Begin(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Time.time += dt;
            _last = _now;
            _now = new HashSet<object>(Want);
            ScrollNow = _scrollNext;
            _scrollNext = 0;
        }

        /// <summary>Steps the running MelonCoroutines once.</summary>
        public static void AfterUpdate() => MelonLoader.MelonCoroutines.StepAll();

        /// <summary>Runs the timed Destroys that are due, clears the scroll and lets go of tapped input.</summary>
        public static void End()
        {
            UnityEngine.Object.RunPending();
            ScrollNow = 0;
            foreach (var t in Tapped) Want.Remove(t);
            Tapped.Clear();
        }

        public static void Press(KeyCode key) => Want.Add(key);
        public static void Release(KeyCode key) => Want.Remove(key);
        /// <summary>Held for exactly the next frame.</summary>
        public static void Tap(KeyCode key) { Want.Add(key); Tapped.Add(key); }
        public static void PressMouse(int button) => Press(KeyCode.Mouse0 + button);
        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);
        public static void TapMouse(int button) => Tap(KeyCode.Mouse0 + button);

        /// <summary>GUI space (y down) to the mouse's pixel position (y up).</summary>
        public static void SetMouseGui(float x, float y) => Mouse = new Vector2(x, Screen.height - y);
        /// <summary>Notches for the next frame: Input.mouseScrollDelta.y = notches, Mouse.scroll.y = 120 × notches.</summary>
        public static void Scroll(float notches) => _scrollNext += notches;

        /// <summary>A pad control by Input System path (buttonSouth, dpad/up, start, ...), held for the next frame.</summary>
        public static void TapPad(string control) { PadUsed = true; Want.Add(control); Tapped.Add(control); }

        /// <summary>Releases all input (edges show at the next Begin).</summary>
        public static void Reset() { Want.Clear(); Tapped.Clear(); _scrollNext = 0; }
    }

    /// <summary>One GUI draw call: Kind is Label, Box or DrawTexture.</summary>
    public class GuiEntry
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Color Color;
        public Texture Texture;
    }

    /// <summary>The GUI calls of the current frame.</summary>
    public static class GuiLog
    {
        public static List<GuiEntry> Entries { get; } = new();
        public static void Begin() => Entries.Clear();

        /// <summary>One line per entry with text or picture: kind, rect (rounded) and text (a picture's size).</summary>
        public static string Dump() => string.Join("\n", Entries.Where(e => !string.IsNullOrEmpty(e.Text) || e.Kind == "DrawTexture").Select(e =>
            string.Format(CultureInfo.InvariantCulture, "{0} [{1:0} {2:0} {3:0} {4:0}] {5}", e.Kind, e.Rect.x, e.Rect.y, e.Rect.width, e.Rect.height,
                e.Kind == "DrawTexture" ? $"{e.Texture.width}x{e.Texture.height}" : e.Text.Replace("\n", "\\n"))));
    }

    /// <summary>The game's log; every logger line ends here.</summary>
    public static class Log
    {
        public static List<string> Lines { get; } = new();
        public static bool Quiet { get; set; }
        public static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            if (!Quiet) Console.WriteLine(line);
        }
    }

    /// <summary>The loaded scene.</summary>
    public static class Scene
    {
        /// <summary>Destroys every root GameObject not kept by DontDestroyOnLoad (leaving a save).</summary>
        public static void Unload()
        {
            foreach (var g in GameObject.All.Where(g => g.transform.parent is null && !g.Persistent).ToList()) UnityEngine.Object.Destroy(g);
        }
    }
}
