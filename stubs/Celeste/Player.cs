// Stand-in for Celeste's Player: only what LakeSide Code calls. She stands where the start puts her;
// in StNormal, Grab picks up an overlapping Holdable and the next Grab throws it.
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public enum Facings { Left = -1, Right = 1 }

    public class Player : Actor
    {
        public const int StNormal = 0;
        public const int StDummy = 11;

        public enum IntroTypes { Transition, Respawn }

        public readonly StateMachine StateMachine;
        public readonly Component Sprite = new Component(true, true), Hair = new Component(true, true);
        public Facings Facing = Facings.Right;
        public Vector2 Speed;
        public bool onGround, Ducking, Dead, ForceCameraUpdate;
        public Holdable Holding;

        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(8, 11, -4, -11);
            Tag = Tags.Persistent;
            Add(StateMachine = new StateMachine(StDummy + 1));
            StateMachine.SetCallbacks(StNormal, NormalUpdate);
            Everest.Events.Player.OnRegisterStates?.Invoke(this);
            StateMachine.State = StNormal;
        }

        /// <summary>
        /// This is always true, whereas Celeste's checks for room above before standing up.
        /// </summary>
        public bool CanUnDuck => true;

        public override void Update()
        {
            onGround = OnGround();
            base.Update();
            if (Holding != null) Holding.Entity.Position = Position - Vector2.UnitY * 16;
        }

        private int NormalUpdate()
        {
            if (!Input.Grab.Pressed) return StNormal;
            if (Holding != null)
            {
                Input.Grab.ConsumePress();
                Holdable thrown = Holding;
                thrown.Holder = null;
                Holding = null;
                thrown.OnRelease?.Invoke(Vector2.UnitX * (int)Facing);
            }
            else if (Scene.Entities.FirstOrDefault(e => e.Get<Holdable>() is { Active: true } && CollideCheck(e)) is Entity entity)
            {
                Input.Grab.ConsumePress();
                Holding = entity.Get<Holdable>();
                Holding.Holder = this;
                Holding.OnPickup?.Invoke();
            }
            return StNormal;
        }

        // Launched away from the blast.
        public void ExplodeLaunch(Vector2 from, bool snapUp) => Speed = Vector2.Normalize(Center - from) * 280f;
    }
}
