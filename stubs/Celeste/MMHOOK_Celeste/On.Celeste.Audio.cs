// Stand-in for MMHOOK_Celeste's On.Celeste.Audio: the hook events the mod subscribes (MonoMod delegate shapes).
using FMOD.Studio;
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class Audio {
        public delegate EventInstance orig_Play_string(string path);
        public delegate EventInstance hook_Play_string(orig_Play_string orig, string path);
        internal static hook_Play_string _Play_string;
        /// <summary>
        /// Adding only stores the handler in _Play_string, and nothing here invokes it. MMHOOK's
        /// add detours Audio.Play(string) so the handler runs in its place and receives orig to
        /// call the game code.
        /// </summary>
        public static event hook_Play_string Play_string { add => _Play_string += value; remove => _Play_string -= value; }
        public delegate EventInstance orig_Play_string_Vector2(string path, Vector2 position);
        public delegate EventInstance hook_Play_string_Vector2(orig_Play_string_Vector2 orig, string path, Vector2 position);
        internal static hook_Play_string_Vector2 _Play_string_Vector2;
        public static event hook_Play_string_Vector2 Play_string_Vector2 { add => _Play_string_Vector2 += value; remove => _Play_string_Vector2 -= value; }
        public delegate EventInstance orig_Play_string_Vector2_string_float(string path, Vector2 position, string param, float value);
        public delegate EventInstance hook_Play_string_Vector2_string_float(orig_Play_string_Vector2_string_float orig, string path, Vector2 position, string param, float value);
        internal static hook_Play_string_Vector2_string_float _Play_string_Vector2_string_float;
        public static event hook_Play_string_Vector2_string_float Play_string_Vector2_string_float { add => _Play_string_Vector2_string_float += value; remove => _Play_string_Vector2_string_float -= value; }
        public delegate EventInstance orig_Play_string_Vector2_string_float_string_float(string path, Vector2 position, string param, float value, string param2, float value2);
        public delegate EventInstance hook_Play_string_Vector2_string_float_string_float(orig_Play_string_Vector2_string_float_string_float orig, string path, Vector2 position, string param, float value, string param2, float value2);
        internal static hook_Play_string_Vector2_string_float_string_float _Play_string_Vector2_string_float_string_float;
        public static event hook_Play_string_Vector2_string_float_string_float Play_string_Vector2_string_float_string_float { add => _Play_string_Vector2_string_float_string_float += value; remove => _Play_string_Vector2_string_float_string_float -= value; }
        public delegate EventInstance orig_Play_string_string_float(string path, string param, float value);
        public delegate EventInstance hook_Play_string_string_float(orig_Play_string_string_float orig, string path, string param, float value);
        internal static hook_Play_string_string_float _Play_string_string_float;
        public static event hook_Play_string_string_float Play_string_string_float { add => _Play_string_string_float += value; remove => _Play_string_string_float -= value; }
        public delegate bool orig_SetMusic(string path, bool startPlaying, bool allowFadeOut);
        public delegate bool hook_SetMusic(orig_SetMusic orig, string path, bool startPlaying, bool allowFadeOut);
        internal static hook_SetMusic _SetMusic;
        public static event hook_SetMusic SetMusic { add => _SetMusic += value; remove => _SetMusic -= value; }
        public delegate void orig_SetParameter(EventInstance instance, string param, float value);
        public delegate void hook_SetParameter(orig_SetParameter orig, EventInstance instance, string param, float value);
        internal static hook_SetParameter _SetParameter;
        public static event hook_SetParameter SetParameter { add => _SetParameter += value; remove => _SetParameter -= value; }
        public delegate void orig_Stop(EventInstance instance, bool allowFadeOut);
        public delegate void hook_Stop(orig_Stop orig, EventInstance instance, bool allowFadeOut);
        internal static hook_Stop _Stop;
        /// <summary>
        /// Removing here only drops the handler from _Stop, while in MMHOOK it also undoes the
        /// detour on Audio.Stop.
        /// </summary>
        public static event hook_Stop Stop { add => _Stop += value; remove => _Stop -= value; }
    }
}
