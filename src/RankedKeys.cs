/*
 * Defines the mod's chord-capable keybinds, each a ComboBinding that reads its current setting
 * through a lambda, plus a hook that stops chords from also firing vanilla actions during replay
 * playback. Load adds a hook on MInput.Update. After the original update runs, each pressed chord
 * in All has its non-modifier keys checked against nine vanilla keyboard binds, and any vanilla
 * button bound to such a key has its press consumed. Unload removes the hook and must pair with
 * Load.
 */
using Microsoft.Xna.Framework.Input;
using Monocle;
using Celeste.Mod.CelesteRanked.Replay.Playback;

namespace Celeste.Mod.CelesteRanked;

// Mod keybinds. Vanilla has no chord type, so ComboBinding adds one.
internal static class RankedKeys
{
    /// <summary>
    /// The settings object is fetched on every access, so each binding's lambda reads the current
    /// settings rather than ones captured at startup.
    /// </summary>
    private static CelesteRankedModuleSettings S => CelesteRankedModule.Settings;

    // While a replay plays, a chord's non-modifier keys would also fire the vanilla
    // binds on the same keys, so those presses are consumed once MInput has updated.
    public static void Load()
    {
        On.Monocle.MInput.Update += OnMInputUpdate;
    }
    public static void Unload()
    {
        On.Monocle.MInput.Update -= OnMInputUpdate;
    }
    private static void OnMInputUpdate(On.Monocle.MInput.orig_Update orig)
    {
        // The original update runs first so the vanilla buttons already hold this frame's presses,
        // which gives ConsumePress something to cancel.
        orig();
        // Outside playback nothing is consumed, so a chord and a vanilla bind on a shared key both
        // fire.
        if (!ReplayPlayer.IsPlaying) return;
        foreach (ComboBinding c in All)
            if (c.IsChord && c.Pressed && c.BoundKeys is not null)
                foreach (Keys k in c.BoundKeys)
                    if (!ComboBinding.IsModifier(k)) ConsumeVanillaPress(k);
    }
    /// <summary>
    /// Only these nine vanilla actions are checked; a vanilla bind not listed here still fires on a
    /// chord key.
    /// </summary>
    private static void ConsumeVanillaPress(Keys key)
    {
        Settings s = Settings.Instance;
        // With no settings instance there are no vanilla binds to compare, so nothing is consumed.
        if (s is null) return;
        Consume(s.Jump, Input.Jump, key);
        Consume(s.Dash, Input.Dash, key);
        Consume(s.DemoDash, Input.CrouchDash, key);
        Consume(s.Talk, Input.Talk, key);
        Consume(s.Pause, Input.Pause, key);
        Consume(s.QuickRestart, Input.QuickRestart, key);
        Consume(s.Confirm, Input.MenuConfirm, key);
        Consume(s.Cancel, Input.MenuCancel, key);
        Consume(s.Journal, Input.MenuJournal, key);
    }
    private static void Consume(Binding binding, VirtualButton button, Keys key)
    {
        // Only keyboard keys are compared, and a missing binding or button is skipped instead of
        // throwing.
        if (binding?.Keyboard != null && button != null && binding.Keyboard.Contains(key))
            button.ConsumePress();
    }

    public static readonly ComboBinding ChatToggle = new(() => S.ChatToggle);
    public static readonly ComboBinding ToggleHud = new(() => S.ToggleHud);
    public static readonly ComboBinding MatchJournal = new(() => S.MatchJournal);

    public static readonly ComboBinding SeekBack = new(() => S.ReplaySeekBack);
    public static readonly ComboBinding SeekForward = new(() => S.ReplaySeekForward);
    public static readonly ComboBinding SpeedUp = new(() => S.ReplaySpeedUp);
    public static readonly ComboBinding SpeedDown = new(() => S.ReplaySpeedDown);
    public static readonly ComboBinding StepBack = new(() => S.ReplayStepBack);
    public static readonly ComboBinding StepForward = new(() => S.ReplayStepForward);
    public static readonly ComboBinding PausePlay = new(() => S.ReplayPausePlay);
    public static readonly ComboBinding RoomPicker = new(() => S.ReplayRoomPicker);
    public static readonly ComboBinding PlayFromHere = new(() => S.ReplayPlayFromHere);
    public static readonly ComboBinding PrevDeath = new(() => S.ReplayPrevDeath);
    public static readonly ComboBinding NextDeath = new(() => S.ReplayNextDeath);
    public static readonly ComboBinding ToggleGhosts = new(() => S.ReplayToggleGhosts);
    public static readonly ComboBinding SwitchPov = new(() => S.ReplaySwitchPov);
    public static readonly ComboBinding GhostPanel = new(() => S.ReplayGhostPanel);
    public static readonly ComboBinding DebugMap = new(() => S.PracticeDebugMap);
    public static readonly ComboBinding Hitboxes = new(() => S.ReplayHitboxes);
    public static readonly ComboBinding InfoHud = new(() => S.ReplayInfoHud);

    /// <summary>
    /// The replay hook iterates only this array, so a binding declared above but left out here
    /// would still fire vanilla actions on its keys.
    /// </summary>
    private static readonly ComboBinding[] All =
    {
        ChatToggle, ToggleHud, MatchJournal,
        SeekBack, SeekForward, SpeedUp, SpeedDown,
        StepBack, StepForward, PausePlay, RoomPicker, PlayFromHere, PrevDeath, NextDeath,
        ToggleGhosts, SwitchPov, GhostPanel,
        DebugMap, Hitboxes, InfoHud,
    };
}
