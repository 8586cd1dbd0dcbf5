// Stand-in for Everest's Celeste.Mod.EverestModule: the module lifecycle and its settings, kept as YAML in the save folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public abstract partial class EverestModule {
        public EverestModuleMetadata Metadata { get; set; }

        public virtual Type SettingsType => null;
        public EverestModuleSettings _Settings { get; set; }

        public abstract void Load();
        public virtual void Initialize() { }
        public virtual void LoadContent(bool firstLoad) { }
        public abstract void Unload();

        /// <summary>Adds this module's options to Everest's mod options menu (the stand-in adds none by default).</summary>
        public virtual void CreateModMenuSection(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot) { }

        private string SettingsPath => UserIO.GetSaveFilePath("modsettings-" + Metadata?.Name);

        /// <summary>New settings of SettingsType, read over from modsettings-Name.celeste when it exists; unset ButtonBindings get their defaults.</summary>
        public virtual void LoadSettings() {
            if (SettingsType == null)
                return;
            _Settings = (EverestModuleSettings)Activator.CreateInstance(SettingsType);
            if (File.Exists(SettingsPath)) {
                try {
                    object loaded = new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                        .Deserialize(File.ReadAllText(SettingsPath), SettingsType);
                    if (loaded != null)
                        _Settings = (EverestModuleSettings)loaded;
                } catch (Exception e) {
                    Logger.Log(LogLevel.Warn, "EverestModule", $"Failed to load the settings of {Metadata.Name}: {e.Message}");
                }
            }
            foreach (PropertyInfo prop in SettingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                if (prop.PropertyType != typeof(ButtonBinding) || !prop.CanRead || !prop.CanWrite)
                    continue;
                if (prop.GetValue(_Settings) is not ButtonBinding binding) {
                    DefaultButtonBindingAttribute def = prop.GetCustomAttribute<DefaultButtonBindingAttribute>();
                    binding = new ButtonBinding(def?.Buttons ?? Array.Empty<Microsoft.Xna.Framework.Input.Buttons>(), def?.Keys ?? Array.Empty<Microsoft.Xna.Framework.Input.Keys>());
                    prop.SetValue(_Settings, binding);
                }
                _ = binding.Button;
            }
        }

        /// <summary>Writes every public get/set property of the settings to modsettings-Name.celeste.</summary>
        public virtual void SaveSettings() {
            if (SettingsType == null || _Settings == null)
                return;
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (PropertyInfo prop in SettingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (prop.CanRead && prop.GetSetMethod() != null && prop.GetIndexParameters().Length == 0 && prop.GetCustomAttribute<YamlIgnoreAttribute>() == null)
                    values[prop.Name] = prop.GetValue(_Settings);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, new SerializerBuilder().Build().Serialize(values));
        }
    }

    public partial class EverestModuleSettings {
    }

    /// <summary>One entry of a mod's everest.yaml, plus where the loader found it.</summary>
    public partial class EverestModuleMetadata {
        private string versionString;

        public string Name { get; set; }

        [YamlMember(Alias = "Version")]
        public string VersionString {
            get => versionString;
            set {
                versionString = value;
                string digits = new string((value ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
                // Text after the leading digits and dots is dropped, so "2.3.1-beta" gives 2.3.1,
                // "5" gives 5.0, and a string with no leading digits gives 0.0 instead of failing;
                // Everest builds the Version with new Version on the part before '-', which throws
                // on such strings.
                Version = System.Version.TryParse(digits.Contains('.') ? digits : digits + ".0", out Version v) ? v : new Version(0, 0);
            }
        }

        [YamlIgnore] public Version Version { get; set; } = new Version(0, 0);
        public string DLL { get; set; }
        public List<EverestModuleMetadata> Dependencies { get; set; } = new List<EverestModuleMetadata>();
        public List<EverestModuleMetadata> OptionalDependencies { get; set; } = new List<EverestModuleMetadata>();
        [YamlIgnore] public string PathDirectory { get; set; } = "";
        [YamlIgnore] public string PathArchive { get; set; } = "";

        /// <summary>SHA-256 of the mod's archive, else of its DLL; null when neither is on disk.</summary>
        [YamlIgnore] public byte[] Hash {
            get {
                string file = !string.IsNullOrEmpty(PathArchive) ? PathArchive
                    : !string.IsNullOrEmpty(DLL) ? Path.Combine(PathDirectory ?? "", DLL) : null;
                // The file is read whole and hashed again on every get; Everest's own mod
                // checksums are xxHash64, so these bytes differ from the ones it computes.
                return file != null && File.Exists(file) ? System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file)) : null;
            }
        }

        public override string ToString() => Name + " " + VersionString;
    }
}
