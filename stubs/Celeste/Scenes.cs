// Stand-in for the game's scenes around levels: entering and loading a level, leaving it, the
// overworld loader and the boot scene. LevelExit.Begin and GameLoader.IntroRoutine are shaped so
// that their IL holds what the mod's manipulators look for.
using System.Runtime.CompilerServices;
using Monocle;

namespace Celeste {
    /// <summary>The screen between choosing a chapter and loading it.</summary>
    public class LevelEnter : Scene {
        public readonly Session Session;

        public LevelEnter(Session session, bool fromSaveData) { Session = session; }

        public static void Go(Session session, bool fromSaveData) => Engine.Scene = new LevelEnter(session, fromSaveData);

        public override void Begin() {
            base.Begin();
            HelperEntity.Add(new Coroutine(Routine()));
        }

        private IEnumerator Routine() {
            yield return 0.5f;
            Engine.Scene = new LevelLoader(Session);
        }
    }

    public class LevelLoader : Scene {
        public readonly Level Level;

        public LevelLoader(Session session, Vector2? startPosition = null) {
            Level = new Level { Session = session, FromLoader = true };
        }

        public override void Begin() {
            base.Begin();
            HelperEntity.Add(new Coroutine(Routine()));
        }

        private IEnumerator Routine() {
            yield return null;
            Engine.Scene = Level;
        }
    }

    public class LevelExit : Scene {
        public enum Mode { Restart, SaveAndQuit }

        private readonly Mode mode;
        private readonly Session session;
        private HiresSnow snow;
        private OverworldLoader overworldLoader;

        public LevelExit(Mode mode, Session session, HiresSnow snow = null) {
            this.mode = mode;
            this.session = session;
            this.snow = snow;
        }

        /// <summary>Saves, then a save and quit goes to the main menu once the save is done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Begin() {
            base.Begin();
            Add(snow ??= new HiresSnow());
            SaveData.Instance.CurrentSession_Safe = session;
            UserIO.Save(SaveData.GetFilename(SaveData.Instance.FileSlot), SaveData.Instance);
            if (mode == Mode.Restart) Engine.Scene = new LevelLoader(session);
            if (mode != Mode.SaveAndQuit) return;
            overworldLoader = new OverworldLoader(Overworld.StartMode.MainMenu, snow);
            HelperEntity.Add(new Coroutine(Routine()));
        }

        private IEnumerator Routine() {
            yield return 0.5f;
            Engine.Scene = overworldLoader;
        }
    }

    public class Overworld {
        public enum StartMode { Titlescreen, ReturnFromOptions, AreaComplete, AreaQuit, ReturnFromPico8, MainMenu }
    }

    public class OverworldLoader : Scene {
        public readonly Overworld.StartMode StartMode;
        public readonly HiresSnow Snow;

        public OverworldLoader(Overworld.StartMode startMode, HiresSnow snow = null) {
            StartMode = startMode;
            Snow = snow;
        }

        public override void Begin() {
            base.Begin();
            if (Snow != null) Add(Snow);
        }
    }

    /// <summary>The first scene: the title intro over falling snow, then the next scene.</summary>
    public class GameLoader : Scene {
        public HiresSnow Snow;

        public override void Begin() {
            base.Begin();
            Add(Snow = new HiresSnow());
            HelperEntity.Add(new Coroutine(IntroRoutine()));
        }

        public IEnumerator IntroRoutine() {
            for (float t = 0f; t < 1f; t += Engine.DeltaTime) {
                Snow.Alpha = t;
                yield return null;
            }
            yield return 0.5f;
            Engine.Scene = _GetNextScene(Overworld.StartMode.Titlescreen, Snow);
        }

        /// <summary>The overworld in the given mode, carrying the snow on.</summary>
        public static Scene _GetNextScene(Overworld.StartMode startMode, HiresSnow snow) => new OverworldLoader(startMode, snow);
    }
}
