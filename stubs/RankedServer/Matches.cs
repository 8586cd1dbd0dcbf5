// Stand-in for the match server: the ranked queue and 1v1 matches (found, ready, start, progress, result, over).
using System.Security.Cryptography;
using System.Text;
using Celeste.Mod.CelesteRanked.Net;

static partial class Server
{
    public static readonly List<Player> Queue = [];

    private static bool HandleMatch(Player me, WsEnvelope e)
    {
        switch (e.Type)
        {
            case "queue.join":
                if (me.Match != null || me.Lobby != null)
                {
                    Error(me, e.Type, "ALREADY_BUSY", "Leave your match or lobby first");
                    break;
                }
                if (me.Violations.Length > 0)
                {
                    Error(me, e.Type, "WHITELIST_VIOLATION", "Your mods don't match ranked: " + string.Join(", ", me.Violations));
                    break;
                }
                if (!Queue.Contains(me)) Queue.Add(me);
                me.Send("queue.joined", new S2C_QueueJoinedPayload(Queue.Count,
                    Ladder.Select(r => r.Tier).Distinct().Select(t => new TierEloMultiplier(t, 100, 100)).ToArray()));
                while (Queue.Count >= 2) Pair(Queue[0], Queue[1]);
                break;
            case "queue.leave":
                Queue.Remove(me);
                me.Send("queue.left", new S2C_QueueLeftPayload());
                break;
            case "queue.tier":
            {
                var p = P<C2S_QueueTierPayload>(e);
                (me.PickTier, me.PickSubTier) = (p.Tier, p.SubTier);
                break;
            }
            case "queue.stats_request":
                me.Send("queue.stats", new S2C_QueueStatsPayload(Queue.Count,
                    Queue.GroupBy(p => p.Rank.Tier).Select(g => new QueueTierCount(g.Key, g.Count())).ToArray(), Queue.Contains(me)));
                break;
            case "match.detail_request":
            {
                var id = P<C2S_MatchDetailRequestPayload>(e).MatchId;
                if (Matches.GetValueOrDefault(id ?? "") is not { } m)
                {
                    me.Send("error", new S2C_ErrorPayload("MATCH_NOT_FOUND", "No such match", e.Type, id));
                    break;
                }
                var rooms = m.R[0].Splits.Concat(m.R[1].Splits).Select(s => s.RoomName).Distinct().Select(room => new MatchDetailRoom(room,
                    m.R[0].Splits.Find(s => s.RoomName == room)?.TimeMs, m.R[1].Splits.Find(s => s.RoomName == room)?.TimeMs, m.Skipped.Contains(room)));
                me.Send("match.detail", new S2C_MatchDetailDataPayload(m.Id, m.CompletedAt, m.WinnerId, m.ForfeiterId, m.Map.Code,
                    DetailPlayer(m, 0), DetailPlayer(m, 1), rooms.ToArray(), HasReplay(m.R[0]), HasReplay(m.R[1])));
                break;
            }
            case "replay.upload_request":
            {
                var p = P<C2S_ReplayUploadRequestPayload>(e);
                string id = NewReplaySlot();
                me.Send("replay.upload_url", new S2C_ReplayUploadUrlPayload(p.MatchId, p.Format, $"{me.Conn.Base}/replays/{id}", id));
                break;
            }
            case "match.replay_uploaded":
            {
                var p = P<C2S_ReplayUploadedPayload>(e);
                if (Matches.GetValueOrDefault(p.MatchId ?? "") is { } m && m.P.Contains(me)) m.Of(me).ReplayId = p.ReplayId;
                break;
            }
            case "replay.download_request":
            {
                var p = P<C2S_ReplayDownloadRequestPayload>(e);
                var m = Matches.GetValueOrDefault(p.MatchId ?? "");
                var who = m?.P.FirstOrDefault(pl => pl.Id == p.PlayerId);
                if (ReplayUrl(me, who == null ? null : m.Of(who)) is { } url)
                    me.Send("replay.download_url", new S2C_ReplayDownloadUrlPayload(p.MatchId, p.PlayerId, url));
                else
                    me.Send("error", new S2C_ErrorPayload("MATCH_NOT_FOUND", "No replay uploaded (yet)", e.Type, p.MatchId, p.PlayerId));
                break;
            }
            case "match.leave_results":
            {
                var id = P<C2S_LeaveResultsPayload>(e).MatchId;
                if (Matches.GetValueOrDefault(id ?? "") is { } m && m.P.Contains(me))
                    m.Other(me).Send("match.opponent_left_results", new S2C_OpponentLeftResultsPayload(m.Id, me.Username));
                break;
            }
            default:
                if (!e.Type.StartsWith("match.")) return false;
                HandleLiveMatch(me, e);
                break;
        }
        return true;
    }

    /// <summary>Messages about the match the player is in now; anything for another match id is refused.</summary>
    private static void HandleLiveMatch(Player me, WsEnvelope e)
    {
        var m = me.Match;
        if (m == null || P<C2S_MatchAbandonPayload>(e)?.MatchId != m.Id) // any payload's matchId
        {
            Error(me, e.Type, "MATCH_NOT_FOUND", "Not in that match");
            return;
        }
        var other = m.Other(me);
        var r = m.Of(me);
        switch (e.Type)
        {
            case "match.ack":
                break;
            case "match.ready":
                r.Ready = true;
                if (m.Status == "found" && m.R.All(x => x.Ready))
                {
                    m.Status = "live";
                    m.StartAt = Now + 3000;
                    foreach (var p in m.P) p.Send("match.start", new S2C_MatchStartPayload(m.Id, m.StartAt));
                }
                break;
            case "match.abandon":
                if (m.Status == "found") Abandon(m, me);
                else End(m, other, forfeit: true);
                break;
            case "match.room_complete":
            {
                var p = P<C2S_RoomCompletePayload>(e);
                (r.Rooms, r.TotalRooms) = (p.RoomIndex, p.TotalRooms);
                if (p.CompletedRoom != null) r.Splits.Add(new LobbyRoomSplit(p.CompletedRoom, p.RoomTimeMs));
                Progress(m, me, "room_complete");
                break;
            }
            case "match.death":
                r.Deaths = P<C2S_DeathPayload>(e).TotalDeaths;
                Progress(m, me, "death");
                break;
            case "match.strawberry":
                r.Berries = P<C2S_StrawberryPayload>(e).TotalStrawberries;
                Progress(m, me, "strawberry");
                break;
            case "match.result":
            {
                // The first finisher wins.
                var p = P<C2S_MatchResultPayload>(e);
                r.Time = p.TimeMs;
                r.Deaths = p.Deaths;
                r.Berries = p.Strawberries;
                other.Send("match.opponent_finished", new S2C_OpponentFinishedPayload(m.Id, p.TimeMs, Now - m.StartAt));
                End(m, me, forfeit: false);
                break;
            }
            case "match.forfeit":
                other.Send("match.opponent_forfeited", new S2C_OpponentForfeitedPayload(m.Id));
                End(m, other, forfeit: true);
                break;
            case "match.draw_offer":
                m.DrawOfferBy = me;
                other.Send("match.draw_offered", new S2C_DrawOfferedPayload(m.Id));
                break;
            case "match.draw_response":
                if (m.DrawOfferBy != other) break;
                m.DrawOfferBy = null;
                if (P<C2S_DrawResponsePayload>(e).Accept) End(m, null, forfeit: false);
                else other.Send("match.draw_declined", new S2C_DrawDeclinedPayload(m.Id));
                break;
            case "match.skip_room_request":
            {
                var p = P<C2S_SkipRoomRequestPayload>(e);
                string refused = m.Skipped.Contains(p.RoomName) ? "already_skipped" : m.SkipOffer != null ? "offer_pending" : null;
                if (refused != null)
                {
                    me.Send("match.skip_room_refused", new S2C_SkipRoomRefusedPayload(m.Id, p.RoomIndex, refused));
                    break;
                }
                m.SkipOffer = (me, p.RoomIndex, p.RoomName);
                other.Send("match.skip_room_offered", new S2C_SkipRoomOfferedPayload(m.Id, p.RoomIndex, p.RoomName, me.Username));
                break;
            }
            case "match.skip_room_response" or "match.skip_room_cancel":
            {
                bool cancel = e.Type == "match.skip_room_cancel";
                if (m.SkipOffer is not { } offer || (offer.From == me) != cancel) break;
                bool accepted = !cancel && P<C2S_SkipRoomResponsePayload>(e).Accept;
                m.SkipOffer = null;
                if (accepted) m.Skipped.Add(offer.Room);
                foreach (var p in m.P) p.Send("match.skip_room_resolved", new S2C_SkipRoomResolvedPayload(m.Id, offer.RoomIndex, offer.Room, accepted, cancel));
                break;
            }
            default:
                Error(me, e.Type, "UNKNOWN_TYPE", $"{e.Type} is not handled by this server");
                break;
        }
    }

    private static void Progress(Match m, Player me, string eventType)
    {
        var r = m.Of(me);
        m.Other(me).Send("match.opponent_progress", new S2C_OpponentProgressPayload(m.Id, r.Rooms, r.TotalRooms, r.Deaths, r.Berries, eventType));
    }

    public static MatchPreset Preset(string tier, string subTier, string dashes, string berries, string[] excluded)
    {
        int step = Array.FindIndex(Ladder, r => r.Tier == tier && (tier == "Moonberry" || r.SubTier == subTier));
        return new MatchPreset(tier, subTier, dashes ?? "One", berries ?? "Low", "Medium", $"D{Math.Clamp(step + 1, 1, 15)}", 1, 1, 1,
            excluded is { Length: > 0 } ? excluded : null);
    }

    /// <summary>A new map from a random seed, registered under its code (the client's MatchFsm.ComputeMapCode).</summary>
    public static MapRec NewMap(MatchPreset preset)
    {
        string seed = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
        string canonical = string.Join("|", seed, preset.Tier, preset.SubTier, preset.Dashes, preset.Length, preset.Difficulty,
            preset.PoolVersion.ToString(), preset.ConfigVersion.ToString(), preset.CodeVersion.ToString());
        if (preset.ExcludedMaps is { Length: > 0 } ex) canonical += "|" + string.Join(",", ex);
        ulong v = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        var code = new StringBuilder(8);
        for (int i = 0; i < 8; i++, v /= 31) code.Insert(0, "ABCDEFGHJKMNPQRSTUVWXYZ23456789"[(int)(v % 31)]);
        var map = new MapRec { Code = "CR-" + code, Seed = seed, Preset = preset };
        Maps[map.Code] = map;
        return map;
    }

    /// <summary>The two first in the queue race on a map of the first one's tier pick, else of the lower player's tier.</summary>
    private static void Pair(Player a, Player b)
    {
        Queue.Remove(a);
        Queue.Remove(b);
        var picker = a.PickTier != null ? a : b.PickTier != null ? b : null;
        var (tier, subTier) = picker != null ? (picker.PickTier, picker.PickSubTier ?? "1") : (a.Elo <= b.Elo ? a : b).Rank;
        var m = new Match
        {
            Id = NewId("m-"), Map = NewMap(Preset(tier, subTier, "One", "Low", a.MapPool.Union(b.MapPool).ToArray())),
            P = [a, b], R = [new Racer(a), new Racer(b)], StartAt = Now + 10_000,
        };
        Matches[m.Id] = m;
        Log($"match {m.Id}: {a.Username} vs {b.Username}, seed {m.Map.Seed}, {m.Map.Code}");
        foreach (var p in m.P)
        {
            var o = m.Other(p);
            p.Match = m;
            p.Send("match.found", new S2C_MatchFoundPayload(m.Id, m.Map.Seed, m.Map.Preset, m.StartAt,
                new OpponentInfo(o.Id, o.Username, o.Elo, o.Rank.Tier, o.Rank.SubTier, o.MapPool), p.Elo));
        }
    }

    /// <summary>Before the start: the match is dropped and the one who stayed goes back into the queue.</summary>
    private static void Abandon(Match m, Player leaver)
    {
        var other = m.Other(leaver);
        m.Status = "abandoned";
        leaver.Match = other.Match = null;
        other.Send("match.abandoned", new S2C_MatchAbandonedPayload(m.Id));
        if (other.Conn == null) return;
        Queue.Add(other);
        while (Queue.Count >= 2) Pair(Queue[0], Queue[1]);
    }

    private static void Void(Match m, string reason)
    {
        m.Status = "void";
        m.CompletedAt = Now;
        foreach (var p in m.P)
        {
            p.Match = null;
            p.Matches.Add(m);
            p.Send("match.void", new S2C_MatchVoidPayload(m.Id, reason));
        }
    }

    /// <summary>Decides the match (winner null = draw), moves elo by K=32 and tells both.</summary>
    private static void End(Match m, Player winner, bool forfeit)
    {
        var (a, b) = (m.P[0], m.P[1]);
        m.Status = winner == null ? "drawn" : forfeit ? "forfeited" : "complete";
        m.CompletedAt = Now;
        m.WinnerId = winner?.Id;
        m.ForfeiterId = forfeit ? m.Other(winner).Id : null;
        double scoreA = winner == null ? 0.5 : winner == a ? 1 : 0;
        int deltaA = (int)Math.Round(32 * (scoreA - 1 / (1 + Math.Pow(10, (b.Elo - a.Elo) / 400.0))));
        for (int i = 0; i < 2; i++)
        {
            var p = m.P[i];
            double score = i == 0 ? scoreA : 1 - scoreA;
            m.EloBefore[i] = p.Elo;
            p.Elo += i == 0 ? deltaA : -deltaA;
            m.EloAfter[i] = p.Elo;
            p.PeakElo = Math.Max(p.PeakElo, p.Elo);
            if (score == 1) { p.Wins++; p.Streak = Math.Max(p.Streak, 0) + 1; }
            else if (score == 0.5) { p.Draws++; p.Streak = 0; }
            else { if (forfeit) p.Forfeits++; else p.Losses++; p.Streak = Math.Min(p.Streak, 0) - 1; }
            p.BestStreak = Math.Max(p.BestStreak, p.Streak);
            p.Match = null;
            p.Matches.Add(m);
        }
        for (int i = 0; i < 2; i++)
        {
            var (p, o) = (m.P[i], m.P[1 - i]);
            var before = Ladder[Step(m.EloBefore[i])];
            var rankUp = Step(p.Elo) > Step(m.EloBefore[i]) ? new RankUp(p.Rank.Tier, p.Rank.SubTier, before.Tier, before.SubTier) : null;
            p.Send("match.over", new S2C_MatchOverPayload(m.Id, m.WinnerId, winner == null ? "draw" : forfeit ? "forfeit" : "finish", forfeit,
                p.Elo - m.EloBefore[i], p.Elo, p.Rank.Tier, p.Rank.SubTier, RankOf(p), o.Elo - m.EloBefore[1 - i], o.Elo, null, m.Map.Code,
                o.Rank.Tier, o.Rank.SubTier, winner == null ? null : m.Of(winner).Time, rankUp));
        }
        Log($"match {m.Id} over: {m.Status}, winner {winner?.Username ?? "-"}");
    }
}
