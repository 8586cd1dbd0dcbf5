// Stand-in for the game's Celeste.UserIO: the save folder (Everest.PathSettings) and the save handler.
using System.IO;
using Celeste.Mod;

namespace Celeste {
    public static partial class UserIO {
        public static bool Saving { get; private set; }

        /// <summary>The save folder, or name + ".celeste" in it.</summary>
        public static string GetSaveFilePath(string name = null) =>
            name == null ? Everest.PathSettings : Path.Combine(Everest.PathSettings, name + ".celeste");

        /// <summary>Saves at once (no save thread here): settings saves every module's settings.</summary>
        public static void SaveHandler(bool file, bool settings) {
            Saving = true;
            if (settings)
                Everest.SaveSettings();
            Saving = false;
        }
    }
}
