namespace S2_AR.WoodKit;

using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>Direct keyboard and mouse reads: the legacy input first, the Input System if it throws.
/// They ignore the game's typing flag, so a mod window can read them while it holds the keys.</summary>
internal static class InputUtil {
    public static bool RawDown(KeyCode key) {
        try { return Input.GetKeyDown(key); } catch { }
        try { var k = KeyOf(key); return k != null && k.wasPressedThisFrame; } catch { return false; }
    }

    internal static bool RawHeld(KeyCode key) {
        try { return Input.GetKey(key); } catch { }
        try { var k = KeyOf(key); return k != null && k.isPressed; } catch { return false; }
    }

    /// <summary>The Input System's key for a KeyCode: the number row is DigitN, and Control is Ctrl.</summary>
    private static ButtonControl KeyOf(KeyCode key) {
        var kb = Keyboard.current;
        string n = key.ToString().Replace("Alpha", "Digit").Replace("Control", "Ctrl").Replace("Return", "Enter");
        return kb != null && Enum.TryParse(n, true, out Key k) ? kb[k] : null;
    }

    /// <summary>The button went down this frame (0 left, 1 right).</summary>
    public static bool MouseDown(int button) {
        try { return Input.GetMouseButtonDown(button); } catch { }
        try { var b = Button(button); return b != null && b.wasPressedThisFrame; } catch { return false; }
    }

    public static bool MouseHeld(int button) {
        try { return Input.GetMouseButton(button); } catch { }
        try { var b = Button(button); return b != null && b.isPressed; } catch { return false; }
    }

    private static ButtonControl Button(int button) {
        var m = Mouse.current;
        return m == null ? null : button == 0 ? m.leftButton : m.rightButton;
    }

    /// <summary>The mouse in GUI space (origin top left, y down).</summary>
    internal static Vector2 MouseGui() {
        Vector2 p;
        try { Vector3 m = Input.mousePosition; p = new Vector2(m.x, m.y); }
        catch { var m = Mouse.current; p = m != null ? m.position.ReadValue() : Vector2.zero; }
        return new Vector2(p.x, Screen.height - p.y);
    }

    /// <summary>A controller button by its Input System name (buttonSouth, dpad/up...); "None" is none.</summary>
    internal static bool Pad(string control, bool down) {
        if (string.IsNullOrEmpty(control) || string.Equals(control, "None", StringComparison.OrdinalIgnoreCase)) return false;
        try {
            var b = Gamepad.current?[control] as ButtonControl;
            return b != null && (down ? b.wasPressedThisFrame : b.isPressed);
        } catch { return false; }
    }
}

/// <summary>Key settings: parsing key names and the controller buttons that stand for keys.</summary>
internal static class Keys {
    /// <summary>The controller button (Input System name) that also counts as a key, or null.</summary>
    public static Func<KeyCode, string> PadFor;

    /// <summary>A KeyCode name in any case (a single digit is the number row); the fallback when empty or unknown.</summary>
    public static KeyCode Parse(string text, KeyCode fallback) {
        text = text?.Trim();
        if (text?.Length == 1 && char.IsDigit(text[0])) return KeyCode.Alpha0 + (text[0] - '0');
        if (string.IsNullOrEmpty(text) || !char.IsLetter(text[0])) return fallback;
        return Enum.TryParse(text, true, out KeyCode k) && k != KeyCode.None ? k : fallback;
    }

    public static bool MouseDown(int button) => InputUtil.MouseDown(button);
}
