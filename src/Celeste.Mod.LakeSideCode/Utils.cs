/*
 * Small drawing helpers built on Monocle's Draw.Rect, plus a modulo that wraps around. Each
 * Centered variant subtracts half the width and height from x and y, then calls the corner-based
 * version. The outline helpers build on the hollow one.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LakeSideCode;

public static class Utils
{
    // The remainder of value / divisor, never negative.
    public static int Mod(int value, int divisor)
    {
        // The added divisor lifts a negative remainder into range: Mod(-1, 4) gives -1 % 4 = -1,
        // then 3 % 4 = 3, while Mod(5, 4) gives 1. The range 0..divisor-1 holds only for a
        // positive divisor. A divisor of 0 throws DivideByZeroException.
        return (value % divisor + divisor) % divisor;
    }

    public static void DrawRectCentered(float x, float y, float width, float height, Color color)
    {
        Draw.Rect(x - width / 2f, y - height / 2f, width, height, color);
    }

    public static void DrawHollowRect(float x, float y, float width, float height, Color color, float thickness)
    {
        // The top and bottom strips span the full width. The two side strips fill only the height
        // between them, so no corner pixel is drawn twice, which matters for translucent colors.
        // For example, width 10, height 6 and thickness 1 give sides 4 tall, starting at y + 1.
        Draw.Rect(x, y, width, thickness, color);
        Draw.Rect(x, y + height - thickness, width, thickness, color);
        Draw.Rect(x, y + thickness, thickness, height - 2f * thickness, color);
        Draw.Rect(x + width - thickness, y + thickness, thickness, height - 2f * thickness, color);
    }

    public static void DrawHollowRectCentered(float x, float y, float width, float height, Color color, float thickness)
    {
        DrawHollowRect(x - width / 2f, y - height / 2f, width, height, color, thickness);
    }

    public static void DrawOutlineRect(float x, float y, float width, float height, Color fill, Color outline, float thickness)
    {
        // The fill is drawn first, so the outline, which lies inside the same rectangle, covers
        // the fill's edge.
        Draw.Rect(x, y, width, height, fill);
        DrawHollowRect(x, y, width, height, outline, thickness);
    }

    public static void DrawOutlineRectCentered(float x, float y, float width, float height, Color fill, Color outline, float thickness)
    {
        DrawOutlineRect(x - width / 2f, y - height / 2f, width, height, fill, outline, thickness);
    }
}
