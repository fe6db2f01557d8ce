/*
 * Applies the dialog font override. Each text draw first resets the font and size to the current
 * language's. It then swaps in DialogUtils.CustomFont, loading it on first use, and CustomBaseSize
 * when that is not -1. Closing a textbox clears both, so an override lasts only until its dialog
 * closes.
 */
namespace Celeste.Mod.WhereAmI.Utils;

public class FontEditUtils {
    internal static void Load() {
        On.Celeste.Textbox.Close += TextboxOnClose;
        On.Celeste.FancyText.Text.Draw += TextOnDraw;
    }

    internal static void Unload() {
        On.Celeste.Textbox.Close -= TextboxOnClose;
        On.Celeste.FancyText.Text.Draw -= TextOnDraw;
    }

    private static void TextOnDraw(On.Celeste.FancyText.Text.orig_Draw orig, FancyText.Text self, Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start, int end) {
        // Resetting first means draws after the override is cleared return to the language font.
        self.Font = Fonts.Get(Dialog.Language.FontFace);
        self.BaseSize = Dialog.Language.FontFaceSize;
        
        if (DialogUtils.CustomFont != null) {
            if (!Fonts.loadedFonts.TryGetValue(DialogUtils.CustomFont, out _)) {
                Fonts.Load(DialogUtils.CustomFont);
            }
            
            self.Font = Fonts.Get(DialogUtils.CustomFont);

            if (DialogUtils.CustomBaseSize != -1) {
                self.BaseSize = DialogUtils.CustomBaseSize;
            }
        }
        
        orig(self, position, justify, scale, alpha, start, end);
    }

    private static void TextboxOnClose(On.Celeste.Textbox.orig_Close orig, Textbox self) {
        orig(self);
        DialogUtils.CustomFont = null;
        DialogUtils.CustomBaseSize = -1;
    }
}
