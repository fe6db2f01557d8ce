// Stand-ins for the other mods the mod calls, written from its calls: StyleMaskHelper (styleground
// masks drawn from per-tag buffers), MaxHelpingHand (HD parallax stylegrounds) and HamburgerHelper
// (its window helpers, exported for mod interop).
using System.Reflection;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Celeste.Mod.StyleMaskHelper.Compat;
using Celeste.Mod.StyleMaskHelper.Entities;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.ModInterop;
using SDL2;

namespace Celeste.Mod.HamburgerHelper {
    public class HamburgerHelperModule : EverestModule {
        public HamburgerHelperModule() { Metadata = new EverestModuleMetadata { Name = "HamburgerHelper" }; }
        public override void Load() => typeof(WindowUtilsExports).ModInterop();
        public override void Unload() { }
    }

    [ModExportName("HamburgerHelper.WindowUtils")]
    public static class WindowUtilsExports {
        /// <summary>The icon last set on each window.</summary>
        public static readonly Dictionary<IntPtr, MTexture> Icons = new();

        public static void SetWindowTitle(string title) => SDL.SDL_SetWindowTitle(Engine.Instance.Window.Handle, title);
        public static void SetWindowIconFromMTexture(IntPtr window, MTexture icon) => Icons[window] = icon;
    }
}

namespace Celeste.Mod.MaxHelpingHand {
    public class MaxHelpingHandModule : EverestModule {
        public MaxHelpingHandModule() { Metadata = new EverestModuleMetadata { Name = "MaxHelpingHand" }; }
        public override void Load() { }
        public override void Unload() { }
    }
}

namespace Celeste.Mod.MaxHelpingHand.Effects {
    /// <summary>A parallax styleground drawn at screen resolution; the low-resolution pass draws nothing of it.</summary>
    public class HdParallax(MTexture texture, Vector2 position, Vector2 scroll) : Backdrop {
        public readonly MTexture Texture = texture;
        public Vector2 Position = position, Scroll = scroll;

        /// <summary>Draws a renderer's HD parallaxes at six times the gameplay scale into the bound target.</summary>
        private static void renderForReal(Level level, BackdropRenderer renderer) {
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Matrix.Identity);
            foreach (HdParallax parallax in renderer.Backdrops.OfType<HdParallax>().Where(p => p.Visible))
                Draw.SpriteBatch.Draw(parallax.Texture.Texture, (parallax.Position - level.Camera.Position * parallax.Scroll) * 6f, null, Color.White, 0f, Vector2.Zero, 6f, SpriteEffects.None, 0f);
            Draw.SpriteBatch.End();
        }
    }

    public class AnimatedHdParallax(MTexture texture, Vector2 position, Vector2 scroll) : HdParallax(texture, position, scroll);
}

namespace Celeste.Mod.StyleMaskHelper {
    public class StyleMaskModule : EverestModule {
        public static bool CelesteTASLoaded;
        public static Effect MaskEffect;

        public StyleMaskModule() { Metadata = new EverestModuleMetadata { Name = "StyleMaskHelper" }; }

        /// <summary>Masked stylegrounds leave the normal backdrop pass and are drawn from their buffers after it.</summary>
        public override void Load() => On.Celeste.BackdropRenderer.Render += (orig, self, scene) => {
            StylegroundMaskRenderer masks = StylegroundMaskRenderer.Instance;
            if (masks == null || scene is not Level level || self != level.Background && self != level.Foreground) {
                orig(self, scene);
                return;
            }
            HashSet<string> tags = scene.Tracker.GetEntities<StylegroundMask>().Cast<StylegroundMask>().SelectMany(m => m.RenderTags).ToHashSet();
            List<Backdrop> masked = self.Backdrops.Where(b => b.Visible && b.Tags.Overlaps(tags)).ToList();
            masked.ForEach(b => b.Visible = false);
            orig(self, scene);
            masked.ForEach(b => b.Visible = true);
            masks.RenderWith(scene, self == level.Foreground);
        };

        /// <summary>
        /// Unload is empty in this stub, so the BackdropRenderer.Render hook added in Load stays in
        /// place. StyleMaskHelper's own module removes its hooks when it unloads.
        /// </summary>
        public override void Unload() { }
    }
}

namespace Celeste.Mod.StyleMaskHelper.Compat {
    public static class ZoomOutCompat {
        public static int BufferWidth => 320;
        public static int BufferHeight => 180;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static VirtualRenderTarget EnsureBufferDimensions(VirtualRenderTarget target) {
            if (target.Width == BufferWidth && target.Height == BufferHeight) return target;
            target.Width = BufferWidth;
            target.Height = BufferHeight;
            target.Reload();
            return target;
        }
    }

    public static class CelesteTASCompat {
        public static bool SimplifiedBackdrop;
    }
}

namespace Celeste.Mod.StyleMaskHelper.Entities {
    public class Mask : Entity {
        public enum FadeType { None, LeftToRight, RightToLeft, TopToBottom, BottomToTop, Custom }

        /// <summary>A part of the mask: where it is in the world and which part of the buffer (camera-relative) it shows.</summary>
        public struct MaskSlice {
            public Vector2 Position;
            public Rectangle Source;
            public float Value;
            public float GetValue(float from, float to) => from + (to - from) * Value;
        }

        public FadeType Fade;
        public float AlphaFrom = 0f, AlphaTo = 1f;

        public Mask(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Fade = Enum.Parse<FadeType>(data.Attr("fade", "None"), true);
            AlphaFrom = data.Float("alphaFrom", 0f);
            AlphaTo = data.Float("alphaTo", 1f);
        }

        /// <summary>
        /// Here Fade, the parsed fade type, is never read: every mask gives one slice that covers
        /// all of it with Value 1, so GetValue always returns AlphaTo. StyleMaskHelper instead
        /// splits a fading mask into several slices whose values run from AlphaFrom to AlphaTo.
        /// </summary>
        public List<MaskSlice> GetMaskSlices() {
            Vector2 camera = ((Level) Scene).Camera.Position;
            return [new MaskSlice { Position = Position, Source = new Rectangle((int) (X - camera.X), (int) (Y - camera.Y), (int) Width, (int) Height), Value = 1f }];
        }

        public void DrawFadeMask() => Draw.Rect(Position, Width, Height, Color.White);
    }

    [Tracked, CustomEntity("StyleMaskHelper/StylegroundMask")]
    public class StylegroundMask : Mask {
        public readonly string[] RenderTags;

        public StylegroundMask(EntityData data, Vector2 offset) : base(data, offset) {
            RenderTags = data.Attr("tag").Split(',', StringSplitOptions.RemoveEmptyEntries);
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            if (StylegroundMaskRenderer.Instance?.Scene != scene) scene.Add(StylegroundMaskRenderer.Instance = new StylegroundMaskRenderer(scene));
        }
    }

    /// <summary>Renders tagged stylegrounds into per-tag buffers before the frame, and draws them through the masks.</summary>
    public class StylegroundMaskRenderer(Scene scene) : Renderer {
        public static StylegroundMaskRenderer Instance;
        private static readonly BackdropRenderer DummyBackdropRenderer = new();
        private static readonly Dictionary<string, VirtualRenderTarget> foregroundBuffers = new(), backgroundBuffers = new();
        public readonly Scene Scene = scene;
        public bool Foreground;

        public static Dictionary<string, VirtualRenderTarget> GetBuffers(bool foreground) => foreground ? foregroundBuffers : backgroundBuffers;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static VirtualRenderTarget GetBuffer(string tag, bool foreground) {
            Dictionary<string, VirtualRenderTarget> buffers = GetBuffers(foreground);
            if (!buffers.TryGetValue(tag, out VirtualRenderTarget buffer))
                buffers[tag] = buffer = VirtualContent.CreateRenderTarget((foreground ? "StyleMaskHelper_StylegroundMask_fg_" : "StyleMaskHelper_StylegroundMask_bg_") + tag,
                    ZoomOutCompat.BufferWidth, ZoomOutCompat.BufferHeight);
            return ZoomOutCompat.EnsureBufferDimensions(buffer);
        }

        public IEnumerable<StylegroundMask> GetMasksWithTag(Level level, string tag) =>
            level.Tracker.GetEntities<StylegroundMask>().Cast<StylegroundMask>().Where(m => m.RenderTags.Contains(tag));

        private bool ShouldRenderMask(StylegroundMask mask) => mask.Visible;

        public override void BeforeRender(Scene scene) => RenderStylegroundsIntoBuffers(scene);

        /// <summary>The masked stylegrounds of each tag are drawn together into its buffer, as the camera sees them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderStylegroundsIntoBuffers(Scene scene) {
            if (scene is not Level level) return;
            HashSet<string> tags = level.Tracker.GetEntities<StylegroundMask>().Cast<StylegroundMask>().SelectMany(m => m.RenderTags).ToHashSet();
            foreach ((BackdropRenderer backdrops, bool fg) in new[] { (level.Background, false), (level.Foreground, true) })
                foreach (string tag in tags) {
                    List<Backdrop> tagged = backdrops.Backdrops.Where(b => b.Tags.Contains(tag)).ToList();
                    if (tagged.Count == 0) continue;
                    Engine.Graphics.GraphicsDevice.SetRenderTarget(GetBuffer(tag, fg));
                    Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
                    DummyBackdropRenderer.Backdrops = tagged;
                    DummyBackdropRenderer.Render(scene);
                }
            Engine.Graphics.GraphicsDevice.SetRenderTarget(null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderWith(Scene scene, bool fg = false, bool behind = false) {
            Foreground = fg;
            Render(scene);
        }

        /// <summary>Draws each tag's buffer through the masks that show it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(Scene scene) {
            if (scene is not Level level) return;
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, level.Camera.Matrix);
            foreach ((string tag, VirtualRenderTarget buffer) in GetBuffers(Foreground))
                foreach (StylegroundMask mask in GetMasksWithTag(level, tag).Where(ShouldRenderMask))
                    foreach (Mask.MaskSlice slice in mask.GetMaskSlices())
                        Draw.SpriteBatch.Draw(buffer, slice.Position, slice.Source, Color.White * slice.GetValue(mask.AlphaFrom, mask.AlphaTo));
            Draw.SpriteBatch.End();
        }
    }
}
