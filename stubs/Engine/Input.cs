// Stand-in for UnityEngine's input (legacy Input and the Input System), cursor, screen and time: written from the callers,
// not the engine. The values are set by StandIn.Frame.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40,
        RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    /// <summary>Legacy input. Mouse button i is also KeyCode.Mouse0 + i.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Frame.Held(key);
        public static bool GetKeyDown(KeyCode key) => Frame.Down(key);
        public static bool GetMouseButton(int button) => Frame.Held(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Frame.Down(KeyCode.Mouse0 + button);
        /// <summary>Pixels, origin bottom-left.</summary>
        public static Vector3 mousePosition => new(Frame.Mouse.x, Frame.Mouse.y, 0);
        /// <summary>Notches this frame.</summary>
        public static Vector2 mouseScrollDelta => new(0, Frame.ScrollNow);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// In this stub, the size is fixed at 1920 by 1080, unlike Unity, where Screen.width and
        /// Screen.height follow the actual window or display resolution.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        /// <summary>
        /// In this stub, the path indexer below returns null for an unknown path, whereas the Input
        /// System's indexer throws KeyNotFoundException.
        /// </summary>
        protected readonly Dictionary<string, InputControl> Controls = new();
        /// <summary>A control by its path ("buttonSouth", "dpad/up"), or null.</summary>
        public InputControl this[string path] => path != null && Controls.TryGetValue(path, out var c) ? c : null;
    }

    /// <summary>The mouse: buttons, position in pixels (origin bottom-left), scroll 120 per notch.</summary>
    public class Mouse : InputDevice
    {
        private static readonly Mouse Instance = new();
        public static Mouse current => Instance;
        private Mouse() { }
        public ButtonControl leftButton { get; } = new(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new(KeyCode.Mouse1);
        public Vector2Control position { get; } = new(() => Frame.Mouse);
        public Vector2Control scroll { get; } = new(() => new Vector2(0, Frame.ScrollNow * 120f));
    }

    /// <summary>Keyboard keys as the Input System numbers them.</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9,
        Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27, N = 28, O = 29,
        P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56,
        Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65,
        PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105
    }

    /// <summary>The keyboard: keyboard[Key.X] reads the same keys as Input.GetKey.</summary>
    public class Keyboard : InputDevice
    {
        private static readonly Keyboard Instance = new();
        public static Keyboard current => Instance;
        private Keyboard() { }
        /// <summary>
        /// In this stub, each lookup builds a new ButtonControl, so two reads of keyboard[Key.A]
        /// give different objects. The Input System returns the same KeyControl every time.
        /// </summary>
        public ButtonControl this[Key key] =>
            new(Enum.Parse<KeyCode>(key.ToString().Replace("Digit", "Alpha").Replace("Ctrl", "Control").Replace("Enter", "Return").Replace("Backquote", "BackQuote")));
    }

    /// <summary>A pad: exists once the game's driver has used one (StandIn.Frame.TapPad).</summary>
    public class Gamepad : InputDevice
    {
        internal static readonly Gamepad Instance = new();
        public static Gamepad current => Frame.PadUsed ? Instance : null;
        private Gamepad()
        {
            foreach (var n in new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder", "leftTrigger",
                "rightTrigger", "leftStickPress", "rightStickPress", "dpad/up", "dpad/down", "dpad/left", "dpad/right", "start", "select" })
                Controls[n] = new ButtonControl(n);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl { }

    /// <summary>A button read from StandIn.Frame's state; the down edge is this frame's.</summary>
    public class ButtonControl : InputControl
    {
        internal readonly object Id;
        internal ButtonControl(object id) => Id = id;
        public bool isPressed => Frame.Held(Id);
        public bool wasPressedThisFrame => Frame.Down(Id);
    }

    public class Vector2Control : InputControl
    {
        private readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) => _read = read;
        public Vector2 ReadValue() => _read();
    }
}
