// Stand-in for UnityEngine's immediate-mode GUI: calls are recorded in StandIn.GuiLog, written from the callers, not the engine.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class GUIContent
    {
        public GUIContent(string text) => this.text = text;
        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    /// <summary>Text measured as 0.5 (bold 0.55) of the font size per character, lines 1.2 sizes tall.</summary>
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            // In this stub, the copy shares other's border, padding and margin RectOffset objects,
            // so changing copy.padding.left also changes the source. In Unity, a copied GUIStyle
            // has its own offsets.
            border = other.border; padding = other.padding; margin = other.margin;
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
        }
        public GUIStyleState normal { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        /// <summary>0 means the default size, 13.</summary>
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }

        private float Size => fontSize > 0 ? fontSize : 13;
        private float Width(string line) => line.Length * Size * (fontStyle == FontStyle.Normal ? 0.5f : 0.55f);

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(Width) + padding.horizontal, lines.Length * Size * 1.2f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float avail = Math.Max(1f, width - padding.horizontal);
            int n = (content?.text ?? "").Split('\n').Sum(l => wordWrap ? Math.Max(1, (int)Math.Ceiling(Width(l) / avail)) : 1);
            return n * Size * 1.2f + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new() { wordWrap = true };
    }

    /// <summary>Each draw call becomes a StandIn.GuiLog entry: rect, text, colour (GUI.color times the
    /// text colour; for an empty label, times its background's first pixel) and texture.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Add("Label", position, text, style);
        /// <summary>
        /// In this stub, Box draws with skin.label, unlike Unity, whose GUI.Box uses skin.box.
        /// </summary>
        public static void Box(Rect position, string text) => Add("Box", position, text, skin.label);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        /// <summary>ScaleToFit records the centred rect the texture takes.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            if (image is null) return;
            float a = image.height > 0 ? (float)image.width / image.height : 1, r = position.width / position.height;
            if (scaleMode == ScaleMode.ScaleToFit)
                position = a > r ? new Rect(position.x, position.y + (position.height - position.width / a) / 2, position.width, position.width / a)
                                 : new Rect(position.x + (position.width - position.height * a) / 2, position.y, position.height * a, position.height);
            StandIn.GuiLog.Entries.Add(new StandIn.GuiEntry { Kind = "DrawTexture", Rect = position, Text = "", Color = color, Texture = image });
        }

        private static void Add(string kind, Rect r, string text, GUIStyle style)
        {
            var bg = style.normal.background;
            Color tint = !string.IsNullOrEmpty(text) ? style.normal.textColor
                : bg is Texture2D t && t.isReadable && t.width > 0 ? t.GetPixel(0, 0) : Color.white;
            StandIn.GuiLog.Entries.Add(new StandIn.GuiEntry { Kind = kind, Rect = r, Text = text ?? "", Color = color * tint, Texture = bg });
        }
    }
}
