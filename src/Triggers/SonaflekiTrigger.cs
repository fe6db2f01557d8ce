/*
 * Plays a screen-melt effect when the player enters the trigger: the current frame is captured,
 * then slides down in 32-pixel columns at random speeds until every column has left the screen.
 * ScreenMelt takes the snapshot by rendering the level itself with a static flag set, and an IL
 * hook on Level.Render then sends the final output to MeltTarget. ScreenMelt.Render draws the
 * shifted columns into MeltDrawTarget. An On hook on Level.Render draws that target over the
 * finished frame while MeltTarget exists. Static fields link the hooks and the entity.
 */
using System.Collections;
using System.Linq;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Cil;
// ReSharper disable InconsistentNaming

namespace Celeste.Mod.WhereAmI.Triggers {
    // ReSharper disable once UnusedType.Global
    [CustomEntity("WhereAmI/SonaflekiTrigger")]
    public class SonaflekiTrigger : Trigger {
        /// <summary>
        /// True only during the snapshot call in ScreenMelt.Added, which is when the IL hook
        /// redirects the output of Level.Render.
        /// </summary>
        private static bool RenderToTarget;
        private static VirtualRenderTarget MeltTarget, MeltDrawTarget;
        public SonaflekiTrigger(EntityData data, Vector2 offset)
            : base(data, offset) {
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);

            if (Scene.Entities.FindFirst<ScreenMelt>() != null) {
                return;
            }

            Scene.Add(new ScreenMelt(Vector2.Zero));
        }

        /// <summary>
        /// Tracked(false) registers this exact type with the tracker, and Added relies on that to
        /// count live melts.
        /// </summary>
        [Tracked(false)]
        private class ScreenMelt : Entity {
            /// <summary>
            /// Per-column state shared by every instance, which is why Added lets only one melt
            /// keep running.
            /// </summary>
            private static float[] Positions, Speeds;
            private const int SegmentWidth = 32;
            private static bool AnimationDone;
            private static float Timer;
            private bool Captured;

            public ScreenMelt(Vector2 position) : base(position) {
                // HUD draws it in the HUD pass, Global keeps it across room transitions, and
                // PauseUpdate lets it run while paused.
                AddTag(Tags.HUD);
                AddTag(Tags.Global);
                AddTag(Tags.PauseUpdate);
            }

            public override void Added(Scene scene) {
                base.Added(scene);

                if (Scene is not Level level) {
                    return;
                }

                AnimationDone = false;

                if (!Scene.Tracker.Entities.ContainsKey(typeof(ScreenMelt))) {
                    Logger.Log(LogLevel.Debug, "DEBUG", "fuck1");
                    RemoveSelf();
                    return;
                }

                var melts = Scene.Tracker.GetEntitiesTrackIfNeeded<ScreenMelt>();
                if (melts == null) {
                    return;
                }

                if (melts.Count > 1) {
                    Logger.Log(LogLevel.Debug, "DEBUG", "fuck2");
                    RemoveSelf();
                    return;
                }

                int width = Engine.Graphics.GraphicsDevice.PresentationParameters.BackBufferWidth;
                int height = Engine.Graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
                // Integer division drops any remainder: a 1920-pixel backbuffer gives 60 columns,
                // and so does a 1930-pixel one.
                int segments = width / SegmentWidth;
                Positions = new float[segments];
                Speeds = new float[segments];
                for (int i = 0; i < segments; i++) {
                    Positions[i] = 0f;
                    // The upper bound of Next is exclusive, so each column falls 6 to 11 pixels
                    // per update.
                    Speeds[i] = Calc.Random.Next(6, 12);
                }

                // MeltDrawTarget is created once. MeltTarget is created again after each melt
                // releases it in Removed.
                if (MeltTarget == null) {
                    MeltTarget = VirtualContent.CreateRenderTarget("whoami-melt-rt", width, height);
                }

                if (MeltDrawTarget == null) {
                    MeltDrawTarget = VirtualContent.CreateRenderTarget("whoami-meltdraw-rt", width, height);
                }

                GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
                // Renders the whole level into the cleared MeltTarget. The IL hook turns the final
                // switch of Level.Render to the backbuffer into a switch to MeltTarget, so the
                // finished frame lands there.
                gd.SetRenderTarget(MeltTarget);
                gd.Clear(Color.Transparent);

                RenderToTarget = true;
                level.Render();
                RenderToTarget = false;
                Captured = true;

                // Holds the snapshot still for a quarter second before the columns start moving.
                Timer = 0.25f;
                Add(new Coroutine(DrawRoutine()));
            }

            public override void Removed(Scene scene) {
                base.Removed(scene);

                // Only MeltTarget is released, and Render and the On hook stop once it is null;
                // MeltDrawTarget stays alive for the next melt. A duplicate that removed itself in
                // Added took no snapshot, so it leaves the live melt's one alone.
                if (!Captured) return;
                MeltTarget?.Dispose();
                MeltTarget = null;
            }

            private IEnumerator DrawRoutine() {
                if (Scene is not Level) {
                    yield break;
                }

                Audio.Play("event:/WhereAmI/sonafleki");

                // Removal, and with it the release of MeltTarget in Removed, waits for Update to
                // mark the animation done.
                while (!AnimationDone) {
                    yield return null;
                }

                RemoveSelf();
            }

            public override void Update() {
                base.Update();

                if (Timer > 0f) {
                    Timer -= Engine.DeltaTime;
                    return;
                }

                for (int i = 0; i < Positions.Length; i++) {
                    Positions[i] += Speeds[i];
                }

                if (MeltTarget == null) {
                    AnimationDone = true;
                    return;
                }

                // Done once every column is past the snapshot's bottom edge. A speed-6 column over
                // 1080 pixels needs 181 updates, since 180 × 6 only equals the height.
                AnimationDone = Positions.All(p => p > MeltTarget.Height);
            }

            public override void Render() {
                base.Render();

                if (MeltTarget == null || MeltDrawTarget == null) {
                    return;
                }

                // The HUD batch is closed while the render target is swapped, then reopened at the
                // end as the HUD renderer opens it, so later HUD drawing still has its batch.
                GameplayRenderer.End();

                GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
                SpriteBatch sb = Draw.SpriteBatch;

                // Saves the current targets so HUD drawing continues on the same target
                // afterwards.
                RenderTargetBinding[] previous = gd.GetRenderTargets();

                gd.SetRenderTarget(MeltDrawTarget);
                gd.Clear(Color.Transparent);
                sb.Begin();

                for (int i = 0; i < Positions.Length; i++) {
                    // Each column takes its own 32-pixel strip of the snapshot and draws it
                    // lowered by that column's position.
                    Rectangle area = new Rectangle(i * SegmentWidth, 0, SegmentWidth, MeltTarget.Height);
                    Vector2 position = new Vector2(i * SegmentWidth, Positions[i]);

                    sb.Draw(MeltTarget, position, area, Color.White);
                }

                sb.End();

                gd.SetRenderTargets(previous);

                HiresRenderer.BeginRender();
            }
        }


        internal static void Load() {
            IL.Celeste.Level.Render += LevelOnRender;
            On.Celeste.Level.Render += LevelOnRender;
        }

        internal static void Unload() {
            IL.Celeste.Level.Render -= LevelOnRender;
            On.Celeste.Level.Render -= LevelOnRender;
        }

        private static void LevelOnRender(ILContext il) {
            ILCursor c = new ILCursor(il);

            // Matches the call that sets a null render target, which is the switch of Level.Render
            // to the backbuffer.
            if (!c.TryGotoNextBestFit(MoveType.After,
                    i => i.MatchCall<Engine>("get_Instance"),
                    i => i.MatchCallvirt<Game>("get_GraphicsDevice"),
                    i => i.MatchLdnull(),
                    i => i.MatchCallvirt<GraphicsDevice>("SetRenderTarget"))) {
                Logger.Log(LogLevel.Debug, "DEBUG", "failed");
                return;
            }

            RenderTarget2D CopyScreen(RenderTarget2D orig) {
                // Outside the snapshot call, the render still goes to the backbuffer.
                if (!RenderToTarget || MeltTarget == null) {
                    return orig;
                }

                return MeltTarget;
            }

            // Steps back before SetRenderTarget, so the delegate takes the null already on the
            // stack and returns the target SetRenderTarget receives.
            c.Index--;
            c.EmitDelegate(CopyScreen);
        }

        private static void LevelOnRender(On.Celeste.Level.orig_Render orig, Level self) {
            // Draws after the game's own render, so the melted copy covers the finished frame.
            orig(self);

            if (MeltTarget == null) {
                return;
            }

            HiresRenderer.BeginRender();
            Draw.SpriteBatch.Draw(MeltDrawTarget, Vector2.Zero, Color.White);
            HiresRenderer.EndRender();
        }
    }
}
