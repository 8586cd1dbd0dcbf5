/*
 * Lets the player pick an online lobby from a list that refreshes on a timer, a detail view
 * fetched for each room, and a room-code box they can type into. Enter resets state and hooks text
 * input and the client's list, preview and error events; Leave or Removed unhook them. Server
 * replies only change fields, which Update reads for input each frame and Render draws from. A
 * join either sends a lobby code directly or, when required mods are missing or unloaded, hands
 * off to a download or restart that carries the code forward. A pending auto-join code is taken
 * once on Enter and sent after the client authenticates.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Monocle;
using Microsoft.Xna.Framework;
using Input = Celeste.Input;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Browse-and-join lobby picker. The room list sits on the left and a room-code box on
/// the right. Selecting a room opens a detail view with its settings, its maps and a
/// Join button, so nobody has to join rooms blind.
/// </summary>
public class OuiLobbyBrowser : Oui {
    /// <summary>
    /// Which half of the screen owns input and drawing; the code column stays on the right in both.
    /// </summary>
    private enum Zone { List, Detail }

    /// <summary>Keyboard focus in the detail view.</summary>
    private enum DetailFocus { Back, Action, CodeBox, MapList }

    private Zone _zone = Zone.List;
    /// <summary>
    /// Each list reply replaces this with a fresh copy of the payload's rooms.
    /// </summary>
    private List<LobbyListEntry> _rooms = new List<LobbyListEntry>();
    /// <summary>
    /// Index into the current preview's custom map list; it is kept across focus changes and
    /// clamped when Up re-enters the list.
    /// </summary>
    private int _mapSelected;
    /// <summary>
    /// Fade factor multiplied into every drawn colour; Render clamps it to 0..1.
    /// </summary>
    private float _alpha;
    /// <summary>
    /// Set when a list request goes out and cleared by the reply; while it is set, the list shows a
    /// loading line and the refresh timer stops counting.
    /// </summary>
    private bool _loadingList;
    /// <summary>
    /// Highlighted room in the list; clamped to the last room when a shorter list arrives.
    /// </summary>
    private int _selectedIndex;

    // Code zone state. The buffer starts with the fixed room-code prefix.
    private readonly TextBuffer _codeBuffer = new TextBuffer();
    /// <summary>
    /// Characters from the text-input callback wait here until Update drains them, so typing is
    /// applied on the frame loop and discarded whenever the box lacks focus.
    /// </summary>
    private readonly ConcurrentQueue<char> _codeTyped = new ConcurrentQueue<char>();
    /// <summary>
    /// Shared by both zones: when set, keys go to the code box and the list and detail highlights
    /// are dimmed.
    /// </summary>
    private bool _codeBoxFocused;
    /// <summary>
    /// Set while a join sent from the code box or by auto-join awaits an answer; it blocks typing
    /// and resubmission and routes a server error into _codeError.
    /// </summary>
    private bool _joiningByCode;
    /// <summary>
    /// Shown in orange under the code box; cleared by a new submission, by a change of selection,
    /// or by typing from the detail zone.
    /// </summary>
    private string? _codeError;

    // Detail zone state.
    private LobbyState? _preview;
    /// <summary>
    /// Set by OpenDetail until the preview reply or an error arrives; an error in this state
    /// becomes _previewError.
    /// </summary>
    private bool _loadingPreview;
    private string? _previewError;
    /// <summary>
    /// Set while a join from the detail view is in flight; it disables the action button and makes
    /// further join attempts no-ops.
    /// </summary>
    private bool _joiningSelected;
    /// <summary>
    /// Classified from the preview's required mods and cleared whenever a new detail view opens, so
    /// the previous lobby's needs don't decide the join path.
    /// </summary>
    private List<ModRequirement> _requirements = new List<ModRequirement>();

    /// <summary>
    /// Reset to Action by each OpenDetail, so Confirm joins straight away.
    /// </summary>
    private DetailFocus _detailFocus = DetailFocus.Action;

    // The room list refreshes on a timer while it is open, so a freed slot shows up
    // without anyone re-entering the screen.
    private const float ListRefreshInterval = 5f;
    /// <summary>
    /// Seconds left until the next list request; it only counts down in the list zone.
    /// </summary>
    private float _listRefreshTimer;

    /// <summary>
    /// Lobby code to join automatically, e.g. after a restart that loaded the lobby's
    /// mods; consumed on the next Enter so an ordinary visit shows the list.
    /// </summary>
    internal static string? PendingAutoJoinCode;
    /// <summary>
    /// Seconds of list-zone time to wait for authentication before an auto-join is given up.
    /// </summary>
    private const float AutoJoinTimeout = 20f;
    /// <summary>
    /// Auto-join code taken from PendingAutoJoinCode for this visit; nulled once sent or timed out,
    /// so it fires at most once.
    /// </summary>
    private string? _autoJoinCode;
    private float _autoJoinWait;

    /// <summary>
    /// Hold length for joins that need a restart; a direct join uses no hold.
    /// </summary>
    private const float JoinRestartHoldSeconds = 2f;
    /// <summary>
    /// Hold progress in seconds, advanced by HoldButton.TickHold and drawn as a fraction of
    /// JoinHoldSeconds.
    /// </summary>
    private float _joinHold;

    /// <summary>
    /// Vertical spacing of one map row.
    /// </summary>
    private const float MapRowH = 36f;
    /// <summary>
    /// Recomputed by DrawMapList from the space left on the page; Update scrolls with the last
    /// rendered value, which is 6 until the first draw.
    /// </summary>
    private int _visibleMapRows = 6;
    private int _mapScroll;

    // Two-column layout: list or detail on the left, code entry on the right, 40px apart.
    private static float BrDividerX => 1303.5f;
    /// <summary>
    /// The right column starts 40px past the divider, at 1343.5, and runs to 1674, giving a width
    /// of 330.5.
    /// </summary>
    private static float BrRightX => BrDividerX + 40f;
    private static float BrRightW => 1674f - BrRightX;

    // A lobby that ships required mods is joined via a restart that downloads what's
    // missing, so the join button needs hold-to-confirm: a misplaced click must not
    // throw away the session and re-download everything. A lobby whose mods are all
    // already on hand joins normally with a single click, no restart at all.
    // True when at least one required mod needs a download, or is on disk but not
    // loaded. Drives the hold-to-confirm and the restart label.
    private bool JoinNeedsRestart =>
        _requirements.Count > 0 &&
        (ModRequirements.NeedingDownload(_requirements).Count > 0 || AnyRequiredUnloaded());

    /// <summary>
    /// Zero selects the single-press path in UpdateDetailZone and hides the hold bar in
    /// RenderDetailZone.
    /// </summary>
    private float JoinHoldSeconds => JoinNeedsRestart ? JoinRestartHoldSeconds : 0f;

    /// <summary>
    /// Checks every requirement name against the loaded mods and stops at the first one that isn't
    /// loaded; an empty list gives false.
    /// </summary>
    private bool AnyRequiredUnloaded()
    {
        foreach (var r in _requirements)
            if (!IsLoaded(r.Name))
                return true;
        return false;
    }

    /// <summary>
    /// Label for the detail view's action button: a join in progress comes first, then the plain
    /// join prompt when no restart is needed, otherwise a hold prompt saying whether a download is
    /// part of it.
    /// </summary>
    private string JoinLabel()
    {
        if (_joiningSelected)
            return Dialog.Clean("RANKED_LOBBY_JOINING");
        if (!JoinNeedsRestart)
            return Dialog.Clean("RANKED_LOBBY_DETAIL_JOIN_PROMPT");
        return ModRequirements.NeedingDownload(_requirements).Count > 0
            ? "Hold to Download and Restart"
            : "Hold to Restart and Join";
    }

    /// <summary>
    /// Resets per-visit state before subscribing so nothing from an earlier visit shows, then
    /// requests the list and fades in.
    /// </summary>
    public override IEnumerator Enter(Oui? from)
    {
        _zone = Zone.List;
        _rooms.Clear();
        _loadingList = false;
        _selectedIndex = 0;
        _codeBoxFocused = false;
        // The buffer starts as the bare prefix, which backspace can't remove.
        _codeBuffer.Set("RM-");
        while (_codeTyped.TryDequeue(out _)) { }
        _codeError = null;
        _joiningByCode = false;
        _preview = null;
        _loadingPreview = false;
        _previewError = null;
        _joiningSelected = false;
        Visible = true;

        // Text input starts here and ends in Unsubscribe; typed characters reach OnCharTyped.
        TextInputField.Begin(OnCharTyped, true);

        // Without a client no events are hooked, and RequestList does nothing either, so the list
        // stays empty.
        if (CelesteRankedModule.Client != null)
        {
            CelesteRankedModule.Client.OnLobbyListData += OnListData;
            CelesteRankedModule.Client.OnLobbyPreviewData += OnPreviewData;
            CelesteRankedModule.Client.OnError += OnServerError;
        }

        RequestList();
        // The timer gets the full interval after the request just sent, so the next refresh is
        // five seconds out.
        _listRefreshTimer = ListRefreshInterval;

        // Reading and then clearing the static makes the pending code apply to this visit only.
        _autoJoinCode = PendingAutoJoinCode;
        PendingAutoJoinCode = null;
        _autoJoinWait = 0f;
        if (_autoJoinCode != null)
            _codeBuffer.Set(_autoJoinCode); // visibly carries the code across

        // Alpha climbs from 0 by frame time over 0.2 seconds, then is set to exactly 1.
        for (float t = 0f; t < 0.2f; t += Engine.DeltaTime)
        {
            _alpha = t / 0.2f;
            yield return null;
        }
        _alpha = 1f;
    }

    public override IEnumerator Leave(Oui? next)
    {
        // Unhooking first means no reply changes state during the fade-out; alpha falls at four
        // times frame time, about 0.25 seconds.
        Unsubscribe();
        for (float t = 1f; t > 0f; t -= Engine.DeltaTime * 4f)
        {
            _alpha = t;
            yield return null;
        }
        _alpha = 0f;
        Visible = false;
    }

    /// <summary>
    /// Also unhooks when the screen is removed from the scene, which covers removal without a
    /// Leave.
    /// </summary>
    public override void Removed(Scene scene)
    {
        Unsubscribe();
        base.Removed(scene);
    }

    /// <summary>
    /// Undoes Enter's hooks: the journal cursor, text input and the three client events.
    /// </summary>
    private void Unsubscribe()
    {
        JournalCursor.Deactivate();
        TextInputField.End(OnCharTyped, true);
        if (CelesteRankedModule.Client != null)
        {
            CelesteRankedModule.Client.OnLobbyListData -= OnListData;
            CelesteRankedModule.Client.OnLobbyPreviewData -= OnPreviewData;
            CelesteRankedModule.Client.OnError -= OnServerError;
        }
    }

    /// <summary>
    /// Only queues the character; Update decides whether it counts.
    /// </summary>
    private void OnCharTyped(char c) => _codeTyped.Enqueue(c);

    /// <summary>
    /// Keeps the code box showing the highlighted lobby's code while the list owns the
    /// keyboard. Skipped while the code box has focus or a code join is pending.
    /// </summary>
    private void SyncCodeToSelection()
    {
        if (_codeBoxFocused || _joiningByCode)
            return;
        // An out-of-range index, such as 0 on an empty list, shows the bare prefix; selecting row
        // 2 of three rooms shows that room's code.
        _codeBuffer.Set(_selectedIndex >= 0 && _selectedIndex < _rooms.Count
            ? _rooms[_selectedIndex].Code
            : "RM-");
        // Any old error referred to the previous text, so it is cleared.
        _codeError = null;
    }

    /// <summary>
    /// Needs a connected client; otherwise _loadingList stays false and the list-zone timer retries
    /// on every interval.
    /// </summary>
    private void RequestList()
    {
        if (CelesteRankedModule.Client == null || !CelesteRankedModule.Client.IsConnected)
            return;
        _loadingList = true;
        CelesteRankedModule.Client.SendLobbyListRequest();
    }

    /// <summary>
    /// Copies the payload's rooms, then clamps the selection: index 5 with a reply of 3 rooms
    /// becomes 2, and with 0 rooms it becomes 0.
    /// </summary>
    private void OnListData(S2C_LobbyListDataPayload p)
    {
        _rooms = new List<LobbyListEntry>(p.Rooms);
        _loadingList = false;
        if (_selectedIndex >= _rooms.Count)
            _selectedIndex = Math.Max(0, _rooms.Count - 1);
        // Refreshes the code box in case the highlighted room changed or vanished.
        SyncCodeToSelection();
    }

    private void OnPreviewData(S2C_LobbyPreviewDataPayload p)
    {
        // Ignored outside the detail view, so a reply that lands after the player backed out
        // doesn't fill in a hidden preview.
        if (_zone != Zone.Detail)
            return;
        _preview = p.Lobby;
        // A missing mod list counts as empty, which makes JoinNeedsRestart false and the join
        // direct.
        _requirements = ModRequirements.Classify(p.Lobby.RequiredMods ?? Array.Empty<ModEntry>());
        _loadingPreview = false;
        _previewError = null;
    }

    /// <summary>
    /// Errors carry no request context, so current state picks their target: a code join in the
    /// list zone, otherwise a pending preview, otherwise a pending detail join; in any other state
    /// the error is dropped.
    /// </summary>
    private void OnServerError(S2C_ErrorPayload p)
    {
        if (_zone == Zone.List && _joiningByCode)
        {
            _joiningByCode = false;
            _codeError = p.Message;
            Audio.Play(SFX.ui_main_button_invalid);
        }
        else if (_zone == Zone.Detail)
        {
            if (_loadingPreview)
            {
                _loadingPreview = false;
                _previewError = p.Message;
            }
            else if (_joiningSelected)
            {
                _joiningSelected = false;
                _previewError = p.Message;
                Audio.Play(SFX.ui_main_button_invalid);
            }
        }
    }

    /// <summary>
    /// Submits whatever the box holds once more than the prefix is typed: "RM-" alone is ignored
    /// and "RM-A" is sent. Nothing happens without a connected client.
    /// </summary>
    private void TrySubmitCode()
    {
        string code = _codeBuffer.ToString();
        if (code.Length <= "RM-".Length)
            return;
        if (CelesteRankedModule.Client == null || !CelesteRankedModule.Client.IsConnected)
            return;
        Audio.Play(SFX.ui_main_button_select);
        _codeError = null;
        // Stays set until an error arrives, blocking further typing and submits meanwhile.
        _joiningByCode = true;
        CelesteRankedModule.Client.SendLobbyJoin(code);
    }

    /// <summary>
    /// Picks one of three paths from the requirement list: a direct join when everything is loaded,
    /// a restart when mods are on disk but unloaded, or a download followed by a restart.
    /// </summary>
    private void AttemptJoin()
    {
        var lobby = _preview;
        // A missing preview or a join already in flight makes this a no-op, so repeated presses
        // send one request.
        if (lobby == null || _joiningSelected)
            return;

        var toDownload = ModRequirements.NeedingDownload(_requirements);

        // Required mods that are on disk but not loaded still need a restart to load them.
        bool anyRequiredUnloaded = false;
        // Every required name is collected, loaded or not, so the restart keeps all of them.
        var allRequired = new List<string>();
        foreach (var r in _requirements)
        {
            allRequired.Add(r.Name);
            if (!IsLoaded(r.Name))
                anyRequiredUnloaded = true;
        }

        if (toDownload.Count == 0 && !anyRequiredUnloaded)
        {
            // Everything required is already loaded: join without restart.
            Audio.Play(SFX.ui_main_button_select);
            _previewError = null;
            _joiningSelected = true;
            // The outcome arrives later; an error clears _joiningSelected through OnServerError.
            CelesteRankedModule.Client?.SendLobbyJoin(lobby.Code);
            return;
        }

        var relaunch = new Restart.CustomMapRelaunch
        {
            ExtraKeep = allRequired,
            JoinLobbyCode = lobby.Code,  // rejoin automatically once the new mods have loaded
        };

        // Nothing to download but something unloaded, so only a restart is needed.
        if (toDownload.Count == 0)
        {
            Audio.Play(SFX.ui_main_button_select);
            if (!Restart.RankedRestart.BeginRestartWithExtraMods(Scene, relaunch))
                FailJoin("Couldn't prepare the restart. Try again in a moment.");
            return;
        }

        // Downloads need the Everest downloader; without it the join fails with a message instead
        // of restarting.
        if (!Interop.EverestDownloader.Available)
        {
            FailJoin("This lobby needs mods you don't have, and auto download isn't available.");
            return;
        }

        // The restart is prepared before any download starts, using the lobby's mod closure or an
        // empty one; if preparing fails, nothing is downloaded.
        if (!Restart.RankedRestart.PrepareForExternalRestart(relaunch, lobby.RequiredModsClosure ?? Array.Empty<string>()))
        {
            FailJoin("Couldn't prepare the restart. Try again in a moment.");
            return;
        }

        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Lobby] Downloading {toDownload.Count} mods before joining {lobby.Code}");

        foreach (var r in _requirements)
            Logger.Log(LogLevel.Info, "CelesteRanked",
                $"[Lobby] Required {r.Name}: lobby wants {r.RequiredVersion}, " +
                $"found on disk {r.InstalledVersion ?? "nothing"} ({r.Status}), loaded={IsLoaded(r.Name)}");

        // Each download item pairs a mod name with the version the lobby asks for.
        var items = new List<EverestModuleMetadata>(toDownload.Count);
        foreach (var entry in toDownload)
            items.Add(new EverestModuleMetadata { Name = entry.Name, VersionString = entry.Version });

        Audio.Play(SFX.ui_main_button_select);

        if (!Interop.EverestDownloader.TryStart(Overworld, items))
            FailJoin("Couldn't start the download. Install the mods manually and try again.");
    }

    /// <summary>
    /// Shared failure path: plays the invalid sound, re-enables the action button and shows the
    /// message in the detail view.
    /// </summary>
    private void FailJoin(string message)
    {
        Audio.Play(SFX.ui_main_button_invalid);
        _joiningSelected = false;
        _previewError = message;
    }

    private static bool IsLoaded(string modName) => InstalledMods.IsLoaded(modName);

    /// <summary>
    /// Opens the detail view for a room and asks the server for its preview. Out-of-range indexes
    /// and a missing or disconnected client leave the list as it was. All detail state is reset
    /// first, so the previous room's preview, requirements, errors and map scroll don't show while
    /// loading.
    /// </summary>
    private void OpenDetail(int index)
    {
        if (index < 0 || index >= _rooms.Count)
            return;
        if (CelesteRankedModule.Client == null || !CelesteRankedModule.Client.IsConnected)
            return;
        Audio.Play(SFX.ui_main_button_select);
        // Clearing the code-join flag means a later error goes to the preview instead of the code
        // box.
        _joiningByCode = false;
        _zone = Zone.Detail;
        _codeBoxFocused = false;
        _detailFocus = DetailFocus.Action;
        _mapScroll = 0;
        _mapSelected = 0;
        _preview = null;
        _requirements.Clear();
        _previewError = null;
        _loadingPreview = true;
        _joiningSelected = false;
        CelesteRankedModule.Client.SendLobbyPreviewRequest(_rooms[index].LobbyId);
    }

    public override void Update()
    {
        base.Update();
        // Input is handled only while this screen is both visible and selected.
        if (!Visible || !Selected)
            return;

        // Cursor gets first look at the click: a room row opens that room's detail.
        JournalCursor.Update();
        // A handled click uses up the frame, so no keys are read on that frame.
        if (HandleCursorClick())
            return;

        if (_zone == Zone.List)
            UpdateListZone();
        else
            UpdateDetailZone();
    }

    /// <summary>
    /// Maps the clicked target kind to an action; returns false when nothing was clicked or a Join
    /// click wasn't accepted, letting keyboard handling run.
    /// </summary>
    private bool HandleCursorClick()
    {
        if (!JournalCursor.TryClick(out var kind, out int index))
            return false;
        switch (kind)
        {
            case JournalCursor.Kind.BrowserRoomRow:
                _codeBoxFocused = false;
                _selectedIndex = index;
                SyncCodeToSelection();
                // The selection and code box follow the clicked row even if OpenDetail then
                // refuses for lack of a connection.
                OpenDetail(index);
                return true;

            case JournalCursor.Kind.BrowserCodeBox:
                if (!_codeBoxFocused)
                {
                    Audio.Play(SFX.ui_main_rollover_down);
                    _codeBoxFocused = true;
                }
                return true;

            case JournalCursor.Kind.BrowserJoin:
                // Only accepted when a preview is loaded and no join is in flight; otherwise the
                // click falls through to the keyboard handling.
                if (_preview != null && !_joiningSelected)
                {
                    AttemptJoin();
                    return true;
                }
                break;

            case JournalCursor.Kind.BrowserBack:
                Audio.Play(SFX.ui_main_button_back);
                _zone = Zone.List;
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sends the auto-join code once the client is authenticated, not merely connected. Until then
    /// it adds up frame time, and after 20 seconds it drops the code and shows an error under the
    /// code box. It is only called from the list zone, so time in the detail view doesn't count.
    /// </summary>
    private void UpdateAutoJoin()
    {
        if (_autoJoinCode == null)
            return;

        var client = CelesteRankedModule.Client;
        if (client != null && client.IsAuthenticated)
        {
            string code = _autoJoinCode;
            _autoJoinCode = null;
            // Marking it as a code join makes the code column show the joining line and sends a
            // server error to _codeError.
            _joiningByCode = true;
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Relaunch] Rejoining lobby {code}");
            client.SendLobbyJoin(code);
            return;
        }

        _autoJoinWait += Engine.DeltaTime;
        if (_autoJoinWait < AutoJoinTimeout)
            return;

        _autoJoinCode = null;
        _codeError = "Couldn't reach the server to rejoin that lobby.";
        Audio.Play(SFX.ui_main_button_invalid);
    }

    /// <summary>
    /// Per-frame list logic: auto-join, the timed refresh, then either code-box typing or list
    /// navigation, never both in one frame.
    /// </summary>
    private void UpdateListZone()
    {
        UpdateAutoJoin();

        // The refresh timer pauses while the code box has focus or a request is pending.
        if (!_codeBoxFocused && !_loadingList)
        {
            _listRefreshTimer -= Engine.DeltaTime;
            if (_listRefreshTimer <= 0f)
            {
                RequestList();
                _listRefreshTimer = ListRefreshInterval;
            }
        }

        // Typed characters only count while the code box has focus; drain them
        // otherwise so nothing stale lands in the box once it gains focus.
        if (!_codeBoxFocused)
            while (_codeTyped.TryDequeue(out _)) { }

        if (_codeBoxFocused)
        {
            if (!_joiningByCode)
            {
                // Backspace never eats into the prefix: "RM-AB" becomes "RM-A" but "RM-" stays.
                // Other control characters are dropped and the rest are upper-cased, so typed "ab"
                // shows as "AB".
                while (_codeTyped.TryDequeue(out char c))
                {
                    if (c == '\b')
                    {
                        if (_codeBuffer.Length > "RM-".Length)
                            _codeBuffer.Backspace();
                    }
                    else if (!char.IsControl(c))
                    {
                        _codeBuffer.Insert(char.ToUpperInvariant(c), 8);
                    }
                }
            }
            else
            {
                // While a code join is pending, keystrokes are discarded rather than kept for
                // later.
                while (_codeTyped.TryDequeue(out _)) { }
            }

            // Left leaves the code box.
            if (RawMenuInput.MenuLeftWhileTyping())
            {
                Audio.Play(SFX.ui_main_rollover_up);
                _codeBoxFocused = false;
            }
            else if (RawMenuInput.MenuConfirmWhileTyping() && !_joiningByCode)
            {
                TrySubmitCode();
            }
            else if (RawMenuInput.MenuCancelWhileTyping())
            {
                Audio.Play(SFX.ui_main_button_back);
                Overworld.Goto<OuiRanked>();
            }
            return;
        }

        // Up and Down stop at the ends of the list instead of wrapping, and each move re-syncs the
        // code box.
        if (RawMenuInput.PressedOrRepeating(Input.MenuDown) && _selectedIndex < _rooms.Count - 1)
        {
            _selectedIndex++;
            SyncCodeToSelection();
            Audio.Play(SFX.ui_main_rollover_down);
        }
        else if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _selectedIndex > 0)
        {
            _selectedIndex--;
            SyncCodeToSelection();
            Audio.Play(SFX.ui_main_rollover_up);
        }
        else if (RawMenuInput.Pressed(Input.MenuRight))
        {
            Audio.Play(SFX.ui_main_rollover_down);
            _codeBoxFocused = true;
        }
        else if (RawMenuInput.Pressed(Input.MenuConfirm) && _rooms.Count > 0)
        {
            // OpenDetail checks the index and the connection itself.
            OpenDetail(_selectedIndex);
        }
        else if (RawMenuInput.Pressed(Input.MenuCancel))
        {
            Audio.Play(SFX.ui_main_button_back);
            Overworld.Goto<OuiRanked>();
        }
    }

    /// <summary>
    /// Only custom lobbies have a map list; for any other source the count is 0, which keeps Up
    /// from entering the map list.
    /// </summary>
    private int DetailMapCount()
    {
        if (_preview == null || _preview.MapSource != "custom")
            return 0;
        return ParseCustomMaps(_preview.MapSettings).Count();
    }

    /// <summary>
    /// Scrolls just enough to show the selected map: with 6 visible rows and scroll 0, selecting
    /// map 7 sets scroll to 2, showing maps 2 through 7; selecting a map above the window makes it
    /// the top row.
    /// </summary>
    private void ScrollMapIntoView()
    {
        if (_mapSelected < _mapScroll)
            _mapScroll = _mapSelected;
        else if (_mapSelected > _mapScroll + _visibleMapRows - 1)
            _mapScroll = _mapSelected - _visibleMapRows + 1;
    }

    /// <summary>
    /// Per-frame detail logic. Order matters: a focused code box takes all input, Cancel returns to
    /// the list before any other key, and each handled key returns so only one key acts per frame.
    /// </summary>
    private void UpdateDetailZone()
    {
        if (_codeBoxFocused)
        {
            UpdateDetailCodeBox();
            return;
        }

        if (RawMenuInput.Pressed(Input.MenuCancel))
        {
            Audio.Play(SFX.ui_main_button_back);
            _zone = Zone.List;
            return;
        }

        // Drain key events so nothing typed earlier piles up in the box.
        while (_codeTyped.TryDequeue(out _)) { }

        // Right steps from Back to Action, then from Action into the code box; inside the map list
        // it does nothing.
        if (RawMenuInput.Pressed(Input.MenuRight) && _detailFocus != DetailFocus.MapList)
        {
            Audio.Play(SFX.ui_main_rollover_down);
            if (_detailFocus == DetailFocus.Back)
                _detailFocus = DetailFocus.Action;
            else
                _codeBoxFocused = true;
            return;
        }
        if (RawMenuInput.Pressed(Input.MenuLeft) && _detailFocus == DetailFocus.Action)
        {
            Audio.Play(SFX.ui_main_rollover_up);
            _detailFocus = DetailFocus.Back;
            return;
        }

        // Counted now so Up and Down work on the current preview's maps.
        int mapCount = DetailMapCount();

        // Up moves into the map list at the last selected map; at the list's first row
        // it stays put. Back and Action sit on the same row, so Up/Down only move
        // between rows.
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp))
        {
            if (_detailFocus == DetailFocus.MapList)
            {
                // At map 0, Up is consumed without moving.
                if (_mapSelected > 0)
                {
                    Audio.Play(SFX.ui_main_rollover_up);
                    _mapSelected--;
                    ScrollMapIntoView();
                }
            }
            else if (mapCount > 0)
            {
                Audio.Play(SFX.ui_main_rollover_up);
                _detailFocus = DetailFocus.MapList;
                // Re-entering the list restores the last map, clamped to the current count: a
                // remembered 12 with 5 maps becomes 4.
                _mapSelected = Math.Clamp(_mapSelected, 0, mapCount - 1);
                ScrollMapIntoView();
            }
            return;
        }
        if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
        {
            // At the last map Down returns focus to the Action button; Down from Back or Action is
            // consumed and does nothing.
            if (_detailFocus == DetailFocus.MapList)
            {
                if (_mapSelected < mapCount - 1)
                {
                    Audio.Play(SFX.ui_main_rollover_down);
                    _mapSelected++;
                    ScrollMapIntoView();
                }
                else
                {
                    Audio.Play(SFX.ui_main_rollover_down);
                    _detailFocus = DetailFocus.Action;
                }
            }
            return;
        }

        // The map list only reacts to Up and Down.
        if (_detailFocus == DetailFocus.MapList)
            return;

        if (_detailFocus == DetailFocus.Back)
        {
            if (RawMenuInput.Pressed(Input.MenuConfirm))
            {
                Audio.Play(SFX.ui_main_button_back);
                _zone = Zone.List;
            }
            return;
        }

        // Action (Join / Joining): hold on a restart-needing lobby, single press on a direct one.
        if (_preview == null || _joiningSelected)
            return;

        // A lobby that joins directly needs only a press; one that needs a restart must be held
        // for JoinHoldSeconds.
        if (JoinHoldSeconds <= 0f)
        {
            if (RawMenuInput.Pressed(Input.MenuConfirm))
                AttemptJoin();
            return;
        }

        // TickHold gets the accumulator, whether Confirm is currently held and the target
        // duration; a true result triggers the join.
        bool joinHeld = HoldButton.TickHold(ref _joinHold, RawMenuInput.Check(Input.MenuConfirm), JoinHoldSeconds);
        if (joinHeld)
            AttemptJoin();
    }

    /// <summary>
    /// Runs while the code box is focused during the detail view. Left returns focus to the detail
    /// view, and Cancel goes back to the list. Confirm switches to the list zone before submitting,
    /// so the joining line and any server error are handled by the list-zone path.
    /// </summary>
    private void UpdateDetailCodeBox()
    {
        // Left leaves the code box.
        if (RawMenuInput.MenuLeftWhileTyping())
        {
            Audio.Play(SFX.ui_main_rollover_up);
            _codeBoxFocused = false;
            return;
        }
        if (RawMenuInput.MenuCancelWhileTyping())
        {
            Audio.Play(SFX.ui_main_button_back);
            _codeBoxFocused = false;
            _zone = Zone.List;
            return;
        }
        if (RawMenuInput.MenuConfirmWhileTyping())
        {
            _zone = Zone.List;
            TrySubmitCode();
            return;
        }

        // Any typed key moves to the list zone with the box still focused; the queued characters
        // stay and UpdateListZone inserts them on the next frame.
        if (_codeTyped.IsEmpty)
            return;
        _zone = Zone.List;
        _codeError = null;
    }

    private static Color HighlightColor => DetailFocusNav.HighlightColor;

    /// <summary>
    /// Footer hint for the current zone. Explains the '*' marker next to any map
    /// the lobby would download or restart the game to load.
    /// </summary>
    private string FooterHint()
    {
        // The '*' note applies only in the detail view of a custom lobby that has at least one map
        // the running game doesn't know.
        if (_zone == Zone.Detail && _preview != null && AnyMapNeedsRestartOrDownload(_preview))
            return "*restart or download required (automatic)";
        return "Arrows or mouse to navigate";
    }

    /// <summary>
    /// Draws inside the tilted journal page; the footer hint and cursor are drawn after it, outside
    /// the tilt.
    /// </summary>
    public override void Render()
    {
        if (!Visible)
            return;
        float a = Math.Clamp(_alpha, 0f, 1f);

        // JournalCursor.BeginFrame runs before the page draws, ahead of the AddPage calls that
        // rows make while rendering.
        JournalCursor.BeginFrame(-0.025f, JournalBase.Pivot);
        // When drawing to a buffer, no screen matrix is applied.
        JournalBase.RenderTilted(HiresRenderer.DrawToBuffer ? Matrix.Identity : Engine.ScreenMatrix, () =>
        {
            JournalBase.DrawShell(a, null, "page", "page");
            if (_zone == Zone.List)
                RenderListZone(a);
            else
            {
                // The detail zone draws the code column here; the list zone draws it inside
                // RenderListZone.
                RenderDetailZone(a);
                DrawCodeColumn(a);
            }
        });
        JournalBase.DrawFooterHint(FooterHint(), a, JournalBase.InkFaint);
        Cursor.Render();
    }

    /// <summary>
    /// Draws the header, column headings and one row per room. Rows start at y 318 and step by 44,
    /// and drawing stops once y passes 1056, so at most 17 rows appear.
    /// </summary>
    private void RenderListZone(float a)
    {
        ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_BROWSER_TITLE"),
            new Vector2(192f, 164f), Vector2.Zero, Vector2.One * 0.68f, JournalBase.Ink * a);

        float x = 192f;
        float y = 270f;

        // Column headers.
        ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_BROWSER_CODE_HEADER"),
            new Vector2(x, y), Vector2.Zero, Vector2.One * 0.34f, JournalBase.InkFaint * a);
        ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_BROWSER_TYPE_HEADER"),
            new Vector2(x + 260f, y), Vector2.Zero, Vector2.One * 0.34f, JournalBase.InkFaint * a);
        ActiveFont.Draw(Dialog.Clean("RANKED_PLAYERS"),
            new Vector2(x + 520f, y), Vector2.Zero, Vector2.One * 0.34f, JournalBase.InkFaint * a);
        y += 34f;
        Draw.Rect(x, y, 1111.5f, 1f, JournalBase.InkFaint * a);
        y += 14f;

        if (_loadingList)
        {
            ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_BROWSER_LOADING"),
                new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f, JournalBase.InkSoft * a);
        }
        else if (_rooms.Count == 0)
        {
            ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_BROWSER_EMPTY"),
                new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f, JournalBase.InkSoft * a);
        }
        else
        {
            for (int i = 0; i < _rooms.Count; i++)
            {
                var room = _rooms[i];
                bool selected = i == _selectedIndex;
                // The hit area reaches 10px left of and 4px above the text and measures 1121 by
                // 42.
                var rect = new Rectangle((int)(x - 10f), (int)(y - 4f), 1121, 42);
                // Each row registers its rectangle with its index, which TryClick later reports as
                // a BrowserRoomRow click.
                JournalCursor.AddPage(rect, JournalCursor.Kind.BrowserRoomRow, i);
                bool hover = JournalCursor.HoverPage(rect);
                if (selected || hover)
                {
                    // The amber fill marks the keyboard selection only while the list has focus;
                    // with the code box focused, the selected row gets the same faint fill as a
                    // hovered one.
                    Color fill = selected && !_codeBoxFocused
                        ? new Color(0.85f, 0.65f, 0.1f) * 0.2f
                        : Color.Black * 0.06f;
                    Draw.Rect(rect.X, rect.Y, rect.Width, rect.Height, fill * a);
                }

                Color c = (selected && !_codeBoxFocused || hover) ? JournalBase.Ink : JournalBase.InkSoft;
                ActiveFont.Draw(room.Code, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f, c * a);
                ActiveFont.Draw(MapSourceLabel(room.MapSource), new Vector2(x + 260f, y), Vector2.Zero, Vector2.One * 0.36f, c * a);
                ActiveFont.Draw($"{room.PlayerCount}/{room.MaxPlayers}", new Vector2(x + 520f, y), Vector2.Zero, Vector2.One * 0.36f, c * a);

                y += 44f;
                if (y > 1056f)
                    break;
            }
        }

        DrawCodeColumn(a);
    }

    /// <summary>
    /// Right column: code entry beside a divider, shared by the list and detail zones.
    /// </summary>
    private void DrawCodeColumn(float a)
    {
        // Vertical divider at the left edge of the right column.
        Draw.Rect(BrDividerX, 177.6f, 2f, 884.8f, JournalBase.InkFaint * a);

        float x = BrRightX;
        // DrawLabel returns the y for the box, which is drawn with the prefix and registers as
        // BrowserCodeBox for clicks.
        float y = JournalBase.InputBox.DrawLabel(Dialog.Clean("RANKED_LOBBY_BROWSER_CODE_TITLE"),
            x, 270f, a);
        JournalBase.InputBox.Draw(x, y, BrRightW, _codeBuffer,
            "RM-", _codeBoxFocused, a, JournalCursor.Kind.BrowserCodeBox, 0);
        y += 80f;

        // The joining line takes precedence over an error, and errors wrap to the column width.
        if (_joiningByCode)
            ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_JOINING"), new Vector2(x, y), Vector2.Zero,
                Vector2.One * 0.34f, JournalBase.InkSoft * a);
        else if (_codeError != null)
            DrawWrapped(_codeError, x, ref y, BrRightW, 0.32f, Color.OrangeRed * a);
    }

    /// <summary>Detail view: the selected room's settings, its maps, and Join.</summary>
    private void RenderDetailZone(float a)
    {
        float x = 192f;
        ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_BROWSER_TITLE"),
            new Vector2(x, 164f), Vector2.Zero, Vector2.One * 0.68f, JournalBase.Ink * a);

        float y = 270f;

        // Shows loading first, then the error or a dash when no preview exists, and otherwise the
        // full detail.
        if (_loadingPreview)
        {
            ActiveFont.Draw(Dialog.Clean("RANKED_LOBBY_DETAIL_LOADING"), new Vector2(x, y), Vector2.Zero,
                Vector2.One * 0.5f, JournalBase.Ink * a);
            return;
        }
        if (_preview == null)
        {
            ActiveFont.Draw(_previewError ?? "-", new Vector2(x, y), Vector2.Zero,
                Vector2.One * 0.42f, Color.OrangeRed * a);
            return;
        }

        var lobby = _preview;
        float detailW = BrDividerX - 20f;
        // Back and Action highlights are off while the code box has focus, and the action button
        // is disabled during a join.
        JournalBase.DrawDetailHeader(x, y, detailW, a, JoinLabel(),
            !_codeBoxFocused && _detailFocus == DetailFocus.Back,
            !_codeBoxFocused && _detailFocus == DetailFocus.Action,
            JournalCursor.Kind.BrowserBack, JournalCursor.Kind.BrowserJoin,
            actionEnabled: !_joiningSelected);

        // The hold bar appears only for restart joins and shows _joinHold as a fraction of the
        // 2-second hold.
        if (JoinHoldSeconds > 0f)
            HoldButton.DrawBar(detailW - 200f, y + 42f, 200f, _joinHold / JoinHoldSeconds,
                DetailFocusNav.HighlightColor, a);

        y += 54f;

        ActiveFont.Draw(lobby.Code, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.68f, JournalBase.Ink * a);
        y += 76f;

        DrawRow(ref y, x, "RANKED_LOBBY_RACE_TYPE_LABEL", RaceTypeLabel(lobby.RaceType), a);
        DrawRow(ref y, x, "RANKED_LOBBY_FINISH_TYPE", FinishTypeLabel(lobby.FinishType, lobby.FinishTimeoutSeconds), a);
        DrawRow(ref y, x, "RANKED_LOBBY_REPLAYS", Dialog.Clean(lobby.ReplaysEnabled ? "RANKED_ON" : "RANKED_OFF"), a);
        DrawRow(ref y, x, "RANKED_LOBBY_DETAIL_HOST", HostUsername(lobby), a);
        DrawRow(ref y, x, "RANKED_PLAYERS", $"{lobby.Participants.Length}/{lobby.MaxPlayers}", a);

        // Errors from a failed join or preview show under the settings rows.
        if (_previewError != null)
        {
            y += 10f;
            DrawWrapped(_previewError, x, ref y, 1111.5f, 0.34f, Color.OrangeRed * a);
        }

        y += 16f;
        // A null value draws the label alone, used here as the heading above the map list.
        DrawRow(ref y, x, "RANKED_LOBBY_DETAIL_MAP", null, a);
        DrawMapList(lobby, x + 20f, y, a);
    }

    /// <summary>
    /// Custom lobbies list their maps, scrollable, with '*' on any map that needs a
    /// restart or download; ranked lobbies show their draw rule instead.
    /// </summary>
    private void DrawMapList(LobbyState lobby, float x, float y, float a)
    {
        // Non-custom lobbies show the tier and seed instead of a list.
        if (lobby.MapSource != "custom")
        {
            DrawRankedMapDetail(lobby, x, y, a);
            return;
        }

        var maps = ParseCustomMaps(lobby.MapSettings).ToList();

        // Fill the column from `y` down to the bottom of the body area instead of a
        // fixed row count.
        _visibleMapRows = Math.Max(1, (int)((968f - y) / MapRowH));
        _mapScroll = Math.Clamp(_mapScroll, 0, Math.Max(0, maps.Count - _visibleMapRows));

        int end = Math.Min(maps.Count, _mapScroll + _visibleMapRows);
        for (int i = _mapScroll; i < end; i++)
        {
            var (sid, side) = maps[i];
            bool needsFetch = MapNeedsRestartOrDownload(sid);
            bool selected = _detailFocus == DetailFocus.MapList && i == _mapSelected;
            // The selected row gets a '>' marker; the side string's first character picks the
            // side, with 'A' when it is empty.
            string label = (selected ? "> " : "- ") + MapNames.MapName(sid, side.Length > 0 ? side[0] : 'A');

            ActiveFont.Draw(label, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f,
                (selected ? DetailFocusNav.HighlightColor : JournalBase.InkSoft) * a);
            // The asterisk sits 6px past the label's measured width at this 0.4 scale.
            if (needsFetch)
                ActiveFont.Draw("*", new Vector2(x + ActiveFont.Measure(label).X * 0.4f + 6f, y),
                    Vector2.Zero, Vector2.One * 0.4f, Color.OrangeRed * a);
            y += MapRowH;
        }

        // A range line appears only when the list scrolls, for example "4-10 of 10".
        if (maps.Count > _visibleMapRows)
            ActiveFont.Draw($"{_mapScroll + 1}-{end} of {maps.Count}", new Vector2(x, y + 4f), Vector2.Zero,
                Vector2.One * 0.32f, JournalBase.InkFaint * a);
    }

    /// <summary>Ranked lobby info: the tier label, then the map code when the lobby is seeded.</summary>
    private static void DrawRankedMapDetail(LobbyState lobby, float x, float y, float a)
    {
        // Unseeded lobbies get a localized random suffix after the tier label; the map code line
        // shows only when the lobby is seeded and a code is present.
        var (seeded, mapCode, tier, subTier) = ParseRankedMapSettings(lobby.MapSettings);
        ActiveFont.Draw(RankIcon.Label(tier, subTier) + (seeded ? "" : " (" + Dialog.Clean("RANKED_LOBBY_DETAIL_RANDOM") + ")"),
            new Vector2(x, y), Vector2.Zero, Vector2.One * 0.36f, JournalBase.InkSoft * a);
        y += 32f;
        if (seeded && mapCode != null)
            ActiveFont.Draw(mapCode, new Vector2(x, y), Vector2.Zero,
                Vector2.One * 0.36f, JournalBase.InkSoft * a);
    }

    /// <summary>
    /// Yields (sid, side) pairs lazily; a null map list yields nothing.
    /// </summary>
    private static IEnumerable<(string, string)> ParseCustomMaps(LobbyMapSettings mapSettings)
    {
        if (mapSettings.Maps == null) yield break;
        foreach (var m in mapSettings.Maps)
            yield return (m.Sid, m.Side);
    }

    /// <summary>
    /// Missing fields get defaults: unseeded, no map code, and '-' for tier and sub-tier.
    /// </summary>
    private static (bool, string?, string, string) ParseRankedMapSettings(LobbyMapSettings mapSettings)
        => (mapSettings.Seeded ?? false, mapSettings.MapCode, mapSettings.Tier ?? "-", mapSettings.SubTier ?? "-");

    /// <summary>
    /// A map that isn't registered in the running game needs a restart or download
    /// before the lobby can play it.
    /// </summary>
    private static bool MapNeedsRestartOrDownload(string sid)
        => AreaData.Get(sid) == null;

    /// <summary>
    /// Only custom lobbies are checked; one map whose SID AreaData doesn't know is enough to mark
    /// the lobby.
    /// </summary>
    private bool AnyMapNeedsRestartOrDownload(LobbyState lobby)
    {
        if (lobby.MapSource != "custom")
            return false;
        return ParseCustomMaps(lobby.MapSettings).Any(m => MapNeedsRestartOrDownload(m.Item1));
    }

    /// <summary>
    /// Falls back to the raw host ID when the host isn't among the participants.
    /// </summary>
    private static string HostUsername(LobbyState lobby)
        => lobby.Participants.FirstOrDefault(p => p.PlayerId == lobby.HostId)?.Username ?? lobby.HostId;

    /// <summary>
    /// Any source other than "custom" is labelled ranked.
    /// </summary>
    internal static string MapSourceLabel(string mapSource)
        => Dialog.Clean(mapSource == "custom" ? "RANKED_LOBBY_MAPSOURCE_CUSTOM" : "RANKED_LOBBY_MAPSOURCE_RANKED");

    /// <summary>
    /// Unknown race types fall back to the points label.
    /// </summary>
    internal static string RaceTypeLabel(string raceType) => raceType switch
    {
        "head_to_head" => Dialog.Clean("RANKED_LOBBY_RACE_TYPE_H2H"),
        "solo"         => Dialog.Clean("RANKED_LOBBY_RACE_TYPE_SOLO"),
        _ => Dialog.Clean("RANKED_LOBBY_RACE_TYPE_POINTS"),
    };

    /// <summary>
    /// "wait_all" with a timeout of 30 reads as the wait label plus " (30s)"; without a timeout
    /// there is no suffix, and any other type is first-to-finish.
    /// </summary>
    internal static string FinishTypeLabel(string finishType, int? finishTimeoutSeconds)
        => finishType == "wait_all"
            ? Dialog.Clean("RANKED_LOBBY_FINISH_TYPE_WAIT") + (finishTimeoutSeconds.HasValue ? $" ({finishTimeoutSeconds}s)" : "")
            : Dialog.Clean("RANKED_LOBBY_FINISH_TYPE_FIRST");

    /// <summary>
    /// Draws the label at x and the value 280px to its right, then moves y down 42 for the next
    /// row.
    /// </summary>
    private static void DrawRow(ref float y, float x, string labelKey, string? value, float a)
    {
        ActiveFont.Draw(Dialog.Clean(labelKey), new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f, JournalBase.InkSoft * a);
        if (value != null)
            ActiveFont.Draw(value, new Vector2(x + 280f, y), Vector2.Zero, Vector2.One * 0.42f, JournalBase.Ink * a);
        y += 42f;
    }

    private static void DrawWrapped(string text, float x, ref float y, float maxWidth, float scale, Color color)
        => JournalBase.DrawLines(JournalBase.WrapLines(text, maxWidth, scale), x, ref y, scale, color, 26f);
}
