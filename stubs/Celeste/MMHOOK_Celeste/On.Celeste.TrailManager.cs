// Stand-in for MMHOOK_Celeste's On.Celeste.TrailManager: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using Monocle;
namespace On.Celeste {
    public static partial class TrailManager {
        public delegate global::Celeste.TrailManager.Snapshot orig_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool(Vector2 position, Image sprite, global::Celeste.PlayerHair hair, Vector2 scale, Color color, int depth, float duration, bool frozenUpdate, bool useRawDeltaTime);
        public delegate global::Celeste.TrailManager.Snapshot hook_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool(orig_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool orig, Vector2 position, Image sprite, global::Celeste.PlayerHair hair, Vector2 scale, Color color, int depth, float duration, bool frozenUpdate, bool useRawDeltaTime);
        internal static hook_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool _Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool;
        /// <summary>
        /// The handler is only kept in the static field; MMHOOK's add detours this static
        /// TrailManager.Add overload so the handler runs in its place.
        /// </summary>
        public static event hook_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool { add => _Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool += value; remove => _Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool -= value; }
    }
}
