// Stand-in for Celeste's Audio, SoundSource and TransitionListener: a silent sound device that keeps
// only the state LakeSide Code reads back (music, volume, timeline position).
using System;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public static class Audio
    {
        public static EventInstance currentAltMusicEvent;
        public static EventInstance CurrentAmbienceEventInstance;

        public static EventInstance Play(string path) => new EventInstance(path);
        public static EventInstance Play(string path, Vector2 position) => new EventInstance(path);
        public static EventInstance Play(string path, Vector2 position, string param, float value) => new EventInstance(path);
        public static EventInstance Loop(string path) => new EventInstance(path);

        public static void SetAltMusic(string path) => currentAltMusicEvent = path == null ? null : new EventInstance(path);

        public static EventInstance CreateSnapshot(string name, bool start = true) => new EventInstance(name);
        public static void ResumeSnapshot(EventInstance snapshot) { }
        public static void EndSnapshot(EventInstance snapshot) { }
    }

    public class SoundSource : Component
    {
        public bool Playing;

        public SoundSource() : base(false, false) { }

        /// <summary>
        /// The path is ignored, and only Playing changes; Celeste's SoundSource starts the named
        /// event.
        /// </summary>
        public void Play(string path) => Playing = true;
        public void Pause() => Playing = false;
        public void Resume() => Playing = true;
    }

    public class TransitionListener : Component
    {
        public Action OnOutBegin;

        public TransitionListener() : base(false, false) { }
    }
}
