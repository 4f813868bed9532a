/*
 * Adds a fishing mode to the player: on the ground, a dash press switches the player's state
 * machine into this component's state, hides the player sprite and runs a cast, wait, bite,
 * struggle and reel-in sequence as a coroutine. The static state methods find their instance
 * through player.Get<Fishing>() and share its lure, sprite, HUD and two flags. The update method
 * keeps the fishing line anchored to the pole tip, using per-frame offset tables, and turns a dash
 * press into a cancel request that the coroutine polls while it waits. Every path out of the state
 * goes through ExitStateTo, which restores the player sprite and releases the lure, the looping
 * audio and the HUD struggle flag.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using FMOD.Studio;
using Celeste.Mod.LakeSideCode.Entities;
using Celeste.Mod.LakeSideCode.Triggers;

namespace Celeste.Mod.LakeSideCode.Components {
    internal class Fishing : Component {
        public const string CastAnimation = "LakeSideCode_Cast";
        public const string FishingIdleAnimation = "LakeSideCode_FishingIdle";
        public const string IdleStruggleAnimation = "LakeSideCode_IdleStruggle";
        public const string NoBiteAnimation = "LakeSideCode_NoBite";
        public const string PostCastAnimation = "LakeSideCode_PostCast";
        public const string PutRodAwayAnimation = "LakeSideCode_PutRodAway";
        public const string ReelInAnimation = "LakeSideCode_ReelIn";
        public const string WindupAnimation = "LakeSideCode_Windup";
        public const string PreStruggleAnimation = "LakeSideCode_PreStruggle";
        public const string ReelInWaitAnimation = "LakeSideCode_ReelInWait";

        /// <summary>
        /// Speed lost per second while fishing; Calc.Approach shrinks the speed vector's length, so
        /// a horizontal speed of 90 reaches zero after 90 / 400 = 0.225 s.
        /// </summary>
        private static readonly float StoppingForce = 400f;
        private FishingHUD hud = null;
        public readonly int StateID;
        private readonly Sprite sprite;
        /// <summary>
        /// True only during the aiming loop of the coroutine; it keeps a held dash from counting as
        /// a cancel and turns on the trajectory preview in Render.
        /// </summary>
        private bool windingUp = false;
        /// <summary>
        /// Set by StaticStateUpdate on a dash press and polled by the coroutine at each waiting
        /// point; cleared on state begin so an earlier press is not carried over.
        /// </summary>
        private bool cancelRequested = false;
        /// <summary>
        /// Looping reel sound that exists only while the struggle marker is on target; stopped and
        /// nulled whenever it ends.
        /// </summary>
        private EventInstance catchAudio = null;
        private Lure lure;

        #region Data About The Pole At Each Animation
        /// <summary>
        /// Pole tip offsets from the player position, one per animation frame and drawn for facing
        /// right; GetPoleTipPosition picks a table by animation ID, indexes it with the current
        /// frame and mirrors X when the sprite is flipped.
        /// </summary>
        private static readonly Vector2[] PoleTipPos_Cast = new Vector2[] {
            new(-16, -20), new(-16, -20), new(-16, -20),
            new(-6, -22), new(4, -21), new(10, -20), new(17, -14),
            new(17, -14)
        };
        private static readonly Vector2[] PoleTipPos_PostCast = new Vector2[] {
            new(14, -14), new(13, -14),
            new(12, -16),
            new(11, -16),
            new(11, -15),  new(11, -15), new(11, -15), new(11, -15), new(11, -15),
            new(10, -15),
            new(8, -16), new(8, -16), new(8, -16), new(8, -16),
            new(10, -15),
            new(11, -15), new(11, -15),
        };
        private static readonly Vector2[] PoleTipPos_Idle = new Vector2[] {
            new(11, -14),  new(11, -14),  new(11, -14), new(11, -13), new(11, -13), new(11, -13), new(11, -13), new(11, -13), new(11, -13),
        };
        private static readonly Vector2[] PoleTipPos_ReelIn = new Vector2[] {
            new(5, -19), new(-3, -22), new(-6, -22), new(-6, -22),
            new(-7, -23), new(-7, -23), new(-7, -23), new(-7, -23),
        };
        private static readonly Vector2[] PoleTipPos_PreStruggle = new Vector2[] {
            new(14, -10), new(15, -10), new(15, -9), new(15, -9), new(15, -9), new(15, -9), new(15, -9), new(15, -8), new(14, -8), new(14, -8),
        };
        private static readonly Vector2[] PoleTipPos_IdleStruggle = new Vector2[] {
            new(14, -8), new(14, -8), new(14, -7), new(14, -7), new(14, -8), new(14, -8), new(14, -8),
        };
        #endregion

        /// <summary>
        /// Swaps the player's own sprite and hair for the fishing sprite, mirrored to the facing,
        /// and drops any lure left over from an earlier cast.
        /// </summary>
        internal static void StaticStateBegin(Player player) {
            Fishing fsh = player.Get<Fishing>();
            player.Sprite.Visible = player.Hair.Visible = false;
            fsh.sprite.Visible = true;
            fsh.sprite.FlipX = player.Facing == Facings.Left;
            fsh.sprite.Play(WindupAnimation);

            fsh.lure?.RemoveSelf();
            fsh.lure = null;

            fsh.cancelRequested = false;
        }

        public static int StaticStateUpdate(Player player) {
            Fishing fsh = player.Get<Fishing>();
            // Leaving the ground ends fishing at once; ExitStateTo does the cleanup and returns
            // the normal state.
            if (!player.onGround) {
                return ExitStateTo(player, Player.StNormal, fsh);
            }
            // While winding up, dash is held to aim, so presses in that phase never cancel.
            if (Input.Dash.Pressed && !fsh.windingUp) {
                fsh.cancelRequested = true;
            }

            // The lure is null until the coroutine's first step creates it and again after exit,
            // hence the check.
            if (fsh.lure != null) fsh.lure.LineBeginPoint = player.Position + GetPoleTipPosition(fsh.sprite);
            player.Speed = Calc.Approach(player.Speed, Vector2.Zero, Engine.DeltaTime * StoppingForce);
            return fsh.StateID;
        }

        public static IEnumerator StaticStateCorou(Player player) {
            Fishing fsh = player.Get<Fishing>();
            Level level = player.SceneAs<Level>();

            bool facingLeft = player.Facing == Facings.Left;
            float power = 0f;
            // Angles are in radians with Y pointing down, so -0.2 aims slightly upward to the
            // right; the left-facing values mirror it as angle minus pi.
            float castAngle = !facingLeft ? -0.2f : 0.2f - MathF.PI;
            float lineMag = 120f;
            float targetAngle = !facingLeft ? -0.82f : 0.82f - MathF.PI;

            // The lure is spawned hidden at the player's top center; its velocity is only aimed
            // here, and Render draws its predicted path from it.
            player.Scene.Add(fsh.lure = new Lure(player.TopCenter, Calc.AngleToVector(castAngle, lineMag)));
            fsh.lure.Visible = false;

            yield return null;
            fsh.windingUp = true;
            Logger.Log(LogLevel.Info, "fishing", "WINDING");
            yield return 0.1f;
            // Runs for at least about 0.95 s and keeps going while dash is held. Holding moves the
            // angle toward the target at 0.31 rad/s and the speed toward 200 at 40/s, so from 120
            // both reach their limits after 2 s.
            while (power < 0.95f || Input.Dash.Check) {
                power += Engine.DeltaTime;
                if (Input.Dash.Check) {
                    castAngle = Calc.Approach(castAngle, targetAngle, 0.62f * Engine.DeltaTime / 2f);
                    lineMag = Calc.Approach(lineMag, 200, 80f * Engine.DeltaTime / 2f);
                }

                // Refreshed every frame so the preview in Render follows the current aim.
                fsh.lure.Velocity = Calc.AngleToVector(castAngle, lineMag);

                yield return null;
            }

            fsh.windingUp = false;
            fsh.sprite.Play(CastAnimation);
            Audio.Play("event:/Lakeside_RodSwish");
            Logger.Log(LogLevel.Info, "fishing", "CAST ANIMATION");
            power = 0f;
            while (power < 0.2f) { //0.2f is the delay between the cast animation beginning and the lure reaching the water
                power += Engine.DeltaTime;
                yield return null;
            }

            // Together with the loop above, the lure stays hidden for about 0.4 s after the cast
            // animation starts.
            yield return 0.2f;
            fsh.lure.Visible = true;
            // A lure that overlaps a solid when it appears ends the attempt with an empty reel-in.
            if (fsh.lure.CollideCheck<Solid>()) {
                //Cast was too close!
                player.Scene.Add(new MiniTextbox("LAKESIDE_FISHING_NOT_ENOUGH_SPACE"));
                yield return ReelInCoroutine(player, fsh, null, level, facingLeft);
                yield break;
            }

            // Polls every 0.05 s until the lure reports it is ready, honoring cancel requests
            // meanwhile.
            while (!fsh.lure.ReadyForCatchSequence) {
                if (fsh.cancelRequested) {
                    yield return ReelInCoroutine(player, fsh, null, level, facingLeft);
                    yield break;
                }
                else yield return 0.05f;
            }

            FishingTrigger trigger = fsh.lure.TriggerCheck();
            // No trigger under the lure means no fish; the trigger chooses using whether the lure
            // is in water and the session.
            FishDefs.FishType fishType = trigger?.ChooseFish(fsh.lure.InWater, level.Session) ?? FishDefs.FishType.Nothing;

            // Empty result: after a cancellable 1 s wait, the no-bite text shows only when the
            // lure is in water, then the rod is reeled in with no fish.
            if (fishType == FishDefs.FishType.Nothing) {
                Logger.Log(LogLevel.Info, "fishing", "NOTHING");
                power = 0f;
                while (power < 1f) {
                    if (fsh.cancelRequested) {
                        yield return ReelInCoroutine(player, fsh, null, level, facingLeft);
                        yield break;
                    }

                    power += Engine.DeltaTime;
                    yield return null;
                }

                if (fsh.lure.InWater) player.Scene.Add(new MiniTextbox("LAKESIDE_FISHING_NO_BITE"));

                fsh.sprite.Play(NoBiteAnimation);
                yield return 0.5f;
                yield return ReelInCoroutine(player, fsh, null, level, facingLeft);
                yield break;
            }

            power = 0f;
            while (power < 1f) {
                if (fsh.cancelRequested) {
                    yield return ReelInCoroutine(player, fsh, null, level, facingLeft);
                    yield break;
                }

                power += Engine.DeltaTime;

                yield return null;
            }

            // The nibble comes after the first cancellable second; the hit comes after the second.
            fsh.lure.Nibble();

            power = 0f;
            while (power < 1f) {
                if (fsh.cancelRequested) {
                    yield return ReelInCoroutine(player, fsh, null, level, facingLeft);
                    yield break;
                }

                power += Engine.DeltaTime;

                yield return null;
            }//ok so the player is waiting for 2 seconds. assuming the player does not cancel the sequence, the fish will get caught because they took too long!

            fsh.lure.Hit();
            // StruggleRoutine returns at once when no HUD exists, so the catch then succeeds
            // without the mini-game.
            yield return StruggleRoutine(player, fsh, fishType, level);

            var result = new Fish(fsh.lure.Position, fishType);
            // The fish trails 8 px below the lure, so the lure carries it back during the reel-in.
            result.FollowLure(fsh.lure, new Vector2(0, 8));
            player.Scene.Add(result);

            yield return ReelInCoroutine(player, fsh, result, level, facingLeft);
        }

        /// <summary>
        /// Struggle mini-game: the player steers a marker in [0, 1] with MoveX and inertia, the
        /// fish position follows a sum of sines, and progress grows faster while the two are within
        /// 0.15. Progress always grows, by at least 0.05 per second, so the loop ends after 20 s at
        /// most and has no failure exit.
        /// </summary>
        private static IEnumerator StruggleRoutine(Player player, Fishing fsh, FishDefs.FishType fishType, Level level) {
            if (fsh.hud == null) yield break;
            // Retry stays off during the struggle; ReelInCoroutine or ExitStateTo turns it back on
            // only once FishDiscoveryFade has reached 1.
            level.CanRetry = false;
            fsh.lure.CollideFirst<Water>().TopSurface.DoRipple(fsh.lure.Position, 1f);
            fsh.lure.MoveV(3f);

            Logger.Log(LogLevel.Info, "fishing", "STARTING TO STRUGGLE");
            fsh.sprite.Play(PreStruggleAnimation);
            Audio.Play("event:/Lakeside_RodFullyCharged");
            yield return 0.6f;

            fsh.hud.struggling = true;
            fsh.hud.struggleProgress = 0;
            fsh.hud.strugglePos = 0.5f;
            fsh.hud.struggleMovement = 0f;
            fsh.hud.struggleFishType = fishType;

            FishingHUD hud = fsh.hud;

            fsh.lure.WaterHitX = fsh.lure.Position.X;
            while (hud.struggleProgress < 1f) {
                // MoveX is -1, 0 or 1; the velocity moves toward 1.5 times it at 2 per second, so
                // from rest, holding right reaches 1.5 after 0.75 s.
                hud.struggleMovement = Calc.Approach(hud.struggleMovement, 1.5f * Input.MoveX.Value, Engine.DeltaTime / 0.5f);
                hud.strugglePos += hud.struggleMovement * Engine.DeltaTime;
                // At an edge the marker is clamped and bounces back at 70% speed; the sign test
                // keeps a velocity already pointing inward from being flipped again.
                if (hud.strugglePos < 0f && hud.struggleMovement <= 0f) {
                    hud.strugglePos = 0;
                    hud.struggleMovement *= -0.7f;
                }
                else if (hud.strugglePos > 1f && hud.struggleMovement >= 0f) {
                    hud.strugglePos = 1;
                    hud.struggleMovement *= -0.7f;
                }

                hud.struggleFishPos = FishStruggleMovement(hud.struggleFishMovementControl);
                bool onTarget = MathF.Abs(hud.strugglePos - hud.struggleFishPos) < 0.15f;
                hud.struggleLeniency = 0.15f;

                // Off target, the fish's clock runs at 0.6 speed, so it drifts more slowly while
                // the player catches up.
                hud.struggleFishMovementControl += onTarget ? Engine.DeltaTime : Engine.DeltaTime * 0.6f;
                // On target, progress needs about 3.3 s in total; fully off target it needs 20 s.
                hud.struggleProgress += onTarget ? Engine.DeltaTime * 0.3f : Engine.DeltaTime * 0.05f;

                float oldPos = fsh.lure.Position.X;
                // The lure slides from where the struggle began toward the player's X and covers
                // half the distance when progress reaches 1; a move into a solid is undone.
                fsh.lure.Position.X = MathHelper.Lerp(fsh.lure.WaterHitX, player.Position.X, hud.struggleProgress * 0.5f);
                if (fsh.lure.CollideCheck<Solid>()) fsh.lure.Position.X = oldPos;

                // Pitch rises from 1 at no progress to 1.8 when it is complete.
                if (fsh.catchAudio != null) fsh.catchAudio.setPitch(1f + 0.8f * hud.struggleProgress);
                if (onTarget && fsh.catchAudio == null) fsh.catchAudio = Audio.Loop("event:/Lakeside_RodReel");
                if (!onTarget && fsh.catchAudio != null) {
                    fsh.catchAudio.stop(STOP_MODE.IMMEDIATE);
                    fsh.catchAudio = null;
                }

                yield return null;
            }

            if (fsh.catchAudio != null) {
                fsh.catchAudio.stop(STOP_MODE.IMMEDIATE);
                fsh.catchAudio = null;
            }
            Logger.Log(LogLevel.Info, "fishing", "AFTER STRUGGLE LOOP");
            yield return 0.4f;

            hud.struggling = false;
        }

        /// <summary>
        /// Three sines with different rates and fixed phase offsets; their amplitudes add up to
        /// 0.5, so the result always stays in [0, 1] around 0.5.
        /// </summary>
        private static float FishStruggleMovement(float t) {
            return 0.5f + 0.1f * MathF.Sin(t * 2.5f + 123) + 0.2f * MathF.Sin(t * 1.8f + 456) + 0.2f * MathF.Sin(t * 0.8f + 789);
        }

        private static IEnumerator ReelInCoroutine(Player player, Fishing fsh, Fish fish, Level level, bool facingLeft) {
            //If fish is null then the player failed in some way
            //Or theyre just cancelling the fishing
            fsh.lure.ReelIn(player.TopCenter);
            fsh.sprite.Play(ReelInAnimation);
            if (fish != null) {
                Audio.Play("event:/Lakeside_RodCatch");
            }

            do {
                yield return null;
            } while (!fsh.lure.FinishedReeling);

            // The fish is collected only after the lure is back, so it is seen travelling with the
            // line first.
            fish?.Collect(level);

            fsh.sprite.Play(PutRodAwayAnimation);
            yield return 0.5f;
            // A coroutine cannot return a state, so the state returned by ExitStateTo is assigned
            // directly, and the facing captured at cast time is restored.
            player.StateMachine.State = ExitStateTo(player, Player.StNormal, fsh);
            player.Facing = facingLeft ? Facings.Left : Facings.Right;

            if (LakeSideCodeModule.Session.FishDiscoveryFade >= 1f) {
                level.CanRetry = true;
            }
        }

        /// <summary>
        /// Animations without a table of their own, such as windup, no-bite and put-away, fall back
        /// to the idle table. For a flipped sprite on the first cast frame, (-16, -20) becomes (16,
        /// -20).
        /// </summary>
        private static Vector2 GetPoleTipPosition(Sprite sprite) {
            Vector2[] pos;
            switch (sprite.CurrentAnimationID) {
                case CastAnimation:
                    pos = PoleTipPos_Cast;
                    break;
                case FishingIdleAnimation:
                    pos = PoleTipPos_Idle;
                    break;
                case IdleStruggleAnimation:
                    pos = PoleTipPos_IdleStruggle;
                    break;
                case PostCastAnimation:
                    pos = PoleTipPos_PostCast;
                    break;
                case ReelInAnimation:
                    pos = PoleTipPos_ReelIn;
                    break;
                case PreStruggleAnimation:
                    pos = PoleTipPos_PreStruggle;
                    break;
                case ReelInWaitAnimation:
                    pos = new Vector2[] {
                        new(-7, -23)
                    };
                    break;
                default:
                    pos = PoleTipPos_Idle;
                    break;
            }

            Vector2 point = pos[Utils.Mod(sprite.CurrentAnimationFrame, pos.Length)];
            if (sprite.FlipX) point.X = -point.X;
            return point;
        }

        /// <summary>
        /// Shared cleanup for every exit; it can run with the lure or audio already null.
        /// </summary>
        private static int ExitStateTo(Player player, int nextState, Fishing fsh) {
            player.Sprite.Visible = player.Hair.Visible = true;
            fsh.sprite.Visible = false;
            fsh.lure?.RemoveSelf();
            fsh.lure = null;
            fsh.catchAudio?.stop(STOP_MODE.IMMEDIATE);
            fsh.catchAudio = null;
            if (fsh.hud != null) fsh.hud.struggling = false;
            if (LakeSideCodeModule.Session.FishDiscoveryFade >= 1f) player.SceneAs<Level>().CanRetry = true;
            // Consuming the dash press keeps the press that ended fishing from being read again
            // this frame, for example by Update starting a new cast.
            Input.Dash.ConsumePress();
            return nextState;
        }

        /// <summary>
        /// The sprite starts hidden and is attached to the entity in Added; StaticStateBegin shows
        /// it.
        /// </summary>
        public Fishing(int stateID) : base(active: true, visible: true) {
            StateID = stateID;
            sprite = GFX.SpriteBank.Create("LakeSideCode_Fishing");
            sprite.Visible = false;
        }

        /// <summary>
        /// Returns false, without touching the state machine, when the session has no rod, the
        /// entity is not a player, or the player is ducking or holding something.
        /// </summary>
        public bool EnterState() {
            if (!LakeSideCodeModule.Session.HasFishingRod) return false;
            if (Entity is not Player { } player) return false;
            if (player.Ducking) return false;
            if (player.Holding != null) return false;
            player.StateMachine.State = StateID;
            return true;
        }

        /// <summary>
        /// The HUD can only join a scene, so if the entity has none yet, EntityAdded adds it later;
        /// the same HUD instance is reused each time.
        /// </summary>
        public override void Added(Entity entity) {
            base.Added(entity);
            entity.Add(sprite);
            TryAddHUD(entity);
        }

        public override void Removed(Entity entity) {
            base.Removed(entity);
            sprite.RemoveSelf();
            TryRemoveHUD();
        }

        public override void EntityAdded(Scene scene) {
            base.EntityAdded(scene);
            TryAddHUD();
        }

        public override void EntityRemoved(Scene scene) {
            base.EntityRemoved(scene);
            TryRemoveHUD();
        }

        public override void Update() {
            if (Entity is not Player { } player) return;
            // The input checks only run from the normal state, on the ground and when the player
            // could stand up.
            if (player.StateMachine.State != Player.StNormal) return;
            if (!player.onGround) return;
            if (!player.CanUnDuck) return;

            if (Input.Dash.Pressed) {
                // A talk press over a talk component in the same frame wins over fishing.
                if (TalkComponent.PlayerOver == null || !Input.Talk.Pressed) {
                    if (EnterState()) {
                        Input.Dash.ConsumePress();
                    }
                }
            }
            else if (Input.Grab.Pressed && Input.MoveX.Value == 0 && LakeSideCodeModule.Session.Inventory != FishDefs.FishType.Nothing) {
                Input.Grab.ConsumePress();
                if (TalkComponent.PlayerOver == null || !Input.Talk.Pressed) {
                    var fish = new Fish(player.TopCenter, LakeSideCodeModule.Session.Inventory) { CanPickUp = true, NewCatch = false };
                    LakeSideCodeModule.Session.EmptyInventory();
                    this.Scene.Add(fish);
                    Logger.Log(LogLevel.Info, "F", "z");
                }
            }
        }

        public override void Render() {
            base.Render();

            if (windingUp && lure != null) {
                Vector2 p = lure.Position;
                Vector2 v = lure.Velocity;
                // Simulates up to 250 physics steps from the lure's current position and velocity,
                // drawing every fourth point until the simulation reports a stop.
                for (int i = 0; i < 250; i++) {
                    if (lure.GetPositionAfterPhysicsUpdate(ref p, ref v)) break;
                    if ((i & 3) == 0) Draw.Point(p, Color.LightGray);
                }
            }
        }


        /// <summary>
        /// Entity can be passed in from Added before it can be read from the base component.
        /// </summary>
        private void TryAddHUD(Entity entity = null) {
            entity ??= Entity;
            if (entity.Scene != null) {
                hud ??= new FishingHUD();
                entity.Scene.Add(hud);
            }
        }

        private void TryRemoveHUD() {
            hud?.RemoveSelf();
        }
    }
}
