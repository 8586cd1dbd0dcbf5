/*
 * Builds and runs the ranked hub screen of the overworld: a menu with queue, map pool, casual,
 * create-lobby and join-lobby entries that fades in on Enter and is removed on Leave. Each press
 * is checked against connection state, season and restart status, mod whitelist violations, extra
 * kept mods and assist settings. A refused press plays an invalid sound and, for most checks,
 * stores an explanation in the static PendingBlockedMessage. While visible and connected, Update
 * asks the server for queue statistics every few seconds. Render draws player identity, the season
 * line, either a restart notice or the queue counts, and at most one footnote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Restart;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public class OuiRanked : Oui
{
    /// <summary>
    /// Assigned whenever a press is refused with a reason; this class only writes it and never
    /// reads or clears it.
    /// </summary>
    public static string? PendingBlockedMessage;

    /// <summary>
    /// Hold time for the queue button when extra mods are kept; the footnote prints it with format
    /// 0, giving "2s".
    /// </summary>
    private const float RestartHoldSeconds = 2f;

    private TextMenu? _menu;
    /// <summary>
    /// Holds either a HoldButton or a plain Button, depending on ExtraKeptMods.Any at menu
    /// creation; QueueSelected compares the menu cursor against it.
    /// </summary>
    private TextMenu.Item? _queueItem;

    /// <summary>
    /// Read by RenderQueueStats; while it is null no queue counts are drawn.
    /// </summary>
    internal static S2C_QueueStatsPayload? QueueStats;
    private const float QueueStatsInterval = 3f;
    /// <summary>
    /// Counts down in seconds; Enter resets it to 0 so the first visible, connected frame sends a
    /// request at once.
    /// </summary>
    private float _queueStatsTimer;

    /// <summary>
    /// Drops the "OUTDATED:CelesteRanked" entry, so that entry neither blocks queueing as a mod
    /// mismatch nor appears in the blocked-mods footnote.
    /// </summary>
    private static string[] OtherViolations(MatchFsm fsm) =>
        fsm.WhitelistViolations.Where(v => v != "OUTDATED:CelesteRanked").ToArray();

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a null status counts as open; otherwise the flag must
    /// be set and either no close time exists or now is before it. Example: flag true,
    /// LobbiesCloseAt 1000, now 1500 gives closed.
    /// </summary>
    private static bool LobbiesOpen(S2C_SeasonStatusPayload? s) =>
        s is null || s.LobbiesOpen && (s.LobbiesCloseAt is not { } close ||
                      DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < close);

    // server tell us restart soon meaning queue and lobbies closed
    private static string? RestartBlockedMessage(S2C_SeasonStatusPayload? s) =>
        s?.Restart is not { ClosesAt: var close } r
        || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < close
            ? null
            : r.Message is null
                ? "Server is restarting soon, queue and lobbies are closed until that :)"
                : "Server is restarting soon, queue and lobbies are closed until that :)\n" + r.Message;

    /// <summary>
    /// The restart text wins once its close time has passed; before that, a null status or
    /// QueueOpen means no message; otherwise the ended season's name is used, falling back to
    /// "season ended" when Ended is null.
    /// </summary>
    internal static string? QueueClosedMessage(S2C_SeasonStatusPayload? s) =>
        RestartBlockedMessage(s) is { } r ? r
        : s is null || s.QueueOpen ? null
        : (s.Ended?.Name ?? "season") + " ended";

    /// <summary>
    /// Only reached with a non-null status, because LobbiesOpen treats null as open.
    /// </summary>
    private static string LobbiesClosedMessage(S2C_SeasonStatusPayload s) =>
        s.Ended is null
            ? "Lobbies are closed for rest of " + (s.Current?.Name ?? "season") + "."
            : s.Ended.Name + " ended. Lobbies open again when next season starts.";

    /// <summary>
    /// Restart is checked before the season flags so its text takes priority; true tells the caller
    /// to stop.
    /// </summary>
    private static bool BlockedLobbies()
    {
        var status = CelesteRankedModule.SeasonStatus;
        if (RestartBlockedMessage(status) is { } restart)
        {
            Audio.Play("event:/ui/main/button_invalid");
            PendingBlockedMessage = restart;
            return true;
        }
        if (LobbiesOpen(status)) return false;
        Audio.Play("event:/ui/main/button_invalid");
        // status cannot be null here, since LobbiesOpen returned false.
        PendingBlockedMessage = LobbiesClosedMessage(status!);
        return true;
    }

    /// <summary>
    /// Render uses this to show the extra-mods footnote only while the queue entry is highlighted.
    /// </summary>
    private bool QueueSelected => _menu is not null && _queueItem is not null && _menu.Current == _queueItem;

    /// <summary>
    /// A fresh menu is built on each entry; it starts transparent and unfocused, so Update ignores
    /// input until the fade is done.
    /// </summary>
    public override IEnumerator Enter(Oui? from)
    {
        _queueStatsTimer = 0f;
        _menu = CreateMenu();
        Scene.Add(_menu);
        Visible = true;
        _menu.Alpha = 0f;
        _menu.Focused = false;
        yield return OuiFade.In(_menu);
    }

    /// <summary>
    /// After the fade the menu is removed and nulled; Render and QueueSelected both check for null.
    /// </summary>
    public override IEnumerator Leave(Oui? next)
    {
        yield return OuiFade.Out(_menu!);
        Visible = false;
        _menu?.RemoveSelf();
        _menu = null;
    }

    private TextMenu CreateMenu()
    {
        var menu = new TextMenu();
        menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_TITLE")));

        // With extra mods kept, the queue entry is a hold button whose action restarts the game
        // instead of queueing directly.
        if (ExtraKeptMods.Any)
        {
            _queueItem = new HoldButton(Dialog.Clean("RANKED_QUEUE_RANKED"), RestartHoldSeconds, OnRestartWithoutExtraMods, Color.Gold);
        }
        else
        {
            var queueItem = new TextMenu.Button(Dialog.Clean("RANKED_QUEUE_RANKED"));
            queueItem.Pressed(OnMatchmakingSelected);
            _queueItem = queueItem;
        }
        menu.Add(_queueItem);

        // The queue's own map pool: saved on the server, which sends it back in "connected".
        var mapPool = new TextMenu.Button(Dialog.Clean("RANKED_SETTING_MAP_POOL"));
        // ToList hands the map pool menu a new list built from Mine; Save is passed along as the
        // method that stores the edited pool.
        mapPool.Pressed(() => MapPoolMenu.Open(menu, MapPoolMenuMode.Queue, Generation.MapPools.Mine.ToList(),
            Generation.MapPools.Save));
        menu.Add(mapPool);

        var casual = new TextMenu.Button(Dialog.Clean("RANKED_CASUAL_MODE"));
        casual.Pressed(OnCasualSelected);
        menu.Add(casual);

        var createLobby = new TextMenu.Button(Dialog.Clean("RANKED_CREATE_LOBBY"));
        createLobby.Pressed(OnCreateLobbySelected);
        menu.Add(createLobby);

        var joinLobby = new TextMenu.Button(Dialog.Clean("RANKED_QUEUE_JOIN_LOBBY"));
        joinLobby.Pressed(OnJoinLobbySelected);
        menu.Add(joinLobby);

        return menu;
    }

    /// <summary>
    /// Stats polling runs even while the menu is unfocused; back and journal input only work while
    /// it is focused.
    /// </summary>
    public override void Update()
    {
        base.Update();
        PollQueueStats();

        if (_menu is not { Focused: true })
            return;

        if (Input.MenuCancel.Pressed || Input.Pause.Pressed)
        {
            Audio.Play("event:/ui/main/button_back");
            Overworld.Goto<OuiMainMenu>();
            return;
        }

        if (Input.MenuJournal.Pressed)
        {
            Audio.Play("event:/ui/main/button_select");
            Overworld.Goto<OuiRankedJournal>();
        }
    }

    /// <summary>
    /// Nothing is sent and the timer stays put while hidden or disconnected. Example: timer 0 after
    /// Enter, first frame sends and sets 3; roughly three seconds of DeltaTime later it sends
    /// again.
    /// </summary>
    private void PollQueueStats()
    {
        if (!Visible || CelesteRankedModule.Client is not { IsConnected: true } client) return;

        _queueStatsTimer -= Engine.DeltaTime;
        if (_queueStatsTimer > 0f) return;
        _queueStatsTimer = QueueStatsInterval;
        client.SendQueueStatsRequest();
    }

    /// <summary>
    /// The tier line shows only when QueueTierPick.IntendedTier is set; its count is the matching
    /// tier entry's Count, or 0 when no entry matches.
    /// </summary>
    private static void RenderQueueStats(float a)
    {
        if (QueueStats is not { } stats) return;

        string? tierLine = QueueTierPick.IntendedTier is { } tier
            ? $"Players in {tier} queue: {Array.Find(stats.Tiers, t => t.Tier == tier)?.Count ?? 0}"
            : null;
        string totalLine = $"Total players in queue: {stats.Total}";

        float y = 50f;
        if (tierLine != null)
        {
            ActiveFont.DrawOutline(tierLine, new Vector2(960f, y),
                new Vector2(0.5f, 0f), Vector2.One * 0.5f, Color.White * a, 1.5f, Color.Black * 0.6f * a);
            // The total line moves 38 px down only when the tier line was drawn above it.
            y += 38f;
        }
        ActiveFont.DrawOutline(totalLine, new Vector2(960f, y),
            new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.White * 0.7f * a, 1f, Color.Black * 0.5f * a);
    }

    /// <summary>
    /// Before ClosesAt this shows a countdown; once it passes, RestartBlockedMessage is non-null
    /// and the closed text replaces it. It draws at the same spot as the queue stats.
    /// </summary>
    private static void RenderServerRestart(float a)
    {
        if (CelesteRankedModule.SeasonStatus?.Restart is not { } restart) return;

        string countdown = Countdown(restart.ClosesAt, "a moment");
        string line = RestartBlockedMessage(CelesteRankedModule.SeasonStatus) != null
            ? "Server restarting soon! queue and lobbies closed"
            : "Server restart in " + countdown + ", queue and lobbies will close";
        ActiveFont.DrawOutline(line, new Vector2(960f, 50f),
            new Vector2(0.5f, 0f), Vector2.One * 0.5f, Calc.HexToColor("ffb347") * a, 1.5f, Color.Black * 0.6f * a);
        if (restart.Message != null)
        {
            ActiveFont.DrawOutline(restart.Message, new Vector2(960f, 88f),
                new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.White * 0.7f * a, 1f, Color.Black * 0.5f * a);
        }
    }

    /// <summary>
    /// Passes only when a match state machine exists, is not Disconnected and the client is
    /// connected; a refusal here logs and sounds but sets no PendingBlockedMessage.
    /// </summary>
    private static bool BlockedWhileDisconnected()
    {
        if (CelesteRankedModule.Match is { State: not MatchState.Disconnected } && CelesteRankedModule.Client.IsConnected)
            return false;
        Logger.Log(LogLevel.Warn, "CelesteRanked", "[UI] Not connected to server");
        Audio.Play("event:/ui/main/button_invalid");
        return true;
    }

    /// <summary>
    /// All applicable blockers are gathered and joined by blank lines so the player sees every
    /// reason at once; the update check comes after and refuses without a message.
    /// </summary>
    private void OnMatchmakingSelected()
    {
        if (BlockedWhileDisconnected()) return;
        var fsm = CelesteRankedModule.Match;
        var blockers = new List<string>();
        if (ExtraKeptMods.Any)
            blockers.Add(Dialog.Clean("RANKED_QUEUE_BLOCKED_EXTRA_MODS")
                + "\n" + ExtraKeptMods.Summary
                + "\nRestart into Ranked without them to queue.");
        // fsm is non-null here, since BlockedWhileDisconnected returns false only when Match is
        // set.
        var violations = OtherViolations(fsm);
        if (fsm is not null && !fsm.WhitelistOk && violations.Length > 0)
            blockers.Add("Your mods don't match ranked:\n" + ModViolationText.Describe(violations));
        if (RaceIntegrityGuard.HasNonDefaultAssists())
            blockers.Add("Assist Mode / Variant Mode must be turned off to play Ranked.");
        if (QueueClosedMessage(CelesteRankedModule.SeasonStatus) is { } closed)
            blockers.Add(closed);
        if (blockers.Count > 0)
        {
            Audio.Play("event:/ui/main/button_invalid");
            PendingBlockedMessage = string.Join("\n\n", blockers);
            return;
        }
        if (ModUpdater.NeedsUpdate) {
            Audio.Play("event:/ui/main/button_invalid");
            return;
        }
        OverworldNavigation.EnterQueue();
    }

    /// <summary>
    /// Without a cached whitelist the press is refused and a prefetch started; the player must hold
    /// again once it has arrived.
    /// </summary>
    private void OnRestartWithoutExtraMods()
    {
        var whitelist = RankedRestart.CachedWhitelist;
        if (whitelist is null)
        {
            Audio.Play("event:/ui/main/button_invalid");
            RankedRestart.PrefetchWhitelist();
            return;
        }
        Audio.Play("event:/ui/main/button_select");
        RankedRestart.BeginRestartToRanked(Scene, whitelist, null);
    }

    /// <summary>
    /// Casual mode skips the connection and season checks.
    /// </summary>
    private void OnCasualSelected()
    {
        Audio.Play("event:/ui/main/button_select");
        Overworld.Goto<OuiCasualCreate>();
    }

    private void OnCreateLobbySelected()
    {
        if (BlockedWhileDisconnected() || BlockedLobbies()) return;
        Audio.Play("event:/ui/main/button_select");
        Overworld.Goto<OuiLobbyCreate>();
    }

    private void OnJoinLobbySelected()
    {
        if (BlockedWhileDisconnected() || BlockedLobbies()) return;
        Audio.Play("event:/ui/main/button_select");
        Overworld.Goto<OuiLobbyBrowser>();
    }


    public override void Render()
    {
        if (!Visible || _menu is null)
            return;

        // Every color below is scaled by this alpha, so the whole overlay fades together with the
        // menu.
        float a = Math.Clamp(_menu.Alpha, 0f, 1f);

        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.55f * a);

        var fsm = CelesteRankedModule.Match;
        // A missing PlayerId is shown as still connecting; the display name falls back to the id.
        if (fsm?.PlayerId != null)
        {
            string name = fsm.PlayerName ?? fsm.PlayerId;
            string info = MatchHud.RankText(fsm.PlayerElo) + " elo  -  " + RankIcon.Label(fsm.PlayerTier, fsm.PlayerSubTier);
            ActiveFont.DrawOutline(name, new Vector2(1840f, 50f),
                new Vector2(1f, 0f), Vector2.One * 0.65f, Color.White * a, 1.5f, Color.Black * 0.6f * a);
            ActiveFont.DrawOutline(info, new Vector2(1840f, 85f),
                new Vector2(1f, 0f), Vector2.One * 0.45f, Color.White * 0.7f * a, 1f, Color.Black * 0.5f * a);
        }
        else
        {
            ActiveFont.DrawOutline("Connecting...", new Vector2(1840f, 60f),
                new Vector2(1f, 0f), Vector2.One * 0.5f, Color.White * 0.5f * a, 1f, Color.Black * 0.4f * a);
        }

        RenderSeason(a);

        // Restart notice and queue stats share the top centre, and the restart notice takes
        // precedence.
        if (CelesteRankedModule.SeasonStatus?.Restart != null)
            RenderServerRestart(a);
        else
            RenderQueueStats(a);

        // The footnote sits 56 px below the menu; only the first matching branch of the chain
        // below is drawn.
        float footnoteY = _menu.Position.Y + _menu.Height + 56f;
        if (fsm?.PlayerId != null && ExtraKeptMods.Any)
        {
            // Returning here also skips the base.Render call at the end of the method.
            if (!QueueSelected)
                return;
            ActiveFont.DrawOutline(
                "Lobbies only, extra maps loaded: " + ExtraKeptMods.Summary, new Vector2(960f, footnoteY),
                new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.Gold * a, 1.5f, Color.Black * 0.6f * a);
            ActiveFont.DrawOutline(
                $"Hold Confirm for {RestartHoldSeconds:0}s to restart into Ranked and queue.", new Vector2(960f, footnoteY + 34f),
                new Vector2(0.5f, 0f), Vector2.One * 0.38f, Color.White * 0.6f * a, 1f, Color.Black * 0.4f * a);
        }
        else if (fsm?.PlayerId != null && !fsm.WhitelistOk && OtherViolations(fsm).Length > 0)
        {
            ActiveFont.DrawOutline(
                "Blocked mods: " + ModViolationText.Summary(OtherViolations(fsm)), new Vector2(960f, footnoteY),
                new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.OrangeRed * a, 1.5f, Color.Black * 0.6f * a);
            ActiveFont.DrawOutline(ModViolationText.Hint(OtherViolations(fsm)), new Vector2(960f, footnoteY + 34f),
                new Vector2(0.5f, 0f), Vector2.One * 0.38f, Color.White * 0.6f * a, 1f, Color.Black * 0.4f * a);
        }
        else if (fsm?.PlayerId != null && RaceIntegrityGuard.HasNonDefaultAssists())
        {
            ActiveFont.DrawOutline("Assist Mode / Variant Mode is enabled", new Vector2(960f, footnoteY),
                new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.OrangeRed * a, 1.5f, Color.Black * 0.6f * a);
            ActiveFont.DrawOutline("Turn it off to play Ranked.", new Vector2(960f, footnoteY + 34f),
                new Vector2(0.5f, 0f), Vector2.One * 0.38f, Color.White * 0.6f * a, 1f, Color.Black * 0.4f * a);
        }
        else if (ModUpdater.NeedsUpdate)
        {
            ActiveFont.DrawOutline("CelesteRanked is out of date", new Vector2(960f, footnoteY),
                new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.OrangeRed * a, 1.5f, Color.Black * 0.6f * a);
            ActiveFont.DrawOutline("Restart the game to install the update.", new Vector2(960f, footnoteY + 34f),
                new Vector2(0.5f, 0f), Vector2.One * 0.38f, Color.White * 0.6f * a, 1f, Color.Black * 0.4f * a);
        }
        else if (fsm is { State: MatchState.Disconnected })
        {
            ActiveFont.DrawOutline("Not connected to server. Retrying...", new Vector2(960f, footnoteY),
                new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.Gray * a, 1f, Color.Black * 0.4f * a);
        }

        base.Render();
    }

    /// <summary>
    /// Draws nothing without a status or when neither a current nor an ended season is set.
    /// </summary>
    private static void RenderSeason(float a)
    {
        var status = CelesteRankedModule.SeasonStatus;
        if (status is null) return;

        string? headline = null;
        string? sub = null;

        if (status.Current != null)
        {
            headline = status.Current.Name;
            if (status.Current.EndsAt is { } ends)
            {
                headline += " ends " + LocalTime(ends);
                sub = Countdown(ends, "ending...");
            }
            // Appended only when the queue is still open, e.g. "02:15:30  -  lobbies closed".
            if (!LobbiesOpen(status) && status.QueueOpen)
                sub = (sub == null ? "" : sub + "  -  ") + "lobbies closed";
        }
        else if (status.Ended != null)
        {
            headline = status.Ended.Name + " ended";
            if (status.Next != null)
                sub = status.Next.Name + " starts in " + Countdown(status.Next.StartsAt, "a moment");
        }

        if (headline is null) return;

        ActiveFont.DrawOutline(headline, new Vector2(80f, 50f),
            Vector2.Zero, Vector2.One * 0.65f, Color.White * a, 1.5f, Color.Black * 0.6f * a);
        if (sub != null)
            ActiveFont.DrawOutline(sub, new Vector2(80f, 85f),
                Vector2.Zero, Vector2.One * 0.45f, Color.White * 0.7f * a, 1f, Color.Black * 0.5f * a);
    }

    /// <summary>
    /// "g" is the short date and time pattern of the current culture, shown in the local time zone.
    /// </summary>
    private static string LocalTime(long epochMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime().ToString("g");

    /// <summary>
    /// At or past the target time it returns atZero. Example: 1 day 2 h 3 min 4 s left gives "1d
    /// 02:03:04"; under a day gives "02:03:04". The hh part is only the hours left over after whole
    /// days.
    /// </summary>
    private static string Countdown(long epochMs, string atZero)
    {
        var remaining = DateTimeOffset.FromUnixTimeMilliseconds(epochMs) - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return atZero;
        return remaining.TotalDays >= 1
            ? $"{(int)remaining.TotalDays}d {remaining:hh\\:mm\\:ss}"
            : remaining.ToString(@"hh\:mm\:ss");
    }
}
