using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Celeste.Mod.CelesteRanked.Interop;

// Everest's dependency downloader screen. The type is not public, so it is
// resolved by name at runtime: if Everest ever renames or removes any of this,
// the lookups come back as null and the caller warns rather than crashing.
internal static class EverestDownloader {
    private const string TypeName = "Celeste.Mod.UI.OuiDependencyDownloader";

    /// <summary>
    /// Each access repeats the reflection lookups, and all three must resolve.
    /// </summary>
    public static bool Available =>
        DownloaderType != null && MissingField != null && GotoMethod != null;

    private static FieldInfo? MissingField =>
        DownloaderType?.GetField("MissingDependencies", BindingFlags.Static | BindingFlags.Public);

    /// <summary>
    /// This is the first public Goto&lt;T&gt;() overload that takes no arguments.
    /// </summary>
    private static MethodInfo? GotoMethod =>
        typeof(Overworld).GetMethods()
            .FirstOrDefault(m => m.Name == "Goto" && m.IsGenericMethodDefinition
                && m.GetParameters().Length == 0);

    // hands the missing mods to Everest's downloader and opens its screen
    public static bool TryStart(Overworld overworld, List<EverestModuleMetadata> missing) {
        try {
            var field = MissingField;
            var start = GotoMethod;
            // This is rechecked here because callers may not have consulted Available first.
            if (DownloaderType == null || field == null || start == null) {
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[Downloader] {TypeName} not reachable, Everest may have changed");
                return false;
            }

            // The list is set before the Goto call so it is in place when the downloader screen
            // opens.
            field.SetValue(null, missing);
            start
                .MakeGenericMethod(DownloaderType)
                .Invoke(overworld, null);
            return true;
        } catch (Exception e) {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[Downloader] Couldn't start: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// This is resolved once on first use of the class. It is null when Everest's assembly has no
    /// type by this name.
    /// </summary>
    private static readonly Type? DownloaderType =
        typeof(Everest).Assembly.GetType(TypeName);
}
