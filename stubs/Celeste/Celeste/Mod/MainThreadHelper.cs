// Stand-in for Everest's Celeste.Mod.MainThreadHelper: runs actions on the game's thread (inline there, else queued for the next frame).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Celeste.Mod {
    public static partial class MainThreadHelper {
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        private static Thread mainThread;

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        public static ValueTask Schedule(Action action, bool forceQueue = false) {
            if (IsMainThread && !forceQueue) {
                action();
                return ValueTask.CompletedTask;
            }
            TaskCompletionSource done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Enqueue(() => {
                try {
                    action();
                    done.SetResult();
                } catch (Exception e) {
                    Logger.Log(LogLevel.Error, "MainThreadHelper", e.ToString());
                    done.SetException(e);
                }
            });
            return new ValueTask(done.Task);
        }

        /// <summary>Called once per frame by the game loop: marks its thread as the main one and runs what was queued.</summary>
        public static void Update() {
            mainThread = Thread.CurrentThread;
            int count = queue.Count;
            while (count-- > 0 && queue.TryDequeue(out Action action))
                action();
        }
    }
}
