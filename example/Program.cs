// The start: does the host's part around LakeSide Code, as Everest and Celeste do. It registers the mod,
// loads its content, loads MAP's first room through the stand-in Level and plays INPUT line by line,
// 60 frames a second. See the README for the map and input formats.
using System.Text.Json;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LakeSideCode;
using Microsoft.Xna.Framework;
using Monocle;

// The run needs exactly a map file and an input file. Any other count prints the usage line and
// exits with code 2.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- MAP INPUT");
    return 2;
}

// The loop walks up from the build output until it finds a folder holding everest.yaml. That
// folder is the mod root that GFX and Dialog load from.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "everest.yaml"))) root = Path.GetDirectoryName(root);
// Building the module sets LakeSideCodeModule.Instance, which Print later reads the mod's session
// through.
Everest.Register(new LakeSideCodeModule());
GFX.Load(root);
Dialog.Load(root);

var session = new Session { MapData = new MapData() };
var level = new Level { Session = session };
Engine.Scene = level;
try
{
    using JsonDocument map = JsonDocument.Parse(File.ReadAllText(args[0]));
    // Each room needs name and entities. Its x, y, width and height, like the entity numbers read
    // by Int, default to 0 when missing. A missing key throws KeyNotFoundException, which is
    // caught below.
    foreach (JsonElement room in map.RootElement.GetProperty("rooms").EnumerateArray())
    {
        var data = new LevelData { Name = room.GetProperty("name").GetString(), Bounds = new Rectangle(Int(room, "x"), Int(room, "y"), Int(room, "width"), Int(room, "height")) };
        // Nodes are [x, y] pairs. String values are kept as strings, and all other values are kept
        // as raw JSON text, so 3 is stored as "3" and true as "true", for EntityData's Convert
        // calls to parse later.
        foreach (JsonElement entity in room.GetProperty("entities").EnumerateArray())
            data.Entities.Add(new EntityData
            {
                Name = entity.GetProperty("name").GetString(),
                Position = new Vector2(Int(entity, "x"), Int(entity, "y")),
                Width = Int(entity, "width"),
                Height = Int(entity, "height"),
                Nodes = entity.TryGetProperty("nodes", out JsonElement nodes) ? nodes.EnumerateArray().Select(n => new Vector2(n[0].GetSingle(), n[1].GetSingle())).ToArray() : [],
                Values = entity.TryGetProperty("values", out JsonElement values)
                    ? values.EnumerateObject().ToDictionary(v => v.Name, v => (object)(v.Value.ValueKind == JsonValueKind.String ? v.Value.GetString() : v.Value.GetRawText()))
                    : []
            });
        session.MapData.Levels.Add(data);
    }
    // Only the first room in the file is loaded at start. Session.Level names which LevelData the
    // level reads.
    session.Level = session.MapData.Levels[0].Name;
    level.LoadLevel(Player.IntroTypes.Respawn, isFromLoader: true);
}
catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
{
    // A broken map ends the run with exit code 1.
    Console.Error.WriteLine($"bad map {args[0]}: {e.Message}");
    return 1;
}

var buttons = new Dictionary<string, VirtualButton[]>
{
    ["dash"] = [Input.Dash, Input.Talk], // as the game's default keys do
    ["grab"] = [Input.Grab], ["talk"] = [Input.Talk], ["confirm"] = [Input.MenuConfirm], ["cancel"] = [Input.MenuCancel],
    ["left"] = [Input.MenuLeft], ["right"] = [Input.MenuRight], ["up"] = [Input.MenuUp], ["down"] = [Input.MenuDown]
};
// Blank lines and # lines are counted too, so the number in an error message matches the file's
// own line.
int lineNumber = 0;
foreach (string line in File.ReadLines(args[1]))
{
    lineNumber++;
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    try
    {
        // The player is looked up again for each command and is null when the level has none.
        Player player = level.Tracker.GetEntity<Player>();
        switch (words[0])
        {
            // A single press gives exactly one frame with Check and Pressed both set.
            case "press": Hold(buttons[words[1]], 1); break;
            case "hold": Hold(buttons[words[1]], Frames(words[2])); break;
            // The axis value stays in force across later commands until another axis line changes
            // it.
            case "axis": Input.MoveX.Value = int.Parse(words[1]); break;
            // Frames are stepped with no button held.
            case "wait": Hold([], Frames(words[1])); break;
            // Coordinates are relative to the room. The room's top-left corner is added, so "at 8
            // 16" in a room at (320, 0) places the player at (328, 16).
            case "at": player.Position = level.LevelOffset + new Vector2(float.Parse(words[1]), float.Parse(words[2])); break;
            case "face": player.Facing = words[1] == "left" ? Facings.Left : Facings.Right; break;
            // Any third word other than "off", or none at all, sets the flag; "off" clears it.
            case "flag": session.SetFlag(words[1], words.ElementAtOrDefault(2) != "off"); break;
            case "transition": level.TransitionTo(words[1]); break;
            case "print": Print(player); break;
            // An unknown command is reported in the same way as a bad argument.
            default: throw new FormatException("unknown command");
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException)
    {
        // A missing word (IndexOutOfRangeException), an unknown button name (KeyNotFoundException)
        // or an unparsable number (FormatException) stops the run with exit code 1, quoting the
        // file and line.
        Console.Error.WriteLine($"{args[1]}:{lineNumber}: {line.Trim()}: {e.Message}");
        return 1;
    }
}
return 0;

// A missing property reads as 0.
static int Int(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) ? value.GetInt32() : 0;

// Seconds become frames at 60 per second, rounded, and never fewer than 1: 1.5 gives 90, while 0
// or 0.005 gives 1.
static int Frames(string seconds) => Math.Max(1, (int)Math.Round(float.Parse(seconds) * 60));

// Steps the level for the given frames with the buttons held, pressed on the first frame.
void Hold(VirtualButton[] held, int frames)
{
    // Each frame runs the full update and render cycle once, so anything that changes during
    // rendering also advances.
    for (int frame = 0; frame < frames; frame++)
    {
        // Check holds on every frame, but Pressed is set only on the first, so "hold grab 0.5" is
        // one press followed by 29 more frames of holding.
        foreach (VirtualButton button in held) (button.Check, button.Pressed) = (true, frame == 0);
        level.Update();
        level.BeforeRender();
        level.Render();
        // Both flags are cleared after each frame, so no button stays held into the next command.
        foreach (VirtualButton button in held) button.Check = button.Pressed = false;
    }
}

void Print(Player player)
{
    LakeSideCodeModuleSession mod = LakeSideCodeModule.Session;
    // The position is printed relative to the room, as "at" takes it. Without a player, "none" is
    // printed instead of the position and state.
    Vector2 at = player == null ? Vector2.Zero : player.Position - level.LevelOffset;
    Console.WriteLine($"room {session.Level} player {(player == null ? "none" : $"({at.X}, {at.Y}) state {player.StateMachine.State}")}"
        + $" rod {mod.HasFishingRod} inventory {mod.Inventory} caught [{string.Join(", ", mod.CatchCounter.Select(c => $"{c.Key} {c.Value}"))}]"
        + $" flags [{string.Join(", ", session.Flags)}]");
}
