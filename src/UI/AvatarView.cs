/*
 * Shows a player's portrait full-page with its credit beneath it, and handles input while it is
 * open. Open stores the portrait and credit and clears link focus. Update returns false while
 * closed; while open it checks clicks, then cancel, up/down focus and confirm, and returns true.
 * Render stacks the back button, portrait, title, optional byline and optional link downward from
 * the given y.
 */
using Microsoft.Xna.Framework;
using static Celeste.Mod.CelesteRanked.UI.JournalBase;
using Monocle;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Title, byline and optional link shown beneath an avatar in the full-page
/// avatar view. Without a custom avatar the vanilla Madeline credit is used.
/// </summary>
internal sealed record AvatarCredit(string Title, string By, string Url)
{
	/// <summary>
	/// A null avatar yields the shared Vanilla credit. A missing title becomes "Custom avatar". A
	/// missing creator leaves By null, so Render skips the byline. A null Url hides the link.
	/// </summary>
	public static AvatarCredit From(ProfileAvatar avatar) =>
		avatar == null ? Vanilla : new(
			avatar.CreditTitle ?? "Custom avatar",
			avatar.CreditBy == null ? null : $"by {avatar.CreditBy}",
			avatar.CreditUrl);

	public static readonly AvatarCredit Vanilla = new("Madeline", "from Celeste", "https://www.celestegame.com");
}

internal sealed class AvatarView
{
	private PlayerPortrait _portrait;
	/// <summary>
	/// Starts as Vanilla so HasLink can be read before the first Open.
	/// </summary>
	private AvatarCredit _credit = AvatarCredit.Vanilla;
	/// <summary>
	/// True when the link, not the back button, has focus; Render highlights back with the inverse.
	/// </summary>
	private bool _linkFocused;
	private const float AvatarSize = 340f;

	public bool IsOpen { get; private set; }
	private bool HasLink => _credit.Url != null;

	public void Open(PlayerPortrait portrait, AvatarCredit credit)
	{
		IsOpen = true;
		_portrait = portrait;
		_credit = credit;
		_linkFocused = false;
	}

	public void Close()
	{
		IsOpen = false;
		// Only the portrait is dropped; _credit keeps its last value.
		_portrait = null;
	}

	public bool Update()
	{
		if (!IsOpen) return false;
		// A click on the link kind while there is no link matches neither case and falls through
		// to the key checks below.
		if (JournalCursor.TryClick(out var kind, out _))
		{
			switch (kind)
			{
				case JournalCursor.Kind.AvatarBack:
					Back();
					return true;
				case JournalCursor.Kind.AvatarLink when HasLink:
					_linkFocused = true;
					OpenLink();
					return true;
			}
		}

		if (Input.MenuCancel.Pressed)
		{
			Input.MenuCancel.ConsumePress();
			Back();
			return true;
		}

		// With no link there is nothing below the portrait to focus ('A' just
		// closes, above); up/down would only toggle focus onto an absent link.
		if (HasLink)
		{
			if (Input.MenuDown.Pressed && !_linkFocused)
			{
				Audio.Play(SFX.ui_main_rollover_down);
				_linkFocused = true;
			}
			else if (Input.MenuUp.Pressed && _linkFocused)
			{
				Audio.Play(SFX.ui_main_rollover_up);
				_linkFocused = false;
			}
		}

		if (Input.MenuConfirm.Pressed)
		{
			if (_linkFocused) OpenLink();
			else Back();
		}

		// Returns true whenever open, even with no input, so the caller treats the view as owning
		// input.
		return true;
	}

	private void Back()
	{
		Audio.Play(SFX.ui_main_button_back);
		Close();
	}

	private void OpenLink()
	{
		// Plays the select sound when WebLink.TryOpen reports success, and the invalid sound
		// otherwise.
		Audio.Play(WebLink.TryOpen(_credit.Url) ? SFX.ui_main_button_select : SFX.ui_main_button_invalid);
	}

	public void Render(float a, float x, float y, float width)
	{
		if (!IsOpen) return;
		DrawBack(x, y, a, !_linkFocused, JournalCursor.Kind.AvatarBack);

		float cx = x + width / 2f;
		float size = AvatarSize;
		// Layout worked from the incoming y: portrait at y+70, title at y+440, byline at y+492,
		// link at y+536, or at y+492 when there is no byline.
		y += 70f;
		_portrait?.Render(cx - size / 2f, y, size, Ink * 0.12f, a);
		y += size + 30f;
		DrawTextCentered(_credit.Title, cx, y, 0.6f, Ink, a);
		y += 52f;
		if (_credit.By != null)
		{
			DrawTextCentered(_credit.By, cx, y, 0.4f, InkSoft, a);
			y += 44f;
		}

		if (HasLink) RenderLink(cx, y, a);
	}

	private void RenderLink(float centerX, float y, float a)
	{
		string text = WebLink.Label(_credit.Url);
		float scale = 0.36f;
		Vector2 size = ActiveFont.Measure(text) * scale;
		// Padded 8 px on each side and 4 px vertically, then tagged AvatarLink, the kind Update
		// reacts to on click.
		var hitbox = new Rectangle((int)(centerX - size.X / 2f - 8f), (int)(y - 4f), (int)(size.X + 16f), (int)(size.Y + 8f));
		JournalCursor.AddPage(hitbox, JournalCursor.Kind.AvatarLink, 0);
		bool highlight = _linkFocused || JournalCursor.HoverPage(hitbox);
		Color color = highlight ? DetailFocusNav.HighlightColor : InkSoft;
		DrawTextCentered(text, centerX, y, 0.36f, color, a);
		// The underline is 2 px tall, placed 4 px above the text's bottom, in the same color as
		// the text.
		Draw.Rect(centerX - size.X / 2f, y + size.Y - 4f, size.X, 2f, color * a);
	}
}
