using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using Monocle;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.CelesteRanked;

/// <summary>
/// Everest module manifest for CelesteRanked.
/// </summary>
public partial class CelesteRankedModule : EverestModule
{
    // Pending connection notice to be displayed to user, if any
    public static string PendingConnectionNotice = null;
    public static string PendingConnectionNoticeDetail = null;

    /// <summary>
    /// Hard-coded fallback URL for the backend API.
    /// Override with CELESTE_RANKED_API_URL environment variable.
    /// </summary>
    private const string DefaultApiBaseUrl = "https://api.game-backend.example";

    // Hooks that enforce Casual
    private List<IDisposable> SpecialHooksMechanics = new();

    // QoL detours (disposed on unload)
    private List<IDisposable> _qolDetours = new();

    // Room-mirroring hooks (disposed in UnloadRoomMirrorHooks)
    private readonly List<IDisposable> _mirrorHooks = new();

    public CelesteRankedModule()
    {
        Instance = this;
        Logger.SetLogLevel("CelesteRanked", LogLevel.Info);
    }

    /// <summary>
    /// Gets current IGT in milliseconds.
    /// Returns 0 unless a race is in progress in a level.
    /// </summary>
    public static long CurrentIgt
    {
        get
        {
            var level = Engine.Scene as Level;
            // A null Match counts as not racing, so outside a level or a race this returns 0.
            if (level == null || Match?.IsRacing != true)
                return 0;

            return level.Session.Time / TimeSpan.TicksPerMillisecond;
        }
    }

    /// <summary>Called by NetworkClient when any fatal connection error arrives mid-session.</summary>
    private static void OnUnrecoverableConnectionError(Net.S2C_ErrorPayload p)
    {
        if (!IsRankedInstance) return; // non-ranked instances never see the lobby

        // NOT_RANKED_INSTANCE is shown to the user with the same key as an unreachable server.
        string noticeKey = p.Code switch
        {
            "AUTH_INVALID" => "RANKED_NOTICE_AUTH_FAILED",
            "AUTH_BANNED" => "RANKED_NOTICE_BANNED",
            "NOT_RANKED_INSTANCE" => "RANKED_SERVER_UNREACHABLE",
            _ => null
        };
        // Codes not listed here leave any pending notice untouched.
        if (noticeKey == null) return; // catch-all: let the pending error show

        var detail = p.Message;
        // Only the first fatal notice is kept. Later errors are dropped while one is still
        // pending, so the notice and its detail always come from the same error.
        if (PendingConnectionNotice != null) return;

        PendingConnectionNotice = noticeKey;
        PendingConnectionNoticeDetail = detail;

        // If we're currently on the OW, overlay the lobby now. Otherwise the
        // notice stays pending.
        if (Engine.Scene is Overworld ow)
        {
            // Cleared before the overlay is added so the notice is not shown a second time later.
            // The detail field is left as it is.
            PendingConnectionNotice = null; // consume
            ow.Add(new LockedOverlay(noticeKey, detail));
        }
    }

    /// <summary>
    /// Indicates whether this Everest instance is running in Ranked mode.
    /// </summary>
    public static bool IsRankedInstance { get; private set; } = false;

    /// <summary>
    /// Base URL for the backend REST API. Override with the
    /// CELESTE_RANKED_API_URL environment variable for local development.
    /// </summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("CELESTE_RANKED_API_URL")
        ?? DefaultApiBaseUrl;
}
