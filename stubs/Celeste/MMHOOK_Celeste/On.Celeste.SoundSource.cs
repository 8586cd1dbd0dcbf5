// Stand-in for MMHOOK_Celeste's On.Celeste.SoundSource: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class SoundSource {
        public delegate global::Celeste.SoundSource orig_Param(global::Celeste.SoundSource self, string param, float value);
        public delegate global::Celeste.SoundSource hook_Param(orig_Param orig, global::Celeste.SoundSource self, string param, float value);
        internal static hook_Param _Param;
        /// <summary>
        /// Adding or removing a handler here only changes the static field; in MMHOOK, adding
        /// installs a detour so the handler wraps the game's SoundSource method.
        /// </summary>
        public static event hook_Param Param { add => _Param += value; remove => _Param -= value; }
        public delegate global::Celeste.SoundSource orig_Play(global::Celeste.SoundSource self, string path, string param, float value);
        public delegate global::Celeste.SoundSource hook_Play(orig_Play orig, global::Celeste.SoundSource self, string path, string param, float value);
        internal static hook_Play _Play;
        public static event hook_Play Play { add => _Play += value; remove => _Play -= value; }
    }
}
