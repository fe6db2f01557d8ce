// Stand-in for the game's actors: movement against solids, the player with its state machine
// (0 normal, 11 dummy, 20 temple fall), scripted moves and trigger checks, and holdables.
using System.Runtime.CompilerServices;
using Monocle;

namespace Celeste {
    public struct CollisionData {
        public Vector2 Direction;
        public Solid Hit;
    }

    [Tracked(true)]
    public class Solid : Entity {
        /// <summary>
        /// The safe flag is ignored in this stub; the game's Solid stores it in its Safe field.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
            Collider = new Hitbox(width, height);
        }
    }

    public class TempleGate(Vector2 position, int height) : Solid(position, 8f, height, true);

    public class Actor : Entity {
        private Vector2 movementCounter;

        public Actor(Vector2 position) : base(position) { }

        /// <summary>
        /// Only solids count as ground in this stub; the game's Actor.OnGround also counts a
        /// jumpthru platform below, unless the actor ignores jumpthrus.
        /// </summary>
        public bool OnGround() => CollideFirst<Solid>(Position + Vector2.UnitY) != null;

        public bool MoveH(float moveH, Action<CollisionData> onCollide = null, Solid pusher = null) {
            movementCounter.X += moveH;
            int move = (int) Math.Round(movementCounter.X);
            movementCounter.X -= move;
            return MoveExact(new Vector2(Math.Sign(move), 0f), Math.Abs(move), onCollide);
        }

        public bool MoveV(float moveV, Action<CollisionData> onCollide = null, Solid pusher = null) {
            movementCounter.Y += moveV;
            int move = (int) Math.Round(movementCounter.Y);
            movementCounter.Y -= move;
            return MoveExact(new Vector2(0f, Math.Sign(move)), Math.Abs(move), onCollide);
        }

        private bool MoveExact(Vector2 step, int pixels, Action<CollisionData> onCollide) {
            for (int i = 0; i < pixels; i++) {
                if (CollideFirst<Solid>(Position + step) is Solid hit) {
                    movementCounter = step.X != 0f ? new Vector2(0f, movementCounter.Y) : new Vector2(movementCounter.X, 0f);
                    onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit });
                    return true;
                }
                Position += step;
            }
            return false;
        }
    }

    /// <summary>Plays animations by id; draws a placeholder of the current one.</summary>
    public class PlayerSprite() : Component(true, true) {
        public string CurrentAnimationID = "idle";
        public void Play(string id, bool restart = false, bool randomizeFrame = false) => CurrentAnimationID = id;

        public override void Render() {
            MTexture frame = GFX.Game["characters/player/" + CurrentAnimationID];
            Draw.SpriteBatch.Draw(frame.Texture, Entity.Position - new Vector2(frame.Width / 2f, frame.Height), Color.White);
        }
    }

    [Tracked]
    public class Player : Actor {
        public enum IntroTypes { Respawn, None }

        public const int StNormal = 0, StDummy = 11, StTempleFall = 20;
        private const float Gravity = 900f, MaxFall = 160f;

        public readonly StateMachine StateMachine = new();
        public readonly PlayerSprite Sprite = new();
        public Vector2 Speed;
        public Facings Facing = Facings.Right;
        public bool DummyAutoAnimate = true, AutoJump, ForceCameraUpdate, Ducking;
        public float AutoJumpTimer;
        public Holdable Holding;
        private bool dummyWalking; // set by each step of DummyWalkTo, read once by DummyUpdate

        public Player(Vector2 position) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Add(StateMachine);
            Add(Sprite);
            StateMachine.SetCallbacks(StNormal, NormalUpdate);
            StateMachine.SetCallbacks(StDummy, DummyUpdate);
            StateMachine.SetCallbacks(StTempleFall, TempleFallUpdate);
        }

        public override void Awake(Scene scene) {
            base.Awake(scene);
            Mod.Everest.Events.Player.Spawn(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() {
            base.Update();
            if (AutoJumpTimer > 0f && (AutoJumpTimer -= Engine.DeltaTime) <= 0f) AutoJump = false;
            MoveH(Speed.X * Engine.DeltaTime, _ => Speed.X = 0f);
            MoveV(Speed.Y * Engine.DeltaTime, _ => Speed.Y = 0f);
            if (Holding != null) Holding.Entity.Position = Position + new Vector2(0f, -12f);
            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().Cast<Trigger>().ToList()) {
                if (CollideCheck(trigger)) {
                    if (!trigger.Triggered) {
                        trigger.Triggered = true;
                        trigger.OnEnter(this);
                    }
                    trigger.OnStay(this);
                } else if (trigger.Triggered) {
                    trigger.Triggered = false;
                    trigger.OnLeave(this);
                }
            }
        }

        private void Fall() => Speed.Y = OnGround() && Speed.Y >= 0f ? 0f : Calc.Approach(Speed.Y, MaxFall, Gravity * Engine.DeltaTime);

        private int NormalUpdate() {
            Speed.X = Calc.Approach(Speed.X, Input.MoveX.Value * 90f, 1000f * Engine.DeltaTime);
            if (Input.MoveX.Value != 0) Facing = (Facings) Input.MoveX.Value;
            Fall();
            if (Input.Jump.Pressed && OnGround()) Jump();
            return StNormal;
        }

        /// <summary>Stands still unless DummyWalkTo walks the player.</summary>
        private int DummyUpdate() {
            if (!dummyWalking) Speed.X = Calc.Approach(Speed.X, 0f, 1000f * Engine.DeltaTime);
            dummyWalking = false;
            Fall();
            return StDummy;
        }

        /// <summary>Drifts toward the room's middle while falling; ends on the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TempleFallUpdate() {
            if (OnGround()) return StNormal;
            float middle = ((Level) Scene).Bounds.Left + ((Level) Scene).Bounds.Width / 2f;
            Speed.X = Calc.Approach(Speed.X, Math.Sign(middle - X) * 30f, 300f * Engine.DeltaTime);
            Speed.Y = Calc.Approach(Speed.Y, 320f, Gravity * Engine.DeltaTime);
            return StTempleFall;
        }

        public void Jump(bool particles = true, bool playSfx = true) => Speed.Y = -105f;

        /// <summary>Walks to an x in the dummy state; stops at a wall.</summary>
        public IEnumerator DummyWalkTo(float x, bool walkBackwards = false, float speedMultiplier = 1f, bool keepWalkingIntoWalls = false) {
            StateMachine.State = StDummy;
            while (Math.Abs(X - x) > 4f && Scene != null) {
                dummyWalking = true;
                int direction = Math.Sign(x - X);
                Speed.X = Calc.Approach(Speed.X, direction * 64f * speedMultiplier, 1000f * Engine.DeltaTime);
                if (!walkBackwards) Facing = (Facings) direction;
                if (!keepWalkingIntoWalls && CollideFirst<Solid>(Position + new Vector2(direction, 0f)) != null) break;
                yield return null;
            }
            Speed.X = 0f;
        }
    }

    public class Holdable(float cannotHoldDelay = 0.1f) : Component(true, false) {
        public Collider PickupCollider;
        public bool SlowFall, SlowRun;
        public Action OnPickup;
        public Action<Vector2> OnRelease;
        public Func<Vector2> SpeedGetter;
        public float gravityTimer;
        public Player Holder { get; private set; }

        public bool IsHeld => Holder != null;
        public bool ShouldHaveGravity => gravityTimer <= 0f;

        /// <summary>
        /// Always succeeds in this stub and never uses cannotHoldDelay; the game's Holdable refuses
        /// a pickup while its cannot-hold timer is running or while it has no scene.
        /// </summary>
        public bool Pickup(Player player) {
            Holder = player;
            player.Holding = this;
            OnPickup?.Invoke();
            return true;
        }

        /// <summary>Thrown: gravity comes back after a short moment.</summary>
        public void Release(Vector2 force) {
            if (Holder != null) Holder.Holding = null;
            Holder = null;
            gravityTimer = 0.1f;
            OnRelease?.Invoke(force);
        }

        public override void Update() {
            if (!IsHeld && gravityTimer > 0f) gravityTimer -= Engine.DeltaTime;
        }

        /// <summary>
        /// Does nothing in this stub; the game's version tests the held entity against the scene's
        /// HoldableCollider components and reports each hit to them.
        /// </summary>
        public void CheckAgainstColliders() { }
    }
}
