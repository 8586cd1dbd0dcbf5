/*
 * Builds the pause menu shown in the queue. It trims the menu to its core items, adds mod options,
 * adds a difficulty button while a tier pick is open, and ends with a leave-queue or abandon-match
 * button. The difficulty button closes the pause menu and opens a separate submenu that writes
 * each change into QueueTierPick. Closing that submenu calls level.Pause again at the button's
 * index. Leaving notifies the match state and the client, then loads the overworld.
 */
using System;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public static class QueuePauseMenu
{
    public static void Apply(Level level, TextMenu menu, bool minimal)
    {
        RankedMenus.KeepOnlyCoreItems(menu, true, false);
        MatchPauseMenu.AddModOptionsUnderOptions(level, menu, minimal);

        // Generating means a match has formed. In that case the difficulty button is hidden and
        // the last button abandons the match instead of leaving the queue.
        var matchAlreadyFound = CelesteRankedModule.Match.State == MatchState.Generating;
        if (!matchAlreadyFound && QueueTierPick.Active)
            AddDifficultyButton(level, menu, minimal);
        menu.Add(new TextMenu.Button(Dialog.Clean(
            matchAlreadyFound ? "RANKED_ABANDON_MATCH" : "RANKED_LEAVE_QUEUE"))
            .Pressed(() => RankedGotoMenu(level, menu, matchAlreadyFound)));
    }

    private static void AddDifficultyButton(Level level, TextMenu menu, bool minimal)
    {
        var picked = QueueTierPick.Selected == null ? Dialog.Clean("RANKED_NONE")
            : QueueTierPick.SelectedSubTier == null ? QueueTierPick.Selected
            : QueueTierPick.Selected + " " + QueueTierPick.SelectedSubTier;
        var button = new TextMenu.Button(
            Dialog.Clean("RANKED_QUEUE_DIFFICULTY") + ": " + picked);
        button.Pressed(() =>
        {
            // The index is read before the menu is removed, so the reopened pause menu lands on
            // this button.
            var returnIndex = menu.IndexOf(button);
            menu.RemoveSelf();
            level.PauseMainMenuOpen = false;
            // Keeps the level paused while the submenu, not the pause menu, is on screen.
            level.Paused = true;
            OpenDifficultyMenu(level, () => level.Pause(returnIndex, minimal, false));
        });
        menu.Add(button);
    }

    private static void OpenDifficultyMenu(Level level, Action reopen)
    {
        var sub = new TextMenu();
        sub.Add(new TextMenu.Header(Dialog.Clean("RANKED_QUEUE_DIFFICULTY")));
        var option = new TextMenu.Option<string>(Dialog.Clean("RANKED_QUEUE_DIFFICULTY"));
        // The null value stands for None. The third argument preselects whichever entry matches
        // the current pick.
        option.Add(Dialog.Clean("RANKED_NONE"), null, QueueTierPick.Selected == null);
        foreach (var m in QueueTierPick.Options)
            option.Add(m.Tier, m.Tier, m.Tier == QueueTierPick.Selected);
        var subTierOption = new TextMenu.Option<string>(Dialog.Clean("RANKED_QUEUE_SUBTIER"));
        subTierOption.Add(Dialog.Clean("RANKED_QUEUE_SUBTIER_ANY"), null, QueueTierPick.SelectedSubTier == null);
        foreach (var st in new[] {"1", "2", "3"})
            subTierOption.Add(Dialog.Clean("RANKED_LOBBY_SUBTIER_" + st.ToUpperInvariant()),
                st, st == QueueTierPick.SelectedSubTier);
        var description = new CenteredSubHeader(DifficultyDescription(QueueTierPick.Selected), false);
        option.Change(tier =>
        {
            // None and Moonberry snap the sub tier to index 0, the "any" entry with a null value,
            // so no sub tier goes out with them.
            if (tier == null || tier == "Moonberry")
                subTierOption.Index = 0;
            QueueTierPick.Select(tier, subTierOption.Values[subTierOption.Index].Item2);
            Refresh(tier);
            description.Title = DifficultyDescription(tier);
        });
        subTierOption.Change(subTier => QueueTierPick.Select(QueueTierPick.Selected, subTier));
        // Local function that disables the sub-tier row for the same two tiers, applied at start
        // and on each tier change.
        void Refresh(string tier)
            => subTierOption.Disabled = tier == null || tier == "Moonberry";
        Refresh(QueueTierPick.Selected);
        var remember = new TextMenu.OnOff(Dialog.Clean("RANKED_QUEUE_DIFFICULTY_REMEMBER"),
            CelesteRankedModule.Settings.RememberQueueDifficulty);
        remember.Change(QueueTierPick.SetRemember);
        sub.Add(option);
        sub.Add(subTierOption);
        sub.Add(description);
        sub.Add(remember);
        // Escape, cancel and pause all close the submenu and rebuild the pause menu through
        // reopen.
        sub.OnESC = sub.OnCancel = sub.OnPause = () =>
        {
            Audio.Play(SFX.ui_main_button_back);
            sub.RemoveSelf();
            reopen();
        };
        level.Add(sub);
    }

    /// Tier ▸ their win/loss multipliers; empty for the null "None" option.
    private static string DifficultyDescription(string tier)
    {
        var m = QueueTierPick.MultiplierFor(tier);
        // A WinPercent of 150 shows as 1.5, and 100 shows as 1, under the 0.## format.
        return m == null ? "" : $"{Dialog.Clean("RANKED_QUEUE_DIFFICULTY_WIN")}{m.WinPercent / 100f:0.##}  and  " +
            $"{Dialog.Clean("RANKED_QUEUE_DIFFICULTY_LOSS")}{m.LossPercent / 100f:0.##}";
    }

    private static void RankedGotoMenu(Level level, TextMenu menu, bool matchAlreadyFound)
    {
        Audio.Play(SFX.ui_main_button_back);
        menu.RemoveSelf();
        level.PauseMainMenuOpen = false;
        level.Paused = false;
        // A null MatchId sends even a found match down the leave-queue branch.
        var matchId = matchAlreadyFound ? CelesteRankedModule.Match.MatchId : null;
        if (matchId != null)
        {
            CelesteRankedModule.Match.TryAbandonMatch();
            CelesteRankedModule.Client?.SendMatchAbandon(matchId);
        }
        else
        {
            CelesteRankedModule.Match?.TryLeaveQueue();
            CelesteRankedModule.Client?.SendQueueLeave();
        }
        // The flag is set before the overworld loader replaces the scene.
        CelesteRankedModule.ReturnToRanked = true;
        Engine.Scene = new OverworldLoader(Overworld.StartMode.AreaQuit, null);
    }
}
