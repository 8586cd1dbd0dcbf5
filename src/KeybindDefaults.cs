/*
 * Seeds some of the mod's keybinds once from Celeste's Journal binding and from another mod's
 * saved chat key, then keeps lists of the mod's gameplay bindings that share a key or button with
 * one of Celeste's bindings. RefreshConflicts rebuilds those lists after seeding, after each
 * accepted remap through the two AddRemap hooks, and from PollBindingChanges whenever a hash of
 * all bindings changes. An open keyboard or controller settings menu registered through the Insert
 * methods is held in a static field, so each refresh can swap its warning rows in place until that
 * menu closes. A remap that would make one own binding an exact copy of another in the same
 * context is refused with an error sound.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;
using Celeste.Mod.CelesteRanked.UI;
using Monocle;

namespace Celeste.Mod.CelesteRanked;

public static class KeybindDefaults
{
    /// <summary>
    /// Menus currently showing warnings, or null when none is open; each is cleared by its own
    /// OnClose handler only if it still points at that same menu.
    /// </summary>
    private static TextMenu? _liveKeybindsMenu, _liveControllerMenu;
    /// <summary>
    /// Last hash computed by PollBindingChanges; conflicts are recomputed only when a new hash
    /// differs from it.
    /// </summary>
    private static int _lastBindingsFingerprint;

    // Plain display names for Celeste's own bindings, used by the conflict warnings.
    private static IEnumerable<(string Name, Monocle.Binding Binding)> VanillaBindings()
    {
        // When Celeste's settings are not loaded, the sequence is empty, so the conflict and
        // fingerprint code sees no vanilla bindings at all.
        var s = Settings.Instance;
        if (s is null) yield break;
        yield return ("Left", s.Left);
        yield return ("Right", s.Right);
        yield return ("Up", s.Up);
        yield return ("Down", s.Down);
        yield return ("Jump", s.Jump);
        yield return ("Dash", s.Dash);
        yield return ("Grab", s.Grab);
        yield return ("Talk / Interact", s.Talk);
        yield return ("Pause", s.Pause);
        yield return ("Confirm", s.Confirm);
        yield return ("Cancel", s.Cancel);
        yield return ("Restart Chapter", s.QuickRestart);
        yield return ("Demo Dash", s.DemoDash);
        yield return ("Journal", s.Journal);
    }

    /// <summary>
    /// These read the lists last stored by RefreshConflicts, so they reflect state only as of the
    /// last refresh.
    /// </summary>
    public static bool HasConflicts => Conflicts.Count > 0;
    public static bool HasControllerConflicts => ControllerConflicts.Count > 0;

    // True when either the keyboard or the controller list holds a conflict.
    public static bool HasAnyConflicts => HasConflicts || HasControllerConflicts;

    // Cheap key a menu can compare to decide whether its conflict warnings are stale.
    public static string ConflictSignature => string.Join(",", Conflicts) + "|" + string.Join(",", ControllerConflicts);

    /// <summary>
    /// Each block is guarded by its own saved flag, so each seed runs at most once per settings
    /// file and later user edits are not overwritten; the flag is set and saved even when the
    /// source was empty and nothing was copied.
    /// </summary>
    public static void ApplyIfNeeded()
    {
        var settings = CelesteRankedModule.Settings;

        if (!settings.KeybindDefaultsApplied)
        {
            settings.KeybindDefaultsApplied = true;
            // Only keyboard keys are copied; a missing, unreadable or keyless settings file gives
            // null and leaves ChatToggle unchanged.
            ApplyMatching(settings.ChatToggle, ReadModButtonBindingKeys("CelesteNet.Client", "ButtonChat"));
            CelesteRankedModule.Instance.SaveSettings();
        }
        if (!settings.MatchJournalDefaultApplied)
        {
            settings.MatchJournalDefaultApplied = true;
            // MatchJournal starts on the same keys and buttons as Celeste's Journal, which
            // RefreshConflicts later exempts from counting as a conflict.
            ApplyMatching(settings.MatchJournal, VanillaKeys(Settings.Instance?.Journal));
            ApplyMatchingButtons(settings.MatchJournal, VanillaButtons(Settings.Instance?.Journal));
            CelesteRankedModule.Instance.SaveSettings();
        }
        if (!settings.JournalControllerDefaultsApplied)
        {
            settings.JournalControllerDefaultsApplied = true;
            ApplyMatching(settings.ReplayRoomPicker, VanillaKeys(Settings.Instance?.Journal));
            ApplyMatchingButtons(settings.ReplayRoomPicker, VanillaButtons(Settings.Instance?.Journal));
            // The null-or-zero pattern covers both a null list and an empty one, so MatchJournal
            // only takes Journal's buttons here when it has none of its own.
            if (settings.MatchJournal.Buttons?.Count is null or 0)
                ApplyMatchingButtons(settings.MatchJournal, VanillaButtons(Settings.Instance?.Journal));
            CelesteRankedModule.Instance.SaveSettings();
        }

        // Runs on every call, not only after a seed, so the conflict lists are filled at start-up.
        RefreshConflicts();
    }

    // One-time mirror: only fills in when the source has anything to copy.
    private static void ApplyMatching(ButtonBinding target, List<Microsoft.Xna.Framework.Input.Keys>? sourceKeys)
    {
        // A null or empty source leaves the target alone; otherwise the target gets a new list, so
        // later edits to it do not reach the source binding's list.
        if (sourceKeys is null || sourceKeys.Count == 0) return;
        target.Keys = new List<Microsoft.Xna.Framework.Input.Keys>(sourceKeys);
    }

    private static void ApplyMatchingButtons(ButtonBinding target, List<Microsoft.Xna.Framework.Input.Buttons>? sourceButtons)
    {
        if (sourceButtons is null || sourceButtons.Count == 0) return;
        target.Buttons = new List<Microsoft.Xna.Framework.Input.Buttons>(sourceButtons);
    }

    /// <summary>
    /// Returns the binding's own list rather than a copy; a null binding, null list or empty list
    /// all give null, because a lifted comparison with null is false.
    /// </summary>
    private static List<Microsoft.Xna.Framework.Input.Keys>? VanillaKeys(Monocle.Binding? binding) =>
        binding?.Keyboard?.Count > 0 ? binding.Keyboard : null;

    private static List<Microsoft.Xna.Framework.Input.Buttons>? VanillaButtons(Monocle.Binding? binding) =>
        binding?.Controller?.Count > 0 ? binding.Controller : null;

    // Reads another mod's saved binding keys straight from its settings file.
    // Only used for the one-time default seed.
    private static List<Microsoft.Xna.Framework.Input.Keys>? ReadModButtonBindingKeys(string moduleName, string propertyName)
    {
        try
        {
            // The other mod's settings are read from the save file named "modsettings-" plus its
            // module name.
            string path = UserIO.GetSaveFilePath($"modsettings-{moduleName}");
            if (!File.Exists(path)) return null;
            using var reader = new StreamReader(path);
            // Other settings and the binding's other members (Buttons) are passed over.
            var yaml = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(reader);
            // The property must deserialize as a mapping holding a Keys sequence; any other shape
            // returns null.
            if (yaml?.GetValueOrDefault(propertyName) is not Dictionary<object, object> raw || raw.GetValueOrDefault("Keys") is not List<object> names) return null;
            var keys = new List<Microsoft.Xna.Framework.Input.Keys>();
            // Each entry is cast to string, so a non-string entry throws and lands in the catch
            // below; names that do not parse as Keys are skipped.
            foreach (string name in names)
                if (Enum.TryParse(name, out Microsoft.Xna.Framework.Input.Keys key)) keys.Add(key);
            return keys.Count > 0 ? keys : null;
        }
        catch (Exception ex)
        {
            // Any read or YAML error is logged as a warning and treated as no keys to copy.
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Keybinds] Failed reading {moduleName}'s settings: {ex.Message}");
            return null;
        }
    }

    // Menu row index of the given binding, counting sub-headers; -1 when it has no row.
    public static int ComputeBindingRowIndex(string targetPropertyName)
    {
        // Counting starts at 2 and mirrors the menu's rows: ignored, not read/write, and
        // non-ButtonBinding properties are skipped, and a sub-header adds a row before its
        // binding. Example: if the first binding has a sub-header it sits at row 3, and a second
        // binding with none is row 4.
        int idx = 2;
        foreach (var prop in typeof(CelesteRankedModuleSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (prop.GetCustomAttribute<SettingIgnoreAttribute>() is not null) continue;
            if (!prop.CanRead || !prop.CanWrite || prop.PropertyType != typeof(ButtonBinding)) continue;
            if (prop.GetCustomAttribute<SettingSubHeaderAttribute>() is not null) idx++;
            if (prop.Name == targetPropertyName) return idx;
            idx++;
        }
        return -1;
    }

    /// <summary>
    /// Replaced wholesale by RefreshConflicts; the lists hold property names in reflection order,
    /// and the dictionaries map each name to the vanilla binding name shown in its warning.
    /// </summary>
    public static IReadOnlyList<string> Conflicts { get; private set; } = Array.Empty<string>();
    public static IReadOnlyDictionary<string, string> ConflictDetails { get; private set; } = new Dictionary<string, string>();
    public static IReadOnlyList<string> ControllerConflicts { get; private set; } = Array.Empty<string>();
    public static IReadOnlyDictionary<string, string> ControllerConflictDetails { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Warning rows currently inserted into the live menus, kept so the next ApplyConflictWarnings
    /// can remove exactly these.
    /// </summary>
    private static readonly List<global::Celeste.TextMenu.Item> _liveWarningItems = new();
    private static readonly List<global::Celeste.TextMenu.Item> _liveControllerWarningItems = new();
    // Own bindings that share one menu context; ToggleHud counts for both contexts.
    private static readonly HashSet<string> MatchBindings = new() { "ChatToggle", "MatchJournal", "LiveGhostToggle", "ToggleHud" };

    // Vanilla bindings that still clash with a chord sharing one of their keys.
    private static readonly HashSet<string> HoldBasedVanillaBindings = new() { "Left", "Right", "Up", "Down", "Grab" };

    // ShareContext treats ToggleHud as both contexts; the other match bindings
    // only pair against each other.
    private static bool ShareContext(string a, string b)
    {
        // Examples: ChatToggle with MatchJournal gives true (both match bindings); ChatToggle with
        // ReplayHitboxes gives false; ToggleHud with ReplayHitboxes gives true, since ToggleHud
        // also counts as level context; two bindings outside MatchBindings give true.
        bool am = MatchBindings.Contains(a), bm = MatchBindings.Contains(b);
        bool aLevel = !am || a == "ToggleHud", bLevel = !bm || b == "ToggleHud";
        return (am && bm) || (aLevel && bLevel);
    }

    // Every ButtonBinding property of this mod's settings, by property name.
    static IEnumerable<(string Name, ButtonBinding Binding)> OwnBindings()
    {
        // Unlike ComputeBindingRowIndex this includes ignored and read-only properties; only a
        // null value is skipped.
        foreach (var prop in typeof(CelesteRankedModuleSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (prop.PropertyType != typeof(ButtonBinding)) continue;
            if (prop.GetValue(CelesteRankedModule.Settings) is not ButtonBinding b) continue;
            yield return (prop.Name, b);
        }
    }

    /// <summary>
    /// Own bindings that are checked against Celeste's own bindings for conflicts.
    /// </summary>
    private static readonly HashSet<string> GameplayRelevantBindings = new()
    {
        "ChatToggle", "MatchJournal", "LiveGhostToggle", "ReplayPlayFromHere",
        "PracticeDebugMap", "ReplayHitboxes", "ReplayInfoHud",
    };

    /// <summary>
    /// Builds the binding's current keys plus the new one as a set and returns true when it equals
    /// another own binding's key set in the same context, ignoring order. Example: a binding
    /// holding LeftControl gets J while another holds LeftControl and J, so the sets match and the
    /// key is refused.
    /// </summary>
    private static bool WouldDuplicateAnotherOwnBinding(Monocle.Binding remapping, Microsoft.Xna.Framework.Input.Keys key)
    {
        var added = new HashSet<Microsoft.Xna.Framework.Input.Keys>(remapping.Keyboard) { key };
        // When the remapped binding is not an own binding, the name is null and the context filter
        // below is skipped, so every own binding is compared.
        string? ownerOfRemapping = OwnBindings().FirstOrDefault(b => b.Binding.Binding == remapping).Name;
        foreach (var (name, other) in OwnBindings())
        {
            if (other.Binding == remapping) continue;
            if (ownerOfRemapping != null && !ShareContext(ownerOfRemapping, name)) continue;
            // Bindings with no keys are never treated as duplicates, so clearing two bindings
            // never blocks either.
            if (other.Keys?.Count > 0 && added.SetEquals(other.Keys))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Same check for controller buttons, using each binding's Buttons instead of Keys.
    /// </summary>
    private static bool WouldDuplicateAnotherOwnBinding(Monocle.Binding remapping, Microsoft.Xna.Framework.Input.Buttons button)
    {
        var added = new HashSet<Microsoft.Xna.Framework.Input.Buttons>(remapping.Controller) { button };
        string? ownerOfRemapping = OwnBindings().FirstOrDefault(b => b.Binding.Binding == remapping).Name;
        foreach (var (name, other) in OwnBindings())
        {
            if (other.Binding == remapping) continue;
            if (ownerOfRemapping != null && !ShareContext(ownerOfRemapping, name)) continue;
            if (other.Buttons?.Count > 0 && added.SetEquals(other.Buttons))
                return true;
        }
        return false;
    }

    /// <summary>
    /// When several vanilla bindings share a key, the one later in VanillaBindings overwrites the
    /// earlier, so a warning names only that one.
    /// </summary>
    private static Dictionary<Microsoft.Xna.Framework.Input.Keys, string> CollectVanillaKeyOwners()
    {
        var owners = new Dictionary<Microsoft.Xna.Framework.Input.Keys, string>();
        foreach (var (name, vanilla) in VanillaBindings())
            if (vanilla?.Keyboard is not null)
                foreach (var key in vanilla.Keyboard)
                    owners[key] = name;
        return owners;
    }

    private static Dictionary<Microsoft.Xna.Framework.Input.Buttons, string> CollectVanillaButtonOwners()
    {
        var owners = new Dictionary<Microsoft.Xna.Framework.Input.Buttons, string>();
        foreach (var (name, vanilla) in VanillaBindings())
            if (vanilla?.Controller is not null)
                foreach (var btn in vanilla.Controller)
                    owners[btn] = name;
        return owners;
    }

    /// <summary>
    /// For each gameplay-relevant own binding, finds the first key and the first button also used
    /// by a vanilla binding, records each at most once per list, then publishes the new lists and
    /// redraws any open menus.
    /// </summary>
    private static void RefreshConflicts()
    {
        var vanillaKeyOwners = CollectVanillaKeyOwners();
        var vanillaButtonOwners = CollectVanillaButtonOwners();
        var conflicts = new List<string>();
        var details = new Dictionary<string, string>();
        var controllerConflicts = new List<string>();
        var controllerDetails = new Dictionary<string, string>();
        foreach (var prop in typeof(CelesteRankedModuleSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (prop.PropertyType != typeof(ButtonBinding)) continue;
            if (!GameplayRelevantBindings.Contains(prop.Name)) continue;
            if (prop.GetValue(CelesteRankedModule.Settings) is not ButtonBinding ownBinding) continue;
            // The chord test counts every key, modifiers included, so Control plus J is a chord
            // even though Control itself is skipped below.
            bool isChord = ownBinding.Keys is { Count: > 1 };

            if (ownBinding.Keys is not null)
            {
                foreach (var ownKey in ownBinding.Keys)
                {
                    // Modifier keys never produce a conflict on their own.
                    if (ComboBinding.IsModifier(ownKey)) continue;
                    if (!vanillaKeyOwners.TryGetValue(ownKey, out var vanillaName)) continue;
                    // A chord only clashes with a held vanilla binding such as movement or Grab.
                    if (isChord && !HoldBasedVanillaBindings.Contains(vanillaName)) continue;
                    // MatchJournal deliberately shares Journal's keys, so that pair is no conflict.
                    if (prop.Name == nameof(CelesteRankedModuleSettings.MatchJournal) && vanillaName == "Journal") continue;
                    conflicts.Add(prop.Name);
                    details[prop.Name] = vanillaName;
                    // Only the first clashing key is recorded, so each binding appears once in the
                    // list.
                    break;
                }
            }

            if (ownBinding.Buttons is not null)
            {
                foreach (var ownBtn in ownBinding.Buttons)
                {
                    // Controller buttons have no chord or modifier exception: any shared button
                    // counts, except MatchJournal with Journal.
                    if (!vanillaButtonOwners.TryGetValue(ownBtn, out var vanillaName)) continue;
                    if (prop.Name == nameof(CelesteRankedModuleSettings.MatchJournal) && vanillaName == "Journal") continue;
                    controllerConflicts.Add(prop.Name);
                    controllerDetails[prop.Name] = vanillaName;
                    break;
                }
            }
        }
        // The four properties are replaced by new collections rather than edited, so readers never
        // see the lists half-built.
        Conflicts = conflicts;
        ConflictDetails = details;
        ControllerConflicts = controllerConflicts;
        ControllerConflictDetails = controllerDetails;

        // Only menus still registered as open get their warnings redrawn.
        if (_liveKeybindsMenu != null)
            ApplyConflictWarnings(_liveKeybindsMenu, _liveWarningItems, Conflicts, ConflictDetails);
        if (_liveControllerMenu != null)
            ApplyConflictWarnings(_liveControllerMenu, _liveControllerWarningItems, ControllerConflicts, ControllerConflictDetails);
    }

    /// <summary>
    /// Registers the menu before inserting warnings so later refreshes reach it; the OnClose check
    /// keeps an older menu closing from unregistering a newer one.
    /// </summary>
    public static void InsertConflictWarnings(TextMenu kb)
    {
        _liveKeybindsMenu = kb;
        kb.OnClose += () => { if (_liveKeybindsMenu == kb) _liveKeybindsMenu = null; };
        ApplyConflictWarnings(kb, _liveWarningItems, Conflicts, ConflictDetails);
    }

    public static void InsertControllerConflictWarnings(TextMenu kb)
    {
        _liveControllerMenu = kb;
        kb.OnClose += () => { if (_liveControllerMenu == kb) _liveControllerMenu = null; };
        ApplyConflictWarnings(kb, _liveControllerWarningItems, ControllerConflicts, ControllerConflictDetails);
    }

    // Removes the superseded warning lines (if any) and inserts a fresh one right under each conflicting
    // row. Inserts go bottom-up (highest index first) so earlier indices are never shifted by a later
    // insert.
    /// <summary>
    /// Shared warning-insert, parameterized by which list it operates on (keyboard or controller).
    /// </summary>
    private static void ApplyConflictWarnings(TextMenu kb, List<TextMenu.Item> warningItems,
        IReadOnlyList<string> conflicts, IReadOnlyDictionary<string, string> conflictDetails)
    {
        // Old warnings must go first; left in place they would pile up and shift the rows that
        // ComputeBindingRowIndex counts on.
        foreach (var w in warningItems) kb.Remove(w);
        warningItems.Clear();

        var conflictEntries = new List<(int Index, string Text)>();
        foreach (string propName in conflicts)
        {
            // Conflicts without a recorded vanilla name or without a menu row get no warning.
            if (!conflictDetails.TryGetValue(propName, out var vanillaName)) continue;
            int idx = ComputeBindingRowIndex(propName);
            if (idx < 0) continue;
            conflictEntries.Add((idx, Dialog.Clean("RANKED_KB_ALREADY_BOUND") + " " + vanillaName));
        }

        foreach (var (idx, text) in conflictEntries.OrderByDescending(e => e.Index))
        {
            var warning = new CenteredSubHeader(text, false);
            kb.Insert(idx + 1, warning);
            warningItems.Add(warning);
        }
    }

    // Rejects a key that would turn this binding into a copy of another own binding,
    // otherwise adds it and refreshes the conflict list.
    public static void OnAddRemap(On.Celeste.KeyboardConfigUI.orig_AddRemap_Keys orig, KeyboardConfigUI self, Microsoft.Xna.Framework.Input.Keys key)
    {
        // Only remaps in this mod's own keyboard settings screen are checked; any other screen
        // goes straight to the original method.
        var remapping = self is ModuleSettingsKeyboardConfigUI ms && ms.Module == CelesteRankedModule.Instance
            ? self.remappingBinding : null;
        // The duplicate check runs only for a key the binding does not already hold.
        if (remapping is not null && !remapping.Keyboard.Contains(key) && WouldDuplicateAnotherOwnBinding(remapping, key))
        {
            Audio.Play("event:/ui/main/button_invalid");
            return;
        }

        // Conflicts are refreshed after the original method so the newly added key is included.
        orig(self, key);
        RefreshConflicts();
    }

    public static void PollBindingChanges()
    {
        // Fingerprints every own and vanilla binding and only recomputes conflicts when it
        // changes; skipped while a level is being played unpaused.
        if (Settings.Instance is null || CelesteRankedModule.Settings is null) return;
        // Returns during unpaused play so the fingerprint loops do not run every frame of a level.
        if (Engine.Scene is Level lvl && !lvl.Paused) return;

        // Mix adds a fixed step before each list, so position is part of the hash: the same keys
        // under a different binding, or a null list in place of an empty one, give a different
        // value; overflow wraps in the default unchecked context.
        int hash = 17;
        void Mix(IEnumerable<int>? values)
        {
            hash = hash * 31 + 7;
            if (values is null) return;
            foreach (int v in values) hash = hash * 31 + v;
        }

        foreach (var (_, b) in OwnBindings())
        {
            Mix(b.Keys?.Select(k => (int)k));
            Mix(b.Buttons?.Select(btn => (int)btn));
        }
        foreach (var (_, vanilla) in VanillaBindings())
        {
            Mix(vanilla?.Keyboard?.Select(k => (int)k));
            Mix(vanilla?.Controller?.Select(b => (int)b));
        }

        if (hash == _lastBindingsFingerprint) return;
        _lastBindingsFingerprint = hash;
        RefreshConflicts();
    }

    public static void OnAddRemapButton(On.Celeste.ButtonConfigUI.orig_AddRemap orig, ButtonConfigUI self, Microsoft.Xna.Framework.Input.Buttons button)
    {
        // Same gate as OnAddRemap, for this mod's controller settings screen.
        var remapping = self is ModuleSettingsButtonConfigUI ms && ms.Module == CelesteRankedModule.Instance
            ? self.remappingBinding : null;
        // A button the binding already holds skips the duplicate check; otherwise a would-be copy
        // is refused with the invalid sound.
        if (remapping is not null && !remapping.Controller.Contains(button) && WouldDuplicateAnotherOwnBinding(remapping, button))
        {
            Audio.Play("event:/ui/main/button_invalid");
            return;
        }

        // Refreshes after the original method so the new button counts in the controller conflict
        // list.
        orig(self, button);
        RefreshConflicts();
    }
}
