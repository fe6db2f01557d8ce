// Stand-in for the game's levels: map data in code (the part a map file plays), the level with its
// camera, wipes, particles, backdrops and renderers, triggers and cutscenes. Level.Render is shaped
// so that its IL holds what the mod's manipulators look for.
using System.Runtime.CompilerServices;
using Celeste.Mod;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste {
    /// <summary>One room: its entities and triggers by id, and its ground (solids) as rectangles.</summary>
    public class LevelData {
        public string Name;
        public Rectangle Bounds = new(0, 0, 320, 184);
        public List<EntityData> Entities = new(), Triggers = new();
        public Vector2 Position => new(Bounds.X, Bounds.Y);
    }

    public class EntityData {
        public string Name;
        public int ID;
        public LevelData Level;
        public Vector2 Position;
        public int Width, Height;
        public Vector2[] Nodes = [];
        public Dictionary<string, object> Values = new();

        private T Get<T>(string key, T defaultValue, Func<string, T> parse) => Values.TryGetValue(key, out object value)
            ? value is T typed ? typed : parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))
            : defaultValue;

        public string Attr(string key, string defaultValue = "") => Get(key, defaultValue, s => s);
        public string String(string key, string defaultValue = "") => Attr(key, defaultValue);
        public float Float(string key, float defaultValue = 0f) => Get(key, defaultValue, s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
        public int Int(string key, int defaultValue = 0) => Get(key, defaultValue, int.Parse);
        public bool Bool(string key, bool defaultValue = false) => Get(key, defaultValue, bool.Parse);
        public Vector2[] NodesOffset(Vector2 offset) => Nodes.Select(n => n + offset).ToArray();
    }

    public class Camera {
        public Vector2 Position;
        public float Zoom = 1f;
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        /// <summary>
        /// Position is truncated with an int cast, and rotation and origin are left out. Monocle's
        /// Camera floors the position and includes its angle and origin in the matrix.
        /// </summary>
        public Matrix Matrix => Matrix.CreateTranslation(-(int) Position.X, -(int) Position.Y, 0f) * Matrix.CreateScale(Zoom);
        /// <summary>
        /// Only scales by Zoom and leaves out the camera's position. Monocle's CameraToScreen
        /// transforms by the whole Matrix.
        /// </summary>
        public Vector2 CameraToScreen(Vector2 position) => position * Zoom;
    }

    /// <summary>A screen transition; it adds itself to the scene and is the level's Wipe while it runs.</summary>
    public abstract class ScreenWipe : Renderer {
        public float Duration = 0.5f;
        public float Percent;
        public readonly bool WipeIn;
        public Action OnComplete;
        public readonly Scene Scene;

        protected ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null) {
            Scene = scene;
            WipeIn = wipeIn;
            OnComplete = onComplete;
            scene.Add(this);
            if (scene is Level level) level.Wipe = this;
        }

        public override void Update(Scene scene) {
            if (Percent >= 1f) return;
            Percent = Calc.Approach(Percent, 1f, Engine.DeltaTime / Duration);
            if (Percent < 1f) return;
            OnComplete?.Invoke();
            if (WipeIn) {
                scene.Remove(this);
                if (scene is Level level && level.Wipe == this) level.Wipe = null;
            }
        }

        /// <summary>
        /// Every wipe fades a full-screen black rectangle here, SpotlightWipe included, whereas the
        /// game's SpotlightWipe draws a circle opening on the player.
        /// </summary>
        public override void Render(Scene scene) {
            float cover = WipeIn ? 1f - Percent : Percent;
            Draw.SpriteBatch.Begin();
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * cover);
            Draw.SpriteBatch.End();
        }
    }

    public class FadeWipe(Scene scene, bool wipeIn, Action onComplete = null) : ScreenWipe(scene, wipeIn, onComplete);

    /// <summary>The circle that opens on the player when a chapter starts.</summary>
    public class SpotlightWipe(Scene scene, bool wipeIn, Action onComplete = null) : ScreenWipe(scene, wipeIn, onComplete);

    public class ParticleType {
        public Color Color = Color.White;
        public float LifeMin = 0.5f;
    }

    public class ParticleSystem : Entity {
        public record struct Particle(Vector2 Position, Color Color, float Life);
        public readonly List<Particle> Particles = new();

        public ParticleSystem(int depth) { Depth = depth; }

        /// <summary>
        /// Direction is ignored and the particles never move; they only age until LifeMin runs out.
        /// In the game, the particle type's speed is sent along that direction.
        /// </summary>
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) {
            for (int i = 0; i < amount; i++)
                Particles.Add(new Particle(position + new Vector2(Calc.Random.Range(-1f, 1f) * positionRange.X, Calc.Random.Range(-1f, 1f) * positionRange.Y), type.Color, type.LifeMin));
        }

        public override void Update() {
            for (int i = Particles.Count - 1; i >= 0; i--)
                if ((Particles[i] = Particles[i] with { Life = Particles[i].Life - Engine.DeltaTime }).Life <= 0f) Particles.RemoveAt(i);
        }

        public override void Render() {
            foreach (Particle p in Particles) Draw.Rect(p.Position, 1f, 1f, p.Color);
        }
    }

    public static class TheoCrystal {
        public static ParticleType P_Impact = new() { Color = Calc.HexToColor("FFFFFF") };
    }

    public class Backdrop {
        public HashSet<string> Tags = new();
        public bool Visible = true;
        public virtual void Update(Scene scene) { }
        public virtual void BeforeRender(Scene scene) { }
        public virtual void Render(Scene scene) { }
    }

    public class BackdropRenderer : Renderer {
        public List<Backdrop> Backdrops = new();
        public override void Update(Scene scene) { foreach (Backdrop b in Backdrops) b.Update(scene); }
        public override void BeforeRender(Scene scene) { foreach (Backdrop b in Backdrops) b.BeforeRender(scene); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(Scene scene) {
            foreach (Backdrop backdrop in Backdrops)
                if (backdrop.Visible) backdrop.Render(scene);
        }
    }

    public class GameplayRenderer : Renderer {
        public static void Begin() => Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, (Engine.Scene as Level)?.Camera.Matrix ?? Matrix.Identity);

        public static void End() => Draw.SpriteBatch.End();

        public override void Render(Scene scene) {
            Begin();
            scene.Entities.Render(e => !e.TagCheck(Tags.HUD) && !e.TagCheck(TagsExt.SubHUD));
            End();
        }
    }

    public static class HiresRenderer {
        public static void BeginRender(BlendState blend = null, SamplerState sampler = null) =>
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, blend ?? BlendState.AlphaBlend, sampler ?? SamplerState.LinearClamp,
                DepthStencilState.Default, RasterizerState.CullNone, null, Engine.ScreenMatrix);

        public static void EndRender() => Draw.SpriteBatch.End();
    }

    public class HudRenderer : Renderer {
        public override void Render(Scene scene) {
            HiresRenderer.BeginRender();
            scene.Entities.Render(e => e.TagCheck(Tags.HUD));
            HiresRenderer.EndRender();
        }
    }

    public class SubHudRenderer : Renderer {
        public override void Render(Scene scene) {
            HiresRenderer.BeginRender();
            scene.Entities.Render(e => e.TagCheck(TagsExt.SubHUD));
            HiresRenderer.EndRender();
        }
    }

    public class Level : Scene {
        public Session Session;
        public readonly Camera Camera = new();
        public Rectangle Bounds;
        public bool PauseLock, CanRetry = true, PauseMainMenuOpen, AllowHudHide = true;
        public float wasPausedTimer = 1f;
        public ScreenWipe Wipe;
        public ParticleSystem Particles, ParticlesBG, ParticlesFG;
        public Color BackgroundColor = Color.Black;
        public HiresSnow HiresSnow;
        public BackdropRenderer Background = new(), Foreground = new();
        public GameplayRenderer GameplayRenderer = new();
        public HudRenderer HudRenderer = new();
        public SubHudRenderer SubHudRenderer = new();
        public float Zoom = 1f;
        public Vector2 ZoomFocusPoint;
        internal bool FromLoader;

        public Level() {
            Add(ParticlesBG = new ParticleSystem(8000));
            Add(Particles = new ParticleSystem(-8000));
            Add(ParticlesFG = new ParticleSystem(-50000));
            Add(Background);
            Add(Foreground);
        }

        public override void Begin() {
            base.Begin();
            LoadLevel(Player.IntroTypes.Respawn, FromLoader);
        }

        /// <summary>Places the room's entities by their ids; from the loader the spotlight wipe opens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            LevelData data = Session.LevelData;
            Bounds = data.Bounds;
            Camera.Position = data.Position;
            foreach (EntityData entity in data.Entities.Concat(data.Triggers)) {
                entity.Level = data;
                if (Session.DoNotLoad.Contains(new EntityID(data.Name, entity.ID))) continue;
                if (Everest.Loader.EntityLoaders.TryGetValue(entity.Name, out var loader)) Add(loader(this, data, data.Position, entity));
                else Logger.Log(LogLevel.Warn, "LevelLoader", "no entity with the id " + entity.Name);
            }
            if (isFromLoader) new SpotlightWipe(this, true);
            Entities.UpdateLists();
        }

        public override void Update() {
            base.Update();
            if (!Paused) wasPausedTimer += Engine.DeltaTime;
        }

        public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration) {
            ZoomFocusPoint = screenSpaceFocusPoint;
            float from = Zoom;
            for (float t = 0f; t < duration; t += Engine.DeltaTime) {
                Zoom = from + (zoom - from) * Ease.CubeInOut(t / duration);
                yield return null;
            }
            Zoom = zoom;
        }

        public IEnumerator ZoomBack(float duration) => ZoomTo(ZoomFocusPoint, 1f, duration);

        public Vector2 WorldToScreen(Vector2 position) => (position - Camera.Position) * 6f * Zoom;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BeforeRender() {
            base.BeforeRender();
        }

        /// <summary>
        /// Draws the room into the level buffer (cleared to BackgroundColor), then the level buffer to
        /// the back buffer (cleared to black) at six times the size, then the HUD layers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render() {
            Engine.Instance.GraphicsDevice.SetRenderTarget(GameplayBuffers.Level);
            Engine.Instance.GraphicsDevice.Clear(BackgroundColor);
            Background.Render(this);
            GameplayRenderer.Render(this);
            Foreground.Render(this);
            Engine.Instance.GraphicsDevice.SetRenderTarget(null);
            Engine.Instance.GraphicsDevice.Clear(Color.Black);
            Engine.Instance.GraphicsDevice.Viewport = Engine.Viewport;
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default,
                RasterizerState.CullNone, ColorGrade.Effect, Matrix.CreateScale(6f) * Engine.ScreenMatrix);
            Draw.SpriteBatch.Draw(GameplayBuffers.Level, Vector2.Zero, Color.White);
            Draw.SpriteBatch.End();
            SubHudRenderer.Render(this);
            HudRenderer.Render(this);
            Wipe?.Render(this);
            HiresSnow?.Render(this);
        }
    }

    public class CutsceneNode : Entity {
        public readonly string Name;

        public CutsceneNode(EntityData data, Vector2 offset) : base(data.Position + offset) { Name = data.Attr("nodeName"); }

        public static CutsceneNode Find(string name) => Engine.Scene.Entities.OfType<CutsceneNode>().FirstOrDefault(n => n.Name == name);
    }

    public abstract class CutsceneEntity : Entity {
        public Level Level;
        public bool Running;

        /// <summary>
        /// Both arguments are ignored in this stub, whereas the game's CutsceneEntity stores them
        /// as FadeInOnSkip and EndingChapterAfter.
        /// </summary>
        protected CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) { }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            Running = true;
            OnBegin(Level);
        }

        public abstract void OnBegin(Level level);
        public abstract void OnEnd(Level level);

        public void EndCutscene(Level level, bool removeSelf = true) {
            Running = false;
            OnEnd(level);
            if (removeSelf) RemoveSelf();
        }
    }

    [Tracked(true)]
    public class Trigger : Entity {
        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) { }
        public virtual void OnStay(Player player) { }
        public virtual void OnLeave(Player player) { }
    }

    /// <summary>Starts the cutscene registered under its event id, once.</summary>
    public class EventTrigger(EntityData data, Vector2 offset) : Trigger(data, offset) {
        public readonly string Event = data.Attr("event");
        private bool started;

        public override void OnEnter(Player player) {
            if (started || !Everest.Loader.Events.TryGetValue(Event, out Type type)) return;
            started = true;
            Scene.Add((Entity) Activator.CreateInstance(type));
        }
    }
}
