using Monocle;

namespace Celeste.Mod.WhereAmI.Entities;

/// <summary>
/// The mountain renderer made to work inside a level: it holds the mountain model and its camera,
/// and the fake menu's hooks draw the model into the level. The level's own renderer pass leaves
/// it alone, so it is prepared once a frame, by LevelOnBeforeRender.
/// </summary>
public class FakeMountainRenderer : MountainRenderer {
    public override void BeforeRender(Scene scene) { }

    public void BeforeRender(Level level) {
        Model.BeforeRender(level);
    }
}
