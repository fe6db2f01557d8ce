// Stand-in for the host engine's helpers (Monocle): maths, easing, drawing, textures and atlases,
// render targets and the debug console with its [Command] methods.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Calc {
    public static Random Random = new();

    public static Color HexToColor(string hex) =>
        new(Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));

    public static float Range(this Random random, float min, float max) => min + (float) random.NextDouble() * (max - min);
    public static float Approach(float value, float target, float step) => value > target ? Math.Max(value - step, target) : Math.Min(value + step, target);
    public static Vector3 SafeNormalize(Vector3 v) => v.Length() == 0f ? Vector3.Zero : v / v.Length();
    public static Vector2 AngleToVector(float angle, float length) => new(MathF.Cos(angle) * length, MathF.Sin(angle) * length);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float ToRad(this float degrees) => degrees * MathF.PI / 180f;
}

public static class Ease {
    public static float QuadOut(float t) => 1f - (1f - t) * (1f - t);
    public static float CubeInOut(float t) => t <= 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
    public static float BackIn(float t) => t * t * (2.70158f * t - 1.70158f);
}

public static class Draw {
    public static SpriteBatch SpriteBatch { get; private set; }
    public static MTexture Pixel { get; private set; }

    internal static void Initialize(GraphicsDevice device) {
        SpriteBatch = new SpriteBatch(device);
        // The 1x1 texture gets no pixel data here; Monocle fills it with white so that Rect draws
        // in the given colour.
        Pixel = new MTexture(new Texture2D(device, 1, 1));
    }

    public static void Rect(float x, float y, float width, float height, Color color) =>
        SpriteBatch.Draw(Pixel.Texture, new Vector2(x, y), null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);

    public static void Rect(Vector2 position, float width, float height, Color color) => Rect(position.X, position.Y, width, height, color);
}

public class MTexture {
    public Texture2D Texture { get; }
    public string AtlasPath { get; init; }
    public int Width => Texture.Width;
    public int Height => Texture.Height;

    public MTexture(Texture2D texture) { Texture = texture; }

    public void Draw(Vector2 position) => Monocle.Draw.SpriteBatch.Draw(Texture, position, Color.White);

    public void DrawCentered(Vector2 position, Color color, float scale) => DrawCentered(position, color, new Vector2(scale), 0f);

    public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation) =>
        Monocle.Draw.SpriteBatch.Draw(Texture, position, null, color, rotation, new Vector2(Width, Height) / 2f, scale, SpriteEffects.None, 0f);
}

/// <summary>An atlas of the game's art; a path it lacks gives a blank placeholder, as the host does.</summary>
public class Atlas {
    private readonly Dictionary<string, MTexture> textures = new();

    public MTexture this[string path] => textures.TryGetValue(path, out MTexture texture) ? texture
        : textures[path] = new MTexture(new Texture2D(Engine.Instance.GraphicsDevice, 8, 8)) { AtlasPath = path };

    /// <summary>
    /// This always returns one frame, the path plus "00"; Monocle collects every numbered frame
    /// under the path.
    /// </summary>
    public List<MTexture> GetAtlasSubtextures(string path) => [this[path + "00"]];
}

public static class VirtualContent {
    /// <summary>
    /// The depth, preserve and multisample arguments are ignored here; Monocle passes them on when
    /// it builds the render target.
    /// </summary>
    public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0) =>
        new(name, width, height);
}

public class VirtualRenderTarget : IDisposable {
    public string Name { get; }
    public int Width, Height;
    public RenderTarget2D Target { get; private set; }
    public bool IsDisposed => Target == null;

    internal VirtualRenderTarget(string name, int width, int height) {
        Name = name;
        Width = width;
        Height = height;
        Reload();
    }

    public void Reload() => Target = new RenderTarget2D(Engine.Instance.GraphicsDevice, Width, Height) { Name = Name };

    public void Dispose() {
        Target?.Dispose();
        Target = null;
    }

    public static implicit operator RenderTarget2D(VirtualRenderTarget target) => target?.Target;
}

[AttributeUsage(AttributeTargets.Method)]
public class Command(string name, string help) : Attribute {
    public readonly string Name = name, Help = help;
}

/// <summary>The debug console: typed lines run [Command] methods by name.</summary>
public class Commands {
    public record struct Line(string Text, Color Color);

    public string currentText = "";
    public List<string> commandHistory = new();
    public int seekIndex = -1;
    public readonly List<Line> drawCommands = new();
    private readonly Dictionary<string, MethodInfo> commands = new();

    public void RegisterCommands(Assembly assembly) {
        foreach (MethodInfo method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            if (method.GetCustomAttribute<Command>() is Command command) commands[command.Name] = method;
    }

    public void Log(object text, Color color) => drawCommands.Insert(0, new Line(text?.ToString() ?? "null", color));
    public void Log(object text) => Log(text, Color.White);

    /// <summary>Enter on the console: the line goes into the history and its command runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterCommand() {
        string[] args = currentText.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (commandHistory.Count == 0 || commandHistory[0] != currentText) commandHistory.Insert(0, currentText);
        currentText = "";
        seekIndex = -1;
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out MethodInfo method))
            method.Invoke(null, method.GetParameters().Select((p, i) => i + 1 < args.Length ? Convert.ChangeType(args[i + 1], p.ParameterType) : p.DefaultValue).ToArray());
        else
            Log("Command '" + args[0] + "' not found! Type 'help' for list of commands", Color.Yellow);
    }
}

/// <summary>A bit of an entity's Tag.</summary>
public class BitTag {
    private static int next;
    public readonly int ID, Value;
    public readonly string Name;

    public BitTag(string name) {
        Name = name;
        // This stub sets no limit on the count: a 33rd tag gets ID 32, and 1 << 32 is 1 in C#, the
        // same bit as the first tag; Monocle throws once 32 tags exist.
        ID = next++;
        Value = 1 << ID;
    }

    public static implicit operator int(BitTag tag) => tag.Value;
}
