/*
 * A holdable actor the player can pick up and throw, with bounce physics, sounds and impact
 * particles borrowed from the throwable crystal. Its Id ties it to a "goto-room-{Id}" session
 * flag. The recycle bin sets that flag when the icon touches it, and Added removes an icon whose
 * flag is already set, so a binned icon stays gone. The icon is drawn on the sub-HUD layer, scaled
 * up from world space.
 */
using FMOD.Studio;
using System;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.WhereAmI.Entities.DesktopIcons;

[Tracked(false), CustomEntity("WhereAmI/Icon")]
public class Icon : Actor
{
    public readonly int Id;
    /// <summary>
    /// Seconds left before gravity resumes after a throw.
    /// </summary>
    private float NoGravityTimer;
    /// <summary>
    /// Velocity in pixels per second, also handed to Holdable through SpeedGetter.
    /// </summary>
    private Vector2 Speed;
    private readonly MTexture Sprite;
    private readonly Holdable Hold;

    public Icon(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        Sprite = GFX.Game[data.Attr("sprite", "")];
        Id = data.Int("iconId", 1);
        Depth = 100;
        // The body spans 8 px to each side of Position, from 10 px above it to 6 px below.
        Collider = new Hitbox(16f, 16f, -8f, -10f);
        Add(Hold = new Holdable(0.1f));
        Hold.PickupCollider = new Hitbox(16f, 22f, -8f, -16f);
        Hold.SlowFall = false;
        // The player runs slower while carrying the icon, but does not fall slowly.
        Hold.SlowRun = true;
        Hold.OnPickup = OnPickup;
        Hold.OnRelease = OnRelease;
        // Update skips all physics while this timer is above 5000, so a placed icon hangs still.
        Hold.gravityTimer = 5E+11f;
        Hold.SpeedGetter = () => Speed;
        // SubHUD drawing is why Render converts to screen coordinates itself.
        AddTag(TagsExt.SubHUD);
    }


    public override void Added(Scene scene)
    {
        base.Added(scene);
        if (scene is not Level level) return; 
        if (level.Session.GetFlag($"goto-room-{Id}"))
        {
            RemoveSelf();
        }
    }

    public override void Update()
    {
        base.Update();
        if (Scene is not Level level) return;
        if (Hold.gravityTimer > 5000f)
        {
            return;
        }
        Depth = 100;
        if (!Hold.IsHeld)
        {
            if (Hold.ShouldHaveGravity)
            {
                float maxFall = 800f;
                // Near the top of an arc (|Speed.Y| ≤ 30), the fall acceleration is halved to 400
                // px/s².
                if (Math.Abs(Speed.Y) <= 30f)
                {
                    maxFall *= 0.5f;
                }
                float friction = 350f;
                // Horizontal friction is halved while the icon is rising.
                if (Speed.Y < 0f)
                {
                    friction *= 0.5f;
                }
                Speed.X = Calc.Approach(Speed.X, 0f, friction * Engine.DeltaTime);
                if (NoGravityTimer > 0f)
                {
                    NoGravityTimer -= Engine.DeltaTime;
                }
                else
                {
                    // Fall speed approaches 200. For example, at 60 fps with full acceleration it
                    // gains 800/60 ≈ 13.3 px/s per frame.
                    Speed.Y = Calc.Approach(Speed.Y, 200f, maxFall * Engine.DeltaTime);
                }
            }
            MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
            MoveV(Speed.Y * Engine.DeltaTime, OnCollideV);
            // Past the right edge, the icon keeps drifting out at 32 px/s and is removed once its
            // left side is 8 px beyond the bound.
            if (Center.X > level.Bounds.Right)
            {
                MoveH(32f * Engine.DeltaTime, null);
                if (Left - 8f > level.Bounds.Right)
                {
                    RemoveSelf();
                }
            }
            else if (Left < level.Bounds.Left)
            {
                Left = level.Bounds.Left;
                Speed.X *= -0.4f;
            }
            else if (Top < level.Bounds.Top - 4)
            {
                Top = level.Bounds.Top + 4;
                Speed.Y = 0f;
            }
            else if (Bottom > level.Bounds.Bottom && SaveData.Instance.Assists.Invincible)
            {
                Bottom = level.Bounds.Bottom;
                Speed.Y = -300f;
                Audio.Play("event:/game/general/assist_screenbottom", Position);
            }
            if (X < level.Bounds.Left + 10)
            {
                MoveH(32f * Engine.DeltaTime);
            }
            Player player = this.Scene.Tracker.GetEntity<Player>();
            // While the icon overlaps a temple gate, the gate's collision is switched off just for
            // the move, and the icon is pushed 32 px/s toward the player's side so it can work
            // free.
            TempleGate temple = CollideFirst<TempleGate>();
            if (temple != null && player != null)
            {
                temple.Collidable = false;
                MoveH(Math.Sign(player.X - X) * 32 * Engine.DeltaTime);
                temple.Collidable = true;
            }
        }
        // Lets Holdable-aware colliders react to the icon whether or not it is held.
        Hold.CheckAgainstColliders();
    }

    private void OnPickup()
    {
        Speed = Vector2.Zero;
        // Persistent lets the carried icon survive room transitions; release removes it again.
        AddTag(Tags.Persistent);
    }

    private void OnRelease(Vector2 force)
    {
        RemoveTag(Tags.Persistent);
        // A purely horizontal throw gets a slight lift. For example, force (1,0) becomes (1,−0.4),
        // so Speed is (200,−80).
        if (force.X != 0f && force.Y == 0f)
        {
            force.Y = -0.4f;
        }
        Speed = force * 200f;
        if (Speed != Vector2.Zero)
        {
            NoGravityTimer = 0.1f;
        }
    }

    private void OnCollideH(CollisionData data)
    {
        Audio.Play("event:/game/05_mirror_temple/crystaltheo_hit_side", Position);
        if (Math.Abs(Speed.X) > 100f)
        {
            ImpactParticles(data.Direction);
        }
        // Rebounds at 40% of the speed, reversed.
        Speed.X *= -0.4f;
    }

    private void OnCollideV(CollisionData data)
    {
        if (Speed.Y > 40f)
        {
            Audio.Play("event:/game/05_mirror_temple/crystaltheo_hit_ground", Position, "crystal_velocity", 0f);
        }
        if (Speed.Y > 160f)
        {
            ImpactParticles(data.Direction);
        }
        // Fast landings bounce back at 60% of the speed, so 200 becomes −120; anything at or below
        // 140 just stops.
        if (Speed.Y > 140f)
        {
            Speed.Y *= -0.6f;
        }
        else
        {
            Speed.Y = 0f;
        }
    }

    /// <summary>
    /// Picks the side that was hit from the collision direction and sprays 12 crystal impact
    /// particles away from it, along a 6 px strip.
    /// </summary>
    private void ImpactParticles(Vector2 dir)
    {
        if (Scene is not Level level) return;
        float direction;
        Vector2 position;
        Vector2 positionRange;
        if (dir.X > 0f)
        {
            direction = MathF.PI;
            position = new Vector2(Right, Y - 4f);
            positionRange = Vector2.UnitY * 6f;
        }
        else if (dir.X < 0f)
        {
            direction = 0f;
            position = new Vector2(Left, Y - 4f);
            positionRange = Vector2.UnitY * 6f;
        }
        else if (dir.Y > 0f)
        {
            direction = -MathF.PI / 2f;
            position = new Vector2(X, Bottom);
            positionRange = Vector2.UnitX * 6f;
        }
        else
        {
            direction = MathF.PI / 2f;
            position = new Vector2(X, Top);
            positionRange = Vector2.UnitX * 6f;
        }
        level.Particles.Emit(TheoCrystal.P_Impact, 12, position, positionRange, direction);
    }

    public override void Render()
    {
        base.Render();
        if (Scene is not Level level) return;
        Camera camera = level.Camera;
        // The world offset from the camera is scaled by 6, taking the 320×180 view to 1920×1080
        // HUD space, and the sprite is drawn at half size.
        Vector2 position = camera.CameraToScreen(Position * 6f - camera.Position * 6f);
        Sprite.DrawCentered(position, Color.White, 0.5f);
    }
}
