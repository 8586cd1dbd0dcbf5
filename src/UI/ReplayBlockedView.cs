/*
 * Holds and draws the journal page that explains why a replay cannot be watched, listing the
 * reasons, any missing mod names and an optional action that fires on a long confirm hold. Open
 * fills the lists and resets focus and hold progress. Each frame the host calls Update, which
 * returns true while the page is open, and Render to draw it. Cancel, the back control, or confirm
 * while back is focused all close the page through Back. Focus starts on the action when one is
 * given.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

// The "can't watch this replay" journal page: the blocked reasons, any missing
// mod names, and an optional hold-to-confirm action.
internal sealed class ReplayBlockedView
{
    private readonly List<string> _reasons = [];
    private readonly List<string> _missing = [];
    private string? _actionLabel;
    private Action? _action;
    private bool _actionFocused;
    /// <summary>
    /// Seconds of confirm held so far, advanced by HoldButton.TickHold. Render divides it by
    /// HoldSeconds for the bar fill, so 1 second held draws the bar half full.
    /// </summary>
    private float _hold;
    /// <summary>
    /// When set, presses and holds are read through RawMenuInput instead of the button's own
    /// Pressed and Check.
    /// </summary>
    public bool RawInput { get; set; }
    private const float HoldSeconds = 2f;

    public bool IsOpen { get; private set; }

    public void Open(IEnumerable<string> reasons, IEnumerable<string>? missingMods = null, string? actionLabel = null, Action? action = null)
    {
        IsOpen = true;
        _reasons.Clear();
        _reasons.AddRange(reasons);
        _missing.Clear();
        if (missingMods != null) _missing.AddRange(missingMods);
        _actionLabel = actionLabel;
        _action = action;
        // Without an action there is nothing to focus, so confirm falls through to closing the
        // page.
        _actionFocused = action != null;
        _hold = 0f;
    }

    /// <summary>
    /// Clearing the action makes Update and Render treat the page as having no action until the
    /// next Open.
    /// </summary>
    public void Close() { IsOpen = false; _action = null; _hold = 0f; }

    private bool Pressed(VirtualButton b) => RawInput ? RawMenuInput.Pressed(b) : b.Pressed;
    private bool Held(VirtualButton b) => RawInput ? RawMenuInput.Check(b) : b.Check;

    public bool Update()
    {
        if (!IsOpen) return false;
        if (JournalCursor.TryClick(out JournalCursor.Kind got, out _))
        {
            if (got == JournalCursor.Kind.BlockedBack) { Back(); return true; }
            if (got == JournalCursor.Kind.BlockedAction && _action != null) _actionFocused = true;
        }
        // The press is consumed so other menu code does not see this cancel again after the page
        // closes.
        if (Pressed(Input.MenuCancel)) { Input.MenuCancel.ConsumePress(); Back(); return true; }
        // Left moves focus to back and right moves it to the action. Both only apply when an
        // action exists.
        if (_action != null && Pressed(Input.MenuLeft) && _actionFocused) { Audio.Play(SFX.ui_main_roll_up); _actionFocused = false; }
        else if (_action != null && Pressed(Input.MenuRight) && !_actionFocused) { Audio.Play(SFX.ui_main_roll_down); _actionFocused = true; }

        if (!_actionFocused)
        {
            if (Pressed(Input.MenuConfirm)) Back();
            return true;
        }

        // Holding confirm builds progress only while the action is focused. The action runs when
        // TickHold reports that the full hold is reached.
        if (HoldButton.TickHold(ref _hold, Held(Input.MenuConfirm), HoldSeconds))
        {
            Audio.Play(SFX.ui_main_button_select);
            _action?.Invoke();
        }
        return true;
    }

    private void Back() { Audio.Play(SFX.ui_main_button_back); Close(); }

    public void Render(float a, float x, float y, float width)
    {
        if (!IsOpen) return;
        float rightX = x + width;
        JournalBase.DrawDetailHeader(x, y, rightX, a, _action != null ? _actionLabel : null,
            !_actionFocused, _actionFocused, JournalCursor.Kind.BlockedBack, JournalCursor.Kind.BlockedAction, true);
        if (_action != null) HoldButton.DrawBar(rightX - 200f, y + 42f,
            200f, _hold / HoldSeconds, DetailFocusNav.HighlightColor, a);

        y += 60f;
        ActiveFont.Draw("Can't watch this replay", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.55f, JournalBase.Ink * a);
        y += 58f;
        foreach (string reason in _reasons)
        {
            JournalBase.DrawLines(JournalBase.WrapLines(reason, width, 0.38f), x, ref y, 0.38f, JournalBase.InkSoft * a, 34f);
            // Adds a 10-pixel gap after each wrapped reason before the next block is drawn.
            y += 10f;
        }
        if (_missing.Count > 0)
        {
            ActiveFont.Draw("Missing mods:", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.38f, JournalBase.InkSoft * a);
            y += 36f;
            foreach (string mod in _missing)
            {
                ActiveFont.Draw(mod, new Vector2(x + 24f, y), Vector2.Zero, Vector2.One * 0.34f, JournalBase.Ink * a);
                y += 32f;
            }
        }
    }
}
