/*
 * Open clears the old list, marks the view loading and sends the request. OnData or OnError then
 * ends loading with a list or a message. While open, Update takes wheel and focus input and
 * returns true, so the caller skips its own handling. Render draws the header and title, then
 * either a note for loading, error or an empty list, or a scrolled window of rows. Render also
 * resets VisibleRows, which the next Update uses for scrolling.
 */
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.UI;

// Lists the mods a player had installed in a lobby. The list is requested from the server when
// the view opens, and a reply is accepted only if it matches the open lobby and player.
internal sealed class PlayerModsView
{
    /// <summary>
    /// Starts at 12 but Render replaces it with the number of rows that fit below the title, so
    /// scrolling uses the count from the last drawn frame.
    /// </summary>
    private int VisibleRows = 12;
    private const float RowH = 44f;
    private readonly DetailFocusNav _nav = new();
    private string _lobbyId, _playerId, _username = "";
    private List<ModEntry> _mods = new();
    private bool _loading;
    private string _error;

    public bool RawInput { get => _nav.RawInput; set => _nav.RawInput = value; }
    public bool IsOpen { get; private set; }

    public void Open(string lobbyId, string playerId)
    {
        IsOpen = true;
        _lobbyId = lobbyId;
        _playerId = playerId;
        _username = "";
        // Clearing the name and list here stops the previous player's mods from showing while the
        // new reply is pending.
        _mods = new();
        _error = null;
        _loading = true;
        _nav.Reset();
        Audio.Play(SFX.ui_main_button_select);
        CelesteRankedModule.Client?.SendLobbyPlayerModsRequest(lobbyId, playerId);
    }

    public void Close()
    {
        IsOpen = false;
        _lobbyId = null;
        _playerId = null;
        _mods = new();
        _error = null;
        _loading = false;
    }

    public void OnData(S2C_LobbyPlayerModsDataPayload p)
    {
        if (!IsOpen || p.LobbyId != _lobbyId || p.PlayerId != _playerId)
            return; // closed, or a reply for another lobby or player
        _username = p.Username;
        // A null list becomes empty, and Render then shows the note about the ranked whitelist.
        _mods = new(p.Mods ?? System.Array.Empty<ModEntry>());
        _loading = false;
        _error = null;
    }

    public void OnError(S2C_ErrorPayload p)
    {
        // Errors are matched only by request kind, not by lobby or player, so any player-mods
        // error ends loading in the open view.
        if (!IsOpen || p.InResponseTo != "lobby.player_mods_request")
            return;
        _loading = false;
        _error = p.Message;
    }

    public bool Update()
    {
        if (!IsOpen) return false;
        int scrolled = JournalCursor.WheelDelta;
        // A positive wheel delta plays the up sound and a negative one plays the down sound.
        if (_nav.ScrollBy(scrolled, _mods.Count, VisibleRows))
            Audio.Play(scrolled > 0 ? SFX.ui_main_rollover_up : SFX.ui_main_rollover_down);
        // Close is the only real action passed here; the other handlers do nothing.
        _nav.Update(_mods.Count, false, false, false, false, VisibleRows,
            Close, () => { }, () => { }, _ => { }, () => { }, null);
        return true;
    }

    public void Render(float a, float x, float y, float width)
    {
        if (!IsOpen) return;
        DetailFocusNav.DrawHeader(x, y, x + width, a, _nav.Current, false, false, null);
        y += 60f;
        string title = _username.Length > 0 ? $"{_username} mods installed:" : "Mods installed:";
        ActiveFont.Draw(title, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.55f, JournalBase.Ink * a);
        y += 58f;
        if (_loading) { DrawNote("Loading...", x, y, a, JournalBase.InkSoft); return; }
        if (_error != null) { DrawNote(_error, x, y, a, Color.OrangeRed); return; }
        if (_mods.Count == 0) { DrawNote("No mods beyond the ranked whitelist.", x, y, a, JournalBase.InkSoft); return; }
        // Rows that fit are measured from the current y, below the header and the title.
        VisibleRows = JournalBase.RowsThatFit(y, RowH);
        int start = _nav.ClampScrollForRender(_mods.Count, VisibleRows);
        int end = System.Math.Min(_mods.Count, start + VisibleRows);
        for (int i = start; i < end; i++)
        {
            bool selected = JournalRow.DrawBackground(new Rectangle((int)x, (int)y, (int)width, (int)RowH), a,
                _nav.Current == DetailFocusNav.Focus.List && _nav.SelectedIndex == i, i % 2 == 1, JournalCursor.Kind.PlayerModRow, i);
            var m = _mods[i];
            Color ink = (selected ? JournalBase.Ink : JournalBase.InkSoft) * a;
            ActiveFont.Draw(m.Name, new Vector2(x + 12f, y + RowH / 2f), new Vector2(0f, 0.5f), Vector2.One * 0.4f, ink);
            ActiveFont.Draw(m.Version, new Vector2(x + width - 12f, y + RowH / 2f), new Vector2(1f, 0.5f), Vector2.One * 0.36f, JournalBase.InkFaint * a);
            y += RowH;
        }
        // For example, 30 mods with 12 visible rows and a scroll start of 12 show "13-24 of 30".
        if (_mods.Count > VisibleRows)
            ActiveFont.Draw($"{start + 1}-{end} of {_mods.Count}", new Vector2(x, y + 10f), Vector2.Zero, Vector2.One * 0.32f, JournalBase.InkFaint * a);
    }

    private static void DrawNote(string text, float x, float y, float a, Color color)
        => ActiveFont.Draw(text, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.4f, color * a);
}
