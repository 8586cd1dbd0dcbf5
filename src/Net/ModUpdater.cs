namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Tells whether the installed mod is out of date, as reported by the server for the current match.
/// </summary>
public static class ModUpdater {
  /// <summary>
  /// The whitelist violation the server reports when this mod's installed files are out of date.
  /// </summary>
  public const string SelfOutdatedTag = "OUTDATED:CelesteRanked";

  /// <summary>Whether the match reports a version mismatch or this mod as out of date.</summary>
  public static bool NeedsUpdate {
    get {
      var match = CelesteRankedModule.Match;
      // With no current match this is false. The tag must equal a violation entry exactly, with
      // case-sensitive ordinal comparison.
      return match != null && (match.VersionMismatch || System.Array.IndexOf(match.WhitelistViolations, SelfOutdatedTag) >= 0);
    }
  }

  /// <summary>The installed version, from the mod's metadata.</summary>
  public static string InstalledVersion => CelesteRankedModule.Instance?.Metadata?.VersionString ?? "";
}
