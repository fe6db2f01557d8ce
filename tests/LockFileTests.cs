/*
 * Exercises the unload lock file. While the file exists, players are removed from levels, and the
 * console command whereami_deleteunloadfile deletes it. The second test loads the module with the
 * file present and types a scripted run of console lines. It checks the coloured replies and which
 * lines reach the command history. It also checks that the game exits only well after two "i
 * belong here" lines. The module is unloaded and reloaded in a finally.
 */
using Celeste.Mod.WhereAmI.Utils;

public class LockFileTests {
    /// <summary>
    /// The lock file sits in the game assembly's folder.
    /// </summary>
    private static readonly string LockFile = Path.Combine(Path.GetDirectoryName(typeof(Celeste.Celeste).Assembly.Location), "IDONTBELONGHERE.txt");

    private static void Type(string line) {
        // Sets the console's current text and submits it, as pressing Enter would.
        Engine.Commands.currentText = line;
        Engine.Commands.EnterCommand();
    }

    [Fact]
    public void LockFileRemovesPlayersUntilTheConsoleCommandDeletesIt() {
        Level level = Host.Enter(Host.Place("player", 100, 160));
        GlobalUnload.CreateUnloadFile();
        try {
            // Waits up to 5000 ms of wall-clock time, not frames, for the check to report the
            // file.
            Assert.True(SpinWait.SpinUntil(GlobalUnload.CheckUnloadFile, 5000));
            Host.Step(2);
            Assert.Null(level.Tracker.GetEntity<Player>());
            // Every line of the file is either empty or that one phrase.
            Assert.All(File.ReadAllLines(LockFile), line => Assert.Contains(line, new[] { "", "i don't belong here." }));
            Type("whereami_deleteunloadfile");
            Assert.False(File.Exists(LockFile));
        } finally {
            GlobalUnload.DeleteUnloadFile();
        }
    }

    [Fact]
    public void WithTheLockFileAtLoadTheConsoleAnswersThenSaysGoodbyeAndExits() {
        Host.Module.Unload();
        GlobalUnload.CreateUnloadFile();
        // The file exists during Load and is deleted just after, so what follows comes from the
        // state the module saw at load.
        SpinWait.SpinUntil(GlobalUnload.CheckUnloadFile, 5000);
        Host.Module.Load();
        GlobalUnload.DeleteUnloadFile();
        int exited = 0;
        EventHandler<EventArgs> exit = (_, _) => exited++;
        Engine.Instance.Exiting += exit;
        try {
            Host.Enter();
            Engine.Commands.drawCommands.Clear();
            Engine.Commands.commandHistory.Clear();
            string[] lines = ["i belong here", "i dont belong here.", "you don't belong here", "geen", "pink 3", "I belong here", "clear", "clear", "clear", "whereami_deleteunloadfile", "green", "a", "a", " , "];
            foreach (string line in lines) Type(line);
            // drawCommands is newest first, so it is reversed to compare in typed order.
            Assert.Equal([
                ("you don't.", Color.Orange), ("correct.", Color.Orange), ("yes, that is what i told you.", Color.Orange), ("you don't belong here.", Color.Green),
                ("you don't belong here. 3", Color.DeepPink), ("you don't belong here.", Color.Red), ("you don't belong here.", Color.Red),
                ("someone won't always be there to silence the things you don't like to hear", Color.Orange), ("you don't belong here.", Color.Red), ("you don't belong here.", Color.Red),
                ("you don't belong here.", Color.Red), ("you don't belong here.", Color.Green), ("you don't belong here.", Color.Red), ("you don't belong here.", Color.Red), ("you don't belong here.", Color.Red)
            ], Engine.Commands.drawCommands.AsEnumerable().Reverse().Select(l => (l.Text, l.Color)));
            // History is newest first, and repeated consecutive lines are stored once: three
            // clears become one and the two "a" lines become one.
            Assert.Equal([" , ", "a", "green", "whereami_deleteunloadfile", "clear", "I belong here", "pink 3", "geen", "you don't belong here", "i dont belong here.", "i belong here"], Engine.Commands.commandHistory);
            Type("i belong here");
            Type("i belong here");
            // 40 seconds of frames pass with no exit, and by then the newest reply is the cycle
            // line.
            Host.Step(60 * 40);
            Assert.Equal(0, exited);
            Assert.Equal("once this is all over, the cycle will repeat itself again.", Engine.Commands.drawCommands[0].Text);
            // The exit then fires within 120 more frames, exactly once.
            Host.StepUntil(() => exited == 1, 120);
            // The two "i belong here" lines never enter the history.
            Assert.Equal([" , ", "a"], Engine.Commands.commandHistory.Take(2));
        } finally {
            Engine.Instance.Exiting -= exit;
            Host.Module.Unload();
            Host.Module.Load();
        }
    }
}
