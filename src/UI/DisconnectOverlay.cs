/*
 * Hooks Engine.Update and Engine.RenderCore to show exit notices above every scene. Each frame
 * Current() rebuilds the highest-priority pending notice from lobby, match and ranked-menu state;
 * the update hook blocks game input while a blocking notice is up and runs its confirm action, and
 * the render hook draws either a top ribbon or a dimmed full-screen panel. Confirm actions clear
 * the pending flag on the lobby or match, then usually change scene.
 */
using System;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// Notices for a pending exit (lobby closed by host/timeout/disconnect, a voided,
/// cancelled or forfeited match, or a lost connection), drawn over everything.
public static class DisconnectOverlay
{
    /// <summary>
    /// Remembers last frame's blocking state so BlockGameInput is called only when it changes.
    /// </summary>
    private static bool _wasShowing;

    private const string ReturnToMenuLabel = "Press Confirm to return to the menu.";
    private const string ReturnToQueueLabel = "Press Confirm to return to the queue.";
    private const string DismissLabel = "Press Confirm to continue.";

    public static void Load()
    {
        On.Monocle.Engine.RenderCore += OnRenderCore;
        On.Monocle.Engine.Update += OnEngineUpdate;
    }

    public static void Unload()
    {
        // Must remove the same handlers Load added.
        On.Monocle.Engine.RenderCore -= OnRenderCore;
        On.Monocle.Engine.Update -= OnEngineUpdate;
    }

    /// Leaves a finished, failed or voided run and goes back to the ranked menu.
    private static void ReturnToMenu()
    {
        // Unpauses before leaving so the level is not left in its pause state.
        if (Monocle.Engine.Scene is Level level)
            level.Paused = false;
        // Set before the scene switch so it is in place when the overworld loads.
        CelesteRankedModule.ReturnToRanked = true;
        Monocle.Engine.Scene = new OverworldLoader(Overworld.StartMode.AreaQuit, null);
    }

    /// Leaves the run and goes back into the queue room.
    private static void ReturnToQueue()
    {
        if (Monocle.Engine.Scene is Level level)
            level.Paused = false;
        OverworldNavigation.ReenterQueueRoom();
    }

    /// A display label plus the action behind the confirm button.
    private static (string Line1, string Line2, string Prompt, Action Confirm, bool Blocking)? Current()
    {
        // Checked in a fixed order and the first hit wins, so a lobby exit hides any match notice;
        // nothing is cached, so update and render both see current state.
        var lobbyReason = CelesteRankedModule.Lobby.PendingExitReason;
        if (lobbyReason != LobbyFsm.ExitReason.None)
        {
            var (l1, l2) = TextForLobby(lobbyReason);
            return (l1, l2, ReturnToMenuLabel, () =>
            {
                CelesteRankedModule.Lobby.ConfirmExit();
                ReturnToMenu();
            }, true);
        }

        var match = CelesteRankedModule.Match;
        if (match != null && match.PendingVoidReason != MatchFsm.VoidReason.None)
        {
            // For admin voids the admin's text is appended to the localized notice.
            var (l1, l2) = TextForVoid(match.PendingVoidReason, match.PendingVoidAdminReason);
            return (l1, l2, ReturnToMenuLabel, () =>
            {
                match.ConfirmVoidExit();
                ReturnToMenu();
            }, true);
        }
        if (match != null && match.PendingAbandonedNotice)
        {
            return ("MATCH CANCELLED",
                "Your opponent left before the race started. You're back in queue.",
                ReturnToQueueLabel, () =>
            {
                // Cleared before re-entering the queue so the notice doesn't show again there.
                match.ConfirmAbandonedNotice();
                ReturnToQueue();
            }, true);
        }
        if (match != null && match.PendingForcedForfeitNotice)
        {
            string l1, l2;
            // Leaving before the race is a cancellation; leaving while live is a forfeit.
            if (!match.ForcedForfeitWasLive)
            {
                l1 = "MATCH CANCELLED";
                l2 = "You left before the race started. The match was cancelled.";
            }
            else
            {
                l1 = "MATCH FORFEITED";
                l2 = "You left the match while it was still live. Recorded as a forfeit.";
            }
            return (l1, l2, ReturnToMenuLabel, () =>
            {
                match.ConfirmForcedForfeitNotice();
                ReturnToMenu();
            }, true);
        }

        if (match != null && match.State == MatchState.Disconnected && match.WasMidMatchWhenDisconnected)
        {
            // While grace remains the notice is a non-blocking ribbon, except a run finished while
            // offline, which blocks with an empty prompt and a no-op confirm until grace ends.
            int grace = match.GraceSecondsRemaining;
            bool finishedDown = match.FinishedWhileDisconnected;
            if (grace > 0 && match.DisconnectedOnResults)
            {
                return ("Disconnected! Reconnecting...", "", "", () => { }, false);
            }
            if (grace > 0)
            {
                if (!finishedDown)
                    return ($"Disconnected! Reconnecting, forfeit in {grace}s", "", "", () => { }, false);
                return ("RUN COMPLETE",
                    "You finished while disconnected. Your time is saved and submits automatically." +
                    $"\nReconnecting... {grace}s left before the match is forfeited.",
                    "", () => { }, true);
            }
            // Grace has run out: a blocking notice whose confirm clears both disconnect flags
            // before returning to the menu.
            return (finishedDown ? "MATCH FORFEITED" : "DISCONNECTED",
                finishedDown
                    ? "Couldn't reconnect in time, so the match was forfeited and your time wasn't counted."
                    : "Couldn't reconnect in time. The match was forfeited.",
                ReturnToMenuLabel, () =>
            {
                match.ConfirmFinishedWhileDisconnectedNotice();
                match.ConfirmDisconnectExit();
                ReturnToMenu();
            }, true);
        }
        // A disconnect while queuing, not mid-match, gets its own plain notice.
        if (match != null && match.State == MatchState.Disconnected && match.WasQueuingWhenDisconnected)
        {
            return ("DISCONNECTED", "Lost connection to the server.", ReturnToMenuLabel, () =>
            {
                match.ConfirmDisconnectExit();
                ReturnToMenu();
            }, true);
        }

        if (match != null && match.PendingQueueDropNotice)
        {
            return ("DISCONNECTED", "Lost connection to the server, you were removed from queue.",
                ReturnToMenuLabel, () =>
            {
                match.ConfirmQueueDropNotice();
                ReturnToMenu();
            }, true);
        }

        if (OuiRanked.PendingBlockedMessage != null)
        {
            return ("REMOVED FROM QUEUE", OuiRanked.PendingBlockedMessage, DismissLabel, () =>
            {
                // Dismissing only clears the message; the scene stays as it is.
                OuiRanked.PendingBlockedMessage = null;
            }, true);
        }

        return null;
    }

    private static (string, string) TextForLobby(LobbyFsm.ExitReason reason) => reason switch
    {
        LobbyFsm.ExitReason.Disconnected => ("DISCONNECTED", "You've been removed from the lobby."),
        LobbyFsm.ExitReason.HostLeft => ("LOBBY CLOSED", "The host left. The lobby has been closed."),
        LobbyFsm.ExitReason.Timeout => ("LOBBY CLOSED", "The lobby timed out."),
        LobbyFsm.ExitReason.Banned => ("REMOVED FROM LOBBY", "You were banned from this lobby by the host."),
        _ => ("LOBBY CLOSED", "The lobby was closed due to a server error."),
    };

    private static (string, string) TextForVoid(MatchFsm.VoidReason reason, string? adminReason) => reason switch
    {
        MatchFsm.VoidReason.Timeout => ("MATCH ENDED", Dialog.Clean("RANKED_NOTICE_VOID_TIMEOUT")),
        MatchFsm.VoidReason.BothDisconnected => ("MATCH ENDED", Dialog.Clean("RANKED_NOTICE_VOID_BOTH_DISCONNECTED")),
        MatchFsm.VoidReason.Admin => ("MATCH ENDED", $"{Dialog.Clean("RANKED_NOTICE_VOID_ADMIN")}{adminReason}"),
        MatchFsm.VoidReason.ServerVoided => ("MATCH VOIDED", "The server restarted while you were disconnected.\nThe match was voided."),
        MatchFsm.VoidReason.ForfeitedWhileAway => ("MATCH FORFEITED", "The didn't reconnect in time, match was forfeited."),
        MatchFsm.VoidReason.ResolvedWhileAway => ("MATCH ENDED", "The match finished while you were disconnected.\nCheck your match history for result."),
        MatchFsm.VoidReason.NoLongerLive => ("MATCH ENDED", "The match is no longer live.\nCheck your match history for result."),
        _ => ("MATCH ENDED", Dialog.Clean("RANKED_NOTICE_VOID_SERVER_ERROR")),
    };

    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Monocle.Engine self, GameTime gameTime)
    {
        // The game ticks first, so the notice reflects state updated this frame.
        orig(self, gameTime);
        var pending = Current();
        bool showing = pending?.Blocking ?? false;
        // Non-blocking ribbons leave input alone and ignore confirm.
        if (showing != _wasShowing)
            TextInputField.BlockGameInput(showing);
        _wasShowing = showing;
        if (pending == null)
            return;
        // Consumed so the confirm press doesn't also reach the menu or level underneath.
        if (showing && RawMenuInput.PressedAndConsume(global::Celeste.Input.MenuConfirm))
            pending.Value.Confirm();
    }

    private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Monocle.Engine self)
    {
        // Drawn after the game's own render so it lies on top.
        orig(self);

        var pending = Current();
        if (pending == null)
            return;
        var (line1, line2, prompt, _, blocking) = pending.Value;

        // A separate batch with ScreenMatrix draws in 1920×1080 coordinates; the finally ends it
        // even on the ribbon's early return.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            null, null, null, Engine.ScreenMatrix);
        try
        {
            if (!blocking)
            {
                // Top-center ribbon during the reconnect grace
                int grace = CelesteRankedModule.Match?.GraceSecondsRemaining ?? 0;
                // Turns red when fewer than five seconds of grace remain.
                MatchHud.DrawCenteredText(line1, new Vector2(960f, 90f), 0.4f,
                    grace < 5 ? Color.Red : Color.Orange);
                return;
            }

            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.7f);
            MatchHud.DrawCenteredText(line1, new Vector2(960f, 480f), 1.0f, Color.Red);
            // Detail lines step 34 down from 545, and the prompt sits 20 below the last one.
            float y = 545f;
            foreach (var row in line2.Split('\n'))
            {
                MatchHud.DrawCenteredText(row, new Vector2(960f, y), 0.5f, Color.White);
                y += 34f;
            }
            MatchHud.DrawCenteredText(prompt, new Vector2(960f, y + 20f), 0.5f, Color.Gray);
        }
        finally
        {
            Draw.SpriteBatch.End();
        }
    }
}
