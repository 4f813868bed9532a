/*
 * Draws the fishing HUD: a row of fish icons along the top of the screen, an indicator and throw
 * prompt under the held fish, and a struggle bar near the player while a catch is being fought.
 * Update eases two fade values toward whether the session holds a fish and has a rod, and caches
 * the held fish type. BeforeRender draws the tracker and the struggle UI into a 1920x1080 render
 * target, then Render copies that target onto the HUD, dimmed while the level is paused. The
 * struggle fields are internal and are only read here.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.LakeSideCode.FishDefs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using MonoMod.Utils;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.LakeSideCode.Entities
{
    public class FishingHUD : Entity
    {
        /// <summary>
        /// Seconds a fade takes to go fully from 0 to 1, since Update steps each fade by DeltaTime
        /// / LerpTime.
        /// </summary>
        private static readonly float LerpTime = 0.3f;

        private static readonly float Scale = 6f;
        private static float BGScale => Scale * 0.3f;
        private static float ScreenPadding => 16 * Scale + 16;

        /// <summary>
        /// Created on the first BeforeRender and reused afterwards; Render draws nothing until it
        /// exists.
        /// </summary>
        private VirtualRenderTarget rendTarget;

        /// <summary>
        /// Runs from 0 to 1 and, through CubeOut, slides the inventory indicator from y = -72
        /// (above the screen) down to y = 72, the icons' row.
        /// </summary>
        private float inventoryLerp = 0f;
        private bool ShowInventory => LakeSideCodeModule.Session.Inventory != FishType.Nothing;
        private bool RenderInventory => inventoryLerp > 0;
        private float trackerLerp = 0;

        private bool ShowTracker => LakeSideCodeModule.Session?.HasFishingRod ?? false;
        private bool RenderTracker => trackerLerp > 0;

        /// <summary>
        /// Copy of the session inventory, refreshed in Update; DrawTracker compares icons against
        /// this copy.
        /// </summary>
        private FishType inventoryFishType = FishType.Nothing;

        /// <summary>
        /// Struggle state: strugglePos and struggleFishPos are 0..1 places across the bar,
        /// struggleLeniency is how close they must be for the slider to turn green, and
        /// struggleProgress from 0 to 1 fills the fish icon from the bottom up.
        /// </summary>
        internal bool struggling = false;
        internal float struggleFishMovementControl = 0f;
        internal float struggleProgress = 0f;
        internal float strugglePos = 0.5f;
        internal float struggleFishPos = 0.5f;
        internal float struggleMovement = 0f;
        internal float struggleLeniency = 0.1f;
        internal FishType struggleFishType = FishType.Bass;

        #region Textures
        private MTexture struggleBgTex;
        private MTexture struggleOutlineTex;
        private MTexture struggleSliderTex;
        private MTexture inventoryIndicatorTex;
        #endregion

        #region Init
        public FishingHUD()
        {
            // HUD puts it in the screen-space HUD pass, and Global keeps the entity alive across
            // scene changes.
            Tag = Tags.HUD | Tags.Global;
            Add(new BeforeRenderHook(BeforeRender));

            struggleBgTex = GFX.Gui["Phobscodestuff/Lakesidecodestuff/strugglebar_interior"];
            struggleOutlineTex = GFX.Gui["Phobscodestuff/Lakesidecodestuff/strugglebar_outline"];
            struggleSliderTex = GFX.Gui["Phobscodestuff/Lakesidecodestuff/strugglebar_slider"];
            inventoryIndicatorTex = GFX.Gui["Phobscodestuff/Lakesidecodestuff/inventory_indicator"];
        }
        #endregion

        #region Update
        public override void Update()
        {
            base.Update();

            // A null session makes the comparison null rather than false, so this only returns
            // when a session exists without a rod; the fades then freeze at their current values.
            if (LakeSideCodeModule.Session?.HasFishingRod == false) return;
            // At 60 fps each step is about 0.0167 / 0.3 ≈ 0.056, so a full fade takes about 18
            // frames.
            inventoryLerp = Calc.Approach(inventoryLerp, ShowInventory ? 1 : 0, Engine.DeltaTime / LerpTime);
            trackerLerp = Calc.Approach(trackerLerp, ShowTracker ? 1 : 0, Engine.DeltaTime / LerpTime);

            inventoryFishType = LakeSideCodeModule.Session.Inventory;
        }
        #endregion

        #region Rendering
        public void BeforeRender()
        {
            if (LakeSideCodeModule.Session?.HasFishingRod == false) return;

            rendTarget ??= VirtualContent.CreateRenderTarget("lakeside-inventory-target", 1920, 1080);

            Engine.Graphics.GraphicsDevice.SetRenderTarget(rendTarget);
            // Clearing to transparent stops the previous frame's icons from staying in the reused
            // target.
            Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);

            // The tracker and the struggle UI each get their own Begin/End, so the tracker batch
            // is flushed before the struggle UI is drawn over it.
            StartSpriteBatch();
            DrawTracker();
            EndSpriteBatch();
            StartSpriteBatch();
            DrawStruggleUI();
            EndSpriteBatch();
        }
        private static void StartSpriteBatch()
        {
            // Point sampling keeps the scaled pixel-art textures sharp instead of blurred.
            Draw.SpriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone);
        }
        private static void EndSpriteBatch()
        {
            Draw.SpriteBatch.End();
        }



        private void DrawTracker() {
            if (!RenderTracker) return;

            List<FishType> fish = new(12) {
                    FishType.Bass, FishType.Trout, FishType.Spring, FishType.Stone, FishType.StoneEater, FishType.Blahaj,
                    FishType.Bomb, FishType.Leaf, FishType.Angel, FishType.Devil, FishType.Cooked, FishType.Mythic
                };
            // startX is taken from the twelve fixed fish before Coin can be added, so the row
            // stays centered and a coin sits past its right end. Example: 960 - 11 * 41 = 509,
            // icons run from 509 to 1411, and a coin lands at 1493.
            float startX = 960 - (fish.Count - 1) * (82 * 0.5f);
            if (inventoryFishType == FishType.Coin) {
                fish.Add(FishType.Coin);
            }

            foreach (var type in fish) {
                var tex = GFX.Game[FishTypeUtil.TexPath(type)];
                // Coin is always white. Other kinds are white once CatchCounter has an entry for
                // them and a black silhouette until then.
                Color color = type != FishType.Coin ? (LakeSideCodeModule.Session?.CatchCounter.ContainsKey(type) ?? false ? Color.White : Color.Black) : Color.White;
                // While a fish is being discovered its color is blended by FishDiscoveryFade: a
                // coin fades in from transparent and other fish from their black silhouette.
                if (LakeSideCodeModule.Session.FishDiscoveryFish == type) {
                    if (LakeSideCodeModule.Session.FishDiscoveryFish == FishType.Coin) {
                        color = Color.Lerp(Color.Transparent, Color.White, LakeSideCodeModule.Session.FishDiscoveryFade);
                    } else {
                        color = Color.Lerp(Color.Black, Color.White, LakeSideCodeModule.Session.FishDiscoveryFade);
                    }
                }

                if (type == inventoryFishType)
                {
                    var inventoryPos = new Vector2(startX, Calc.LerpClamp(-72, 72, Ease.CubeOut(inventoryLerp)));
                    inventoryIndicatorTex.DrawCentered(inventoryPos);

                    // The throw prompt needs the live session inventory to match as well, not only
                    // the cached copy.
                    if (type == LakeSideCodeModule.Session?.Inventory)
                    {
                        var throwButton = BirdTutorialGui.ButtonPromptToVirtualButton(BirdTutorialGui.ButtonPrompt.Grab);
                        MTexture texture = Input.GuiButton(throwButton, "controls/keyboard/oemquestion");
                        // Scales the button glyph to 32 px wide whatever its source size.
                        float buttonScale = 32f / texture.Width;
                        string txt = Dialog.Clean("LAKESIDE_GUI_THROW");
                        // Width covers the 32 px glyph plus the text at half scale. Starting at
                        // startX - width / 2 centers the glyph and text as one pair under the
                        // fish, at y = 144.
                        float width = 32f + ActiveFont.Measure(txt).X * 0.5f;
                        texture.DrawJustified(new Vector2(startX - width * 0.5f, 144f), new Vector2(0f, 0.5f), Color.White, buttonScale);
                        ActiveFont.Draw(txt, new Vector2(startX - width * 0.5f + 32, 144f), new Vector2(0f, 0.5f), Vector2.One * 0.5f, Color.White);
                    }
                }
                // Each icon is scaled to 72 px wide, and the 82 px step leaves a 10 px gap between
                // icons.
                tex.DrawCentered(new Vector2(startX, 72), color, 72f / tex.Width);
                startX += 82;
            }
        }

        private void DrawStruggleUI()
        {
            if (!struggling) return;
            var player = Scene.Tracker.GetEntity<Player>();
            // CameraToScreen gives coordinates in the 320x180 game view, and multiplying by 6 maps
            // them to the 1920x1080 target. With no player the bar is placed from the top-left
            // corner.
            Vector2 playerScreenPos = player == null ? Vector2.Zero : SceneAs<Level>().Camera.CameraToScreen(player.Position) * 6;

            // Example: strugglePos 0.55 and struggleFishPos 0.5 differ by 0.05, which is under a
            // leniency of 0.1, so the slider is green.
            Color sliderTint = Math.Abs(strugglePos - struggleFishPos) < struggleLeniency ? Color.LightGreen : Color.Gray;
            Color outlineTint = Color.Lerp(Color.White, Color.LightGreen, struggleProgress);
            Color bgTint = struggleProgress >= 1 ? Color.Green : Color.White;

            var tex = GFX.Game[FishTypeUtil.TexPath(struggleFishType)];

            // Example: progress 0.5 on a 16 px tall texture gives height 8, so the subtexture is
            // the bottom 8 rows. Drawn white over the black full fish with the same bottom-center
            // anchor, it fills the fish from the bottom up.
            var height = (int)MathF.Round(struggleProgress * tex.Height);
            var progress = tex.GetSubtexture(0, tex.Height - height, tex.Width, height);

            // When the player is in the upper part of the screen (Y < 500) the bar goes 100 px
            // below them, otherwise 250 px above.
            var uiPos = playerScreenPos + (playerScreenPos.Y < 500 ? new Vector2(0f, 100) : new Vector2(0, -250));
            // Clamps the bar's center so its scaled left edge stays at least 100 px from the left
            // side and its right edge no further right than 1820.
            uiPos.X = Calc.Clamp(uiPos.X, (struggleBgTex.Width / 2f) * Scale + 100, 1820 - (struggleBgTex.Width / 2f) * Scale);

            // The slider center moves between these bounds, so the slider's scaled edges never
            // pass the interior's edges.
            var minsliderScreenPos = uiPos.X - ((struggleBgTex.Width - struggleSliderTex.Width) / 2f) * Scale;
            var maxsliderScreenPos = uiPos.X + ((struggleBgTex.Width - struggleSliderTex.Width) / 2f) * Scale;

            var sliderScreenPos = new Vector2(Calc.LerpClamp(minsliderScreenPos, maxsliderScreenPos, strugglePos), uiPos.Y);
            // The fish is anchored at its bottom and drawn at Scale * 0.75, so its drawn height is
            // tex.Height * 4.5. Putting the bottom at half of that (tex.Height * Scale * 0.375)
            // below uiPos centers the fish vertically on the bar.
            var fishScreenPos = new Vector2(Calc.LerpClamp(minsliderScreenPos, maxsliderScreenPos, struggleFishPos), uiPos.Y + tex.Height * Scale * 0.375f);

            struggleBgTex.DrawCentered(uiPos, bgTint, Scale);
            struggleSliderTex.DrawCentered(sliderScreenPos, sliderTint, Scale);
            struggleOutlineTex.DrawCentered(uiPos, outlineTint, Scale);
            tex.DrawJustified(fishScreenPos, new Vector2(.5f, 1), Color.Black, Scale * 0.75f);
            progress.DrawJustified(fishScreenPos, new Vector2(.5f, 1), Color.White, Scale * 0.75f);

            MTexture left = Input.GuiDirection(new Vector2(-1, 0));
            MTexture right = Input.GuiDirection(new Vector2(1, 0));
            // Puts each arrow just outside one end of the bar: half the scaled bar width plus half
            // the arrow width.
            Vector2 pos = new Vector2(Scale * struggleBgTex.Width / 2 + left.Width / 2, 0);
            Color disableColor = Color.Gray;
            // An arrow is grey unless MoveX points its way, so both are grey when the stick is
            // centered.
            left.DrawCentered(uiPos - pos, Input.MoveX >= 0 ? disableColor : Color.White);
            right.DrawCentered(uiPos + pos, Input.MoveX <= 0 ? disableColor : Color.White);
        }
        public override void Render()
        {
            base.Render();
            if (LakeSideCodeModule.Session?.HasFishingRod == false) return;

            if (rendTarget is not null)
            {
                // Dims the whole HUD image to 40% dark grey while the level is paused.
                Color tint = SceneAs<Level>()?.Paused ?? false ? Color.DarkGray * 0.4f : Color.White;
                Draw.SpriteBatch.Draw(rendTarget, Vector2.Zero, tint);
            }
        }
        #endregion
    }
}
