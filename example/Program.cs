// The host's part, and no more: boot the stand-in game, load the mod from its folder as the mod
// loader does, then play one short room built in code from the mod's entity ids (the part a map
// file plays) and print what the mod did.
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using SDL2;

Celeste.Celeste game = new();
// Loads the mod from the program's own folder and keeps its module, so the next line can tell its
// name apart from the rest.
EverestModule module = Everest.Loader.LoadMod(AppContext.BaseDirectory);
// Prints the mod's name and then every other registered module by name. Among them are Celeste and
// Everest, which the game's constructor adds directly to Everest.Modules.
Console.WriteLine($"loaded {module.Metadata.Name} beside {string.Join(", ", Everest.Modules.Select(m => m.Metadata.Name).Where(n => n != module.Metadata.Name))}");

// Builds one entity or trigger record. Its ID packs the position as x * 1000 + y, so the player at
// 16,160 gets 16160. Its single node is centered 40 units above it, so a trigger at 40,120 of
// width 40 gets the node 60,80. A key may appear only once among the values, because ToDictionary
// throws on a repeated key.
EntityData Place(string id, int x, int y, int width = 0, int height = 0, params (string Key, object Value)[] values) => new() {
    Name = id, ID = x * 1000 + y, Position = new Vector2(x, y), Width = width, Height = height,
    Values = values.ToDictionary(v => v.Key, v => v.Value), Nodes = [new Vector2(x + width / 2, y - 40)]
};

AreaData area = new() {
    SID = "example/room",
    Levels = [new LevelData {
        Name = "b-00",
        Entities = [
            Place("player", 16, 160),
            Place("solid", 0, 160, 320, 24),
            Place("WhereAmI/SkipSpotlightController", 0, 0),
        ],
        Triggers = [
            Place("WhereAmI/DisableRetryTrigger", 40, 120, 40, 40),
            Place("WhereAmI/PlaySoundTrigger", 100, 120, 20, 40, ("eventName", "event:/WhereAmI/spotlight"), ("parameterName", "fade"), ("parameterValue", 0.5f)),
            Place("WhereAmI/CameraZoomTrigger", 140, 120, 40, 40, ("zoomAmount", 2f)),
            Place("eventTrigger", 220, 120, 40, 40, ("event", "WhereAmI/Sky")),
        ]
    }]
};
// The area must be in AreaData.Areas before its session is made, because its key is its index in
// that list. The intro area that the game's constructor adds comes ahead of it.
AreaData.Areas.Add(area);
// Gives the run a current save in slot 0 before the level is entered.
SaveData.Start(new SaveData(), 0);

string scene = null;
// Advances the game one frame at a time and runs the optional callback after each tick. Whenever
// the scene's type name differs from the last one printed, it prints the new name, so the first
// non-null scene is always printed.
void Step(int frames, Action each = null) {
    for (int i = 0; i < frames; i++) {
        game.Tick();
        each?.Invoke();
        if (Engine.Scene?.GetType().Name != scene) Console.WriteLine($"scene: {scene = Engine.Scene?.GetType().Name}");
    }
}

LevelEnter.Go(new Session(area.ToKey()), false);
Step(60);
// The cast throws unless the scene reached after these 60 frames is a Level.
Level level = (Level) Engine.Scene;
Console.WriteLine($"spotlight wipe: {(level.Wipe == null ? "skipped (SkipSpotlightController)" : level.Wipe.GetType().Name)}");

Player player = level.Tracker.GetEntity<Player>();
int played = 0;
Input.MoveX.Value = 1;
Step(240, () => {
    foreach (var sound in Audio.Played.Skip(played)) Console.WriteLine($"audio: {sound.Path}{string.Concat(sound.Parameters.Select(p => $" {p.Key}={p.Value}"))}");
    played = Audio.Played.Count;
    // The disable-retry trigger spans x 40 to 80. Once it has turned retry off and locked pausing,
    // the player is moved to 82, past its right edge, so this prints only once.
    if (player.X > 40 && player.X < 82 && !level.CanRetry && level.PauseLock) { Console.WriteLine($"x {player.X:0}: retry off and pause locked (room b-00)"); player.X = 82; }
    // Once the zoom reaches 2, the player is moved to 200, past the zoom trigger at 140 to 180 and
    // just short of the event trigger at 220, so this prints only once.
    if (level.Zoom >= 2f && player.X < 200) { Console.WriteLine($"x {player.X:0}: camera zoomed to {level.Zoom:0.0}"); player.X = 200; }
});
Input.MoveX.Value = 0;
// Runs 22 seconds at 60 frames each with no movement. Confirm is set pressed on every frame, and
// only the new audio paths are printed, without their parameters.
Step(60 * 22, () => {
    foreach (var sound in Audio.Played.Skip(played)) Console.WriteLine($"audio: {sound.Path}");
    played = Audio.Played.Count;
    Input.MenuConfirm.Pressed = true;
});
Console.WriteLine($"flags: {string.Join(", ", level.Session.Flags)}");
Console.WriteLine($"window title: {SDL.SDL_GetWindowTitle(Engine.Instance.Window.Handle)}");
Console.WriteLine($"music: {Audio.CurrentMusic}, ambience: {Audio.GetEventName(Audio.CurrentAmbienceEventInstance)}");
