// Stand-in for the host engine's entities and components (Monocle): tags, depth, components,
// hitbox overlap checks, coroutines and the state machine.
using System.Runtime.CompilerServices;

namespace Monocle;

public class Entity : IEnumerable<Component> {
    public Scene Scene { get; internal set; }
    public Vector2 Position;
    public bool Active = true, Visible = true, Collidable = true;
    public int Depth;
    public int Tag;
    public readonly List<Component> Components = new();
    private Collider collider;

    public Entity(Vector2 position) { Position = position; }
    public Entity() : this(Vector2.Zero) { }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }

    public Collider Collider {
        get => collider;
        set { collider = value; if (value != null) value.Entity = this; }
    }

    public float Width => collider?.Width ?? 0f;
    public float Height => collider?.Height ?? 0f;
    public float Left { get => collider == null ? X : collider.AbsoluteLeft; set => X = collider == null ? value : value - collider.Position.X; }
    public float Right { get => collider == null ? X : collider.AbsoluteLeft + collider.Width; set => Left = value - Width; }
    public float Top { get => collider == null ? Y : collider.AbsoluteTop; set => Y = collider == null ? value : value - collider.Position.Y; }
    public float Bottom { get => collider == null ? Y : collider.AbsoluteTop + collider.Height; set => Top = value - Height; }
    public Vector2 Center => new(Left + Width / 2f, Top + Height / 2f);

    public virtual void Added(Scene scene) {
        foreach (Component component in Components.ToList()) component.EntityAdded(scene);
    }

    public virtual void Removed(Scene scene) {
        foreach (Component component in Components.ToList()) component.EntityRemoved(scene);
    }

    public virtual void Awake(Scene scene) { }
    public virtual void SceneEnd(Scene scene) { }

    public virtual void Update() {
        foreach (Component component in Components.ToList())
            if (component.Active && component.Entity == this) component.Update();
    }

    public virtual void Render() {
        foreach (Component component in Components.ToList())
            if (component.Visible) component.Render();
    }

    public void Add(Component component) {
        Components.Add(component);
        component.Added(this);
    }

    public void Remove(Component component) {
        if (component == null || !Components.Remove(component)) return;
        component.Removed(this);
    }

    public T Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public void RemoveSelf() => Scene?.Remove(this);

    public void AddTag(int tag) => Tag |= tag;
    public void RemoveTag(int tag) => Tag &= ~tag;
    public bool TagCheck(int tag) => (Tag & tag) != 0;

    public bool CollideCheck(Entity other) =>
        other != this && Collidable && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

    public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;

    public T CollideFirst<T>() where T : Entity => Scene?.Tracker.All<T>().FirstOrDefault(CollideCheck);

    public T CollideFirst<T>(Vector2 at) where T : Entity {
        Vector2 was = Position;
        Position = at;
        T hit = CollideFirst<T>();
        Position = was;
        return hit;
    }

    public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Component {
    public Entity Entity { get; private set; }
    public bool Active, Visible;
    public Scene Scene => Entity?.Scene;

    public Component(bool active, bool visible) { Active = active; Visible = visible; }

    public virtual void Added(Entity entity) {
        Entity = entity;
        if (entity.Scene != null) EntityAdded(entity.Scene);
    }

    public virtual void Removed(Entity entity) => Entity = null;
    public virtual void EntityAdded(Scene scene) { }
    public virtual void EntityRemoved(Scene scene) { }
    public virtual void Update() { }
    public virtual void Render() { }
    public void RemoveSelf() => Entity?.Remove(this);
}

public class BeforeRenderHook(Action callback) : Component(false, true) {
    public readonly Action Callback = callback;
}

/// <summary>
/// Runs an iterator over frames: null waits a frame, a float or int waits that many seconds, an
/// IEnumerator runs nested until it ends.
/// </summary>
public class Coroutine : Component {
    public bool Finished { get; private set; }
    public bool RemoveOnComplete;
    private readonly Stack<IEnumerator> enumerators = new();
    private float waitTimer;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
        enumerators.Push(functionCall);
        RemoveOnComplete = removeOnComplete;
    }

    public override void Update() {
        if (waitTimer > 0f) {
            waitTimer -= Engine.DeltaTime;
            return;
        }
        // Starting a nested enumerator and popping a finished one both happen in the same frame
        // here; Monocle's Coroutine calls MoveNext at most once per Update, so each of those steps
        // costs a frame there.
        while (enumerators.Count > 0) {
            IEnumerator now = enumerators.Peek();
            if (!now.MoveNext()) {
                enumerators.Pop();
                continue;
            }
            switch (now.Current) {
                case float seconds: waitTimer = seconds; break;
                case int seconds: waitTimer = seconds; break;
                case IEnumerator nested: enumerators.Push(nested); continue;
            }
            return;
        }
        Finished = true;
        Active = false;
        if (RemoveOnComplete) RemoveSelf();
    }
}

/// <summary>
/// The current state and its per-frame update. Locked stops the update function from changing the
/// state; the state can still be set directly.
/// </summary>
public class StateMachine : Component {
    public bool Locked;
    private int state;
    private readonly Dictionary<int, Func<int>> updates = new();
    private readonly Dictionary<int, Action> begins = new();

    public StateMachine() : base(true, false) { }

    public int State {
        get => state;
        set {
            if (state == value) return;
            state = value;
            if (begins.TryGetValue(value, out Action begin)) begin();
        }
    }

    /// <summary>
    /// Only update and begin callbacks exist here; Monocle's SetCallbacks also takes a coroutine
    /// and an end callback for each state, and its third parameter is the coroutine, not begin.
    /// </summary>
    public void SetCallbacks(int index, Func<int> onUpdate, Action begin = null) {
        updates[index] = onUpdate;
        if (begin != null) begins[index] = begin;
    }

    public override void Update() {
        if (!updates.TryGetValue(state, out Func<int> update) || update == null) return;
        int next = update();
        if (!Locked) State = next;
    }

    public static implicit operator int(StateMachine machine) => machine.state;
}

public abstract class Collider {
    public Entity Entity { get; internal set; }
    public Vector2 Position;
    public abstract float Width { get; }
    public abstract float Height { get; }
    public float AbsoluteLeft => (Entity?.X ?? 0f) + Position.X;
    public float AbsoluteTop => (Entity?.Y ?? 0f) + Position.Y;

    /// <summary>
    /// This is always a bounding-box overlap on Width and Height; Monocle's colliders choose the
    /// test by the other collider's type, such as circles, grids and collider lists.
    /// </summary>
    public bool Collide(Collider other) =>
        AbsoluteLeft < other.AbsoluteLeft + other.Width && other.AbsoluteLeft < AbsoluteLeft + Width &&
        AbsoluteTop < other.AbsoluteTop + other.Height && other.AbsoluteTop < AbsoluteTop + Height;
}

public class Hitbox : Collider {
    private readonly float width, height;

    public Hitbox(float width, float height, float x = 0f, float y = 0f) {
        this.width = width;
        this.height = height;
        Position = new Vector2(x, y);
    }

    public override float Width => width;
    public override float Height => height;
}
