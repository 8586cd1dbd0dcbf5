/*
 * Runs an in-lobby journal overlay with four pages: chat history, current map standings, overall
 * standings (or per-map results) and lobby settings. Load hooks Engine.Update and
 * Engine.RenderCore. The update hook decides from lobby stage, pause state and input whether the
 * journal opens, closes or hands over to the pause menu, then sends arrow and mouse input to the
 * current page's handler. The render hook draws the page into a buffer through JournalBase and
 * blits it over the game. Both hooks share the static fields below, and the row lists come from
 * the same Build* methods each frame so that input and drawing use the same indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public static class LobbyJournal {
    /// <summary>
    /// Three strengths of translucent black, used for primary, secondary and faint text.
    /// </summary>
    private static readonly Color Ink = Color.Black * 0.85f;
    private static readonly Color InkSoft = Color.Black * 0.7f;
    private static readonly Color InkFaint = Color.Black * 0.6f;

    /// <summary>
    /// _autoOpenedForMapOver marks a journal opened by OpenAuto at map end. Cancel never closes
    /// that one; it hands over to the pause menu instead. _pausedOverJournal remembers whether the
    /// journal was still open when a pause started. _lastStage is compared with the lobby stage
    /// each frame so stage changes are acted on once.
    /// </summary>
    internal static bool IsOpen => _open;
    private static bool _open;
    private static bool _autoOpenedForMapOver;
    private static bool _pausedOverJournal;
    private static LobbyFsm.RaceStage _lastStage = LobbyFsm.RaceStage.None;

    /// <summary>
    /// _page indexes PageTitles (0..3). _actionCooldown counts down in seconds and blocks all
    /// journal input while it is positive. The layout constants are in 1920x1080 screen units.
    /// </summary>
    private static int _page;
    private static float _actionCooldown = 0f;
    private const float PageScale = 1f;
    private const float PageW = 1610f, PageH = 1000f, PageY = 120f, Pad = 64f;
    private const float SubHeaderY = 150f, SubHeaderGap = 46f;

    private static readonly string[] PageTitles = { "CHAT HISTORY", "CURRENT MAP STANDINGS", "OVERALL STANDINGS", "LOBBY SETTINGS" };
    /// <summary>
    /// Overwritten by DrawChatPage with the rows that fit on the page, but only when there are
    /// messages to draw. The 14 applies until then.
    /// </summary>
    private static int ChatVisibleLines = 14;
    private const float ChatRowH = 44f;
    private static int _chatScroll;
    /// <summary>
    /// While true the keyboard focus sits on the page-turn strip under the page, and UpdateOpenPage
    /// routes all input to UpdatePageTurnZone.
    /// </summary>
    private static bool _pageTurnFocused;

    // OVERALL STANDINGS page state: which column arrows drive, which map the left column shows
    // (-1 = the overall standings list; 0..TotalMaps-1 = that map's own results), the left
    // column's highlighted row, how far a per-map room list has been scrolled, and the right
    // column's highlighted row (the action button first, map buttons after it).
    private enum OsZone { Left, Right }
    /// <summary>
    /// Auto-open and Open both start with the right column focused.
    /// </summary>
    private static OsZone _osZone = OsZone.Right;
    private static int _osRightIndex;
    private static int _osLeftIndex;
    private static int _osSelectedMap = -1;
    private static int _osRoomScroll;
    /// <summary>
    /// Written by DrawMapSplitsDetail on every draw, so that RoomScrollMax, which runs during
    /// update, knows how many room rows the window holds. It stays 1 until the first draw.
    /// </summary>
    private static int _osRoomVisRows = 1;

    // LOBBY SETTINGS page highlighted row.
    private static int _settingsIndex;

    // CURRENT MAP STANDINGS page highlighted row (static list — no columns, so plain vertical nav).
    private static int _msIndex;

    private static Monocle.MTexture? _skullIcon;
    /// <summary>
    /// Looked up once on first use and cached in _skullIcon after that.
    /// </summary>
    private static Monocle.MTexture SkullIcon => _skullIcon ??= global::Celeste.GFX.Gui["collectables/skullBlue"];

    private static float PageX => 128f;

    /// <summary>
    /// Player-mods sub-view. While it is open it replaces the page content when drawing, and it
    /// gets input before page navigation does.
    /// </summary>
    private static readonly PlayerModsView _playerMods = new() { RawInput = true };

    public static void OnPlayerModsData(S2C_LobbyPlayerModsDataPayload p) => _playerMods.OnData(p);
    public static void OnPlayerModsError(S2C_ErrorPayload p) => _playerMods.OnError(p);

    /// <summary>
    /// Both hooks must be removed in Unload. Unload also force-closes so no open state or input
    /// block outlives the mod.
    /// </summary>
    public static void Load() {
        On.Monocle.Engine.RenderCore += OnRenderCore;
        On.Monocle.Engine.Update += OnEngineUpdate;
    }

    public static void Unload() {
        On.Monocle.Engine.RenderCore -= OnRenderCore;
        On.Monocle.Engine.Update -= OnEngineUpdate;
        CloseHard();
    }

    /// <summary>
    /// Resets every open flag, closes the sub-view and deactivates the journal cursor. Game input
    /// stays blocked only if MatchChat is still open. _page is left as is, but Open and OpenAuto
    /// set it again.
    /// </summary>
    private static void CloseHard() {
        _open = false;
        _autoOpenedForMapOver = false;
        _pageTurnFocused = false;
        _playerMods.Close();
        TextInputField.BlockGameInput(MatchChat.IsOpen);
        JournalCursor.Deactivate();
    }

    /// <summary>Closes the journal if it was opened manually (not auto-opened at map end) and
    /// returns whether it did.</summary>
    public static bool CloseIfOpenNotAuto() {
        // The auto-opened journal at map end is not closed here, so callers leave it up and get
        // false.
        if (!_open || _autoOpenedForMapOver) {
            return false;
        }
        Audio.Play("event:/ui/main/button_back");
        CloseHard();
        return true;
    }

    /// <summary>
    /// The original update runs first. The checks then go in order: not in a lobby, paused level,
    /// first frame after a pause, stage change, cooldown, chat open, journal key, sub-view cancel,
    /// pause or cancel, cursor, sub-view, page. Each check can end the frame, so at most one close
    /// or hand-over happens per frame.
    /// </summary>
    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime) {
        orig(self, gameTime);

        var lobby = CelesteRankedModule.Lobby;

        // Leaving or exiting resets _lastStage to None, so the next lobby's first stage counts as
        // a change.
        if (!lobby.InLobby || lobby.PendingExitReason != LobbyFsm.ExitReason.None) {
            if (_open) {
                CloseHard();
            }

            _lastStage = LobbyFsm.RaceStage.None;
            return;
        }

        if (Engine.Scene is Level level && level.Paused) {
            // A pause menu opened over this journal: close the manually opened one silently.
            if (_open && !_autoOpenedForMapOver) {
                CloseHard();
            }

            // A manually opened journal has just been closed, so this is only true when the
            // auto-opened journal stays up under the pause menu.
            _pausedOverJournal = _open;
            return;
        }

        // The first unpaused frame after a pause does nothing but restore input blocking, so the
        // input that closed the pause menu is not read again as journal navigation.
        if (_pausedOverJournal) {
            _pausedOverJournal = false;

            if (_open) {
                // Back from a pause menu with the journal still open: keep game input blocked.
                TextInputField.BlockGameInput(true);
            }
            return;
        }

        // Example: Running to MapOver calls OpenAuto, even over a manually opened journal, which
        // then becomes the auto one. A later change such as MapOver to Countdown closes it only if
        // it was auto-opened. A manual journal stays open across stage changes.
        if (lobby.Stage != _lastStage) {
            if (lobby.Stage == LobbyFsm.RaceStage.MapOver) {
                // The map just ended: open the journal on its standings.
                OpenAuto(lobby);
            }
            else if (_autoOpenedForMapOver) {
                CloseHard();
            }

            _lastStage = lobby.Stage;
        }

        // Set to 0.4 s by OpenAuto. Returning here skips every input check below while the journal
        // keeps drawing.
        if (_actionCooldown > 0) {
            _actionCooldown -= Engine.DeltaTime;
            return;
        }

        // While MatchChat is open the journal takes no input but is still rendered.
        if (!_open || MatchChat.IsOpen) {
            return;
        }

        // '/' closes the journal; the auto-opened one hands over to the pause menu instead.
        if (RankedKeys.MatchJournal.Pressed) {
            // Pausing the level hands the screen to the pause menu. Input blocking is released
            // first, unless the chat still needs it.
            if (_autoOpenedForMapOver) {
                TextInputField.BlockGameInput(MatchChat.IsOpen);
                (Engine.Scene as Level)?.Pause();
            }
            else {
                Audio.Play("event:/ui/main/button_back");
                CloseHard();
            }
            return;
        }

        // With the sub-view open, cancel, pause and Esc close only the sub-view and leave the
        // journal on its page.
        if (_playerMods.IsOpen &&
            (RawMenuInput.Pressed(Input.MenuCancel) ||
             RawMenuInput.Pressed(Input.Pause) || RawMenuInput.Pressed(Input.ESC))) {
            Audio.Play("event:/ui/main/button_back");
            _playerMods.Close();
            return;
        }

        // Pause and Esc are checked through RawMenuInput, like every other key the journal reads.
        bool pausePressed = RawMenuInput.Pressed(Input.Pause) || RawMenuInput.Pressed(Input.ESC);

        if (_autoOpenedForMapOver) {
            // Pause on the auto-opened journal hands over to the pause menu.
            if (pausePressed) {
                TextInputField.BlockGameInput(MatchChat.IsOpen);
                (Engine.Scene as Level)?.Pause();
                return;
            }
        }
        else {
            // Pause or cancel closes the manually opened journal.
            if (pausePressed || RawMenuInput.Pressed(Input.MenuCancel)) {
                Audio.Play("event:/ui/main/button_back");
                CloseHard();
                return;
            }
        }

        // Runs before the sub-view's own update, so an off-page click can close the journal even
        // while player mods are shown.
        UpdateCursor(lobby);

        // The open player-mods sub-view owns input until it closes itself, skip the journal's own
        // page navigation for those frames.
        if (_playerMods.Update()) {
            return;
        }

        UpdateOpenPage(lobby);
    }

    // True when the cursor is outside the journal page.
    private static bool CursorOffPage =>
        JournalCursor.PagePosition.X < PageX || JournalCursor.PagePosition.X > PageX + PageW ||
        JournalCursor.PagePosition.Y < PageY || JournalCursor.PagePosition.Y > 1080f;

    /// <summary>
    /// Reads the wheel, then off-page clicks, then hover plus confirm. The hovered index is matched
    /// against the same row lists that the draw code passes to JournalRow.DrawBackground.
    /// </summary>
    private static void UpdateCursor(LobbyFsm lobby) {
        JournalCursor.Update();

        // The wheel is ignored while the sub-view is open.
        if (JournalCursor.WheelDelta != 0 && !_playerMods.IsOpen) {
            ScrollWithWheel(lobby, JournalCursor.WheelDelta);
        }

        // A click outside the page closes the journal (the auto-opened one hands over to the pause menu).
        if (Cursor.OnScreen && CursorOffPage && Cursor.ClickPressed) {
            if (_autoOpenedForMapOver) {
                TextInputField.BlockGameInput(MatchChat.IsOpen);
                (Engine.Scene as Level)?.Pause();
            }
            else {
                Audio.Play("event:/ui/main/button_back");
                CloseHard();
            }
            return;
        }

        // Mouse hover highlights, click activates, same actions the keyboard's Confirm triggers.
        if (!JournalCursor.TryHover(out var kind, out var hoverIndex) || !Cursor.ConfirmPressed) {
            return;
        }

        switch (kind) {
            // Example: on page 0, clicking dot 3 calls TurnPage(3), and (0 + 3 + 4) % 4 gives 3.
            case JournalCursor.Kind.PageDot:
                // Dot index maps 1:1 onto PageTitles, so jumping straight there works.
                if (hoverIndex != _page) {
                    _playerMods.Close();
                    TurnPage(hoverIndex - _page);
                }

                break;
            case JournalCursor.Kind.PrevPage:
                _playerMods.Close();
                TurnPage(-1);
                break;
            case JournalCursor.Kind.NextPage:
                _playerMods.Close();
                TurnPage(1);
                break;
            // The when guards make row clicks fall through to no case while the sub-view is open.
            case JournalCursor.Kind.LobbyRightRow when !_playerMods.IsOpen:
                ActivateRightRow(lobby, hoverIndex);
                break;
            case JournalCursor.Kind.LobbyPlayerRow when !_playerMods.IsOpen:
                OpenPlayerMods(lobby, hoverIndex);
                break;
        }
    }

    /// <summary>Opens the player-mods sub-view for the player row <paramref name="index"/> on the current page
    /// (<see cref="LobbyJournal.BuildMapStandingRows"/> for page 1, <see cref="BuildOverallRows"/> /
    /// <see cref="BuildPerMapRows"/> for page 2). An empty PlayerId does nothing.</summary>
    private static void OpenPlayerMods(LobbyFsm lobby, int index) {
        // Rebuilds the list the current page is drawing so the hovered index points at the same
        // player. Pages 0 and 3 give an empty id, so nothing opens there.
        if (lobby.LobbyId == null) {
            return;
        }
        string playerId = _page switch {
            1 => RowPlayerId(BuildMapStandingRows(lobby, PreStart(lobby)), index),
            2 => _osSelectedMap < 0 ? RowPlayerId(BuildOverallRows(lobby), index) : RowPlayerId(BuildPerMapRows(lobby, _osSelectedMap), index),
            _ => "",
        };
        if (playerId.Length > 0) {
            _playerMods.Open(lobby.LobbyId, playerId);
        }
    }

    /// <summary>
    /// Before the race, the current-map page lists participants with no progress column.
    /// </summary>
    private static bool PreStart(LobbyFsm lobby) =>
        lobby.Stage == LobbyFsm.RaceStage.None || lobby.Stage == LobbyFsm.RaceStage.Generating || lobby.Stage == LobbyFsm.RaceStage.Countdown;

    /// <summary>
    /// An index outside the list gives an empty id, which callers treat as nothing to open.
    /// </summary>
    private static string RowPlayerId(List<MapStandingRow> rows, int index) =>
        index >= 0 && index < rows.Count ? rows[index].PlayerId : "";

    private static string RowPlayerId(List<StandingsDisplayRow> rows, int index) =>
        index >= 0 && index < rows.Count ? rows[index].PlayerId : "";

    /// <summary>A right-column row's activation, same as pressing MenuConfirm on it (<see cref="LobbyJournal.UpdateOverallStandingsPage"/>).</summary>
    private static void ActivateRightRow(LobbyFsm lobby, int index) {
        // An action row runs its delegate only when it is enabled, otherwise it plays the invalid
        // sound. A map row selects that map (MapIndex -1 is the overall list) and resets the room
        // scroll.
        List<RightRow> rightRows = BuildRightColumnRows(lobby);
        if (index < 0 || index >= rightRows.Count) {
            return;
        }

        var row = rightRows[index];
        if (row.IsAction) {
            if (row.Enabled) {
                row.Action?.Invoke();
            }
            else {
                Audio.Play("event:/ui/main/button_invalid");
            }
        }
        else {
            Audio.Play("event:/ui/main/button_select");
            _osSelectedMap = row.MapIndex;
            _osRoomScroll = 0;
        }
    }

    /// <summary>
    /// Open sets _page to 0 first, so the clamp runs after it. A request for page 7 lands on page
    /// 3.
    /// </summary>
    internal static void OpenFromOverlay(int page) {
        Open();
        _page = Math.Clamp(page, 0, PageTitles.Length - 1);
    }

    /// <summary>
    /// Resets scroll, column focus and map selection. The highlighted rows of the settings,
    /// current-map and left lists are not reset here.
    /// </summary>
    private static void Open() {
        Audio.Play("event:/ui/main/button_select");
        // MatchChat may already be open; hand the overlay slot over to the journal.
        MatchChat.CloseForOverlay();
        _open = true;
        _page = 0;
        _pageTurnFocused = false;
        _chatScroll = 0;
        _osZone = OsZone.Right;
        _osRightIndex = 0;
        _osSelectedMap = -1;
        _osRoomScroll = 0;
        TextInputField.BlockGameInput(true);
    }

    /// <summary>Opens the journal automatically when a map ends, on the overall standings page with the
    /// right column focused: points races select the overall list, others the map just played.</summary>
    private static void OpenAuto(LobbyFsm lobby) {
        // Unlike Open it plays no sound. It sets the auto flag that changes how cancel and pause
        // behave.
        MatchChat.CloseForOverlay();
        _open = true;
        _autoOpenedForMapOver = true;
        _pageTurnFocused = false;
        _page = 2;
        _osZone = OsZone.Right;
        _osSelectedMap = lobby.RaceType == "points" ? -1 : lobby.CurrentMapIndex;
        _osRoomScroll = 0;
        List<RightRow> rightRows = BuildRightColumnRows(lobby);
        // Example, host in a non-points race ending map index 2: the rows are [Next Map, Map 1,
        // Map 2, Map 3], so the index is 3. With no match FindIndex gives -1, and Max turns that
        // into 0.
        _osRightIndex = Math.Max(0, rightRows.FindIndex(r => !r.IsAction && r.MapIndex == _osSelectedMap));
        _actionCooldown = 0.4f;
        TextInputField.BlockGameInput(true);
    }

    /// <summary>
    /// The page-turn strip takes precedence over every page. The default branch serves page 3, the
    /// settings page.
    /// </summary>
    private static void UpdateOpenPage(LobbyFsm lobby) {
        if (_pageTurnFocused) {
            UpdatePageTurnZone();
            return;
        }

        switch (_page) {
            case 0:
                UpdateChatPage(lobby);
                break;
            case 2:
                UpdateOverallStandingsPage(lobby);
                break;
            case 1:
                UpdateCurrentMapStandingsPage(lobby);
                break;
            default:
                UpdateLobbySettingsPage(lobby);
                break;
        }
    }

    /// <summary>A row of the LOBBY SETTINGS page: a setting with its value, or one of a custom lobby's maps.</summary>
    private readonly record struct SettingsRow(string Label, string Value, bool IsMap);

    /// <summary>
    /// There are always at least five rows. Ranked lobbies add Tier and Total Maps; custom lobbies
    /// add a map count and then one indented IsMap row per confirmed map. Update, draw and wheel
    /// all call this, so their counts agree.
    /// </summary>
    private static List<SettingsRow> BuildSettingsRows(LobbyFsm lobby) {
        var rows = new List<SettingsRow> {
            new("Lobby Code", lobby.Code ?? "-", false),
            new("Map Source", lobby.MapSource == "custom" ? "Custom Maps" : "Ranked Maps", false),
        };
        if (lobby.MapSource != "custom") {
            rows.Add(new SettingsRow("Tier", lobby.Tier == null ? "-" : RankIcon.Label(lobby.Tier, lobby.SubTier), false));
            rows.Add(new SettingsRow("Total Maps", lobby.TotalMaps.ToString(), false));
        }
        rows.Add(new SettingsRow("Finish Type", OuiLobbyBrowser.FinishTypeLabel(lobby.FinishType ?? "-", lobby.FinishTimeoutSeconds), false));
        rows.Add(new SettingsRow("Replays", lobby.ReplaysEnabled ? "On" : "Off", false));
        rows.Add(new SettingsRow("Max Players", lobby.MaxPlayers.ToString(), false));
        if (lobby.MapSource == "custom") {
            rows.Add(new SettingsRow("Maps", $"{lobby.ConfirmedCustomMaps.Count} maps", false));
            foreach ((string sid, char side) in lobby.ConfirmedCustomMaps) {
                rows.Add(new SettingsRow(MapNames.MapName(sid, side), "", true));
            }
        }
        return rows;
    }

    private static void UpdateLobbySettingsPage(LobbyFsm lobby) {
        if (RawMenuInput.Pressed(Input.MenuLeft)) {
            TurnPage(-1);
            return;
        }

        if (RawMenuInput.Pressed(Input.MenuRight)) {
            TurnPage(1);
            return;
        }

        int count = BuildSettingsRows(lobby).Count;
        // The row count can change while the page is open, so the highlight is clamped before it
        // is used.
        _settingsIndex = Math.Clamp(_settingsIndex, 0, Math.Max(0, count - 1));

        // Up at the first row does nothing. Down at the last row moves focus to the page-turn
        // strip.
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _settingsIndex > 0) {
            _settingsIndex--;
            Audio.Play("event:/ui/main/rollover_up");
        }
        else if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
            if (_settingsIndex < count - 1) {
                _settingsIndex++;
                Audio.Play("event:/ui/main/rollover_down");
            }
            else {
                FocusPageTurn(lobby);
            }
        }
    }

    private static void UpdateCurrentMapStandingsPage(LobbyFsm lobby) {
        if (RawMenuInput.Pressed(Input.MenuLeft)) {
            TurnPage(-1);
            return;
        }

        if (RawMenuInput.Pressed(Input.MenuRight)) {
            TurnPage(1);
            return;
        }

        // Rebuilt every frame. The list is empty when there are no participants and no results.
        List<MapStandingRow> rows = BuildMapStandingRows(lobby, PreStart(lobby));
        if (rows.Count == 0) {
            // no players to navigate through, Down still reaches the page-turn strip
            if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
                FocusPageTurn(lobby);
            }
            return;
        }

        // Re-clamped because players can leave while the page is open.
        _msIndex = Math.Clamp(_msIndex, 0, rows.Count - 1);

        if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _msIndex > 0) {
            _msIndex--;
            Audio.Play("event:/ui/main/rollover_up");
        }
        else if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
            if (_msIndex < rows.Count - 1) {
                _msIndex++;
                Audio.Play("event:/ui/main/rollover_down");
            }
            else {
                FocusPageTurn(lobby);
            }
        }
        else if (RawMenuInput.Pressed(Input.MenuConfirm) && lobby.LobbyId != null) {
            string playerId = rows[_msIndex].PlayerId;
            if (playerId.Length > 0) {
                _playerMods.Open(lobby.LobbyId, playerId);
            }
        }
    }

    /// <summary>
    /// Adding the page count before the modulo keeps the result non-negative: page 0 with -1 gives
    /// (0 - 1 + 4) % 4 = 3. Resets the left-column and current-map highlights. Chat scroll,
    /// settings row and strip focus are kept.
    /// </summary>
    private static void TurnPage(int direction) {
        Audio.Play(direction < 0 ? "event:/ui/main/rollover_up" : "event:/ui/main/rollover_down");
        _page = (_page + direction + PageTitles.Length) % PageTitles.Length;
        _osLeftIndex = 0;
        _msIndex = 0;
    }

    /// <summary>
    /// The chat page allows the strip only when scrolled to the newest message, the same rule
    /// UpdateChatPage uses for Left and Right.
    /// </summary>
    private static bool CanPageTurn(LobbyFsm lobby) => _page switch {
        0 => _chatScroll == 0,
        _ => true,
    };

    private static void FocusPageTurn(LobbyFsm lobby) {
        if (!CanPageTurn(lobby)) {
            return;
        }

        Audio.Play("event:/ui/main/rollover_down");
        _pageTurnFocused = true;
    }

    /// <summary>
    /// Up gives focus back to the page. Left and Right turn pages and keep focus on the strip.
    /// </summary>
    private static void UpdatePageTurnZone() {
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp)) {
            Audio.Play("event:/ui/main/rollover_up");
            _pageTurnFocused = false;
        }
        else if (RawMenuInput.Pressed(Input.MenuLeft)) {
            TurnPage(-1);
        }
        else if (RawMenuInput.Pressed(Input.MenuRight)) {
            TurnPage(1);
        }
    }

    /// <summary>
    /// _chatScroll counts the newest messages hidden below the window. Up shows older messages,
    /// Down newer ones, and Down at 0 reaches the strip.
    /// </summary>
    private static void UpdateChatPage(LobbyFsm lobby) {
        // Left/Right turn pages only while the chat isn't scrolled back.
        if (_chatScroll == 0) {
            if (RawMenuInput.Pressed(Input.MenuLeft)) {
                TurnPage(-1);
                return;
            }

            if (RawMenuInput.Pressed(Input.MenuRight)) {
                TurnPage(1);
                return;
            }
        }

        IReadOnlyList<ChatMessage> messages = Messages(lobby);
        // Example: 20 messages with 14 visible lines gives maxScroll 6.
        int maxScroll = Math.Max(0, messages.Count - ChatVisibleLines);

        if (RawMenuInput.PressedOrRepeating(Input.MenuUp)) {
            _chatScroll = Math.Min(maxScroll, _chatScroll + 1);
        }

        if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
            if (_chatScroll > 0) {
                _chatScroll--;
            }
            else {
                FocusPageTurn(lobby);
            }
        }
    }

    // Overall standings: Left/Right swap between the two columns (Left from the left column and
    // Right from the right column turn the page). The left column highlights player rows, or, for a
    // non-points race's selected map, scrolls its room list; the right column highlights the action
    // and map buttons. Down past the last item moves to the page-turn strip.
    private static void UpdateOverallStandingsPage(LobbyFsm lobby) {
        // The action row comes and goes with the stage, so the right index is clamped against the
        // freshly built list.
        List<RightRow> rightRows = BuildRightColumnRows(lobby);
        _osRightIndex = Math.Clamp(_osRightIndex, 0, Math.Max(0, rightRows.Count - 1));

        if (_osZone == OsZone.Left) {
            if (RawMenuInput.Pressed(Input.MenuRight)) {
                Audio.Play("event:/ui/main/rollover_down");
                _osZone = OsZone.Right;
                return;
            }

            if (RawMenuInput.Pressed(Input.MenuLeft)) {
                TurnPage(-1);
                return;
            }

            // In a non-points race the left column is a room list: Up and Down scroll it, and
            // there is no player row to confirm.
            if (lobby.RaceType != "points" && _osSelectedMap >= 0) {
                if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _osRoomScroll > 0) {
                    Audio.Play("event:/ui/main/rollover_up");
                    _osRoomScroll--;
                }
                else if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
                    if (_osRoomScroll < RoomScrollMax(lobby, _osSelectedMap)) {
                        Audio.Play("event:/ui/main/rollover_down");
                        _osRoomScroll++;
                    }
                    else {
                        FocusPageTurn(lobby);
                    }
                }
                return;
            }

            // The overall list applies when no map is selected (-1), otherwise the selected map's
            // placements.
            var leftRows = _osSelectedMap < 0 ? BuildOverallRows(lobby) : BuildPerMapRows(lobby, _osSelectedMap);

            if (leftRows.Count == 0) {
                if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
                    FocusPageTurn(lobby);
                }
                return;
            }

            _osLeftIndex = Math.Clamp(_osLeftIndex, 0, leftRows.Count - 1);

            if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _osLeftIndex > 0) {
                _osLeftIndex--;
                Audio.Play("event:/ui/main/rollover_up");
            }
            else if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
                if (_osLeftIndex < leftRows.Count - 1) {
                    _osLeftIndex++;
                    Audio.Play("event:/ui/main/rollover_down");
                }
                else {
                    FocusPageTurn(lobby);
                }
            }
            else if (RawMenuInput.Pressed(Input.MenuConfirm) && lobby.LobbyId != null) {
                string playerId = leftRows[_osLeftIndex].PlayerId;
                if (playerId.Length > 0) {
                    _playerMods.Open(lobby.LobbyId, playerId);
                }
            }
            return;
        }

        if (RawMenuInput.Pressed(Input.MenuLeft)) {
            Audio.Play("event:/ui/main/rollover_up");
            _osZone = OsZone.Left;
            return;
        }

        if (RawMenuInput.Pressed(Input.MenuRight)) {
            TurnPage(1);
            return;
        }

        // Up, Down and Confirm are tested independently here, so more than one can act in the same
        // frame.
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _osRightIndex > 0) {
            Audio.Play("event:/ui/main/rollover_up");
            _osRightIndex--;
        }

        if (RawMenuInput.PressedOrRepeating(Input.MenuDown)) {
            if (_osRightIndex < rightRows.Count - 1) {
                Audio.Play("event:/ui/main/rollover_down");
                _osRightIndex++;
            }
            else {
                FocusPageTurn(lobby);
            }
        }

        if (RawMenuInput.Pressed(Input.MenuConfirm)) {
            ActivateRightRow(lobby, _osRightIndex);
        }
    }

    /// <summary>
    /// Row order is the optional action row, then "Overall Standings" (MapIndex -1) for points
    /// races only, then one row per map 0..TotalMaps-1. Keyboard, mouse and OpenAuto all index into
    /// this order.
    /// </summary>
    private static List<RightRow> BuildRightColumnRows(LobbyFsm lobby) {
        var rows = new List<RightRow>();

        RightRow? action = BuildActionRow(lobby);

        if (action is { } a) {
            rows.Add(a);
        }

        if (lobby.RaceType == "points") {
            rows.Add(new RightRow("Overall Standings", IsAction: false, Enabled: true, MapIndex: -1, Action: null));
        }

        for (int i = 0; i < lobby.TotalMaps; i++) {
            rows.Add(new RightRow(MapRowLabel(lobby, i), IsAction: false, Enabled: true, MapIndex: i, Action: null));
        }

        return rows;
    }

    /// <summary>A map button's label: the played map's name (marked when skipped), or its number while
    /// it hasn't been played yet.</summary>
    private static string MapRowLabel(LobbyFsm lobby, int mapIndex) {
        // A map counts as played only when its history entry has at least one result. Example for
        // index 1 unplayed: "Map 2  (not played yet)".
        LobbyFsm.MapHistoryEntry history = lobby.MapHistory.FirstOrDefault(m => m.MapIndex == mapIndex);
        if (history.Results is { Length: > 0 }) {
            string name = string.IsNullOrEmpty(history.Label) ? $"Map {mapIndex + 1}" : MapNames.LobbyMapName(history.Label);
            return history.Skipped ? name + "  (skipped)" : name;
        }
        return $"Map {mapIndex + 1}  (not played yet)";
    }

    // The extra top button of the right column: Start Now for the host before the race, and after a
    // map either Exit Lobby (last map), the next map's countdown, Next Map for the host, or a wait notice.
    private static RightRow? BuildActionRow(LobbyFsm lobby) {
        // Only the None and MapOver stages produce an action row. Every other stage returns null
        // and the column starts with map rows.
        switch (lobby.Stage) {
            case LobbyFsm.RaceStage.None:
                return lobby.IsHost ? new RightRow("> Start Now", IsAction: true, Enabled: true, MapIndex: -1,
                    Action: () => {
                        CelesteRankedModule.Client?.SendLobbyStart();
                        // The journal closes as soon as the start request is sent.
                        CloseHard();
                    }) : null;

            case LobbyFsm.RaceStage.MapOver:
                if (lobby.IsLastMap) {
                    return new RightRow("> Exit Lobby", IsAction: true, Enabled: true, MapIndex: -1,
                        Action: () => LobbyHud.LeaveLobbyFromJournal(lobby));
                }
                if (lobby.NextMapDeadlineMs is { } deadline) {
                    // Remaining time in seconds, floored at 0. A deadline 2500 ms past server time
                    // shows "Starting in 2.5s...". The rows are rebuilt every frame, so the count
                    // goes down on its own.
                    var remaining = Math.Max(0, deadline - CelesteRankedModule.Client!.ServerNowMs) / 1000.0;
                    return new RightRow($"Starting in {remaining:0.0}s...", IsAction: true, Enabled: false, MapIndex: -1, Action: null);
                }
                if (lobby.IsHost) {
                    return new RightRow("> Next Map", IsAction: true, Enabled: true, MapIndex: -1,
                        Action: () => {
                            if (lobby.LobbyId != null) {
                                CelesteRankedModule.Client?.SendLobbyStartNextMap(lobby.LobbyId);
                            }
                        });
                }
                return new RightRow("Waiting for admin...", IsAction: true, Enabled: false, MapIndex: -1, Action: null);
        }
        return null;
    }

    /// <summary>
    /// The page goes into a buffer before the game renders. The overlay is drawn after the original
    /// render: dim, tilted page, strip, redrawn pause menus, cursor, then chat on top.
    /// </summary>
    private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self) {
        if (_open) {
            JournalBase.RenderPageToBuffer(PageScale, CurrentPageTitle, DrawPageContent, "page", "page");
        }

        // Over a paused level the visible pause menus would be drawn under the journal: hide them
        // during the game's own render and draw them again on top of the journal afterwards.
        List<TextMenu>? hiddenMenus = null;
        if (_open && Engine.Scene is Level level && level.Paused) {
            // Only the menus visible at this moment are hidden, and only those are shown again
            // below.
            hiddenMenus = level.Entities.OfType<TextMenu>().Where(m => m.Visible).ToList();
            foreach (var m in hiddenMenus) {
                m.Visible = false;
            }
        }

        // The original render always runs, whether or not the journal is open.
        orig(self);
        if (!_open) {
            return;
        }

        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, Engine.ScreenMatrix);
        try {
            // A light full-screen dim under the page.
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.15f);

            JournalBase.BlitTilted();
            DrawPageTurnStrip();

            if (hiddenMenus != null) {
                if (Engine.Scene is Level lvl && lvl.HudRenderer is { } hr) {
                    // Repeats the pause dim above the journal, scaled by the HUD's current
                    // background fade.
                    Draw.Rect(-1f, -1f, 1922f, 1082f, Color.Black * hr.BackgroundFade * 0.7f);
                }
                foreach (var m in hiddenMenus) {
                    // Each menu is made visible again before it draws, so it stays visible for the
                    // game's next update.
                    m.Visible = true;
                    m.Render();
                }
            }

            Cursor.Render();
        }
        finally {
            // Ending in finally keeps Begin and End paired even if one of the draws throws.
            Draw.SpriteBatch.End();
        }

        MatchChat.DrawOverJournal();
    }

    /// <summary>
    /// Empty while the sub-view is shown. Page 2 is titled "MAP RESULTS" for non-points races.
    /// </summary>
    private static string CurrentPageTitle =>
        _playerMods.IsOpen ? "" :
        _page == 2 && CelesteRankedModule.Lobby.RaceType != "points" ? "MAP RESULTS" : PageTitles[_page];

    /// <summary>
    /// Passed to JournalBase.RenderPageToBuffer as the callback that fills the page.
    /// </summary>
    private static void DrawPageContent() {
        LobbyFsm lobby = CelesteRankedModule.Lobby;

        if (_playerMods.IsOpen) {
            _playerMods.Render(PageScale, PageX + Pad, PageY + SubHeaderY, PageW - Pad * 2);
            return;
        }

        switch (_page) {
            case 0:
                DrawChatPage(lobby);
                break;
            case 2:
                DrawOverallStandingsPage(lobby);
                break;
            case 1:
                DrawCurrentMapStandingsPage(lobby);
                break;
            case 3:
                DrawLobbySettingsPage(lobby);
                break;
        }
    }

    private static void DrawLobbySettingsPage(LobbyFsm lobby) {
        float x = PageX + Pad;
        float y = PageY + SubHeaderY;
        float listW = PageW - Pad * 2;
        var rows = BuildSettingsRows(lobby);

        // The window is centred on the highlighted row once the rows overflow the page.
        int visRows = VisibleRows(y, ChatRowH);
        int start = WindowStart(_settingsIndex, rows.Count, visRows);
        int end = Math.Min(rows.Count, start + visRows);

        for (int i = start; i < end; i++) {
            var row = rows[i];
            bool highlight = i == _settingsIndex && !_pageTurnFocused;
            JournalRow.DrawBackground(JournalRow.Bounds(x, y, listW, ChatRowH), PageScale, highlight,
                (i - start) % 2 == 1, JournalCursor.Kind.LobbySettingsRow, i);

            // A map row is drawn as "- name" and indented 20 units. A setting with a value is
            // drawn as "Label - Value".
            ActiveFont.Draw(row.IsMap ? "- " + row.Label : row.Value.Length > 0 ? $"{row.Label} - {row.Value}" : row.Label,
                new Vector2(x + (row.IsMap ? 20f : 0f), y), Vector2.Zero, Vector2.One * 0.4f * PageScale,
                highlight ? DetailFocusNav.HighlightColor : row.IsMap ? InkSoft : Ink);
            y += ChatRowH;
        }

        // Range footer shown only on overflow, for example "1-14 of 20".
        if (rows.Count > visRows) {
            ActiveFont.Draw($"{start + 1}-{end} of {rows.Count}",
                new Vector2(x, y + 4), Vector2.Zero, Vector2.One * 0.32f * PageScale, InkFaint);
        }
    }

    private static void DrawPageTurnStrip() {
        JournalBase.DrawFooterHint("Arrows or mouse to navigate", PageScale, InkFaint);
        JournalBase.DrawPageTurnStrip(PageTitles.Length, _page, PageScale, true, _pageTurnFocused);
    }

    private static IReadOnlyList<ChatMessage> Messages(LobbyFsm lobby) =>
        // Player messages only, with muted players filtered out.
        ChatMute.FilterMuted(lobby.RecentChatMessages).Where(m => !m.IsSystem).ToList();

    private static void DrawChatPage(LobbyFsm lobby) {
        IReadOnlyList<ChatMessage> messages = Messages(lobby);

        float x = PageX + Pad, y = PageY + SubHeaderY;

        if (messages.Count == 0) {
            ActiveFont.Draw("No messages yet.", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.5f * PageScale, InkFaint);
            return;
        }

        // However many rows actually fit between here and the page's bottom edge.
        ChatVisibleLines = VisibleRows(y, ChatRowH);

        int maxScroll = Math.Max(0, messages.Count - ChatVisibleLines);
        _chatScroll = Math.Clamp(_chatScroll, 0, maxScroll);

        // Example: 20 messages, 14 lines, scroll 2 gives end 18 and start 4, so messages 4..17 are
        // drawn.
        int end = messages.Count - _chatScroll;
        int start = Math.Max(0, end - ChatVisibleLines);

        // Bottom-anchored: when the shown slice doesn't fill the whole window, the blank space goes
        // above the first message rather than under it.
        int shown = end - start;
        // Example: 5 messages in 14 lines pushes y down by 9 x 44 = 396.
        y += (ChatVisibleLines - shown) * ChatRowH;

        for (int i = start; i < end; i++) {
            ChatMessage message = messages[i];
            // SentAt is Unix milliseconds, shown in the player's local time.
            string time = DateTimeOffset.FromUnixTimeMilliseconds(message.SentAt).LocalDateTime.ToString("HH:mm:ss");
            string text = message.IsSystem ? $"[{time}] {message.Text}" : $"[{time}] {message.Username}: {message.Text}";
            Color color = message.IsSystem ? new Color(0.55f, 0.32f, 0f) : Ink;

            JournalRow.DrawShade(JournalRow.Bounds(x, y, PageW - Pad * 2, ChatRowH), PageScale, (i - start) % 2 == 1, highlight: false);
            ActiveFont.Draw(text, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f * PageScale, color);
            y += ChatRowH;
        }

        // The hint is drawn just under the full window, whatever number of messages is shown.
        if (_chatScroll > 0) {
            ActiveFont.Draw("(scroll down)", new Vector2(x, PageY + SubHeaderY + ChatVisibleLines * ChatRowH + 20f),
                Vector2.Zero, Vector2.One * 0.34f * PageScale, InkFaint);
        }
    }

    private static void DrawCurrentMapStandingsPage(LobbyFsm lobby) {
        float x = PageX + Pad, y = PageY + SubHeaderY;

        bool preStart = PreStart(lobby);

        // Before the start the title is "WAITING ROOM". Otherwise it is the current map's name in
        // capitals, or "CURRENT MAP" with no label.
        string title = preStart
            ? "WAITING ROOM"
            : string.IsNullOrEmpty(lobby.CurrentMapLabel) ? "CURRENT MAP" : MapNames.LobbyMapName(lobby.CurrentMapLabel).ToUpperInvariant();
        ActiveFont.Draw(title, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.46f * PageScale, InkSoft);
        y += SubHeaderGap;

        var rows = BuildMapStandingRows(lobby, preStart);

        // Windowed so a lobby with many players stays on the page; the window slides to keep the
        // highlighted row visible.
        int visRows = VisibleRows(y, 50f);
        int start = WindowStart(_msIndex, rows.Count, visRows);
        int end = Math.Min(start + visRows, rows.Count);

        for (int i = start; i < end; i++) {
            var row = rows[i];
            // Row 0 is the leader of the sorted list and is drawn slightly larger and darker.
            bool leader = i == 0;
            JournalRow.DrawBackground(JournalRow.Bounds(x, y, PageW - Pad * 2, 50f), PageScale, i == _msIndex, (i - start) % 2 == 1,
                JournalCursor.Kind.LobbyPlayerRow, i);
            float scale = leader ? 0.46f : 0.4f;

            ActiveFont.Draw($"{i + 1}. {row.Username}", new Vector2(x, y), Vector2.Zero, Vector2.One * scale * PageScale, leader ? Ink : InkSoft);

            Color deathColor = leader ? Ink : InkSoft;
            float rightEdge = x + PageW - Pad * 2;
            // Three layouts: "-" for no progress, "Finished" or "DNF" once results exist, and
            // otherwise rooms and deaths.
            if (!row.HasProgress) {
                ActiveFont.Draw("-", new Vector2(rightEdge, y), new Vector2(1f, 0f), Vector2.One * scale * PageScale, InkFaint);
            }
            else if (row.Done || row.Dnf) {
                ActiveFont.Draw(row.Dnf ? "DNF" : "Finished", new Vector2(rightEdge, y), new Vector2(1f, 0f), Vector2.One * scale * PageScale, deathColor);
            }
            else {
                string rooms = $"{row.RoomsCompleted}/{row.TotalRooms}";
                // deaths: count right-aligned with a skull before it; rooms to its left, with the
                // gap to the leader for everyone else
                string deathsText = row.Deaths.ToString();
                // Example: leader on 10 rooms, this player on 7 of 12 gives "+3   7/12". Max keeps
                // the gap at zero or above.
                string right = leader ? rooms : $"+{Math.Max(0, rows[0].RoomsCompleted - row.RoomsCompleted)}   {rooms}";
                ActiveFont.Draw(deathsText, new Vector2(rightEdge, y), new Vector2(1f, 0f), Vector2.One * scale * PageScale, deathColor);
                // Measured at unit scale, then multiplied, so the skull sits just left of the
                // right-aligned count.
                float deathsWidth = ActiveFont.Measure(deathsText).X * scale;
                float middleX = rightEdge - deathsWidth - 26f;
                SkullIcon.DrawCentered(new Vector2(middleX, y + 10f), deathColor, 0.4f * PageScale);
                ActiveFont.Draw(right, new Vector2(middleX - 34f, y), new Vector2(1f, 0f), Vector2.One * scale * PageScale, deathColor);
            }
            y += 50f;
        }
    }

    /// <summary>
    /// Three modes: before the start, every participant with no progress; at MapOver with results,
    /// the placement order; otherwise live progress sorted by rooms and then deaths.
    /// </summary>
    private static List<MapStandingRow> BuildMapStandingRows(LobbyFsm lobby, bool preStart) {
        var entries = new List<MapStandingRow>();

        if (preStart) {
            foreach (var p in lobby.Participants) {
                entries.Add(new MapStandingRow(p.Username, 0, 0, 0, HasProgress: false, Done: false, Dnf: false, p.PlayerId));
            }
            return entries;
        }

        if (lobby.Stage == LobbyFsm.RaceStage.MapOver && lobby.LastMapResults.Length > 0) {
            // After the map: the results in placement order, a missing placement meaning DNF.
            foreach (var r in lobby.LastMapResults.OrderBy(r => r.Placement ?? int.MaxValue)) {
                bool dnf = r.Placement == null;
                entries.Add(new MapStandingRow(r.Username, 0, 0, r.Deaths, true, !dnf, dnf, r.PlayerId));
            }
            return entries;
        }

        // The local player's row comes from the lobby's own counters, not from Progress, and their
        // participant entry is skipped below to avoid a duplicate.
        string? localId = CelesteRankedModule.Match?.PlayerId;
        if (localId != null) {
            entries.Add(new MapStandingRow(CelesteRankedModule.Match!.PlayerName ?? localId,
                lobby.RoomsCompleted, lobby.TotalRooms, lobby.Deaths, true, false, false, localId));
        }

        foreach (var p in lobby.Participants) {
            if (p.PlayerId == localId) {
                continue;
            }

            if (lobby.Progress.TryGetValue(p.PlayerId, out LobbyFsm.ParticipantProgress pr)) {
                entries.Add(new MapStandingRow(p.Username, pr.RoomsCompleted, pr.TotalRooms, pr.Deaths, true, false, false, p.PlayerId));
            }
            else {
                // A participant with no progress entry still counts as having progress, so the row
                // shows "0/0" with 0 deaths.
                entries.Add(new MapStandingRow(p.Username, 0, 0, 0, true, false, false, p.PlayerId));
            }
        }

        // Most rooms completed first, fewer deaths breaking ties.
        entries.Sort((a, b) => {
            int rooms = b.RoomsCompleted.CompareTo(a.RoomsCompleted);
            return rooms != 0 ? rooms : a.Deaths.CompareTo(b.Deaths);
        });

        return entries;
    }

    private static void DrawOverallStandingsPage(LobbyFsm lobby) {
        // two columns with a thin divider between them
        float leftW = (PageW - Pad * 2) * 0.75f;
        float dividerX = PageX + Pad + leftW;
        float rightX = dividerX + 40f;
        float rightW = PageX + PageW - Pad - rightX;

        Draw.Rect(dividerX, 177.6f, 2f, 884.8f, InkFaint);

        DrawOverallStandingsList(lobby, PageX + Pad, leftW);
        DrawOverallStandingsRightColumn(lobby, rightX, rightW);
    }

    // Left column: for points races the cumulative standings or the selected map's placements and
    // points; for other races the selected map's room splits.
    private static void DrawOverallStandingsList(LobbyFsm lobby, float x, float w) {
        // Changes the selection during drawing, so update code sees map 0 selected from the next
        // frame on.
        if (lobby.RaceType != "points" && _osSelectedMap < 0 && lobby.TotalMaps > 0) {
            // Non-points races have no overall list: fall back to the first map.
            _osSelectedMap = 0;
            _osRoomScroll = 0;
        }

        float y = PageY + SubHeaderY;

        if (lobby.RaceType != "points") {
            ActiveFont.Draw(_osSelectedMap >= 0 ? MapRowLabel(lobby, _osSelectedMap).ToUpperInvariant() : "MAP RESULTS",
                new Vector2(x, y), Vector2.Zero, Vector2.One * 0.46f * PageScale, InkSoft);
            y += SubHeaderGap;
            DrawMapSplitsDetail(lobby, x, y, w);
            return;
        }

        bool viewingOverallStandings = _osSelectedMap < 0;
        ActiveFont.Draw(viewingOverallStandings ? "OVERALL" : MapRowLabel(lobby, _osSelectedMap).ToUpperInvariant(),
            new Vector2(x, y), Vector2.Zero, Vector2.One * 0.46f * PageScale, InkSoft);
        y += SubHeaderGap;

        var rows = viewingOverallStandings ? BuildOverallRows(lobby) : BuildPerMapRows(lobby, _osSelectedMap);
        if (rows.Count == 0) {
            ActiveFont.Draw("No standings yet.", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * PageScale, InkFaint);
            return;
        }

        // sliding window of a fixed size (see VisibleRows/WindowStart)
        int visRows = VisibleRows(y, SubHeaderGap);
        int start = WindowStart(_osLeftIndex, rows.Count, visRows);
        int end = Math.Min(start + visRows, rows.Count);

        for (int i = start; i < end; i++) {
            var (username, placement, right, _) = rows[i];
            JournalRow.DrawBackground(JournalRow.Bounds(x, y, w, SubHeaderGap), PageScale, _osZone == OsZone.Left && i == _osLeftIndex, (i - start) % 2 == 1,
                JournalCursor.Kind.LobbyPlayerRow, i);
            // Places 1 to 3 get their own colours; all other rows are ink.
            Color color = placement switch {
                1 => new Color(0.7f, 0.5f, 0.05f),
                2 => new Color(0.35f, 0.35f, 0.4f),
                3 => new Color(0.55f, 0.32f, 0.1f),
                _ => Ink,
            };
            ActiveFont.Draw($"{placement}. {username}", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * PageScale, color);
            ActiveFont.Draw(right, new Vector2(x + w, y), new Vector2(1f, 0f), Vector2.One * 0.42f * PageScale, color);
            y += SubHeaderGap;
        }
    }

    // Cumulative points per player, or the final standings once the server has sent them. While a
    // map is over, each row also shows that map's points or DNF.
    private static List<StandingsDisplayRow> BuildOverallRows(LobbyFsm lobby) {
        var rows = new List<StandingsDisplayRow>();

        // Filled only at MapOver. Null points count as 0 and a null placement marks DNF.
        var lastMapThisPlayer = new Dictionary<string, (int Points, bool Dnf)>();
        if (lobby.Stage == LobbyFsm.RaceStage.MapOver) {
            foreach (var r in lobby.LastMapResults) {
                lastMapThisPlayer[r.PlayerId] = (r.Points ?? 0, r.Placement == null);
            }
        }

        // Final standings already sent: use them directly.
        if (lobby.FinalStandings != null) {
            foreach (var entry in lobby.FinalStandings) {
                rows.Add(new StandingsDisplayRow(entry.Username, entry.Placement, $"{entry.TotalPoints} pts", entry.PlayerId));
            }

            rows.Sort((a, b) => a.Placement.CompareTo(b.Placement));
            return rows;
        }

        // Participant names come first. Result names only fill in players not listed, since TryAdd
        // never overwrites. An unknown player shows as their id.
        var nameLookup = new Dictionary<string, string>();
        foreach (var p in lobby.Participants) {
            nameLookup[p.PlayerId] = p.Username;
        }
        foreach (var r in lobby.LastMapResults) {
            nameLookup.TryAdd(r.PlayerId, r.Username);
        }

        var entries = lobby.CumulativePoints.Select(kv => (kv.Key, kv.Value)).ToList();
        // Highest total first. Placement is the row position, so a tie still gets distinct
        // numbers: 30, 30, 20 gives 1, 2, 3.
        entries.Sort((a, b) => b.Item2.CompareTo(a.Item2));

        for (int i = 0; i < entries.Count; i++) {
            var (playerId, total) = entries[i];
            string name = nameLookup.TryGetValue(playerId, out var n) ? n : playerId;
            string right = $"{total} pts";
            if (lastMapThisPlayer.TryGetValue(playerId, out var last)) {
                right += last.Dnf ? "  (DNF)" : $"  (+{last.Points})";
            }
            rows.Add(new StandingsDisplayRow(name, i + 1, right, playerId));
        }

        return rows;
    }

    // One map's own results in placement order, its points shown as +N or DNF.
    private static List<StandingsDisplayRow> BuildPerMapRows(LobbyFsm lobby, int mapIndex) {
        // No results gives an empty list. Placement shown is the row position, with DNF rows
        // sorted last as "DNF".
        var history = lobby.MapHistory.FirstOrDefault(m => m.MapIndex == mapIndex);
        if (history.Results == null) {
            return new();
        }

        var ordered = history.Results.OrderBy(r => r.Placement ?? int.MaxValue).ToList();
        var rows = new List<StandingsDisplayRow>();
        for (int i = 0; i < ordered.Count; i++) {
            var r = ordered[i];
            string right = r.Placement == null ? "DNF" : $"+{r.Points}";
            rows.Add(new StandingsDisplayRow(r.Username, i + 1, right, r.PlayerId));
        }
        return rows;
    }

    /// <summary>The two players whose room splits a map's detail compares: the local player (or the first
    /// result) and the first other player, if any.</summary>
    private static (LobbyMapResultEntry? Primary, LobbyMapResultEntry? Secondary) SplitsParticipants(LobbyMapResultEntry[] results) {
        // Example: results [A, B, C] with local player C gives C as primary and A as secondary.
        // With one result the secondary is null.
        string? localId = CelesteRankedModule.Match?.PlayerId;
        var primary = Array.Find(results, r => r.PlayerId == localId) ?? results.FirstOrDefault();
        var secondary = primary == null ? null : Array.Find(results, r => r.PlayerId != primary.PlayerId);
        return (primary, secondary);
    }

    /// <summary>How many room rows a map's detail has: the primary's room count, or the shorter of the two
    /// lists when there is a comparison.</summary>
    private static int RoomCountForSplits(LobbyMapResultEntry? primary, LobbyMapResultEntry? secondary) {
        var a = primary?.RoomSplits ?? Array.Empty<LobbyRoomSplit>();
        var b = secondary?.RoomSplits;
        // With a comparison only the shared rooms are listed: 12 splits against 9 gives 9 rows.
        return secondary == null || b == null ? a.Length : Math.Min(a.Length, b.Length);
    }

    /// <summary>
    /// A positive wheel moves highlights toward the top of the list (index minus wheel) and scrolls
    /// chat toward older messages (scroll plus wheel). Every result is clamped to its list.
    /// </summary>
    private static void ScrollWithWheel(LobbyFsm lobby, int wheel) {
        // Wheel input leaves the page-turn strip.
        _pageTurnFocused = false;

        switch (_page) {
            case 0:
                _chatScroll = Math.Clamp(_chatScroll + wheel, 0, Math.Max(0, Messages(lobby).Count - ChatVisibleLines));
                break;
            case 1: {
                // Moves the highlighted row (wheel up = previous row; stops at the ends).
                int count = BuildMapStandingRows(lobby, PreStart(lobby)).Count;
                _msIndex = Math.Clamp(_msIndex - wheel, 0, Math.Max(0, count - 1));
                break;
            }
            case 2:
                if (_osZone == OsZone.Right) {
                    _osRightIndex = Math.Clamp(_osRightIndex - wheel, 0, Math.Max(0, BuildRightColumnRows(lobby).Count - 1));
                }
                else if (lobby.RaceType != "points" && _osSelectedMap >= 0) {
                    _osRoomScroll = Math.Clamp(_osRoomScroll - wheel, 0, RoomScrollMax(lobby, _osSelectedMap));
                }
                else {
                    var leftRows = _osSelectedMap < 0 ? BuildOverallRows(lobby) : BuildPerMapRows(lobby, _osSelectedMap);
                    _osLeftIndex = Math.Clamp(_osLeftIndex - wheel, 0, Math.Max(0, leftRows.Count - 1));
                }
                break;
            case 3:
                _settingsIndex = Math.Clamp(_settingsIndex - wheel, 0, Math.Max(0, BuildSettingsRows(lobby).Count - 1));
                break;
        }
    }

    // How many rows of `rowH` fit between `listTop` and the page's bottom content edge.
    private static int VisibleRows(float listTop, float rowH) => JournalBase.RowsThatFit(listTop, rowH);

    // Window-start index (inclusive) that keeps the selected row inside a fixed-size window once rows
    // overflow it: centres the window on `selected`, clamped so the last window isn't padded with
    // blank space past the final row.
    private static int WindowStart(int selected, int count, int visRows) {
        // Example with visRows 14: selected 10 of 30 starts at min(3, 16) = 3; selected 28 starts
        // at 16. With fewer rows than the window the start is 0.
        return Math.Max(0, Math.Min(selected - visRows / 2, count - visRows));
    }

    // How far a map's room list can scroll: its room rows minus what its window shows.
    private static int RoomScrollMax(LobbyFsm lobby, int mapIndex) {
        var history = lobby.MapHistory.FirstOrDefault(m => m.MapIndex == mapIndex);
        if (history.Results == null || history.Results.Length == 0) {
            return 0;
        }
        var (primary, secondary) = SplitsParticipants(history.Results);
        // Uses the window height stored by the last draw of the splits detail.
        return Math.Max(0, RoomCountForSplits(primary, secondary) - _osRoomVisRows);
    }

    private static void DrawMapSplitsDetail(LobbyFsm lobby, float x, float y, float w) {
        var history = lobby.MapHistory.FirstOrDefault(m => m.MapIndex == _osSelectedMap);
        if (history.Results == null || history.Results.Length == 0) {
            ActiveFont.Draw("No results yet.", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * PageScale, InkFaint);
            return;
        }

        string? localId = CelesteRankedModule.Match?.PlayerId;
        var (primary, secondary) = SplitsParticipants(history.Results);
        bool hasComparison = secondary != null;
        float right = x + w;
        float middle = x + w / 2f;

        // The local player's name gets " (you)". A player who placed first is drawn in the win
        // colour.
        string nameLeft = primary == null ? "-" : primary.PlayerId == localId ? primary.Username + " (you)" : primary.Username;
        bool primaryWon = primary?.Placement == 1;
        ActiveFont.Draw(nameLeft, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * PageScale,
            primaryWon ? OuiRankedJournal.SpWinColor : Ink);
        if (hasComparison) {
            bool secondaryWon = secondary!.Placement == 1;
            ActiveFont.Draw(secondary.PlayerId == localId ? secondary.Username + " (you)" : secondary.Username, new Vector2(right, y), new Vector2(1f, 0f),
                Vector2.One * 0.42f * PageScale, secondaryWon ? OuiRankedJournal.SpWinColor : Ink);
        }
        y += 56f;

        Draw.Rect(x, y, w, 1f, InkFaint);
        y += 14f;

        var primarySplits = primary?.RoomSplits ?? Array.Empty<LobbyRoomSplit>();
        var secondarySplits = secondary?.RoomSplits;
        int roomCount = RoomCountForSplits(primary, secondary);
        string? customSid = CelesteRankedModule.Lobby.MapSource == "custom" ? CelesteRankedModule.Lobby.CurrentMapSid : null;

        // Top-anchored window of room rows, scrolled by _osRoomScroll.
        float listBottom = 1026f;
        // Example: with y = 386 after the header, (1026 - 386) / 40 gives 16 rows. Always at least
        // 1.
        int visRows = Math.Max(1, (int)((listBottom - y) / 40f));
        // Stored for RoomScrollMax, and the scroll is re-clamped here because the room count can
        // change.
        _osRoomVisRows = visRows;
        int maxStart = Math.Max(0, roomCount - visRows);
        _osRoomScroll = Math.Clamp(_osRoomScroll, 0, maxStart);
        int start = _osRoomScroll;
        for (int i = start; i < Math.Min(start + visRows, roomCount); i++) {
            (string pTime, string sTime, Color pColor, Color sColor) = OuiRankedJournal.SplitCells(
                primarySplits[i].TimeMs, hasComparison && secondarySplits != null ? secondarySplits[i].TimeMs : null,
                InkSoft, null);

            JournalRow.DrawShade(JournalRow.Bounds(x, y, w, 40f), PageScale, (i - start) % 2 == 1, highlight: false);
            ActiveFont.Draw(pTime, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.36f * PageScale, pColor);

            // A skipped room gets " *" after its name and is drawn at half the faint ink.
            bool roomSkipped = primarySplits[i].Skipped ?? false;
            ActiveFont.Draw(MapNames.RoomName(primarySplits[i].RoomName, customSid) + (roomSkipped ? " *" : ""), new Vector2(middle, y),
                new Vector2(0.5f, 0f), Vector2.One * 0.32f * PageScale, roomSkipped ? InkFaint * 0.5f : InkFaint);

            if (hasComparison) {
                ActiveFont.Draw(sTime, new Vector2(right, y), new Vector2(1f, 0f), Vector2.One * 0.36f * PageScale, sColor);
            }
            y += 40f;
        }
    }

    // Second column: an Action row first (if one's applicable), then each map's button.
    private static void DrawOverallStandingsRightColumn(LobbyFsm lobby, float x, float w) {
        // Uses the same windowing as the other lists, centred on the right-column highlight.
        List<RightRow> rows = BuildRightColumnRows(lobby);
        float y = PageY + SubHeaderY;
        int visRows = VisibleRows(y, ChatRowH);
        int start = WindowStart(_osRightIndex, rows.Count, visRows);
        int end = Math.Min(start + visRows, rows.Count);

        for (int i = start; i < end; i++) {
            var row = rows[i];
            bool highlighted = _osZone == OsZone.Right && i == _osRightIndex;
            bool selectedMap = !row.IsAction && row.MapIndex == _osSelectedMap;

            JournalRow.DrawBackground(JournalRow.Bounds(x, y, w, ChatRowH), PageScale, highlighted, (i - start) % 2 == 1,
                JournalCursor.Kind.LobbyRightRow, i);

            // A disabled action row is faint. A highlighted row is gold, and the selected map is
            // darker and larger than the other rows.
            Color color = row.IsAction && !row.Enabled
                ? InkFaint
                : highlighted ? new Color(0.7f, 0.5f, 0.05f) : selectedMap ? Ink : InkSoft;

            float scale = (highlighted || selectedMap) ? 0.42f : 0.38f;
            ActiveFont.Draw(row.Label, new Vector2(x, y), Vector2.Zero, Vector2.One * scale * PageScale, color);
            y += ChatRowH;
        }
    }

    /// <summary>
    /// HasProgress false shows "-". Done and Dnf are set only from map results.
    /// </summary>
    private readonly record struct MapStandingRow(
        string Username, int RoomsCompleted, int TotalRooms, int Deaths, bool HasProgress, bool Done = false, bool Dnf = false,
        string PlayerId = "");

    private readonly record struct StandingsDisplayRow(string Username, int Placement, string Right, string PlayerId = "");

    private readonly record struct RightRow(string Label, bool IsAction, bool Enabled, int MapIndex, Action? Action);
}
