namespace S2_AR.Schedule2;

using S2_AR.WoodKit;
using UnityEngine;

/// <summary>The mouse read once per frame, so every caller in that frame sees the same position and press.</summary>
internal static class FrameShare {
    private static int _frame = -1;
    private static Vector2 _pos;
    private static bool _clicked;

    /// <summary>The mouse in GUI space (origin top left, y down), and whether the left button went down this frame.</summary>
    public static void Mouse(out Vector2 pos, out bool clicked) {
        if (_frame != Time.frameCount) {
            _frame = Time.frameCount;
            _pos = InputUtil.MouseGui();
            _clicked = InputUtil.MouseDown(0);
        }
        pos = _pos;
        clicked = _clicked;
    }
}
