using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.StyleMaskHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities.WokeStylemasksWithPronounsAndHdParallax;

public static partial class HdStylemaskHooks {
    /// <summary>
    /// After the original has drawn the non-HD stylegrounds into their buffers, the masked HD
    /// parallaxes of each tag are drawn together at screen resolution into its "hd_" buffer, which
    /// GetBuffer makes six times the size while GetHdBackdrop is set.
    /// </summary>
    private static void HookRenderStylegroundsIntoBuffers(Action<StylegroundMaskRenderer, Scene> orig, StylegroundMaskRenderer self, Scene scene) {
        orig(self, scene);
        if (scene is not Level level) return;

        HashSet<string> maskTags = level.Tracker.GetEntities<StylegroundMask>().Cast<StylegroundMask>().SelectMany(mask => mask.RenderTags).ToHashSet();
        BackdropRenderer dummy = (BackdropRenderer) DummyBackdropRenderer.GetValue(null);

        foreach ((BackdropRenderer renderer, bool foreground) in new[] { (level.Background, false), (level.Foreground, true) }) {
            foreach (string tag in maskTags) {
                List<Backdrop> backdrops = renderer.Backdrops.Where(b => IsHdParallax(b) && b.Tags.Contains(tag)).ToList();
                if (backdrops.Count == 0) continue;

                GetHdBackdrop = true;
                VirtualRenderTarget buffer = StylegroundMaskRenderer.GetBuffer(tag, foreground);
                GetHdBackdrop = false;

                Engine.Graphics.GraphicsDevice.SetRenderTarget(buffer);
                Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
                dummy.Backdrops = backdrops;
                RenderForReal.Invoke(null, [level, dummy]);
            }
        }

        Engine.Graphics.GraphicsDevice.SetRenderTarget(null);
    }
}
