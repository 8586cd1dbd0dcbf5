/*
 * Drives Discord rich presence on a ranked instance. Each Tick either stops everything when the
 * instance isn't ranked or disposes Everest's own SDK instance, then connects lazily, publishes
 * and runs the SDK callbacks. Publish sends only when the text or rank image changed, and at most
 * once per interval. Stop disconnects and recreates Everest's instance only if this class disposed
 * one. A failed connection disables presence for the rest of the session.
 */
using System;
using System.Reflection;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.UI;
using Celeste.Mod.Core;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Interop;

// Publishes rich presence while this is a ranked instance, taking over from
// Everest's own. Callbacks only arrive from RunCallbacks.
public static class DiscordPresence {
    // Discord application id
    private const long ApplicationId = 0L;
    private const string LargeImage = "celeste_ranked_rpc_logo";

    // the names are player-chosen, so fields are cut to this length
    private const int MaxFieldBytes = 127;

    /// <summary>
    /// With the Auto setting, presence follows Everest's own rich presence setting.
    /// </summary>
    private static bool Wanted => CelesteRankedModule.Settings.DiscordPresenceMode switch {
        DiscordPresenceMode.On => true,
        DiscordPresenceMode.Off => false,
        _ => CoreModule.Settings.DiscordRichPresence, // Auto: Everest's setting
    };

    private static Discord.Discord? _discord;
    /// <summary>
    /// Set only when TryStart throws and never cleared, so no reconnect is tried until the game
    /// restarts.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// The last values sent; they are reset to empty on connect and disconnect so the next Publish
    /// always sends.
    /// </summary>
    private static string _lastDetails = "", _lastState = "", _lastSmallImage = "";
    /// <summary>
    /// MinValue lets the first publish pass the interval check at once.
    /// </summary>
    private static DateTime _lastPublishedAt = DateTime.MinValue;

    // presence updates are rate limited, so at most one goes out per interval
    private const double MinPublishIntervalSeconds = 4.0;
    /// <summary>
    /// Captured once when the class initializes, so every activity shares one start time and the
    /// elapsed timer doesn't restart with each update.
    /// </summary>
    private static readonly long SessionStartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Records that this class disposed Everest's instance, so RestoreEverest recreates only what
    /// was taken.
    /// </summary>
    private static bool _suppressedEverest;
    /// <summary>
    /// Everest's private presence method is found by reflection; if it isn't found this stays null
    /// and the restore skips the update call.
    /// </summary>
    private static readonly MethodInfo? EverestUpdatePresence = typeof(Everest.DiscordSDK)
        .GetMethod("UpdatePresence", BindingFlags.NonPublic | BindingFlags.Instance);

    public static void Tick() {
        if (!CelesteRankedModule.IsRankedInstance) {
            Stop();
            return;
        }

        // Everest's own presence stays off on a ranked instance even when this
        // one is off, so turning it off doesn't hand control back.
        SuppressEverest();

        // Disconnect rather than Stop, so Everest's presence stays suppressed while this one is
        // off.
        if (!Wanted) {
            Disconnect();
            return;
        }
        if (_failed) return;

        if (_discord == null && !TryStart()) return;

        // Publish runs before RunCallbacks so the result callback from this tick's update can
        // arrive in the same tick.
        Publish();
        try {
            _discord!.RunCallbacks();
        } catch (Exception e) {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[Discord] Callbacks failed, dropping presence: {e.Message}");
            // Stop also hands presence back to Everest, but _failed stays false, so the next
            // ranked Tick suppresses Everest again and reconnects.
            Stop();
        }
    }

    public static void Stop() {
        Disconnect();
        RestoreEverest();
    }

    private static void Disconnect() {
        if (_discord != null) {
            try {
                _discord.Dispose();
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[Discord] Dispose failed: {e.Message}");
            }
            _discord = null;
            _lastDetails = _lastState = _lastSmallImage = "";
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Discord] Rich presence stopped.");
        }
    }

    // disposes Everest's own SDK component whenever one exists
    private static void SuppressEverest() {
        // Runs on every ranked Tick, so any Everest instance that appears later is disposed on the
        // next tick.
        if (Everest.DiscordSDK.Instance == null) return;
        Everest.DiscordSDK.Instance.Dispose();
        _suppressedEverest = true;
        Logger.Log(LogLevel.Info, "CelesteRanked", "[Discord] Took over from Everest's rich presence.");
    }

    private static void RestoreEverest() {
        if (!_suppressedEverest) return;
        _suppressedEverest = false;
        // The flag is cleared before these checks, so a restore skipped because Everest's setting
        // is off or the game is headless is not tried again.
        if (!CoreModule.Settings.DiscordRichPresence || Everest.Flags.IsHeadless) return;
        var sdk = Everest.DiscordSDK.CreateInstance();
        if (sdk == null) return;
        EverestUpdatePresence?.Invoke(sdk, new object[1]);
        Logger.Log(LogLevel.Info, "CelesteRanked", "[Discord] Handed rich presence back to Everest.");
    }

    private static bool TryStart() {
        try {
            // NoRequireDiscord is passed so a missing Discord client makes the constructor throw
            // instead of starting Discord.
            _discord = new Discord.Discord(ApplicationId, (UInt64)Discord.CreateFlags.NoRequireDiscord);
            _lastDetails = _lastState = _lastSmallImage = "";
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Discord] Rich presence connected.");
            return true;
        } catch (Exception e) {
            // the constructor throws when the SDK can't start; give up for the
            // rest of the session instead of retrying every tick
            _failed = true;
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Discord] Rich presence unavailable: {e.Message}");
            return false;
        }
    }

    private static void Publish() {
        Describe(out string details, out string state, out int partyNow, out int partyMax);
        var match = CelesteRankedModule.Match;
        string smallImage = RankAssetKey(match?.PlayerTier, match?.PlayerSubTier);

        // nothing changed, or the last publish was too recent
        if (details == _lastDetails && state == _lastState && smallImage == _lastSmallImage) return;
        // The caches aren't updated when a change is held back, so it is retried on later ticks:
        // published at t=0 and changed at t=1, it goes out on the first tick at or after t=4.
        if ((DateTime.UtcNow - _lastPublishedAt).TotalSeconds < MinPublishIntervalSeconds) return;
        _lastPublishedAt = DateTime.UtcNow;
        _lastDetails = details;
        _lastState = state;
        _lastSmallImage = smallImage;

        var activity = new Discord.Activity {
            Details = Clamp(details),
            State = Clamp(state),
            Timestamps = { Start = SessionStartedAt },
            Assets = {
                LargeImage = LargeImage,
                LargeText = "Celeste Ranked",
                SmallImage = smallImage,
                SmallText = RankIcon.Label(match?.PlayerTier, match?.PlayerSubTier),
            },
        };

        // Only the lobby branch of Describe sets a maximum, so the party size shows only in
        // lobbies.
        if (partyMax > 0) {
            activity.Party.Size.CurrentSize = partyNow;
            activity.Party.Size.MaxSize = partyMax;
        }

        // The update is asynchronous and its result arrives through RunCallbacks, where a
        // rejection is only logged.
        _discord!.GetActivityManager().UpdateActivity(activity, result => {
            if (result != Discord.Result.Ok)
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[Discord] Presence rejected: {result}");
        });
    }

    // who the player is, and what they are doing
    private static void Describe(out string details, out string state, out int partyNow, out int partyMax) {
        var match = CelesteRankedModule.Match;
        var lobby = CelesteRankedModule.Lobby;
        partyNow = 0;
        partyMax = 0;
        details = Who(match);

        // A replay takes precedence over a lobby, and a lobby over a match.
        if (ReplayPlayer.IsPlaying) {
            state = "Watching Replay";
            return;
        }
        if (lobby?.LobbyId != null) {
            partyNow = lobby.Participants.Count;
            partyMax = lobby.MaxPlayers;
            state = lobby.Stage switch {
                LobbyFsm.RaceStage.Generating => "Loading Lobby...",
                LobbyFsm.RaceStage.Countdown or LobbyFsm.RaceStage.Active => "Racing in Lobby",
                _ => "In Lobby",
            };
            return;
        }
        // A null match, or a state not listed here, falls through to "In Menus".
        if (match?.State is MatchState matchState) switch (matchState) {
            case MatchState.Queuing:
                state = "In Queue";
                return;
            case MatchState.Generating:
                state = "Loading Match...";
                return;
            case MatchState.Countdown:
            case MatchState.Active:
            case MatchState.Finishing:
                state = InMatch(match);
                return;
            case MatchState.Results:
                state = "Viewing Match Results";
                return;
        }
        state = "In Menus";
    }

    private static string InMatch(MatchFsm match) {
        string s = "In a Match";
        if (match.TotalRooms > 0)
            s += $" | {match.RoomsCompleted}/{match.TotalRooms} rooms";
        // For 3 of 10 rooms and one death this gives "In a Match | 3/10 rooms | 1 death"; with
        // TotalRooms at 0 the rooms part is left out.
        s += match.Deaths == 1 ? " | 1 death" : $" | {match.Deaths} deaths";
        return s;
    }

    // name, rank label, elo and leaderboard place
    private static string Who(MatchFsm? match) {
        string? name = match?.PlayerName;
        if (string.IsNullOrEmpty(name))
            return "Celeste Ranked";

        // Gives text such as "Name: Label - 1500 (#12)", with "???" standing in for a missing elo
        // or leaderboard place.
        string tier = RankIcon.Label(match!.PlayerTier, match.PlayerSubTier);
        string elo = match.PlayerElo?.ToString() ?? "???";
        string rank = match.PlayerRank is int r ? $"#{r}" : "#???";
        return $"{name}: {tier} - {elo} ({rank})";
    }

    /// <summary>
    /// A null tier maps to the unranked image, Moonberry ignores the sub-tier, and any other tier
    /// is lowercased, so "Gold" with sub-tier "2" gives "rank_gold_2".
    /// </summary>
    private static string RankAssetKey(string? tier, string? subTier) =>
        tier switch {
            null => "rank_unranked",
            "Moonberry" => "rank_moonberry",
            _ => $"rank_{tier.ToLowerInvariant()}_{subTier}",
        };

    /// <summary>
    /// Keeps the first 127 characters of a longer value.
    /// </summary>
    private static string Clamp(string value) =>
        value.Length <= MaxFieldBytes ? value : value.Substring(0, MaxFieldBytes);
}
