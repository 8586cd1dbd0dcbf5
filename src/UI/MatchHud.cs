using System;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// <summary>
    /// Ranked race HUD and results screen, drawn over the scene from a RenderCore hook.
    /// </summary>
    public static class MatchHud
    {
        // --- results screen ------------------------------------------------------------------
        // Shown after the match ends, until the player picks one of its buttons.

        private static bool _resultActive;
        private static string _resultMatchId = "";
        private static bool _resultIsDraw;
        private static bool _resultWon;
        private static string _yourName = "";
        private static int? _yourEloDelta, _yourEloAfter;
        private static string _opponentName = "";
        private static int? _opponentEloDelta, _opponentEloAfter;
        private static string _winnerName = "";
        private static (string tier, string subTier) _yourTier;
        private static (string tier, string subTier) _opponentTier;
        private static long? _resultTimeMs;
        private static float _resultAlpha;
        private static float _resultIntro = 1f;
        private static float _resultStartDim = 1f;

        /// <summary>Eats confirm-presses for a moment after the results appear, so a press that's
        /// still in flight from the race can't land on the freshly selected "Find New Match".</summary>
        private static float _resultInputDelay;

        private enum ResultAction { None, FindNewMatch, Done, ViewSplits }

        private static int _selectedButton;             // 0 = View Splits, 1 = Find New Match, 2 = Done
        private static ResultAction _pendingAction;
        private static Scene? _leavingScene;
        private static float _leavingTimer;
        private const float LeavingMaxSeconds = 20f;    // give up and return to the overworld anyway after this long
        private static float _stepFailedFor;
        private const float StepFailedGraceSeconds = 0.25f;   // the chained step gets this long to start before we give up
        private static float _resultFadeTimer;          // fades out after the chained step lands, instead of cutting hard
        private const float ResultFadeTime = 0.4f;
        private const float ResultIntroTime = 1.4f;
        private const float ResultDim = 0.4f;        // how dark the results screen goes
        // How long the results banners take to slide in from off-screen: a quick ease-out
        // rather than snapping to place.
        private const float BannerSlideTime = 0.9f;

        /// <summary>Horizontal offset of a sliding banner at the given progress (0 ≤ progress ≤ 1):
        /// starts 860px off and eases out to zero.</summary>
        private static float BannerSlide(float progress) => (1f - Ease.CubeOut(Math.Clamp(progress, 0f, 1f))) * 860f;

        /// <summary>Room-name toast: set by <see cref="OnRoomEntered"/> and counted down, so in Brief
        /// mode the name pops in on entry and fades out a few seconds later.</summary>
        private static float _roomToastTimer;
        private static string _roomToastText = "";
        private const float RoomToastDuration = 3.5f;
        private const float RoomToastFadeTime = 1f;  // the Brief display's fade's length

        /// <summary>Skull icon for the death counters. Loaded lazily because GFX isn't ready when
        /// this class loads; it never changes afterwards.</summary>
        private static MTexture? _skullIcon;
        /// <summary>
        /// Looked up on first use and cached for the rest of the session.
        /// </summary>
        private static MTexture SkullIcon => _skullIcon ??= GFX.Gui["collectables/skullBlue"];

        /// <summary>Owner key of the ranked HUD canvas in <see cref="HudLayer"/>.</summary>
        private const string CanvasOwner = "match";

        // Identity block and player panel banner sizes. `internal` for the Banners preview.
        internal const float IdentityHeaderW = 340f, IdentityHeaderH = 64f;
        private const float IdentityUsernameW = 230f, IdentityUsernameH = 44f;
        private const float IdentityUsernameGap = -6f;
        private const float IdentityEloW = 150f, IdentityEloH = 40f;
        private const float IdentityEloGap = -5f; // overlaps the name banner so the background edges line up
        private const float PanelNameW = 340f, PanelNameH = 64f;
        private const float PanelRoomW = 230f, PanelRoomH = 44f;
        private const float PanelRoomGap = -6f;
        private const float PanelDeathW = 150f, PanelDeathH = 40f;
        private const float PanelDeathGap = -5f;

        // The shared timer banner.
        internal const float TimerScale = 0.5f;
        internal const float TimerPadX = 46f;
        internal const float TimerBannerH = 58f;
        internal const float TimerTopY = 0f;

        // Room-name banner, centered at the bottom of the screen.
        private const float RoomNameScale = 0.45f;
        private const float RoomNamePadX = 60f;
        private const float RoomNameH = 52f;

        // Results screen: two 820x120 rows, yours above the centre and the opponent's below it.
        private const float ResultRowW = 820f, ResultRowH = 120f;
        private const float ResultRowYouY = 330f, ResultRowOppY = 630f, ResultCenterY = 540f;

        // Rank icon scale and the gap between the icon and the name in a result row.
        private const float BannerIconScale = 3f;
        private const float BannerIconGap = 12f;

        // --- wiring -------------------------------------------------------------------------

        public static void Load()
        {
            On.Monocle.Engine.RenderCore += OnRenderCore;
            On.Monocle.Engine.Update += OnEngineUpdate;
        }

        public static void Unload()
        {
            On.Monocle.Engine.RenderCore -= OnRenderCore;
            On.Monocle.Engine.Update -= OnEngineUpdate;
            // Unload also releases the backdrop and the HUD canvas, which Load does not set up.
            ChapterBackdrop.Unload();
            HudLayer.Unload();
        }

        public static void OnOpponentOfferedDraw(S2C_DrawOfferedPayload p)
        {
            Audio.Play("event:/ui/main/message_confirm");
        }

        /// <summary>Begin the results screen for a completed match.</summary>
        public static void ShowResult(S2C_MatchOverPayload p, MatchFsm fsm, bool isDraw, bool won, float startDim = 1f)
        {
            // Restarting the intro at zero drives the dim, the banner slide and the legend fade-in
            // from their starting points.
            _resultIntro = 0f;
            // Lets the caller start from a screen that is already dark; the intro then eases from
            // this value down to ResultDim.
            _resultStartDim = startDim;
            _resultActive = true;
            _resultMatchId = p.MatchId;
            _resultIsDraw = isDraw;
            _resultWon = won;
            // Falls back to the player id, then to "You", when no name is known.
            _yourName = fsm.PlayerName ?? fsm.PlayerId ?? "You";
            _yourEloDelta = p.EloDelta;
            _yourEloAfter = p.YourEloAfter;
            _yourTier = (p.YourTierAfter, p.YourSubTierAfter);
            _opponentTier = (p.OpponentTierAfter, p.OpponentSubTierAfter);
            _opponentName = fsm.OpponentName ?? "Opponent";
            _opponentEloDelta = p.OpponentEloDelta;
            _opponentEloAfter = p.OpponentEloAfter;
            if (isDraw)
            {
                _winnerName = "";
                _resultTimeMs = p.RaceTimeMs;
            }
            else if (won)
            {
                _winnerName = _yourName;
                // A win prefers the locally recorded final time and uses the server's race time
                // only when that is not positive.
                _resultTimeMs = fsm.FinalTimeMs > 0 ? fsm.FinalTimeMs : p.RaceTimeMs;
            }
            else
            {
                _winnerName = _opponentName;
                // A loss shows the opponent's finish time when known, otherwise the server's race
                // time.
                _resultTimeMs = fsm.OpponentFinishedAt ?? p.RaceTimeMs;
            }
            _resultAlpha = 1f;
            // Confirm presses are ignored for the whole intro, and the buttons stay hidden for the
            // same time.
            _resultInputDelay = ResultIntroTime;
            _selectedButton = 1; // default to "Find New Match"
            _pendingAction = ResultAction.None;

            // Flush stale presses before showing results.
            Input.MenuConfirm.ConsumePress();
            Input.MenuLeft.ConsumePress();
            Input.MenuRight.ConsumePress();
            Input.MenuUp.ConsumePress();
            Input.MenuDown.ConsumePress();
        }

        private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
        {
            orig(self, gameTime);

            // Decremented only while positive, so it stops at the first value at or below zero.
            if (_roomToastTimer > 0f) _roomToastTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Assist or Variant Mode switched on during a live ranked match forfeits it.
            MatchFsm? fsm = CelesteRankedModule.Match;
            // Checked every frame while Active; the warning is logged only when TryForfeit reports
            // true.
            if (fsm != null && fsm.State == MatchState.Active && RaceIntegrityGuard.HasNonDefaultAssists())
            {
                if (MatchActions.TryForfeit())
                {
                    Logger.Log(LogLevel.Warn, "CelesteRanked",
                        "[Anti-cheat] Self-forfeited: Assist/Variant Mode was active during a live ranked match.");
                }
            }

            if (!_resultActive) return;

            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Intro progress is frozen once a button is picked. At 60 fps, 1/60 ÷ 1.4 per frame
            // reaches 1 after 84 frames.
            if (_pendingAction == ResultAction.None) _resultIntro = Math.Min(1f, _resultIntro + dt / ResultIntroTime);

            // A disconnect already has its own notice; the inputs below could still fire a
            // leave-results at a client that isn't there to receive one.
            if (CelesteRankedModule.Match?.State == MatchState.Disconnected) return;
            // The disconnect return sits before this branch, so TickLeaving is also paused while
            // disconnected: no timeout, fallback or fade runs until the state changes.
            if (_pendingAction == ResultAction.None)
            {
                // Eat confirm-presses during the delay so a stale press can't be a misclick.
                if (_resultInputDelay > 0f)
                {
                    // The early return means input is first read on the frame after the delay runs
                    // out; DrawResult keeps the buttons hidden for the same span.
                    _resultInputDelay -= dt;
                    Input.MenuConfirm.ConsumePress();
                    Input.MenuLeft.ConsumePress();
                    Input.MenuRight.ConsumePress();
                    Input.MenuUp.ConsumePress();
                    Input.MenuDown.ConsumePress();
                    return;
                }

                // Navigation: Left/Right between the two top buttons; Down from either goes to the Done button below them.
                if (Input.MenuLeft.Pressed && _selectedButton == 1) { _selectedButton = 0; Audio.Play("event:/ui/main/rollover_up"); }
                else if (Input.MenuRight.Pressed && _selectedButton == 0) { _selectedButton = 1; Audio.Play("event:/ui/main/rollover_down"); }
                else if (Input.MenuDown.Pressed && _selectedButton != 2) { _selectedButton = 2; Audio.Play("event:/ui/main/rollover_down"); }
                else if (Input.MenuUp.Pressed && _selectedButton == 2) { _selectedButton = 1; Audio.Play("event:/ui/main/rollover_up"); }

                // Confirm.
                if (Input.MenuConfirm.Pressed)
                {
                    // Navigation above runs first, so a frame that both moves and confirms
                    // confirms the newly selected button.
                    Audio.Play("event:/ui/main/button_select");
                    // Any selection other than 0 or 1 maps to Done.
                    LeaveResults(_selectedButton switch
                    {
                        0 => ResultAction.ViewSplits,
                        1 => ResultAction.FindNewMatch,
                        _ => ResultAction.Done,
                    });
                }
            }
            else
            {
                TickLeaving(dt);
            }
        }

        /// <summary>Runs after a results button was picked: waits for the chosen step to change the
        /// scene, then fades the results out. If "Find New Match" drops back to idle, or the scene
        /// hasn't changed within <see cref="LeavingMaxSeconds"/>, it falls back to the overworld.</summary>
        private static void TickLeaving(float dt)
        {
            // Once the next step lands we fade out instead of cutting straight to it.
            if (_resultFadeTimer > 0f)
            {
                // Alpha falls linearly from 1 to 0 over ResultFadeTime: after 0.2s it is 0.5.
                // Reaching zero clears all leave state so a later ShowResult starts clean.
                _resultFadeTimer -= dt;
                _resultAlpha = Math.Max(0f, _resultFadeTimer / ResultFadeTime);
                if (_resultFadeTimer <= 0f)
                {
                    _resultActive = false;
                    _pendingAction = ResultAction.None;
                    _leavingScene = null;
                }
                return;
            }

            // Any scene change, including the one started by the overworld fallback below, starts
            // the fade; once fading, later scene changes no longer matter.
            if (Engine.Scene != _leavingScene) { _resultFadeTimer = ResultFadeTime; return; }
            // The leave timeout only counts down while the scene is unchanged.
            _leavingTimer -= dt;
            // Reset to zero whenever the step looks alive, so the queue must sit at idle for 0.25s
            // in a row before it counts as failed.
            _stepFailedFor = NextStepFailed() ? _stepFailedFor + dt : 0f;         // the grace only counts on a step that hasn't started

            // Either trigger ends the wait: the queue stuck at idle for the grace period, or the
            // whole LeavingMaxSeconds passing with no scene change.
            if (_stepFailedFor >= StepFailedGraceSeconds || _leavingTimer <= 0f)
            {
                // The chosen step didn't go anywhere: drop it and return to the overworld instead.
                if (_pendingAction != ResultAction.Done)
                {
                    Logger.Log(LogLevel.Warn, "CelesteRanked",
                        $"[Match] {_pendingAction} from the results didn't go anywhere. Returning to the menu");
                    CancelNextStep();
                    // Switching to Done with a fresh timer means the fallback runs at most once
                    // per leave; a second expiry takes the plain fade path below.
                    _pendingAction = ResultAction.Done;
                    _leavingTimer = LeavingMaxSeconds;
                    _stepFailedFor = 0f;
                    ReturnToOverworld();
                    return;
                }
                // Reached only for Done, including after the fallback: the results fade out over
                // whatever scene is current, with no further navigation.
                _resultFadeTimer = ResultFadeTime;
            }
        }

        /// <summary>True while "Find New Match" was picked but the match state is back at idle,
        /// i.e. the queue never started.</summary>
        private static bool NextStepFailed()
            => _pendingAction == ResultAction.FindNewMatch && CelesteRankedModule.Match?.State == MatchState.Idle;

        /// <summary>Leaves the queue if "Find New Match" was the step that failed, so a queue
        /// can't still start from a screen the player has since left.</summary>
        private static void CancelNextStep()
        {
            // TryLeaveQueue gates the send, so the server gets a queue-leave only when the local
            // state actually left the queue; a null match sends nothing.
            if (_pendingAction == ResultAction.FindNewMatch && (CelesteRankedModule.Match?.TryLeaveQueue() ?? false))
                CelesteRankedModule.Client?.SendQueueLeave();
        }

        private static void LeaveResults(ResultAction action)
        {
            _pendingAction = action;
            // Captured before any navigation call below, so a scene change made by that call is
            // what ends the wait.
            _leavingScene = Engine.Scene;   // a scene change ends the wait
            _leavingTimer = LeavingMaxSeconds;
            _stepFailedFor = 0f;
            _resultFadeTimer = 0f;
            // Uses the live match's id, not _resultMatchId; with no match id the leave message is
            // skipped.
            string matchId = CelesteRankedModule.Match?.MatchId;
            if (matchId != null)
                CelesteRankedModule.Client!.SendLeaveResults(matchId);

            // Mark the result as seen, so leaving the level isn't read as quitting the match.
            CelesteRankedModule.Match?.AcknowledgeResult();

            // Only when the result arrived without a rating.
            if (_yourEloAfter == null)
                CelesteRankedModule.Client!.SendProfileRequest();   // resolve it now instead of waiting on the next overworld visit

            if (action == ResultAction.FindNewMatch)
            {
                OverworldNavigation.EnterQueue();
            }
            else if (action == ResultAction.ViewSplits && !string.IsNullOrEmpty(_resultMatchId))
            {
                OverworldNavigation.ReturnToMatchDetail(_resultMatchId);
            }
            else
            {
                ReturnToOverworld();
            }
        }

        private static void ReturnToOverworld()
            => OverworldNavigation.ReturnToRankedOverworld();

        private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self)
        {
            // While the HUD is hidden only the match-found countdown still shows.
            MatchFsm? fsm = CelesteRankedModule.Match;
            bool hideHud = HudVisibility.Hidden;
            // With the HUD hidden, Generating and Loading still pass, but DrawHud then draws only
            // in Generating; Loading shows nothing.
            bool canUse = fsm != null && Engine.Scene is Level
                && (!hideHud || fsm.State is MatchState.Generating or MatchState.Countdown);
            bool visible = canUse;
            // The results screen needs a live match object as well as an active result, and draws
            // over any scene type, not only a Level.
            bool hasResult = fsm != null && _resultActive;

            // Compose the HUD into the canvas before the scene draws, if the canvas is available.
            bool useCanvas = visible && HudLayer.BeginCanvas(CanvasOwner);
            if (useCanvas)
            {
                bool composed = false;
                try
                {
                    DrawHud(fsm!, hideHud);
                    composed = true;
                }
                finally { HudLayer.EndCanvas(CanvasOwner, composed); }
            }
            try
            {
                orig(self);
            }
            finally
            {
                HudLayer.ClearReady(CanvasOwner);   // even if `orig` throws, a stale flag can't make a later frame skip its own pass
            }

            // The direct pass draws the HUD only when the canvas couldn't be used, so the HUD is
            // never drawn twice in one frame.
            bool hudReady = visible && !useCanvas;

            if (!hudReady && !hasResult) return;

            // Fallback pass: draw the HUD directly over the scene, and the results screen.
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                              SamplerState.LinearClamp, null, null, null, Engine.ScreenMatrix);
            try
            {
                if (hudReady) DrawHud(fsm!, hideHud);
                if (hasResult) DrawResult();
            }
            finally { Draw.SpriteBatch.End(); }
        }

        // --- drawing ------------------------------------------------------------------------

        private static void DrawHud(MatchFsm fsm, bool countdownOnly = false)
        {
            if (countdownOnly)
            {
                if (fsm.State == MatchState.Generating) DrawMatchFoundCountdown(fsm);
                return;
            }

            switch (fsm.State)
            {
                case MatchState.Queuing:
                    DrawQueueStatus(fsm);
                    break;
                case MatchState.Generating:
                    DrawMatchFoundCountdown(fsm);
                    break;
                case MatchState.Active:
                case MatchState.Finishing:
                    DrawProgress(fsm);
                    // Drawn after the progress panels so the 0.7 black covers them; the disconnect
                    // notice below still draws on top.
                    if (AfkForfeit.SecondsLEft is { } warn)
                    {
                        DrawRect(Vector2.Zero, 1920, 1080, Color.Black * 0.7f);
                        DrawCenteredText("Hi! Are you still there?", new Vector2(960f, 480f), 1.0f, Color.Red);
                        DrawCenteredText($"Move or you'll forfeit in {warn}s", new Vector2(960f, 560f), 0.5f, Color.White);
                    }

                    if (fsm.OpponentDisconnected)
                    {
                        DrawOpponentDisconnected(fsm);
                    }
                    break;
            }

            // Skip is available in all live states, so always draw any pending offers or awaiting prompts
            if (fsm.DrawOfferState == DrawOfferState.ReceivedFromOpponent)
            {
                DrawDrawOfferToast(fsm);
            }
            // Gated inside by RoomSkip.RaceLive, so it is called for every match state.
            DrawSkipOfferPrompt();

            // Casual race: IGT clock and the player's own progress panel.
            if (CasualMode.Racing && Engine.Scene is Level vanillaLevel)
            {
                // Session.Time is in ticks; dividing by TicksPerMillisecond (10,000) gives ms:
                // 12,345,000,000 ticks is 1,234,500 ms.
                RaceHud.DrawClock(vanillaLevel.Session.Time / TimeSpan.TicksPerMillisecond);
                RaceHud.DrawOwnProgress(
                    fsm.PlayerName ?? fsm.PlayerId ?? "You",
                    CasualMode.RoomsCompleted,
                    CasualMode.TotalRooms,
                    CasualMode.Deaths,
                    Color.CornflowerBlue);
            }

            // Room-name toast during a ranked race, a lobby race or a casual race.
            switch (fsm.State)
            {
                case MatchState.Active:
                case MatchState.Finishing:
                    DrawRoomToast();
                    break;
                default:
                    // Outside a ranked race, the toast still shows during a lobby race or a casual
                    // race.
                    if (CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active || CasualMode.Racing)
                        DrawRoomToast();
                    break;
            }
        }

        /// <summary>
        /// Null means the value isn't known yet and shows as "???".
        /// </summary>
        internal static string RankText(int? value) => value?.ToString() ?? "???";

        /// <summary>String overload for a caller that already holds a display-ready rank.</summary>
        internal static string RankText(string? value) => value ?? "???";

        /// <summary>The header + username + elo banner stack in the top-left corner.
        /// `internal` for the HUD preview.</summary>
        internal static void DrawIdentityBlock(string header, string username, int? elo)
        {
            float pad = 0f;
            // 58 + 44 − 5 + 40 = 137px tall; pad is zero.
            Rectangle occ = new(0, 0, (int)IdentityHeaderW, (int)(TimerBannerH + IdentityUsernameH + IdentityEloGap + IdentityEloH - pad));
            using HudLayer.Group group = HudLayer.Begin(
                HudBanner.Occlusion.Alpha("identity", occ, Engine.DeltaTime), out float fade);
            HudBanner.DrawBanner(new Vector2(0f, 0f), IdentityHeaderW, IdentityHeaderH, false, false, HudBanner.PanelColor * fade);
            ActiveFont.DrawOutline(header, new Vector2(16f, 32f),
                new Vector2(0f, 0.5f), Vector2.One * 0.55f, Color.White * 0.95f * fade, 1.5f, Color.Black * 0.6f * fade);
            float y = TimerBannerH;
            HudBanner.DrawBanner(new Vector2(0f, y), IdentityUsernameW, IdentityUsernameH, false, false, HudBanner.PanelColor * fade);
            ActiveFont.DrawOutline(HudBanner.TruncateNameToWidth(username, IdentityUsernameW - 32f, 0.42f),
                new Vector2(16f, y + IdentityUsernameH / 2f),
                new Vector2(0f, 0.5f), Vector2.One * 0.42f, Color.White * 0.9f * fade, 1.5f, Color.Black * 0.6f * fade);
            y += IdentityUsernameH + IdentityEloGap;
            HudBanner.DrawBanner(new Vector2(0f, y), IdentityEloW, IdentityEloH, false, false, HudBanner.PanelColor * fade);
            ActiveFont.DrawOutline($"{RankText(elo)} elo",
                new Vector2(16f, y + IdentityEloH / 2f),
                new Vector2(0f, 0.5f), Vector2.One * 0.38f, Color.White * 0.8f * fade, 1.5f, Color.Black * 0.6f * fade);
        }

        private static void DrawQueueStatus(MatchFsm fsm)
        {
            if (!RaceHud.IsVanilla)
            {
                DrawIdentityBlock("IN QUEUE", fsm.PlayerName ?? fsm.PlayerId ?? "", fsm.PlayerElo);
            }

            // The return also skips the difficulty line and the name subtext.
            if (QueuePause.Paused)
            {
                // The queue is paused: only the pause notice shows.
                DrawCenteredText(
                    Dialog.Clean(QueuePause.InGym ? "RANKED_QUEUE_PAUSED_GYM" : "RANKED_QUEUE_PAUSED"),
                    new Vector2(960f, 29f), 0.5f, Color.White);
                return;
            }

            if (QueueTierPick.AwaitingPick)
            {
                // No difficulty picked yet: a hint takes the clock's place.
                DrawCenteredText(Dialog.Clean("RANKED_QUEUE_DIFFICULTY_HINT"), new Vector2(960f, 29f), 0.5f, Color.White);
            }
            else if (fsm.QueueStartedAt != null)
            {
                // Measured against wall-clock UTC, so it keeps counting independent of frame rate.
                RaceHud.DrawClock((long)(DateTimeOffset.UtcNow - fsm.QueueStartedAt.Value).TotalMilliseconds);
            }

            // The picked difficulty, under the clock.
            if (QueueTierPick.Active && QueueTierPick.Sent is { } pickedCaps)
                DrawCenteredText(Dialog.Clean("RANKED_QUEUE_DIFFICULTY") + ": " + pickedCaps, new Vector2(960f, 82f), RoomNameScale, Color.White * 0.8f);

            // Name and elo subtext, drawn every frame so a late-arriving profile shows up.
            RaceHud.TryDrawSubText($"{fsm.PlayerName ?? fsm.PlayerId ?? ""}  {RankText(fsm.PlayerElo)} elo");
        }

        /// <summary>Shown while <see cref="MatchState.Generating"/>: both players' rows slide in
        /// and a countdown runs until the map is entered.</summary>
        private static void DrawMatchFoundCountdown(MatchFsm fsm)
        {
            if (fsm.MatchFoundAt == null) return;
            double elapsed = (DateTimeOffset.UtcNow - fsm.MatchFoundAt.Value).TotalSeconds;
            // Counts down ten seconds of wall-clock UTC from MatchFoundAt, clamped at zero.
            double remaining = Math.Max(0, 10 - elapsed);

            // Dim the scene, then slide both players' rows in from the sides.
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.55f);
            // Same easing as the results banners: at elapsed 0.45s the rows are still 107.5px out.
            float slide = BannerSlide((float)elapsed / BannerSlideTime);

            string myName = fsm.PlayerName ?? fsm.PlayerId ?? "You", oppName = fsm.OpponentName ?? "Opponent";
            string myInfo = $"{RankText(fsm.PlayerElo)} elo  -  {RankIcon.Label(fsm.PlayerTier, fsm.PlayerSubTier)}";
            // Negative offset moves your row left, positive moves the opponent's right, so they
            // enter from opposite edges.
            DrawResultRow(myName, Color.CornflowerBlue,
                myInfo, false, 1f, -slide, true, fsm.PlayerTier, fsm.PlayerSubTier);
            string oppInfo = $"{RankText(fsm.OpponentStartElo)} elo  -  {RankIcon.Label(fsm.OpponentTier, fsm.OpponentSubTier)}";
            DrawResultRow(oppName, Color.Orange,
                oppInfo, true, 1f, slide, true, fsm.OpponentTier, fsm.OpponentSubTier);

            // Switching text below 0.5s means Ceiling never shows 0: remaining 3.2 shows "Starting
            // in  4".
            string countdownText = remaining < 0.5 ? "Entering map..." : $"Starting in  {Math.Ceiling(remaining):0}";
            DrawCenteredText(countdownText, new Vector2(960f, 540f), 0.66f, Color.White);
        }

        /// <summary>Own IGT clock plus both players' progress panels. A finished opponent is shown
        /// with all rooms done.</summary>
        private static void DrawProgress(MatchFsm fsm)
        {
            // While Finishing, the clock freezes on the recorded final time instead of following
            // live IGT.
            long ownIgtMs = fsm.State == MatchState.Finishing && fsm.FinalTimeMs > 0
                ? fsm.FinalTimeMs
                : CelesteRankedModule.CurrentIgt;

            RaceHud.DrawClock(ownIgtMs);
            RaceHud.DrawOwnProgress(
                fsm.PlayerName ?? fsm.PlayerId ?? "You",
                fsm.RoomsCompleted, fsm.TotalRooms, fsm.Deaths, Color.CornflowerBlue);

            // Clamped to at least 1 so the panel never shows x/0; a finished opponent shows all
            // rooms done.
            int total = Math.Max(fsm.TotalRooms, 1);
            int oppRoomsShown = fsm.OpponentFinishedAt != null ? total : fsm.OpponentRooms;
            RaceHud.DrawOpponentProgress(
                fsm.OpponentName ?? "Opponent",
                oppRoomsShown, total, fsm.OpponentDeaths, Color.Orange);
        }

        private static void DrawOpponentDisconnected(MatchFsm fsm)
        {
            // Measured from the local time the disconnect was noted, against wall-clock UTC.
            double elapsed = (DateTimeOffset.UtcNow - fsm.OpponentDisconnectedAtLocal).TotalSeconds;
            double remaining = Math.Max(0, fsm.OpponentDisconnectGraceSeconds - elapsed);
            // Turns red for the last five seconds of the grace.
            Color warnColor = remaining < 5 ? Color.Red : Color.Orange;
            DrawCenteredText($"Opponent disconnected! Forfeit in {Math.Ceiling(remaining):0}s", new Vector2(960f, 90f), 0.4f, warnColor);
        }

        /// <summary>A player panel: name banner on top, then the rooms row and the deaths row.
        /// Left panels sit flush against x=0, right panels flush against x=1920.</summary>
        public static void DrawPlayerPanel(string name, int roomsDone, int roomsTotal, int deaths,
                                           bool rightAlign, Color nameColor)
        {
            float edgeX = rightAlign ? 1920f : 0f;
            float pad = 0f;
            // 58 + 44 − 5 + 40 = 137px; the occlusion rectangle uses the same height since pad is
            // zero.
            float bandH = TimerBannerH + PanelRoomH + PanelDeathGap + PanelDeathH + pad;
            Rectangle panelOcc = new((int)(rightAlign ? edgeX - PanelNameW : edgeX), 0,
                (int)PanelNameW, (int)(bandH - pad));
            using HudLayer.Group group = HudLayer.Begin(
                HudBanner.Occlusion.Alpha(rightAlign ? "panel_right" : "panel_left", panelOcc, Engine.DeltaTime), out float fade);
            float nameX = rightAlign ? edgeX - PanelNameW : edgeX;
            HudBanner.DrawBanner(new Vector2(nameX, 0f), PanelNameW, PanelNameH,
                rightAlign, false, HudBanner.PanelColor * fade);
            string nameText = HudBanner.TruncateNameToWidth(name, PanelNameW - 32f, 0.55f);
            float nameTextX = rightAlign ? nameX + PanelNameW - 16f : nameX + 16f;
            Vector2 nameAlign = rightAlign ? new Vector2(1f, 0.5f) : new Vector2(0f, 0.5f);
            ActiveFont.DrawOutline(nameText, new Vector2(nameTextX, 32f),
                nameAlign, Vector2.One * 0.55f, nameColor * fade, 1.5f, Color.Black * 0.6f * fade);

            // The room row starts at TimerBannerH (58), 6px above the 64px name banner's bottom,
            // so it overlaps the name banner.
            float y = TimerBannerH;
            DrawRoomRow(rightAlign ? edgeX - PanelRoomW : edgeX, PanelRoomW, y, PanelRoomH,
                roomsDone, roomsTotal, rightAlign, nameColor, fade);
            y += PanelRoomH + PanelDeathGap;
            DrawDeathRow(rightAlign ? edgeX - PanelDeathW : edgeX, PanelDeathW, y, PanelDeathH,
                deaths, rightAlign, nameColor, fade);
        }

        /// <summary>"Room x/y" row: the label in ActiveFont, the fraction in monospace digits.
        /// On the right-aligned panel the fraction sits at the inner edge and the label to its left.</summary>
        private static void DrawRoomRow(float x, float width, float y, float height,
                                        int done, int total, bool rightAlign, Color color, float alpha = 1f)
        {
            string donePart = "Room ";
            string totalPart = $"{done}/{total}";
            float midY = y + height / 2f;
            HudBanner.DrawBanner(new Vector2(x, y), width, height, rightAlign, false, HudBanner.PanelColor * alpha);

            if (!rightAlign)
            {
                ActiveFont.DrawOutline(donePart, new Vector2(x + 22f, midY),
                    new Vector2(0f, 0.5f), Vector2.One * 0.42f, color * 0.9f * alpha, 1.5f, Color.Black * 0.6f * alpha);
                float doneW = ActiveFont.Measure(donePart).X * 0.42f;
                HudBanner.DrawMonospaceText(totalPart, new Vector2(x + 22f + doneW, midY),
                    0.42f, color * 0.9f * alpha, new Vector2(0f, 0.5f));
                return;
            }

            // Right-aligned: the fraction sits flush at the panel's inner edge and the
            // label grows leftward from it, with the same padding as the left panel.
            HudBanner.DrawMonospaceText(totalPart, new Vector2(x + width - 22f, midY),
                0.42f, color * 0.9f * alpha, new Vector2(1f, 0.5f));
            float totalFracW = HudBanner.MeasureMonospaceText(totalPart, 0.42f);
            float labelW = ActiveFont.Measure(donePart).X * 0.42f;
            // The label's left edge is placed so that label plus fraction end 22px from the inner
            // edge.
            ActiveFont.DrawOutline(donePart, new Vector2(x + width - 22f - totalFracW - labelW, midY),
                new Vector2(0f, 0.5f), Vector2.One * 0.42f, color * 0.9f * alpha, 1.5f, Color.Black * 0.6f * alpha);
        }

        /// <summary>The deaths row of a player panel: the <see cref="SkullIcon"/> at the inner edge,
        /// then the death count in monospace digits.</summary>
        private static void DrawDeathRow(float x, float width, float y, float height,
                                         int deaths, bool rightAlign, Color color, float alpha = 1f)
        {
            float midY = y + height / 2f;
            HudBanner.DrawBanner(new Vector2(x, y), width, height, rightAlign, false, HudBanner.PanelColor * alpha);

            // The icon hugs the same inner edge the text does.
            float iconX = rightAlign ? x + width - 26f : x + 26f;
            SkullIcon.DrawCentered(new Vector2(iconX, midY), color * alpha, 0.5f);

            float textX = rightAlign ? iconX - 20f : iconX + 20f;
            HudBanner.DrawMonospaceText(deaths.ToString(), new Vector2(textX, midY),
                0.44f, color * 0.9f * alpha, rightAlign ? new Vector2(1f, 0.5f) : new Vector2(0f, 0.5f));
        }

        /// <summary>Width of the timer banner: the monospace text plus padding on both sides.
        /// `internal` for the HUD preview.</summary>
        internal static float TimerBannerWidth(string text)
            => HudBanner.MeasureMonospaceText(text, TimerScale) + TimerPadX * 2;

        internal static void DrawTimerBanner(string text, float topY = TimerTopY)
        {
            float w = TimerBannerWidth(text);
            float centerX = 960f;
            Rectangle timerOcc = new((int)(centerX - w / 2f), (int)topY, (int)w, (int)TimerBannerH);
            using HudLayer.Group group = HudLayer.Begin(
                HudBanner.Occlusion.Alpha("timer", timerOcc, Engine.DeltaTime), out float fade);
            HudBanner.DrawTrapezoid(new Vector2(centerX - w / 2f, topY), w, TimerBannerH, HudBanner.PanelColor * fade);
            HudBanner.DrawMonospaceText(text, new Vector2(centerX, topY + TimerBannerH / 2f),
                TimerScale, Color.White * fade, new Vector2(0.5f, 0.5f));
        }

        /// <summary>Called on entering a room: remembers its display name and restarts the toast timer.</summary>
        public static void OnRoomEntered(string rawRoomName)
        {
            // Converted to a display name once on entry; Brief mode shows this stored text.
            _roomToastText = MapNames.RoomNameHere(rawRoomName);
            _roomToastTimer = RoomToastDuration;
        }

        /// <summary>Room-name banner at the bottom of the screen. Full mode always shows the current
        /// room; Brief mode shows the last entered room for a few seconds and fades out.</summary>
        private static void DrawRoomToast()
        {
            RoomNameDisplay mode = CelesteRankedModule.Settings.RoomName;
            if (mode == RoomNameDisplay.Off) return;

            // Full mode reads the live level every frame and ignores the toast timer; outside a
            // Level it falls back to the last toast text.
            string text = mode == RoomNameDisplay.Full && Engine.Scene is Level live
                ? MapNames.RoomNameHere(live.Session.Level)
                : _roomToastText;
            if (string.IsNullOrEmpty(text) || (mode == RoomNameDisplay.Brief && _roomToastTimer <= 0f))
                return;

            // Brief mode fades out over the last RoomToastFadeTime of the toast.
            float fadeOut = mode == RoomNameDisplay.Brief && _roomToastTimer < RoomToastFadeTime
                ? Math.Max(0f, _roomToastTimer / RoomToastFadeTime) : 1f;
            fadeOut *= HudBanner.Occlusion.Alpha("room_name", RoomNameBannerRect(text), Engine.DeltaTime);
            // A fully hidden toast returns before opening a HudLayer group.
            if (fadeOut <= 0f) return;

            using HudLayer.Group group = HudLayer.Begin(fadeOut, out float fade);
            DrawRoomNameBanner(text, fade);
        }

        private static Rectangle RoomNameBannerRect(string text)
        {
            // Must match the width in DrawRoomNameBanner. y 1028 + height 52 = 1080, so the banner
            // sits flush on the bottom edge.
            float w = ActiveFont.Measure(text).X * RoomNameScale + RoomNamePadX * 2;
            return new Rectangle((int)(960f - w / 2f), 1028, (int)w, (int)RoomNameH);
        }

        /// <summary>Width follows the text; the banner is centered at the bottom of the screen.
        /// `internal` so the HUD preview can use it.</summary>
        internal static void DrawRoomNameBanner(string text, float alpha)
        {
            float w = ActiveFont.Measure(text).X * RoomNameScale + RoomNamePadX * 2;
            float centerX = 960f;
            float y = 1028f;
            HudBanner.DrawInvertedTrapezoid(new Vector2(centerX - w / 2f, y), w, RoomNameH, HudBanner.PanelColor * alpha);
            ActiveFont.DrawOutline(text, new Vector2(centerX, y + RoomNameH / 2f),
                new Vector2(0.5f, 0.5f), Vector2.One * RoomNameScale, Color.White * alpha, 1.5f, Color.Black * 0.6f * alpha);
        }

        /// <summary>Elo line of a result row: "before -> after (delta)" when both are known.</summary>
        private static string FormatEloResultLine(int? after, int? delta)
        {
            if (after != null && delta != null)
                return $"elo  {after - delta}  ->  {after}  ({delta:+#;-#;0})";
            // With no after value the delta alone is not shown.
            return after != null ? $"elo {after}" : "elo ???";
        }

        private static void DrawResult()
        {
            // _resultAlpha drops to zero while the results fade out after leaving.
            float a = Math.Clamp(_resultAlpha, 0f, 1f);
            ChapterBackdrop.EnsureFor(_resultMatchId);
            ChapterBackdrop.Render();
            // Dim from the starting darkness down to ResultDim over the intro, then to full
            // black as the results fade out.
            float dim = MathHelper.Lerp(_resultStartDim, ResultDim, Ease.SineInOut(_resultIntro));
            // At a = 1 only `dim` applies; at a = 0.5 the darkness is halfway between `dim` and 1.
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * MathHelper.Lerp(dim, 1f, 1f - a));

            // the race result's banners slide in from either side.
            float slideProgress = Math.Min(1f, _resultIntro * ResultIntroTime / BannerSlideTime);
            float slide = BannerSlide(slideProgress);
            // CubeIn keeps the centre text nearly invisible early in the slide: progress 0.5 gives
            // 0.125.
            float legendAlpha = a * Ease.CubeIn(slideProgress);   // the centre text fades in as the banners slide

            Color yourColor = !_resultIsDraw && _resultWon ? Color.Gold : Color.White;
            DrawResultRow(_yourName, yourColor,
                 FormatEloResultLine(_yourEloAfter, _yourEloDelta), false, a, -slide, true, _yourTier.tier, _yourTier.subTier);

            Color oppColor = !_resultIsDraw && !_resultWon ? Color.Gold : Color.White;
            DrawResultRow(_opponentName, oppColor,
                 FormatEloResultLine(_opponentEloAfter, _opponentEloDelta), true, a, slide, true, _opponentTier.tier, _opponentTier.subTier);

            // From here on `a` is the legend alpha, so the centre text and the buttons fade in
            // with the slide.
            a = legendAlpha;

            // Center result — two lines: "Winner: NAME" / the race time
            string winnerLine = _resultIsDraw ? "Draw" : $"Winner: {_winnerName}";
            // Without a race time only the winner line is drawn, centred on ResultCenterY.
            string? playerLine = _resultTimeMs is { } _time ? TimeFormat.Run(_time) : null;
            if (playerLine == null)
            {
                DrawCenteredText(winnerLine, new Vector2(960f, ResultCenterY), 0.66f, Color.Gold * a);
            }
            else
            {
                float winLineH = ActiveFont.LineHeight * 0.66f;
                float playerLineH = ActiveFont.LineHeight * 0.55f;
                // Centres the two-line block with a 6px gap on ResultCenterY.
                float blockTop = ResultCenterY - (winLineH + 6f + playerLineH) / 2f;
                DrawCenteredText(winnerLine, new Vector2(960f, blockTop + winLineH / 2f), 0.66f, Color.Gold * a);
                DrawCenteredText(playerLine, new Vector2(960f, blockTop + winLineH + 6f + playerLineH / 2f), 0.55f, Color.White * a);
            }

            if (_resultInputDelay <= 0f) DrawResultButtons(a);
        }

        internal static void DrawResultRow(string name, Color nameColor, string eloLine, bool rightAlign, float alpha, float offsetX = 0f, bool showRank = false, string? tier = null, string? subTier = null)
        {
            float x = (rightAlign ? 1920f - ResultRowW : 0f) + offsetX;
            float y = rightAlign ? ResultRowOppY : ResultRowYouY;
            HudBanner.DrawBanner(new Vector2(x, y), ResultRowW, ResultRowH, rightAlign, false, HudBanner.PanelColor * alpha);

            const float pad = 40f;
            float textX = rightAlign ? x + ResultRowW - pad : x + pad;
            Vector2 textAlign = rightAlign ? new Vector2(1f, 0f) : new Vector2(0f, 0f);
            float nameH = ActiveFont.LineHeight * 0.65f;
            float eloH = ActiveFont.LineHeight * 0.4f;
            float gap = 6f;
            float blockTop = y + (ResultRowH - (nameH + gap + eloH)) / 2f;
            float iconLabelX = textX;
            if (showRank)
            {
                var iconW = RankIcon.ArtWidth(tier, subTier, BannerIconScale);
                // On the right the icon's left edge is placed so the icon ends BannerIconGap
                // before the right-aligned name.
                var measuredLeft = rightAlign ? textX - (ActiveFont.Measure(name).X * 0.65f) - BannerIconGap - iconW : textX;
                var lineY = blockTop + nameH / 2f;
                // PointSampleIdk restarts the batch, so sprites queued before this call are
                // flushed with the settings they were queued under.
                PointSampleIdk(() => RankIcon.RenderFromLeft(tier, subTier, measuredLeft, lineY, BannerIconScale, alpha));
                if (!rightAlign) iconLabelX += iconW + BannerIconGap;   // on the right the icon sits left of the name instead
            }
            ActiveFont.DrawOutline(name, new Vector2(iconLabelX, blockTop),
                textAlign, Vector2.One * 0.65f, nameColor * alpha, 2f, Color.Black * 0.7f * alpha);

            blockTop += nameH + gap;
            if (!string.IsNullOrEmpty(eloLine))
                ActiveFont.DrawOutline(eloLine, new Vector2(textX, blockTop),
                    textAlign, Vector2.One * 0.4f, Color.White * 0.8f * alpha, 1.5f, Color.Black * 0.6f * alpha);
        }

        /// <summary>Runs <paramref name="draw"/> with point sampling, then restores the
        /// linear-sampled sprite batch.</summary>
        private static void PointSampleIdk(System.Action draw)
        {
            // Expects an active Draw.SpriteBatch; it is reopened with LinearClamp and
            // ScreenMatrix, the same settings OnRenderCore's direct pass uses.
            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                              SamplerState.PointClamp, null, null, null, Engine.ScreenMatrix);
            draw();
            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                              SamplerState.LinearClamp, null, null, null, Engine.ScreenMatrix);
        }

        /// <summary>Same as <see cref="PointSampleIdk"/> for code drawing inside the
        /// HiresRenderer's batch.</summary>
        internal static void HiresPointSampleIdk(System.Action draw)
        {
            HiresRenderer.EndRender();
            // Point sampling for the draw only; afterwards the renderer is restarted with null
            // arguments.
            HiresRenderer.BeginRender(null, SamplerState.PointClamp);
            draw();
            HiresRenderer.EndRender();
            HiresRenderer.BeginRender(null, null);
        }

        private static void DrawResultButtons(float alpha)
        {
            float y = 860f;
            float w = 280f, h = 60f;
            float leftX = 1270f, rightX = 1570f;
            // 860 + 60 + 16 = 936; Done spans both top buttons: 1570 + 280 − 1270 = 580px wide.
            float doneY = y + h + 16f;

            DrawResultButton("View Splits", new Vector2(leftX, y), w, h, _selectedButton == 0, alpha, false);
            DrawResultButton(RankUpGym.Pending != null ? "Go to Gym" : "Find New Match", new Vector2(rightX, y), w, h, _selectedButton == 1, alpha, false);
            DrawResultButton("Done", new Vector2(leftX, doneY), rightX + w - leftX, h, _selectedButton == 2, alpha, false);
        }

        private static void DrawResultButton(string label, Vector2 pos, float w, float h, bool selected, float alpha, bool disabled)
        {
            Color fill = selected ? new Color(0.1f, 0.1f, 0.3f) * alpha : Color.Black * 0.4f * alpha;
            Color border = selected ? Color.White * alpha : Color.White * 0.25f * alpha;
            Color textColor = disabled ? Color.White * 0.35f * alpha : Color.White * alpha;

            DrawRect(pos, w, h, fill);
            DrawRect(pos, w, 2, border);
            DrawRect(new Vector2(pos.X, pos.Y + h - 2), w, 2, border);
            DrawRect(pos, 2, h, border);
            DrawRect(new Vector2(pos.X + w - 2, pos.Y), 2, h, border);

            // A disabled button lifts its label 8px to fit the subtitle below; every call here
            // passes false.
            Vector2 center = new Vector2(pos.X + w / 2f, pos.Y + h / 2f - (disabled ? 8 : 0));
            DrawCenteredText(label, center, 0.42f, textColor);
            if (disabled)
                DrawCenteredText("Coming Soon", center + new Vector2(0f, 20f), 0.28f, Color.White * 0.3f * alpha);
        }

        /// <summary>"Opponent offered a draw: /accept or /reject in chat" shown while unanswered.</summary>
        private static void DrawDrawOfferToast(MatchFsm fsm)
        {
            string msg = $"{fsm.OpponentName ?? "Opponent"} offered a draw: /accept or /reject in chat";
            float toastW = ActiveFont.Measure(msg).X * 0.4f + 32f;
            float x = 1920f - toastW - 24f;
            float y = 820f;
            DrawRect(new Vector2(x, y), toastW, 44f, new Color(0.15f, 0.1f, 0.02f) * 0.75f);
            DrawText(msg, new Vector2(x + 16, y + 22f - 12f), 0.4f, Color.White);
        }

        /// <summary>Pending skip offer from the opponent, or the wait for their answer to ours.</summary>
        private static void DrawSkipOfferPrompt()
        {
            if (!RoomSkip.RaceLive) return;

            string? line = RoomSkip.PendingOfferRoom != null
                ? $"{RoomSkip.PendingOfferFrom ?? "Opponent"} wants to skip {MapNames.RoomNameHere(RoomSkip.PendingOfferRoom)}: /skip yes or /skip no"
                : RoomSkip.AwaitingResponse ? "Waiting for your opponent to answer the skip" : null;
            if (line is null) return;

            float toastW = ActiveFont.Measure(line).X * 0.4f + 32f;
            float x = 1920f - toastW - 24f;
            // 60px above the draw-offer toast at 820, so both can show at once; both are
            // right-aligned 24px from the edge.
            float y = 760f;
            DrawRect(new Vector2(x, y), toastW, 44f, new Color(0.15f, 0.1f, 0.02f) * 0.75f);
            DrawText(line, new Vector2(x + 16, y + 22f - 12f), 0.4f, Color.White);
        }

        // --- draw helpers -------------------------------------------------------------------

        internal static void DrawText(string text, Vector2 pos, float scale, Color color)
        {
            ActiveFont.DrawOutline(text, pos, Vector2.Zero, Vector2.One * scale, color, 1.5f, OutlineFor(color));
        }

        internal static void DrawCenteredText(string text, Vector2 center, float scale, Color color)
        {
            ActiveFont.DrawOutline(text, center, new Vector2(0.5f, 0.5f), Vector2.One * scale, color, 1.5f, OutlineFor(color));
        }

        /// <summary>Outline that follows the text's own alpha, so faded text doesn't leave a dark outline behind.</summary>
        private static Color OutlineFor(Color text) => Color.Black * (0.6f * text.A / 255f);

        internal static void DrawRect(Vector2 pos, float width, float height, Color color)
        {
            Draw.Rect(pos.X, pos.Y, width, height, color);
        }
    }
}
