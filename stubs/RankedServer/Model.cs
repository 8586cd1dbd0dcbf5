// Stand-in for the match server: its in-memory records of players, matches, lobbies and generated maps.
using Celeste.Mod.CelesteRanked.Net;

sealed class Player
{
    public string Id, Token, Username, Suggested, Pronouns, Country;
    public bool UsernameConfirmed;
    public int Elo = 1000, PeakElo = 1000, Wins, Losses, Draws, Forfeits, Streak, BestStreak;
    public string[] MapPool = [], Avatar;
    public ModEntry[] Mods = [];
    /// <summary>Whitelist violations of the mods sent on connect; any refuses the queue.</summary>
    public string[] Violations = [];
    public readonly Dictionary<string, int> Achievements = [];
    public readonly Dictionary<string, long> Bests = [];
    public Conn Conn;
    public string PickTier, PickSubTier;
    public Match Match;
    public Lobby Lobby;
    public PendingLobbyExit LobbyExit;
    public readonly List<Match> Matches = [];
    public readonly List<Lobby> Lobbies = [];
    public (string Tier, string SubTier) Rank => Server.Ladder[Server.Step(Elo)];
    public void Send<T>(string type, T payload) => Conn?.Send(type, payload);
}

/// <summary>One player's run of a match or of a lobby map.</summary>
sealed class Racer(Player p)
{
    public readonly Player P = p;
    public string Room = "";
    public int Rooms, TotalRooms, Deaths, Berries;
    public long? Time;
    public bool Ready;
    public string ReplayId;
    public readonly List<LobbyRoomSplit> Splits = [];
}

/// <summary>A generated map, findable by its code (map.lookup, seeded lobbies).</summary>
sealed class MapRec
{
    public string Code, Seed, Blueprint;
    public MatchPreset Preset;
}

sealed class Match
{
    public string Id, Status = "found", WinnerId, ForfeiterId; // found, live, complete, forfeited, drawn, void, abandoned
    public MapRec Map;
    public Player[] P;
    public Racer[] R;
    public long StartAt;
    public long? CompletedAt;
    public readonly int[] EloBefore = new int[2], EloAfter = new int[2];
    public Player DrawOfferBy;
    public (Player From, int RoomIndex, string Room)? SkipOffer;
    public readonly HashSet<string> Skipped = [];
    public Player Other(Player p) => P[0] == p ? P[1] : P[0];
    public Racer Of(Player p) => R[P[0] == p ? 0 : 1];
}

sealed class LobbyMap
{
    public int Index;
    public string Label;
    public MapRec Map;
    public long ReadyBy;
    public bool Counting, Over, Skipped, NextQueued;
    public readonly Dictionary<Player, Racer> Runs = [];
}

sealed class Lobby
{
    public string Id, Code, Status = "waiting"; // waiting, in_progress, completed
    public long? CompletedAt;
    public Player Host;
    public C2S_LobbyCreatePayload S;
    public MapRec Seeded;
    public readonly List<Player> Members = [], Everyone = [];
    public readonly HashSet<string> Banned = [];
    public readonly List<LobbyMap> Maps = [];
    public readonly Dictionary<Player, int> Points = [];
    public (Player From, string Room)? SkipOffer;
    public LobbyMap Cur => Maps.Count > 0 ? Maps[^1] : null;
    public void Send<T>(string type, T payload) { foreach (var p in Members) p.Send(type, payload); }
}
