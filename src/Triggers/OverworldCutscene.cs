/*
 * Runs a scripted cutscene that ends in the OverworldNextFall scene. Entry puts the player in the
 * dummy state, locks pause and starts a coroutine. The coroutine waits for a confirm press, then
 * plays a series of dialogs while the player turns. It renames the window, walks the player right,
 * and fades out along with the shared TransitionSnow before switching scenes.
 */
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Microsoft.Xna.Framework;
using Monocle;
using HamburgerHelperImports = Celeste.Mod.WhereAmI.Imports.Imports.HamburgerHelperImports;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/OverworldCutscene")]
public class OverworldCutscene : Trigger
{
    private const string OverworldFlag = "overworld_block_destroy";
    
    public OverworldCutscene(EntityData data, Vector2 offset) : base(data, offset)
    {
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        if (Scene is not Level level)
            return;
        
        player.StateMachine.State = Player.StDummy;

        level.PauseLock = true;

        Add(new Coroutine(Cutscene()));
    }

    /// <summary>
    /// Works like Textbox.Say but with autoPressContinue set, so the lines advance without input.
    /// It adds the box to the current scene and yields each frame until the box closes.
    /// </summary>
    private static IEnumerator AutoskipSay(string dialog, params Func<IEnumerator>[] events)
    {
        Textbox textbox = new Textbox(dialog, events);
        textbox.autoPressContinue = true;
        
        Engine.Scene.Add(textbox);

        while (textbox.Opened)
        {
            yield return null;
        }
    }

    private IEnumerator Cutscene()
    {
        if(Scene is not Level level)
            yield break;
        
        TheEvilFuckedUpFakeMenu.AddTransitionSnow = false;

        Player player = level.Tracker.GetEntity<Player>();

        if (player == null)
            yield break;
        
        player.Ducking = true;

        // The loop yields before it checks, so at least one frame passes and only a press on a
        // later frame continues the cutscene.
        do
        {
            yield return null;
        }
        while (!Input.MenuConfirm.Pressed);
        
        player.DummyAutoAnimate = false;
        player.Facing = Facings.Left;
        player.Sprite.Play("duck");
        
        yield return 4f;
        
        yield return Textbox.Say("whoami_overworldcutscene_first");
        
        yield return 1f;
        
        player.Facing = Facings.Right;
        
        yield return 1f;
        
        yield return Textbox.Say("whoami_overworldcutscene_second");

        yield return 1f;
        
        player.Facing = Facings.Left;

        yield return 1f;

        yield return Textbox.Say("whoami_overworldcutscene_third");
        
        yield return 1f;

        yield return AutoskipSay("whoami_overworldcutscene_fourth");
        
        yield return 1f;
        
        // If the SetWindowTitle import is not bound, the title stays unchanged and the cutscene
        // still continues.
        HamburgerHelperImports.SetWindowTitle?.Invoke("Celeste (you don't belong here.)");
        
        yield return Textbox.Say("whoami_overworldcutscene_fifth");

        yield return 1f;
        
        player.Facing = Facings.Right;
        
        yield return 0.25f;
        
        player.DummyAutoAnimate = true;

        // 128 + 64 = 192 pixels right of the current X.
        yield return player.DummyWalkTo(player.X + 128f + 64f);
        
        FadeWipe wipe = new FadeWipe(level, false);
        wipe.Duration = 3f;

        // Each frame while the 3-second wipe runs, the carried snow's alpha, if there is one, drops
        // by 2 per second. An alpha of 1 would reach 0 after half a second.
        while (wipe.Percent < 1f)
        {
            TheEvilFuckedUpFakeMenu.TransitionSnow?.Alpha -= 2f * Engine.DeltaTime;
            yield return null;
        }
        
        TheEvilFuckedUpFakeMenu.TransitionSnow = null;
        
        Engine.Scene = new OverworldNextFall(0);
    }
}
