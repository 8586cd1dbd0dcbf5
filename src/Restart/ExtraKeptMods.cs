/*
 * Holds one process-wide list of extra mod names for the current launch. SetForThisLaunch replaces
 * the whole list, skipping blank names and exact duplicates (compared case-sensitively) and
 * keeping first-seen order.
 */
namespace Celeste.Mod.CelesteRanked.Restart
{
    internal static class ExtraKeptMods
    {
        private static readonly List<string> _names = [];

        public static IReadOnlyList<string> Names => _names;
        public static bool Any => _names.Count > 0;

        public static void SetForThisLaunch(IEnumerable<string> names)
        {
            _names.Clear();
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (_names.Contains(name)) continue;
                _names.Add(name);
            }
        }

        public static string[] ToArray() => _names.ToArray();

        public static string Summary => string.Join(", ", _names);
    }
}
