/*
 * Blocks retrying while the player is inside the trigger area and allows it again on exit. In the
 * room named b-00 it also locks the pause menu for the same span.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/DisableRetryTrigger")]
public class DisableRetryTrigger : Trigger
{
    public DisableRetryTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        if (Scene is not Level level)
            return;

        level.CanRetry = false;

        if(level.Session.Level == "b-00")
            level.PauseLock = true;
    }

    public override void OnLeave(Player player)
    {
        base.OnLeave(player);

        if (Scene is not Level level)
            return;

        // Set back to true on exit whatever the value was before the player entered.
        level.CanRetry = true;

        if (level.Session.Level == "b-00")
            level.PauseLock = false;
    }
}
