/*
 * Changes the game's menus for the ranked build. Load hooks options-menu creation and level
 * loading, and Unload removes the same two handlers, so the two calls must be paired. Each time
 * the options menu is created, the vanilla speedrun-timer row may be stripped, depending on race,
 * casual, replay and ranked-options state, and the ranked settings section is then appended; every
 * control in it writes straight to the module settings and saves them. The public helpers work on
 * a menu or level passed in: one trims a pause menu to its core buttons, one inserts an item above
 * Options, and two read or advance the level's unpause timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Celeste;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Patches;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Restart;
using Monocle;
using TextMenu = Celeste.TextMenu;
using TextMenuExt = Celeste.TextMenuExt;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// menu surgery for the ranked build: strips vanilla speedrun plumbing from the options menu, trims the pause menu down to its core items, and appends a
/// Ranked section to the options menu
/// </summary>
public static class RankedMenus
{
    /// <summary>
    /// These are dialog keys, not labels; each one is resolved through Dialog.Clean at comparison
    /// time, so matching follows the current language.
    /// </summary>
    private static readonly string[] CorePauseKeys = new[] { "menu_pause_resume", "menu_pause_skip_cutscene", "menu_pause_options" };

	public static void Load()
	{
		On.Celeste.MenuOptions.Create += OnMenuOptionsCreate;
		Everest.Events.Level.OnLoadLevel += HideVanillaTimer;
	}

	public static void Unload()
	{
		On.Celeste.MenuOptions.Create -= OnMenuOptionsCreate;
		Everest.Events.Level.OnLoadLevel -= HideVanillaTimer;
	}

	// our timer is the only one during a session
	private static void HideVanillaTimer(global::Celeste.Level level, global::Celeste.Player.IntroTypes intro, bool isFromLoader)
	{
		// The timer is hidden in the ranked instance, during a casual run, or whenever the race
		// guard asks for stripped menus; in every other case the level's own setting is left as it
		// is.
		if ((CelesteRankedModule.IsRankedInstance || CasualMode.InRun) || RaceIntegrityGuard.ShouldStripVanillaMenus())
		{
			level.TimerHidden = true;
		}
	}

	private static TextMenu OnMenuOptionsCreate(On.Celeste.MenuOptions.orig_Create orig, bool inGame, FMOD.Studio.EventInstance snapshot)
	{
		TextMenu menu = orig(inGame, snapshot);
		// spectating a restricted race strips this menu exactly like an actual participant's
		if ((inGame && (RaceIntegrityGuard.ShouldStripVanillaMenus() || CasualMode.Racing)) || OuiRankedOptions.IsOpen || ReplayPlayer.IsPlaying)
		{
			// Stripping happens only for in-game menus during restricted or casual races, while
			// the ranked options screen is open, or during replay playback; an options menu opened
			// outside these cases keeps the timer slider.
			StripSpeedrunClock(menu);
		}
		// The ranked section is appended in every case and after any stripping, so it always ends
		// up below the vanilla items.
		AppendRankedSection(menu);
		return menu;
	}

	

	/// <summary>
	/// removes vanilla's "Speedrun timer" slider plus its "Game Mechanics" subheader and switches the speedrun clock off
	/// </summary>
	private static void StripSpeedrunClock(TextMenu menu)
	{
		global::System.Collections.Generic.List<TextMenu.Item> items = menu.Items;
		string speedrunLabel = global::Celeste.Dialog.Clean("options_speedrun", null);
		// The slider is found by its localized label, so the lookup follows the current language;
		// when there is no match, nothing changes, including the clock setting.
		global::System.Int32 sliderIndex = items.FindIndex(new System.Predicate<global::Celeste.TextMenu.Item>((global::Celeste.TextMenu.Item it) => {
			global::Celeste.TextMenu.Slider a = it as global::Celeste.TextMenu.Slider;
			return (a != null) && (a.Label == speedrunLabel);
		}));
		if (sliderIndex < 0)
		{
			return;
		}
		// The item just above the slider is captured before the removal because removing shifts
		// every later index; it is dropped only if it is the gameplay subheader, so an unrelated
		// item above the slider stays.
		global::Celeste.TextMenu.Item header = ((sliderIndex > 0) ? items[sliderIndex - 1] : null);
		menu.Remove(items[sliderIndex]);
		global::Celeste.TextMenu.SubHeader sub = header as global::Celeste.TextMenu.SubHeader;
		if (sub != null && (sub.Title == global::Celeste.Dialog.Clean("options_gameplay", null)))
		{
			menu.Remove(header);
		}
		// With the slider gone, the player can no longer change this setting from this menu, so it
		// is set to Off along with the removal.
		global::Celeste.Settings.Instance.SpeedrunClock = global::Celeste.SpeedrunType.Off;
	}

	private static void AppendRankedSection(TextMenu menu)
	{
        CelesteRankedModuleSettings settings = CelesteRankedModule.Settings;
        menu.Add(new TextMenu.SubHeader(Dialog.Clean("RANKED_TITLE", null), true));

        TextMenuExt.SubMenu subMenuHud = new TextMenuExt.SubMenu(Dialog.Clean("RANKED_SETTING_HUD", null), false);
        // Index 0 is the vanilla style and 1 the ranked style; the index is cast straight to
        // HudStyle, and each change is saved at once.
        subMenuHud.Add(new TextMenu.Slider(Dialog.Clean("RANKED_SETTING_HUD_STYLE", null), (int i) => Dialog.Clean(i == 0 ? "RANKED_VANILLA" : "RANKED_TITLE", null), 0, 1, (int)settings.Hud).Change(delegate (int v)
        {
            settings.Hud = (HudStyle)v;
            CelesteRankedModule.Instance.SaveSettings();
        }));
        // Opacity moves in steps of 10 from 20% to 100%; the starting index uses integer division,
        // so a stored 75 shows as 70% and becomes 70 once the slider is moved.
        subMenuHud.Add(new TextMenu.Slider(Dialog.Clean("RANKED_SETTING_HUD_OPACITY", null), (int i) => $"{i * 10}%", 2, 10, settings.HudOpacity / 10).Change(delegate (int v)
        {
            settings.HudOpacity = v * 10;
            CelesteRankedModule.Instance.SaveSettings();
        }));
        subMenuHud.Add(new TextMenu.Slider(Dialog.Clean("RANKED_SETTING_HUD_ROOM_NAME", null), delegate (int i)
        {
            string dialogKey;

            // Any value other than Brief or Off falls through to the always-shown label.
            switch ((RoomNameDisplay)i)
            {
                case RoomNameDisplay.Brief:
                    dialogKey = "RANKED_SETTING_HUD_ROOM_NAME_BRIEF";
                    break;
                case RoomNameDisplay.Off:
                    dialogKey = "RANKED_OFF";
                    break;
                default:
                    dialogKey = "RANKED_SETTING_HUD_ROOM_NAME_ALWAYS";
                    break;
            }

            return Dialog.Clean(dialogKey, null);
        }, 0, 2, (int)settings.RoomName).Change(delegate (int v)
        {
            settings.RoomName = (RoomNameDisplay)v;
            CelesteRankedModule.Instance.SaveSettings();
        }));
        subMenuHud.Add(new TextMenu.OnOff(Dialog.Clean("RANKED_SETTING_HUD_HINTS", null), settings.ShowHudHints).Change(delegate (bool v)
        {
            settings.ShowHudHints = v;
            CelesteRankedModule.Instance.SaveSettings();
        }));

        menu.Add(subMenuHud);

        TextMenuExt.SubMenu ghostsMenu = new TextMenuExt.SubMenu(Dialog.Clean("RANKED_SETTING_GHOSTS", null), false);
        ghostsMenu.Add(new TextMenu.Slider(Dialog.Clean("RANKED_SETTING_GHOST_LOOK", null), (int i) => Dialog.Clean((i == 0) ? "RANKED_SETTING_GHOST_LOOK_PLAYBACK" : "RANKED_SETTING_GHOST_LOOK_REAL", null), 0, 1, (int)settings.OpponentGhostLook).Change(delegate (int v)
        {
            settings.OpponentGhostLook = (GhostLook)v;
            CelesteRankedModule.Instance.SaveSettings();
            // Unlike the other settings, this one also notifies LiveGhosts through
            // OnSpriteStyleChanged after the save.
            LiveGhosts.OnSpriteStyleChanged();
        }));
        // Ghost opacity runs from index 0 to 20 in 5% steps, and 0 is shown as Off; for example, a
        // stored 37 starts at index 7, reads 35%, and saves 35 if changed.
        ghostsMenu.Add(new TextMenu.Slider(Dialog.Clean("RANKED_LIVE_GHOST_OPACITY", null), (int i) => (i != 0) ? $"{i * 5}%" : Dialog.Clean("RANKED_OFF", null), 0, 20, settings.LiveGhostOpacity / 5).Change(delegate (int v)
        {
            settings.LiveGhostOpacity = v * 5;
            CelesteRankedModule.Instance.SaveSettings();
        }));
        ghostsMenu.Add(new TextMenu.OnOff(Dialog.Clean("RANKED_SETTING_GHOST_LABELS", null), settings.ShowGhostLabels).Change(delegate (bool v)
        {
            settings.ShowGhostLabels = v;
            CelesteRankedModule.Instance.SaveSettings();
        }));

        menu.Add(ghostsMenu);

        menu.Add(new TextMenu.OnOff(Dialog.Clean("RANKED_CHAT_AUTOCLOSE", null), settings.ChatAutoClose).Change(delegate (bool v)
        {
            settings.ChatAutoClose = v;
            CelesteRankedModule.Instance.SaveSettings();
        }));
		menu.Add(new TextMenu.Slider(Dialog.Clean("RANKED_REPLAY_INPUT_DISPLAY", null), delegate (int i)
		{
			string dialogKey;
			switch ((ReplayInputMode)i)
			{
				case ReplayInputMode.Hidden:
					dialogKey = "RANKED_OFF";
					break;
				case ReplayInputMode.Analog:
					dialogKey = "RANKED_REPLAY_INPUT_ANALOG";
					break;
				default:
					dialogKey = "RANKED_REPLAY_INPUT_BUTTONS";
					break;
			}
			return Dialog.Clean(dialogKey, null);
		}, 0, 2, (int)settings.ReplayInputDisplay).Change(delegate (int v)
		{
			settings.ReplayInputDisplay = (ReplayInputMode)v;
			CelesteRankedModule.Instance.SaveSettings();
		}));
		// The overlay toggle is offered only when InputOverlayImport reports that the overlay is
		// installed; the setting itself is kept either way.
		if (InputOverlayImport.IsInstalled)
		{
			menu.Add(new TextMenu.OnOff(Dialog.Clean("RANKED_REPLAY_INPUTS_OVERLAY", null), settings.ReplayInputsInOverlay).Change(delegate (bool v)
			{
				settings.ReplayInputsInOverlay = v;
				CelesteRankedModule.Instance.SaveSettings();
			}));
		}

        menu.Add(new TextMenu.Slider(Dialog.Clean("RANKED_SETTING_DISCORD_PRESENCE", null), delegate (int i)
        {
            string dialogKey;

            DiscordPresenceMode discordPresenceMode = (DiscordPresenceMode)i;

            // On and Off get their own labels; any other value gets the Everest label.
            if (discordPresenceMode != DiscordPresenceMode.On)
            {
                if (discordPresenceMode != DiscordPresenceMode.Off)
                    dialogKey = "RANKED_SETTING_DISCORD_PRESENCE_EVEREST";
                else
                    dialogKey = "RANKED_OFF";
            } else
                dialogKey = "RANKED_ON";

            return Dialog.Clean(dialogKey, null);
        }, 0, 2, (int)settings.DiscordPresenceMode).Change(delegate (int v)
        {
            settings.DiscordPresenceMode = (DiscordPresenceMode)v;
            CelesteRankedModule.Instance.SaveSettings();
        }));

        menu.Add(new TextMenu.OnOff(Dialog.Clean("RANKED_SETTING_MUTE_IN_BACKGROUND", null), settings.MuteInBackground).Change(delegate (bool v)
        {
            settings.MuteInBackground = v;
            // Turning the option off calls MuteInBackground.Restore right away, before the save.
            if (!v)
            {
                MuteInBackground.Restore();
            }
            CelesteRankedModule.Instance.SaveSettings();
        }));

        TextMenu.Option<bool> crashReports = new TextMenu.OnOff(Dialog.Clean("RANKED_SETTING_CRASH_REPORTS", null), settings.PlsSendMeYourCrashReports).Change(delegate (bool v)
        {
            settings.PlsSendMeYourCrashReports = v;
            CelesteRankedModule.Instance.SaveSettings();
        });

        menu.Add(crashReports);

        crashReports.AddDescription(menu, Dialog.Clean("RANKED_SETTING_CRASH_REPORTS_DESC", null));

		TextMenu.Button shortcut = new(Dialog.Clean("RANKED_SETTING_CREATE_SHORTCUT", null));
		// The button's label is replaced by the message TryCreate returns, and the sound marks
		// success or failure, so the result stays visible on the button itself.
		shortcut.Pressed(delegate()
		{
			string result;
			Audio.Play((RankedShortcut.TryCreate(out result) ? "event:/ui/main/button_select" : "event:/ui/main/button_invalid"));
			shortcut.Label = result;
		});
		menu.Add(shortcut);

		menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_KEYBOARD_CONFIG", null)).Pressed(() =>
        {
            // The options menu is unfocused so it ignores input while the keybind screen is open;
            // OnClose gives focus back and saves any rebinding.
            menu.Focused = false;
            Scene scene = Engine.Scene;
            var modSettingsMenu = new ModuleSettingsKeyboardConfigUI(CelesteRankedModule.Instance)
            {
                OnClose = () =>
                {
                    menu.Focused = true;
                    CelesteRankedModule.Instance.SaveSettings();
                }
            };
            // Conflict warnings are inserted into the config UI before it is added to the scene.
            KeybindDefaults.InsertConflictWarnings(modSettingsMenu);
            scene.Add(modSettingsMenu);
            // Scene.Add only queues the entity; calling UpdateLists at the end of the frame moves
            // it into the live entity list before the next update.
            scene.OnEndOfFrame += () =>
            {
                scene.Entities.UpdateLists();
            };
        }));
        menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_CONTROLLER_CONFIG", null)).Pressed(() =>
        {
            menu.Focused = false;
            Scene scene = Engine.Scene;
            var modSettingsMenu = new ModuleSettingsButtonConfigUI(CelesteRankedModule.Instance)
            {
                OnClose = () =>
                {
                    menu.Focused = true;
                    CelesteRankedModule.Instance.SaveSettings();
                }
            };
            // Same flow as the keyboard screen, but with the controller version of the conflict
            // warnings.
            KeybindDefaults.InsertControllerConflictWarnings(modSettingsMenu);
            scene.Add(modSettingsMenu);
            scene.OnEndOfFrame += () =>
            {
                scene.Entities.UpdateLists();
            };
        }));
    }

	// options / retry / restart only, hides checkpoints, load level, swap character, assist
	public static void KeepOnlyCoreItems(TextMenu menu, bool keepRetry, bool keepRestartMap = false)
	{
		List<TextMenu.Item> items = menu.Items;
		// Walking from the end lets items be removed without shifting the indices that have not
		// been visited yet.
		for (Int32 i = (items.Count - 1); i >= 0; i--)
		{
			if (items[i] is TextMenu.Header)
			{
				continue;
			}
			// Only buttons have a label here; any other item that is not a header gets null and is
			// removed, because keep requires a label.
			String label = (items[i] as TextMenu.Button)?.Label;
			Boolean keep = label != null && (CorePauseKeys.Any(k => label == Dialog.Clean(k, null)) || (keepRetry && label == Dialog.Clean("menu_pause_retry", null)) || (keepRestartMap && label == Dialog.Clean("menu_pause_restartarea", null)));
			// Skip-cutscene is in the core list but is dropped when keepRetry is false, so
			// keepRetry=false leaves only Resume and Options, plus Restart Area if keepRestartMap
			// is set.
			if (label == Dialog.Clean("menu_pause_skip_cutscene", null) && (!keepRetry))
			{
				keep = false;
			}
			if (!keep)
			{
				menu.Remove(items[i]);
			}
		}
		// Removals can leave Selection past the end of the list or on a removed slot, so it is
		// clamped into the selectable range.
		menu.Selection = Math.Clamp(menu.Selection, menu.FirstPossibleSelection, menu.LastPossibleSelection);
	}

	public static void InsertBeforeOptions(TextMenu menu, TextMenu.Item item)
	{
		// The Options button is found by its localized label; if there is none, the item is
		// appended at the end.
		int options = menu.Items.FindIndex(it => (it as TextMenu.Button)?.Label == Dialog.Clean("menu_pause_options", null));
		if (options >= 0)
		{
			// Inserting at the Options button's own index puts the item directly above Options.
			menu.Insert(options, item);
		}
		else
		{
			menu.Add(item);
		}
	}

	/// ugly fix for the greedy input consumption in the restart api
	public static bool UnpauseBuffered(Level level)
	{
		// A positive unpauseTimer means the level is still in its post-pause delay; once the timer
		// reaches exactly zero, this returns false.
		if (level.unpauseTimer > 0f)
		{
			return true;
		}
		return false;
	}

	// count it on orig's own clock, comparing engine time against update count corrupts unpauseTimer
	public static void TickUnpauseTimer(Level level)
	{
		if (level.unpauseTimer > 0f)
		{
			// The timer drops by unscaled frame time and stops at zero, so 0.01 s left with a
			// 0.0167 s frame becomes 0, not a negative value.
			level.unpauseTimer = Math.Max(0f, level.unpauseTimer - Engine.RawDeltaTime);
		}
	}
}
