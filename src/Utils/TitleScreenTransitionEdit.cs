using System;
using MonoMod.Cil;
using Monocle;
using FMOD.Studio;
using Celeste.Mod.Helpers;
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.WhereAmI.Utils;
public class TitleScreenTransitionEdit {
    /// <summary>
    /// Fixed slot index used for every lookup, load and start of this mod's own save, kept apart
    /// from the menu-selected slots.
    /// </summary>
    private const int BelongingSaveIndex = -10731033;
    private static SaveData BelongingSaveData;
    private static bool Loaded = false;
    private static bool FoundSaveFile = false;
    private static ILHook IlIntroRoutine;

    internal static void Load() {
        IL.Celeste.LevelExit.Begin += LevelExitOnBegin;
        IlIntroRoutine = new ILHook(typeof(GameLoader).GetMethod("IntroRoutine").GetStateMachineTarget(), IlNewIntroRoutine);
    }

    internal static void Unload() {
        IL.Celeste.LevelExit.Begin -= LevelExitOnBegin;
        IlIntroRoutine?.Dispose();
        IlIntroRoutine = null;
    }

    /// <summary>
    /// Rewrites the intro coroutine. It grabs the title snow as it is loaded, then runs GotoLevel in
    /// place of the normal snow-to-next-scene step. The branch after GotoLevel skips that step, the
    /// grab with it, so the snow goes on through SnowLevelEnterGo. Any failed match logs and leaves
    /// the routine untouched.
    /// </summary>
    private static void IlNewIntroRoutine(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        ILLabel exitlabel = il.DefineLabel();
        if (!cursor.TryGotoNextBestFit(MoveType.After,
            instr => instr.MatchLdcI4(0),
            instr => instr.MatchLdloc1(),
            instr => instr.MatchLdfld<GameLoader>("Snow"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }

        // Placed after the snow is loaded, so the delegate takes it and leaves it for the call. The
        // snow is stored so the fake menu can keep rendering the same snow after the title intro.
        cursor.EmitDelegate(SaveSnow);
        if (!cursor.TryGotoNextBestFit(MoveType.After,
            instr => instr.MatchCall<GameLoader>("_GetNextScene"),
            instr => instr.MatchCall<Engine>("set_Scene"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }
        // The branch target is the instruction after set_Scene, so the jump skips the whole
        // next-scene step, its arguments with it.
        cursor.MarkLabel(exitlabel);

        // Rescan from the start. MoveType.Before places GotoLevel ahead of the whole
        // snow/next-scene sequence, not after the first match.
        cursor.Index = 0;
        if (!cursor.TryGotoNextBestFit(MoveType.Before,
            instr => instr.MatchLdcI4(0),
            instr => instr.MatchLdloc1(),
            instr => instr.MatchLdfld<GameLoader>("Snow"), 
            instr => instr.MatchCall<GameLoader>("_GetNextScene"),
            instr => instr.MatchCall<Engine>("set_Scene"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }
        
        HiresSnow SaveSnow(HiresSnow snow) {
            TheEvilFuckedUpFakeMenu.TransitionSnow = snow;
            return snow;
        }

        void GotoLevel() {
            LoadThread();
            // If LoadThread switched to the ending scene, Loaded stays unset and no save is
            // entered or created.
            if (!Loaded) return;
            
            if (FoundSaveFile) {
                EnterSave();
            } else
                CreateSave();
        }
        cursor.EmitDelegate(GotoLevel);
        cursor.EmitBr(exitlabel);
    }

    private static void LevelExitOnBegin(ILContext il) {
        ILCursor cursor = new ILCursor(il);

        // Matches the push of 5 and the snow into the OverworldLoader constructor that ends a
        // level exit.
        if (!cursor.TryGotoNextBestFit(MoveType.AfterLabel,
            instr => instr.MatchLdarg0(),
            instr => instr.MatchLdcI4(5), 
            instr => instr.MatchLdarg0(),
            instr => instr.MatchLdfld<LevelExit>("snow"),
            instr => instr.MatchNewobj<OverworldLoader>(".ctor"))) {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
            return;
        }
        
        // Replaces the int on top of the stack with 0.
        int StartModeChange(int orig) {
            return 0;
        }

        // Hides the game window and swaps in the custom scene instead of returning to the
        // overworld.
        void LeaveGame() {
            SDL2.SDL.SDL_HideWindow(Engine.Instance.Window.Handle);
            Engine.Scene = new SaveQuitScene();
        }

        // Steps past the ldarg.0 and the pushed 5, so both delegates run with the 5 on top of the
        // stack.
        cursor.Index += 2;
        cursor.EmitDelegate(StartModeChange);
        cursor.EmitDelegate(LeaveGame);
    }

    private static void LoadThread() {
        if (GlobalUnload.CheckUnloadFile()) {
            Engine.Scene = new EndingScene();
            return;
        }
        
        // The save file is read only while UserIO is open. A file that exists but loads as null
        // counts as not found, so a fresh save is created.
        if (UserIO.Open(UserIO.Mode.Read)) {
            if (!UserIO.Exists(SaveData.GetFilename(BelongingSaveIndex))) FoundSaveFile = false;
            else {
                SaveData saveData = UserIO.Load<SaveData>(SaveData.GetFilename(BelongingSaveIndex));
                if (saveData != null) {
                    saveData.AfterInitialize();
                    BelongingSaveData = saveData;
                    FoundSaveFile = true;
                } else {
                    FoundSaveFile = false;
                    Logger.Log(LogLevel.Info, "DEBUG", "IDONTBELONGHERE save not found");
                }
            }
            UserIO.Close();
        }
        Loaded = true;
    }

    private static void EnterSave() {
        SaveData.Start(BelongingSaveData, BelongingSaveIndex);
        SaveData.Instance.AssistMode = false;
        SaveData.Instance.VariantMode = false;
        SaveData.Instance.AssistModeChecks();
        // Resume inside the saved area when the session is in one. Otherwise start in the
        // overworld area, reusing the title snow.
        if (SaveData.Instance.CurrentSession_Safe != null && SaveData.Instance.CurrentSession_Safe.InArea) {
            Audio.SetMusic(null);
            Audio.SetAmbience(null);
            LevelEnter.Go(SaveData.Instance.CurrentSession_Safe, true);
        } else {
            Audio.SetMusic(null);
            Audio.SetAmbience(null);
            TheEvilFuckedUpFakeMenu.SnowLevelEnterGo(new Session(Areas.OverworldArea), false,
                (Engine.Scene as GameLoader).Snow);
        }
    }

    private static void CreateSave() {
        Audio.SetMusic(null);
        Audio.SetAmbience(null);
        // New save with assist and variant modes off, always in the fixed slot.
        SaveData.Start(new SaveData() { Name = "I don't belong here.", AssistMode = false, VariantMode = false},
            BelongingSaveIndex);
        TheEvilFuckedUpFakeMenu.SnowLevelEnterGo(new Session(Areas.OverworldArea), false,
            (Engine.Scene as GameLoader).Snow);
    }
}
