/*
 * Declares delegate fields that MonoMod ModInterop can fill from exports named
 * HamburgerHelper.WindowUtils; callers invoke them with ?. so an unfilled field is skipped.
 */
using System;
using Monocle;
using MonoMod.ModInterop;

namespace Celeste.Mod.WhereAmI.Imports;

public static class Imports
{
    [ModImportName("HamburgerHelper.WindowUtils")]
    public static class HamburgerHelperImports
    {
        public static int WindowModInteropVersion;
        public static Action<IntPtr, MTexture> SetWindowIconFromMTexture;
        public static Action<string> SetWindowTitle;
  
    }
}
