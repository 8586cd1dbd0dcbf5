using Celeste.Mod.CelesteRanked.Match;

namespace Celeste.Mod.CelesteRanked.UI;

// the pause menu for a casual run: the core items, the mod's options under Options,
// and a button that quits the run
public static class CasualPauseMenu {
    public static void Apply(Level level, TextMenu menu, bool minimal) {
        RankedMenus.KeepOnlyCoreItems(menu, keepRetry: true);
        MatchPauseMenu.AddModOptionsUnderOptions(level, menu, minimal);

        // leaves the run, closing the pause menu first
        menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_CASUAL_QUIT"))
            .Pressed(() => {
                Audio.Play(SFX.ui_main_button_back);
                // menu removed and pause flags cleared before Quit, so the level isn't left paused
                // with no menu.
                menu.RemoveSelf();
                level.PauseMainMenuOpen = false;
                level.Paused = false;
                CasualMode.Quit();
            }));
    }
}
