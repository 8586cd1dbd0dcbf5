/*
 * Ranked-mode gameplay hooks: hearts recoloured by tier, the poem replaced once a match is won,
 * vertical transitions gated by how the generator joined rooms, warps from cutscenes and other
 * mods redirected to rooms of the generated map, and variants from other mods reset on map entry.
 * LoadRankedMechanics and DelayedLoadRankedMechanics install every hook through TrySetup, so a
 * hook that fails to install is logged and reported while loading carries on.
 * UnloadRankedMechanics removes the event and On/IL subscriptions and disposes the ILHook and Hook
 * objects collected in SpecialHooksMechanics. Whether play is ranked, and per-room data such as
 * RankedEntryPoint, CustomWarp and WarpMapping, are read through DynData on Celeste's AreaData and
 * LevelData. Static fields pass state between hooks: ShowForCollectedHeart hands the heart colour
 * to the poem constructor, and WarpToRoom hands its chosen spawn to the next LoadLevel.
 */
using System;
using System.Linq;
using System.Reflection;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Patches;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using Monocle;
using Celeste;
using System.IO;
using static Celeste.Mod.CelesteRanked.Lobby.LobbyFsm;
using System.Text.RegularExpressions;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Guards;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using MonoMod.RuntimeDetour.HookGen;
using Celeste.Mod.CelesteRanked.Diagnostics;

namespace Celeste.Mod.CelesteRanked {
    public partial class CelesteRankedModule : EverestModule {

        /// <summary>
        /// When set, this takes precedence over the tier derived from the current map's difficulty
        /// in HeartColorName.
        /// </summary>
        internal static string GeneratingTier;

        /// <summary>
        /// Set by ShowForCollectedHeart and read by MatchHeartPoem, which also reads
        /// CollectedHeartColor to pick the poem's tint and sprite.
        /// </summary>
        internal static bool HeartCollected;
        internal static string CollectedHeartColor;

        /// <summary>
        /// True only while TrySetup runs a setup delegate, so MissingPatchPoint throws during
        /// installation and only warns when an IL edit is applied again later.
        /// </summary>
        private static bool _installingPatch;

        /// <summary>
        /// These three delegates are built by reflection in DelayedLoadRankedMechanics. Each stays
        /// null when its mod is absent or its setup throws, which is why callers invoke them with
        /// ?.
        /// </summary>
        private System.Action ResetExtendedVariants;
        private System.Action ResetIsaVariants;
        private System.Action ClearIsaSavedVariants;
        /// <summary>
        /// SID of the map whose variants were last reset. OnRankedLoadLevel compares against it and
        /// OnRankedLevelExit clears it.
        /// </summary>
        private string _variantsResetFor;

        /// <summary>
        /// Number of pixels the speed ring timer is drawn lower while LowerSpeeedrunTimer is
        /// active.
        /// </summary>
        private const float SpeedRingTimerDrop = 32f;

        /// <summary>
        /// Set by WarpToRoom, then read and cleared by the next OnRankedLoadLevelHook.
        /// </summary>
        private static string ExplicitWarpTarget;
        private static Vector2? ExplicitWarpSpawn;

        private static int _transitionStalledFrames;
        private static int _bossFacingTies;

        private const int IsolationRing = 6;
        private static Grid _isolatedGrid;

        private const int VanillaBleed = 3;

        private const string InstanceEnvVar = "CELESTE_RANKED_INSTANCE";

        public static S2C_SeasonStatusPayload SeasonStatus;

        /// <summary>
        /// Resolution order is a per-heart override from RememberHeartColor, then GeneratingTier,
        /// then the map's difficulty. For example, a D8 map with no override gives "Silver" and so
        /// "red". A null result makes RecolorHeart keep the vanilla sprite.
        /// </summary>
        internal static string HeartColorName(HeartGem heart)
        {
            if (HeartColorOverrides.TryGetValue(heart, out var forced)) return forced;

            var tier = GeneratingTier ?? TierFromDifficulty(InRankedSettings?.Difficulty);
            return tier switch
            {
                "Berry" or "Bronze" => "blue",
                "Silver" => "red",
                "Gold" => "gold",
                "Platinum" => "orange",
                "Moonberry" => "purple",
                _ => null,
            };
        }

        /// <summary>
        /// Arms are tested in order, so each `&lt;=` bound only catches values above the previous
        /// arm. Anything above D12 is Platinum. This never yields "Moonberry", so purple
        /// only comes from GeneratingTier or a map override.
        /// </summary>
        private static string TierFromDifficulty(Difficulty? difficulty) => difficulty switch
        {
            null => null,
            <= Difficulty.D3 => "Berry",
            <= Difficulty.D6 => "Bronze",
            <= Difficulty.D9 => "Silver",
            <= Difficulty.D12 => "Gold",
            _ => "Platinum",
        };

        /// <summary>
        /// Blue, red and gold map to the vanilla heartgem0–2 sprites, while orange and purple map
        /// to the mod's own sprites. Any other name gives null, which RememberHeartColor uses to
        /// ignore unknown heartColor values.
        /// </summary>
        internal static string HeartSpriteId(string colorName) => colorName switch
        {
            "blue" => "heartgem0",
            "red" => "heartgem1",
            "gold" => "heartgem2",
            "orange" => "CelesteRanked_HeartMaster",
            "purple" => "CelesteRanked_HeartPerfect",
            _ => null,
        };

        /// <summary>
        /// Uses the same sprite ids as HeartSpriteId and adds the poem tint. For an unknown name it
        /// returns null, and MatchHeartPoem then leaves the vanilla styling.
        /// </summary>
        internal static (Color color, string heartId)? HeartPoemStyle(string colorName) => colorName switch
        {
            "blue" => (Calc.HexToColor("8cc7fa"), "heartgem0"),
            "red" => (Calc.HexToColor("ff668a"), "heartgem1"),
            "gold" => (Calc.HexToColor("fffc24"), "heartgem2"),
            "orange" => (Calc.HexToColor("ff5024"), "CelesteRanked_HeartMaster"),
            "purple" => (Calc.HexToColor("9B3FB5"), "CelesteRanked_HeartPerfect"),
            _ => null,
        };

        /// <summary>
        /// False when Match is null. Unlike InRankedRun, Countdown does not count.
        /// </summary>
        private static bool InLiveMatch => Match?.State is MatchState.Active;

        /// <summary>
        /// Only the first non-fake heart that is in its collect routine counts. The early return
        /// keeps a second heart in the same frame from opening a second match-over screen.
        /// </summary>
        internal static void ShowForCollectedHeart(Level level)
        {
            if (!InLiveMatch) return;
            foreach (HeartGem heart in level.Entities.FindAll<HeartGem>())
            {
                if (heart.IsFake || !HeartCollectAbrort.IsCollecting(heart)) continue;
                HeartCollected = true;
                CollectedHeartColor = HeartColorName(heart);
                MatchOverScreen.ForHeart(level, heart);
                return;
            }
        }

        private static void MatchHeartPoem(On.Celeste.Poem.orig_ctor orig, Poem self, string text, int heartIndex, float heartAlpha)
        {
            // Poems created by MatchOverScreen are excluded, so the match-over screen's own poem
            // keeps its text while any other heart poem in a won match reads "Match is over!".
            var match = HeartCollected && InLiveMatch && self is not MatchOverScreen.MatchPoem;
            orig(self, match ? "Match is over!" : text, heartIndex, heartAlpha);
            // A null style fails the deconstruction pattern, so an unknown colour keeps the text
            // swap but not the restyle.
            if (!match || HeartPoemStyle(CollectedHeartColor) is not var (color, id)) return;
            self.Color = color;
            // The sprite the vanilla constructor built is replaced, so the heartAlpha fade passed
            // to the constructor has to be applied to the new sprite again.
            self.Heart = GFX.GuiSpriteBank.Create(id);
            self.Heart.Play("spin");
            self.Heart.Color = Color.White * heartAlpha;
        }

        private static void RememberHeartColor(On.Celeste.HeartGem.orig_ctor_EntityData_Vector2 orig, HeartGem self, EntityData data, Vector2 offset)
        {
            orig(self, data, offset);
            // A map can force a colour per heart. For example, heartColor "purple" makes
            // HeartColorName return "purple" whatever the tier.
            var color = data.Attr("heartColor");
            if (HeartSpriteId(color) != null) HeartColorOverrides.AddOrUpdate(self, color);
        }

        /// <summary>
        /// Treats the first string local of the method as the sprite id. After every load of that
        /// local, it inserts RecolorHeart(id, this), so each use of the id sees the ranked sprite.
        /// </summary>
        private static void SpecialHeartColors(ILContext il)
        {
            VariableDefinition spriteId = null;
            foreach (var variable in il.Body.Variables)
            {
                if (variable.VariableType.FullName == typeof(string).FullName) { spriteId = variable; break; }
            }
            if (spriteId == null) { MissingPatchPoint(nameof(SpecialHeartColors)); return; }

            var cursor = new ILCursor(il);
            // The emitted Ldarg_0 and delegate call consume the loaded id and leave the
            // replacement string in its place on the stack.
            while (cursor.TryGotoNext(MoveType.After, i => i.MatchLdloc(spriteId.Index)))
            {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<string, HeartGem, string>>(RecolorHeart);
            }
        }

        private static string RecolorHeart(string id, HeartGem heart)
        {
            // heartgem3 is returned unchanged. Outside a ranked area every id passes through as it
            // is.
            if (!InRanked || id == "heartgem3") return id;
            return HeartSpriteId(HeartColorName(heart)) ?? id;
        }

        /// <summary>
        /// True whenever the current area carries RankedSettings, whatever the match or lobby
        /// state. A missing session or area gives false.
        /// </summary>
        private static bool InRanked
        {
            get
            {
                var area = SaveData.Instance?.CurrentSession?.Area;
                if (area == null) return false;
                AreaData areaData = AreaData.Get(area.Value);
                if (areaData == null) return false;
                return new DynData<AreaData>(areaData).Get<RankedSettings>("RankedSettings") != null;
            }
        }

        /// <summary>
        /// Counts the countdown as well as active play, and also a lobby race in its Active stage.
        /// </summary>
        private static bool InRankedRun =>
                Match?.State is MatchState.Countdown or MatchState.Active ||
           Lobby?.Stage == RaceStage.Active;

        /// <summary>
        /// Uses the same lookup as InRanked but returns the settings themselves, or null.
        /// </summary>
        private static RankedSettings InRankedSettings
        {
            get
            {
                var area = SaveData.Instance?.CurrentSession?.Area;
                if (area == null) return null;
                AreaData areaData = AreaData.Get(area.Value);
                if (areaData == null) return null;
                return new DynData<AreaData>(areaData).Get<RankedSettings>("RankedSettings");
            }
        }

        private void TrySetup(string name, System.Action setup)
        {
            // Exceptions are reported under "mechanics-patch:" plus the name, so one failed hook
            // disables only its own feature. The finally block clears the flag even after a
            // failure.
            try
            {
                _installingPatch = true;
                setup();
            }
            catch (System.Exception e)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked",
                    $"[Mechanics] Failed to install patch '{name}'. This feature is disabled, continuing mod load. {e}");
                CrashReporter.Report("mechanics-patch:" + name, e, userAllowed: false);
            }
            finally
            {
                _installingPatch = false;
            }
        }

        /// <summary>
        /// A patch's IL signature didn't match, so its edit was skipped. While a patch is being
        /// installed this throws so the failure is reported; otherwise it only logs a warning.
        /// </summary>
        private static void MissingPatchPoint(string what)
        {
            if (_installingPatch) throw new System.Exception("CelesteRanked: " + what);
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[Mechanics] {what}: patch point gone after another mods edit, skipped");
        }

        private void LoadRankedMechanics()
        {
            TrySetup("OnTransitionTo", () => Everest.Events.Level.OnTransitionTo += OnRankedTransition);
            TrySetup("OnLoadLevel event", () => Everest.Events.Level.OnLoadLevel += OnRankedLoadLevel);
            // The On hook on TransitionRoutine isolates a room only after the camera has arrived.
            // OnRankedLoadLevel handles every other way of entering a room.
            TrySetup(nameof(IsolateAfterTransition), () => On.Celeste.Level.TransitionRoutine += IsolateAfterTransition);
            TrySetup("OnExit event", () => Everest.Events.Level.OnExit += OnRankedLevelExit);
            TrySetup("Level.LoadLevel", () => On.Celeste.Level.LoadLevel += OnRankedLoadLevelHook);
            // Both IL edits and the PitDeath On hook target EnforceBounds. PitDeath runs before
            // the edited original and may skip it.
            TrySetup(nameof(DisableUpTransition), () => IL.Celeste.Level.EnforceBounds += DisableUpTransition);
            TrySetup(nameof(DisableDownTransition), () => IL.Celeste.Level.EnforceBounds += DisableDownTransition);
            TrySetup(nameof(PitDeath), () => On.Celeste.Level.EnforceBounds += PitDeath);

            TrySetup("CutsceneWarpTarget (DreamingPhonecall)", () => IL.Celeste.CS02_DreamingPhonecall.OnEnd += CutsceneWarpTarget);
            // The edit goes into Cutscene's iterator body, which GetStateMachineTarget resolves.
            // The Cutscene method itself holds no room assignment to edit.
            TrySetup("CutsceneWarpMirrorFakeBSide", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(CS04_MirrorPortal).GetMethod("Cutscene", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(),
                CutsceneWarpTarget)));
            // Nested types and methods are looked up by name string. If a name fails to resolve,
            // reflection returns null, and the resulting exception is caught by TrySetup.
            TrySetup("CutsceneWarpTargetMirror (MirrorPortal)", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(CS04_MirrorPortal).GetNestedType("<>c__DisplayClass9_0", BindingFlags.NonPublic).GetMethod("<OnEnd>b__0", BindingFlags.NonPublic | BindingFlags.Instance),
                CutsceneWarpTarget)));

            TrySetup("StoreBerries", () => IL.Celeste.CS06_StarJumpEnd.OnBegin += StoreBerries);

            TrySetup("CutsceneWarpTargetFall (b__0)", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(CS06_StarJumpEnd).GetNestedType("<>c__DisplayClass40_0", BindingFlags.NonPublic).GetMethod("<OnEnd>b__0", BindingFlags.NonPublic | BindingFlags.Instance),
                CutsceneWarpTarget)));
            TrySetup("CutsceneWarpTargetFall (b__1)", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(CS06_StarJumpEnd).GetNestedType("<>c__DisplayClass40_0", BindingFlags.NonPublic).GetMethod("<OnEnd>b__1", BindingFlags.NonPublic | BindingFlags.Instance),
                CutsceneWarpTarget)));
            // The same two OnEnd closures already carry CutsceneWarpTarget, so each gets two IL
            // edits. StoreBerries is applied at the cutscene's OnBegin.
            TrySetup("RestoreBerries (b__0)", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(CS06_StarJumpEnd).GetNestedType("<>c__DisplayClass40_0", BindingFlags.NonPublic).GetMethod("<OnEnd>b__0", BindingFlags.NonPublic | BindingFlags.Instance),
                RestoreBerries)));
            TrySetup("RestoreBerries (b__1)", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(CS06_StarJumpEnd).GetNestedType("<>c__DisplayClass40_0", BindingFlags.NonPublic).GetMethod("<OnEnd>b__1", BindingFlags.NonPublic | BindingFlags.Instance),
                RestoreBerries)));
            TrySetup("SpecificWarpTarget", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(EventTrigger).GetNestedType("<>c__DisplayClass10_0", BindingFlags.NonPublic).GetMethod("<OnEnter>b__0", BindingFlags.NonPublic | BindingFlags.Instance),
                CutsceneWarpTarget)));
            // Every Level.TeleportTo call goes through LookupWarpTarget, including the one made by
            // WarpToRoom.
            TrySetup("GenericCutsceneWarp", () => On.Celeste.Level.TeleportTo += GenericCutsceneWarp);

            TrySetup("PatchNewKey", () => On.Celeste.Key.ctor_EntityData_Vector2_EntityID += PatchNewKey);
            TrySetup("PatchNewBerry", () => On.Celeste.Strawberry.ctor += PatchNewBerry);
            TrySetup("PatchNewGem", () => On.Celeste.SummitGem.ctor += PatchNewGem);
            TrySetup("PatchCollectKey", () => On.Celeste.Key.OnPlayer += PatchCollectKey);
            TrySetup("PatchCollectBerry", () => On.Celeste.Strawberry.OnPlayer += PatchCollectBerry);
            TrySetup("PatchCollectGem", () => On.Celeste.SummitGem.SmashRoutine += PatchCollectGem);

            TrySetup("TheoGateBW", () => On.Celeste.TempleGate.TheoIsNearby += TheoGateBW);

            TrySetup("FakeoutHeart", () => SpecialHooksMechanics.Add(new ILHook(
                typeof(HeartGem).GetMethod("CollectRoutine", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(),
                FakeoutHeart)));
        }

        private void DelayedLoadRankedMechanics()
        {
            // Optional mods are found among the loaded assemblies by name. DJMapHelper,
            // LuaCutscenes, ExtendedVariant and IsaMods are matched by substring of the full name,
            // while FrostTempleHelper must match the simple name exactly.
            var djMapHelper = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains("DJMapHelper"));
            if (djMapHelper != null)
            {
                TrySetup("DJCutsceneWarp", () =>
                {
                    MethodInfo m = djMapHelper.GetType("Celeste.Mod.DJMapHelper.Triggers.TeleportTrigger").GetMethod("OnEnter");
                    SpecialHooksMechanics.Add(new Hook(m, new Action<Action<object, Player>, object, Player>(DJCutsceneWarp)));
                });
            }
            var frostTempleHelper = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "FrostTempleHelper");
            if (frostTempleHelper != null)
            {
                TrySetup("LowerSpeeedrunTimer", () => {
                    MethodInfo m = frostTempleHelper.GetType("FrostHelper.SpeedRingTimerDisplay").GetMethod("Render");
                    SpecialHooksMechanics.Add(new Hook(m, new Action<Action<object>, object>(LowerSpeeedrunTimer)));
                });
            }
            var luaCutscenes = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains("LuaCutscenes"));
            if (luaCutscenes != null)
            {
                TrySetup("LuaInstantTeleport", () => {
                    MethodInfo m = luaCutscenes.GetType("Celeste.Mod.LuaCutscenes.MethodWrappers").GetMethod("InstantTeleport", BindingFlags.Static | BindingFlags.Public);
                    SpecialHooksMechanics.Add(new Hook(m, new Action<Action<Scene, Player, string, bool, float, float>, Scene, Player, string, bool, float, float>(LuaInstantTeleport)));
                });
            }

            var extendedVariants = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains("ExtendedVariant"));
            if (extendedVariants != null)
            {
                TrySetup("ResetExtendedVariants setup", () => {
                    Type type = extendedVariants.GetType("ExtendedVariants.Module.ExtendedVariantsModule");
                    object module = type.GetField("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null);
                    MethodInfo resetDefaults = type.GetMethod("ResetToDefaultSettings", BindingFlags.Instance | BindingFlags.Public);
                    FieldInfo triggerManagerField = type.GetField("TriggerManager", BindingFlags.Instance | BindingFlags.Public);
                    MethodInfo resetTriggered = triggerManagerField.FieldType.GetMethod(("ResetAllVariantsToDefault"));
                    // All reflection lookups happen once, here. TriggerManager is read each time
                    // the delegate runs, so it sees whatever manager the module holds at that
                    // moment.
                    ResetExtendedVariants = () => 
                    {
                        resetDefaults.Invoke(module, Array.Empty<object>());
                        object triggerManager = triggerManagerField.GetValue(module);
                        resetTriggered.Invoke(triggerManager, new object[] { false });
                        resetTriggered.Invoke(triggerManager, new object[] { true });
                    };
                });
            }

            var isaGrabBag = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains("IsaMods"));
            if (isaGrabBag != null)
            {
                TrySetup("ResetIsaVariants setup", () => {
                    // Tries ForceVariantTrigger.SetVariantsToDefault first and falls back to
                    // ForceVariants.ResetSession. If neither exists, ResetIsaVariants stays null
                    // and no error is raised.
                    MethodInfo resetVariants = isaGrabBag.GetType("Celeste.Mod.IsaGrabBag.ForceVariantTrigger")
                        ?.GetMethod("SetVariantsToDefault", BindingFlags.Static | BindingFlags.Public);
                    resetVariants ??= isaGrabBag.GetType("Celeste.Mod.IsaGrabBag.ForceVariants")
                        ?.GetMethod("ResetSession", BindingFlags.Static | BindingFlags.Public);
                    if (resetVariants != null) ResetIsaVariants = () => resetVariants.Invoke(null, Array.Empty<object>());
                });
                TrySetup("ClearIsaSavedVariants setup", () => {
                    System.Type type = isaGrabBag.GetType("Celeste.Mod.IsaGrabBag.GrabBagModule");
                    PropertyInfo session = type.GetProperty("Session", BindingFlags.Static | BindingFlags.Public);
                    PropertyInfo saved = isaGrabBag.GetType("Celeste.Mod.IsaGrabBag.IsaSession").GetProperty("Variants_Save");
                    PropertyInfo defaults = isaGrabBag.GetType("Celeste.Mod.IsaGrabBag.ForceVariants")
                        .GetProperty("Variants_Default", BindingFlags.Static | BindingFlags.NonPublic);
                    ClearIsaSavedVariants = () => {
                        object ses = session.GetValue(null);
                        // Session can be null outside a level, and then only the defaults are
                        // cleared. Array.Clear sets the saved nullable entries to null and the
                        // default flags to false.
                        if (ses != null && saved.GetValue(ses) is bool?[] array) Array.Clear(array);
                        if (defaults.GetValue(null) is bool[] explicitDefaults) Array.Clear(explicitDefaults);
                    };
                });
            }
        }

        private void ResetMapVariants(MapData map, bool always = false)
        {
            DynData<MapData> data = new DynData<MapData>(map);
            // Each flag comes from MapData's DynData, and `always` forces both to true. A map with
            // neither flag set is left untouched.
            bool hasEVTriggers = always || data.Get<bool?>("HasExtendedVariantTriggers") == true;
            bool hasIsaTriggers = always || data.Get<bool?>("HasIsaVariantTriggers") == true;
            if (!hasEVTriggers && !hasIsaTriggers) return;

            if (hasEVTriggers) ResetExtendedVariants?.Invoke();
            if (hasIsaTriggers)
            {
                // The saved Isa variants are cleared before the reset delegate runs, and the map's
                // forced assists are dropped afterwards.
                ClearIsaSavedVariants?.Invoke();
                ResetIsaVariants?.Invoke();
                RaceIntegrityGuard.ClearMapForcedAssists(map);
            }
        }

        private static void LowerSpeeedrunTimer(Action<object> orig, object self)
        {
            // Only runs in a ranked instance with a non-vanilla HUD. The offset is added before
            // Render and removed after it, so only the drawn position changes and the entity's
            // real position is restored.
            if (!IsRankedInstance || RaceHud.IsVanilla || self is not Entity entity) { orig(self); return; }
            entity.Position.Y += SpeedRingTimerDrop;
            orig(self);
            entity.Position.Y -= SpeedRingTimerDrop;
        }

        private void DJCutsceneWarp(Action<object, Player> orig, object self, Player player)
        {
            if (InRanked)
            {
                Type t = self.GetType();
                // The trigger's private room and spawnPointX/Y fields are overwritten before orig
                // runs, so the DJMapHelper teleport goes to the current room's custom warp target.
                FieldInfo roomField = t.GetField("room", BindingFlags.NonPublic | BindingFlags.Instance);
                string room = LookupCustomwarpTarget();
                var dataAfter = SaveData.Instance.CurrentSession.MapData.Get(room);
                // The spawn is made relative to the room. For example, a spawn at (1040, 200) in a
                // room at (1000, 0) gives (40, 200). Reading Spawns[0] needs the target room to
                // have at least one spawn.
                Vector2 spawnPoint = dataAfter.Spawns[0] - dataAfter.Position;
                roomField.SetValue(self, room);
                t.GetField("spawnPointX", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(self, (int)spawnPoint.X);
                t.GetField("spawnPointY", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(self, (int)spawnPoint.Y);
            }
            orig(self, player);
        }

        private void LuaInstantTeleport(Action<Scene, Player, string, bool, float, float> orig, Scene scene, Player player, string nextRoom, bool sameRelativePosition, float positionX, float positionY)
        {
            // Only the room name is remapped. The position arguments pass through unchanged.
            if (InRanked) nextRoom = LookupWarpTarget(nextRoom);
            orig(scene, player, nextRoom, sameRelativePosition, positionX, positionY);
        }

        /// <summary>
        /// The isolated ring around the room is put back before the camera moves, so both rooms
        /// show and collide whole during the transition.
        /// </summary>
        private static void OnRankedTransition(Level level, LevelData next, Vector2 direction) => RestoreIsolatedTiles(level);

        private static System.Collections.IEnumerator IsolateAfterTransition(On.Celeste.Level.orig_TransitionRoutine orig, Level self, LevelData next, Vector2 direction)
        {
            // The vanilla routine is stepped to completion and each step is yielded, so isolation
            // happens once the transition has fully finished.
            System.Collections.IEnumerator routine = orig(self, next, direction);
            while (routine.MoveNext()) yield return routine.Current;
            if (InRanked) IsolateRoomTiles(self);
        }

        private void OnRankedLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            if (!InRanked) return;
            // A room entered by transition is isolated once the camera has arrived, by
            // IsolateAfterTransition.
            if (playerIntro != Player.IntroTypes.Transition) IsolateRoomTiles(level);
            // Once per map entry, before its first room is played, variants left by triggers go
            // back to their defaults.
            if (_variantsResetFor == level.Session.Area.SID) return;
            _variantsResetFor = level.Session.Area.SID;
            ResetMapVariants(level.Session.MapData);
        }

        /// <summary>
        /// Leaving the level, even to restart the same map, makes its next entry reset variants
        /// again.
        /// </summary>
        private void OnRankedLevelExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow) => _variantsResetFor = null;

        /// <summary>
        /// A warp asked for by WarpToRoom starts the player on the spawn it chose, whatever spawn
        /// TeleportTo picked.
        /// </summary>
        private static void OnRankedLoadLevelHook(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            // The respawn point is forced only when the loaded room is the one WarpToRoom asked
            // for. Both fields are cleared on every load, so a stale target never applies to a
            // later room.
            if (ExplicitWarpTarget == self.Session.Level) self.Session.RespawnPoint = ExplicitWarpSpawn;
            ExplicitWarpTarget = null;
            ExplicitWarpSpawn = null;
            orig(self, playerIntro, isFromLoader);
        }

        /// <summary>
        /// Moves the player into room next of the running level at spawn, as a teleport: no
        /// transition, no split and no change to the session's time.
        /// </summary>
        internal static void WarpToRoom(Level level, Player player, LevelData next, Vector2 spawn, Player.IntroTypes intro)
        {
            // The fields are set before TeleportTo, so OnRankedLoadLevelHook finds them when the
            // teleport loads the room.
            ExplicitWarpTarget = next.Name;
            ExplicitWarpSpawn = spawn;
            level.TeleportTo(player, next.Name, intro, spawn);
        }

        /// <summary>
        /// True when the generator joined the two rooms: one of them is entered through a hole on
        /// the edge they share, so its RankedEntryPoint touches the other's bounds.
        /// </summary>
        private static bool Joined(LevelData a, LevelData b) => EntersFrom(a, b) || EntersFrom(b, a);

        private static bool EntersFrom(LevelData room, LevelData from)
        {
            Rectangle edge = from.Bounds;
            // Inflating by one pixel lets an entry point lying on the shared edge count. For
            // example, bounds X 0–320 become -1–321, so x = 320, just outside the original
            // rectangle, is contained.
            edge.Inflate(1, 1);
            return new DynData<LevelData>(room).Get<Vector2?>("RankedEntryPoint") is Vector2 entry && edge.Contains(entry);
        }

        /// <summary>
        /// Whether a move out of the room at the given point may go into the room found there:
        /// always outside a generated map, else only into a room the generator joined to this one.
        /// </summary>
        private static bool VerticalTransitionAllowed(Level level, Vector2 at)
        {
            // Outside a ranked area every move is allowed. Inside one, a point with no room gives
            // false.
            if (!InRanked) return true;
            LevelData next = level.Session.MapData.GetAt(at);
            return next != null && Joined(level.Session.LevelData, next);
        }

        /// <summary>
        /// In a generated map a room that merely lies above is a ceiling: the up transition is
        /// refused unless the generator joined the two rooms.
        /// </summary>
        private static void DisableUpTransition(ILContext il) => GateTransitions(il, nameof(DisableUpTransition), UpTransitionAllowed);

        /// <summary>
        /// In a generated map a room that merely lies below is a pit (see PitDeath): the down
        /// transition is refused unless the generator joined the two rooms.
        /// </summary>
        private static void DisableDownTransition(ILContext il) => GateTransitions(il, nameof(DisableDownTransition), DownTransitionAllowed);

        /// <summary>
        /// Passes every MapData.CanTransitionTo answer in the method, with the level and the player
        /// (EnforceBounds' this and first argument), through the gate.
        /// </summary>
        private static void GateTransitions(ILContext il, string what, Func<bool, Level, Player, bool> gate)
        {
            // Each CanTransitionTo leaves its bool on the stack. The emitted level, player and
            // delegate call consume that bool and push the gated answer. Finding no call at all is
            // reported as a missing patch point.
            var cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(MoveType.After, i => i.MatchCallvirt<MapData>("CanTransitionTo") || i.MatchCall<MapData>("CanTransitionTo")))
            {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.Emit(OpCodes.Ldarg_1);
                cursor.EmitDelegate(gate);
                count++;
            }
            if (count == 0) MissingPatchPoint(what);
        }

        /// <summary>
        /// The gate only applies once the player's top has crossed the room's top. The probe sits
        /// one pixel above the edge at the player's centre x, so Bounds.Top 0 probes y = -1.
        /// Because of `can &amp;&amp;`, a move vanilla refused is never allowed.
        /// </summary>
        private static bool UpTransitionAllowed(bool can, Level level, Player player) =>
            can && (player.Top >= level.Bounds.Top || VerticalTransitionAllowed(level, new Vector2(player.CenterX, level.Bounds.Top - 1)));

        /// <summary>
        /// Bounds.Bottom is exclusive, so probing at it checks the first pixel below the room.
        /// </summary>
        private static bool DownTransitionAllowed(bool can, Level level, Player player) =>
            can && (player.Bottom <= level.Bounds.Bottom || VerticalTransitionAllowed(level, new Vector2(player.CenterX, level.Bounds.Bottom)));

        /// <summary>
        /// A player fallen out below a generated room dies, unless the room below is joined to it.
        /// </summary>
        private static void PitDeath(On.Celeste.Level.orig_EnforceBounds orig, Level self, Player player)
        {
            // Skipped during transitions. It fires only once the player is entirely below the
            // room, since Top must exceed Bottom. Outside a ranked area VerticalTransitionAllowed
            // is true, so nobody dies here.
            if (!self.Transitioning && player.Top > self.Bounds.Bottom
                && !VerticalTransitionAllowed(self, new Vector2(player.CenterX, self.Bounds.Bottom)))
            {
                // Returning without calling orig skips vanilla bounds handling for this frame,
                // after the player has died.
                player.Die(Vector2.Zero);
                return;
            }
            orig(self, player);
        }

        /// <summary>
        /// Sends each room name the method stores into Session.Level through LookupWarpTarget, so a
        /// cutscene lands in the generated map's copy of its room.
        /// </summary>
        private static void CutsceneWarpTarget(ILContext il)
        {
            var cursor = new ILCursor(il);
            int count = 0;
            // Only a string literal stored directly into Session.Level matches. The delegate is
            // inserted between the ldstr and the stfld, so it rewrites the literal before the
            // store.
            while (cursor.TryGotoNext(MoveType.After, i => i.OpCode == OpCodes.Ldstr && i.Next != null && i.Next.MatchStfld<Session>("Level")))
            {
                cursor.EmitDelegate<Func<string, string>>(LookupWarpTarget);
                count++;
            }
            if (count == 0) MissingPatchPoint(nameof(CutsceneWarpTarget) + " " + il.Method.Name);
        }

        private static void GenericCutsceneWarp(On.Celeste.Level.orig_TeleportTo orig, Level self, Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn)
        {
            orig(self, player, LookupWarpTarget(nextLevel), introType, nearestSpawn);
        }

        /// <summary>
        /// A heart in a generated room that warps on is not the finish: its collect routine reads it
        /// as fake there, as RaceClock and ShowForCollectedHeart do.
        /// </summary>
        private static void FakeoutHeart(ILContext il)
        {
            var cursor = new ILCursor(il);
            int count = 0;
            // Each read of IsFake is ORed with whether the current room has a custom warp.
            while (cursor.TryGotoNext(MoveType.After, i => i.MatchLdfld<HeartGem>("IsFake")))
            {
                cursor.EmitDelegate<Func<bool, bool>>(FakeInWarpRoom);
                count++;
            }
            if (count == 0) MissingPatchPoint(nameof(FakeoutHeart));
        }

        /// <summary>
        /// Any room with a CustomWarp value makes every heart there read as fake, whatever the
        /// heart's own flag says.
        /// </summary>
        private static bool FakeInWarpRoom(bool isFake) => isFake || LookupCustomwarpTarget() != null;

        /// <summary>
        /// The room the current room's custom warp leads to in the generated map, or null.
        /// </summary>
        private static string LookupCustomwarpTarget()
        {
            LevelData room = SaveData.Instance?.CurrentSession?.LevelData;
            return room == null ? null : new DynData<LevelData>(room).Get<string>("CustomWarp");
        }

        /// <summary>
        /// The generated map's room for a warp target: the current room's WarpMapping entry for that
        /// source room, else the name itself when it is a room of this map, else where the current
        /// room's custom warp leads. Outside a generated map the name is kept.
        /// </summary>
        private static string LookupWarpTarget(string nextRoom)
        {
            Session session = SaveData.Instance?.CurrentSession;
            LevelData room = session?.LevelData;
            if (room == null) return nextRoom;
            // For example, a mapping {"a-01": "r5"} turns "a-01" into "r5". A name already present
            // in the map is kept. Otherwise the custom warp target is used, and failing that the
            // name is returned unchanged.
            if (new DynData<LevelData>(room).Get<Dictionary<string, string>>("WarpMapping") is { } mapping
                && mapping.TryGetValue(nextRoom, out string mapped)) return mapped;
            if (session.MapData.Get(nextRoom) != null) return nextRoom;
            return LookupCustomwarpTarget() ?? nextRoom;
        }

        /// <summary>
        /// Removes the subscriptions made in LoadRankedMechanics. Hooks created as ILHook or Hook
        /// objects, including the optional-mod ones, are removed by disposal below rather than by
        /// unsubscription.
        /// </summary>
        private void UnloadRankedMechanics()
        {
            Everest.Events.Level.OnTransitionTo -= OnRankedTransition;
            Everest.Events.Level.OnLoadLevel -= OnRankedLoadLevel;
            On.Celeste.Level.TransitionRoutine -= IsolateAfterTransition;
            Everest.Events.Level.OnExit -= OnRankedLevelExit;
            On.Celeste.Level.LoadLevel -= OnRankedLoadLevelHook;
            IL.Celeste.Level.EnforceBounds -= DisableUpTransition;
            IL.Celeste.Level.EnforceBounds -= DisableDownTransition;
            On.Celeste.Level.EnforceBounds -= PitDeath;
            IL.Celeste.CS02_DreamingPhonecall.OnEnd -= CutsceneWarpTarget;
            IL.Celeste.CS06_StarJumpEnd.OnBegin -= StoreBerries;
            On.Celeste.Level.TeleportTo -= GenericCutsceneWarp;
            On.Celeste.Key.ctor_EntityData_Vector2_EntityID -= PatchNewKey;
            On.Celeste.Strawberry.ctor -= PatchNewBerry;
            On.Celeste.SummitGem.ctor -= PatchNewGem;
            On.Celeste.Key.OnPlayer -= PatchCollectKey;
            On.Celeste.Strawberry.OnPlayer -= PatchCollectBerry;
            On.Celeste.SummitGem.SmashRoutine -= PatchCollectGem;
            On.Celeste.TempleGate.TheoIsNearby -= TheoGateBW;

            // Disposing removes each ILHook and Hook, including DelayedLoadRankedMechanics' ones.
            // Clearing afterwards lets a later load start with an empty list.
            foreach (IDisposable hook in SpecialHooksMechanics)
            {
                hook.Dispose();
            }
            SpecialHooksMechanics.Clear();
        }
    }
}
