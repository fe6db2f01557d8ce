/*
 * Drives the mod's cutscenes by entering a room whose event trigger starts one, then steps frames
 * until no CutsceneEntity is left and checks the player's place, state, locks, flags, sounds and
 * window title. Play is the shared path: it builds the room, walks the player right only when the
 * trigger starts away from x 0, then waits for the cutscene to begin and to end. The ConfirmHeld
 * base holds confirm from construction to Dispose, so textboxes advance on their own. The
 * window-shake test instead runs the shake coroutine on a level's helper entity and samples the
 * window position each frame.
 */
using Celeste.Mod.WhereAmI.Utils;
using SDL2;

/// <summary>Each cutscene started by an event trigger under the player, run to its end.</summary>
public class CutsceneTests : ConfirmHeld {
    /// <summary>A trigger starting right of the player is walked into.</summary>
    private static (Level, Player) Play(string id, float playerY, int triggerX = 0, params EntityData[] more) {
        // The trigger spans from triggerX to the room's right edge at 320. With triggerX 0 it
        // already covers the player at x 40; with 60 the player must walk into it.
        Level level = Host.Enter([Host.Place("player", 40, playerY), Host.Place("eventTrigger", triggerX, 0, 320 - triggerX, 160, ("event", "WhereAmI/" + id)), ..more]);
        // Math.Sign gives 0 when the trigger starts at 0, so there is no walking, and 1 otherwise,
        // which pushes the player right.
        Input.MoveX.Value = Math.Sign(triggerX);
        try {
            // A trigger that already overlaps the player must start a cutscene within 3 frames;
            // one the player walks to gets 60. The finally resets movement even on a timeout.
            Host.StepUntil(() => level.Entities.OfType<CutsceneEntity>().Any(), triggerX == 0 ? 3 : 60);
        } finally {
            Input.MoveX.Value = 0;
        }
        // Up to 1200 frames for every CutsceneEntity to be removed, meaning the cutscene ran to
        // its end.
        Host.StepUntil(() => !level.Entities.OfType<CutsceneEntity>().Any(), 1200);
        return (level, level.Tracker.GetEntity<Player>());
    }

    [Fact]
    public void BenchWalksToItsNodeSitsAndHandsControlBack() {
        (Level level, Player player) = Play("Bench", 160, 0, Host.Place("cutsceneNode", 120, 160, values: ("nodeName", "bench")));
        Assert.InRange(player.X, 115f, 125f);
        Assert.Equal((Player.StNormal, false, false, "event:/WhereAmI/noiseamb", true), (player.StateMachine.State, player.StateMachine.Locked,
            level.PauseLock, Audio.GetEventName(Audio.CurrentAmbienceEventInstance), level.Session.GetFlag("scribbles")));
    }

    [Fact]
    public void PrologueTempleFallsToTheGroundThenClosesEveryBoxAndHandsControlBack() {
        (Level level, Player player) = Play("Prologue", 60);
        Host.Step();
        Assert.Equal((160f, Player.StNormal, false, true, 0), (player.Y, player.StateMachine.State, level.PauseLock,
            level.Session.GetFlag("corruptionOver"), level.Tracker.GetEntities<Textbox>().Count));
    }

    [Fact]
    public void SkyRunsThroughItsFlagsTitlesAndSoundsToTheEnd() {
        (Level level, Player player) = Play("Sky", 160, 60);
        Assert.Equal(160f, player.Y);
        Assert.InRange(player.X, 56f, 70f);
        // Every listed flag must be set; other flags may also be present.
        Assert.Superset(new HashSet<string> { "sky", "sky2", "sky3", "fgGlitch", "skycutsceneOver" }, level.Session.Flags);
        Assert.Equal(("(do you remember?)", "event:/none", "event:/WhereAmI/noiseamb", false, true, Player.StNormal), (SDL.SDL_GetWindowTitle(Window),
            Audio.CurrentMusic, Audio.GetEventName(Audio.CurrentAmbienceEventInstance), level.PauseLock, player.Visible, player.StateMachine.State));
    }

    [Fact]
    public void MoonwalkWalksThirtyTwoRightFacingLeftThenUnlocksPause() {
        (Level level, Player player) = Play("Moonwalk", 160);
        Assert.InRange(player.X, 68f, 76f);
        Assert.Equal((false, Player.StNormal, Facings.Left), (level.PauseLock, player.StateMachine.State, player.Facing));
    }

    [Fact]
    public void WindowShakeJittersWithAGrowingRangeThenReturnsToCentre() {
        // The shake lasts 0.5 s as a coroutine on the helper entity, so it only advances when
        // frames are stepped.
        Coroutine shake = new(WindowUtils.WindowShakeRoutine(0.5f));
        Host.Enter().HelperEntity.Add(shake);
        SDL.SDL_GetWindowSize(Window, out int width, out _);
        List<int> offsets = [];
        for (int frame = 0; frame < 60 && !shake.Finished; frame++) {
            Host.Step();
            SDL.SDL_GetWindowPosition(Window, out int x, out _);
            // Horizontal distance from the position centred on a 1024-wide display.
            offsets.Add(Math.Abs(x - (1024 - width) / 2));
        }
        Assert.Equal(0, offsets[^1]);
        // The first three samples stay within 1 px and the peak is 2 to 6 px, which shows the
        // range growing.
        Assert.True(offsets.Take(3).Max() <= 1 && offsets.Max() is > 1 and <= 6);
    }
}
