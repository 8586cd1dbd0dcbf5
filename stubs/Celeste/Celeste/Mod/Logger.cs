// Stand-in for Everest's Celeste.Mod.Logger and LogLevel: one line per message to stdout.
using System;
using System.Collections.Generic;

namespace Celeste.Mod {
    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static partial class Logger {
        private static readonly Dictionary<string, LogLevel> minimums = new Dictionary<string, LogLevel>();

        public static void SetLogLevel(string tag, LogLevel level) => minimums[tag] = level;

        public static void Log(LogLevel level, string tag, string message) {
            // Only an exact tag match sets a minimum here, whereas Everest also applies a minimum
            // set for a prefix of the tag.
            if (minimums.TryGetValue(tag, out LogLevel min) && level < min)
                return;
            Console.WriteLine($"({DateTime.Now:HH:mm:ss}) [Everest] [{level}] [{tag}] {message}");
        }

        public static void Log(string tag, string message) => Log(LogLevel.Verbose, tag, message);
        public static void Verbose(string tag, string message) => Log(LogLevel.Verbose, tag, message);
        public static void Debug(string tag, string message) => Log(LogLevel.Debug, tag, message);
        public static void Info(string tag, string message) => Log(LogLevel.Info, tag, message);
        public static void Warn(string tag, string message) => Log(LogLevel.Warn, tag, message);
        public static void Error(string tag, string message) => Log(LogLevel.Error, tag, message);
    }
}
