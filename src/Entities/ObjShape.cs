using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities;

/// <summary>
/// Shows a 3D shape loaded from an OBJ model of the mod's content; the model attribute is its path
/// there. The Level.Render hook draws every shape each frame, at its place in the level.
/// </summary>
[CustomEntity("WhereAmI/ObjShape")]
[Tracked]
public class ObjShape : Entity {
    private readonly ObjModel Model;

    public ObjShape(EntityData data, Vector2 offset) : base(data.Position + offset) {
        if (Everest.Content.TryGet(data.Attr("model"), out ModAsset asset)) {
            Model = ObjModel.Create(asset.File);
        } else {
            Logger.Log(LogLevel.Error, "DEBUG", "Failed loading model " + data.Attr("model"));
        }
    }

    internal static void Load() {
        On.Celeste.Level.Render += LevelOnRender;
    }

    internal static void Unload() {
        On.Celeste.Level.Render -= LevelOnRender;
    }

    private static void LevelOnRender(On.Celeste.Level.orig_Render orig, Level self) {
        orig(self);
        List<Entity> shapes = self.Tracker.GetEntities<ObjShape>();
        foreach (Entity entity in shapes) {
            if (entity is not ObjShape { Model: not null } shape) continue;
            // The shape turns slowly about its vertical axis, placed where it is on screen.
            Vector2 screen = self.WorldToScreen(shape.Position);
            Matrix world = Matrix.CreateRotationY(self.TimeActive) * Matrix.CreateTranslation(screen.X, screen.Y, 0f);
            shape.Model.Draw(world);
        }
    }
}
