// Stand-in for MMHOOK_Celeste's IL.* events the mod subscribes: manipulators are kept, never run (no game IL here).
using MonoMod.Cil;
namespace IL.Celeste { public static partial class AngryOshiro {
    /// <summary>
    /// In MMHOOK, adding a manipulator rewrites the game method's IL at once, so its errors appear
    /// on subscribe. Here they never appear, since the manipulator is not run.
    /// </summary>
    public static event ILContext.Manipulator ChaseUpdate;
    public static event ILContext.Manipulator Render;
} }
namespace IL.Celeste { public static partial class BadelineBoost {
    public static event ILContext.Manipulator Update;
} }
namespace IL.Celeste { public static partial class CS02_DreamingPhonecall {
    public static event ILContext.Manipulator OnEnd;
} }
namespace IL.Celeste { public static partial class CS06_Campfire {
    public static event ILContext.Manipulator OnBegin;
    public static event ILContext.Manipulator OnEnd;
} }
namespace IL.Celeste { public static partial class CS06_StarJumpEnd {
    public static event ILContext.Manipulator OnBegin;
} }
namespace IL.Celeste { public static partial class CS07_Ascend {
    public static event ILContext.Manipulator Cutscene;
    public static event ILContext.Manipulator OnEnd;
} }
namespace IL.Celeste { public static partial class CS10_BadelineHelps {
    public static event ILContext.Manipulator OnEnd;
} }
namespace IL.Celeste { public static partial class CS10_Gravestone {
    public static event ILContext.Manipulator BadelineRejoin;
    public static event ILContext.Manipulator OnEnd;
} }
namespace IL.Celeste { public static partial class CS10_MoonIntro {
    public static event ILContext.Manipulator OnEnd;
} }
namespace IL.Celeste { public static partial class EventTrigger {
    public static event ILContext.Manipulator OnEnter;
} }
namespace IL.Celeste { public static partial class FlingBird {
    public static event ILContext.Manipulator Awake;
    public static event ILContext.Manipulator Update;
} }
namespace IL.Celeste { public static partial class HeartGem {
    public static event ILContext.Manipulator Awake;
    public static event ILContext.Manipulator OnPlayer;
} }
namespace IL.Celeste { public static partial class HeartGemDoor {
    public static event ILContext.Manipulator Awake;
} }
namespace IL.Celeste { public static partial class Level {
    public static event ILContext.Manipulator EnforceBounds;
} }
namespace IL.Celeste { public static partial class LightningRenderer {
    public static event ILContext.Manipulator Track;
} }
namespace IL.Celeste { public static partial class NPC03_Oshiro_Lobby {
    public static event ILContext.Manipulator Added;
} }
namespace IL.Celeste { public static partial class OshiroTrigger {
    public static event ILContext.Manipulator OnEnter;
} }
namespace IL.Celeste { public static partial class Player {
    public static event ILContext.Manipulator FinishFlingBird;
    public static event ILContext.Manipulator StarFlyUpdate;
} }
namespace IL.Celeste { public static partial class SandwichLava {
    public static event ILContext.Manipulator Awake;
    public static event ILContext.Manipulator Update;
} }
namespace IL.Celeste { public static partial class Seeker {
    public static event ILContext.Manipulator IdleUpdate;
} }
namespace IL.Celeste { public static partial class SummitGem {
    public static event ILContext.Manipulator OnPlayer;
} }
namespace IL.Celeste { public static partial class TempleGate {
    public static event ILContext.Manipulator Awake;
    public static event ILContext.Manipulator Update;
} }
namespace IL.Celeste { public static partial class TheoCrystal {
    public static event ILContext.Manipulator Update;
} }
namespace IL.Celeste { public static partial class WindController {
    public static event ILContext.Manipulator SnapWind;
    public static event ILContext.Manipulator Update;
} }
