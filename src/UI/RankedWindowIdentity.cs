/*
 * Gives the ranked instance its own window title and, when the GUI atlas has the icon texture, its
 * own window icon. Apply sets the title first, so a missing or failing icon still leaves the new
 * title in place. SetIcon copies the texture's pixels into a pinned array and passes them to SDL
 * as a surface.
 */
using System;
using System.Runtime.InteropServices;
using Celeste.Mod;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Celeste;

namespace Celeste.Mod.CelesteRanked.UI;

/// own window name and taskbar icon so ranked reads as its own app
internal static class RankedWindowIdentity
{
    private const string Title = "Celeste Ranked";

    private const string IconPath = "window_icon_ranked";

    public static void Apply()
    {
        if (!CelesteRankedModule.IsRankedInstance)
        {
            return;
        }
        Engine.Instance.Window.Title = Title;
        if (!GFX.Gui.Has(IconPath))
        {
            Logger.Log(LogLevel.Warn, nameof(CelesteRanked), "[Window] window_icon_ranked missing, keeping celeste's icon");
            return;
        }
        try
        {
            SetIcon(Engine.Instance.Window.Handle, GFX.Gui[IconPath]);
        } catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, nameof(CelesteRanked), "[Window] Couldn't set the window icon: " + ex.Message);
        }
    }

    private static void SetIcon(IntPtr window, MTexture texture)
    {
        // When no texture is available, the method returns without changing the icon.
        Texture2D tex = texture.Texture.Texture_Safe;
        if (tex == null)
        {
            return;
        }
        Color[] pixels = new Color[tex.Width * tex.Height];
        tex.GetData(pixels);
        // Pinning stops the GC from moving the array while SDL reads from its address; the finally
        // releases the pin even if an SDL call throws.
        GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            // The surface points at the pinned pixels instead of copying them; the pitch is 4
            // bytes per pixel (256 bytes per row for a 64-wide icon), and the last four arguments
            // are SDL's red, green, blue and alpha masks.
            IntPtr surface = SDL2.SDL.SDL_CreateRGBSurfaceFrom(pin.AddrOfPinnedObject(), tex.Width, tex.Height, 32, tex.Width * 4, 255u, 65280u, 16711680u, 4278190080u);
            if (surface == IntPtr.Zero)
            {
                return;
            }
            SDL2.SDL.SDL_SetWindowIcon(window, surface);
            // The surface is freed right after use and before the pin is released in finally, so
            // it never outlives the memory it points at.
            SDL2.SDL.SDL_FreeSurface(surface);
        } finally
        {
            pin.Free();
        }
    }
}
