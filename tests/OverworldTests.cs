/*
 * Covers the fake menu entity and the OverworldNextFall scene. The first test reads the recorded
 * draw calls. The back buffer gets two clears, then skybox, ring, mountain, 3D snow and a draw,
 * while a targeted clear uses Transparent. The snow's far point projects to depth 1, the logo is
 * drawn white, and the carried HiresSnow joins the level's renderers. ScaleSkybox stretches the
 * skybox and ring vertically. The second test steps through the three falls: each shows a changing
 * title and icon and enters its area. On the last, both windows are hidden once the error log
 * opens, and they end shown with the game centred.
 */
using System.Runtime.InteropServices;
using Celeste.Mod.HamburgerHelper;
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Microsoft.Xna.Framework.Graphics;
using SDL2;

public class OverworldTests {
    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")] private static extern int StandInWindowState(IntPtr hwnd, out IntPtr exstyle, out uint key, out byte alpha, out uint flags);

    /// <summary>
    /// The console window's visibility comes from the user32 state query; any other window's comes
    /// from SDL's hidden flag.
    /// </summary>
    private static bool Shown(IntPtr window) => window == GetConsoleWindow() ? StandInWindowState(window, out _, out _, out _, out _) != 0
        : (SDL.SDL_GetWindowFlags(window) & (uint) SDL.SDL_WindowFlags.SDL_WINDOW_HIDDEN) == 0;

    [Fact]
    public void FakeMenuDrawsItsMountainInsideTheLevelWithNearSnowTheCarriedSnowAndItsTitle() {
        // The static snow set before entering must end up in the level's renderers, and the static
        // is cleared once the menu is removed.
        HiresSnow snow = TheEvilFuckedUpFakeMenu.TransitionSnow = new HiresSnow();
        Level level = Host.Enter(Host.Place("WhereAmI/TheEvilFuckedUpFakeMenu", 0, 0));
        TheEvilFuckedUpFakeMenu menu = level.Entities.FindFirst<TheEvilFuckedUpFakeMenu>();
        Host.Step(70);
        List<GraphicsCall> calls = Engine.Instance.GraphicsDevice.Calls;
        // Only calls on the back buffer (null target), in order.
        Assert.Equal(["clear", "clear", "skybox", "ring", "mountain", "snow3d", "draw"], calls.Where(c => c.Target == null).Select(c => c.Kind).Take(7));
        Assert.Equal(Color.Transparent, calls.First(c => c.Kind == "clear" && c.Target != null).Color);
        MountainCamera camera = menu.Mountain.Model.Camera;
        // A point 3 units ahead of the camera along its view direction, projected by the 3D snow's
        // matrix, reaches depth 1. So the snow's far plane lies 3 units out.
        System.Numerics.Vector4 far = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(camera.Position + Vector3.Normalize(camera.Target - camera.Position) * 3f, 1f), calls.Last(c => c.Kind == "snow3d").Matrix);
        Assert.Equal(1f, far.Z / far.W, 3);
        Assert.Contains(calls, c => c.Texture == GFX.Game["title/logo"].Texture && c.Color == Color.White);
        Assert.Contains(snow, level.RendererList.Renderers);
        Assert.Equal("hiressnow", calls.Last().Kind);

        Matrix sky = calls.Single(c => c.Kind == "skybox").Matrix, ring = calls.Single(c => c.Kind == "ring").Matrix;
        TheEvilFuckedUpFakeMenu.ScaleSkybox = true;
        try {
            Host.Step();
            // The Y scale of 2 is applied before the previous matrix, and the ring is first raised
            // by 50.
            Assert.Equal(Matrix.CreateScale(1, 2, 1) * sky, calls.Single(c => c.Kind == "skybox").Matrix);
            Assert.Equal(Matrix.CreateTranslation(0f, 50f, 0f) * Matrix.CreateScale(1, 2, 1) * ring, calls.Single(c => c.Kind == "ring").Matrix);
        } finally {
            TheEvilFuckedUpFakeMenu.ScaleSkybox = false;
        }
        level.Remove(menu);
        Host.Step();
        Assert.Null(TheEvilFuckedUpFakeMenu.TransitionSnow);
        Assert.DoesNotContain(calls, c => c.Kind == "mountain");
        // Entered without the snow transition: no snow is carried, and the level still runs.
        Host.Enter(Host.Place("WhereAmI/TheEvilFuckedUpFakeMenu", 0, 0));
        Host.Step(2);
        Assert.Contains(calls, c => c.Kind == "mountain");
    }

    [Fact]
    public void EachFallEntersItsAreaAndTheLastHidesTheGameOpensTheLogAndSlidesTheWindowBack() {
        IntPtr window = Engine.Instance.Window.Handle, console = GetConsoleWindow();
        string title = SDL.SDL_GetWindowTitle(window);
        Host.Enter();
        ErrorLog.Opened = false;
        try {
            for (int i = 0; i < 3; i++) {
                // Each index is a separate fall scene, and the index picks the area it enters.
                Engine.Scene = new OverworldNextFall(i);
                Host.Step(2);
                List<(string Title, string Icon)> seen = [];
                for (int frame = 0; frame < 20; frame++, Host.Step())
                    seen.Add((SDL.SDL_GetWindowTitle(window), WindowUtilsExports.Icons.GetValueOrDefault(window)?.AtlasPath));
                // Each sampled title is one or more "?♥" pairs, and the icon is one of memorya to
                // memoryf.
                Assert.All(seen, s => Assert.Matches(@"^(\?♥)+ hamburger/icons/memory[a-f]$", s.Title + " " + s.Icon));
                // Over 20 frames more than two distinct titles and icons appear, so both keep
                // changing.
                Assert.True(seen.DistinctBy(s => s.Title).Count() > 2 && seen.DistinctBy(s => s.Icon).Count() > 2);
                if (i == 2) {
                    Host.StepUntil(() => ErrorLog.Opened);
                    Assert.False(Shown(window) || Shown(console));
                }
                Level level = Host.StepUntil(() => Engine.Scene as Level);
                // Falls 0, 1 and 2 enter gallery, theinternet and wheredoibelong.
                Assert.Equal("whoami/whereami/" + new[] { "gallery", "theinternet", "wheredoibelong" }[i], level.Session.Area.SID);
            }
            // After the last area is entered, both windows are shown again and the game window is
            // centred.
            Assert.True(Shown(window) && Shown(console));
            Host.AssertCentred(window);
        } finally {
            // The title is set back to the one read before the falls changed it.
            SDL.SDL_SetWindowTitle(window, title);
        }
    }
}
