/*
 * Checks the ranked map generator through GenerationFixture's Build, Rooms and Ready helpers,
 * which are imported statically. A seed and preset must always give the same map and another seed
 * another map. A blueprint must survive a byte round trip and rebuild the same rooms, a blueprint
 * naming a missing room must be refused, and map pool exclusions must keep their maps out or
 * exhaust the pool. The tests read static generator state such as LastInputs and
 * RankedSkippableRooms, and the Generation collection keeps them from running in parallel.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Generation;
using MonoMod.Utils;
using Xunit;
using static CelesteRanked.Tests.Generation.GenerationFixture;

namespace CelesteRanked.Tests.Generation;

[Collection("Generation")]
public class GeneratorTests
{
    [Fact]
    public void SameSeedAndPresetGiveTheSameMap()
    {
        AreaKey first = Build("alpha", Silver2);
        string sid = AreaData.Get(first).SID;
        string[] rooms = Rooms(first);

        AreaKey again = Build("alpha", Silver2);
        Assert.Equal(sid, AreaData.Get(again).SID);
        Assert.Equal(rooms, Rooms(again));

        Assert.StartsWith("ranked/", sid);
        Assert.Equal(8, rooms.Length);
        // Room ids take the form Celeste/chapter/A/a-0N with an optional numeric suffix, and the
        // chapter part must be what MapNames.ParseRoom reads back.
        Assert.All(rooms, r => Assert.Matches(new Regex(@"^Celeste/[^/]+/A/a-0\d(/\d+)?$"), r));
        Assert.Equal(rooms.Length, rooms.Distinct().Count());
        Assert.Equal("Celeste/" + rooms[0].Split('/')[1], MapNames.ParseRoom(rooms[0]).Chapter);

        // The route is what room skips follow; the finish can't be skipped.
        Assert.Equal(rooms, RankedSkippableRooms.Order);
        Assert.False(RankedSkippableRooms.CanSkip(rooms[^1]));
        // The preset's difficulty is kept on the AreaData itself as dynamic data named
        // RankedSettings.
        Assert.Equal(Silver2.Difficulty, new DynData<AreaData>(AreaData.Get(again)).Get<RankedSettings>("RankedSettings").Difficulty);
        Assert.Equal("alpha", RankedMapGenerator.LastInputs.Seed);
    }

    [Fact]
    public void AnotherSeedGivesAnotherMap()
    {
        AreaKey a = Build("alpha", Silver2);
        string[] rooms = Rooms(a);
        AreaKey b = Build("beta", Silver2);
        Assert.NotEqual(AreaData.Get(a).SID, AreaData.Get(b).SID);
        Assert.NotEqual(rooms, Rooms(b));
    }

    [Fact]
    public void BlueprintGoesToBytesAndBackAndRebuildsTheSameRooms()
    {
        AreaKey key = Build("gamma", Silver2);
        MapBlueprint blueprint = RandoLogic.BlueprintOf(AreaData.Get(key));
        byte[] bytes = blueprint.ToBytes();
        MapBlueprint read = MapBlueprint.FromBytes(bytes);
        // Writing the read blueprint again must give the same bytes, and CheckBlueprint gives null
        // when the blueprint fits the current generation version.
        Assert.Equal(bytes, read.ToBytes());
        Assert.Null(RandoLogic.CheckBlueprint(read, GenerationVersions.Current));

        string[] rooms = Rooms(key);
        AreaKey rebuilt = Build("gamma", Silver2, blueprint: read);
        Assert.Equal(AreaData.Get(key).SID, AreaData.Get(rebuilt).SID);
        Assert.Equal(rooms, Rooms(rebuilt));
        // The rebuilt area's blueprint serializes to the same bytes, so a rebuilt map can in turn
        // be rebuilt.
        Assert.Equal(bytes, RandoLogic.BlueprintOf(AreaData.Get(rebuilt)).ToBytes());
    }

    [Fact]
    public void BlueprintWhoseRoomIsGoneIsAMismatch()
    {
        AreaKey key = Build("gamma", Silver2);
        MapBlueprint blueprint = MapBlueprint.FromBytes(RandoLogic.BlueprintOf(AreaData.Get(key)).ToBytes());
        // Renaming one room's level to one that does not exist must fail three ways: Rebuild
        // throws, CheckBlueprint names the room, and Build refuses the blueprint.
        blueprint.Rooms[1].Level = "gone";

        Assert.Throws<BlueprintMismatch>(() => blueprint.Rebuild());
        Assert.Contains("gone", RandoLogic.CheckBlueprint(blueprint, GenerationVersions.Current));
        Assert.Throws<BlueprintMismatch>(() => Build("gamma", Silver2, blueprint: blueprint));
    }

    [Fact]
    public void ExcludedMapsNeverAppear()
    {
        // Five seeds are used, so an exclusion that holds for one seed only by chance still fails.
        foreach (string seed in new[] { "s0", "s1", "s2", "s3", "s4" })
            Assert.DoesNotContain(Rooms(Build(seed, Silver2, excluded: new[] { "Celeste/2-OldSite" })), r => r.StartsWith("Celeste/2-OldSite/"));
    }

    [Fact]
    public void ExcludingAllStartsTheVanillaRetry()
    {
        // Excluding the Celeste root, or two of its three maps, leaves too few maps to build from,
        // so generation throws PoolExhaustedError.
        Assert.Throws<PoolExhaustedError>(() => Build("delta", Silver2, excluded: new[] { "Celeste" }));
        Assert.Throws<PoolExhaustedError>(() => Build("delta", Silver2, excluded: new[] { "Celeste/1-ForsakenCity", "Celeste/3-CelestialResort" }));
    }

    [Fact]
    public void MapPoolTreeCountsAndFoldsExclusions()
    {
        Ready();
        MapPoolNode root = Assert.Single(MapPools.Tree);
        Assert.Equal("Celeste", root.Path);
        Assert.Equal(new[] { "Celeste/1-ForsakenCity", "Celeste/2-OldSite", "Celeste/3-CelestialResort" }, root.Maps().Select(m => m.Path));
        // With one of the three maps excluded, two of three count as enabled; Normalize drops
        // duplicates and any path that falls under an excluded parent.
        Assert.Equal((2, 3), MapPools.CountEnabled(new[] { "Celeste/2-OldSite" }));
        Assert.Equal(new[] { "Celeste" }, MapPools.Normalize(new() { "Celeste/2-OldSite", "Celeste", "Celeste" }));
        Assert.True(RandoPool.IsExcluded("Celeste/2-OldSite", new[] { "Celeste" }));
        // Exclusion goes by path segment, not by bare prefix, so CelesteX/a is not under Celeste.
        Assert.False(RandoPool.IsExcluded("CelesteX/a", new[] { "Celeste" }));
    }
}
