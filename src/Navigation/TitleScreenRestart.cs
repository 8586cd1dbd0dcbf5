/*
 * Hooks the title screen's constructor, Enter, Update and Render. On a ranked instance it swaps in
 * ranked logo and title textures. It also adds a hold-left shortcut that restarts the game, either
 * from ranked back to the modded setup or from modded into ranked. Update advances static hold
 * timers, and Render reads them to fade the title, draw a banner with a progress bar and show
 * errors. All of this state is static and shared across title screen instances. Once a restart
 * begins, _triggered stays set and further input is ignored.
 */
using Celeste;
using Celeste.Mod.CelesteRanked.Restart;
using System;
using System.Collections;
using Celeste.Mod;

namespace Celeste.Mod.CelesteRanked.Navigation;

public static class TitleScreenRestart
{
    public static void OnCtorHook(On.Celeste.OuiTitleScreen.orig_ctor orig, OuiTitleScreen self)
    {
        // orig runs first so the private logo and title fields are filled before ApplyRankedLogo
        // replaces them.
        orig(self);
        if (!CelesteRankedModule.IsRankedInstance) return;
        
        UI.TitleTextThing.Refresh();
        ApplyRankedLogo(self);
    }

    /// <summary>
    /// Swaps the title screen's vanilla and Everest logo, title and reflection textures
    /// for the custom "logo_ranked" and "title_ranked" ones.
    /// </summary>
    static void ApplyRankedLogo(OuiTitleScreen self)
    {
        // If either texture is absent, nothing is swapped, so the logo and title never come from
        // two different sets.
        if (!GFX.Gui.Has("logo_ranked") || !GFX.Gui.Has("title_ranked")) return;

        var logoTex = GFX.Gui["logo_ranked"];
        var titleTex = GFX.Gui["title_ranked"];
        var reflections = new System.Collections.Generic.List<Monocle.MTexture>();
        // Cuts the title into 4-pixel-tall strips from the bottom up. For example, a 20-pixel-high
        // texture gives strips at y = 16, 12, 8 and 4; y = 0 is excluded because the loop stops at
        // up > 0.
        for (int up = titleTex.Height - 4; up > 0; up -= 4)
            reflections.Add(titleTex.GetSubtexture(0, up, titleTex.Width, 4));

        // A field that is missing, or that does not hold an Image, is skipped, and that logo stays
        // unchanged.
        var vanillaLogo = VanillaLogoField?.GetValue(self) as Monocle.Image;
        if (vanillaLogo != null)
        {
            vanillaLogo.Texture = logoTex;
            // CenterOrigin recomputes the origin from the new texture's size, so a texture of a
            // different size still stays centred.
            vanillaLogo.CenterOrigin();
        }
        var everestLogo = EverestLogoField?.GetValue(self) as Monocle.Image;
        if (everestLogo != null)
        {
            everestLogo.Texture = logoTex;
            everestLogo.CenterOrigin();
        }

        VanillaTitleField?.SetValue(self, titleTex);
        EverestTitleField?.SetValue(self, titleTex);
        // The vanilla and Everest fields receive the same list instance.
        VanillaReflectionsField?.SetValue(self, reflections);
        EverestReflectionsField?.SetValue(self, reflections);
    }

    /// <summary>
    /// These are resolved once when the type initialises. GetField gives null when no such private
    /// instance field exists, which the ?. calls above tolerate.
    /// </summary>
    static readonly System.Reflection.FieldInfo VanillaLogoField =
        typeof(OuiTitleScreen).GetField("vanillaLogo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly System.Reflection.FieldInfo VanillaTitleField =
        typeof(OuiTitleScreen).GetField("vanillaTitle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly System.Reflection.FieldInfo VanillaReflectionsField =
        typeof(OuiTitleScreen).GetField("vanillaReflections", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly System.Reflection.FieldInfo EverestLogoField =
        typeof(OuiTitleScreen).GetField("everestLogo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly System.Reflection.FieldInfo EverestTitleField =
        typeof(OuiTitleScreen).GetField("everestTitle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly System.Reflection.FieldInfo EverestReflectionsField =
        typeof(OuiTitleScreen).GetField("everestReflections", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    public static IEnumerator OnEnterHook(On.Celeste.OuiTitleScreen.orig_Enter orig, OuiTitleScreen self, Oui from)
    {
        // The whitelist fetch starts on every entry, so the result is more likely cached by the
        // time a two-second hold completes.
        RankedRestart.PrefetchWhitelist();
        UI.TitleTextThing.Refresh();
        if (CelesteRankedModule.IsRankedInstance) ApplyRankedLogo(self);
        
        return orig(self, from);
    }

    const float HoldDuration = 2f;
    static float _holdTime;
    /// <summary>
    /// Decaying copy of the hold progress, used only for drawing, so the fade eases out after
    /// release instead of snapping back to zero.
    /// </summary>
    static float _holdBack;
    static bool _triggered;
    static string _errorMessage;
    static float _errorTimer;
    static Monocle.MTexture _arrowTexture;
    static bool _arrowLookedUp;

    /// <summary>
    /// On a ranked instance the shortcut returns to modded; otherwise it launches ranked. When the
    /// relevant flag is false, Update does nothing and no arrow is drawn.
    /// </summary>
    static bool ShortcutAvailable => CelesteRankedModule.IsRankedInstance
        ? RankedRestart.CanReturnToModded
        : RankedRestart.CanLaunchRanked;

    public static void OnUpdateHook(On.Celeste.OuiTitleScreen.orig_Update orig, OuiTitleScreen self)
    {
        orig(self);
        if (_triggered || !ShortcutAvailable) return;

        // The error countdown only advances while the shortcut is offered and not yet triggered.
        if (_errorTimer > 0) _errorTimer -= Monocle.Engine.DeltaTime;

        if (self.Selected && Input.MenuLeft)
        {                
            // While held, any leftover release value drains at eight times the frame time.
            _holdBack = Math.Max(0f, _holdBack - Monocle.Engine.DeltaTime * 8f);
            
            _holdTime += Monocle.Engine.DeltaTime;
            if (_holdTime >= HoldDuration)
            {
                if (CelesteRankedModule.IsRankedInstance)
                {
                    _triggered = true;
                    RankedRestart.BeginRestartToModded(self.Scene);
                }
                else
                {
                    var whitelist = RankedRestart.CachedWhitelist;
                    if (whitelist == null)
                    {
                        // With no whitelist cached yet, the hold is pinned at full and the fetch
                        // is retried. Each following frame checks again as long as left stays
                        // held, and the banner stays fully shown.
                        _holdTime = HoldDuration;
                        RankedRestart.PrefetchWhitelist();
                        return;
                    }
                    
                    
                    _triggered = true;
                    // On failure, the latch and hold are reset so the player can try again, and
                    // the message shows for 3 seconds.
                    if (!RankedRestart.BeginRestartToRanked(self.Scene, whitelist))
                    {
                        _triggered   = false;
                        _holdTime    = 0f;
                        _errorMessage = "Couldn't prepare a ranked only mod list. Pls try again.";
                        _errorTimer = 3f;
                    }
                }
            }
        }
        else
        {
            // On release, _holdBack takes the larger of itself and the hold time, then drains at 4
            // per second. For example, a 1.5-second hold reaches zero about 0.375 s after release.
            if (_holdTime > 0) _holdBack = Math.Max(_holdTime, _holdBack);
            _holdBack = Math.Max(0f, _holdBack - Monocle.Engine.DeltaTime * 4f);
            _holdTime = 0f;
        }
    }

    public static void OnRenderHook(On.Celeste.OuiTitleScreen.orig_Render orig, OuiTitleScreen self)
    {
        // While the shortcut is held the title's own visuals fade out and are pushed down,
        // leaving only the restart banner; with nothing held the title renders unchanged.
        float t = Monocle.Ease.CubeInOut(Monocle.Calc.Clamp(Math.Max(_holdTime, _holdBack), 0f, 1f));
        float? savedAlpha = null, savedTextY = null;
        // For example, a half-second hold gives Clamp 0.5 and CubeInOut 0.5. That lowers alpha by
        // 0.5 and pushes the text down 100 px, and the saved values are restored right after orig.
        if (t > 0f)
        {
            savedAlpha = self.alpha;
            savedTextY = self.textY;
            self.alpha = Monocle.Calc.Clamp(savedAlpha.Value - t, 0f, 1f);
            self.textY = savedTextY.Value + t * 200f;
        }

        orig(self);

        if (savedAlpha.HasValue) self.alpha = savedAlpha.Value;
        if (savedTextY.HasValue) self.textY = savedTextY.Value;
        
        // Ranked text scales from 0.5 to 1 with the eased alpha and fades out by (1 - t) as the
        // hold grows.
        if (CelesteRankedModule.IsRankedInstance && self.alpha > 0) 
            UI.TitleTextThing.Render(Microsoft.Xna.Framework.MathHelper.Lerp(0.5f, 1f, Monocle.Ease.SineOut(self.alpha)), self.alpha * (1f - t));

        bool errorShown = _errorTimer > 0f && _errorMessage != null;

        // Looked up once and cached, even as null, so a missing asset is not searched for on every
        // frame.
        if (!_arrowLookedUp) { _arrowLookedUp = true; _arrowTexture = GFX.Gui.Has("dotarrow") ? GFX.Gui["dotarrow"] : null; }
        if (self.Selected && ShortcutAvailable)
            _arrowTexture?.DrawJustified(new Microsoft.Xna.Framework.Vector2(80f, 540f),
                new Microsoft.Xna.Framework.Vector2(0f, 0.5f),
                Microsoft.Xna.Framework.Color.White * (1f - t), 1f, 0f,
                Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);

        if (t > 0f)
        {
            Monocle.Draw.Rect(0, 0, 1920, 1080, Microsoft.Xna.Framework.Color.Black * t);
            
            // The banner starts 40 px left of centre and reaches centre as t reaches 1.
            float slide = -40f * (1f - t);
            // When not unlocked, the label says checking or unreachable, is drawn in orange red,
            // and no progress bar is drawn.
            bool unlocked = CelesteRankedModule.IsRankedInstance || RankedRestart.CachedWhitelist != null;
            ActiveFont.Draw(CelesteRankedModule.IsRankedInstance
                    ? Dialog.Clean("RANKED_RESTART_TO_EVEREST")
                    : unlocked
                        ? Dialog.Clean("RANKED_RESTART_TO_RANKED")
                        : RankedRestart.ServerUnreachable
                            ? Dialog.Clean("RANKED_SERVER_UNREACHABLE")
                            : Dialog.Clean("RANKED_RESTART_CHECKING"),
                new Microsoft.Xna.Framework.Vector2(960 + slide, 536), new Microsoft.Xna.Framework.Vector2(0.5f, 1f), Microsoft.Xna.Framework.Vector2.One,
                (unlocked ? Microsoft.Xna.Framework.Color.White : Microsoft.Xna.Framework.Color.OrangeRed) * t);

            if (unlocked)
            {
                Monocle.Draw.Rect(760 + slide, 544, 400f, 4f, Microsoft.Xna.Framework.Color.Black * t * t);
                Monocle.Draw.HollowRect(760 + slide, 544, 400f, 4f, Microsoft.Xna.Framework.Color.DarkSlateGray * t);
                // Fill width is the hold fraction of 2 seconds times 400, so a 1-second hold gives
                // 200 px. Taking the max with _holdBack makes the bar shrink after release instead
                // of vanishing.
                Monocle.Draw.Rect(760 + slide, 544, 400f * Monocle.Calc.Clamp(Math.Max(_holdTime, _holdBack) / HoldDuration, 0f, 1f), 4f, Microsoft.Xna.Framework.Color.White * t);
            }
        }

        // Alpha is Min(_errorTimer, 1), so the message is fully opaque for the first 2 of its 3
        // seconds and fades over the last one.
        if (errorShown)
            ActiveFont.DrawOutline(_errorMessage, new(960, 1000), new Microsoft.Xna.Framework.Vector2(0.5f, 0.5f), Microsoft.Xna.Framework.Vector2.One * 0.6f, Microsoft.Xna.Framework.Color.OrangeRed * Math.Min(_errorTimer, 1f), 2f, Microsoft.Xna.Framework.Color.Black * 0.6f);
    }
}
