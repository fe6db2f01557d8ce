/*
 * Snow for the 3D mountain that, before each base update, rebuilds its view frustum from the model
 * camera's position and rotation with a far plane of 3. LastFrustum is refreshed only on
 * 0.05-second intervals, while Frustum changes every frame.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.WhereAmI.Entities {
    public class EvilSnow3D : Snow3D {
        public EvilSnow3D(MountainModel model)
            : base(model) {
        }

        public override void Update() {
            Range = 3f;

            Matrix matrix = Matrix.CreatePerspectiveFieldOfView(0.98174775f, 1.7777778f, 0.1f, Range);
            Matrix frustum = Matrix.CreateTranslation(-Model.Camera.Position)
                             * Matrix.CreateFromQuaternion(Model.Camera.Rotation)
                             * matrix;
            if (Scene.OnInterval(0.05f))
                LastFrustum.Matrix = frustum;
            Frustum.Matrix = frustum;
            base.Update();
        }
    }
}
