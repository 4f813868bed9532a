using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LakeSideCode;

// A button prompt laid out left to right: the button's icon, then its label.
public static class ReverseButtonUI
{
    private const float Gap = 16f;
    private const string FallbackIcon = "controls/keyboard/oemquestion";

    // The prompt's width at scale 1.
    public static float Width(string label, VirtualButton button)
    {
        return Input.GuiButton(button, FallbackIcon).Width + Gap + ActiveFont.Measure(label).X;
    }

    public static void Render(Vector2 position, string label, VirtualButton button, float scale, float wiggle, float alpha)
    {
        MTexture icon = Input.GuiButton(button, FallbackIcon);
        float drawScale = scale * (1f + wiggle);
        icon.DrawJustified(position, new Vector2(0f, 0.5f), Color.White * alpha, drawScale);
        position.X += (icon.Width + Gap) * scale;
        ActiveFont.Draw(label, position, new Vector2(0f, 0.5f), Vector2.One * drawScale, Color.White * alpha);
    }
}
