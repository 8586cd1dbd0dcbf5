/*
 * Changes the game's critical-error screen so that, once the base menu is built, the mod clears
 * its own match, lobby, replay and generation state and swaps some buttons for one
 * report-and-return button. Load installs a detour on ConfigureOptionsMenu and, when Render is
 * found, an IL edit that passes two of Render's hard-coded text lines through RankedCrashText;
 * Unload disposes both. OnConfigureOptionsMenu runs the original first, then DetermineContext and
 * ForceResetOwnState, then edits the menu read from the private optMenu field. Pressing the new
 * button reports the exception under that context, resets state again and presses the existing
 * "Return to main menu" button.
 */
using System;
using System.Reflection;
using Celeste.Mod.UI;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;

namespace Celeste.Mod.CelesteRanked.Diagnostics
{
    public static class CrashScreenHook
    {
        /// <summary>
        /// If this field lookup returns null, Load returns before installing either hook.
        /// </summary>
        private static readonly FieldInfo _optMenuField =
            typeof(CriticalErrorHandler).GetField("optMenu", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Buttons are matched against these by exact, case-sensitive label equality.
        /// </summary>
        private static readonly string[] StrippedLabels = { "Retry level", "Save & Quit", "Save current progress" };

        /// <summary>
        /// Both hooks are kept only so Unload can dispose them; each stays null when it was not
        /// installed.
        /// </summary>
        private static Hook _hook;
        private static ILHook _textHook;

        /// <summary>
        /// ChangeCrashText searches Render's IL for these exact literals, so any change in the
        /// wording means that line is not replaced.
        /// </summary>
        private const string EverestReportLine = "Please report this in the Celeste discord!";
        private const string EverestDiscordLine = "discord.gg/celeste - channel #modding_help";
        /// <summary>
        /// This label also marks a menu that has already been edited, which stops a second edit.
        /// </summary>
        private const string ReportAndReturnLabel = "Report & Return to Menu";

        /// <summary>
        /// Runs each time Render pushes one of the matched literals. Outside a ranked instance it
        /// returns the input unchanged. The report line gets ranked wording, and any other input,
        /// in practice the second literal, gets the ranked channel line.
        /// </summary>
        private static string RankedCrashText(string original)
        {
            if (!CelesteRankedModule.IsRankedInstance) return original;
            if (original == EverestReportLine) return "Please report this in the Celeste Ranked discord!";
            return "discord.gg/exampleinvite - forum #beta-feedback with Bug report tag";
        }

        private static void ChangeCrashText(ILContext il)
        {
            var cursor = new ILCursor(il);
            string[] lines = { EverestReportLine, EverestDiscordLine };
            foreach (var line in lines)
            {
                // The search moves forward from the previous match, so the literals must appear in
                // this order. If the first is missing, nothing is replaced. If only the second is
                // missing, the first replacement stays.
                if (!cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr(line)))
                {
                    Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Crash text '{line}' not found :( gg getting fucked by hooking everest");
                    return;
                }

                // Right after the ldstr: the call takes the string it pushed and leaves the
                // replacement in its place.
                cursor.EmitDelegate<Func<string, string>>(RankedCrashText);
            }
        }

        public static void Load()
        {
            MethodInfo mtd = typeof(CriticalErrorHandler).GetMethod("ConfigureOptionsMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mtd == null || _optMenuField == null)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", "[CrashScreenHook] Everest stuff not found, skipping crash screen change.");
                return;
            }
            // The detour's delegate receives the original method as its first argument, so
            // OnConfigureOptionsMenu decides when the base code runs.
            _hook = new Hook(mtd, new Action<Action<CriticalErrorHandler>, CriticalErrorHandler>(OnConfigureOptionsMenu));
            // The text hook is optional: without Render, only the menu change applies.
            var renderMtd = typeof(CriticalErrorHandler).GetMethod("Render", BindingFlags.Instance | BindingFlags.Public);
            if (renderMtd != null)
            {
                _textHook = new ILHook(renderMtd, ChangeCrashText);
            }
        }

        public static void Unload()
        {
            // Null-conditional disposal lets Unload run after an early return from Load. Nulling
            // the fields lets a later Load start fresh.
            _hook?.Dispose();
            _hook = null;
            _textHook?.Dispose();
            _textHook = null;
        }

        private static void OnConfigureOptionsMenu(
            Action<CriticalErrorHandler> orig, CriticalErrorHandler self)
        {
            // The original runs first so optMenu is populated before it is read.
            orig(self);
            try
            {
                // State is reset before the menu checks, so it happens even when optMenu is null
                // or the menu was already edited.
                ForceResetOwnState(DetermineContext());

                var menu = _optMenuField.GetValue(self) as TextMenu;
                if (menu == null)
                {
                    Logger.Log(LogLevel.Warn, "CelesteRanked", "[CrashScreenHook] optMenu was null, leaving crash screen alone");
                    return;
                }
                if (menu.Items.Exists(i => i is TextMenu.Button b && b.Label == ReportAndReturnLabel)) return;

                int before = menu.Items.Count;
                // Every matching button is removed. For example, five items including "Retry
                // level" and "Save & Quit" become three, then four after the new button is added.
                menu.Items.RemoveAll(i => i is TextMenu.Button b
                    && Array.IndexOf(StrippedLabels, b.Label) >= 0);
                Logger.Log(LogLevel.Info, "CelesteRanked", $"[CrashScreenHook] Crash menu {before} -> {menu.Items.Count} items after stripping");
                menu.Add(new TextMenu.Button(ReportAndReturnLabel)
                    .Pressed(() => OnReportAndExitPressed(self, menu)));
                // The item count has changed, so the menu's layout size is recomputed.
                menu.RecalculateSize();
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Failed to change crash screen: {ex}");
            }
        }

        private static void OnReportAndExitPressed(CriticalErrorHandler handler, TextMenu menu)
        {
            // The context is read before the reset because the reset changes the state it is based
            // on.
            string context = DetermineContext();
            try
            {
                CrashReporter.Report($"crit-error:{context}", handler.Error.SourceException, userAllowed: true);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Failed to report crash: {ex}");
            }

            ForceResetOwnState(context);
            TryClickReturnToMainMenu(menu);
        }

        private static string DetermineContext()
        {
            // Checked in priority order. For example, a Queuing state with a lobby id set gives
            // "match", not "lobby".
            MatchState state = CelesteRankedModule.Match.State;
            if (state != MatchState.Disconnected && state != MatchState.Idle) return "match";
            if (CelesteRankedModule.Lobby.LobbyId != null) return "lobby";
            if (ReplayPlayer.IsPlaying) return "replay";
            return "other";
        }

        // Reset our own matchmaking state so no one stays "in match" on the server
        private static void ForceResetOwnState(string context)
        {
            // Each cleanup stage has its own try, so an exception in one stage still lets the
            // later stages run.
            try
            {
                // When the forfeit is handled, the state-specific cleanup below is skipped; the
                // lobby, replay and generation cleanup after it still runs.
                if (context == "match" && !MatchActions.ForceForfeitDueToSceneExit())
                {
                    // Only Generating with a match id, Queuing and Results get cleanup here; every
                    // other state is left as it is.
                    MatchFsm fsm = CelesteRankedModule.Match;
                    if (fsm.State == MatchState.Generating && fsm.MatchId != null)
                    {
                        fsm.TryAbandonMatch();
                        CelesteRankedModule.Client.SendMatchAbandon(fsm.MatchId);
                    }
                    else if (fsm.State == MatchState.Queuing)
                    {
                        fsm.TryLeaveQueue();
                        CelesteRankedModule.Client.SendQueueLeave();
                    }
                    else if (fsm.State == MatchState.Results)
                    {
                        fsm.AcknowledgeResult(); // dismisses result when results popup open
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Match reset failed: {ex}");
            }
            try
            {
                // Lobby cleanup runs only in the "lobby" context, so a lobby present during a
                // "match" context is not left here.
                if (context == "lobby")
                {
                    CelesteRankedModule.Client.SendLobbyLeave();
                    CelesteRankedModule.Lobby.Reset();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Lobby reset failed: {ex}");
            }
            try
            {
                if (ReplayPlayer.IsPlaying) ReplayPlayer.StopPlayback();
                // This reads LobbyId after the lobby block above has run, so it sees the lobby as
                // Reset left it. With an id, the recording is held for that lobby's current map.
                // Without one, it is finished as a non-forfeit match recording.
                if (ReplayRecorder.IsRecording)
                {
                    LobbyFsm lobby = CelesteRankedModule.Lobby;
                    if (lobby.LobbyId != null)
                        ReplayManager.HoldLobbyReplayOnExit(lobby.LobbyId, lobby.CurrentMapIndex);
                    else
                        ReplayManager.FinishMatchRecording(CelesteRankedModule.Match.MatchId, forfeit: false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Replay reset failed: {ex}");
            }
            try
            {
                // Both cancellations run in every context, not only during generation.
                GenerationFlow.Instance.CancelPendingGeneration();
                GenerationFlow.Instance.CancelPendingLobbyGeneration();
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Generation cancel failed: {ex}");
            }
        }

        private static void TryClickReturnToMainMenu(TextMenu menu)
        {
            try
            {
                // Only the first enabled button with this exact label is pressed. If there is
                // none, the player stays on the crash screen.
                foreach (TextMenu.Item item in menu.Items)
                {
                    if (item is TextMenu.Button btn && btn.Label == "Return to main menu" && !btn.Disabled)
                    {
                        btn.OnPressed?.Invoke();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CrashScreenHook] Couldn't auto navigate to main menu: {ex}");
            }
        }
    }
}
