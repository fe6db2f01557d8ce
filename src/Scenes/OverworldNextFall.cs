/*
 * Plays a cutscene on the 3D mountain and then starts a level chosen from the transition index.
 * The Maddy3D marker trembles at one camera target, then falls to the next while the camera
 * follows. The constructor builds the mountain, snow and marker and starts two coroutines on
 * HelperEntity. One drives the camera, sound and fall; the other cycles the window title and icon
 * for about 11.75 seconds. For index 2 the window is hidden and the log is opened before the level
 * starts, and other indexes fade out.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Imports;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Mod.WhereAmI.Utils;
using MonoMod.Utils;

namespace Celeste.Mod.WhereAmI.Scenes {
    public class OverworldNextFall : Scene {
        private readonly Maddy3D Maddy;
        private readonly MountainRenderer Mountain;

        private readonly int TransitionIndex;

        private readonly MountainCamera StartCamera, FallCamera;

        /// <summary>
        /// Camera pairs in fall order. The constructor reads entries index and index + 1, so a
        /// transition index must be 0 to 2.
        /// </summary>
        private readonly (Vector3 Position, Vector3 Target)[] Cameras = [
            (new Vector3(-0.484f, 39.266f, 24.453f), new Vector3(-1.765f, 35.1f, 7.908f)),
            (new Vector3(-21.193f, 31.64f, 19.782f), new Vector3(-11.267f, 26.979f, 9.218f)),
            (new Vector3(1.695f, 30.07f, 32.207f), new Vector3(-1.252f, 24.999f, 17.671f)),
            (new Vector3(1.695f, 11.256f, 32.207f), new Vector3(0.852f, 16.348f, 17.671f))
        ];

        public OverworldNextFall(int transitionIndex) {
            TheEvilFuckedUpFakeMenu.ScaleSkybox = true;
            SaveData.Instance.LastArea_Safe = Areas.OverworldArea;

            StartCamera = new MountainCamera(Cameras[transitionIndex].Position, Cameras[transitionIndex].Target);
            FallCamera = new MountainCamera(Cameras[transitionIndex + 1].Position, Cameras[transitionIndex + 1].Target);

            TransitionIndex = transitionIndex;

            Add(Mountain = new MountainRenderer());
            // Snaps the view 2 units in front of StartCamera along its look direction, so the
            // 0.4-second ease in Routine pulls it back out to StartCamera.
            Mountain.SnapCamera(Areas.OverworldArea.ID, new MountainCamera(
                StartCamera.Position + Calc.SafeNormalize(StartCamera.Target - StartCamera.Position) * 2f,
                StartCamera.Target));

            Add(new HiresSnow {
                ParticleAlpha = 0f
            });

            Add(Maddy = new Maddy3D(Mountain));
            Maddy.Falling();
            Maddy.frames = MTN.Mountain.GetAtlasSubtextures("whoami/whereami/marker/unknown");

            HelperEntity.Add(new Coroutine(Routine()));
            HelperEntity.Add(new Coroutine(TitleRoutine()));
        }

        private static AreaKey IndexToArea(int transitionIndex) {
            return transitionIndex switch {
                0 => Areas.Gallery,
                1 => Areas.Internet,
                2 => Areas.Belonging,
                _ => AreaKey.Default
            };
        }

        private static IEnumerator TitleRoutine() {
            int titleIteration = 0;
            int iconIteration = 0;
            int frame = 0;
            // Each entry is how many times "?♥" is repeated in the title. The title and icon
            // indexes advance together but wrap independently, over 15 and 6 entries.
            int[] titles = [9, 4, 15, 14, 20, 2, 5, 12, 15, 14, 7, 8, 5, 18, 5];
            string[] suffixes = ["a", "b", "c", "d", "e", "f"];

            // The loop counts elapsed DeltaTime, so it ends after about 11.75 seconds at any frame
            // rate.
            for (float i = 0.0f; i <= 11.75f; i += Engine.DeltaTime) {
                int repeatsThisIteration = titles[titleIteration];
                string titleString = string.Concat(Enumerable.Repeat("?♥", repeatsThisIteration));
                IntPtr window = Engine.Instance.Window.Handle;
                string suffix = suffixes[iconIteration];
                MTexture icon = GFX.Game["hamburger/icons/memory" + suffix];
                
                // Both imports are nullable delegates, so a null one leaves the title or icon
                // unchanged.
                Imports.Imports.HamburgerHelperImports.SetWindowTitle?.Invoke(titleString);
                Imports.Imports.HamburgerHelperImports.SetWindowIconFromMTexture?.Invoke(window, icon);

                // The test comes before the increment, so the first title shows for one frame and
                // each later title for six. Frame 0 advances to index 1, which is then shown on
                // frames 1 to 6.
                if (frame++ % 6 == 0) {
                    titleIteration = (titleIteration + 1) % titles.Length;
                    iconIteration = (iconIteration + 1) % suffixes.Length;
                }
                yield return null;
            }
        }

        private IEnumerator Routine() {
            Audio.SetMusic("event:/none", true, true);
            Audio.SetAmbience("event:/none", true);

            // Enter the overworld

            Mountain.EaseCamera(Areas.OverworldArea.ID, StartCamera, 0.4f, true);
            Maddy.Position = StartCamera.Target;
            // Jitters the marker up to 0.05 on each axis around the start target, thirty times,
            // before the fall.
            for (int i = 0; i < 30; i++) {
                Maddy.Position = StartCamera.Target + new Vector3(
                    Calc.Range(Calc.Random, -0.05f, 0.05f),
                    Calc.Range(Calc.Random, -0.05f, 0.05f),
                    Calc.Range(Calc.Random, -0.05f, 0.05f));
                yield return 0.01f;
            }

            EventInstance descend = Audio.Play("event:/WhereAmI/descend");
            yield return 0.1f;

            // The 4.1-second fall starts 0.1 seconds before the 4-second camera ease, so both end
            // at the same moment.
            Maddy.Add(new Coroutine(MaddyFall(4.1f)));
            yield return 0.1f;

            Mountain.EaseCamera(Areas.OverworldArea.ID, FallCamera, 4.0f, true);
            Mountain.ForceNearFog = true;

            yield return 4.0f;
            yield return 0.25f;

            // lil bounce

            MountainCamera cameraRaised = new MountainCamera(FallCamera.Position + Mountain.Model.Forward * 3f, FallCamera.Target);

            // Moves the camera 3 units along the model's forward axis from the fall view, over
            // half a second.
            Mountain.EaseCamera(Areas.OverworldArea.ID, cameraRaised, 0.5f, true);

            if (TransitionIndex == 2) {
                // if we're doing the inception level, then hide game, open log, somehow make it not crash on close, add game

                IntPtr window = Engine.Instance.Window.Handle;
                IntPtr console = IntPtr.Zero;
                // In ShowWindow, 0 hides the console and 5 shows it again. Both calls are Windows
                // ones: where they can't be loaded, the console is left as it is.
                try { console = GetConsoleWindow(); ShowWindow(console, 0); } catch (DllNotFoundException) { }
                SDL2.SDL.SDL_HideWindow(window);

                // The descent sound is cut at once here, while the other branch leaves it playing
                // under the wipe.
                descend.stop(STOP_MODE.IMMEDIATE);

                yield return 0.5f;
                
                WindowUtils.OpenLog();
                yield return 10;
                yield return WindowUtils.ResetRoutine();

                try { ShowWindow(console, 5); } catch (DllNotFoundException) { }
                SDL2.SDL.SDL_RaiseWindow(window);
            }
            else {
                FadeWipe wipe = new FadeWipe(this, false) {
                    Duration = 3f
                };

                while (wipe.Percent < 1f) {
                    yield return null;
                }
            }

            Return();
        }

        private IEnumerator MaddyFall(float duration) {
            // p rises by DeltaTime / duration each frame, e.g. (1/60) ÷ 4.1 ≈ 0.0041, which is
            // about 246 frames. The loop exits before p reaches 1, so the last position set is
            // just short of FallCamera.Target.
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration) {
                Maddy.Position = Vector3.Lerp(StartCamera.Target, FallCamera.Target, p);
                yield return null;
            }
        }

        private void Return() {
            // Undoes the constructor's setup by disposing the mountain and turning skybox scaling
            // off before the level is entered.
            Mountain.Dispose();
            TheEvilFuckedUpFakeMenu.ScaleSkybox = false;

            LevelEnter.Go(new Session(IndexToArea(TransitionIndex)), false);
        }

        #region whati
        // in: hWnd, nCmdShow
        // out: was visible before call
        [DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        #endregion
    }
}
