// Stand-in for MMHOOK_Celeste's On.Celeste.MenuOptions: the hook events the mod subscribes (MonoMod delegate shapes).
using FMOD.Studio;
namespace On.Celeste {
    public static partial class MenuOptions {
        public delegate global::Celeste.TextMenu orig_Create(bool inGame, EventInstance snapshot);
        public delegate global::Celeste.TextMenu hook_Create(orig_Create orig, bool inGame, EventInstance snapshot);
        internal static hook_Create _Create;
        public static event hook_Create Create { add => _Create += value; remove => _Create -= value; }
    }
}
