/*
 * collects a free text reason for reporting another player and sends it through the ranked client.
 * the caller sets the static Requested fields before navigating and Enter copies them. typed
 * characters from TextInputField land in a concurrent queue that Update drains, and Update also
 * moves focus between the reason box and the submit button. Render wraps and draws the reason with
 * a cursor, and both cancel and submit return to the ranked journal's profile page for the same
 * player.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public class OuiReportPlayer : Oui
{
    /// <summary>
    /// set by the caller before Goto and read once in Enter, with null turned into an empty string
    /// </summary>
    public static string? RequestedTargetPlayerId;
    public static string? RequestedTargetUsername;

    private string _targetPlayerId = "";
    private string _targetUsername = "";
    private readonly StringBuilder _reason = new();
    private Field _focus = Field.Reason;
    private bool _submitting;
    /// <summary>
    /// OnCharTyped only enqueues, and Update applies the characters once per frame
    /// </summary>
    private readonly ConcurrentQueue<char> _typed = new();
    private float _alpha;

    // you're not supposed to upload like a 10k character report
    private const int ReasonMaxLength = 500;

    private enum Field
    {
        Reason,
        Confirm,
    }
    
    private const float FieldW = 760f;
    private const float ReasonFieldH = 220f;
    private const float ReasonScale = 0.46f;
    private const float ReasonTextX0 = 18f;
    private const float ReasonTextY0 = 22f;
    private const float ReasonBottomPad = 18f;

    /// <summary>
    /// usable height is 220 - 22 - 18 = 180, divided by the scaled line height and truncated, never
    /// less than 1
    /// </summary>
    private static int MaxReasonLines =>
        Math.Max(1, (int)((ReasonFieldH - ReasonTextY0 - ReasonBottomPad) / LineHeight(ReasonScale)));

    public override IEnumerator Enter(Oui from)
    {
        Visible = true;
        _targetPlayerId = RequestedTargetPlayerId ?? "";
        _targetUsername = RequestedTargetUsername ?? "";
        _reason.Clear();
        _submitting = false;
        // drop characters left over from a previous visit
        while (_typed.TryDequeue(out _)) { }
        // Begin is paired with End in Leave, and End also runs in Removed in case the oui leaves
        // the scene without Leave
        TextInputField.Begin(OnCharTyped);
        SetFocus(Field.Reason);

        // fades in over 0.2 seconds
        for (float t = 0f; t < 0.2f; t += Engine.DeltaTime)
        {
            _alpha = t / 0.2f;
            yield return null;
        }

        _alpha = 1f;
    }

    public override IEnumerator Leave(Oui next)
    {
        TextInputField.End(OnCharTyped);
        // t falls by 4x delta from 1, so the fade out takes about a quarter second
        for (float t = 1f; t > 0f; t -= Engine.DeltaTime * 4f)
        {
            _alpha = t;
            yield return null;
        }

        Visible = false;
    }

    public override void Removed(Scene scene)
    {
        TextInputField.End(OnCharTyped);
        base.Removed(scene);
    }

    private void OnCharTyped(char character) => _typed.Enqueue(character);

    private void SetFocus(Field field)
    {
        _focus = field;
        // game input is blocked while typing in the reason box and unblocked on the submit button
        // so menu buttons work again
        TextInputField.BlockGameInput(field != Field.Confirm);
    }

    private void ReturnToProfile(bool showReportConfirm)
    {
        // page 2 plus the player id tell the journal where to reopen; the confirm flag is true
        // only after a submit
        OuiRankedJournal.RequestedPage = 2;
        OuiRankedJournal.RequestedProfilePlayerId = _targetPlayerId;
        OuiRankedJournal.RequestedShowReportConfirm = showReportConfirm;
        Overworld.Goto<OuiRankedJournal>();
    }

    public override void Update()
    {
        base.Update();
        // nothing runs while submitting, so a second confirm can't send the report twice
        if (!Visible || _submitting || !Selected)
            return;

        if (_focus == Field.Confirm)
        {
            if (Input.MenuCancel.Pressed)
            {
                // consume the press so the next screen doesn't also see it
                Input.MenuCancel.ConsumePress();
                Audio.Play("event:/ui/main/button_back");
                ReturnToProfile(showReportConfirm: false);
            }
            else if (Input.MenuUp.Pressed)
            {
                Input.MenuUp.ConsumePress();
                Audio.Play("event:/ui/main/rollover_up");
                SetFocus(Field.Reason);
            }
            else if (Input.MenuConfirm.Pressed && _reason.Length > 0)
            {
                Input.MenuConfirm.ConsumePress();
                _submitting = true;
                Audio.Play("event:/ui/main/button_select");
                CelesteRankedModule.Client?.SendPlayerReport(_targetPlayerId, _reason.ToString());
                ReturnToProfile(showReportConfirm: true);
            }

            return;
        }

        // raw input is used here because game input is blocked while typing
        if (RawMenuInput.MenuCancelWhileTyping())
        {
            Audio.Play("event:/ui/main/button_back");
            ReturnToProfile(showReportConfirm: false);
            return;
        }

        while (_typed.TryDequeue(out char typed))
        {
            if (typed == '\b')
            {
                // backspace removes the last character, and is a no op on an empty reason
                if (_reason.Length > 0) _reason.Remove(_reason.Length - 1, 1);
            }
            else if (!char.IsControl(typed))
            {
                // a character is kept only while under 500 and the wrapped text including it still
                // fits MaxReasonLines, otherwise it's dropped; the wrap width matches the one
                // Render uses, so accepted text always fits the box
                if (_reason.Length < ReasonMaxLength
                    && JournalBase.WrapLines(_reason.ToString() + typed, FieldW - 2 * ReasonTextX0, ReasonScale).Count <= MaxReasonLines)
                    _reason.Append(typed);
            }
        }

        // checked after the queue is drained so this frame's typing lands before focus moves to
        // submit
        if (RawMenuInput.MenuDownWhileTyping())
        {
            Audio.Play("event:/ui/main/rollover_down");
            SetFocus(Field.Confirm);
        }
    }

    private void DrawFieldBox(string label, float x, float y, float w, float h, bool focused, bool dim, float a)
    {
        ActiveFont.Draw(label, new Vector2(x, y - 30f), Vector2.Zero, Vector2.One * 0.4f, Color.White * 0.5f * a);
        // gold border when focused, otherwise a faint white that is dimmer for read only boxes
        Color border = (focused ? new Color(0.95f, 0.8f, 0.3f) : Color.White * (dim ? 0.2f : 0.35f)) * a;
        Draw.Rect(x, y, w, h, Color.Black * (dim ? 0.5f : 0.35f) * a);
        Draw.Rect(x, y, w, 2f, border);
        Draw.Rect(x, y + h - 2f, w, 2f, border);
        Draw.Rect(x, y, 2f, h, border);
        Draw.Rect(x + w - 2f, y, 2f, h, border);
    }

    private static float LineHeight(float scale) => ActiveFont.LineHeight * scale;

    public override void Render()
    {
        if (!Visible)
            return;

        // clamped so every color multiplier stays within 0 to 1
        float a = Math.Clamp(_alpha, 0f, 1f);
        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.85f * a);

        ActiveFont.DrawOutline("Report Player", new Vector2(960f, 200f), new Vector2(0.5f, 0.5f), Vector2.One * 0.9f, Color.White * a, 2f, Color.Black * a);
        ActiveFont.DrawOutline("Please describe what happened. Our mods will review it.", new Vector2(960f, 265f), new Vector2(0.5f, 0.5f), Vector2.One * 0.4f, Color.White * 0.7f * a, 1.5f, Color.Black * 0.6f * a);

        // box showing the player being reported
        const float fieldX = 960f - FieldW / 2f;

        float userY = 340f;
        DrawFieldBox("REPORTING", fieldX, userY, FieldW, 64f, focused: false, dim: true, a);
        ActiveFont.Draw(_targetUsername.Length > 0 ? _targetUsername : "(unknown player)", new Vector2(fieldX + ReasonTextX0, userY + 32f), new Vector2(0f, 0.5f), Vector2.One * ReasonScale, Color.White * 0.85f * a);

        // text width leaves 18 on each side of the box, the same width the Update fit check wraps
        // with
        float textW = FieldW - ReasonTextX0 * 2f;
        float reasonY = 470f;
        float reasonW = FieldW;
        float reasonX = fieldX;
        bool reasonFocused = _focus == Field.Reason;

        DrawFieldBox("REASON", reasonX, reasonY, reasonW, ReasonFieldH, reasonFocused, dim: false, a);

        string lastLine = "";
        int lineCount;
        if (_reason.Length > 0)
        {
            List<string> lines = JournalBase.WrapLines(_reason.ToString(), textW, ReasonScale);
            float ty = reasonY + ReasonTextY0;
            JournalBase.DrawLines(lines, reasonX + ReasonTextX0, ref ty, ReasonScale, Color.White * a, LineHeight(ReasonScale));
            lineCount = lines.Count;
            lastLine = lines[^1];
        }
        else
        {
            ActiveFont.Draw("Please describe what happened...", new Vector2(reasonX + ReasonTextX0, reasonY + ReasonTextY0), Vector2.Zero, Vector2.One * ReasonScale, Color.White * 0.4f * a);
            // an empty reason shows the placeholder, and the cursor sits at the start of the first
            // line since lastLine stays empty
            lineCount = 1;
        }

        // blinking cursor after the last line
        if (reasonFocused && Scene.BetweenInterval(0.5f))
        {
            // cursor goes on the last wrapped line, right after that line's measured width plus 2
            float cy = reasonY + ReasonTextY0 + (lineCount - 1) * LineHeight(ReasonScale);
            float measured = ActiveFont.Measure(lastLine).X * ReasonScale;
            float cx = reasonX + ReasonTextX0 + measured + 2f;
            Draw.Rect(cx, cy, 2f, LineHeight(ReasonScale), Color.White * a);
        }

        // submit button
        bool confirmFocused = _focus == Field.Confirm;
        // dimmed when there's no reason to send, gold when focused, light white otherwise
        Color confirmColor = _reason.Length <= 0
            ? Color.White * 0.3f
            : confirmFocused
                ? new Color(0.95f, 0.8f, 0.3f)
                : Color.White * 0.7f;
        string prefix = confirmFocused ? "> " : "";
        ActiveFont.DrawOutline(prefix + "Submit Report", new Vector2(960f, reasonY + ReasonFieldH + 70f), new Vector2(0.5f, 0.5f), Vector2.One * 0.55f, confirmColor * a, 2f, Color.Black * a);
        ActiveFont.DrawOutline(_submitting ? "Submitting..." : "", new Vector2(960f, reasonY + ReasonFieldH + 130f), new Vector2(0.5f, 0.5f), Vector2.One * 0.4f, Color.White * 0.6f * a, 1.5f, Color.Black * 0.6f * a);
    }
}
