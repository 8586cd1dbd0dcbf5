using System.Collections.Generic;

namespace Celeste.Mod.CelesteRanked.Replay;

/// <summary>
/// Run replay downloads requested from the post-run summary, tracked per player until
/// every requested player's file has been saved or one turns out to be unavailable.
/// </summary>
internal sealed class ReplayDownloadRequest
{
    const float MessageSeconds = 3f;

    const float BusyMessageSeconds = 60f;

    readonly HashSet<string> _pending = new();
    string _matchId = "";
    string _message;
    float _messageTimer;

    public bool InProgress => _pending.Count > 0;
    public string ActiveMessage => _messageTimer > 0f ? _message : null;

    // Counts down the time the panel message stays visible.
    public void Tick(float dt)
    {
        // The timer may go slightly negative. ActiveMessage treats anything not above zero as
        // hidden.
        if (_messageTimer > 0f)
            _messageTimer -= dt;
    }

    // Show a temporary panel message.
    public void ShowMessage(string text)
    {
        _message = text;
        _messageTimer = MessageSeconds;
    }

    // Everything about the request is per-run, so it is cleared between runs.
    public void Reset()
    {
        _pending.Clear();
        _message = null;
        _messageTimer = 0f;
    }

    public void Start(string matchId, string mapCode, long? completedAtMs,
                      IReadOnlyList<(string playerId, string statusRef)> targets, bool ownMatch)
    {
        // An empty target list leaves any earlier request untouched.
        if (targets.Count == 0) return;
        _matchId = matchId;
        // A new request replaces an unfinished one. Late callbacks for the old match fail the id
        // check.
        _pending.Clear();
        // Pending is filled before any request goes out, so a result reported during RequestReplay
        // still matches.
        foreach (var t in targets) _pending.Add(t.playerId);
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Download requested: {matchId} ({targets.Count} files)");
        foreach (var t in targets)
            ReplayManager.RequestReplay(matchId, t.playerId, true, t.statusRef ?? t.playerId, mapCode,
                completedAtMs, ownMatch);
    }

    // Returns true when the player's file belonged to this request; the completion
    // sound plays once the last pending file is written.
    public bool OnReady(string matchId, string playerId)
    {
        // Unknown or already-settled players return false with no side effects, so repeated
        // callbacks are ignored.
        if (matchId != _matchId || !_pending.Remove(playerId)) return false;
        if (_pending.Count == 0)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Download saved: {matchId}");
            Audio.Play("event:/ui/main/button_select");
        }
        return true;
    }

    /// <summary>
    /// One unavailable file abandons the whole request. Remaining players are dropped and no
    /// completion sound plays.
    /// </summary>
    public bool OnUnavailable(string matchId, string playerId)
    {
        if (matchId != _matchId || !_pending.Remove(playerId)) return false;
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Download unavailable: {matchId} player {playerId}");
        _pending.Clear();
        ShowMessage("Replay unavailable");
        return true;
    }
}
