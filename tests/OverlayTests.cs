/*
 * Checks the overlay window that is open while the player stands in a TestTrigger. It covers the
 * whole display, is shown and borderless, and carries the window style and colour key read back
 * through the user32 imports. Its renderer is accelerated or software per the setting, and it
 * keeps the game window centred. The overlay window, its renderer and the uploaded RGBA frame are
 * private WindowUtils fields, read through reflection. Leaving the trigger closes the overlay and
 * ends the centring. The second test checks that centring still holds after a room is entered
 * again through the loader.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Celeste.Mod.WhereAmI;
using Celeste.Mod.WhereAmI.Utils;
using SDL2;

public class OverlayTests {
    [DllImport("user32.dll", EntryPoint = "StandInWindowState")]
    private static extern bool WindowState(IntPtr hwnd, out IntPtr exstyle, out uint key, out byte alpha, out uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetExstyle(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
    private static extern bool SetKey(IntPtr hwnd, uint key, byte alpha, uint flags);

    /// <summary>
    /// Reads a private static WindowUtils field by name. A wrong name makes GetField return null,
    /// so the call throws.
    /// </summary>
    private static T Field<T>(string name) => (T) typeof(WindowUtils).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void TheOverlayMirrorsThePlayerOutsideTheKeyedOutGameViewWhileInsideTheTrigger() {
        bool setting = WhereAmIModule.Settings.UseHardwareAcceleration;
        int scale = Settings.Instance.WindowScale;
        IntPtr game = Engine.Instance.Window.Handle;
        SDL.SDL_GetWindowPosition(game, out int startX, out int startY);
        try {
            // Window scale 2 doubles each game pixel in the uploaded frame.
            Settings.Instance.WindowScale = 2;
            foreach (bool accelerated in new[] { true, false }) {
                WhereAmIModule.Settings.UseHardwareAcceleration = accelerated;
                // The extended style (index -20) and the key are reset before each pass, so the
                // asserted values are the ones the overlay sets.
                SetExstyle(IntPtr.Zero, -20, IntPtr.Zero);
                SetKey(IntPtr.Zero, 0, 255, 0);
                Level level = Host.Enter(Host.Place("player", 60, 160), Host.Place("WhereAmI/TestTrigger", 40, 100, 40, 80));
                Host.Step();
                level.Camera.Position = new Vector2(100, 0);
                // One red particle at x 30, left of the camera's view from 100 to 420, and one at
                // x 200 inside it.
                foreach (Vector2 at in new[] { new Vector2(30, 100), new Vector2(200, 90) }) level.Particles.Emit(new ParticleType { Color = Color.Red }, 1, at, Vector2.Zero, 0f);
                // The game window is moved off-centre so the next frame has to centre it again.
                SDL.SDL_SetWindowPosition(game, 5, 5);
                Host.Step();

                IntPtr overlay = Field<IntPtr>("SecondWindow");
                SDL.SDL_GetDisplayBounds(0, out SDL.SDL_Rect display);
                SDL.SDL_GetWindowPosition(overlay, out int x, out int y);
                SDL.SDL_GetWindowSize(overlay, out int w, out int h);
                Assert.Equal((display.x, display.y, display.w, display.h), (x, y, w, h));
                Assert.True(((SDL.SDL_WindowFlags) SDL.SDL_GetWindowFlags(overlay)).HasFlag(SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN | SDL.SDL_WindowFlags.SDL_WINDOW_BORDERLESS));
                WindowState(IntPtr.Zero, out IntPtr exstyle, out uint key, out byte alpha, out uint keyFlags);
                Assert.Equal((0x080800A0L, 0x0000FF00u, (byte) 0, 1u), (exstyle.ToInt64(), key, alpha, keyFlags));
                SDL.SDL_GetRendererInfo(Field<IntPtr>("SecondRenderer"), out SDL.SDL_RendererInfo info);
                Assert.NotEqual(0u, info.flags & (uint) (accelerated ? SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED : SDL.SDL_RendererFlags.SDL_RENDERER_SOFTWARE));
                Host.AssertCentred(game);

                // The uploaded frame (RGBA) at window scale 2: a world point is drawn at (point - camera + centring offset) * 2.
                byte[] frame = Field<byte[]>("ByteBuffer");
                // Offset that centres the 320x180 view in half the display. For a 1920x1080
                // display: (960 - 320) / 2 = 320 and (540 - 180) / 2 = 180.
                int offsetX = (display.w / 2 - 320) / 2, offsetY = (display.h / 2 - 180) / 2;
                Color Pixel(float worldX, float worldY) {
                    // Row (worldY + offsetY) * 2 and column (worldX - camera x 100 + offsetX) * 2,
                    // at 4 bytes per pixel. With the 1920x1080 numbers, world (30, 100) is row
                    // 560, column 500.
                    int i = ((int) ((worldY + offsetY) * 2) * display.w + (int) ((worldX - 100 + offsetX) * 2)) * 4;
                    return new Color(frame[i], frame[i + 1], frame[i + 2], frame[i + 3]);
                }
                // Inside the game view the frame is pure green. Outside it the player, white at
                // (60, 156), and the red particle at x 30 are drawn, and empty space at (20, 156)
                // is green.
                Assert.Equal(new Color(0, 255, 0), Pixel(200, 90));
                Assert.Equal(Color.White, Pixel(60, 156));
                Assert.Equal(Color.Red, Pixel(30, 100));
                Assert.Equal(new Color(0, 255, 0), Pixel(20, 156));

                // At x 200 the player is outside the trigger, which spans 40 to 80.
                level.Tracker.GetEntity<Player>().X = 200;
                Host.Step();
                // Left: closed, and a later frame no longer centres the game window.
                Assert.Equal(IntPtr.Zero, Field<IntPtr>("SecondWindow"));
                SDL.SDL_SetWindowPosition(game, 5, 5);
                Host.Step();
                SDL.SDL_GetWindowPosition(game, out int gx, out int gy);
                // The game window now stays where it was put.
                Assert.Equal((5, 5), (gx, gy));
            }
        } finally {
            WindowUtils.CloseOverlay();
            WhereAmIModule.Settings.UseHardwareAcceleration = setting;
            Settings.Instance.WindowScale = scale;
            SDL.SDL_SetWindowPosition(game, startX, startY);
        }
    }

    [Fact]
    public void AfterALoaderFrameTheOpenOverlayStillCentresTheGameWindow() {
        IntPtr game = Engine.Instance.Window.Handle;
        SDL.SDL_GetWindowPosition(game, out int startX, out int startY);
        try {
            EntityData[] room = [Host.Place("player", 60, 160), Host.Place("WhereAmI/TestTrigger", 40, 100, 40, 80)];
            Host.Enter(room);
            Host.Step();
            // Entering again runs the loader scene for some frames while the overlay is open.
            Host.Enter(room);
            SDL.SDL_SetWindowPosition(game, 5, 5);
            Host.Step();
            Host.AssertCentred(game);
        } finally {
            WindowUtils.CloseOverlay();
            SDL.SDL_SetWindowPosition(game, startX, startY);
        }
    }
}
