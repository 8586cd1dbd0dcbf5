/*
 * Manages the pause menu shown during replay playback through static state. Open builds a main
 * menu on the level, and submenus such as options or mod options replace it. Closing a submenu
 * rebuilds the main menu, while resuming or exiting clears the menu and level references and hands
 * control back to ReplayPlayer. Update must run each frame so the post-open countdown finishes and
 * CanClose can become true.
 */
using System.Runtime.CompilerServices;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

// Text menu drawn over a near-black full-screen backdrop.
internal class DarkTextMenu : TextMenu
{
    public override void Render()
    {
        // The rectangle spans -10 to 1930 horizontally and -10 to 1090 vertically, extending 10
        // units past each edge of its drawing area.
        Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * 0.92f);
        base.Render();
    }
}

// Custom escape menu shown during replay playback.
internal static class EscMenu
{
    /// <summary>
    /// Holds the current main menu and is null while a submenu is shown, which is why IsOpen also
    /// checks _optionsOpen.
    /// </summary>
    private static TextMenu _menu;
    private static Level _level;
    /// <summary>
    /// Frames left in the grace period after opening. Open sets it to 3, and CanClose stays false
    /// until Update brings it to 0.
    /// </summary>
    private static int _justOpened;
    private static bool _optionsOpen;
    private static OptionsDim _optionsDim;

    public static bool IsOpen => _menu != null || _optionsOpen;
    public static bool CanClose => _menu != null && _justOpened == 0;

    public static void Open(Level level)
    {
        _level = level;
        _justOpened = 3;
        ConsumeMenuPresses();
        BuildMain();
        Audio.Play("event:/ui/game/pause");
    }

    // Esc/Start still read down for several frames after opening; swallow
    // them so the new menu doesn't close with the press.
    private static void ConsumeMenuPresses()
    {
        Input.ESC.ConsumePress();
        Input.Pause.ConsumePress();
        Input.MenuCancel.ConsumePress();
        Input.MenuConfirm.ConsumePress();
    }

    public static void ForceClose()
    {
        _menu?.RemoveSelf();
        _menu = null;
        _level = null;
        _optionsOpen = false;
    }

    public static void CloseAndResume()
    {
        // Settings changed in the submenus are saved here on resume, not when each submenu closes.
        CelesteRankedModule.Instance.SaveSettings();
        _menu?.RemoveSelf();
        _menu = null;
        _level = null;
        _optionsOpen = false;
        ReplayPlayer.ResumeFromMenu();
        Audio.Play("event:/ui/game/unpause");
    }

    private static TextMenu NewMenu()
    {
        // Removing the previous menu first means a rebuild doesn't leave the old menu entity in
        // the level.
        _menu?.RemoveSelf();
        // PauseUpdate keeps the menu updating while the level is paused, and HUD draws it in
        // screen space centred on the display.
        var menu = new DarkTextMenu
        {
            Tag = Tags.HUD | Tags.PauseUpdate,
            Position = new Vector2(Engine.Width / 2f, Engine.Height / 2f),
        };
        _menu = menu;
        _level.Add(menu);
        return menu;
    }

    private static void BuildMain()
    {
        var menu = NewMenu();
        menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_REPLAY_HEADER")));
        menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_RESUME")) { AlwaysCenter = true }
            .Pressed(CloseAndResume));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_options")) { AlwaysCenter = true }
            .Pressed(() => OpenOptions(_level)));
        if (UI.OuiRankedModOptions.Available)
        {
            menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_modoptions")) { AlwaysCenter = true }
                .Pressed(() => OpenSubMenu(_level,
                    UI.OuiRankedModOptions.BuildMenu(true, Level._PauseSnapshot))));
        }
        menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_EXIT_REPLAY")) { AlwaysCenter = true }
            .Pressed(() =>
            {
                // ForceClose runs first, so no menu or level reference is left over when the
                // replay exits.
                ForceClose();
                ReplayPlayer.ExitReplay();
            }));
    }

    private static void OpenOptions(Level level)
    {
        OpenSubMenu(level, MenuOptions.Create(inGame: true, snapshot: Level._PauseSnapshot));
    }

    // Replaces the main menu with a submenu on HUD|PauseUpdate over a dim
    // backdrop; leaving the submenu restores the level state and rebuilds
    // the main menu.
    private static void OpenSubMenu(Level level, TextMenu options)
    {
        _menu?.RemoveSelf();
        _menu = null;
        _optionsOpen = true;
        // The closure below captures this value so backing out restores it. Paused, by contrast,
        // is simply reset to false.
        bool oldAllowHudHide = level.AllowHudHide;
        level.AllowHudHide = false;
        level.Paused = true;
        _optionsDim = new OptionsDim();
        level.Add(_optionsDim);

        options.Tag = Tags.HUD | Tags.PauseUpdate;
        // Esc, cancel and pause share one handler. It removes the dim and the submenu, notifies
        // ReplayPlayer that a modal closed and rebuilds the main menu without restarting the
        // _justOpened countdown.
        options.OnESC = options.OnCancel = options.OnPause = () =>
        {
            Audio.Play("event:/ui/main/button_back");
            level.AllowHudHide = oldAllowHudHide;
            level.Paused = false;
            _optionsOpen = false;
            _optionsDim?.RemoveSelf();
            _optionsDim = null;
            options.RemoveSelf();
            ReplayPlayer.MarkModalClosed();
            BuildMain();
        };
        level.Add(options);
    }

    // Counts down the frames after opening and swallows menu presses once more
    // when the countdown ends.
    public static void Update()
    {
        if (_menu == null) return;
        // After Open sets 3, the third Update call decrements it to 0 and consumes presses once
        // more. Later calls skip this because the count is already 0.
        if (_justOpened > 0 && --_justOpened == 0)
            ConsumeMenuPresses();
    }

    private sealed class OptionsDim : Entity
    {
        public OptionsDim()
        {
            Tag = Tags.HUD | Tags.PauseUpdate;
            // In Monocle a higher depth renders earlier, so the dim sorts behind HUD entities at
            // depth 0 or lower.
            Depth = 1;
        }
        public override void Render()
        {
            Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * 0.92f);
        }
    }
}
