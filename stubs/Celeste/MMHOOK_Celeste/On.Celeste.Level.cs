// Stand-in for MMHOOK_Celeste's On.Celeste.Level: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using System.Collections;
namespace On.Celeste {
    public static partial class Level {
        public delegate void orig_EndCutscene(global::Celeste.Level self);
        public delegate void hook_EndCutscene(orig_EndCutscene orig, global::Celeste.Level self);
        internal static hook_EndCutscene _EndCutscene;
        /// <summary>
        /// Adding only stores the handler in _EndCutscene, and nothing here invokes it. MMHOOK's
        /// add detours Level.EndCutscene so the handler runs in its place and gets orig to call the
        /// game code.
        /// </summary>
        public static event hook_EndCutscene EndCutscene { add => _EndCutscene += value; remove => _EndCutscene -= value; }
        public delegate void orig_EnforceBounds(global::Celeste.Level self, global::Celeste.Player player);
        public delegate void hook_EnforceBounds(orig_EnforceBounds orig, global::Celeste.Level self, global::Celeste.Player player);
        internal static hook_EnforceBounds _EnforceBounds;
        public static event hook_EnforceBounds EnforceBounds { add => _EnforceBounds += value; remove => _EnforceBounds -= value; }
        public delegate void orig_GiveUp(global::Celeste.Level self, int returnIndex, bool restartArea, bool minimal, bool showHint);
        public delegate void hook_GiveUp(orig_GiveUp orig, global::Celeste.Level self, int returnIndex, bool restartArea, bool minimal, bool showHint);
        internal static hook_GiveUp _GiveUp;
        public static event hook_GiveUp GiveUp { add => _GiveUp += value; remove => _GiveUp -= value; }
        public delegate bool orig_IsInBounds_Vector2_Vector2(global::Celeste.Level self, Vector2 position, Vector2 dirPad);
        public delegate bool hook_IsInBounds_Vector2_Vector2(orig_IsInBounds_Vector2_Vector2 orig, global::Celeste.Level self, Vector2 position, Vector2 dirPad);
        internal static hook_IsInBounds_Vector2_Vector2 _IsInBounds_Vector2_Vector2;
        public static event hook_IsInBounds_Vector2_Vector2 IsInBounds_Vector2_Vector2 { add => _IsInBounds_Vector2_Vector2 += value; remove => _IsInBounds_Vector2_Vector2 -= value; }
        public delegate void orig_LoadLevel(global::Celeste.Level self, global::Celeste.Player.IntroTypes introType, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, global::Celeste.Level self, global::Celeste.Player.IntroTypes introType, bool isFromLoader);
        internal static hook_LoadLevel _LoadLevel;
        public static event hook_LoadLevel LoadLevel { add => _LoadLevel += value; remove => _LoadLevel -= value; }
        public delegate void orig_Pause(global::Celeste.Level self, int startIndex, bool minimal, bool quickReset);
        public delegate void hook_Pause(orig_Pause orig, global::Celeste.Level self, int startIndex, bool minimal, bool quickReset);
        internal static hook_Pause _Pause;
        public static event hook_Pause Pause { add => _Pause += value; remove => _Pause -= value; }
        public delegate void orig_Render(global::Celeste.Level self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.Level self);
        internal static hook_Render _Render;
        public static event hook_Render Render { add => _Render += value; remove => _Render -= value; }
        public delegate void orig_TeleportTo(global::Celeste.Level self, global::Celeste.Player player, string nextLevel, global::Celeste.Player.IntroTypes introType, Vector2? nearestSpawn);
        public delegate void hook_TeleportTo(orig_TeleportTo orig, global::Celeste.Level self, global::Celeste.Player player, string nextLevel, global::Celeste.Player.IntroTypes introType, Vector2? nearestSpawn);
        internal static hook_TeleportTo _TeleportTo;
        public static event hook_TeleportTo TeleportTo { add => _TeleportTo += value; remove => _TeleportTo -= value; }
        public delegate IEnumerator orig_TransitionRoutine(global::Celeste.Level self, global::Celeste.LevelData next, Vector2 direction);
        public delegate IEnumerator hook_TransitionRoutine(orig_TransitionRoutine orig, global::Celeste.Level self, global::Celeste.LevelData next, Vector2 direction);
        internal static hook_TransitionRoutine _TransitionRoutine;
        public static event hook_TransitionRoutine TransitionRoutine { add => _TransitionRoutine += value; remove => _TransitionRoutine -= value; }
        public delegate void orig_Update(global::Celeste.Level self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Level self);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
        public delegate void orig_UpdateTime(global::Celeste.Level self);
        public delegate void hook_UpdateTime(orig_UpdateTime orig, global::Celeste.Level self);
        internal static hook_UpdateTime _UpdateTime;
        /// <summary>
        /// Removing here only drops the handler from _UpdateTime, while in MMHOOK it also undoes
        /// the detour on Level.UpdateTime.
        /// </summary>
        public static event hook_UpdateTime UpdateTime { add => _UpdateTime += value; remove => _UpdateTime -= value; }
    }
}
