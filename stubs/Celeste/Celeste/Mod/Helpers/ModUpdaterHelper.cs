// Stand-in for Everest's Celeste.Mod.Helpers.ModUpdaterHelper: the startup update check (no update server here: done, no updates).
using System.Collections.Generic;

namespace Celeste.Mod.Helpers {
    public partial class ModUpdateInfo {
        public string Name { get; set; }
        public string Version { get; set; }
        public string URL { get; set; }
    }

    public static partial class ModUpdaterHelper {
        public static bool IsAsyncUpdateCheckingDone() => true;

        public static SortedDictionary<ModUpdateInfo, EverestModuleMetadata> GetAsyncLoadedModUpdates() =>
            new SortedDictionary<ModUpdateInfo, EverestModuleMetadata>(Comparer<ModUpdateInfo>.Create((a, b) => string.CompareOrdinal(a.Name, b.Name)));
    }
}
