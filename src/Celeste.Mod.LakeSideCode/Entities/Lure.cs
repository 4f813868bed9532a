/*
 * A fishing bobber that flies under gravity and air drag, floats on water, bounces off solids, and
 * draws a sagging line back to LineBeginPoint. Each Update either follows the curve set by ReelIn
 * or runs physics. Physics chooses its velocity rule with a small water hitbox, then moves with a
 * larger solids hitbox. ReadyForCatchSequence turns true once the lure is in water or has been
 * nearly still for over 0.2 s. GetPositionAfterPhysicsUpdate steps the airborne rules on a
 * caller's copy without moving the lure, and TriggerCheck returns an overlapping FishingTrigger.
 */
using Celeste.Mod.LakeSideCode.FishDefs;
using Celeste.Mod.LakeSideCode.Triggers;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using System;

namespace Celeste.Mod.LakeSideCode.Entities
{
    internal class Lure : Platform
    {
        private static readonly float MaxFallSpeed = 400f;
        private static readonly float MaxFloatSpeed = 15f;
        private static readonly float AirDrag = 10f;
        private static readonly float WaterDrag = 40f;
        private static readonly float Gravity = 400f;
        private static readonly float Floatiness = 50f;
        private static readonly float WallBounceAmount = 0.6f;
        private static readonly float WallBounceDampening = 5f;
        private static readonly float FloorBounceAmount = 0.4f;
        private static readonly float FloorBounceDampening = 50f;
        private static readonly float ReelTime = 1f;
        private static readonly float ReelCurveAmount = 45f;

        public bool InWater { get; private set; } = false;
        public bool FinishedReeling { get; private set; } = false;
        /// <summary>
        /// timeWithoutMoving grows while speed is under √450 ≈ 21.2 px/s and is reset by any faster
        /// frame.
        /// </summary>
        public bool ReadyForCatchSequence => InWater || timeWithoutMoving > 0.2f;
        public Vector2 LineBeginPoint;
        public float WaterHitX;

        /// <summary>
        /// A 6x6 box is used for solids and a centered 2x2 box for choosing the water rule, so that
        /// rule depends on the lure's center.
        /// </summary>
        private Collider solidsCollider;
        private Collider waterCollider;

        private float sineX;
        private float sineY;

        private Vector2 velocity;
        public Vector2 Velocity
        {
            get => velocity;
            internal set => velocity = value;
        }
        private float timeWithoutMoving;

        private bool reelingIn;
        private float reelTimeLeft;
        private SimpleCurve reelCurve;

        public Lure(Vector2 position, Vector2 initVelocity) : base(position, false)
        {
            Depth = -50;
            Collider = solidsCollider = new Hitbox(6f, 6f, -3f, -3f);
            waterCollider = new Hitbox(2f, 2f, -1f, -1f);
            var image = new Image(GFX.Game["objects/Phobscodestuff/Lakesidecodestuff/bobber"]);
            image.X -= 2;
            image.Y -= 2;
            Add(image);
            velocity = initVelocity;
            LineBeginPoint = position;
            // generate some cute sines 
            Random rand = new((int)(position.X * position.Y));
            sineX = Calc.NextFloat(rand, 4f);
            sineY = Calc.NextFloat(rand, 4f);
        }

        public override void Update()
        {
            base.Update();

            // A hidden lure runs no physics; if it was being reeled in, it counts as finished at
            // once.
            if (!Visible)
            {
                if (reelingIn) FinishedReeling = true;
                return;
            }

            if (reelingIn)
            {
                reelTimeLeft -= Engine.DeltaTime;
                if (reelTimeLeft <= 0f)
                {
                    FinishedReeling = true;
                    RemoveSelf();
                    return;
                }
                // The ratio falls from 1 to 0, and the curve begins at the target and ends at the
                // start position, so the lure travels from where it was toward the target.
                Position = reelCurve.GetPoint(reelTimeLeft / ReelTime);
            } else {
                Collider = waterCollider;

                var inWater = CollideCheck<Water>();
                // Three rules: in air, drag and gravity up to MaxFallSpeed; in water with the
                // pixel above dry, drag and no upward speed, so it rests on the surface;
                // submerged, drag plus buoyancy, clamped to ±15 on both axes.
                if (!inWater)
                {
                    velocity = Calc.Approach(velocity, Vector2.Zero, Engine.DeltaTime * AirDrag);
                    velocity.Y += Engine.DeltaTime * Gravity;
                    velocity.Y = Calc.Min(velocity.Y, MaxFallSpeed);
                }
                else if (!CollideCheck<Water>(Position - Vector2.UnitY))
                {
                    velocity = Calc.Approach(velocity, Vector2.Zero, Engine.DeltaTime * WaterDrag);
                    velocity.Y = Calc.Max(0, velocity.Y);
                }
                else
                {
                    velocity = Calc.Approach(velocity, Vector2.Zero, Engine.DeltaTime * WaterDrag);
                    velocity.Y -= Engine.DeltaTime * Floatiness;
                    velocity = Calc.Clamp(velocity, -MaxFloatSpeed, -MaxFloatSpeed, MaxFloatSpeed, MaxFloatSpeed);
                }

                // The solids box stays set after this step, so the splash check, InWater,
                // TriggerCheck and the simulation all use the 6x6 box.
                Collider = solidsCollider;

                Vector2 vel = velocity * Engine.DeltaTime;

                MoveHCollideSolidsAndBounds(SceneAs<Level>(), vel.X, false, OnCollideH);
                MoveVCollideSolidsAndBounds(SceneAs<Level>(), vel.Y, false, OnCollideV);
            }

            // InWater still holds last frame's value here, so the splash sound and ripple play
            // only on the frame the lure enters water.
            if (CollideFirst<Water>() is Water water && !InWater)
            {
                Audio.Play("event:/char/madeline/water_in", Position, "deep", 1f);
                water.TopSurface.DoRipple(Position, 1f);
            }

            InWater = CollideCheck<Water>();

            if (velocity.LengthSquared() < 450f)
                timeWithoutMoving += Engine.DeltaTime;
            else
                timeWithoutMoving = 0f;
        }

        /// <summary>
        /// Repeats the airborne branch of Update on the caller's position and velocity and returns
        /// true once that position overlaps Water or a Solid; any exception from the check counts
        /// as no hit.
        /// </summary>
        public bool GetPositionAfterPhysicsUpdate(ref Vector2 simPos, ref Vector2 simVelocity)
        {
            simVelocity = Calc.Approach(simVelocity, Vector2.Zero, Engine.DeltaTime * AirDrag);
            simVelocity.Y += Engine.DeltaTime * Gravity;
            simVelocity.Y = Calc.Min(simVelocity.Y, MaxFallSpeed);

            Vector2 vel = simVelocity * Engine.DeltaTime;
            simPos += vel;
            bool hitSolids;
            try
            {
                hitSolids = CollideCheck<Water>(simPos) || CollideCheck<Solid>(simPos);
            }
            catch
            {
                hitSolids = false;
            }

            return hitSolids;
        }

        private void OnCollideH(Vector2 moveDir, Vector2 moveDist, Platform platform)
        {
            // Bounces only when moving toward the wall. Example: velocity.X 100 becomes 95 after
            // damping, then -57 after the 0.6 reversal.
            if (Math.Sign(moveDir.X) == Math.Sign(velocity.X))
            {
                velocity.X = Calc.Approach(velocity.X, 0, WallBounceDampening);
                velocity.X *= -WallBounceAmount;
                Audio.Play("event:/char/madeline/footstep", Position, "surface_index", 3);
            }
        }
        private void OnCollideV(Vector2 moveDir, Vector2 moveDist, Platform platform)
        {
            // Hitting a ceiling only stops vertical speed.
            if (moveDir.Y <= 0)
            {
                velocity.Y = 0;
            }
            else if (velocity.Y >= 0)
            {
                if (velocity.Y > 30)
                {
                    Audio.Play("event:/char/madeline/footstep", Position, "surface_index", 3f);
                }
                // Example: landing at 100 gives -50 after reversing and damping, then the whole
                // velocity is scaled by 0.4, so Y becomes -20 and X also loses 60%.
                velocity.Y = Calc.Approach(-velocity.Y, 0, FloorBounceDampening);
                velocity *= FloorBounceAmount;
            }
        }

        /// <summary>
        /// Shifts the position directly with no collision checks.
        /// </summary>
        public override void MoveHExact(int move)
        {
            X += move;
        }
        public override void MoveVExact(int move)
        {
            Y += move;
        }

        public override void Render()
        {
            base.Render();
            // A quadratic curve from LineBeginPoint to the lure, with its control point 24 px
            // below the midpoint plus up to 8 px of wind sway scaled by VisualWind, drawn as 16
            // straight segments.
            SimpleCurve simpleCurve = new(LineBeginPoint, Position, Vector2.Zero);
            Level level = SceneAs<Level>();
            Vector2 wind = new((float)Math.Sin(sineX + level.WindSineTimer * 2f), (float)Math.Sin(sineY + level.WindSineTimer * 2.8f)); wind *= 8f;
            wind *= level.VisualWind;
            simpleCurve.Control = (simpleCurve.Begin + simpleCurve.End) / 2f + new Vector2(0f, 24f) + wind;
            Vector2 last = simpleCurve.Begin;
            for (int i = 1; i <= 16; i++)
            {
                float percent = i / 16f;
                Vector2 next = simpleCurve.GetPoint(percent);
                Draw.Line(last, next, Color.LightGray);
                last = next;
            }
        }

        internal void Nibble()
        {
            // A downward push of 15 makes the bobber dip; the water rules then float it back.
            velocity.Y = MaxFloatSpeed;
        }
        internal void Hit()
        {

        }
        internal void ReelIn(Vector2 to)
        {
            reelingIn = true;
            reelTimeLeft = ReelTime;
            // The control point is the midpoint raised 45 px (negative Y is up), so the lure arcs
            // upward on its way back.
            reelCurve = new SimpleCurve(to, Position, (Position + to) / 2f + Vector2.UnitY * -ReelCurveAmount);

            if (CollideFirst<Water>() is Water water)
            {
                Audio.Play("event:/char/madeline/water_out", Position, "deep", 0f);
                water.TopSurface.DoRipple(Position, 1f);
            }
        }

        /// <summary>
        /// Returns the first FishingTrigger that overlaps the lure's current collider, or null; an
        /// exception while searching also yields null.
        /// </summary>
        internal FishingTrigger TriggerCheck()
        {
            try
            {
                foreach (var trigger in Scene.Tracker.GetEntities<Trigger>())
                {
                    if (trigger is FishingTrigger fishingTrigger && CollideCheck(trigger))
                    {
                        return fishingTrigger;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
