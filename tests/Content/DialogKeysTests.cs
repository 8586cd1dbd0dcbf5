/*
 * Checks that every dialog key the mod's source names has a line in Dialog/English.txt. It
 * collects the keys defined there, scans every .cs file under src (skipping obj folders) for
 * quoted RANKED_ literals and SettingName arguments, expands the one run-time prefix and the
 * achievement ids into full keys, and asserts that none is missing.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace CelesteRanked.Tests.Content;

public class DialogKeysTests
{
    /// <summary>
    /// CallerFilePath is fixed at compile time, so two levels up from tests/Content is the
    /// repository root wherever the test runs.
    /// </summary>
    private static string Root([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));

    [Fact]
    public void EveryKeyTheCodeNamesIsInEnglishTxt()
    {
        string root = Root();
        var dialog = File.ReadLines(Path.Combine(root, "Dialog", "English.txt"))
            .Select(l => Regex.Match(l, @"^\s*([A-Za-z0-9_.]+)\s*="))
            .Where(m => m.Success).Select(m => m.Groups[1].Value).ToHashSet();

        var files = Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .ToDictionary(f => f, File.ReadAllText);
        var keys = new HashSet<string>();
        foreach (string text in files.Values)
        {
            keys.UnionWith(Regex.Matches(text, "\"(RANKED_[A-Z0-9_]+)\"").Select(m => m.Groups[1].Value));
            keys.UnionWith(Regex.Matches(text, @"\[SettingName\(""([^""]+)""\)\]").Select(m => m.Groups[1].Value));
        }
        // Run-time families: a literal prefix ending in '_' is completed by the caller.
        Assert.Equal(1, keys.RemoveWhere(k => k == "RANKED_LOBBY_SUBTIER_"));
        keys.UnionWith(new[] { "1", "2", "3" }.Select(s => "RANKED_LOBBY_SUBTIER_" + s));
        Assert.DoesNotContain(keys, k => k.EndsWith('_'));

        // Achievement ids: the Flags and TimedRings arrays of UI/Achievements.cs.
        string achievements = files.First(f => f.Key.EndsWith(Path.Combine("UI", "Achievements.cs"))).Value;
        var ids = Regex.Matches(achievements, @"string\[\] (?:Flags|TimedRings) =\s*\{([^}]*)\}")
            .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"")).Select(m => m.Groups[1].Value).ToList();
        // Pins the two arrays at 18 ids together, so a changed array or a regex that stops
        // matching fails here before any key is checked.
        Assert.Equal(18, ids.Count);
        foreach (string id in ids)
            keys.UnionWith(new[] { $"RANKED_ACHIEVEMENT_{id.ToUpperInvariant()}", $"RANKED_ACHIEVEMENT_{id.ToUpperInvariant()}_DESC" });

        Assert.Empty(keys.Where(k => !dialog.Contains(k)).OrderBy(k => k));
    }
}
