// Stand-in for Everest's Celeste.Mod.Helpers.ModUpdaterHelper: the startup update check against an update list in Everest's form (mod name -> Version, URL), read from $EVEREST_UPDATE_LIST (a file path or a local URL); without it, done with no updates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using YamlDotNet.Serialization;

namespace Celeste.Mod.Helpers {
    public partial class ModUpdateInfo {
        public string Name { get; set; }
        public string Version { get; set; }
        public string URL { get; set; }
    }

    public static partial class ModUpdaterHelper {
        private static readonly HttpClient http = new HttpClient();
        private static Task<SortedDictionary<ModUpdateInfo, EverestModuleMetadata>> check;

        /// <summary>Starts the check on the first call (every module is registered by then).</summary>
        public static bool IsAsyncUpdateCheckingDone() => (check ??= Task.Run(CheckLoadedMods)).IsCompleted;

        /// <summary>Each loaded mod with a higher version in the update list; null while checking or when the list can't be read.</summary>
        public static SortedDictionary<ModUpdateInfo, EverestModuleMetadata> GetAsyncLoadedModUpdates() =>
            IsAsyncUpdateCheckingDone() && check.IsCompletedSuccessfully ? check.Result : null;

        private static SortedDictionary<ModUpdateInfo, EverestModuleMetadata> CheckLoadedMods() {
            var updates = new SortedDictionary<ModUpdateInfo, EverestModuleMetadata>(Comparer<ModUpdateInfo>.Create((a, b) => string.CompareOrdinal(a.Name, b.Name)));
            Dictionary<string, ModUpdateInfo> list = ReadUpdateList();
            foreach (EverestModuleMetadata mod in Everest.Modules.Select(m => m.Metadata))
                if (list.TryGetValue(mod.Name, out ModUpdateInfo info) && new EverestModuleMetadata { VersionString = info.Version }.Version > mod.Version)
                    updates[info] = mod;
            return updates;
        }

        /// <summary>The update list (empty without $EVEREST_UPDATE_LIST).</summary>
        internal static Dictionary<string, ModUpdateInfo> ReadUpdateList() {
            string source = Environment.GetEnvironmentVariable("EVEREST_UPDATE_LIST");
            if (string.IsNullOrEmpty(source))
                return new Dictionary<string, ModUpdateInfo>();
            Dictionary<string, ModUpdateInfo> list = new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                .Deserialize<Dictionary<string, ModUpdateInfo>>(System.Text.Encoding.UTF8.GetString(Read(source))) ?? new Dictionary<string, ModUpdateInfo>();
            foreach (var (name, info) in list)
                info.Name = name;
            return list;
        }

        /// <summary>The bytes at an http(s) URL or a file path.</summary>
        internal static byte[] Read(string source) => source.StartsWith("http://") || source.StartsWith("https://")
            ? http.GetByteArrayAsync(source).Result : File.ReadAllBytes(source);
    }
}
