namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    /// <summary>
    /// The uncompressed .clrp header: the ASCII container tag and the container versions this
    /// build writes and reads.
    /// </summary>
    public static class ReplayMagic
    {
        public const string Container = "CLRP";
        public const int ContainerVersion = 1;
        public const int MinContainerVersion = 1;
    }

    public sealed class ModDependency
    {
        public string Name = "";
        public string Version = "";
    }

    public sealed class ReplayParticipant
    {
        public string PlayerId = "";
        public string Username = "";
    }

    /// <summary>Written as one byte; the values are part of the file format.</summary>
    public enum ReplayEventType : byte
    {
        RoomEnter = 0,
        RoomExit = 1,
        Death = 2,
    }

    public struct ReplayEvent
    {
        public uint FrameIndex;
        public ReplayEventType Type;
        public ushort RoomIndex;
    }

    /// <summary>
    /// A sound started on a frame; X and Y count only when HasPosition is nonzero.
    /// StopFrameIndex is uint.MaxValue while the sound was never stopped.
    /// </summary>
    public struct SfxEvent
    {
        public uint FrameIndex;
        public ushort SfxIndex;
        public byte HasPosition;
        public float X, Y;
        public uint StopFrameIndex;
    }

    public struct TrailEvent
    {
        public uint FrameIndex;
        public float X, Y;
        public float ScaleX, ScaleY;
        public byte R, G, B;
        public int Depth;
        public float Duration;
    }

    /// <summary>Music and ambience are indexes into <see cref="ReplayFile.SfxNames"/>.</summary>
    public struct MusicEvent
    {
        public uint FrameIndex;
        public ushort MusicIndex;
        public ushort AmbienceIndex;
        public byte Progress;
    }

    public struct CoreModeEvent
    {
        public uint FrameIndex;
        public byte Mode;
    }

    /// <summary>Kind 0 is a key, 1 a do-not-load entry, 2 a flag; Added is 1 when it was added.</summary>
    public struct SessionStateEvent
    {
        public uint FrameIndex;
        public byte Kind;
        public byte Added;
        public string Value;
    }

    public struct DustEvent
    {
        public uint FrameIndex;
        public float X, Y;
        public float Direction;
        public byte Count;
        public byte Fg;
    }

    public struct SpeedRingEvent
    {
        public uint FrameIndex;
        public float X, Y;
        public float Angle;
        public byte R, G, B;
    }

    public struct SlashFxEvent
    {
        public uint FrameIndex;
        public float X, Y;
        public float Direction;
    }

    public struct SpikeTriggerEvent
    {
        public ushort EntityId;
        public byte SegmentIndex;
        public uint FrameIndex;
    }

    /// <summary>An entity of a room: its type (Type.FullName) and where and when it appeared.</summary>
    public struct EntityManifestEntry
    {
        public ushort EntityId;
        public string TypeName;
        public float SpawnX, SpawnY;
        public uint SpawnFrame;
    }

    /// <summary>
    /// One entity on one frame. Flags: 1 present, 2 triggered, 8 hidden, 16 collidable, and
    /// <see cref="FlagHasHair"/> / <see cref="FlagHasTint"/> when the colour bytes follow.
    /// AnimIndex 65535 is no animation.
    /// </summary>
    public struct EntityFrame
    {
        public const byte FlagHasHair = 32;
        public const byte FlagHasTint = 64;

        public ushort EntityId;
        public float X, Y;
        public byte Flags;
        public ushort AnimIndex;
        public byte GfxMask;
        public float Extra;
        public byte HairR, HairG, HairB;
        public byte TintR, TintG, TintB;
    }

    /// <summary>Bits of <see cref="PlayerFrame.InputBitmask"/>.</summary>
    public enum InputBit : ushort
    {
        Left = 1,
        Right = 2,
        Up = 4,
        Down = 8,
        Jump = 16,
        Dash = 32,
        Grab = 64,
        CrouchDash = 128,
        Talk = 256,
        JumpPressed = 512,
        DashPressed = 1024,
        GrabPressed = 2048,
        CrouchDashPressed = 4096,
        PauseEsc = 8192,
    }

    /// <summary>Bits of <see cref="PlayerFrame.Status"/>; Alive is always set on a recorded frame.</summary>
    public static class StatusBit
    {
        public const ushort Alive = 1;
        public const ushort InControl = 2;
        public const ushort CanDash = 4;
        public const ushort Dead = 8;
        public const ushort InCutscene = 16;
        public const ushort HoldingSlowFall = 32;
        public const ushort Dying = 64;
        public const ushort WallLeft = 128;
        public const ushort WallRight = 256;
        public const ushort CanGrabHoldable = 512;
    }
}
