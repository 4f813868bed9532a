// Stand-in for Celeste's Level, Session, MapData, LevelData, EntityData and Tags: a room is loaded from
// entity data; only what LakeSide Code and its start call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public static class Tags
    {
        /// <summary>
        /// These are plain bits in an int here, whereas Celeste's tags are BitTag objects created
        /// at load.
        /// </summary>
        public const int Persistent = 1, Global = 2, HUD = 4, TransitionUpdate = 8;
    }

    public class Camera
    {
        public Vector2 Position;

        public Vector2 CameraToScreen(Vector2 position) => position - Position;
    }

    public class Level : Scene
    {
        public static EventInstance DialogSnapshot;
        public Session Session;
        public readonly Camera Camera = new Camera();
        public bool CanRetry = true;
        public float WindSineTimer, VisualWind;
        public string ColorGrade;
        public readonly Effects Particles = new Effects(), Displacement = new Effects();

        public Rectangle Bounds => Session.LevelData.Bounds;
        public Vector2 LevelOffset => new Vector2(Bounds.Left, Bounds.Top);

        public override void Update()
        {
            base.Update();
            WindSineTimer += Engine.DeltaTime;
        }

        // There is no wipe to show: it is done at once.
        public void DoScreenWipe(bool wipeIn, Action onComplete = null) => onComplete?.Invoke();

        public void SnapColorGrade(string next) => ColorGrade = next;
        /// <summary>
        /// The speed is ignored and the grade switches at once, whereas Celeste fades to the next
        /// grade over time.
        /// </summary>
        public void NextColorGrade(string next, float speed = 1f) => ColorGrade = next;

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false)
        {
            if (isFromLoader) Everest.Events.LevelLoader.OnLoadingThread?.Invoke(this);
            Audio.CurrentAmbienceEventInstance = new EventInstance("ambience");
            foreach (EntityData data in Session.LevelData.Entities.Where(data => data.Name != "player"))
                Add(data.Name switch
                {
                    "solid" => new Solid(data.Position + LevelOffset, data.Width, data.Height, true),
                    "water" => new Water(data.Position + LevelOffset, true, true, data.Width, data.Height),
                    "dashBlock" => new DashBlock(data.Position + LevelOffset, data.Width, data.Height),
                    "spring" => new Spring(data.Position + LevelOffset, Enum.Parse<Spring.Orientations>(data.Attr("orientation", "Floor"))),
                    _ => Everest.CreateEntity(data, LevelOffset)
                });
            if (playerIntro != Player.IntroTypes.Transition)
                Add(new Player(Session.RespawnPoint ?? GetSpawnPoint(LevelOffset)));
            ApplyPending();
        }

        // Removes every entity but the Global ones.
        public void UnloadLevel()
        {
            ApplyPending();
            foreach (Entity entity in Entities.Where(e => !e.TagCheck(Tags.Global)).ToList()) Remove(entity);
            ApplyPending();
        }

        // Leaves the room: every TransitionListener hears it first; Persistent and Global entities come along.
        public void TransitionTo(string room)
        {
            foreach (TransitionListener listener in Entities.ToList().SelectMany(e => e.Components.OfType<TransitionListener>()))
                listener.OnOutBegin?.Invoke();
            foreach (Entity entity in Entities.Where(e => !e.TagCheck(Tags.Persistent | Tags.Global)).ToList()) Remove(entity);
            Session.Level = room;
            LoadLevel(Player.IntroTypes.Transition);
        }

        public Vector2 GetSpawnPoint(Vector2 from) =>
            Session.LevelData.Spawns.OrderBy(spawn => Vector2.DistanceSquared(spawn, from)).DefaultIfEmpty(from).First();

        public Vector2 GetFullCameraTargetAt(Player player, Vector2 at) =>
            Vector2.Clamp(at - new Vector2(160, 90), LevelOffset, new Vector2(Bounds.Right - 320, Bounds.Bottom - 180));

        // Particles and displacement only show: they do nothing here.
        public class Effects
        {
            public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) { }
            public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha) { }
        }
    }

    public class Session
    {
        public string Level;
        public Vector2? RespawnPoint;
        public MapData MapData;
        public readonly HashSet<string> Flags = new HashSet<string>();

        public LevelData LevelData => MapData.Levels.FirstOrDefault(level => level.Name == Level)
            ?? throw new InvalidDataException($"no room {Level}");

        public void SetFlag(string flag, bool value = true)
        {
            if (value) Flags.Add(flag);
            else Flags.Remove(flag);
        }

        public bool GetFlag(string flag) => Flags.Contains(flag);
    }

    public class MapData
    {
        public readonly List<LevelData> Levels = new List<LevelData>();
    }

    public class LevelData
    {
        public string Name, AltMusic;
        public Rectangle Bounds;
        public readonly List<EntityData> Entities = new List<EntityData>();

        public Vector2 Position => new Vector2(Bounds.X, Bounds.Y);
        public List<Vector2> Spawns => Entities.Where(e => e.Name == "player").Select(e => e.Position + Position).ToList();
    }

    public class EntityData
    {
        public string Name;
        public Vector2 Position;
        public int Width, Height;
        public Vector2[] Nodes = new Vector2[0];
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public string Attr(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;

        public int Int(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out object value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : defaultValue;

        public float Float(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : defaultValue;

        public Vector2[] NodesOffset(Vector2 offset) => Nodes.Select(node => node + offset).ToArray();
    }
}
