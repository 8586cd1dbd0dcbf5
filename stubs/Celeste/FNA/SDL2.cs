// Stand-in for FNA's SDL2 binding (SDL2-CS): the three calls the mod makes, bound to the SDL2 library MonoGame ships.
using System;
using System.Runtime.InteropServices;

namespace SDL2
{
    public static partial class SDL
    {
        private const string Lib = "libSDL2-2.0.so.0";

        [DllImport(Lib)]
        public static extern IntPtr SDL_CreateRGBSurfaceFrom(IntPtr pixels, int width, int height, int depth, int pitch, uint Rmask, uint Gmask, uint Bmask, uint Amask);

        [DllImport(Lib)]
        public static extern void SDL_SetWindowIcon(IntPtr window, IntPtr icon);

        [DllImport(Lib)]
        public static extern void SDL_FreeSurface(IntPtr surface);
    }
}
