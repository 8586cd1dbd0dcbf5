/*
 * Wraps two CollabUtils2 export groups bound through MonoMod ModInterop. The delegate fields stay
 * null until Initialize binds them and the mod actually exports them, and each wrapper then
 * answers false.
 */
using System;
using MonoMod.ModInterop;

namespace Celeste.Mod.CelesteRanked.Interop;

// Optional imports from CollabUtils2's lobby helpers; every call falls back when
// the mod isn't loaded.
public static class CollabUtils2Import {
    /// <summary>
    /// When the import is unbound, the null-conditional call gives null and the wrapper returns
    /// false.
    /// </summary>
    public static bool IsCollabLobby(string sid) => ModImports.IsCollabLobby?.Invoke(sid) ?? false;
    public static bool IsCollabGym(string sid)   => ModImports.IsCollabGym?.Invoke(sid) ?? false;
    public static bool IsCollabMap(string sid)   => ModImports.IsCollabMap?.Invoke(sid) ?? false;

    public static bool HasSavedState(string sid) => LobbyImports.HasSavedState?.Invoke(sid) ?? false;

    // enters sid through CollabUtils2 so it returns to the lobby afterwards
    public static bool TryEnterFromStart(string sid) {
        // Returning false when the teleport export is absent lets the caller enter the map another
        // way.
        if (LobbyImports.TeleportToMapWithReturnToLobby == null)
            return false;
        // A saved state is only logged here; the teleport call below is made the same way whether
        // or not one exists.
        if (HasSavedState(sid))
            Logger.Log(LogLevel.Info, "CelesteRanked",
                $"[Lobby] Dropping collab save state for {sid} so the race starts from start");
        LobbyImports.TeleportToMapWithReturnToLobby(sid, null, 1, false, false);
        return true;
    }

    /// <summary>
    /// Must run before any wrapper returns a real answer, because it fills the delegate fields by
    /// matching their names against the exports.
    /// </summary>
    public static void Initialize() {
        typeof(ModImports).ModInterop();
        typeof(LobbyImports).ModInterop();
    }

    /// <summary>
    /// The attribute names the export group, and each field name must match an exported name in it.
    /// </summary>
    [ModImportName("CollabUtils2.LobbyHelper")]
    private static class ModImports {
        public static Func<string, bool>? IsCollabLobby;
        public static Func<string, bool>? IsCollabGym;
        public static Func<string, bool>? IsCollabMap;
    }

    [ModImportName("CollabUtils2.ReturnToLobbyHelper")]
    private static class LobbyImports {
        public static Func<string, bool>? HasSavedState;
        public static Action<string, string?, int, bool, bool>? TeleportToMapWithReturnToLobby;
    }
}
