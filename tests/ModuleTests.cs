/*
 * Checks that the module loads beside allowed modules and refuses beside a foreign one. The
 * mountain projection's far plane shows whether its hooks act: 200 with them and 50 without. For a
 * foreign module, and for one whose metadata is null, Load must throw IncorrectDependencyException
 * with no hook left acting. As a result the lock file no longer removes the player.
 */
using Celeste.Mod;
using Celeste.Mod.WhereAmI;
using Celeste.Mod.WhereAmI.Utils;
using Microsoft.Xna.Framework.Graphics;

public class ModuleTests {
    private class ForeignModule : EverestModule {
        public override void Load() { }
        public override void Unload() { }
    }

    /// <summary>The far plane of the projection a mountain model renders with.</summary>
    internal static float MountainFarPlane() {
        MountainModel model = new();
        model.BeforeRender(null);
        // Calls are cleared first, so the last mountain draw read back is this model's.
        Engine.Instance.GraphicsDevice.Calls.Clear();
        model.Render();
        Matrix projection = Engine.Instance.GraphicsDevice.Calls.Last(c => c.Kind == "mountain").Matrix;
        // A perspective matrix has M33 = f/(n-f) and M43 = n*f/(n-f), so M33 + 1 = n/(n-f) and M43
        // / (M33 + 1) = f, the far plane.
        return projection.M43 / (projection.M33 + 1f);
    }

    [Fact]
    public void LoadsBesideAllowedModulesWithItsHooksActing() {
        Assert.Contains(Host.Module, Everest.Modules);
        Assert.All(Everest.Modules, m => Assert.NotNull(m.Metadata.Name));
        Assert.Equal(200f, MountainFarPlane(), 2);
    }

    [Fact]
    public void RefusesBesideAForeignModuleAfterRemovingEveryHook() {
        Host.Module.Unload();
        try {
            foreach (EverestModuleMetadata foreign in new[] { new EverestModuleMetadata { Name = "SomeOtherMod" }, null }) {
                // A fresh instance that shares the unloaded module's metadata and settings.
                WhereAmIModule refused = new() { Metadata = Host.Module.Metadata, _Settings = Host.Module._Settings };
                EverestModule other = new ForeignModule { Metadata = foreign };
                Everest.Modules.Add(other);
                try {
                    Assert.Throws<IncorrectDependencyException>(refused.Load);
                } finally {
                    Everest.Modules.Remove(other);
                }
                // Far plane 50 means the refused load left no mountain hook in place.
                Assert.Equal(50f, MountainFarPlane(), 2);
                GlobalUnload.CreateUnloadFile();
                SpinWait.SpinUntil(GlobalUnload.CheckUnloadFile, 5000);
                try {
                    Level level = Host.Enter(Host.Place("player", 100, 160));
                    Host.Step(3);
                    Assert.NotNull(level.Tracker.GetEntity<Player>());
                } finally {
                    GlobalUnload.DeleteUnloadFile();
                }
            }
        } finally {
            // Whatever happened, a new instance is loaded to put the hooks back.
            WhereAmIModule restored = new() { Metadata = Host.Module.Metadata, _Settings = Host.Module._Settings };
            restored.Load();
        }
    }
}
