// Stand-in for the Discord Game SDK (namespace Discord): no Discord client runs here, so creating a Discord instance throws as the SDK does then.
using System;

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

        public void UpdateActivity(Activity activity, UpdateActivityHandler callback) => callback(Result.NotRunning);
    }

    public partial class Discord : IDisposable {
        public Discord(long clientId, ulong flags) {
            throw new ResultException(Result.NotRunning);
        }

        public void RunCallbacks() { }

        public ActivityManager GetActivityManager() => new ActivityManager();

        public void Dispose() { }
    }
}
