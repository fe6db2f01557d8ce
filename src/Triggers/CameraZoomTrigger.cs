/*
 * A map trigger that zooms the level camera toward its first node while the player stands inside
 * it and eases back out when the player leaves. Entering stops any running zoom-out, and leaving
 * stops any running zoom-in.
 */
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/CameraZoomTrigger")]
public class CameraZoomTrigger : Trigger {
    private readonly float ZoomAmount;
    private readonly float Duration;
    private readonly float ZoomoutLength;
    private Coroutine ZoomIn;
    private Coroutine ZoomOut;
    private readonly Vector2[] Nodes;

    public CameraZoomTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        ZoomAmount =  data.Float("zoomAmount", 1f);
        Duration = data.Float("duration", 0.5f);
        ZoomoutLength = data.Float("zoomoutLength", 0.5f);
        Nodes = data.NodesOffset(offset);
    }

    public override void OnEnter(Player player) {
        if (Scene is not Level level) return;
        // The node is in world space, and subtracting the camera position makes it relative to the
        // current view. The trigger needs at least one node for this index.
        var focusPoint = Nodes[0] - level.Camera.Position;
        Remove(ZoomOut);
        Add(ZoomIn = new Coroutine(level.ZoomTo(focusPoint, ZoomAmount, Duration)));
    }

    public override void OnLeave(Player player) {
        if (Scene is not Level level) return;
        Remove(ZoomIn);
        Add(ZoomOut = new Coroutine(level.ZoomBack(ZoomoutLength)));
    }
}
