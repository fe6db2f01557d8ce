/*
 * A map entity that builds a fake mountain renderer, a 3D snow layer on the mountain's model and a
 * fake title screen, and adds them to the scene in Awake. Hooks installed by Load and removed by
 * Unload do the drawing: the Level.BeforeRender hook and a splice into Level.Render find the first
 * tracked menu entity and, once MountainAdded is set, prepare and draw the mountain and snow.
 * SnowLevelEnterGo parks a HiresSnow in TransitionSnow and switches to LevelEnter; the Scene hooks
 * add and draw that snow in LevelEnter or LevelLoader scenes, and the Level.Render hook draws it
 * over levels.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities;

[CustomEntity("WhereAmI/TheEvilFuckedUpFakeMenu")]
public class TheEvilFuckedUpFakeMenu : Entity {
    // to render in LevelEnter
    public static HiresSnow TransitionSnow = null;
    /// <summary>
    /// Set by SnowLevelEnterGo; the Scene.Begin hook adds TransitionSnow to a LevelEnter or
    /// LevelLoader scene only when this is true and the snow is non-null.
    /// </summary>
    public static bool AddTransitionSnow = false;

    public readonly FakeMountainRenderer Mountain;
    // don't ask me why i added this, it's not even mine
    private readonly EvilSnow3D Snow3D;
    private readonly FakeOuiTitleScreen FakeOuiTitleScreen;

    /// <summary>
    /// Set last in Awake; both render hooks return early while it is false, so the mountain and
    /// snow are not drawn before Awake has added them to the scene.
    /// </summary>
    private bool MountainAdded = false;

    public TheEvilFuckedUpFakeMenu(EntityData data, Vector2 offset) : base(data.Position + offset) {
        SaveData.Instance.LastArea_Safe = AreaKey.Default;

        Mountain = new FakeMountainRenderer();
        
        // Built on Mountain.Model, so Mountain has to be constructed first.
        Snow3D = new EvilSnow3D(Mountain.Model);
        
        FakeOuiTitleScreen = new FakeOuiTitleScreen(this);
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);

        scene.Add(Mountain);
        // Takes over the snow carried from the menu, when one was carried; Removed clears the
        // static so a later level starts without it.
        if (TransitionSnow != null) scene.Add(TransitionSnow);
        scene.Add(Snow3D);

        scene.Add(FakeOuiTitleScreen);
        FakeOuiTitleScreen.Add(new Coroutine(FakeOuiTitleScreen.Enter()));
        

        MountainAdded = true;
    }

    public override void Removed(Scene scene) {
        base.Removed(scene);
        TransitionSnow = null;
    }

    public static void SnowLevelEnterGo(Session session, bool fromSaveData, HiresSnow snow) {
        AddTransitionSnow = true;
        
        // yes i am being serious right now, no this wasn't copy and paste
        LevelEnter levelEnter = new LevelEnter(session, fromSaveData);
        TransitionSnow = snow;
        // Both statics are set before the scene switch, so the Scene.Begin and Scene.Render hooks
        // can find the snow once LevelEnter is the scene.
        Engine.Scene = levelEnter;
    }

    internal static void Load() {
        On.Celeste.Level.BeforeRender += LevelOnBeforeRender;
        IL.Celeste.Level.Render += IlLevelOnRender;
        On.Celeste.Level.Render += LevelOnRender;
        On.Monocle.Scene.Render += SceneOnRender;
        On.Monocle.Scene.Begin += SceneOnBegin;
        IL.Celeste.MountainModel.BeforeRender += MountainModelOnBeforeRender;
        On.Celeste.Skybox.Draw += SkyboxOnDraw;
        On.Celeste.Ring.Draw += RingOnDraw;
    }

    internal static void Unload() {
        On.Celeste.Level.BeforeRender -= LevelOnBeforeRender;
        IL.Celeste.Level.Render -= IlLevelOnRender;
        On.Celeste.Level.Render -= LevelOnRender;
        On.Monocle.Scene.Render -= SceneOnRender;
        On.Monocle.Scene.Begin -= SceneOnBegin;
        IL.Celeste.MountainModel.BeforeRender -= MountainModelOnBeforeRender;
        On.Celeste.Skybox.Draw -= SkyboxOnDraw;
        On.Celeste.Ring.Draw -= RingOnDraw;
    }

    // SCALE SKYBOX!!!! SO IMPORTANT
    // STRONK 1!!! YES PLZ + AGAIN
    public static bool ScaleSkybox = false;

    /// <summary>
    /// With ScaleSkybox set, ring geometry is moved up 50 on Y, then Y is doubled, then the
    /// caller's matrix applies: a point at y = 0 becomes y = 100 before that matrix.
    /// </summary>
    private static void RingOnDraw(On.Celeste.Ring.orig_Draw orig, Ring self, Matrix matrix, RasterizerState rstate, float alpha) {
        Matrix scaled = Matrix.CreateTranslation(0f, 50f, 0f) *
                        Matrix.CreateScale(1, 2, 1) *
                        matrix;
        orig(self, ScaleSkybox ? scaled : matrix, rstate, alpha);
    }

    private static void SkyboxOnDraw(On.Celeste.Skybox.orig_Draw orig, Skybox self, Matrix matrix, Color color) {
        // Doubles Y before the caller's matrix when ScaleSkybox is set, so y = 10 becomes 20;
        // otherwise the matrix passes through unchanged.
        Matrix scaled = Matrix.CreateScale(1, 2, 1) * matrix;
        orig(self, ScaleSkybox ? scaled : matrix, color);
    }

    private static void MountainModelOnBeforeRender(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        
        // Matches a float conversion, a division and two float constants, the second being 50; the
        // cursor lands after the 50, so the delegate takes it off the stack and pushes 200 in its
        // place. On no match the method stays unmodified.
        if (!cursor.TryGotoNextBestFit(MoveType.After,
                i => i.MatchConvR4(),
                i => i.MatchDiv(),
                i => i.MatchLdcR4(out _),
                i => i.MatchLdcR4(50))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }

        cursor.EmitDelegate(FarPlane);
        return; float FarPlane(float orig) => 200; // funny
    }
    private static void SceneOnRender(On.Monocle.Scene.orig_Render orig, Scene self) {
        // Draws the carried snow before the scene's own Render, only in LevelEnter or LevelLoader
        // scenes.
        if (self is LevelEnter or LevelLoader && TransitionSnow != null)
            TransitionSnow?.Render(self);
        orig(self);
    }
    private static void SceneOnBegin(On.Monocle.Scene.orig_Begin orig, Scene self) {
        if (self is LevelEnter or LevelLoader && TransitionSnow != null && AddTransitionSnow)
            self.Add(TransitionSnow);
        orig(self);
    }
    private static void LevelOnRender(On.Celeste.Level.orig_Render orig, Level self) {
        // After the level has rendered, the carried snow is drawn on top; nothing happens once
        // TransitionSnow is null.
        orig(self);
        TransitionSnow?.Render(self);
    }
    private static void IlLevelOnRender(ILContext il) {
        ILCursor cursor = new ILCursor(il);

        // The splice point is right after the graphics device's viewport is set to
        // Engine.Viewport; ldarg.0 pushes the Level so RenderMountain draws into it from there.
        if (!cursor.TryGotoNextBestFit(MoveType.After,
                i => i.MatchCall<Engine>("get_Instance"),
                i => i.MatchCallvirt<Game>("get_GraphicsDevice"),
                i => i.MatchCall<Engine>("get_Viewport"),
                i => i.MatchCallvirt<GraphicsDevice>("set_Viewport"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }

        void RenderMountain(Level level) {
            List<Entity> list = level.Tracker.GetEntitiesTrackIfNeeded<TheEvilFuckedUpFakeMenu>();
            if (list == null || list.Count == 0) return;
            if (list[0] is not TheEvilFuckedUpFakeMenu menu) return;
            if (!menu.MountainAdded) return;
            level.BackgroundColor = Color.Transparent;
            menu.Mountain?.Render(level);
            menu.Snow3D?.Render();
        }

        cursor.EmitLdarg0();
        cursor.EmitDelegate(RenderMountain);
    }
    
    /// <summary>
    /// Runs after the level's own BeforeRender, with the same checks as RenderMountain, so the
    /// mountain is prepared only when it will be drawn.
    /// </summary>
    private static void LevelOnBeforeRender(On.Celeste.Level.orig_BeforeRender orig, Level self) {
        orig(self);
        List<Entity> list = self.Tracker.GetEntitiesTrackIfNeeded<TheEvilFuckedUpFakeMenu>();
        if (list == null || list.Count == 0) return;
        if (list[0] is not TheEvilFuckedUpFakeMenu menu) return;
        if (!menu.MountainAdded) return;
        menu.Mountain?.BeforeRender(self);
    }
}
