// Stand-in for Everest's Celeste.Mod.Everest: folders, the registered modules, the loader's lists, DebugRC, the Discord SDK slot and settings saving.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Celeste.Mod.Core;

namespace Celeste.Mod {
    public static partial class Everest {
        /// <summary>The game folder (holds Mods/); set by the start program, else the program's folder.</summary>
        public static string PathGame { get; set; } = AppContext.BaseDirectory;
        /// <summary>The save folder: $EVEREST_SAVEPATH (or the game folder) + "/Saves".</summary>
        public static string PathSettings => Path.Combine(Environment.GetEnvironmentVariable("EVEREST_SAVEPATH") is { Length: > 0 } p ? p : PathGame, "Saves");

        public static readonly List<EverestModule> Modules = new List<EverestModule>();

        public enum CompatMode { None, LegacyXNA, LegacyFNA }
        public static CompatMode CompatibilityMode => CoreModule.Settings.CompatibilityMode;

        /// <summary>Registers a module the way the loader does: Everest's own CoreModule first, then the module's
        /// folder (Everest.Content, its Dialog/English.txt and Graphics/) and its settings (loaded from the save folder).</summary>
        public static void Register(EverestModule module) {
            if (module is not CoreModule && !Modules.Contains(CoreModule.Instance))
                Register(CoreModule.Instance);
            if (Modules.Contains(module))
                return;
            module.Metadata ??= new EverestModuleMetadata { Name = module.GetType().Name, VersionString = "1.0.0" };
            if (!string.IsNullOrEmpty(module.Metadata.PathDirectory)) {
                Content.AddMod(module.Metadata);
                string dialog = Path.Combine(module.Metadata.PathDirectory, "Dialog", "English.txt");
                if (File.Exists(dialog))
                    Dialog.LoadFile(dialog);
                GFX.LoadMod(module.Metadata.PathDirectory);
            }
            module.LoadSettings();
            Modules.Add(module);
            Logger.Log(LogLevel.Info, "core", $"Module {module.Metadata.Name} {module.Metadata.VersionString} registered");
        }

        /// <summary>Saves every module's settings; awaited as a coroutine step by callers.</summary>
        public static IEnumerator SaveSettings() {
            foreach (EverestModule module in Modules)
                module.SaveSettings();
            return Enumerable.Empty<object>().GetEnumerator();
        }

        public static partial class Flags {
            public static bool IsHeadless { get; set; }
        }

        public static partial class Loader {
            private static List<string> blacklist;

            /// <summary>The list files in Mods/ the game is started with: --blacklist NAME stands for blacklist.txt while loading;
            /// with --whitelist NAME only what it lists loads.</summary>
            public static string NameBlacklist, NameWhitelist;

            /// <summary>Archive / folder names listed in Mods/blacklist.txt (read once).</summary>
            public static List<string> Blacklist => blacklist ??= ReadList(Path.Combine(PathGame, "Mods", "blacklist.txt"));

            /// <summary>Loads each zip or folder in Mods/ with an everest.yaml that the lists leave in: every entry is registered and
            /// loaded as a module (its DLL's EverestModule, else one that does nothing); a zip is read from a copy unpacked into Mods/Cache.</summary>
            public static void LoadMods() {
                string mods = Path.Combine(PathGame, "Mods");
                List<string> excluded = NameBlacklist == null ? Blacklist : ReadList(Path.Combine(mods, NameBlacklist));
                List<string> only = NameWhitelist == null ? null : ReadList(Path.Combine(mods, NameWhitelist));
                foreach (string entry in Directory.GetFileSystemEntries(mods).OrderBy(e => e, StringComparer.Ordinal)) {
                    string name = Path.GetFileName(entry), dir = entry;
                    bool zip = name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                    if (!zip && !Directory.Exists(entry) || excluded.Contains(name) || only?.Contains(name) == false)
                        continue;
                    if (zip)
                        System.IO.Compression.ZipFile.ExtractToDirectory(entry, dir = Path.Combine(mods, "Cache", name), true);
                    if (!File.Exists(Path.Combine(dir, "everest.yaml")))
                        continue;
                    foreach (EverestModuleMetadata meta in ReadMetadata(dir)) {
                        meta.PathArchive = zip ? entry : "";
                        Type type = string.IsNullOrEmpty(meta.DLL) ? null : System.Reflection.Assembly.LoadFrom(Path.Combine(dir, meta.DLL)).GetTypes()
                            .FirstOrDefault(t => t.IsSubclassOf(typeof(EverestModule)) && !t.IsAbstract);
                        EverestModule module = type != null ? (EverestModule)Activator.CreateInstance(type) : new NullModule();
                        module.Metadata = meta;
                        Register(module);
                        module.Load();
                    }
                }
            }

            private sealed class NullModule : EverestModule {
                public override void Load() { }
                public override void Unload() { }
            }

            private static List<string> ReadList(string path) => File.Exists(path)
                ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList()
                : new List<string>();

            /// <summary>Reads a mod folder's everest.yaml (the loader's part): one metadata per entry, PathDirectory set.</summary>
            public static List<EverestModuleMetadata> ReadMetadata(string dir) {
                string yaml = File.ReadAllText(Path.Combine(dir, "everest.yaml"));
                List<EverestModuleMetadata> list = new YamlDotNet.Serialization.DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                    .Deserialize<List<EverestModuleMetadata>>(yaml) ?? new List<EverestModuleMetadata>();
                foreach (EverestModuleMetadata meta in list) {
                    meta.PathDirectory = dir;
                    meta.Dependencies ??= new List<EverestModuleMetadata>();
                    meta.OptionalDependencies ??= new List<EverestModuleMetadata>();
                }
                return list;
            }
        }

        public static partial class DebugRC {
            public partial class RCEndPoint {
                public string Path;
                public string Name;
                public Action<HttpListenerContext> Handle;
            }

            /// <summary>The endpoints (no listener runs here; handlers are kept and callable).</summary>
            public static readonly List<RCEndPoint> EndPoints = new List<RCEndPoint> {
                new RCEndPoint { Path = "/", Name = "Info", Handle = c => Write(c, "Everest DebugRC") },
                new RCEndPoint { Path = "/console", Name = "Console", Handle = c => Write(c, "OK") },
                new RCEndPoint { Path = "/tp", Name = "Teleport", Handle = c => Write(c, "OK") },
                new RCEndPoint { Path = "/respawn", Name = "Respawn", Handle = c => Write(c, "OK") },
                new RCEndPoint { Path = "/hotswap", Name = "Hotswap", Handle = c => Write(c, "OK") },
            };

            public static void Write(HttpListenerContext c, string str) {
                byte[] buf = Encoding.UTF8.GetBytes(str);
                c.Response.ContentLength64 = buf.Length;
                c.Response.OutputStream.Write(buf, 0, buf.Length);
            }
        }

        /// <summary>Everest's Discord rich presence component: none runs here (no Discord client).</summary>
        public partial class DiscordSDK : IDisposable {
            public static DiscordSDK Instance { get; private set; }

            public static DiscordSDK CreateInstance() => Instance ??= new DiscordSDK();

            private void UpdatePresence(Session session) { }

            public void Dispose() {
                if (Instance == this)
                    Instance = null;
            }
        }
    }
}
