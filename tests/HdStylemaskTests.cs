using Celeste.Mod.MaxHelpingHand.Effects;
using Celeste.Mod.StyleMaskHelper.Entities;
using Microsoft.Xna.Framework.Graphics;

public class HdStylemaskTests {
    private class Plain : Backdrop {
        public override void Render(Scene scene) {
            Draw.SpriteBatch.Begin();
            Draw.Rect(20, 20, 20, 20, Color.Orange);
            Draw.SpriteBatch.End();
        }
    }

    private static Color[] Pixels(RenderTarget2D target) {
        Color[] pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        return pixels;
    }

    [Fact]
    public void AMaskedHdParallaxIsDrawnFromItsHdBufferAtScreenResolutionAndAPlainBackdropInTheNormalPass() {
        Level level = Host.Enter(Host.Place("StyleMaskHelper/StylegroundMask", 8, 4, 160, 100, ("tag", "hd,plain")));
        level.Camera.Position = new Vector2(0, 4);
        level.Background.Backdrops.AddRange([new HdParallax(GFX.Game["bgs/hd"], new Vector2(100, 20), Vector2.One) { Tags = ["hd"] },
            new AnimatedHdParallax(GFX.Game["bgs/hd"], new Vector2(200, 40), Vector2.One) { Tags = ["hd"] }, new Plain { Tags = ["plain"] }]);
        level.Foreground.Backdrops.Add(new HdParallax(GFX.Game["bgs/hd"], new Vector2(100, 20), Vector2.One) { Tags = ["hd"] });
        try {
            Host.Step();
            RenderTarget2D hd = StylegroundMaskRenderer.GetBuffers(false)["hd_hd"], plain = StylegroundMaskRenderer.GetBuffers(false)["plain"], fgHd = StylegroundMaskRenderer.GetBuffers(true)["hd_hd"];
            // Both HD parallaxes of the tag (8x8 at 100,16 and 200,36 in view) land six times the size in its hd_ buffer; the plain one in its usual buffer.
            Assert.Equal((1920, 1080, 320, 180), (hd.Width, hd.Height, plain.Width, plain.Height));
            Assert.Equal((Color.White, Color.White, Color.Orange), (Pixels(hd)[130 * 1920 + 610], Pixels(hd)[250 * 1920 + 1210], Pixels(plain)[30 * 320 + 30]));

            // HD pass: on the back buffer before the level is drawn there, the mask's slice scaled by 1920 / 320.
            List<GraphicsCall> calls = Engine.Instance.GraphicsDevice.Calls;
            GraphicsCall hdDraw = Assert.Single(calls, c => c.Texture == hd);
            Assert.Equal((null, new RectangleF(48, 0, 960, 600), new Rectangle(48, 0, 960, 600), Matrix.Identity), (hdDraw.Target, hdDraw.Destination, hdDraw.Source, hdDraw.Matrix));
            Assert.True(calls.IndexOf(hdDraw) < calls.FindIndex(c => c.Texture == GameplayBuffers.Level.Target));
            // The foreground HD pass: on the back buffer after the level is drawn there.
            GraphicsCall fgDraw = Assert.Single(calls, c => c.Texture == fgHd);
            Assert.True(calls.IndexOf(fgDraw) > calls.FindIndex(c => c.Texture == GameplayBuffers.Level.Target) && fgDraw.Target == null);
            // Normal pass: only the plain buffer, into the level.
            Assert.Equal(GameplayBuffers.Level.Target, Assert.Single(calls, c => c.Texture == plain).Target);
            Assert.Equal(Color.Orange, Pixels(GameplayBuffers.Level)[21 * 320 + 30]);
        } finally {
            StylegroundMaskRenderer.Instance = null;
        }
    }
}
