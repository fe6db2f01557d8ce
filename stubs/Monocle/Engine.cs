// Stand-in for the host engine's core (Monocle): the engine loop, scenes, their entity, tag and
// renderer lists, and the tracker. A frame step is Update then Render; scenes switch between
// frames.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class Engine : Game {
    public static Engine Instance { get; private set; }
    public static GraphicsDeviceManager Graphics { get; private set; }
    public static Commands Commands { get; private set; }
    /// <summary>
    /// DeltaTime stays at 1/60 in this stub; Monocle sets it on each Update from the elapsed game
    /// time, scaled by its time rate.
    /// </summary>
    public static float DeltaTime { get; private set; } = 1f / 60f;
    public static int Width => 320;
    public static int Height => 180;
    /// <summary>
    /// The view size is fixed in this stub, while Monocle recomputes ViewWidth and ViewHeight from
    /// the window size.
    /// </summary>
    public static int ViewWidth => 1920;
    public static int ViewHeight => 1080;
    public static Matrix ScreenMatrix { get; private set; } = Matrix.Identity;
    public static Viewport Viewport { get; private set; } = new(0, 0, 1920, 1080);
    public static Color ClearColor = Color.Black;

    private Scene scene, nextScene;

    public static Scene Scene {
        get => Instance.scene;
        set => Instance.nextScene = value;
    }

    public Engine() {
        Instance = this;
        Graphics = new GraphicsDeviceManager { GraphicsDevice = GraphicsDevice };
        Commands = new Commands();
        Monocle.Draw.Initialize(GraphicsDevice);
        Celeste.MessageBoxes.Watch();
    }

    protected override void Update(GameTime gameTime) {
        if (scene != null) {
            scene.BeforeUpdate();
            scene.Update();
            scene.AfterUpdate();
        }
        if (scene != nextScene) {
            scene?.End();
            scene = nextScene;
            scene?.Begin();
        }
    }

    protected override void Draw(GameTime gameTime) => RenderCore();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void RenderCore() {
        if (scene == null) return;
        scene.BeforeRender();
        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Viewport = Viewport;
        GraphicsDevice.Clear(ClearColor);
        scene.Render();
        scene.AfterRender();
    }
}

public class Scene : IEnumerable<Entity> {
    public bool Paused;
    public bool Focused;
    public float TimeActive;
    public readonly EntityList Entities;
    public readonly TagLists TagLists = new();
    public readonly RendererList RendererList;
    public readonly Tracker Tracker = new();
    public readonly Entity HelperEntity;

    public Scene() {
        Entities = new EntityList(this);
        RendererList = new RendererList(this);
        Add(HelperEntity = new Entity());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Begin() {
        Focused = true;
        Entities.UpdateLists();
    }

    public virtual void End() {
        Focused = false;
        foreach (Entity entity in Entities) entity.SceneEnd(this);
    }

    public virtual void BeforeUpdate() {
        if (!Paused) TimeActive += Engine.DeltaTime;
        Entities.UpdateLists();
        RendererList.UpdateLists();
    }

    public virtual void Update() {
        if (Paused) return;
        Entities.Update();
        RendererList.Update();
    }

    public virtual void AfterUpdate() { }

    public virtual void BeforeRender() {
        foreach (Entity entity in Entities)
            foreach (BeforeRenderHook hook in entity.Components.OfType<BeforeRenderHook>().ToList())
                hook.Callback();
        RendererList.BeforeRender();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Render() => RendererList.Render();

    public virtual void AfterRender() => RendererList.AfterRender();

    public bool OnInterval(float interval) =>
        (int) ((TimeActive - Engine.DeltaTime) / interval) < (int) (TimeActive / interval);

    public void Add(Entity entity) => Entities.Add(entity);
    public void Remove(Entity entity) => Entities.Remove(entity);
    public void Add(Renderer renderer) => RendererList.Add(renderer);
    public void Remove(Renderer renderer) => RendererList.Remove(renderer);

    public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class EntityList : IEnumerable<Entity> {
    private readonly Scene scene;
    private readonly List<Entity> entities = new(), toAdd = new(), toRemove = new();

    internal EntityList(Scene scene) { this.scene = scene; }

    public int Count => entities.Count;

    public void Add(Entity entity) {
        if (entity != null && !toAdd.Contains(entity) && !entities.Contains(entity)) toAdd.Add(entity);
    }

    public void Remove(Entity entity) {
        if (entity != null && !toRemove.Contains(entity) && (entities.Contains(entity) || toAdd.Contains(entity))) toRemove.Add(entity);
    }

    /// <summary>Removals, then additions (tracked before Added runs), then Awake for what was added.</summary>
    public void UpdateLists() {
        while (toAdd.Count > 0 || toRemove.Count > 0) {
            List<Entity> removing = [..toRemove], adding = [..toAdd.Except(toRemove)];
            toRemove.Clear();
            toAdd.RemoveAll(removing.Contains);
            foreach (Entity entity in removing) {
                if (!entities.Remove(entity)) continue;
                entity.Removed(scene);
                scene.Tracker.EntityRemoved(entity);
                entity.Scene = null;
            }
            toAdd.Clear();
            foreach (Entity entity in adding) {
                entities.Add(entity);
                entity.Scene = scene;
                scene.Tracker.EntityAdded(entity);
                entity.Added(scene);
            }
            foreach (Entity entity in adding)
                if (entity.Scene == scene) entity.Awake(scene);
        }
    }

    public void Update() {
        foreach (Entity entity in entities.ToList())
            if (entity.Active && entity.Scene == scene && (!scene.Paused || entity.TagCheck(Celeste.Tags.PauseUpdate)))
                entity.Update();
    }

    /// <summary>Deepest first, so lower depth draws on top.</summary>
    public void Render(Func<Entity, bool> which) {
        foreach (Entity entity in entities.OrderByDescending(e => e.Depth).ToList())
            if (entity.Visible && which(entity)) entity.Render();
    }

    public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();

    public IEnumerator<Entity> GetEnumerator() => entities.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class TagLists {
    /// <summary>
    /// The list is rebuilt on every call by filtering the current Engine scene's entities; Monocle
    /// keeps a live list for each tag on each scene.
    /// </summary>
    public List<Entity> this[int tag] => Engine.Scene?.Entities.Where(e => e.TagCheck(tag)).ToList() ?? [];
}

public abstract class Renderer {
    public bool Visible = true;
    public virtual void Update(Scene scene) { }
    public virtual void BeforeRender(Scene scene) { }
    public virtual void Render(Scene scene) { }
    public virtual void AfterRender(Scene scene) { }
}

public class RendererList {
    private readonly Scene scene;
    public readonly List<Renderer> Renderers = new();
    private readonly List<Renderer> toAdd = new(), toRemove = new();

    internal RendererList(Scene scene) { this.scene = scene; }

    public void Add(Renderer renderer) => toAdd.Add(renderer);
    public void Remove(Renderer renderer) => toRemove.Add(renderer);

    internal void UpdateLists() {
        Renderers.AddRange(toAdd.Where(r => !Renderers.Contains(r)));
        Renderers.RemoveAll(toRemove.Contains);
        toAdd.Clear();
        toRemove.Clear();
    }

    internal void Update() { UpdateLists(); foreach (Renderer r in Renderers.ToList()) r.Update(scene); }
    internal void BeforeRender() { UpdateLists(); foreach (Renderer r in Renderers.ToList()) if (r.Visible) r.BeforeRender(scene); }
    internal void Render() { foreach (Renderer r in Renderers.ToList()) if (r.Visible) r.Render(scene); }
    internal void AfterRender() { foreach (Renderer r in Renderers.ToList()) if (r.Visible) r.AfterRender(scene); }
}

[AttributeUsage(AttributeTargets.Class)]
public class Tracked(bool inherited = false) : Attribute {
    public readonly bool Inherited = inherited;
}

/// <summary>
/// Lists of entities by type: a [Tracked] type gets its list once one of its entities is added, any
/// other type once it is asked for with GetEntitiesTrackIfNeeded.
/// </summary>
public class Tracker {
    public readonly Dictionary<Type, List<Entity>> Entities = new();
    private readonly HashSet<Type> tracked = new();
    private readonly List<Entity> all = new();

    private static bool Tracks(Type type, Type candidate) {
        Tracked attr = candidate.GetCustomAttribute<Tracked>(false);
        return attr != null && (candidate == type || attr.Inherited);
    }

    internal void EntityAdded(Entity entity) {
        all.Add(entity);
        for (Type t = entity.GetType(); t != null && t != typeof(Entity); t = t.BaseType)
            if (Tracks(entity.GetType(), t) || tracked.Contains(t)) {
                if (!Entities.TryGetValue(t, out var list)) Entities[t] = list = new List<Entity>();
                list.Add(entity);
            }
    }

    internal void EntityRemoved(Entity entity) {
        all.Remove(entity);
        foreach (List<Entity> list in Entities.Values) list.Remove(entity);
    }

    /// <summary>
    /// A type with no list gives null here, and GetEntities gives a new empty list; Monocle indexes
    /// Entities directly, which throws for a type that is not tracked.
    /// </summary>
    public T GetEntity<T>() where T : Entity => Entities.TryGetValue(typeof(T), out var list) && list.Count > 0 ? (T) list[0] : null;

    public List<Entity> GetEntities<T>() where T : Entity => Entities.TryGetValue(typeof(T), out var list) ? list : [];

    public List<Entity> GetEntitiesTrackIfNeeded<T>() where T : Entity {
        if (!Entities.ContainsKey(typeof(T))) {
            tracked.Add(typeof(T));
            Entities[typeof(T)] = all.Where(e => e is T).ToList();
        }
        return Entities[typeof(T)];
    }

    /// <summary>
    /// A type with no list falls back to scanning every added entity, so CollideFirst works for any
    /// type here; in Monocle it needs T to be tracked.
    /// </summary>
    internal IEnumerable<T> All<T>() where T : Entity => Entities.TryGetValue(typeof(T), out var list) ? list.Cast<T>() : all.OfType<T>();
}
