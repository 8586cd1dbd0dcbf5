// Stand-in for the game's cutscene and story types the mod names: Celeste.CutsceneEntity, Textbox, TalkComponent, CameraLocker, AscendManager, HeightDisplay, the CS0x_* cutscenes and the event triggers (EventTrigger, RumbleTrigger, WindAttackTrigger); cutscenes begin and end plainly, no scripted scenes.
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public abstract partial class CutsceneEntity : Entity {
        public Level Level;
        public bool WasSkipped, RemoveOnSkipped = true, EndingChapterAfter, FadeInOnSkip;

        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) {
            FadeInOnSkip = fadeInOnSkip;
            EndingChapterAfter = endingChapterAfter;
        }

        public override void Added(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.CutsceneEntity._Added, (On.Celeste.CutsceneEntity.orig_Added)((s, sc) => s.orig_Added(sc)), this, scene);

        public void orig_Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            Start();
        }

        public void Start() {
            Level.StartCutscene(SkipCutscene, FadeInOnSkip, EndingChapterAfter);
            OnBegin(Level);
        }

        private void SkipCutscene(Level level) {
            WasSkipped = true;
            EndCutscene(level, RemoveOnSkipped);
        }

        public void EndCutscene(Level level, bool removeSelf = true) {
            level.EndCutscene();
            OnEnd(level);
            if (removeSelf) RemoveSelf();
        }

        public abstract void OnBegin(Level level);

        public abstract void OnEnd(Level level);
    }

    public partial class Textbox : Entity {
        public string DialogKey;

        /// <summary>
        /// Only the dialog key is stored here; the game's Textbox also loads and lays out the
        /// dialog text for that key and runs the events passed to it.
        /// </summary>
        public Textbox(string dialog) {
            DialogKey = dialog;
            Tag = Tags.PauseUpdate | Tags.HUD;
        }
    }

    public partial class TalkComponent : Component {
        public Rectangle Bounds;
        public Vector2 DrawAt;
        public Action<Player> OnTalk;
        public bool Enabled = true;

        /// <summary>
        /// This stub has no update, so OnTalk is never called; the game's TalkComponent shows a
        /// talk prompt and calls OnTalk when the player presses talk inside Bounds.
        /// </summary>
        public TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) : base(true, true) {
            Bounds = bounds;
            DrawAt = drawAt;
            OnTalk = onTalk;
        }
    }

    public partial class CameraLocker : Component {
        public float MaxXOffset, MaxYOffset;
        public Level.CameraLockModes LockMode;

        public CameraLocker(Level.CameraLockModes lockMode, float maxXOffset, float maxYOffset) : base(lockMode == Level.CameraLockModes.BoostSequence, false) {
            LockMode = lockMode;
            MaxXOffset = maxXOffset;
            MaxYOffset = maxYOffset;
        }

        public override void EntityAdded(Scene scene) {
            base.EntityAdded(scene);
            if (scene is Level level) level.CameraLockMode = LockMode;
        }
    }

    public partial class AscendManager : Entity { }

    public partial class HeightDisplay : Entity { }

    public partial class CS02_BadelineIntro : CutsceneEntity {
        public BadelineOldsite badeline;

        public CS02_BadelineIntro(BadelineOldsite oldsite) => badeline = oldsite;

        public override void OnBegin(Level level) => EndCutscene(level);

        public override void OnEnd(Level level) => level.Session.SetFlag("evil_maddy_intro");
    }

    public partial class CS02_DreamingPhonecall : CutsceneEntity {
        public Player player;

        public CS02_DreamingPhonecall(Player player) => this.player = player;

        public override void OnBegin(Level level) => EndCutscene(level);

        public override void OnEnd(Level level) => level.TeleportTo(player, "end_3", Player.IntroTypes.None);
    }

    public partial class CS03_OshiroRooftop : CutsceneEntity {
        public override void OnBegin(Level level) => EndCutscene(level);

        public override void OnEnd(Level level) => SetChaseMusic();

        public void SetChaseMusic() =>
            On.HookChain.Invoke(On.Celeste.CS03_OshiroRooftop._SetChaseMusic, (On.Celeste.CS03_OshiroRooftop.orig_SetChaseMusic)(s => s.orig_SetChaseMusic()), this);

        public void orig_SetChaseMusic() => Level.Session.Audio.Music.Event = "event:/music/lvl3/oshiro_chase";
    }

    public partial class CS04_MirrorPortal : CutsceneEntity {
        public Player player;

        public CS04_MirrorPortal(Player player) => this.player = player;

        public override void OnBegin(Level level) => Add(new Coroutine(Cutscene(level)));

        private IEnumerator Cutscene(Level level) {
            yield return null;
            EndCutscene(level);
        }

        public override void OnEnd(Level level) { }
    }

    public partial class CS06_Campfire : CutsceneEntity {
        public Player player;

        public CS06_Campfire(Player player) => this.player = player;

        public override void OnBegin(Level level) =>
            On.HookChain.Invoke(On.Celeste.CS06_Campfire._OnBegin, (On.Celeste.CS06_Campfire.orig_OnBegin)((s, l) => s.orig_OnBegin(l)), this, level);

        public void orig_OnBegin(Level level) => EndCutscene(level);

        public override void OnEnd(Level level) => level.Session.SetFlag("campfire_chat");
    }

    public partial class CS06_StarJumpEnd : CutsceneEntity {
        public Player player;

        public CS06_StarJumpEnd(Player player) => this.player = player;

        public override void OnBegin(Level level) => EndCutscene(level);

        public override void OnEnd(Level level) { }
    }

    public partial class CS07_Ascend : CutsceneEntity {
        public int index;

        public CS07_Ascend(int index) => this.index = index;

        public override void OnBegin(Level level) => Add(new Coroutine(Cutscene()));

        private IEnumerator Cutscene() {
            yield return null;
            EndCutscene(Level);
        }

        public override void OnEnd(Level level) => level.Session.Inventory.Dashes = 2;
    }

    public partial class CS10_Gravestone : CutsceneEntity {
        public Player player;

        public CS10_Gravestone(Player player) => this.player = player;

        public override void OnBegin(Level level) => Add(new Coroutine(BadelineAppears()));

        private IEnumerator BadelineAppears() {
            yield return null;
            yield return BadelineRejoin();
            EndCutscene(Level);
        }

        private IEnumerator BadelineRejoin() {
            Level.Session.Inventory.Dashes = 2;
            yield return null;
        }

        public override void OnEnd(Level level) => level.Session.Inventory.Dashes = 2;
    }

    public partial class CS10_MoonIntro : CutsceneEntity {
        public Player player;

        public CS10_MoonIntro(Player player) => this.player = player;

        public override void OnBegin(Level level) => Add(new Coroutine(BadelineAppears()));

        private IEnumerator BadelineAppears() {
            yield return null;
            EndCutscene(Level);
        }

        public override void OnEnd(Level level) => level.Session.Inventory.Dashes = 1;
    }

    public partial class CS10_BadelineHelps : CutsceneEntity {
        public Player player;

        public CS10_BadelineHelps(Player player) => this.player = player;

        public override void OnBegin(Level level) => EndCutscene(level);

        public override void OnEnd(Level level) => level.Session.Inventory.Dashes = 1;
    }

    public partial class EventTrigger : Trigger {
        public string Event;
        public bool triggered;

        public EventTrigger(EntityData data, Vector2 offset) : base(data, offset) => Event = data.Attr("event");

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            // In the game, EventTrigger runs the scripted action tied to the event name; this stub
            // only sets a session flag with that name, once per trigger.
            if (triggered) return;
            triggered = true;
            (Scene as Level)?.Session.SetFlag(Event);
        }
    }

    public partial class RumbleTrigger : Trigger {
        public bool manualTrigger, constrainHeight;
        public float left, right, top, bottom;

        /// <summary>
        /// The left, right, top and bottom fields stay 0 here; the game's RumbleTrigger works them
        /// out from the trigger's nodes.
        /// </summary>
        public RumbleTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            manualTrigger = data.Bool("manualTrigger");
            constrainHeight = data.Bool("constrainHeight");
        }

        public override void Awake(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.RumbleTrigger._Awake, (On.Celeste.RumbleTrigger.orig_Awake)((s, sc) => s.orig_Awake(sc)), this, scene);

        /// <summary>
        /// The game's Awake also gathers the blocks and decals that the rumble shakes; this one
        /// only runs the base Awake.
        /// </summary>
        public void orig_Awake(Scene scene) => base.Awake(scene);
    }

    public partial class WindAttackTrigger : Trigger {
        /// <summary>
        /// The game's WindAttackTrigger spawns a snowball when the player enters; this one does
        /// nothing on enter.
        /// </summary>
        public WindAttackTrigger(EntityData data, Vector2 offset) : base(data, offset) { }
    }
}
