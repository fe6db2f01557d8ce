// Stand-in for the desktop's message boxes: SDL with no display shows none and answers at once;
// each box the game asks for is kept, as the player would have seen it.
using HarmonyLib;
using SDL2;

namespace Celeste;

public static class MessageBoxes {
    /// <summary>Every box asked for, in order: title, message, icon flags, buttons.</summary>
    public static readonly List<SDL.SDL_MessageBoxData> Shown = new();

    /// <summary>At boot, before the game can ask for one.</summary>
    internal static void Watch() => new Harmony("host.stand-in.messagebox").Patch(typeof(SDL).GetMethod(nameof(SDL.SDL_ShowMessageBox)),
        prefix: new HarmonyMethod(typeof(MessageBoxes), nameof(Show)));

    private static void Show(ref SDL.SDL_MessageBoxData __0) => Shown.Add(__0);
}
