/*
 * Encodes one frame of screen and player-visual state as a difference from the previous frame.
 * Mask compares two ScreenFrame values and sets one bit per field group that changed. Write emits
 * only those groups in a fixed order, and Read starts from the previous frame and overwrites just
 * the groups whose bits are set. Writer and reader must share the same previous frame and walk the
 * groups in the same bit order, or every later value shifts. All sixteen bits of the ushort are
 * taken, one per group.
 */
using System.IO;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>Field mask for a per-frame screen FX diff.</summary>
internal static class ScreenDelta
{
    /// <summary>
    /// Each constant is one bit. Related fields share a bit, so a change in any one of them
    /// rewrites the whole group.
    /// </summary>
    private const ushort Anxiety = 1 << 0;
    private const ushort AnxietyOrigin = 1 << 1;
    private const ushort Glitch = 1 << 2;
    private const ushort Zoom = 1 << 3;
    private const ushort ZoomFocus = 1 << 4;
    private const ushort ScreenPadding = 1 << 5;
    private const ushort Shake = 1 << 6;
    private const ushort Flash = 1 << 7;
    private const ushort FlashColor = 1 << 8;
    private const ushort SpriteRotation = 1 << 9;
    private const ushort SpriteMode = 1 << 10;
    private const ushort AnimFrame = 1 << 11;
    private const ushort FxFlags = 1 << 12;
    private const ushort HairStep = 1 << 13; //hair step offsets, facing, approach and sine
    private const ushort Respawn = 1 << 14;  //intro ease + death offset
    private const ushort Stick = 1 << 15;    //aim direction + feather direction

    /// <summary>
    /// Compares with !=, so floats must match exactly, and a NaN in either frame always counts as
    /// changed. Example: if only ShakeY and Flash differ, the result is Shake | Flash = 0x40 | 0x80
    /// = 0xC0. Identical frames give 0.
    /// </summary>
    public static ushort Mask(in ScreenFrame a, in ScreenFrame b)
    {
        ushort m = 0;
        if (a.Anxiety != b.Anxiety) m |= Anxiety;
        if (a.AnxietyOriginX != b.AnxietyOriginX || a.AnxietyOriginY != b.AnxietyOriginY) m |= AnxietyOrigin;
        if (a.Glitch != b.Glitch) m |= Glitch;
        if (a.Zoom != b.Zoom || a.ZoomTarget != b.ZoomTarget) m |= Zoom;
        if (a.ZoomFocusX != b.ZoomFocusX || a.ZoomFocusY != b.ZoomFocusY) m |= ZoomFocus;
        if (a.ScreenPadding != b.ScreenPadding) m |= ScreenPadding;
        if (a.ShakeX != b.ShakeX || a.ShakeY != b.ShakeY) m |= Shake;
        if (a.Flash != b.Flash) m |= Flash;
        if (a.FlashR != b.FlashR || a.FlashG != b.FlashG || a.FlashB != b.FlashB) m |= FlashColor;
        if (a.SpriteRotation != b.SpriteRotation) m |= SpriteRotation;
        if (a.SpriteMode != b.SpriteMode) m |= SpriteMode;
        if (a.AnimFrame != b.AnimFrame) m |= AnimFrame;
        if (a.FxFlags != b.FxFlags) m |= FxFlags;
        if (a.HairStepX != b.HairStepX || a.HairStepY != b.HairStepY
            || a.HairStepInFacing != b.HairStepInFacing || a.HairStepApproach != b.HairStepApproach
            || a.HairStepYSine != b.HairStepYSine) m |= HairStep;
        if (a.IntroEase != b.IntroEase || a.DeadOffsetX != b.DeadOffsetX || a.DeadOffsetY != b.DeadOffsetY) m |= Respawn;
        if (a.AimX != b.AimX || a.AimY != b.AimY || a.FeatherX != b.FeatherX || a.FeatherY != b.FeatherY) m |= Stick;
        return m;
    }

    /// <summary>
    /// Writes groups from bit 0 upward, matching Read, and a zero mask writes nothing. ZoomTarget
    /// is always written with Zoom, so the output follows the layout Read expects for version 2 and
    /// later.
    /// </summary>
    public static void Write(BinaryWriter w, ushort mask, in ScreenFrame s)
    {
        if ((mask & Anxiety) != 0) w.Write(s.Anxiety);
        if ((mask & AnxietyOrigin) != 0) { w.Write(s.AnxietyOriginX); w.Write(s.AnxietyOriginY); }
        if ((mask & Glitch) != 0) w.Write(s.Glitch);
        if ((mask & Zoom) != 0) { w.Write(s.Zoom); w.Write(s.ZoomTarget); }
        if ((mask & ZoomFocus) != 0) { w.Write(s.ZoomFocusX); w.Write(s.ZoomFocusY); }
        if ((mask & ScreenPadding) != 0) w.Write(s.ScreenPadding);
        if ((mask & Shake) != 0) { w.Write(s.ShakeX); w.Write(s.ShakeY); }
        if ((mask & Flash) != 0) w.Write(s.Flash);
        if ((mask & FlashColor) != 0) { w.Write(s.FlashR); w.Write(s.FlashG); w.Write(s.FlashB); }
        if ((mask & SpriteRotation) != 0) w.Write(s.SpriteRotation);
        if ((mask & SpriteMode) != 0) w.Write(s.SpriteMode);
        if ((mask & AnimFrame) != 0) w.Write(s.AnimFrame);
        if ((mask & FxFlags) != 0) w.Write(s.FxFlags);
        if ((mask & HairStep) != 0)
        {
            w.Write(s.HairStepX);
            w.Write(s.HairStepY);
            w.Write(s.HairStepInFacing);
            w.Write(s.HairStepApproach);
            w.Write(s.HairStepYSine);
        }
        if ((mask & Respawn) != 0)
        {
            w.Write(s.IntroEase);
            w.Write(s.DeadOffsetX);
            w.Write(s.DeadOffsetY);
        }
        if ((mask & Stick) != 0)
        {
            w.Write(s.AimX);
            w.Write(s.AimY);
            w.Write(s.FeatherX);
            w.Write(s.FeatherY);
        }
    }

    /// <summary>
    /// Copies prev into d so that unset groups keep the last frame's values. With mask 0xC0 it
    /// reads three singles (ShakeX, ShakeY, Flash), 12 bytes in all, and returns prev otherwise
    /// unchanged.
    /// </summary>
    public static ScreenFrame Read(BinaryReader r, ushort mask, in ScreenFrame prev, byte version)
    {
        ScreenFrame d = prev;
        if ((mask & Anxiety) != 0) d.Anxiety = r.ReadSingle();
        if ((mask & AnxietyOrigin) != 0) { d.AnxietyOriginX = r.ReadSingle(); d.AnxietyOriginY = r.ReadSingle(); }
        if ((mask & Glitch) != 0) d.Glitch = r.ReadSingle();
        if ((mask & Zoom) != 0)
        {
            d.Zoom = r.ReadSingle();
            //v1 had no target; settle on Zoom so playback matches live the tick it lands
            d.ZoomTarget = version >= 2 ? r.ReadSingle() : d.Zoom;
        }
        if ((mask & ZoomFocus) != 0) { d.ZoomFocusX = r.ReadSingle(); d.ZoomFocusY = r.ReadSingle(); }
        if ((mask & ScreenPadding) != 0) d.ScreenPadding = r.ReadSingle();
        if ((mask & Shake) != 0) { d.ShakeX = r.ReadSingle(); d.ShakeY = r.ReadSingle(); }
        if ((mask & Flash) != 0) d.Flash = r.ReadSingle();
        // Colour channels are read as single bytes, so Write must emit FlashR, FlashG and FlashB
        // as one byte each.
        if ((mask & FlashColor) != 0) { d.FlashR = r.ReadByte(); d.FlashG = r.ReadByte(); d.FlashB = r.ReadByte(); }
        if ((mask & SpriteRotation) != 0) d.SpriteRotation = r.ReadSingle();
        if ((mask & SpriteMode) != 0) d.SpriteMode = r.ReadInt32();
        if ((mask & AnimFrame) != 0) d.AnimFrame = r.ReadByte();
        if ((mask & FxFlags) != 0) d.FxFlags = r.ReadByte();
        // HairStep is the largest group: five singles, or 20 bytes, whenever any one of them
        // changes.
        if ((mask & HairStep) != 0)
        {
            d.HairStepX = r.ReadSingle();
            d.HairStepY = r.ReadSingle();
            d.HairStepInFacing = r.ReadSingle();
            d.HairStepApproach = r.ReadSingle();
            d.HairStepYSine = r.ReadSingle();
        }
        // IntroEase and both death offsets travel together, so a change to any one of them costs
        // 12 bytes.
        if ((mask & Respawn) != 0)
        {
            d.IntroEase = r.ReadSingle();
            d.DeadOffsetX = r.ReadSingle();
            d.DeadOffsetY = r.ReadSingle();
        }
        // Stick values are read as 16-bit integers, unlike the float groups above.
        if ((mask & Stick) != 0)
        {
            d.AimX = r.ReadInt16();
            d.AimY = r.ReadInt16();
            d.FeatherX = r.ReadInt16();
            d.FeatherY = r.ReadInt16();
        }
        return d;
    }
}
