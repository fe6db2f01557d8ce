/*
 * Empty session type that the module registers, adding no fields of its own.
 */
using Monocle;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod;
using FMOD.Studio;

namespace Celeste.Mod.WhereAmI;

public class WhereAmIModuleSession : EverestModuleSession {
}
