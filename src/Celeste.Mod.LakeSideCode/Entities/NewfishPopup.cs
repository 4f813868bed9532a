/*
 * Shows a newly found fish for a few seconds. Each frame a large animated fish sprite and the
 * fish's dialog name are drawn into a 1920x1080 target, then the target is drawn scaled about the
 * screen center. A coroutine grows the scale in over 0.3 s, holds it for 4 s, shrinks it out and
 * removes the entity. While the scene is paused nothing is redrawn or shown.
 */
using System.Collections;
using Celeste.Mod.LakeSideCode.FishDefs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.LakeSideCode.Entities;

public class NewfishPopup : Entity
{
    private const float Duration = 0.3f;

    private VirtualRenderTarget newFishTarget;
    private FishType fishType;

    private Sprite sprite;
    private float scaleLerp = 0f;

    public NewfishPopup(FishType type)
    {
        Tag = Tags.HUD | Tags.Global;
        fishType = type;

        sprite = GFX.SpriteBank.Create("LakeSideCode_3DFISH");
        Add(new BeforeRenderHook(BeforeRender));
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        Add(new Coroutine(NewFishCoroutine(), true));
        Add(sprite);
        // The sprite is hidden so the entity's own render never draws it; only its current frame
        // texture is drawn into the target by hand.
        sprite.Visible = false;
        try
        {
            // The animation ID is built from the enum member name; if playing it throws, the Trout
            // animation is used instead.
            sprite.Play("LakeSideCode_" + System.Enum.GetName(typeof(FishType), fishType));
        }
        catch
        {
            sprite.Play("LakeSideCode_Trout");
        }
    }

    private IEnumerator NewFishCoroutine()
    {
        while (scaleLerp < 1f)
        {
            scaleLerp += Engine.DeltaTime / Duration;
            yield return null;
        }
        scaleLerp = 1f;

        // In a Monocle coroutine, yielding a float waits that many seconds.
        yield return 4f;

        while (scaleLerp > 0f)
        {
            scaleLerp -= Engine.DeltaTime / Duration;
            yield return null;
        }
        scaleLerp = 0f;

        RemoveSelf();
    }

    public override void Removed(Scene scene)
    {
        // Frees the render target once the popup leaves the scene.
        newFishTarget?.Dispose();
        base.Removed(scene);
    }

    public void BeforeRender()
    {
        if (Scene.Paused) return;

        newFishTargetRender();
    }

    private void newFishTargetRender()
    {
        newFishTarget ??= VirtualContent.CreateRenderTarget("lakeside-new-fish-target", 1920, 1080);
        Engine.Graphics.GraphicsDevice.SetRenderTarget(newFishTarget);
        Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);

        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullCounterClockwise);

        var fishTex = sprite.Texture;
        fishTex.DrawCentered(new Vector2(960, 540), Color.White, 2f);

        var text = Dialog.Get(FishTypeUtil.DialogName(fishType), null);
        ActiveFont.DrawOutline(text, new Vector2(960, 270), new Vector2(0.5f, 0), Vector2.One * 1.75f, Color.White, 3, Color.Black);

        Draw.SpriteBatch.End();
    }

    public override void Render()
    {
        base.Render();
        if (Scene.Paused) return;

        newFishRender();
    }

    private void newFishRender()
    {
        if (newFishTarget != null)
        {
            // Source origin and screen position are both the center (960, 540), so the eased scale
            // grows and shrinks the image about the screen center.
            Draw.SpriteBatch.Draw(newFishTarget, new Vector2(960, 540), newFishTarget.Bounds, Color.White, 0, new Vector2(960, 540), Ease.CubeInOut(scaleLerp), SpriteEffects.None, 0);
        }
    }

}
