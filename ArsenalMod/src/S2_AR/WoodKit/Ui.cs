namespace S2_AR.WoodKit;

using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

/// <summary>
/// Small immediate-mode drawing helpers shared by the mod's screens: reading the mouse,
/// taking clicks, solid fills, frames, text fitted to its box, and buttons.
/// </summary>
internal static class Ui {
    private static Vector2 _mouse;
    private static bool _click;
    private static int _clickFrame;

    /// <summary>Read the mouse. Call this first, from the player-screen hook.</summary>
    public static void Capture() {
        Schedule2.FrameShare.Mouse(out _mouse, out bool clicked);
        // A press waits until some Click takes it. Pressed on frame 100, it can still be taken on
        // 101 and is dropped on 102.
        if (clicked) { _click = true; _clickFrame = Time.frameCount; }
        // A click that nothing ever got to take must not linger and click something later
        // without being asked.
        else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
    }

    /// <summary>Is the mouse over this rectangle?</summary>
    public static bool Hover(Rect r) => r.Contains(_mouse);

    /// <summary>Is there a click over this rectangle? It is spent the moment it is used,
    /// so one press does one thing.</summary>
    public static bool Click(Rect r) {
        if (!_click || !r.Contains(_mouse)) return false;
        _click = false;
        return true;
    }

    // One GUIStyle per solid colour, made once, because there are a few hundred buttons and
    // creating a style for each of them, every frame, would do the game no good.
    private static GUIStyle SolidStyle(Color c) {
        // Each channel is clamped and rounded to a byte, so 0.5 gives 128. Colours closer than
        // about 1/255 share one style, and the four bytes pack into a single int key.
        int r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f);
        int g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
        int b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f);
        int a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
        int key = r << 24 | g << 16 | b << 8 | a;
        // Unity's null test is also true for a destroyed texture, so a style whose texture was
        // destroyed is rebuilt instead of drawing nothing.
        if (Solid.TryGetValue(key, out GUIStyle style) && style != null && style.normal.background != null) return style;

        // Too many colours: throw them all away and start again rather than grow forever.
        if (Solid.Count > 600) {
            foreach (GUIStyle old in Solid.Values)
                if (old != null && old.normal.background != null) UnityEngine.Object.Destroy(old.normal.background);
            Solid.Clear();
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var px = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
        tex.SetPixels32(new Il2CppStructArray<Color32>(new Color32[] { px, px, px, px }));
        tex.Apply();
        // Keeps Resources.UnloadUnusedAssets from freeing a texture that only this cache refers
        // to.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        style = new GUIStyle();
        style.normal.background = tex;
        // Zero border, padding and margin make the fill cover exactly the given rectangle.
        style.border = new RectOffset(0, 0, 0, 0);
        style.padding = new RectOffset(0, 0, 0, 0);
        style.margin = new RectOffset(0, 0, 0, 0);
        Solid[key] = style;
        return style;
    }

    /// <summary>A solid rectangle. Nearly see-through colours draw nothing at all.</summary>
    public static void Fill(Rect r, Color c) {
        // An alpha this low rounds to zero as a byte anyway.
        if (c.a <= 0.003f) return;
        GUI.Label(r, "", SolidStyle(c));
    }

    /// <summary>An outline, <paramref name="t"/> thick, inside the rectangle.</summary>
    public static void Frame(Rect r, Color c, float t = 2f) {
        // The four strips overlap at the corners, so a translucent colour looks darker there.
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    /// <summary>The largest font size, down to a little over half the asked one, at which the
    /// text fits its box. Remembered, so measuring happens once per text and box.</summary>
    private static int FitSize(Rect r, string text, GUIStyle style, int size) {
        if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
        string key = text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height + "\u0001"
            + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
        if (FitCache.TryGetValue(key, out int known)) return known;

        int fit = size;
        try {
            var content = new GUIContent(text);
            // Min itself is never tested. When nothing larger fits, min is the result: for size
            // 40, min is 22 and sizes 40 down to 23 are tried.
            for (int min = Math.Max(9, (int)(size * 0.55f)); fit > min; fit--) {
                style.fontSize = fit;
                bool fits;
                if (!style.wordWrap) {
                    // Two pixels of slack keep text that is a hair too wide from shrinking.
                    fits = style.CalcSize(content).x <= r.width + 2f;
                } else {
                    if (!(style.CalcHeight(content, r.width) <= r.height + 2f)) continue;
                    // Wrapped text with spaces in it fits once its height does; a single
                    // word must also fit across.
                    if (text.IndexOf(' ') >= 0) break;
                    fits = style.CalcSize(content).x <= r.width + 2f;
                }
                if (fits) break;
            }
        } catch {
            // If measuring fails, the asked size is used, and it is cached like any other result.
            fit = size;
        }
        // The style is shared between calls, so its own size is put back after measuring.
        style.fontSize = size;
        if (FitCache.Count > 3000) FitCache.Clear();
        FitCache[key] = fit;
        return fit;
    }

    /// <summary>Text in a rectangle, shrunk if need be so that it fits.</summary>
    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true) {
        // Anchors run 0 to 8, so anchor*4 plus the two flag bits stays under 64 and each size gets
        // its own block. Size 17, MiddleCenter, bold, wrapped gives 17*64+16+2+1 = 1107.
        int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out GUIStyle style) || style == null) {
            style = new GUIStyle(GUI.skin.label) {
                fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap
            };
            Styles[key] = style;
        }
        // Colour is not in the key, so it is set again on every call.
        style.normal.textColor = c;
        string text = s ?? "";
        style.fontSize = FitSize(r, text, style, size);
        GUI.Label(r, text, style);
        style.fontSize = size;
    }

    /// <summary>A button: true on the frame it is clicked.</summary>
    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17) {
        bool hot = enabled && Hover(r);
        Color back = !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
                   : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
                   : hot ? new Color(0.36f, 0.32f, 0.46f, 0.97f)
                   : new Color(0.24f, 0.22f, 0.3f, 0.95f);
        Fill(r, back);
        Frame(r, enabled ? new Color(1f, 1f, 1f, hot ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f), 2f);
        Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white,
            TextAnchor.MiddleCenter, true, true);
        // A disabled button never takes the click, so the click stays for anything else under the
        // mouse.
        return enabled && Click(r);
    }

    /// <summary>The mouse as Capture last read it, in the same space as the rectangles.</summary>
    public static Vector2 MousePos => _mouse;

    /// <summary>A texture stretched over the rectangle, tinted by GUI.color.</summary>
    public static void Image(Rect r, Texture tex) {
        if (tex != null) GUI.DrawTexture(r, tex);
    }

    /// <summary>A texture scaled to fit inside the rectangle, keeping its shape, centred.</summary>
    public static void Picture(Rect r, Texture tex) {
        if (tex != null) GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
    }

    private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
    private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
    private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();
}
