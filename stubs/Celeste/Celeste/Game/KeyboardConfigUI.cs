// Stand-in for the game's Celeste.KeyboardConfigUI and ButtonConfigUI: binding menus (rows are built by Reload, which Everest's module variants override and call from their ctor); while remapping, the first key/button pressed goes to AddRemap (hooked), which adds it to the binding and reloads.
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste {
    public partial class KeyboardConfigUI : TextMenu {
        public Binding remappingBinding;
        public bool remapping;

        public KeyboardConfigUI() {
            OnESC = OnCancel = Close;
        }

        public virtual void Reload(int index = -1) {
            Clear();
            Add(new Header(Dialog.Clean("KEY_CONFIG_TITLE")));
            if (index >= 0)
                Selection = index;
        }

        /// <summary>Starts remapping a binding: the next AddRemap goes to it.</summary>
        public void Remap(Binding binding) {
            remappingBinding = binding;
            remapping = true;
        }

        public void AddRemap(Keys key) =>
            On.HookChain.Invoke(On.Celeste.KeyboardConfigUI._AddRemap_Keys, (On.Celeste.KeyboardConfigUI.orig_AddRemap_Keys)((self, k) => self.orig_AddRemap(k)), this, key);

        public void orig_AddRemap(Keys key) {
            remapping = false;
            remappingBinding?.Add(key);
            Reload(Selection);
        }

        /// <summary>While remapping, the first key pressed goes to AddRemap; otherwise the menu updates.</summary>
        public override void Update() {
            if (!remapping)
                base.Update();
            else if (MInput.Keyboard.CurrentState.GetPressedKeys().FirstOrDefault(MInput.Keyboard.Pressed) is Keys key && key != Keys.None)
                AddRemap(key);
        }
    }

    public partial class ButtonConfigUI : TextMenu {
        public Binding remappingBinding;
        public bool remapping;

        public ButtonConfigUI() {
            OnESC = OnCancel = Close;
        }

        public virtual void Reload(int index = -1) {
            Clear();
            Add(new Header(Dialog.Clean("BTN_CONFIG_TITLE")));
            if (index >= 0)
                Selection = index;
        }

        public void Remap(Binding binding) {
            remappingBinding = binding;
            remapping = true;
        }

        public void AddRemap(Buttons button) =>
            On.HookChain.Invoke(On.Celeste.ButtonConfigUI._AddRemap, (On.Celeste.ButtonConfigUI.orig_AddRemap)((self, b) => self.orig_AddRemap(b)), this, button);

        public void orig_AddRemap(Buttons button) {
            remapping = false;
            remappingBinding?.Add(button);
            Reload(Selection);
        }

        public override void Update() {
            if (!remapping)
                base.Update();
            else
                foreach (Buttons button in Enum.GetValues<Buttons>())
                    if (MInput.GamePads[Input.Gamepad].Pressed(button)) {
                        AddRemap(button);
                        return;
                    }
        }
    }
}
