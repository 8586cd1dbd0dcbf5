/*
 * Packs one live-ghost frame into a byte payload and reads it back. Encode writes a 36-byte fixed
 * block, then up to three optional tails in a set order: the animation name with a length byte,
 * the hair nodes with a count byte and three bytes each, and the sprite tint. A flag bit announces
 * each tail, and TryDecode reads them in the same order. The dash count shares the flags byte, and
 * the caller supplies the room as a hash, for which RoomHash is one source.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.LiveGhost;

/// <summary>
/// Wire format for the live ghost's frames, tag <see cref="PayloadTag"/> on the
/// out-of-band stream. Encode/decode take and return just the payload.
///
/// Fixed part: room hash, session time, position, sprite scale, stamina, flags,
/// hair color and sprite mode. Optional tails follow in order: the current
/// animation name, the hair node colors and the sprite tint.
/// </summary>
public static class GhostFrameCodec
{
    public const byte PayloadTag = 1;

    // u32 roomHash + u32 timestamp + 5 floats (x,y,scaleX,scaleY,stamina)
    // + flags + hair rgb + i32 spriteMode
    private const int FixedSize = 4 + 4 + 20 + 1 + 3 + 4;

    /// <summary>
    /// An encoded name longer than 64 UTF-8 bytes is dropped entirely, not truncated, and its
    /// length fits the single length byte.
    /// </summary>
    private const int MaxAnimBytes = 64;
    /// <summary>
    /// Encode keeps only the first 30 nodes, and TryDecode rejects any count above 30.
    /// </summary>
    private const int MaxHairNodes = 30;

    // bit0 Visible, bit1 Facing right, bit2 has-animation-name,
    // bit3 has-hair, bit4 has-sprite-tint
    private const byte FlagVisible = 1 << 0;
    private const byte FlagfacingRight = 1 << 1;
    private const byte FlagHasAnimation = 1 << 2;
    private const byte FlagHasHair = 1 << 3;
    private const byte FlagHasSpriteTint = 1 << 4;

    // bits 5-7: dash count +1 (-1..6).
    private const int DashesShift = 5;
    /// <summary>
    /// Three bits hold 0..7, so storing dashes + 1 covers -1..6. Example: 2 dashes stores 3, giving
    /// 0b011 &lt;&lt; 5 = 0x60 in the flags byte.
    /// </summary>
    private const int DashesMask = 0b111;
    private const int MinDashes = -1;
    private const int MaxDashes = 6;

    /// <summary>FNV-1a hash of a room name.</summary>
    public static uint RoomHash(string roomName)
    {
        // FNV-1a over UTF-16 chars with the 32-bit offset basis and prime; the uint multiply
        // wraps. An empty name returns the offset basis unchanged.
        uint hash = 2166136261;
        foreach (char c in roomName)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash;
    }

    // The frame struct's layout is wire layout, so a change here has to
    // be deliberate.
    public static byte[] Encode(uint roomHash, in PlayerFrame f, string animName,
        int spriteMode = (int)PlayerSpriteMode.Madeline, Color[] hair = null,
        Color? spriteTint = null, int dashes = 0)
    {
        byte[] animBytes = string.IsNullOrEmpty(animName) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(animName);
        // A name that is too long is sent as absent, so its flag stays clear.
        if (animBytes.Length > MaxAnimBytes) animBytes = Array.Empty<byte>();
        int hairCount = Math.Min(hair?.Length ?? 0, MaxHairNodes);
        // Size example: name "idle" (4 bytes), 5 hair nodes and a tint give 36 + 5 + 16 + 3 = 60
        // bytes.
        var body = new byte[FixedSize
            + (animBytes.Length == 0 ? 0 : 1 + animBytes.Length)
            + (hairCount == 0 ? 0 : 1 + hairCount * 3)
            + (spriteTint == null ? 0 : 3)];
        var span = body.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span[0..], roomHash);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], f.SessionTimeMs);
        BinaryPrimitives.WriteSingleLittleEndian(span[8..], f.X);
        BinaryPrimitives.WriteSingleLittleEndian(span[12..], f.Y);
        BinaryPrimitives.WriteSingleLittleEndian(span[16..], f.SpriteScaleX);
        BinaryPrimitives.WriteSingleLittleEndian(span[20..], f.SpriteScaleY);
        BinaryPrimitives.WriteSingleLittleEndian(span[24..], f.Stamina);
        byte flags = 0;
        if (f.Visible != 0) flags |= FlagVisible;
        if (f.Facing != 0) flags |= FlagfacingRight;
        if (animBytes.Length != 0) flags |= FlagHasAnimation;
        if (hairCount > 0) flags |= FlagHasHair;
        if (spriteTint != null) flags |= FlagHasSpriteTint;
        // Out-of-range counts are clamped before packing: 9 dashes becomes 6 (field 7), and -3
        // becomes -1 (field 0).
        int dashField = Math.Clamp(dashes, MinDashes, MaxDashes) - MinDashes;
        flags |= (byte)((dashField & DashesMask) << DashesShift);
        // The flags sit right after the seven 4-byte fields, at offset 28.
        body[28] = flags;
        body[29] = f.HairR;
        body[30] = f.HairG;
        body[31] = f.HairB;
        BinaryPrimitives.WriteInt32LittleEndian(span[32..], spriteMode);
        // The tails follow in the order name, hair, tint, matching the order TryDecode reads them.
        int pos = FixedSize;
        if (animBytes.Length != 0)
        {
            body[pos++] = (byte)animBytes.Length;
            Buffer.BlockCopy(animBytes, 0, body, pos, animBytes.Length);
            pos += animBytes.Length;
        }
        if (hairCount > 0)
        {
            body[pos++] = (byte)hairCount;
            for (int i = 0; i < hairCount; i++)
            {
                // Only RGB goes on the wire; node alpha is not carried.
                body[pos++] = hair[i].R;
                body[pos++] = hair[i].G;
                body[pos++] = hair[i].B;
            }
        }
        if (spriteTint != null)
        {
            Color tint = spriteTint.Value;
            body[pos++] = tint.R;
            body[pos++] = tint.G;
            body[pos++] = tint.B;
        }
        return body;
    }

    public static bool TryDecode(byte[] body, int offset, int length,
        out uint roomHash, out PlayerFrame frame, out string animName, out int spriteMode,
        out Color[] hair, out Color? spriteTint, out int dashes)
    {
        // Defaults are set first because out values must be assigned on every path. A body that
        // fails a later tail check still returns false with the fixed fields already filled in.
        roomHash = 0;
        frame = default;
        animName = "";
        spriteMode = (int)PlayerSpriteMode.Madeline;
        hair = null;
        spriteTint = null;
        dashes = 0;
        // The fixed block is only read once 36 bytes are known to be present.
        if (length < FixedSize) return false;
        if (offset < 0 || length < 0 || length > body.Length - offset) return false;
        // The span is limited to length, so every read below stays inside the caller's slice.
        var span = body.AsSpan(offset, length);
        roomHash = BinaryPrimitives.ReadUInt32LittleEndian(span[0..]);
        frame.SessionTimeMs = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        frame.X = BinaryPrimitives.ReadSingleLittleEndian(span[8..]);
        frame.Y = BinaryPrimitives.ReadSingleLittleEndian(span[12..]);
        frame.SpriteScaleX = BinaryPrimitives.ReadSingleLittleEndian(span[16..]);
        frame.SpriteScaleY = BinaryPrimitives.ReadSingleLittleEndian(span[20..]);
        frame.Stamina = BinaryPrimitives.ReadSingleLittleEndian(span[24..]);
        byte flags = span[28];
        frame.Visible = (byte)((flags & FlagVisible) != 0 ? 1 : 0);
        frame.Facing = (byte)((flags & FlagfacingRight) != 0 ? 1 : 0);
        frame.HairR = span[29];
        frame.HairG = span[30];
        frame.HairB = span[31];
        // Reverses the encoder's +1: field 3 decodes to 2 dashes, and field 0 to -1.
        dashes = ((flags >> DashesShift) & DashesMask) + MinDashes;
        spriteMode = BinaryPrimitives.ReadInt32LittleEndian(span[32..]);
        int pos = FixedSize;
        if ((flags & FlagHasAnimation) != 0)
        {
            if (length < pos + 1) return false;
            int n = span[pos++];
            if (length < pos + n) return false;
            // Reads from the array at offset + pos, which covers the same bytes as span[pos..].
            animName = Encoding.UTF8.GetString(body, offset + pos, n);
            pos += n;
        }
        if ((flags & FlagHasHair) != 0)
        {
            if (length < pos + 1) return false;
            int n = span[pos++];
            // A count of 0 is rejected even though the flag is set, since Encode sets the flag
            // only when it writes at least one node.
            if (n == 0 || n > MaxHairNodes || length < pos + n * 3) return false;
            hair = new Color[n];
            for (int i = 0; i < n; i++, pos += 3)
                hair[i] = new Color(span[pos], span[pos + 1], span[pos + 2]);
        }
        if ((flags & FlagHasSpriteTint) != 0)
        {
            if (length < pos + 3) return false;
            spriteTint = new Color(span[pos], span[pos + 1], span[pos + 2]);
        }
        // Any bytes after the last announced tail are ignored.
        return true;
    }
}
