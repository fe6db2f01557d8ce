/*
 * Exposes four area keys, each looked up by SID through AreaData.Get and converted with ToKey on
 * every read rather than cached, so every access repeats the lookup.
 */
using Celeste.Mod.WhereAmI.Entities.WokeStylemasksWithPronounsAndHdParallax;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.WhereAmI.Utils;

public static class Areas {
        public static AreaKey OverworldArea => AreaData.Get("whoami/whereami/overworld")
                                                       .ToKey();

        public static AreaKey Gallery => AreaData.Get("whoami/whereami/gallery").ToKey();

        public static AreaKey Internet => AreaData.Get("whoami/whereami/theinternet").ToKey();

        public static AreaKey Belonging => AreaData.Get("whoami/whereami/wheredoibelong").ToKey();
    }
