// Stand-in for Everest's Celeste.Mod.UI.CriticalErrorHandler: the crash screen (error text and an options menu) the game switches to on an unhandled error.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.UI {
    public partial class CriticalErrorHandler : Scene {
        public readonly ExceptionDispatchInfo Error;
        private TextMenu optMenu;

        public CriticalErrorHandler(ExceptionDispatchInfo error) {
            Error = error;
        }

        /// <summary>Logs the error and shows the crash screen from the next frame.</summary>
        public static void HandleCriticalError(ExceptionDispatchInfo error) {
            Logger.Log(LogLevel.Error, "crit-error-handler", "Encountered a critical error: " + error.SourceException);
            Engine.Scene = new CriticalErrorHandler(error);
        }

        public override void Begin() {
            base.Begin();
            MonoMod.RuntimeDetour.Hook.Invoke(typeof(CriticalErrorHandler).GetMethod(nameof(ConfigureOptionsMenu), BindingFlags.Instance | BindingFlags.NonPublic),
                (Action<CriticalErrorHandler>)(h => h.ConfigureOptionsMenu()), this);
            Add(optMenu);
        }

        private void ConfigureOptionsMenu() {
            optMenu = new TextMenu();
            optMenu.Add(new TextMenu.Header("Options"));
            optMenu.Add(new TextMenu.Button("Retry level") { Disabled = true });
            optMenu.Add(new TextMenu.Button("Save & Quit").Pressed(() => { UserIO.SaveHandler(true, true); Engine.Instance.Exit(); }));
            optMenu.Add(new TextMenu.Button("Save current progress").Pressed(() => UserIO.SaveHandler(true, true)));
            optMenu.Add(new TextMenu.Button("Return to main menu").Pressed(() => Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu)));
            optMenu.Add(new TextMenu.Button("Exit game").Pressed(() => Engine.Instance.Exit()));
        }

        public override void Render() {
            base.Render();
            ActiveFont.Draw("Uh oh! Celeste encountered a critical error", new Vector2(960f, 120f), new Vector2(0.5f, 0.5f), Vector2.One, Color.White);
            ActiveFont.Draw(Error.SourceException.GetType().FullName + ": " + Error.SourceException.Message, new Vector2(960f, 200f), new Vector2(0.5f, 0.5f), Vector2.One * 0.6f, Color.White);
            ActiveFont.Draw("Please report this in the Celeste discord!", new Vector2(960f, 960f), new Vector2(0.5f, 0.5f), Vector2.One * 0.6f, Color.White);
            ActiveFont.Draw("discord.gg/celeste - channel #modding_help", new Vector2(960f, 1010f), new Vector2(0.5f, 0.5f), Vector2.One * 0.6f, Color.White);
        }
    }
}
