using System;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.Lobby;

/// <summary>
/// Checking a lobby map code comes back blocking: the verdict has to exist before the
/// button is allowed to be pressed. The server is asked for the version preset the host
/// ended up using (including any it swapped in itself), and the blueprint is checked
/// locally — the map is never generated.
/// </summary>
internal static class MapCodeCheck
{
    public static bool Checking { get; private set; }

    /// <summary>
    /// Why clicking Create would fail, or null if the code (as far as we could check it)
    /// will rebuild.
    /// </summary>
    public static string? Problem { get; private set; }

    /// <summary>
    /// Bumps whenever <see cref="Problem"/> changes, so the lobby list knows to rebuild and
    /// fade the warning in rather than it just appearing.
    /// </summary>
    public static int Revision { get; private set; }

    private static string? _code;

    /// <summary>
    /// The lobby's map field. This decides what the lobby actually plays on — clicking
    /// Create uses this code, not what the player had typed into the preset field when the
    /// lobby was made — so it is what has to be checked and what the list should show.
    /// </summary>
    public static void Start(string code)
    {
        // A code already being checked, or one that passed, is not asked about again. A code with
        // a known problem is looked up afresh.
        if (code == _code && (Checking || Problem == null))
            return;
        _code = code;
        Checking = true;
        // Clear the old verdict and bump Revision so the list shows this code as being checked.
        Problem = null;
        Revision++;
        // With no client, no reply ever comes, so Checking stays true and Create stays blocked.
        CelesteRankedModule.Client?.SendMapLookup(code);
    }

    /// <summary>
    /// Keeps the check following the lobby's map field. If it isn't being checked — it's
    /// normally started as soon as the player leaves the field, so by the time the lobby
    /// opens there's usually already an answer — the player can create immediately.
    /// </summary>
    public static void EnsureFor(string code)
    {
        // Unlike Start, the same code keeps its current verdict here, even a known problem.
        if (code != _code)
            Start(code);
    }

    /// <summary>
    /// Nothing can be created while this code hasn't been verified, or while it has a
    /// known problem.
    /// </summary>
    public static bool BlocksCreate(string code) => code != _code || Checking || Problem != null;

    public static bool TryHandle(S2C_MapParamsPayload p)
    {
        // A reply for an older code, or one that arrives with no check running, is left for the
        // caller to handle.
        if (!Checking || p.Code != _code)
            return false;
        string code = p.Code;
        // Off the receive thread: decoding the blueprint runs the same room-graph check the
        // generator uses (fast, but not something to stall packets for).
        System.Threading.Tasks.Task.Run(() =>
        {
            string? problem;
            try { problem = Check(p); }
            catch (Exception e) { problem = "Couldn't check this map code: " + e.Message; }
            // Start may have moved to another code while this ran. Dropping this result keeps it
            // from overwriting the newer check.
            if (code != _code) return;
            Problem = problem;
            Checking = false;
            Revision++;
        });
        return true;
    }

    /// <summary>Null means the code checks out; otherwise the reason it won't.</summary>
    private static string? Check(S2C_MapParamsPayload p)
    {
        if (p.Error != null) return p.Error;
        var preset = p.Preset;
        // The preset's versions are used only when all three are positive. Otherwise the current
        // versions are assumed.
        GenerationVersions versions = preset != null && preset.PoolVersion > 0 && preset.ConfigVersion > 0 && preset.CodeVersion > 0
            ? new GenerationVersions(preset.PoolVersion, preset.ConfigVersion, preset.CodeVersion)
            : GenerationVersions.Current;

        MapBlueprint? bp = GenerationFlow.DecodeBlueprint(p.Blueprint);
        // Without a decodable blueprint, the only thing checked is whether this build supports the
        // code version.
        if (bp != null)
            return RandoLogic.CheckBlueprint(bp, versions);
        if (!GenerationVersions.SupportsCode(versions.Code))
            return "This map code was made with different map generator and can't be rebuilt";
        return null;
    }
}
