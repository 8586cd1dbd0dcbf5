/*
 * Round-trips a live-ghost player frame and a trail event through their byte codecs. It also
 * checks that a count shorter than the encoded body makes decoding fail instead of returning
 * partial values.
 */
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Xunit;

namespace CelesteRanked.Tests.LiveGhost;

public class GhostCodecTests
{
    [Fact]
    public void FrameEncodesAndDecodesEqual_TruncatedIsRefused()
    {
        var f = new PlayerFrame { X = 12.5f, Y = -40f, SpriteScaleX = -1f, SpriteScaleY = 1f, Stamina = 90f, SessionTimeMs = 1234, Visible = 1, Facing = 1 };
        var hair = new[] { Color.Red, Color.Blue };
        uint room = GhostFrameCodec.RoomHash("ranked/x/A/a-01");
        // Encode packs the room hash, the frame, the animation name, the mode, the hair colours,
        // the tint and the dash count into one body, and TryDecode hands them back through its out
        // parameters in that same order.
        byte[] body = GhostFrameCodec.Encode(room, f, "idle", 7, hair, new Color(1, 2, 3), 2);

        Assert.True(GhostFrameCodec.TryDecode(body, 0, body.Length, out var gotRoom, out var got,
            out var anim, out var mode, out var gotHair, out var tint, out var dashes));
        Assert.Equal(room, gotRoom);
        Assert.Equal((f.X, f.Y, f.SessionTimeMs), (got.X, got.Y, got.SessionTimeMs));
        Assert.Equal(("idle", 7, 2), (anim, mode, dashes));
        Assert.Equal(hair, gotHair);
        Assert.Equal(new Color(1, 2, 3), tint);

        // A one-byte shortfall and a cut to the first 20 bytes must both make TryDecode return
        // false.
        Assert.False(GhostFrameCodec.TryDecode(body, 0, body.Length - 1, out _, out _, out _, out _, out _, out _, out _));
        Assert.False(GhostFrameCodec.TryDecode(body, 0, 20, out _, out _, out _, out _, out _, out _, out _));
    }

    [Fact]
    public void TrailEventEncodesAndDecodesEqual_TruncatedIsRefused()
    {
        byte[] body = GhostEventCodec.EncodeTrail(new Vector2(3, 4), new Vector2(-1, 1), new Color(10, 20, 30, 40), -5, 0.5f);

        Assert.True(GhostEventCodec.TryDecodeTrail(body, 0, body.Length, out var pos, out var scale, out var color, out var depth, out var duration));
        Assert.Equal((new Vector2(3, 4), new Vector2(-1, 1), new Color(10, 20, 30, 40), -5, 0.5f), (pos, scale, color, depth, duration));

        // As with frames, dropping the last byte makes the trail decode fail.
        Assert.False(GhostEventCodec.TryDecodeTrail(body, 0, body.Length - 1, out _, out _, out _, out _, out _));
    }
}
