// Stand-in for Monocle.Engine: the XNA game loop (Update → scene switch → scene update; RenderCore → scene render), through its On hooks.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

// Non-public game members the mod reaches both directly and by reflection (e.g. Engine.nextScene) are internal here.
[assembly: InternalsVisibleTo("CelesteRanked")]

namespace Monocle {
    public partial class Engine : Game {
        public static Engine Instance;
        public static GraphicsDeviceManager Graphics;
        public static Commands Commands;
        public static Pooler Pooler;
        public static int Width, Height, ViewWidth;
        public static Viewport Viewport;
        public static Matrix ScreenMatrix = Matrix.Identity;
        public static float DeltaTime, RawDeltaTime, TimeRate = 1f, FreezeTimer;
        public static ulong FrameCounter;
        public Version Version = new Version(1, 4, 0, 0);
        public static string ContentDirectory => System.IO.Path.Combine(AppContext.BaseDirectory, Instance?.Content.RootDirectory ?? "Content");

        internal Scene scene;
        internal Scene nextScene;

        public static Scene Scene {
            get => Instance.scene;
            set => Instance.nextScene = value;
        }

        public static Scene NextScene => Instance.nextScene;

        public Engine(int width = 320, int height = 180, int windowWidth = 1920, int windowHeight = 1080, string windowTitle = "Celeste", bool fullscreen = false, bool vsync = false) {
            Instance = this;
            Width = width;
            Height = height;
            Graphics = new GraphicsDeviceManager(this) {
                PreferredBackBufferWidth = windowWidth,
                PreferredBackBufferHeight = windowHeight,
                IsFullScreen = fullscreen,
                SynchronizeWithVerticalRetrace = vsync
            };
            Window.Title = windowTitle;
            ViewWidth = windowWidth;
            Viewport = new Viewport(0, 0, windowWidth, windowHeight);
            // Set once from the window width against 1920 and never recomputed. Monocle's Engine
            // recomputes the screen matrix and viewport when the window changes size.
            ScreenMatrix = Matrix.CreateScale(windowWidth / 1920f);
            IsFixedTimeStep = true;
            TargetElapsedTime = TimeSpan.FromTicks(166667);
            Content.RootDirectory = "Content";
            Window.TextInput += (sender, e) => TextInput.Raise(e.Character);
            Commands = new Commands();
            Pooler = new Pooler();
        }

        protected override void LoadContent() {
            base.LoadContent();
            Monocle.Draw.Initialize(GraphicsDevice);
        }

        // As Everest does, an exception escaping the frame goes to the crash screen.
        protected override void Update(GameTime gameTime) {
            try {
                On.HookChain.Invoke(On.Monocle.Engine._Update, (On.Monocle.Engine.orig_Update)((self, gt) => self.orig_Update(gt)), this, gameTime);
            } catch (Exception e) {
                Celeste.Mod.UI.CriticalErrorHandler.HandleCriticalError(ExceptionDispatchInfo.Capture(e));
            }
        }

        public void orig_Update(GameTime gameTime) {
            RawDeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            DeltaTime = RawDeltaTime * TimeRate;
            FrameCounter++;
            Celeste.Mod.MainThreadHelper.Update();
            // Commands is never updated in this loop, so the debug console neither opens nor takes
            // input, unlike Monocle's Engine.Update.
            MInput.Update();
            if (FreezeTimer > 0f)
                FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0f);
            else if (scene != null) {
                scene.BeforeUpdate();
                scene.Update();
                scene.AfterUpdate();
            }
            if (scene != nextScene) {
                Scene last = scene;
                last?.End();
                scene = nextScene;
                TimeRate = 1f;
                scene?.Begin();
            }
            base.Update(gameTime);
        }

        protected override void OnExiting(object sender, ExitingEventArgs args) {
            Celeste.Mod.Everest.Events.Celeste.RaiseOnShutdown();
            base.OnExiting(sender, args);
        }

        protected override void Draw(GameTime gameTime) {
            RenderCore();
            base.Draw(gameTime);
        }

        public void RenderCore() =>
            On.HookChain.Invoke(On.Monocle.Engine._RenderCore, (On.Monocle.Engine.orig_RenderCore)(self => self.orig_RenderCore()), this);

        public void orig_RenderCore() {
            scene?.BeforeRender();
            GraphicsDevice.SetRenderTarget(null);
            GraphicsDevice.Viewport = Viewport;
            GraphicsDevice.Clear(Color.Black);
            if (scene != null) {
                scene.Render();
                scene.AfterRender();
            }
        }
    }
}
