// Stand-in for Monocle's Engine, Scene, Tracker and Tracked: only what LakeSide Code and its start call.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    /// <summary>
    /// Scene queues entity adds and removals until its next Update, then updates its entities and
    /// runs the one-shot end-of-frame action.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Fixed here, while Monocle's DeltaTime changes every frame with the measured time and the
        /// time rate.
        /// </summary>
        public const float DeltaTime = 1f / 60f;
        public static Scene Scene;
        public static RenderDevice Graphics = new RenderDevice();
    }

    public class Scene
    {
        public readonly List<Entity> Entities = new List<Entity>();
        private readonly List<(Entity entity, bool add)> pending = new List<(Entity, bool)>();
        public bool Paused;
        public Action OnEndOfFrame;
        public Tracker Tracker => new Tracker(this);

        public void Add(Entity entity) => pending.Add((entity, true));
        public void Remove(Entity entity) => pending.Add((entity, false));

        // Applies pending adds and removals, in the order they were asked for.
        public void ApplyPending()
        {
            while (pending.Count > 0)
            {
                var (entity, add) = pending[0];
                pending.RemoveAt(0);
                if (add && entity.Scene == null)
                {
                    Entities.Add(entity);
                    entity.Added(this);
                }
                else if (!add && entity.Scene == this)
                {
                    Entities.Remove(entity);
                    entity.Removed(this);
                }
            }
        }

        public virtual void Update()
        {
            ApplyPending();
            foreach (Entity entity in Entities.ToArray())
                if (entity.Active && entity.Scene == this) entity.Update();
            Action endOfFrame = OnEndOfFrame;
            OnEndOfFrame = null;
            endOfFrame?.Invoke();
        }

        public void BeforeRender()
        {
            foreach (Entity entity in Entities.ToArray())
                foreach (BeforeRenderHook hook in entity.Components.OfType<BeforeRenderHook>().ToArray())
                    hook.Callback();
        }

        public void Render()
        {
            foreach (Entity entity in Entities.ToArray())
                if (entity.Visible) entity.Render();
        }

        // Whether the segment from one point to another passes through a collidable T.
        public bool CollideCheck<T>(Vector2 from, Vector2 to) where T : Entity
        {
            float length = Vector2.Distance(from, to);
            // This samples points one unit apart along the segment, whereas Monocle tests the
            // segment itself against each collider.
            for (float i = 0; i <= length; i++)
            {
                Vector2 point = Vector2.Lerp(from, to, length == 0 ? 0 : i / length);
                if (Entities.Any(e => e is T && e.Collidable && e.Collider != null && e.Collider.Contains(point))) return true;
            }
            return false;
        }
    }

    // Finds entities by scanning the scene, so [Tracked] needs no registry.
    public class Tracker
    {
        private readonly Scene scene;

        public Tracker(Scene scene) => this.scene = scene;

        public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();

        public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.Where(e => e is T).ToList();

        public T GetNearestEntity<T>(Vector2 nearestTo) where T : Entity =>
            scene.Entities.OfType<T>().OrderBy(e => Vector2.DistanceSquared(e.Position, nearestTo)).FirstOrDefault();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute
    {
        public TrackedAttribute(bool inherited = false) { }
    }
}
