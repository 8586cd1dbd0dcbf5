using System;
using Celeste.Mod.CelesteRanked.Generation;

namespace Celeste.Mod.CelesteRanked.Lobby;

/// <summary>
/// Checks that a lobby's settings still leave at least one buildable map. A pool that's
/// reduced to nothing useful won't generate — after the player has already spent credits
/// on the lobby — so this runs the same generator on the same settings first.
/// </summary>
internal static class MapPoolCheck
{
    /// <summary>
    /// More than one seed because which map gets picked depends on the seed, and a single
    /// lucky pick would accept a pool that isn't fine.
    /// </summary>
    private const int Seeds = 3;

    public static bool Checking { get; private set; }

    /// <summary>
    /// Why <see cref="LobbyMenus"/>'s Create button can't be pressed, or null when the pool
    /// checks out (or the lobby is on the full pool, which is trusted).
    /// </summary>
    public static string? Problem { get; private set; }

    /// <summary>Bumped when <see cref="Problem"/> changes, so the list knows to rebuild.</summary>
    public static int Revision { get; private set; }

    private static string? _key;

    public static void EnsureFor(string tier, string subTier, string dashes, string berries, string[] excluded)
    {
        // The key joins the exclusions in the given order, so the same set listed in another order
        // is checked again.
        string key = KeyOf(tier, subTier, dashes, berries, excluded);
        if (key == _key) return;
        _key = key;
        Problem = null;
        Revision++;
        // No exclusions means the full pool, which is never checked, so Create is allowed at once.
        if (excluded.Length == 0)
        {
            Checking = false;
            return;
        }
        Checking = true;

        // Configs are loaded and settings parsed on the calling thread. The task only generates.
        RankedMapGenerator.LoadConfigs();
        TierGenerationParams genParams = TierMappings.Resolve(tier, subTier);
        // An unparseable dash setting falls back to One, and unparseable berries fall back to None.
        NumDashes numDashes = Enum.TryParse(dashes, out NumDashes d) ? d : NumDashes.One;
        StrawberryDensity density = Enum.TryParse(berries, out StrawberryDensity s) ? s : StrawberryDensity.None;

        System.Threading.Tasks.Task.Run(() =>
        {
            string? problem = null;
            try
            {
                // Stops at the first seed that fails.
                for (int i = 0; i < Seeds && problem == null; i++)
                {
                    // If the settings changed since this started, stop. Checking now belongs to
                    // the newer check.
                    if (key != _key)
                        return;
                    var settings = RankedMapGenerator.BuildSettings(
                        $"poolcheck{i}", genParams, GenerationVersions.Current, numDashes, density,
                        null, null, excluded);
                    try { RandoLogic.GenerateMap(settings); }
                    catch (GenerationError) { problem = $"Not enough maps on for {tier} {subTier}. Turn more maps on."; }
                }
            }
            catch (Exception e) { problem = "Couldnt check this map pool: " + e.Message; }
            // A stale result must not overwrite the verdict for newer settings.
            if (key != _key) return;
            Problem = problem;
            Checking = false;
            Revision++;
        });
    }

    public static bool BlocksCreate => Checking || Problem != null;

    private static string KeyOf(string tier, string subTier, string dashes, string berries, string[] excluded)
        => $"{tier}|{subTier}|{dashes}|{berries}|{string.Join(",", excluded)}";
}
