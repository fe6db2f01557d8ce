/*
 * Closes the game half a second after the scene begins, through a coroutine that Begin adds to
 * HelperEntity.
 */
using System.Collections;
using Monocle;

namespace Celeste.Mod.WhereAmI.Scenes {
    public class SaveQuitScene : Scene {
        public override void Begin() {
            base.Begin();
            HelperEntity.Add(new Coroutine(SaveQuitRoutine()));
        }

        private IEnumerator SaveQuitRoutine() {
            yield return 0.5f;
            Engine.Instance.Exit();
        }
    }
}
