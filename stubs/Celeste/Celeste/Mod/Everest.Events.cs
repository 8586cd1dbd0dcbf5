// Stand-in for Everest's Celeste.Mod.Everest.Events: the events the mod subscribes, raised by the stand-in through internal Raise<EventName> methods.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod {
    public static partial class Everest {
        public static partial class Events {
            public static partial class Celeste {
                public static event Action OnShutdown;
                internal static void RaiseOnShutdown() => OnShutdown?.Invoke();
            }

            public static partial class MainMenu {
                public delegate void CreateButtonsHandler(global::Celeste.OuiMainMenu menu, List<global::Celeste.MenuButton> buttons);
                public static event CreateButtonsHandler OnCreateButtons;
                internal static void RaiseOnCreateButtons(global::Celeste.OuiMainMenu menu, List<global::Celeste.MenuButton> buttons) => OnCreateButtons?.Invoke(menu, buttons);
            }

            public static partial class Level {
                public delegate void LoadLevelHandler(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
                public static event LoadLevelHandler OnLoadLevel;
                internal static void RaiseOnLoadLevel(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader) => OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);

                public static event Action<global::Celeste.Level> OnAfterUpdate;
                internal static void RaiseOnAfterUpdate(global::Celeste.Level level) => OnAfterUpdate?.Invoke(level);

                public delegate void TransitionToHandler(global::Celeste.Level level, global::Celeste.LevelData next, Vector2 direction);
                public static event TransitionToHandler OnTransitionTo;
                internal static void RaiseOnTransitionTo(global::Celeste.Level level, global::Celeste.LevelData next, Vector2 direction) => OnTransitionTo?.Invoke(level, next, direction);

                public static event Action<global::Celeste.Level> OnComplete;
                internal static void RaiseOnComplete(global::Celeste.Level level) => OnComplete?.Invoke(level);

                public delegate void EndHandler(global::Celeste.Level level, Monocle.Scene next, ref bool shouldReloadPortraits, ref bool shouldDissociateEntities);
                public static event EndHandler OnEnd;
                internal static void RaiseOnEnd(global::Celeste.Level level, Monocle.Scene next, ref bool shouldReloadPortraits, ref bool shouldDissociateEntities) =>
                    OnEnd?.Invoke(level, next, ref shouldReloadPortraits, ref shouldDissociateEntities);

                public delegate void ExitHandler(global::Celeste.Level level, global::Celeste.LevelExit exit, global::Celeste.LevelExit.Mode mode, global::Celeste.Session session, global::Celeste.HiresSnow snow);
                public static event ExitHandler OnExit;
                internal static void RaiseOnExit(global::Celeste.Level level, global::Celeste.LevelExit exit, global::Celeste.LevelExit.Mode mode, global::Celeste.Session session, global::Celeste.HiresSnow snow) => OnExit?.Invoke(level, exit, mode, session, snow);
            }

            public static partial class Player {
                public static event Action<global::Celeste.Player> OnSpawn;
                internal static void RaiseOnSpawn(global::Celeste.Player player) => OnSpawn?.Invoke(player);

                public static event Action<global::Celeste.Player> OnDie;
                internal static void RaiseOnDie(global::Celeste.Player player) => OnDie?.Invoke(player);
            }
        }
    }
}
