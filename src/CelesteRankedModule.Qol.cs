/*
 * Gameplay and display hooks for ranked play. Each method here either wraps an original game
 * method (an On hook) or rewrites its IL (an IL manipulator), and most act only while InRanked
 * holds, otherwise passing straight through to the original. LoadRankedQol registers them through
 * TrySetup with a label, adding the title screen hooks only when IsRankedInstance holds, and
 * UnloadRankedQol removes them again. ILHook objects built by hand on iterator state machines and
 * nested lambda methods are kept in _qolDetours and disposed on unload. EndStalledTransitions
 * keeps a static counter, _transitionStalledFrames, across calls, and the title screen hooks share
 * reflected field handles.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked;

public partial class CelesteRankedModule : EverestModule
{
    // -------------------------------------------------------------- graceful ranked gameplay

    /// <summary>
    /// When the player gets stuck, automatically end the transition animation.
    /// </summary>
	private static bool EndStalledTransitions(On.Celeste.Player.orig_TransitionTo orig, Player self,
        Vector2 target, Vector2 direction)
    {
        // The position is recorded before calling orig so the hook can tell whether the player
        // moved during this call.
        Vector2 startPos = self.Position;
        bool result = orig(self, target, direction);

        // Progress, movement, a scene that isn't a Level, or an SID outside "ranked/" each reset
        // the counter, so only consecutive stalled calls are counted. A null SID makes the
        // comparison not true, so it is treated as not ranked.
        if (result || self.Position != startPos || self.Scene is not Level l || l.Session.Area.GetSID()?.StartsWith("ranked/") != true)
        {
            _transitionStalledFrames = 0;
            return result;
        }

        // Returning false keeps the transition running. The first stalled call makes the counter
        // 1, and calls 1 to 29 return false. On the 30th consecutive call the counter reaches 30,
        // is reset, and true reports the transition as finished.
        if (++_transitionStalledFrames < 30) return false;
        _transitionStalledFrames = 0;
        return true;
    }

    /// <summary>
    /// Poor Theo McJerk could previously be left behind on the room transition, preventing him from continuing, so now he's removed on transition unless he's held.
    /// </summary>
    private static void TheoLeftBehindOnTransition(On.Celeste.TheoCrystal.orig_Die orig, TheoCrystal self)
    {
        // A held crystal is exempt, so one carried across the transition still goes through the
        // original death handling.
        if (InRanked && self.Scene is Level level && level.Transitioning && !self.Hold.IsHeld)
        {
            // Removing the entity and returning skips orig, so the original death logic never runs
            // for a crystal left behind.
            self.RemoveSelf();
            return;
        }
        orig(self);
    }

    /// <summary>
    /// Entities were able to break when off screen, so they won't break anymore during transitions.
    /// </summary>
    private static void BeGracefulOnTransitions(ILContext il)
    {
        ILCursor cursor = new(il);
        // Every call to the Level.Bounds getter in the hooked method is wrapped. Only
        // TheoCrystal.Update is registered with this manipulator.
        while (cursor.TryGotoNext(
            i => i.MatchCallvirt<Level>("get_Bounds")))
        {
            // Dup copies the Level reference that the getter call consumes. Stepping past the call
            // then leaves (Level, Rectangle) on the stack for the delegate, which returns a
            // Rectangle, so the stack shape after the patch is unchanged. The cursor ends up past
            // the inserted code, so the loop goes on to the next call.
            cursor.Emit(OpCodes.Dup);
            cursor.Index++;
            cursor.EmitDelegate(TransitionAwareBounds);
        }
    }

    private static Rectangle TransitionAwareBounds(Level level, Rectangle bounds)
    {
        // Outside a transition or outside ranked, the room bounds returned by the getter pass
        // through unchanged.
        if (!level.Transitioning || !InRanked) return bounds;

        // During a transition the whole map's bounds are returned, so the hooked code compares
        // against the map rather than the current room.
        return level.Session.MapData.Bounds;
    }

    // -------------------------------------------------------------- qol 

    private static void NoKeySkips(On.Celeste.LockBlock.orig_OnPlayer orig, LockBlock self, Player player)
    {
        if (InRanked)
        {
            // Both counts cover Engine.Scene, not self.Scene. For example, 2 lock blocks and 1 key
            // return early so the lock ignores the player, while 1 lock and 1 key call orig.
            int keys = Engine.Scene.Entities.Count(e => e is Key);
            int lockBlocks = Engine.Scene.Entities.Count(e => e is LockBlock);
            if (lockBlocks > keys) return;
        }
        orig(self, player);
    }

    /// <summary>
    /// Players shouldn't instantly move onto the next level after waking up from the pre-ranked connecting room.
    /// </summary>
    private static void DontMoveOnWakeup(On.Celeste.Player.orig_Added orig, Player self, Scene scene)
    {
        // orig runs first, so JustRespawned is set after the original Added logic and overrides
        // anything that logic assigned.
        orig(self, scene);
        if (InRanked) self.JustRespawned = true;
    }

    /// <summary>
    /// Cassettes are displayed in file select, so they shouldn't be collected.
    /// </summary>
    private static IEnumerator NeverCollectCassettes(On.Celeste.Cassette.orig_CollectRoutine orig, Cassette self, Player player)
    {
        // The original coroutine is wrapped and each yielded value is forwarded, so the timing of
        // the collect sequence is unchanged.
        IEnumerator routine = orig(self, player);
        bool first = true;
        while (routine.MoveNext())
        {
            // The original's first step has run by the time MoveNext first returns, and the
            // Cassette flag is cleared at that point. The first flag limits this to one time.
            if (first && InRanked && self.Scene is Level level)
            {
                level.Session.Cassette = false;
            }
            first = false;
            yield return routine.Current;
        }
        // The flag is cleared again after the routine finishes, in case a later step of the
        // original set it.
        if (InRanked) (self.Scene as Level).Session.Cassette = false;
    }

    /// <summary>
    /// Lightning wasn't rendered near the top of the screen because the height was too small. That's been corrected.
    /// </summary>
    private static void TrackExtraSpace(ILContext il)
    {
        ILCursor cursor = new(il);
        // The first load of a Rectangle's Height is found. MoveType.After places the cursor after
        // that load, so the emitted addition applies to that value. If it is not found, the method
        // is reported and left unmodified.
        if (!cursor.TryGotoNext(MoveType.After, i => i.MatchLdfld("Microsoft.Xna.Framework.Rectangle", "Height")))
        {
            MissingPatchPoint("TrackExtraSpace");
            return;
        }
        // The value on the stack becomes Height + 32. For example, 180 becomes 212.
        cursor.Emit(OpCodes.Ldc_I4, 32);
        cursor.Emit(OpCodes.Add);
    }

    /// <summary>
    /// Tentacles were hard to see, so an outline has been added.
    /// </summary>
    private static void TentacleOutline(On.Celeste.Spikes.orig_Render orig, Spikes self)
    {
        // The private spikeType field is read through reflection on every render. Non-tentacle
        // spikes, and all spikes outside ranked, render normally.
        if (!InRanked || (string)typeof(Spikes).GetField("spikeType", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) != "tentacles")
        {
            orig(self);
            return;
        }

        // Four black copies are drawn, then one white copy. The five offsets passed to OnShake sum
        // to zero. Taken as running sums, they visit (1,0), (0,1), (-1,0), (0,-1) and then return
        // to (0,0) for the white draw.
        self.SetSpikeColor(Color.Black);
        // The method is looked up by reflection on every tentacle render.
        MethodInfo onShakeMethod = typeof(Spikes).GetMethod("OnShake", BindingFlags.Instance | BindingFlags.NonPublic);
        onShakeMethod.Invoke(self, new object[] { new Vector2(1, 0) });
        orig(self);
        onShakeMethod.Invoke(self, new object[] { new Vector2(-1, 1) });
        orig(self);
        onShakeMethod.Invoke(self, new object[] { new Vector2(-1, -1) });
        orig(self);
        onShakeMethod.Invoke(self, new object[] { new Vector2(1, -1) });
        orig(self);
        onShakeMethod.Invoke(self, new object[] { new Vector2(0, 1) });
        self.SetSpikeColor(Color.White);
        orig(self);
    }

    private static void NoAchievements(On.Celeste.Achievements.orig_Register orig, Achievement achievement)
    {
        // Registration is skipped while in ranked or in a ranked instance. Otherwise the original
        // runs.
        if (!InRanked && !IsRankedInstance) orig(achievement);
    }

    /// <summary>
    /// Hides the default version number on the title screen and replaces it with our own version.
    /// </summary>
    private static void HideTitleScreenVersion(On.Celeste.OuiTitleScreen.orig_ctor orig, OuiTitleScreen self)
    {
        orig(self);
        // This is assigned after orig, so it overwrites whatever version string the constructor
        // set.
        self.version = $"Celeste Ranked v{ModUpdater.InstalledVersion}";
        // The null-conditional skips the write when the reflected field handle is null. Otherwise
        // the field is set to true.
        _titleScreenUpdateCheckedField?.SetValue(self, true);
    }

    /// <summary>
    /// Shows the update flag on the title screen whenever a newer version of the mod is available.
    /// </summary>
    private static void ShowRankedUpdateFlag(On.Celeste.OuiTitleScreen.orig_Update orig, OuiTitleScreen self)
    {
        orig(self);
        bool needs = ModUpdater.NeedsUpdate;
        // Showing means the update texture field currently holds a non-null value.
        bool showing = _titleScreenUpdateTexField?.GetValue(self) is not null;
        // Fields are written only when the wanted state differs from the displayed one. For
        // example, if an update is needed and the texture is null, the texture is set and alpha
        // becomes 1. On the next frame both states match, so the method returns early and alpha is
        // not reset every frame.
        if (needs == showing) return;
        _titleScreenUpdateTexField?.SetValue(self, needs ? GFX.Gui["areas/new"] : null);
        _titleScreenUpdateAlphaField?.SetValue(self, needs ? 1f : 0f);
    }

    /// <summary>
    /// We don't want to show the total number of strawberries the player has... because it's probable 0.
    /// </summary>
    private static void HideTotalStrawberries(On.Celeste.TotalStrawberriesDisplay.orig_Render orig, TotalStrawberriesDisplay self)
    {
    }

    /// <summary>
    /// Every registration goes through TrySetup with a label naming the hook.
    /// </summary>
    private void LoadRankedQol()
    {
        if (IsRankedInstance)
        {
            // These title screen hooks are added only in a ranked instance. The other hooks below
            // are added in every case.
            TrySetup("HideTitleScreenVersion", () => On.Celeste.OuiTitleScreen.ctor += HideTitleScreenVersion);
            TrySetup("ShowRankedUpdateFlag", () => On.Celeste.OuiTitleScreen.Update += ShowRankedUpdateFlag);
            TrySetup("HideTotalStrawberries", () => On.Celeste.TotalStrawberriesDisplay.Render += HideTotalStrawberries);
        }

        TrySetup("DontSpawnTwoOshiros", () => On.Celeste.AngryOshiro.Added += DontSpawnTwoOshiros);
        TrySetup("MoveOutOfTheWay", () => IL.Celeste.AngryOshiro.ChaseUpdate += MoveOutOfTheWay);
        TrySetup("PleaseDontStopTheMusic", () => IL.Celeste.NPC03_Oshiro_Lobby.Added += PleaseDontStopTheMusic);
        TrySetup("KeepMusicThroughChase", () => On.Celeste.CS03_OshiroRooftop.SetChaseMusic += KeepMusicThroughChase);
        TrySetup("KeepMapMusicInCutscenes", () => On.Celeste.Audio.SetMusic += KeepMapMusicInCutscenes);
        TrySetup("KeepMapMusicAfterCutscene", () => On.Celeste.Level.EndCutscene += KeepMapMusicAfterCutscene);
        TrySetup("PlayBadelineCutscene", () => On.Celeste.BadelineOldsite.Added += PlayBadelineCutscene);
        TrySetup("FuckUpLess", () => IL.Celeste.CS06_Campfire.OnBegin += FuckUpLess);
        TrySetup("FuckUpEvenLess", () => On.Celeste.CS06_Campfire.OnBegin += FuckUpEvenLess);
        TrySetup("FuckUpWayLess", () => IL.Celeste.CS06_Campfire.OnEnd += FuckUpWayLess);
        TrySetup("SummitLaunchReset", () => On.Celeste.Player.SummitLaunchUpdate += SummitLaunchReset);
        TrySetup("StopTheLava", () => On.Celeste.RisingLava.Update += StopTheLava);
        // The same manipulator is applied to several cutscene methods. Each registration patches
        // its own target.
        TrySetup("CS07_Ascend dashes (OnEnd)", () => IL.Celeste.CS07_Ascend.OnEnd += DontGiveTwoDashes);
        TrySetup("CS07_Ascend dashes (Cutscene)", () => IL.Celeste.CS07_Ascend.Cutscene += DontGiveTwoDashes);
        TrySetup("CS10_Gravestone dashes (OnEnd)", () => IL.Celeste.CS10_Gravestone.OnEnd += DontGiveTwoDashes);
        TrySetup("CS10_Gravestone dashes (BadelineRejoin)", () => IL.Celeste.CS10_Gravestone.BadelineRejoin += DontGiveTwoDashes);
        TrySetup("EventTrigger dashes", () => IL.Celeste.EventTrigger.OnEnter += DontGiveOneDash);
        TrySetup("CS10_MoonIntro dashes", () => IL.Celeste.CS10_MoonIntro.OnEnd += DontGiveOneDash);
        TrySetup("CS10_BadelineHelps dashes", () => IL.Celeste.CS10_BadelineHelps.OnEnd += DontGiveOneDash);
        // BadelineAppears is an iterator, so GetStateMachineTarget resolves the state machine
        // method where its body runs. There is no event to unsubscribe from, so the ILHook is
        // stored in _qolDetours for disposal.
        TrySetup("CS10_MoonIntro dashes (BadelineAppears)", () => _qolDetours.Add(new ILHook(typeof(CS10_MoonIntro).GetMethod("BadelineAppears", BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), DontGiveOneDash)));
        TrySetup("CS10_Gravestone dashes (BadelineAppears)", () => _qolDetours.Add(new ILHook(typeof(CS10_Gravestone).GetMethod("BadelineAppears", BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), DontGiveOneDash)));
        TrySetup("CS10_Gravestone dashes (BadelineRejoin state machine)", () => _qolDetours.Add(new ILHook(typeof(CS10_Gravestone).GetMethod("BadelineRejoin", BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), DontGiveTwoDashes)));
        // The nested closure type and lambda method are found by their names as strings.
        TrySetup("EventTrigger dashes (nested)", () => _qolDetours.Add(new ILHook(typeof(EventTrigger).GetNestedType("<>c__DisplayClass10_0", BindingFlags.NonPublic).GetMethod("<OnEnter>b__0", BindingFlags.Instance | BindingFlags.NonPublic), DontGiveOneDash)));
        TrySetup("DontBlockOnTheo", () => IL.Celeste.Level.EnforceBounds += DontBlockOnTheo);
        TrySetup("PreventInvincibility", () => On.Celeste.Player.Update += PreventInvincibility);
        TrySetup("GemRefillsDashes", () => IL.Celeste.SummitGem.OnPlayer += GemRefillsDashes);
        // SummitGem.OnPlayer receives two manipulators, GemRefillsDashes and then this one,
        // applied in registration order.
        TrySetup("DashlessAccessability (gem)", () => IL.Celeste.SummitGem.OnPlayer += DashlessAccessability);
        TrySetup("DashlessAccessability (heart)", () => IL.Celeste.HeartGem.OnPlayer += DashlessAccessability);
        TrySetup("RememberHeartColor", () => On.Celeste.HeartGem.ctor_EntityData_Vector2 += RememberHeartColor);
        TrySetup("SpecialHeartColors", () => IL.Celeste.HeartGem.Awake += SpecialHeartColors);
        TrySetup("MatchHeartPoem", () => On.Celeste.Poem.ctor += MatchHeartPoem);
        TrySetup("AllowClutterSwitchPress_ZeroDash", () => On.Celeste.ClutterSwitch.Update += AllowClutterSwitchPress_ZeroDash);
        TrySetup("NeverRefillZeroDashes", () => On.Celeste.Player.UseRefill += NeverRefillZeroDashes);
        TrySetup("TheoLeftBehindOnTransition", () => On.Celeste.TheoCrystal.Die += TheoLeftBehindOnTransition);
        TrySetup("BeGracefulOnTransitions", () => IL.Celeste.TheoCrystal.Update += BeGracefulOnTransitions);
        TrySetup("EndStalledTransitions", () => On.Celeste.Player.TransitionTo += EndStalledTransitions);
        TrySetup("NoKeySkips", () => On.Celeste.LockBlock.OnPlayer += NoKeySkips);
        TrySetup("DontMoveOnWakeup", () => On.Celeste.Player.Added += DontMoveOnWakeup);
        TrySetup("NeverCollectCassettes", () => On.Celeste.Cassette.CollectRoutine += NeverCollectCassettes);
        TrySetup("TrackExtraSpace", () => IL.Celeste.LightningRenderer.Track += TrackExtraSpace);
        TrySetup("TentacleOutline", () => On.Celeste.Spikes.Render += TentacleOutline);
        TrySetup("NoAchievements", () =>
        {
            using DynamicMethodDefinition method = new(typeof(Achievements).GetMethod("Register"));
            // DynamicMethodDefinition loads Register's IL, and the hook is attached only when the
            // body has more than four instructions. The using statement disposes the definition
            // once the check is done.
            if (method.Definition.Body.Instructions.Count > 4) On.Celeste.Achievements.Register += NoAchievements;
        });
    }

    /// <summary>
    /// Unloading mirrors LoadRankedQol, including the title screen hooks that are added only in a
    /// ranked instance.
    /// </summary>
    private void UnloadRankedQol()
    {
        On.Celeste.OuiTitleScreen.ctor -= HideTitleScreenVersion;
        On.Celeste.OuiTitleScreen.Update -= ShowRankedUpdateFlag;
        On.Celeste.TotalStrawberriesDisplay.Render -= HideTotalStrawberries;

        On.Celeste.AngryOshiro.Added -= DontSpawnTwoOshiros;
        IL.Celeste.AngryOshiro.ChaseUpdate -= MoveOutOfTheWay;
        IL.Celeste.NPC03_Oshiro_Lobby.Added -= PleaseDontStopTheMusic;
        On.Celeste.CS03_OshiroRooftop.SetChaseMusic -= KeepMusicThroughChase;
        On.Celeste.Audio.SetMusic -= KeepMapMusicInCutscenes;
        On.Celeste.Level.EndCutscene -= KeepMapMusicAfterCutscene;
        On.Celeste.BadelineOldsite.Added -= PlayBadelineCutscene;
        IL.Celeste.CS06_Campfire.OnBegin -= FuckUpLess;
        On.Celeste.CS06_Campfire.OnBegin -= FuckUpEvenLess;
        IL.Celeste.CS06_Campfire.OnEnd -= FuckUpWayLess;
        On.Celeste.Player.SummitLaunchUpdate -= SummitLaunchReset;
        On.Celeste.RisingLava.Update -= StopTheLava;
        IL.Celeste.CS07_Ascend.OnEnd -= DontGiveTwoDashes;
        IL.Celeste.CS07_Ascend.Cutscene -= DontGiveTwoDashes;
        IL.Celeste.CS10_Gravestone.OnEnd -= DontGiveTwoDashes;
        IL.Celeste.CS10_Gravestone.BadelineRejoin -= DontGiveTwoDashes;
        IL.Celeste.EventTrigger.OnEnter -= DontGiveOneDash;
        IL.Celeste.CS10_MoonIntro.OnEnd -= DontGiveOneDash;
        IL.Celeste.CS10_BadelineHelps.OnEnd -= DontGiveOneDash;
        IL.Celeste.Level.EnforceBounds -= DontBlockOnTheo;
        On.Celeste.Player.Update -= PreventInvincibility;
        IL.Celeste.SummitGem.OnPlayer -= GemRefillsDashes;
        IL.Celeste.SummitGem.OnPlayer -= DashlessAccessability;
        IL.Celeste.HeartGem.OnPlayer -= DashlessAccessability;
        On.Celeste.HeartGem.ctor_EntityData_Vector2 -= RememberHeartColor;
        IL.Celeste.HeartGem.Awake -= SpecialHeartColors;
        On.Celeste.Poem.ctor -= MatchHeartPoem;
        On.Celeste.ClutterSwitch.Update -= AllowClutterSwitchPress_ZeroDash;
        On.Celeste.Player.UseRefill -= NeverRefillZeroDashes;
        On.Celeste.TheoCrystal.Die -= TheoLeftBehindOnTransition;
        IL.Celeste.TheoCrystal.Update -= BeGracefulOnTransitions;
        On.Celeste.Player.TransitionTo -= EndStalledTransitions;
        On.Celeste.LockBlock.OnPlayer -= NoKeySkips;
        On.Celeste.Player.Added -= DontMoveOnWakeup;
        On.Celeste.Cassette.CollectRoutine -= NeverCollectCassettes;
        IL.Celeste.LightningRenderer.Track -= TrackExtraSpace;
        On.Celeste.Spikes.Render -= TentacleOutline;
        On.Celeste.Achievements.Register -= NoAchievements;

        // The manually built ILHooks are disposed here, since they have no event to remove them
        // from.
        foreach (IDisposable fx in _qolDetours)
        {
            fx.Dispose();
        }
        // The list is cleared so a later LoadRankedQol starts with no stale hooks.
        _qolDetours.Clear();
    }
}
