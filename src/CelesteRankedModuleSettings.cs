/*
 * Holds the mod's saved settings on an Everest settings object. A few options are shown in the mod
 * menu under localized dialog keys. A group of keybindings sits under the Chat, HUD and Replay
 * sub-headers, each with a default keyboard key. Many values are marked [SettingIgnore], which
 * keeps them out of that menu: HUD positions, opacities, decimal counts, remembered queue choices
 * and one-shot latches. Properties with no initializer start at their type's default, so enums
 * take their zero member, floats 0, bools false, and strings and the exclusion list null.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CelesteRanked
{
    /// <summary>
    /// SettingName on the class gives the dialog key Everest uses as the title of this settings
    /// section.
    /// </summary>
    [SettingName("CelesteRanked")]
    public class CelesteRankedModuleSettings : EverestModuleSettings
    {
        /// <summary>
        /// No initializer, so this starts at the enum's zero member, as does ReplayInputDisplay.
        /// </summary>
        [SettingIgnore] public RoomNameDisplay RoomName { get; set; }
        [SettingIgnore] public ReplayInputMode ReplayInputDisplay { get; set; }
        /// <summary>
        /// Starts at 0f, unlike its partner ReplayInputHudY further down, which starts at 932f.
        /// </summary>
        [SettingIgnore] public float ReplayInputHudX { get; set; }

        // ---- Visible settings ----------------------------------------------------------
        [SettingName("RANKED_KB_LIVE_GHOST")]
        [DefaultButtonBinding(default, Keys.O)]
        public ButtonBinding LiveGhostToggle { get; set; }

        /// <summary>
        /// Shown in the menu with no initializer, so it begins at the enum's zero member.
        /// </summary>
        [SettingName("RANKED_SETTING_DISCORD_PRESENCE")]
        public DiscordPresenceMode DiscordPresenceMode { get; set; }

        /// <summary>
        /// The `= false` initializer matches the bool default, so removing it changes nothing.
        /// </summary>
        [SettingName("RANKED_SETTING_MUTE_IN_BACKGROUND")]
        public bool MuteInBackground { get; set; } = false;

        // ---- Non-rendered ---------------------------------------------------------------
        [SettingIgnore] public int HudOpacity { get; set; } = 70;
        /// <summary>
        /// Starts at 67, while HudOpacity starts at 70.
        /// </summary>
        [SettingIgnore] public int LiveGhostOpacity { get; set; } = 67;
        [SettingIgnore] public bool PlsSendMeYourCrashReports { get; set; }
        // Remembered difficulty selection per ranked queue section.
        [SettingIgnore] public bool RememberQueueDifficulty { get; set; } = true;
        /// <summary>
        /// These three strings stay null until something assigns them.
        /// </summary>
        [SettingIgnore] public string LastQueueTier { get; set; }
        [SettingIgnore] public string LastQueueSubTier { get; set; }
        [SettingIgnore] public string PendingGymTier { get; set; }
        // ---- Map pool exclusions --------------------------------------------------------
        [SettingIgnore] public List<string> MapPoolExclusions { get; set; }

        // ---- Keybinds -------------------------------------------------------------------
        [SettingSubHeader("Chat")]
        [SettingName("RANKED_KB_CHAT")]
        [DefaultButtonBinding(default, Keys.T)]
        public ButtonBinding ChatToggle { get; set; }

        /// <summary>
        /// SettingSubHeader puts a heading before this binding in the menu, splitting the keybinds
        /// into Chat, HUD and Replay groups.
        /// </summary>
        [SettingSubHeader("HUD")]
        [SettingName("RANKED_KB_TOGGLE_HUD")]
        [DefaultButtonBinding(default, Keys.F3)]
        public ButtonBinding ToggleHud { get; set; }

        /// <summary>
        /// Defaults to Tab, the same key ReplayRoomPicker uses by default.
        /// </summary>
        [SettingName("RANKED_KB_MATCH_JOURNAL")]
        [DefaultButtonBinding(default, Keys.Tab)]
        public ButtonBinding MatchJournal { get; set; }

        /// <summary>
        /// Declared among the HUD keybinds but hidden by SettingIgnore. It starts at
        /// HudStyle.Ranked, and ShowHudHints starts true.
        /// </summary>
        [SettingIgnore] public HudStyle Hud { get; set; } = HudStyle.Ranked;
        [SettingIgnore] public bool ShowHudHints { get; set; } = true;

        /// <summary>
        /// Every binding from here through ReplayGhostPanel falls under the Replay sub-header in
        /// the menu.
        /// </summary>
        [SettingSubHeader("Replay")]
        [SettingName("RANKED_KB_SEEK_BACK")]
        [DefaultButtonBinding(default, Keys.Left)]
        public ButtonBinding ReplaySeekBack { get; set; }

        [SettingName("RANKED_KB_SEEK_FORWARD")]
        [DefaultButtonBinding(default, Keys.Right)]
        public ButtonBinding ReplaySeekForward { get; set; }

        [SettingName("RANKED_KB_SPEED_UP")]
        [DefaultButtonBinding(default, Keys.Up)]
        public ButtonBinding ReplaySpeedUp { get; set; }

        [SettingName("RANKED_KB_SPEED_DOWN")]
        [DefaultButtonBinding(default, Keys.Down)]
        public ButtonBinding ReplaySpeedDown { get; set; }

        [SettingName("RANKED_KB_FRAME_BACK")]
        [DefaultButtonBinding(default, Keys.OemComma)]
        public ButtonBinding ReplayStepBack { get; set; }

        [SettingName("RANKED_KB_FRAME_FORWARD")]
        [DefaultButtonBinding(default, Keys.OemPeriod)]
        public ButtonBinding ReplayStepForward { get; set; }

        [SettingName("RANKED_KB_PAUSE_PLAY")]
        [DefaultButtonBinding(default, Keys.Space)]
        public ButtonBinding ReplayPausePlay { get; set; }

        /// <summary>
        /// Shares its Tab default with MatchJournal.
        /// </summary>
        [SettingName("RANKED_KB_ROOM_PICKER")]
        [DefaultButtonBinding(default, Keys.Tab)]
        public ButtonBinding ReplayRoomPicker { get; set; }

        [SettingName("RANKED_KB_PLAY_FROM_HERE")]
        [DefaultButtonBinding(default, Keys.P)]
        public ButtonBinding ReplayPlayFromHere { get; set; }

        [SettingName("RANKED_KB_DEBUG_MAP")]
        [DefaultButtonBinding(default, Keys.F6)]
        public ButtonBinding PracticeDebugMap { get; set; }

        /// <summary>
        /// Uses the array form of DefaultButtonBinding, so the default holds one Buttons value left
        /// at default plus two keys, LeftControl and B.
        /// </summary>
        [SettingName("RANKED_KB_HITBOXES")]
        [DefaultButtonBinding(new Buttons[] { default }, new Keys[] { Keys.LeftControl, Keys.B })]
        public ButtonBinding ReplayHitboxes { get; set; }

        [SettingName("RANKED_KB_INFO_HUD")]
        [DefaultButtonBinding(new Buttons[] { default }, new Keys[] { Keys.LeftControl, Keys.I })]
        public ButtonBinding ReplayInfoHud { get; set; }

        [SettingName("RANKED_KB_PREV_DEATH")]
        [DefaultButtonBinding(default, Keys.B)]
        public ButtonBinding ReplayPrevDeath { get; set; }

        [SettingName("RANKED_KB_NEXT_DEATH")]
        [DefaultButtonBinding(default, Keys.N)]
        public ButtonBinding ReplayNextDeath { get; set; }

        /// <summary>
        /// Defaults to O, the same key LiveGhostToggle uses by default.
        /// </summary>
        [SettingName("RANKED_KB_TOGGLE_GHOSTS")]
        [DefaultButtonBinding(default, Keys.O)]
        public ButtonBinding ReplayToggleGhosts { get; set; }

        [SettingName("RANKED_KB_SWITCH_POV")]
        [DefaultButtonBinding(default, Keys.Q)]
        public ButtonBinding ReplaySwitchPov { get; set; }

        [SettingName("RANKED_KB_GHOST_PANEL")]
        [DefaultButtonBinding(default, Keys.G)]
        public ButtonBinding ReplayGhostPanel { get; set; }

        /// <summary>
        /// Shown in the menu and starts at GhostLook.Real.
        /// </summary>
        [SettingName("RANKED_SETTING_GHOST_LOOK")]
        public GhostLook OpponentGhostLook { get; set; } = GhostLook.Real;

        [SettingName("RANKED_SETTING_GHOST_LABELS")]
        public bool ShowGhostLabels { get; set; } = true;

        /// <summary>
        /// These three coordinates start at fixed values: input Y 932, info X 1440, info Y 120.
        /// ReplayInputHudX, declared near the top, has no initializer and starts at 0.
        /// </summary>
        [SettingIgnore] public float ReplayInputHudY     { get; set; } = 932f;
        [SettingIgnore] public float ReplayInfoHudX      { get; set; } = 1440f;
        [SettingIgnore] public float ReplayInfoHudY      { get; set; } = 120f;

        /// <summary>
        /// All four decimal counts start at 2.
        /// </summary>
        [SettingIgnore] public int InfoHudPositionDecimals { get; set; } = 2;
        [SettingIgnore] public int InfoHudSpeedDecimals    { get; set; } = 2;
        [SettingIgnore] public int InfoHudVelocityDecimals { get; set; } = 2;
        [SettingIgnore] public int InfoHudSubpixelDecimals { get; set; } = 2;
        /// <summary>
        /// No initializer, so this starts false, while the two bools below start true.
        /// </summary>
        [SettingIgnore] public bool InfoHudPixelsPerFrame  { get; set; }
        [SettingIgnore] public bool ChatAutoClose          { get; set; } = true;
        [SettingIgnore] public bool ReplayInputsInOverlay  { get; set; } = true;
        // One-shot latches for seeding keybind defaults.
        [SettingIgnore] public bool KeybindDefaultsApplied { get; set; }
        /// <summary>
        /// Starts false, like KeybindDefaultsApplied and JournalControllerDefaultsApplied.
        /// </summary>
        [SettingIgnore] public bool MatchJournalDefaultApplied { get; set; }
        [SettingIgnore] public bool JournalControllerDefaultsApplied { get; set; }
    }
}
