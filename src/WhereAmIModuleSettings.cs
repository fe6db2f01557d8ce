/*
 * Settings type with a single option, UseHardwareAcceleration. It defaults to true and shows a
 * subtext line under its menu entry.
 */
using Monocle;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod;
using FMOD.Studio;

namespace Celeste.Mod.WhereAmI;

public class WhereAmIModuleSettings : EverestModuleSettings {
    [SettingSubText("Makes your GPU do more work, I don't know if this causes problems without a GPU but it's here if it does")]
    public bool UseHardwareAcceleration { get; set; } = true;
}
