// Stand-in for Monocle.Atlas: named textures; a key never registered is answered with a blank placeholder (Has says whether a key was registered).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Monocle {
    public partial class Atlas {
        public enum AtlasDataFormat { TexturePacker_Sparrow, CrunchXml, CrunchBinary, CrunchXmlOrBinary, CrunchBinaryNoAtlas, Packer, PackerNoAtlas }

        public Dictionary<string, MTexture> Textures = new Dictionary<string, MTexture>();
        public List<VirtualTexture> Sources = new List<VirtualTexture>();
        private readonly Dictionary<string, MTexture> blanks = new Dictionary<string, MTexture>();

        // Registers a blank texture for each image file found under the path (keys are file paths without extension).
        public static Atlas FromAtlas(string path, AtlasDataFormat format) {
            Atlas atlas = new Atlas();
            if (Directory.Exists(path))
                foreach (string file in Directory.EnumerateFiles(path, "*.png", SearchOption.AllDirectories)) {
                    string key = Path.ChangeExtension(Path.GetRelativePath(path, file), null).Replace('\\', '/');
                    atlas.Textures[key] = Blank(key);
                }
            return atlas;
        }

        internal static MTexture Blank(string key) => new MTexture(new VirtualTexture(key, 32, 32));

        public bool Has(string id) => Textures.ContainsKey(id);

        public MTexture this[string id] {
            get {
                if (Textures.TryGetValue(id, out MTexture texture))
                    return texture;
                if (!blanks.TryGetValue(id, out texture))
                    blanks[id] = texture = Blank(id);
                return texture;
            }
            set => Textures[id] = value;
        }

        // The frames "key00", "key01", … that are registered; a blank single frame when there are none.
        public List<MTexture> GetAtlasSubtextures(string key) {
            List<MTexture> frames = Textures.Where(t => t.Key.Length > key.Length && t.Key.StartsWith(key) && t.Key.Substring(key.Length).All(char.IsDigit))
                .OrderBy(t => t.Key).Select(t => t.Value).ToList();
            return frames.Count > 0 ? frames : new List<MTexture> { this[key] };
        }

        public void Dispose() {
            foreach (MTexture texture in Textures.Values.Concat(blanks.Values))
                texture.Texture?.Dispose();
            Textures.Clear();
            blanks.Clear();
        }
    }
}
