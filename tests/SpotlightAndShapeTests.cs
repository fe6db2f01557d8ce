/// <summary>
/// Checks two level features through the test host. A level entered with only a player starts with
/// a SpotlightWipe, and placing the skip controller removes it. An ObjShape draws its model exactly
/// once on every stepped frame.
/// </summary>
public class SpotlightAndShapeTests {
    [Fact]
    public void OnlyALevelWithoutTheControllerStartsWithTheSpotlightWipe() {
        Assert.IsType<SpotlightWipe>(Host.Enter(Host.Place("player", 100, 160)).Wipe);
        Assert.Null(Host.Enter(Host.Place("player", 100, 160), Host.Place("WhereAmI/SkipSpotlightController", 0, 0)).Wipe);
    }

    [Fact]
    public void AnObjShapeDrawsItsModelEveryFrame() {
        string file = Path.Combine(AppContext.BaseDirectory, "shape.obj");
        // A one-triangle model is written beside the test binaries and deleted in finally so later
        // runs start without it.
        File.WriteAllText(file, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        try {
            Host.Enter(Host.Place("WhereAmI/ObjShape", 100, 100, values: ("model", "shape.obj")));
            for (int frame = 0; frame < 3; frame++) {
                Host.Step();
                Assert.Single(Engine.Instance.GraphicsDevice.Calls, c => c.Kind == "model" && c.Text == "shape.obj");
            }
        } finally {
            File.Delete(file);
        }
    }
}
