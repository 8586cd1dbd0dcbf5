using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    /// <summary>
    /// The local player's state for one frame of a room.
    /// </summary>
    public struct PlayerFrame
    {
        public float X, Y;
        public float RemainderX, RemainderY;
        public float SpeedX, SpeedY;
        public byte StateMachineState;
        public float Stamina;
        public byte Dashes;
        public ushort InputBitmask;
        public byte AimAngle;
        public ushort AnimationIndex;
        public byte Facing;
        public byte HairR, HairG, HairB;
        public byte Visible;
        // The camera position this frame
        public float CameraX, CameraY;
        /// <summary>ms into the session, for the replay viewer's timebar</summary>
        public uint SessionTimeMs;
        // Wind applied this frame, zero unless a level has wind
        public float WindX, WindY;
        // The sprite's transform scale, which is NOT the logical Facing
        public float SpriteScaleX, SpriteScaleY;
        // Gameplay counters and values the replay needs to play back faithfully
        public byte Ducking;
        public byte CoyoteFrames;
        public byte JumpFrames;
        public byte DashCooldownFrames;
        public byte ForceMoveFrames;
        public byte RetainFrames;
        public byte LiftFrames;
        public byte FreezeFrames;
        public byte NoControlFrames;
        public sbyte ForceMoveDir;
        public float RetainedSpeed;
        public float LiftBoostX, LiftBoostY;
        public float MaxFall;
        public ushort Status;

        /// <summary>
        /// Has is true if any bit of the flag is set; e.g. Has(6) holds when only bit 2 is set.
        /// </summary>
        public bool HasStatus => (Status & 1) != 0;
        public bool Has(ushort flag) => (Status & flag) != 0;

        // The exact position is the grid position plus the sub-pixel remainder
        public float ExactX => X + RemainderX;
        /// <summary>
        /// Example: Y 40 with remainder -0.3 gives 39.7.
        /// </summary>
        public float ExactY => Y + RemainderY;
    }

    /// <summary>
    /// Per-frame camera and sprite effects. Default centres the zoom focus on the 320 by 180 game
    /// view.
    /// </summary>
    public struct ScreenFrame
    {
        public float Anxiety;
        public float AnxietyOriginX, AnxietyOriginY;
        public float Glitch;
        public float Zoom;
        public float ZoomFocusX, ZoomFocusY;
        public float ScreenPadding;
        public float ShakeX, ShakeY;
        public float Flash;
        public byte FlashR, FlashG, FlashB;
        public float SpriteRotation;
        public int SpriteMode;
        public byte AnimFrame;
        public byte FxFlags;
        public float HairStepX, HairStepY;
        public float HairStepInFacing, HairStepApproach, HairStepYSine;
        public float IntroEase;
        public float DeadOffsetX, DeadOffsetY;
        public short AimX, AimY;
        public short FeatherX, FeatherY;
        public float ZoomTarget;

        /// <summary>
        /// A no-zoom frame. Zoom 0 is not "no zoom" - it would render at zero scale - so fill
        /// frames this way instead of constructing {} directly.
        /// </summary>
        public static ScreenFrame Default => new()
        {
            Zoom = 1f,
            ZoomFocusX = 160f,
            ZoomFocusY = 90f,
            FlashR = 255, FlashG = 255, FlashB = 255,
            ZoomTarget = 1f,
        };
    }

    public sealed class Keyframe
    {
        /// <summary>
        /// 300 frames, five seconds at the game's 60 frames per second.
        /// </summary>
        public const int Interval = 300;
        public uint FrameIndex;
        public List<EntityFrame> Entities = new();
    }

    /// <summary>
    /// A change in how the local player's hair looks, in effect from FrameIndex on.
    /// </summary>
    public struct HairStyleEvent
    {
        public uint FrameIndex;
        public sbyte Dashes;
        public Color? SpriteTint;
        public Color[] HairColors;

        public bool SameLookAs(in HairStyleEvent other)
        {
            if (Dashes != other.Dashes) return false;
            // Two null tints compare equal.
            if (SpriteTint != other.SpriteTint) return false;
            // Two null hair arrays match and one null differs; otherwise the colours are compared
            // element by element, not by reference.
            if (HairColors == null || other.HairColors == null)
                return HairColors == other.HairColors;
            return HairColors.AsSpan().SequenceEqual(other.HairColors);
        }
    }

    public sealed class RoomBlock
    {
        public ushort RoomIndex;
        /// <summary>
        /// Empty rather than null, like the lists below, so a new block never holds nulls.
        /// </summary>
        public string RoomName = "";
        public uint StartFrame;
        public List<string> Keys = new();
        public List<string> DoNotLoad = new();
        public List<string> Flags = new();
        public byte CoreMode;
        public bool Skipped;
        public List<EntityManifestEntry> Entities = new();
        public List<PlayerFrame> PlayerFrames = new();
        public List<ScreenFrame> ScreenFrames = new();
        public List<List<EntityFrame>> EntityFrames = new();
        /// <summary>Full entity state every <see cref="Keyframe.Interval"/> frames</summary>
        public List<Keyframe> Keyframes = new();
        public List<SpikeTriggerEvent> SpikeTriggers = new();
    }
}
