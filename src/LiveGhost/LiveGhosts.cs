using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.LiveGhost;

/// <summary>
/// Live race ghosts. The local player's position, animation, skin identity, hair
/// colours and dash trails are streamed over the general socket (~30 Hz). We
/// interpolate those frames for playback so other players appear as real moving players.
///
/// Frames are encoded with <see cref="GhostFrameCodec"/>, trails with
/// <see cref="GhostEventCodec"/>.
/// </summary>
public static class LiveGhosts
{
    /// <summary>
    /// Per-sender state, keyed by player id in _ghosts. PuppetPacked and PuppetPlayback record what
    /// the live puppet was built with.
    /// </summary>
    private sealed class Ghost
    {
        public PlayerPuppet Puppet;
        public float LastSampleAt;
        public uint LastSessionTimeMs;     // detect new attempts.
        /// <summary>The wire sprite mode this ghost's skin outfit was resolved
        /// from (<see cref="GhostSkin"/> packing). Drives pose identity; the
        /// puppet is respawned when it diverges from <c>PuppetPacked</c>.</summary>
        public int PackedSpriteMode;
        public Level PuppetLevel;
        public int PuppetPacked;
        public bool PuppetPlayback;
        public readonly List<Sample> Samples = new();
        public string LastAnim = "";
        /// <summary>Dash trails received from the sender, spawned once the
        /// interpolation delay has caught up with them.</summary>
        public readonly List<PendingTrail> Trails = new();
    }

    /// <summary>
    /// A received dash trail held until the playback delay reaches it.
    /// </summary>
    private struct PendingTrail
    {
        public float DueAt;                // LiveGhosts clock time to spawn at.
        public Vector2 Position;
        public Vector2 Scale;
        public Color Color;                // sender's colour; replaced by Aqua at spawn for the playback look.
        public int Depth;
        public float Duration;
    }

    /// <summary>
    /// One received frame, stamped with the local clock time it arrived.
    /// </summary>
    private struct Sample
    {
        public float LocalTime;
        public uint RoomHash;              // which level the sender was in — for interpolation.
        public PlayerFrame Frame;
        public string Anim;
        /// <summary>The sender's hair ramp (<c>PlayerHair.GetHairColor(i)</c>), or
        /// null when it was the plain hair colour or its skin identity. Travels for
        /// visual fidelity; the identity lives in <c>PackedSpriteMode</c>.</summary>
        public Color[] HairColors;
        /// <summary>The sender's sprite tint (<c>Sprite.Color</c>), or null when untinted.</summary>
        public Color? SpriteTint;
        /// <summary>The sender's dash count for the interpolated frame's dash, -1
        /// while star-flying (<see cref="LiveGhosts.DashCount"/>).</summary>
        public int Dashes;
        /// <summary>Wire sprite mode from the sender's pack (<see cref="GhostSkin"/>
        /// packing) — identity for resolving and rebuilding the skin outfit.</summary>
        public int PackedSpriteMode;
    }

    private static readonly Dictionary<string, Ghost> _ghosts = new();
    private static readonly List<TrailManager.Snapshot> _ghostTrails = new();
    public static bool Enabled = true;

    // ----- Sender side -------------------------------------------------------

    /// <summary>
    /// Stream the local player every other frame (~30 Hz).
    /// </summary>
    private const int SendEveryNthFrame = 2;

    /// <summary>
    /// Playback renders this far in the past and interpolates between received
    /// samples.
    /// </summary>
    private const float InterpolationDelaySeconds = 1f / 15f;

    /// <summary>Hide a remote after this long without a sample.</summary>
    private const float StaleAfterSeconds = 1f;
    /// <summary>A session-time drop larger than this is a restart, not just a
    /// normally spaced, delayed, or reordered packet.</summary>
    private const uint SessionResetToleranceMs = 2_000;

    /// <summary>Discard bounded history once it is safely older than every legal
    /// interpolation target.</summary>
    private const float HistorySeconds = 0.5f;

    /// <summary>A changed general skin reading must hold this long before it is sent.</summary>
    private const float GeneralSkinSettleSeconds = 0.25f;
    private static string _generalSkin = "";
    private static string _generalSkinCandidate = "";
    private static float _generalSkinCandidateAt;
    private static bool _generalSkinSeeded;

    private static float _clock;
    private static int _frameCounter;
    private static string _lastSentAnim = "";

    /// <summary>
    /// The setting runs 0..100; 60 gives 0.6.
    /// </summary>
    private static float GhostAlpha => CelesteRankedModule.Settings.LiveGhostOpacity / 100f;

    public static void Load()
    {
        On.Monocle.Engine.RenderCore += OnRenderCore;
        On.Celeste.TrailManager.Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool += OnTrailAdd;
        On.Celeste.PlayerHair.GetHairColor += OnGetHairColor;
    }

    public static void UnLoad()
    {
        On.Monocle.Engine.RenderCore -= OnRenderCore;
        On.Celeste.TrailManager.Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool -= OnTrailAdd;
        On.Celeste.PlayerHair.GetHairColor -= OnGetHairColor;
    }

    // A remote puppet's hair takes the sender's colour ramp received over the wire.
    private static Color OnGetHairColor(On.Celeste.PlayerHair.orig_GetHairColor orig,
        PlayerHair self, int index)
    {
        // Multiplying by Alpha lets the received ramp fade with the ghost opacity set on
        // Hair.Alpha. Indices outside the ramp fall back to the normal colour.
        if (self.Entity is PlayerPuppet { HairColors: { } colors } &&
            index >= 0 && index < colors.Length)
        {
            return colors[index] * self.Alpha;
        }

        return orig(self, index);
    }

    // Normal-dash trails for the local player's Add, sent with its position +
    // scale so the receiving client reproduces head position and mirroring
    // exactly. Puppet Adds go through the same hook but aren't the local player's
    // hair, so they're never echoed back.
    private static bool _spawningGhostTrail; // our own replays must not echo into the stream.

    private static TrailManager.Snapshot OnTrailAdd(
        On.Celeste.TrailManager.orig_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool orig,
        Vector2 position, Monocle.Image sprite, PlayerHair hair,
        Vector2 scale, Color color, int depth, float duration, bool frozenUpdate, bool useRawDeltaTime)
    {
        // Only the local player's own hair is streamed. Puppet hair never matches by reference,
        // and _spawningGhostTrail blocks the Adds made by SpawnDueTrails. The event is sent before
        // orig runs, whatever orig returns.
        if (hair != null && !_spawningGhostTrail &&
            Engine.Scene is Level level &&
            level.Tracker.GetEntity<Player>() is { } local &&
            ReferenceEquals(hair, local.Hair) &&
            ShouldStreamGhosts() && CelesteRankedModule.Client?.IsAuthenticated == true)
        {
            CelesteRankedModule.Client.SendGhostEvent(
                GhostEventCodec.EncodeTrail(position, scale, color, depth, duration));
        }

        // The local trail is always drawn; streaming only observes it.
        return orig(position, sprite, hair, scale, color, depth, duration, frozenUpdate, useRawDeltaTime);
    }

    /// <summary>
    /// Removes the puppets' own ghost trails — call whenever the live ghost goes
    /// (peer leaves), or their static snapshots linger in the world.
    /// </summary>
    public static void ClearTrails()
    {
        foreach (var snap in _ghostTrails)
            snap.RemoveSelf();
        _ghostTrails.Clear();
    }

    /// <summary>
    /// Full reset: drop every remote ghost, its puppet and cached samples.
    /// </summary>
    public static void Reset()
    {
        ClearTrails();

        foreach (var ghost in _ghosts.Values)
        {
            if (ghost.Puppet != null)
                PlayerPuppet.Retire(ghost.Puppet);
            ghost.Puppet = null;
        }

        _ghosts.Clear();
        _lastSentAnim = "";
    }

    /// <summary>
    /// Whether this client may exchange player frames at all: during a live
    /// match, or while it is in a lobby.
    /// </summary>
    public static bool ShouldStreamGhosts()
        => CelesteRankedModule.Match.State is MatchState.Countdown or MatchState.Active
           || CelesteRankedModule.Lobby.LobbyId != null;

    private static void PollToggle()
    {
        if (CelesteRankedModule.Settings.LiveGhostToggle?.Pressed != true)
            return;

        CelesteRankedModule.Settings.LiveGhostToggle.ConsumePress();
        Enabled = !Enabled;

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Ghost] toggled {(Enabled ? "ON" : "OFF")}");
        Net.ServerEventHandlers.AddSystemChatMessage(
            Enabled ? "Opponent ghost shown" : "Opponent ghost hidden");
    }

    public static void Tick()
    {
        // The clock uses unscaled delta, so the delay, staleness and settle timers ignore the
        // game's time rate. It keeps advancing even when nothing streams.
        _clock += Engine.RawDeltaTime;
        if (!ShouldStreamGhosts())
        {
            // Drop any stale ghosts — nothing to race.
            if (_ghosts.Count > 0)
                Reset();
            return;
        }

        // Polled before the Level check, so the key also works outside a level.
        PollToggle();

        if (Engine.Scene is not Level level)
            return;

        var player = level.Tracker.GetEntity<Player>();
        SendLocalFrame(level, player);
        RenderGhosts(level);
    }

    /// <summary>Called from the client's ghost-event handler for a remote GhostEvent.
    /// Events carry trails.</summary>
    public static void HandleIncomingEvent(byte[] framed)
    {
        // Layout: byte 0 is the sender id length (1..255), then the UTF-8 id, then the payload.
        // With idLen 3 the payload starts at offset 4, so Length must be at least 5.
        if (framed.Length < 2) return;
        int idLen = framed[0];
        int off = 1 + idLen;
        if (idLen == 0 || framed.Length <= off) return;
        string sender = System.Text.Encoding.UTF8.GetString(framed, 1, idLen);
        // Suppress our own echo — the server now copies a session ghost payload to
        // EVERY authed peer, including its sender, which would spawn our own trail
        // back at us a few frames late (the "two source-colored trails" bug).
        if (sender == CelesteRankedModule.Match.PlayerId) return;
        // Trails only attach to a ghost that already exists from a frame. An event that arrives
        // before the sender's first frame is discarded.
        if (!_ghosts.TryGetValue(sender, out var ghost)) return;
        if (!GhostEventCodec.TryDecodeTrail(
                framed, off, framed.Length - off,
                out var position, out var scale, out var color, out int depth, out float duration))
        {
            return;
        }

        ghost.Trails.Add(new PendingTrail
        {
            // Pipe the trail in by the same delay the ghost lags by, so it fires
            // on top of the ghost's actual dash rather than from its live position.
            DueAt = _clock + InterpolationDelaySeconds,
            Position = position, Scale = scale, Color = color,
            Depth = depth, Duration = duration,
        });
    }

    /// <summary>Called from the client's ghost-frame handler for a remote GhostFrame.</summary>
    public static void HandleIncomingFrame(byte[] framed)
    {
        if (framed.Length < 2) return;
        int idLen = framed[0];
        int off = 1 + idLen;
        if (idLen == 0 || framed.Length <= off) return;
        string sender = System.Text.Encoding.UTF8.GetString(framed, 1, idLen);
        // Suppress our own echo — the server now copies a session ghost payload to
        // EVERY authed peer, including its sender, which would show our own ghost
        // back at us a few frames late.
        if (sender == CelesteRankedModule.Match.PlayerId) return;
        if (!GhostFrameCodec.TryDecode(
                framed, off, framed.Length - off,
                out uint roomHash, out PlayerFrame frame, out string anim,
                out int packedSpriteMode, out Color[] hairColors, out Color? spriteTint, out int dashes)
        ) return;

        // Foreign rooms are retained, not dropped: interpolation already
        // freezes on a room-hash change, and the identifier exists precisely
        // so a follower in the next room has its frames to lerp between. A lap
        // sender with no live puppet just idles until it is next on screen.
        if (!_ghosts.TryGetValue(sender, out var ghost))
        {
            // A first frame that arrives after streaming stops must not recreate a ghost that Tick
            // would immediately Reset.
            if (!ShouldStreamGhosts())
                return;

            ghost = new Ghost();
            _ghosts[sender] = ghost;
        }

        // A skin change is identity, like an outfit change: never lerp across
        // it — new trajectory segment, prior samples purged.
        if (packedSpriteMode != ghost.PackedSpriteMode)
        {
            ghost.PackedSpriteMode = packedSpriteMode;
            ghost.Samples.Clear();
            ghost.Trails.Clear();
        }

        // Restart test. With LastSessionTimeMs 10_000, a frame at 7_500 gives 7_500 + 2_000 =
        // 9_500 < 10_000, so it counts as a new attempt and history is purged. A frame at 9_000
        // gives 11_000, which is not below 10_000, so it falls to the else branch and is dropped
        // as late. The Count > 0 guard lets a ghost's first frame through whatever its time.
        if (ghost.Samples.Count > 0 && frame.SessionTimeMs + SessionResetToleranceMs < ghost.LastSessionTimeMs)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked",
                $"[Ghost] session reset for {sender} ({ghost.LastSessionTimeMs}ms -> {frame.SessionTimeMs}ms), rebasing");
            ghost.Samples.Clear();
            ghost.Trails.Clear();
        }
        else if (frame.SessionTimeMs < ghost.LastSessionTimeMs)
            // A delayed but newer frame must not reopen the receive path or
            // evict live history. A true lower-time restart exceeds tolerance.
            return;

        ghost.LastSessionTimeMs = frame.SessionTimeMs;
        if (anim.Length > 0)
            ghost.LastAnim = anim;

        ghost.LastSampleAt = _clock;
        ghost.Samples.Add(new Sample
        {
            LocalTime = _clock,
            RoomHash = roomHash,
            Frame = frame,
            Anim = ghost.LastAnim,
            HairColors = hairColors,
            SpriteTint = spriteTint,
            Dashes = dashes,
            PackedSpriteMode = packedSpriteMode,
        });

        // Keep one sample before the interpolation buffer as a fallback: target is
        // never older than LocalTime - InterpolationDelaySeconds, so RemoveAt(0)
        // can only drop samples at least one full sample older than the required
        // bracket pair.
        while (ghost.Samples.Count > 2 &&
               ghost.Samples[0].LocalTime < _clock - HistorySeconds)
            ghost.Samples.RemoveAt(0);
    }

    private static void SendLocalFrame(Level level, Player? player)
    {
        if (player == null || player.Scene == null) return;
        // The counter is pre-incremented, so only even counts send. The first call after load is
        // skipped.
        if (++_frameCounter % SendEveryNthFrame != 0) return; // 30 Hz.
        if (CelesteRankedModule.Client == null || !CelesteRankedModule.Client.IsAuthenticated) return; // socket not open yet.

        var anim = player.Sprite?.CurrentAnimationID ?? "";
        // The animation id is sent only when it changes. The receiver keeps LastAnim across frames
        // with an empty anim. Reset clears _lastSentAnim so the next frame resends it.
        string? animToSend = anim != _lastSentAnim ? anim : null;
        _lastSentAnim = anim;

        var scale = player.Sprite?.Scale ?? Vector2.One;
        var hair = player.Hair?.GetHairColor(0) ?? Color.Red;

        var frame = new PlayerFrame
        {
            X = player.X,
            Y = player.Y,
            // Magnitudes only; facing travels separately.
            SpriteScaleX = Math.Abs(scale.X),
            SpriteScaleY = Math.Abs(scale.Y),
            Stamina = player.Stamina,
            Visible = (byte)(player.Visible ? 1 : 0),
            Facing = (byte)(player.Facing == Facings.Right ? 1 : 0),
            HairR = hair.R,
            HairG = hair.G,
            HairB = hair.B,
            SessionTimeMs = (uint)(level.Session.Time / TimeSpan.TicksPerMillisecond),
        };
        // An unnamed level hashes the empty name, like any other room.
        uint hash = GhostFrameCodec.RoomHash(level.Session.Level ?? "");

        // Normal dashes ride the trail stream (which carries their position +
        // scale), not the frame.

        // Skin identity from the local player's live sprite — read per frame, not
        // a join-time snapshot, so skin changes while ghosting flow through.
        int packedSpriteMode = GhostSkin.Pack(player.Sprite, StableGeneralSkin());
        CelesteRankedModule.Client.SendGhostFrame(
            GhostFrameCodec.Encode(
                hash, frame, animToSend, packedSpriteMode, HairColors(player, hair),
                SpriteTint(player), DashCount(player)));
    }

    /// <summary>The general skin id, held stable: the last confirmed value is
    /// kept until a changed reading has stayed the same for
    /// <see cref="GeneralSkinSettleSeconds"/>; an intentional skin change still
    /// propagates once stable.</summary>
    internal static string StableGeneralSkin()
    {
        string candidate = SkinModHelperImport.GeneralSkinId;
        if (!_generalSkinSeeded)
        {
            // First read defines the baseline.
            _generalSkinSeeded = true;
            // No settle delay applies on the first read, so the first frame already carries a
            // skin.
            _generalSkin = _generalSkinCandidate = candidate;
            _generalSkinCandidateAt = _clock;
            return _generalSkin;
        }

        // Any change of reading restarts the settle timer. If the reading goes A→B at t = 1.0, B
        // is returned from t = 1.25 only if it held. Flipping back to A earlier resets the timer
        // and keeps A.
        if (candidate != _generalSkinCandidate)
        {
            _generalSkinCandidate = candidate;
            _generalSkinCandidateAt = _clock;
        }
        else if (_clock - _generalSkinCandidateAt >= GeneralSkinSettleSeconds)
        {
            _generalSkin = candidate;
        }

        return _generalSkin;
    }

    private const int StarFlyState = 19; // Player.StStarFly.
    private const int VanillaHairCount = 4;

    /// <summary>Dash count sent with each frame: -1 while star-flying, and 0
    /// while the hair shows <see cref="Player.UsedHairColor"/> through
    /// <see cref="Player.OverrideHairColor"/>.</summary>
    internal static int DashCount(Player player)
    {
        if (player.StateMachine.State == StarFlyState)
            return -1;

        // Hair forced to the used colour reads as spent, whatever the real count.
        if (player.OverrideHairColor is { } ov && ov == Player.UsedHairColor)
            return 0;

        // No dash allowance at all (only mods zero it) reads as one dash rather
        // than a spent one.
        if (player.Dashes == 0 && player.MaxDashes <= 0)
            return 1;

        // Never send a negative count.
        return Math.Max(player.Dashes, 0);
    }

    /// <summary>The sender's sprite tint, or null when untinted (white).</summary>
    internal static Color? SpriteTint(Player player)
    {
        var color = player.Sprite?.Color;
        if (color == null || color == Color.White)
            return null;

        return color;
    }

    /// <summary>The sender's full hair ramp, or null for "look like node 0" — a
    /// plain puppet is node-0-everywhere and their hair is already that colour
    /// (unless Hair is null/disposed, in which case there's nothing to read).</summary>
    internal static Color[] HairColors(Player player, Color node0)
    {
        // Null means the receiver shows plain node-0 hair. The array is only omitted when there
        // are exactly 4 nodes and all equal node0; 5 identical nodes are still sent.
        if (player.Hair == null || player.Sprite == null) return null;
        int count = player.Sprite.HairCount;
        if (count <= 0) return null;

        var colors = new Color[count];
        bool allSame = true;
        for (int i = 0; i < count; i++)
        {
            colors[i] = player.Hair.GetHairColor(i);
            allSame &= colors[i] == node0;
        }
        // A puppet is node-0-everywhere; absent trailing colors read as node 0 anyway.
        return allSame && count == VanillaHairCount ? null : colors;
    }

    /// <summary>
    /// Draw every remote live ghost (interpolated back by a short delay so motion is
    /// smooth). Called from Tick while ghosts are streamed.
    /// </summary>
    private static void RenderGhosts(Level level)
    {
        uint currentRoom = GhostFrameCodec.RoomHash(level.Session.Level ?? "");
        float target = _clock - InterpolationDelaySeconds;
        foreach (var kvp in _ghosts)
        {
            var ghost = kvp.Value;
            bool visible = Enabled
                           && CelesteRankedModule.Settings.LiveGhostOpacity > 0
                           && ghost.Samples.Count > 0
                           && _clock - ghost.LastSampleAt < StaleAfterSeconds;

            PlayerFrame ghostFrame = default;
            string ghostAnim = "";
            Color[] ghostHairColors = null;
            Color? ghostSpriteTint = null;
            int ghostDashes = 0;
            int ghostPackedSpriteMode = 0;
            // The short-circuit on visible keeps Interpolate from running on an empty list. A
            // hidden or stale ghost counts as not in the room and loses its puppet.
            bool inSameRoom = visible
                              && Interpolate(ghost.Samples, target, out ghostFrame, out ghostAnim, out ghostHairColors,
                                             out ghostSpriteTint, out ghostDashes, out ghostPackedSpriteMode) == currentRoom;
            // The interpolated sample's skin can lag the latest one. When it does, its ramp is
            // ignored.
            if (ghostPackedSpriteMode != ghost.PackedSpriteMode)
                ghostHairColors = null; // identity overrode the foreign ramp on this frame; the manifest recolors.

            if (!inSameRoom)
            {
                if (ghost.Puppet != null)
                {
                    PlayerPuppet.Retire(ghost.Puppet);
                    ghost.Puppet = null;
                    ghost.PuppetLevel = null;
                }

                // The puppet is gone (they left the room, the sender stopped);
                // due trails are dropped with it.
                SpawnDueTrails(ghost);
                continue;
            }

            bool playback = CelesteRankedModule.Settings.OpponentGhostLook == GhostLook.Playback;
            PlayerSpriteMode mode = PlayerSpriteMode.Playback;
            string spriteId = null;
            if (!playback)
            {
                GhostSkin.Resolve(ghost.PackedSpriteMode, out mode, out spriteId);
            }
            else
            {
                // Playback look = the replay rendering for opponents: the
                // playback sprite with an aqua tint and plain hair — no
                // external skin, no skin colouring on this ghost.
                ghostHairColors = null;
            }

            // The puppet is rebuilt when it is missing, in another scene, or when the skin or look
            // differs from what it was built with.
            bool spawn = ghost.Puppet == null || !ghost.Puppet.IsIn(level)
                         || ghost.PuppetPacked != ghost.PackedSpriteMode
                         || ghost.PuppetPlayback != playback;
            if (spawn)
            {
                if (ghost.Puppet != null)
                    PlayerPuppet.Retire(ghost.Puppet); // identity change: fresh sprite, no stale history/rig.

                ghost.Puppet = new PlayerPuppet(new Vector2(ghostFrame.X, ghostFrame.Y), mode,
                    playback ? Color.Aqua : null,
                    spriteId);
                ghost.Puppet.Depth = 1;
                ghost.Puppet.AddTo(level);
                ghost.PuppetLevel = level;
                ghost.PuppetPacked = ghost.PackedSpriteMode;
                ghost.PuppetPlayback = playback;
            }

            var puppet = ghost.Puppet;
            puppet.HairColors = ghostHairColors;
            puppet.Dashes = ghostDashes;
            // The hair count is set before SnapHair, so snapping places the right number of nodes.
            puppet.SetHairCount(ghostHairColors != null ? ghostHairColors.Length : puppet.DefaultHairCount);
            if (spawn)
                puppet.SnapHair();
            puppet.ApplyFrame(in ghostFrame, ghostAnim, true, ghostDashes,
                default);
            SpawnDueTrails(ghost);
            // The sender's tint, then faded by the ghost opacity.
            if (!playback)
                puppet.Sprite.Color = ghostSpriteTint ?? Color.White;
            // Opacity is applied last, so it scales whichever tint was chosen above.
            puppet.Sprite.Color *= GhostAlpha;
            puppet.Hair.Alpha = GhostAlpha;
        }
    }

    /// <summary>Retires every puppet so the next render respawns it with the
    /// current sprite style.</summary>
    public static void OnSpriteStyleChanged()
    {
        foreach (var ghost in _ghosts.Values)
        {
            if (ghost.Puppet != null)
                PlayerPuppet.Retire(ghost.Puppet);
            ghost.Puppet = null;
            ghost.PuppetLevel = null;
        }
    }

    // Spawn received trails whose delay has passed, on the puppet's own sprite
    // and hair, through the same TrailManager path the vanilla dash uses — so
    // they fade naturally.
    private static void SpawnDueTrails(Ghost g)
    {
        if (g.Trails.Count == 0) return;
        // The try/finally clears the flag even if TrailManager.Add throws; otherwise every local
        // trail would stop streaming.
        _spawningGhostTrail = true;
        try
        {
            // Iterating backwards lets RemoveAt drop an entry without skipping the next one.
            for (int i = g.Trails.Count - 1; i >= 0; i--)
            {
                PendingTrail pt = g.Trails[i];
                if (_clock < pt.DueAt) continue;
                g.Trails.RemoveAt(i);

                // A due trail is still removed when there is no puppet, so a retired ghost's
                // backlog does not pile up.
                if (g.Puppet == null) continue; // retired mid-delay; nothing left to draw onto.
                var snap = TrailManager.Add(pt.Position, g.Puppet.Sprite, g.Puppet.Hair,
                    pt.Scale, (g.PuppetPlayback ? Color.Aqua : pt.Color) * GhostAlpha,
                    pt.Depth, pt.Duration, false, false);
                if (snap != null) _ghostTrails.Add(snap);
            }
        }
        finally
        {
            _spawningGhostTrail = false;
        }
    }

    // Name for a remote player: a lobby participant's username or, in a match,
    // our opponent's name.
    private static string LabelFor(string playerId)
    {
        // Lobby names take precedence over the match opponent.
        foreach (var p in CelesteRankedModule.Lobby.Participants)
            if (p.PlayerId == playerId) return p.Username;
        var m = CelesteRankedModule.Match;
        if (m?.OpponentId == playerId) return m.OpponentName;
        return null;
    }

    // The opponent's name floats above its head in our own screen space.
    // Layered over the finished render by hooking Engine.RenderCore.
    private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self)
    {
        // Labels are drawn after the finished frame, in screen space, so they sit on top of
        // everything.
        orig(self);

        if (!Enabled
            || !CelesteRankedModule.Settings.ShowGhostLabels
            || !ShouldStreamGhosts())
        {
            return;
        }

        // The opponent ghost's label goes with the match's gameplay UI.
        if (UI.HudVisibility.Suppressed)
            return;

        if (Engine.Scene is not Level level)
            return;

        Monocle.Draw.SpriteBatch.Begin(
            Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
            Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend,
            Microsoft.Xna.Framework.Graphics.SamplerState.LinearClamp,
            null, null, null,
            Engine.ScreenMatrix);
        // The try/finally ends the batch even if a label throws, so it is never left open for the
        // next frame.
        try
        {
            foreach (var kvp in _ghosts)
            {
                var puppet = kvp.Value.Puppet;
                if (puppet == null || !puppet.Visible) continue;

                // A peer with no known name gets an empty label, not a null.
                UI.GhostLabel.Draw(level, puppet.Position, LabelFor(kvp.Key) ?? "", Color.White, 1f);
            }
        }
        finally
        {
            Monocle.Draw.SpriteBatch.End();
        }
    }

    // Bracketing interpolation: the output frame takes every channel from the
    // newer sample, with position, sprite scale and stamina blended between the
    // pair that brackets the target time.
    private static uint Interpolate(List<Sample> samples, float target,
        out PlayerFrame frame, out string anim, out Color[] hairColors,
        out Color? spriteTint, out int dashes, out int packedSpriteMode)
    {
        // Outside the buffered range, hold the nearest end.
        int last = samples.Count - 1;
        // Precondition: samples is non-empty. RenderGhosts only calls this after checking
        // Samples.Count > 0.
        if (target <= samples[0].LocalTime)
        {
            Take(samples[0], out frame, out anim, out hairColors, out spriteTint, out dashes, out packedSpriteMode);
            return samples[0].RoomHash;
        }

        if (target >= samples[last].LocalTime)
        {
            Take(samples[last], out frame, out anim, out hairColors, out spriteTint, out dashes, out packedSpriteMode);
            return samples[last].RoomHash;
        }

        // Walk back to the pair that brackets the target.
        int i = last - 1;
        while (i > 0 && samples[i].LocalTime > target) i--;
        var a = samples[i];
        var b = samples[i + 1];

        if (a.RoomHash != b.RoomHash)
        {
            Take(b, out frame, out anim, out hairColors, out spriteTint, out dashes, out packedSpriteMode);
            return b.RoomHash; // straddling a room change — jump rather than slide across rooms.
        }

        float span = b.LocalTime - a.LocalTime;
        // Equal timestamps would divide by zero, so the older sample wins. Example: a at 1.000, b
        // at 1.066, target 1.033 gives alpha = 0.5.
        float alpha = span > 0 ? (target - a.LocalTime) / span : 0f;

        // Starting from b means every channel not lerped below, such as facing, visibility, hair
        // and session time, snaps to the newer sample.
        frame = b.Frame;
        frame.X = MathHelper.Lerp(a.Frame.X, b.Frame.X, alpha);
        frame.Y = MathHelper.Lerp(a.Frame.Y, b.Frame.Y, alpha);
        frame.SpriteScaleX = MathHelper.Lerp(a.Frame.SpriteScaleX, b.Frame.SpriteScaleX, alpha);
        frame.SpriteScaleY = MathHelper.Lerp(a.Frame.SpriteScaleY, b.Frame.SpriteScaleY, alpha);
        frame.Stamina = MathHelper.Lerp(a.Frame.Stamina, b.Frame.Stamina, alpha);

        anim = b.Anim;
        hairColors = b.HairColors;
        spriteTint = b.SpriteTint;
        dashes = b.Dashes;
        packedSpriteMode = b.PackedSpriteMode;
        return b.RoomHash;
    }

    private static void Take(in Sample s, out PlayerFrame frame, out string anim,
        out Color[] hairColors, out Color? spriteTint, out int dashes, out int packedSpriteMode)
    {
        frame = s.Frame;
        anim = s.Anim;
        hairColors = s.HairColors;
        spriteTint = s.SpriteTint;
        dashes = s.Dashes;
        packedSpriteMode = s.PackedSpriteMode;
    }
}
