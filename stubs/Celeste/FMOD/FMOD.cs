// Stand-in for FMOD's C# API (FMOD, FMOD.Studio): no sound is made; events are valid objects that remember their state.
using System.Collections.Generic;

namespace FMOD {
    public enum RESULT { OK, ERR_INVALID_HANDLE }
}

namespace FMOD.Studio {
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }

    public partial class EventDescription {
        public string Path;

        public EventDescription(string path) {
            Path = path;
        }

        // No audio data: every event is 0 ms long.
        public RESULT getLength(out int length) {
            length = 0;
            return RESULT.OK;
        }
    }

    public partial class EventInstance {
        public EventDescription Description;
        public PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        public Dictionary<string, float> Parameters = new Dictionary<string, float>();
        public bool Paused, Released;

        public EventInstance(EventDescription description) {
            Description = description;
        }

        public bool isValid() => !Released;

        private RESULT Result => Released ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;

        public RESULT start() {
            if (!Released)
                State = PLAYBACK_STATE.PLAYING;
            return Result;
        }

        /// <summary>
        /// mode is ignored: the state becomes STOPPED at once, while FMOD passes through STOPPING
        /// during a fade-out.
        /// </summary>
        public RESULT stop(STOP_MODE mode) {
            if (!Released)
                State = PLAYBACK_STATE.STOPPED;
            return Result;
        }

        /// <summary>
        /// Unlike FMOD, a released instance still records Paused here.
        /// </summary>
        public RESULT setPaused(bool paused) {
            Paused = paused;
            return Result;
        }

        public RESULT release() {
            Released = true;
            return RESULT.OK;
        }

        public RESULT setParameterValue(string name, float value) {
            if (!Released)
                Parameters[name] = value;
            return Result;
        }
    }
}
