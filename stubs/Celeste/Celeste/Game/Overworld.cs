// Stand-in for the game's Celeste.Overworld, OverworldLoader and Oui: the menu scene holding every Oui screen (the game's and the mods') and moving between them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Monocle;

namespace Celeste {
    public partial class Overworld : Scene {
        /// <summary>
        /// Only Titlescreen starts on OuiTitleScreen in this stub; every other mode, AreaComplete
        /// and AreaQuit included, opens OuiMainMenu, where the game picks a screen that fits the
        /// mode, such as chapter select after a chapter.
        /// </summary>
        public enum StartMode { Titlescreen, ReturnFromOptions, AreaComplete, AreaQuit, ReturnFromPico8, MainMenu }

        public List<Oui> UIs = new List<Oui>();
        public Oui Current, Next;
        public HiresSnow Snow;
        private readonly List<Stack<IEnumerator>> routines = new List<Stack<IEnumerator>>();

        public Overworld(OverworldLoader loader) {
            Add(Snow = loader.Snow ?? new HiresSnow());
            Add(new HiresRenderer());
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes))
                if (typeof(Oui).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null) {
                    Oui oui = (Oui)Activator.CreateInstance(type);
                    oui.Visible = false;
                    UIs.Add(oui);
                    Add(oui);
                }
            Entities.UpdateLists();
            if (loader.StartMode == StartMode.Titlescreen)
                Goto<OuiTitleScreen>();
            else
                Goto<OuiMainMenu>();
        }

        private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly) {
            try {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e) {
                return e.Types.Where(t => t != null);
            }
        }

        public T GetUI<T>() where T : Oui => UIs.OfType<T>().FirstOrDefault();

        /// <summary>Starts the move to the screen of type T (alongside any move under way).</summary>
        public T Goto<T>() where T : Oui {
            T ui = GetUI<T>();
            if (ui != null) {
                routines.Add(new Stack<IEnumerator>(new[] { GotoRoutine(ui) }));
                Next = ui;
            }
            return ui;
        }

        public IEnumerator GotoRoutine(Oui next) =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.Overworld._GotoRoutine,
                (On.Celeste.Overworld.orig_GotoRoutine)((self, n) => self.orig_GotoRoutine(n)), this, next);

        public IEnumerator orig_GotoRoutine(Oui next) {
            Oui last = Current;
            Next = next;
            if (last != null) {
                last.Focused = false;
                yield return last.Leave(next);
            }
            Current = next;
            Next = null;
            next.Visible = true;
            yield return next.Enter(last);
            next.Focused = true;
        }

        /// <summary>Steps one move for a frame (a yielded IEnumerator runs nested); false once it is done.</summary>
        private static bool Step(Stack<IEnumerator> routine) {
            while (routine.Count > 0) {
                IEnumerator e = routine.Peek();
                if (!e.MoveNext())
                    routine.Pop();
                else if (e.Current is IEnumerator nested)
                    routine.Push(nested);
                else
                    return true;
            }
            return false;
        }

        public override void Update() {
            foreach (Stack<IEnumerator> routine in routines.ToArray())
                if (!Step(routine))
                    routines.Remove(routine);
            base.Update();
        }
    }

    /// <summary>Scene between the game and the overworld: on its first update the Overworld starts in the given mode.</summary>
    public partial class OverworldLoader : Scene {
        public Overworld.StartMode StartMode;
        public HiresSnow Snow;
        public Overworld Overworld;

        public OverworldLoader(Overworld.StartMode startMode, HiresSnow snow = null) {
            On.HookChain.Invoke(On.Celeste.OverworldLoader._ctor,
                (On.Celeste.OverworldLoader.orig_ctor)((self, mode, s) => self.orig_ctor(mode, s)), this, startMode, snow);
        }

        public void orig_ctor(Overworld.StartMode startMode, HiresSnow snow) {
            StartMode = startMode;
            Snow = snow;
        }

        public override void Update() {
            base.Update();
            if (Overworld == null)
                Engine.Scene = Overworld = new Overworld(this);
        }
    }

    /// <summary>One screen of the overworld; Enter/Leave are the coroutines the Overworld runs when moving to/from it.</summary>
    public abstract partial class Oui : Entity {
        public bool Focused;

        public Oui() {
            AddTag(Tags.HUD);
        }

        public Overworld Overworld => Scene as Overworld;
        public bool Selected => Overworld != null && Overworld.Current == this && Focused;

        public abstract IEnumerator Enter(Oui from);
        public abstract IEnumerator Leave(Oui next);
    }
}
