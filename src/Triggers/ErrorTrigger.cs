/*
 * Shows a native message box on entry. The game window is hidden, and music and ambience are muted
 * behind an error sound. The SDL box then blocks until the user answers. After it closes, music,
 * ambience and the window are restored, and the configured session flag is set whichever button
 * was chosen.
 */
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using SDL2;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/ErrorTrigger")]
public class ErrorTrigger : Trigger
{
    readonly string WindowTitle;
    readonly string WindowMessage;
    
    readonly string Flag;
    readonly int WindowMode;
    
    public ErrorTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
        WindowTitle = data.Attr("title");
        WindowMessage = data.Attr("message");
        Flag = data.Attr("flag");
        // windowMode picks the box icon: 0 is information, 1 is warning and 2 is error. Any other
        // value falls back to information.
        WindowMode = data.Int("windowMode");
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        
        Add(new Coroutine(WindowRoutine()));
    }

    private IEnumerator WindowRoutine()
    {
        if(Scene is not Level level)
            yield break;
        
        nint window = Engine.Instance.Window.Handle;

        SDL.SDL_MessageBoxFlags flag = WindowMode switch
        {
            0 => SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_INFORMATION,
            1 => SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_WARNING,
            2 => SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR,
            _ => SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_INFORMATION,
        };
        
        // Hide window
        SDL.SDL_HideWindow(window);
        
        // Stop audio stuff
        string oldAmbience = Audio.GetEventName(Audio.CurrentAmbienceEventInstance);
        Audio.Play("event:/WhereAmI/error");
        Audio.SetMusicParam("fade", 0);
        // Ambience is swapped for the silent event. Its previous name, read just above, is put
        // back once the box is dismissed.
        Audio.SetAmbience("event:/none");

        // Waits about one frame (16 ms at 60 FPS) so the audio changes run before the blocking
        // call stops the game loop.
        yield return 0.016f;
        
        // SDL2 Window
        var buttons = new SDL.SDL_MessageBoxButtonData[]
        {
            new()
            {
                flags = SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT,
                buttonid = 0,
                text = "Quit",
            },
            new()
            {
                flags = SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT,
                buttonid = 1,
                text = "Continue"
            }
        };
        
        // The message goes through Dialog.Clean, so the message attribute is a dialog key, while
        // the title is shown exactly as given.
        SDL.SDL_MessageBoxData data = new()
        {
            flags = flag,
            buttons = buttons, 
            numbuttons = buttons.Length,
            
            title = WindowTitle, 
            message = Dialog.Clean(WindowMessage),
            
            window = window
        };
        
        // Blocks the calling thread, and with it the whole game, until a button is pressed or the
        // box is closed.
        SDL.SDL_ShowMessageBox(ref data, out int buttonId);

        Audio.SetMusicParam("fade", 1);
        Audio.SetAmbience(oldAmbience);
        
        SDL.SDL_ShowWindow(window);

        level.Session.SetFlag(Flag);
    }
}
