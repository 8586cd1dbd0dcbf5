/*
 * Formats millisecond durations as run times and signed deltas.
 */
namespace Celeste.Mod.CelesteRanked.UI
{
    public static class TimeFormat
    {
        public static string Run(long ms)
        {
            // Negative times clamp to 00:00.000.
            if (ms < 0) ms = 0;

            long miliSecs = ms % 1000;
            long totalSecs = ms / 1000;

            long secs = totalSecs % 60;
            long totalMins = totalSecs / 60;

            long mins = totalMins % 60;
            long hours = totalMins / 60;

            // Example: 3,723,456 ms gives 01:02:03.456, while 83,456 ms gives 01:23.456; the hours
            // field is left out under an hour.
            return hours > 0
                ? $"{hours:00}:{mins:00}:{secs:00}.{miliSecs:000}"
                : $"{mins:00}:{secs:00}.{miliSecs:000}";
        }

        public static string Run(uint ms) => Run((long)ms);

        public static string Run(long? ms) => ms.HasValue ? Run(ms.Value) : "-";

        public static string Delta(long deltaMs)
        {
            string sign = deltaMs >= 0 ? "+" : "-";
            // Example: -1500 gives (-1.500s); zero is shown with a plus sign.
            return $"({sign}{Math.Abs(deltaMs) / 1000f:0.000}s)";
        }
    }
}
