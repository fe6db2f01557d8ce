/*
 * Adds two dialog commands, font and auto, to the game's rich text. An IL hook on FancyText.Parse
 * inserts a call to ProcessDialogEvents into Parse's command handling, and that call turns a
 * matching command into a custom node. A second IL hook on the Textbox routine passes the node it
 * has reached to RunDialogEvents, which applies the change. The font node only sets the static
 * CustomFont and CustomBaseSize, which FontEditUtils reads when drawing and clears when the
 * textbox closes.
 */
using Celeste.Mod.WhereAmI.Entities.DesktopIcons;
using MonoMod.RuntimeDetour;
using System.Reflection;

namespace Celeste.Mod.WhereAmI.Utils;

public class DialogUtils {
    /// <summary>
    /// Null means no override, and drawing then uses the language's font.
    /// </summary>
    public static string CustomFont = null;

    /// <summary>
    /// -1 means keep the language's base size.
    /// </summary>
    public static int CustomBaseSize = -1;

    private static ILHook IlTextboxRunRoutine;
    
    /// <summary>
    /// Returning true marks the command as handled, and false sends Parse down its usual path. Args
    /// are used without checks: font needs a face name and an integer size, such as args [name, 64]
    /// giving BaseSize 64, and auto needs a bool string. Otherwise indexing or parsing throws.
    /// </summary>
    private static bool ProcessDialogEvents(FancyText text, string eventType, List<string> args) {
        switch (eventType) {
            case "font":
                text.group.Nodes.Add(new FontChangeNode {
                    FontFace = args[0], BaseSize = int.Parse(args[1])
                });
                return true;
            case "auto":
                text.group.Nodes.Add(new AutoTextNode {
                    Enabled = bool.Parse(args[0])
                });
                return true;
            default:
                return false;
        }
    }

    private class FontChangeNode : FancyText.Node {
        public string FontFace;
        public int BaseSize;
        
        public void ChangeFont() {
            CustomFont = FontFace;
            CustomBaseSize = BaseSize;
        }
    }

    private class AutoTextNode : FancyText.Node {
        public bool Enabled;
      
        /// <summary>
        /// Does nothing outside a Level; otherwise only the first Textbox found gets its auto
        /// continue set.
        /// </summary>
        public void ChangeAutoText() {
            Level level = Engine.Scene as Level;
            if (level == null) return;
            
            List<Entity> entities = level.Tracker.GetEntitiesTrackIfNeeded<Textbox>();
            if (entities == null || entities.Count == 0) return;
            
            Textbox textbox = entities[0] as Textbox;
            if (textbox == null) return;

            textbox.autoPressContinue = Enabled;
        }
    }

    /// <summary>
    /// Nodes of any other type pass through with no effect.
    /// </summary>
    private static void RunDialogEvents(FancyText.Node node) {
        if (node is FontChangeNode fontNode) {
            fontNode.ChangeFont();
        } else if (node is AutoTextNode autoNode) {
            autoNode.ChangeAutoText();
        }
    }

    internal static void Load() {
        IL.Celeste.FancyText.Parse += FancyTextOnParse;
        
        // RunRoutine is an iterator, so the hook goes on its state machine body, found through
        // GetStateMachineTarget, rather than on the method itself.
        IlTextboxRunRoutine = new ILHook(typeof(Textbox).GetMethod("RunRoutine", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), TextboxOnRunRoutine);
    }
    
    internal static void Unload() {
        IL.Celeste.FancyText.Parse -= FancyTextOnParse;
        
        IlTextboxRunRoutine?.Dispose();
        IlTextboxRunRoutine = null;
    }

    private static void FancyTextOnParse(ILContext il) {
        ILCursor cursor = new ILCursor(il);

        ILLabel continueCase = cursor.DefineLabel();

        int delegateIndex = -1;
        int eventTypeLocal = -1;
        int argListLocal = -1;
        ILLabel addNewNodeStart = cursor.DefineLabel();
        
        // Finds a br followed by the event type local compared with trigger. This captures that
        // local's index and sets continueCase to the label taken when the name is not trigger. If
        // this or a later match fails, the hook logs and leaves Parse unchanged.
        if (!cursor.TryGotoNextBestFit(MoveType.AfterLabel, instr => instr.MatchBr(out _), instr => instr.MatchLdloc(out eventTypeLocal), instr => instr.MatchLdstr("trigger"), instr => instr.MatchBrfalse(out continueCase))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed :(");
            return;
        }

        // AfterLabel leaves the cursor on that branch, so its target can be redirected later.
        delegateIndex = cursor.Index;
        
        // Used only to capture the index of the args list local.
        if (!cursor.TryGotoNextBestFit(MoveType.AfterLabel, instr => instr.MatchLdloc(out argListLocal), instr => instr.MatchLdcI4(0), instr => instr.MatchCallvirt<List<string>>("get_Item"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed :(");
            return; 
        }
        
        if (!cursor.TryGotoNextBestFit(MoveType.AfterLabel, instr => instr.MatchLdloc(out _), instr => instr.MatchStfld<FancyText.Trigger>("Label"), instr => instr.MatchCallvirt<List<FancyText.Node>>("Add"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed :(");
            return;
        }

        // Injected code: it passes the FancyText, event type and args to ProcessDialogEvents. On
        // false it jumps to continueCase, and on true it falls through into the code that follows.
        cursor.MarkLabel(addNewNodeStart);
        
        cursor.EmitLdarg0();
        cursor.EmitLdloc(eventTypeLocal);
        cursor.EmitLdloc(argListLocal);
        cursor.EmitDelegate(ProcessDialogEvents);
        cursor.EmitBrfalse(continueCase);
        
        // Goes back to the br matched first and retargets it to addNewNodeStart, so that jump now
        // enters the injected call.
        cursor.Index = delegateIndex;
        if (cursor.Next == null) return;
        cursor.Next.Operand = addNewNodeStart;
    }

    private static void TextboxOnRunRoutine(ILContext il) {
        ILCursor cursor = new ILCursor(il);

        FieldReference currentNode = null;

        // Stops before the check of whether the current node is an Anchor and captures the field
        // holding that node, so the node can be loaded again for RunDialogEvents.
        if (!cursor.TryGotoNextBestFit(MoveType.Before, instr => instr.MatchLdarg0(), instr => instr.MatchLdfld(out currentNode), instr => instr.MatchIsinst<FancyText.Anchor>(), instr => instr.MatchBrfalse(out _))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed ");
            return; 
        }

        cursor.EmitLdarg0();
        cursor.EmitLdfld(currentNode);
        cursor.EmitDelegate(RunDialogEvents);
    }
}
