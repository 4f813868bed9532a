// Stand-in for the FMOD Studio runtime's events (FMOD.Studio) and the MonoMod namespaces that LakeSide Code
// imports: a silent event keeps its volume and timeline position.
namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    public class EventInstance
    {
        public readonly string Path;
        private float volume = 1f;
        private int timelinePosition;

        public EventInstance(string path) => Path = path;

        public void setVolume(float value) => volume = value;
        public void getVolume(out float value, out float finalValue) => value = finalValue = volume;
        public void setPitch(float value) { }
        public void setTimelinePosition(int position) => timelinePosition = position;
        public void getTimelinePosition(out int position) => position = timelinePosition;
        public void stop(STOP_MODE mode) { }
        public void getDescription(out EventDescription description) => description = new EventDescription();
    }

    public class EventDescription
    {
        // Every event here is a minute long.
        public void getLength(out int length) => length = 60000;
    }
}

namespace MonoMod.Utils
{
    internal static class Placeholder { }
}

namespace MonoMod.ModInterop
{
    internal static class Placeholder { }
}
