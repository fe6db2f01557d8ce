/*
 * Replaces what the debug console does with submitted lines, and the module installs it only when
 * the unload file exists. The hook never calls the original, so no command runs. Each submitted
 * line raises a static counter. Before the fifteenth, the raw text picks a scripted reply, is
 * pushed to history, and the input line is cleared. On the fifteenth, a coroutine logs a closing
 * sequence and exits the game. Every later line is ignored.
 */
using Monocle;

namespace Celeste.Mod.WhereAmI.Utils;

// im sorry
public static class CommandBreaker {
    /// <summary>
    /// Static and never reset by Unload, so the count carries over if the hook is removed and added
    /// again in the same process.
    /// </summary>
    private static int CommandsEntered = 0;

    /// <summary>
    /// Makes the extra message after clear appear only the first time clear is entered.
    /// </summary>
    private static bool ClearRan = false;
    
    internal static void Load() {
        On.Monocle.Commands.EnterCommand += CommandsOnEnterCommand;
    }

    internal static void Unload() {
        On.Monocle.Commands.EnterCommand -= CommandsOnEnterCommand;
    }

    private static void CommandsOnEnterCommand(On.Monocle.Commands.orig_EnterCommand orig, Commands self) {
        CommandsEntered++;
        
        // Example: the 15th line starts the goodbye routine and returns without a reply or a
        // history entry. The 16th and later lines return at once, so their text stays in the input
        // line.
        switch (CommandsEntered) {
            case 15:
                // The routine is owned by the current scene's helper entity, so it advances with
                // that scene's updates.
                Engine.Scene.HelperEntity.Add(new Coroutine(GoodbyeRoutine(self)));
                
                return;
            case > 15:
                return;
        }

        // Compares the exact raw text, so any other casing, spacing or punctuation falls through
        // to the default reply.
        switch (self.currentText) {
            case "i belong here":
            case "i do belong here":
                self.Log("you don't.", Color.Orange);
                break;
            case "i don't belong here" or "i dont belong here" or "i don't belong here." or "i dont belong here.": 
                self.Log("correct.", Color.Orange);
                break;
            case "you don't belong here" or "you dont belong here" or "you don't belong here." or "you dont belong here.":
                self.Log("yes, that is what i told you.", Color.Orange);
                break;
            case "green" or "geen":
                self.Log("you don't belong here.", Color.Green);
                break;
            case "pink 3":
                self.Log("you don't belong here. 3", Color.DeepPink);
                break;
            case "clear":
                self.Log("you don't belong here.", Color.Red);
                if (ClearRan) break;
                self.Log("someone won't always be there to silence the things you don't like to hear", Color.Orange);
                ClearRan = true;
                break;
            default: 
                self.Log("you don't belong here.", Color.Red);
                break;
        }

        string[] args = self.currentText.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        // A line equal to the newest history entry is not pushed again, so repeating a line leaves
        // only one history item.
        if ((self.commandHistory.Count == 0) || (self.commandHistory[0] != self.currentText)) {
            self.commandHistory.Insert(0, self.currentText);
        }
        self.currentText = "";
        // Returns history browsing to its starting position along with the cleared input.
        self.seekIndex = -1;
        string[] array = new string[Math.Max(args.Length - 1, 0)];
        for (int i = 1; i < args.Length; i++) {
            array[i - 1] = args[i];
        }
    }

    private static void ThisWontRun(Commands self) {
        self.Log("i don't know if anyone will read this", Color.Red);
        self.Log("or if it will appear through ilspy", Color.Red);
        self.Log("but if it does", Color.Red);
        self.Log("please have the sincerest thank you for playing.", Color.Red);
        self.Log("if you found what is below for real, i am proud of you.", Color.Red);
    }

    /// <summary>
    /// In a Monocle coroutine, each float yield waits that many seconds, so the sequence runs about
    /// 41 seconds before Engine.Instance.Exit closes the game.
    /// </summary>
    private static IEnumerator GoodbyeRoutine(Commands self) {
        self.Log("i'm so tired.", Color.Orange);
        yield return 3f;
        
        self.Log("none of this was worth the energy.", Color.Orange);
        yield return 3f;

        self.Log("i hope you're happy.", Color.Orange);
        yield return 3f;
        
        self.Log("PLAYTESTERS:", Color.Orange);
        yield return 3f;
        
        self.Log("PlaytesterOne", Color.Orange);
        self.Log("PlaytesterTwo", Color.Orange);
        self.Log("PlaytesterThree", Color.Orange);
        self.Log("PlaytesterFour", Color.Orange);
        yield return 5f;

        self.Log("the experience is only intended to be played once.", Color.Orange);
        yield return 3f;

        self.Log("if you want to persist, the file you're looking for is IDONTBELONGHERE.txt", Color.Orange);
        yield return 3f;
        
        self.Log("it contains more than just being the file that makes this playable once.", Color.Orange);
        yield return 3f;
        
        self.Log("but if you want back in again, it can be removed safely.", Color.Orange);
        yield return 5f;
        
        self.Log("...", Color.Orange);
        yield return 5f;
        
        self.Log("once this is all over, the cycle will repeat itself again.", Color.Orange);
        yield return 5f;
        
        Engine.Instance.Exit();
    }
}
