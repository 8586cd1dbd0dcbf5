/*
 * Builds left-right mirrored copies of vanilla randomizer rooms and flips the raw level data so
 * that it matches them. Mirrored and Blocker both go through Get, which works on the room's
 * Source, runs FindBlocker once and, if nothing blocks, clones the room with Make and flips its
 * holes, collectables and extra space; the result is cached per source room. Shifted makes further
 * clones of mirrorable rooms with every requirement raised by a number of subtiers, cached per
 * shift. MirrorLevel reverses tile grids and moves decals, spawns, entities and triggers, tagging
 * the level and each entity with a flag. CheckHoles compares hole detection on the original and
 * mirrored tiles.
 */
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Celeste.Mod.CelesteRanked.Generation {
    public static class RoomMirror {
        /// <summary>
        /// Entities whose mirrored X uses this pixel width instead of their own width, e.g. a
        /// wallBooster at X 0 in a 320-wide room moves to 320 - 0 - 8 = 312.
        /// </summary>
        private static readonly Dictionary<string, int> FixedWidths = new Dictionary<string, int> {
            { "wallBooster", 8 }, { "hanginglamp", 8 }, { "dashSwitchH", 8 },
            { "templeGate", 8 }, { "dashSwitchV", 16 }, { "clutterCabinet", 16 },
            { "colorSwitch", 32 }, { "waterfall", 8 }, { "plateau", 120 },
            { "trapdoor", 24 }, { "lockBlock", 32 }, { "lightningBlock", 32 },
        };

        /// <summary>
        /// Entities treated as single points, so their X reflects with zero width: X 40 in a
        /// 320-wide room becomes 280.
        /// </summary>
        private static readonly HashSet<string> Points = new HashSet<string> {
            "spinner", "bigSpinner", "booster", "refill", "spring", "touchSwitch",
            "coreModeToggle", "fireBall", "lightbeam", "player",
            "summitcheckpoint", "towerviewer",
        };

        /// <summary>
        /// These keep their own width for their position, but their nodes are reflected as points.
        /// </summary>
        private static readonly HashSet<string> RectsWithPointNodes = new HashSet<string> {
            "bridge", "heartGemDoor"
        };

        /// <summary>
        /// Filled in both directions by Pairs, so each name maps to its opposite; MirrorEntity
        /// renames these entities and places them with zero width.
        /// </summary>
        private static readonly Dictionary<string, string> SwappedNames = Pairs(
            ("spikesLeft", "spikesRight"),
            ("triggerSpikesLeft", "triggerSpikesRight"),
            ("triggerSpikesOriginalLeft", "triggerSpikesOriginalRight"),
            ("wallSpringLeft", "wallSpringRight"));

        /// <summary>
        /// An entity or trigger with any of these names stops the room from being mirrored, and
        /// FindBlocker returns the name as the reason.
        /// </summary>
        private static readonly HashSet<string> OneWay = new HashSet<string> {
            "flingBirdIntro", "windAttackTrigger", "bridge", "npc",
            "introCar", "introCrusher", "seekerStatue", "templeBigEyeball",
            "wavedashmachine", "birdForsakenCityGem", "eventTrigger",
            "interactTrigger", "creditsTrigger", "birdPathTrigger",
        };

        /// <summary>
        /// String attributes whose left/right words are swapped by SwapLeftRight.
        /// </summary>
        private static readonly HashSet<string> SwapTextAttrs = new HashSet<string> {
            "direction", "facing", "positionMode", "positionModeX", "positionModeY",
        };

        /// <summary>
        /// Attributes inverted by Flip, whether stored as bools or as bool strings.
        /// </summary>
        private static readonly HashSet<string> FlipBoolAttrs = new HashSet<string> {
            "left", "right", "leftSide", "flipX", "clockwise",
        };

        private static readonly HashSet<string> NegateAttrs = new HashSet<string> {
            "cameraX",
        };

        /// <summary>
        /// Set on the level's dynamic data by MirrorLevel.
        /// </summary>
        public const string LevelFlag = "RankedMirrored";

        /// <summary>
        /// Written into the Values of every entity and trigger MirrorEntity touches.
        /// </summary>
        public const string EntityFlag = "rankedMirrored";

        public const int PoolShare = 45;

        public const float BigWorth = 3;

        /// <summary>
        /// Get leaves exactly one field set: Room when Blocker is null, otherwise Blocker with Room
        /// null.
        /// </summary>
        private sealed class Result {
            public StaticRoom Room;
            public string Blocker;
        }

        /// <summary>
        /// Keyed weakly by source room; every access happens inside lock (Cache).
        /// </summary>
        private static readonly ConditionalWeakTable<StaticRoom, Result> Cache = new ConditionalWeakTable<StaticRoom, Result>();

        /// <summary>
        /// Per source room, one shifted mirror per subtier count.
        /// </summary>
        private static readonly ConditionalWeakTable<StaticRoom, Dictionary<int, StaticRoom>> ShiftedCache =
            new ConditionalWeakTable<StaticRoom, Dictionary<int, StaticRoom>>();

        public static StaticRoom Mirrored(StaticRoom room) => Get(room).Room;

        public static string Blocker(StaticRoom room) => Get(room).Blocker;

        /// <summary>
        /// How many subtiers `room`'s requirements shift by: 2 for a room worth at least `bigWorth`, 1 otherwise.
        /// </summary>
        public static int ShiftFor(StaticRoom room, float bigWorth = BigWorth) {
            // A Source worth 3 with the default gives 2, one worth 2.5 gives 1.
            return room.Source.Worth >= bigWorth ? 2 : 1;
        }

        /// <summary>
        /// A mirrored copy of `room` whose requirements are shifted by `subtiers`.
        /// null if there's no mirror for this room.
        /// </summary>
        public static StaticRoom Shifted(StaticRoom room, int subtiers) {
            // Normalizing to Source keeps one cache entry per source room, whichever copy the
            // caller holds.
            room = room.Source;
            // The cached mirror serves only as a check that the room can be mirrored; the shifted
            // room is a fresh Make, so shifting never changes what Mirrored returns.
            StaticRoom mirrored = Get(room).Room;
            if (mirrored == null) return null;
            lock (ShiftedCache) {
                Dictionary<int, StaticRoom> byShift = ShiftedCache.GetOrCreateValue(room);
                if (!byShift.TryGetValue(subtiers, out StaticRoom shifted)) {
                    shifted = Make(room);
                    ShiftRatings(shifted, subtiers);
                    byShift.Add(subtiers, shifted);
                }
                return shifted;
            }
        }

        private static void ShiftRatings(StaticRoom room, int subtiers) {
            // Distinct stops an edge reached through two nodes from being shifted twice.
            foreach (StaticEdge edge in room.Nodes.Values.SelectMany(n => n.Edges).Distinct().Where(e => !(e is StaticEdgeReversed))) {
                edge.ReqIn = ShiftReq(edge.ReqIn, subtiers);
                edge.ReqOut = ShiftReq(edge.ReqOut, subtiers);
            }
            typeof(StaticRoom).GetField("ReqEnd").SetValue(room, ShiftReq(room.ReqEnd, subtiers));
        }

        /// <summary>
        /// Rebuilds the requirement tree with shifted skill levels; Possible turns into a D1 skill
        /// requirement shifted like any other, and unknown kinds come back as the same instance.
        /// </summary>
        private static Requirement ShiftReq(Requirement req, int subtiers) {
            switch (req) {
                case null: return null;
                case Possible: return new SkillRequirement(ShiftLevel(Difficulty.D1, subtiers));
                case SkillRequirement skill: return new SkillRequirement(ShiftLevel(skill.Difficulty, subtiers));
                case Conjunction conj: return new Conjunction(conj.Children.Select(c => ShiftReq(c, subtiers)).ToList());
                case Disjunction disj: return new Disjunction(disj.Children.Select(c => ShiftReq(c, subtiers)).ToList());
                default: return req;
            }
        }

        private static Difficulty ShiftLevel(Difficulty level, int subtiers) {
            // Clamp at the cap of the level's own range
            int max = level <= Difficulty.Impossible ? (int)Difficulty.Impossible : (int)Difficulty.ExtremeHardest;
            // A level one below Impossible shifted by 2 stops at Impossible instead of crossing
            // into the range above it.
            return (Difficulty)Math.Min((int)level + subtiers, max);
        }

        /// <summary>
        /// Holding the lock across lookup and Add keeps two threads from both building a mirror,
        /// and ConditionalWeakTable.Add throws on a key that is already present.
        /// </summary>
        private static Result Get(StaticRoom room) {
            room = room.Source;
            lock (Cache) {
                if (!Cache.TryGetValue(room, out Result result)) {
                    string blocker = FindBlocker(room);
                    result = new Result { Blocker = blocker, Room = blocker == null ? Make(room) : null };
                    Cache.Add(room, result);
                }
                return result;
            }
        }

        private static string FindBlocker(StaticRoom room) {
            if (!room.Area.SID.StartsWith("Celeste/")) return "only vanilla rooms mirrored";
            // A room 324 pixels wide is 40.5 tiles, which the tile reversal can't flip.
            if (room.Level.Bounds.Width % 8 != 0) return "width isn't whole number of tiles";
            if (room.Nodes.Values.Any(n => n.WarpConfig.Count > 0)) return "warps to other rooms";
            LevelData level = room.MakeLevelData(Vector2.Zero);
            foreach (EntityData e in level.Entities.Concat(level.Triggers))
                foreach (string name in OneWay) if (e.Name == name) return name;
            return null;
        }

        private static StaticRoom Make(StaticRoom room) {
            // Pre-seeding the clone map with the Level mapped to itself keeps the copy pointing at
            // the original Level object.
            Dictionary<object, object> clones = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [room.Level] = room.Level };
            StaticRoom mirrored = room.Copy(clones);
            mirrored.MirrorOf = room;
            int width = room.Level.Bounds.Width;
            // MirrorHole gets the width in tiles, since hole bounds are tile columns.
            foreach (Hole hole in AllHoles(mirrored)) MirrorHole(hole, width / 8);
            // The HashSet keeps a collectable listed both on the room and on a node from being
            // flipped twice, which would restore its position.
            foreach (StaticCollectable collectable in new HashSet<StaticCollectable>(mirrored.Collectables.Concat(mirrored.Nodes.Values.SelectMany(n => n.Collectables))))
                collectable.Position.X = width - collectable.Position.X;
            // A rectangle at X 0 with Width 64 in a 320-wide room moves to 320 - 0 - 64 = 256.
            foreach (RandoConfigRectangle rect in mirrored.ExtraSpace) rect.X = width - rect.X - rect.Width;
            return mirrored;
        }

        /// <summary>
        /// Checks that every hole of the original room shows up, flipped, in the mirrored tiles,
        /// and that the mirror has no extra holes. null if all is well.
        /// </summary>
        public static string CheckHoles(StaticRoom room) {
            // A room that can't be mirrored has nothing to check.
            StaticRoom mirrored = Mirrored(room);
            if (mirrored == null) return null;
            List<Hole> originalHoles = RandoLogic.FindHoles(room.Source.MakeLevelData(Vector2.Zero));
            List<Hole> mirroredHoles = RandoLogic.FindHoles(mirrored.MakeLevelData(Vector2.Zero));
            foreach (Hole hole in originalHoles) {
                // Flips a copy so that originalHoles stays untouched.
                Hole flipped = new Hole(hole.Side, hole.LowBound, hole.HighBound, hole.HighOpen);
                MirrorHole(flipped, room.Level.Bounds.Width / 8);
                bool has = mirroredHoles.Any(h => h.Side == flipped.Side && h.LowBound == flipped.LowBound
                    && h.HighBound == flipped.HighBound && h.HighOpen == flipped.HighOpen);
                if (!has) return $"expected {flipped} in flipped tiles";
            }
            // The per-hole loop only finds missing holes; comparing counts catches extra ones.
            if (mirroredHoles.Count != originalHoles.Count)
                return $"flipped tiles have {mirroredHoles.Count} holes, andoriginal has {originalHoles.Count}";
            return null;
        }

        private static IEnumerable<Hole> AllHoles(StaticRoom room) {
            // Distinct keeps a hole shared by the room and an edge's HoleTarget from being flipped
            // twice.
            return room.Holes.Concat(room.Nodes.Values.SelectMany(n => n.Edges).Select(e => e.HoleTarget).Where(h => h != null)).Distinct();
        }

        /// <summary>
        /// Left and right holes only switch sides, since their bounds run along the vertical edge.
        /// Top and bottom holes have their column range reflected: Low 3 to High 7 in a 40-tile
        /// room becomes Low 32 to High 36.
        /// </summary>
        private static void MirrorHole(Hole hole, int widthTiles) {
            switch (hole.Side) {
                case ScreenDirection.Left: hole.Side = ScreenDirection.Right; return;
                case ScreenDirection.Right: hole.Side = ScreenDirection.Left; return;
            }
            bool oldLowOpen = hole.LowOpen;
            bool oldHighOpen = hole.HighOpen;
            int low = widthTiles - 1 - hole.HighBound;
            hole.HighBound = widthTiles - 1 - hole.LowBound;
            hole.LowBound = low;
            hole.HighOpen = oldLowOpen;
            // The old high-side openness moves to the new low side, and is stored as an override
            // only when it differs from whether the new low bound is column 0.
            hole.LowOpenOverride = oldHighOpen != (low == 0) ? (bool?)oldHighOpen : null;
            // Negative launch values are left as they are; a launch at column 5 of 40 becomes 34.
            if (hole.Launch is int t && t >= 0) hole.Launch = widthTiles - 1 - t;
        }

        /// <summary>
        /// Changes the given level in place and returns the same object.
        /// </summary>
        public static LevelData MirrorLevel(LevelData level) {
            int width = level.Bounds.Width;
            int widthTiles = width / 8;
            float xOffset = level.Bounds.Left;
            level.Solids = MirrorChars(level.Solids, widthTiles);
            level.Bg = MirrorChars(level.Bg, widthTiles);
            level.FgTiles = MirrorCsv(level.FgTiles, widthTiles);
            level.BgTiles = MirrorCsv(level.BgTiles, widthTiles);
            level.ObjTiles = MirrorCsv(level.ObjTiles, widthTiles);
            level.FgDecals = level.FgDecals.Select(d => MirrorDecal(d, width)).ToList();
            level.BgDecals = level.BgDecals.Select(d => MirrorDecal(d, width)).ToList();
            // Spawns are in world coordinates, so they reflect around the room's centre: with Left
            // 1000 and width 320, a spawn at 1040 moves to 2000 + 320 - 1040 = 1280.
            for (int i = 0; i < level.Spawns.Count; i++) level.Spawns[i] = new Vector2(2 * xOffset + width - level.Spawns[i].X, level.Spawns[i].Y);
            foreach (EntityData entity in level.Entities) MirrorEntity(entity, width, trigger: false);
            foreach (EntityData trigger in level.Triggers) MirrorEntity(trigger, width, trigger: true);
            DynData<LevelData> data = new DynData<LevelData>(level);
            data.Set(LevelFlag, true);
            // Core modes for the left and right exits trade places; All, Up and Down stay.
            if (data.Get<RandoConfigCoreMode>("coreModes") is RandoConfigCoreMode modes)
                data.Set("coreModes", new RandoConfigCoreMode { All = modes.All, Left = modes.Right, Right = modes.Left, Up = modes.Up, Down = modes.Down });
            level.CameraOffset.X = -level.CameraOffset.X;
            return level;
        }

        /// <summary>
        /// Works on a copy of the decal; a negative X scale draws it flipped, and the rotation is
        /// negated to match. X 100 in a 320-wide room becomes 220.
        /// </summary>
        private static DecalData MirrorDecal(DecalData decal, int width) {
            DecalData result = decal.Copy();
            result.Position.X = width - result.Position.X;
            result.Scale.X = -result.Scale.X;
            result.Rotation = -result.Rotation;
            return result;
        }

        private static void MirrorEntity(EntityData e, int width, bool trigger) {
            // A 24-wide block at X 16 in a 320-wide room moves to 320 - 16 - 24 = 280, so its
            // right edge lands where its left edge was reflected.
            int entityWidth = FixedWidths.TryGetValue(e.Name, out int fixedWidth) ? fixedWidth : Points.Contains(e.Name) || SwappedNames.ContainsKey(e.Name) ? 0 : e.Width;
            e.Position.X = width - e.Position.X - entityWidth;
            if (e.Nodes != null) {
                // Trigger nodes and nodes of RectsWithPointNodes entities are reflected as points;
                // other nodes use the entity's width.
                int referenceWidth = trigger || RectsWithPointNodes.Contains(e.Name) ? 0 : entityWidth;
                for (int i = 0; i < e.Nodes.Length; i++) e.Nodes[i].X = width - e.Nodes[i].X - referenceWidth;
            }
            string referenceName = e.Name;
            if (SwappedNames.TryGetValue(referenceName, out string newName)) e.Name = newName; // wallSpringLeft/spikesLeft: the names are direction-baked, so the swap carries that into the name
            // Values can be null, and the flag below needs a dictionary to go into.
            e.Values = e.Values ?? new Dictionary<string, object>();
            e.Values[EntityFlag] = true;
            // The music fade trigger returns early so that the generic attribute loop doesn't swap
            // its positionMode or direction a second time.
            if (referenceName == "musicFadeTrigger") {
                if (e.Values.ContainsKey("positionMode")) {
                    e.Values["positionMode"] = SwapLeftRight(e.Attr("positionMode", ""));
                    return;
                }
                // For a left-to-right fade, swapping the fade ends mirrors it without changing the
                // direction; with fadeA 0 and fadeB 1 they become 1 and 0.
                if (e.Attr("direction", "leftToRight") == "leftToRight") {
                    float fadeA = e.Float("fadeA", 0f);
                    float fadeB = e.Float("fadeB", 1f);
                    e.Values["fadeA"] = fadeB;
                    e.Values["fadeB"] = fadeA;
                }
                return;
            }
            if (referenceName == "lightbeam") e.Values["rotation"] = -e.Float("rotation", 0);
            // Takes a snapshot of the keys, because writing to the dictionary while enumerating it
            // would throw.
            foreach (string key in e.Values.Keys.ToList()) {
                object value = e.Values[key];
                if (SwapTextAttrs.Contains(key) && value is string s) e.Values[key] = SwapLeftRight(s);
                else if (FlipBoolAttrs.Contains(key)) e.Values[key] = Flip(value);
                else if (NegateAttrs.Contains(key)) e.Values[key] = Negate(value);
            }
        }

        /// <summary>
        /// Parsed strings come back as "True" or "False"; values that are neither bools nor bool
        /// strings are returned unchanged.
        /// </summary>
        private static object Flip(object value) {
            switch (value) {
                case bool boolValue: return !boolValue;
                case string stringValue when bool.TryParse(stringValue, out bool parsed): return (!parsed).ToString();
                default: return value;
            }
        }

        private static object Negate(object value) {
            switch (value) {
                case float floatValue: return -floatValue;
                case int intValue: return -intValue;
                // The invariant culture makes "1.5" parse and print the same under any locale.
                case string stringValue when float.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed):
                    return (-parsed).ToString(CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        /// <summary>
        /// Both words are matched in one pass, so a word that has just been swapped isn't swapped
        /// back: "leftToRight" becomes "rightToLeft".
        /// </summary>
        private static string SwapLeftRight(string text) {
            return Regex.Replace(text, "left|right", m =>
                MatchCase(m.Value.Equals("left", StringComparison.OrdinalIgnoreCase) ? "right" : "left", m.Value),
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// All-caps input gives all caps ("LEFT" to "RIGHT"), a lowercase first letter gives the
        /// lowercase word, and anything else gets a capitalized first letter.
        /// </summary>
        private static string MatchCase(string word, string like) {
            if (like == like.ToUpperInvariant()) return word.ToUpperInvariant();
            if (!char.IsUpper(like[0])) return word;
            char upper = char.ToUpperInvariant(word[0]);
            return upper + word.Substring(1);
        }

        // Each row: pad on the right to the width, cut to it, reverse, and trim the padding again
        private static string MirrorChars(string grid, int widthTiles) {
            if (string.IsNullOrEmpty(grid)) return grid;
            // Any line-ending style is accepted, and rows are joined back with plain newlines.
            return string.Join("\n", Regex.Split(grid, "\r\n|\n\r|\n|\r").Select(row => {
                // With a width of 5 tiles, row "011" pads to "01100", reverses to "00110" and
                // trims to "0011".
                char[] chars = row.PadRight(widthTiles, '0').Substring(0, widthTiles).ToCharArray();
                Array.Reverse(chars);
                return new string(chars).TrimEnd('0');
            }));
        }

        /// <summary>
        /// Each row is padded with -1 cells to the width in tiles, cut to it and reversed, so with
        /// a width of 4 tiles "5,6" becomes "-1,-1,6,5"; unlike MirrorChars, the padding is kept.
        /// </summary>
        private static string MirrorCsv(string grid, int widthTiles) {
            if (string.IsNullOrEmpty(grid)) return grid;
            return string.Join("\n", Regex.Split(grid, "\r\n|\n\r|\n|\r").Select(row => {
                // Empty rows stay empty, since padding them would fill them with -1 cells.
                if (row.Length == 0) return row;
                List<string> cells = row.Split(',').ToList();
                while (cells.Count < widthTiles) cells.Add("-1");
                cells = cells.Take(widthTiles).ToList();
                cells.Reverse();
                return string.Join(",", cells);
            }));
        }

        /// <summary>
        /// Each pair is entered in both directions, and a later pair that reuses a name overwrites
        /// the earlier mapping.
        /// </summary>
        private static Dictionary<string, string> Pairs(params (string, string)[] pairs) {
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach ((string first, string second) in pairs) {
                map[first] = second;
                map[second] = first;
            }
            return map;
        }
    }
}
