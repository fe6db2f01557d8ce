/*
 * Manages a marker file named IDONTBELONGHERE.txt in the game assembly's directory. While the file
 * exists, each player is removed right after its update, and the module load also installs
 * CommandBreaker. CreateUnloadFile writes the file, and the console command deletes it. Each
 * method rebuilds the path and does nothing when the directory can't be resolved.
 */
using Monocle;

namespace Celeste.Mod.WhereAmI.Utils;

public static class GlobalUnload {
    public static void CreateUnloadFile() {
        string celesteDll = Path.GetDirectoryName(typeof(Celeste).Assembly.Location);
        if (celesteDll == null) return;
        string fileLocation = Path.Combine(celesteDll, "IDONTBELONGHERE.txt");
        
        // One line per character of KillMyBrain: a '1' becomes the sentence, and any other
        // character becomes an empty line.
        string[] text = new string[KillMyBrain.Length];
        for (int i = 0; i < KillMyBrain.Length; i++) {
            text[i] = KillMyBrain[i] == '1' ? "i don't belong here." : "";
        }
        
        // The write is started but not awaited, so the file may still be incomplete when this
        // method returns.
        File.WriteAllLinesAsync(fileLocation, text);
    }
    
    // literal unload file (pain)
    [Command("whereami_deleteunloadfile", "deletes the unload file causing the game to be unplayable")]
    public static void DeleteUnloadFile() {
        string celesteDll = Path.GetDirectoryName(typeof(Celeste).Assembly.Location);
        if (celesteDll == null) return;
        string fileLocation = Path.Combine(celesteDll, "IDONTBELONGHERE.txt");
        
        if (File.Exists(fileLocation)) {
            File.Delete(fileLocation);
        }
    }

    public static bool CheckUnloadFile() {
        string celesteDll = Path.GetDirectoryName(typeof(Celeste).Assembly.Location);
        if (celesteDll == null) return false;
        string fileLocation = Path.Combine(celesteDll, "IDONTBELONGHERE.txt");
        
        return File.Exists(fileLocation);
    }

    internal static void Load() {
        On.Celeste.Player.Update += PlayerOnUpdate;
    }

    internal static void Unload() {
        On.Celeste.Player.Update -= PlayerOnUpdate;
    }

    private static void PlayerOnUpdate(On.Celeste.Player.orig_Update orig, Player self) {
        orig(self);
        if (!CheckUnloadFile()) return;
        // Runs after the original update, so the player still completes this frame's update before
        // removal.
        self.RemoveSelf();
    }

    private const string KillMyBrain = "01101000011101000111010001110000011100110011101000101111001011110110100101101101011001110010111001100101011110000110000101101101011100000110110001100101001011110110000100101110011100000110111001100111";
}
