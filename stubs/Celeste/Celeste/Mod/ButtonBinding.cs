// Stand-in for Everest's Celeste.Mod.ButtonBinding: a settings keybind (keys + buttons) with its VirtualButton.
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public partial class ButtonBinding {
        private VirtualButton button;

        [YamlIgnore] public Binding Binding { get; set; } = new Binding();

        public List<Keys> Keys { get => Binding.Keyboard; set => Binding.Keyboard = value ?? new List<Keys>(); }
        public List<Buttons> Buttons { get => Binding.Controller; set => Binding.Controller = value ?? new List<Buttons>(); }

        /// <summary>The input polled each frame for this binding (made on first use).</summary>
        [YamlIgnore] public VirtualButton Button => button ??= new VirtualButton(Binding, Input.Gamepad, 0.4f, 0f);

        [YamlIgnore] public bool Pressed => Button.Pressed;
        [YamlIgnore] public bool Check => Button.Check;
        [YamlIgnore] public bool Released => Button.Released;

        public ButtonBinding() { }

        public ButtonBinding(Buttons[] buttons, Keys[] keys) {
            Buttons.AddRange(buttons);
            Keys.AddRange(keys);
        }

        public void ConsumePress() => Button.ConsumePress();
    }
}
