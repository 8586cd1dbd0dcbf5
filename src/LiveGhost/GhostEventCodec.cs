/*
 * Serializes one trail effect (position, scale, RGBA color, depth and duration) into a fixed
 * 29-byte little-endian body and parses it back. EncodeTrail writes op byte 0 and then each field
 * at a fixed offset; TryDecodeTrail checks the bounds and the op byte before reading the same
 * offsets, so the two methods must change together.
 */
using System;
using System.Buffers.Binary;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.LiveGhost;

/// <summary>
/// Wire format for the ghost's non-movement visual effects, tagged
/// <see cref="PayloadTag"/> on the out-of-band stream.
///
/// Trail body (<see cref="TrailSize"/> bytes):
///   [0]  op = 0 (trail)
///   [1]  float x, [5] float y
///   [9]  float scale x, [13] float scale y
///   [17] color rgba
///   [21] int depth
///   [25] float seconds
/// </summary>
public static class GhostEventCodec
{
    public const byte PayloadTag = 2;

    /// <summary>
    /// Worked size: 1 op byte + 16 for four floats + 4 rgba + 4 depth + 4 seconds = 29, and the
    /// last field starts at 25 and ends at 29.
    /// </summary>
    private const int TrailSize = 29; // op + 4 floats + rgba + depth + seconds

    public static byte[] EncodeTrail(Vector2 position, Vector2 scale, Color color, int depth, float duration)
    {
        var body = new byte[TrailSize];
        body[0] = 0; // op
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(1, 4), position.X);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(5, 4), position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(9, 4), scale.X);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(13, 4), scale.Y);
        body[17] = color.R;
        body[18] = color.G;
        body[19] = color.B;
        body[20] = color.A;
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(21, 4), depth);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(25, 4), duration);
        return body;
    }

    public static bool TryDecodeTrail(byte[] body, int offset, int length, out Vector2 position,
        out Vector2 scale, out Color color, out int depth, out float duration)
    {
        // Out parameters are filled before any early return, so a rejected body yields zero
        // position, unit scale, white, depth 0 and duration 0.
        position = Vector2.Zero;
        scale = Vector2.One;
        color = Color.White;
        depth = 0;
        duration = 0f;
        // Only a minimum length is enforced: bytes past the first 29 are ignored. Example: a
        // 40-byte array with offset 12 leaves 28 bytes, so length 29 fails the range test.
        if (offset < 0 || length < TrailSize || length > body.Length - offset) return false;
        // An op byte other than 0 is rejected, so the caller can tell a trail body from any other
        // op.
        if (body[offset] != 0) return false;
        position = new Vector2(
            BinaryPrimitives.ReadSingleLittleEndian(body.AsSpan(offset + 1)),
            BinaryPrimitives.ReadSingleLittleEndian(body.AsSpan(offset + 5)));
        scale = new Vector2(
            BinaryPrimitives.ReadSingleLittleEndian(body.AsSpan(offset + 9)),
            BinaryPrimitives.ReadSingleLittleEndian(body.AsSpan(offset + 13)));
        color = new Color(body[offset + 17], body[offset + 18], body[offset + 19], body[offset + 20]);
        depth = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset + 21));
        duration = BinaryPrimitives.ReadSingleLittleEndian(body.AsSpan(offset + 25));
        return true;
    }
}
