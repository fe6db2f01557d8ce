/*
 * Plays a glitch transition on entry. With no flag set it runs the long routine: it freezes the
 * player, overlays a shader pass, then switches to OverworldNextFall(1). With a flag it runs a
 * quarter-second burst and sets that flag. The static FuckedUp switch links the parts: while it is
 * true, the Player.Update hook skips the player's update and Update scrolls the window title as a
 * marquee. Load and Unload add and remove that hook.
 */
using System.Collections;
using Celeste.Mod.Entities;
using Celeste.Mod.WhereAmI.Scenes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using HamburgerHelperImports = Celeste.Mod.WhereAmI.Imports.Imports.HamburgerHelperImports;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/PhotographyTransition")]
public class PhotographyTransition : Trigger
{
    /// <summary>
    /// Before each frame, draws the level buffer through the PixelSort shader into a static render
    /// target, then draws that target in the HUD layer.
    /// </summary>
    private class GlitchRendering : Entity
    {
        /// <summary>
        /// Passed to the shader's Randomize parameter each frame.
        /// </summary>
        public bool Randomize;
        
        // Shader
        private static VirtualRenderTarget Target;
        private static Effect Effect;
        
        /// <summary>
        /// Seconds since this entity started updating, passed to the shader's Time parameter.
        /// </summary>
        private float Time;
        
        public GlitchRendering(Vector2 position) : base(position)
        {
            Add(new BeforeRenderHook(BeforeRender));
            AddTag(Tags.HUD);
        }
        
        public override void Update()
        {
            base.Update();
            
            Time += Engine.DeltaTime;
        }
        
        private void BeforeRender()
        {
            if(Scene is not Level)
                return;
            
            GraphicsDevice device = Engine.Graphics.GraphicsDevice;
            SpriteBatch batch = Draw.SpriteBatch;
            
            // The target and shader are created once and shared by all instances until Removed
            // disposes them. The next instance then creates both again.
            Target ??= VirtualContent.CreateRenderTarget("idontbelonghere123987231", 1920, 1080);

            if (!Everest.Content.TryGet("Effects/WhereAmI/PixelSort.cso", out var shader))
                Logger.Log(LogLevel.Error, "DEBUG", "Failed loading effect fuck");

            Effect ??= new Effect(Engine.Graphics.GraphicsDevice, shader.Data);
            
            Effect.Parameters["Time"].SetValue(Time);
            Effect.Parameters["Randomize"].SetValue(Randomize);
            
            device.SetRenderTarget(Target);
            // The target is cleared to white and covered by a red rect. The level buffer is then
            // drawn through the effect, scaled by 10 on top of the screen matrix.
            device.Clear(Color.White);

            batch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointWrap,
                DepthStencilState.Default,
                RasterizerState.CullNone,
                Effect,
                Matrix.CreateScale(10) * Engine.ScreenMatrix
            );
            
            Draw.Rect(0, 0, 1922, 1082, Color.Red);
            
            batch.Draw(GameplayBuffers.Level, Vector2.Zero, Color.White);
            
            batch.End();
        }

        public override void Render()
        {
            base.Render();
            
            if(Scene is not Level)
                return;

            if(Target == null)
                return;
            
            Draw.SpriteBatch.Draw(Target, Vector2.Zero, Color.White);
        }

        public override void Removed(Scene scene)
        {
            base.Removed(scene);
            
            Effect?.Dispose();
            Effect = null;

            Target?.Dispose();
            Target = null;
        }
    }
    
    private static bool FuckedUp;
    private bool UltraFuckedUp;
    private string EditString;
    
    readonly string Flag;
    
    public PhotographyTransition(EntityData data, Vector2 offset) : base(data, offset)
    {
        Flag = data.Attr("flag");
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        
        // An empty flag attribute selects the long routine.
        Add(Flag == "" ? new Coroutine(FuckedUpRoutine()) : new Coroutine(ShortRoutine()));
    }

    public override void Update()
    {
        base.Update();

        if (!FuckedUp)
            return;
        
        EditString ??= "i don't belong here. i don't belong here. i don't belong here. i don't belong here. i don't belong here. i don't belong here. i don't belong here. i don't belong here. i don't belong here. i don't belong here. ";
        // Rotates the title right by 3 characters each frame, or by 7 once UltraFuckedUp is set.
        EditString = Marquee(EditString, UltraFuckedUp ? 7 : 3);
        
        HamburgerHelperImports.SetWindowTitle?.Invoke(EditString);
    }

    private IEnumerator ShortRoutine()
    {
        if(Scene is not Level level)
            yield break;

        Audio.Play("event:/WhereAmI/wnoise");
        
        Glitch.Value = 0.5f;
        FuckedUp = true;
        
        GlitchRendering glitch = new GlitchRendering(Vector2.Zero);
        level.Add(glitch);
        
        glitch.Randomize = true;
        UltraFuckedUp = true;
        
        yield return 0.25f;
        
        Glitch.Value = 0f;
        FuckedUp = false;
        
        level.Session.SetFlag(Flag);
        
        level.Remove(glitch);
    }
    
    /// <summary>
    /// Timeline: pause lock and music stop, then 0.2 s; glitch on and player frozen, then 0.9 s;
    /// shader overlay added, then 0.5 s; randomized shader and faster marquee, then 0.5 s; then
    /// everything is cleared and the scene replaced.
    /// </summary>
    private IEnumerator FuckedUpRoutine()
    {
        if(Scene is not Level level)
            yield break;
        
        level.PauseLock = true;
        
        Audio.SetMusic("event:/none", true, true);
        Audio.Play("event:/WhereAmI/noise");

        yield return 0.2f;
        
        Glitch.Value = 0.5f;
        FuckedUp = true;

        yield return 0.9f;
        
        GlitchRendering glitch = new GlitchRendering(Vector2.Zero);
        level.Add(glitch);
        
        yield return 0.5f;

        glitch.Randomize = true;
        UltraFuckedUp = true;

        yield return 0.5f;
        
        Glitch.Value = 0f;
        FuckedUp = false;
        
        level.Remove(glitch);
        
        Engine.Scene = new OverworldNextFall(1);

        level.PauseLock = false;
    }
    
    /// <summary>
    /// Moves the last stepCount characters to the front, so Marquee("abcdef", 2) gives "efabcd".
    /// The text must be at least stepCount characters long.
    /// </summary>
    private static string Marquee(string text, int stepCount) => text[^stepCount..] + text[..^stepCount];
    
    internal static void Load()
    {
        On.Celeste.Player.Update += PlayerOnUpdate;
    }
    
    internal static void Unload()
    {
        On.Celeste.Player.Update -= PlayerOnUpdate;
    }
    
    /// <summary>
    /// While FuckedUp is true the original update is skipped, so every player stands still and
    /// ignores input.
    /// </summary>
    private static void PlayerOnUpdate(On.Celeste.Player.orig_Update orig, Player self)
    {
        if(FuckedUp)
            return;
        
        orig.Invoke(self);
    }
}
