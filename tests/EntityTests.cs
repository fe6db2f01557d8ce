/*
 * Covers the intro controller and the desktop icon and recycle bin. The bin test follows one
 * chain: an icon thrown into the bin sets its room flag and plays the recycle sound. The bin then
 * draws its void texture through an effect. Touching the emptied bin removes the player, stops
 * drawing into the level buffer and leads to the OverworldNextFall scene with a message box. A
 * second room then checks that entering another level after the world is gone draws the level
 * again.
 */
using Celeste.Mod.WhereAmI.Entities;
using Celeste.Mod.WhereAmI.Entities.DesktopIcons;
using Celeste.Mod.WhereAmI.Scenes;

public class EntityTests {
    [Fact]
    public void APlayerSpawningOnTheIntroControllerTempleFallsStraightDownToTheGround() {
        Level level = Host.Enter(Host.Place("player", 40, 60), Host.Place("WhereAmI/CustomIntroTypeController", 32, 48));
        Player player = level.Tracker.GetEntity<Player>();
        Assert.Equal(Player.StTempleFall, player.StateMachine.State);
        // The temple fall ends in the normal state on the ground: x 40, y 160.
        Host.StepUntil(() => player.StateMachine.State == Player.StNormal, 120);
        Assert.Equal(new Vector2(40, 160), player.Position);
    }

    [Fact]
    public void AnIconThrownIntoTheBinSendsItsRoomThenTouchingTheEmptyBinEndsTheWorld() {
        Level level = Host.Enter(Host.Place("player", 150, 160), Host.Place("WhereAmI/Icon", 150, 148, values: ("iconId", 3)), Host.Place("WhereAmI/RecycleBin", 236, 146));
        Player player = level.Tracker.GetEntity<Player>();
        Icon icon = level.Tracker.GetEntity<Icon>();
        Holdable hold = icon.Get<Holdable>();
        // 30 idle frames confirm the icon rests where it was placed before it is picked up.
        Host.Step(30);
        Assert.Equal(new Vector2(150, 148), icon.Position);
        hold.Pickup(player);
        // Released with a rightward push, toward the bin at x 236.
        hold.Release(Vector2.UnitX);
        Host.StepUntil(() => level.Session.GetFlag("goto-room-3"), 60);
        Assert.Equal("event:/WhereAmI/recycle", Audio.Played[^1].Path);
        Host.Step(2);
        Assert.Null(icon.Scene);
        MTexture bin = GFX.Game["objects/WhereAmI/bin/void"];
        Assert.Contains(Engine.Instance.GraphicsDevice.Calls, c => c.Texture == bin.Texture && c.Effect != null);
        TriggerTests.Walk(level, 244);
        Host.StepUntil(() => player.Scene == null, 90);
        Host.Step();
        // While the world is gone, no draw call targets the level buffer.
        Assert.DoesNotContain(Engine.Instance.GraphicsDevice.Calls, c => c.Target == GameplayBuffers.Level.Target);
        Host.StepUntil(() => Engine.Scene is OverworldNextFall, 600);
        // The fake menu's static ScaleSkybox is put back to false.
        TheEvilFuckedUpFakeMenu.ScaleSkybox = false;
        Assert.Equal("...", MessageBoxes.Shown[^1].title);

        // Left while the world is gone (a restart or quit): the next level draws again.
        level = Host.Enter(Host.Place("player", 244, 160), Host.Place("WhereAmI/Icon", 150, 148), Host.Place("WhereAmI/RecycleBin", 236, 146));
        // With the icon removed the bin is empty, and the player standing on it at x 244 is then
        // removed.
        level.Tracker.GetEntity<Icon>().RemoveSelf();
        Host.StepUntil(() => level.Tracker.GetEntity<Player>() == null, 90);
        Host.Enter();
        Host.Step();
        Assert.Contains(Engine.Instance.GraphicsDevice.Calls, c => c.Target == GameplayBuffers.Level.Target);
    }
}
