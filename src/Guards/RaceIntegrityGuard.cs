using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.Core;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Guards;

/// <summary>
/// Keeps ranked runs comparable: detects and resets assists, cheat
/// mode, variant mode and player-set Extended Variants, and decides
/// when vanilla menus are stripped.
/// </summary>
public static class RaceIntegrityGuard
{
    /// <summary>
    /// True if the player turned on anything that affects ranked
    /// play. Assists the current map forces through its
    /// ForceVariantTrigger entities do NOT count: the map made them.
    /// </summary>
    public static bool HasNonDefaultAssists()
    {
        var save = SaveData.Instance;
        if (save == null) return false;
        var assists = save.Assists;
        // Map-forced assists are only discounted inside a Level. In menus, every non-default
        // assist counts.
        if (Engine.Scene is Level level)
            assists = WithDefaults(assists, MapForcedAssists(level.Session.MapData));
        // Assists is a struct, so Equals compares it with the defaults field by field.
        return !assists.Equals(Assists.Default)
            || save.AssistMode || save.VariantMode || save.CheatMode;
    }
    // === Extended Variants ===

    private static Type _extendedVariants;
    /// <summary>
    /// ??= caches only a non-null result. Until the assembly is loaded, the search repeats on every
    /// access.
    /// </summary>
    private static Type ExtendedVariants => _extendedVariants
        ??= AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "ExtendedVariantMode")
            ?.GetType("ExtendedVariants.Module.ExtendedVariantsModule");

    /// <summary>
    /// A public static property or field of the Extended Variants module,
    /// read by name. Returns null if the module or member is missing.
    /// </summary>
    private static object EvStatic(string member) =>
        ExtendedVariants?.GetProperty(member, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
        ?? ExtendedVariants?.GetField(member, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

    /// <summary>
    /// Any variant the player picked: in Settings (EnabledVariants /
    /// ChangeVariantsRandomly) or applied to the session
    /// (VariantsOverridenByUser).
    /// </summary>
    private static bool PlayerSetExtendedVariants()
    {
        var settings = EvStatic("Settings");
        if (settings != null)
        {
            var t = settings.GetType();
            // Any non-empty collection counts, whatever its contents.
            if (t.GetProperty("EnabledVariants")?.GetValue(settings) is IEnumerable picked
                && picked.Cast<object>().Any())
                return true;
            if (t.GetProperty("ChangeVariantsRandomly")?.GetValue(settings) is true)
                return true;
        }
        var session = EvStatic("Session");
        return session?.GetType().GetField("VariantsOverridenByUser")?.GetValue(session)
            is IEnumerable overridden && overridden.Cast<object>().Any();
    }

    /// <summary>
    /// On a ranked instance, resets player-set Extended Variants to
    /// their defaults.
    /// </summary>
    public static void UndoPlayerSetExtendedVariants()
    {
        // Outside ranked instances nothing is reset.
        if (!CelesteRankedModule.IsRankedInstance || !PlayerSetExtendedVariants())
            return;
        ClearPlayerSetExtendedVariants();
        Logger.Log(LogLevel.Info, "CelesteRanked", "[Anti-cheat] Undid player-set ev");
    }

    private static void ClearPlayerSetExtendedVariants()
    {
        // Resetting the settings alone doesn't clear the random flag or the session overrides, so
        // those are cleared separately below.
        var instance = EvStatic("Instance");
        if (instance != null)
            ExtendedVariants.GetMethod("ResetExtendedVariantsToDefaultSettings")
                ?.Invoke(instance, null);
        var settings = EvStatic("Settings");
        settings?.GetType().GetProperty("ChangeVariantsRandomly")
            ?.SetValue(settings, false);
        var session = EvStatic("Session");
        var victims = session?.GetType().GetField("VariantsOverridenByUser")?.GetValue(session);
        // Clear is called by reflection, so any collection with a parameterless Clear works.
        victims?.GetType().GetMethod("Clear")?.Invoke(victims, null);
    }

    /// <summary>
    /// What this map force-changes: the variantChange values of its
    /// ForceVariantTrigger entities, only looked for when the map is
    /// flagged HasIsaVariantTriggers. Cached per MapData.
    /// </summary>
    private static readonly ConditionalWeakTable<MapData, string[]> _forced = new();

    /// <summary>
    /// Computed once per MapData instance and released along with it. If the flag is missing or
    /// false, the result is an empty list.
    /// </summary>
    private static string[] MapForcedAssists(MapData map) => _forced.GetValue(map, m =>
        !new DynData<MapData>(m).Get<bool?>("HasIsaVariantTriggers").GetValueOrDefault()
            ? Array.Empty<string>()
            : m.Levels.SelectMany(l => l.Triggers)
                .Where(t => t.Name == "ForceVariantTrigger")
                .Select(t => t.Attr("variantChange", ""))
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .ToArray());

    /// <summary>
    /// <paramref name="assists"/> with each named bool field reset to
    /// its default; names that are not bool fields of Assists are
    /// skipped.
    /// </summary>
    private static Assists WithDefaults(Assists assists, string[] fields)
    {
        // Boxed first: FieldInfo.SetValue on an unboxed struct would change a copy. Setting the
        // field on the box and then unboxing keeps the change.
        object boxed = assists;
        foreach (var name in fields)
        {
            // Names that aren't bool fields of Assists, such as variant names, are ignored.
            if (typeof(Assists).GetField(name) is { FieldType: var t } f
                && t == typeof(bool))
                f.SetValue(boxed, f.GetValue(Assists.Default));
        }
        return (Assists)boxed;
    }

    public static void ClearMapForcedAssists(MapData map)
    {
        if (SaveData.Instance != null)
            SaveData.Instance.Assists = WithDefaults(SaveData.Instance.Assists, MapForcedAssists(map));
    }

    public static void EnforceRankedAssistDefaults()
    {
        var save = SaveData.Instance;
        if (save == null) return;
        // Unlike UndoPlayerSetExtendedVariants, this resets even outside a ranked instance.
        save.Assists = Assists.Default;
        save.AssistMode = false;
        save.VariantMode = false;
        save.CheatMode = false;
        ClearPlayerSetExtendedVariants();
    }

    /// <summary>
    /// True when Everest's debug mode is on.
    /// </summary>
    public static bool IsDebugModeActive()
        => CoreModule.Settings.DebugModeInEverest;

    /// <summary>True when Everest runs in legacy XNA compatibility mode.</summary>
    public static bool LegacyXnaActive
        => Everest.CompatibilityMode == Everest.CompatMode.LegacyXNA;

    /// <summary>Turns Everest's compatibility mode off and saves the
    /// setting, if it isn't off already.</summary>
    public static void ForceCompatOff()
    {
        // When the mode is already None, nothing is written or saved.
        if (CoreModule.Settings.CompatibilityMode == Everest.CompatMode.None)
            return;
        CoreModule.Settings.CompatibilityMode = Everest.CompatMode.None;
        CoreModule.Instance.SaveSettings();
    }

    /// <summary>
    /// Sets Everest's debug mode setting to never.
    /// </summary>
    public static void DisableDebugMode()
    {
        CoreModule.Settings.DebugMode = CoreModuleSettings.VanillaTristate.Never;
    }

    /// <summary>
    /// True while vanilla menus should be stripped: during a match,
    /// after a disconnect mid-match, in a lobby, or in the queue room.
    /// </summary>
    public static bool ShouldStripVanillaMenus()
    {
        var match = CelesteRankedModule.Match;
        // This relies on the enum order: every state from Countdown through Results, inclusive,
        // counts as in a match.
        if (match is { State: (>= Match.MatchState.Countdown
            and <= Match.MatchState.Results) })
            return true;
        // A match that was interrupted by a disconnect is back at Idle
        // but still counts.
        if (match is { State: Match.MatchState.Idle,
                       WasMidMatchWhenDisconnected: true })
            return true;
        if (CelesteRankedModule.Lobby.InLobby)
            return true;
        // The queue room is only recognised while the current scene is a Level.
        return Engine.Scene is Level lv && QLWaitingRoom.IsQueue(lv.Session);
    }
}
