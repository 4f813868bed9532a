/*
 * A map-placed barrel that gives the player a fishing rod: until the session records the rod, it
 * shows the rod texture and offers a talk prompt, and interacting stores the rod, sets a level
 * flag, swaps the texture and removes the prompt. Both textures are cached statically on first
 * construction and picked from the session state.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LakeSideCode.Entities
{
    [CustomEntity("LakeSideCode/FishingRodBarrel")]
    public class FishingRodBarrel : Entity
    {
        private static MTexture WithRod;
        private static MTexture WithoutRod;

        private Image image;
        private TalkComponent talkComponent;

        private static bool PlayerHasRod => LakeSideCodeModule.Session?.HasFishingRod ?? false;
        private static MTexture CurrentTexture => PlayerHasRod ? WithoutRod : WithRod;

        /// <summary>
        /// The position is shifted 8 pixels up and left before the 24x24 hitbox is attached.
        /// </summary>
        public FishingRodBarrel(EntityData data, Vector2 offset) : base(data.Position + offset - Vector2.One * 8f)
        {
            Collider = new Hitbox(24f, 24f);
            Depth = 1000;
            WithRod ??= GFX.Game["objects/Phobscodestuff/Lakesidecodestuff/FishingRodBarrel/barrelA"];
            WithoutRod ??= GFX.Game["objects/Phobscodestuff/Lakesidecodestuff/FishingRodBarrel/barrelB"];
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Add(image = new Image(CurrentTexture));
            // With the rod already held, talkComponent stays null and OnInteract cannot fire.
            if (!PlayerHasRod)
            {
                Add(talkComponent = new TalkComponent(new Rectangle(-8, 12, (int)Width + 16, 12), new Vector2(12f, 0f), OnInteract));
            }
        }

        private void OnInteract(Player player)
        {
            LakeSideCodeModule.Session.HasFishingRod = true;
            player.SceneAs<Level>().Session.SetFlag("LS_FishingRodFlag");
            // Now resolves to the rod-less texture, since HasFishingRod was just set.
            image.Texture = CurrentTexture;
            talkComponent.RemoveSelf();
            talkComponent = null;
            // Clears the pending dash press so that the same press is not also read as a dash.
            Input.Dash.ConsumePress();
        }
    }
}
