/*
 * Shows one lobby's detail inside the search journal and lets the user drill into it. Open resets
 * all per-lobby state and sends a detail request. Each server reply is kept only if it belongs to
 * the lobby currently requested or shown. Update is driven each frame and reads input in a fixed
 * order: the player-mods view, then the open sub-view, then the overview list, where choosing a
 * row requests overall standings or one map's results. Render reads the same state to draw loading
 * text, the overview, the standings, or the map results. From map results the user can watch or
 * download the viewed player's replay; a map that is not installed opens a blocker that can
 * restart the game with the required mods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Restart;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// The search-result lobby detail overlay: host/settings, per-map summary, and drill-ins into overall
/// standings and per-map results.
/// </summary>
public sealed class LobbyDetailOverlay
{
    /// <summary>
    /// None means the overview list is shown. Standings and MapResults are drill-ins entered from
    /// overview rows and left through CloseLobbySubView.
    /// </summary>
    private enum LobbySubView { None, Standings, MapResults }

    /// <summary>
    /// Owner-supplied callbacks. The profile opener receives a player id, and _enterRightColumn is
    /// passed to every navigation Update call in this class.
    /// </summary>
    private readonly Action<string?> _openSearchProfilePage;
    private readonly Action _enterRightColumn;
    /// <summary>
    /// Shared blocker view, opened for a missing map and for a failed download-and-restart.
    /// </summary>
    private readonly ReplayBlockedView _blocked;

    /// <summary>
    /// Set by Open before any reply arrives; OnLobbyDetailData drops replies whose id differs, so a
    /// late answer for an earlier lobby is ignored.
    /// </summary>
    private string? _requestedLobbyId;
    /// <summary>
    /// Player whose result, splits and replay the map views focus on; it can differ from the local
    /// player, who is marked "(you)" separately.
    /// </summary>
    private string? _viewedPlayerId;
    private string? _viewedPlayerUsername;

    // Detail/subview data is only valid for the selected lobby.
    private S2C_LobbyDetailDataPayload? _lobbyDetail;
    /// <summary>
    /// Completion time in Unix milliseconds, null when IsoTime.Parse yields null. It feeds the
    /// replay lookup key data, the download request and the date line.
    /// </summary>
    private long? _lobbyCompletedAtMs;
    private bool _lobbyDetailLoading;

    private LobbySubView _lobbySubView = LobbySubView.None;
    /// <summary>
    /// While open, this view takes over both input (Update returns early) and drawing of the
    /// sub-views.
    /// </summary>
    private readonly PlayerModsView _playerMods = new PlayerModsView();
    private S2C_LobbyStandingsDataPayload? _lobbyStandings;
    private bool _lobbyStandingsLoading;
    private bool _lobbyMapResultsLoading;
    private S2C_LobbyMapResultsDataPayload? _lobbyMapResults;
    /// <summary>
    /// Each list has its own navigator so selections don't leak between them: the overview one is
    /// reset by Open, the standings one on entering standings, the map one after requesting map
    /// results.
    /// </summary>
    private readonly DetailFocusNav _lobbyOverviewNav = new();
    private readonly DetailFocusNav _lobbyStandingsNav = new();
    private readonly DetailFocusNav _lobbyMapDetailNav = new();
    /// <summary>
    /// Written by RenderLobbyMatchDetail every frame and read by the next Update as the page size;
    /// it starts at 1 until the first render.
    /// </summary>
    private int _lobbyMapDetailVisRows = 1;
    /// <summary>
    /// Ticked on every Update; its ActiveMessage is drawn under the map result rows.
    /// </summary>
    private readonly ReplayDownloadRequest _download = new();

    internal LobbyDetailOverlay(Action<string?> openSearchProfilePage, Action enterRightColumn, ReplayBlockedView blocked)
    {
        _openSearchProfilePage = openSearchProfilePage;
        _enterRightColumn = enterRightColumn;
        _blocked = blocked;
    }

    /// <summary>
    /// Counts as open while loading too, so an overlay whose request has not been answered yet
    /// still blocks the caller's own handling.
    /// </summary>
    public bool IsOpen => _lobbyDetail != null || _lobbyDetailLoading;
    public bool Shows(string lobbyId) => IsOpen && _requestedLobbyId == lobbyId;

    /// <summary>
    /// Player-mods replies are passed straight to the nested view, which decides if they apply.
    /// </summary>
    public void OnPlayerModsData(S2C_LobbyPlayerModsDataPayload p) => _playerMods.OnData(p);
    public void OnPlayerModsError(S2C_ErrorPayload p) => _playerMods.OnError(p);

    /// <summary>
    /// Clears every piece of earlier lobby state before sending the request, so nothing from the
    /// previous lobby renders while the new one loads.
    /// </summary>
    public void Open(string lobbyId, string? viewedPlayerId = null, string? viewedPlayerUsername = null)
    {
        _lobbyDetail = null;
        _lobbyDetailLoading = true;
        _requestedLobbyId = lobbyId;
        _lobbyOverviewNav.Reset();
        _lobbySubView = LobbySubView.None;
        _lobbyStandings = null;
        _lobbyMapResults = null;
        // Defaults: the viewed player falls back to the current match's player id and the username
        // falls back to that id. Example: Open("L7") with Match.PlayerId "p1" gives id "p1" and
        // username "p1".
        _viewedPlayerId = viewedPlayerId ?? CelesteRankedModule.Match?.PlayerId;
        _viewedPlayerUsername = viewedPlayerUsername ?? _viewedPlayerId;
        // With no client the request is never sent and the overlay stays in its loading state
        // until closed.
        CelesteRankedModule.Client?.SendLobbyDetailRequest(lobbyId);
    }

    /// <summary>
    /// Returns to the closed state; overview selection is reset by the next Open rather than here.
    /// </summary>
    public void Close()
    {
        _playerMods.Close();
        _lobbyDetail = null;
        _lobbyDetailLoading = false;
        _requestedLobbyId = null;
        _lobbySubView = LobbySubView.None;
        _lobbyStandings = null;
        _lobbyMapResults = null;
    }

    private void GoToPlayerProfile(string? playerId)
    {
        // Ignored until lobby detail has loaded.
        if (_lobbyDetail == null) return;
        Audio.Play(SFX.ui_main_button_select);
        _openSearchProfilePage(playerId);
    }

    /// <summary>
    /// Only a "points" race gets an extra first overview row for overall standings.
    /// </summary>
    private bool LobbyHasStandingsRow => _lobbyDetail != null && _lobbyDetail.RaceType == "points";

    /// <summary>
    /// Input order matters: the download timer always ticks, an open player-mods view swallows
    /// input, an open sub-view comes next, and only then does cancel close the whole overlay.
    /// </summary>
    public void Update()
    {
        _download.Tick(Engine.DeltaTime);
        if (_playerMods.Update()) return;

        if (_lobbySubView != LobbySubView.None)
        {
            UpdateLobbySubView();
            return;
        }

        // Checked before the null-detail test so the user can back out while the detail is still
        // loading; the press is consumed so later code in the frame does not handle it again.
        if (Input.MenuCancel.Pressed)
        {
            Input.MenuCancel.ConsumePress();
            Audio.Play(SFX.ui_main_button_back);
            Close();
            return;
        }

        if (_lobbyDetail == null)
            return;

        bool hasStandingsRow = LobbyHasStandingsRow;
        // Example: a points race with 3 maps gives 4 rows, where row 0 is standings and row 2 maps
        // to Maps[1]; other race types give 3 rows mapping directly to Maps.
        int n = hasStandingsRow
            ? 1 + _lobbyDetail.Maps.Length
            : _lobbyDetail.Maps.Length;

        // The overview has no replay actions, so all four flags are false and the two no-op
        // actions fill the slots that map views use for watch and download.
        _lobbyOverviewNav.Update(n, false, false, false, false, n, Close,
            () => { },
            () => { },
            index =>
            {
                Audio.Play(SFX.ui_main_button_select);
                if (hasStandingsRow && index == 0)
                {
                    _lobbySubView = LobbySubView.Standings;
                    // The loading flag is raised before the request; OnLobbyStandingsData clears
                    // it when the matching reply arrives.
                    _lobbyStandingsLoading = true;
                    _lobbyStandingsNav.Reset();
                    CelesteRankedModule.Client?.SendLobbyStandingsRequest(_lobbyDetail!.Id);
                    return;
                }

                _lobbySubView = LobbySubView.MapResults;
                _lobbyMapResultsLoading = true;
                // The row index is shifted by one when the standings row occupies index 0; the
                // map's own MapIndex, not the row index, is sent to the server.
                int mapIndex = hasStandingsRow
                    ? _lobbyDetail.Maps[index - 1].MapIndex
                    : _lobbyDetail.Maps[index].MapIndex;
                CelesteRankedModule.Client?.SendLobbyMapResultsRequest(_lobbyDetail.Id, mapIndex);
                _lobbyMapDetailNav.Reset();
            }, _enterRightColumn);
    }

    /// <summary>
    /// Routes input: MapResults in a non-points race uses the room-split view, MapResults otherwise
    /// (points, or no detail) uses the ranked result list, and anything else is the standings list.
    /// </summary>
    private void UpdateLobbySubView()
    {
        if (_lobbySubView == LobbySubView.MapResults && _lobbyDetail != null && _lobbyDetail.RaceType != "points")
        {
            UpdateLobbyMatchDetailNav();
            return;
        }
        else if (_lobbySubView == LobbySubView.MapResults)
        {
            UpdateLobbyPointsMapNav();
            return;
        }

        UpdateLobbyStandingsNav();
    }

    private void UpdateLobbyStandingsNav()
    {
        // Nothing is navigable until the standings reply has arrived.
        if (_lobbyStandings == null)
            return;

        var rows = _lobbyStandings.Standings;
        _lobbyStandingsNav.Update(rows.Length, false, false, false, false, rows.Length,
            CloseLobbySubView, () => { }, () => { },
            index =>
            {
                // Choosing a row opens that player's mods for this lobby; the bounds check guards
                // the index against the captured rows array.
                if (_lobbyDetail != null && index >= 0 && index < rows.Length)
                    _playerMods.Open(_lobbyDetail.Id, rows[index].PlayerId);
            }, _enterRightColumn);
    }

    /// <summary>
    /// Treats a missing HasReplay as present: the check passes when the viewed player's entry has
    /// HasReplay true or null, and also when no entry exists for them, since Find then yields null.
    /// </summary>
    private bool LobbyReplayExistsRemotely()
        => _lobbyMapResults != null && _viewedPlayerId != null
            && Array.Find(_lobbyMapResults.Results, r => r.PlayerId == _viewedPlayerId)?.HasReplay is not false;

    /// <summary>
    /// Watching is offered if the replay is either on disk or expected on the server.
    /// </summary>
    private bool LobbyReplayAvailable()
        => LobbyReplayAlreadyDownloaded() || LobbyReplayExistsRemotely();

    /// <summary>
    /// Local lookup uses the key "lobby:{lobbyId}:{mapIndex}" (lobby "L7", map 2 gives
    /// "lobby:L7:2"), the same key RequestLobbyReplayDownload uses, so a finished download
    /// satisfies this check.
    /// </summary>
    private bool LobbyReplayAlreadyDownloaded()
        => _lobbyDetail != null && _lobbyMapResults != null && _viewedPlayerId != null
            && ReplayManager.HasLocalReplay(
                $"lobby:{_lobbyDetail.Id}:{_lobbyMapResults.MapIndex}",
                _viewedPlayerId,
                _viewedPlayerUsername ?? _viewedPlayerId!,
                _lobbyMapResults.MapCode,
                _lobbyCompletedAtMs,
                WasInThisLobby);

    /// <summary>
    /// True only when the local match player appears in the current map results; passed to both the
    /// local replay lookup and the download.
    /// </summary>
    private bool WasInThisLobby
    {
        get
        {
            var myId = CelesteRankedModule.Match?.PlayerId;
            return myId != null && _lobbyMapResults != null
                && Array.Exists(_lobbyMapResults.Results, r => r.PlayerId == myId);
        }
    }

    /// <summary>
    /// Orders by placement with null (no finish) sorted last via int.MaxValue; OrderBy is stable,
    /// so ties keep server order. Example: placements 2, null, 1 become 1, 2, null. Callers must
    /// ensure map results are loaded.
    /// </summary>
    private LobbyMapResultEntry[] SortedLobbyMapResults()
        => _lobbyMapResults!.Results
            .OrderBy(r => r.Placement ?? int.MaxValue)
            .ToArray();

    private void UpdateLobbyPointsMapNav()
    {
        if (_lobbyMapResults == null)
            return;

        // Uses the same sorting as the render path so a navigator index points at the row drawn in
        // that position.
        var rows = SortedLobbyMapResults();
        var selected = Array.Find(rows, r => r.PlayerId == _viewedPlayerId);

        // Download is offered only when the replay is expected remotely and not already local; the
        // two "selected" flags depend on the viewed player having a result row.
        _lobbyMapDetailNav.Update(rows.Length, LobbyReplayAvailable(),
            selected != null, LobbyReplayExistsRemotely() && !LobbyReplayAlreadyDownloaded(), selected != null, _lobbyMapDetailVisRows,
            CloseLobbySubView, () => RequestLobbyReplayWatch(), RequestLobbyReplayDownload,
            index =>
            {
                if (_lobbyDetail != null && index >= 0 && index < rows.Length)
                    _playerMods.Open(_lobbyDetail.Id, rows[index].PlayerId);
            }, _enterRightColumn);
    }

    /// <summary>
    /// Back to the overview; lobby detail is kept so the overview draws at once, while sub-view
    /// data, the mods view and download state are cleared.
    /// </summary>
    private void CloseLobbySubView()
    {
        _playerMods.Close();
        _lobbySubView = LobbySubView.None;
        _lobbyStandings = null;
        _lobbyMapResults = null;
        _download.Reset();
    }

    /// <summary>
    /// Rows here are the viewed player's room splits, so the count is zero when that player has no
    /// entry or no splits; choosing a row does nothing.
    /// </summary>
    private void UpdateLobbyMatchDetailNav()
    {
        if (_lobbyMapResults == null)
            return;

        var viewedEntry = Array.Find(_lobbyMapResults.Results, r => r.PlayerId == _viewedPlayerId);
        int splitCount = viewedEntry?.RoomSplits?.Length ?? 0;

        _lobbyMapDetailNav.Update(splitCount, LobbyReplayAvailable(),
            true, LobbyReplayExistsRemotely() && !LobbyReplayAlreadyDownloaded(), true, _lobbyMapDetailVisRows,
            CloseLobbySubView, () => RequestLobbyReplayWatch(), RequestLobbyReplayDownload,
            _ => { }, _enterRightColumn);
    }

    /// <summary>
    /// Starts the replay at the room of the selected split; returns silently when the selection is
    /// outside the viewed player's split list.
    /// </summary>
    private void TryJumpToSelectedLobbySplit()
    {
        if (_lobbyMapResults == null)
            return;
        var viewedEntry = Array.Find(_lobbyMapResults.Results, r => r.PlayerId == _viewedPlayerId);
        int selIndex = _lobbyMapDetailNav.SelectedIndex;
        if (viewedEntry?.RoomSplits == null || selIndex < 0 || selIndex >= viewedEntry.RoomSplits.Length)
            return;

        string targetRoomName = viewedEntry.RoomSplits[selIndex].RoomName;
        RequestLobbyReplayWatch(targetRoomName);
    }

    private void RequestLobbyReplayDownload()
    {
        // The username can be forced non-null because Open falls back to the id, which is non-null
        // past this check.
        if (_lobbyDetail == null || _lobbyMapResults == null || _viewedPlayerId == null)
            return;

        Audio.Play(SFX.ui_main_button_select);
        // Same key format as LobbyReplayAlreadyDownloaded; only the single viewed player's replay
        // is requested.
        _download.Start(
            $"lobby:{_lobbyDetail.Id}:{_lobbyMapResults.MapIndex}",
            _lobbyMapResults.MapCode,
            _lobbyCompletedAtMs,
            new[] { (_viewedPlayerId!, _viewedPlayerUsername!) },
            WasInThisLobby);
    }

    /// <summary>A lobby replay this overlay requested finished downloading - start watching it.</summary>
    public void OnReplayReady(string matchId, string playerId, Replay.Recording.ReplayFile file) => _download.OnReady(matchId, playerId);

    /// <summary>A lobby replay this overlay requested was unavailable - show the message instead.</summary>
    public void OnReplayUnavailable(string matchId, string playerId) => _download.OnUnavailable(matchId, playerId);

    /// <summary>
    /// An optional room name starts playback at that room; without it playback starts normally.
    /// </summary>
    private void RequestLobbyReplayWatch(string? targetRoomName = null)
    {
        if (_lobbyDetail == null || _lobbyMapResults == null || _viewedPlayerId == null)
            return;

        var playerId = _viewedPlayerId;
        var username = _viewedPlayerUsername;

        Audio.Play(SFX.ui_main_button_select);
        // On failure a non-null missingSid means the map itself is not available locally, which
        // opens the mod blocker; any other failure shows a short message instead.
        if (!ReplayManager.WatchLobbyReplay(_lobbyDetail.Id, _lobbyMapResults.MapIndex, _lobbyDetail.MapSource, _lobbyMapResults.MapCode, _lobbyMapResults.Label, playerId!, username ?? playerId!, _lobbyCompletedAtMs, out string? missingSid, targetRoomName))
        {
            if (missingSid != null)
                ShowMissingMap(missingSid!);
            else
                _download.ShowMessage("Replay unavailable.");
        }
    }

    /// <summary>Blocker for a custom map that isn't installed/loaded: required + recommended missing
    /// mods (with one-click download where Everest can resolve them), then restart-with-mods.</summary>
    private void ShowMissingMap(string sid)
    {
        var lobby = _lobbyDetail!;
        // Classifies the lobby's required mods, picks the ones that need downloading, and lists
        // required names not currently loaded for display.
        var requirements = ModRequirements.Classify(lobby.RequiredMods);
        var toDownload = ModRequirements.NeedingDownload(requirements);
        var missingRequired = requirements.Where(r => !IsLoaded(r.Name)).Select(r => r.Name).ToList();
        // Continuing needs at least one missing required mod, and if anything must be downloaded,
        // the Everest downloader must be available. Example: 2 missing, 1 to download, downloader
        // unavailable gives no continue action.
        bool canContinue = missingRequired.Count > 0 && (toDownload.Count == 0 || Interop.EverestDownloader.Available);
        // The button text reflects whether a download precedes the restart; a null action leaves
        // the blocker without a way to continue.
        _blocked.Open(new[] { $"Map not installed: {MapNames.MapName(sid)}" }, missingRequired,
            toDownload.Count > 0 ? "Hold to Download and Restart" : "Hold to Restart",
            canContinue ? () => RestartWithMods(lobby, requirements, toDownload) : null);
    }

    private void RestartWithMods(S2C_LobbyDetailDataPayload lobby, List<ModRequirement> requirements, List<ModEntry> toDownload)
    {
        // Every requirement is kept across the restart, and the lobby id lets the relaunch return
        // to this detail view.
        var action = new CustomMapRelaunch
        {
            ExtraKeep = requirements.Select(r => r.Name).ToList(),
            ReturnToLobbyDetailId = lobby.Id,
        };
        bool started;
        if (toDownload.Count > 0)
        {
            // Short-circuits in order: restart preparation with the required mod closure (empty
            // when null), then the scene must be the Overworld, then the downloader must start;
            // any false step leaves started false.
            started = RankedRestart.PrepareForExternalRestart(action, lobby.RequiredModsClosure ?? Array.Empty<string>())
                && Monocle.Engine.Scene is Overworld ow
                && Interop.EverestDownloader.TryStart(ow, toDownload.Select(m => new EverestModuleMetadata { Name = m.Name, VersionString = m.Version }).ToList());
        }
        else
            started = RankedRestart.BeginRestartWithExtraMods(Monocle.Engine.Scene, action);
        // Any failed start replaces the blocker with a manual-install notice that has no action.
        if (!started)
            _blocked.Open(new[] { "Couldn't start the download and restart. Install the mods manually and try again." }, null);
    }

    /// <summary>
    /// Thin wrapper over InstalledMods.IsLoaded.
    /// </summary>
    private static bool IsLoaded(string modName) => InstalledMods.IsLoaded(modName);

    public void OnLobbyDetailData(S2C_LobbyDetailDataPayload p)
    {
        // Replies for any lobby other than the one last opened are dropped.
        if (p.Id != _requestedLobbyId) return;
        _lobbyDetail = p;
        _lobbyCompletedAtMs = IsoTime.Parse(p.CompletedAt)?.ToUnixTimeMilliseconds();
        _lobbyDetailLoading = false;
    }

    public void OnLobbyStandingsData(S2C_LobbyStandingsDataPayload p)
    {
        // Dropped when no detail is loaded or the reply is for another lobby.
        if (_lobbyDetail == null || p.LobbyId != _lobbyDetail.Id) return;
        _lobbyStandings = p;
        _lobbyStandingsLoading = false;
    }

    public void OnLobbyMapResultsData(S2C_LobbyMapResultsDataPayload p)
    {
        // Same lobby check as standings; the loading flag clears only for accepted replies.
        if (_lobbyDetail == null || p.LobbyId != _lobbyDetail.Id) return;
        _lobbyMapResults = p;
        _lobbyMapResultsLoading = false;
    }

    /// <summary>
    /// Draws the current state, using `a` as an alpha multiplier on every colour; sub-views take
    /// priority over the overview.
    /// </summary>
    public void Render(float a)
    {
        // Left edge, starting top and width of the content area; RY advances after each drawn
        // line.
        float RX = 192f;
        float RY = 270f;
        float RW = 1099.5f;

        if (_lobbySubView != LobbySubView.None)
        {
            RenderLobbySubView(a, RX, RY, RW);
            return;
        }

        if (_lobbyDetailLoading || _lobbyDetail == null)
        {
            ActiveFont.Draw("Loading...",
                    new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.5f * 1f,
                    OuiRankedJournal.LbInkFaint * a);
            return;
        }

        // The overview header gets no replay hints, so both flags are false.
        DetailFocusNav.DrawHeader(RX, RY, RX + RW, a, _lobbyOverviewNav.Current, false, false);
        RY += 54;
        var d = _lobbyDetail;

        ActiveFont.Draw(d.Code, new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.7f * 1f, OuiRankedJournal.LbInk * a);
        RY += 60;

        ActiveFont.Draw($"Host: {d.HostUsername}", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.4f * 1f, OuiRankedJournal.LbInkSoft * a);
        RY += 34;

        string mapSourceLabel = OuiLobbyBrowser.MapSourceLabel(d.MapSource);
        string finishLabel = OuiLobbyBrowser.FinishTypeLabel(d.FinishType, d.FinishTimeoutSeconds);
        string raceLabel = OuiLobbyBrowser.RaceTypeLabel(d.RaceType);

        // One settings line built from the lobby browser's labels plus replay and player-limit
        // values.
        ActiveFont.Draw($"{raceLabel}    {mapSourceLabel}    {finishLabel}    Replays: {(d.ReplaysEnabled ? "On" : "Off")}    Max Players: {d.MaxPlayers}", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.34f * 1f, OuiRankedJournal.LbInkFaint * a);
        RY += 50;

        bool showStandingsRow = LobbyHasStandingsRow;
        // Same row count rule as Update, so row i here is nav index i.
        int rowCount = showStandingsRow ? 1 + d.Maps.Length : d.Maps.Length;
        for (int i = 0; i < rowCount; i++)
        {
            bool selected = _lobbyOverviewNav.IsRowSelected(i);
            string mapLabelText;
            if (showStandingsRow && i == 0)
                mapLabelText = "Overall Standings";
            else
            {
                var m = d.Maps[showStandingsRow ? i - 1 : i];
                // Map status text: skipped maps say "Skipped", maps with a winner name the winner,
                // and the rest show "DNF".
                string winnerLabel = m.Skipped ? "Skipped" : (m.WinnerUsername != null ? $"Won by {m.WinnerUsername}" : "DNF");
                string name = MapNames.LobbyMapName(m.Label);
                // In points lobbies a played map shows only its name; skipped maps and all maps in
                // other race types add the status, e.g. "Map A - Won by Sam".
                mapLabelText = showStandingsRow && !m.Skipped ? name : $"{name} - {winnerLabel}";
            }
            // Odd rows get alternate shading; the row index is also passed for cursor tracking.
            JournalRow.DrawBackground(new Rectangle((int)RX - 10, (int)RY - 4, (int)RW + 10, 44), a, selected, i % 2 == 1, JournalCursor.Kind.LobbyDetailRow, i);
            ActiveFont.Draw(mapLabelText, new Vector2(RX, RY), Vector2.Zero, Vector2.One * (selected ? 0.44f : 0.4f) * 1f, (selected ? OuiRankedJournal.LbInk : OuiRankedJournal.LbInkSoft) * a);
            RY += 46;
        }
    }

    /// <summary>
    /// An open player-mods view replaces the whole sub-view drawing.
    /// </summary>
    private void RenderLobbySubView(float a, float RX, float RY, float RW)
    {
        if (_playerMods.IsOpen) { _playerMods.Render(a, RX, RY, RW); return; }

        // Used for the "(you)" marker, which tracks the local match player, not the viewed player.
        var myPlayerId = CelesteRankedModule.Match?.PlayerId;

        if (_lobbySubView == LobbySubView.Standings)
        {
            float standingsRightX = RX + RW - 12;

            DetailFocusNav.DrawHeader(RX, RY, standingsRightX, a, _lobbyStandingsNav.Current, false, false);
            RY += 54;

            ActiveFont.Draw("OVERALL STANDINGS", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.5f * 1f, OuiRankedJournal.LbInkSoft * a);
            RY += 56;

            if (_lobbyStandingsLoading || _lobbyStandings == null)
            {
                ActiveFont.Draw("Loading...", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.42f * 1f, OuiRankedJournal.LbInkFaint * a);
                return;
            }

            var standings = _lobbyStandings.Standings;
            for (int i = 0; i < standings.Length; i++)
            {
                var row = standings[i];
                bool selected = _lobbyStandingsNav.IsRowSelected(i);

                JournalRow.DrawBackground(new Rectangle((int)RX - 10, (int)RY - 4, (int)RW + 10, 44), a, selected, i % 2 == 1, JournalCursor.Kind.LobbyDetailRow, i);

                // Placements 1 to 3 get their own colours; every other placement uses the normal
                // ink.
                Color rankColor = row.Placement switch
                {
                    1 => new Color(0.7f, 0.5f, 0.05f),
                    2 => new Color(0.35f, 0.35f, 0.4f),
                    3 => new Color(0.55f, 0.32f, 0.1f),
                    _ => OuiRankedJournal.LbInk
                };

                string label = row.PlayerId == myPlayerId ? $"{row.Username} (you)" : row.Username;
                ActiveFont.Draw($"{row.Placement}. {label}", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.42f * 1f, rankColor * a);
                ActiveFont.Draw($"{row.TotalPoints} pts", new Vector2(RX + RW, RY), new Vector2(1, 0), Vector2.One * 0.42f * 1f, rankColor * a);
                RY += 46;
            }

            return;
        }

        // Non-points races show a head-to-head split view instead of the ranked list.
        if (_lobbyDetail != null && _lobbyDetail.RaceType != "points")
        {
            RenderLobbyMatchDetail(a, RX, RY, RW);
            return;
        }

        if (_lobbyMapResultsLoading || _lobbyMapResults == null)
        {
            ActiveFont.Draw("Loading...", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.5f * 1f, OuiRankedJournal.LbInkFaint * a);
            return;
        }

        var r = _lobbyMapResults;
        var rows = SortedLobbyMapResults();
        // Replay hints in this header are shown only when the viewed player has a result row.
        var viewedEntry = Array.Find(rows, e => e.PlayerId == _viewedPlayerId);

        float rightX = RX + RW - 12;
        DetailFocusNav.DrawHeader(RX, RY, rightX, a, _lobbyMapDetailNav.Current, viewedEntry != null && LobbyReplayAvailable(), viewedEntry != null && LobbyReplayExistsRemotely() && !LobbyReplayAlreadyDownloaded());
        RY += 54;

        ActiveFont.Draw(MapNames.LobbyMapName(r.Label).ToUpperInvariant(), new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.5f * 1f, OuiRankedJournal.LbInkSoft * a);
        RY += 56;

        for (int i = 0; i < rows.Length; i++)
        {
            var entry = rows[i];
            bool selected = _lobbyMapDetailNav.IsRowSelected(i);
            bool isMe = entry.PlayerId == myPlayerId;

            JournalRow.DrawBackground(new Rectangle((int)RX - 10, (int)RY - 4, (int)RW + 10, 44), a, selected, i % 2 == 1, JournalCursor.Kind.LobbyDetailRow, i);

            Color nameColor = isMe ? new Color(0.15f, 0.4f, 0.25f) : OuiRankedJournal.LbInk;
            // A null placement shows "-" and its time shows "DNF".
            string placementText = entry.Placement?.ToString() ?? "-";
            string label = isMe ? $"{entry.Username} (you)" : entry.Username;
            ActiveFont.Draw($"{placementText}. {label}", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.4f * 1f, nameColor * a);

            string timeText = entry.Placement != null ? TimeFormat.Run(entry.TimeMs) : "DNF";
            // Origin (1,0) right-aligns time and points at the content's right edge.
            ActiveFont.Draw($"{timeText}   +{entry.Points}", new Vector2(RX + RW, RY), new Vector2(1, 0), Vector2.One * 0.36f * 1f, OuiRankedJournal.LbInkSoft * a);
            RY += 46;
        }

        // Drawn just below the last row so the rows above never move.
        if (_download.ActiveMessage is { } message)
            ActiveFont.Draw(message, new Vector2(RX, RY + 8), Vector2.Zero, Vector2.One * 0.36f * 1f, new Color(0.75f, 0.3f, 0.2f) * a);
    }

    /// <summary>
    /// Head-to-head view: viewed player on the left, one other player on the right, and their room
    /// splits compared row by row.
    /// </summary>
    private void RenderLobbyMatchDetail(float a, float RX, float RY, float RW)
    {
        if (_lobbyMapResultsLoading || _lobbyMapResults == null)
        {
            ActiveFont.Draw("Loading...", new Vector2(RX, RY), Vector2.Zero, Vector2.One * 0.56f * 1f, OuiRankedJournal.LbInkFaint * a);
            return;
        }

        var r = _lobbyMapResults;
        // For custom maps the label text before the first " [" becomes the map name for room
        // names; "Foo [A]" gives "Foo".
        string? mapNameOverride = _lobbyDetail?.MapSource == "custom" ? r.Label.Split(" [")[0] : null;
        var myPlayerId = CelesteRankedModule.Match?.PlayerId;

        // Falls back to the first result when the viewed player has no entry; the secondary is the
        // first entry belonging to anyone else.
        var primary = Array.Find(r.Results, e => e.PlayerId == _viewedPlayerId) ?? r.Results.FirstOrDefault();
        var secondary = primary == null ? null : Array.Find(r.Results, e => e.PlayerId != primary.PlayerId);
        bool hasSecondary = secondary != null;

        float rightX = RX + RW - 12;
        float leftColX = RX;
        float midX = RX + RW / 2;

        DetailFocusNav.DrawHeader(RX, RY, rightX, a, _lobbyMapDetailNav.Current, LobbyReplayAvailable(), LobbyReplayExistsRemotely() && !LobbyReplayAlreadyDownloaded());
        RY += 54;

        // Completion time is shown in local time, or "-" when it could not be parsed.
        string dateText = _lobbyDetail != null && _lobbyCompletedAtMs is { } t
            ? DateTimeOffset.FromUnixTimeMilliseconds(t).LocalDateTime.ToString("MMM d, yyyy  HH:mm")
            : "-";
        bool winner = primary is { Placement: 1 };
        ActiveFont.Draw(primary == null ? "-" : primary.PlayerId == myPlayerId ? $"{primary.Username} (you)" : primary.Username,
            new Vector2(leftColX, RY), Vector2.Zero, Vector2.One * 0.42f * 1f, (winner ? OuiRankedJournal.SpWinColor : OuiRankedJournal.LbInk) * a);
        ActiveFont.Draw(dateText, new Vector2(midX, RY), new Vector2(0.5f, 0), Vector2.One * 0.30f * 1f, OuiRankedJournal.LbInkFaint * a);
        if (hasSecondary)
        {
            bool secondaryWon = secondary!.Placement == 1;
            ActiveFont.Draw(secondary.PlayerId == myPlayerId ? $"{secondary.Username} (you)" : secondary.Username,
                new Vector2(rightX, RY), new Vector2(1, 0), Vector2.One * 0.42f * 1f, (secondaryWon ? OuiRankedJournal.SpWinColor : OuiRankedJournal.LbInk) * a);
        }
        RY += 78;
        Draw.Rect(RX, RY, RW, 1f, OuiRankedJournal.LbInkFaint * a);
        RY += 14;

        var viewedSplits = primary?.RoomSplits ?? Array.Empty<LobbyRoomSplit>();
        var otherSplits = hasSecondary ? secondary!.RoomSplits : null;
        // Only rows both players have are compared: 12 viewed splits against 10 others gives 10
        // rows.
        int count = hasSecondary && otherSplits != null ? Math.Min(viewedSplits.Length, otherSplits.Length) : viewedSplits.Length;
        float rowH = 40f;
        float bottomLimit = 1022; 
        // Rows that fit above the bottom limit, at least one. Starting from RY 270, the header,
        // name line and divider bring RY to 416, so (1022 - 416) / 40 gives 15 rows.
        int visRows = Math.Max(1, (int)((bottomLimit - RY) / rowH));
        // Scroll is clamped for the current count, and the visible row count is stored for the
        // next Update's paging.
        int scroll = _lobbyMapDetailNav.ClampScrollForRender(count, visRows);
        _lobbyMapDetailVisRows = visRows;

        // Draws only the visible window from the scroll position.
        for (int i = scroll; i < Math.Min(scroll + visRows, count); i++)
        {
            // SplitCells returns the text and colour for both cells; the second time is null when
            // there is no opponent.
            var (splitText, otherText, splitColor, otherColor) = OuiRankedJournal.SplitCells(viewedSplits[i].TimeMs, hasSecondary && otherSplits != null ? otherSplits[i].TimeMs : null, OuiRankedJournal.LbInkSoft);

            bool selected = _lobbyMapDetailNav.IsRowSelected(i);
            // Selection highlight wins; other rows alternate by visible position, so the shading
            // stays stable while scrolling.
            if (selected)
                Draw.Rect(RX - 6, RY - 2, RW + 6, rowH - 2, new Color(0.85f, 0.65f, 0.1f) * 0.18f * a);
            else if ((i - scroll) % 2 == 1)
                Draw.Rect(RX - 6, RY - 2, RW + 6, rowH - 2, Color.Black * 0.08f * a);

            ActiveFont.Draw(splitText, new Vector2(leftColX, RY), Vector2.Zero, Vector2.One * 0.36f * 1f, splitColor * a);
            Color roomColor = selected ? new Color(0.85f, 0.65f, 0.1f) : OuiRankedJournal.LbInkFaint;
            string midName = viewedSplits[i].RoomName;
            bool skipped = viewedSplits[i].Skipped == true;
            if (skipped) roomColor = OuiRankedJournal.LbInkFaint * 0.5f;
            // The selected row uses a scrolling room name with a "(skipped)" suffix, other rows a
            // static centred name with " *".
            if (selected)
                OuiRankedJournal.DrawMarqueeRoomName(MapNames.RoomName(midName, mapNameOverride) + (skipped ? "  (skipped)" : ""), midX, RY, 0.32f, roomColor, a);
            else
                ActiveFont.Draw(MapNames.RoomName(midName, mapNameOverride) + (skipped ? " *" : ""), new Vector2(midX, RY), new Vector2(0.5f, 0), Vector2.One * 0.32f * 1f, roomColor * a);
            if (hasSecondary)
                ActiveFont.Draw(otherText, new Vector2(rightX, RY), new Vector2(1, 0), Vector2.One * 0.36f * 1f, otherColor * a);
            RY += rowH;
        }

        // Fixed-height tail showing the download / can't-download notice so its appearance never shifts the rows above.
        if (_download.ActiveMessage is { } message)
            ActiveFont.Draw(message, new Vector2(RX, RY + 8), Vector2.Zero, Vector2.One * 0.36f * 1f, new Color(0.75f, 0.3f, 0.2f) * a);
    }

    /// <summary>
    /// True when the entry belongs to the player this overlay is viewing.
    /// </summary>
    private bool IsViewedPlayer(LobbyMapResultEntry r) => r.PlayerId == _viewedPlayerId;
}
