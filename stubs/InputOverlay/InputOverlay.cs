// Stand-in for the InputOverlay mod: over each level its module draws, as text, the buttons it reads through Layout.GetButtonValue.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.InputOverlay {
    public class InputOverlayModule : EverestModule {
        public override void Load() => On.Celeste.Level.Render += Render;

        public override void Unload() => On.Celeste.Level.Render -= Render;

        private static void Render(On.Celeste.Level.orig_Render orig, Level self) {
            orig(self);
            ActiveFont.Draw("InputOverlay: " + Layout.Held(), new Vector2(32f, 1000f), Color.White);
        }
    }

    public static class Layout {
        private enum Button { Jump, Dash, Demo, Grab, Talk, Up, Down, Left, Right, Pause, Confirm, Cancel }

        private static readonly MethodInfo getButtonValue = typeof(Layout).GetMethod(nameof(GetButtonValue));

        /// <summary>Whether a button is held: the game's input (the stand-in cannot patch it: hooks run through Hook.Invoke).</summary>
        public static bool GetButtonValue(int button) =>
            (bool)Hook.Invoke(getButtonValue, (Func<int, bool>)ReadInput, button);

        private static bool ReadInput(int button) => (Button)button switch {
            Button.Jump => Input.Jump.Check,
            Button.Dash => Input.Dash.Check,
            Button.Demo => Input.CrouchDash.Check,
            Button.Grab => Input.Grab.Check,
            Button.Talk => Input.Talk.Check,
            Button.Up => Input.MoveY.Value < 0,
            Button.Down => Input.MoveY.Value > 0,
            Button.Left => Input.MoveX.Value < 0,
            Button.Right => Input.MoveX.Value > 0,
            Button.Pause => Input.Pause.Check,
            Button.Confirm => Input.MenuConfirm.Check,
            Button.Cancel => Input.MenuCancel.Check,
            _ => false,
        };

        /// <summary>The names of the held buttons, in button order.</summary>
        internal static string Held() =>
            string.Join(" ", Enum.GetValues<Button>().Where(b => GetButtonValue((int)b)));
    }
}
