using Celeste.Mod.CelesteRanked.UI;

namespace Celeste.Mod.CelesteRanked.Match;

/// <summary>
/// Catches AFK queuing: once the race is live, a runner who's had no input at
/// all for the whole first minute isn't racing, so their match is forfeited on
/// their behalf. Only ever fires in that opening minute; a runner who's been
/// moving and then stops is the regular forfeit button's job.
/// </summary>
internal static class AfkForfeit
{
    private const long WarnAfterMs = 45000;
    /// <summary>
    /// Both limits count from the match start on the server clock: the warning comes at 45 s and
    /// the forfeit at 60 s.
    /// </summary>
    private const long ForfeitAfterMs = 60000;

    private static string _matchId;
    private static bool _watching;
    private static bool _warned;

    /// <summary>Seconds until the forfeit, once the warning is showing.</summary>
    public static int? SecondsLEft { get; private set; }

    public static void Tick()
    {
        MatchFsm match = CelesteRankedModule.Match;
        if (match.State != MatchState.Active || match.MatchId is not { } id)
        {
            // _matchId is kept, so if the same match becomes active again the watch is not
            // re-armed.
            SecondsLEft = null;
            return;
        }
        // A fresh match re-arms the watch; the first minute is all that counts.
        if (id != _matchId)
        {
            _matchId = id;
            _watching = true;
            _warned = false;
        }
        // Once input is seen or the forfeit is sent, nothing more is checked for this match.
        if (!_watching) return;

        // Input is checked before the clock, so a press on the deadline tick still counts.
        if (TheyPressedSomeInput())
        {
            _watching = false;
            SecondsLEft = null;
            return;
        }
        long elapsed = CelesteRankedModule.Client.ServerNowMs - match.StartAtEpochMs;
        if (elapsed >= ForfeitAfterMs)
        {
            _watching = false;
            SecondsLEft = null;
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                "[Match] no input in first minute of match, forfeiting...");
            MatchActions.TryForfeit();
            return;
        }
        // Before the match start the elapsed time is negative and also returns here.
        if (elapsed < WarnAfterMs) return;
        // The sound plays only once per match.
        if (!_warned)
        {
            // A loud sound, played even when muted - someone away from the
            // screen wouldn't notice the banner.
            _warned = true;
            Patches.MuteInBackground.EargasmEvenWhenMuted("event:/char/theo/yolo_fist");
        }
        // Ceiling means 45000 ms elapsed shows 15 and 59001 ms shows 1, so 0 is never shown.
        SecondsLEft = (int)System.Math.Ceiling((ForfeitAfterMs - elapsed) / 1000.0);
    }

    /// <summary>Any real input: a direction, a jump or a dash, a grab, crouch-dash,
    /// pause, or having the match chat open.</summary>
    private static bool TheyPressedSomeInput() => Input.MoveX.Value != 0 || Input.MoveY.Value != 0
        || Input.Jump.Check || Input.Dash.Check || Input.Grab.Check || Input.CrouchDash.Check
        || Input.Pause.Check || MatchChat.IsOpen;
}
