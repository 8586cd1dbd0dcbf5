/*
 * Lets the player set a username, pronouns and country, and ask the server for an avatar
 * customization link, sending each change to the server and waiting for it to confirm. Callers
 * fill the static Requested fields before switching here, and Enter copies them into instance
 * state and clears them. Typed characters arrive through a TextInputField callback into a queue
 * that only Update drains. Confirm starts a chain (username, then pronouns, then country, then
 * leave), where each step is skipped when unchanged or waits for the server's reply. All steps
 * share one timeout, and a matching server error stops the chain. Username availability is checked
 * after a typing pause, and a reply counts only while it matches the current text.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// First-run and profile-edit screen: username (with live availability feedback),
/// optional pronouns and country, and a link to customize the avatar in the browser.
/// </summary>
public class OuiUsernamePicker : Oui
{
    /// <summary>Set by whichever code path shows this screen, so it knows where to go
    /// afterward --- first ever connect (OOBE) vs. re-opening from the journal (Edit).</summary>
    public static Mode RequestedMode;
    /// <summary>Only meaningful in <see cref="Mode.Edit"/>; what the player's
    /// profile already has, so the fields are pre-filled instead of blank.</summary>
    public static string RequestedCurrentPronouns;
    /// <summary>Pre-filled from the journal when opening this in
    /// <see cref="Mode.Edit"/>: when the username may next be changed (unix ms).
    /// Null or in the past means it can be changed now.</summary>
    public static long? RequestedNextUsernameChangeAllowedAt;
    /// <summary>The player's own avatar images, pre-filled from the journal in
    /// <see cref="Mode.Edit"/> the same way as <see cref="RequestedCurrentPronouns"/>.</summary>
    public static ProfileAvatar RequestedAvatar;
    /// <summary>What the journal already knew about the avatar's review state.
    /// Only meaningful in <see cref="Mode.Edit"/>.</summary>
    public static ProfileAvatarStatus RequestedAvatarStatus;
    /// <summary>What the player's profile already has for a country (null = none), so re-opening this
    /// screen doesn't reset it. Set by the journal before switching here, same as the fields above.</summary>
    public static string RequestedCountry;

    /// <summary>
    /// Enforced only when Update accepts typed characters; the minimum of 3 is written inline
    /// wherever it is checked.
    /// </summary>
    private const int UsernameMaxLength = 20;
    private const int PronounsMaxLength = 30;
    /// <summary>
    /// Each username keystroke that gets past the filter, including backspace, resets the timer to
    /// this value. The check is sent only once this many seconds pass without another edit.
    /// </summary>
    private const float CheckDebounceSeconds = 0.4f;

    /// <summary>
    /// A field's width grows with its text from FieldW up to FieldMaxW. FieldPadX is the inner
    /// margin on each side, and FieldTextScale scales both the text and its measurement.
    /// </summary>
    private const float FieldW = 520f;
    private const float FieldMaxW = 900f;
    private const float FieldH = 64f;
    private const float FieldPadX = 18f;
    private const float FieldTextScale = 0.46f;

    private const float AvatarSize = 150f;
    private const float AvatarY = 240f;
    /// <summary>
    /// Seconds to wait for the avatar link before the note under the avatar reports a failure.
    /// </summary>
    private const float AvatarLinkTimeoutSeconds = 10f;

    private Mode _mode;
    private long? _nextUsernameChangeAllowedAt;
    /// <summary>
    /// True from Confirm until FinishAndLeave, a matching server error, or the save timeout. While
    /// this or either pending flag is set, Update skips all input handling.
    /// </summary>
    private bool _submitting;
    /// <summary>
    /// True while the pronouns save has been sent and OnProfileData has not yet seen the new value
    /// come back.
    /// </summary>
    private bool _pronounsPending;
    // Set once the username change has actually gone through, so confirming again
    // afterward proceeds with the username already saved instead of resending it.
    private bool _usernameSaved;
    // Counts down while waiting for the server to confirm a save step; -1 = not waiting.
    private float _saveWait = -1f;
    /// <summary>
    /// One budget for each save step: every step that sends something resets _saveWait to this
    /// value.
    /// </summary>
    private const float SaveTimeoutSeconds = 10f;
    private float _alpha;
    /// <summary>
    /// -1 means no check is scheduled. Any value of 0 or more counts down in Update, and the check
    /// is sent when it reaches 0 or less.
    /// </summary>
    private float _checkDebounceTimer = -1f;
    /// <summary>
    /// The last availability reply that matched the text. It counts only while _checkedUsername
    /// equals the current buffer, so clearing it to null marks the result as outdated.
    /// </summary>
    private string _checkedUsername;
    private bool _checkedAvailable;
    private string _checkedReason;
    /// <summary>
    /// True from the moment a check is sent until a reply for the current text arrives. Replies for
    /// older text leave it set.
    /// </summary>
    private bool _checkInFlight;

    /// <summary>
    /// Declared in on-screen order from top to bottom. Up and down move focus only between
    /// neighbouring entries, and Update handles each case by hand.
    /// </summary>
    private enum Field { Avatar, Username, Pronouns, Country, Confirm }
    private Field _focus = Field.Username;

    // Avatar state: #_avatarStatus is what the journal already learned about the avatar's review.
    private readonly PlayerPortrait _portrait = new();
    /// <summary>
    /// In Oobe mode this is null, so the avatar line shows the plain link label.
    /// </summary>
    private ProfileAvatarStatus _avatarStatus;
    // Counts down from #AvatarLinkTimeoutSeconds once the link's been asked
    // for; -1 = not waiting.
    private float _avatarLinkWait = -1f;
    // Free text instead of a fixed label: doubles as a status line (opening browser,
    // timed out, etc.) rather than always reading "Customize avatar".
    private string _avatarNote = "";

    // Values as last saved, to tell on confirm what actually changed.
    private string _originalUsername = "";
    private string _originalPronouns = "";
    // The originally-saved country, compared against #_country on confirm to decide
    // whether it needs saving.
    private string _originalCountry;
    /// <summary>
    /// Edited in place by Update. The render code turns them into strings each frame for drawing
    /// and comparisons.
    /// </summary>
    private readonly StringBuilder _username = new();
    private readonly StringBuilder _pronouns = new();
    /// <summary>
    /// An ISO-style country code as used by Countries.All, or null for no country.
    /// </summary>
    private string _country;
    /// <summary>
    /// Characters only queue up here, and the buffers change only when Update drains the queue. The
    /// queue is also emptied whenever focus is on a field that takes no typing, so stray keys can't
    /// land in a buffer later.
    /// </summary>
    private readonly ConcurrentQueue<char> _typed = new();
    private string _error = "";

    /// <summary>
    /// Copies and then clears every static Requested value, so the next time the screen opens
    /// without them being set, it starts blank in Oobe mode.
    /// </summary>
    public override IEnumerator Enter(Oui from)
    {
        Visible = true;
        _mode = RequestedMode;
        // Resets to Oobe, so a caller that doesn't set the mode gets the first-run flow.
        RequestedMode = Mode.Oobe;
        _nextUsernameChangeAllowedAt = RequestedNextUsernameChangeAllowedAt;
        RequestedNextUsernameChangeAllowedAt = null;
        _username.Clear();
        _pronouns.Clear();
        if (_mode == Mode.Edit)
        {
            // Edit mode starts from the current profile. Oobe mode instead uses a non-empty
            // suggested name from the server, if one exists.
            _username.Append(CelesteRankedModule.Match?.PlayerName ?? "");
            _pronouns.Append(RequestedCurrentPronouns ?? "");
        }
        else if (CelesteRankedModule.Match?.SuggestedUsername is string suggestion && suggestion.Length > 0)
            _username.Append(suggestion);
        // Snapshots of the starting values. Confirm compares against these to decide which saves
        // to send, and the success handlers update them.
        _originalUsername = _username.ToString();
        _originalPronouns = _pronouns.ToString();
        _usernameSaved = false;
        _saveWait = -1f;
        _error = "";
        _submitting = false;
        _pronounsPending = false;
        _checkedUsername = null;
        _checkInFlight = false;
        // A timer of 0 makes the first Update send the check at once, because 0 minus the frame
        // time is at or below 0. A locked name or one under 3 characters is never checked.
        _checkDebounceTimer = _username.Length >= 3 && !UsernameLocked ? 0f : -1f;
        // Throws away characters left in the queue from an earlier visit.
        while (_typed.TryDequeue(out _)) { }

        // Only Edit mode has a stored review state and custom avatar to show. Oobe mode loads the
        // default portrait.
        _avatarStatus = _mode == Mode.Edit ? RequestedAvatarStatus : null;
        if (_mode == Mode.Edit && RequestedAvatar != null)
            _portrait.LoadCustom(RequestedAvatar.Normal);
        else
            _portrait.Load(false, "normal");
        RequestedAvatar = null;
        RequestedAvatarStatus = null;
        _avatarLinkWait = -1f;
        _avatarNote = "";

        _originalCountry = _mode == Mode.Edit ? RequestedCountry : null;
        _country = _originalCountry;
        RequestedCountry = null;

        // Clears any country save or open picker left over from a previous visit.
        _countryPending = false;
        _countryPicker.Close();

        TextInputField.Begin(OnCharTyped, false);
        SetFocus(Field.Username);

        // These handlers are removed again in both Leave and Removed, so server events stop
        // reaching this screen once it is gone.
        CelesteRankedModule.Client.OnUsernameSet += OnUsernameSet;
        CelesteRankedModule.Client.OnUsernameAvailability += OnUsernameAvailability;
        CelesteRankedModule.Client.OnProfileData += OnProfileData;
        CelesteRankedModule.Client.OnError += OnServerError;
        CelesteRankedModule.Client.OnAvatarLink += OnAvatarLink;

        // Fades in over 0.25 seconds. Update stops running as soon as Visible is false, but it
        // already runs during this fade.
        for (var t = 0f; t < 0.25f; t += Engine.DeltaTime)
        {
            _alpha = t / 0.25f;
            yield return null;
        }
        _alpha = 1f;
    }

    /// <summary>
    /// Unsubscribes before the fade-out, so replies that arrive while fading can't trigger
    /// navigation again. The fade runs at four times normal speed, which takes about 0.25 seconds.
    /// </summary>
    public override IEnumerator Leave(Oui next)
    {
        TextInputField.End(OnCharTyped, true);
        CelesteRankedModule.Client.OnUsernameSet -= OnUsernameSet;
        CelesteRankedModule.Client.OnUsernameAvailability -= OnUsernameAvailability;
        CelesteRankedModule.Client.OnProfileData -= OnProfileData;
        CelesteRankedModule.Client.OnError -= OnServerError;
        CelesteRankedModule.Client.OnAvatarLink -= OnAvatarLink;

        for (var t = 1f; t > 0f; t -= Engine.DeltaTime * 4f)
        {
            _alpha = t;
            yield return null;
        }
        Visible = false;
    }

    /// <summary>
    /// Repeats the cleanup from Leave in case the scene drops this screen without leaving it.
    /// Removing an event handler that isn't attached does nothing, so running both is harmless.
    /// </summary>
    public override void Removed(Scene scene)
    {
        TextInputField.End(OnCharTyped, true);
        CelesteRankedModule.Client.OnUsernameSet -= OnUsernameSet;
        CelesteRankedModule.Client.OnUsernameAvailability -= OnUsernameAvailability;
        CelesteRankedModule.Client.OnProfileData -= OnProfileData;
        CelesteRankedModule.Client.OnError -= OnServerError;
        CelesteRankedModule.Client.OnAvatarLink -= OnAvatarLink;
        base.Removed(scene);
    }

    /// <summary>
    /// The callback only queues the character; it never touches the buffers directly.
    /// </summary>
    private void OnCharTyped(char c) => _typed.Enqueue(c);

    /// <summary>
    /// Country counts as a typing field as well, because its navigation reads raw keys through
    /// RawMenuInput while normal game input is blocked.
    /// </summary>
    private void SetFocus(Field f)
    {
        _focus = f;
        TextInputField.BlockGameInput(f == Field.Username || f == Field.Pronouns || f == Field.Country);
    }

    private bool _countryPending;
    private readonly CountryPicker _countryPicker = new();
    private Rectangle _countryRect;

    /// <summary>
    /// Empties the queue before opening, because the picker reads this same queue from Update and
    /// would otherwise receive keys pressed earlier.
    /// </summary>
    private void OpenCountryPicker()
    {
        Audio.Play(SFX.ui_main_button_select);
        SetFocus(Field.Country);
        while (_typed.TryDequeue(out _)) { }
        _countryPicker.Open(_country);
        TextInputField.BlockGameInput(true);
    }

    /// <summary>Asks the server for the avatar customization link; the reply
    /// is opened in the browser. Ignored while a request is still waiting.</summary>
    private void RequestAvatarLink()
    {
        // Only one request can be outstanding; more clicks or presses are ignored until the reply
        // arrives or the wait times out.
        if (_avatarLinkWait >= 0f) return;
        Audio.Play(SFX.ui_main_button_select);
        _avatarLinkWait = AvatarLinkTimeoutSeconds;
        _avatarNote = "Opening browser...";
        CelesteRankedModule.Client.SendAvatarLinkRequest();
    }

    private void OnAvatarLink(S2C_AvatarLinkPayload p)
    {
        // A reply after the timeout is dropped, so the failure note stays on screen.
        if (_avatarLinkWait < 0f) return; // timed out, or never asked for one
        _avatarLinkWait = -1f;
        _avatarNote = WebLink.TryOpen(p.Url) ? "Opened in browser" : "Couldn't open browser";
    }

    /// <summary>
    /// Only counts while this screen is submitting. Updating _originalUsername and _usernameSaved
    /// means a retry after a later pronouns or country error skips resending the username.
    /// </summary>
    private void OnUsernameSet(S2C_UsernameSetPayload p)
    {
        if (!_submitting) return;
        _originalUsername = p.Username;
        _usernameSaved = true;
        SubmitPronounsThenFinish();
    }

    /// <summary>
    /// Ignores profiles of other players. One message completes at most one step, pronouns first
    /// and then country, because the pronouns branch returns early.
    /// </summary>
    private void OnProfileData(S2C_ProfileDataPayload p)
    {
        if (p.PlayerId != CelesteRankedModule.Match?.PlayerId) return;
        // A null pronouns value from the server counts as empty, and the local text is trimmed the
        // same way it was when sent. For example, typing "she/her " sends "she/her", which then
        // matches.
        if (_pronounsPending && (p.Pronouns ?? "") == _pronouns.ToString().Trim())
        {
            _pronounsPending = false;
            _originalPronouns = p.Pronouns ?? "";
            SubmitCountryThenFinish();
            return;
        }
        // Plain string equality, so clearing the country (null) matches a reply whose Country is
        // null.
        if (_countryPending && p.Country == _country)
        {
            _countryPending = false;
            _originalCountry = _country;
            FinishAndLeave();
        }
    }

    /// <summary>
    /// Trims before comparing, so text that differs only by leading or trailing spaces is not sent.
    /// </summary>
    private void SubmitPronounsThenFinish()
    {
        var pronouns = _pronouns.ToString().Trim();
        if (pronouns != _originalPronouns)
        {
            _pronounsPending = true;
            _saveWait = SaveTimeoutSeconds;
            CelesteRankedModule.Client.SendSetPronouns(pronouns);
            return; // continues once confirmed
        }
        SubmitCountryThenFinish();
    }

    /// <summary>
    /// Sends the country only when it differs from the last saved value; null is sent when the
    /// player picks no country.
    /// </summary>
    private void SubmitCountryThenFinish()
    {
        if (_country != _originalCountry)
        {
            _countryPending = true;
            _saveWait = SaveTimeoutSeconds;
            CelesteRankedModule.Client.SendSetCountry(_country);
            return; // FinishAndLeave once confirmed
        }
        FinishAndLeave();
    }

    /// <summary>
    /// Last step of the chain. It clears the save state and goes back to where the screen was
    /// opened from, as set by _mode.
    /// </summary>
    private void FinishAndLeave()
    {
        _submitting = false;
        _saveWait = -1f;
        Audio.Play(SFX.ui_main_button_select);
        if (_mode == Mode.Edit)
        {
            // Page 3 of the journal is the one set before leaving, both here and in CancelEdit.
            OuiRankedJournal.RequestedPage = 3;
            Overworld.Goto<OuiRankedJournal>();
        }
        else
        {
            Overworld.Goto<OuiMainMenu>();
        }
    }

    /// <summary>
    /// Leaves without saving anything; Update reaches this only in Edit mode.
    /// </summary>
    private void CancelEdit()
    {
        Audio.Play(SFX.ui_main_button_back);
        OuiRankedJournal.RequestedPage = 3;
        Overworld.Goto<OuiRankedJournal>();
    }

    private void OnUsernameAvailability(S2C_UsernameAvailabilityPayload p)
    {
        // Because _checkInFlight stays true here, the status keeps reading "Checking..." until the
        // reply for the current text arrives.
        if (p.Username != _username.ToString()) return; // user kept typing; stale reply
        _checkInFlight = false;
        _checkedUsername = p.Username;
        _checkedAvailable = p.Available;
        _checkedReason = p.Reason;
    }

    /// <summary>
    /// Reacts only to errors about these three save requests. Clearing every flag lets Update
    /// accept input again, while _usernameSaved is kept.
    /// </summary>
    private void OnServerError(S2C_ErrorPayload p)
    {
        if (p.InResponseTo is not ("profile.set_username" or "profile.set_pronouns"
            or "profile.set_country")) return;
        _submitting = false;
        _pronounsPending = false;
        _countryPending = false;
        _saveWait = -1f;
        _error = p.Message;
        Audio.Play(SFX.ui_main_button_invalid);
    }

    /// <summary>
    /// Accepts only ASCII letters, space and the listed punctuation; digits are rejected.
    /// </summary>
    private static bool IsPronounChar(char c) =>
        char.IsAsciiLetter(c) || c == ' ' || c == '(' || c == ')' || c == '-' || c == '/';

    // Server's own word for it, passed in by the journal: in Edit mode the username
    // can't be changed before this time.
    private bool UsernameLocked => _mode == Mode.Edit
        && _nextUsernameChangeAllowedAt is long lockedUntil
        && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < lockedUntil;

    // A locked username is kept as-is, so it needs no availability check.
    private bool UsernameReady => _username.Length >= 3
        && (UsernameLocked || (_checkedUsername == _username.ToString() && _checkedAvailable));

    /// <summary>
    /// Timers run every frame while the screen is visible, even when it isn't selected. Input is
    /// read only when no save is pending and the screen is selected.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (!Visible) return;

        _portrait.Update();
        // Once this countdown drops below 0, OnAvatarLink ignores the reply.
        if (_avatarLinkWait >= 0f)
        {
            _avatarLinkWait -= Engine.DeltaTime;
            if (_avatarLinkWait < 0f)
                _avatarNote = "Couldn't get link, try again pls";
        }

        if (_checkDebounceTimer >= 0f)
        {
            _checkDebounceTimer -= Engine.DeltaTime;
            if (_checkDebounceTimer <= 0f)
            {
                _checkDebounceTimer = -1f;
                // A name shorter than 3 characters sends nothing and leaves _checkedUsername null,
                // so UsernameReady stays false.
                if (_username.Length >= 3)
                {
                    _checkInFlight = true;
                    CelesteRankedModule.Client.SendUsernameCheck(_username.ToString());
                }
            }
        }

        // No cancel is sent to the server. After a timeout the flags are false, so the handlers
        // drop any late confirmation.
        if (_saveWait >= 0f && (_submitting || _pronounsPending || _countryPending))
        {
            _saveWait -= Engine.DeltaTime;
            if (_saveWait < 0f)
            {
                _submitting = _pronounsPending = _countryPending = false;
                _error = "The server didn't answer, try again.";
                Audio.Play(SFX.ui_main_button_invalid);
            }
        }

        if (_submitting || _pronounsPending || _countryPending) return;

        if (!Selected) return;

        // While the picker is open it takes all input and the typed queue. A true return means it
        // has closed; changed says whether a new code was chosen.
        if (_countryPicker.IsOpen)
        {
            if (_countryPicker.Update(_typed, out var changed, out var code))
            {
                if (changed) _country = code;
                SetFocus(Field.Country);
            }
            return;
        }
        // _countryRect comes from the previous Render, so clicks hit where the field was last
        // drawn.
        if (Cursor.Clicked(_countryRect))
        {
            OpenCountryPicker();
            return;
        }

        if (Cursor.Clicked(AvatarRect))
        {
            SetFocus(Field.Avatar);
            RequestAvatarLink();
            return;
        }

        // The avatar sits above Username, so only Down leaves it. Confirm requests the link again,
        // subject to the one-request limit.
        if (_focus == Field.Avatar)
        {
            while (_typed.TryDequeue(out _)) { } // never accepts typed input
            if (_mode == Mode.Edit && Input.MenuCancel.Pressed)
            {
                Input.MenuCancel.ConsumePress();
                CancelEdit();
                return;
            }
            if (Input.MenuDown.Pressed)
            {
                Input.MenuDown.ConsumePress();
                Audio.Play(SFX.ui_main_rollover_down);
                SetFocus(Field.Username);
            }
            else if (Input.MenuConfirm.Pressed)
            {
                Input.MenuConfirm.ConsumePress();
                RequestAvatarLink();
            }
        }
        else if (_focus == Field.Country)
        {
            while (_typed.TryDequeue(out _)) { }
            // Country and the text fields read keys through RawMenuInput, because SetFocus blocked
            // normal game input for them.
            if (_mode == Mode.Edit && RawMenuInput.MenuCancelWhileTyping()) { CancelEdit(); return; }
            if (RawMenuInput.MenuUpWhileTyping())
            {
                Audio.Play(SFX.ui_main_rollover_up);
                SetFocus(Field.Pronouns);
            }
            else if (RawMenuInput.MenuDownWhileTyping())
            {
                Audio.Play(SFX.ui_main_rollover_down);
                SetFocus(Field.Confirm);
            }
            else if (RawMenuInput.MenuConfirmWhileTyping()) OpenCountryPicker();
        }
        else if (_focus == Field.Confirm)
        {
            // Confirm is the bottom entry, so only Up moves focus away from it.
            if (_mode == Mode.Edit && Input.MenuCancel.Pressed)
            {
                Input.MenuCancel.ConsumePress();
                CancelEdit();
                return;
            }
            if (Input.MenuUp.Pressed)
            {
                Input.MenuUp.ConsumePress();
                Audio.Play(SFX.ui_main_rollover_up);
                SetFocus(Field.Country);
            }
            else if (Input.MenuConfirm.Pressed && UsernameReady)
            {
                Input.MenuConfirm.ConsumePress();
                _submitting = true;
                _saveWait = SaveTimeoutSeconds;
                _error = "";
                Audio.Play(SFX.ui_main_button_select);
                // Skips the username send when it is unchanged and already on the server, either
                // in Edit mode or after an earlier save. In Oobe mode a suggested name equals
                // _originalUsername but has never been saved, so it is still sent.
                if (_username.ToString() == _originalUsername && (_mode == Mode.Edit || _usernameSaved))
                    SubmitPronounsThenFinish();
                else
                    CelesteRankedModule.Client.SendSetUsername(_username.ToString());
            }
        }
        else
        {
            // Covers the Username and Pronouns fields; every other focus case was handled above.
            if (_mode == Mode.Edit && RawMenuInput.MenuCancelWhileTyping()) { CancelEdit(); return; }
            while (_typed.TryDequeue(out var c))
            {
                // While the username is locked, every character is dropped, including backspace.
                if (_focus == Field.Username && UsernameLocked) continue;
                var buffer = _focus == Field.Username ? _username : _pronouns;
                var maxLength = _focus == Field.Username ? UsernameMaxLength : PronounsMaxLength;
                if (c == '\b')
                {
                    if (buffer.Length > 0) buffer.Remove(buffer.Length - 1, 1);
                }
                else
                {
                    // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. A
                    // character past the length limit is dropped, just like one that isn't
                    // allowed.
                    var accepted = _focus == Field.Username
                        ? (char.IsLetterOrDigit(c) || c == '_' || c == '-') && buffer.Length < maxLength
                        : IsPronounChar(c) && buffer.Length < maxLength;
                    if (!accepted)
                        continue;
                    buffer.Append(c);
                }

                // Any processed username key, even a backspace on an empty buffer, marks the old
                // check outdated and restarts the typing pause.
                if (_focus == Field.Username)
                {
                    // Changed name: the earlier check no longer applies, check what's there now.
                    _checkedUsername = null;
                    _checkDebounceTimer = CheckDebounceSeconds;
                }
            }
            // Down or Confirm moves Username to Pronouns, or Pronouns to Country. Up moves
            // Pronouns to Username, or Username to the avatar.
            if (RawMenuInput.MenuDownWhileTyping() || RawMenuInput.MenuConfirmWhileTyping())
            {
                Audio.Play(SFX.ui_main_rollover_down);
                SetFocus(_focus == Field.Username ? Field.Pronouns : Field.Country);
            }
            else if (RawMenuInput.MenuUpWhileTyping() && _focus == Field.Pronouns)
            {
                Audio.Play(SFX.ui_main_rollover_up);
                SetFocus(Field.Username);
            }
            else if (RawMenuInput.MenuUpWhileTyping() && _focus == Field.Username)
            {
                Audio.Play(SFX.ui_main_rollover_up);
                SetFocus(Field.Avatar);
            }
        }
    }

    /// <summary>
    /// Centred on the 1920-wide canvas: (1920 - 150) / 2 = 885. It covers the same square that
    /// RenderAvatar draws.
    /// </summary>
    private static Rectangle AvatarRect => new((1920 - (int)AvatarSize) / 2, (int)AvatarY, (int)AvatarSize, (int)AvatarSize);

    /// <summary>
    /// Draws a labelled box centred on centerX and returns its bounds for click tests. locked dims
    /// it and hides the caret, and a flagCode reserves a slot left of the text.
    /// </summary>
    private Rectangle DrawField(string label, float centerX, float y, string buffer,
        string placeholder, bool focused, float a, bool locked = false, string flagCode = null, bool caret = true)
    {
        var shown = buffer.Length > 0 ? buffer : placeholder;

        // Width fits the text plus the flag's slot, if any, within the field's bounds.
        var flagWidth = flagCode != null ? CountryFlag.SlotWidth(FieldTextScale) : 0f;
        // Example: placeholder text measuring 600 at scale 0.46 gives 276 plus 36 of padding,
        // which is 312, so the width is clamped up to 520. The width stops growing at 900.
        var inputW = Math.Clamp(ActiveFont.Measure(shown).X * FieldTextScale + flagWidth + 2 * FieldPadX, FieldW, FieldMaxW);
        var left = centerX - inputW / 2;
        ActiveFont.Draw(label, new Vector2(left, y - 30), Vector2.Zero,
            Vector2.One * 0.4f, Color.White * 0.5f * a);
        var border = (locked ? Color.White * 0.15f
            : focused ? new Color(0.95f, 0.8f, 0.3f)
            : Color.White * 0.35f) * a;
        Draw.Rect(left, y, inputW, FieldH, Color.Black * (locked ? 0.5f : 0.35f) * a);
        Draw.Rect(left, y, inputW, 2, border);
        Draw.Rect(left, y + FieldH - 2, inputW, 2, border);
        Draw.Rect(left, y, 2, FieldH, border);
        Draw.Rect(left + inputW - 2, y, 2, FieldH, border);
        var inputSize = buffer.Length > 0 ? ActiveFont.Measure(buffer).X * FieldTextScale : 0f;
        // Shifts the text left only when it overflows the inner width. For example, text 900 wide
        // in a 900 box has 864 inside, so it scrolls by 36, keeping the end and the caret in view.
        var scroll = Math.Max(0f, inputSize - (inputW - 2 * FieldPadX));

        // The flag goes first, in the slot left of the text.
        if (flagCode != null)
            CountryFlag.RenderBeforeText(flagCode, left + FieldPadX, y + (FieldH - ActiveFont.LineHeight * FieldTextScale) / 2f, FieldTextScale, a);

        var color = locked ? Color.White * 0.6f
            : buffer.Length > 0 ? Color.White : Color.White * 0.4f;
        ActiveFont.Draw(shown,
            new Vector2(left + FieldPadX + flagWidth - scroll, y + 32),
            new Vector2(0f, 0.5f), Vector2.One * FieldTextScale, color * a);
        // The caret blinks on a 0.5-second interval and sits just after the real text. It isn't
        // drawn for the country field, which passes caret false.
        if (caret && focused && !locked && Scene.BetweenInterval(0.5f))
            Draw.Rect(left + FieldPadX + inputSize - scroll + 2, y + 10, 2, 44, Color.White * a);
        // The height is fixed at 64, the same as FieldH.
        return new Rectangle((int)left, (int)y, (int)inputW, 64);
    }

    private void RenderAvatar(float a)
    {
        var border = new Color(0.95f, 0.8f, 0.3f);
        // Highlighted when the avatar has keyboard focus or the mouse is over it, matching what
        // Update treats as clickable.
        var hot = _focus == Field.Avatar || Cursor.IsHovering(AvatarRect);
        _portrait.Render((1920 - AvatarSize) / 2f, AvatarY, AvatarSize, hot ? border * 0.5f : Color.White * 0.15f, a);

        var line = AvatarLine;
        ActiveFont.DrawOutline(line, new Vector2(1920 / 2f, AvatarY + AvatarSize + 20f), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.36f, (hot ? border : Color.White * 0.6f) * a, 1.5f, Color.Black * 0.6f * a);
    }

    // Status line under the avatar, shown as a web link unless a note is pending.
    private string AvatarLine
    {
        get
        {
            // A pending or result note from the link request takes priority over the review-state
            // labels.
            if (_avatarNote.Length > 0) return _avatarNote;
            if (_avatarStatus?.Status == "pending")
                return WebLink.Label("Customize avatar (new one waiting for review)");
            if (_avatarStatus?.Status == "rejected")
                return WebLink.Label($"Customize avatar (not approved: {_avatarStatus.RejectReason ?? "oops no reason given "})");
            return WebLink.Label("Customize avatar");
        }
    }

    /// <summary>
    /// Draws back to front: backdrop, title, avatar, fields, status and messages, with the country
    /// picker last so it covers everything else.
    /// </summary>
    public override void Render()
    {
        if (!Visible) return;
        var a = Calc.Clamp(_alpha, 0f, 1f);

        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.85f * a);
        ActiveFont.DrawOutline(_mode == Mode.Edit ? "Edit Profile" : "Welcome to Celeste Ranked",
            new Vector2(1920 / 2f, 130), new Vector2(0.5f, 0.5f), Vector2.One * 0.9f, Color.White * a, 2f, Color.Black * a);

        RenderAvatar(a);

        DrawField("USERNAME", 1920 / 2f, 500, _username.ToString(), "Username...",
            _focus == Field.Username, a, UsernameLocked);

        string status;
        Color statusColor;
        // Checked in order, and the first case that applies wins. A locked name shows its unlock
        // date, a short name shows the rules, and an unchanged name in Edit mode shows as current.
        // A check still waiting shows "Checking...", otherwise the result.
        if (UsernameLocked)
        {
            // Value is read only here, where UsernameLocked has already required
            // _nextUsernameChangeAllowedAt to hold a value.
            var until = DateTimeOffset.FromUnixTimeMilliseconds(_nextUsernameChangeAllowedAt.Value).ToLocalTime();
            status = $"Can be changed again on {until:yyyy-MM-dd}";
            statusColor = Color.White * 0.6f;
        }
        else if (_username.Length < 3)
        {
            status = "3-20 characters: letters, numbers, _ and -";
            statusColor = Color.White * 0.6f;
        }
        else if (_username.ToString() == _originalUsername && _mode == Mode.Edit)
        {
            status = "Current username";
            statusColor = Color.White * 0.6f;
        }
        else if (_checkInFlight || _checkedUsername != _username.ToString())
        {
            status = "Checking...";
            statusColor = Color.White * 0.6f;
        }
        else if (_checkedAvailable)
        {
            status = "Available";
            statusColor = Color.YellowGreen;
        }
        else
        {
            status = _checkedReason ?? "Already taken";
            statusColor = Color.OrangeRed;
        }
        ActiveFont.DrawOutline(status, new Vector2(1920 / 2f, 586), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.36f, statusColor * a, 1.5f, Color.Black * 0.6f * a);

        DrawField("PRONOUNS (OPTIONAL)", 1920 / 2f, 680, _pronouns.ToString(), "e.g. she/her", _focus == Field.Pronouns, a);

        Countries.Country? country = _country != null
            ? Array.Find(Countries.All, c => c.Code == _country)
            : null;
        // The returned bounds are saved for the next Update's click and hover tests. The field is
        // highlighted on mouse hover as well as on focus.
        _countryRect = DrawField("COUNTRY (OPTIONAL)", 1920 / 2f, 790, country?.Name ?? "", "No flag",
            _focus == Field.Country || Cursor.IsHovering(_countryRect), a, flagCode: country?.Code, caret: false);

        var confirmed = _focus == Field.Confirm;
        // Greyed out whenever UsernameReady is false, which is the same condition that stops
        // Update from accepting Confirm.
        var confirmColor = !UsernameReady
            ? Color.White * 0.3f
            : confirmed ? new Color(0.95f, 0.8f, 0.3f) : Color.White * 0.7f;
        var confirm = (confirmed ? "> " : "") + "Confirm";
        ActiveFont.DrawOutline(confirm, new Vector2(1920 / 2f, 900), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.55f, confirmColor * a, 2f, Color.Black * a);

        // Both non-saving branches give empty text, so this line shows only while a save step is
        // waiting.
        var progress = _submitting || _pronounsPending || _countryPending ? "Confirming..."
            : _mode == Mode.Edit ? "" : "";
        ActiveFont.DrawOutline(progress, new Vector2(1920 / 2f, 950), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.4f, Color.White * 0.6f * a, 1.5f, Color.Black * 0.6f * a);

        if (!string.IsNullOrEmpty(_error))
            ActiveFont.DrawOutline(_error, new Vector2(1920 / 2f, 995), new Vector2(0.5f, 0.5f),
                Vector2.One * 0.42f, Color.OrangeRed * a, 1.5f, Color.Black * 0.6f * a);

        _countryPicker.Render(a);
    }

    /// <summary>How the screen was reached, and so what happens once it's done ---
    /// #Oobe heads to the main menu; #Edit returns to the profile journal instead.</summary>
    public enum Mode { Oobe, Edit }
}
