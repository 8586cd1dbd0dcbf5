/*
 * Runs the chat overlay for ranked matches, lobbies and casual races by hooking the engine's
 * update and render steps once Load is called. Each update works out which context is active,
 * closes everything when there is none, and otherwise drives either the small compose box or the
 * larger book-style modal, never both at once. Characters typed while composing are queued by a
 * callback and drained into the text buffer during the update. Submitted text first goes through
 * the shared slash commands, then through the command set and chat send for the current context.
 * On render, the modal page is drawn into a buffer before the base render runs, and the overlay is
 * drawn on top of the frame afterward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public static class MatchChat
{
    /// <summary>
    /// Hard cap passed to TextBuffer.Insert, so characters typed beyond 140 are handed to the
    /// buffer with this limit rather than checked here.
    /// </summary>
    private const int MaxComposeChars = 140;
    private const int MaxVisibleMessages = 6;
    private const float MaxChatWidth = 780f;
    /// <summary>
    /// Player messages stay fully visible for 4 s, then fade linearly until they are gone at 6 s;
    /// system lines use the longer 6 s to 8 s window below.
    /// </summary>
    private const long FadeStartMs = 4000;
    private const long FadeEndMs = 6000;
    private const long SystemFadeStartMs = 6000;
    private const long SystemFadeEndMs = 8000;

    private static bool _open;
    /// <summary>
    /// Text and caret of the small compose box; it is cleared on open, on close and right after
    /// each submit.
    /// </summary>
    private static readonly TextBuffer _compose = new();
    /// <summary>
    /// Filled by OnCharTyped and emptied by DrainTypedChars during the update, so typed characters
    /// reach the buffer in a fixed place in the frame.
    /// </summary>
    private static readonly ConcurrentQueue<char> _typed = new();

    /// <summary>
    /// None means no chat at all; the update closes both overlays whenever it sees it.
    /// </summary>
    private enum ChatContext { None, Match, Lobby, Casual }

    /// <summary>
    /// The big chat is the book-style modal; while it is open the compose box's key handling is
    /// skipped entirely.
    /// </summary>
    private static bool _bigChatOpen;
    /// <summary>
    /// Counts how many messages back from the newest the history page is scrolled; 0 shows the
    /// newest at the bottom.
    /// </summary>
    private static int _bigChatScroll;
    private const long ForfeitConfirmWindowMs = 8000;
    /// <summary>
    /// Unix time in ms until which a second /forfeit confirms; 0 means no confirmation is pending.
    /// </summary>
    private static long _forfeitConfirmExpiresAt;

    private enum LobbyModalPage
    {
        Chat,
        RoomAndMaps,
        Roster,
    }

    /// <summary>
    /// Index into LobbyPageLabels, so the label order must match the LobbyModalPage enum values
    /// used to compare against it.
    /// </summary>
    private static int _lobbyModalPage;

    /// <summary>
    /// Page titles and page-turn strip entries for the lobby modal; the length also sets how far
    /// left and right paging wraps.
    /// </summary>
    private static readonly string[] LobbyPageLabels = { "CHAT", "ROOM & MAPS", "ROSTER & STANDINGS" };

    private const float BookScale = 1f;

    private const float BookPageW = 1610f;
    private const float BookPageY = 120f;
    private const float BookPad = 64f;

    /// <summary>
    /// Ink shades for text on the book page; selected or current rows use BookInk, the rest the
    /// softer ones.
    /// </summary>
    private static readonly Color BookInk = Color.Black * 0.85f;
    private static readonly Color BookInkSoft = Color.Black * 0.7f;
    private static readonly Color BookInkFaint = Color.Black * 0.6f;

    private enum MatchModalPage
    {
        Chat,
        MapPools,
    }

    /// <summary>
    /// Index into MatchPageLabels, compared against MatchModalPage values in the same order.
    /// </summary>
    private static int _matchModalPage;

    private static readonly string[] MatchPageLabels = { "CHAT", "MAP POOLS" };

    /// <summary>
    /// Shared detail view for one map pool, opened from the map pools page and reset each time the
    /// big chat opens.
    /// </summary>
    private static readonly MapPoolView _poolView = new() { RawInput = true };
    /// <summary>
    /// Selected row on the map pools page, kept between 0 and PoolRows - 1 by the up and down
    /// handling.
    /// </summary>
    private static int _poolRowSelected;
    private const int PoolRows = 3;

    /// <summary>
    /// Lobby wins over casual, and casual over a match, so if several are live at once the lobby's
    /// messages and commands are the ones used. A match only counts while it is in countdown,
    /// active or finishing.
    /// </summary>
    private static ChatContext CurrentContext()
    {
        if (CelesteRankedModule.Lobby is { InLobby: true })
            return ChatContext.Lobby;
        if (CasualMode.Racing)
            return ChatContext.Casual;
        var fsm = CelesteRankedModule.Match;
        return fsm is not null && IsEligible(fsm.State) ? ChatContext.Match : ChatContext.None;
    }

    private static IReadOnlyList<ChatMessage> Messages(ChatContext ctx)
    {
        // Each context keeps its own recent message list; the match entry uses the null-forgiving
        // operator because CurrentContext only returns Match when the match object exists.
        IReadOnlyList<ChatMessage> raw = ctx switch
        {
            ChatContext.Match => CelesteRankedModule.Match!.RecentChatMessages,
            ChatContext.Lobby => CelesteRankedModule.Lobby.RecentChatMessages,
            ChatContext.Casual => CasualMode.RecentChatMessages,
            _ => Array.Empty<ChatMessage>(),
        };
        // Muted senders are filtered out on every call, and a new list is built each time, so
        // muting takes effect on the next frame without touching the stored messages.
        return ChatMute.FilterMuted(raw).ToList();
    }

    /// <summary>
    /// The history page leaves out system lines such as /help output, showing only player chat.
    /// </summary>
    private static IReadOnlyList<ChatMessage> HistoryMessages(ChatContext ctx) =>
        Messages(ctx).Where(m => !m.IsSystem).ToList();

    private static float BookPageX => 128f;

    /// <summary>
    /// True if either the compose box or the big chat modal is showing.
    /// </summary>
    internal static bool IsOpen => _open || _bigChatOpen;

    /// <summary>
    /// Lets other overlays take over by closing whichever chat surface is up, going through the
    /// normal close paths so input hooks are released.
    /// </summary>
    internal static void CloseForOverlay()
    {
        if (_open) Close();
        if (_bigChatOpen) CloseBigChat();
    }

    /// <summary>
    /// Installs the update and render hooks; Unload has to remove the same two handlers.
    /// </summary>
    public static void Load()
    {
        On.Monocle.Engine.RenderCore += OnRenderCore;
        On.Monocle.Engine.Update += OnEngineUpdate;
    }

    /// <summary>
    /// Besides removing the hooks, both overlays are closed so text input and game input blocking
    /// are not left on.
    /// </summary>
    public static void Unload()
    {
        On.Monocle.Engine.RenderCore -= OnRenderCore;
        On.Monocle.Engine.Update -= OnEngineUpdate;
        Close();
        CloseBigChat();
    }

    private static bool IsEligible(MatchState state) => state is
        MatchState.Countdown or MatchState.Active or MatchState.Finishing;

    /// <summary>
    /// The base update runs first, so chat input is read after the game has processed the frame.
    /// </summary>
    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
    {
        orig(self, gameTime);

        var ctx = CurrentContext();
        if (ctx == ChatContext.None)
        {
            if (_open) Close();
            if (_bigChatOpen) CloseBigChat();
            return;
        }

        // only one overlay at a time, whatever has it keeps it till its closed.
        if (_bigChatOpen)
        {
            UpdateBigChat(ctx);
            return;
        }

        // While nothing is open, only the chat toggle key is watched; the keystroke that opens the
        // box does nothing else this frame.
        if (!_open)
        {
            if (RankedKeys.ChatToggle.Pressed)
                Open();
            return;
        }

        // Cancel closes the box, and Close clears the buffer, so the unsent text is discarded.
        if (RawMenuInput.MenuCancelWhileTyping())
        {
            Close();
            return;
        }

        if (RawMenuInput.MenuConfirmWhileTyping())
        {
            Submit();
            return;
        }

        // Caret moves are read before the queued characters are drained, so a later character in
        // the same frame is inserted at the moved position.
        if (RawMenuInput.MenuLeftWhileTyping())
            _compose.MoveLeft();
        else if (RawMenuInput.MenuRightWhileTyping())
            _compose.MoveRight();

        DrainTypedChars();
    }

    /// <summary>
    /// Backspace arrives as '\b' and deletes before the caret; every other control character,
    /// including newline and tab, is dropped, so messages stay on one line.
    /// </summary>
    private static void DrainTypedChars()
    {
        while (_typed.TryDequeue(out var c))
        {
            if (c == '\b')
                _compose.Backspace();
            else if (!char.IsControl(c))
                _compose.Insert(c, MaxComposeChars);
        }
    }

    /// <summary>
    /// Clearing the buffer and emptying the queue drops anything typed before the box opened, so
    /// stray keystrokes do not show up as the first characters.
    /// </summary>
    private static void Open()
    {
        if (_open) return;
        _open = true;
        _compose.Clear();
        while (_typed.TryDequeue(out _)) { }
        TextInputField.Begin(OnCharTyped, true);
    }

    /// <summary>
    /// The second argument to End is false while the big chat is still open, which has set
    /// BlockGameInput on its own.
    /// </summary>
    private static void Close()
    {
        _open = false;
        TextInputField.End(OnCharTyped, !_bigChatOpen);
        _compose.Clear();
    }

    /// <summary>
    /// Always opens in the Match context; the page handling afterward uses whatever context the
    /// update finds each frame.
    /// </summary>
    internal static void OpenChatHistory() => OpenBigChat(ChatContext.Match);

    /// <summary>
    /// Opening resets the scroll to the newest messages, the match page to chat, the pool selection
    /// to the first row and closes any open pool view. The lobby page is reset only when opening in
    /// the lobby context.
    /// </summary>
    private static void OpenBigChat(ChatContext ctx)
    {
        if (_bigChatOpen) return;
        _bigChatOpen = true;
        _bigChatScroll = 0;
        if (ctx == ChatContext.Lobby) _lobbyModalPage = 0;
        _matchModalPage = 0;
        _poolRowSelected = 0;
        _poolView.Close();
        TextInputField.BlockGameInput(true);
    }

    private static void CloseBigChat()
    {
        _bigChatOpen = false;
        TextInputField.BlockGameInput(false);
    }

    /// <summary>
    /// Handles one frame of input for the modal in a fixed priority: an open pool view, then
    /// closing, then match paging, then lobby paging and start, and finally scrolling the history.
    /// </summary>
    private static void UpdateBigChat(ChatContext ctx)
    {
        // While a pool detail view is open it takes all input, except that the journal key falls
        // through to the close check below.
        if (ctx == ChatContext.Match && _poolView.IsOpen && !RankedKeys.MatchJournal.Pressed)
        {
            _poolView.Update();
            return;
        }

        if (RawMenuInput.Pressed(Input.MenuCancel) || RankedKeys.MatchJournal.Pressed)
        {
            CloseBigChat();
            return;
        }

        if (ctx == ChatContext.Match && UpdateMatchPages())
            return;

        if (ctx == ChatContext.Lobby)
        {
            if (RawMenuInput.Pressed(Input.MenuLeft))
            {
                Audio.Play("event:/ui/main/button_toggle_off");
                // Adding the length before the modulo keeps the index non-negative, so with three
                // pages, going left from page 0 gives (0 - 1 + 3) % 3 = 2.
                _lobbyModalPage = (_lobbyModalPage - 1 + LobbyPageLabels.Length) % LobbyPageLabels.Length;
                return;
            }
            if (RawMenuInput.Pressed(Input.MenuRight))
            {
                Audio.Play("event:/ui/main/button_toggle_on");
                _lobbyModalPage = (_lobbyModalPage + 1) % LobbyPageLabels.Length;
                return;
            }
            // Confirm on the room and maps page starts the lobby, but only for the host; others
            // hear the invalid sound and nothing is sent.
            if (_lobbyModalPage == (int)LobbyModalPage.RoomAndMaps && RawMenuInput.Pressed(Input.MenuConfirm))
            {
                if (CelesteRankedModule.Lobby.IsHost)
                {
                    Audio.Play("event:/ui/main/button_select");
                    CelesteRankedModule.Client?.SendLobbyStart();
                }
                else
                {
                    Audio.Play("event:/ui/main/button_invalid");
                }
                return;
            }
        }

        // Up and a positive wheel move toward older messages and down toward newer ones, bounded
        // by MaxChatScroll, so with 5 history messages the scroll stays between 0 and 4.
        var maxScroll = MaxChatScroll(HistoryMessages(ctx).Count);
        if (RawMenuInput.Pressed(Input.MenuUp)) _bigChatScroll = Math.Min(maxScroll, _bigChatScroll + 1);
        if (RawMenuInput.Pressed(Input.MenuDown)) _bigChatScroll = Math.Max(0, _bigChatScroll - 1);
        var wheel = Math.Sign(MInput.Mouse.WheelDelta);
        if (wheel != 0) _bigChatScroll = Math.Clamp(_bigChatScroll + wheel, 0, maxScroll);
    }

    /// <summary>
    /// Returns true when it used the input this frame, so UpdateBigChat stops before the lobby and
    /// scroll handling. On the map pools page it returns true even with no key pressed, which keeps
    /// up and down from also scrolling the hidden chat history.
    /// </summary>
    private static bool UpdateMatchPages()
    {
        if (RawMenuInput.Pressed(Input.MenuLeft) || RawMenuInput.Pressed(Input.MenuRight))
        {
            var forward = RawMenuInput.Pressed(Input.MenuRight);
            Audio.Play(forward ? "event:/ui/main/button_toggle_on" : "event:/ui/main/button_toggle_off");
            // Going back adds Length - 1 instead of subtracting 1, so the modulo never sees a
            // negative value. With two pages, back from page 0 gives (0 + 1) % 2 = 1.
            _matchModalPage = (_matchModalPage + (forward ? 1 : MatchPageLabels.Length - 1)) % MatchPageLabels.Length;
            return true;
        }

        if (_matchModalPage != (int)MatchModalPage.MapPools)
            return false;

        // PressedOrRepeating lets a held key step through the rows, and the bounds checks stop at
        // the first and last rows without wrapping.
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _poolRowSelected > 0)
        {
            _poolRowSelected--;
            Audio.Play("event:/ui/main/rollover_up");
        }
        if (RawMenuInput.PressedOrRepeating(Input.MenuDown) && _poolRowSelected < PoolRows - 1)
        {
            _poolRowSelected++;
            Audio.Play("event:/ui/main/rollover_down");
        }
        if (RawMenuInput.Pressed(Input.MenuConfirm))
        {
            var (label, pool) = PoolRow(_poolRowSelected);
            _poolView.Open(label, pool!, true);
        }
        return true;
    }

    /// <summary>
    /// Row 0 is the local player's pool, row 1 the opponent's, and any other row the match preset's
    /// excluded maps. Missing names fall back to fixed labels, and a missing preset or exclusion
    /// list gives an empty array.
    /// </summary>
    private static (string Label, IReadOnlyCollection<string>? Pool) PoolRow(int row)
    {
        var fsm = CelesteRankedModule.Match!;
        var (label, pool) = row switch
        {
            0 => (fsm.PlayerName ?? "You", fsm.MyMapPool),
            1 => (fsm.OpponentName ?? "Opponent", fsm.OpponentMapPool),
            _ => ("This match", fsm.MatchPreset?.ExcludedMaps ?? Array.Empty<string>()),
        };
        return (label, pool);
    }

    /// <summary>
    /// The buffer is cleared before any handler runs, so the text is gone from the box even if a
    /// command fails or the context has become None.
    /// </summary>
    private static void Submit()
    {
        var text = _compose.ToString().Trim();
        _compose.Clear();
        if (text.Length == 0) return;

        var ctx = CurrentContext();
        // Shared commands are tried first, in this order: help, mute and unmute, suggest, music.
        // Each returns true once it has handled the text, and only unhandled text reaches the
        // command set of the current context.
        if (!TryHandleHelpCommand(ctx, text) && !TryHandleMuteCommand(ctx, text) && !TryHandleSuggestCommand(ctx, text) && !TryHandleMusicCommand(ctx, text))
        {
            if (ctx == ChatContext.Lobby)
            {
                SubmitLobby(text);
            }
            else if (ctx == ChatContext.Match)
            {
                SubmitMatch(text);
            }
            else if (ctx == ChatContext.Casual)
            {
                SubmitCasual(text);
            }
        }
        if (_bigChatOpen)
            _bigChatScroll = int.MaxValue;
        // With the auto-close setting off, the compose box stays open after sending, so several
        // messages can be typed in a row.
        if (CelesteRankedModule.Settings.ChatAutoClose)
            Close();
    }

    /// <summary>
    /// Builds the /help text from the journal key binding and the current context, and shows it as
    /// a single local system message with one line per entry. In a lobby, the lines depend on host
    /// status and race type.
    /// </summary>
    private static bool TryHandleHelpCommand(ChatContext ctx, string text)
    {
        if (!text.Trim().Equals("/help", StringComparison.OrdinalIgnoreCase))
            return false;
        var lines = new List<string>
        {
            "Hold [" + HudHints.KeyName(CelesteRankedModule.Settings.MatchJournal) + "] for standings, double tap for more details",
            "Commands:",
        };
        if (ctx == ChatContext.Lobby)
        {
            if (CelesteRankedModule.Lobby.IsHost)
            {
                lines.Add("/start to start the lobby race");
                lines.Add("/ban <name> to remove a player");
                lines.Add("/skip map to skip the current map");
                lines.Add("/skip room to skip the room you're in");
            }
            else
            {
                lines.Add("/start, /ban, /skip map to host only");
                // In points lobbies non-hosts are not told about /skip room, matching
                // HandleLobbySkipCommand, which turns down room skips from non-hosts there.
                if (CelesteRankedModule.Lobby.RaceType != "points")
                    lines.Add("/skip room to ask to skip the room youre in");
            }
            if (CelesteRankedModule.Lobby.RaceType == "head_to_head")
            {
                lines.Add("/skip yes or /skip no to answer their skip request");
                lines.Add("/skip cancel to take skip request back");
            }
        }
        else if (ctx == ChatContext.Match)
        {
            lines.Add("/draw to offer a draw");
            lines.Add("/accept to accept a draw offer");
            lines.Add("/reject to reject a draw offer");
            lines.Add("/forfeit to give up the match");
            lines.Add("/skip to ask to skip room youre in");
            lines.Add("/skip yes or /skip no to answer their skip request");
            lines.Add("/skip cancel to take skip request back");
        }
        else if (ctx == ChatContext.Casual)
        {
            lines.Add("/skip to skip the room you're in");
        }

        lines.Add("/mute <name> to hide someones chats");
        lines.Add("/unmute <name> to show them again");
        lines.Add("/suggest <text> to add notes about room youre in");
        lines.Add("/music to see which map's song is playing");
        AddLocalSystemMessage(ctx, string.Join("\n", lines));
        return true;
    }

    /// <summary>
    /// Exact /music in any case; the answer is local only and needs the current scene to be a
    /// level.
    /// </summary>
    private static bool TryHandleMusicCommand(ChatContext ctx, string text)
    {
        if (!text.Trim().Equals("/music", StringComparison.OrdinalIgnoreCase))
            return false;

        AddLocalSystemMessage(ctx,
            Monocle.Engine.Scene is Level level ? MusicInfo.Describe(level) : "/music only works inside level");
        return true;
    }

    /// <summary>
    /// Splitting at most once keeps everything after the first space as the argument, so "/mute Bob
    /// Smith" gives the name "Bob Smith". Text that is not /mute or /unmute returns false and goes
    /// on to the next handler.
    /// </summary>
    private static bool TryHandleMuteCommand(ChatContext ctx, string text)
    {
        var parts = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return false;
        var cmd = parts[0].ToLowerInvariant();
        if (cmd != "/mute" && cmd != "/unmute")
            return false;

        var arg = parts.Length > 1 ? parts[1].Trim() : null;
        var isMute = cmd == "/mute";
        if (arg is null)
        {
            // bare /mute inside a match mutes whoever youre racing against
            if (ctx == ChatContext.Match &&
                CelesteRankedModule.Match?.OpponentId is string opponentId)
            {
                var opponentName = CelesteRankedModule.Match.OpponentName ?? opponentId;
                if (isMute)
                    ChatMute.Mute(opponentId, opponentName);
                else
                    ChatMute.Unmute(opponentId);
                AddLocalSystemMessage(ctx, isMute ? $"You muted {opponentName}" : $"You unmuted {opponentName}");
            }
            else
            {
                AddLocalSystemMessage(ctx, $"Usage: {cmd} <username>");
            }
            return true;
        }

        // Muting needs the player to be found in the current context. Unmuting looks the name up
        // in the mute list itself, so someone who has left can still be unmuted.
        if (isMute)
        {
            var player = ResolvePlayerByUsername(ctx, arg);
            if (player is null)
            {
                AddLocalSystemMessage(ctx, $"No player named {arg} found here");
                return true;
            }
            ChatMute.Mute(player.Value.PlayerId, player.Value.Username);
            AddLocalSystemMessage(ctx, $"You muted {player.Value.Username}");
        }
        else
        {
            var muted = ChatMute.FindMutedByUsername(arg);
            if (muted is null)
            {
                AddLocalSystemMessage(ctx, $"{arg} isn't muted");
                return true;
            }
            ChatMute.Unmute(muted.Value.Id);
            AddLocalSystemMessage(ctx, $"You unmuted {muted.Value.Username}");
        }
        return true;
    }

    /// <summary>
    /// Sends a note about the current room along with whichever of match id, lobby id or casual
    /// seed applies. The player gets a local confirmation naming the room.
    /// </summary>
    private static bool TryHandleSuggestCommand(ChatContext ctx, string text)
    {
        var parts = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !parts[0].Equals("/suggest", StringComparison.OrdinalIgnoreCase))
            return false;

        var note = parts.Length > 1 ? parts[1].Trim() : "";
        if (note.Length == 0)
        {
            AddLocalSystemMessage(ctx, "Usage: /suggest <what should change in this room>");
            return true;
        }

        if (Monocle.Engine.Scene is not Level level)
        {
            AddLocalSystemMessage(ctx, "Suggestions need you to be in a room");
            return true;
        }

        var isLobby = QLWaitingRoom.IsLobby(level.Session);
        // Rooms in the lobby waiting area are sent with a fixed lobby path prepended to the
        // session's level name, so they are kept apart from race rooms with the same name.
        var level_id = isLobby
            ? $"telsalio/RankedLobby/lobby/{level.Session.Level}"
            : level.Session.Level;

        // A match or lobby without its id falls through to the final branch, so nothing is sent
        // and the player is told where suggestions work.
        if (ctx == ChatContext.Match && CelesteRankedModule.Match?.MatchId is { } matchId)
            CelesteRankedModule.Client?.SendRoomSuggest(matchId, level_id, note, null, null, null);
        else if (ctx == ChatContext.Lobby && CelesteRankedModule.Lobby.LobbyId is { } lobbyId)
            CelesteRankedModule.Client?.SendRoomSuggest(null, level_id, note, lobbyId, null, null);
        else if (ctx == ChatContext.Casual)
            CelesteRankedModule.Client?.SendRoomSuggest(null, level_id, note, null, null, CasualMode.Seed);
        else
        {
            AddLocalSystemMessage(ctx, "Suggestions only work in matches, lobbies and casual");
            return true;
        }

        var levelIdParts = level_id.Split('/');
        // The confirmation shows the second-to-last '/' segment of the level name. For "a/b/c" it
        // shows "b", and a name without '/' is shown whole.
        var roomName = isLobby ? "waiting room" : (levelIdParts.Length > 1 ? levelIdParts[^2] : level_id);
        AddLocalSystemMessage(ctx, $"suggestion saved for {roomName}");
        return true;
    }

    // looks up whoever has this username (any case) in the room you're currently in,
    // so /mute can take a name instead of needing an id.
    private static (string PlayerId, string Username)? ResolvePlayerByUsername(ChatContext ctx, string username)
    {
        // In a match only the opponent can be found by name, so the local player's own name never
        // resolves. In a lobby the first participant whose name matches, ignoring case, is used.
        // Casual returns null.
        if (ctx == ChatContext.Match)
        {
            var fsm = CelesteRankedModule.Match;
            if (fsm?.OpponentId is { } id &&
                string.Equals(fsm.OpponentName, username, StringComparison.OrdinalIgnoreCase))
                return (id, fsm.OpponentName ?? fsm.OpponentId);
        }
        else if (ctx == ChatContext.Lobby)
        {
            var p = CelesteRankedModule.Lobby.Participants
                .FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
            if (p is not null)
                return (p.PlayerId, p.Username);
        }
        return null;
    }

    /// <summary>
    /// Adds a line that only this client sees, routed to the message list of the given context; it
    /// does nothing for None.
    /// </summary>
    private static void AddLocalSystemMessage(ChatContext ctx, string text)
    {
        if (ctx == ChatContext.Match)
            CelesteRankedModule.Match?.AddSystemMessage(text);
        else if (ctx == ChatContext.Lobby)
            CelesteRankedModule.Lobby.AddSystemMessage(text);
        else if (ctx == ChatContext.Casual)
            CasualMode.AddSystemMessage(text);
    }

    /// <summary>
    /// Casual accepts /skip and /skip room as the same request, and any other slash text gets the
    /// unknown command line. When the scene is not a level, the room id passed to CanRequest is an
    /// empty string.
    /// </summary>
    private static void SubmitCasual(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t is "/skip" or "/skip room")
        {
            var roomNow = Monocle.Engine.Scene is Level level ? level.Session.Level : "";
            if (!RoomSkip.CanRequest(roomNow))
            {
                CasualMode.AddSystemMessage($"{MapNames.RoomNameHere(roomNow)} can't be skipped");
                return;
            }
            RoomSkip.Request(roomNow);
            return;
        }
        if (t.StartsWith('/'))
        {
            CasualMode.AddSystemMessage("Unknown command, /help for the list");
            return;
        }
        // Casual chat is handed to CasualMode.AddOwnMessage instead of a client send, using the
        // match player name if one exists and "You" otherwise.
        CasualMode.AddOwnMessage(CelesteRankedModule.Match?.PlayerName ?? "You", text);
    }

    private static void SubmitLobby(string text)
    {
        var lobby = CelesteRankedModule.Lobby;

        // /start is matched on the whole trimmed text, so "/start now" does not match and falls
        // through to the unknown command line.
        if (text.Trim().Equals("/start", StringComparison.OrdinalIgnoreCase))
        {
            if (!lobby.IsHost)
            {
                lobby.AddSystemMessage("Only the host can start the lobby");
                return;
            }
            CelesteRankedModule.Client?.SendLobbyStart();
            return;
        }

        var trimmed = text.Trim();

        if (trimmed.StartsWith("/skip", StringComparison.OrdinalIgnoreCase))
        {
            HandleLobbySkipCommand(lobby, trimmed);
            return;
        }

        // /reject is redirected only while a skip offer is waiting. Otherwise it goes on to the
        // unknown command line, since lobbies have no draw offers.
        if (trimmed.Equals("/reject", StringComparison.OrdinalIgnoreCase))
        {
            var pending = RoomSkip.PendingOfferRoom;
            if (pending is not null)
            {
                lobby.AddSystemMessage($"To answer the skip of {MapNames.RoomNameHere(pending)}, use /skip yes or /skip no");
                return;
            }
        }

        var parts = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0 && parts[0].Equals("/ban", StringComparison.OrdinalIgnoreCase))
        {
            if (!lobby.IsHost)
            {
                lobby.AddSystemMessage("Only the host can ban a player");
                return;
            }
            if (parts.Length < 2)
            {
                lobby.AddSystemMessage("Usage: /ban <username>");
                return;
            }
            var targetName = parts[1].Trim();
            var target = lobby.Participants.FirstOrDefault(
                p => string.Equals(p.Username, targetName, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                lobby.AddSystemMessage($"No player named {targetName} found in this lobby");
                return;
            }
            // A host banning themselves is caught by comparing against the player id held on the
            // match object.
            if (target.PlayerId == CelesteRankedModule.Match?.PlayerId)
            {
                lobby.AddSystemMessage("You can't ban yourself ^_^");
                return;
            }
            CelesteRankedModule.Client?.SendLobbyBan(target.PlayerId);
            lobby.AddSystemMessage($"You banned {target.Username}");
            return;
        }

        if (text.StartsWith('/'))
        {
            lobby.AddSystemMessage("Unknown command, /help for the list");
            return;
        }

        // Plain chat is only sent once the lobby has an id; before that the text is dropped
        // without any message.
        if (lobby.LobbyId is not null)
            CelesteRankedModule.Client!.SendLobbyChatMessage(lobby.LobbyId, text);
    }

    private static void SubmitMatch(string text)
    {
        var fsm = CelesteRankedModule.Match;
        if (fsm is null)
            return;

        // Commands are compared in lower case on the trimmed text, but plain chat below is sent as
        // typed. Only the exact forms listed here count, so "/skip room" in a match gets the
        // unknown command line.
        var trimmed = text.Trim().ToLowerInvariant();

        if (trimmed == "/skip cancel")
        {
            if (!RoomSkip.CanCancel)
            {
                fsm.AddSystemMessage("You haven't asked for a skip");
                return;
            }
            RoomSkip.Cancel();
            fsm.AddSystemMessage("Skip request withdrawn");
            return;
        }

        if (trimmed is "/skip yes" or "/skip no")
        {
            var pending = RoomSkip.PendingOfferRoom;
            if (pending is null)
            {
                fsm.AddSystemMessage("No skip request to answer");
                return;
            }
            var agrees = trimmed == "/skip yes";
            RoomSkip.Respond(agrees);
            var name = MapNames.RoomNameHere(pending);
            fsm.AddSystemMessage(agrees ? $"You agreed to skip {name}" : $"You refused to skip {name}");
            return;
        }

        if (trimmed == "/skip")
        {
            HandleSkipCommand(fsm);
            return;
        }

        // If a skip offer is waiting and there is no draw offer, the player is sent to /skip yes
        // or /skip no instead of answering a draw that does not exist.
        if (trimmed is "/accept" or "/reject")
        {
            var pending = RoomSkip.PendingOfferRoom;
            if (pending is not null && fsm.DrawOfferState == DrawOfferState.None)
            {
                fsm.AddSystemMessage($"To answer the skip of {MapNames.RoomNameHere(pending)}, use /skip yes or /skip no");
                return;
            }

            // TryRespondToDraw decides whether a response is allowed. Only then is the response
            // sent and the local line added; otherwise the message depends on the draw offer
            // state.
            if (fsm.TryRespondToDraw())
            {
                var accept = trimmed == "/accept";
                CelesteRankedModule.Client!.SendDrawResponse(fsm.MatchId!, accept);
                fsm.AddSystemMessage(accept ? "You accepted the draw offer" : "You declined the draw offer");
            }
            else if (fsm.DrawOfferState == DrawOfferState.SentByMe)
            {
                fsm.AddSystemMessage("You already offered a draw. Waiting for your opponent to respond");
            }
            else
            {
                fsm.AddSystemMessage("No draw offer to respond to");
            }
            return;
        }

        // Offering a draw is turned down locally when either side already has an offer out. The
        // offer is sent only if TryOfferDraw agrees.
        if (trimmed == "/draw")
        {
            if (fsm.DrawOfferState == DrawOfferState.ReceivedFromOpponent)
            {
                fsm.AddSystemMessage("Your opponent already offered a draw. Type /accept or /reject");
                return;
            }
            if (fsm.DrawOfferState == DrawOfferState.SentByMe)
            {
                fsm.AddSystemMessage("You already offered a draw. Waiting for a response");
                return;
            }
            if (fsm.TryOfferDraw())
            {
                CelesteRankedModule.Client!.SendDrawOffer(fsm.MatchId!);
                fsm.AddSystemMessage("You offered a draw");
            }
            else
            {
                fsm.AddSystemMessage("No active match to offer a draw in");
            }
            return;
        }

        // Forfeit needs two /forfeit commands within 8000 ms. For example, the first at t = 1000
        // sets the deadline to 9000, and a second at 5000 forfeits and clears the deadline. A
        // second at 9500 just starts a new window. The state check comes first, so a window left
        // over from a previous match does nothing unless the match is active.
        if (trimmed == "/forfeit")
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (fsm.State != MatchState.Active)
            {
                fsm.AddSystemMessage("No active match to forfeit");
                return;
            }
            if (now < _forfeitConfirmExpiresAt)
            {
                _forfeitConfirmExpiresAt = 0L;
                if (MatchActions.TryForfeit())
                    fsm.AddSystemMessage("You forfeited the match");
            }
            else
            {
                _forfeitConfirmExpiresAt = now + ForfeitConfirmWindowMs;
                fsm.AddSystemMessage("Type /forfeit again within 8s to confirm.");
            }
            return;
        }

        if (text.StartsWith('/'))
        {
            fsm.AddSystemMessage("Unknown command, /help for the list");
            return;
        }

        if (fsm.MatchId is not null)
            CelesteRankedModule.Client!.SendChatMessage(fsm.MatchId, text);
    }

    /// <summary>
    /// The text after the first five characters is the subcommand, so "/skip map" gives "map" and a
    /// bare "/skip" gives an empty string. Answers and cancels are handled before the pending offer
    /// check, so they still work while an offer is waiting.
    /// </summary>
    private static void HandleLobbySkipCommand(LobbyFsm lobby, string text)
    {
        var sub = text.Length > 5 ? text[5..].Trim().ToLowerInvariant() : "";

        if (sub is "yes" or "no")
        {
            var pending = RoomSkip.PendingOfferRoom;
            if (pending is null)
            {
                lobby.AddSystemMessage("No skip request to answer");
                return;
            }
            var agrees = sub == "yes";
            RoomSkip.Respond(agrees);
            var name = MapNames.RoomNameHere(pending);
            lobby.AddSystemMessage(agrees ? $"You agreed to skip {name}" : $"You refused to skip {name}");
            return;
        }

        if (sub == "cancel")
        {
            if (!RoomSkip.CanCancel)
            {
                lobby.AddSystemMessage("You havent asked for a skip");
                return;
            }
            RoomSkip.Cancel();
            lobby.AddSystemMessage("Skip request withdrawn");
            return;
        }

        var pendingOffer = RoomSkip.PendingOfferRoom;
        if (pendingOffer is not null)
        {
            lobby.AddSystemMessage($"Someone asked to skip {MapNames.RoomNameHere(pendingOffer)} first. Answer with /skip yes or /skip no");
            return;
        }

        // Anything other than map or room, including an empty subcommand, only shows usage.
        // Head-to-head lobbies also mention the yes and no answers.
        if (sub is not ("map" or "room"))
        {
            lobby.AddSystemMessage(lobby.RaceType == "head_to_head"
                ? "Use /skip map, /skip room, or /skip yes or /skip no to answer"
                : "Use /skip map or /skip room");
            return;
        }

        if (lobby.Stage != LobbyFsm.RaceStage.Active)
        {
            lobby.AddSystemMessage("Nothing running to skip");
            return;
        }

        // Skipping a map is host only and is sent straight to the server, with no local
        // confirmation line.
        if (sub == "map")
        {
            if (!lobby.IsHost)
            {
                lobby.AddSystemMessage("Only the host can skip a map");
                return;
            }
            CelesteRankedModule.Client?.SendLobbySkipMap(lobby.LobbyId!);
            return;
        }

        // Room skips in points lobbies are limited to the host. In head-to-head the request waits
        // for the opponent, and in other race types the line says the skip is happening.
        if (lobby.RaceType == "points" && !lobby.IsHost)
        {
            lobby.AddSystemMessage("Only the host can skip a room in points lobby");
            return;
        }
        if (RoomSkip.AwaitingResponse)
        {
            lobby.AddSystemMessage("Already waiting on an answer. /skip cancel to take it back");
            return;
        }

        var roomId = Monocle.Engine.Scene is Level l ? l.Session.Level : "";
        if (string.IsNullOrEmpty(roomId))
        {
            lobby.AddSystemMessage("You're not in a room right now");
            return;
        }
        var room = MapNames.RoomNameHere(roomId);
        if (!RoomSkip.CanRequest(roomId))
        {
            lobby.AddSystemMessage($"{room} can't be skipped");
            return;
        }

        RoomSkip.Request(roomId);
        lobby.AddSystemMessage(lobby.RaceType == "head_to_head"
            ? $"Asked to skip {room}. Waiting for your opponent"
            : $"Skipping {room}");
    }

    /// <summary>
    /// Runs a match /skip through its checks in order: an incoming offer must be answered first,
    /// the match must be active, no own request may be waiting, and the player must be in a
    /// skippable room.
    /// </summary>
    private static void HandleSkipCommand(MatchFsm fsm)
    {
        var pending = RoomSkip.PendingOfferRoom;
        if (pending is not null)
        {
            fsm.AddSystemMessage($"Your opponent asked to skip {MapNames.RoomNameHere(pending)} first. Answer with /skip yes or /skip no");
            return;
        }
        if (fsm.State != MatchState.Active)
        {
            fsm.AddSystemMessage("No active match");
            return;
        }
        if (RoomSkip.AwaitingResponse)
        {
            fsm.AddSystemMessage("Already waiting on opponent to answer. /skip cancel to take it back");
            return;
        }
        var level = Monocle.Engine.Scene is Level l ? l.Session.Level : "";
        if (string.IsNullOrEmpty(level))
        {
            fsm.AddSystemMessage("You're not in a room right now");
            return;
        }
        if (!RoomSkip.CanRequest(level))
        {
            fsm.AddSystemMessage($"{MapNames.RoomNameHere(level)} can't be skipped");
            return;
        }
        RoomSkip.Request(level);
        fsm.AddSystemMessage($"Asked to skip {MapNames.RoomNameHere(level)}. Waiting for your opponent");
    }

    /// <summary>
    /// Registered with TextInputField on open and removed on close; it only queues the character,
    /// and the update applies it.
    /// </summary>
    private static void OnCharTyped(char c) => _typed.Enqueue(c);

    /// <summary>
    /// The modal page is built before the base render and drawn after it, so the page buffer is
    /// ready by the time DrawBigChat draws it into the frame.
    /// </summary>
    private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self)
    {
        var contextBeforeOrig = CurrentContext();
        if (_bigChatOpen && contextBeforeOrig != ChatContext.None)
            BuildBigChatPage(contextBeforeOrig);

        orig(self);

        var ctx = CurrentContext();
        if (ctx == ChatContext.None)
            return;
        // When the HUD is hidden, chat is drawn only while one of the overlays is open.
        if (HudVisibility.Hidden && !_open && !_bigChatOpen)
            return;

        // Begin is paired with End in the finally block, so the early return after the big chat
        // still ends the batch.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            null, null, null, Engine.ScreenMatrix);
        try
        {
            // Counts pinned banners drawn so far, so the message log starts above them.
            var banner = 0;
            var muted = GetRelevantMutedUsernames(ctx);
            if (muted.Count > 0)
            {
                // muted users wouldnt show up on their own, tell you whos hidden.
                DrawPinnedBanner("Muted: " + string.Join(", ", muted), banner++,
                    new Color(0.15f, 0.15f, 0.15f) * 0.9f, Color.White * 0.8f);
            }
            if (_bigChatOpen)
            {
                DrawBigChat(ctx);
                return;
            }
            if (!LobbyJournal.IsOpen) // the lobby journal draws it on top through DrawOverJournal.
            {
                DrawLog(ctx, banner);
                if (_open)
                    DrawComposeBox();
            }
        }
        finally
        {
            Draw.SpriteBatch.End();
        }
    }

    /// <summary>
    /// Entry point for the lobby journal to draw the log and compose box on top of itself. It uses
    /// no banner offset and does nothing while the big chat is open.
    /// </summary>
    internal static void DrawOverJournal()
    {
        if (_bigChatOpen)
            return;

        var ctx = CurrentContext();
        if (ctx == ChatContext.None)
            return;

        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            null, null, null, Engine.ScreenMatrix);
        try
        {
            DrawLog(ctx, 0);
            if (_open)
                DrawComposeBox();
        }
        finally
        {
            Draw.SpriteBatch.End();
        }
    }

    /// <summary>
    /// Lists only muted players who are present in the current context: the opponent in a match, or
    /// lobby participants. Casual gives an empty list, so no banner is shown.
    /// </summary>
    private static List<string> GetRelevantMutedUsernames(ChatContext ctx)
    {
        var result = new List<string>();
        if (ctx == ChatContext.Match)
        {
            var fsm = CelesteRankedModule.Match;
            if (fsm?.OpponentId is { } oppId && ChatMute.IsMuted(oppId))
                result.Add(fsm.OpponentName ?? oppId);
        }
        else if (ctx == ChatContext.Lobby)
        {
            foreach (var p in CelesteRankedModule.Lobby.Participants)
                if (ChatMute.IsMuted(p.PlayerId))
                    result.Add(p.Username);
        }
        return result;
    }

    /// <summary>
    /// Slot 0 uses InputAreaTopY(1), putting the banner one 42 px row above the compose line, at
    /// 930 - 42 = 888.
    /// </summary>
    private static void DrawPinnedBanner(string text, int slot, Color bg, Color fg)
    {
        const float scale = 0.38f;
        var width = ActiveFont.Measure(text).X * scale + 24f;
        var top = InputAreaTopY(slot + 1);
        MatchHud.DrawRect(new Vector2(24f, top), width, 34f, bg);
        MatchHud.DrawText(text, new Vector2(36f, top + 17f - 9f), scale, fg);
    }

    /// <summary>
    /// Each banner row moves the chat area up by 42 px from y = 930, so 0 banners gives 930 and 1
    /// banner gives 888.
    /// </summary>
    private static float InputAreaTopY(int bannerCount) => 930f - bannerCount * 42f;

    /// <summary>
    /// Draws up to the six newest messages from the bottom upward, fading each by its age. With 10
    /// messages, indices 9 down to 4 are drawn, and each wrapped line moves the next one up by its
    /// height.
    /// </summary>
    private static void DrawLog(ChatContext ctx, int bannerCount)
    {
        var messages = Messages(ctx);
        if (messages.Count == 0)
            return;

        const float scale = 0.4f;

        var bottom = InputAreaTopY(bannerCount) - 8f;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var first = Math.Max(0, messages.Count - MaxVisibleMessages);
        for (var i = messages.Count - 1; i >= first; i--)
        {
            var m = messages[i];
            var age = now - m.SentAt;
            var (start, end) = m.IsSystem ? (SystemFadeStartMs, SystemFadeEndMs) : (FadeStartMs, FadeEndMs);
            // Everything stays fully visible while composing. For example, a player message 5000
            // ms old gets 1 - (5000 - 4000) / 2000 = 0.5. Messages that have fully faded still
            // count toward the six slots but draw nothing and take no height.
            var alpha = _open || age <= start ? 1f : age >= end ? 0f : 1f - (float)(age - start) / (end - start);
            if (alpha <= 0f) continue;

            var (text, color) = FormatMessage(m);
            var wrapped = Wrap(text, scale, MaxChatWidth);
            DrawChatLine(wrapped, new Vector2(24f, bottom), scale, color, 0.9f * alpha);

            bottom -= ChatLineHeight(wrapped, scale);
        }
    }

    /// <summary>
    /// System lines are shown without a name in an amber tint; player lines are "name: text" in
    /// white.
    /// </summary>
    private static (string Text, Color Color) FormatMessage(ChatMessage m) => m.IsSystem
        ? (m.Text, new Color(1f, 0.8f, 0.3f))
        : ($"{m.Username}: {m.Text}", Color.White);

    /// <summary>
    /// Draws a background box padded by 8 px around the measured text, with its bottom-left corner
    /// 4 px below the given point.
    /// </summary>
    private static void DrawChatLine(string text, Vector2 bottomLeft, float scale, Color textColor, float alpha)
    {
        var size = ActiveFont.Measure(text) * scale;
        var topLeft = new Vector2(bottomLeft.X, bottomLeft.Y - size.Y - 4f);
        MatchHud.DrawRect(topLeft, size.X + 16f, size.Y + 8f, Color.Black * 0.55f * alpha);
        MatchHud.DrawText(text, topLeft + new Vector2(8f, 4f), scale, textColor * alpha);
    }

    /// <summary>
    /// The text height plus 16 px leaves an 8 px gap below each 8 px-padded box.
    /// </summary>
    private static float ChatLineHeight(string text, float scale) => ActiveFont.Measure(text).Y * scale + 16f;

    private static string Wrap(string text, float scale, float maxWidth) =>
        string.Join("\n", JournalBase.WrapLines(text, maxWidth, scale));

    /// <summary>
    /// Dims the whole 1920 by 1080 screen lightly, draws the page that BuildBigChatPage rendered,
    /// then adds the page-turn strip with the labels of the current context.
    /// </summary>
    private static void DrawBigChat(ChatContext ctx)
    {
        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.15f);

        JournalBase.BlitTilted();

        if (ctx == ChatContext.Lobby)
        {
            DrawBookPageTurnStrip();
            return;
        }
        JournalBase.DrawPageTurnStrip(MatchPageLabels.Length, _matchModalPage, BookScale, false, true);
    }

    /// <summary>
    /// Renders the current page's content into the journal buffer, using the current page label as
    /// the title.
    /// </summary>
    private static void BuildBigChatPage(ChatContext ctx)
    {
        JournalBase.RenderPageToBuffer(BookScale,
            ctx == ChatContext.Lobby ? LobbyPageLabels[_lobbyModalPage] : MatchPageLabels[_matchModalPage],
            () => DrawBookPageContent(ctx), "page", "page");
    }

    /// <summary>
    /// Chooses the page to draw from the context and page index. Anything not matched, including
    /// the chat page of either context, falls through to the chat history.
    /// </summary>
    private static void DrawBookPageContent(ChatContext ctx)
    {
        var pageX = BookPageX;
        var contentYTop = 270f;
        // Page width minus padding on both sides: 1610 - 2 * 64 = 1482.
        var contentWidth = BookPageW - 2 * BookPad;

        if (ctx == ChatContext.Lobby && _lobbyModalPage == (int)LobbyModalPage.RoomAndMaps)
        {
            DrawRoomAndMapsPage(pageX + BookPad, contentYTop);
            return;
        }

        if (ctx == ChatContext.Lobby && _lobbyModalPage == (int)LobbyModalPage.Roster)
        {
            DrawRosterPage(pageX + BookPad, contentYTop);
            return;
        }

        if (ctx == ChatContext.Match && _matchModalPage == (int)MatchModalPage.MapPools)
        {
            if (_poolView.IsOpen)
                _poolView.Render(BookScale, pageX + BookPad, contentYTop, contentWidth);
            else
                DrawMapPoolsPage(pageX + BookPad, contentYTop, contentWidth);
            return;
        }

        DrawChatHistoryPage(ctx, pageX + BookPad, contentYTop, contentWidth);
    }

    /// <summary>
    /// A null pool shows "not saved". Otherwise vanilla maps are removed before the enabled and
    /// total maps are counted.
    /// </summary>
    private static void DrawMapPoolsPage(float x, float y, float w)
    {
        for (var row = 0; row < PoolRows; row++)
        {
            var (label, pool) = PoolRow(row);
            string status;
            if (pool is null)
            {
                status = "not saved";
            }
            else
            {
                var (enabled, total) = Generation.MapPools.CountEnabled(Generation.MapPools.WithoutVanilla(pool).ToList());
                status = $"{enabled}/{total} maps";
            }

            var selected = row == _poolRowSelected;
            if (selected)
                Draw.Rect(x - 10f, y - 4f, w + 10f, 50f, Color.Black * 0.08f);

            ActiveFont.Draw(label, new Vector2(x, y + 28f - 4f), new Vector2(0f, 0.5f), Vector2.One * 0.45f * BookScale,
                selected ? BookInk : BookInkSoft);
            ActiveFont.Draw(status, new Vector2(x + w, y + 28f - 4f), new Vector2(1f, 0.5f), Vector2.One * 0.38f * BookScale,
                BookInkFaint);
            y += 56f;
        }
    }

    private static void DrawBookPageTurnStrip()
    {
        JournalBase.DrawPageTurnStrip(LobbyPageLabels.Length, _lobbyModalPage, BookScale, false, true);
    }

    /// <summary>
    /// Colours for the light book page: dark ink for players and a brown tint for system lines.
    /// </summary>
    private static (string Text, Color Color) FormatBookMessage(ChatMessage m) => m.IsSystem
        ? (m.Text, new Color(0.55f, 0.32f, 0f))
        : ($"{m.Username}: {m.Text}", BookInk);

    private static void DrawChatHistoryPage(ChatContext ctx, float x, float yTop, float w)
    {
        var messages = HistoryMessages(ctx);
        if (messages.Count == 0)
        {
            ActiveFont.Draw("No messages yet.", new Vector2(x, yTop), Vector2.Zero, Vector2.One * 0.5f * BookScale, BookInkFaint);
            return;
        }

        // Scroll is clamped here as well as in the update, because the message count can change
        // between the two.
        _bigChatScroll = Math.Clamp(_bigChatScroll, 0, MaxChatScroll(messages.Count));
        // Messages fill from yTop down to y = 1016, so with yTop at 270 there are 746 px
        // available.
        var bottomY = 1016f;
        var end = messages.Count - _bigChatScroll;

        // how many messages fit, newest first. the first one always goes in even if it's too tall.
        var lines = new List<(string Text, Color Color, float Height)>();
        var used = 0f;
        for (var i = end - 1; i >= 0; i--)
        {
            var m = messages[i];
            var (text, color) = FormatBookMessage(m);
            // The time is shown as local time, formatted as HH:mm:ss.
            var time = DateTimeOffset.FromUnixTimeMilliseconds(m.SentAt).LocalDateTime.ToString("HH:mm:ss");
            var wrapped = Wrap($"[{time}] {text}", 0.4f, w);
            var height = ActiveFont.Measure(wrapped).Y * 0.4f + 22f;
            if (lines.Count > 0 && used + height > bottomY - yTop)
                break;
            lines.Add((wrapped, color, height));
            used += height;
        }

        // Collected newest first, drawn oldest first, so the newest message ends up at the bottom.
        // Every second row counting from the top gets a light shade.
        var topY = yTop;
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var (text, color, height) = lines[i];
            if ((lines.Count - 1 - i) % 2 == 1)
                Draw.Rect(x - 10f, topY - 4f, w + 10f, height - 2f, Color.Black * 0.05f);
            ActiveFont.Draw(text, new Vector2(x, topY), Vector2.Zero, Vector2.One * 0.4f, color);
            topY += height;
        }
    }

    /// <summary>
    /// Keeps at least one message in view: with 5 messages the deepest scroll is 4, which leaves
    /// only the oldest.
    /// </summary>
    private static int MaxChatScroll(int messageCount) => Math.Max(0, messageCount - 1);

    private static void DrawRoomAndMapsPage(float x, float y)
    {
        var lobby = CelesteRankedModule.Lobby;

        // Any map source other than "ranked_maps" is labelled Custom Maps, but the map list below
        // only appears when the source is exactly "custom" and there are confirmed maps.
        var source = lobby.MapSource == "ranked_maps" ? "Ranked Maps" : "Custom Maps";
        ActiveFont.Draw($"Map Source: {source}", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * BookScale, BookInk);
        y += 34;

        // With wait_all and a 30 s timeout, the label reads "Wait For All (30s)"; a null timeout
        // reads "no timeout".
        var finishLabel = lobby.FinishType == "wait_all"
            ? $"Wait For All ({(lobby.FinishTimeoutSeconds is { } timeout ? timeout + "s" : "no timeout")})"
            : "First Finish";
        ActiveFont.Draw($"Finish: {finishLabel}    Replays: {(lobby.ReplaysEnabled ? "On" : "Off")}    Max Players: {lobby.MaxPlayers}",
            new Vector2(x, y), Vector2.Zero, Vector2.One * 0.38f * BookScale, BookInkSoft);
        y += 44;

        if (lobby.MapSource == "custom" && lobby.ConfirmedCustomMaps.Count > 0)
        {
            ActiveFont.Draw("Maps:", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f * BookScale, BookInk);
            y += 30;
            for (var i = 0; i < lobby.ConfirmedCustomMaps.Count; i++)
            {
                var (sid, mode) = lobby.ConfirmedCustomMaps[i];
                // The entry at CurrentMapIndex is marked as current and drawn in the darker ink.
                var current = i == lobby.CurrentMapIndex;
                ActiveFont.Draw($"{i + 1}. {MapNames.MapName(sid, mode)}{(current ? "  <- current" : "")}",
                    new Vector2(x + 16, y), Vector2.Zero, Vector2.One * 0.36f * BookScale, current ? BookInk : BookInkSoft);
                y += 28;
            }
            y += 10;
        }

        if (lobby.IsHost)
            ActiveFont.Draw("[Enter] Start Lobby", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f * BookScale, BookInk);
        else
            ActiveFont.Draw("Waiting for the host to start...", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f * BookScale, BookInkFaint);
    }

    /// <summary>
    /// Lists each participant, marking the host.
    /// </summary>
    private static void DrawRosterPage(float x, float y)
    {
        var lobby = CelesteRankedModule.Lobby;

        ActiveFont.Draw("Participants:", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * BookScale, BookInk);
        y += 34;
        foreach (var p in lobby.Participants)
        {
            var host = p.IsHost ? " (Host)" : "";
            ActiveFont.Draw($"{p.Username}{host}", new Vector2(x + 16, y), Vector2.Zero, Vector2.One * 0.38f * BookScale, BookInkSoft);
            y += 30;
        }

        y += 20;
        ActiveFont.Draw("Standings:", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.42f * BookScale, BookInk);
        y += 34;
        ActiveFont.Draw("No results yet. Standings appear once a map finishes.", new Vector2(x + 16, y),
            Vector2.Zero, Vector2.One * 0.36f * BookScale, BookInkFaint);
    }

    /// <summary>
    /// The box grows upward as the text wraps: one line gives a height of 12 + 26 = 38 and leaves y
    /// at 930, while two lines give 64 and move the top up by 26 px.
    /// </summary>
    private static void DrawComposeBox(float x = 24f, float y = 930f, float w = 456f)
    {
        var empty = _compose.Length == 0;
        // An empty buffer shows a faded placeholder hint, and the caret is not drawn.
        var lines = JournalBase.WrapLines(empty ? "Say something... /help for commands" : _compose.ToString(), w - 16f, 0.42f);
        if (lines.Count == 0)
            lines.Add("");
        var boxH = 12f + lines.Count * 26f;
        y -= boxH - 38f; // grow the box upward for each extra line

        MatchHud.DrawRect(new Vector2(x, y), w, boxH, Color.Black * 0.6f);

        var textColor = empty ? Color.White * 0.4f : Color.White;
        for (var i = 0; i < lines.Count; i++)
            MatchHud.DrawText(lines[i], new Vector2(x + 8f, y + 6f + i * 26f), 0.42f, textColor);

        // The caret is drawn when the buffer reports it solid, or during the visible half of
        // Monocle's 0.5 s blink interval.
        if (empty || !(_compose.CursorSolid || Engine.Scene.BetweenInterval(0.5f)))
            return;

        // The caret's position comes from wrapping only the text before it: the number of wrapped
        // lines gives its row, and the width of the last wrapped line gives its x offset.
        var caretLines = JournalBase.WrapLines(_compose.BeforeCaret, w - 16f, 0.42f);
        if (caretLines.Count == 0)
            caretLines.Add("");
        var lastLine = caretLines[^1];

        MatchHud.DrawRect(
            new Vector2(x + 8f + ActiveFont.Measure(lastLine).X * 0.42f + 1f, y + 6f + (caretLines.Count - 1) * 26f + 2f),
            2f, 20f, Color.White);
    }
}
