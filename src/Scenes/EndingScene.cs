/*
 * Final scene that silences music and ambience when it begins, then draws one line of red text
 * centred in the window on every frame.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Scenes {
    public class EndingScene : Scene {
        public override void Begin() {
            base.Begin();
            Audio.SetMusic("event:/none", true, true);
            Audio.SetAmbience("event:/none", true);
        }

        public override void Render() {
            base.Render();

            Vector2 screenCenter = new Vector2(Engine.ViewWidth, Engine.ViewHeight) / 2f;

            Draw.SpriteBatch.Begin();
            // The 0.5 justify puts the middle of the text on the screen centre. The scene opens
            // its own sprite batch around the call.
            ActiveFont.Draw(
                "I don't belong here.", 
                screenCenter, 
                Vector2.One / 2f, 
                Vector2.One, 
                Calc.HexToColor("FF0000"));
            Draw.SpriteBatch.End();
        }
    }
}
