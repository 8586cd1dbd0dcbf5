using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MonoMod.Cil;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Editor;

namespace Celeste.Mod.CelesteRanked.Guards;

/// <summary>
/// Blocks content-affecting DebugRC commands on ranked instances, plus
/// a few smaller hooks that keep a ranked map from being reloaded or
/// edited, skip postcards, and stop the autosplitter on ranked instances.
/// </summary>
public static class InstanceGuards
{
    // === DebugRC guards ===

    private static readonly string[] _blockedDebugRcPaths =
    [
        "/tp",
        "/respawn",
        "/console",
        "/hotswap",
    ];
    /// <summary>
    /// Keyed by endpoint path so RemoveDebugRcGuards can put each original handler back.
    /// </summary>
    private static readonly Dictionary<string, Action<HttpListenerContext>> _originalDebugRcHandlers = new();

    /// <summary>
    /// On a ranked instance every DebugRC endpoint is refused; elsewhere
    /// the listed endpoints are refused during an active match.
    /// </summary>
    public static void InstallDebugRcGuards()
    {
        foreach (var ep in Everest.DebugRC.EndPoints)
        {
            // At install time a ranked instance wraps every endpoint, and otherwise only the
            // listed paths are wrapped. The wrapper checks again on each request.
            if (CelesteRankedModule.IsRankedInstance
                || Array.IndexOf(_blockedDebugRcPaths, ep.Path) >= 0)
            {
                var original = ep.Handle;
                _originalDebugRcHandlers[ep.Path] = original;
                ep.Handle = ctx =>
                {
                    if (CelesteRankedModule.IsRankedInstance)
                    {
                        ctx.Response.StatusCode = 403;
                        Everest.DebugRC.Write(ctx, "CelesteRanked: DebugRC is disabled on this ranked instance.");
                        return;
                    }
                    // With no match (null), the request goes through.
                    if (CelesteRankedModule.Match?.State == Match.MatchState.Active)
                    {
                        ctx.Response.StatusCode = 403;
                        Everest.DebugRC.Write(ctx, "CelesteRanked: DebugRC commands are disabled during an active match.");
                        return;
                    }
                    original(ctx);
                };
            }
        }
        Logger.Log(LogLevel.Debug, "CelesteRanked", $"[DebugRC] Installed guards on {_originalDebugRcHandlers.Count} endpoints");
    }

    public static void RemoveDebugRcGuards()
    {
        foreach (var ep in Everest.DebugRC.EndPoints)
        {
            // Endpoints registered after install were never wrapped and keep their own handler.
            if (_originalDebugRcHandlers.TryGetValue(ep.Path, out var original))
                ep.Handle = original;
        }
        _originalDebugRcHandlers.Clear();
    }

    // === Map data loading prevention ===

    /// <summary>
    /// Prevents MapData.Load from reloading a ranked map, so the
    /// generated area's data stays as it is.
    /// </summary>
    public static void OnMapDataLoad(On.Celeste.MapData.orig_Load orig, MapData self)
    {
        var sid = AreaData.Get(self.Area)?.SID;
        // Returning without calling orig leaves the MapData holding whatever it already had.
        if (sid != null && sid.StartsWith("ranked/")) return;
        orig(self);
    }

    public static void OnMapEditorCtor(On.Celeste.Editor.MapEditor.orig_ctor orig, MapEditor self, AreaKey area, bool reloadMapData)
    {
        if (AreaData.Get(area)?.SID?.StartsWith("ranked/") == true)
            reloadMapData = false;
        orig(self, area, reloadMapData);
    }

    /// <summary>Skips the postcard popup on ranked instances.</summary>
    public static IEnumerator OnPostcardDisplayRoutine(On.Celeste.Postcard.orig_DisplayRoutine orig, Postcard self)
    {
        // orig is never called, so the postcard routine never starts.
        if (CelesteRankedModule.IsRankedInstance) { self.RemoveSelf(); yield break; }
        // Forwards each item from the original routine so its timing is unchanged.
        var inner = orig(self);
        while (inner.MoveNext())
            yield return inner.Current;
    }

    public static void OnAutoSplitterUpdate(On.Celeste.AutoSplitterInfo.orig_Update orig, AutoSplitterInfo self)
    {
        // On a ranked instance AutoSplitterInfo is never updated.
        if (CelesteRankedModule.IsRankedInstance) return;
        orig(self);
    }
}
