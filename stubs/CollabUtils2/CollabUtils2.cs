// Stand-in for the CollabUtils2 mod: its ModInterop exports LobbyHelper (what a collab SID is) and ReturnToLobbyHelper (a map's saved state, entering a map).
using System;
using System.Linq;
using MonoMod.ModInterop;

namespace Celeste.Mod.CollabUtils2 {
    public class CollabModule : EverestModule {
        public override void Load() {
            typeof(LobbyHelper).ModInterop();
            typeof(ReturnToLobbyHelper).ModInterop();
        }

        public override void Unload() { }
    }

    /// <summary>A collab's maps are "Collab/Chapter/Map": its lobbies in "Collab/0-Lobbies/", its gyms in "Collab/0-Gyms/".</summary>
    [ModExportName("CollabUtils2.LobbyHelper")]
    public static class LobbyHelper {
        public static bool IsCollabLobby(string sid) => sid.Contains("/0-Lobbies/", StringComparison.Ordinal);

        public static bool IsCollabGym(string sid) => sid.Contains("/0-Gyms/", StringComparison.Ordinal);

        /// <summary>A map of a collab (one with a lobby among the loaded maps) that is neither a lobby nor a gym.</summary>
        public static bool IsCollabMap(string sid) =>
            !IsCollabLobby(sid) && !IsCollabGym(sid)
            && AreaData.Areas.Any(a => a?.SID?.StartsWith(sid.Split('/')[0] + "/0-Lobbies/", StringComparison.Ordinal) == true);
    }

    [ModExportName("CollabUtils2.ReturnToLobbyHelper")]
    public static class ReturnToLobbyHelper {
        /// <summary>Whether the game keeps a session of that map to resume.</summary>
        public static bool HasSavedState(string sid) => SaveData.Instance?.CurrentSession?.Area.SID == sid;

        /// <summary>Enters the map's A-side afresh, in room (null: its start); the other arguments are not used here.</summary>
        public static void TeleportToMapWithReturnToLobby(string sid, string room, int _, bool __, bool ___) {
            Logger.Log(LogLevel.Info, "CollabUtils2", $"Teleporting to {sid} with return to lobby");
            LevelEnter.Go(new Session(AreaData.Get(sid).ToKey(), room), false);
        }
    }
}
