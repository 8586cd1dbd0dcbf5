/*
 * Checks LocalReplayIndex on the MyReplays folder of a test game folder. Only files that
 * deserialize are listed, newest recording first. The player name is chosen from the participants
 * by PlayerId, and the other participant becomes the opponent. Load returns null for unreadable or
 * missing files. Results are cached until Invalidate, so a file saved in between is not counted
 * until the next Invalidate.
 */
using System.IO;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using CelesteRanked.Tests.Mods;
using Xunit;

namespace CelesteRanked.Tests.UI;

[Collection("GameFolder")]
public class LocalReplayIndexTests : IClassFixture<ModsFolder>
{
    private readonly string _folder;

    public LocalReplayIndexTests(ModsFolder game)
    {
        // PathGame is set before RootFor, so the replay folder lies inside the fixture's game
        // folder.
        Celeste.Mod.Everest.PathGame = game.Game;
        _folder = ReplayFiles.RootFor(ReplayFiles.MyReplaysFolder);
    }

    private string Save(string match, ReplayFile file)
    {
        string dir = Path.Combine(_folder, match);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "Me.clrp");
        File.WriteAllBytes(path, ReplaySerializer.Serialize(file));
        return path;
    }

    private static ReplayFile Run(long at, bool completed)
    {
        // The opponent is listed first, so the entry must pick the player by PlayerId, not by
        // position.
        var file = new ReplayFile { PlayerId = "p1", MapSID = "ranked/x", RecordedAtUnix = at, Completed = completed, TotalTimeSeconds = 83.5f };
        file.Participants.Add(new ReplayParticipant { PlayerId = "p2", Username = "Badeline" });
        file.Participants.Add(new ReplayParticipant { PlayerId = "p1", Username = "Madeline" });
        return file;
    }

    [Fact]
    public void ListsReadableFilesNewestFirstAndLoadsOnlyGoodOnes()
    {
        string good = Save("2024-05-01_10-00-00_CR-AAAA", Run(1714557600, true));
        string broken = Path.Combine(_folder, "broken.clrp");
        // Five arbitrary bytes that cannot deserialize, so the index must skip this file.
        File.WriteAllBytes(broken, [1, 2, 3, 4, 5]);
        // Clears anything cached by earlier tests before the first Get.
        LocalReplayIndex.Invalidate();

        var entry = Assert.Single(LocalReplayIndex.Get(ReplayFiles.MyReplaysFolder));
        Assert.Equal((good, "Madeline", "Badeline", 83.5f, true, 1714557600L),
            (entry.Path, entry.PlayerName, entry.Opponent, entry.TotalTimeSeconds, entry.Completed, entry.RecordedAtUnix));
        Assert.Equal(0, LocalReplayIndex.Count(ReplayFiles.OtherReplaysFolder));
        Assert.Equal("ranked/x", LocalReplayIndex.Load(good)?.MapSID);
        Assert.Null(LocalReplayIndex.Load(broken));
        Assert.Null(LocalReplayIndex.Load(Path.Combine(_folder, "gone.clrp")));

        // Kept until Invalidate, then read again.
        string newer = Save("2024-06-01_10-00-00_CR-BBBB", Run(1717236000, false));
        Assert.Equal(1, LocalReplayIndex.Count(ReplayFiles.MyReplaysFolder));
        LocalReplayIndex.Invalidate();
        Assert.Equal([newer, good], LocalReplayIndex.Get(ReplayFiles.MyReplaysFolder).Select(e => e.Path));
    }
}
