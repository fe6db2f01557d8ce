using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities;

/// <summary>
/// Imitates the title screen over the fake mountain: Enter fades the title in while the mountain
/// camera eases to the title view.
/// </summary>
public class FakeOuiTitleScreen : Entity {
    private static readonly MountainCamera TitleCamera = new(new Vector3(0f, 6.4f, 32f), new Vector3(0f, 8f, 0f));

    private readonly TheEvilFuckedUpFakeMenu Menu;
    private readonly MTexture Title;
    private float Alpha;

    public FakeOuiTitleScreen(TheEvilFuckedUpFakeMenu menu) {
        Menu = menu;
        Title = GFX.Game["title/logo"];
        AddTag(Tags.HUD);
    }

    public IEnumerator Enter() {
        Menu.Mountain.EaseCamera(AreaKey.Default.ID, TitleCamera, 1f);
        for (float t = 0f; t < 1f; t += Engine.DeltaTime) {
            Alpha = Ease.CubeInOut(t);
            yield return null;
        }
        Alpha = 1f;
    }

    public override void Render() {
        if (Alpha <= 0f) return;
        Title.DrawCentered(new Vector2(960f, 300f), Color.White * Alpha, 1f);
    }
}
