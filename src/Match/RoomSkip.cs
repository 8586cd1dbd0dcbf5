using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Level = Celeste.Level;

namespace Celeste.Mod.CelesteRanked.Match;

/// <summary>
/// Lets a runner skip a room they're stuck in. In a server match the other
/// runner has to accept before the skip happens. Casual races apply the skip at
/// once. An accepted skip warps the player past the room.
///
/// The client doesn't announce the skip - the server pushes "there's a skip to
/// answer" to whoever didn't ask, and later tells both sides how it was resolved.
/// </summary>
internal static class RoomSkip
{
    /// <summary>
    /// Rooms accepted as skipped in this race. Only Reset clears it, so a skip holds until the next
    /// race, and adding a room twice changes nothing.
    /// </summary>
    private static readonly HashSet<string> _skipped = new();

    // A skip that is done but the game couldn't warp out of the room yet. The
    // warp waits until it can be made. Null when nothing is pending.
    private static string _pendingWarpRoom;
    /// <summary>
    /// Set by EndRace and cleared only by Reset. While it is set, RaceLive is false and offers or
    /// resolutions that arrive late are dropped.
    /// </summary>
    private static bool _raceOver;

    /// <summary>Set when the other runner asked to skip a room; we haven't answered yet.</summary>
    public static string PendingOfferRoom { get; private set; }
    public static string PendingOfferFrom { get; private set; }
    /// <summary>
    /// True only while our own request is out and an answer is expected. Apply, OnRefused, Cancel
    /// and DropPending clear it.
    /// </summary>
    public static bool AwaitingResponse { get; private set; }

    public static bool IsSkipped(string roomName) => _skipped.Contains(roomName);

    public static void Reset()
    {
        _skipped.Clear();
        _lastRoom = "";
        _raceOver = false;
        // This also drops a pending warp, so a skip from the previous race can never warp the
        // player in a new one.
        DropPending();
    }

    /// <summary>The match is over - no skip may apply or warp after this.</summary>
    public static void EndRace()
    {
        // The flag is set before the pending state is dropped, so offer and resolution handlers
        // that run later cannot bring that state back.
        _raceOver = true;
        DropPending();
    }

    private static void DropPending()
    {
        _pendingWarpRoom = null;
        PendingOfferRoom = null;
        PendingOfferFrom = null;
        AwaitingResponse = false;
    }

    private static bool InLobbyRace
    {
        get
        {
            var lobby = CelesteRankedModule.Lobby;
            // Request and Respond send LobbyId, so a lobby without an id doesn't count as a lobby
            // race.
            return lobby != null && lobby.Stage == LobbyFsm.RaceStage.Active && lobby.LobbyId != null;
        }
    }

    /// <summary>A race is on - a server match, a lobby race or a casual race.</summary>
    public static bool RaceLive => !_raceOver
        && (CelesteRankedModule.Match?.State == MatchState.Active || InLobbyRace
            || CasualMode.Racing);

    /// <summary>Whether Start can be read as a skip right now.</summary>
    public static bool CanRequest(string roomName) => RaceLive && !AwaitingResponse
        && PendingOfferRoom == null && !IsSkipped(roomName)
        && RankedSkippableRooms.CanSkip(roomName);

    public static void Request(string roomName)
    {
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Skip] Requesting skip of {roomName}");
        // Casual races have no server to ask - the skip is just yours.
        if (CasualMode.Racing)
        {
            // Casual skips resolve at once as accepted, and the message goes to the casual chat.
            Apply(roomName, accepted: true, cancelled: false, CasualMode.AddSystemMessage);
            return;
        }
        // Lobby races go through the lobby server; only head-to-head ones
        // wait for an answer.
        if (InLobbyRace)
        {
            // Other lobby race types leave this false, so CanRequest and CanCancel don't wait on
            // an answer.
            AwaitingResponse = CelesteRankedModule.Lobby.RaceType == "head_to_head";
            CelesteRankedModule.Client.SendLobbySkipRoom(CelesteRankedModule.Lobby.LobbyId,
                roomName);
            return;
        }
        MatchFsm match = CelesteRankedModule.Match;
        // With no match id nothing is sent and AwaitingResponse stays false, so the runner can ask
        // again.
        if (match?.MatchId == null) return;
        AwaitingResponse = true;
        // The count is sent minus one, so 3 rooms completed sends 2 and none sends -1.
        CelesteRankedModule.Client.SendSkipRoomRequest(match.MatchId,
            match.RoomsCompleted - 1, roomName);
    }

    public static void Respond(bool accept)
    {
        if (PendingOfferRoom == null) return;
        // The offer is cleared before sending, so the prompt closes and a second answer stops at
        // the null check above.
        PendingOfferRoom = null;
        PendingOfferFrom = null;
        if (InLobbyRace)
        {
            CelesteRankedModule.Client.SendLobbySkipRoomResponse(
                CelesteRankedModule.Lobby.LobbyId, accept);
            return;
        }
        string id = CelesteRankedModule.Match?.MatchId;
        if (id != null) CelesteRankedModule.Client.SendSkipRoomResponse(id, accept);
    }

    /// <summary>The asker holding Start again while the other runner is still
    /// deciding.</summary>
    public static bool CanCancel => AwaitingResponse;

    public static void Cancel()
    {
        if (!AwaitingResponse) return;
        AwaitingResponse = false; // the withdraw confirmation comes back as a resolution
        if (InLobbyRace)
        {
            CelesteRankedModule.Client.SendLobbySkipRoomCancel(CelesteRankedModule.Lobby.LobbyId);
            return;
        }
        string id = CelesteRankedModule.Match?.MatchId;
        if (id != null) CelesteRankedModule.Client.SendSkipRoomCancel(id);
    }

    public static void OnLobbyOffered(S2C_LobbySkipRoomOfferedPayload p)
    {
        // Offers for another lobby, or offers that arrive after the race ended, must not raise a
        // prompt.
        if (p.LobbyId != CelesteRankedModule.Lobby.LobbyId || _raceOver) return;
        PendingOfferRoom = p.RoomName;
        PendingOfferFrom = p.FromUsername;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Skip] {p.FromUsername} asked to skip {p.RoomName}");
        Audio.Play("event:/ui/main/message_confirm");
    }

    public static void OnLobbyResolved(S2C_LobbySkipRoomResolvedPayload p)
    {
        if (p.LobbyId != CelesteRankedModule.Lobby.LobbyId || _raceOver) return;
        Apply(p.RoomName, p.Accepted, p.Cancelled, CelesteRankedModule.Lobby.AddSystemMessage);
    }

    public static void OnOffered(S2C_SkipRoomOfferedPayload p)
    {
        if (p.MatchId != CelesteRankedModule.Match?.MatchId || _raceOver) return;
        PendingOfferRoom = p.RoomName;
        PendingOfferFrom = p.FromUsername;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Skip] {p.FromUsername} asked to skip {p.RoomName}");
        Audio.Play("event:/ui/main/message_confirm");
    }

    public static void OnRefused(S2C_SkipRoomRefusedPayload p)
    {
        // A refusal only ends our wait. The room is not marked skipped and there is no resolution
        // to apply.
        if (p.MatchId != CelesteRankedModule.Match?.MatchId) return;
        AwaitingResponse = false;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Skip] Request refused by the server: {p.Reason}");
        // An unknown reason code falls back to the generic text.
        CelesteRankedModule.Match?.AddSystemMessage(
            p.Reason switch
            {
                "already_skipped" => "That room was already skipped",
                "offer_pending" => "Theres already a skip waiting on an answer",
                "already_past" => "You're already past that room",
                _ => "Skip request refused",
            });
    }

    public static void OnResolved(S2C_SkipRoomResolvedPayload p)
    {
        if (p.MatchId != CelesteRankedModule.Match?.MatchId || _raceOver) return;
        // The lambda reads Match again when it speaks, so it never calls a match object that has
        // since been replaced.
        Apply(p.RoomName, p.Accepted, p.Cancelled,
            msg => CelesteRankedModule.Match?.AddSystemMessage(msg));
    }

    private static void Apply(string roomName, bool accepted, bool cancelled,
        System.Action<string> say)
    {
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Skip] {roomName} {(accepted ? "accepted" : cancelled ? "cancelled" : "declined")} (currently" +
            $"in {(Engine.Scene as Level)?.Session.Level ?? "no room"})");
        // Both runners receive the resolution, so whichever side asked, all pending offer and wait
        // state ends here.
        AwaitingResponse = false;
        PendingOfferRoom = null;
        PendingOfferFrom = null;
        // The cancelled flag only changes the wording. An accepted skip ignores it.
        if (!accepted)
            say(cancelled ? $"Skip of {MapNames.RoomNameHere(roomName)} withdrawn"
                          : $"Skip declined for {MapNames.RoomNameHere(roomName)}");
        else
        {
            // The room is recorded before any warp, so CanRequest refuses it again and entering it
            // later going forward warps past it.
            _skipped.Add(roomName);
            say($"{MapNames.RoomNameHere(roomName)} skipped");
            ReplayRecorder.RecordRoomSkipped(roomName);
            // If the player is elsewhere, HandleRoomEntered does the warp when they reach the room
            // going forward.
            if (Engine.Scene is Level level && level.Session.Level == roomName)
            {
                // In the skipped room right now: warp out, or leave it for
                // Tick when the warp can't be made yet.
                if (!WarpPast(level, roomName)) _pendingWarpRoom = roomName;
            }
        }
    }

    /// <summary>Finishes a warp that couldn't be made straight away.</summary>
    public static void Tick()
    {
        string roomName = _pendingWarpRoom;
        if (roomName == null) return;
        // A pending warp is kept only while the player is still in that room and WarpPast asks for
        // a retry.
        if (Engine.Scene is not Level level || level.Session.Level != roomName)
            _pendingWarpRoom = null; // the game already left the room
        else if (WarpPast(level, roomName))
            _pendingWarpRoom = null;
    }

    /// <summary>
    /// Called on every room transition. If the destination is a skipped room
    /// further along the route, warps past it. Returns true if a warp happened,
    /// in which case the caller shouldn't OnRoomEntered the skipped room.
    /// </summary>
    public static bool HandleRoomEntered(Level level, string roomName)
    {
        // _lastRoom is updated before any early return, so the forward check always compares
        // against the room actually left.
        string previous = _lastRoom;
        _lastRoom = roomName;

        if (!RaceLive || !IsSkipped(roomName)) return false;
        // Only forward moves along the route trigger the warp; going back into
        // a skipped room leaves you there.
        if (IndexOf(roomName) < IndexOf(previous)) return false;

        // Warp now if possible; otherwise Tick finishes it.
        if (!WarpPast(level, roomName)) _pendingWarpRoom = roomName;
        // Returns true even when the warp is deferred to Tick.
        return true;
    }

    private static int IndexOf(string roomName)
    {
        IReadOnlyList<string> order = RankedSkippableRooms.Order;
        for (int i = 0; i < order.Count; i++)
            if (order[i] == roomName) return i;
        return -1;
    }

    /// <summary>
    /// Teleports the run to the next room after `roomName` without granting it
    /// any split or completion. Returns whether the warp is done with (false
    /// means it should be tried again later, e.g. while paused or with no player).
    /// </summary>
    internal static bool WarpPast(Level level, string roomName)
    {
        string next = NextPlayableRoom(roomName);
        if (next == null)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Skip] No room after {roomName} to warp to");
            return true; // nothing to warp to - stop asking
        }
        LevelData nextData = level.Session.MapData?.Get(next);
        if (nextData == null)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Skip] {next} isn't in this map, can't warp");
            return true;
        }
        // Permanent failures are ruled out first, so only conditions that can clear get retried.
        if (level.Paused || level.Transitioning) return false; // paused or still moving in - retry next frame
        Player player = level.Tracker.GetEntity<Player>();
        if (player == null)
        {
            Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Skip] No player to warp right now ({roomName}), retrying");
            return false;
        }
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Skip] Warping past {roomName} to {next}");
        CelesteRankedModule.WarpToRoom(level, player, nextData, EntrySpawn(level, nextData),
            Player.IntroTypes.Respawn);
        // This runs after the move, so transition handling sees the player already placed in
        // nextData.
        GameplayHooks.OnRoomTransition(level, nextData, Vector2.Zero);
        return true;
    }

    /// <summary>
    /// The spawn in `target` the player should come out at. A room without
    /// spawns uses its own position. A room entered through a warp from the
    /// room before it uses its first spawn. Otherwise the spawn nearest to the
    /// entry point is picked: the room's stored entry point, or else the middle
    /// of the room before it on the route, moved to a respawn trigger's node
    /// when such a trigger covers it.
    /// </summary>
    private static Vector2 EntrySpawn(Level level, LevelData target)
    {
        List<Vector2> spawns = target.Spawns;
        if (spawns == null || spawns.Count == 0) return target.Position;

        int i = IndexOf(target.Name);
        // If the target is first on the route, off the route or missing from the map, the current
        // room stands in as the room before it.
        LevelData from = i > 0 ? level.Session.MapData?.Get(RankedSkippableRooms.Order[i - 1]) : null;
        from ??= level.Session.LevelData;
        if (EntersByWarp(from, target.Name)) return spawns[0];

        Rectangle bounds = from.Bounds;
        // With no stored entry point, the centre of the previous room is used. Bounds at (0,0)
        // sized 320x180 give (160,90).
        Vector2 entry = new DynData<LevelData>(target).Get<Vector2?>("RankedEntryPoint")
            ?? new Vector2(bounds.Center.X, bounds.Center.Y);
        entry = RespawnTriggerTarget(target, entry) ?? entry;
        Vector2 best = spawns[0];
        float bestDist = Vector2.DistanceSquared(best, entry);
        for (int s = 1; s < spawns.Count; s++)
        {
            float d = Vector2.DistanceSquared(spawns[s], entry);
            // The strict comparison keeps the earlier spawn when two spawns are equally close.
            if (d < bestDist) { best = spawns[s]; bestDist = d; }
        }
        return best;
    }

    /// <summary>Where a respawn trigger in the room around the entry point
    /// would put the player, or null if none covers it.</summary>
    private static Vector2? RespawnTriggerTarget(LevelData room, Vector2 entry)
    {
        // Trigger positions and nodes are relative to the room, so this top-left corner turns them
        // into the level coordinates that entry uses.
        Vector2 offset = new(room.Bounds.Left, room.Bounds.Top);
        foreach (EntityData trigger in room.Triggers)
        {
            if (trigger.Name is not ("respawnTargetTrigger" or "changeRespawnTrigger")
                || trigger.Nodes == null || trigger.Nodes.Length == 0) continue;
            // Each side is widened by 16 pixels. A 32x32 trigger at (8,8) in a room at (100,200)
            // gives the rectangle (92,192,64,64).
            var t = new Rectangle((int)(trigger.Position.X + offset.X) - 16,
                (int)(trigger.Position.Y + offset.Y) - 16, trigger.Width + 32, trigger.Height + 32);
            // The first covering trigger wins, and only its first node is used.
            if (t.Contains((int)entry.X, (int)entry.Y)) return trigger.Nodes[0] + offset;
        }
        return null;
    }

    private static bool EntersByWarp(LevelData from, string targetName)
    {
        var data = new DynData<LevelData>(from);
        if (data.Get<string>("CustomWarp") == targetName) return true;
        var mapping = data.Get<Dictionary<string, string>>("WarpMapping");
        // A single CustomWarp naming the target, or any WarpMapping entry that leads to it, counts
        // as a warp entry.
        return mapping != null && mapping.ContainsValue(targetName);
    }

    /// <summary>Next not-skipped room after `roomName` in the run's order, or null at the end.</summary>
    private static string NextPlayableRoom(string roomName)
    {
        IReadOnlyList<string> order = RankedSkippableRooms.Order;
        int idx = -1;
        for (int i = 0; i < order.Count; i++)
        {
            if (order[i] == roomName) { idx = i; break; }
        }
        // A room off the route has no next room, so WarpPast logs the problem and stops retrying.
        if (idx < 0) return null;
        for (int i = idx + 1; i < order.Count; i++)
        {
            if (!IsSkipped(order[i])) return order[i];
        }
        return null;
    }

    private static string _lastRoom = "";
}
