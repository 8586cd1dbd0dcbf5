// Stand-in for the game's scenes around a Level: LevelEnter (Go), LevelLoader (LoadingThread), LevelExit (Mode, Begin) — the way into and out of a map.
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>Entering a map: on its first update hands over to a LevelLoader.</summary>
    public partial class LevelEnter : Scene {
        public Session Session;
        public bool FromSaveData;

        private LevelEnter(Session session, bool fromSaveData) {
            Session = session;
            FromSaveData = fromSaveData;
        }

        public static void Go(Session session, bool fromSaveData) => Engine.Scene = new LevelEnter(session, fromSaveData);

        public override void Update() {
            base.Update();
            if (Engine.NextScene == this)
                Engine.Scene = new LevelLoader(Session);
        }
    }

    /// <summary>Builds the Level of a session (LoadingThread, run through its hook on the first update), then switches to it and loads the start room.</summary>
    public partial class LevelLoader : Scene {
        public Session session;
        public Level Level;
        public bool Loaded;
        public Vector2? startPosition;
        public Player.IntroTypes? PlayerIntroTypeOverride;
        private bool started;

        public LevelLoader(Session session, Vector2? startPosition = null) {
            this.session = session;
            this.startPosition = startPosition;
            if (startPosition != null) session.RespawnPoint = startPosition;
            if (SaveData.Instance != null) SaveData.Instance.CurrentSession = session;
        }

        public void LoadingThread() =>
            On.HookChain.Invoke(On.Celeste.LevelLoader._LoadingThread, (On.Celeste.LevelLoader.orig_LoadingThread)(s => s.orig_LoadingThread()), this);

        public void orig_LoadingThread() {
            Level = new Level { Session = session };
            Loaded = true;
        }

        public override void Update() {
            base.Update();
            if (!Loaded) LoadingThread();
            if (Loaded && !started) StartLevel();
        }

        public void StartLevel() {
            started = true;
            Engine.Scene = Level;
            Level.LoadLevel(PlayerIntroTypeOverride ?? Player.IntroTypes.Respawn, isFromLoader: true);
        }
    }

    /// <summary>Leaving a map: Begin (hooked) goes on to a new LevelLoader (restart) or the overworld.</summary>
    public partial class LevelExit : Scene {
        public enum Mode { SaveAndQuit, GiveUp, Restart, GoldenBerryRestart, Completed, CompletedInterlude }

        public Mode mode;
        public Session session;
        public HiresSnow snow;

        public LevelExit(Mode mode, Session session, HiresSnow snow = null) {
            this.mode = mode;
            this.session = session;
            this.snow = snow;
            Everest.Events.Level.RaiseOnExit(Engine.Scene as Level, this, mode, session, snow);
        }

        public override void Begin() =>
            On.HookChain.Invoke(On.Celeste.LevelExit._Begin, (On.Celeste.LevelExit.orig_Begin)(s => s.orig_Begin()), this);

        public void orig_Begin() {
            base.Begin();
            if (mode == Mode.Restart || mode == Mode.GoldenBerryRestart)
                Engine.Scene = new LevelLoader(session.Restart());
            else
                Engine.Scene = new OverworldLoader(mode == Mode.Completed || mode == Mode.CompletedInterlude ? Overworld.StartMode.AreaComplete : Overworld.StartMode.AreaQuit, snow);
        }
    }
}
