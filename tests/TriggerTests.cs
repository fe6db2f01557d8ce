/*
 * Enters a room that holds the player and one or more WhereAmI triggers or cutscenes, moves the
 * player with Walk, steps frames, then reads back level, session, audio, window and draw-call
 * state. Walking back out of a trigger checks what is undone on leave. Walking in a second time
 * checks what fires only once. The lock file, module hooks, settings and skybox scaling are put
 * back in finally blocks or after the last check.
 */
using System.Reflection;
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Celeste.Mod.WhereAmI.Triggers;
using Celeste.Mod.WhereAmI.Utils;
using SDL2;

/// <summary>Each trigger in a room on its own, entered by the player walking into it.</summary>
public class TriggerTests : ConfirmHeld {
    /// <summary>The room's player, set walking to x as a scripted move does.</summary>
    internal static Player Walk(Level level, float x) {
        // Every room in these tests places a player, and Walk relies on that.
        Player player = level.Tracker.GetEntity<Player>();
        // DummyWalkTo runs as a coroutine on the player, so the call returns at once and the walk
        // only advances as frames are stepped.
        player.Add(new Coroutine(player.DummyWalkTo(x)));
        return player;
    }

    /// <summary>
    /// Reads SDL's shown flag on the game window, which the error trigger clears while its box is
    /// up.
    /// </summary>
    private static bool Shown() => (SDL.SDL_GetWindowFlags(Window) & (uint) SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN) != 0;

    [Fact]
    public void CameraZoomsToTheFirstNodeOnEnterAndBackOnLeave() {
        // The trigger spans x 40 to 80, so walking to 60 lands inside it and walking to 120 leaves
        // it.
        EntityData zoom = Host.Place("WhereAmI/CameraZoomTrigger", 40, 120, 40, 40, ("zoomAmount", 2f));
        // The first node becomes the zoom focus point expected once the player is inside.
        zoom.Nodes = [new Vector2(60, 100)];
        Level level = Host.Enter(Host.Place("player", 20, 160), zoom);
        Walk(level, 60);
        Host.Step(60);
        Assert.Equal((2f, new Vector2(60, 100)), (level.Zoom, level.ZoomFocusPoint));
        Walk(level, 120);
        // Zoom returns to 1 over several frames, so this waits for it instead of checking once.
        Host.StepUntil(() => level.Zoom == 1f, 90);
    }

    [Fact]
    public void RetryIsOffInsideAndInRoomB00PauseIsLockedToo() {
        // The same trigger runs in two rooms because only b-00 also locks pause.
        foreach (string room in new[] { "a-00", "b-00" }) {
            Level level = Host.Enter(room, Host.Place("player", 20, 160), Host.Place("WhereAmI/DisableRetryTrigger", 40, 120, 40, 40));
            Walk(level, 60);
            Host.Step(60);
            // Inside, retry is off in both rooms and pause is locked only in b-00; after leaving,
            // both are back to normal.
            Assert.Equal((false, room == "b-00"), (level.CanRetry, level.PauseLock));
            Walk(level, 120);
            Host.Step(90);
            Assert.Equal((true, false), (level.CanRetry, level.PauseLock));
        }
    }

    [Fact]
    public void EndingSetsItsFlagsThenUnloadsTheModWritesTheLockFileAndGoesToTheMainMenu() {
        Level level = Host.Enter(Host.Place("player", 20, 160), Host.Place("WhereAmI/EndingCutscene", 40, 120, 40, 40));
        Player player = Walk(level, 60);
        try {
            // The whole ending plays out without input and finishes in an OverworldLoader set to
            // open the main menu.
            Assert.Equal(Overworld.StartMode.MainMenu, Host.StepUntil(() => Engine.Scene as OverworldLoader, 1800).StartMode);
            Assert.Superset(new HashSet<string> { "over", "shatterflash" }, level.Session.Flags);
            // The ending's scripted walk leaves the player between x 368 and 380.
            Assert.InRange(player.X, 368f, 380f);
            Assert.Contains(Audio.Played, e => e.Path == "event:/WhereAmI/windowshatter");
            // The lock file may appear a little later, so this polls for up to five seconds.
            Assert.True(SpinWait.SpinUntil(GlobalUnload.CheckUnloadFile, 5000));
            // The ending also leaves the mountain's far plane at 50, compared to two decimal
            // places.
            Assert.Equal(50f, ModuleTests.MountainFarPlane(), 2);
        } finally {
            // Waits again so the file is deleted only after it has been written, even when an
            // earlier assert failed.
            SpinWait.SpinUntil(GlobalUnload.CheckUnloadFile, 5000);
            GlobalUnload.DeleteUnloadFile();
            // Also drops the lock file's player hook that the ending loaded once more.
            Host.Module.Unload();
            Host.Module.Load();
        }
    }

    [Fact]
    public void ErrorHidesTheWindowAndSilencesTheGameUntilItsBoxIsAnswered() {
        // A known ambience is set first so the test can see it removed and then restored.
        Audio.SetAmbience("event:/test/ambience");
        // The trigger at x 40 is entered on the way to 60; the one at x 80 only on the later walk
        // to 120. In this test, windowMode 2 gives an error box and 7 gives an information box.
        Level level = Host.Enter(Host.Place("player", 20, 160),
            Host.Place("WhereAmI/ErrorTrigger", 40, 120, 10, 40, ("title", "t"), ("message", "whoami_belonging_house"), ("flag", "error"), ("windowMode", 2)),
            Host.Place("WhereAmI/ErrorTrigger", 80, 120, 10, 40, ("flag", "other"), ("windowMode", 7)));
        Walk(level, 60);
        Host.StepUntil(() => !Shown(), 60);
        // Read while the window is hidden, before the flag has been set.
        Assert.Equal((0f, "event:/none"), (Audio.MusicParams["fade"], Audio.GetEventName(Audio.CurrentAmbienceEventInstance)));
        Host.StepUntil(() => level.Session.GetFlag("error"), 3);
        // Within three steps of the window hiding, the flag is set and the window, music fade and
        // earlier ambience are all back.
        Assert.Equal((true, 1f, "event:/test/ambience"), (Shown(), Audio.MusicParams["fade"], Audio.GetEventName(Audio.CurrentAmbienceEventInstance)));
        SDL.SDL_MessageBoxData box = MessageBoxes.Shown[^1];
        // The message field holds a dialog key, and the box shows that key's text, not the key
        // itself.
        Assert.Equal(("t", "This house was never mine.", SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR), (box.title, box.message, box.flags));
        Walk(level, 120);
        Host.StepUntil(() => level.Session.GetFlag("other"), 90);
        Assert.Equal(SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_INFORMATION, MessageBoxes.Shown[^1].flags);
    }

    [Fact]
    public void WindowGoesWindowedAtScaleFourAndCentredRaisingSilentVolumesTheFirstTimeOnly() {
        Settings saved = Settings.Instance;
        // Fullscreen with both volumes at 0 is the state the trigger is expected to change.
        Settings.Instance = new Settings { Fullscreen = true, MusicVolume = 0, SFXVolume = 0 };
        // Clears the trigger's private static ResetVolume so the first-time volume raise happens
        // here even if another test ran the trigger earlier.
        typeof(ModifyWindowTrigger).GetField("ResetVolume", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        // Moves the window to the corner so the centring can be seen.
        SDL.SDL_SetWindowPosition(Window, 0, 0);
        try {
            Level level = Host.Enter(Host.Place("player", 20, 160), Host.Place("WhereAmI/ModifyWindowTrigger", 40, 120, 40, 40));
            Walk(level, 60);
            Host.Step(60);
            SDL.SDL_GetWindowPosition(Window, out int x, out int y);
            SDL.SDL_GetWindowSize(Window, out int w, out int h);
            Assert.Equal((false, 4, SpeedrunType.Off, 1, 1, 0.1f), (Settings.Instance.Fullscreen, Settings.Instance.WindowScale,
                Settings.Instance.SpeedrunClock, Settings.Instance.MusicVolume, Settings.Instance.SFXVolume, Audio.MusicVolume));
            // Scale 4 gives 1280 by 720, and centring that on the 1024 by 768 screen this test
            // expects puts the window at (-128, 24).
            Assert.Equal((1280, 720, (1024 - 1280) / 2, (768 - 720) / 2), (w, h, x, y));
            // Zeroing music and entering again shows the volume raise happens only the first time.
            Settings.Instance.MusicVolume = 0;
            Walk(level, 120);
            Host.Step(90);
            Walk(level, 60);
            Host.Step(60);
            Assert.Equal(0, Settings.Instance.MusicVolume);
        } finally {
            // Restores the saved settings and reapplies their volumes, since the trigger pushed
            // its own volume into the audio engine.
            Settings.Instance = saved;
            saved.ApplyMusicVolume();
            saved.ApplySFXVolume();
        }
    }

    [Fact]
    public void OverworldCutsceneWaitsForConfirmThenTalksWalksOffAndFalls() {
        // Confirm starts released so the cutscene can be seen waiting for it.
        Input.MenuConfirm.Pressed = false;
        // Passes a snow renderer in through the static TransitionSnow so the cutscene's fade can
        // be checked on this instance.
        HiresSnow snow = TheEvilFuckedUpFakeMenu.TransitionSnow = new HiresSnow();
        Level level = Host.Enter(Host.Place("player", 20, 160), Host.Place("WhereAmI/OverworldCutscene", 40, 120, 40, 40));
        Player player = Walk(level, 60);
        Host.Step(300);
        // After 300 steps without confirm, the player faces right, pause is locked and no textbox
        // has opened.
        Assert.Equal((Facings.Right, true, 0), (player.Facing, level.PauseLock, level.Tracker.GetEntities<Textbox>().Count));
        Input.MenuConfirm.Pressed = true;
        Host.StepUntil(() => Engine.Scene is OverworldNextFall, 2400);
        // Resets skybox scaling once the fall is reached, so later tests start without it.
        TheEvilFuckedUpFakeMenu.ScaleSkybox = false;
        Assert.Equal("Celeste (you don't belong here.)", SDL.SDL_GetWindowTitle(Window));
        Assert.InRange(player.X, 240f, 252f);
        // The carried-in snow has faded below zero and the static hand-off has been cleared.
        Assert.True(snow.Alpha < 0f && TheEvilFuckedUpFakeMenu.TransitionSnow == null);
        // With no snow carried in, the cutscene still ends in the fall.
        Walk(Host.Enter(Host.Place("player", 20, 160), Host.Place("WhereAmI/OverworldCutscene", 40, 120, 40, 40)), 60);
        Host.StepUntil(() => Engine.Scene is OverworldNextFall, 2400);
        TheEvilFuckedUpFakeMenu.ScaleSkybox = false;
    }

    [Fact]
    public void PhotographyWithAFlagBurstsForAQuarterSecondThenSetsIt() {
        Level level = Host.Enter(Host.Place("player", 20, 160), Host.Place("WhereAmI/PhotographyTransition", 40, 120, 40, 40, ("flag", "photo")));
        Walk(level, 60);
        // Glitch rising above zero marks the start of the burst.
        Host.StepUntil(() => Glitch.Value > 0f, 60);
        // The flag is still unset 12 steps after the burst starts and must be set within 6 more,
        // so the burst lasts between 12 and 18 steps.
        Host.Step(12);
        Assert.False(level.Session.GetFlag("photo"));
        Host.StepUntil(() => level.Session.GetFlag("photo"), 6);
        // Glitch is back to 0 and the scene is still the same level.
        Assert.Equal((0f, level), (Glitch.Value, Engine.Scene));
        Assert.Equal("event:/WhereAmI/wnoise", Audio.Played[^1].Path);
    }

    [Fact]
    public void SoundsPlayWithTheirParameterOnceAnInstanceOrOnceASession() {
        // Kept in a variable because its ID is needed to check the session records below.
        EntityData once = Host.Place("WhereAmI/PlaySoundTrigger", 120, 120, 10, 40, ("eventName", "event:/test/onlyonce"), ("onlyOnce", true));
        Level level = Host.Enter(Host.Place("player", 20, 160), once,
            Host.Place("WhereAmI/PlaySoundTrigger", 40, 120, 10, 40, ("eventName", "event:/test/param"), ("parameterName", "fade"), ("parameterValue", 0.5f)),
            Host.Place("WhereAmI/PlaySoundTrigger", 80, 120, 10, 40, ("eventName", "event:/test/oneuse"), ("oneUse", true)));
        // Walking right to 160 and then back to 20 crosses each of the three triggers at x 40, 80
        // and 120 twice.
        Walk(level, 160);
        Host.Step(150);
        Walk(level, 20);
        Host.Step(150);
        ILookup<string, FMOD.Studio.EventInstance> played = Audio.Played.ToLookup(e => e.Path);
        Assert.All(played["event:/test/param"], e => Assert.Equal(0.5f, e.Parameters["fade"]));
        // The oneUse trigger stops after its first play, while onlyOnce plays on both crossings;
        // what onlyOnce adds is the session record checked next.
        Assert.Equal((2, 1, 2), (played["event:/test/param"].Count(), played["event:/test/oneuse"].Count(), played["event:/test/onlyonce"].Count()));
        EntityID id = new("a-00", once.ID);
        // The entity ID pairs room a-00 with the placement's ID; it is both listed in DoNotLoad
        // and mirrored as a session flag.
        Assert.True(level.Session.DoNotLoad.Contains(id) && level.Session.GetFlag("DoNotLoad" + id));
    }

    [Fact]
    public void OneScreenMeltAtATimeFallsInColumnsFromASnapshotAndEndsByItself() {
        Level level = Host.Enter(Host.Place("player", 20, 160), Host.Place("WhereAmI/SonaflekiTrigger", 40, 120, 10, 40));
        // Matched by type name; the query is lazy, so each use reads the level's current entities.
        IEnumerable<Entity> melts = level.Entities.Where(e => e.GetType().Name == "ScreenMelt");
        // Remembers how many sounds were already played so only this test's sounds are counted at
        // the end.
        int played = Audio.Played.Count;
        Walk(level, 60);
        Host.StepUntil(melts.Any, 60);
        List<Microsoft.Xna.Framework.Graphics.GraphicsCall> calls = Engine.Instance.GraphicsDevice.Calls;
        // The melt starts by copying the level buffer into the whoami-melt-rt snapshot target.
        Assert.Contains(calls, c => c.Target?.Name == "whoami-melt-rt" && c.Texture == GameplayBuffers.Level.Target);
        Host.Step(30);
        // Walking back across the trigger while the melt is still running must not start a second
        // melt.
        Walk(level, 20);
        Host.Step(60);
        // Exactly 60 draws of 32-pixel-wide source columns reach whoami-meltdraw-rt among the
        // recorded calls.
        Assert.Equal(60, calls.Count(c => c.Target?.Name == "whoami-meltdraw-rt" && c.Source.Width == 32));
        Assert.Single(melts);
        // The melt removes itself within 200 steps with no further input.
        Host.StepUntil(() => !melts.Any(), 200);
        // Exactly one sonafleki sound since the earlier count shows that the second crossing
        // started nothing.
        Assert.Single(Audio.Played.Skip(played), e => e.Path == "event:/WhereAmI/sonafleki");
    }
}
