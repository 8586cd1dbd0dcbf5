/*
 * Hooks the level's pause. While a match is finishing or showing results, no pause menu opens. In
 * the lobby, a press that closes the journal opens nothing more. Otherwise the original pause
 * runs, with quick reset turned off in the lobby when no race restart room exists, and while
 * queuing or generating.
 */
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using FMOD.Studio;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public static class PauseMenuRouter
{
    public static void OnLevelPause(On.Celeste.Level.orig_Pause orig, Level self,
        int startIndex, bool minimal, bool quickReset)
    {
        if (CelesteRankedModule.Match.State == MatchState.Finishing
            || CelesteRankedModule.Match.State == MatchState.Results)
            return;
        // A true result means this press was spent closing the journal.
        if (CelesteRankedModule.Lobby.InLobby && LobbyJournal.CloseIfOpenNotAuto())
            return;
        if ((IsLobbyPause() && MatchPauseMenu.RaceRestartRoom() == null) || IsQueuePause(self))
            quickReset = false;
        orig(self, startIndex, minimal, quickReset);
    }

    internal static bool IsLobbyPause()
        => CelesteRankedModule.Lobby.InLobby;

    internal static bool IsQueuePause(Level level)
    {
        bool queue = QLWaitingRoom.IsQueue(level.Session) &&
            CelesteRankedModule.Match.State is MatchState.Queuing or MatchState.Generating;
        return queue;
    }
}
