/*
 * replaces the mod options screen during ranked sessions with a filtered one. the GotoRoutine hook
 * swaps the vanilla OuiModOptions for this oui, Enter builds a TextMenu from OptionModules, and
 * Leave saves everest settings and waits for UserIO before sliding the menu out. OptionModules and
 * the reset routine share the Cosmetic filter: skin helpers, mods depending on them, backend
 * approved skins and mods outside the ranked dependency closure stay editable, everything else is
 * hidden and reset to defaults. OpenInGame shows the same filtered list from the pause menu, and
 * Load starts the approved skin fetch in the background.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Restart;
using Celeste.Mod.Core;
using Celeste.Mod.UI;
using Celeste.Mod;

namespace Celeste.Mod.CelesteRanked.UI;

// ranked variant of the everest mod settings screen, used in place of the
// vanilla mod options while a ranked session is active
public class OuiRankedModOptions : Oui
{
    // skin helper mods, their settings only change how things look
    private static readonly string[] SkinHelpers =
    [
        "SkinModHelper",
        "SkinModHelperPlus"
    ];

    /// <summary>
    /// stays null until the fetch finishes, and Cosmetic skips the approved skin check while it is
    /// null
    /// </summary>
    private static HashSet<string>? _approvedSkins;

    // fetch approved skins from backend
    private static async Task FetchApprovedSkinsAsync()
    {
        // started from Load without being awaited, so menus built before it completes won't count
        // approved skins as cosmetic
        _approvedSkins = await RankedConfigClient.FetchApprovedSkinNamesAsync();
    }

    // true when a mod's settings can be changed freely: outside ranked, skin mods,
    // or mods the ranked mod doesn't rely on
    private static bool Cosmetic(EverestModule module)
    {
        // checks run in order and the first match wins, so outside a ranked instance every mod
        // counts; the last check rebuilds the whole dependency closure on every call
        EverestModuleMetadata meta = module.Metadata;
        if (!CelesteRankedModule.IsRankedInstance) return true;
        if (SkinHelpers.Contains(meta.Name)) return true;
        if (_approvedSkins != null && _approvedSkins.Contains(meta.Name)) return true;
        // a mod that depends on a skin helper is treated as a skin pack itself
        if (meta.Dependencies.Any(d => SkinHelpers.Contains(d.Name))) return true;
        return !MapDependencies().Contains(meta.Name);
    }

    // double check dependencies and settings are all good, if not then resetting to default
    internal static void ResetHiddenModSettingsThatFuckUpEverything()
    {
        // only in ranked: for each non cosmetic module with settings, builds a fresh default
        // settings object and copies back any public read/write property that differs, saving once
        // per module if anything changed
        if (!CelesteRankedModule.IsRankedInstance) return;

        foreach (EverestModule module in Everest.Modules)
        {
            // core and the ranked mod itself are never reset
            if (module is CoreModule || module is CelesteRankedModule) continue;
            // without a settings type or a live settings instance there is nothing to compare
            // against
            if (module.SettingsType == null || module._Settings == null) continue;
            if (Cosmetic(module)) continue;
            // extended variants controls menu screen crashes if you change this in ranked
            if (string.Equals(module.Metadata.Name, "ExtendedVariantMode", StringComparison.Ordinal))
                continue;

            object defaults;
            try
            {
                // needs a usable parameterless constructor; if it throws, only this module is
                // skipped and the loop carries on
                defaults = Activator.CreateInstance(module.SettingsType)!;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[ModSettings] Cant make defaults for {module.Metadata.Name}: {e.Message}");
                continue;
            }

            bool changed = false;
            foreach (PropertyInfo property in module.SettingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // indexers and properties missing a getter or setter can't be compared and copied,
                // so they're left alone
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0)
                    continue;
                // keybind setting objects
                if (typeof(ButtonBinding).IsAssignableFrom(property.PropertyType))
                    continue;

                object? defaultValue;
                try
                {
                    defaultValue = property.GetValue(defaults);
                    // boxed primitives, enums and strings compare by value here; reference types
                    // without an Equals override only match when they're the same object
                    if (Equals(property.GetValue(module._Settings), defaultValue))
                        continue;
                    // the default object's value is assigned as is, so a reference type value ends
                    // up shared with the throwaway defaults instance
                    property.SetValue(module._Settings, defaultValue);
                    changed = true;
                    Logger.Log(LogLevel.Info, "CelesteRanked", $"[ModSettings] Reset {module.Metadata.Name}.{property.Name}");
                }
                catch (Exception e)
                {
                    // one failing property only gets logged, the rest of the module is still reset
                    Logger.Log(LogLevel.Warn, "CelesteRanked", $"[ModSettings] Couldnt reset {module.Metadata.Name}.{property.Name}: {e.Message}");
                }
            }

            // save only when something actually changed, once per module
            if (changed) module.SaveSettings();
        }
    }

    // collect the ranked mod's dependencies and everything they depend on
    private static HashSet<string> MapDependencies()
    {
        // name lookup is case insensitive, and TryAdd keeps the first module when two share a name
        Dictionary<string, EverestModuleMetadata> metadata = new(StringComparer.OrdinalIgnoreCase);
        foreach (EverestModule module in Everest.Modules)
            metadata.TryAdd(module.Metadata.Name, module.Metadata);

        EverestModuleMetadata? self = CelesteRankedModule.Instance?.Metadata;
        // seeds are the ranked mod's required and optional dependencies plus ExtraKeptMods.Names;
        // if the ranked module instance is null only the extra names seed the walk
        IEnumerable<string> seeds = (self != null ? self.Dependencies.Concat(self.OptionalDependencies).Select(d => d.Name) : Enumerable.Empty<string>())
            .Concat(ExtraKeptMods.Names);

        HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
        // breadth first walk where keep.Add returning false means already visited, which stops
        // cycles and duplicates; only required dependencies are followed past the seeds, e.g.
        // ranked needs A and A needs B gives {A, B}, and a name that isn't loaded is kept but not
        // expanded
        Queue<string> queue = new(seeds);
        while (queue.Count > 0)
        {
            string name = queue.Dequeue();
            if (!keep.Add(name)) continue;
            if (metadata.TryGetValue(name, out EverestModuleMetadata? meta))
                foreach (EverestModuleMetadata dependency in meta.Dependencies)
                    queue.Enqueue(dependency.Name);
        }
        return keep;
    }

    private TextMenu menu;
    /// <summary>
    /// fade amount for the dark backdrop drawn in Render
    /// </summary>
    private float alpha;

    private static IEnumerable<EverestModule> OptionModules(bool inGame)
    {
        // sorted by name so the menu order doesn't depend on load order
        return Everest.Modules
            .Where(m => m is not CoreModule && m is not CelesteRankedModule && m.SettingsType != null
                && ShowsIn(m, inGame) && Cosmetic(m))
            .OrderBy(m => m.Metadata.Name);
    }

    private static bool ShowsIn(EverestModule module, bool inGame)
    {
        SettingInGameAttribute? attr = module.SettingsType.GetCustomAttribute<SettingInGameAttribute>();
        // no attribute means the settings show both in the overworld and in game; with one, only
        // where InGame matches
        return attr == null || attr.InGame == inGame;
    }

    public static bool AnyModHasOptions(bool inGame = false) => OptionModules(inGame).Any();
    /// <summary>
    /// in game variant, used to decide whether the pause menu offers this screen
    /// </summary>
    public static bool Available => AnyModHasOptions(inGame: true);

    public static TextMenu BuildMenu(bool inGame, EventInstance? snapshot)
    {
        // BatchMode is on while sections are added and turned back off before Height is read
        TextMenu menu = new TextMenu
        {
            CompactWidthMode = true,
            BatchMode = true
        };

        foreach (EverestModule module in OptionModules(inGame))
            module.CreateModMenuSection(menu, inGame, snapshot);

        menu.BatchMode = false;
        // a menu taller than the scrollable size starts at its scroll target instead of its
        // default position
        if (menu.Height > menu.ScrollableMinSize)
            menu.Position.Y = menu.ScrollTargetY;
        return menu;
    }

    // save all the changed settings for modded modules
    private static void SaveModSettings()
    {
        // saves the same filtered in game set the pause menu was built from
        foreach (EverestModule module in OptionModules(inGame: true))
            module.SaveSettings();
    }

    public static void OpenInGame(Level level, Action reopen)
    {
        // hud hiding is turned off while the menu is open and the old value is put back on close
        bool oldAllowHudHide = level.AllowHudHide;
        level.AllowHudHide = false;

        TextMenu menu = BuildMenu(inGame: true, Level._PauseSnapshot);
        // escape, cancel and pause all close the same way: restore the hud flag, save module
        // settings and user data, remove the menu, then call reopen so the caller's menu comes
        // back
        menu.OnESC = menu.OnCancel = menu.OnPause = () =>
        {
            Audio.Play("event:/ui/main/button_back");
            level.AllowHudHide = oldAllowHudHide;
            SaveModSettings();
            UserIO.SaveHandler(false, true);
            menu.RemoveSelf();
            reopen();
        };
        level.Add(menu);
    }
    
    public static void Load()
    {
        On.Celeste.Overworld.GotoRoutine += OnGotoRoutine;
        _ = FetchApprovedSkinsAsync();
    }

    public static void Unload()
    {
        On.Celeste.Overworld.GotoRoutine -= OnGotoRoutine;
    }

    // mainmenu to modoptions now goes to the custom oui instead
    private static IEnumerator OnGotoRoutine(On.Celeste.Overworld.orig_GotoRoutine orig, Overworld self, Oui next)
    {
        // only swaps in ranked and only when this oui is registered on the overworld, otherwise
        // the original target stays
        if (CelesteRankedModule.IsRankedInstance && next is global::Celeste.Mod.UI.OuiModOptions)
            next = self.GetUI<OuiRankedModOptions>() ?? next;
        // a goto to whatever is already next gets an empty routine instead of starting a second
        // transition
        if (self.Next == next)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Nav] Dropped a dupe transition to {next.GetType().Name}");
            return Nothing();
        }
        return orig(self, next);
    }

    private static IEnumerator Nothing()
    {
        yield break;
    }

    public override IEnumerator Enter(Oui from)
    {
        menu = BuildMenu(false, null);
        Scene.Add(menu);
        menu.Visible = Visible = true;
        menu.Focused = false;

        // p steps by 4x delta so the slide takes about a quarter second; X goes from 2880 off
        // screen to 960 centered, e.g. p 0.5 gives CubeOut 0.875 and X 2880 - 1680 = 1200
        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
        {
            menu.X = 2880f + -1920f * Ease.CubeOut(p);
            alpha = Ease.CubeOut(p);
            yield return null;
        }

        // snap to the final values since the loop can stop short of p = 1
        menu.X = 960f;
        alpha = 1f;
        // focus only after the slide, so input during the animation is ignored
        menu.Focused = true;
    }

    public override IEnumerator Leave(Oui next)
    {
        Audio.Play("event:/ui/main/whoosh_large_out");
        if (menu != null)
            menu.Focused = false;

        // settings save first, then user data, and the slide out waits until UserIO stops saving
        yield return Everest.SaveSettings();
        UserIO.SaveHandler(false, true);

        while (UserIO.Saving)
            yield return null;

        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
        {
            if (menu != null)
                menu.X = 960f + 1920f * Ease.CubeIn(p);
            alpha = 1f - Ease.CubeIn(p);
            yield return null;
        }

        if (menu != null)
        {
            menu.Visible = false;
            menu.RemoveSelf();
            // nulling the menu makes Update and Render skip it
            menu = null;
        }
        Visible = false;
    }

    public override void Update()
    {
        // cancel only counts while this oui is selected and the menu has focus; saving happens in
        // Leave
        if (menu != null && menu.Focused && Selected && Input.MenuCancel.Pressed)
        {
            Audio.Play("event:/ui/main/button_back");
            Overworld.Goto<OuiMainMenu>();
        }

        base.Update();
    }

    public override void Render()
    {
        if (menu != null && alpha > 0f)
            Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * alpha * 0.4f);

        base.Render();
    }
}
