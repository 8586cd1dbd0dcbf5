using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CelesteRanked;

/// <summary>
/// Polls a ButtonBinding as a chord: down when all its keys are held and no other modifier is,
/// or when all its buttons are held. Pressed and Check are computed once per frame.
/// </summary>
internal sealed class ComboBinding
{
    private readonly Func<ButtonBinding> _binding;
    /// <summary>
    /// MaxValue is not the frame counter at first, so the first read always samples input.
    /// </summary>
    private ulong _frame = ulong.MaxValue;
    private bool _wasDown, _pressed;

    private static readonly Keys[] Modifiers =
    {
        Keys.LeftControl, Keys.RightControl, Keys.LeftAlt, Keys.RightAlt, Keys.LeftShift, Keys.RightShift,
    };

    public ComboBinding(Func<ButtonBinding> binding) => _binding = binding;

    public bool Pressed { get { Refresh(); return _pressed; } }
    public bool Check { get { Refresh(); return _wasDown; } }

    /// <summary>Eat this frame's press after the action fires, so only one consumer sees it.</summary>
    public void ConsumePress() { Refresh(); _pressed = false; }

    private void Refresh()
    {
        // Input is sampled once per frame, so every caller sees the same Pressed and Check, and a
        // consumed press stays consumed until the next frame.
        if (_frame == Engine.FrameCounter) return;
        _frame = Engine.FrameCounter;
        bool down = IsDown();
        // Pressed is true only on the frame the binding goes from up to down.
        _pressed = down && !_wasDown;
        _wasDown = down;
    }

    /// <summary>Is this key one of the modifier keys.</summary>
    public static bool IsModifier(Keys key) => Array.IndexOf(Modifiers, key) >= 0;

    /// <summary>True when the binding holds more than one key.</summary>
    public bool IsChord => _binding().Keys is { Count: > 1 };

    /// <summary>The bound keys themselves.</summary>
    public List<Keys> BoundKeys => _binding().Keys;

    // A held modifier that is not part of the binding keeps the keys from counting as down.
    private bool IsDown()
    {
        var b = _binding();
        var keys = b.Keys;
        if (keys is { Count: > 0 })
        {
            var kb = Keyboard.GetState();
            // With Ctrl+J bound, holding Ctrl+Shift+J does not count as down, but Ctrl+J+K does.
            // When the keys fail, the buttons are still tried.
            if (!Modifiers.Any(m => kb.IsKeyDown(m) && !b.Keys.Contains(m)) && b.Keys.All(kb.IsKeyDown)) return true;
        }
        var buttons = b.Buttons;
        if (buttons is { Count: > 0 })
        {
            // Only the gamepad selected by Input.Gamepad is read.
            var pad = MInput.GamePads[Input.Gamepad].CurrentState;
            if (b.Buttons.All(pad.IsButtonDown)) return true;
        }
        return false;
    }
}
