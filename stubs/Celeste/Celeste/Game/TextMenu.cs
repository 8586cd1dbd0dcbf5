// Stand-in for the game's Celeste.TextMenu and its items: a HUD entity holding a list of items; a focused menu moves its selection and passes confirm/left/right/cancel to them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class TextMenu : Entity {
        public static readonly Color HighlightColorA = Calc.HexToColor("84FF54");
        public static readonly Color HighlightColorB = Calc.HexToColor("FCFF59");

        public List<Item> Items = new List<Item>();
        public int Selection = -1;
        public bool Focused = true;
        public Vector2 Justify = new Vector2(0.5f, 0.5f);
        public float ItemSpacing = 4f;
        public float Alpha = 1f;
        public Color HighlightColor = HighlightColorA;
        /// <summary>
        /// Never read here, so the stub always draws from Position. The game's menu eases a focused
        /// menu taller than ScrollableMinSize toward ScrollTargetY.
        /// </summary>
        public bool AutoScroll = true;
        public bool CompactWidthMode;
        public Action OnESC, OnCancel, OnPause, OnClose;
        public float Width { get; private set; }
        public float Height { get; private set; }
        private bool batchMode;

        public TextMenu() {
            Tag = Tags.PauseUpdate | Tags.HUD;
            Position = new Vector2(960f, 540f);
        }

        /// <summary>While set, adding items skips the size recalculation (done when it is cleared).</summary>
        public bool BatchMode {
            get => batchMode;
            set { batchMode = value; if (!value) RecalculateSize(); }
        }

        public Item Current {
            get => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;
            set => Selection = Items.IndexOf(value);
        }

        public int FirstPossibleSelection => Items.FindIndex(Selectable);
        public int LastPossibleSelection => Items.FindLastIndex(Selectable);
        public float ScrollableMinSize => 1080f - 300f;
        public float ScrollTargetY => 1080f - 150f - Height * Justify.Y;

        private static bool Selectable(Item item) => item.Selectable && item.Visible && !item.Disabled;

        public TextMenu Add(Item item) {
            Items.Add(item);
            item.Container = this;
            item.Added();
            if (Selection < 0 && Selectable(item))
                Selection = Items.Count - 1;
            if (!batchMode)
                RecalculateSize();
            return this;
        }

        public TextMenu Insert(int index, Item item) {
            Items.Insert(index, item);
            item.Container = this;
            item.Added();
            if (Selection >= index)
                Selection++;
            else if (Selection < 0 && Selectable(item))
                Selection = index;
            RecalculateSize();
            return this;
        }

        public void Remove(Item item) {
            int index = Items.IndexOf(item);
            if (index < 0)
                return;
            Items.RemoveAt(index);
            item.Container = null;
            if (Selection > index || Selection >= Items.Count)
                Selection--;
            if (Current != null && !Selectable(Current))
                Selection = FirstPossibleSelection;
            RecalculateSize();
        }

        public int IndexOf(Item item) => Items.IndexOf(item);

        public void Clear() {
            Items.Clear();
            Selection = -1;
        }

        public void Close() {
            RemoveSelf();
            OnClose?.Invoke();
        }

        /// <summary>Moves the selection to the next selectable item in the direction, if any.</summary>
        public void MoveSelection(int direction, bool wiggle = false) {
            // The wiggle argument is ignored and no rollover sound plays, whereas the game's
            // MoveSelection wiggles the new item when asked and plays a sound when the selection
            // changes.
            for (int i = Selection + direction; i >= 0 && i < Items.Count; i += direction)
                if (Selectable(Items[i])) {
                    Current?.OnLeave?.Invoke();
                    Selection = i;
                    Current.OnEnter?.Invoke();
                    return;
                }
        }

        public void RecalculateSize() {
            float left = 0f, right = 0f, height = 0f;
            foreach (Item item in Items.Where(i => i.Visible)) {
                if (item.IncludeWidthInMeasurement) {
                    left = Math.Max(left, item.LeftWidth());
                    right = Math.Max(right, item.RightWidth());
                }
                height += item.Height() + ItemSpacing;
            }
            Width = left + right + (right > 0f ? 120f : 0f);
            Height = Math.Max(0f, height - ItemSpacing);
        }

        public override void Update() {
            base.Update();
            if (Focused) {
                if (Input.MenuDown.Pressed)
                    MoveSelection(1);
                else if (Input.MenuUp.Pressed)
                    MoveSelection(-1);
                if (Current is Item current) {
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
                // The game's menu consumes the ESC and Pause buffers before calling OnESC or
                // OnPause; here those presses stay buffered for anything else reading them in the
                // same frame.
                if (Input.MenuCancel.Pressed && OnCancel != null)
                    OnCancel();
                else if (Input.ESC.Pressed && OnESC != null)
                    OnESC();
                else if (Input.Pause.Pressed && OnPause != null)
                    OnPause();
            }
            foreach (Item item in Items.ToArray())
                if (item.Visible)
                    item.Update();
        }

        public override void Render() {
            Vector2 pos = Position - Justify * new Vector2(Width, Height);
            foreach (Item item in Items.Where(i => i.Visible)) {
                float h = item.Height();
                item.Render(pos + new Vector2(0f, h * 0.5f), Focused && item == Current);
                pos.Y += h + ItemSpacing;
            }
        }

        /// <summary>One row of a menu.</summary>
        public partial class Item {
            public bool Selectable, Visible = true, Disabled, IncludeWidthInMeasurement = true;
            public TextMenu Container;
            public Action OnEnter, OnLeave, OnPressed;
            public Item Pressed(Action action) { OnPressed = action; return this; }

            /// <summary>Everest: a line under this item, shown while it is selected.</summary>
            public Item AddDescription(TextMenu containingMenu, string description) {
                // Everest's version inserts a line that eases in and out. Here it is a plain
                // SubHeader whose Visible flips at once, and the menu's size is not recalculated
                // when it does.
                SubHeader line = new SubHeader(description, false) { Visible = false };
                containingMenu.Insert(containingMenu.IndexOf(this) + 1, line);
                OnEnter += () => line.Visible = true;
                OnLeave += () => line.Visible = false;
                return this;
            }
            public virtual void ConfirmPressed() { }
            public virtual void LeftPressed() { }
            public virtual void RightPressed() { }
            public virtual void Added() { }
            public virtual float LeftWidth() => 0f;
            public virtual float RightWidth() => 0f;
            public virtual float Height() => ActiveFont.LineHeight;
            public virtual void Update() { }
            public virtual void Render(Vector2 position, bool highlighted) { }
        }

        public partial class Header : Item {
            public string Title;
            public Header(string title) { Title = title; }
            public override float LeftWidth() => ActiveFont.Measure(Title).X * 2f;
            public override float Height() => ActiveFont.LineHeight * 2f;
            public override void Render(Vector2 position, bool highlighted) =>
                ActiveFont.DrawOutline(Title, position + new Vector2(Container.Width * 0.5f, 0f), new Vector2(0.5f, 0.5f), Vector2.One * 2f, Color.Gray * Container.Alpha, 2f, Color.Black);
        }

        public partial class SubHeader : Item {
            public string Title;
            public bool TopPadding;
            public SubHeader(string title, bool topPadding = true, bool italic = false) { Title = title; TopPadding = topPadding; }
            public override float LeftWidth() => ActiveFont.Measure(Title).X * 0.6f;
            public override float Height() => (Title.Length > 0 ? ActiveFont.LineHeight * 0.6f : 0f) + (TopPadding ? 48f : 0f);
            public override void Render(Vector2 position, bool highlighted) {
                if (Title.Length > 0)
                    ActiveFont.DrawOutline(Title, position + new Vector2(0f, TopPadding ? 24f : 0f), new Vector2(0f, 0.5f), Vector2.One * 0.6f, Color.Gray * Container.Alpha, 2f, Color.Black);
            }
        }

        public partial class Button : Item {
            public string Label;
            public bool AlwaysCenter;
            public Button(string label) { Label = label; Selectable = true; }
            public override void ConfirmPressed() {
                if (!Disabled)
                    Audio.Play(SFX.ui_main_button_select);
            }
            public override float LeftWidth() => ActiveFont.Measure(Label).X;
            public override void Render(Vector2 position, bool highlighted) {
                Color color = Disabled ? Color.DarkSlateGray : (highlighted ? Container.HighlightColor : Color.White) * Container.Alpha;
                ActiveFont.DrawOutline(Label, position, new Vector2(0f, 0.5f), Vector2.One, color, 2f, Color.Black);
            }
        }

        /// <summary>A labelled choice among values; left/right step through them and call the change handler.</summary>
        public partial class Option<T> : Item {
            public string Label;
            public int Index;
            public Action<T> OnValueChange;
            public List<Tuple<string, T>> Values = new List<Tuple<string, T>>();
            public Option(string label) { Label = label; Selectable = true; }

            public Option<T> Add(string label, T value, bool selected = false, bool italic = false) {
                Values.Add(Tuple.Create(label, value));
                if (selected)
                    Index = Values.Count - 1;
                return this;
            }

            public Option<T> Change(Action<T> action) { OnValueChange = action; return this; }

            private void Step(int direction) {
                int next = Index + direction;
                if (Disabled || next < 0 || next >= Values.Count)
                    return;
                Index = next;
                Audio.Play(direction < 0 ? SFX.ui_main_button_toggle_off : SFX.ui_main_button_toggle_on);
                OnValueChange?.Invoke(Values[Index].Item2);
            }

            public override void LeftPressed() => Step(-1);
            public override void RightPressed() => Step(1);
            public override void ConfirmPressed() {
                if (Values.Count == 2)
                    Step(Index == 0 ? 1 : -1);
            }
            public override float LeftWidth() => ActiveFont.Measure(Label).X + 32f;
            public override float RightWidth() => Values.Count == 0 ? 0f : Values.Max(v => ActiveFont.Measure(v.Item1).X) + 120f;
            public override void Render(Vector2 position, bool highlighted) {
                Color color = Disabled ? Color.DarkSlateGray : (highlighted ? Container.HighlightColor : Color.White) * Container.Alpha;
                ActiveFont.DrawOutline(Label, position, new Vector2(0f, 0.5f), Vector2.One, color, 2f, Color.Black);
                if (Index >= 0 && Index < Values.Count)
                    ActiveFont.DrawOutline(Values[Index].Item1, position + new Vector2(Container.Width - RightWidth() * 0.5f, 0f), new Vector2(0.5f, 0.5f), Vector2.One * 0.8f, color, 2f, Color.Black);
            }
        }

        public partial class Slider : Option<int> {
            public Slider(string label, Func<int, string> values, int min, int max, int value = -1) : base(label) {
                for (int i = min; i <= max; i++)
                    Add(values(i), i, value == i);
            }
        }

        public partial class OnOff : Option<bool> {
            public OnOff(string label, bool on) : base(label) {
                Add(Dialog.Clean("options_off"), false, !on);
                Add(Dialog.Clean("options_on"), true, on);
            }
        }
    }
}
