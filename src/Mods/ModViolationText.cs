using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Mods;

/// One shared wording for a version violation so the notice and the mod options settings page
/// show the same text. TitleKey returns a dialog key so the title translates.
/// Summary is "name (status)". Hint is what to do about it.

internal static class ModViolationText
{
    private const string Missing = "MISSING:";
    private const string Outdated = "OUTDATED:";
    private const string Settting = "SETTING:";

    /// <summary>
    /// All is true for an empty list, so no violations gives the setting title.
    /// </summary>
    public static string TitleKey(IEnumerable<string> violations) =>
        violations.All(static v => v.StartsWith(Settting)) ? "RANKED_NOTICE_SETTING_VIOLATION" : "RANKED_NOTICE_MOD_VIOLATION";

    /// <summary>
    /// Example: "MISSING:Foo" gives "Foo (missing)". Other SETTING entries and unprefixed ones keep
    /// their full text plus "(not allowed)".
    /// </summary>
    public static string Summary(IEnumerable<string> violations) => string.Join(", ", violations.Select(static v =>
        v.StartsWith(Missing) ? $"{v[Missing.Length..]} (missing)"
        : v.StartsWith(Outdated) ? $"{v[Outdated.Length..]} (outdated)"
        : v == "SETTING:LegacyXNA" ? "LegacyXNa compatibility mode"
        : $"{v} (not allowed)"));

    public static string Hint(IEnumerable<string> violations)
    {
        List<string> list = violations.ToList();
        // A setting violation outranks mod violations. An empty list gets the install/update hint.
        return list.Any(static v => v.StartsWith(Settting))
            ? "Legacy xna mode makes the game run faster and isnt allowed. Its been turned off. Please exit and restart into Ranked."
            : list.Any(static v => !v.StartsWith(Missing) && !v.StartsWith(Outdated))
            ? "Disable the mods that aren't allowed and restart into Ranked."
            : "Install or update them from Mod Options and restart into Ranked.";
    }

    public static string Describe(IEnumerable<string> violations)
    {
        // Materialised once, so Summary and Hint see the same items.
        List<string> list = violations.ToList();
        return Summary(list) + "\n" + Hint(list);
    }
}
