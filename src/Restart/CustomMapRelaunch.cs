/*
 * Saves a relaunch request as JSON in the game's Mods folder so it lasts across a restart.
 * WriteToDisk serializes the whole object, including the nested lobby draft. ConsumeFromDisk reads
 * the file back and deletes it before deserializing, so a request is acted on once. Both methods
 * log I/O or JSON failures and return null or false instead of throwing.
 */
using System.Text.Json;

namespace Celeste.Mod.CelesteRanked.Restart
{
    internal sealed class CustomMapRelaunch
    {
        private const string FileName = "ranked-custom-map-relaunch.json";

        public LobbyDraft Lobby { get; set; }
        public List<string> ExtraKeep { get; set; } = [];
        public string JoinLobbyCode { get; set; }
        public string ReturnToLobbyDetailId { get; set; }
        
        private static string Path => System.IO.Path.Combine(Everest.PathGame, "Mods", FileName);

        public static CustomMapRelaunch ConsumeFromDisk()
        {
            string path = Path;
            try
            {
                // No file means no pending request, so callers get null.
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                // Deleting before deserializing means a malformed file is not read again on the
                // next launch.
                File.Delete(path);
                return JsonSerializer.Deserialize<CustomMapRelaunch>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Relaunch] Couldn't read relaunch request: {ex.Message}");
                // If the read failed before the delete above, this still removes the file so the
                // bad request is not retried.
                TryDelete(path);
                return null;
            }
        }

        public bool WriteToDisk()
        {
            try
            {
                File.WriteAllText(Path, JsonSerializer.Serialize(this));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Relaunch] Couldn't write relaunch request: {ex.Message}");
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch {}
        }
        
        internal sealed class LobbyDraft
        {
            /// <summary>
            /// Drafts default to the "custom" map source unless the saved JSON says otherwise.
            /// </summary>
            public string MapSource { get; set; } = "custom";
            public List<string> MapSids { get; set; } = [];
            public List<string> MapSides { get; set; } = [];
        }
    }
}
