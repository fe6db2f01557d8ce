/*
 * Opens a second borderless window that covers the whole display and shows, outside the game's own
 * view, the player and particles as if they had escaped onto the desktop. Once the overlay is
 * open, a render hook runs after each normal frame during a Level. It draws those entities into a
 * small target, scales that onto a full-display target cleared to pure green, and reads the pixels
 * back to the CPU. It then uploads them to an SDL streaming texture presented in that window.
 * Windows treats pure green as transparent there, so only the drawn sprites show. OpenOverlay has
 * to run before the hook draws anything, and CloseOverlay releases what it made.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using SDL2;

namespace Celeste.Mod.WhereAmI.Utils;

public static class WindowUtils {
    /// <summary>
    /// WindowCloneMade makes repeated open or close calls do nothing. IsRenderingMirror is set
    /// during the mirror pass so a nested call into the hook skips it.
    /// </summary>
    private static bool WindowCloneMade = false;
    private static bool IsRenderingMirror = false;

    private static IntPtr SecondWindow = IntPtr.Zero;
    private static IntPtr SecondRenderer = IntPtr.Zero;
    private static IntPtr StreamingTexture = IntPtr.Zero;

    private static RenderTarget2D OverlaySmallTarget;
    private static RenderTarget2D OverlayTarget;
    /// <summary>
    /// Holds 4 bytes per pixel of the full display. It is sized in OpenOverlay and set to null in
    /// CloseOverlay, and the hook checks for that null.
    /// </summary>
    private static byte[] ByteBuffer = Array.Empty<byte>();

    private const int DisplayBoundsW = 1920;
    private const int DisplayBoundsH = 1080;

    /// <summary>
    /// The small target is the display size divided by this. For example, 1920x1080 at scale 6
    /// gives 320x180, the game's own resolution, and the second pass scales it back up.
    /// </summary>
    private static int WindowScale => Settings.Instance.WindowScale;

    /// <summary>
    /// Pure green, the same colour given as the colour key to SetLayeredWindowAttributes, so any
    /// pixel left this colour is see-through.
    /// </summary>
    private static Color ChromaGreen => Calc.HexToColor("00FF00");
    
    // ReSharper disable InconsistentNaming
    private const int GwlExstyle = -20;
    /// <summary>
    /// Win32 extended styles: layered allows colour keying, transparent passes mouse clicks
    /// through, toolwindow keeps the window off the taskbar, and noactivate stops it taking focus.
    /// </summary>
    private const int WsExLayered = 0x00080000;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolwindow = 0x00000080;
    private const int WsExNoactivate = 0x08000000;
    private const uint LwaColorkey = 0x00000001;
    
    /// <summary>
    /// These user32 calls work on the native window handle, which is taken from SDL's
    /// window-manager info.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

    public static void OpenOverlay() {
        if (WindowCloneMade)
            return;
        WindowCloneMade = true;
        var primaryWindow = Engine.Instance.Window.Handle;
        // Everything is sized from the display the main window is currently on.
        SDL.SDL_GetDisplayBounds(SDL.SDL_GetWindowDisplayIndex(primaryWindow), out var displayBounds);
        SDL.SDL_GetWindowSize(primaryWindow, out var primaryW, out var primaryH);
        // The render targets are reused if they already exist and are only rebuilt after
        // CloseOverlay set them to null.
        if (OverlaySmallTarget == null)
            OverlaySmallTarget =
                VirtualContent.CreateRenderTarget(
                    "where-small-target",
                    displayBounds.w / WindowScale,
                    displayBounds.h / WindowScale);
        if (OverlayTarget == null)
            OverlayTarget =
                VirtualContent.CreateRenderTarget(
                    "where-mirror-target",
                    displayBounds.w,
                    displayBounds.h);
        SecondWindow = SDL.SDL_CreateWindow(
            "i dont belong here.",
            displayBounds.x, displayBounds.y,
            displayBounds.w, displayBounds.h,
            SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN |
            SDL.SDL_WindowFlags.SDL_WINDOW_BORDERLESS
        );
        // The overlay covers the whole display, so it sits at the display's own corner.
        SDL.SDL_SetWindowPosition(SecondWindow, displayBounds.x, displayBounds.y);
        
        // must apply opacity to layered transparent window right away
        SDL.SDL_SysWMinfo wmInfo = new();
        SDL.SDL_GetWindowWMInfo(SecondWindow, ref wmInfo);
        var hwnd = wmInfo.info.win.window;
        var currentStyle = GetWindowLongPtr(hwnd, GwlExstyle);
        // OR-ing onto the current style keeps the window's existing extended bits.
        SetWindowLongPtr(hwnd, GwlExstyle,
            new IntPtr((long)currentStyle | WsExLayered | WsExTransparent | WsExToolwindow | WsExNoactivate));
        // With only the colour-key flag set, the alpha argument is not used, and pixels exactly
        // matching the key colour become transparent.
        SetLayeredWindowAttributes(hwnd, 0x0000FF00, 0, LwaColorkey);
        
        // Keeping it on top is annoying, raise that.
        var primaryX = displayBounds.x + (displayBounds.w - primaryW) / 2;
        var primaryY = displayBounds.y + (displayBounds.h - primaryH) / 2;
        // This centres the main window on the display. For example, a 1280x720 window on a
        // 1920x1080 display at (0,0) goes to (320,180).
        SDL.SDL_SetWindowPosition(primaryWindow, primaryX, primaryY);
        SDL.SDL_RaiseWindow(primaryWindow);

        var flags = WhereAmIModule.Settings.UseHardwareAcceleration
            ? SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED
            : SDL.SDL_RendererFlags.SDL_RENDERER_SOFTWARE;
        // -1 lets SDL pick the first driver that supports the requested flags.
        SecondRenderer = SDL.SDL_CreateRenderer(SecondWindow, -1, flags);
        // 1920x1080 gives 8,294,400 bytes.
        ByteBuffer = new byte[
            displayBounds.w * displayBounds.h * 4
        ];
        // ABGR8888 is laid out in memory as R, G, B, A bytes on little-endian machines, which
        // matches how the XNA Color data read back by GetData is ordered.
        StreamingTexture = SDL.SDL_CreateTexture(
            SecondRenderer,
            SDL.SDL_PIXELFORMAT_ABGR8888,
            (int)SDL.SDL_TextureAccess.SDL_TEXTUREACCESS_STREAMING,
            displayBounds.w,
            displayBounds.h
        );
    }

    public static void CloseOverlay() {
        if (!WindowCloneMade)
            return;
        WindowCloneMade = false;
        // Teardown runs texture, then renderer, then window, since each belongs to the next. Every
        // handle is zeroed so a later OpenOverlay starts fresh.
        if (StreamingTexture != IntPtr.Zero) {
            SDL.SDL_DestroyTexture(StreamingTexture);
            StreamingTexture = IntPtr.Zero;
        }
        
        if (SecondRenderer != IntPtr.Zero) {
            SDL.SDL_DestroyRenderer(SecondRenderer);
            SecondRenderer = IntPtr.Zero;
        }

        if (SecondWindow != IntPtr.Zero) {
            SDL.SDL_DestroyWindow(SecondWindow);
            SecondWindow = IntPtr.Zero;
        }

        OverlaySmallTarget?.Dispose();
        OverlaySmallTarget = null;
        OverlayTarget?.Dispose();
        OverlayTarget = null;
        ByteBuffer = null;
    }

    /// <summary>
    /// The base position is worked out once at the start. Every 0.04 seconds the offset limit grows
    /// to the ceiling of timer times 10, so at 0.04 it is 1 pixel and at 0.5 it is 5.
    /// </summary>
    public static IEnumerator WindowShakeRoutine(float duration) {
        var primaryWindow = Engine.Instance.Window.Handle;
        SDL.SDL_GetDisplayBounds(SDL.SDL_GetWindowDisplayIndex(primaryWindow), out var displayBounds);
        SDL.SDL_GetWindowSize(primaryWindow, out var primaryW, out var primaryH);
        var baseX = displayBounds.x + (displayBounds.w - primaryW) / 2;
        var baseY = displayBounds.y + (displayBounds.h - primaryH) / 2;
        var timer = 0f;
        while (timer < duration) {
            timer += 0.04f;
            var shakeAmount = (int)Math.Ceiling(timer * 10f);
            // Next(2n+1) gives 0 to 2n, and subtracting n gives a random offset from -n to n on
            // each axis.
            var shake = new Vector2(-shakeAmount + Calc.Random.Next((shakeAmount * 2) + 1), -shakeAmount + Calc.Random.Next((shakeAmount * 2) + 1));
            SDL.SDL_SetWindowPosition(primaryWindow, baseX + (int)shake.X, baseY + (int)shake.Y);
            yield return 0.04f;
        }
        // After the shake the window always settles on the display centre.
        SDL.SDL_SetWindowPosition(primaryWindow, baseX, baseY);
    }
    
    public static float NextAngle(this Random random, float minAngle, float maxAngle) {
        // This also works when minAngle is larger than maxAngle, giving a value between the two.
        return (float)((random.NextDouble() * (maxAngle - minAngle)) + minAngle);
    }

    public static IEnumerator ResetRoutine() {
        Audio.Play("event:/HamburgerHelper/sfx/mouse_down");
        
        var window = Engine.Instance.Window.Handle;
        
        SDL.SDL_GetDisplayBounds(SDL.SDL_GetWindowDisplayIndex(window), out var displayBounds);
        SDL.SDL_GetWindowSize(window, out var windowW, out var windowH);
        var centerX = displayBounds.x + (displayBounds.w - windowW) / 2;
        var centerY = displayBounds.y + (displayBounds.h - windowH) / 2;
        Vector2 centerPos = new(centerX, centerY);
        
        // An angle between -67.5 and -112.5 degrees points mostly upward in screen space, so the
        // window starts above the display, one display-length (the larger of width and height)
        // away from centre.
        var angle = WindowUtils.NextAngle(Calc.Random, -67.5f.ToRad(), -112.5f.ToRad());
        Vector2 offscreenPos = Calc.AngleToVector(angle, Calc.Max(displayBounds.w, displayBounds.h)) + centerPos;

        // The cursor point is half the window's width across and 15 pixels above its top edge.
        Vector2 cursorOffset = new(windowW / 2f, -15f);
        
        SDL.SDL_SetWindowPosition(window, (int)offscreenPos.X, (int)offscreenPos.Y);
        SDL.SDL_ShowWindow(window);
        SDL.SDL_RaiseWindow(window);

        for (var t = 0f; t < 1.5f; t += Engine.DeltaTime) {
            SDL.SDL_ShowWindow(window);
            SDL.SDL_RaiseWindow(window);
            // Over 1.5 seconds QuadOut slides the window from off-screen to centre, fast at first
            // and slowing at the end.
            var lerp = Vector2.Lerp(offscreenPos, centerPos, Ease.QuadOut(t / 1.5f));
            SDL.SDL_SetWindowPosition(window, (int)lerp.X, (int)lerp.Y);
            var cursorPos = lerp + cursorOffset;
            var cursorOffDisplay = cursorPos.X > displayBounds.x + displayBounds.w || cursorPos.X < displayBounds.x || cursorPos.Y > displayBounds.y + displayBounds.h || cursorPos.Y < displayBounds.y;
            // While the point would be off the display, the cursor is hidden and parked at the
            // middle of the display's right edge. Otherwise it is shown and follows the window.
            cursorPos = cursorOffDisplay ? new Vector2(displayBounds.x + displayBounds.w, displayBounds.y + displayBounds.h / 2f) : cursorPos;
            SDL.SDL_ShowCursor(cursorOffDisplay ? 0 : 1);
            SDL.SDL_WarpMouseGlobal((int)cursorPos.X, (int)cursorPos.Y);
            yield return null;
        }

        // This snaps exactly to centre, since the loop can end just short of t = 1.5.
        SDL.SDL_SetWindowPosition(window, (int)centerPos.X, (int)centerPos.Y);
        SDL.SDL_ShowCursor(0);
        SDL.SDL_RaiseWindow(window);
        yield return 0.5f;
        
        Audio.Play("event:/HamburgerHelper/sfx/mouse_up");
        SDL.SDL_RaiseWindow(window);
    }

    public static void OpenLog() {
        ErrorLog.Open();
    }

    internal static void Load() {
        On.Monocle.Engine.RenderCore += EngineOnRenderCore;
    }

    internal static void Unload() {
        // The overlay is closed before the hook is removed, so no native window outlives the mod.
        CloseOverlay();
        On.Monocle.Engine.RenderCore -= EngineOnRenderCore;
    }
    
    private static void EngineOnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self) {
        orig(self);
        // The mirror pass runs after the normal frame has been drawn.
        if (!WindowCloneMade || IsRenderingMirror) return;
        if (OverlaySmallTarget == null || OverlayTarget == null || ByteBuffer == null) return;
        IsRenderingMirror = true;
        
        var primaryWindow = Engine.Instance.Window.Handle;
        var device = Engine.Instance.GraphicsDevice;
        var spriteBatch = Draw.SpriteBatch;
        SDL.SDL_GetDisplayBounds(SDL.SDL_GetWindowDisplayIndex(primaryWindow), out var displayBounds);
        SDL.SDL_GetWindowSize(primaryWindow, out var windowW, out var windowH);
        var centerX = displayBounds.x + (displayBounds.w - windowW) / 2;
        var centerY = displayBounds.y + (displayBounds.h - windowH) / 2;

        // The main window is pinned to the display centre on every frame while the overlay is
        // open.
        SDL.SDL_SetWindowPosition(primaryWindow, centerX, centerY);

        var flags = SDL.SDL_GetWindowFlags(primaryWindow);
        // The overlay copies the main window's always-on-top state.
        SDL.SDL_SetWindowAlwaysOnTop(SecondWindow, (flags & (uint)SDL.SDL_WindowFlags.SDL_WINDOW_ALWAYS_ON_TOP) != 0
            ? SDL.SDL_bool.SDL_TRUE
            : SDL.SDL_bool.SDL_FALSE);
        // Outside a Level the overlay is not redrawn and keeps showing its last frame.
        if (Engine.Scene is not Level level) { IsRenderingMirror = false; return; }
        var prevRenderTargets = device.GetRenderTargets();

        var player = level.Tracker.GetEntity<Player>();
        
        device.SetRenderTarget(OverlaySmallTarget);
        device.Clear(Color.Transparent);
        
        // This centres the 320x180 view in the small target. With scale 4 on 1920x1080 the target
        // is 480x270, so the offset is (80,45).
        var windowOffsetX = (displayBounds.w / WindowScale - 320) / 2;
        var windowOffsetY = (displayBounds.h / WindowScale - 180) / 2;
        var windowMatrix = Matrix.CreateTranslation(-(int)level.Camera.Position.X + windowOffsetX,
            -(int)level.Camera.Position.Y + windowOffsetY, 0);

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.Default, RasterizerState.CullNone, null, windowMatrix);
        
        player?.Render();
        level.Particles?.Render();
        level.ParticlesBG?.Render();
        level.ParticlesFG?.Render();

        // Drawn last in deferred order, this green rectangle over the camera view overwrites any
        // sprites inside it. Only what lies outside the game's view stays visible, and the overlay
        // is see-through where the main window sits.
        Draw.Rect(level.Camera.Position, 320, 180, ChromaGreen);
        
        spriteBatch.End();
        
        device.SetRenderTarget(OverlayTarget);
        // Transparent pixels from the small target blend onto this green, so empty space becomes
        // keyed out.
        device.Clear(ChromaGreen);
        
        var matrix = Matrix.CreateScale(WindowScale);
        
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.Default, RasterizerState.CullNone, null, matrix);
        spriteBatch.Draw(OverlaySmallTarget, Vector2.Zero, Color.White);
        spriteBatch.End();
        
        // This copies the full-display image from the GPU into the byte buffer for SDL.
        OverlayTarget?.GetData(ByteBuffer);
        device.SetRenderTargets(prevRenderTargets);
        // After restoring the previous targets, the main frame is cleared and drawn again from the
        // level buffer at 6x, so 320x180 becomes 1920x1080 before ScreenMatrix. The HUD, wipe and
        // snow layers follow.
        device.Clear(Color.Black);
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.Default, RasterizerState.CullNone, ColorGrade.Effect,
            Matrix.CreateScale(6F) * Engine.ScreenMatrix);
        spriteBatch.Draw(GameplayBuffers.Level, Vector2.Zero, Color.White);
        spriteBatch.End();
        level.SubHudRenderer?.Render(level);
        if ((!level.Paused || !level.PauseMainMenuOpen) && !(level.wasPausedTimer < 1F) || (!Input.MenuJournal.Check || !level.AllowHudHide))
            level.HudRenderer?.Render(level);
        level.Wipe?.Render(level);
        level.HiresSnow?.Render(level);
        unsafe {
            // The buffer is pinned so its address stays fixed during the native copy. The row
            // pitch is width times 4 bytes.
            fixed (byte* bytePtr = ByteBuffer) {
                SDL.SDL_UpdateTexture(
                    StreamingTexture,
                    IntPtr.Zero,
                    (IntPtr)bytePtr,
                    displayBounds.w * 4
                );
            }
        }
        
        SDL.SDL_RenderClear(SecondRenderer);
        // Null rectangles copy the whole texture over the whole window.
        SDL.SDL_RenderCopy(SecondRenderer, StreamingTexture, IntPtr.Zero, IntPtr.Zero);
        // Pumping events keeps the second window responsive, since it has no loop of its own.
        SDL.SDL_PumpEvents();
        SDL.SDL_RenderPresent(SecondRenderer);

        IsRenderingMirror = false;
    }
}
