/*
 * Adds high-resolution rendering for styleground masks by detouring StyleMaskHelper's mask
 * renderer and its buffer helpers. An IL hook on Level.Render calls RenderWith twice: once for
 * background masks before the level's screen-space batch begins, and once for foreground masks
 * after it ends, raising ShouldRenderHd each time. The RenderWith detour moves that flag into
 * RenderHd and clears it, so only that one call draws in screen space from the hd_ buffers. Other
 * calls draw from the normal buffers with the camera matrix. While GetHdBackdrop is set, buffer
 * lookup and sizing use hd_ keys and six times the normal buffer size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Helpers;
using Celeste.Mod.MaxHelpingHand.Effects;
using Celeste.Mod.StyleMaskHelper;
using Celeste.Mod.StyleMaskHelper.Compat;
using Celeste.Mod.StyleMaskHelper.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.WhereAmI.Entities.WokeStylemasksWithPronounsAndHdParallax;

public static partial class HdStylemaskHooks {
    /// <summary>
    /// Private members of HdParallax and StylegroundMaskRenderer, looked up once by reflection;
    /// ShouldRenderMask is later invoked on a renderer instance with a one-element argument array.
    /// </summary>
    private static readonly MethodInfo RenderForReal = typeof(HdParallax).GetMethod("renderForReal", BindingFlags.Static | BindingFlags.NonPublic)!;
    private static readonly MethodInfo ShouldRenderMask = typeof(StylegroundMaskRenderer).GetMethod("ShouldRenderMask", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo DummyBackdropRenderer = typeof(StylegroundMaskRenderer).GetField("DummyBackdropRenderer", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// Detours kept so Unload can dispose them; each is null until Load and again after Unload.
    /// </summary>
    private static Hook PatchEnsureBufferDimensions;
    private static Hook PatchGetBuffer;
    private static Hook PatchRenderWith;
    private static Hook PatchRenderLikeEntirelyNobodyShouldEverDoThis;
    private static Hook PatchRenderStylegroundsIntoBuffers;

    /// <summary>
    /// While true, GetBuffer and EnsureBufferDimensions work on hd_ buffers at six times the normal
    /// width and height; while false, on plain buffers at normal size.
    /// </summary>
    private static bool GetHdBackdrop = false;

    /// <summary>
    /// Render reads RenderHd. ShouldRenderHd is raised just before a RenderWith call, and the
    /// detour copies it into RenderHd and then clears it, so a request covers one call only.
    /// </summary>
    private static bool RenderHd = false;
    private static bool ShouldRenderHd = false;

    private static bool IsHdParallax(Backdrop backdrop) => backdrop is HdParallax or AnimatedHdParallax;
    /// <summary>
    /// Used both as the dictionary key prefix and as the render target name prefix; Render tells HD
    /// buffers apart by the name prefix.
    /// </summary>
    private const string HdPrefix = "hd_";



    internal static void Load() {
        // Each Hook sends calls to the named StyleMaskHelper method into the matching method
        // below, which receives the original as orig.
        PatchEnsureBufferDimensions = new Hook(
            typeof(ZoomOutCompat).GetMethod("EnsureBufferDimensions", BindingFlags.Public | BindingFlags.Static)!,
            PatchedEnsureBufferDimensions
        );

        PatchRenderWith = new Hook(
            typeof(StylegroundMaskRenderer).GetMethod("RenderWith", BindingFlags.Public | BindingFlags.Instance)!,
            PatchedRenderWith
        );

        PatchRenderStylegroundsIntoBuffers = new Hook(
            typeof(StylegroundMaskRenderer).GetMethod("RenderStylegroundsIntoBuffers", BindingFlags.Public | BindingFlags.Instance)!,
            HookRenderStylegroundsIntoBuffers
        );

        PatchRenderLikeEntirelyNobodyShouldEverDoThis = new Hook(
            typeof(StylegroundMaskRenderer).GetMethod("Render", BindingFlags.Public | BindingFlags.Instance)!,
            PatchedRenderLikeEntirelyNobodyShouldEverDoThis
        );

        PatchGetBuffer = new Hook(
            typeof(StylegroundMaskRenderer).GetMethod("GetBuffer", BindingFlags.Public | BindingFlags.Static)!,
            PatchedGetBuffer
        );

        // Level.Render is IL-patched so the two HD passes run inside the level's own render
        // sequence.
        IL.Celeste.Level.Render += LevelOnRender;
    }

    internal static void Unload() {
        // The null-conditional disposal lets Unload run before Load or twice, and nulling each
        // field lets a later Load start fresh.
        PatchEnsureBufferDimensions?.Dispose();
        PatchEnsureBufferDimensions = null;

        PatchGetBuffer?.Dispose();
        PatchGetBuffer = null;

        PatchRenderWith?.Dispose();
        PatchRenderWith = null;

        PatchRenderStylegroundsIntoBuffers?.Dispose();
        PatchRenderStylegroundsIntoBuffers = null;

        PatchRenderLikeEntirelyNobodyShouldEverDoThis?.Dispose();
        PatchRenderLikeEntirelyNobodyShouldEverDoThis = null;

        IL.Celeste.Level.Render -= LevelOnRender;
    }

    private static void LevelOnRender(ILContext il) {
        ILCursor cursor = new(il);

        // Finds where the level restores the back buffer (SetRenderTarget with null), then the
        // next SpriteBatch.Begin; if either match fails, Level.Render is left unchanged.
        if (!cursor.TryGotoNextBestFit(MoveType.Before,
                instr => instr.MatchLdnull(),
                instr => instr.MatchCallvirt<GraphicsDevice>("SetRenderTarget")
            ) || !cursor.TryGotoNextBestFit(MoveType.Before,
                instr => instr.MatchCallvirt<SpriteBatch>("Begin")
            )) return;

        // plain background
        cursor.EmitLdarg0();
        // Inserted before that Begin, with the level (argument 0) passed in, so background HD
        // masks reach the back buffer ahead of the level's screen-space batch.
        cursor.EmitDelegate(RenderStylemasksBgHd);

        static void RenderStylemasksBgHd(Level level) {
            // Render the style HD stylemasks only; they'll be handled as non-HD later on
            ShouldRenderHd = true;
            StylegroundMaskRenderer.Instance?.RenderWith(level);
        }

        // foreground
        if (!cursor.TryGotoNextBestFit(MoveType.After,
                instr => instr.MatchCallvirt<SpriteBatch>("End")
            )) return;

        // The search resumes from the Begin found above, so this lands after the next
        // SpriteBatch.End; if none is found, only the background pass is injected.
        cursor.EmitLdarg0();
        cursor.EmitDelegate(RenderStylemasksFgHd);

        // Injected after the matching SpriteBatch.End, so the foreground HD pass draws over the
        // level's final screen-space pass with a batch of its own.
        static void RenderStylemasksFgHd(Level level) {
            // Render the style HD stylemasks only; they'll be handled as non-HD later on
            ShouldRenderHd = true;
            StylegroundMaskRenderer.Instance?.RenderWith(level, true);
        }
    }

    /// <summary>
    /// Does not call orig. Because &amp;&amp; binds tighter than ||, the target is returned as-is
    /// when it is null, disposed, or already matches both scaled dimensions; for example, a
    /// BufferWidth of 320 gives 1920 in HD mode.
    /// </summary>
    private static VirtualRenderTarget PatchedEnsureBufferDimensions(Func<VirtualRenderTarget, VirtualRenderTarget> orig, VirtualRenderTarget target) {
        int factor = GetHdBackdrop ? 6 : 1;

        if (target is null || target.IsDisposed || target.Width == ZoomOutCompat.BufferWidth * factor
                && target.Height == ZoomOutCompat.BufferHeight * factor) return target;

        target.Width = ZoomOutCompat.BufferWidth * factor;
        target.Height = ZoomOutCompat.BufferHeight * factor;
        // Reload is needed so the new Width and Height take effect on the underlying target.
        target.Reload();

        return target;
    }

    // always replace HD stylemask buffers, but also replace non-HD stylemask buffers
    private static VirtualRenderTarget PatchedGetBuffer(Func<string, bool, VirtualRenderTarget> orig, string tag, bool foreground) {
        // Never calls orig. HD and plain buffers share one dictionary per layer and are kept apart
        // by the hd_ key prefix.
        Dictionary<string, VirtualRenderTarget> buffers = StylegroundMaskRenderer.GetBuffers(foreground);
        string key = GetHdBackdrop ? HdPrefix + tag : tag;

        // Existing buffers are reused but still passed through the dimension check, so a change in
        // buffer size is picked up on the next lookup.
        if (buffers.TryGetValue(key, out VirtualRenderTarget buffer)) return ZoomOutCompat.EnsureBufferDimensions(buffer);

        // actually create the buffer
        string prefix = GetHdBackdrop ? HdPrefix : "";
        string name = foreground ? "StyleMaskHelper_StylegroundMask_fg_" : "StyleMaskHelper_StylegroundMask_bg_";
        // Example: tag water on the background with GetHdBackdrop set gives key hd_water and name
        // hd_StyleMaskHelper_StylegroundMask_bg_water.
        name = prefix + name + tag;
        int factor = GetHdBackdrop ? 6 : 1;

        // The new target is stored under the key before being returned, so later lookups reuse it.
        buffers[key] = buffer = VirtualContent.CreateRenderTarget(
            name,
            ZoomOutCompat.BufferWidth * factor,
            ZoomOutCompat.BufferHeight * factor
        );

        return ZoomOutCompat.EnsureBufferDimensions(buffer);
    }

    private static void PatchedRenderWith(Action<StylegroundMaskRenderer, Scene, bool, bool> orig, StylegroundMaskRenderer self, Scene scene, bool fg, bool behind = false) {
        // set ShouldRenderHd as RenderHd
        RenderHd = ShouldRenderHd;
        // reset
        ShouldRenderHd = false;

        // Runs for every RenderWith call, whether it comes from the injected passes or elsewhere,
        // so RenderHd is always overwritten before Render reads it.
        orig.Invoke(self, scene, fg, behind);
    }

    /// <summary>
    /// Replaces Render without calling orig. Custom-fade masks are composited through the mask
    /// effect, and other masks draw their slices of the buffers directly, from hd_ buffers in
    /// screen space when RenderHd is set.
    /// </summary>
    private static void PatchedRenderLikeEntirelyNobodyShouldEverDoThis(Action<StylegroundMaskRenderer, Scene> orig, StylegroundMaskRenderer self, Scene scene) {
        Level level = scene as Level;

        Dictionary<string, VirtualRenderTarget> buffers = StylegroundMaskRenderer.GetBuffers(self.Foreground);

        // Nothing is drawn when this layer has no buffers or CelesteTAS asks for simplified
        // backdrops.
        if (buffers.Count == 0) return;
        if (StyleMaskModule.CelesteTASLoaded && CelesteTASCompat.SimplifiedBackdrop) return;

        List<Entity> entities = scene.Tracker.GetEntities<StylegroundMask>();
        List<StylegroundMask> masks = new();

        if (entities is null || entities.Count == 0) return;

        // If ShouldRenderMask was not found, the null-conditional yields null, the is-true test
        // fails and the mask is skipped.
        foreach (Entity entity in entities)
            if (entity is StylegroundMask mask && ShouldRenderMask?.Invoke(self, [mask]) is true)
                masks.Add(mask);

        // <vanilla>
        IEnumerable<StylegroundMask> opaqueMasks = masks.Where(mask => mask.Fade == Mask.FadeType.Custom);
        // Both queries are lazy and are re-run against masks on each Any and foreach.
        IEnumerable<StylegroundMask> blendedMasks = masks.Where(mask => mask.Fade != Mask.FadeType.Custom);
        // </vanilla>

        if (opaqueMasks.Any()) {
            // The current targets are saved so each composite can return to them after drawing
            // into TempA.
            RenderTargetBinding[] bindings = Engine.Graphics.GraphicsDevice.GetRenderTargets();

            foreach (var (tag, buffer) in buffers) {
                bool begun = false;

                foreach (StylegroundMask mask in self.GetMasksWithTag(level, tag)) {
                    // <vanilla>
                    if (mask.Fade != Mask.FadeType.Custom) continue;
                    if (ShouldRenderMask?.Invoke(self, [mask]) is not true) continue;
                    // </vanilla>

                    // <vanilla>
                    if (!begun) {
                        // TempA is cleared and its batch begun only on the first qualifying mask,
                        // so a tag with no custom-fade masks causes no target switch.
                        Engine.Graphics.GraphicsDevice.SetRenderTarget(GameplayBuffers.TempA);
                        Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
                        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
                            DepthStencilState.None, RasterizerState.CullNone, null, level.Camera.Matrix);

                        begun = true;
                    }
                    // </vanilla>

                    mask.DrawFadeMask(); // <- vanilla
                }

                if (begun) {
                    // <vanilla>
                    Draw.SpriteBatch.End();

                    Engine.Graphics.GraphicsDevice.SetRenderTargets(bindings);
                    // Texture slot 1 gives MaskEffect the styleground buffer, while TempA, drawn
                    // at the camera position, supplies the fade shape as the batch texture.
                    Engine.Graphics.GraphicsDevice.Textures[1] = buffer;
                    Draw.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp,
                        DepthStencilState.None, RasterizerState.CullNone, StyleMaskModule.MaskEffect, level.Camera.Matrix);

                    Draw.SpriteBatch.Draw(GameplayBuffers.TempA, level.Camera.Position, Color.White);
                    Draw.SpriteBatch.End();
                    // </vanilla>
                }
            }
        }

        if (blendedMasks.Any()) {
            // In HD mode the batch draws in screen pixels with an identity matrix and linear
            // filtering; otherwise it draws in world space with the camera transform and point
            // sampling.
            Matrix cameraMatrix = RenderHd ? Matrix.Identity : level.Camera.Matrix;
            SamplerState sampler = RenderHd ? SamplerState.LinearWrap : SamplerState.PointClamp;

            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, sampler,
                DepthStencilState.None, RasterizerState.CullNone, null, cameraMatrix);

            foreach (StylegroundMask mask in blendedMasks) {
                foreach (string tag in mask.RenderTags) {
                    if (!RenderHd) {
                        // Plain pass: looks up the tag itself and skips any buffer whose name
                        // starts with hd_.
                        if (buffers.TryGetValue(tag, out VirtualRenderTarget buffer) && !buffer.Name.StartsWith(HdPrefix)) {
                            foreach (Mask.MaskSlice slice in mask.GetMaskSlices()) {
                                Draw.SpriteBatch.Draw(
                                    buffer,
                                    slice.Position,
                                    slice.Source,
                                    Color.White * slice.GetValue(mask.AlphaFrom, mask.AlphaTo),
                                    0f,
                                    Vector2.Zero,
                                    1f,
                                    SpriteEffects.None,
                                    0f
                                );
                            }
                        }
                    } else {
                        string hdTag = HdPrefix + tag;

                        // HD pass: looks up hd_ plus the tag and requires the buffer's name to
                        // carry the hd_ prefix as well.
                        if (buffers.TryGetValue(hdTag, out VirtualRenderTarget buffer) && buffer.Name.StartsWith(HdPrefix)) {
                            // Scales 320-wide slice coordinates to the view. With a 1920-pixel
                            // view the factor is 6, so a Source of (10, 20, 40, 30) becomes (60,
                            // 120, 240, 180).
                            float scaleFactor = Engine.ViewWidth / 320f;
                            foreach (Mask.MaskSlice slice in mask.GetMaskSlices()) {
                                Rectangle viewMatchingSliceSize = new Rectangle(
                                    (int)(slice.Source.X * scaleFactor),
                                    (int)(slice.Source.Y * scaleFactor),
                                    (int)(slice.Source.Width * scaleFactor),
                                    (int)(slice.Source.Height * scaleFactor)
                                );

                                // The scaled rectangle is both destination and source, so each HD
                                // buffer pixel lands on the same screen pixel and the slice's
                                // Position is not used.
                                Draw.SpriteBatch.Draw(
                                    buffer,
                                    viewMatchingSliceSize,
                                    viewMatchingSliceSize,
                                    Color.White * slice.GetValue(mask.AlphaFrom, mask.AlphaTo),
                                    0f,
                                    Vector2.Zero,
                                    SpriteEffects.None,
                                    0f
                                );
                            }
                        }
                    }
                }
            }

            Draw.SpriteBatch.End();

            // Clears the one-call HD request; with no blended masks it stays set until the next
            // RenderWith overwrites it.
            RenderHd = false;
        }
    }
}
