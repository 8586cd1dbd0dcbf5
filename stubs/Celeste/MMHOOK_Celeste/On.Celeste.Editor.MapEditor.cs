// Stand-in for MMHOOK_Celeste's On.Celeste.Editor.MapEditor: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste.Editor {
    public static partial class MapEditor {
        public delegate void orig_ctor(global::Celeste.Editor.MapEditor self, global::Celeste.AreaKey area, bool reloadMapData);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Editor.MapEditor self, global::Celeste.AreaKey area, bool reloadMapData);
        internal static hook_ctor _ctor;
        public static event hook_ctor ctor { add => _ctor += value; remove => _ctor -= value; }
    }
}
