/*
 * Opens the window overlay through WindowUtils when the player enters and closes it on exit, so
 * the overlay shows only while the player is inside.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.WhereAmI.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Triggers;

/// <summary>
/// Maps place it under the TestTrigger id, not the class name.
/// </summary>
[CustomEntity("WhereAmI/TestTrigger")]
public class EnableOverlayTrigger : Trigger
{
    public EnableOverlayTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        
        WindowUtils.OpenOverlay();
    }

    public override void OnLeave(Player player)
    {
        base.OnLeave(player);
        
        WindowUtils.CloseOverlay();
    }
}
