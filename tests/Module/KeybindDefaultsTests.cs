/*
 * Tests keybind seeding and conflict detection on a fresh mod settings object, loaded from a
 * temporary save folder. The constructor swaps in a new game path, fresh game settings and newly
 * loaded module settings. Dispose restores the saved ones and deletes the folder, so no test here
 * sees settings left behind by another. The cases cover defaults seeded once from the chat mod's
 * saved key and the journal binding, clashes with the game's own bindings, and the remap hook that
 * refuses a key already used in the same context.
 */
using System;
using System.IO;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using CelesteRanked.Tests.Generation;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace CelesteRanked.Tests.Module;

/// <summary>Keybind seeding and conflicts on a fresh settings object, in a save folder of its own.</summary>
[Collection("GameFolder")]
public sealed class KeybindDefaultsTests : IDisposable
{
    /// <summary>
    /// These saved values let Dispose restore the game path, the module settings and the game
    /// settings exactly.
    /// </summary>
    private readonly string _oldGame = Everest.PathGame;
    private readonly string _game = Directory.CreateTempSubdirectory("ranked-keys-").FullName;
    private readonly EverestModuleSettings _oldSettings;
    private readonly Settings _oldGameSettings = Settings.Instance;

    public KeybindDefaultsTests()
    {
        Everest.PathGame = _game;
        GenerationFixture.Ready();
        _oldSettings = CelesteRankedModule.Instance._Settings;
        // A new Settings carries the game's default bindings, which the conflict checks compare
        // against.
        Settings.Instance = new Settings();
        // LoadSettings reads from the temporary save folder set above.
        CelesteRankedModule.Instance.LoadSettings();
    }

    public void Dispose()
    {
        Everest.PathGame = _oldGame;
        CelesteRankedModule.Instance._Settings = _oldSettings;
        Settings.Instance = _oldGameSettings;
        Directory.Delete(_game, true);
    }

    private static CelesteRankedModuleSettings S => CelesteRankedModule.Settings;

    [Fact]
    public void DefaultsAreSeededOnceFromTheChatModAndTheJournal()
    {
        Directory.CreateDirectory(UserIO.GetSaveFilePath());
        // A CelesteNet client settings file with Y as its chat key; seeding takes ChatToggle's
        // default from it.
        File.WriteAllText(UserIO.GetSaveFilePath("modsettings-CelesteNet.Client"), "Server: localhost\nButtonChat:\n  Buttons: []\n  Keys:\n  - Y\n");
        KeybindDefaults.ApplyIfNeeded();
        Assert.Equal([Keys.Y], S.ChatToggle.Keys);
        // MatchJournal gets Tab and the left trigger, and the replay room picker also gets the
        // left trigger; all three applied flags end up set, and the settings file is written.
        Assert.Equal([Keys.Tab], S.MatchJournal.Keys);
        Assert.Equal([Buttons.LeftTrigger], S.MatchJournal.Buttons);
        Assert.Equal([Buttons.LeftTrigger], S.ReplayRoomPicker.Buttons);
        Assert.True(S.KeybindDefaultsApplied && S.MatchJournalDefaultApplied && S.JournalControllerDefaultsApplied);
        Assert.True(File.Exists(UserIO.GetSaveFilePath("modsettings-CelesteRanked")));

        // The user's own choice is never seeded over.
        S.ChatToggle.Keys = [Keys.U];
        // A second call leaves ChatToggle alone because its applied flag is already set.
        KeybindDefaults.ApplyIfNeeded();
        Assert.Equal([Keys.U], S.ChatToggle.Keys);
    }

    [Fact]
    public void ConflictsWithTheGamesBindingsAreFound()
    {
        S.ChatToggle.Keys = [Keys.Z];
        S.ChatToggle.Buttons = [Buttons.A];
        S.ReplayInfoHud.Keys = [Keys.LeftControl, Keys.C];
        S.ReplayPlayFromHere.Keys = [Keys.LeftControl, Keys.Left];
        KeybindDefaults.ApplyIfNeeded();

        // Z clashes with Grab on the keyboard, and A with Confirm on the controller.
        Assert.Equal("Grab", KeybindDefaults.ConflictDetails["ChatToggle"]);
        Assert.Equal("Confirm", KeybindDefaults.ControllerConflictDetails["ChatToggle"]);
        // A chord only clashes with a held binding, and the match journal shares the journal's key.
        Assert.Equal("Left", KeybindDefaults.ConflictDetails["ReplayPlayFromHere"]);
        Assert.DoesNotContain("ReplayInfoHud", KeybindDefaults.Conflicts);
        Assert.DoesNotContain("MatchJournal", KeybindDefaults.Conflicts);
        Assert.True(KeybindDefaults.HasAnyConflicts);

        // With the clashing keys replaced, a new ApplyIfNeeded finds no conflicts.
        S.ChatToggle.Keys = [Keys.T];
        S.ReplayPlayFromHere.Keys = [Keys.P];
        KeybindDefaults.ApplyIfNeeded();
        Assert.False(KeybindDefaults.HasConflicts);
    }

    [Fact]
    public void RemapRefusesACopyOfAnotherBindingOfTheSameContext()
    {
        var ui = new ModuleSettingsKeyboardConfigUI(CelesteRankedModule.Instance);
        // The remap hook is added only for this test and removed in the finally block, so later
        // tests see the stock remap.
        On.Celeste.KeyboardConfigUI.AddRemap_Keys += KeybindDefaults.OnAddRemap;
        try
        {
            // Clearing the keys first shows that any key present afterwards came from the remap.
            S.ChatToggle.Keys.Clear();
            ui.Remap(S.ChatToggle.Binding);
            ui.AddRemap(Keys.F3);   // ToggleHud's key: the chat shares its context
            Assert.Empty(S.ChatToggle.Keys);
            ui.Remap(S.ChatToggle.Binding);
            ui.AddRemap(Keys.B);    // ReplayPrevDeath's key: a replay binding, another context
            Assert.Equal([Keys.B], S.ChatToggle.Keys);
        }
        finally
        {
            On.Celeste.KeyboardConfigUI.AddRemap_Keys -= KeybindDefaults.OnAddRemap;
        }
    }
}
