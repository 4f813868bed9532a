// Stand-in for Celeste's Dialog, ActiveFont, FancyText, MiniTextbox, TalkComponent, BirdTutorialGui and Input:
// dialog read from the mod's Dialog/English.txt; text is measured from its length and never drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public static class Dialog
    {
        private static Dictionary<string, string> lines = new Dictionary<string, string>();

        // KEY=text lines; keys are case-insensitive.
        public static void Load(string modRoot)
        {
            lines = File.ReadLines(Path.Combine(modRoot, "Dialog", "English.txt"))
                .Where(line => line.Contains('=') && !line.StartsWith('#'))
                .ToDictionary(line => line[..line.IndexOf('=')].Trim(), line => line[(line.IndexOf('=') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
        }

        public static string Get(string key, string language = null)
        {
            if (lines.TryGetValue(key, out string text)) return text;
            Logger.Log(LogLevel.Warn, "Dialog", $"missing dialog {key}");
            return $"[{key}]";
        }

        // The text without its {commands}.
        public static string Clean(string key) => Regex.Replace(Get(key), @"\{[^}]*\}", "").Trim();
    }

    public static class ActiveFont
    {
        public static Vector2 Measure(string text) => new Vector2(text.Length * 32, 64);
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) { }
        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) { }
    }

    public static class FancyText
    {
        public class Text
        {
            public string Content;

            public void Draw(Vector2 position, Vector2 justify, Vector2 scale, float alpha) { }
        }

        /// <summary>
        /// The text is stored unparsed; Celeste's Parse splits it into pages, lines and commands.
        /// </summary>
        public static Text Parse(string text, int maxLineWidth, int linesPerPage, float startFade = 1f, Color? defaultColor = null) =>
            new Text { Content = text };
    }

    // Shows a line of dialog for a few seconds: here it logs it.
    public class MiniTextbox : Entity
    {
        public readonly string Text;

        public MiniTextbox(string dialogId)
        {
            Tag = Tags.HUD;
            Text = Dialog.Clean(dialogId);
            Alarm.Set(this, 3f, RemoveSelf);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Logger.Log(LogLevel.Info, "MiniTextbox", Text);
        }
    }

    public class TalkComponent : Component
    {
        public static TalkComponent PlayerOver;
        public bool PlayerMustBeFacing = true;
        private readonly Rectangle bounds;
        private readonly Action<Player> onTalk;

        public TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) : base(true, true)
        {
            // The drawAt argument is ignored; Celeste places the talk icon there.
            this.bounds = bounds;
            this.onTalk = onTalk;
        }

        // A player in StNormal inside the bounds (not facing away from them, where that is asked for) may talk.
        public override void Update()
        {
            Player player = Scene.Tracker.GetEntity<Player>();
            var area = new Rectangle((int)Entity.X + bounds.X, (int)Entity.Y + bounds.Y, bounds.Width, bounds.Height);
            bool over = player != null && player.StateMachine.State == Player.StNormal
                && area.Intersects(new Rectangle((int)player.Left, (int)player.Top, (int)player.Width, (int)player.Height))
                && (!PlayerMustBeFacing || Math.Sign(area.Center.X - player.X) != -(int)player.Facing);
            if (over) PlayerOver = this;
            else if (PlayerOver == this) PlayerOver = null;
            if (over && Input.Talk.Pressed) onTalk(player);
        }

        public override void Removed(Entity entity)
        {
            EntityRemoved(entity.Scene);
            base.Removed(entity);
        }

        public override void EntityRemoved(Scene scene)
        {
            if (PlayerOver == this) PlayerOver = null;
        }
    }

    public static class BirdTutorialGui
    {
        public enum ButtonPrompt { Grab }

        public static VirtualButton ButtonPromptToVirtualButton(ButtonPrompt prompt) => Input.Grab;
    }

    // The player's buttons: the start and the tests press them.
    public static class Input
    {
        public static readonly VirtualButton Dash = new VirtualButton(), Grab = new VirtualButton(), Talk = new VirtualButton(),
            MenuConfirm = new VirtualButton(), MenuCancel = new VirtualButton(), MenuLeft = new VirtualButton(),
            MenuRight = new VirtualButton(), MenuUp = new VirtualButton(), MenuDown = new VirtualButton();
        public static readonly VirtualIntegerAxis MoveX = new VirtualIntegerAxis();

        // Button icons are the game's own art.
        public static MTexture GuiButton(VirtualButton button, string fallback) => GFX.Gui[fallback];
        public static MTexture GuiDirection(Vector2 direction) => GFX.Gui[$"controls/directions/{direction.X}x{direction.Y}"];
    }
}
