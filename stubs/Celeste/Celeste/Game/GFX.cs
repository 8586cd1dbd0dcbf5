// Stand-in for the game's Celeste.GFX and MTN: the atlases and sprite banks (blank placeholders; a mod folder's Graphics/ is merged in by LoadMod).
using System.IO;
using Monocle;

namespace Celeste {
    public static partial class GFX {
        /// <summary>
        /// The game fills these atlases from its packed content at startup, but here they start
        /// empty and only LoadMod adds textures.
        /// </summary>
        public static Atlas Game = new Atlas(), Gui = new Atlas(), Misc = new Atlas(), Portraits = new Atlas(), Opening = new Atlas();
        public static SpriteBank SpriteBank = new SpriteBank(Game, ""), GuiSpriteBank = new SpriteBank(Gui, ""), PortraitsSpriteBank = new SpriteBank(Portraits, "");
        public static Autotiler FGAutotiler = new Autotiler("Graphics/ForegroundTiles.xml"), BGAutotiler = new Autotiler("Graphics/BackgroundTiles.xml");
        public static AnimatedTilesBank AnimatedTilesBank = new AnimatedTilesBank();

        /// <summary>Adds a mod folder's Graphics/Atlases/{Gameplay,Gui,Misc,Portraits,Journal} images and its Sprites.xml / SpritesGui.xml / Portraits.xml.</summary>
        public static void LoadMod(string modDir) {
            string atlases = Path.Combine(modDir, "Graphics", "Atlases");
            Merge(Game, Path.Combine(atlases, "Gameplay"));
            Merge(Gui, Path.Combine(atlases, "Gui"));
            Merge(Misc, Path.Combine(atlases, "Misc"));
            Merge(Portraits, Path.Combine(atlases, "Portraits"));
            Merge(MTN.Journal, Path.Combine(atlases, "Journal"));
            Merge(SpriteBank, Path.Combine(modDir, "Graphics", "Sprites.xml"));
            Merge(GuiSpriteBank, Path.Combine(modDir, "Graphics", "SpritesGui.xml"));
            Merge(PortraitsSpriteBank, Path.Combine(modDir, "Graphics", "Portraits.xml"));
        }

        private static void Merge(Atlas into, string dir) {
            foreach (var pair in Atlas.FromAtlas(dir, Atlas.AtlasDataFormat.PackerNoAtlas).Textures)
                into.Textures[pair.Key] = pair.Value;
        }

        private static void Merge(SpriteBank into, string xml) {
            foreach (var pair in new SpriteBank(into.Atlas, xml).SpriteData)
                into.SpriteData[pair.Key] = pair.Value;
        }
    }

    public static partial class MTN {
        public static Atlas Journal = new Atlas(), Mountain = new Atlas(), FileSelect = new Atlas();
    }
}
