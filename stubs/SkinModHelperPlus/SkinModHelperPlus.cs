// Stand-in for the SkinModHelperPlus mod: the skins loaded mods list in their SkinModHelperConfig.yaml, the general skins its settings wear, the dash count its dash colours read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.SkinModHelper {
    public class SkinModHelperModule : EverestModule {
        private static SkinModHelperModule instance;

        public override Type SettingsType => typeof(SkinModHelperSettings);

        public override void Load() => instance = this;

        /// <summary>Every mod is registered by now: their skins are read.</summary>
        public override void Initialize() => SkinsSystem.Load();

        public override void Unload() { }

        /// <summary>The configs of the general skins the settings wear, in their order.</summary>
        public static List<SkinModHelperConfig> GetEnabledGeneralSkins() =>
            ((SkinModHelperSettings)instance._Settings).GeneralSkins.Where(SkinsSystem.OtherskinConfigs.ContainsKey)
                .Select(id => SkinsSystem.OtherskinConfigs[id]).ToList();

        /// <summary>The player skin whose sprite mode is hashValue, else null.</summary>
        public static string GetPlayerSkinName(int hashValue) =>
            SkinsSystem.PlayerSkins.TryGetValue(hashValue, out string name) ? name : null;
    }

    public class SkinModHelperSettings : EverestModuleSettings {
        /// <summary>The general skins worn, by name.</summary>
        public List<string> GeneralSkins { get; set; } = new List<string>();
    }

    /// <summary>One entry of a mod's SkinModHelperConfig.yaml.</summary>
    public class SkinModHelperConfig {
        public string SkinName { get; set; }

        /// <summary>A general skin swaps the whole player sprite ("player" + SkinName); any other skin is a sprite mode of its own.</summary>
        public bool General { get; set; }
    }

    public static class SkinsSystem {
        /// <summary>The general skins by name.</summary>
        public static Dictionary<string, SkinModHelperConfig> OtherskinConfigs = new Dictionary<string, SkinModHelperConfig>();

        /// <summary>The other skins' names by sprite mode.</summary>
        internal static Dictionary<int, string> PlayerSkins = new Dictionary<int, string>();

        internal static void Load() {
            foreach (EverestModule module in Everest.Modules) {
                string file = Path.Combine(module.Metadata?.PathDirectory ?? "", "SkinModHelperConfig.yaml");
                if (string.IsNullOrEmpty(module.Metadata?.PathDirectory) || !File.Exists(file))
                    continue;
                foreach (SkinModHelperConfig config in new YamlDotNet.Serialization.Deserializer().Deserialize<List<SkinModHelperConfig>>(File.ReadAllText(file)))
                    if (config.General)
                        OtherskinConfigs[config.SkinName] = config;
                    else
                        PlayerSkins[Mode(config.SkinName)] = config.SkinName;
            }
        }

        /// <summary>A skin's sprite mode: the FNV-1a hash of its name, made non-negative.</summary>
        private static int Mode(string name) {
            uint hash = 2166136261u;
            foreach (char c in name)
                hash = (hash ^ c) * 16777619u;
            return (int)(hash & 0x7FFFFFFFu);
        }
    }

    public static class PlayerSkinSystem {
        private static readonly MethodInfo getDashCount = typeof(PlayerSkinSystem).GetMethod(nameof(GetDashCount));

        /// <summary>The dash count a sprite's dash colours follow: the player's dashes, none for other entities (hooks run through Hook.Invoke).</summary>
        public static int? GetDashCount(Entity entity, PlayerSprite sprite) =>
            (int?)Hook.Invoke(getDashCount, (Func<Entity, PlayerSprite, int?>)((e, s) => (e as Player)?.Dashes), entity, sprite);
    }
}
