using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Lobby;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Match;

/// <summary>Stripped during a match: Save &amp; Quit, Restart Area, Return to Map, Restart the Demo.</summary>
public static class MatchPauseMenu
{
    /// <summary>
    /// Seconds the Forfeit button must be held before its action runs; passed to HoldButton below.
    /// </summary>
    private const float ForfeitHoldSeconds = 3f;

    public static void Load()
    {
        On.Celeste.Level.Pause += OnLevelPause;
        On.Celeste.Level.GiveUp += OnGiveUp;
    }
    public static void Unload()
    {
        On.Celeste.Level.Pause -= OnLevelPause;
        On.Celeste.Level.GiveUp -= OnGiveUp;
    }

	// We run after the original Level.Pause, which queues the menu items into Entities.ToAdd.
	private static void OnLevelPause(On.Celeste.Level.orig_Pause orig, Level self, int startIndex, bool minimal, bool quickReset)
	{
		orig(self, startIndex, minimal, quickReset);
		if (quickReset && !self.PauseMainMenuOpen)
		{
			return; // quick reset without the main pause menu -> no menu to edit
		}
		// The menu was queued this frame, so it is still in ToAdd rather than Entities; the last
		// TextMenu queued is the one orig just built.
		var menu = self.Entities.ToAdd.OfType<TextMenu>().LastOrDefault();
		if (menu != null)
		{
			OnCreatePauseMenuButtons(self, menu, startIndex, minimal);
		}
	}

	// The course-start room while a race can be restarted; null when there is nothing to restart to.
	internal static string? RaceRestartRoom()
	{
		if (ReplayPlayer.IsPlaying) return null;
		if (CelesteRankedModule.Match is { State: MatchState.Active } match
			&& RaceIntegrityGuard.ShouldStripVanillaMenus())
		{
			return match.StartRoomName;
		}
		var lobby = CelesteRankedModule.Lobby;
		if (lobby is { Stage: LobbyFsm.RaceStage.Active, LocalFinished: false })
		{
			return lobby.StartRoomName;
		}
		return null;
	}

	// During a race we take over the "Restart?" confirmation of Restart Area so it restarts
	// the race at its start room, keeping the elapsed time. Outside a race but in a ranked
	// context the confirmation is greyed out.
	private static void OnGiveUp(On.Celeste.Level.orig_GiveUp orig, Level self, int returnIndex, bool restartArea, bool minimal, bool showHint)
	{
		orig(self, returnIndex, restartArea, minimal, showHint);
		if (!restartArea)
		{
			return; // Return to Map
		}
		var menu = self.Entities.ToAdd.OfType<TextMenu>().LastOrDefault();
		string yes = Dialog.Clean("menu_restart_continue");
		// Buttons carry no dialog key, so the confirm button is found by its localized label.
		// Without a match the confirmation is left as vanilla built it.
		TextMenu.Button? yesButton = menu?.Items.OfType<TextMenu.Button>().FirstOrDefault(b => b.Label == yes);
		if (yesButton == null)
		{
			return;
		}
		if (RaceRestartRoom() == null)
		{
			// if not race -> grey it out
			bool adjacent = (RaceIntegrityGuard.ShouldStripVanillaMenus()
							 || CelesteRankedModule.Lobby?.Stage is not (null or LobbyFsm.RaceStage.None));
			if (adjacent)
			{
				yesButton.Disabled = true;
				// Moves the cursor onto the item after the disabled confirm button so the menu
				// doesn't open on a button that can't be used.
				menu!.Selection = menu.IndexOf(yesButton) + 1;
			}
			return;
		}
		yesButton.OnPressed = () =>
		{
			// OnESC closes the open menu before the restart below.
			menu!.OnESC?.Invoke();
			// The restart room is read again on press, because the race can end while the
			// confirmation is open; then the press only closes the menu.
			if (RaceRestartRoom() is { } room)
			{
				RestartMap(self, room);
			}
		};
	}

	// Restart Map's route: a forced death whose DeathAction reloads the session at the course
	// start room, carrying over the time already elapsed.
	private static void RestartMap(Level level, string startRoom)
	{
		var player = level.Tracker.GetEntity<Player>();
		// No restart while dead, after completion or where retry isn't allowed.
		if (player == null || player.Dead || level.Completed || !level.CanRetry) return;
		foreach (var component in level.Tracker.GetComponents<LevelEndingHook>())
		{
			((LevelEndingHook)component).OnEnd?.Invoke();
		}
		// Clear slow motion, distortion and cutscene state first so the forced death and the
		// reload don't carry them over.
		Engine.TimeRate = 1f;
		Distort.GameRate = 1f;
		Distort.Anxiety = 0f;
		level.InCutscene = level.SkippingCutscene = false;
		var body = player.Die(Vector2.Zero, evenIfInvincible: true, registerDeathInStats: true);
		if (body == null)
		{
			Logger.Log(LogLevel.Warn, "CelesteRanked", "[Match] Restart Map: player.Die() returned null, restart did not happen");
			return;
		}
		// Captured before the death plays out; DeathAction runs later, when Session.Time may have
		// moved on.
		long elapsed = level.Session.Time;
		body.DeathAction = () =>
		{
			var session = level.Session.Restart(startRoom);
			session.Time = elapsed;
			// The new session gets its own copy of the current audio state, so music carries
			// across the reload.
			session.Audio = level.Session.Audio.Clone();
			Engine.Scene = new LevelLoader(session);
		};
		level.RetryPlayerCorpse = body;
	}

	// Mod options button, right under the vanilla Options button, opening the ranked mod-options
	// overlay in place (see OuiRankedModOptions.OpenInGame).
	internal static void AddModOptionsUnderOptions(Level level, TextMenu menu, bool minimal)
	{
		if (!OuiRankedModOptions.Available) return;
		var modOptions = new TextMenu.Button(Dialog.Clean("menu_pause_modoptions"));
		modOptions.Pressed(() =>
		{
			// The index is read at press time, because other items may be inserted or removed
			// after this button is created.
			int returnIndex = menu.IndexOf(modOptions);
			// Close the pause menu; the overlay reopens it at this button when it's done.
			menu.RemoveSelf();
			level.PauseMainMenuOpen = false;
			level.Paused = true;
			// Reopen with quickReset off so the full pause menu is rebuilt and passes through this
			// hook again.
			OuiRankedModOptions.OpenInGame(level, () => level.Pause(returnIndex, minimal, quickReset: false));
		});
		// next to "Options" if it's there, else just append the button to the pause menu
		int optionsIndex = menu.Items.FindIndex(it => it is TextMenu.Button b && b.Label == Dialog.Clean("menu_pause_options"));
		if (optionsIndex >= 0)
		{
			menu.Insert(optionsIndex + 1, modOptions);
		}
		else
		{
			menu.Add(modOptions);
		}
	}

	private static readonly string[] RaceFlowStrippedKeys =
	{
        // original ones
		"menu_pause_savequit",   // Save & Quit to Menu
		"menu_pause_restartarea",// Restart Area
		"menu_pause_return",     // Return to Map
		"menu_pause_restartdemo",// Restart Demo
		// colabutils
		"collabutils2_returntolobby", // Return To Lobby
	};
	private static readonly string[] CheatAdjacentStrippedKeys =
	{
		"menu_pause_modoptions", // Mod Options submenu
		"menu_pause_assist",     // Press Assist to open the Assist Mode menu (assist+anxiety flags, etc)
		"menu_pause_variant",    // Press Variant to open Variant Mode menu (confuusion flag..)
		"MODOPTIONS_EXTENDEDVARIANTS_PAUSEMENU_BUTTON" // another submenu for possible 'cheating'
	};

	// Pause menu items kept during a replay-review practice run: Resume, Retry, Skip Cutscene and
	// the Options submenu; Mod Options, Return to Replay and Exit Replay are added after them.
	private static readonly string[] PracticeKeptKeys =
	{
		"menu_pause_resume",        // Resume
		"menu_pause_retry",         // Retry
		"menu_pause_skip_cutscene", // Skip Cutscene
		"menu_pause_options",       // Options submenu
	};
	private static void OnCreatePauseMenuButtons(Level level, TextMenu menu, int startIndex, bool minimal)
	{
		if (ReplayPlayer.InPractice)
		{
			ReplacePracticeMenu(level, menu, startIndex);
			return;
		}

		// Lobby, queue and casual pauses have their own menus.
		if (PauseMenuRouter.IsLobbyPause())
		{
			LobbyPauseMenu.Apply(level, menu, minimal);
			return;
		}
		if (PauseMenuRouter.IsQueuePause(level))
		{
			QueuePauseMenu.Apply(level, menu, minimal);
			return;
		}
		if (CasualMode.Racing)
		{
			CasualPauseMenu.Apply(level, menu, minimal);
			return;
		}

		// Match OR a lobby race -- both lock the pause down.
		bool matchStrip = RaceIntegrityGuard.ShouldStripVanillaMenus();
		// SaveQuit/Restart Map/Return only make sense IN a race (where they're stripped above). ANY other ranked game needs them gone either way.
		bool adjacent = matchStrip || CelesteRankedModule.IsRankedInstance;
		// adjacent is always true when matchStrip is, so this returns only when neither applies.
		if (!matchStrip && !adjacent)
		{
			return; // normal play -- leave vanilla pause untouched
		}
		// Iterate backwards so removing from the live Items list doesn't skip entries.
		List<TextMenu.Item> items = menu.Items;
		// In a restartable race, Restart Area is exempt from stripping because OnGiveUp turns its
		// confirmation into a race restart.
		string restartAreaLabel = RaceRestartRoom() != null ? Dialog.Clean("menu_pause_restartarea") : "";
		for (int i = items.Count - 1; i >= 0; i--)
		{
			if (items[i] is TextMenu.Button btn
				&& btn.Label != restartAreaLabel
				&& ((matchStrip
					&& RaceFlowStrippedKeys.Any(k => btn.Label == Dialog.Clean(k)))
				 || (adjacent
					&& CheatAdjacentStrippedKeys.Any(k => btn.Label == Dialog.Clean(k)))))
			{
				menu.Remove(items[i]);
			}
		}
		// cheat AND save/quit both leave stray SubHeaders behind
		for (int i = items.Count - 1; i >= 0; i--)
		{
			// Untitled SubHeaders act as spacers; with the buttons around them gone they would
			// leave gaps.
			if (items[i] is TextMenu.SubHeader h && h.Title.Length == 0)
			{
				menu.Remove(items[i]);
			}
		}
		if (adjacent)
		{
			// Vanilla Mod Options was stripped as cheat-adjacent; the ranked Mod Options button
			// takes its place.
			AddModOptionsUnderOptions(level, menu, minimal);
		}
		if (!matchStrip)
		{
			return; // lobby-race / ranked-queue pause: cheat-only, gameplay buttons stay vanilla
		}

		MatchFsm? fsm = CelesteRankedModule.Match;
		if (fsm is null || fsm.State != MatchState.Active)
		{
			return; // prerace wait: nothing but these cheat-only prunes applies yet
		}

		menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_CHAT_HISTORY")).Pressed(() =>
		{
			// Closes the pause menu first so the chat history opens over the running level.
			menu.OnCancel?.Invoke();
			MatchChat.OpenChatHistory();
		}));

		switch (fsm.DrawOfferState)
		{
			case DrawOfferState.SentByMe:
				{
					var offered = new TextMenu.Button(Dialog.Clean("RANKED_DRAW_OFFERED_WAITING"));
					offered.Disabled = true;
					menu.Add(offered);
				}
				break;
			case DrawOfferState.ReceivedFromOpponent:
				menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_ACCEPT_DRAW")).Pressed(() =>
				{
					// TryRespondToDraw gates the reply, so a second press sends nothing. The menu
					// closes either way.
					if (fsm.TryRespondToDraw())
					{
						CelesteRankedModule.Client.SendDrawResponse(fsm.MatchId, true);
						fsm.AddSystemMessage("You accepted the draw offer");
					}
					menu.OnCancel?.Invoke();
				}));
				menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_REJECT_DRAW")).Pressed(() =>
				{
					if (fsm.TryRespondToDraw())
					{
						CelesteRankedModule.Client.SendDrawResponse(fsm.MatchId, false);
						fsm.AddSystemMessage("You declined the draw offer");
					}
					menu.OnCancel?.Invoke();
				}));
				break;
			default:
				menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_OFFER_DRAW")).Pressed(() =>
				{
					if (fsm.TryOfferDraw())
					{
						CelesteRankedModule.Client.SendDrawOffer(fsm.MatchId);
						fsm.AddSystemMessage("You offered a draw");
					}
					menu.OnCancel?.Invoke();
				}));
				break;
		}

		menu.Add(new HoldButton(Dialog.Clean("RANKED_FORFEIT"), ForfeitHoldSeconds, () =>
		{
			MatchActions.TryForfeit();
			menu.OnCancel?.Invoke();
		}));
	}

	private static void ReplacePracticeMenu(Level level, TextMenu menu, int startIndex)
	    {
		    // Remove everything but headers and the kept buttons, then add the replay buttons.
		    List<TextMenu.Item> items = menu.Items;
		    for (int i = items.Count - 1; i >= 0; i--)
		    {
			    string? label = (items[i] as TextMenu.Button)?.Label;
			    // Headers always stay; of the buttons, only those whose labels match
			    // PracticeKeptKeys survive.
			    if (items[i] is not TextMenu.Header
				    && !(label != null && PracticeKeptKeys.Any(k => label == Dialog.Clean(k))))
			    {
				    menu.Remove(items[i]);
			    }
		    }
		    AddModOptionsUnderOptions(level, menu, minimal: false);
		    menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_RETURN_TO_REPLAY")).Pressed(() =>
		    {
			    menu.OnCancel?.Invoke();
			    ReplayPlayer.ReturnToReplay(level);
		    }));
		    menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_EXIT_REPLAY")).Pressed(() =>
		    {
			    menu.OnCancel?.Invoke();
			    ReplayPlayer.ExitReplay();
		    }));
		    // The incoming index belongs to a different menu layout, so it is clamped into this
		    // menu's selectable range. An index of 0 or below selects the first selectable item.
		    menu.Selection = startIndex > 0
			    ? Math.Clamp(startIndex, menu.FirstPossibleSelection, menu.LastPossibleSelection)
			    : menu.FirstPossibleSelection;
	    }
}
