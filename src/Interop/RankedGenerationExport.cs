using System;
using Celeste;
using Celeste.Mod.CelesteRanked.Generation;
using MonoMod.ModInterop;

namespace Celeste.Mod.CelesteRanked.Interop;

/// <summary>
/// Mod-interop export of the ranked map generator. Other mods start a
/// generation from a tier (or an explicit config pack), poll it, and
/// enter the generated area once it is ready.
/// </summary>
[ModExportName("CelesteRanked.Generation")]
public static class RankedGenerationExport
{
    /// <summary>Key of the last finished generation. Null until one
    /// succeeds, and again after it has been entered.</summary>
    private static AreaKey? _generated;

    private static string _error;

    public static void Register()
    {
        // Registers the public static methods below under the ModExportName, so other mods can
        // import them by that name.
        typeof(RankedGenerationExport).ModInterop();
    }

    /// <summary>Tier generation. True once the generation has started;
    /// Check/IsGenerating/ReadyToLaunch/Enter drive the rest.
    /// <paramref name="onlySid"/> pins the generation to an existing
    /// map.</summary>
    public static bool Generate(string seed, string tier, string subTier,
                                string dashes, string strawberries,
                                string onlySid)
    {
        return GenerateFromConfig(seed, tier, subTier, dashes, strawberries, onlySid, null);
    }

    /// <summary>Defaults to side A for callers that don't track which
    /// side they're filling.</summary>
    public static bool GenerateFromConfig(string seed, string tier, string subTier,
                                          string dashes, string strawberries,
                                          string onlySid, string configYaml)
    {
        return GenerateFromConfigForSide(seed, tier, subTier, dashes, strawberries,
            onlySid, "A", configYaml);
    }

    /// <summary>Full generation entry with an explicit
    /// <paramref name="side"/> ("A"/"B"/"C", case-insensitive; anything
    /// else → A) for the pinned map, and an optional
    /// <paramref name="configYaml"/> pack handed to the generator.</summary>
    public static bool GenerateFromConfigForSide(string seed, string tier, string subTier,
                                                 string dashes, string strawberries,
                                                 string onlySid, string side, string configYaml)
    {
        // Only one generation can run at a time. Refusing here leaves _generated and _error
        // untouched, so an earlier result can still be entered.
        if (RankedMapGenerator.IsGenerating)
            return false;
        try
        {
            var tierParams = TierMappings.Resolve(tier, subTier);
            // Parsing ignores case, and anything that doesn't parse falls back to one dash.
            if (!Enum.TryParse(dashes, true, out NumDashes numDashes))
                numDashes = NumDashes.One;
            AreaKey? onlyKey = null;
            if (!string.IsNullOrWhiteSpace(onlySid))
            {
                var only = AreaData.Get(onlySid);
                // An unknown SID fails before the earlier result is cleared, so a ready generation
                // stays enterable.
                if (only == null)
                {
                    _error = $"no map called '{onlySid}'";
                    return false;
                }
                var mode = side?.Trim().ToUpperInvariant() switch
                {
                    "B" => AreaMode.BSide,
                    "C" => AreaMode.CSide,
                    _ => AreaMode.Normal,
                };
                onlyKey = only.ToKey(mode);
            }
            // Cleared before the callbacks are set, so ReadyToLaunch stays false until this
            // generation reports success.
            _generated = null;
            _error = null;
            // The callbacks are static on the generator and are replaced on every start, so only
            // the latest start receives results.
            RankedMapGenerator.OnSuccess = key => _generated = key;
            RankedMapGenerator.OnError = ex => _error = ex.Message;
            RankedMapGenerator.StartGeneration(
                seed, tierParams, GenerationVersions.Current, numDashes,
                string.IsNullOrWhiteSpace(strawberries) ? null : strawberries,
                onlyKey,
                configYaml: string.IsNullOrWhiteSpace(configYaml) ? null : configYaml);
            return true;
        }
        catch (Exception ex)
        {
            // If StartGeneration throws, _generated has already been cleared.
            _error = ex.Message;
            return false;
        }
    }

    public static bool Check() => RankedMapGenerator.Check();
    public static bool IsGenerating() => RankedMapGenerator.IsGenerating;

    /// <summary>A generation finished successfully and can be entered.</summary>
    public static bool ReadyToLaunch() => _generated != null;

    public static bool Enter()
    {
        if (_generated is not AreaKey key)
            return false;
        RankedMapGenerator.EnterGeneratedArea(key);
        // Cleared after entering, so one result can't be entered twice.
        _generated = null;
        return true;
    }

    /// <summary>Non-empty only after a generation failed.</summary>
    public static string LastError() => _error ?? "";
}
