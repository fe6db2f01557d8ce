/*
 * Leaves the entity itself empty and, through Load, splices Level.Render so the colors given to
 * two GraphicsDevice.Clear calls, the level's BackgroundColor and then Color.Black, each pass
 * through TransparencyColor, which returns them unchanged.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Cil;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities;

[CustomEntity("WhereAmI/TransparencyController")]
public class TransparencyController : Entity {
    public TransparencyController(EntityData data, Vector2 offset) : base(data.Position + offset) { }

    internal static void Load() {
        IL.Celeste.Level.Render += LevelOnRender;
    }

    internal static void Unload() {
        IL.Celeste.Level.Render -= LevelOnRender;
    }

    private static void LevelOnRender(ILContext il) {
        ILCursor cursor = new ILCursor(il);

        if (!cursor.TryGotoNextBestFit(MoveType.After,
            i => i.MatchCallvirt<Game>("get_GraphicsDevice"),
            i => i.MatchLdarg0(),
            i => i.MatchLdfld<Level>("BackgroundColor"),
            i => i.MatchCallvirt<GraphicsDevice>("Clear"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }

        // MoveType.After leaves the cursor past Clear; stepping back one puts the delegate between
        // loading the color and the call, so it filters the argument.
        cursor.Index--;
        cursor.EmitDelegate(TransparencyColor);

        // Searched onward from the first splice; if it fails, that splice stays in place.
        if (!cursor.TryGotoNextBestFit(MoveType.After,
            i => i.MatchCallvirt<Game>("get_GraphicsDevice"),
            i => i.MatchCall<Color>("get_Black"),
            i => i.MatchCallvirt<GraphicsDevice>("Clear"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }

        Color TransparencyColor(Color orig) {
            return orig;
        }

        cursor.Index--;
        cursor.EmitDelegate(TransparencyColor);
    }
}
