/*
 * Exercises the ranked module's private hooks and helpers on maps built by the shared generation
 * fixture, reaching non-public members by reflection through Call and Hook. The tests cover how a
 * heart's colour is picked (from the heart's own heartColor value, then the generating tier, then
 * the map's difficulty), how that colour maps to a sprite id and poem style, the
 * difficulty-to-tier cut-offs, clearing and restoring solid tiles in the ring around a room, and
 * redirecting cutscene warps to generated rooms. Enter installs a fresh Session as the global
 * save's current session before loading, so the module sees a ranked area. Dispose restores the
 * saved SaveData and clears GeneratingTier, because both are static state shared by every test in
 * the "Generation" collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Generation;
using CelesteRanked.Tests.Generation;
using Microsoft.Xna.Framework;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using Xunit;

namespace CelesteRanked.Tests.Module;

/// <summary>The module's heart colours and ranked map mechanics, on maps the generator builds.</summary>
[Collection("Generation")]
public sealed class ModuleMechanicsTests : IDisposable
{
    /// <summary>
    /// Captured when the test class is constructed, before any test replaces SaveData.Instance, so
    /// Dispose can put the earlier save back.
    /// </summary>
    private readonly SaveData _oldSave = SaveData.Instance;

    public void Dispose()
    {
        SaveData.Instance = _oldSave;
        // GeneratingTier is static, so leaving it set would make the next test's heart colours
        // follow this test's tier.
        CelesteRankedModule.GeneratingTier = null;
    }

    /// <summary>
    /// Finds a non-public method by name, whether static or instance, and invokes it on the
    /// module's Instance; the target is ignored for static methods. Reflection throws if the name
    /// has overloads, and fails with a null reference if no such method exists, so each name passed
    /// here must match exactly one method.
    /// </summary>
    private static object Call(string name, params object[] args) =>
        typeof(CelesteRankedModule).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
            .Invoke(CelesteRankedModule.Instance, args);

    /// <summary>
    /// Binds a private static module method to an On hook delegate type, so a test can subscribe it
    /// to the game event as the module would. Only static methods are searched.
    /// </summary>
    private static T Hook<T>(string name) where T : Delegate =>
        (T)Delegate.CreateDelegate(typeof(T), typeof(CelesteRankedModule).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

    /// <summary>
    /// Only the first mode's map data is read; the generated maps are checked there.
    /// </summary>
    private static MapData Map(AreaKey key) => AreaData.Get(key).Mode[0].MapData;

    /// <summary>The level of a generated map in one of its rooms, as the current session.</summary>
    private static Level Enter(AreaKey key, string room)
    {
        // Session.Level names the room that LoadLevel builds, so it must be set before loading.
        var session = new Session(key) { Level = room };
        // The module finds the current session through SaveData.Instance, so a new save holding
        // only this session is installed. Setting it to null instead, as the heart test does,
        // leaves no ranked area.
        SaveData.Instance = new SaveData { CurrentSession = session };
        var level = new Level { Session = session };
        // isFromLoader is true, so the room loads the way it does on first entry.
        level.LoadLevel(Player.IntroTypes.Respawn, isFromLoader: true);
        // Flushes pending entity additions so Tracker can return the Player straight away.
        level.Entities.UpdateLists();
        return level;
    }

    /// <summary>
    /// With a null color the entity data carries no heartColor value, so the colour must come from
    /// the tier or the map. The position does not matter.
    /// </summary>
    private static HeartGem Heart(string color = null) =>
        new(new EntityData { Name = "blackGem", Values = color == null ? new() : new() { ["heartColor"] = color } }, Vector2.Zero);

    /// <summary>
    /// Berry and Bronze share blue and heartgem0. Platinum and Moonberry use the module's own
    /// sprites. The sprite given by HeartSpriteId must match the heartId of HeartPoemStyle for the
    /// same colour.
    /// </summary>
    [Theory]
    [InlineData("Berry", "blue", "heartgem0")]
    [InlineData("Bronze", "blue", "heartgem0")]
    [InlineData("Silver", "red", "heartgem1")]
    [InlineData("Gold", "gold", "heartgem2")]
    [InlineData("Platinum", "orange", "CelesteRanked_HeartMaster")]
    [InlineData("Moonberry", "purple", "CelesteRanked_HeartPerfect")]
    public void EachTierHasItsHeartColourAndSprite(string tier, string color, string sprite)
    {
        // The heart has no heartColor of its own, so the tier alone decides its colour.
        CelesteRankedModule.GeneratingTier = tier;
        Assert.Equal(color, CelesteRankedModule.HeartColorName(Heart()));
        Assert.Equal(sprite, CelesteRankedModule.HeartSpriteId(color));
        // The ?. turns a missing poem style into a failed equality check instead of an exception.
        Assert.Equal(sprite, CelesteRankedModule.HeartPoemStyle(color)?.heartId);
    }

    [Fact]
    public void MapHeartColourOverridesTheTierAndTheSpriteFollowsInRanked()
    {
        // The fixture is readied before any hook is attached or any map is built.
        GenerationFixture.Ready();
        // RememberHeartColor is attached to the HeartGem constructor, so the hearts built below
        // pass through it. It is removed in finally, so later tests get the plain constructor.
        var remember = Hook<On.Celeste.HeartGem.hook_ctor_EntityData_Vector2>("RememberHeartColor");
        On.Celeste.HeartGem.ctor_EntityData_Vector2 += remember;
        try
        {
            CelesteRankedModule.GeneratingTier = "Berry";
            // "green" is not a colour the module knows, so that heart falls back to the Berry
            // tier's blue.
            HeartGem purple = Heart("purple"), unknown = Heart("green"), plain = Heart();
            Assert.Equal("purple", CelesteRankedModule.HeartColorName(purple));
            Assert.Equal("blue", CelesteRankedModule.HeartColorName(unknown));

            // Outside a ranked area the game's sprite id stays.
            SaveData.Instance = null;
            // With no save there is no ranked session, so RecolorHeart returns the sprite id it
            // was given.
            Assert.Equal("heartgem0", Call("RecolorHeart", "heartgem0", purple));
            AreaKey key = GenerationFixture.Build("module-heart", GenerationFixture.Silver2);
            Enter(key, Map(key).Levels[0].Name);
            // Inside the generated map, a purple heart gets the purple sprite even though the game
            // asked for heartgem0.
            Assert.Equal("CelesteRanked_HeartPerfect", Call("RecolorHeart", "heartgem0", purple));
            // A heart with no colour of its own keeps the id the game passed in.
            Assert.Equal("heartgem0", Call("RecolorHeart", "heartgem1", plain));
            // Not every incoming id is replaced: heartgem3 comes back unchanged, even for a purple
            // heart.
            Assert.Equal("heartgem3", Call("RecolorHeart", "heartgem3", purple));
            // Without a generating tier the map's own difficulty picks the colour.
            CelesteRankedModule.GeneratingTier = null;
            // Red is the Silver tier's colour in the table above, so this map's own difficulty
            // resolves to that tier.
            Assert.Equal("red", CelesteRankedModule.HeartColorName(plain));
        }
        finally
        {
            On.Celeste.HeartGem.ctor_EntityData_Vector2 -= remember;
        }
    }

    /// <summary>
    /// Both ends of each band are checked: D1–D3 gives Berry, D4–D6 Bronze, D7–D9 Silver, D10–D12
    /// Gold, and D13 up to D18 Platinum. A null difficulty gives a null tier, and no difficulty
    /// here reaches Moonberry.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(Difficulty.D1, "Berry")]
    [InlineData(Difficulty.D3, "Berry")]
    [InlineData(Difficulty.D4, "Bronze")]
    [InlineData(Difficulty.D6, "Bronze")]
    [InlineData(Difficulty.D7, "Silver")]
    [InlineData(Difficulty.D9, "Silver")]
    [InlineData(Difficulty.D10, "Gold")]
    [InlineData(Difficulty.D12, "Gold")]
    [InlineData(Difficulty.D13, "Platinum")]
    [InlineData(Difficulty.D18, "Platinum")]
    public void TierFromDifficultyCutOffs(Difficulty? difficulty, string tier) =>
        Assert.Equal(tier, Call("TierFromDifficulty", difficulty));

    /// <summary>
    /// Copies the live Grid into a plain array, so a snapshot taken now survives later changes to
    /// the grid.
    /// </summary>
    private static bool[,] Cells(Grid grid)
    {
        var cells = new bool[grid.CellsX, grid.CellsY];
        for (int x = 0; x < grid.CellsX; x++)
            for (int y = 0; y < grid.CellsY; y++)
                cells[x, y] = grid[x, y];
        return cells;
    }

    /// <summary>How many tiles a map cell lies outside the room (0 inside), as the ring is drawn.</summary>
    private static int Outside(Rectangle room, int x, int y) =>
        Math.Max(Math.Max(room.Left - x, x - (room.Right - 1)), Math.Max(Math.Max(room.Top - y, y - (room.Bottom - 1)), 0));

    [Fact]
    public void TileIsolationClearsTheRingAndRestoresExactlyWhatItChanged()
    {
        AreaKey key = GenerationFixture.Build("module-tiles", GenerationFixture.Silver2);
        // The room whose ring holds the most solid tiles of other rooms.
        string roomName = Map(key).Levels.Select(l => l.Name).OrderByDescending(name =>
        {
            // Every room is loaded in turn and its solid tiles lying 4 to 6 tiles outside it are
            // counted. The room with the most such tiles is chosen, so the clearing check below
            // has something to clear.
            Level l = Enter(key, name);
            Rectangle map = l.TileBounds, room = l.Session.LevelData.TileBounds;
            bool[,] cells = Cells(l.SolidTiles.Grid);
            int n = 0;
            for (int x = 0; x < cells.GetLength(0); x++)
                for (int y = 0; y < cells.GetLength(1); y++)
                    if (cells[x, y] && Outside(room, x + map.X, y + map.Y) is >= 4 and <= 6) n++;
            return n;
        }).First();
        // Re-entered because the ranking loop left the last scanned room loaded, not the chosen
        // one.
        Level level = Enter(key, roomName);
        Grid grid = level.SolidTiles.Grid;
        Rectangle mapTiles = level.TileBounds, roomTiles = level.Session.LevelData.TileBounds;
        bool[,] before = Cells(grid);

        // Invoked directly on a level that is already loaded, standing for the point just after
        // the game's LoadLevel. It changes the live grid, which the snapshot taken before it is
        // compared against.
        Call("OnRankedLoadLevel", level, Player.IntroTypes.Respawn, true);
        bool[,] isolated = Cells(grid);
        int cleared = 0;
        for (int x = 0; x < grid.CellsX; x++)
            for (int y = 0; y < grid.CellsY; y++)
            {
                int d = Outside(roomTiles, x + mapTiles.X, y + mapTiles.Y);
                // Cells inside the room, and cells more than 6 tiles out, must be unchanged. Cells
                // 1 to 3 tiles out may go either way and are not checked.
                if (d == 0 || d > 6) Assert.Equal(before[x, y], isolated[x, y]);
                // Beyond the 3 tiles the room's own border bleeds into, the ring is empty.
                else if (d >= 4) Assert.False(isolated[x, y]);
                // Counts cells that were solid and are now empty, which proves the ring actually
                // lost tiles.
                if (before[x, y] && !isolated[x, y]) cleared++;
            }
        Assert.True(cleared > 0, "the ring held no tiles of other rooms");

        // A transition puts them back before the camera moves.
        Call("OnRankedTransition", level, level.Session.LevelData, Vector2.UnitX);
        Assert.Equal(before, Cells(grid));
    }

    [Fact]
    public void CutsceneWarpTargetResolvesToTheGeneratedMapsOwnRoom()
    {
        AreaKey key = GenerationFixture.Build("module-warp", GenerationFixture.Silver2);
        MapData map = Map(key);
        LevelData start = map.Levels[0];
        // The generator keeps a WarpMapping dictionary in the start room's dynamic data, from a
        // source room name to a generated room name.
        var mapping = new DynData<LevelData>(start).Get<Dictionary<string, string>>("WarpMapping");
        Assert.NotNull(mapping);
        (string source, string generated) = mapping.OrderBy(kv => kv.Value == start.Name).Select(kv => (kv.Key, kv.Value)).First();
        // Entering the start room makes it current, so the lookups below read its mapping and its
        // CustomWarp.
        Level level = Enter(key, start.Name);

        // The source name is translated through the current room's WarpMapping.
        Assert.Equal(generated, Call("LookupWarpTarget", source));
        Assert.NotNull(map.Get(generated));
        // A room of this map stays, and a name the map can't place is kept when the room has no warp on.
        Assert.Equal(map.Levels.Last().Name, Call("LookupWarpTarget", map.Levels.Last().Name));
        // An unknown name passes through unchanged while CustomWarp is unset.
        Assert.Equal("nowhere", Call("LookupWarpTarget", "nowhere"));
        new DynData<LevelData>(start).Set("CustomWarp", map.Levels.Last().Name);
        // Once CustomWarp is set on the current room, even an unknown name resolves to that room.
        Assert.Equal(map.Levels.Last().Name, Call("LookupWarpTarget", "nowhere"));
        // Reset because the room data lives in the global AreaData and would otherwise keep the
        // custom warp.
        new DynData<LevelData>(start).Set<string>("CustomWarp", null);

        // The game's own teleport by a source room's name lands in the generated room.
        var warp = Hook<On.Celeste.Level.hook_TeleportTo>("GenericCutsceneWarp");
        On.Celeste.Level.TeleportTo += warp;
        try
        {
            // The hook runs before the game's TeleportTo and swaps the source name for the
            // generated one, so the session ends in the generated room.
            level.TeleportTo(level.Tracker.GetEntity<Player>(), source, Player.IntroTypes.None);
            Assert.Equal(generated, level.Session.Level);
        }
        finally
        {
            On.Celeste.Level.TeleportTo -= warp;
        }
    }

    /// <summary>
    /// Never called. Its IL is read from the test assembly because it stores a string literal into
    /// Session.Level, the pattern that CutsceneWarpTarget rewrites.
    /// </summary>
    private static void DreamEnd(Session session) => session.Level = "end_0";

    [Fact]
    public void CutsceneWarpTargetEditsTheRoomNameACutsceneStores()
    {
        using ModuleDefinition module = ModuleDefinition.ReadModule(typeof(ModuleMechanicsTests).Assembly.Location);
        MethodDefinition method = module.GetType(typeof(ModuleMechanicsTests).FullName).Methods.Single(m => m.Name == nameof(DreamEnd));
        // The IL manipulator edits the Cecil method body in memory; nothing is written back to the
        // assembly.
        Call("CutsceneWarpTarget", new ILContext(method));
        // After the edit, exactly one ldstr remains, and a call to LookupWarpTarget now sits
        // between it and the stfld, so the stored room name is the looked-up one.
        Instruction name = method.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr);
        Assert.Equal("LookupWarpTarget", ((MethodReference)name.Next.Operand).Name);
        Assert.True(name.Next.Next.MatchStfld<Session>("Level"));
    }

    [Fact]
    public void WarpToRoomMovesThePlayerToTheSpawnWithoutATransitionOrTime()
    {
        AreaKey key = GenerationFixture.Build("module-skip", GenerationFixture.Silver2);
        // The last room that has a spawn point, so the warp has somewhere to land.
        LevelData next = Map(key).Levels.Last(l => l.Spawns.Count > 0);
        Level level = Enter(key, Map(key).Levels[0].Name);
        // A known session time, so any time added by the warp would show in the check below.
        level.Session.Time = 123456789;
        Vector2 spawn = next.Spawns.Last();
        bool transitioned = false;
        // Records any transition event; the warp must not raise one.
        Everest.Events.Level.TransitionToHandler onTransition = (_, _, _) => transitioned = true;
        // The module's LoadLevel and TeleportTo hooks are installed as they are in the game, so
        // WarpToRoom runs through them. All three handlers are removed in finally, before the
        // asserts, so a failure cannot leave them attached.
        var loadLevel = Hook<On.Celeste.Level.hook_LoadLevel>("OnRankedLoadLevelHook");
        var warp = Hook<On.Celeste.Level.hook_TeleportTo>("GenericCutsceneWarp");
        Everest.Events.Level.OnTransitionTo += onTransition;
        On.Celeste.Level.LoadLevel += loadLevel;
        On.Celeste.Level.TeleportTo += warp;
        try
        {
            CelesteRankedModule.WarpToRoom(level, level.Tracker.GetEntity<Player>(), next, spawn, Player.IntroTypes.Respawn);
            // Flushes the Player that the room load re-added, so Tracker finds it for the position
            // check.
            level.Entities.UpdateLists();
        }
        finally
        {
            Everest.Events.Level.OnTransitionTo -= onTransition;
            On.Celeste.Level.LoadLevel -= loadLevel;
            On.Celeste.Level.TeleportTo -= warp;
        }
        Assert.Equal(next.Name, level.Session.Level);
        Assert.Equal(spawn, level.Tracker.GetEntity<Player>().Position);
        Assert.Equal(123456789, level.Session.Time);
        Assert.False(transitioned);
    }
}
