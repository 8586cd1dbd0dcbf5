/*
 * Bundles the seed, version settings, map options and optional blueprint, tier and excluded maps
 * into one immutable value.
 */
namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// Record equality compares ExcludedMaps by array reference, so two separate arrays with the same
/// names make the inputs unequal.
/// </summary>
public readonly record struct GenerationInputs(
    string Seed,
    GenerationVersions Versions,
    MapLength Length,
    Difficulty Difficulty,
    NumDashes Dashes,
    StrawberryDensity Strawberries,
    MapBlueprint? Blueprint = null,
    string? Tier = null,
    string[]? ExcludedMaps = null);
