using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities {
    /// <summary>
    /// A level holding one starts without the spotlight wipe that opens on the player when a chapter
    /// starts.
    /// </summary>
    [CustomEntity("WhereAmI/SkipSpotlightController")]
    [Tracked]
    public class SkipSpotlightController : Entity {
        public SkipSpotlightController(EntityData data, Vector2 offset)
            : base(data.Position + offset) {
        }

        internal static void Load() {
            On.Celeste.Level.LoadLevel += LevelOnLoadLevel;
        }

        internal static void Unload() {
            On.Celeste.Level.LoadLevel -= LevelOnLoadLevel;
        }

        private static void LevelOnLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader) {
            orig(self, playerIntro, isFromLoader);

            if (self.Tracker.GetEntity<SkipSpotlightController>() == null) {
                return;
            }

            // The wipe is taken away before its first frame, so the level shows at once.
            if (self.Wipe is SpotlightWipe wipe) {
                self.Remove(wipe);
                self.Wipe = null;
            }
        }
    }
}
