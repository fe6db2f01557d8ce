/*
 * Runs four scripted scenes, each started by a map event through the CustomEvent attribute. Each
 * OnBegin starts a coroutine that finds the tracked Player, puts it in a scripted state and sets
 * the level's PauseLock. The coroutine then steps through waits, dialog, audio, session flags and
 * window-title changes, and finishes with EndCutscene. Bench and Prologue undo the player state
 * and the pause lock in OnEnd. Sky and WalkBackwards leave OnEnd empty and release PauseLock
 * inside their own coroutines.
 */
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using static Celeste.Mod.WhereAmI.Imports.Imports;
using Celeste.Mod.WhereAmI.Utils;

namespace Celeste.Mod.WhereAmI.CutscenesButInANewFolderBecauseILearnedHowEventsWorkNowWowYouCanSeeTheCodeDegradeInQualityTheMoreIWorkOnThis;

/// <summary>
/// Walks the player to the "bench" node, hops and crouches facing right, and shows one dialog. It
/// then starts noise ambience, shakes the window and sets the "scribbles" flag.
/// </summary>
[CustomEvent("WhereAmI/Bench")]
public class BenchCutscene : CutsceneEntity
{
    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Cutscene(level)));
    }

    IEnumerator Cutscene(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) yield break;
        
        player.ForceCameraUpdate = true;
        // The dummy state is used so DummyWalkTo and the scripted animations can drive the player.
        player.StateMachine.State = Player.StDummy;
        player.StateMachine.Locked = true;

        // PauseLock keeps the pause menu from opening while the scene plays.
        level.PauseLock = true;

        var node = CutsceneNode.Find("bench");

        // Only the node's X is used, so the player walks horizontally to it at their current
        // height.
        yield return player.DummyWalkTo(node.X);
        player.Jump();
        // AutoJump acts as if the jump button stays held, for up to the 1.5 s timer.
        player.AutoJump = true;
        player.AutoJumpTimer = 1.5f;
        yield return 1f;
        // Auto animation is switched off so the dummy's own idle or walk animation does not
        // replace the duck sprite played next.
        player.DummyAutoAnimate = false;
        player.Sprite.Play("duck");
        yield return 0.1f;
        player.Facing = Facings.Right;
        yield return Textbox.Say("whoami_belonging_nobody");
        yield return 0.2f;
        Audio.SetAmbience("event:/WhereAmI/noiseamb", true);

        // Waits for the window shake routine from WindowUtils, run with 0.5, before the flag is
        // set.
        yield return WindowUtils.WindowShakeRoutine(0.5f);
        level.Session.SetFlag("scribbles", true);
        yield return 0.05f;
        // Auto animation is switched back on before ending, so the player animates normally again.
        player.DummyAutoAnimate = true;
        EndCutscene(level);
        // The OnEnd in this class restores the normal state, releases the lock and unpauses.
        EndCutscene(level);
    }

    public override void OnEnd(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) return;
        player.StateMachine.State = Player.StNormal;
        player.StateMachine.Locked = false;

        level.PauseLock = false;
        
    }
}
[CustomEvent("WhereAmI/Prologue")]
public class PrologueCutscene : CutsceneEntity
{
    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Cutscene(level)));
    }

    /// <summary>
    /// Builds a Textbox directly so that each box can get its own RenderOffset and auto-continue
    /// setting. It records the box in boxes so the caller can close it later and adds it to the
    /// current scene. The coroutine finishes once the box is no longer Opened. A zero position
    /// keeps the default offset.
    /// </summary>
    static IEnumerator CustomTextSay(string dialog, Vector2 position, bool auto, List<Textbox> boxes, params Func<IEnumerator>[] events)
    {
        Textbox textbox = new Textbox(dialog, events);
        if (position != Vector2.Zero)

        {
            textbox.RenderOffset = position;
        }
        textbox.autoPressContinue = auto;
        boxes.Add(textbox);
        Engine.Scene.Add(textbox);
        while (textbox.Opened)
        {
            yield return null;
        }
    }
    
    IEnumerator Cutscene(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) yield break;
        
        player.ForceCameraUpdate = true;
        // Lets the player drop in the temple-fall state. The wait loop that follows spins each
        // frame until that state changes on its own, and only then switches to dummy.
        player.StateMachine.State = Player.StTempleFall;
        player.StateMachine.Locked = false;

        level.PauseLock = true;
        while (player.StateMachine.State == Player.StTempleFall) yield return null;
        player.StateMachine.State = Player.StDummy;
        player.DummyAutoAnimate = false;
        player.Sprite.Play("tiredStill");
        yield return 2f;
        yield return Textbox.Say("whoami_belonging_fallentoofar");
        yield return 1f;
        
        // Fifteen boxes are spawned 0.1 s apart without waiting for any of them to close. Their Y
        // offset is 120 + (i*240 % 1080), which repeats every 9 boxes. For example, i=5 gives 1200
        // % 1080 = 120, so y = 240.
        List <Textbox> list = [];
        for (int i = 0; i < 15; i++)
        {
            Vector2 position = new(0, 120f + (i * 240 % 1080));
            Add(new Coroutine(CustomTextSay("whoami_belonging_fallentoofar2", position, false, list)));
            yield return 0.1f;
        }
        // The one-argument SetFlag sets the flag to true.
        level.Session.SetFlag("corruptionOver");
        // Closes any boxes still open after about 1.5 s of spawning; the property pattern also
        // skips null entries.
        foreach (var dialog in list)
        {
            if (dialog is { Opened: true })
            {
                dialog.Close();
            }
        }
        list.Clear();
        EndCutscene(level);
        EndCutscene(level);
    }

    public override void OnEnd(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) return;
        player.StateMachine.State = Player.StNormal;
        player.StateMachine.Locked = false;

        level.PauseLock = false;
    }
}
/// <summary>
/// Silences all audio, hides the player and walks through a timed run of sky flags and window
/// titles. It then drops the player into temple fall and shows dialog that can switch on a glitch.
/// </summary>
[CustomEvent("WhereAmI/Sky")]
public class SkyCutscene : CutsceneEntity
{
    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Cutscene(level)));
    }
    
    IEnumerator Cutscene(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) yield break;
        
        player.ForceCameraUpdate = true;
        player.StateMachine.State = Player.StDummy;
        player.StateMachine.Locked = false;

        level.PauseLock = true;

        // Switching music and ambience to the empty event silences both.
        Audio.SetMusic("event:/none",true,true);
        Audio.SetAmbience("event:/none",  true);
        
        
        Audio.Play("event:/WhereAmI/spotlight");
        player.Visible = false;
        // The ?. skips the title change when the imported delegate was never filled.
        HamburgerHelperImports.SetWindowTitle?.Invoke("nothingness.");
        // Timeline: "sky" at 5 s, "sky3" at 9.8 s, then "sky2" at 10 s, when the player reappears.
        yield return 5f;
        level.Session.SetFlag("sky");
        Audio.Play("event:/WhereAmI/spotlight");
        HamburgerHelperImports.SetWindowTitle?.Invoke("a bleeding sky.");
        yield return 4.8f;
        level.Session.SetFlag("sky3");
        yield return 0.2f;
        level.Session.SetFlag("sky2");
        player.Visible = true;
        Audio.Play("event:/WhereAmI/spotlight");
        HamburgerHelperImports.SetWindowTitle?.Invoke("falling forever.");
        player.StateMachine.State = Player.StTempleFall;
        yield return 3f;
        
        // EnableGlitch is passed to the Textbox as its first event, so it runs when the dialog
        // triggers it and not before.
        yield return Textbox.Say("whoami_belonging_fallingforever",
            EnableGlitch
            );
        
        player.StateMachine.Locked = false;
        level.PauseLock = false;
        HamburgerHelperImports.SetWindowTitle?.Invoke("(do you remember?)");
        yield return 2f;

        level.Session.SetFlag("skycutsceneOver");
        EndCutscene(level);
        EndCutscene(level);
    }

    /// <summary>
    /// Turns on noise ambience, sets "fgGlitch" and changes the title, then yields a single frame
    /// so the dialog can continue.
    /// </summary>
    IEnumerator EnableGlitch()
    {
        if (Scene is not Level level) yield break;
        Audio.SetAmbience("event:/WhereAmI/noiseamb", true);
        level.Session.SetFlag("fgGlitch", true);
        HamburgerHelperImports.SetWindowTitle?.Invoke("falling forever. (YOU DON'T BELONG ANYWHERE.)");
        yield return null;
    }
    /// <summary>
    /// Empty, because the coroutine already released PauseLock; the player state is left as the
    /// scene set it.
    /// </summary>
    public override void OnEnd(Level level)
    {
    }
}


/// <summary>
/// Makes the player crouch facing left and speak, then walk 32 px right while facing backwards. The
/// camera follows the player's drop, and the player falls into temple fall.
/// </summary>
[CustomEvent("WhereAmI/Moonwalk")]
public class WalkBackwards : CutsceneEntity
{
    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Cutscene(level)));
    }
    
    IEnumerator Cutscene(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) yield break;
        
        // Zeroing Speed stops any carried momentum from moving the dummy.
        player.Speed = Vector2.Zero;
        player.StateMachine.State = Player.StDummy;
        player.StateMachine.Locked = false;

        level.PauseLock = true;

        yield return 0.1f;
        player.DummyAutoAnimate = false;
        player.Facing = Facings.Left;
        player.Sprite.Play("duck");
        yield return Textbox.Say("whoami_belonging_house");
        player.DummyAutoAnimate = true;
        yield return 0.25f;
        // The pan runs alongside the walk as its own coroutine, for 2 s.
        Add(new Coroutine(PanCamera(player, 2f)));
        yield return player.DummyWalkTo(player.Position.X + 32f, walkBackwards: true, speedMultiplier: 1);
        player.StateMachine.State = Player.StTempleFall;
        
        yield return 2f;
        
        level.PauseLock = false;
        EndCutscene(level);
        EndCutscene(level);
    }
    
    /// <summary>
    /// Each frame, moves the camera's Y by however far the player has moved since the pan began. It
    /// caps the camera at Bounds.Bottom − 180, the height of one screen, so the view never goes
    /// below the level. Example: if the camera starts at 100 and the player drops 50, the target is
    /// 150; with a bottom of 260, the camera stops at 80. X is never changed.
    /// </summary>
    IEnumerator PanCamera(Player player, float duration)
    {
        float startCameraY = Level.Camera.Position.Y;
        float startPlayerY = player.Position.Y;

        float time = 0f;
        while (time < duration)
        {
            time += Engine.DeltaTime;

            float playerDeltaY = player.Position.Y - startPlayerY;
            float targetCameraY = startCameraY + playerDeltaY;

            float maxCameraY = Level.Bounds.Bottom - 180f;
            float finalCameraY = Math.Min(targetCameraY, maxCameraY);

            Level.Camera.Position = new Vector2(Level.Camera.Position.X, finalCameraY);

            yield return null;
        }
    }

    public override void OnEnd(Level level)
    {
    }
}
