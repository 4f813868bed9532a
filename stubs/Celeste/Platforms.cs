// Stand-in for Celeste's Platform, Solid, Actor, DashBlock, Water, Spring, Trigger and Holdable:
// pixel-step movement that stops at Solids, and only what LakeSide Code calls.
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public abstract class Platform : Entity
    {
        private Vector2 movementCounter;
        public int SurfaceSoundIndex;

        public Platform(Vector2 position, bool safe) : base(position) { }

        public abstract void MoveHExact(int move);
        public abstract void MoveVExact(int move);

        public void MoveH(float moveH) => MoveHExact(Take(ref movementCounter.X, moveH));
        public void MoveV(float moveV) => MoveVExact(Take(ref movementCounter.Y, moveV));

        public void MoveTo(Vector2 position)
        {
            MoveH(position.X - X - movementCounter.X);
            MoveV(position.Y - Y - movementCounter.Y);
        }

        // Adds the move to the sub-pixel remainder and takes out the whole pixels.
        internal static int Take(ref float counter, float move)
        {
            counter += move;
            int pixels = (int)MathF.Round(counter);
            counter -= pixels;
            return pixels;
        }

        public bool MoveHCollideSolidsAndBounds(Level level, float moveH, bool thruDashBlocks, Action<Vector2, Vector2, Platform> onCollide = null) =>
            MoveCollide(level, Take(ref movementCounter.X, moveH), Vector2.UnitX, onCollide);

        /// <summary>
        /// The thruDashBlocks argument is ignored, so a DashBlock stops the move like any Solid,
        /// whereas Celeste breaks DashBlocks in the way when it is set.
        /// </summary>
        public bool MoveVCollideSolidsAndBounds(Level level, float moveV, bool thruDashBlocks, Action<Vector2, Vector2, Platform> onCollide = null) =>
            MoveCollide(level, Take(ref movementCounter.Y, moveV), Vector2.UnitY, onCollide);

        private bool MoveCollide(Level level, int pixels, Vector2 axis, Action<Vector2, Vector2, Platform> onCollide)
        {
            Vector2 step = axis * Math.Sign(pixels);
            for (int moved = 0; moved < Math.Abs(pixels); moved++)
            {
                Solid hit = CollideFirst<Solid>(Position + step);
                Vector2 next = Position + step;
                bool outside = next.X + Collider.Left < level.Bounds.Left || next.X + Collider.Left + Width > level.Bounds.Right
                    || next.Y + Collider.Top < level.Bounds.Top || next.Y + Collider.Top + Height > level.Bounds.Bottom;
                if (hit != null || outside)
                {
                    onCollide?.Invoke(step, step * moved, hit);
                    return true;
                }
                if (axis.X != 0) MoveHExact(Math.Sign(pixels));
                else MoveVExact(Math.Sign(pixels));
            }
            return false;
        }
    }

    public class Solid : Platform
    {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe) => Collider = new Hitbox(width, height);

        /// <summary>
        /// Only the Solid moves; Celeste's Solid also carries the Actors riding it and pushes those
        /// in its way.
        /// </summary>
        public override void MoveHExact(int move) => X += move;
        public override void MoveVExact(int move) => Y += move;
    }

    public class DashBlock : Solid
    {
        public DashBlock(Vector2 position, float width, float height) : base(position, width, height, true) { }

        /// <summary>
        /// Only removal happens here: no debris, sound or flag, as Celeste's Break has.
        /// </summary>
        public void Break(Vector2 from, Vector2 direction, bool playSound) => RemoveSelf();
    }

    public struct CollisionData
    {
        public Vector2 Direction, Moved, TargetPosition;
        public Platform Hit;
    }

    public delegate void Collision(CollisionData data);

    public class Actor : Entity
    {
        private Vector2 movementCounter;

        public Actor(Vector2 position) : base(position) { }

        /// <summary>
        /// This is always zero here, whereas Celeste derives it from the platform the actor rides.
        /// </summary>
        public Vector2 LiftSpeed => Vector2.Zero;

        public bool OnGround() => OnGround(Position, 1);
        /// <summary>
        /// Only Solids count here; Celeste's OnGround also counts JumpThru platforms.
        /// </summary>
        public bool OnGround(Vector2 at, int downCheck) => CollideCheck<Solid>(at + Vector2.UnitY * downCheck);

        public bool MoveH(float moveH, Collision onCollide = null) => Move(Platform.Take(ref movementCounter.X, moveH), Vector2.UnitX, onCollide);
        public bool MoveV(float moveV, Collision onCollide = null) => Move(Platform.Take(ref movementCounter.Y, moveV), Vector2.UnitY, onCollide);

        public void MoveTowardsY(float targetY, float maxAmount, Collision onCollide = null) =>
            MoveV(Calc.Approach(Y, targetY, maxAmount) - Y, onCollide);

        private bool Move(int pixels, Vector2 axis, Collision onCollide)
        {
            Vector2 step = axis * Math.Sign(pixels);
            Vector2 target = Position + axis * pixels;
            for (int moved = 0; moved < Math.Abs(pixels); moved++)
            {
                if (CollideFirst<Solid>(Position + step) is Solid hit)
                {
                    onCollide?.Invoke(new CollisionData { Direction = step, Moved = step * moved, TargetPosition = target, Hit = hit });
                    return true;
                }
                Position += step;
            }
            return false;
        }
    }

    public class Water : Entity
    {
        public class Surface
        {
            public void DoRipple(Vector2 position, float multiplier) { }
        }

        public readonly Surface TopSurface = new Surface();

        public Water(Vector2 position, bool topSurface, bool bottomSurface, float width, float height) : base(position) =>
            Collider = new Hitbox(width, height);
    }

    public class Spring : Entity
    {
        public enum Orientations { Floor, WallLeft, WallRight }

        public readonly Orientations Orientation;

        // A floor spring sits on the ground at its position; a wall spring on the wall to its side.
        public Spring(Vector2 position, Orientations orientation) : base(position)
        {
            Orientation = orientation;
            Collider = orientation switch
            {
                Orientations.Floor => new Hitbox(16, 6, -8, -6),
                Orientations.WallLeft => new Hitbox(6, 16, 0, -8),
                _ => new Hitbox(6, 16, -6, -8)
            };
        }
    }

    public class Trigger : Entity
    {
        /// <summary>
        /// There is no OnEnter, OnStay or OnLeave; unlike in Celeste, the player never reports
        /// touching a trigger.
        /// </summary>
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);
    }

    public class Holdable : Component
    {
        public Action OnPickup;
        public Action<Vector2> OnRelease;
        public Func<Spring, bool> OnHitSpring;
        public Func<Vector2> SpeedGetter;
        public Player Holder;

        public Holdable() : base(true, false) { }

        public bool IsHeld => Holder != null;
        public bool ShouldHaveGravity => true;

        public void CheckAgainstColliders()
        {
            foreach (Spring spring in Scene.Tracker.GetEntities<Spring>().Where(Entity.CollideCheck))
                OnHitSpring?.Invoke(spring);
        }

        public override void EntityRemoved(Scene scene)
        {
            if (Holder != null) Holder.Holding = null;
            Holder = null;
        }
    }

    // Effects that only show: they do nothing here.
    public class ParticleType { }

    public class TheoCrystal
    {
        public static readonly ParticleType P_Impact = new ParticleType();
    }

    public class Seeker
    {
        public static class RecoverBlast
        {
            public static void Spawn(Vector2 position) { }
        }
    }
}
