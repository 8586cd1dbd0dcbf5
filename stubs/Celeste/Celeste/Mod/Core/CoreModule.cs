// Stand-in for Everest's Celeste.Mod.Core.CoreModule and CoreModuleSettings: Everest's own module and its settings (modsettings-Everest.celeste).
using System;

namespace Celeste.Mod.Core {
    public partial class CoreModule : EverestModule {
        public static readonly CoreModule Instance = new CoreModule();
        public static CoreModuleSettings Settings => (CoreModuleSettings)Instance._Settings;

        public CoreModule() {
            // The version is fixed at 1.0.0 in this stub, whereas Everest's module reports the
            // Everest build that is installed.
            Metadata = new EverestModuleMetadata { Name = "Everest", VersionString = "1.0.0" };
            _Settings = new CoreModuleSettings();
        }

        public override Type SettingsType => typeof(CoreModuleSettings);
        public override void Load() { }
        public override void Unload() { }
    }

    public partial class CoreModuleSettings : EverestModuleSettings {
        public enum VanillaTristate { Never, Everest, Always }

        public string CurrentVersion { get; set; }
        public VanillaTristate DebugMode { get; set; } = VanillaTristate.Never;
        public bool DebugModeInEverest { get; set; }
        public Everest.CompatMode CompatibilityMode { get; set; } = Everest.CompatMode.None;
        public bool LaunchWithoutIntro { get; set; }
        public bool AutoUpdateModsOnStartup { get; set; }
        public bool DiscordRichPresence { get; set; }
        public int DebugRCPort { get; set; } = 32270;
    }
}
