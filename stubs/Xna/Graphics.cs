// Stand-in for the XNA framework's game shell and graphics. The device records what is drawn
// (bound targets, clears, sprite draws, effect parameters) and paints sprite draws into render
// targets' pixels, nearest-neighbour, so a target's contents can be read back. The back buffer is
// only recorded.
using Microsoft.Xna.Framework.Graphics;
using SDL2;

namespace Microsoft.Xna.Framework {
    public class GameTime { }

    public class GameWindow {
        public IntPtr Handle { get; internal set; }
    }

    public class GraphicsDeviceManager {
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public bool IsFullScreen { get; set; }
    }

    public class Game {
        public GraphicsDevice GraphicsDevice { get; }
        public GameWindow Window { get; } = new();
        public event EventHandler<EventArgs> Exiting;
        private readonly GameTime time = new();

        public Game() {
            GraphicsDevice = new GraphicsDevice();
            SDL.SDL_Init(SDL.SDL_INIT_VIDEO);
            Window.Handle = SDL.SDL_CreateWindow("Celeste", SDL.SDL_WINDOWPOS_CENTERED, SDL.SDL_WINDOWPOS_CENTERED, 1280, 720,
                SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN | SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE);
        }

        public void Exit() => Exiting?.Invoke(this, EventArgs.Empty);

        /// <summary>One frame: update, then draw.</summary>
        public void Tick() {
            GraphicsDevice.Calls.Clear();
            Update(time);
            Draw(time);
        }

        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }
    }
}

namespace Microsoft.Xna.Framework.Graphics {
    public enum SpriteSortMode { Deferred, Immediate, Texture, BackToFront, FrontToBack }
    public enum SpriteEffects { None, FlipHorizontally, FlipVertically }

    public class BlendState { public static readonly BlendState AlphaBlend = new(); }
    public class SamplerState { public static readonly SamplerState PointClamp = new(), PointWrap = new(), LinearClamp = new(), LinearWrap = new(); }
    public class DepthStencilState { public static readonly DepthStencilState Default = new(), None = new(); }
    public class RasterizerState { public static readonly RasterizerState CullNone = new(), CullCounterClockwise = new(); }

    public struct Viewport {
        public int X, Y, Width, Height;
        public Viewport(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }

    public class PresentationParameters {
        public int BackBufferWidth = 1920, BackBufferHeight = 1080;
    }

    public abstract class GraphicsResource : IDisposable {
        public string Name { get; set; }
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() => IsDisposed = true;
    }

    public class Texture : GraphicsResource { }

    public class Texture2D : Texture {
        public int Width { get; }
        public int Height { get; }
        /// <summary>null until painted; a texture never painted reads as its fill colour.</summary>
        internal Color[] Pixels;
        internal Color Fill;

        public Texture2D(GraphicsDevice device, int width, int height) : this(width, height, Color.White) { }

        internal Texture2D(int width, int height, Color fill) {
            Width = width;
            Height = height;
            Fill = fill;
        }

        internal Color Sample(int x, int y) => Pixels == null ? Fill : Pixels[y * Width + x];

        internal Color[] EnsurePixels() {
            if (Pixels == null) Array.Fill(Pixels = new Color[Width * Height], Fill);
            return Pixels;
        }

        public void GetData<T>(T[] data) where T : struct {
            Color[] pixels = EnsurePixels();
            if (data is byte[] bytes) {
                for (int i = 0; i < pixels.Length && i * 4 + 3 < bytes.Length; i++) {
                    bytes[i * 4] = pixels[i].R;
                    bytes[i * 4 + 1] = pixels[i].G;
                    bytes[i * 4 + 2] = pixels[i].B;
                    bytes[i * 4 + 3] = pixels[i].A;
                }
            } else if (data is Color[] colors) {
                Array.Copy(pixels, colors, Math.Min(pixels.Length, colors.Length));
            }
        }
    }

    public class RenderTarget2D : Texture2D {
        public RenderTarget2D(GraphicsDevice device, int width, int height) : base(width, height, Color.Transparent) { }
    }

    public struct RenderTargetBinding {
        public Texture RenderTarget { get; }
        public RenderTargetBinding(RenderTarget2D target) { RenderTarget = target; }
        public static implicit operator RenderTargetBinding(RenderTarget2D target) => new(target);
    }

    public class TextureCollection {
        private readonly Texture[] textures = new Texture[16];
        public Texture this[int index] { get => textures[index]; set => textures[index] = value; }
    }

    /// <summary>One recorded call: a clear, or a sprite draw with the batch's state.</summary>
    public record GraphicsCall(string Kind, RenderTarget2D Target, Color Color, Texture2D Texture = null,
        RectangleF Destination = default, Rectangle Source = default, Matrix Matrix = default, Effect Effect = null) {
        /// <summary>For text: what was written, in which font (its size is the destination's height).</summary>
        public string Text { get; init; }
        public string Font { get; init; }
    }

    public record struct RectangleF(float X, float Y, float Width, float Height);

    public class GraphicsDevice {
        public Viewport Viewport { get; set; } = new(0, 0, 1920, 1080);
        public PresentationParameters PresentationParameters { get; } = new();
        public TextureCollection Textures { get; } = new();
        /// <summary>Every call of the current frame.</summary>
        public readonly List<GraphicsCall> Calls = new();
        internal RenderTarget2D Target;

        public void SetRenderTarget(RenderTarget2D target) => Target = target;

        public void SetRenderTargets(params RenderTargetBinding[] targets) =>
            Target = targets == null || targets.Length == 0 ? null : targets[0].RenderTarget as RenderTarget2D;

        public RenderTargetBinding[] GetRenderTargets() => Target == null ? [] : [Target];

        public void Clear(Color color) {
            Calls.Add(new GraphicsCall("clear", Target, color));
            if (Target != null) Array.Fill(Target.EnsurePixels(), color);
        }

        internal void Paint(Texture2D texture, RectangleF dest, Rectangle source, Color color, Matrix matrix, Effect effect) {
            Calls.Add(new GraphicsCall("draw", Target, color, texture, dest, source, matrix, effect));
            if (Target == null || Target == texture || source.Width == 0 || source.Height == 0) return;
            // Scale and translation of the batch matrix; rotation is not painted.
            float x0 = dest.X * matrix.M11 + matrix.M41, y0 = dest.Y * matrix.M22 + matrix.M42;
            float w = dest.Width * matrix.M11, h = dest.Height * matrix.M22;
            Color[] pixels = Target.EnsurePixels();
            int left = Math.Max(0, (int) MathF.Round(x0)), right = Math.Min(Target.Width, (int) MathF.Round(x0 + w));
            int top = Math.Max(0, (int) MathF.Round(y0)), bottom = Math.Min(Target.Height, (int) MathF.Round(y0 + h));
            for (int y = top; y < bottom; y++) {
                int sy = source.Y + Math.Clamp((int) ((y + 0.5f - y0) / h * source.Height), 0, source.Height - 1);
                for (int x = left; x < right; x++) {
                    int sx = source.X + Math.Clamp((int) ((x + 0.5f - x0) / w * source.Width), 0, source.Width - 1);
                    Color s = sx < texture.Width && sy < texture.Height ? texture.Sample(sx, sy) : Color.Transparent;
                    s = new Color(s.R * color.R / 255, s.G * color.G / 255, s.B * color.B / 255, s.A * color.A / 255);
                    Color d = pixels[y * Target.Width + x];
                    int inv = 255 - s.A;
                    pixels[y * Target.Width + x] = new Color(s.R + d.R * inv / 255, s.G + d.G * inv / 255, s.B + d.B * inv / 255, s.A + d.A * inv / 255);
                }
            }
        }
    }

    public class SpriteBatch : GraphicsResource {
        private readonly GraphicsDevice device;
        private Matrix matrix = Matrix.Identity;
        private Effect effect;
        private bool begun;

        public SpriteBatch(GraphicsDevice device) { this.device = device; }

        public void Begin() => Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, null, Matrix.Identity);

        /// <summary>As on the real framework, a batch is begun once and ended before it begins again.</summary>
        public void Begin(SpriteSortMode sortMode, BlendState blend, SamplerState sampler, DepthStencilState depth, RasterizerState raster, Effect effect, Matrix transform) {
            if (begun) throw new InvalidOperationException("Begin cannot be called again until End has been called.");
            begun = true;
            matrix = transform;
            this.effect = effect;
        }

        public void End() {
            if (!begun) throw new InvalidOperationException("End was called before Begin.");
            begun = false;
        }

        public void Draw(Texture2D texture, Vector2 position, Color color) =>
            Draw(texture, position, null, color, 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f);

        public void Draw(Texture2D texture, Vector2 position, Rectangle? source, Color color) =>
            Draw(texture, position, source, color, 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f);

        public void Draw(Texture2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float depth) =>
            Draw(texture, position, source, color, rotation, origin, new Vector2(scale), effects, depth);

        public void Draw(Texture2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float depth) {
            Rectangle src = source ?? new Rectangle(0, 0, texture.Width, texture.Height);
            device.Paint(texture, new RectangleF(position.X - origin.X * scale.X, position.Y - origin.Y * scale.Y, src.Width * scale.X, src.Height * scale.Y), src, color, matrix, effect);
        }

        public void Draw(Texture2D texture, Rectangle destination, Color color) =>
            Draw(texture, destination, null, color, 0f, Vector2.Zero, SpriteEffects.None, 0f);

        public void Draw(Texture2D texture, Rectangle destination, Rectangle? source, Color color, float rotation, Vector2 origin, SpriteEffects effects, float depth) =>
            device.Paint(texture, new RectangleF(destination.X, destination.Y, destination.Width, destination.Height),
                source ?? new Rectangle(0, 0, texture.Width, texture.Height), color, matrix, effect);
    }

    public class Effect : GraphicsResource {
        public EffectParameterCollection Parameters { get; } = new();
        public Effect(GraphicsDevice device, byte[] code) { }
    }

    public class EffectParameterCollection {
        private readonly Dictionary<string, EffectParameter> parameters = new();
        public EffectParameter this[string name] => parameters.TryGetValue(name, out var p) ? p : parameters[name] = new EffectParameter();
    }

    public class EffectParameter {
        /// <summary>The last value set.</summary>
        public object Value { get; private set; }
        public void SetValue(float value) => Value = value;
        public void SetValue(bool value) => Value = value;
        public void SetValue(Vector2 value) => Value = value;
        public void SetValue(Vector3 value) => Value = value;
        public void SetValue(Matrix value) => Value = value;
    }
}
