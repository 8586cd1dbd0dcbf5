// Stand-in for the match server: in-memory state, the dispatch of client messages, sign-in, profiles, replays, chat.
using System.Security.Cryptography;
using System.Text;
using Celeste.Mod.CelesteRanked.Net;

static partial class Server
{
    /// <summary>Every piece of state below is touched only under this lock.</summary>
    public static readonly object Gate = new();
    public static readonly List<Player> Players = [];
    public static readonly Dictionary<string, Player> Tokens = [];
    public static readonly Dictionary<string, (string Secret, Player Player)> Links = [];
    public static readonly Dictionary<string, Match> Matches = [];
    public static readonly Dictionary<string, Lobby> Lobbies = [];
    public static readonly Dictionary<string, MapRec> Maps = [];
    public static readonly Dictionary<string, byte[]> Replays = [], Avatars = [];
    private const int PageSize = 20, GraceSeconds = 60;

    public static readonly (string Tier, string SubTier)[] Ladder =
    [
        ("Berry", "1"), ("Berry", "2"), ("Berry", "3"), ("Bronze", "1"), ("Bronze", "2"), ("Bronze", "3"),
        ("Silver", "1"), ("Silver", "2"), ("Silver", "3"), ("Gold", "1"), ("Gold", "2"), ("Gold", "3"),
        ("Platinum", "1"), ("Platinum", "2"), ("Platinum", "3"), ("Moonberry", "1"),
    ];

    /// <summary>Ladder step of an elo: 100 points a step, 1000 is Bronze 1.</summary>
    public static int Step(int elo) => Math.Clamp((elo - 700) / 100, 0, Ladder.Length - 1);

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static void Log(string s) => Console.WriteLine($"[RankedServer] {s}");
    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];
    private static string RandomCode(int length) => new(Enumerable.Range(0, length).Select(_ => "ABCDEFGHJKMNPQRSTUVWXYZ23456789"[Random.Shared.Next(31)]).ToArray());
    private static void Later(int ms, Action action) => _ = Task.Delay(ms).ContinueWith(_ => { lock (Gate) action(); });
    private static T[] Page<T>(IEnumerable<T> all, int? page, out int totalPages)
    {
        var list = all.ToList();
        totalPages = Math.Max(1, (list.Count + PageSize - 1) / PageSize);
        return list.Skip((Math.Max(1, page ?? 1) - 1) * PageSize).Take(PageSize).ToArray();
    }
    private static Player Find(string id) => Players.Find(p => p.Id == id);

    // ------------------------------------------------------------------ account link

    public static (string Code, string Secret) StartLink()
    {
        string code = RandomCode(8), secret = Guid.NewGuid().ToString("N");
        Links[code] = (secret, null);
        return (code, secret);
    }

    /// <summary>The link page was opened: a new account with a token for the waiting game.</summary>
    public static Player CompleteLink(string code)
    {
        code = code.Replace("-", "");
        if (!Links.TryGetValue(code, out var link) || link.Player != null) return null;
        int n = Players.Count + 1;
        var p = new Player { Id = $"player-{n}", Token = Guid.NewGuid().ToString("N"), Username = $"Player{n}" };
        Players.Add(p);
        Tokens[p.Token] = p;
        Links[code] = (link.Secret, p);
        Log($"linked {p.Id} ({code})");
        return p;
    }

    public static (string Status, string Token) LinkStatus(string code, string secret)
    {
        if (!Links.TryGetValue(code, out var link) || link.Secret != secret) return ("expired", null);
        if (link.Player == null) return ("pending", null);
        Links.Remove(code);
        return ("ready", link.Player.Token);
    }

    // ------------------------------------------------------------------ socket

    public static void Handle(Conn c, string json)
    {
        WsEnvelope env;
        try { env = WsSerializer.Deserialize(json); }
        catch (Exception) { return; }
        if (env?.Type == null) return;
        var me = c.Player;
        if (env.Type != "heartbeat") Log($"<- {env.Type} from {me?.Username ?? "(not signed in)"}");
        try
        {
            if (env.Type == "connect") Connect(c, P<C2S_ConnectPayload>(env));
            else if (me != null && !HandleMatch(me, env) && !HandleLobby(me, env)) HandleOther(me, env);
        }
        catch (Exception e)
        {
            Log($"{env.Type} failed: {e}");
            me?.Send("error", new S2C_ErrorPayload("BAD_REQUEST", e.Message, env.Type));
        }
    }

    private static T P<T>(WsEnvelope e) => WsSerializer.DeserializePayload<T>(e.Payload);

    private static void Error(Player me, string inResponseTo, string code, string message) =>
        me.Send("error", new S2C_ErrorPayload(code, message, inResponseTo));

    private static void Connect(Conn c, C2S_ConnectPayload p)
    {
        if (p.LinkToken == null || !Tokens.TryGetValue(p.LinkToken, out var me))
        {
            c.Send("error", new S2C_ErrorPayload("AUTH_NEEDS_LINK", "Link your account first", "connect"));
            return;
        }
        if (me.Conn != null && me.Conn != c) me.Conn.Replace();
        me.Conn = c;
        c.Player = me;
        me.Mods = p.LoadedMods ?? [];
        me.Suggested ??= string.IsNullOrEmpty(p.DisplayName) ? me.Username : p.DisplayName;

        string activeMatchId = me.Match?.Status == "live" ? me.Match.Id : null;
        if (activeMatchId != null) me.Match.Other(me).Send("match.opponent_reconnected", new S2C_OpponentReconnectedPayload(activeMatchId));
        string known = p.KnownMatchId != null && Matches.TryGetValue(p.KnownMatchId, out var km) && km.Status is "void" or "forfeited" or "complete" or "drawn" ? km.Status : null;
        var exit = me.LobbyExit;
        me.LobbyExit = null;
        var (tier, subTier) = me.Rank;
        me.Violations = Violations(c.Config, p, []);
        string[] lobby = Violations(c.Config, p, p.ExtraKeep ?? []);
        me.Send("connected", new S2C_ConnectedPayload(me.Id, me.Username, me.Elo, tier, subTier, RankOf(me), 0,
            me.Violations.Length == 0, me.Violations, lobby.Length == 0, lobby, me.UsernameConfirmed, me.Suggested, 1, 1, 1, GraceSeconds, activeMatchId, known, exit, me.MapPool));
        me.Send("season.status", new S2C_SeasonStatusPayload(new SeasonCurrent("Season 1", null), null, null, true, true, null, null));
    }

    /// <summary>
    /// The client's mods against the configured whitelist, as it reads them: MISSING:name (a required mod not loaded),
    /// OUTDATED:name (loaded below its minVersion), SETTING:LegacyXNA, and the bare name of a loaded mod that neither
    /// the whitelist nor <paramref name="allowed"/> (a lobby's extra kept mods) names. Everest and the game are no mods to refuse.
    /// </summary>
    private static string[] Violations(IConfiguration config, C2S_ConnectPayload p, string[] allowed)
    {
        var list = config.GetSection("modWhitelist").GetChildren().ToList();
        var mods = p.LoadedMods ?? [];
        return list.Where(e => e["required"] == "true" && !mods.Any(m => m.Name == e["name"])).Select(e => "MISSING:" + e["name"])
            .Concat(list.Where(e => e["minVersion"] != null && mods.Any(m => m.Name == e["name"] && Version.Parse(m.Version) < Version.Parse(e["minVersion"])))
                .Select(e => "OUTDATED:" + e["name"]))
            .Concat(p.LegacyXna ? ["SETTING:LegacyXNA"] : [])
            .Concat(mods.Select(m => m.Name).Where(n => n is not ("Everest" or "Celeste") && !list.Any(e => e["name"] == n) && !allowed.Contains(n)))
            .ToArray();
    }

    public static void Disconnected(Conn c)
    {
        var me = c.Player;
        if (me == null || me.Conn != c) return;
        me.Conn = null;
        Log($"{me.Username} disconnected");
        Queue.Remove(me);
        if (me.Lobby is { } l)
        {
            me.LobbyExit = new PendingLobbyExit(l.Id, "disconnected");
            LeaveLobby(me, true);
        }
        if (me.Match is not { } m) return;
        if (m.Status == "found")
        {
            Abandon(m, me);
            return;
        }
        m.Other(me).Send("match.opponent_disconnected", new S2C_OpponentDisconnectedPayload(m.Id, GraceSeconds));
        Later(GraceSeconds * 1000, () =>
        {
            if (me.Match != m || me.Conn != null) return;
            if (m.Other(me).Conn == null) Void(m, "both_disconnected");
            else End(m, m.Other(me), forfeit: true);
        });
    }

    /// <summary>Ghost frame/event [tag][body] from a racer, to the others of its match or lobby as [tag][idLen][id][body].</summary>
    public static void Relay(Conn c, byte[] frame)
    {
        var me = c.Player;
        if (me == null || frame.Length < 2 || frame[0] is not (1 or 2)) return;
        var to = me.Match?.Status == "live" ? [me.Match.Other(me)] : me.Lobby?.Members.Where(p => p != me).ToList() ?? [];
        if (to.Count == 0) return;
        byte[] id = Encoding.UTF8.GetBytes(me.Id);
        var outFrame = new byte[frame.Length + 1 + id.Length];
        outFrame[0] = frame[0];
        outFrame[1] = (byte)id.Length;
        id.CopyTo(outFrame, 2);
        Buffer.BlockCopy(frame, 1, outFrame, 2 + id.Length, frame.Length - 1);
        foreach (var p in to) p.Conn?.SendBinary(outFrame);
    }

    // ------------------------------------------------------------------ profiles, chat, replays, misc

    private static void HandleOther(Player me, WsEnvelope e)
    {
        switch (e.Type)
        {
            case "heartbeat":
                me.Send("heartbeat.ack", new S2C_HeartbeatAckPayload());
                break;
            case "mods.hashes" or "room.suggest" or "player.report":
                break; // accepted (logged above), nothing to answer
            case "chat.message":
            {
                var p = P<C2S_ChatSendPayload>(e);
                var msg = new S2C_ChatMessagePayload(p.MatchId, p.LobbyId, me.Id, me.Username, p.Text, Now);
                if (p.MatchId != null && Matches.GetValueOrDefault(p.MatchId) is { } m && m.P.Contains(me))
                    foreach (var pl in m.P) pl.Send("chat.message", msg);
                else if (p.LobbyId != null && me.Lobby?.Id == p.LobbyId)
                    me.Lobby.Send("chat.message", msg);
                break;
            }
            case "leaderboard.request":
            {
                var p = P<C2S_LeaderboardRequestPayload>(e);
                var rows = Players
                    .Where(pl => (p.Tier == null || pl.Rank.Tier == p.Tier) && (p.Search == null || pl.Username.Contains(p.Search, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(pl => pl.Elo)
                    .Select(pl =>
                    {
                        int played = pl.Wins + pl.Losses + pl.Draws + pl.Forfeits;
                        return new LeaderboardEntry(RankOf(pl), new LeaderboardPlayer(pl.Id, pl.Username, pl.Country, pl.Elo, pl.Rank.Tier, pl.Rank.SubTier,
                            pl.Wins, pl.Losses, pl.Draws, pl.Forfeits), played == 0 ? 0f : (float)pl.Wins / played);
                    });
                var entries = Page(rows, p.Page, out int pages);
                me.Send("leaderboard.data", new S2C_LeaderboardDataPayload(entries, Math.Max(1, p.Page ?? 1), pages));
                break;
            }
            case "profile.request":
            {
                var p = P<C2S_ProfileRequestPayload>(e);
                var who = p.PlayerId != null ? Find(p.PlayerId)
                    : p.Username != null ? Players.Find(pl => string.Equals(pl.Username, p.Username, StringComparison.OrdinalIgnoreCase)) : me;
                if (who == null) Error(me, e.Type, "PLAYER_NOT_FOUND", "No such player");
                else me.Send("profile.data", Profile(who, me));
                break;
            }
            case "profile.username_check":
            {
                var name = P<C2S_UsernameCheckPayload>(e).Username;
                me.Send("profile.username_availability", new S2C_UsernameAvailabilityPayload(name, UsernameOk(me, name, out var reason), reason));
                break;
            }
            case "profile.set_username":
            {
                var name = P<C2S_SetUsernamePayload>(e).Username;
                if (!UsernameOk(me, name, out var reason))
                {
                    Error(me, e.Type, "USERNAME_" + reason.ToUpperInvariant(), $"That username is {reason}");
                    break;
                }
                me.Username = name;
                me.UsernameConfirmed = true;
                me.Send("profile.username_set", new S2C_UsernameSetPayload(name, Now));
                break;
            }
            case "profile.set_pronouns":
                me.Pronouns = P<C2S_SetPronounsPayload>(e).Pronouns;
                me.Send("profile.data", Profile(me, me));
                break;
            case "profile.set_country":
                me.Country = P<C2S_SetCountryPayload>(e).Country;
                me.Send("profile.data", Profile(me, me));
                break;
            case "profile.set_map_pool":
                me.MapPool = P<C2S_SetMapPoolPayload>(e).Excluded ?? [];
                break;
            case "profile.avatar_link_request":
                // The link takes a PUT of a PNG frame (the stand-in's avatar editor).
                me.Send("profile.avatar_link", new S2C_AvatarLinkPayload($"{me.Conn.Base}/avatar/{me.Token}", Now + 3600_000));
                break;
            case "player.matches_request":
            {
                var p = P<C2S_PlayerMatchesRequestPayload>(e);
                var who = Find(p.PlayerId);
                var rows = Page(Enumerable.Reverse(who?.Matches ?? []).Select(m => Summary(m, who)), p.Page, out int pages);
                me.Send("player.matches_data", new S2C_PlayerMatchesDataPayload(p.PlayerId, rows, Math.Max(1, p.Page ?? 1), pages));
                break;
            }
            case "achievement.flag":
            {
                var flag = P<C2S_AchievementFlagPayload>(e).Flag;
                me.Achievements[flag] = me.Achievements.GetValueOrDefault(flag) + 1;
                me.Send("achievement.unlocked", new S2C_AchievementsUnlockedPayload([new AchievementCount(flag, me.Achievements[flag])]));
                break;
            }
            case "achievement.time":
            {
                var p = P<C2S_AchievementTimePayload>(e);
                if (!me.Bests.TryGetValue(p.Achievement, out var best) || p.TimeMs < best) me.Bests[p.Achievement] = p.TimeMs;
                break;
            }
            case "map.lookup":
            {
                var code = P<C2S_MapLookupPayload>(e).Code;
                me.Send("map.params", Maps.GetValueOrDefault(code ?? "") is { } map
                    ? new S2C_MapParamsPayload(code, map.Seed, map.Preset, map.Blueprint, null)
                    : new S2C_MapParamsPayload(code, null, null, null, "Unknown map code"));
                break;
            }
            case "map.blueprint":
            {
                // The first blueprint of a map is kept, so the map can be rebuilt from its code.
                var p = P<C2S_MapBlueprintPayload>(e);
                var map = p.MatchId != null ? Matches.GetValueOrDefault(p.MatchId)?.Map
                    : Lobbies.GetValueOrDefault(p.LobbyId ?? "")?.Maps.ElementAtOrDefault(p.MapIndex ?? -1)?.Map;
                if (map != null) map.Blueprint ??= p.Blueprint;
                break;
            }
            default:
                Error(me, e.Type, "UNKNOWN_TYPE", $"{e.Type} is not handled by this server");
                break;
        }
    }

    private static int RankOf(Player p) => 1 + Players.Count(o => o.Elo > p.Elo);

    private static bool UsernameOk(Player me, string name, out string reason)
    {
        reason = name is not { Length: >= 3 and <= 20 } || !name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_') ? "invalid"
            : Players.Any(p => p != me && string.Equals(p.Username, name, StringComparison.OrdinalIgnoreCase)) ? "taken" : null;
        return reason == null;
    }

    private static S2C_ProfileDataPayload Profile(Player p, Player viewer)
    {
        var (tier, subTier) = p.Rank;
        int total = p.Wins + p.Losses + p.Draws + p.Forfeits;
        ProfileHeadToHead h2h = null;
        if (p != viewer)
        {
            var shared = viewer.Matches.Where(m => m.Other(viewer) == p && m.Status != "void").ToList();
            int w = shared.Count(m => m.WinnerId == viewer.Id), d = shared.Count(m => m.Status == "drawn");
            h2h = new ProfileHeadToHead(w, shared.Count - w - d, d, shared.Count);
        }
        return new S2C_ProfileDataPayload(p.Id, p.Username, p.Country, p.Pronouns, p.Elo, tier, subTier, RankOf(p), p.PeakElo, 0, null,
            p.Wins, p.Losses, p.Draws, p.Forfeits, total == 0 ? 0f : (float)p.Wins / total, h2h,
            Enumerable.Reverse(p.Matches).Take(10).Select(m => Summary(m, p)).ToArray(), p.Streak, p.BestStreak,
            p.Avatar == null ? null : new ProfileAvatar(p.Avatar, [], null, null, null), null,
            p.Achievements.Keys.ToArray(), p.Bests.Select(b => new AchievementBest(b.Key, b.Value)).ToArray(),
            p.Achievements.Select(a => new AchievementCount(a.Key, a.Value)).ToArray(), p.MapPool);
    }

    private static ProfileMatchSummary Summary(Match m, Player p) => new(m.Id, m.Other(p).Id, m.Other(p).Username,
        m.Status == "void" ? "void" : m.Status == "drawn" ? "draw" : m.WinnerId == p.Id ? "win" : "loss",
        m.ForfeiterId != null, m.Of(p).Time, m.CompletedAt);

    private static MatchDetailPlayer DetailPlayer(Match m, int i) =>
        new(m.P[i].Id, m.P[i].Username, m.EloBefore[i], m.CompletedAt == null ? null : m.EloAfter[i], m.R[i].Time, m.P[i].MapPool);

    public static bool PutReplay(string id, byte[] bytes)
    {
        if (!Replays.ContainsKey(id)) return false;
        Replays[id] = bytes;
        return true;
    }

    public static bool PutAvatar(string token, byte[] png)
    {
        if (!Tokens.TryGetValue(token, out var p)) return false;
        string hash = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
        Avatars[hash] = png;
        p.Avatar = [hash];
        return true;
    }

    private static string NewReplaySlot()
    {
        string id = NewId("r");
        Replays[id] = null;
        return id;
    }

    private static bool HasReplay(Racer r) => r?.ReplayId is { } id && Replays.GetValueOrDefault(id) != null;

    /// <summary>The uploaded replay of a racer, as a download URL, or null while there is none.</summary>
    private static string ReplayUrl(Player me, Racer r) => HasReplay(r) ? $"{me.Conn.Base}/replays/{r.ReplayId}" : null;
}
