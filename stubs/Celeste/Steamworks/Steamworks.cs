// Stand-in for Steamworks.NET: Steam is never running here, so no ticket or persona is ever handed out.
using System;

namespace Steamworks {
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public struct HAuthTicket : IEquatable<HAuthTicket> {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;

        public HAuthTicket(uint value) {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => (int)m_HAuthTicket;
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.Equals(b);
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => !a.Equals(b);
    }

    public struct GetTicketForWebApiResponse_t {
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public static class SteamAPI {
        public static bool IsSteamRunning() => false;
    }

    public static class SteamUser {
        public static HAuthTicket GetAuthTicketForWebApi(string identity) => HAuthTicket.Invalid;
    }

    public static class SteamFriends {
        public static string GetPersonaName() => "";
    }

    // A registered Steam callback; with no Steam client it is never dispatched.
    public sealed class Callback<T> : IDisposable {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate func;

        private Callback(DispatchDelegate func) {
            this.func = func;
        }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        /// <summary>
        /// Dispose only drops the handler; in Steamworks.NET it also unregisters the callback from
        /// the Steam client.
        /// </summary>
        public void Dispose() => func = null;
    }
}
