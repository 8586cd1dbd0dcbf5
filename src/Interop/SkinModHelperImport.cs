using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Interop;

/// <summary>
/// Optional bridge to SkinModHelper or SkinModHelperPlus, done entirely through reflection. Each
/// lookup that fails logs and leaves its feature off, and nothing throws.
/// </summary>
public static class SkinModHelperImport
{
    public static bool IsInstalled { get; private set; }

    /// <summary>
    /// Both the newer and the older module are looked up, newer first.
    /// </summary>
    private static readonly string[] ModuleNames =
        [PlusName, OldName];
    private const string PlusName = "SkinModHelperPlus";
    private const string OldName = "SkinModHelper";

    private static EverestModule _module;
    private static MethodInfo _getPlayerSkinName;

    /// <summary>
    /// Our hook on SMH+'s GetDashCount, released again in Unload.
    /// See InstallDashCountHook.
    /// </summary>
    private static MonoMod.RuntimeDetour.Hook _dashCountHook;
    /// <summary>
    /// Hook delegate. The first argument is SMH+'s original method, so anything that isn't a
    /// PlayerPuppet gets SMH+'s normal answer.
    /// </summary>
    private static readonly Func<
            Func<Monocle.Entity, global::Celeste.PlayerSprite, int?>,
            Monocle.Entity,
            global::Celeste.PlayerSprite,
            int?>
        GhostDashCount = (orig, entity, sprite) => entity is PlayerPuppet p
            ? p.Dashes : orig(entity, sprite);

    /// <summary>
    /// SMH+ resolves the dash count for its dash colours through
    /// GetDashCount; for a puppet we answer with the puppet's own dash
    /// count, so ghosts recolour by their own dashes.
    /// </summary>
    private static void InstallDashCountHook(Type moduleType)
    {
        // Matched on the exact (Entity, PlayerSprite) signature. A renamed type or a changed
        // signature yields null and a warning, not an exception.
        var target = moduleType.Assembly
            .GetType("Celeste.Mod.SkinModHelper.PlayerSkinSystem")?
            .GetMethod("GetDashCount", BindingFlags.Public | BindingFlags.Static,
                null, [typeof(Entity), typeof(global::Celeste.PlayerSprite)], null);
        if (target == null)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                "[SkinModHelper] No GetDashCount to hook, ghost skins wont recolour per dash.");
            return;
        }
        // If the hook can't be created, _dashCountHook stays null, which Unload tolerates.
        try { _dashCountHook = new MonoMod.RuntimeDetour.Hook(target, GhostDashCount); }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[SkinModHelper] GetDashCount hook failed: {ex.Message}");
        }
    }

    public static void Unload()
    {
        _dashCountHook?.Dispose();
        // Cleared so that a second Unload does nothing.
        _dashCountHook = null;
    }

    // === General skins ===
    // A general skin swaps the whole player animset: its sprites are
    // registered under the "player" prefix plus the skin's name. Ghosts
    // look the skin up by name and have the sprite created on their own
    // PlayerSprite.

    /// <summary>
    /// SMH+: the enabled-skin list, the config table and the skin name
    /// property are captured at Initialize. Old SMH: its settings object
    /// and the selected-skin property, which the scope swaps by name.
    /// </summary>
    private const string NoGeneralSkin = "Default";
    private const string GeneralSpritePrefix = "player";
    private static object _oldSettings;
    private static PropertyInfo _oldSelectedSkin;
    private static MethodInfo _getEnabledGeneralSkins;
    private static PropertyInfo _skinNameProperty;
    private static IDictionary _generalConfigs;

    public readonly struct GeneralSkinScope : IDisposable
    {
        private readonly string _restore;

        internal GeneralSkinScope(string skinId)
        {
            // Null means there is nothing to restore and Dispose does nothing. A
            // default(GeneralSkinScope) behaves the same way.
            _restore = null;
            // Old SMH: only the module's selection backs general
            // skins, so that's what the scope swaps.
            if (_oldSelectedSkin == null) return;
            try
            {
                // A null selection is recorded as "Default", so Dispose always writes back an
                // explicit name.
                _restore = _oldSelectedSkin.GetValue(_oldSettings) as string ?? NoGeneralSkin;
                _oldSelectedSkin.SetValue(_oldSettings, skinId ?? NoGeneralSkin);
            }
            catch (Exception ex)
            {
                // If reading or writing the selection fails, the scope won't restore anything,
                // even when the read succeeded.
                _restore = null;
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[SkinModHelper] General skin swap failed: {ex.Message}");
            }
        }

        public void Dispose()
        {
            if (_restore == null) return;
            try { _oldSelectedSkin.SetValue(_oldSettings, _restore); }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[SkinModHelper] General skin restore failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Sets old SMH's selected general skin while the returned scope is
    /// alive and restores the previous selection on Dispose.
    /// </summary>
    public static GeneralSkinScope PushGeneralSkin(string skinId) => new(skinId);

    /// <summary>
    /// The player's enabled general skin if he actually has one, or "".
    /// Walks SMH+'s enabled general skins from the last one back and
    /// returns the first whose sprite exists.
    /// </summary>
    public static string GeneralSkinId
    {
        get
        {
            if (_getEnabledGeneralSkins == null || _skinNameProperty == null) return "";
            try
            {
                var skins = _getEnabledGeneralSkins.Invoke(null, null) as IList;
                // Walks from the end: with 3 enabled skins, i runs 2, 1, 0. A null list gives a
                // count of 0, so the loop is skipped.
                for (var i = (skins?.Count ?? 0) - 1; i >= 0; i--)
                {
                    var name = _skinNameProperty.GetValue(skins[i]) as string;
                    // Skins with no registered sprite are skipped, so a skin whose sprites didn't
                    // load never counts as worn.
                    if (name is { Length: > 0 }
                        && GFX.SpriteBank.Has(GeneralSpritePrefix + name)) return name;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[SkinModHelper] General skin lookup failed: {ex.Message}");
            }
            return "";
        }
    }

    /// <summary>
    /// The general skin whose name hashes to <paramref name="hash"/>.
    /// Returns null unless the skin's sprite exists.
    /// </summary>
    public static string FindGeneralSkin(int hash, Func<string, int> hasher)
    {
        if (_generalConfigs == null) return null;
        foreach (var key in _generalConfigs.Keys)
        {
            // hasher has to be the function that produced hash. If two names collide, the first
            // key in dictionary order wins. Non-string keys are skipped.
            if (key is not string id || hasher(id) != hash
                || !GFX.SpriteBank.Has(GeneralSpritePrefix + id)) continue;
            return id;
        }
        return null;
    }

    /// <summary>
    /// Creates the general skin's sprite on an existing sprite and
    /// records the sprite name on it.
    /// </summary>
    public static void ApplyGeneralSkin(PlayerSprite sprite, string skinId)
    {
        var key = GeneralSpritePrefix + skinId;
        // If the sprite is missing, the PlayerSprite is left exactly as it was.
        if (!GFX.SpriteBank.Has(key)) return;
        try
        {
            GFX.SpriteBank.CreateOn(sprite, key);
            // spriteName is only set once CreateOn has succeeded.
            sprite.spriteName = key;
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[SkinModHelper] General skin '{key}' failed: {ex.Message}");
        }
    }

    /// <summary>
    /// SMH+ substitutes hair/model colours keyed off the mode's numeric
    /// value, so a puppet in one of the Madeline modes or a custom mode
    /// would be served the LOCAL player's colours rather than the ones
    /// its packet named. With SMH+ installed those modes are moved far
    /// out of range; the others pass through unchanged.
    /// </summary>
    public static PlayerSpriteMode AsRemoteMode(PlayerSpriteMode mode)
    {
        // Without SMH+ there is no substitution to dodge, so every mode passes through.
        if (!_plusInstalled) return mode;
        var v = (int)mode;
        // Modes 0, 1 and anything above 4 get remapped. For example, 1 becomes int.MinValue + 1
        // and 5 becomes -2147483643. Modes 2 to 4 and negative values pass through unchanged.
        if (v is not (0 or 1 or > 4)) return mode;
        return (PlayerSpriteMode)(int.MinValue + v);
    }

    /// <summary>True when the skin module names a skin for this hash.</summary>
    public static bool HasSkin(int hashValue)
    {
        if (_getPlayerSkinName == null) return false;
        try
        {
            // A failure inside the invoked method arrives here as an exception and is reported as
            // "no skin".
            var name = _getPlayerSkinName.Invoke(null, [hashValue]) as string;
            return name is { Length: > 0 };
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[SkinModHelper] Skin lookup failed: {ex.Message}");
            return false;
        }
    }

    public static void Initialize()
    {
        // The order of ModuleNames matters. When both modules offer a menu section, SMH+ is taken
        // as _module because it comes first.
        foreach (var name in ModuleNames)
        {
            var mod = Mods.InstalledMods.Find(name);
            if (mod == null) continue;
            var moduleType = mod.GetType();
            // Skin data is captured for every module found, even when it has no menu section or
            // another module was already taken.
            if (name == PlusName)
            {
                _plusInstalled = true;
                CapturePlusGeneralSkins(moduleType);
            }
            else CaptureOldModule(moduleType, mod);
            // Once a module has been taken, any later module only gets its skin data captured.
            if (_module != null) continue;
            // Only a module that builds its own menu section is taken.
            var menuSection = moduleType.GetMethod("CreateModMenuSection",
                BindingFlags.Instance | BindingFlags.Public, null,
                [typeof(TextMenu), typeof(bool), typeof(FMOD.Studio.EventInstance)], null);
            // IsInstalled stays false unless some module has this exact CreateModMenuSection
            // overload.
            if (menuSection == null) continue;
            _module = mod;
            _getPlayerSkinName = moduleType.GetMethod("GetPlayerSkinName",
                BindingFlags.Static | BindingFlags.Public, null, [typeof(int)], null);
            // Looks for GetDashCount in the taken module's assembly.
            InstallDashCountHook(moduleType);
            IsInstalled = true;
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[SkinModHelper] Found {mod.Metadata.Name}");
        }
    }

    /// <summary>SMH+: the enabled-skin list, the config table and the skin
    /// name property, all public.</summary>
    private static void CapturePlusGeneralSkins(Type moduleType)
    {
        try
        {
            _getEnabledGeneralSkins = moduleType.GetMethod(
                "GetEnabledGeneralSkins", BindingFlags.Public | BindingFlags.Static,
                null, Type.EmptyTypes, null);
            // The dictionary object is read once here. If the field is later set to a different
            // dictionary, lookups keep using this one.
            _generalConfigs = moduleType.Assembly
                .GetType("Celeste.Mod.SkinModHelper.SkinsSystem")?
                .GetField("OtherskinConfigs", BindingFlags.Public | BindingFlags.Static)?
                .GetValue(null) as IDictionary;
            _skinNameProperty = moduleType.Assembly
                .GetType("Celeste.Mod.SkinModHelper.SkinModHelperConfig")?
                .GetProperty("SkinName", BindingFlags.Public | BindingFlags.Instance);
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[SkinModHelper] General skin capture failed: {ex.Message}");
        }
        // A missing method or property disables GeneralSkinId, and missing configs disable
        // FindGeneralSkin. Any of the three triggers the warning.
        if (_getEnabledGeneralSkins == null || _generalConfigs == null
            || _skinNameProperty == null)
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                "[SkinModHelper] General skins unreadable :( ghosts wearing one will show vanilla.");
    }

    private static void CaptureOldModule(Type moduleType, EverestModule mod)
    {
        try
        {
            // Prefers the module's static Settings property and falls back to the instance
            // settings when it is absent or null.
            _oldSettings = moduleType
                .GetProperty("Settings", BindingFlags.Public | BindingFlags.Static)?
                .GetValue(null)
                ?? mod._Settings; // instance base-settings fallback
            // With null settings this stays null, so GeneralSkinScope does nothing.
            _oldSelectedSkin = _oldSettings?.GetType().GetProperty("SelectedSkinMod",
                BindingFlags.Public | BindingFlags.Instance);
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[SkinModHelper] Old module capture failed: {ex.Message}");
        }
    }

    /// <summary>True when the newer module (SMH+) was found.</summary>
    private static bool _plusInstalled;
}
