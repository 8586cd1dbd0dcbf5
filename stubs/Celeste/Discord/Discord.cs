// Stand-in for the Discord Game SDK (namespace Discord): a Discord client runs only when CELESTE_DISCORD_CLIENT=1 (it logs each activity set); else creating a Discord instance throws as the SDK does without one.
using System;
using System.Collections.Generic;

namespace Discord {
    public enum Result { Ok = 0, ServiceUnavailable = 1, InternalError = 4, NotRunning = 26 }

    public enum CreateFlags : ulong { Default = 0, NoRequireDiscord = 1 }

    public class ResultException : Exception {
        public readonly Result Result;

        public ResultException(Result result) : base(result.ToString()) {
            Result = result;
        }
    }

    public struct ActivityTimestamps {
        public long Start, End;
    }

    public struct ActivityAssets {
        public string LargeImage, LargeText, SmallImage, SmallText;
    }

    public struct PartySize {
        public int CurrentSize, MaxSize;
    }

    public struct ActivityParty {
        public string Id;
        public PartySize Size;
    }

    public struct Activity {
        public string State, Details;
        public ActivityTimestamps Timestamps;
        public ActivityAssets Assets;
        public ActivityParty Party;
    }

    public partial class ActivityManager {
        public delegate void UpdateActivityHandler(Result result);

        private readonly Discord discord;

        internal ActivityManager(Discord discord) { this.discord = discord; }

        /// <summary>The client shows the activity (here: logs it); its result arrives in RunCallbacks.</summary>
        public void UpdateActivity(Activity activity, UpdateActivityHandler callback) {
            Celeste.Mod.Logger.Log(Celeste.Mod.LogLevel.Info, "Discord", $"Activity: {activity.Details} | {activity.State} | {activity.Assets.SmallImage} ({activity.Assets.SmallText}) | party {activity.Party.Size.CurrentSize}/{activity.Party.Size.MaxSize}");
            // The callback always gets Result.Ok here, while the SDK passes the client's actual
            // result.
            discord.callbacks.Enqueue(() => callback(Result.Ok));
        }
    }

    public partial class Discord : IDisposable {
        internal readonly Queue<Action> callbacks = new Queue<Action>();

        /// <summary>
        /// clientId and flags are ignored here, while the SDK passes both to the native client when
        /// it creates it.
        /// </summary>
        public Discord(long clientId, ulong flags) {
            if (Environment.GetEnvironmentVariable("CELESTE_DISCORD_CLIENT") != "1")
                throw new ResultException(Result.NotRunning);
        }

        public void RunCallbacks() {
            while (callbacks.TryDequeue(out Action callback)) callback();
        }

        public ActivityManager GetActivityManager() => new ActivityManager(this);

        /// <summary>
        /// Does nothing here, while the SDK's Dispose destroys the native client.
        /// </summary>
        public void Dispose() { }
    }
}
