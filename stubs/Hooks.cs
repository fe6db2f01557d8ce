// Stand-in for the host's generated hook assembly: for each method the mod hooks, its orig_X and
// hook_X delegate types and an On.* event, and an IL.* event for each method it edits. Adding and
// removing go through MonoMod.RuntimeDetour's stand-in.
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Cil;
using D = MonoMod.RuntimeDetour.Detours;
using G = Celeste;
using M = Monocle;

namespace On.Celeste {
    public static class Player {
        public delegate void orig_Update(G.Player self);
        public delegate void hook_Update(orig_Update orig, G.Player self);
        public delegate int orig_TempleFallUpdate(G.Player self);
        public delegate int hook_TempleFallUpdate(orig_TempleFallUpdate orig, G.Player self);

        /// <summary>
        /// Each event finds its target by name through Detours.Find, which picks the instance
        /// overload with the fewest parameters, whereas a real generated hook binds one fixed
        /// signature.
        /// </summary>
        public static event hook_Update Update { add => D.On(typeof(G.Player), "Update", value, true); remove => D.On(typeof(G.Player), "Update", value, false); }
        public static event hook_TempleFallUpdate TempleFallUpdate { add => D.On(typeof(G.Player), "TempleFallUpdate", value, true); remove => D.On(typeof(G.Player), "TempleFallUpdate", value, false); }
    }

    public static class Textbox {
        public delegate void orig_Close(G.Textbox self);
        public delegate void hook_Close(orig_Close orig, G.Textbox self);
        public static event hook_Close Close { add => D.On(typeof(G.Textbox), "Close", value, true); remove => D.On(typeof(G.Textbox), "Close", value, false); }
    }

    public static class FancyText {
        public static class Text {
            public delegate void orig_Draw(G.FancyText.Text self, Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start, int end);
            public delegate void hook_Draw(orig_Draw orig, G.FancyText.Text self, Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start, int end);
            public static event hook_Draw Draw { add => D.On(typeof(G.FancyText.Text), "Draw", value, true); remove => D.On(typeof(G.FancyText.Text), "Draw", value, false); }
        }
    }

    public static class Level {
        public delegate void orig_BeforeRender(G.Level self);
        public delegate void hook_BeforeRender(orig_BeforeRender orig, G.Level self);
        public delegate void orig_Render(G.Level self);
        public delegate void hook_Render(orig_Render orig, G.Level self);
        public delegate void orig_LoadLevel(G.Level self, G.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, G.Level self, G.Player.IntroTypes playerIntro, bool isFromLoader);

        public static event hook_BeforeRender BeforeRender { add => D.On(typeof(G.Level), "BeforeRender", value, true); remove => D.On(typeof(G.Level), "BeforeRender", value, false); }
        public static event hook_Render Render { add => D.On(typeof(G.Level), "Render", value, true); remove => D.On(typeof(G.Level), "Render", value, false); }
        public static event hook_LoadLevel LoadLevel { add => D.On(typeof(G.Level), "LoadLevel", value, true); remove => D.On(typeof(G.Level), "LoadLevel", value, false); }
    }

    public static class BackdropRenderer {
        public delegate void orig_Render(G.BackdropRenderer self, M.Scene scene);
        public delegate void hook_Render(orig_Render orig, G.BackdropRenderer self, M.Scene scene);
        public static event hook_Render Render { add => D.On(typeof(G.BackdropRenderer), "Render", value, true); remove => D.On(typeof(G.BackdropRenderer), "Render", value, false); }
    }

    public static class Skybox {
        public delegate void orig_Draw(G.Skybox self, Matrix matrix, Color color);
        public delegate void hook_Draw(orig_Draw orig, G.Skybox self, Matrix matrix, Color color);
        public static event hook_Draw Draw { add => D.On(typeof(G.Skybox), "Draw", value, true); remove => D.On(typeof(G.Skybox), "Draw", value, false); }
    }

    public static class Ring {
        public delegate void orig_Draw(G.Ring self, Matrix matrix, RasterizerState rstate, float alpha);
        public delegate void hook_Draw(orig_Draw orig, G.Ring self, Matrix matrix, RasterizerState rstate, float alpha);
        public static event hook_Draw Draw { add => D.On(typeof(G.Ring), "Draw", value, true); remove => D.On(typeof(G.Ring), "Draw", value, false); }
    }
}

namespace On.Monocle {
    public static class Engine {
        public delegate void orig_RenderCore(M.Engine self);
        public delegate void hook_RenderCore(orig_RenderCore orig, M.Engine self);
        public static event hook_RenderCore RenderCore { add => D.On(typeof(M.Engine), "RenderCore", value, true); remove => D.On(typeof(M.Engine), "RenderCore", value, false); }
    }

    public static class Scene {
        public delegate void orig_Render(M.Scene self);
        public delegate void hook_Render(orig_Render orig, M.Scene self);
        public delegate void orig_Begin(M.Scene self);
        public delegate void hook_Begin(orig_Begin orig, M.Scene self);
        public static event hook_Render Render { add => D.On(typeof(M.Scene), "Render", value, true); remove => D.On(typeof(M.Scene), "Render", value, false); }
        public static event hook_Begin Begin { add => D.On(typeof(M.Scene), "Begin", value, true); remove => D.On(typeof(M.Scene), "Begin", value, false); }
    }

    public static class Commands {
        public delegate void orig_EnterCommand(M.Commands self);
        public delegate void hook_EnterCommand(orig_EnterCommand orig, M.Commands self);
        public static event hook_EnterCommand EnterCommand { add => D.On(typeof(M.Commands), "EnterCommand", value, true); remove => D.On(typeof(M.Commands), "EnterCommand", value, false); }
    }
}

namespace IL.Celeste {
    public static class Level {
        /// <summary>
        /// These IL events go through Detours.IL, so adding one to a method that has exception
        /// handlers fails with NotSupportedException, whereas MonoMod can edit such methods.
        /// </summary>
        public static event ILContext.Manipulator Render { add => D.IL(typeof(G.Level), "Render", value, true); remove => D.IL(typeof(G.Level), "Render", value, false); }
    }

    public static class LevelExit {
        public static event ILContext.Manipulator Begin { add => D.IL(typeof(G.LevelExit), "Begin", value, true); remove => D.IL(typeof(G.LevelExit), "Begin", value, false); }
    }

    public static class FancyText {
        public static event ILContext.Manipulator Parse { add => D.IL(typeof(G.FancyText), "Parse", value, true); remove => D.IL(typeof(G.FancyText), "Parse", value, false); }
    }

    public static class Textbox {
        public static event ILContext.Manipulator Render { add => D.IL(typeof(G.Textbox), "Render", value, true); remove => D.IL(typeof(G.Textbox), "Render", value, false); }
    }

    public static class MountainModel {
        public static event ILContext.Manipulator BeforeRender { add => D.IL(typeof(G.MountainModel), "BeforeRender", value, true); remove => D.IL(typeof(G.MountainModel), "BeforeRender", value, false); }
    }
}
