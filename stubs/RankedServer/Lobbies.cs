// Stand-in for the match server: custom lobbies (create, join by code, start, maps, finish, standings, history).
using Celeste.Mod.CelesteRanked.Net;

static partial class Server
{
    private const int ReadyTimeoutMs = 60_000, CountdownMs = 3000, NextMapDelayMs = 5000;

    private static bool HandleLobby(Player me, WsEnvelope e)
    {
        if (!e.Type.StartsWith("lobby.")) return false;
        var lobbyId = e.Payload?.ValueKind == System.Text.Json.JsonValueKind.Object ? P<C2S_LobbyPreviewRequestPayload>(e).LobbyId : null; // any payload's lobbyId
        var named = Lobbies.GetValueOrDefault(lobbyId ?? "");
        switch (e.Type)
        {
            case "lobby.create":
            {
                var s = P<C2S_LobbyCreatePayload>(e);
                MapRec seeded = null;
                string refused = s.MapSource == "custom" ? s.MapSettings?.Maps is { Length: > 0 } ? null : "Pick at least one map"
                    : s.MapSettings?.Seeded == true && !Maps.TryGetValue(s.MapSettings.MapCode ?? "", out seeded) ? "Unknown map code" : null;
                if (refused != null)
                {
                    Error(me, e.Type, "LOBBY_SETTINGS", refused);
                    break;
                }
                if (me.Lobby != null) LeaveLobby(me, true);
                Queue.Remove(me);
                var l = new Lobby { Id = NewId("l-"), Code = "RM-" + RandomCode(5), Host = me, S = s, Seeded = seeded };
                Lobbies[l.Id] = l;
                Join(l, me);
                me.Send("lobby.created", new S2C_LobbyCreatedPayload(l.Id, l.Code));
                break;
            }
            case "lobby.list_request":
                me.Send("lobby.list_data", new S2C_LobbyListDataPayload(Lobbies.Values
                    .Where(l => l.S.Visibility == "public" && l.Status == "waiting" && l.Members.Count > 0)
                    .Select(l => new LobbyListEntry(l.Id, l.Code, l.Host.Username, l.S.MapSource, l.Members.Count, l.S.MaxPlayers)).ToArray()));
                break;
            case "lobby.join":
            {
                var code = P<C2S_LobbyJoinPayload>(e).Code;
                var l = Lobbies.Values.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase) && x.Members.Count > 0);
                string refused = l == null ? "No lobby with that code" : l.Banned.Contains(me.Id) ? "You are banned from this lobby"
                    : l.Status != "waiting" ? "That lobby has already started" : l.Members.Count >= l.S.MaxPlayers && !l.Members.Contains(me) ? "That lobby is full" : null;
                if (refused != null)
                {
                    Error(me, e.Type, "LOBBY_JOIN_REFUSED", refused);
                    break;
                }
                if (me.Lobby != null && me.Lobby != l) LeaveLobby(me, true);
                Queue.Remove(me);
                l.Send("lobby.player_joined", new S2C_LobbyPlayerJoinedPayload(me.Id, me.Username));
                Join(l, me);
                me.Send("lobby.joined", new S2C_LobbyJoinedPayload(State(l)));
                break;
            }
            case "lobby.preview_request" or "lobby.detail_request" or "lobby.standings_request" or "lobby.map_results_request" or "lobby.player_mods_request"
                or "lobby.replay_upload_request" or "lobby.replay_uploaded" or "lobby.replay_download_request" when named == null:
                Error(me, e.Type, "LOBBY_NOT_FOUND", "No such lobby");
                break;
            case "lobby.preview_request":
                me.Send("lobby.preview_data", new S2C_LobbyPreviewDataPayload(State(named)));
                break;
            case "lobby.detail_request":
            {
                var l = named;
                me.Send("lobby.detail_data", new S2C_LobbyDetailDataPayload(l.Id, l.Code, l.Status, l.S.RaceType, Iso(l.CompletedAt), TotalMaps(l),
                    l.Everyone.Count, l.Host.Id, l.Host.Username, l.S.Visibility, l.S.MapSource, l.S.FinishType, (int?)l.S.FinishTimeoutSeconds,
                    l.S.ReplaysEnabled, l.S.MaxPlayers,
                    l.Maps.Select(lm => new LobbyDetailMapSummary(lm.Index, lm.Label, lm.Map?.Code, Winner(lm)?.Username, lm.Skipped)).ToArray(),
                    l.S.RequiredMods ?? [], (l.S.RequiredMods ?? []).Select(m => m.Name).ToArray()));
                break;
            }
            case "lobby.standings_request":
                me.Send("lobby.standings_data", new S2C_LobbyStandingsDataPayload(named.Id, Standings(named)));
                break;
            case "lobby.map_results_request":
            {
                int index = P<C2S_LobbyMapResultsRequestPayload>(e).MapIndex;
                if (named.Maps.ElementAtOrDefault(index) is { } lm)
                    me.Send("lobby.map_results_data", new S2C_LobbyMapResultsDataPayload(named.Id, index, lm.Label, lm.Map?.Code, Results(named, lm)));
                else Error(me, e.Type, "LOBBY_NOT_FOUND", "No such map");
                break;
            }
            case "lobby.player_mods_request":
            {
                var who = Find(P<C2S_LobbyPlayerModsRequestPayload>(e).PlayerId);
                if (who != null) me.Send("lobby.player_mods_data", new S2C_LobbyPlayerModsDataPayload(named.Id, who.Id, who.Username, who.Mods));
                else Error(me, e.Type, "PLAYER_NOT_FOUND", "No such player");
                break;
            }
            case "lobby.history_request":
            {
                var p = P<C2S_LobbyHistoryRequestPayload>(e);
                var who = Find(p.PlayerId);
                var played = Enumerable.Reverse(who?.Lobbies ?? []).Where(l => l.Maps.Count > 0).ToList();
                var rows = Page(played.Select(l =>
                {
                    var mine = Standings(l).FirstOrDefault(s => s.PlayerId == who.Id);
                    return new PlayerLobbySummary(l.Id, l.Code, l.Status, l.S.RaceType, Iso(l.CompletedAt), TotalMaps(l), l.Everyone.Count, mine?.Placement, mine?.TotalPoints);
                }), p.Page, out int pages);
                me.Send("lobby.history_data", new S2C_LobbyHistoryDataPayload(p.PlayerId, rows, Math.Max(1, p.Page ?? 1), played.Count, pages));
                break;
            }
            // Replays go by lobby id, not membership: a player who left still uploads the run it held.
            case "lobby.replay_upload_request":
            {
                var p = P<C2S_LobbyReplayUploadRequestPayload>(e);
                string id = NewReplaySlot();
                me.Send("lobby.replay_upload_url", new S2C_LobbyReplayUploadUrlPayload(p.LobbyId, p.MapIndex, p.Format, $"{me.Conn.Base}/replays/{id}", id));
                break;
            }
            case "lobby.replay_uploaded":
            {
                var p = P<C2S_LobbyReplayUploadedPayload>(e);
                if (named.Maps.ElementAtOrDefault(p.MapIndex)?.Runs.GetValueOrDefault(me) is { } run) run.ReplayId = p.ReplayId;
                break;
            }
            case "lobby.replay_download_request":
            {
                var p = P<C2S_LobbyReplayDownloadRequestPayload>(e);
                var who = Find(p.PlayerId);
                var run = who == null ? null : named.Maps.ElementAtOrDefault(p.MapIndex)?.Runs.GetValueOrDefault(who);
                if (ReplayUrl(me, run) is { } url)
                    me.Send("lobby.replay_download_url", new S2C_LobbyReplayDownloadUrlPayload(p.LobbyId, p.MapIndex, p.PlayerId, url));
                else
                    me.Send("error", new S2C_ErrorPayload("MATCH_NOT_FOUND", "No replay uploaded (yet)", e.Type, $"lobby:{p.LobbyId}:{p.MapIndex}", p.PlayerId));
                break;
            }
            default:
                if (me.Lobby == null || (lobbyId != null && lobbyId != me.Lobby.Id)) Error(me, e.Type, "LOBBY_NOT_FOUND", "Not in that lobby");
                else HandleOwnLobby(me, me.Lobby, e);
                break;
        }
        return true;
    }

    /// <summary>Messages about the lobby the player is in, and the race on its current map.</summary>
    private static void HandleOwnLobby(Player me, Lobby l, WsEnvelope e)
    {
        var lm = l.Cur;
        var run = lm?.Runs.GetValueOrDefault(me);
        bool host = me == l.Host;
        switch (e.Type)
        {
            case "lobby.leave":
                LeaveLobby(me, true);
                break;
            case "lobby.ban":
            {
                var target = l.Members.Find(p => p.Id == P<C2S_LobbyBanPayload>(e).PlayerId);
                if (!host || target == null || target == me) break;
                l.Banned.Add(target.Id);
                l.Send("lobby.player_banned", new S2C_LobbyPlayerBannedPayload(target.Id, target.Username));
                LeaveLobby(target, false);
                break;
            }
            case "lobby.start":
                if (!host || l.Status != "waiting") break;
                l.Status = "in_progress";
                NextMap(l);
                break;
            case "lobby.map_ready":
                if (run == null) break;
                run.Ready = true;
                CheckReady(l);
                break;
            case "lobby.control":
                break; // the offset at which the player got control; the race clock is the client's
            case "lobby.start_next_map":
                if (!host || lm is not { Over: true, NextQueued: false } || IsLast(l, lm)) break;
                lm.NextQueued = true;
                l.Send("lobby.next_map_countdown", new S2C_LobbyNextMapCountdownPayload(l.Id, Now + NextMapDelayMs));
                Later(NextMapDelayMs, () => { if (l.Cur == lm && l.Members.Count > 0) NextMap(l); });
                break;
            case "lobby.skip_map":
                if (host && lm is { Over: false }) MapOver(l, lm, true);
                break;
            case "lobby.skip_room":
            {
                // Only head-to-head skips wait for the other racer; otherwise the skip is the asker's own.
                var room = P<C2S_LobbySkipRoomPayload>(e).RoomName;
                if (l.S.RaceType != "head_to_head") me.Send("lobby.skip_room_resolved", new S2C_LobbySkipRoomResolvedPayload(l.Id, room, true, false));
                else if (l.SkipOffer == null)
                {
                    l.SkipOffer = (me, room);
                    foreach (var p in l.Members.Where(p => p != me))
                        p.Send("lobby.skip_room_offered", new S2C_LobbySkipRoomOfferedPayload(l.Id, room, me.Username));
                }
                break;
            }
            case "lobby.skip_room_response" or "lobby.skip_room_cancel":
            {
                bool cancel = e.Type == "lobby.skip_room_cancel";
                if (l.SkipOffer is not { } offer || (offer.From == me) != cancel) break;
                l.SkipOffer = null;
                l.Send("lobby.skip_room_resolved", new S2C_LobbySkipRoomResolvedPayload(l.Id, offer.Room, !cancel && P<C2S_LobbySkipRoomResponsePayload>(e).Accept, cancel));
                break;
            }
            case "lobby.room_complete" or "lobby.death" or "lobby.strawberry" when run != null && !lm.Over:
            {
                string eventType = e.Type["lobby.".Length..];
                if (eventType == "room_complete")
                {
                    var p = P<C2S_LobbyRoomCompletePayload>(e);
                    (run.Room, run.Rooms, run.TotalRooms) = (p.RoomName, p.RoomIndex, p.TotalRooms);
                    if (p.CompletedRoom != null) run.Splits.Add(new LobbyRoomSplit(p.CompletedRoom, p.RoomTimeMs));
                }
                else if (eventType == "death") run.Deaths = P<C2S_LobbyDeathPayload>(e).TotalDeaths;
                else run.Berries = P<C2S_LobbyStrawberryPayload>(e).TotalStrawberries;
                foreach (var p in l.Members.Where(p => p != me))
                    p.Send("lobby.opponent_progress", new S2C_LobbyOpponentProgressPayload(l.Id, me.Id, run.Room, run.Rooms, run.TotalRooms, run.Deaths, run.Berries, eventType));
                break;
            }
            case "lobby.finish" when run is { Time: null } && !lm.Over:
                run.Time = P<C2S_LobbyFinishPayload>(e).TimeMs;
                l.Send("lobby.player_finished", new S2C_LobbyPlayerFinishedPayload(l.Id, me.Id, run.Time.Value));
                CheckFinished(l, lm);
                break;
            case "lobby.room_complete" or "lobby.death" or "lobby.strawberry" or "lobby.finish":
                break; // no map running for this player
            default:
                Error(me, e.Type, "UNKNOWN_TYPE", $"{e.Type} is not handled by this server");
                break;
        }
    }

    private static void Join(Lobby l, Player p)
    {
        p.Lobby = l;
        if (!l.Members.Contains(p)) l.Members.Add(p);
        if (!l.Everyone.Contains(p)) { l.Everyone.Add(p); p.Lobbies.Add(l); }
    }

    /// <summary>A member goes (left, banned, disconnected); the host passes to the next member.</summary>
    public static void LeaveLobby(Player me, bool announce)
    {
        var l = me.Lobby;
        me.Lobby = null;
        l.Members.Remove(me);
        if (l.SkipOffer?.From == me) l.SkipOffer = null;
        string newHostId = null;
        if (l.Host == me && l.Members.Count > 0) newHostId = (l.Host = l.Members[0]).Id;
        if (announce || newHostId != null) l.Send("lobby.player_left", new S2C_LobbyPlayerLeftPayload(me.Id, newHostId));
        if (l.Members.Count == 0)
        {
            if (l.Status != "completed") (l.Status, l.CompletedAt) = ("completed", Now);
            return;
        }
        if (l.Cur is { Over: false } lm)
        {
            CheckReady(l);
            CheckFinished(l, lm);
        }
    }

    private static void NextMap(Lobby l)
    {
        var s = l.S.MapSettings;
        var lm = new LobbyMap { Index = l.Maps.Count, ReadyBy = Now + ReadyTimeoutMs };
        if (l.S.MapSource == "custom")
        {
            var map = s.Maps[lm.Index];
            lm.Label = $"{map.Sid} [{(string.IsNullOrEmpty(map.Side) ? "A" : map.Side[..1])}]";
        }
        else
        {
            lm.Map = l.Seeded ?? NewMap(Preset(s.Tier, s.SubTier, s.Dashes, s.Berries, s.ExcludedMaps));
            lm.Label = lm.Map.Code;
        }
        foreach (var p in l.Members) lm.Runs[p] = new Racer(p);
        l.Maps.Add(lm);
        var pr = lm.Map?.Preset;
        l.Send("lobby.generating", new S2C_LobbyGeneratingPayload(l.Id, lm.Index, TotalMaps(l), lm.Label, lm.Map?.Seed, lm.Map?.Code,
            pr?.Tier, pr?.SubTier, pr?.Dashes, pr?.Strawberries, pr?.Length, pr?.Difficulty, 1, 1, 1, s, lm.Map?.Blueprint, pr?.ExcludedMaps, lm.ReadyBy));
        // Whoever is not ready by readyBy is left behind.
        Later(ReadyTimeoutMs, () => { if (!lm.Counting && !lm.Over) CountDown(l, lm, lm.ReadyBy + CountdownMs); });
    }

    private static void CheckReady(Lobby l)
    {
        if (l.Cur is { Counting: false, Over: false } lm && l.Members.All(p => lm.Runs.GetValueOrDefault(p)?.Ready == true))
            CountDown(l, lm, Now + CountdownMs);
    }

    private static void CountDown(Lobby l, LobbyMap lm, long startAt)
    {
        lm.Counting = true;
        l.Send("lobby.countdown_start", new S2C_LobbyCountdownStartPayload(l.Id, startAt));
    }

    /// <summary>first_finish ends the map at the first finish; wait_all when everyone finished or its timeout ran out.</summary>
    private static void CheckFinished(Lobby l, LobbyMap lm)
    {
        int finished = lm.Runs.Values.Count(r => r.Time != null);
        if (finished == 0) return;
        if (l.S.FinishType != "wait_all" || l.Members.All(p => lm.Runs.GetValueOrDefault(p)?.Time != null))
            MapOver(l, lm, false);
        else if (finished == 1 && l.S.FinishTimeoutSeconds is long seconds)
        {
            l.Send("lobby.finish_countdown", new S2C_LobbyFinishCountdownPayload(l.Id, Now + seconds * 1000));
            Later((int)(seconds * 1000), () => MapOver(l, lm, false));
        }
    }

    private static void MapOver(Lobby l, LobbyMap lm, bool skipped)
    {
        if (lm.Over) return;
        lm.Over = true;
        lm.Skipped = skipped;
        var results = Results(l, lm);
        foreach (var r in results) if (Find(r.PlayerId) is { } p) l.Points[p] = l.Points.GetValueOrDefault(p) + (r.Points ?? 0);
        bool last = IsLast(l, lm);
        l.Send("lobby.map_over", new S2C_LobbyMapOverPayload(l.Id, lm.Index, lm.Label, last, skipped, results));
        if (!last) return;
        (l.Status, l.CompletedAt) = ("completed", Now);
        l.Send("lobby.race_over", new S2C_LobbyRaceOverPayload(l.Id, Standings(l)));
    }

    /// <summary>Finishers by time, then the rest; points (points races) count down from the number of racers.</summary>
    private static LobbyMapResultEntry[] Results(Lobby l, LobbyMap lm)
    {
        var order = lm.Runs.Values.OrderBy(r => r.Time ?? long.MaxValue).ToList();
        return order.Select((r, i) => new LobbyMapResultEntry(r.P.Id, r.P.Username, r.Time == null ? null : i + 1, r.Time, r.Deaths, r.Berries,
            l.S.RaceType != "points" ? null : r.Time == null || lm.Skipped ? 0 : order.Count - i, r.Splits.ToArray(), HasReplay(r))).ToArray();
    }

    private static LobbyOverallStandingEntry[] Standings(Lobby l) => l.Everyone
        .OrderByDescending(p => l.Points.GetValueOrDefault(p))
        .Select((p, i) => new LobbyOverallStandingEntry(p.Id, p.Username, l.Points.GetValueOrDefault(p), i + 1)).ToArray();

    private static LobbyState State(Lobby l) => new(l.Id, l.Code, l.S.Visibility, l.Status, l.Host.Id, l.S.MapSource, l.S.MapSettings, l.S.FinishType,
        (int?)l.S.FinishTimeoutSeconds, l.S.ReplaysEnabled, l.S.MaxPlayers, l.S.RaceType, TotalMaps(l), Math.Max(0, l.Maps.Count - 1),
        l.Members.Select(p => new LobbyParticipantInfo(p.Id, p.Username, p == l.Host)).ToArray(),
        l.S.RequiredMods ?? [], (l.S.RequiredMods ?? []).Select(m => m.Name).ToArray());

    private static int TotalMaps(Lobby l) => l.S.MapSource == "custom" ? l.S.MapSettings.Maps.Length : Math.Max(1, l.Maps.Count);
    private static bool IsLast(Lobby l, LobbyMap lm) => l.S.MapSource == "custom" && lm.Index >= l.S.MapSettings.Maps.Length - 1;
    private static Player Winner(LobbyMap lm) => lm.Runs.Values.Where(r => r.Time != null).MinBy(r => r.Time)?.P;
    private static string Iso(long? ms) => ms == null ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).ToString("O");
}
