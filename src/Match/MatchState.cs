namespace Celeste.Mod.CelesteRanked.Match;

/// <summary>
/// The phases MatchFsm goes through. The order matters: Countdown through Results is the
/// in-match range (RaceIntegrityGuard).
/// </summary>
public enum MatchState
{
    Disconnected,
    Idle,
    Queuing,
    Generating,
    Countdown,
    Active,
    Finishing,
    Results,
}

public enum DrawOfferState
{
    None,
    SentByMe,
    ReceivedFromOpponent,
}
