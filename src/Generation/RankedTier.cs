using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// The generation parameters a ranked tier stands for.
/// </summary>
public readonly struct TierGenerationParams
{
    /// <summary>Route length used for generation.</summary>
    public readonly MapLength Length;
    /// <summary>
    /// Locally resolved tiers step three difficulties per tier, so Silver II gives D8. Platinum III
    /// and every Moonberry sub-tier both give D15.
    /// </summary>
    public readonly Difficulty Difficulty;

    public TierGenerationParams(MapLength length, Difficulty difficulty)
    {
        Length = length;
        Difficulty = difficulty;
    }
}

/// <summary>
/// Translates a tier/sub-tier into generator parameters.
///
/// This is the client-side fallback for when the server's preset does not carry
/// usable generation parameters.
/// </summary>
public static class TierMappings
{
    /// <summary>
    /// Length used for every locally resolved tier.
    /// </summary>
    private const MapLength MatchLength = MapLength.Medium;

    /// <summary>
    /// Compound difficulty for a tier/sub-tier. Moonberry uses the highest difficulty
    /// regardless of sub-tier; anything unknown falls back to the lowest.
    /// </summary>
    private static Difficulty CompoundDifficulty(RankedTier tier, RankedSubTier subTier) => (tier, subTier) switch
    {
        (RankedTier.Berry, RankedSubTier.I) => Difficulty.D1,
        (RankedTier.Berry, RankedSubTier.II) => Difficulty.D2,
        (RankedTier.Berry, RankedSubTier.III) => Difficulty.D3,

        (RankedTier.Bronze, RankedSubTier.I) => Difficulty.D4,
        (RankedTier.Bronze, RankedSubTier.II) => Difficulty.D5,
        (RankedTier.Bronze, RankedSubTier.III) => Difficulty.D6,

        (RankedTier.Silver, RankedSubTier.I) => Difficulty.D7,
        (RankedTier.Silver, RankedSubTier.II) => Difficulty.D8,
        (RankedTier.Silver, RankedSubTier.III) => Difficulty.D9,

        (RankedTier.Gold, RankedSubTier.I) => Difficulty.D10,
        (RankedTier.Gold, RankedSubTier.II) => Difficulty.D11,
        (RankedTier.Gold, RankedSubTier.III) => Difficulty.D12,

        (RankedTier.Platinum, RankedSubTier.I) => Difficulty.D13,
        (RankedTier.Platinum, RankedSubTier.II) => Difficulty.D14,
        (RankedTier.Platinum, RankedSubTier.III) => Difficulty.D15,

        (RankedTier.Moonberry, _) => Difficulty.D15,

        _ => Difficulty.D1
    };

    /// <summary>
    /// Resolves a client-side tier/sub-tier to generation parameters — difficulty only;
    /// length is always <see cref="MatchLength"/>.
    /// </summary>
    public static TierGenerationParams Resolve(RankedTier tier, RankedSubTier subTier)
        => new(MatchLength, CompoundDifficulty(tier, subTier));

    /// <summary>
    /// Uses the server-supplied preset when its length and difficulty parse,
    /// otherwise resolves locally from the tier/sub-tier.
    /// </summary>
    public static TierGenerationParams Resolve(MatchPreset preset)
    {
        // Both values must parse, or neither is used. This TryParse overload is case-sensitive,
        // and a null string fails too, so either case sends the preset to local resolution.
        if (System.Enum.TryParse<MapLength>(preset.Length, out MapLength length) &&
            System.Enum.TryParse<Difficulty>(preset.Difficulty, out Difficulty difficulty))
        {
            // Server values win over the local mapping, including a length other than Medium,
            // which local resolution never yields.
            return new TierGenerationParams(length, difficulty);
        }

        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gen] Preset generation params unusable ({preset.Length}/{preset.Difficulty}). Resolving locally");
        return Resolve(preset.Tier, preset.SubTier);
    }

    /// <summary>Resolves from string tier/sub-tier, falling back to Berry and sub-tier I when unknown.</summary>
    public static TierGenerationParams Resolve(string tier, string subTier)
    {
        // A numeric string outside the declared tiers still parses here. CompoundDifficulty's
        // fallback then yields D1.
        if (!System.Enum.TryParse<RankedTier>(tier, out RankedTier parsedTier))
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gen] Unknown tier '{tier}' from server, defaulting to berry");
            parsedTier = RankedTier.Berry;
        }

        // IsDefined rejects numeric strings that TryParse accepts but that match no declared
        // sub-tier.
        if (!System.Enum.TryParse<RankedSubTier>(subTier, out RankedSubTier parsedSubTier) ||
            !System.Enum.IsDefined(parsedSubTier))
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gen] Unknown sub-tier '{subTier}' from server, defaulting to 1");
            parsedSubTier = RankedSubTier.I;
        }

        return Resolve(parsedTier, parsedSubTier);
    }
}

public enum RankedTier { Berry, Bronze, Silver, Gold, Platinum, Moonberry }

/// <summary>Parsed from the server's "1", "2" and "3".</summary>
public enum RankedSubTier { I = 1, II = 2, III = 3 }
