/*
 * Drives the intro from a fresh GameLoader and the level-exit paths through the test host. The
 * intro depends on two files: the global unload lock file, and the save for slot -10731033. With
 * the lock file present, the intro ends in a silent EndingScene that draws red text. Without it, a
 * missing save is created for the overworld, while an existing save is resumed into its stored
 * session. The exit test checks that a restart keeps the window visible, while save-and-quit hides
 * it and raises Exiting once after a short delay.
 */
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Celeste.Mod.WhereAmI.Utils;
using SDL2;

public class TitleTests {
    /// <summary>
    /// Installs a new GameLoader as the current scene and returns it through loader so the snow it
    /// owns can be checked, then steps frames until the scene becomes a T.
    /// </summary>
    private static T Intro<T>(out GameLoader loader) where T : Scene {
        Engine.Scene = loader = new GameLoader();
        return Host.StepUntil(() => Engine.Scene as T);
    }

    [Fact]
    public void IntroEndsInSilenceWithTheLockFileElseCreatesOrResumesTheBelongingSave() {
        string save = Path.Combine(UserIO.SavePath, SaveData.GetFilename(-10731033) + ".celeste");
        File.Delete(save);
        GlobalUnload.CreateUnloadFile();
        // Waits up to five seconds until the lock file can be seen, before the intro is started.
        SpinWait.SpinUntil(GlobalUnload.CheckUnloadFile, 5000);
        try {
            Intro<EndingScene>(out _);
            // One more frame is stepped so the EndingScene has updated and drawn before audio and
            // draw calls are read.
            Host.Step();
            Assert.Equal(("event:/none", "event:/none"), (Audio.CurrentMusic, Audio.GetEventName(Audio.CurrentAmbienceEventInstance)));
            Assert.Contains(Engine.Instance.GraphicsDevice.Calls, c => c.Text == "I don't belong here." && c.Color == Color.Red);
        } finally {
            GlobalUnload.DeleteUnloadFile();
        }
        try {
            LevelEnter enter = Intro<LevelEnter>(out GameLoader loader);
            Assert.Equal(("I don't belong here.", -10731033, false, false), (SaveData.Instance.Name, SaveData.Instance.FileSlot, SaveData.Instance.AssistMode, SaveData.Instance.VariantMode));
            Assert.Equal("whoami/whereami/overworld", enter.Session.Area.SID);
            // The same snow renderer is carried from the loader into LevelEnter and then into the
            // LevelLoader that follows.
            Assert.Contains(loader.Snow, enter.RendererList.Renderers);
            Assert.Contains(loader.Snow, Host.StepUntil(() => Engine.Scene as LevelLoader).RendererList.Renderers);

            // Storing a session in the Gallery area shows that an existing save is resumed rather
            // than recreated.
            UserIO.Save(SaveData.GetFilename(-10731033), new SaveData { CurrentSession = new Session(Areas.Gallery) });
            Assert.Equal("whoami/whereami/gallery", Intro<LevelEnter>(out _).Session.Area.SID);
        } finally {
            File.Delete(save);
            // Clears the static snow hand-off so the loader's snow does not reach later tests.
            TheEvilFuckedUpFakeMenu.TransitionSnow = null;
            TheEvilFuckedUpFakeMenu.AddTransitionSnow = false;
        }
    }

    [Fact]
    public void SaveAndQuitHidesTheWindowAndExitsHalfASecondLaterWhileARestartOnlyReloads() {
        Level level = Host.Enter(Host.Place("player", 100, 160));
        int exited = 0;
        EventHandler<EventArgs> exit = (_, _) => exited++;
        Engine.Instance.Exiting += exit;
        try {
            Engine.Scene = new LevelExit(LevelExit.Mode.Restart, level.Session);
            // A restart counts as done once a different Level object is the current scene.
            Host.StepUntil(() => Engine.Scene != level && Engine.Scene is Level, 60);
            Assert.Equal(0u, SDL.SDL_GetWindowFlags(Engine.Instance.Window.Handle) & (uint) SDL.SDL_WindowFlags.SDL_WINDOW_HIDDEN);
            Engine.Scene = new LevelExit(LevelExit.Mode.SaveAndQuit, level.Session);
            Host.StepUntil(() => Engine.Scene is SaveQuitScene);
            Assert.NotEqual(0u, SDL.SDL_GetWindowFlags(Engine.Instance.Window.Handle) & (uint) SDL.SDL_WindowFlags.SDL_WINDOW_HIDDEN);
            // Exiting must not fire within 25 steps but must have fired exactly once after 35,
            // which brackets the half-second delay.
            Host.Step(25);
            Assert.Equal(0, exited);
            Host.Step(10);
            Assert.Equal(1, exited);
        } finally {
            Engine.Instance.Exiting -= exit;
            // Shows the window again even if an assert failed, so later tests start with it
            // visible.
            SDL.SDL_ShowWindow(Engine.Instance.Window.Handle);
        }
    }
}
