// Stand-in for Everest's mod content (Celeste.Mod.Everest.Content, ModContent, ModAsset, AssetType*): files looked up in the registered mod folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Celeste.Mod {
    public sealed class AssetTypeDirectory { private AssetTypeDirectory() { } }
    public sealed class AssetTypeMap { private AssetTypeMap() { } }
    public sealed class AssetTypeDialog { private AssetTypeDialog() { } }
    public sealed class AssetTypeYaml { private AssetTypeYaml() { } }
    public sealed class AssetTypeXml { private AssetTypeXml() { } }

    /// <summary>A registered mod folder.</summary>
    public partial class ModContent {
        public EverestModuleMetadata Mod;
        public string Name => Mod?.Name;
        public string PathDirectory;
    }

    /// <summary>One file or folder of a mod. PathVirtual uses '/' and drops the extension of known types (png, bin, txt, xml, yaml).</summary>
    public partial class ModAsset {
        public ModContent Source;
        public string PathVirtual;
        public string PathFile;
        public Type Type;

        public byte[] Data => Type == typeof(AssetTypeDirectory) ? null : File.ReadAllBytes(PathFile);
        public Stream Stream => Type == typeof(AssetTypeDirectory) ? null : File.OpenRead(PathFile);

        /// <summary>
        /// Children are read from disk at each access, so every read gives a new list of new
        /// ModAsset objects; in Everest, Children is a list kept with the asset in the content map.
        /// </summary>
        public List<ModAsset> Children => Type != typeof(AssetTypeDirectory) ? new List<ModAsset>()
            : Directory.GetFileSystemEntries(PathFile).Select(e => Everest.Content.Make(Source, e)).ToList();
    }

    public static partial class Everest {
        public static partial class Content {
            /// <summary>Registered mod folders, in registration order (a later one wins a lookup).</summary>
            public static readonly List<ModContent> Mods = new List<ModContent>();

            private static readonly Dictionary<string, Type> types = new Dictionary<string, Type> {
                [".png"] = typeof(Microsoft.Xna.Framework.Graphics.Texture2D), [".bin"] = typeof(AssetTypeMap),
                [".txt"] = typeof(AssetTypeDialog), [".xml"] = typeof(AssetTypeXml), [".yaml"] = typeof(AssetTypeYaml)
            };

            public static ModContent AddMod(EverestModuleMetadata mod) {
                ModContent content = new ModContent { Mod = mod, PathDirectory = mod.PathDirectory };
                Mods.Add(content);
                return content;
            }

            internal static ModAsset Make(ModContent mod, string file) {
                string ext = Path.GetExtension(file).ToLowerInvariant(), path = Path.GetRelativePath(mod.PathDirectory, file).Replace('\\', '/');
                Type type = Directory.Exists(file) ? typeof(AssetTypeDirectory) : types.TryGetValue(ext, out Type t) ? t : typeof(object);
                if (types.ContainsKey(ext) && type != typeof(AssetTypeDirectory))
                    path = path.Substring(0, path.Length - ext.Length);
                return new ModAsset { Source = mod, PathVirtual = path, PathFile = file, Type = type };
            }

            /// <summary>
            /// Looks on disk at each call, trying the last registered folder first and path plus
            /// each known extension before the bare path, so "Graphics/a" finds "Graphics/a.png";
            /// Everest instead looks the virtual path up in the content map it builds when mods
            /// load.
            /// </summary>
            public static bool TryGet(string path, out ModAsset asset, bool includeDirs = false) {
                for (int i = Mods.Count - 1; i >= 0; i--) {
                    string full = Path.Combine(Mods[i].PathDirectory, path);
                    string file = types.Keys.Select(ext => full + ext).FirstOrDefault(File.Exists) ?? (File.Exists(full) || includeDirs && Directory.Exists(full) ? full : null);
                    if (file != null) {
                        asset = Make(Mods[i], file);
                        return true;
                    }
                }
                asset = null;
                return false;
            }

            public static bool TryGet<T>(string path, out ModAsset asset, bool includeDirs = false) {
                if (TryGet(path, out asset, includeDirs) && asset.Type == typeof(T))
                    return true;
                asset = null;
                return false;
            }

            public static ModAsset Get(string path, bool includeDirs = false) => TryGet(path, out ModAsset asset, includeDirs) ? asset : null;
        }
    }
}
