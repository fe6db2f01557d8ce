/*
 * On entry this forces windowed mode, turns the speedrun clock off, and centers and raises the
 * game window on its current display. The first entry in a process also raises any zero music or
 * sound volume to 1.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using SDL2;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/ModifyWindowTrigger")]
public class ModifyWindowTrigger : Trigger
{
    /// <summary>
    /// Static, so the volume change runs once per process, not once per trigger or room.
    /// </summary>
    private static bool ResetVolume;
    
    public ModifyWindowTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        
        if (Scene is not Level)
            return;
        
        Settings.Instance.SpeedrunClock = SpeedrunType.Off;
        
        if (!ResetVolume)
        {
            Settings.Instance.MusicVolume = int.Max(1, Settings.Instance.MusicVolume);
            Settings.Instance.SFXVolume = int.Max(1, Settings.Instance.SFXVolume);
            
            Settings.Instance.ApplyMusicVolume();
            Settings.Instance.ApplySFXVolume();
            
            ResetVolume = true;
        }

        MenuOptions.SetFullscreen(false);
        MenuOptions.SetWindow(4);
        
        nint window = Engine.Instance.Window.Handle;
        
        // center window on its display
        SDL.SDL_GetDisplayBounds(SDL.SDL_GetWindowDisplayIndex(window), out var bounds);
        SDL.SDL_GetWindowSize(window, out int w, out int h);

        // Centers within the display rectangle. For example, a 1920-wide display at x 0 with a
        // 1280-wide window gives 0 + (1920 − 1280) / 2 = 320.
        int x = bounds.x + (bounds.w - w) / 2;
        int y = bounds.y + (bounds.h - h) / 2;
        
        SDL.SDL_SetWindowPosition(window, x, y);
        SDL.SDL_RaiseWindow(window);
    }
}
