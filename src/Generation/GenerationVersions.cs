namespace Celeste.Mod.CelesteRanked.Generation;

// The ordinals of one generated map: the pool and config it was built
// from, and how the generator works.
public readonly record struct GenerationVersions(int Pool, int Config, int Code)
{
    // What this build generates with.
    public static GenerationVersions Current => new(Pool: 1, Config: 1, Code: 1);

    /// <summary>
    /// Only an exact match counts; older and newer code versions are both unsupported.
    /// </summary>
    public static bool SupportsCode(int code) => code == Current.Code;
}
