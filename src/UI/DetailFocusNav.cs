/*
 * Tracks keyboard/controller focus and mouse actions for a run's detail view: the focused header
 * item, player name or list row, plus the selected row and the scroll offset. Update runs once per
 * frame. It first repairs focus when an item has disappeared, then lets HandleCursor apply wheel
 * scrolling and clicks. Only when no click was handled does it read directional and menu buttons.
 * The caller supplies every action as a delegate, so this class only moves focus and plays sounds.
 * The static draw methods register hitboxes with JournalCursor, and HandleCursor switches on the
 * kinds of those hitboxes when a click arrives.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using static Celeste.Mod.CelesteRanked.UI.JournalBase;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Focus model for a run's detail view: a header with "< Back" on the left
/// and the replay actions on the right, an optional pair of player names,
/// and the row list below. Selection and scroll survive a rebuild.
/// </summary>
public sealed class DetailFocusNav
{
	public enum Focus { Back, Watch, Download, List, PlayerLeft, PlayerRight }

	/// <summary>
	/// Also used by AvatarView to highlight its link.
	/// </summary>
	public static readonly Color HighlightColor = new(0.85f, 0.65f, 0.1f);

	public Focus Current { get; private set; }

	public int SelectedIndex { get; private set; }

	/// <summary>
	/// Fractional row offset of the first visible row; ClampScrollForRender truncates it to an
	/// index.
	/// </summary>
	public float Scroll { get; private set; }

	/// <summary>
	/// When set, button presses are read through RawMenuInput instead of
	/// the buttons' own Pressed state.
	/// </summary>
	public bool RawInput { get; set; }

	private bool Pressed(VirtualButton button) =>
		RawInput ? RawMenuInput.Pressed(button) : button.Pressed;

	/// <summary>
	/// Held up/down steps through rows via repeat, while single-step actions use Pressed only.
	/// </summary>
	private bool PressedOrRepeating(VirtualButton button) =>
		RawInput ? RawMenuInput.PressedOrRepeating(button) : button.Pressed || button.Repeating;

	/// <summary>
	/// Returns focus to "&lt; Back" with the first row selected and the list scrolled to the top.
	/// </summary>
	public void Reset()
	{
		Current = Focus.Back;
		SelectedIndex = 0;
		Scroll = 0;
	}

	public bool IsRowSelected(int i) => Current == Focus.List && i == SelectedIndex;

	public void ForceFocus(Focus f) => Current = f;

	/// <summary>
	/// Example: 10 rows with 4 visible gives a maximum of 6, so Scroll 8 becomes 6. With fewer rows
	/// than visible, the maximum is 0.
	/// </summary>
	public int ClampScrollForRender(int rowCount, int visibleRows)
	{
		int maxScroll = Math.Max(0, rowCount - visibleRows);
		Scroll = Math.Max(0f, Math.Min(Scroll, maxScroll));
		return (int)Scroll;
	}

	/// <summary>Wheel up (positive) → move selection up; down is inverted. Returns whether selection or focus changed.</summary>
	public bool ScrollBy(int wheel, int rowCount, int visibleRows)
	{
		if (wheel == 0 || rowCount == 0) return false;
		// Example: wheel +1 at index 3 selects 2; wheel -2 at index 9 of 10 rows clamps to 9.
		// Moving focus from the header into the list counts as a change even when the index stays
		// the same.
		int next = Math.Clamp(SelectedIndex - wheel, 0, rowCount - 1);
		if (next == SelectedIndex && Current == Focus.List) return false;
		SelectedIndex = next;
		Current = Focus.List;
		EnsureVisible(visibleRows);
		return true;
	}

	private void EnsureVisible(int visibleRows)
	{
		// Scrolls the least needed. Example: 5 visible rows, Scroll 0, selected row 6: 6 > 4, so
		// Scroll becomes 2 and rows 2–6 are shown.
		if (SelectedIndex < Scroll) Scroll = SelectedIndex;
		else if (SelectedIndex > Scroll + visibleRows - 1f) Scroll = SelectedIndex - visibleRows + 1;
	}

	/// <summary>
	/// One frame of header/list navigation. "< Back" is always reachable,
	/// "Watch Replay" only when <paramref name="watchReachable"/>; right
	/// chains Back -> Watch -> Download, then the right column. Down goes to
	/// the player names when there are any, otherwise to the list.
	/// </summary>
	public void Update(int rowCount, bool hasWatch, bool watchReachable,
		bool hasDownload, bool downloadReachable, int visibleRows,
		Action onBack, Action onWatch, Action onDownload, Action<int> onConfirmRow, Action enterRightColumn, Action<int> onOpenPlayer = null)
	{
		// null means no player column.
		bool hasPlayerColumn = onOpenPlayer != null;
		// Focus on an action that no longer exists falls back: Download goes to Watch or Back,
		// Watch goes to Back, and a player name goes to Back when there is no player column.
		if (Current == Focus.Download && !hasDownload) Current = hasWatch ? Focus.Watch : Focus.Back;
		if (Current == Focus.Watch && !hasWatch) Current = Focus.Back;
		if (!hasPlayerColumn && Current is Focus.PlayerLeft or Focus.PlayerRight) Current = Focus.Back;
		// A handled click ends the frame, so button presses in the same frame are not also
		// applied.
		if (HandleCursor(rowCount, visibleRows, onBack, onWatch, onDownload, onConfirmRow, onOpenPlayer)) return;

		if (Current is Focus.PlayerLeft or Focus.PlayerRight)
		{
			UpdatePlayers(rowCount, hasWatch && watchReachable, visibleRows, onBack, enterRightColumn, onOpenPlayer);
			return;
		}
		if (Current == Focus.List)
		{
			// Up on the first row leaves the list for the left player name, or for Back when there
			// is no player column.
			if (PressedOrRepeating(Input.MenuUp))
			{
				if (SelectedIndex > 0)
				{
					SelectedIndex--;
					Audio.Play(SFX.ui_main_rollover_up);
					EnsureVisible(visibleRows);
				}
				else
				{
					Current = hasPlayerColumn ? Focus.PlayerLeft : Focus.Back;
					Audio.Play(SFX.ui_main_rollover_up);
				}
				return;
			}
			if (PressedOrRepeating(Input.MenuDown) && SelectedIndex < rowCount - 1)
			{
				SelectedIndex++;
				Audio.Play(SFX.ui_main_rollover_down);
				EnsureVisible(visibleRows);
				return;
			}
			if (Pressed(Input.MenuRight))
			{
				enterRightColumn();
				return;
			}
			if (Pressed(Input.MenuCancel))
			{
				Input.MenuCancel.ConsumePress();
				Audio.Play(SFX.ui_main_button_back);
				onBack();
				return;
			}
			// Guarded because SelectedIndex is 0 even when the list is empty.
			if (Pressed(Input.MenuConfirm) && rowCount > 0)
			{
				onConfirmRow(SelectedIndex);
				return;
			}
		}
		else
		{
			// Left steps back along the header; on Back itself it triggers the back action.
			if (Pressed(Input.MenuLeft))
			{
				if (Current == Focus.Download)
				{
					Current = Focus.Watch;
					Audio.Play(SFX.ui_main_rollover_up);
				}
				else if (Current == Focus.Watch)
				{
					Current = Focus.Back;
					Audio.Play(SFX.ui_main_rollover_up);
				}
				else
				{
					Audio.Play(SFX.ui_main_button_back);
					onBack();
				}
				return;
			}
			if (Pressed(Input.MenuRight))
			{
				// Chain Back -> Watch -> Download, then the right column.
				if (Current == Focus.Back && hasWatch && watchReachable) { Current = Focus.Watch; Audio.Play(SFX.ui_main_rollover_down); }
				else if (Current == Focus.Watch && hasDownload && downloadReachable) { Current = Focus.Download; Audio.Play(SFX.ui_main_rollover_down); }
				else enterRightColumn();
				return;
			}
			// Down goes to the player name below the current item: Back leads to the left name,
			// Watch or Download to the right. The player column takes precedence over the list.
			if (Pressed(Input.MenuDown) && hasPlayerColumn)
			{
				Current = Current == Focus.Back ? Focus.PlayerLeft : Focus.PlayerRight;
				Audio.Play(SFX.ui_main_rollover_down);
				return;
			}
			// With no rows and no player column, down does nothing.
			if (Pressed(Input.MenuDown) && rowCount > 0)
			{
				EnterList(rowCount, visibleRows);
				return;
			}
			if (Pressed(Input.MenuCancel))
			{
				Input.MenuCancel.ConsumePress();
				Audio.Play(SFX.ui_main_button_back);
				onBack();
				return;
			}
			if (Pressed(Input.MenuConfirm))
			{
				if (Current == Focus.Back) { Audio.Play(SFX.ui_main_button_back); onBack(); }
				else if (Current == Focus.Watch) onWatch();
				else if (Current == Focus.Download) onDownload();
				return;
			}
		}
	}

	private void EnterList(int rowCount, int visibleRows)
	{
		Current = Focus.List;
		// Selects the first visible row, e.g. Scroll 3.0 selects row 3. Math.Clamp throws when
		// rowCount - 1 < 0, and both callers check rowCount > 0 first.
		SelectedIndex = Math.Clamp((int)Scroll, 0, rowCount - 1);
		Audio.Play(SFX.ui_main_rollover_down);
		EnsureVisible(visibleRows);
	}

	private void UpdatePlayers(int rowCount, bool watchUsable, int visibleRows,
		Action onBack, Action enterRightColumn, Action<int> onOpenPlayer)
	{
		bool left = Current == Focus.PlayerLeft;
		if (Pressed(Input.MenuUp))
		{
			// Up from the left name goes to Back; from the right name it goes to Watch when Watch
			// is usable, otherwise Back.
			Current = left || !watchUsable ? Focus.Back : Focus.Watch;
			Audio.Play(SFX.ui_main_rollover_up);
		}
		else if (Pressed(Input.MenuDown) && rowCount > 0)
		{
			EnterList(rowCount, visibleRows);
		}
		else if (Pressed(Input.MenuRight))
		{
			if (left)
			{
				Current = Focus.PlayerRight;
				Audio.Play(SFX.ui_main_rollover_down);
			}
			else
			{
				enterRightColumn();
			}
		}
		else if (Pressed(Input.MenuLeft) && !left)
		{
			Current = Focus.PlayerLeft;
			Audio.Play(SFX.ui_main_rollover_up);
		}
		else if (Pressed(Input.MenuCancel))
		{
			Input.MenuCancel.ConsumePress();
			Audio.Play(SFX.ui_main_button_back);
			onBack();
		}
		else if (Pressed(Input.MenuConfirm))
		{
			Audio.Play(SFX.ui_main_button_select);
			// 0 is left and 1 is right, matching the index DrawPlayerName tags its hitbox with.
			onOpenPlayer(left ? 0 : 1);
		}
	}

	/// <summary>
	/// A player name, placed at <paramref name="position"/> with
	/// <paramref name="justify"/>, highlighted when focused or hovered.
	/// <paramref name="index"/> is its journal-cursor tag (0 = left, 1 = right).
	/// </summary>
	public static void DrawPlayerName(string name, Vector2 position, Vector2 justify,
		float scale, Color color, bool focused, int index, float a)
	{
		Vector2 size = ActiveFont.Measure(name) * scale;
		// Subtracting size × justify gives the text's top-left corner; for example, justify (1,0)
		// makes the box end at position.X.
		Rectangle hitbox = Padded(position.X - size.X * justify.X, position.Y - size.Y * justify.Y, size.X, size.Y);
		JournalCursor.AddPage(hitbox, JournalCursor.Kind.DetailPlayer, index);
		bool highlight = focused || JournalCursor.HoverPage(hitbox);
		// Focus enlarges the text through SelScale; hover changes only the color.
		ActiveFont.Draw(name, position, justify, Vector2.One * scale * OuiRankedJournal.SelScale(focused), (highlight ? HighlightColor : color) * a);
	}

	/// <summary>
	/// The header row: "< Back" at the left and, when the run has a replay,
	/// the replay action right-aligned at <paramref name="tableRight"/>. With
	/// a download available, arrows switch between watching and downloading.
	/// </summary>
	public static void DrawHeader(float x, float y, float tableRight, float a, Focus current, bool hasWatch, bool hasDownload = false, string busyLabel = null)
	{
		bool back = current == Focus.Back;
		DrawBack(x, y, a, back, JournalCursor.Kind.DetailBack);
		// Without a replay, only "< Back" is drawn and registered.
		if (!hasWatch) return;

		bool downloadOn = hasDownload && current == Focus.Download;
		bool focused = current == Focus.Watch || current == Focus.Download;
		// The arrows are drawn at 60% strength unless Watch or Download has focus, and a hovered
		// arrow turns to the highlight color.
		Color ArrowColor(Rectangle r) => (JournalCursor.HoverPage(r) ? HighlightColor : OuiRankedJournal.LbInkSoft) * a * (focused ? 1f : 0.6f);

		// A busy label replaces the action's text.
		string text = busyLabel ?? (downloadOn ? "Download Replay" : "Watch Replay");
		float textHeight = ActiveFont.Measure(text).Y * 0.5f;
		// The width is fixed to the wider label at focused scale, so hitboxes and arrows do not
		// shift when the label or the focus changes.
		float textWidth = Math.Max(ActiveFont.Measure("Watch Replay").X, ActiveFont.Measure("Download Replay").X) * 0.5f * OuiRankedJournal.SelScale(true);
		if (!hasDownload)
		{
			Rectangle watchOnlyHitbox = Padded(tableRight - textWidth, y, textWidth, textHeight);
			JournalCursor.AddPage(watchOnlyHitbox, JournalCursor.Kind.DetailWatch, 0);
			ActiveFont.Draw(text, new Vector2(tableRight, y), new Vector2(1f, 0f), Vector2.One * 0.5f * OuiRankedJournal.SelScale(focused), (focused || JournalCursor.HoverPage(watchOnlyHitbox) ? HighlightColor : OuiRankedJournal.LbInkSoft) * a);
			return;
		}
		float arrowWidth = ActiveFont.Measure(">").X * 0.5f;
		// Laid out leftward from tableRight as arrow, 20 gap, text, 20 gap, arrow. Example:
		// arrowWidth 10 and textWidth 100 give leftX = tableRight-160, textX = tableRight-130,
		// rightX = tableRight-10.
		float leftX = tableRight - (arrowWidth + 20f + textWidth + 20f + arrowWidth);
		float textX = leftX + arrowWidth + 20f;
		float rightX = textX + textWidth + 20f;
		Rectangle leftHitbox = Padded(leftX, y, arrowWidth, textHeight);
		Rectangle watchHitbox = Padded(textX, y, textWidth, textHeight);
		Rectangle rightHitbox = Padded(rightX, y, arrowWidth, textHeight);
		JournalCursor.AddPage(leftHitbox, JournalCursor.Kind.DetailWatchPrev, 0);
		JournalCursor.AddPage(watchHitbox, JournalCursor.Kind.DetailWatch, 0);
		JournalCursor.AddPage(rightHitbox, JournalCursor.Kind.DetailWatchNext, 0);
		ActiveFont.Draw("<", new Vector2(leftX, y), Vector2.Zero, Vector2.One * 0.5f, ArrowColor(leftHitbox));
		ActiveFont.Draw(">", new Vector2(rightX, y), Vector2.Zero, Vector2.One * 0.5f, ArrowColor(rightHitbox));
		ActiveFont.Draw(text, new Vector2(textX + textWidth / 2f, y), new Vector2(0.5f, 0f), Vector2.One * 0.5f * OuiRankedJournal.SelScale(focused), (focused || JournalCursor.HoverPage(watchHitbox) ? HighlightColor : OuiRankedJournal.LbInkSoft) * a);
	}

	// Hit rects padded 8px sideways and 6px vertically.
	private static Rectangle Padded(float x, float y, float w, float h) =>
		new((int)(x - 8), (int)(y - 6), (int)(w + 16), (int)(h + 12));

	// The wheel scrolls the list view; a click runs the action under the
	// cursor. Returns whether a click was handled.
	public bool HandleCursor(int rowCount, int visibleRows, Action onBack, Action onWatch, Action onDownload, Action<int> onConfirmRow, Action<int> onOpenPlayer = null)
	{
		int wheel = JournalCursor.WheelDelta;
		// The wheel moves only Scroll, not the selection, and only when the rows overflow. A
		// positive wheel value scrolls up.
		if (wheel != 0 && rowCount > visibleRows)
		{
			Scroll = Math.Max(0f, Math.Min(Scroll - wheel, rowCount - visibleRows));
			Audio.Play(wheel > 0 ? SFX.ui_main_rollover_up : SFX.ui_main_rollover_down);
		}
		if (!JournalCursor.TryClick(out var kind, out int index)) return false;
		switch (kind)
		{
			case JournalCursor.Kind.DetailBack:
				Audio.Play(SFX.ui_main_button_back);
				onBack();
				return true;
			case JournalCursor.Kind.DetailWatch:
				Audio.Play(SFX.ui_main_button_select);
				// A click runs whichever action the header currently shows.
				if (Current == Focus.Download) onDownload();
				else onWatch();
				return true;
			case JournalCursor.Kind.DetailWatchPrev or JournalCursor.Kind.DetailWatchNext:
				Audio.Play(SFX.ui_main_rollover_down);
				// Either arrow toggles between the two actions: from Download to Watch, and from
				// any other focus to Download.
				Current = Current == Focus.Download ? Focus.Watch : Focus.Download;
				return true;
			// With no player callback, the click falls to default and is reported as unhandled.
			case JournalCursor.Kind.DetailPlayer when onOpenPlayer != null:
				Current = index == 0 ? Focus.PlayerLeft : Focus.PlayerRight;
				Audio.Play(SFX.ui_main_button_select);
				onOpenPlayer(index);
				return true;
			case JournalCursor.Kind.LobbyDetailRow:
				// A click on an out-of-range row is swallowed as handled and runs no action.
				if (index < 0 || index >= rowCount) return true;
				Current = Focus.List;
				SelectedIndex = index;
				Audio.Play(SFX.ui_main_button_select);
				onConfirmRow(index);
				return true;
			default:
				return false;
		}
	}
}
