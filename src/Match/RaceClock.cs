using System;
using System.Diagnostics;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Navigation;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Match;

/// <summary>
/// Race timer driven by a Stopwatch from the race's start instant. While a race is driven it
/// overwrites Session.Time every frame; it freezes at the finish.
/// </summary>
public static class RaceClock
{
    private static readonly Stopwatch Watch = new();
    private enum ClockState { Idle, Running, Frozen }
    private static ClockState _state = ClockState.Idle;
    private static long _overshootMs;     // Stopwatch offset at clock start (ms)
    private static long _lastMs = 0L;    // last computed elapsed; frozen value
    // Session time carried on from a heart collect, valid while still in that room.
    private static long? _heartTicks;
    private static long _frozenWallMs;
    private static string? _heartRoom;
    /// <summary>Stopwatch-based elapsed value captured at the freeze.</summary>
    public static long FrozenWallMs => _frozenWallMs;
    public static bool Running => _state == ClockState.Running;
    public static long ElapsedMs
    {
        get
        {
            if (_state == ClockState.Idle) return 0;
            if (_state == ClockState.Frozen) return _lastMs;
            // Never report less than the last value. Start sets _lastMs to the overshoot, so the
            // first read is at least that.
            long e = _overshootMs + Watch.ElapsedMilliseconds;
            if (e < _lastMs) e = _lastMs;
            _lastMs = e;
            return e;
        }
    }

    public static void Start(long overshootMs)
    {
        // A start computed before the start instant gives a negative overshoot; it is clamped so
        // the timer begins at 0.
        _overshootMs = Math.Max(0, overshootMs);
        _lastMs = _overshootMs;
        Watch.Restart();
        _state = ClockState.Running;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Clock] Race clock fixed, {_overshootMs}ms past startAt");
    }

    /// <summary>Stops a running clock and returns the frozen value; a pending heart time takes precedence.</summary>
    public static long Freeze()
    {
		if (_state == ClockState.Running)
		{
			if (_heartTicks is { } h)
			{
				// Heart time is held in ticks, at 10,000 per ms: 12,345,670,000 ticks freeze as
				// 1,234,567 ms.
				_lastMs = h / TimeSpan.TicksPerMillisecond;
			}
			_state = ClockState.Frozen;
			// Recorded from the stopwatch even when heart time sets the frozen value, so both stay
			// available.
			_frozenWallMs = _overshootMs + Watch.ElapsedMilliseconds;
			Watch.Stop();
		}
		_heartTicks = null;
		_heartRoom = null;
		return _lastMs;
	}

	/// <summary>Drops the heart-based timing.</summary>
	public static void CancelHeartTiming()
	{
		_heartTicks = null;
		_heartRoom = null;
	}

	public static void Reset()
    {
        Watch.Reset();
        _overshootMs = 0L;
        _lastMs = 0L;
        _heartTicks = null;
        _heartRoom = null;
        _frozenWallMs = 0L;
        _state = ClockState.Idle;
    }

    private static void OnHeartCollect(On.Celeste.HeartGem.orig_Collect orig, HeartGem self, global::Celeste.Player player)
    {
		// A real heart collected outside a custom warp: carry the session time on from this instant in this room.
		var level = self.SceneAs<global::Celeste.Level>();
		bool customWarp = level != null && new DynData<global::Celeste.LevelData>(level.Session.LevelData).Get<string>("CustomWarp") != null;
		if (ShouldDrive && !self.IsFake && !customWarp && _state == ClockState.Running)
		{
			// Heart timing continues from the last stopwatch value computed.
			_heartTicks = _lastMs * TimeSpan.TicksPerMillisecond;
			_heartRoom = level?.Session.Level;
		}
		orig(self, player);
    }

	public static void Load()
	{
        On.Celeste.Level.UpdateTime += OnUpdateTime;
		On.Celeste.HeartGem.Collect += OnHeartCollect;
	}

    public static void Unload()
    {
        On.Celeste.Level.UpdateTime -= OnUpdateTime;
        On.Celeste.HeartGem.Collect -= OnHeartCollect;
    }

    /// <summary>Match from loading through the finish.</summary>
    private static bool InMatch => CelesteRankedModule.Match?.State is MatchState.Countdown or MatchState.Active or MatchState.Finishing;

    /// <summary>A lobby race in flight: countdown or running.</summary>
    private static bool InLobbyRace => CelesteRankedModule.Lobby?.Stage is LobbyFsm.RaceStage.Countdown or LobbyFsm.RaceStage.Active;

    /// <summary>Driving window: a match, a lobby race, or a casual duel's launch + race.</summary>
    private static bool ShouldDrive => !Replay.Playback.ReplayPlayer.IsPlaying
        && (InMatch || InLobbyRace || CasualMode.Racing);

    /// <summary>Starts an idle clock once a race is live, offset by the time already past its start instant.</summary>
    private static void ResumeIfLive()
    {
        if (_state != ClockState.Idle) return;
        if (CasualMode.Racing)
        {
            Start(0L);
            return;
        }
        long startAt = CelesteRankedModule.Match?.State is MatchState.Countdown or MatchState.Active
            ? CelesteRankedModule.Match.StartAtEpochMs
            : CelesteRankedModule.Lobby?.Stage is LobbyFsm.RaceStage.Active && !CelesteRankedModule.Lobby.AwaitingControl
                ? CelesteRankedModule.Lobby.ClockStartAtMs
                : 0L;
        // No start instant yet, for example a lobby race still awaiting control. The clock stays
        // idle and this is retried next frame.
        if (startAt <= 0L) return;
        // Overshoot is local now plus server offset minus start. Now 1,000,500, offset -200 and
        // start 1,000,000 give 300 ms.
        Start(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + CelesteRankedModule.Client.ClockOffsetMs - startAt);
    }

    private static void OnUpdateTime(On.Celeste.Level.orig_UpdateTime orig, Level self)
    {
		// orig runs first so the race time written below replaces vanilla's increment for this
		// frame.
		orig(self);
		if (!ShouldDrive)
		{
			// Reset on every frame outside a race, so the next race always starts from Idle.
			Reset();
			return; // not racing: vanilla timing
		}
		ResumeIfLive();
		// Leaving the heart's room drops the heart time and hands timing back to the stopwatch.
		if (_heartTicks is not null && self.Session.Level != _heartRoom)
		{
			_heartTicks = null;
		}
		if (_heartTicks is { } h && _state == ClockState.Running)
		{
			// advance the heart time by the raw frame delta
			_heartTicks = h + TimeSpan.FromSeconds(Engine.RawDeltaTime).Ticks;
			self.Session.Time = _heartTicks.Value;
			return;
		}
		self.Session.Time = ElapsedMs * TimeSpan.TicksPerMillisecond; // authoritative, one place
	}
}
