// Stand-in for smaller game services the mod names: Achievements, AutoSplitterInfo, MenuOptions, Postcard, SpeedrunTimerDisplay, rumble enums, Editor.MapEditor and Pico8.
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public enum Achievement { CH1, CH2, CH3, CH4, CH5, CH6, CH7, CH8, HEARTS, CASS, COMPLETE, PICO8 }

    public static partial class Achievements {
        public static HashSet<Achievement> Unlocked = new HashSet<Achievement>();

        /// <summary>
        /// Recorded only in the in-memory Unlocked set here; the game unlocks the achievement
        /// through the platform's achievement service.
        /// </summary>
        public static void Register(Achievement achievement) =>
            On.HookChain.Invoke(On.Celeste.Achievements._Register, (On.Celeste.Achievements.orig_Register)(a => Unlocked.Add(a)), achievement);

        public static bool Has(Achievement achievement) => Unlocked.Contains(achievement);
    }

    /// <summary>What the game exposes to speedrun auto-splitters; updated each frame by the game.</summary>
    public partial class AutoSplitterInfo {
        public string Level;
        public bool TimerActive;

        public void Update() =>
            On.HookChain.Invoke(On.Celeste.AutoSplitterInfo._Update, (On.Celeste.AutoSplitterInfo.orig_Update)(self => self.orig_Update()), this);

        /// <summary>
        /// Only Level and TimerActive are filled here; the game's version also exposes chapter,
        /// mode, times and collectible counts.
        /// </summary>
        public void orig_Update() {
            Level level = Engine.Scene as Level;
            Level = level?.Session.Level;
            TimerActive = level != null && !level.Completed;
        }
    }

    public static partial class MenuOptions {
        /// <summary>The game's options menu (the caller adds it to a scene and sets its close handlers).</summary>
        public static TextMenu Create(bool inGame = false, EventInstance snapshot = null) =>
            (TextMenu)On.HookChain.Invoke(On.Celeste.MenuOptions._Create, (On.Celeste.MenuOptions.orig_Create)((i, s) => orig_Create()), inGame, snapshot);

        /// <summary>
        /// The inGame and snapshot arguments are dropped, and only a few options are built; the
        /// game's options menu has many more entries.
        /// </summary>
        private static TextMenu orig_Create() {
            TextMenu menu = new TextMenu();
            menu.Add(new TextMenu.Header(Dialog.Clean("options_title")));
            menu.Add(new TextMenu.SubHeader(Dialog.Clean("options_gameplay")));
            menu.Add(new TextMenu.Slider(Dialog.Clean("options_speedrun"), i => ((SpeedrunType)i).ToString(), 0, 2, (int)Settings.Instance.SpeedrunClock)
                .Change(i => Settings.Instance.SpeedrunClock = (SpeedrunType)i));
            menu.Add(new TextMenu.OnOff(Dialog.Clean("options_disableflashes"), Settings.Instance.DisableFlashes)
                .Change(b => Settings.Instance.DisableFlashes = b));
            menu.Add(new TextMenu.SubHeader(Dialog.Clean("options_audio")));
            menu.Add(new TextMenu.Slider(Dialog.Clean("options_music"), i => i.ToString(), 0, 10, Settings.Instance.MusicVolume)
                .Change(i => { Settings.Instance.MusicVolume = i; Settings.Instance.ApplyMusicVolume(); }));
            menu.Add(new TextMenu.Slider(Dialog.Clean("options_sounds"), i => i.ToString(), 0, 10, Settings.Instance.SFXVolume)
                .Change(i => { Settings.Instance.SFXVolume = i; Settings.Instance.ApplySFXVolume(); }));
            return menu;
        }
    }

    /// <summary>The chapter postcard: shows its text until confirm is pressed.</summary>
    public partial class Postcard : Entity {
        public string Message;

        public Postcard(string message) {
            Message = message;
            Tag = Tags.HUD;
        }

        public IEnumerator DisplayRoutine() =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.Postcard._DisplayRoutine, (On.Celeste.Postcard.orig_DisplayRoutine)(self => self.orig_DisplayRoutine()), this);

        public IEnumerator orig_DisplayRoutine() {
            while (!Input.MenuConfirm.Pressed)
                yield return null;
            RemoveSelf();
        }

        public override void Render() => ActiveFont.Draw(Message, new Vector2(960f, 540f), new Vector2(0.5f, 0.5f), Vector2.One, Color.Black);
    }

    /// <summary>The speedrun clock's time drawing (text only here).</summary>
    public static partial class SpeedrunTimerDisplay {
        public static void CalculateBaseSizes() { }
        /// <summary>
        /// The valid, finished and bestTime flags are ignored, so the time is always drawn white;
        /// the game changes the timer's look with them.
        /// </summary>
        public static void DrawTime(Vector2 position, string timeString, float scale = 1f, bool valid = true, bool finished = false, bool bestTime = false, float alpha = 1f) =>
            ActiveFont.Draw(timeString, position, new Vector2(0f, 1f), Vector2.One * scale, Color.White * alpha);
        public static float GetTimeWidth(string timeString, float scale = 1f) => ActiveFont.Measure(timeString).X * scale;
    }

    public enum RumbleStrength { Light, Medium, Strong, Climb }
    public enum RumbleLength { Short, Medium, Long, FullSecond }
}

namespace Celeste.Editor {
    /// <summary>The debug map editor scene (nothing is edited here).</summary>
    public partial class MapEditor : Scene {
        public AreaKey Area;

        public MapEditor(AreaKey area, bool reloadMapData = true) =>
            On.HookChain.Invoke(On.Celeste.Editor.MapEditor._ctor, (On.Celeste.Editor.MapEditor.orig_ctor)((self, a, r) => self.Area = a), this, area, reloadMapData);
    }
}

namespace Celeste.Pico8 {
    /// <summary>The PICO-8 emulator scene (not run here).</summary>
    public partial class Emulator : Scene { }
}
