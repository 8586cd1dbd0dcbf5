// Stand-in for MMHOOK_Celeste's On.Celeste.Actor: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class Actor {
        public delegate bool orig_TrySquishWiggle_CollisionData_int_int(global::Celeste.Actor self, global::Celeste.CollisionData data, int wiggleX, int wiggleY);
        public delegate bool hook_TrySquishWiggle_CollisionData_int_int(orig_TrySquishWiggle_CollisionData_int_int orig, global::Celeste.Actor self, global::Celeste.CollisionData data, int wiggleX, int wiggleY);
        internal static hook_TrySquishWiggle_CollisionData_int_int _TrySquishWiggle_CollisionData_int_int;
        /// <summary>
        /// This only stores the handler. MMHOOK's add detours Actor.TrySquishWiggle so the handler
        /// runs in its place.
        /// </summary>
        public static event hook_TrySquishWiggle_CollisionData_int_int TrySquishWiggle_CollisionData_int_int { add => _TrySquishWiggle_CollisionData_int_int += value; remove => _TrySquishWiggle_CollisionData_int_int -= value; }
    }
}
