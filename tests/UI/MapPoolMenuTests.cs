/*
 * Checks how the map pool checklist folds a list of exclusions into the list it hands back when it
 * closes. Each test builds the menu through its one non-public constructor, passing a mode and a
 * starting list, and then calls the private Collect method to read the result. The expected values
 * come from the maps that the pool tree's "Celeste" set holds right now, so the tests follow that
 * set's contents.
 */
using System;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.UI;
using CelesteRanked.Tests.Generation;
using Xunit;

namespace CelesteRanked.Tests.UI;

/// <summary>The checklist over the pool tree of the placeholder areas (a "Celeste" set of maps).</summary>
[Collection("Generation")]
public class MapPoolMenuTests
{
    /// <summary>What the menu hands back on close when opened with these exclusions.</summary>
    private static string[] Folded(MapPoolMenuMode mode, params string[] current)
    {
        GenerationFixture.Ready();
        // Single() requires exactly one non-public instance constructor. The close callback does
        // nothing because only Collect's return value is checked.
        var ctor = typeof(MapPoolMenu).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        object menu = ctor.Invoke([new TextMenu(), mode, current, (Action<string[]>)(_ => { })]);
        return (string[])typeof(MapPoolMenu).GetMethod("Collect", BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes).Invoke(menu, null);
    }

    private static string[] VanillaMaps()
    {
        GenerationFixture.Ready();
        return MapPools.Tree.Single(n => n.Path == "Celeste").Maps().Select(m => m.Path).ToArray();
    }

    [Fact]
    public void AWholeSetOffFoldsToTheSet()
    {
        string[] maps = VanillaMaps();
        Assert.True(maps.Length >= 2);
        // Listing every map in the set, or the set plus one of its own maps, both collapse to just
        // the set path.
        Assert.Equal(["Celeste"], Folded(MapPoolMenuMode.Lobby, maps));
        Assert.Equal(["Celeste"], Folded(MapPoolMenuMode.Lobby, ["Celeste", maps[0]]));
    }

    [Fact]
    public void SingleMapsStayAndUnknownSpecsAreKept()
    {
        string[] maps = VanillaMaps();
        // The duplicate maps[1] comes back only once. The unknown "Zz/Other" is kept but moves
        // behind the known map, so the result order is not the input order.
        Assert.Equal([maps[1], "Zz/Other"], Folded(MapPoolMenuMode.Lobby, ["Zz/Other", maps[1], maps[1]]));
        Assert.Empty(Folded(MapPoolMenuMode.Lobby));
    }

    [Fact]
    public void TheQueueKeepsTheBaseGame()
    {
        string[] maps = VanillaMaps();
        // In Queue mode a base-game map is dropped from the exclusions, and the unknown spec
        // stays.
        Assert.Equal(["Zz/Other"], Folded(MapPoolMenuMode.Queue, ["Zz/Other", maps[0]]));
        // Excluding every base-game map in Queue mode still leaves CountEnabled reporting both of
        // its counts equal to the set's map count.
        Assert.Equal((maps.Length, maps.Length), MapPools.CountEnabled(Folded(MapPoolMenuMode.Queue, maps)));
    }
}
