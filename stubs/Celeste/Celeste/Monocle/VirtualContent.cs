// Stand-in for Monocle.VirtualContent, VirtualTexture and VirtualRenderTarget: named textures and render targets, created on the engine's GraphicsDevice when there is one.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public static partial class VirtualContent {
        internal static GraphicsDevice Device => Engine.Instance?.GraphicsDevice;

        public static VirtualTexture CreateTexture(string name, int width, int height, Color color) {
            VirtualTexture texture = new VirtualTexture(name, width, height);
            // Without a graphics device this stub returns a texture whose Texture2D is never
            // filled with the colour, while Monocle always builds it on the engine's graphics
            // device.
            if (Device != null) {
                Color[] data = new Color[width * height];
                Array.Fill(data, color);
                texture.Texture = new Texture2D(Device, width, height);
                texture.Texture.SetData(data);
            }
            return texture;
        }

        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0) =>
            new VirtualRenderTarget(name, width, height, multiSampleCount, depth, preserve);
    }

    public partial class VirtualTexture : IDisposable {
        public string Name;
        public int Width, Height;
        private Texture2D texture;

        public VirtualTexture(string name, int width, int height) {
            Name = name;
            Width = width;
            Height = height;
        }

        // A placeholder is blank (transparent) and made on first use when a device exists.
        public Texture2D Texture {
            get {
                if (texture == null && VirtualContent.Device != null && Width > 0 && Height > 0)
                    texture = new Texture2D(VirtualContent.Device, Width, Height);
                return texture;
            }
            set => texture = value;
        }

        public Texture2D Texture_Safe => Texture;

        public void Dispose() {
            texture?.Dispose();
            texture = null;
        }
    }

    public partial class VirtualRenderTarget : IDisposable {
        public string Name;
        public RenderTarget2D Target;
        public int Width, Height;

        public VirtualRenderTarget(string name, int width, int height, int multiSampleCount, bool depth, bool preserve) {
            Name = name;
            Width = width;
            Height = height;
            // Without a device Target stays null here, whereas Monocle always makes the render
            // target on the engine's graphics device.
            if (VirtualContent.Device != null)
                Target = new RenderTarget2D(VirtualContent.Device, width, height, false, SurfaceFormat.Color,
                    depth ? DepthFormat.Depth24Stencil8 : DepthFormat.None, multiSampleCount,
                    preserve ? RenderTargetUsage.PreserveContents : RenderTargetUsage.DiscardContents);
        }

        public void Dispose() {
            Target?.Dispose();
            Target = null;
        }

        public static implicit operator RenderTarget2D(VirtualRenderTarget target) => target.Target;
    }
}
