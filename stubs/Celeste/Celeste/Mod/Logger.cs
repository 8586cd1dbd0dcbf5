// Stand-in for Everest's Celeste.Mod.Logger: writes each line to stdout.
using System;

namespace Celeste.Mod
{
    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static partial class Logger
    {
        public static void Log(LogLevel level, string tag, string message) =>
            Console.WriteLine($"[{level}] [{tag}] {message}");
    }
}
