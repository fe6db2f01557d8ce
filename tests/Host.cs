using System.Runtime.CompilerServices;
using Celeste.Mod;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests' host: the stand-in game booted once with the mod loaded from the test folder by the
/// stand-in loader; rooms built from entity ids as a map would place them, and frames stepped.
/// </summary>
public static class Host {
    public static readonly Celeste.Celeste Game = new();
    public static readonly EverestModule Module = Everest.Loader.LoadMod(AppContext.BaseDirectory);
    private static int rooms;

    /// <summary>The mod's areas, as the loader registers them from its map files (which are not written).</summary>
    static Host() {
        foreach (string map in new[] { "overworld", "gallery", "theinternet", "wheredoibelong" })
            AreaData.Areas.Add(new AreaData { SID = "whoami/whereami/" + map, Levels = [new LevelData { Name = "a-00", Entities = [Place("player", 160, 160), Place("solid", 0, 160, 320, 24)] }] });
    }

    /// <summary>Boots before any test runs.</summary>
    [ModuleInitializer]
    internal static void Boot() => RuntimeHelpers.RunClassConstructor(typeof(Host).TypeHandle);

    public static EntityData Place(string id, float x, float y, int width = 0, int height = 0, params (string Key, object Value)[] values) => new() {
        Name = id, ID = rooms * 100 + (int) x, Position = new Vector2(x, y), Width = width, Height = height,
        Values = values.ToDictionary(v => v.Key, v => v.Value)
    };

    /// <summary>A fresh save, then a room on ground at y 160 holding the entities, entered from the loader.</summary>
    public static Level Enter(string room, params EntityData[] entities) {
        SaveData.Start(new SaveData(), 0);
        LevelData data = new() { Name = room, Entities = [Place("solid", 0, 160, 320, 24), ..entities.Where(e => e.Width == 0)], Triggers = [..entities.Where(e => e.Width > 0)] };
        AreaData area = new() { SID = "tests/room" + rooms++, Levels = [data] };
        AreaData.Areas.Add(area);
        LevelLoader loader = new(new Session(area.ToKey()));
        Engine.Scene = loader;
        return StepUntil(() => Engine.Scene == loader.Level ? loader.Level : null);
    }

    public static Level Enter(params EntityData[] entities) => Enter("a-00", entities);

    public static void Step(int frames = 1) {
        for (int i = 0; i < frames; i++) Game.Tick();
    }

    /// <summary>Steps until the value is there, at most a minute of frames.</summary>
    public static T StepUntil<T>(Func<T> value, int frames = 3600) {
        for (int i = 0; i < frames; i++) {
            T result = value();
            if (result is not null and not false) return result;
            Game.Tick();
        }
        throw new TimeoutException("nothing came within " + frames + " frames");
    }

    /// <summary>The window stands in the middle of its display.</summary>
    public static void AssertCentred(IntPtr window) {
        SDL2.SDL.SDL_GetDisplayBounds(SDL2.SDL.SDL_GetWindowDisplayIndex(window), out SDL2.SDL.SDL_Rect display);
        SDL2.SDL.SDL_GetWindowSize(window, out int w, out int h);
        SDL2.SDL.SDL_GetWindowPosition(window, out int x, out int y);
        Assert.Equal((display.x + (display.w - w) / 2, display.y + (display.h - h) / 2), (x, y));
    }
}

/// <summary>Tests whose textboxes go on at once: confirm is held while each runs.</summary>
public abstract class ConfirmHeld : IDisposable {
    protected static readonly nint Window = Engine.Instance.Window.Handle;

    protected ConfirmHeld() => Input.MenuConfirm.Pressed = true;

    public void Dispose() => Input.MenuConfirm.Pressed = false;
}
