/*
 * Puts the player into the temple-fall state when they spawn overlapping one of these markers, and
 * keeps that fall straight down. Load and Unload add and remove a spawn handler and a temple-fall
 * update hook. The marker reaches the hooks only through its 16×16 hitbox and the level tracker.
 */
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities {
    /// <summary>
    /// Tracked on the next line is what lets the update hook find controllers through
    /// level.Tracker.GetEntities.
    /// </summary>
    [CustomEntity("WhereAmI/CustomIntroTypeController")]
    [Tracked]
    public class CustomIntroTypeController : Entity {
        public CustomIntroTypeController(EntityData data, Vector2 offset)
            : base(data.Position + offset) {
            // The spawn handler's CollideCheck tests the player against this box, so the player
            // must spawn inside it.
            Collider = new Hitbox(16.0f, 16.0f);
        }


        internal static void Load() {
            Everest.Events.Player.OnSpawn += PlayerOnOnSpawn;
            On.Celeste.Player.TempleFallUpdate += PlayerOnTempleFallUpdate;
        }

        internal static void Unload() {
            Everest.Events.Player.OnSpawn -= PlayerOnOnSpawn;
            On.Celeste.Player.TempleFallUpdate -= PlayerOnTempleFallUpdate;
        }

        private static void PlayerOnOnSpawn(Player player) {
            if (player.Scene is not Level) {
                return;
            }

            if (!player.CollideCheck<CustomIntroTypeController>()) {
                return;
            }

            player.StateMachine.State = Player.StTempleFall;
        }

        private static int PlayerOnTempleFallUpdate(On.Celeste.Player.orig_TempleFallUpdate orig, Player self) {
            // The game's update runs first, so any horizontal speed it sets is overwritten
            // afterwards. This happens in any level that holds a controller, whether or not the
            // player spawned in one.
            int ret = orig(self);

            if (self.Scene is not Level level) {
                return ret;
            }

            List<Entity> controllers = level.Tracker.GetEntities<CustomIntroTypeController>();

            if (controllers == null || controllers.Count == 0) {
                return ret;
            }

            if (controllers[0] is not CustomIntroTypeController) {
                return ret;
            }

            // disable the horizontal movement

            self.Speed.X = 0.0f;

            return ret;
        }
    }
}
