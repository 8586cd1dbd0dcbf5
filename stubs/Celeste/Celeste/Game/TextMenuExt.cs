// Stand-in for Everest's Celeste.TextMenuExt: the SubMenu item (a row that opens its own list of items).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Celeste {
    public static partial class TextMenuExt {
        /// <summary>Confirm enters the sub list (the parent menu loses focus), cancel leaves it.</summary>
        public partial class SubMenu : TextMenu.Item {
            public string Label;
            public List<TextMenu.Item> Items = new List<TextMenu.Item>();
            public int Selection = -1;
            public bool Focused;
            private bool entered;

            /// <summary>
            /// enterOnSelect is ignored, so the sub list opens only on confirm; Everest's SubMenu
            /// with it set opens as soon as the row gains the selection.
            /// </summary>
            public SubMenu(string label, bool enterOnSelect) { Label = label; Selectable = true; }

            public TextMenu.Item Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;

            public SubMenu Add(TextMenu.Item item) {
                Items.Add(item);
                item.Container = Container;
                if (Selection < 0 && item.Selectable)
                    Selection = Items.Count - 1;
                return this;
            }

            public override void Added() {
                foreach (TextMenu.Item item in Items)
                    item.Container = Container;
            }

            public override void ConfirmPressed() {
                if (Disabled || Items.Count == 0)
                    return;
                Audio.Play(SFX.ui_main_button_select);
                Focused = entered = true;
                Container.Focused = false;
            }

            private void Exit() {
                Focused = false;
                Container.Focused = true;
            }

            public override void Update() {
                if (!Focused)
                    return;
                if (entered) {
                    entered = false;
                    return;
                }
                int dir = Input.MenuDown.Pressed ? 1 : Input.MenuUp.Pressed ? -1 : 0;
                for (int i = Selection + dir; dir != 0 && i >= 0 && i < Items.Count; i += dir)
                    if (Items[i].Selectable && Items[i].Visible && !Items[i].Disabled) {
                        Selection = i;
                        break;
                    }
                if (Input.MenuCancel.Pressed) {
                    Audio.Play(SFX.ui_main_button_back);
                    Exit();
                }
                else if (Current is TextMenu.Item current) {
                    if (Input.MenuConfirm.Pressed) {
                        current.ConfirmPressed();
                        if (!current.Disabled)
                            current.OnPressed?.Invoke();
                    }
                    else if (Input.MenuLeft.Pressed)
                        Current.LeftPressed();
                    else if (Input.MenuRight.Pressed)
                        Current.RightPressed();
                }
                foreach (TextMenu.Item item in Items.ToArray())
                    item.Update();
            }

            public override float LeftWidth() => Math.Max(ActiveFont.Measure(Label).X, Items.Count == 0 ? 0f : Items.Max(i => i.LeftWidth()));
            public override float RightWidth() => Items.Count == 0 ? 0f : Items.Max(i => i.RightWidth());
            public override float Height() => ActiveFont.LineHeight + (Focused ? Items.Sum(i => i.Height()) : 0f);

            public override void Render(Vector2 position, bool highlighted) {
                Color color = Disabled ? Color.DarkSlateGray : (highlighted ? Container.HighlightColor : Color.White) * Container.Alpha;
                ActiveFont.DrawOutline(Label, position, new Vector2(0f, 0.5f), Vector2.One, color, 2f, Color.Black);
                if (!Focused)
                    return;
                Vector2 pos = position + new Vector2(32f, ActiveFont.LineHeight * 0.5f);
                foreach (TextMenu.Item item in Items) {
                    float h = item.Height();
                    item.Render(pos + new Vector2(0f, h * 0.5f), item == Current);
                    pos.Y += h;
                }
            }
        }
    }
}
