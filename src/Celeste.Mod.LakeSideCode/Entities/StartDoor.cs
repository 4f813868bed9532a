/*
 * A solid door that slides from its placed position to its first node once a session flag turns
 * on, changing the color grade, playing a sound event and moving ambience volume toward a set
 * level over a given duration. When the slide ends it sets an ending flag. On later loads,
 * SetState uses that flag to snap the door open at once; otherwise the start flag is cleared so
 * the slide can run again. Leaving the room mid-slide cancels the coroutine and jumps straight to
 * the open state.
 */
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;

namespace Celeste.Mod.LakeSideCode.Entities {
    [CustomEntity("LakeSideCode/StartDoor")]
    [Tracked(false)]
    public class StartDoor : Solid {
        private static readonly MTexture DoorTex = GFX.Game["objects/Phobscodestuff/Lakesidecodestuff/startdoor"];

        private readonly Image Door;

        private readonly SoundSource sfx;
        private readonly string eventName;

        private readonly string flag;

        private readonly string endingFlag;
        private readonly string closedColorgrade;
        private readonly string openColorgrade;
        private readonly float endAmbience;

        private bool inSequence;
        private readonly float duration;

        private Vector2 node;
        private Vector2 start;

        private bool paused = false;
        private Coroutine routine;

        /// <summary>
        /// Both flag reads give false when the flag attribute is empty or the scene is not a Level.
        /// </summary>
        public bool FlagState { get => !string.IsNullOrEmpty(flag) ? (Scene as Level)?.Session.GetFlag(flag) ?? false : false; }
        public bool EndFlagState { get => !string.IsNullOrEmpty(flag) ? (Scene as Level)?.Session.GetFlag(endingFlag) ?? false : false; }

        public StartDoor(EntityData data, Vector2 offset) : base(data.Position + offset, DoorTex.Width, DoorTex.Height, safe: false) {
            Add(sfx = new SoundSource());
            Add(Door = new Image(DoorTex));

            eventName = data.Attr("eventName");
            flag = data.Attr("flag", "");
            endingFlag = data.Attr("endFlag", "");
            closedColorgrade = data.Attr("closedColorgrade");
            openColorgrade = data.Attr("openColorgrade");
            endAmbience = data.Float("endAmbience");

            duration = data.Float("duration", 4f);
            start = Position;
            node = data.Nodes[0] + offset;
            // Keeps the door updating during room transitions.
            Tag |= Tags.TransitionUpdate;
            Add(new TransitionListener {
                OnOutBegin = OnOutBegin
            });

            SurfaceSoundIndex = 7;
        }

        /// <summary>
        /// A slide cut short by leaving the room still ends open, with the ending flag set.
        /// </summary>
        public void OnOutBegin() {
            if (inSequence) {
                routine?.Cancel();
                SetState(true);
                if (SceneAs<Level>() is Level level) {
                    level.Session.SetFlag(endingFlag, true);
                }
            }
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            SetState(EndFlagState);
            if (!EndFlagState) {
                (scene as Level).Session.SetFlag(flag, false);
            }
        }

        /// <summary>
        /// While sliding, the sound pauses and resumes with the level's pause.
        /// </summary>
        public override void Update() {
            base.Update();
            if (Scene is not Level level) return;
            if (inSequence) {
                if (!level.Paused && paused) {
                    sfx.Resume();
                    paused = false;
                }
                if (level.Paused && sfx.Playing) {
                    sfx.Pause();
                    paused = true;
                }
            } else {
                // Starts the slide once the start flag is on and the ending flag is still off.
                if (!EndFlagState && FlagState) {
                    Add(routine = new Coroutine(Sequence(), true));
                }
            }
        }

        /// <summary>
        /// Open means ambience at endAmbience, the door at the node and the open grade snapped;
        /// closed means the door at its start with the closed grade.
        /// </summary>
        public void SetState(bool state) {
            if (state) {
                Audio.CurrentAmbienceEventInstance?.setVolume(endAmbience);
            }
            MoveTo(state ? node : start);
            if (Scene is Level level) {
                level.SnapColorGrade(state ? openColorgrade : closedColorgrade);
            }
        }

        private IEnumerator Sequence() {
            if (EndFlagState || Scene is not Level level) yield break;
            Player player = Scene.Tracker.GetEntity<Player>();
            if (player is null) yield break;
            inSequence = true;
            MoveTo(start);
            float volume = 0f;
            // The volume at the start of the slide is what the ambience fades from.
            Audio.CurrentAmbienceEventInstance?.getVolume(out volume, out var _ );
            PlaySound();
            level.NextColorGrade(openColorgrade, 1f / duration);
            // i grows by DeltaTime / duration, so a 4 s duration at 60 fps takes 240 frames.
            for (float i = 0f; i < 1f; i += Engine.DeltaTime / duration) {
                // If the player is missing or dead, the start flag is cleared while the slide
                // keeps running.
                if (player is null || player.Dead) {
                    level.Session.SetFlag(flag, false);
                }
                MoveTo(Vector2.Lerp(start, node, i));
                Audio.CurrentAmbienceEventInstance?.setVolume(Calc.LerpClamp(volume, endAmbience, i));
                yield return null;
            }
            level.Session.SetFlag(endingFlag, true);
            inSequence = false;
            yield return null;
        }

        public override void Render() {
            // The outline is drawn before the image, so it shows only around the door's edges.
            Door.DrawSimpleOutline();
            base.Render();
        }

        private void PlaySound() {
            if (!sfx.Playing) {
                sfx.Play(eventName);
            }
        }
    }
}
