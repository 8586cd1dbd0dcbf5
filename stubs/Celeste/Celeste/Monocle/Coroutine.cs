// Stand-in for Monocle.Coroutine: a component stepping an IEnumerator once per frame (yield null = next frame, a float = wait seconds, an IEnumerator = run it first).
using System.Collections;
using System.Collections.Generic;

namespace Monocle {
    public partial class Coroutine : Component {
        public bool RemoveOnComplete = true;
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update() {
            if (waitTimer > 0f) {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            // Unlike Monocle's one step a frame, this runs pushed and resumed enumerators in the
            // same frame; an int yield waits in Monocle, not here.
            while (enumerators.Count > 0) {
                IEnumerator now = enumerators.Peek();
                if (!now.MoveNext()) {
                    enumerators.Pop();
                    continue;
                }
                if (now.Current is IEnumerator inner) {
                    enumerators.Push(inner);
                    continue;
                }
                if (now.Current is float seconds)
                    waitTimer = seconds;
                return;
            }
            Active = false;
            if (RemoveOnComplete)
                RemoveSelf();
        }
    }

    // Stand-in for Monocle.StateMachine: an entity's current state number (unchanged while Locked).
    public partial class StateMachine : Component {
        public bool Locked;
        private int state;

        public StateMachine(int maxStates = 10) : base(true, false) { }

        public int State {
            get => state;
            // No state callbacks run, unlike Monocle's.
            set {
                if (!Locked)
                    state = value;
            }
        }

        public static implicit operator int(StateMachine machine) => machine.state;
    }
}
