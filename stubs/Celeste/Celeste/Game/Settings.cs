// Stand-in for the game's Celeste.Settings: the game's options (bindings, speedrun clock, volumes) held as values.
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste {
    public enum SpeedrunType { Off, Chapter, File }

    public partial class Settings {
        /// <summary>
        /// Built here from the defaults below, whereas the game fills Instance from the saved
        /// settings file at startup.
        /// </summary>
        public static Settings Instance = new Settings();

        public SpeedrunType SpeedrunClock;
        public bool DisableFlashes;
        public int MusicVolume = 10, SFXVolume = 10;
        public Binding Left = Bind(Keys.Left, Buttons.DPadLeft), Right = Bind(Keys.Right, Buttons.DPadRight),
            Up = Bind(Keys.Up, Buttons.DPadUp), Down = Bind(Keys.Down, Buttons.DPadDown),
            Jump = Bind(Keys.C, Buttons.A), Dash = Bind(Keys.X, Buttons.X), Grab = Bind(Keys.Z, Buttons.RightShoulder),
            Talk = Bind(Keys.X, Buttons.B), Pause = Bind(Keys.Enter, Buttons.Start), Confirm = Bind(Keys.C, Buttons.A),
            Cancel = Bind(Keys.X, Buttons.B), Journal = Bind(Keys.Tab, Buttons.LeftTrigger),
            QuickRestart = new Binding(), DemoDash = new Binding();

        private static Binding Bind(Keys key, Buttons button) {
            Binding binding = new Binding();
            binding.Add(key);
            binding.Add(button);
            return binding;
        }

        public void ApplyMusicVolume() => Audio.MusicVolume = MusicVolume / 10f;
        public void ApplySFXVolume() => Audio.SfxVolume = SFXVolume / 10f;
    }
}
