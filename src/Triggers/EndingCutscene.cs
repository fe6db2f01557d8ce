/*
 * Runs the closing scene. Entering freezes the player in the dummy state, locks pause and starts a
 * coroutine owned by the trigger. The coroutine plays two dialogs with timed waits and sets
 * session flags the map can react to. It then walks the player off, closes the overlay, unloads
 * the mod and returns to the main menu.
 */
using System.Collections;
using Celeste.Mod.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Celeste.Mod.WhereAmI.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/EndingCutscene")]
public class EndingCutscene : Trigger
{
    private const string EndingFlag = "over";
    public EndingCutscene(EntityData data, Vector2 offset) : base(data, offset)
    {
    }
    
    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        if(Scene is not Level level)
            return;
        
        // The dummy state ignores player input, so only the coroutine moves the player until the
        // scene is replaced.
        player.StateMachine.State = Player.StDummy;

        level.PauseLock = true;

        Add(new Coroutine(Cutscene()));
    }
    
    private IEnumerator Cutscene()
    {
        if(Scene is not Level level)
            yield break;

        Player player = level.Tracker.GetEntity<Player>();
        
        if(player == null)
            yield break;
        
        player.Facing = Facings.Left;

        yield return 4f;
        
        yield return Textbox.Say("whoami_belonging_ending2");
     
        level.Session.SetFlag(EndingFlag);

        yield return 2f;
        
        player.Facing = Facings.Right;
        player.DummyAutoAnimate = true;
        // Walks 320 pixels right of the current position and waits until the walk finishes.
        yield return player.DummyWalkTo(player.Position.X + 320);
        
        yield return 1f;
        
        level.Session.SetFlag("shatterflash");
        Audio.Play("event:/WhereAmI/windowshatter");
        
        yield return 1f;
        
        yield return Textbox.Say("whoami_belonging_ending3");
        
        yield return 3f;
        
        WindowUtils.CloseOverlay();
        
        // Teardown runs in a fixed sequence: module unload, GlobalUnload.Load, the unload file,
        // and last the switch to the main menu.
        WhereAmIModule.Instance.Unload();
        GlobalUnload.Load();
        
        GlobalUnload.CreateUnloadFile();
        
        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
    }
}
