using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Monocle;
using Steamworks;
using Logger = Celeste.Mod.Logger;
using LogLevel = Celeste.Mod.LogLevel;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>Helpers for interacting with the server: connect, authenticate via Steam, handle errors.</summary>
public static class ServerConnection
{
    /// <summary>Steam identity used when requesting a web API server ticket on the server's behalf.</summary>
    public const string WebApiIdentity = "celesteranked";

    /// <summary>
    /// Created once on the first ticket request and held here so the Steam callback registration
    /// stays alive between requests.
    /// </summary>
    private static Callback<GetTicketForWebApiResponse_t> _webApiTicketResponse;
    private static TaskCompletionSource<string> _pendingTicket;

    /// <summary>WebSocket endpoint: the ranked server's, or the value of the `CELESTE_RANKED_SERVER_URL` environment variable.</summary>
    private static string ServerUrl =>
        Environment.GetEnvironmentVariable("CELESTE_RANKED_SERVER_URL")
        ?? CelesteRankedModule.ApiBaseUrl.Replace("https://", "wss://").Replace("http://", "ws://") + "/ws";

    /// <summary>Starts connecting to the server, using the current Steam identity and the mods installed in the game.</summary>
    public static void Connect()
    {
        string displayName = GetSteamDisplayName();
        string version = CelesteRankedModule.Instance.Metadata.VersionString;

        List<ModEntry> mods = new();
        foreach (EverestModule mod in Everest.Modules)
        {
            var meta = mod.Metadata;
            mods.Add(new ModEntry(meta.Name, meta.VersionString));
        }

        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[WS] Starting connection to {ServerUrl} as '{displayName}' with {mods.Count} mods reported");

        // The ticket getter is passed uncalled, and every failure path in it returns null rather
        // than throwing.
        CelesteRankedModule.Client.Start(ServerUrl, GetSteamTicket, version, mods.ToArray(), displayName);
    }

    /// <summary>Gets a hex web API auth ticket for the ranked server's Steam identity.</summary>
    public static string GetSteamTicket()
    {
        try
        {
            if (!SteamAPI.IsSteamRunning())
            {
                Logger.Log(LogLevel.Info, "CelesteRanked", "[Steam] Steam not running, no ticket");
                return null;
            }

            _webApiTicketResponse ??= Callback<GetTicketForWebApiResponse_t>.Create(OnWebApiTicket);

            // Continuations run asynchronously, so completing this from the Steam callback does
            // not run the waiter's code inside that callback.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the latest request is pending, and a response always completes whichever source
            // is stored here.
            _pendingTicket = tcs;
            if (SteamUser.GetAuthTicketForWebApi(WebApiIdentity) == HAuthTicket.Invalid)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", "[Steam] Couldnt get an auth ticket");
                return null;
            }

            // The response arrives through Steam's callback dispatch, so this must not run on the
            // thread that dispatches it, or it waits the full 10 seconds.
            if (tcs.Task.Wait(TimeSpan.FromSeconds(10)))
                return tcs.Task.Result;

            Logger.Log(LogLevel.Warn, "CelesteRanked", "[Steam] Timed out waiting for the auth ticket");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Steam] Exception getting ticket: {ex.Message}");
            return null;
        }
    }

    private static void OnWebApiTicket(GetTicketForWebApiResponse_t response)
    {
        var tcs = _pendingTicket;
        if (tcs is null) return;

        if (response.m_eResult != EResult.k_EResultOK)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Steam] Auth ticket failed: {response.m_eResult}");
            // A failed result completes with null so the waiter returns at once instead of timing
            // out.
            tcs.TrySetResult(null);
            return;
        }

        // Only the first m_cubTicket bytes are the ticket; for example, bytes 0x0A, 0xFF give
        // "0aff".
        tcs.TrySetResult(Convert.ToHexString(response.m_rgubTicket, 0, response.m_cubTicket).ToLower());
    }

    /// <summary>Current Steam persona name, or an empty string if Steam isn't running.</summary>
    public static string GetSteamDisplayName()
    {
        try
        {
            if (SteamAPI.IsSteamRunning())
                return SteamFriends.GetPersonaName();
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Steam] Could not get display name: {ex.Message}");
        }

        return "";
    }
}
