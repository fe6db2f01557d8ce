/*
 * Ends the level once every icon has been binned and the player then touches the bin. Each icon
 * the bin catches sets its goto-room flag, plays a sound and is removed. Once a second Update
 * finds no icons, the bin draws a shaded void and arms the ending. EndRoutine sets the static
 * WorldGone, which the Level.Render hook from Load checks to skip level rendering. It then shrinks
 * the void, shows a native SDL message box and swaps in an overworld scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Mod.Entities;
using static Celeste.Mod.WhereAmI.Imports.Imports;
using Celeste.Mod.WhereAmI.Scenes;
using Celeste.Mod.WhereAmI.Utils;
using SDL2;

namespace Celeste.Mod.WhereAmI.Entities.DesktopIcons;

[CustomEntity("WhereAmI/RecycleBin")]
public class RecycleBin : Entity
{
    private bool AllIconsGone;
    /// <summary>
    /// Set only on the Update after AllIconsGone first became true, so the end needs two Updates
    /// with no icons.
    /// </summary>
    private bool AllIconsReallyGone;
    /// <summary>
    /// Static, so the shader is built once and shared by every bin.
    /// </summary>
    private static Effect Effect;
    private readonly MTexture Void;
    private float TimeActive;
    private Vector2 Scale = Vector2.One;
    /// <summary>
    /// Static because the static render hook reads it.
    /// </summary>
    private static bool WorldGone;


    public RecycleBin(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        Collider = new Hitbox(12f, 12f, 2f, 2f);
        Void = GFX.Game["objects/WhereAmI/bin/void"];
        AddTag(Tags.HUD);
        // PauseUpdate keeps Update and its routines running while the game is paused.
        AddTag(Tags.PauseUpdate);
    }

    /// <summary>
    /// Load and Unload must be paired, or the hook stays attached or is removed twice.
    /// </summary>
    internal static void Load()
    {
        On.Celeste.Level.Render += LevelOnRender;
    }

    internal static void Unload()
    {
        On.Celeste.Level.Render -= LevelOnRender;
    }

    public override void Update()
    {
        base.Update();
        if (Scene is not Level level) return;
        if (!Scene.Tracker.Entities.ContainsKey(typeof(Icon))) return;
        TimeActive += Engine.DeltaTime;
        if (CollideFirst<Icon>() is Icon icon)
        {
            level.Session.SetFlag($"goto-room-{icon.Id}", true);
            Audio.Play("event:/WhereAmI/recycle");
            icon.RemoveSelf();
        }
        var list = Scene.Tracker.GetEntitiesTrackIfNeeded<Icon>() ;
        if ((list==null || list.Count == 0))
        {
            AllIconsReallyGone = AllIconsGone;
            AllIconsGone = true;
        }

        if (AllIconsReallyGone && CollideCheck<Player>())
        {
            Add(new Coroutine(EndRoutine()));
        }



    }

    // Leaving the level mid-routine (a restart or quit from the pause menu) lets later levels
    // render again.
    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        WorldGone = false;
    }

    private IEnumerator EndRoutine()
    {
        if (Scene is not Level level) yield break;
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) yield break;
        
            
        
        // From here the hook skips Level.Render entirely, so only this routine's effects remain.
        WorldGone = true;
        Audio.Play("event:/WhereAmI/recycle");
        Audio.SetMusicParam("fade", 0);
        Audio.SetAmbience("event:/none", true);
        player.RemoveSelf();
        
        nint window = Engine.Instance.Window.Handle;
        HamburgerHelperImports.SetWindowIconFromMTexture?.Invoke(window, GFX.Game["hamburger/icons/memorya"]);
        HamburgerHelperImports.SetWindowTitle?.Invoke("nothingness.");
        for (float t = 0; t <2f; t += Engine.DeltaTime)
        {
            yield return null;
            // BackIn first overshoots and then shrinks. At t=1, BackIn(0.5) ≈ −0.088, so Scale is
            // about 1.088 before it falls to 0 at 2 s.
            Scale = Vector2.Lerp(Vector2.One, Vector2.Zero, Ease.BackIn(t / 2f));
        }
        yield return 1f;
        SDL.SDL_MessageBoxFlags flag = SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR;
        {
            Audio.Play("event:/WhereAmI/error");
            yield return 0.016f;
            var buttons = new SDL.SDL_MessageBoxButtonData[]
            {
                new() {flags = SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT, buttonid = 0, text = "Quit"},
                new() {flags = SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT, buttonid = 1, text="Continue"},
            };

            SDL.SDL_MessageBoxData data = new()
            {
                flags = flag,
                buttons = buttons,
                numbuttons = buttons.Length,
                title = "...",
                message = "I don't know how I've been so blind for so long.\n\nI don't belong here.\nI never have.",
                window = window,
            };
            // The pressed button's id is discarded, so Quit and Continue lead to the same next
            // step.
            SDL.SDL_ShowMessageBox(ref data, out _);
        }
        yield return 5f;
        // Replaces the level, then clears WorldGone so later levels render.
        Engine.Scene = new OverworldNextFall(2);
        WorldGone = false;

    }

    public override void Render()
    {
        base.Render();
        if (AllIconsReallyGone)
        {

            if (!Everest.Content.TryGet("Effects/WhereAmI/WeirdVoid.cso", out ModAsset effect))
            {
                Logger.Log(LogLevel.Error, "DEBUG", "Failed loading effect fuck");
            }

            // Built on the first Render that needs it, from the compiled shader asset.
            Effect ??= new Effect(Engine.Graphics.GraphicsDevice, effect.Data);
            Effect.Parameters["Time"].SetValue(TimeActive * 32f);
            Effect.Parameters["Dimensions"].SetValue(new Vector2(Void.Width, Void.Height));
            // Channels are divided by 255 to map 0–255 onto 0–1; for example, 143 gives about
            // 0.561.
            Effect.Parameters["Color1"].SetValue(new Vector3(143 / 255F, 28 / 255F, 173 / 255.0F));
            Effect.Parameters["Color2"].SetValue(new Vector3(55 / 255F, 86 / 255F, 237 / 255.0F));
            Effect.Parameters["Color3"].SetValue(new Vector3(80 / 255F, 55 / 255F, 237 / 255.0F));
            
            if (Scene is not Level level) return;
            Vector2 position = level.WorldToScreen(Position) + new Vector2(950, 500);
            // Ends the active batch and opens one with the void shader in screen space. The
            // texture is drawn at a quarter of Scale, rotated by the scene's time, and then the
            // gameplay batch is restarted.
            GameplayRenderer.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                DepthStencilState.Default, RasterizerState.CullNone, Effect, Engine.ScreenMatrix);
            
            Void.DrawCentered(position, Color.White, Scale * 0.25f, Scene.TimeActive);
            
            GameplayRenderer.End();
            GameplayRenderer.Begin();
            
        }
        
    }

    private static class Hooks
    {
        public static On.Celeste.Level.hook_Render ox;
    }


    /// <summary>
    /// While WorldGone is set, orig is never called, so nothing in the level draws.
    /// </summary>
    private static void LevelOnRender(On.Celeste.Level.orig_Render orig, Level self)
    {
        if (WorldGone) return;
        orig.Invoke(self);
    }
}
