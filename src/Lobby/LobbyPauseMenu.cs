using Celeste;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.UI;
using Celeste.Mod.CelesteRanked.Replay;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Lobby;

/// <summary>
/// Pause menu while in a lobby. Resume + Return to Map depending on race state.
/// </summary>
public static class LobbyPauseMenu
{
    public static void Apply(Level level, TextMenu menu, bool minimal)
    {
        // Once the map is over, Restart is dropped and the journal button is not offered.
        bool finished = CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.MapOver;

        // Restart Map is kept only when the race has a room to restart to.
        RankedMenus.KeepOnlyCoreItems(menu, keepRetry: !finished,
            keepRestartMap: MatchPauseMenu.RaceRestartRoom() != null);

        if (!finished)
        {
            RankedMenus.InsertBeforeOptions(menu, new TextMenu.Button(Dialog.Clean("RANKED_LOBBY_JOURNAL")).Pressed(() =>
            {
                Audio.Play("event:/ui/main/button_select");
                // Close the pause menu and unpause the level before the journal overlay opens on
                // top of it.
                menu.RemoveSelf();
                level.PauseMainMenuOpen = false;
                level.Paused = false;
                // Jump straight to the journal tab of the player-data panel: that's where
                // every player's pause-journal edits live, and the overlay already has the
                // toggle to check them.
                global::Celeste.Mod.CelesteRanked.UI.LobbyJournal.OpenFromOverlay(0);
            }));
        }

        MatchPauseMenu.AddModOptionsUnderOptions(level, menu, minimal);

        menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_LOBBY_LEAVE")).Pressed(() =>
        {
            Audio.Play("event:/ui/main/button_back");
            menu.RemoveSelf();
            level.PauseMainMenuOpen = false;
            level.Paused = false;
            // Keep the lobby replay alive past the reset below: the room-transition watchers
            // read replay.SessionId when the player walks to the exit, and the lobby can be
            // re-created (the same player out and back in). The recording only sends once the
            // exit walk actually finishes.
            ReplayManager.HoldLobbyReplayOnExit(CelesteRankedModule.Lobby.LobbyId,
                CelesteRankedModule.Lobby.CurrentMapIndex);
            // Without a client nothing is sent, but the local lobby still resets and the player
            // still leaves.
            CelesteRankedModule.Client?.SendLobbyLeave();
            CelesteRankedModule.Lobby.Reset();
            // Head back to Ranked after leaving. Only set here: a reset triggered by a server push
            // (e.g., kicked out of the lobby) has to go quietly. Ranked's fade-in consumes
            // the flag when it opens.
            CelesteRankedModule.ReturnToRanked = true;
            // The scene change comes last, after the lobby state is reset and the return flag is
            // set.
            Monocle.Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu, null);
        }));
    }
}
