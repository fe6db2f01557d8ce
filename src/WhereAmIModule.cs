/*
 * Everest entry point for the mod. The constructor stores the instance behind Instance, which the
 * static Settings, Session and SaveData accessors cast from. Load imports the HamburgerHelper
 * interop and installs each feature's hooks, plus CommandBreaker only when the unload file exists.
 * It then requires every loaded module's name to be in Dependencies; otherwise it removes the
 * hooks and throws. Unload removes all of them.
 */
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Imports;
using static Celeste.Mod.WhereAmI.Imports.Imports;
using Celeste.Mod.WhereAmI.Triggers;
using Celeste.Mod.WhereAmI.Utils;
using MonoMod.ModInterop;
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using Celeste.Mod.WhereAmI.Entities.DesktopIcons;
using Celeste.Mod.WhereAmI.Entities.WokeStylemasksWithPronounsAndHdParallax;

namespace Celeste.Mod.WhereAmI;

public class WhereAmIModule : EverestModule {
    public static WhereAmIModule Instance { get; private set; }
    
    public override Type SettingsType => typeof(WhereAmIModuleSettings);
    public static WhereAmIModuleSettings Settings => (WhereAmIModuleSettings) Instance._Settings;

    public override Type SessionType => typeof(WhereAmIModuleSession);
    public static WhereAmIModuleSession Session => (WhereAmIModuleSession) Instance._Session;

    public override Type SaveDataType => typeof(WhereAmIModuleSaveData);
    public static WhereAmIModuleSaveData SaveData => (WhereAmIModuleSaveData) Instance._SaveData;
    
    public WhereAmIModule() {
        Instance = this;

        Logger.SetLogLevel(nameof(WhereAmIModule), LogLevel.Info);
    }

    /// <summary>
    /// The allow-list is matched by exact, case-sensitive name. A module without metadata yields a
    /// null name and fails the check.
    /// </summary>
    private readonly HashSet<string> Dependencies = ["AdamsAddons", "Celeste", "CherryHelper", "CollabUtils2", "ContortHelper", "CrystallineHelper", "DzhakeHelper", "Everest", "ExtendedVariantMode", "FrostHelper", "HamburgerHelper", "MaxHelpingHand", "PrismaticHelper", "ShroomHelper", "SorbetHelper", "StyleMaskHelper", "VivHelper", "VortexHelper", "auspicioushelper", "OzmasOddities",
        // Other mods that might exist within it
        "zzWhereAmI"
    ];

    public override void Load() {
        ModInteropManager.ModInterop(typeof(HamburgerHelperImports));
        FontEditUtils.Load();
        DialogUtils.Load();
        GlobalUnload.Load();
        SkipSpotlightController.Load();
        TheEvilFuckedUpFakeMenu.Load();
        TitleScreenTransitionEdit.Load();
        DialogCenterController.Load();
        CustomIntroTypeController.Load();
        WindowUtils.Load();
        PhotographyTransition.Load();
        ObjShape.Load();
        TransparencyController.Load();
        SonaflekiTrigger.Load();
        HdStylemaskHooks.Load();
        RecycleBin.Load();
        // Checked only here, so creating or deleting the file later leaves this hook as it is
        // until the next load.
        if (GlobalUnload.CheckUnloadFile()) {
            CommandBreaker.Load();
        }

        if (!CheckSpecificMods()) {
            // Removes the hooks installed above before the exception propagates.
            Unload();
            throw new IncorrectDependencyException("You did not disable every non-dependency for 'a deep descent into a world not made for you (you don't belong here)'");
        }
    }

    public override void Unload() {
        FontEditUtils.Unload();
        DialogUtils.Unload();
        SkipSpotlightController.Unload();
        TheEvilFuckedUpFakeMenu.Unload();
        TitleScreenTransitionEdit.Unload();
        DialogCenterController.Unload();
        CustomIntroTypeController.Unload();
        WindowUtils.Unload();
        GlobalUnload.Unload();
        PhotographyTransition.Unload();
        ObjShape.Unload();
        TransparencyController.Unload();
        SonaflekiTrigger.Unload();
        HdStylemaskHooks.Unload();
        RecycleBin.Unload();
        // Runs even when Load skipped CommandBreaker.
        CommandBreaker.Unload();
    }

    private bool CheckSpecificMods() {
        // Example: with only Everest, Celeste and zzWhereAmI loaded, this is true; one extra
        // module with any other name makes it false.
        return Everest.Modules.All(mod => Dependencies.Contains(mod.Metadata?.Name));
    }
}
