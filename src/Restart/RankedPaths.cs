/*
 * Defines the mod's data folders under a CelesteRanked directory in the game folder. It also moves
 * older top-level Replays and RankedAvatarCache folders into that directory. A folder is moved
 * only when the old one exists and the new one does not, so existing data is left alone, and
 * failures are just logged.
 */
namespace Celeste.Mod.CelesteRanked.Restart
{
    internal static class RankedPaths
    {
        public static string Root => Path.Combine(Everest.PathGame, "CelesteRanked");
        public static string Replays => Path.Combine(Root, "Replays");
        public static string AvatarCache => Path.Combine(Root, "AvatarCache");

        public static void MoveOldFOlders()
        {
            MoveOld("Replays", Replays);
            MoveOld("RankedAvatarCache", AvatarCache);
        }
        
        private static void MoveOld(string oldName, string newLoc)
        {
            try
            {
                string old = Path.Combine(Everest.PathGame, oldName);
                if (Directory.Exists(old) && !Directory.Exists(newLoc))
                {
                    // Directory.Move fails when the destination's parent is missing, so the root
                    // is created first.
                    Directory.CreateDirectory(Root);
                    Directory.Move(old, newLoc);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Files] Couldnt move {oldName} to {newLoc}: {ex}");
            }
        }
    }
}
