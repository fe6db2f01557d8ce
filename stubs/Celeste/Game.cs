// Stand-in for the game itself: its boot, settings, audio (with FMOD's event instance), art, saves,
// areas and the small global helpers the mod calls. Audio records what plays; saves are files in a
// folder of the run.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Xml.Serialization;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using SDL2;

namespace Celeste {
    public class Celeste : Engine {
        /// <summary>Native libraries the game and the mod name: SDL2 from the system, Win32 from the stand-in.</summary>
        [ModuleInitializer]
        internal static void Natives() {
            // Set in the native environment, where SDL reads them.
            setenv("SDL_VIDEODRIVER", "offscreen", 0);
            setenv("XDG_RUNTIME_DIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "runtime-" + Environment.UserName),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName, 0);
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) => name switch {
                "SDL2" => NativeLibrary.Load("libSDL2-2.0.so.0"),
                "user32.dll" or "kernel32.dll" => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libwin32.so")),
                _ => IntPtr.Zero
            };
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>The host's own modules, listed beside the mods.</summary>
        private class HostModule : EverestModule {
            public override void Load() { }
            public override void Unload() { }
        }

        /// <summary>Boots the game: settings, art, buffers, dialog, the host's own modules and the installed helper mods.</summary>
        public Celeste() {
            Settings.Instance = new Settings();
            GFX.Game = new Atlas();
            MTN.Mountain = new Atlas();
            GameplayBuffers.Create();
            Fonts.Load(Dialog.Language.FontFace);
            AreaData.Areas.Add(new AreaData { SID = "Celeste/0-Intro", Levels = [new LevelData { Name = "a-00" }] });
            Everest.Loader.EntityLoaders["player"] = (_, _, offset, data) => new Player(data.Position + offset);
            Everest.Loader.EntityLoaders["solid"] = (_, _, offset, data) => new Solid(data.Position + offset, data.Width, data.Height, true);
            Everest.Loader.EntityLoaders["cutsceneNode"] = (_, _, offset, data) => new CutsceneNode(data, offset);
            Everest.Loader.EntityLoaders["eventTrigger"] = (_, _, offset, data) => new EventTrigger(data, offset);
            foreach (string name in new[] { "Celeste", "Everest" })
                Everest.Modules.Add(new HostModule { Metadata = new EverestModuleMetadata { Name = name } });
            Everest.Loader.Register(new Mod.HamburgerHelper.HamburgerHelperModule(), typeof(Celeste).Assembly);
            Everest.Loader.Register(new Mod.StyleMaskHelper.StyleMaskModule(), typeof(Celeste).Assembly);
            Everest.Loader.Register(new Mod.MaxHelpingHand.MaxHelpingHandModule(), typeof(Celeste).Assembly);
        }
    }

    public enum SpeedrunType { Off, Chapter, File }

    public class Settings {
        public static Settings Instance;
        public int WindowScale = 6;
        public bool Fullscreen;
        public SpeedrunType SpeedrunClock = SpeedrunType.Chapter;
        public int MusicVolume = 10, SFXVolume = 10;
        public void ApplyMusicVolume() => Audio.MusicVolume = MusicVolume / 10f;
        public void ApplySFXVolume() => Audio.SfxVolume = SFXVolume / 10f;
    }

    public static class MenuOptions {
        public static void SetFullscreen(bool on) => Settings.Instance.Fullscreen = Engine.Graphics.IsFullScreen = on;

        public static void SetWindow(int scale) {
            Settings.Instance.WindowScale = scale;
            SDL.SDL_SetWindowSize(Engine.Instance.Window.Handle, 320 * scale, 180 * scale);
        }
    }

    /// <summary>
    /// Check and Pressed are plain fields that this stub never updates, so they keep whatever the
    /// host sets. Monocle's VirtualButton recomputes them from input on every update. The same
    /// holds for the axis Value below.
    /// </summary>
    public class VirtualButton {
        /// <summary>Held this frame and the frame before.</summary>
        public bool Check, Pressed;
    }

    public class VirtualIntegerAxis {
        public int Value;
    }

    public static class Input {
        public static readonly VirtualButton MenuConfirm = new(), MenuJournal = new(), Jump = new();
        public static readonly VirtualIntegerAxis MoveX = new();
    }

    public static class Audio {
        /// <summary>Every event started, in order.</summary>
        public static readonly List<EventInstance> Played = new();
        public static readonly Dictionary<string, float> MusicParams = new();
        public static string CurrentMusic { get; private set; }
        public static EventInstance CurrentAmbienceEventInstance { get; private set; }
        public static float MusicVolume = 1f, SfxVolume = 1f;

        public static EventInstance Play(string path) {
            EventInstance instance = new(path);
            Played.Add(instance);
            return instance;
        }

        /// <summary>
        /// The position is ignored here and the event is recorded like any other, whereas the
        /// game's Audio.Play places the sound at that point in the world.
        /// </summary>
        public static EventInstance Play(string path, Vector2 position) => Play(path);

        public static EventInstance Play(string path, string param, float value) {
            EventInstance instance = Play(path);
            instance.setParameterValue(param, value);
            return instance;
        }

        public static EventInstance Play(string path, Vector2 position, string param, float value) => Play(path, param, value);

        /// <summary>
        /// Here startPlaying and allowFadeOut are ignored and nothing plays; only the name is
        /// stored. The game starts the new music event and fades out the old one when asked.
        /// </summary>
        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) {
            CurrentMusic = path;
            MusicParams.Clear();
            return true;
        }

        /// <summary>
        /// Only the path is kept, and startPlaying is ignored, whereas the game starts the ambience
        /// event when asked.
        /// </summary>
        public static void SetAmbience(string path, bool startPlaying = true) =>
            CurrentAmbienceEventInstance = path == null ? null : new EventInstance(path);

        public static void SetMusicParam(string path, float value) => MusicParams[path] = value;
        public static string GetEventName(EventInstance instance) => instance?.Path;
    }

    public static class GFX {
        public static Atlas Game;
    }

    public static class MTN {
        public static Atlas Mountain;
    }

    public static class Tags {
        public static readonly BitTag HUD = new("hud"), Global = new("global"), PauseUpdate = new("pauseUpdate"), Persistent = new("persistent");
    }

    public static class TagsExt {
        public static readonly BitTag SubHUD = new("subHUD");
    }

    public enum Facings { Right = 1, Left = -1 }

    public static class Glitch {
        public static float Value;
    }

    public static class ColorGrade {
        public static Effect Effect;
    }

    public static class GameplayBuffers {
        public static VirtualRenderTarget Gameplay, Level, TempA;

        internal static void Create() {
            Gameplay = VirtualContent.CreateRenderTarget("gameplay", 320, 180);
            Level = VirtualContent.CreateRenderTarget("level", 320, 180);
            TempA = VirtualContent.CreateRenderTarget("temp-a", 320, 180);
        }
    }

    /// <summary>Opens the error log for the player to read.</summary>
    public static class ErrorLog {
        public static bool Opened { get; set; }
        public static void Open() => Opened = true;
    }

    public struct AreaKey {
        public int ID;
        public AreaKey(int id) { ID = id; }
        public static AreaKey Default => new(0);
        public string SID => AreaData.Areas[ID].SID;
    }

    /// <summary>Areas by SID, as the loader registers them from map files; each holds its rooms.</summary>
    public class AreaData {
        public static readonly List<AreaData> Areas = new();
        public string SID;
        public List<LevelData> Levels = new();
        public int ID => Areas.IndexOf(this);
        public static AreaData Get(string sid) => Areas.FirstOrDefault(a => a.SID == sid);
        public static AreaData Get(AreaKey key) => Areas[key.ID];
        public AreaKey ToKey() => new(ID);
    }

    public struct EntityID {
        public string Level;
        public int ID;
        public EntityID(string level, int id) { Level = level; ID = id; }
        public override string ToString() => Level + ":" + ID;
    }

    public class Session {
        public AreaKey Area;
        public string Level;
        public bool InArea = true;
        public HashSet<string> Flags = new();
        [XmlIgnore] public HashSet<EntityID> DoNotLoad = new();

        public Session() { }

        public Session(AreaKey area) {
            Area = area;
            Level = AreaData.Get(area).Levels.FirstOrDefault()?.Name;
        }

        public LevelData LevelData => AreaData.Get(Area).Levels.FirstOrDefault(l => l.Name == Level);
        public void SetFlag(string flag, bool setTo = true) { if (setTo) Flags.Add(flag); else Flags.Remove(flag); }
        public bool GetFlag(string flag) => Flags.Contains(flag);
    }

    public class Assists {
        public bool Invincible;
    }

    public class SaveData {
        public static SaveData Instance;
        public string Name = "Madeline";
        public bool AssistMode, VariantMode;
        public Assists Assists = new();
        public AreaKey LastArea;
        public Session CurrentSession;
        [XmlIgnore] public int FileSlot;

        public AreaKey LastArea_Safe { get => LastArea; set => LastArea = value; }
        public Session CurrentSession_Safe { get => CurrentSession; set => CurrentSession = value; }

        public static void Start(SaveData data, int slot) {
            Instance = data;
            data.FileSlot = slot;
            data.AfterInitialize();
        }

        public static string GetFilename(int slot) => slot.ToString();
        public void AfterInitialize() => Assists ??= new Assists();

        public void AssistModeChecks() {
            if (AssistMode) return;
            Assists = new Assists();
        }
    }

    /// <summary>Saves as XML files in a folder of the run.</summary>
    public static class UserIO {
        public enum Mode { Read, Write }

        public static string SavePath => Path.Combine(AppContext.BaseDirectory, "Saves");
        private static string File(string name) => Path.Combine(SavePath, name + ".celeste");

        public static bool Open(Mode mode) {
            Directory.CreateDirectory(SavePath);
            return true;
        }

        public static void Close() { }
        public static bool Exists(string name) => System.IO.File.Exists(File(name));

        public static T Load<T>(string name) where T : class {
            try {
                using FileStream stream = System.IO.File.OpenRead(File(name));
                return (T) new XmlSerializer(typeof(T)).Deserialize(stream);
            } catch (InvalidOperationException) {
                return null;
            }
        }

        public static void Save<T>(string name, T data) {
            Directory.CreateDirectory(SavePath);
            using FileStream stream = System.IO.File.Create(File(name));
            new XmlSerializer(typeof(T)).Serialize(stream, data);
        }
    }
}

namespace FMOD.Studio {
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    /// <summary>A started sound event and the parameters set on it.</summary>
    public class EventInstance(string path) {
        public readonly string Path = path;
        public readonly Dictionary<string, float> Parameters = new();
        public bool Playing = true;
        /// <summary>
        /// Both modes only mark the instance as stopped. FMOD's stop returns a RESULT and, with
        /// ALLOWFADEOUT, lets the event fade out instead of cutting it.
        /// </summary>
        public void stop(STOP_MODE mode) => Playing = false;
        /// <summary>
        /// Here the value is only stored in Parameters and nothing is returned, whereas FMOD's
        /// setParameterValue returns a RESULT.
        /// </summary>
        public void setParameterValue(string name, float value) => Parameters[name] = value;
    }
}
