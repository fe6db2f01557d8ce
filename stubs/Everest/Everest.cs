// Stand-in for the host's mod loader (Everest): modules and their metadata, the loader that reads a
// mod's everest.yaml and registers its entities, events, commands and content, the module's
// settings, logging and player events.
using System.Reflection;
using Celeste.Mod.Entities;
using Monocle;
using MonoMod.ModInterop;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public class EverestModuleMetadata {
        public string Name { get; set; }
        public string DLL { get; set; }
    }

    public abstract class EverestModule {
        public EverestModuleMetadata Metadata { get; set; }
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;
        public EverestModuleSettings _Settings { get; set; }
        public EverestModuleSession _Session { get; set; }
        public EverestModuleSaveData _SaveData { get; set; }
        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class EverestModuleSaveData { }

    /// <summary>Shown under a setting in the mod options menu.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingSubTextAttribute(string description) : Attribute {
        public readonly string Description = description;
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger {
        private static readonly Dictionary<string, LogLevel> levels = new();
        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message) {
            // Only messages at or above the tag's level reach output, and the level is Info when
            // no level is set for the tag. Output goes to standard error only, whereas Everest
            // also writes its log to a file.
            if (level >= levels.GetValueOrDefault(tag, LogLevel.Info)) Console.Error.WriteLine($"({level}) [{tag}] {message}");
        }
    }

    public class ModAsset {
        public string PathVirtual { get; init; }
        public string File { get; init; }
        public byte[] Data => System.IO.File.ReadAllBytes(File);
    }

    public static class Everest {
        public static readonly List<EverestModule> Modules = new();

        public static class Events {
            public static class Player {
                public static event Action<global::Celeste.Player> OnSpawn;
                internal static void Spawn(global::Celeste.Player player) => OnSpawn?.Invoke(player);
            }
        }

        /// <summary>The files of each loaded mod's folder, by their path in it.</summary>
        public static class Content {
            internal static readonly List<string> Folders = new();

            public static bool TryGet(string path, out ModAsset asset) {
                foreach (string folder in Folders.AsEnumerable().Reverse()) {
                    string file = Path.Combine(folder, path);
                    if (!File.Exists(file)) continue;
                    asset = new ModAsset { PathVirtual = path, File = file };
                    return true;
                }
                asset = null;
                return false;
            }
        }

        public static class Loader {
            public delegate Entity EntityLoader(Level level, LevelData levelData, Vector2 offset, EntityData entityData);

            public static readonly Dictionary<string, EntityLoader> EntityLoaders = new();
            public static readonly Dictionary<string, Type> Events = new();

            /// <summary>
            /// Loads the mod in a folder as the host does: reads its everest.yaml, registers its
            /// entities, events, commands and content, creates its module, adds it to Modules and
            /// calls Load.
            /// </summary>
            public static EverestModule LoadMod(string folder) {
                // Only the first entry of everest.yaml is read, and the listed dependencies are
                // never checked, whereas Everest loads mods in dependency order.
                EverestModuleMetadata metadata = new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                    .Deserialize<List<EverestModuleMetadata>>(File.ReadAllText(Path.Combine(folder, "everest.yaml")))[0];
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, metadata.DLL));
                Content.Folders.Add(folder);
                Dialog.Load();
                Type type = assembly.GetTypes().First(t => typeof(EverestModule).IsAssignableFrom(t) && !t.IsAbstract);
                EverestModule module = (EverestModule) Activator.CreateInstance(type);
                module.Metadata = metadata;
                Register(module, assembly);
                return module;
            }

            /// <summary>Registers a module and what its assembly declares, then loads it.</summary>
            public static void Register(EverestModule module, Assembly assembly) {
                RegisterTypes(assembly);
                // Settings, session and save data each start as a new instance of their type, and
                // nothing saved earlier is read back, whereas Everest loads a module's saved
                // settings.
                if (module.SettingsType != null) module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);
                if (module.SessionType != null) module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType);
                if (module.SaveDataType != null) module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(module.SaveDataType);
                Modules.Add(module);
                module.Load();
            }

            private static readonly HashSet<Assembly> registered = new();

            private static void RegisterTypes(Assembly assembly) {
                if (!registered.Add(assembly)) return;
                Engine.Commands.RegisterCommands(assembly);
                foreach (Type type in assembly.GetTypes()) {
                    foreach (string id in type.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? [])
                        EntityLoaders[id] = Create(type);
                    foreach (string id in type.GetCustomAttribute<CustomEventAttribute>()?.IDs ?? [])
                        Events[id] = type;
                }
            }

            private static EntityLoader Create(Type type) {
                ConstructorInfo withId = type.GetConstructor([typeof(EntityData), typeof(Vector2), typeof(EntityID)]);
                ConstructorInfo plain = type.GetConstructor([typeof(EntityData), typeof(Vector2)]);
                // Only these two constructor shapes are tried, and each id is used whole as the
                // key. Everest also accepts other constructor shapes and ids that name a static
                // generator method.
                return (_, levelData, offset, data) => (Entity) (withId != null
                    ? withId.Invoke([data, offset, new EntityID(levelData.Name, data.ID)])
                    : plain.Invoke([data, offset]));
            }
        }
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute(params string[] ids) : Attribute {
        public readonly string[] IDs = ids;
    }

    /// <summary>A cutscene that an event trigger with one of these ids starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEventAttribute(params string[] ids) : Attribute {
        public readonly string[] IDs = ids;
    }
}
