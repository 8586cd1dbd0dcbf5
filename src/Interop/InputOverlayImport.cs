/*
 * Routes replay inputs into the Input Overlay mod without a compile-time reference. Initialize
 * finds the mod's assembly, looks up its static Layout.GetButtonValue by reflection and detours it
 * to ButtonValue, and Unload disposes that detour. While the setting is on and a non-practice
 * replay plays, the detour answers from the current replay frame's input bits; otherwise it calls
 * the original.
 */
using System;
using System.Reflection;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.CelesteRanked.Interop;

// Input Overlay reads every button through Layout.GetButtonValue; hooking that one
// function lets replay inputs show on the overlay without a hard assembly dependency.
public static class InputOverlayImport {
    /// <summary>
    /// Null when the mod is absent, the method wasn't found or hooking failed, which is what
    /// IsInstalled reports.
    /// </summary>
    private static Hook? _buttonValueHook;

    public static bool IsInstalled => _buttonValueHook != null;

    public static void Initialize() {
        // Without the mod, no hook is made and nothing is logged.
        var mod = InstalledMods.Find("InputOverlay");
        if (mod == null) return;

        var layout = mod.GetType().Assembly.GetType("Celeste.Mod.InputOverlay.Layout");
        var getButtonValue = layout?.GetMethod("GetButtonValue", BindingFlags.Public | BindingFlags.Static);
        if (getButtonValue == null) {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                "[InputOverlay] No GetButtonValue to hook, replays wont conotrol the overlay.");
            return;
        }

        try {
            // MonoMod passes the original method to ButtonValue as its first argument, so the
            // detour can fall back to it.
            _buttonValueHook = new Hook(getButtonValue, ButtonValue);
            Logger.Log(LogLevel.Info, "CelesteRanked",
                "[InputOverlay] Replay inputs hooked up");
        } catch (Exception e) {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[InputOverlay] GetButtonValue hook failed: {e.Message}");
        }
    }

    public static void Unload() {
        _buttonValueHook?.Dispose();
        _buttonValueHook = null;
    }

    private static bool ShouldDrive =>
        CelesteRankedModule.Settings.ReplayInputsInOverlay
        && ReplayPlayer.IsPlaying && !ReplayPlayer.InPractice;

    // button numbers as Input Overlay passes them to GetButtonValue
    private enum VanillaButton {
        /// <summary>
        /// The numeric values must match the integers the overlay passes in, because ButtonValue
        /// casts the raw int to this enum.
        /// </summary>
        Jump = 0, Dash = 1, Demo = 2, Grab = 3, Talk = 4, Up = 5, Down = 6,
        Left = 7, Right = 8, Pause = 9, Confirm = 10, Cancel = 11,
    }

    // while a replay drives the overlay, buttons come from the replay frame's input
    // bits; anything else is left to the original
    private static readonly Func<Func<int, bool>, int, bool> ButtonValue = (orig, button) => {
        if (!ShouldDrive)
            return orig(button);
        // Bits map as Left 0, Right 1, Up 2, Down 3, Jump 4, Dash 5, Grab 6, Demo 7, Talk 8; a
        // bitmask of 0x11 reads as Left and Jump held. Pause, Confirm, Cancel and any unknown
        // number go to the original, so they still show live input during a replay.
        ushort inputBits = ReplayPlayer.CurrentPlayerFrame.InputBitmask;
        return (VanillaButton) button switch {
            VanillaButton.Jump => (inputBits & (1 << 4)) != 0,
            VanillaButton.Dash => (inputBits & (1 << 5)) != 0,
            VanillaButton.Demo => (inputBits & (1 << 7)) != 0,
            VanillaButton.Grab => (inputBits & (1 << 6)) != 0,
            VanillaButton.Talk => (inputBits & (1 << 8)) != 0,
            VanillaButton.Up => (inputBits & (1 << 2)) != 0,
            VanillaButton.Down => (inputBits & (1 << 3)) != 0,
            VanillaButton.Left => (inputBits & (1 << 0)) != 0,
            VanillaButton.Right => (inputBits & (1 << 1)) != 0,
            _ => orig(button),
        };
    };
}
