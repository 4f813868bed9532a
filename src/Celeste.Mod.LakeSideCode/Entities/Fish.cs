/*
 * A carryable fish actor that the player can hold, throw and bounce off springs, with its own
 * gravity, ledge sliding and momentum carried over from moving platforms. Each Update does one of
 * four things: it tracks a followed entity, ticks a bomb fuse, turns a held fish into the session
 * inventory, or simulates physics. After physics it checks the level bounds, then water inside a
 * FishingTrigger, then CookTrigger overlap, using temporary small hitboxes. The flags
 * inventoryOnPickup and inventoryOnNormalState form a two-step gate: the fish must land or be
 * released, and then be picked up, before it can enter the inventory.
 */
using Celeste.Mod.LakeSideCode.FishDefs;
using Celeste.Mod.LakeSideCode.Triggers;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.LakeSideCode.Entities
{
	public partial class Fish : Actor
	{
		/// <summary>
		/// Collider size for each type, as width by height in pixels. The constructor indexes this
		/// directly, so a type with no entry throws KeyNotFoundException.
		/// </summary>
		public static Dictionary<FishType, Vector2> fishHitboxSizes = new Dictionary<FishType, Vector2>
		{
			{ FishType.Coin, new Vector2(8, 14) },
			{ FishType.Bass, new Vector2(8, 10) },
			{ FishType.Trout, new Vector2(8, 10) },
			{ FishType.Spring, new Vector2(8, 10) },
			{ FishType.Stone, new Vector2(8, 10) },
			{ FishType.StoneEater, new Vector2(8, 10) },
			{ FishType.Blahaj, new Vector2(8, 10) },
			{ FishType.Bomb, new Vector2(8, 10) },
			{ FishType.Leaf, new Vector2(8, 10) },
			{ FishType.Angel, new Vector2(8, 10) },
			{ FishType.Devil, new Vector2(8, 10) },
			{ FishType.Cooked, new Vector2(8, 10) },
			{ FishType.Mythic, new Vector2(8, 20) },
		};

		public FishType FishType { get; private set; }
		public Holdable HoldableComponent { get; }
		/// <summary>
		/// When true, absorbing the held fish records it through FishWasCaught; when false it only
		/// returns to the inventory through PickUpFish. A failed cook spawns its fish with this set
		/// to false.
		/// </summary>
		public bool NewCatch { get; set; } = true;

		public bool CanPickUp
		{
			// Maps to Holdable.Active. The constructor starts it false, so a new fish can't be
			// grabbed until a caller sets this.
			get => HoldableComponent.Active;
			set => HoldableComponent.Active = value;
		}

		private const float BombTime = 1;

		private readonly Image image;
		/// <summary>
		/// While set, Update pins the fish to this entity plus followOffset and skips all physics,
		/// the fuse and the trigger checks.
		/// </summary>
		private Entity following = null;
		private Vector2 followOffset;

		private Vector2 speed = Vector2.Zero;
		private float noGravityTimer;
		/// <summary>
		/// Lift speed from the previous grounded frame. When the platform stops lifting, this
		/// becomes the fish's launch speed.
		/// </summary>
		private Vector2 prevLiftSpeed;

		private bool dead = false;
		private bool inventoryOnPickup = false;
		private bool inventoryOnNormalState = false;
		private bool triedInFire = false;

		/// <summary>
		/// Fuse time left in seconds; any value at or below zero means unlit.
		/// </summary>
		private float bombTimer = -1f;

		public Fish(Vector2 position, FishType type) : base(position)
		{
			Depth = 100;

			var width = fishHitboxSizes[type].X;
			var height = fishHitboxSizes[type].Y;
			// The hitbox is centred on Position. For example, Coin's 8x14 box spans offsets -4 to
			// 4 and -7 to 7.
			Collider = new Hitbox(width, height, -width / 2, -height / 2);

			Add(image = new Image(GFX.Game[FishTypeUtil.TexPath(type, null, true)]));
			image.Position = Vector2.One * -8;
			FishType = type;

			HoldableComponent = new Holdable()
			{
				Active = false,
				OnPickup = OnPickup,
				OnRelease = OnRelease,
				OnHitSpring = HitSpring,
				SpeedGetter = () => speed
			};

			Add(HoldableComponent);
		}

		public override void Update()
		{
			base.Update();

			if (SceneAs<Level>() is not Level level) return;

			if (following != null)
			{
				Position = following.Position + followOffset;
				prevLiftSpeed = Vector2.Zero;
				return;
			}

			// The fuse is checked before the held branch, so it keeps burning while the fish is
			// carried.
			if (bombTimer > 0)
			{
				bombTimer -= Engine.DeltaTime;
				if (bombTimer <= 0)
				{
					Explode();
					return;
				}
			}

			if (HoldableComponent.IsHeld)
			{
				prevLiftSpeed = Vector2.Zero;

				// Absorb only when the gate is armed, the inventory is empty and the player is
				// back in the normal state. Otherwise the fish stays held and does no physics.
				if (inventoryOnNormalState && LakeSideCodeModule.Session.Inventory == FishType.Nothing &&
					Scene.Tracker.GetEntity<Player>() is {StateMachine.State: Player.StNormal})
				{
					if (NewCatch) LakeSideCodeModule.Session.FishWasCaught(FishType, level);
					else LakeSideCodeModule.Session.PickUpFish(FishType);
					RemoveSelf();
				}

				return;
			}

			if (OnGround())
			{
				inventoryOnPickup = true;

				// Ledge slide, using one-pixel ground probes 3 px to each side. With no ground on
				// the right it drifts right at 20; with ground on both sides it stops; with ground
				// on the right only it drifts left at -20.
				float target = !OnGround(Position + Vector2.UnitX * 3, 1) ? 20 :
					OnGround(Position - Vector2.UnitX * 3, 1) ? 0 : -20;

				speed.X = Calc.Approach(speed.X, target, 800 * Engine.DeltaTime);

				Vector2 liftSpeed = LiftSpeed;

				// The platform stopped lifting this frame, so the fish inherits its last speed.
				// Only upward Y is kept, scaled by 0.6: -100 becomes -60 and any downward value
				// becomes 0. A purely sideways launch gets a -60 hop, and an upward launch
				// suspends gravity for 0.15 s.
				if (liftSpeed == Vector2.Zero && prevLiftSpeed != Vector2.Zero)
				{
					speed = prevLiftSpeed;
					prevLiftSpeed = Vector2.Zero;
					speed.Y = Math.Min(speed.Y * 0.6f, 0);

					if (speed.X != 0 && speed.Y == 0)
					{
						speed.Y = -60;
					}

					if (speed.Y < 0)
					{
						noGravityTimer = 0.15f;
					}
				}
				else
				{
					prevLiftSpeed = liftSpeed;
					// Cancels upward speed while the platform is rising, so the fish rides it
					// instead of stacking velocities.
					if (liftSpeed.Y < 0 && speed.Y < 0)
					{
						speed.Y = 0;
					}
				}
			}
			else
			{
				if (HoldableComponent.ShouldHaveGravity)
				{
					float gravity = 800;
					// Gravity halves near the apex (|speed.Y| <= 30), and air friction halves
					// while rising. Falling speed approaches a cap of 200.
					if (Math.Abs(speed.Y) <= 30) gravity *= 0.5f;

					float airFriction = 350;
					if (speed.Y < 0) airFriction *= 0.5f;

					speed.X = Calc.Approach(speed.X, 0, airFriction * Engine.DeltaTime);

					if (noGravityTimer > 0) noGravityTimer -= Engine.DeltaTime;
					else speed.Y = Calc.Approach(speed.Y, 200, gravity * Engine.DeltaTime);
				}
			}

			MoveH(speed.X * Engine.DeltaTime, OnCollideH);
			MoveV(speed.Y * Engine.DeltaTime, OnCollideV);

			// Past a side edge the fish keeps drifting outward at 32 px/s and dies once 8 px
			// beyond it. The top clamps 4 px inside the bounds, and dropping below the bottom
			// kills it. These branches are exclusive, so a fish beyond a side edge skips the top
			// clamp.
			if (Center.X > level.Bounds.Right)
			{
				MoveH(32 * Engine.DeltaTime);
				if (Left - 8 > level.Bounds.Right) Die();
			}
			else if (Center.X < level.Bounds.Left)
			{
				MoveH(-32 * Engine.DeltaTime);
				if (Right + 8 < level.Bounds.Left) Die();
			}
			else if (Top < level.Bounds.Top + 4)
			{
				Top = level.Bounds.Top + 4;
				speed.Y = 0;
			}
			else if (Top > level.Bounds.Bottom) Die();

			// Die has already removed the entity, so the trigger checks are skipped.
			if (dead) return;

			HoldableComponent.CheckAgainstColliders();

			// Get our original collider
			var origCollider = Collider;

			// A 2x2 probe at the middle of the hitbox's top edge, so water counts only where the
			// top of the fish is.
			Collider = new Hitbox(2, 2, -1, -origCollider.Height / 2);

			if (CollideCheck<Water>())
			{
				// Find our FishingTrigger
				foreach (Trigger e in Scene.Tracker.GetEntities<Trigger>())
					if (e is FishingTrigger fishingTrigger && CollideCheck(e))
					{
						// play sound
						Audio.Play("event:/char/madeline/water_in", Position, "deep", 1f);
						fishingTrigger.CollideFirst<Water>()?.TopSurface.DoRipple(Position, 1.5f);

						// Only the first overlapping FishingTrigger receives the fish, which is
						// then consumed.
						fishingTrigger.Baited(this.FishType);

						// die
						Die();
						break;
					}
            }

			// A 2x2 probe at the centre for the cook check. The original collider is restored
			// afterwards even if cooking removed the fish.
			Collider = new Hitbox(2, 2, -1, -1);

			HandleCookTrigger();

			// Restore the original collider
			Collider = origCollider;
		}

		public override void Render()
		{
			base.Render();

			if (bombTimer > 0)
			{
				// Fuse ring of radius 16, drawn as ten segments spanning -rad to +rad around the
				// top. A full fuse draws the whole circle; half a fuse gives rad = π/2, a half
				// circle over the top. The colour flips between red and white ever faster as the
				// timer falls. At 1 s, 10/1.75² ≈ 3.27, which is odd after flooring, so it draws
				// white.
				var time = bombTimer / BombTime;
				var rad = Calc.TAU * time / 2;

				for (var i = -5; i < 5; i++)
				{
					var r0 = (float)i / 5 * rad;
					var r1 = (float)(i + 1) / 5 * rad;

					var lineStart = Position + new Vector2((float)Math.Sin(r0), -(float)Math.Cos(r0)) * 16;
					var lineEnd = Position + new Vector2((float)Math.Sin(r1), -(float)Math.Cos(r1)) * 16;

					var flash = (float)Math.Floor(10 / Math.Pow(bombTimer + 0.75f, 2) % 2);

					Draw.Line(lineStart, lineEnd, Color.Lerp(Color.Red, Color.White, flash), 2);
				}
			}
		}

		/// <summary>
		/// Records the catch directly, bypassing the held gate. With a null Session nothing is
		/// recorded, but the fish is still removed.
		/// </summary>
		public void Collect(Level level)
		{
			LakeSideCodeModule.Session?.FishWasCaught(FishType, level);
			RemoveSelf();
		}

		public void FollowLure(Entity entity, Vector2 offset)
		{
			following = entity;
			followOffset = offset;
		}

		/// <summary>
		/// Sets dead so the rest of the current Update stops after bounds handling.
		/// </summary>
		public void Die()
		{
			dead = true;
			RemoveSelf();
		}

		private void OnPickup()
		{
			speed = Vector2.Zero;
			// Persistent keeps the fish alive across room transitions while carried.
			// HandleCookTrigger also reads this tag as "being held".
			AddTag(Tags.Persistent);
			if (inventoryOnPickup) inventoryOnNormalState = true;
		}

		private void OnRelease(Vector2 force)
		{
			RemoveTag(Tags.Persistent);

			// A purely horizontal throw gets a slight lift: force (1,0) becomes speed (200,-80).
			if (force.X != 0 && force.Y == 0)
				force.Y = -0.4f;

			speed = force * 200;
			if (speed != Vector2.Zero)
				noGravityTimer = 0.1f;

			// Any release arms the first step of the inventory gate, and releasing a Bomb lights
			// its fuse.
			inventoryOnPickup = true;

			if (FishType == FishType.Bomb) bombTimer = BombTime;
		}

		private bool HitSpring(Spring spring)
		{
			// Only a loose fish bounces, and only when moving into the spring. Returning true
			// tells Holdable that the spring fired.
			if (!HoldableComponent.IsHeld)
			{
				if (spring.Orientation == Spring.Orientations.Floor && this.speed.Y >= 0)
				{
					speed.X *= 0.5f;
					speed.Y = -160;
					noGravityTimer = 0.15f;
					return true;
				}
				if (spring.Orientation == Spring.Orientations.WallLeft && speed.X <= 0)
				{
					MoveTowardsY(spring.CenterY + 5f, 4f, null);
					speed.X = 220;
					speed.Y = -80;
					noGravityTimer = 0.1f;
					return true;
				}
				if (spring.Orientation == Spring.Orientations.WallRight && speed.X >= 0)
				{
					MoveTowardsY(spring.CenterY + 5f, 4f, null);
					speed.X = -220;
					speed.Y = -80;
					noGravityTimer = 0.1f;
					return true;
				}
			}
			return false;
		}

		private void ImpactParticles(Vector2 dir)
		{
			// Emits 12 impact particles on the face that was hit, aimed away from it. A hit on the
			// right face (dir.X > 0) sprays leftward from the right edge.
			float direction;
			Vector2 position;
			Vector2 positionRange;
			if (dir.X > 0f)
			{
				direction = Calc.HalfCircle;
				position = new Vector2(Right, Y - 4f);
				positionRange = Vector2.UnitY * 6f;
			}
			else if (dir.X < 0f)
			{
				direction = 0f;
				position = new Vector2(Left, Y - 4f);
				positionRange = Vector2.UnitY * 6f;
			}
			else if (dir.Y > 0f)
			{
				direction = -Calc.QuarterCircle;
				position = new Vector2(X, Bottom);
				positionRange = Vector2.UnitX * 6f;
			}
			else
			{
				direction = Calc.QuarterCircle;
				position = new Vector2(X, Top);
				positionRange = Vector2.UnitX * 6f;
			}
			SceneAs<Level>().Particles.Emit(TheoCrystal.P_Impact, 12, position, positionRange, direction);
		}

		private void Explode()
		{
			(Scene as Level).Displacement.AddBurst(Center, 0.4f, 8f, 64f, 0.5f);
			Seeker.RecoverBlast.Spawn(Position);
			// Swaps in a radius-40 circle for the blast checks; the entity is removed at the end,
			// so the collider is never restored. The player is launched only if no Solid lies
			// between the blast and the player's centre.
			Collider = new Circle(40);
			Player player = CollideFirst<Player>();
			if (player != null && !Scene.CollideCheck<Solid>(Position, player.Center))
			{
				player.ExplodeLaunch(Position, false);
			}
			Audio.Play("event:/new_content/game/10_farewell/puffer_splode", Position);
			foreach (DashBlock entity in Scene.Tracker.GetEntities<DashBlock>())
			{
				if (CollideCheck(entity))
				{
					entity.Break(Position, entity.Center - Position, true);
				}
			}
			RemoveSelf();
		}

		static IEnumerator CookedFishSequence(CookTrigger ct, Entity e,FishType origType)
        {
            // Cooking succeeds only for Trout or Bass when ct.FlagCheck holds. Otherwise the
            // original type comes back, marked as not a new catch.
            bool failed = !(origType != FishType.Cooked && (origType == FishType.Trout || origType == FishType.Bass) && ct.FlagCheck);

            if (failed)
            {
                Audio.Play("event:/Lakeside_CookedFishSequenceFail");
            }
            else
            {
                Audio.Play("event:/Lakeside_CookedFishSequence");
            }

            // After the wait, the result spawns 5 px above the trigger centre, thrown up and left.
            // The helper entity that ran this coroutine then removes itself.
            yield return 2;
            Fish fish = new Fish(ct.Center + new Vector2(0, -5), failed ? origType : FishType.Cooked);
            fish.CanPickUp = true;
            fish.speed = new Vector2(-135, -200);
            if (fish.FishType != FishType.Cooked) fish.NewCatch = false;

            e.Scene.Add(fish);
            e.RemoveSelf();
        }

        private void HandleCookTrigger() {
			// Only a fish at rest and not carried can cook; the Persistent tag is present only
			// between pickup and release.
			if (speed.Length() != 0 || TagCheck(Tags.Persistent)) return;

			foreach (Trigger e in Scene.Tracker.GetEntities<Trigger>())
					if (e is CookTrigger cookTrigger && CollideCheck(e))
					{
                        // At most one cook attempt per fish. A second overlapping CookTrigger in
                        // the same loop returns without starting another sequence.
                        if (!triedInFire) triedInFire = true;
						else return;

						// The coroutine runs on a separate entity because this fish is removed
						// straight away.
						Entity entity = new Entity();
						Scene.Add(entity);
						entity.Add(new Coroutine(CookedFishSequence(cookTrigger, entity, FishType), true));
						RemoveSelf();
					}
		}
	}
}
