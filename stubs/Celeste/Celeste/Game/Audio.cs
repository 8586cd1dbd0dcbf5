// Stand-in for the game's Celeste.Audio and SFX: no sound device; calls go through their hooks and keep the state the mod reads (current music/ambience, volumes, pause).
using FMOD.Studio;
using Microsoft.Xna.Framework;

namespace Celeste {
    public static partial class Audio {
        public static bool ready = true;
        public static string CurrentMusic, CurrentAmbience;
        public static bool PauseGameplaySfx;
        public static float SfxVolume = 1f, MusicVolume = 1f;

        /// <summary>
        /// None of the Play overloads start the instance, and their position and parameter
        /// arguments are dropped; in the game Play starts the event and applies them.
        /// </summary>
        public static EventInstance Play(string path) =>
            (EventInstance)On.HookChain.Invoke(On.Celeste.Audio._Play_string, (On.Celeste.Audio.orig_Play_string)(p => CreateInstance(p)), path);

        public static EventInstance Play(string path, string param, float value) =>
            (EventInstance)On.HookChain.Invoke(On.Celeste.Audio._Play_string_string_float,
                (On.Celeste.Audio.orig_Play_string_string_float)((p, n, v) => CreateInstance(p)), path, param, value);

        public static EventInstance Play(string path, Vector2 position) =>
            (EventInstance)On.HookChain.Invoke(On.Celeste.Audio._Play_string_Vector2,
                (On.Celeste.Audio.orig_Play_string_Vector2)((p, pos) => CreateInstance(p, pos)), path, position);

        public static EventInstance Play(string path, Vector2 position, string param, float value) =>
            (EventInstance)On.HookChain.Invoke(On.Celeste.Audio._Play_string_Vector2_string_float,
                (On.Celeste.Audio.orig_Play_string_Vector2_string_float)((p, pos, n, v) => CreateInstance(p, pos)), path, position, param, value);

        public static EventInstance Play(string path, Vector2 position, string param, float value, string param2, float value2) =>
            (EventInstance)On.HookChain.Invoke(On.Celeste.Audio._Play_string_Vector2_string_float_string_float,
                (On.Celeste.Audio.orig_Play_string_Vector2_string_float_string_float)((p, pos, n, v, n2, v2) => CreateInstance(p, pos)), path, position, param, value, param2, value2);

        /// <summary>A fresh (silent) instance for an event path; null for an empty path.</summary>
        public static EventInstance CreateInstance(string path, Vector2? position = null) =>
            string.IsNullOrEmpty(path) ? null : new EventInstance(GetEventDescription(path));

        public static EventDescription GetEventDescription(string path) =>
            string.IsNullOrEmpty(path) ? null : new EventDescription(path);

        public static void Stop(EventInstance instance, bool allowFadeOut = true) =>
            On.HookChain.Invoke(On.Celeste.Audio._Stop, (On.Celeste.Audio.orig_Stop)((i, f) => i?.stop(f ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE)), instance, allowFadeOut);

        public static void SetParameter(EventInstance instance, string param, float value) =>
            On.HookChain.Invoke(On.Celeste.Audio._SetParameter, (On.Celeste.Audio.orig_SetParameter)((i, p, v) => i?.setParameterValue(p, v)), instance, param, value);

        /// <summary>Sets the current music event; true when it changed.</summary>
        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) =>
            (bool)On.HookChain.Invoke(On.Celeste.Audio._SetMusic, (On.Celeste.Audio.orig_SetMusic)((p, s, f) => orig_SetMusic(p)), path, startPlaying, allowFadeOut);

        /// <summary>
        /// startPlaying and allowFadeOut are ignored here: only the stored path changes, and no
        /// music event is created, stopped or started as in the game.
        /// </summary>
        private static bool orig_SetMusic(string path) {
            if (CurrentMusic == path)
                return false;
            CurrentMusic = path;
            return true;
        }

        public static bool SetAmbience(string path, bool startPlaying = true) {
            if (CurrentAmbience == path)
                return false;
            CurrentAmbience = path;
            return true;
        }

        /// <summary>
        /// An empty body, while the game stops every event on the named bus.
        /// </summary>
        public static void BusStopAll(string path, bool immediate = false) { }
    }

    /// <summary>The game's sound event paths the mod names.</summary>
    public static partial class SFX {
        public const string char_theo_yolo_fist = "event:/char/theo/yolo_fist";
        public const string game_gen_secret_revealed = "event:/game/general/secret_revealed";
        public const string ui_main_button_back = "event:/ui/main/button_back";
        public const string ui_main_button_invalid = "event:/ui/main/button_invalid";
        public const string ui_main_button_select = "event:/ui/main/button_select";
        public const string ui_main_button_climb = "event:/ui/main/button_climb";
        public const string ui_main_button_toggle_on = "event:/ui/main/button_toggle_on";
        public const string ui_main_button_toggle_off = "event:/ui/main/button_toggle_off";
        public const string ui_main_roll_down = "event:/ui/main/roll_down";
        public const string ui_main_roll_up = "event:/ui/main/roll_up";
        public const string ui_main_rollover_down = "event:/ui/main/rollover_down";
        public const string ui_main_rollover_up = "event:/ui/main/rollover_up";
        public const string ui_main_title_firstinput = "event:/ui/main/title_firstinput";
        public const string ui_main_whoosh_large_in = "event:/ui/main/whoosh_large_in";
        public const string ui_main_whoosh_large_out = "event:/ui/main/whoosh_large_out";
    }
}
