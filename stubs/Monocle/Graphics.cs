// Stand-in for Monocle's art and renderer: MTexture, Atlas, GFX, SpriteBank, Sprite, Image, Draw and
// render targets. No GPU: textures only know their size, read from the PNG header, and drawing does nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    public class MTexture
    {
        public readonly int Width, Height;

        public MTexture(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public Vector2 Center => new Vector2(Width, Height) / 2f;

        /// <summary>
        /// Ignores x and y and copies no pixels: the result only has the requested size.
        /// </summary>
        public MTexture GetSubtexture(int x, int y, int width, int height) => new MTexture(width, height);

        public void Draw(Vector2 position, Vector2 origin, Color color, float scale) { }
        public void DrawCentered(Vector2 position, Color? color = null, float scale = 1f) { }
        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale) { }
    }

    public class Atlas
    {
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>();
        private readonly HashSet<string> missing = new HashSet<string>();

        // Reads every PNG below the folder; the key is its path without ".png".
        public Atlas(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories))
            {
                byte[] header = new byte[24];
                using (FileStream stream = File.OpenRead(file)) stream.ReadExactly(header);
                string key = Path.ChangeExtension(Path.GetRelativePath(folder, file), null).Replace('\\', '/');
                textures[key] = new MTexture(BigEndian(header, 16), BigEndian(header, 20));
            }
        }

        private static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];

        public MTexture this[string path] => textures.TryGetValue(path, out MTexture texture) ? texture : Missing(path);

        public MTexture GetOrDefault(string path, MTexture defaultTexture) => textures.GetValueOrDefault(path, defaultTexture);

        // The frames of an animation: path00, path01, ... in order.
        public List<MTexture> GetAtlasSubtextures(string path)
        {
            List<MTexture> frames = textures.Keys
                .Where(key => key.Length > path.Length && key.StartsWith(path) && key.Substring(path.Length).All(char.IsDigit))
                .OrderBy(key => int.Parse(key.Substring(path.Length))).Select(key => textures[key]).ToList();
            return frames.Count > 0 ? frames : new List<MTexture> { Missing(path) };
        }

        private MTexture Missing(string path)
        {
            if (missing.Add(path)) Logger.Log(LogLevel.Info, "Atlas", $"blank texture for {path}, which the mod does not ship");
            return new MTexture(0, 0);
        }
    }

    public static class GFX
    {
        public static Atlas Game, Gui;
        public static SpriteBank SpriteBank;

        public static void Load(string modRoot)
        {
            Game = new Atlas(Path.Combine(modRoot, "Graphics", "Atlases", "Gameplay"));
            Gui = new Atlas(Path.Combine(modRoot, "Graphics", "Atlases", "Gui"));
            SpriteBank = new SpriteBank(Game, Path.Combine(modRoot, "Graphics", "Sprites.xml"));
        }
    }

    public class SpriteBank
    {
        private readonly Atlas atlas;
        private readonly Dictionary<string, XElement> sprites;

        public SpriteBank(Atlas atlas, string xmlPath)
        {
            this.atlas = atlas;
            sprites = XDocument.Load(xmlPath).Root.Elements().ToDictionary(e => e.Name.LocalName);
        }

        public Sprite Create(string id)
        {
            if (!sprites.TryGetValue(id, out XElement xml)) throw new Exception($"Missing sprite {id}");
            var sprite = new Sprite();
            string path = (string)xml.Attribute("path") ?? "";
            foreach (XElement anim in xml.Elements().Where(e => e.Name == "Anim" || e.Name == "Loop"))
            {
                List<MTexture> textures = atlas.GetAtlasSubtextures(path + (string)anim.Attribute("path"));
                string frames = (string)anim.Attribute("frames");
                sprite.Animations[(string)anim.Attribute("id")] = new Sprite.Animation
                {
                    Delay = (float?)anim.Attribute("delay") ?? 0.1f,
                    Frames = frames == null ? textures.ToArray() : Frames(frames).Select(i => textures[i]).ToArray(),
                    Loop = anim.Name == "Loop",
                    Goto = (string)anim.Attribute("goto")
                };
            }
            return sprite;
        }

        // "0-3,5" -> 0, 1, 2, 3, 5
        private static IEnumerable<int> Frames(string frames) => frames.Split(',').SelectMany(part =>
        {
            // Only commas and dash ranges are read here; Monocle's frame lists also accept a
            // repeat form with *, which int.Parse rejects in this stub.
            int[] range = part.Split('-').Select(int.Parse).ToArray();
            return Enumerable.Range(range[0], range[^1] - range[0] + 1);
        });
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Position;

        public Image(MTexture texture) : base(false, true) => Texture = texture;

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }

        public void DrawSimpleOutline() { }
    }

    public class Sprite : Image
    {
        public class Animation
        {
            public float Delay;
            public MTexture[] Frames;
            public bool Loop;
            public string Goto;
        }

        public readonly Dictionary<string, Animation> Animations = new Dictionary<string, Animation>();
        public bool FlipX;
        public string CurrentAnimationID = "";
        public int CurrentAnimationFrame;
        private Animation current;
        private float timer;

        public Sprite() : base(null) => Active = true;

        public void Play(string id)
        {
            // Always restarts from frame 0, unlike Monocle's Play, which leaves an animation that
            // is already playing alone unless asked to restart.
            if (!Animations.TryGetValue(id, out current)) throw new Exception($"No animation {id}");
            CurrentAnimationID = id;
            CurrentAnimationFrame = 0;
            timer = 0;
            Texture = current.Frames[0];
        }

        public override void Update()
        {
            if (current == null || (timer += Engine.DeltaTime) < current.Delay) return;
            timer -= current.Delay;
            // Goto is played here as a single animation id, whereas Monocle reads it as a weighted
            // list and picks one entry at random.
            if (CurrentAnimationFrame + 1 < current.Frames.Length) Texture = current.Frames[++CurrentAnimationFrame];
            else if (current.Loop) Texture = current.Frames[CurrentAnimationFrame = 0];
            else if (current.Goto != null) Play(current.Goto);
            else current = null;
        }
    }

    // The renderer: Engine.Graphics.GraphicsDevice and Draw.SpriteBatch take every call and draw nothing.
    public class RenderDevice
    {
        public RenderDevice GraphicsDevice => this;

        public void SetRenderTarget(VirtualRenderTarget target) { }
        public void Clear(Color color) { }
    }

    public class RenderBatch
    {
        public void Begin() { }
        public void Begin(SpriteSortMode sort, BlendState blend, SamplerState sampler, DepthStencilState depth, RasterizerState rasterizer) { }
        public void Draw(RenderTarget2D texture, Vector2 position, Color color) { }
        public void Draw(RenderTarget2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }
        public void End() { }
    }

    public static class Draw
    {
        public static readonly RenderBatch SpriteBatch = new RenderBatch();

        public static void Line(Vector2 start, Vector2 end, Color color, float thickness = 1f) { }
        public static void Point(Vector2 at, Color color) { }
        public static void Rect(float x, float y, float width, float height, Color color) { }
    }

    public class VirtualRenderTarget : IDisposable
    {
        public readonly int Width, Height;
        public bool IsDisposed { get; private set; }

        public VirtualRenderTarget(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);

        public void Dispose() => IsDisposed = true;

        // There is no GPU texture behind it.
        public static implicit operator RenderTarget2D(VirtualRenderTarget target) => null;
    }

    public static class VirtualContent
    {
        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height) => new VirtualRenderTarget(width, height);
    }
}
