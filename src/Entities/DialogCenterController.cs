/*
 * Moves dialog text to the horizontal centre of the screen while a session flag, read from the
 * level's first controller, is set. Load and Unload add and remove an IL hook on Textbox.Render.
 * The hook finds a position built by adding three locals together and passes that sum, with the
 * textbox, to a local function. That function returns the sum unchanged or a centred replacement.
 */
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using Celeste;

namespace Celeste.Mod.WhereAmI.Entities {
    [CustomEntity("WhereAmI/DialogCenterController")]
    public class DialogCenterController : Entity {
        private readonly string Flag;
        
        public DialogCenterController(EntityData data, Vector2 offset)
            : base(data.Position + offset) {
            // The flag name comes from the map's flag attribute, and falls back to where_flag when
            // the attribute is absent.
            Flag = data.Attr("flag", "where_flag");
        }


        
        internal static void Load() {
            IL.Celeste.Textbox.Render += TextboxOnRender;
        }

        internal static void Unload() {
            IL.Celeste.Textbox.Render -= TextboxOnRender;
        }

        private static void TextboxOnRender(ILContext il) {
            ILCursor c = new ILCursor(il);

            // If the pattern is not found, a debug line is logged and Render is left unpatched.
            if (!c.TryGotoNextBestFit(MoveType.After,
                    instr => instr.MatchLdloc(out _),
                    instr => instr.MatchLdloc(out _),
                    instr => instr.MatchCall<Vector2>("op_Addition"),
                    instr => instr.MatchLdloc(out _),
                    instr => instr.MatchCall<Vector2>("op_Addition"))) {
                Logger.Log(LogLevel.Debug, "DEBUG", "failed");
                return;
            }

            Vector2 CenterDialog(Vector2 orig, Textbox self) {
                float dialogEase = Ease.CubeInOut(self.ease);
                float dialogHeight = 116f;

                Vector2 renderPosition = new Vector2(960f, dialogHeight / 2f) + self.RenderOffset;

                // The vertical base follows the box placement only when there is no render offset.
                // A Bottom anchor gives 1080 − 58 − 272 = 750 and Middle gives 404. The ease then
                // adds up to 136 pixels: 136 at ease 0, and 0 once fully eased.
                if (self.RenderOffset == Vector2.Zero) {
                    if (self.anchor == FancyText.Anchors.Bottom) {
                        renderPosition = new Vector2(960f, 1080f - dialogHeight / 2f - 272f);
                    }
                    else if (self.anchor == FancyText.Anchors.Middle) {
                        renderPosition = new Vector2(960f, 404f);
                    }

                    renderPosition.Y += (int) (136f * (1f - dialogEase));
                }

                Vector2 offset = new Vector2(
                    self.innerTextPadding + (self.portrait != null && self.PortraitSide(self.portrait) < 0 ? 256 : 0),
                    self.innerTextPadding);
                
                // Half of the text area. With ease 1, y ends at the box top plus padding plus half
                // of linesPerPage × lineHeight.
                Vector2 middle = new Vector2(
                    self.portrait == null ? self.maxLineWidthNoPortrait : self.maxLineWidth,
                    self.linesPerPage * self.lineHeight * dialogEase) / 2f;

                if (self.Scene is not Level level) {
                    return orig;
                }

                // The class is not Tracked, so the tracker registers it on demand. Only the first
                // controller's flag is read.
                List<Entity> controllers = level.Tracker.GetEntitiesTrackIfNeeded<DialogCenterController>();

                if (controllers == null || controllers.Count == 0) {
                    return orig;
                }

                if (controllers[0] is not DialogCenterController controller) {
                    return orig;
                }

                if (!level.Session.GetFlag(controller.Flag)) {
                    return orig;
                }

                float x = 960.0f; // center of screen
                float y = renderPosition.Y + offset.Y + middle.Y;

                return new Vector2(x, y);
            }

            // Pushes the textbox after the summed Vector2, so the delegate receives (orig, self)
            // and its return value replaces the sum on the stack.
            c.EmitLdarg0();
            c.EmitDelegate(CenterDialog);
        }
    }
}
