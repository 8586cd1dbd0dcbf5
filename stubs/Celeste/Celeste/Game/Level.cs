// Stand-in for the game's Celeste.Level: the scene of one map — starts its music, places the current room (bounds, solid tiles, its entities and triggers, player), pause and give-up menus, room transitions, session time; hooked methods run through On.Celeste.Level.
using System;
using System.Collections;
using System.Linq;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class Level : Scene {
        public enum CameraLockModes { None, BoostSequence, FinalBoss, FinalBossNoY, Lava }

        public static EventInstance _PauseSnapshot;

        public Session Session;
        public Camera Camera = new Camera(320, 180);
        public SolidTiles SolidTiles;
        public BackgroundTiles BgTiles;
        public BackdropRenderer Background = new BackdropRenderer();
        public BackdropRenderer Foreground = new BackdropRenderer();
        public LightingRenderer Lighting = new LightingRenderer();
        public BloomRenderer Bloom = new BloomRenderer();
        public HudRenderer HudRenderer = new HudRenderer();
        public FormationBackdrop FormationBackdrop = new FormationBackdrop();
        public ParticleSystem Particles = new ParticleSystem(-8000, 400);
        public ScreenWipe Wipe;
        public PlayerDeadBody RetryPlayerCorpse;

        public bool PauseLock, PauseMainMenuOpen, CanRetry = true, Frozen, InCutscene, SkippingCutscene, Transitioning,
            TimerStopped, TimerHidden, AllowHudHide = true, Completed, wasPaused, DarkRoom, HasCassetteBlocks;
        public float Zoom = 1f, ZoomTarget = 1f, ScreenPadding, flash, unpauseTimer, NextTransitionDuration = 0.65f,
            BaseLightingAlpha, CameraUpwardMaxY, shakeTimer;
        public Vector2 ZoomFocusPoint, ShakeVector, Wind;
        public Color flashColor = Color.White;
        public Session.CoreModes CoreMode;
        public CameraLockModes CameraLockMode;

        public Level() {
            Add(Background);
            Add(new GameplayRenderer());
            Add(Lighting);
            Add(Bloom);
            Add(Foreground);
            Add(HudRenderer);
            Add(FormationBackdrop);
            Add(Particles);
            Particles.AddTag(Tags.Global);
        }

        /// <summary>The current room's bounds (world pixels).</summary>
        public Rectangle Bounds => Session?.LevelData?.Bounds ?? Rectangle.Empty;
        /// <summary>The whole map's bounds in tiles (the SolidTiles grid covers them).</summary>
        public Rectangle TileBounds => Session?.MapData?.TileBounds ?? Rectangle.Empty;
        public bool CanPause => !Paused && !PauseLock && !Transitioning && !Completed && !SkippingCutscene && Wipe == null;

        public override void End() {
            base.End();
            bool reloadPortraits = false, dissociate = false;
            Everest.Events.Level.RaiseOnEnd(this, Engine.NextScene, ref reloadPortraits, ref dissociate);
        }

        // ---------------------------------------------------------------- room loading

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
            On.HookChain.Invoke(On.Celeste.Level._LoadLevel, (On.Celeste.Level.orig_LoadLevel)((s, i, f) => s.orig_LoadLevel(i, f)), this, playerIntro, isFromLoader);

        public void orig_LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader) {
            MapData map = Session.MapData;
            if (isFromLoader && map != null) {
                Add(SolidTiles = new SolidTiles(map));
                Add(BgTiles = new BackgroundTiles(map));
                Session.Audio.Apply();
            }
            LevelData room = Session.LevelData;
            if (room == null) {
                Logger.Log(LogLevel.Warn, "Level", $"No room \"{Session.Level}\" in {Session.Area.SID}");
                room = map?.Levels.FirstOrDefault();
                if (room == null) return;
                Session.Level = room.Name;
            }
            DarkRoom = room.Dark;
            Lighting.Alpha = DarkRoom ? Session.DarkRoomAlpha : BaseLightingAlpha + Session.LightingAlphaAdd;
            Bloom.Base = (AreaData.Get(Session)?.BloomBase ?? 0f) + Session.BloomBaseAdd;

            foreach (EntityData data in room.Entities.Concat(room.Triggers)) {
                EntityID id = new EntityID(room.Name, data.ID);
                if (!Session.DoNotLoad.Contains(id) && LoadEntity(data, room.Position, id) is Entity entity)
                    Add(entity);
            }

            Player player = Entities.ToAdd.OfType<Player>().LastOrDefault() ?? Tracker.GetEntity<Player>();
            if (playerIntro != Player.IntroTypes.Transition || player == null) {
                Vector2 at = Session.RespawnPoint ?? (room.Spawns.Count > 0 ? room.Spawns[0] : new Vector2(room.Bounds.Center.X, room.Bounds.Bottom - 8));
                Session.RespawnPoint = at;
                player = new Player(at, PlayerSpriteMode.Madeline) { IntroType = playerIntro };
                Add(player);
            }
            Camera.Position = GetFullCameraTargetAt(player, player.Position);
            Entities.UpdateLists();
            Everest.Events.Level.RaiseOnLoadLevel(this, playerIntro, isFromLoader);
        }

        /// <summary>A room entity by its map name: a mod's [CustomEntity], else the few game entities the placeholder and generated maps hold.</summary>
        private static Entity LoadEntity(EntityData data, Vector2 offset, EntityID id) {
            if (Everest.Loader.TryCreateCustomEntity(data, offset, id, out Entity custom)) return custom;
            string type = data.Attr("type", "default");
            switch (data.Name) {
                case "blackGem": return new HeartGem(data, offset);
                case "strawberry": return new Strawberry(data, offset, id);
                case "key": return new Key(data, offset, id);
                case "lockBlock": return new LockBlock(data, offset, id);
                case "spikesUp": return new Spikes(data.Position + offset, data.Width, Spikes.Directions.Up, type);
                case "spikesDown": return new Spikes(data.Position + offset, data.Width, Spikes.Directions.Down, type);
                case "spikesLeft": return new Spikes(data.Position + offset, data.Height, Spikes.Directions.Left, type);
                case "spikesRight": return new Spikes(data.Position + offset, data.Height, Spikes.Directions.Right, type);
                default: return null;
            }
        }

        /// <summary>Removes the room's entities (all but Global ones).</summary>
        public void UnloadLevel() {
            foreach (Entity entity in Entities.Concat(Entities.ToAdd).ToList())
                if (!entity.TagCheck(Tags.Global))
                    Remove(entity);
        }

        /// <summary>After a death: the room again, from the respawn point.</summary>
        public void Reload() {
            if (Completed) return;
            UnloadLevel();
            Session.Deaths++;
            LoadLevel(Player.IntroTypes.Respawn);
        }

        public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn = null) =>
            On.HookChain.Invoke(On.Celeste.Level._TeleportTo, (On.Celeste.Level.orig_TeleportTo)((s, p, n, i, v) => s.orig_TeleportTo(p, n, i, v)), this, player, nextLevel, introType, nearestSpawn);

        public void orig_TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn) {
            UnloadLevel();
            Session.Level = nextLevel;
            LevelData room = Session.LevelData;
            Session.RespawnPoint = room == null ? null : Session.GetSpawnPoint(nearestSpawn ?? (room.Spawns.Count > 0 ? room.Spawns[0] : room.Position));
            LoadLevel(introType);
        }

        // ---------------------------------------------------------------- update

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.Level._Update, (On.Celeste.Level.orig_Update)(s => s.orig_Update()), this);

        public void orig_Update() {
            if (unpauseTimer > 0f)
                unpauseTimer = Math.Max(0f, unpauseTimer - Engine.RawDeltaTime);
            if (!Paused && CanPause && (Input.Pause.Pressed || Input.ESC.Pressed)) {
                Input.Pause.ConsumeBuffer();
                Input.ESC.ConsumeBuffer();
                Pause();
            }
            if (Paused) Entities.UpdateOnly(Tags.PauseUpdate);
            else if (Frozen) Entities.UpdateOnly(Tags.FrozenUpdate);
            else {
                base.Update();
                UpdateTime();
            }
            if (shakeTimer > 0f) shakeTimer = Math.Max(0f, shakeTimer - Engine.RawDeltaTime);
            if (flash > 0f) flash = Math.Max(0f, flash - Engine.DeltaTime * 2f);
            wasPaused = Paused;
            Everest.Events.Level.RaiseOnAfterUpdate(this);
        }

        public void UpdateTime() =>
            On.HookChain.Invoke(On.Celeste.Level._UpdateTime, (On.Celeste.Level.orig_UpdateTime)(s => s.orig_UpdateTime()), this);

        public void orig_UpdateTime() {
            if (!Completed && !TimerStopped)
                Session.Time += TimeSpan.FromSeconds(Engine.RawDeltaTime).Ticks;
        }

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.Level._Render, (On.Celeste.Level.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();

        // ---------------------------------------------------------------- bounds and transitions

        public void EnforceBounds(Player player) =>
            On.HookChain.Invoke(On.Celeste.Level._EnforceBounds, (On.Celeste.Level.orig_EnforceBounds)((s, p) => s.orig_EnforceBounds(p)), this, player);

        /// <summary>A player outside the room goes into the room it stands in, dies below the room, else is kept inside.</summary>
        public void orig_EnforceBounds(Player player) {
            if (Transitioning || IsInBounds(player.Position, Vector2.Zero)) return;
            Rectangle b = Bounds;
            LevelData next = Session.MapData?.GetAt(player.Position);
            if (next != null && next != Session.LevelData) {
                Vector2 dir = player.X < b.Left ? -Vector2.UnitX : player.X >= b.Right ? Vector2.UnitX : player.Y < b.Top ? -Vector2.UnitY : Vector2.UnitY;
                if (player.TransitionTo(player.Position, dir)) TransitionTo(next, dir);
                return;
            }
            if (player.Top >= b.Bottom) {
                player.Die(Vector2.Zero);
                return;
            }
            player.Position = new Vector2(MathHelper.Clamp(player.X, b.Left, b.Right - 1), Math.Max(player.Y, b.Top));
        }

        public bool IsInBounds(Vector2 position, Vector2 dirPad) =>
            (bool)On.HookChain.Invoke(On.Celeste.Level._IsInBounds_Vector2_Vector2, (On.Celeste.Level.orig_IsInBounds_Vector2_Vector2)((s, p, d) => s.orig_IsInBounds(p, d)), this, position, dirPad);

        public bool orig_IsInBounds(Vector2 position, Vector2 dirPad) {
            Rectangle b = Bounds;
            float px = Math.Max(dirPad.X, 0f), nx = Math.Max(-dirPad.X, 0f), py = Math.Max(dirPad.Y, 0f), ny = Math.Max(-dirPad.Y, 0f);
            return position.X >= b.Left + px && position.X < b.Right - nx && position.Y >= b.Top + py && position.Y < b.Bottom - ny;
        }

        /// <summary>Starts the move into the next room (Everest's OnTransitionTo is raised here).</summary>
        public void TransitionTo(LevelData next, Vector2 direction) {
            Transitioning = true;
            Everest.Events.Level.RaiseOnTransitionTo(this, next, direction);
            Entity runner = new Entity { Tag = Tags.Global | Tags.TransitionUpdate };
            runner.Add(new Coroutine(RunTransition(runner, next, direction)));
            Add(runner);
        }

        private IEnumerator RunTransition(Entity runner, LevelData next, Vector2 direction) {
            yield return TransitionRoutine(next, direction);
            runner.RemoveSelf();
        }

        public IEnumerator TransitionRoutine(LevelData next, Vector2 direction) =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.Level._TransitionRoutine, (On.Celeste.Level.orig_TransitionRoutine)((s, n, d) => s.orig_TransitionRoutine(n, d)), this, next, direction);

        /// <summary>Drops the old room's entities (Persistent ones, like the player, stay), loads the next room, waits NextTransitionDuration.</summary>
        public IEnumerator orig_TransitionRoutine(LevelData next, Vector2 direction) {
            Player player = Tracker.GetEntity<Player>();
            foreach (Entity entity in Entities.ToList())
                if (!entity.TagCheck(Tags.Global) && !entity.TagCheck(Tags.Persistent))
                    Remove(entity);
            Session.Level = next.Name;
            Session.RespawnPoint = Session.GetSpawnPoint(player?.Position ?? next.Position);
            LoadLevel(Player.IntroTypes.Transition);
            // The camera is not moved to the next room here; the real routine pans it across
            // during the wait.
            yield return NextTransitionDuration;
            NextTransitionDuration = 0.65f;
            Transitioning = false;
        }

        // ---------------------------------------------------------------- camera and effects

        public Vector2 GetFullCameraTargetAt(Player player, Vector2 at) {
            Rectangle b = Bounds;
            Vector2 target = at - new Vector2(160f, 90f);
            if (b.Width > 0)
                target = new Vector2(MathHelper.Clamp(target.X, b.Left, Math.Max(b.Left, b.Right - 320)), MathHelper.Clamp(target.Y, b.Top, Math.Max(b.Top, b.Bottom - 180)));
            return target;
        }

        /// <summary>A world position in gameplay-buffer pixels (320×180).</summary>
        public Vector2 WorldToScreen(Vector2 position) => position - Camera.Position;

        public void Shake(float time = 0.3f) => shakeTimer = Math.Max(shakeTimer, time);

        /// <summary>
        /// drawPlayerOver is ignored; the real Level keeps it so the player is drawn over the
        /// flash.
        /// </summary>
        public void Flash(Color color, bool drawPlayerOver = false) {
            flash = 1f;
            flashColor = color;
        }

        /// <summary>
        /// No wipe is made and onComplete runs at once; in the real Level a ScreenWipe animates
        /// first and calls onComplete only when it finishes.
        /// </summary>
        public void DoScreenWipe(bool wipeIn, Action onComplete = null, bool hiresSnow = false) => onComplete?.Invoke();

        // ---------------------------------------------------------------- cutscenes and completion

        public void StartCutscene(Action<Level> onSkip, bool fadeInOnSkip = true, bool endingChapterAfterCutscene = false, bool resetZoomOnSkip = true) {
            InCutscene = true;
            onCutsceneSkip = onSkip;
        }

        private Action<Level> onCutsceneSkip;

        /// <summary>
        /// The skip action runs at once, with no wipe; the real Level skips behind a screen wipe
        /// and then ends the cutscene.
        /// </summary>
        public void SkipCutscene() {
            SkippingCutscene = true;
            onCutsceneSkip?.Invoke(this);
        }

        public void EndCutscene() =>
            On.HookChain.Invoke(On.Celeste.Level._EndCutscene, (On.Celeste.Level.orig_EndCutscene)(s => s.orig_EndCutscene()), this);

        public void orig_EndCutscene() {
            InCutscene = false;
            SkippingCutscene = false;
            onCutsceneSkip = null;
        }

        /// <summary>Marks the map complete (Everest's OnComplete is raised here).</summary>
        public void RegisterAreaComplete() {
            if (Completed) return;
            Completed = true;
            Everest.Events.Level.RaiseOnComplete(this);
        }

        /// <summary>
        /// All three flags are ignored and the scene changes at once; the real Level first plays a
        /// wipe, spotlight or plain, per these flags.
        /// </summary>
        public void CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false, bool skipCompleteScreen = false) {
            RegisterAreaComplete();
            Engine.Scene = new LevelExit(LevelExit.Mode.Completed, Session);
        }

        // ---------------------------------------------------------------- pause

        public void Pause(int startIndex = 0, bool minimal = false, bool quickReset = false) =>
            On.HookChain.Invoke(On.Celeste.Level._Pause, (On.Celeste.Level.orig_Pause)((s, i, m, q) => s.orig_Pause(i, m, q)), this, startIndex, minimal, quickReset);

        /// <summary>Opens the pause menu (queued into Entities.ToAdd): Resume, Skip Cutscene, Retry, Save & Quit, Options, Restart Area, Return to Map.</summary>
        public void orig_Pause(int startIndex, bool minimal, bool quickReset) {
            wasPaused = true;
            Paused = true;
            if (quickReset) {
                GiveUp(0, restartArea: true, minimal, showHint: false);
                return;
            }
            PauseMainMenuOpen = true;
            TextMenu menu = new TextMenu();
            Action close = () => {
                PauseMainMenuOpen = false;
                menu.RemoveSelf();
                Paused = false;
                unpauseTimer = 0.15f;
            };
            menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_resume")).Pressed(() => close()));
            if (InCutscene && !SkippingCutscene)
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_skip_cutscene")).Pressed(() => { close(); SkipCutscene(); }));
            if (!minimal) {
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_retry")).Pressed(() => {
                    close();
                    Player player = Tracker.GetEntity<Player>();
                    if (player != null && !player.Dead && CanRetry) player.Die(Vector2.Zero, evenIfInvincible: true);
                }));
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")).Pressed(() => {
                    menu.Focused = false;
                    Engine.Scene = new LevelExit(LevelExit.Mode.SaveAndQuit, Session);
                }));
            }
            // No Pressed action is set, so choosing Options does nothing here; in the real pause
            // menu it opens the options menu.
            menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_options")));
            if (!minimal) {
                TextMenu.Item restart = null, giveUp = null;
                menu.Add(restart = new TextMenu.Button(Dialog.Clean("menu_pause_restartarea")).Pressed(() => {
                    PauseMainMenuOpen = false;
                    menu.RemoveSelf();
                    GiveUp(menu.IndexOf(restart), restartArea: true, minimal, showHint: false);
                }));
                menu.Add(giveUp = new TextMenu.Button(Dialog.Clean("menu_pause_return")).Pressed(() => {
                    PauseMainMenuOpen = false;
                    menu.RemoveSelf();
                    GiveUp(menu.IndexOf(giveUp), restartArea: false, minimal, showHint: false);
                }));
            }
            if (startIndex > 0 && startIndex < menu.Items.Count) menu.Selection = startIndex;
            menu.OnESC = menu.OnCancel = menu.OnPause = close;
            Add(menu);
        }

        /// <summary>
        /// Empty here; the real Level ends the pause audio snapshot and the other pause effects.
        /// </summary>
        public void EndPauseEffects() { }

        public void GiveUp(int returnIndex, bool restartArea, bool minimal, bool showHint) =>
            On.HookChain.Invoke(On.Celeste.Level._GiveUp, (On.Celeste.Level.orig_GiveUp)((s, r, a, m, h) => s.orig_GiveUp(r, a, m, h)), this, returnIndex, restartArea, minimal, showHint);

        /// <summary>The "Restart?" / "Return to map?" confirmation (queued into Entities.ToAdd); cancel goes back to the pause menu, ESC and pause close it and unpause.</summary>
        public void orig_GiveUp(int returnIndex, bool restartArea, bool minimal, bool showHint) {
            Paused = true;
            TextMenu menu = new TextMenu();
            menu.Add(new TextMenu.Header(Dialog.Clean(restartArea ? "menu_restart_title" : "menu_return_title")));
            menu.Add(new TextMenu.Button(Dialog.Clean(restartArea ? "menu_restart_continue" : "menu_return_continue")).Pressed(() => {
                Engine.TimeRate = 1f;
                menu.Focused = false;
                Engine.Scene = new LevelExit(restartArea ? LevelExit.Mode.Restart : LevelExit.Mode.GiveUp, Session);
            }));
            menu.Add(new TextMenu.Button(Dialog.Clean(restartArea ? "menu_restart_cancel" : "menu_return_cancel")).Pressed(() => menu.OnCancel()));
            menu.OnCancel = () => {
                menu.RemoveSelf();
                Pause(returnIndex, minimal);
            };
            menu.OnESC = menu.OnPause = () => {
                menu.RemoveSelf();
                Paused = false;
                unpauseTimer = 0.15f;
            };
            Add(menu);
        }
    }
}
