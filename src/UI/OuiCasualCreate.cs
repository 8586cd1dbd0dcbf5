/*
 * Builds the casual-mode setup screen, where the player picks tier, sub-tier, dash count and
 * excluded maps and then starts a run. Each option writes straight into Match.CasualMode and
 * clears any stale generation error. While the screen is shown, Update passes the current settings
 * to Lobby.MapPoolCheck every frame. It re-syncs the labels and the start button when the check's
 * revision or the run state changes. Render dims the overworld and writes a status line and the
 * last run's result below the menu.
 */
using System;
using System.Collections;
using Celeste;
using Celeste.Mod.CelesteRanked.Generation;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public class OuiCasualCreate : Oui
{
	private TextMenu _menu;
	private TextMenu.Button _mapPoolButton;
	private TextMenu.Button _startButton;
	/// <summary>
	/// The InRun value the labels were last synced with, so Update can tell when a run starts or
	/// ends.
	/// </summary>
	private bool _shownGenerating;
	/// <summary>
	/// Starts at -1 so the first Update re-syncs unless the check's revision is also -1.
	/// </summary>
	private int _mapPoolRevision = -1;

	public override IEnumerator Enter(Oui from)
	{
		_menu = BuildMenu();
		// Runs after _menu is assigned, since SyncVisibility does nothing while _menu is null.
		SyncVisibility();
		Scene.Add(_menu);
		Visible = true;
		_menu.Alpha = 0f;
		// OuiFade.In sets focus only once the fade completes, so input is ignored while the menu
		// is still appearing.
		_menu.Focused = false;
		yield return OuiFade.In(_menu);
	}

	public override IEnumerator Leave(Oui next)
	{
		yield return OuiFade.Out(_menu);
		Visible = false;
		_menu?.RemoveSelf();
		// A null menu makes Update, Render and SyncVisibility return early.
		_menu = null;
	}

	public override void Update()
	{
		base.Update();
		if (!Visible || _menu == null)
		{
			return;
		}
		// ToArray passes a snapshot of the exclusion list, not the live list.
		Lobby.MapPoolCheck.EnsureFor(Match.CasualMode.Tier, Match.CasualMode.SubTier, Match.CasualMode.Dashes, Match.CasualMode.Berries, Match.CasualMode.ExcludedMaps.ToArray());
		if (_mapPoolRevision != Lobby.MapPoolCheck.Revision)
		{
			_mapPoolRevision = Lobby.MapPoolCheck.Revision;
			SyncVisibility();
		}
		if (_shownGenerating != Match.CasualMode.InRun)
		{
			SyncVisibility();
		}
	}

	private static string StatusMessage()
	{
		if (Match.CasualMode.GenerationError != null)
		{
			return Match.CasualMode.GenerationError;
		}
		// When the check has finished, Problem is shown, and a null Problem means no status line
		// at all.
		if (!Lobby.MapPoolCheck.Checking)
		{
			return Lobby.MapPoolCheck.Problem;
		}
		return "Checking map pool...";
	}

	public override void Render()
	{
		if (!Visible || _menu == null)
		{
			return;
		}
		float a = Math.Clamp(_menu.Alpha, 0f, 1f);
		// The backdrop is scaled by the menu's alpha, so it fades together with the menu.
		Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.55f * a);
		base.Render();
		// For a menu centred at 540 with height 600, this gives 540 + 300 + 30 = 870; the cap of
		// 970 keeps the text on the 1080-pixel screen.
		float y = Math.Min(_menu.Position.Y + _menu.Height / 2f + 30f, 970f);
		string message = StatusMessage();
		if (message != null)
		{
			ActiveFont.DrawOutline(message, new Vector2(960f, y), new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.OrangeRed * a, 1.5f, Color.Black * 0.6f * a);
			y += 40f;
		}
		// Item1 is the run time and Item2 the death count.
		if (Match.CasualMode.LastFinish is var finish && finish != null)
		{
			ActiveFont.DrawOutline($"Last run: {TimeFormat.Run(finish.Value.Item1)}, {finish.Value.Item2} deaths", new Vector2(960f, y), new Vector2(0.5f, 0f), Vector2.One * 0.42f, Color.White * 0.8f * a, 1.5f, Color.Black * 0.6f * a);
		}
	}

	private TextMenu BuildMenu()
	{
		var menu = new TextMenu();
		menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_CASUAL_MODE")));
		var tier = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_TIER"));
		foreach (string name in new[] { "Berry", "Bronze", "Silver", "Gold", "Platinum" })
		{
			// The third argument pre-selects the option matching the current setting.
			tier.Add(name, name, name == Match.CasualMode.Tier);
		}
		tier.Change(v =>
		{
			Match.CasualMode.Tier = v;
			ClearError();
		});
		menu.Add(tier);
		var subTier = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_SUBTIER"));
		foreach (string s in new[] { "1", "2", "3" })
		{
			subTier.Add(Dialog.Clean("RANKED_LOBBY_SUBTIER_" + s.ToUpperInvariant()), s, s == Match.CasualMode.SubTier);
		}
		subTier.Change(v =>
		{
			Match.CasualMode.SubTier = v;
			ClearError();
		});
		menu.Add(subTier);
		var dashes = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_DASHES"));
		dashes.Add(Dialog.Clean("RANKED_LOBBY_DASHES_ZERO"), "Zero", Match.CasualMode.Dashes == "Zero");
		dashes.Add(Dialog.Clean("RANKED_LOBBY_DASHES_ONE"), "One", Match.CasualMode.Dashes == "One");
		dashes.Add(Dialog.Clean("RANKED_LOBBY_DASHES_TWO"), "Two", Match.CasualMode.Dashes == "Two");
		dashes.Change(v =>
		{
			Match.CasualMode.Dashes = v;
			ClearError();
		});
		menu.Add(dashes);
		_mapPoolButton = new TextMenu.Button(MapPoolLabel()) { AlwaysCenter = true };
		_mapPoolButton.Pressed(() => MapPoolMenu.Open(menu, MapPoolMenuMode.Lobby, Match.CasualMode.ExcludedMaps, excluded =>
		{
			// Replaces the list's contents in place, keeping the same list object that MapPoolMenu
			// and MapPoolLabel read.
			Match.CasualMode.ExcludedMaps.Clear();
			Match.CasualMode.ExcludedMaps.AddRange(excluded);
			ClearError();
			SyncVisibility();
		}));
		menu.Add(_mapPoolButton);
		_startButton = new TextMenu.Button(Dialog.Clean("RANKED_CASUAL_START")) { AlwaysCenter = true };
		_startButton.Pressed(OnStart);
		menu.Add(_startButton);
		menu.OnCancel = () =>
		{
			Audio.Play("event:/ui/main/button_back");
			Match.CasualMode.CancelGeneration();
			Overworld.Goto<OuiRanked>();
		};
		// Pause behaves exactly like cancel.
		menu.OnPause = menu.OnCancel;
		return menu;
	}

	private static string MapPoolLabel()
	{
		(int enabled, int pool) = MapPools.CountEnabled(Match.CasualMode.ExcludedMaps);
		return $"{Dialog.Clean("RANKED_SETTING_MAP_POOL")}: {enabled}/{pool}";
	}

	// A changed setting makes an earlier generation error stale
	private void ClearError()
	{
		if (Match.CasualMode.GenerationError == null)
		{
			return;
		}
		Match.CasualMode.ClearGenerationError();
		SyncVisibility();
	}

	private void OnStart()
	{
		// Because of short-circuiting, Start is not called while the pool check blocks creation.
		if (Lobby.MapPoolCheck.BlocksCreate || !Match.CasualMode.Start())
		{
			Audio.Play("event:/ui/main/button_invalid");
			return;
		}
		Audio.Play("event:/ui/main/button_select");
		SyncVisibility();
	}

	private void SyncVisibility()
	{
		if (_menu == null)
		{
			return;
		}
		_shownGenerating = Match.CasualMode.InRun;
		_mapPoolButton.Label = MapPoolLabel();
		_startButton.Label = Dialog.Clean(Match.CasualMode.InRun ? "RANKED_CASUAL_GENERATING" : "RANKED_CASUAL_START");
		// The button stays disabled during a run and while the pool check blocks creation.
		_startButton.Disabled = Match.CasualMode.InRun || Lobby.MapPoolCheck.BlocksCreate;
		// Labels may have changed length, so the menu is resized.
		_menu.RecalculateSize();
	}
}
