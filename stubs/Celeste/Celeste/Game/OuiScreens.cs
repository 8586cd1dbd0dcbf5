// Stand-in for the game's overworld screens the mod names: OuiTitleScreen, OuiMainMenu (with its buttons) and OuiCredits.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>Title: fades in; confirm (or pause) goes to the main menu.</summary>
    public partial class OuiTitleScreen : Oui {
        public float alpha, textY = 1000f;
        public string version;
        private Image vanillaLogo, everestLogo;
        private MTexture vanillaTitle, everestTitle, updateTex;
        private List<MTexture> vanillaReflections = new List<MTexture>(), everestReflections = new List<MTexture>();
        private bool updateChecked;
        private float updateAlpha;

        public OuiTitleScreen() =>
            On.HookChain.Invoke(On.Celeste.OuiTitleScreen._ctor, (On.Celeste.OuiTitleScreen.orig_ctor)(self => self.orig_ctor()), this);

        public void orig_ctor() {
            version = "Celeste v" + Celeste.Instance?.Version;
            if (GFX.Gui != null && GFX.Gui.Has("logo")) {
                vanillaLogo = everestLogo = new Image(GFX.Gui["logo"]);
                vanillaTitle = everestTitle = GFX.Gui["title"];
            }
        }

        public override IEnumerator Enter(Oui from) =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.OuiTitleScreen._Enter, (On.Celeste.OuiTitleScreen.orig_Enter)((self, f) => self.orig_Enter(f)), this, from);

        public IEnumerator orig_Enter(Oui from) {
            for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f) {
                alpha = p;
                yield return null;
            }
            alpha = 1f;
        }

        public override IEnumerator Leave(Oui next) {
            Audio.Play(SFX.ui_main_whoosh_large_in);
            for (float p = 1f; p > 0f; p -= Engine.DeltaTime * 4f) {
                alpha = p;
                yield return null;
            }
            alpha = 0f;
            Visible = false;
        }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.OuiTitleScreen._Update, (On.Celeste.OuiTitleScreen.orig_Update)(self => self.orig_Update()), this);

        public void orig_Update() {
            if (Selected && (Input.MenuConfirm.Pressed || Input.Pause.Pressed)) {
                Audio.Play(SFX.ui_main_title_firstinput);
                Overworld.Goto<OuiMainMenu>();
            }
            base.Update();
        }

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.OuiTitleScreen._Render, (On.Celeste.OuiTitleScreen.orig_Render)(self => self.orig_Render()), this);

        /// <summary>
        /// Only the prompt and version text are drawn; the logo and title fields are loaded but
        /// never rendered, unlike the real title screen, which draws them.
        /// </summary>
        public void orig_Render() {
            if (alpha <= 0f)
                return;
            ActiveFont.DrawOutline(Dialog.Clean("title_press_confirm"), new Vector2(960f, textY), new Vector2(0.5f, 0.5f), Vector2.One, Color.White * alpha, 2f, Color.Black * alpha);
            ActiveFont.Draw(version, new Vector2(1880f, 1060f), new Vector2(1f, 1f), Vector2.One * 0.5f, Color.White * alpha);
        }
    }

    /// <summary>Main menu: builds its buttons on each Enter (Everest's OnCreateButtons may change them); up/down select, confirm presses.</summary>
    public partial class OuiMainMenu : Oui {
        public List<MenuButton> Buttons = new List<MenuButton>();
        public int Selection;

        public MenuButton Current => Selection >= 0 && Selection < Buttons.Count ? Buttons[Selection] : null;

        public override IEnumerator Enter(Oui from) =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.OuiMainMenu._Enter, (On.Celeste.OuiMainMenu.orig_Enter)((self, f) => self.orig_Enter(f)), this, from);

        public IEnumerator orig_Enter(Oui from) {
            CreateButtons();
            Visible = true;
            yield return null;
        }

        public void CreateButtons() {
            foreach (MenuButton old in Buttons)
                old.RemoveSelf();
            // The Climb and Options buttons here only play a sound; in the real main menu Climb
            // opens file select and Options opens the options screen.
            Buttons = new List<MenuButton> {
                new MainMenuClimb(this, new Vector2(960f, 300f), new Vector2(960f, 300f), () => Audio.Play(SFX.ui_main_button_climb)),
                new MainMenuSmallButton("menu_options", "menu/options", this, Vector2.Zero, Vector2.Zero, () => Audio.Play(SFX.ui_main_button_select)),
                new MainMenuSmallButton("menu_credits", "menu/credits", this, Vector2.Zero, Vector2.Zero, () => Overworld.Goto<OuiCredits>()),
                new MainMenuSmallButton("menu_exit", "menu/exit", this, Vector2.Zero, Vector2.Zero, () => Engine.Instance.Exit())
            };
            Mod.Everest.Events.MainMenu.RaiseOnCreateButtons(this, Buttons);
            float y = 560f;
            foreach (MenuButton button in Buttons) {
                if (button is MainMenuSmallButton) {
                    button.Position = button.TargetPosition = new Vector2(620f, y);
                    y += button.ButtonHeight;
                }
                Scene.Add(button);
            }
            Selection = 0;
        }

        public override IEnumerator Leave(Oui next) {
            foreach (MenuButton button in Buttons)
                button.RemoveSelf();
            Buttons.Clear();
            Visible = false;
            yield return null;
        }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.OuiMainMenu._Update, (On.Celeste.OuiMainMenu.orig_Update)(self => self.orig_Update()), this);

        public void orig_Update() {
            if (Selected && Buttons.Count > 0) {
                int move = Input.MenuDown.Pressed ? 1 : Input.MenuUp.Pressed ? -1 : 0;
                if (move != 0 && Selection + move >= 0 && Selection + move < Buttons.Count) {
                    Selection += move;
                    Audio.Play(move > 0 ? SFX.ui_main_rollover_down : SFX.ui_main_rollover_up);
                }
                for (int i = 0; i < Buttons.Count; i++)
                    Buttons[i].Selected = i == Selection;
                if (Input.MenuConfirm.Pressed)
                    Current?.Confirm();
            }
            base.Update();
        }
    }

    /// <summary>Rolls the credits; cancel returns to the main menu.</summary>
    public partial class OuiCredits : Oui {
        public Credits Credits;

        public override IEnumerator Enter(Oui from) {
            Credits = new Credits();
            Visible = true;
            yield return null;
        }

        public override IEnumerator Leave(Oui next) {
            Visible = false;
            Credits = null;
            yield return null;
        }

        public override void Update() {
            Credits?.Update();
            if (Selected && (Input.MenuCancel.Pressed || Credits?.BottomTimer > 1f)) {
                Audio.Play(SFX.ui_main_button_back);
                Overworld.Goto<OuiMainMenu>();
            }
            base.Update();
        }

        public override void Render() => Credits?.Render(new Vector2(960f, 0f));
    }

    /// <summary>A button of the main menu.</summary>
    public abstract partial class MenuButton : Entity {
        public Oui Oui;
        public Vector2 TargetPosition, TweenFrom;
        public Action OnConfirm;
        public bool Selected, Disabled;

        public MenuButton(Oui oui, Vector2 targetPosition, Vector2 tweenFrom, Action onConfirm) : base(targetPosition) {
            Oui = oui;
            TargetPosition = targetPosition;
            TweenFrom = tweenFrom;
            OnConfirm = onConfirm;
            Tag = Tags.HUD;
        }

        public abstract float ButtonHeight { get; }

        public void Confirm() {
            if (!Disabled)
                OnConfirm?.Invoke();
        }
    }

    public partial class MainMenuSmallButton : MenuButton {
        public string label;
        public MTexture icon;
        public float Ease;
        public Wiggler Wiggler;

        public MainMenuSmallButton(string labelName, string iconName, Oui oui, Vector2 targetPosition, Vector2 tweenFrom, Action onConfirm)
            : base(oui, targetPosition, tweenFrom, onConfirm) {
            label = Dialog.Clean(labelName);
            icon = GFX.Gui != null && GFX.Gui.Has(iconName) ? GFX.Gui[iconName] : null;
            Add(Wiggler = Wiggler.Create(0.25f, 4f));
        }

        public override float ButtonHeight => ActiveFont.LineHeight * 1.25f;

        public override void Update() {
            base.Update();
            Ease = Calc.Approach(Ease, Selected ? 1f : 0f, 6f * Engine.DeltaTime);
        }

        /// <summary>
        /// Only the label is drawn; the icon is loaded but not rendered, unlike the real button,
        /// which draws its icon beside the label.
        /// </summary>
        public override void Render() =>
            ActiveFont.DrawOutline(label, Position + new Vector2(84f + Monocle.Ease.CubeInOut(Ease) * 32f, 0f), new Vector2(0f, 0.5f), Vector2.One * 1.5f, Selected ? TextMenu.HighlightColorA : Color.White, 2f, Color.Black);
    }

    /// <summary>The big Climb button at the top of the main menu.</summary>
    public partial class MainMenuClimb : MenuButton {
        public string label;

        public MainMenuClimb(Oui oui, Vector2 targetPosition, Vector2 tweenFrom, Action onConfirm) : base(oui, targetPosition, tweenFrom, onConfirm) {
            label = Dialog.Clean("menu_begin");
        }

        public override float ButtonHeight => 200f;

        public override void Render() =>
            ActiveFont.DrawOutline(label, Position, new Vector2(0.5f, 0.5f), Vector2.One * 2f, Selected ? TextMenu.HighlightColorA : Color.White, 2f, Color.Black);
    }
}
