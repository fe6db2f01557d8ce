// Stand-in for the game's 3D overworld: the mountain renderer, model and camera, the marker, the 3D
// and screen snow, the skybox and the fog ring. Drawing is recorded on the graphics device (kinds
// "mountain", "skybox", "ring", "snow3d", "hiressnow"). MountainModel.BeforeRender is shaped so
// that its IL holds what the mod's manipulator looks for.
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Microsoft.Xna.Framework {
    /// <summary>
    /// Only keeps the matrix in this stub; XNA's BoundingFrustum also derives its six planes and
    /// eight corners from the matrix, which are what its Contains and Intersects tests use.
    /// </summary>
    public class BoundingFrustum(Matrix matrix) {
        public Matrix Matrix { get; set; } = matrix;
    }
}

namespace Celeste {
    internal static class Record {
        internal static void Call(string kind, Color color, Matrix matrix = default) {
            GraphicsDevice device = Engine.Instance.GraphicsDevice;
            device.Calls.Add(new GraphicsCall(kind, device.Target, color, Matrix: matrix));
        }
    }

    public struct MountainCamera {
        public Vector3 Position, Target;
        public Quaternion Rotation;

        public MountainCamera(Vector3 position, Vector3 target) {
            Position = position;
            Target = target;
            Rotation = Quaternion.CreateFromRotationMatrix(Matrix.CreateLookAt(position, target, Vector3.Up));
        }
    }

    public class Skybox {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw(Matrix matrix, Color color) => Record.Call("skybox", color, matrix);
    }

    public class Ring {
        /// <summary>
        /// The rasterizer state is ignored in this stub, and the ring's geometry is not drawn; only
        /// a "ring" call is recorded, faded by alpha.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw(Matrix matrix, RasterizerState rstate, float alpha) => Record.Call("ring", Color.White * alpha, matrix);
    }

    public class MountainModel : IDisposable {
        public MountainCamera Camera = new(new Vector3(0f, 15f, 25f), new Vector3(0f, 10f, 0f));
        public Vector3 Forward;
        private readonly Skybox skybox = new();
        private readonly Ring fog = new();
        private Matrix projection = Matrix.Identity;

        public void Update() => Forward = Calc.SafeNormalize(Camera.Target - Camera.Position);

        /// <summary>The projection of the screen's shape, from a quarter unit to 50 units away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeforeRender(Scene scene) {
            Update();
            projection = Matrix.CreatePerspectiveFieldOfView(MathF.PI / 4f, (float) Engine.Width / (float) Engine.Height, 0.25f, 50f);
        }

        public void Render() {
            Matrix view = Matrix.CreateTranslation(-Camera.Position) * Matrix.CreateFromQuaternion(Camera.Rotation);
            skybox.Draw(Matrix.CreateTranslation(Camera.Position) * view * projection, Color.White);
            fog.Draw(view * projection, RasterizerState.CullNone, 1f);
            Record.Call("mountain", Color.White, projection);
        }

        public void Dispose() { }
    }

    public class MountainRenderer : Renderer {
        public readonly MountainModel Model = new();
        public bool ForceNearFog;
        private MountainCamera from, to;
        private float timer, duration;

        public void SnapCamera(int area, MountainCamera transform, bool targetRotate = false) {
            Model.Camera = from = to = transform;
            duration = 0f;
        }

        public float EaseCamera(int area, MountainCamera transform, float? duration = null, bool nearTarget = true, bool targetRotate = false) {
            from = Model.Camera;
            to = transform;
            timer = 0f;
            return this.duration = duration ?? 1f;
        }

        public override void Update(Scene scene) {
            if (duration > 0f) {
                timer = Math.Min(duration, timer + Engine.DeltaTime);
                float p = Ease.CubeInOut(timer / duration);
                Model.Camera = new MountainCamera(Vector3.Lerp(from.Position, to.Position, p), Vector3.Lerp(from.Target, to.Target, p));
            }
            Model.Update();
        }

        public override void BeforeRender(Scene scene) => Model.BeforeRender(scene);
        public override void Render(Scene scene) => Model.Render();
        public void Dispose() => Model.Dispose();
    }

    /// <summary>The player's marker on the mountain.</summary>
    public class Maddy3D : Entity {
        public new Vector3 Position;
        public List<MTexture> frames;
        public readonly MountainRenderer Renderer;

        public Maddy3D(MountainRenderer renderer) {
            Renderer = renderer;
            frames = MTN.Mountain.GetAtlasSubtextures("marker/runNorth");
        }

        public void Falling() => frames = MTN.Mountain.GetAtlasSubtextures("marker/Fall");
    }

    public class Snow3D : Entity {
        public readonly MountainModel Model;
        public float Range = 30f;
        public BoundingFrustum LastFrustum = new(Matrix.Identity), Frustum = new(Matrix.Identity);

        public Snow3D(MountainModel model) { Model = model; }

        public override void Render() => Record.Call("snow3d", Color.White, Frustum.Matrix);
    }

    /// <summary>The snow drawn over menus and loading screens.</summary>
    public class HiresSnow(float overlayAlpha = 0.45f) : Renderer {
        /// <summary>
        /// The overlayAlpha argument is dropped here and no particles are drawn; the game's
        /// HiresSnow keeps that alpha for the overlay it draws.
        /// </summary>
        public float Alpha = 1f, ParticleAlpha = 1f;

        public override void Render(Scene scene) => Record.Call("hiressnow", Color.White * Math.Clamp(Alpha, 0f, 1f));
    }

    /// <summary>A model read from an OBJ file: its vertices and faces. Drawing records a "model" call with its name.</summary>
    public class ObjModel {
        public readonly string Name;
        public readonly List<Vector3> Vertices = new();
        public readonly List<int[]> Faces = new();

        private ObjModel(string name) { Name = name; }

        public static ObjModel Create(string filename) {
            ObjModel model = new(Path.GetFileName(filename));
            foreach (string line in File.ReadLines(filename)) {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v") model.Vertices.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
                else if (parts[0] == "f") model.Faces.Add(parts.Skip(1).Select(p => int.Parse(p.Split('/')[0]) - 1).ToArray());
            }
            return model;
        }

        public void Draw(Matrix matrix) {
            GraphicsDevice device = Engine.Instance.GraphicsDevice;
            device.Calls.Add(new GraphicsCall("model", device.Target, Color.White, Matrix: matrix) { Text = Name });
        }
    }
}
