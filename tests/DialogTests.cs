/*
 * Checks how textboxes handle inline commands and the centring controller by reading the font,
 * size and position of the most recent text draw recorded by the graphics device. The first test
 * adds temporary dialog entries. In a finally it removes them and the loaded Comic font, so later
 * boxes get the default Renogare at 64.
 */
using System.Collections;
using Microsoft.Xna.Framework.Graphics;

public class DialogTests {
    /// <summary>
    /// Last recorded text draw; LINQ's Last throws if no text has been drawn yet.
    /// </summary>
    private static GraphicsCall LastText() => Engine.Instance.GraphicsDevice.Calls.Last(c => c.Kind == "text");

    [Fact]
    public void FontAndAutoCommandsHoldUntilTheBoxClosesWhileOtherCommandsKeepTheHostPath() {
        Dialog.Language.Dialog["test_font"] = "Hi{trigger 0}{wait 1}{font Comic 32}there{auto true}";
        Dialog.Language.Dialog["test_bad_size"] = "{font Comic big}";
        List<int> ran = [];
        IEnumerator Event(int index) {
            ran.Add(index);
            yield break;
        }
        try {
            // A font size that is not a number is rejected when the textbox is constructed.
            Assert.Throws<FormatException>(() => new Textbox("test_bad_size"));
            Level level = Host.Enter();
            Textbox box = new("test_font", () => Event(0), () => Event(1));
            level.Add(box);
            Host.Step();
            Assert.Equal(("Renogare", 64f), (LastText().Font, LastText().Destination.Height));
            Host.StepUntil(() => LastText().Font == "Comic");
            Assert.Equal(32f, LastText().Destination.Height);
            // No confirm is pressed: {auto true} closes the box.
            Host.StepUntil(() => !box.Opened, 120);
            // Only event 0 ran, matching the single {trigger 0} in the text.
            Assert.Equal([0], ran);
            level.Add(new Textbox("whoami_belonging_nobody"));
            Host.Step();
            // A later textbox starts back at the default font and size, so the font command ends
            // with its own box.
            Assert.Equal(("Renogare", 64f, "T"), (LastText().Font, LastText().Destination.Height, LastText().Text));
        } finally {
            Dialog.Language.Dialog.Remove("test_font");
            Dialog.Language.Dialog.Remove("test_bad_size");
            Fonts.loadedFonts.Remove("Comic");
        }
    }

    [Fact]
    public void DialogCenterControllerCentresTheTextWhileItsFlagIsSet() {
        Level level = Host.Enter(Host.Place("WhereAmI/DialogCenterController", 0, 0));
        level.Add(new Textbox("whoami_belonging_nobody"));
        Host.Step();
        // Without the flag the text is drawn at x 156. Once where_flag is set it is drawn at 960,
        // the centre.
        Assert.Equal(156f, LastText().Destination.X);
        level.Session.SetFlag("where_flag");
        Host.Step();
        Assert.Equal(960f, LastText().Destination.X);
    }
}
