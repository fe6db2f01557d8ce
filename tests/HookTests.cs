/*
 * Checks the mod's hooks on game code. A PhotographyTransition freezes the player's update until
 * the module unloads. Level.Render's two clears take their colour from the transparency
 * controller. StyleMaskHelper buffers are made and resized at the ZoomOutCompat size. The
 * window-title import reaches the SDL window. The first test reloads the module in a finally and
 * then waits for the OverworldNextFall scene.
 */
using System.Reflection;
using Celeste.Mod.StyleMaskHelper.Compat;
using Celeste.Mod.StyleMaskHelper.Entities;
using HarmonyLib;
using Microsoft.Xna.Framework.Graphics;
using SDL2;
using static Celeste.Mod.WhereAmI.Imports.Imports;

public class HookTests {
    [Fact]
    public void PlayerUpdateIsSkippedWhileTheGlitchRunsUntilTheModUnloads() {
        Level level = Host.Enter(Host.Place("player", 20, 100), Host.Place("WhereAmI/PhotographyTransition", 10, 40, 30, 80));
        Player player = level.Tracker.GetEntity<Player>();
        // After 30 frames the glitch is running. Y must then stay fixed for 10 more frames,
        // although the player starts above the ground at y 160.
        Host.Step(30);
        float frozenAt = player.Y;
        Host.Step(10);
        Assert.Equal(frozenAt, player.Y);
        Host.Module.Unload();
        try {
            Host.Step(10);
            // With the hooks removed, the player falls again.
            Assert.True(player.Y > frozenAt);
        } finally {
            Host.Module.Load();
        }
        Host.StepUntil(() => Engine.Scene is Celeste.Mod.WhereAmI.Scenes.OverworldNextFall);
        Celeste.Mod.WhereAmI.Entities.TheEvilFuckedUpFakeMenu.ScaleSkybox = false;
    }

    [Fact]
    public void TransparencyColourPassesBothLevelClearsUnchanged() {
        List<CodeInstruction> il = PatchProcessor.GetCurrentInstructions(typeof(Level).GetMethod("Render"));
        // Indices of the instructions in Render's current, patched IL that call
        // GraphicsDevice.Clear.
        int[] clears = il.Select((c, i) => (c, i)).Where(p => p.c.Calls(typeof(GraphicsDevice).GetMethod("Clear"))).Select(p => p.i).ToArray();
        Assert.Equal(2, clears.Length);
        // The colour reaches each Clear through the controller's delegate.
        Assert.All(clears, i => Assert.True(il[i - 1].opcode == OpCodes.Call && ((MethodInfo) il[i - 1].operand).Name != "get_Black"));

        Level level = Host.Enter(Host.Place("WhereAmI/TransparencyController", 0, 0));
        level.BackgroundColor = Color.Red;
        Host.Step();
        // The first clear of the frame is skipped. The next two are the level's: the first uses
        // the background colour, red here, and the second stays black.
        Assert.Equal([Color.Red, Color.Black], Engine.Instance.GraphicsDevice.Calls.Where(c => c.Kind == "clear").Skip(1).Take(2).Select(c => c.Color));
    }

    [Fact]
    public void StyleMaskBuffersAreMadeAndResizedThroughTheHookedMethods() {
        VirtualRenderTarget made = StylegroundMaskRenderer.GetBuffer("hooktest", true);
        Assert.Equal(("StyleMaskHelper_StylegroundMask_fg_hooktest", ZoomOutCompat.BufferWidth, ZoomOutCompat.BufferHeight), (made.Name, made.Width, made.Height));
        VirtualRenderTarget other = VirtualContent.CreateRenderTarget("other", 10, 10);
        StylegroundMaskRenderer.GetBuffers(false)["hooktest"] = other;
        Assert.Same(other, StylegroundMaskRenderer.GetBuffer("hooktest", false));
        // A 10x10 buffer swapped into the dictionary is returned as the same object but resized to
        // the buffer dimensions.
        Assert.Equal((ZoomOutCompat.BufferWidth, ZoomOutCompat.BufferHeight), (other.Target.Width, other.Target.Height));
    }

    [Fact]
    public void WindowTitleReachesTheWindowThroughTheImport() {
        HamburgerHelperImports.SetWindowTitle("i don't belong here.");
        Assert.Equal("i don't belong here.", SDL.SDL_GetWindowTitle(Engine.Instance.Window.Handle));
    }
}
