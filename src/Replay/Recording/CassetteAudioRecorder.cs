namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    /// <summary>
    /// Records the cassette song once when a manager creates it, then one event per new sixteenth
    /// note.
    /// </summary>
    public static class CassetteAudioRecorder
    {
        public const string BeatMarker = "celesteranked:cassette_beat";

        public static void Load()
        {
            On.Celeste.CassetteBlockManager.Update += OnUpdate;
        }

        public static void Unload()
        {
            On.Celeste.CassetteBlockManager.Update -= OnUpdate;
        }

        /// <summary>
        /// Static, so it outlives levels; only the reference check in RecordBeat resets note
        /// tracking.
        /// </summary>
        private static CassetteBlockManager _lastManager;

        private static void OnUpdate(On.Celeste.CassetteBlockManager.orig_Update orig, CassetteBlockManager self)
        {
            // Creation happens inside the original: that is the frame the very first beat plays on, so the
            // song has to exist in the file before the beat that names it
            bool hadSong = self.sfx != null;
            orig(self);

            if (!ReplayRecorder.IsRecording) return;
            // Managers driven by level music record nothing here.
            if (self.isLevelMusic) return;

            // The creation frame records only the song, never a beat.
            if (!hadSong) { RecordSongCreated(self); return; }

            RecordBeat(self);
        }

        private static void RecordSongCreated(CassetteBlockManager self)
        {
            if (self.sfx == null) return;
            if (self.Scene is not Level level) return;

            string song = AreaData.Areas[level.Session.Area.ID].CassetteSong;
            // An area with no cassette song records nothing.
            if (string.IsNullOrEmpty(song)) return;

            RecorderSafety.TryRecord("cassette music", () =>
                ReplayRecorder.OnSfx(song, null, self.sfx));
        }

        private static int _lastNote = -1;

        private static void RecordBeat(CassetteBlockManager self)
        {
            // No beats are recorded while the lead-in is still counting down
            if (self.leadBeats > 0) return;

            // A different manager means a new level, so note tracking starts afresh
            if (!ReferenceEquals(self, _lastManager)) { _lastManager = self; _lastNote = -1; }

            int note = self.GetSixteenthNote();
            // Update runs every frame but the note changes less often, so repeats of the same note
            // are skipped.
            if (note == _lastNote) return;
            _lastNote = note;

            RecorderSafety.TryRecord("cassette beat", () =>
                ReplayRecorder.OnCassetteBeat(note));
        }
    }
}
