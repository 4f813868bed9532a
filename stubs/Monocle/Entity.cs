// Stand-in for Monocle's Entity and Component: only what LakeSide Code and its start call.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    /// <summary>
    /// Entity holds a position, an optional collider and a component list, and finds collisions by
    /// moving its collider to a point and testing it against every collidable entity in its scene.
    /// </summary>
    public class Entity
    {
        public Vector2 Position;
        public Scene Scene;
        public bool Active = true, Visible = true, Collidable = true;
        public int Tag;
        public int depth;
        public readonly List<Component> Components = new List<Component>();
        private Collider collider;

        public Entity(Vector2 position) => Position = position;

        public Entity() { }

        /// <summary>
        /// Depth is only stored here; Monocle's setter also re-sorts the entity within its scene,
        /// and Monocle renders entities in depth order, while this stub's scene renders them in the
        /// order they were added.
        /// </summary>
        public int Depth { get => depth; set => depth = value; }
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public Collider Collider
        {
            get => collider;
            set
            {
                collider = value;
                if (value != null) value.Entity = this;
            }
        }
        public float Width => Collider?.Width ?? 0;
        public float Height => Collider?.Height ?? 0;
        /// <summary>
        /// With no collider, Left, Top and every property built on them throw here, whereas Monocle
        /// falls back to the entity's own X or Y.
        /// </summary>
        public float Left => X + Collider.Left;
        public float Right => Left + Width;
        public float Top { get => Y + Collider.Top; set => Y = value - Collider.Top; }
        public float Bottom => Top + Height;
        public float CenterX => Left + Width / 2f;
        public float CenterY => Top + Height / 2f;
        public Vector2 Center => new Vector2(CenterX, CenterY);
        public Vector2 TopCenter => new Vector2(CenterX, Top);

        public void AddTag(int tag) => Tag |= tag;
        public void RemoveTag(int tag) => Tag &= ~tag;
        public bool TagCheck(int tag) => (Tag & tag) != 0;

        public void Add(Component component)
        {
            Components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component)
        {
            if (Components.Remove(component)) component.Removed(this);
        }

        public T Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public void RemoveSelf() => Scene?.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        public virtual void Added(Scene scene)
        {
            Scene = scene;
            foreach (Component component in Components.ToArray()) component.EntityAdded(scene);
        }

        public virtual void Removed(Scene scene)
        {
            foreach (Component component in Components.ToArray()) component.EntityRemoved(scene);
            Scene = null;
        }

        public virtual void SceneEnd(Scene scene) { }

        // Components added during this update first run the next frame.
        public virtual void Update()
        {
            foreach (Component component in Components.ToArray())
                if (component.Active && component.Entity == this) component.Update();
        }

        public virtual void Render()
        {
            foreach (Component component in Components.ToArray())
                if (component.Visible) component.Render();
        }

        private IEnumerable<Entity> Colliding(Vector2 at)
        {
            if (Scene == null || Collider == null) return Enumerable.Empty<Entity>();
            Vector2 old = Position;
            Position = at;
            List<Entity> hits = Scene.Entities.Where(e => e != this && e.Collidable && e.Collider != null && Collider.Collide(e.Collider)).ToList();
            Position = old;
            return hits;
        }

        /// <summary>
        /// These checks scan every entity in the scene, so T need not be marked [Tracked], unlike
        /// Monocle, which looks T up in its tracker.
        /// </summary>
        public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;
        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
        public bool CollideCheck(Entity other) => Colliding(Position).Contains(other);
        public T CollideFirst<T>() where T : Entity => CollideFirst<T>(Position);
        public T CollideFirst<T>(Vector2 at) where T : Entity => Colliding(at).OfType<T>().FirstOrDefault();
    }

    public class Component
    {
        public Entity Entity;
        public bool Active, Visible;

        public Component(bool active, bool visible)
        {
            Active = active;
            Visible = visible;
        }

        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity) => Entity = entity;
        public virtual void Removed(Entity entity) => Entity = null;
        public virtual void EntityAdded(Scene scene) { }
        public virtual void EntityRemoved(Scene scene) { }
        public virtual void Update() { }
        public virtual void Render() { }
        public void RemoveSelf() => Entity?.Remove(this);
    }

    public abstract class Collider
    {
        public Entity Entity;
        public Vector2 Position;
        public abstract float Width { get; }
        public abstract float Height { get; }
        public abstract float Left { get; }
        public abstract float Top { get; }
        public float AbsoluteLeft => Entity.X + Left;
        public float AbsoluteTop => Entity.Y + Top;
        public Vector2 AbsoluteTopLeft => new Vector2(AbsoluteLeft, AbsoluteTop);
        public Vector2 AbsoluteBottomRight => AbsoluteTopLeft + new Vector2(Width, Height);

        public bool Contains(Vector2 point) => point.X >= AbsoluteLeft && point.X < AbsoluteLeft + Width
            && point.Y >= AbsoluteTop && point.Y < AbsoluteTop + Height;

        public bool Collide(Collider other)
        {
            if (other is Circle && this is not Circle) return other.Collide(this);
            if (this is Circle circle)
            {
                Vector2 center = Entity.Position + Position;
                Vector2 closest = other is Circle c ? other.Entity.Position + c.Position
                    : Vector2.Clamp(center, other.AbsoluteTopLeft, other.AbsoluteBottomRight);
                float reach = circle.Radius + ((other as Circle)?.Radius ?? 0);
                return Vector2.DistanceSquared(center, closest) < reach * reach;
            }
            return AbsoluteLeft < other.AbsoluteLeft + other.Width && other.AbsoluteLeft < AbsoluteLeft + Width
                && AbsoluteTop < other.AbsoluteTop + other.Height && other.AbsoluteTop < AbsoluteTop + Height;
        }
    }

    public class Hitbox : Collider
    {
        private readonly float width, height;

        public Hitbox(float width, float height, float x = 0, float y = 0)
        {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        public override float Width => width;
        public override float Height => height;
        public override float Left => Position.X;
        public override float Top => Position.Y;
    }

    public class Circle : Collider
    {
        public float Radius;

        public Circle(float radius) => Radius = radius;

        public override float Width => Radius * 2;
        public override float Height => Radius * 2;
        public override float Left => Position.X - Radius;
        public override float Top => Position.Y - Radius;
    }
}
