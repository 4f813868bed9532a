using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LakeSideCode;
using Celeste.Mod.LakeSideCode.Components;
using Celeste.Mod.LakeSideCode.Entities;
using Microsoft.Xna.Framework;
using Monocle;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LakeSideCode.Tests;

// Plays the mod as the host does: Everest registers the module, a room is loaded from entity data
// (a floor from x 0 to 200 at y 160, a lake beyond it, the player's spawn at 180), buttons are pressed
// and frames stepped. Each test gets a fresh module, session and level.
public abstract class Play : IDisposable
{
    protected readonly LakeSideCodeModule Module = new();
    protected Level Level;

    static Play()
    {
        // This walks up from the build output to the folder holding everest.yaml. If there is
        // none, Path.Combine gets a null root and throws.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "everest.yaml"))) root = Path.GetDirectoryName(root);
        GFX.Load(root);
        Dialog.Load(root);
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test registers a fresh module.
    /// </summary>
    protected Play() => Everest.Register(Module);

    /// <summary>
    /// The inputs and PlayerOver are static and outlive the test, so they are reset here.
    /// </summary>
    public void Dispose()
    {
        Module.Unload();
        Input.MoveX.Value = 0;
        foreach (VirtualButton button in new[] { Input.Dash, Input.Grab, Input.Talk, Input.MenuConfirm, Input.MenuCancel, Input.MenuLeft, Input.MenuUp })
            button.Pressed = button.Check = false;
        TalkComponent.PlayerOver = null;
    }

    protected static LakeSideCodeModuleSession Mod => LakeSideCodeModule.Session;
    protected Player Player => Level.Tracker.GetEntity<Player>();
    protected T Find<T>() where T : Entity => Level.Tracker.GetEntity<T>();

    /// <summary>
    /// The values "fish=Trout;bait=Bass" give fish → Trout and bait → Bass. A pair without '=' or a
    /// repeated key throws.
    /// </summary>
    protected static EntityData Data(string name, float x, float y, int width = 0, int height = 0, string values = "", params Vector2[] nodes) => new()
    {
        Name = name, Position = new Vector2(x, y), Width = width, Height = height, Nodes = nodes,
        Values = values.Split(';', StringSplitOptions.RemoveEmptyEntries).ToDictionary(v => v.Split('=')[0], v => (object)v.Split('=')[1])
    };

    protected static LevelData Room(string name, int x, params EntityData[] entities)
    {
        var room = new LevelData { Name = name, Bounds = new Rectangle(x, 0, 320, 180) };
        room.Entities.AddRange([Data("player", 180, 160), Data("solid", 0, 160, 200, 20), Data("water", 200, 160, 120, 20), .. entities]);
        return room;
    }

    protected void Load(params EntityData[] entities) => LoadRooms(Room("lake", 0, entities));

    protected void LoadRooms(params LevelData[] rooms)
    {
        var session = new Session { Level = rooms[0].Name, MapData = new MapData() };
        session.MapData.Levels.AddRange(rooms);
        Engine.Scene = Level = new Level { Session = session };
        Level.LoadLevel(Player.IntroTypes.Respawn, isFromLoader: true);
        Step();
    }

    protected void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Level.Update();
            Level.BeforeRender();
            Level.Render();
        }
    }

    /// <summary>
    /// Pressed lasts only the first frame, while Check stays on for all the frames.
    /// </summary>
    protected void Press(VirtualButton button, int frames = 1)
    {
        button.Pressed = button.Check = true;
        Step();
        button.Pressed = false;
        Step(frames - 1);
        button.Check = false;
    }

    protected void Until(Func<bool> done, int frames = 3600)
    {
        for (int i = 0; i < frames && !done(); i++) Step();
        // done is checked once more, so meeting it on the last frame still passes.
        Assert.True(done(), "timed out");
    }

    // Stands at (x, 160) in the room, as if she had walked there.
    protected void StandAt(float x, Facings facing = Facings.Right)
    {
        Player.Position = Level.LevelOffset + new Vector2(x, 160);
        Player.Facing = facing;
        Step();
    }

    // Casts with Dash and waits until she is back in StNormal.
    protected void CastAndWait()
    {
        Mod.HasFishingRod = true;
        Press(Input.Dash);
        Assert.Equal(Player.Get<Fishing>().StateID, Player.StateMachine.State);
        Until(() => Player.StateMachine.State == Player.StNormal);
    }

    // Drops the fish in the inventory, catches it in the air and throws it.
    protected Fish Throw()
    {
        Press(Input.Grab);
        Press(Input.Grab);
        Fish fish = Find<Fish>();
        Press(Input.Grab);
        return fish;
    }

    /// <summary>
    /// Only fields visible on the runtime type are found. A private field of a base class or a
    /// wrong name gives null, and GetValue then throws.
    /// </summary>
    protected static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
}
