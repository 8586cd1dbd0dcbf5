using System;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Patches;

/// <summary>
/// Mutes the game while its window is in the background, if enabled in the settings.
/// </summary>
internal static class MuteInBackground {
  private static bool _muted;
  // Remaining time the SFX volume stays restored while muted
  // (see <see cref="EargasmEvenWhenMuted"/>).
  private static float _unmutedFor;

  public static void Load() {
    Engine.Instance.Activated += OnActivated;
    Engine.Instance.Deactivated += OnDeactivated;
    Engine.Instance.Window.ClientSizeChanged += OnClientSizeChanged;
  }

  public static void Unload() {
    Engine.Instance.Activated -= OnActivated;
    Engine.Instance.Deactivated -= OnDeactivated;
    Engine.Instance.Window.ClientSizeChanged -= OnClientSizeChanged;
    // Without this, unloading while unfocused would leave the game silent.
    Restore();
  }

  private static void OnActivated(object? sender, EventArgs e) => Restore();

  private static void OnDeactivated(object? sender, EventArgs e) => Mute();

  private static void OnClientSizeChanged(object? sender, EventArgs e) {
    // Windowed-mode minimize collapses the client area to 0×0 — treat it as losing focus.
    if (Engine.Instance.Window.ClientBounds.Width == 0) {
      Mute();
    } else {
      Restore();
    }
  }

  /// <summary>
  /// Plays a sound effect, carrying it over the background mute just long enough to hear it.
  /// </summary>
  /// <param name="path">The sound's FMOD event path.</param>
  public static void EargasmEvenWhenMuted(string path) {
    // When not muted, volumes are left alone and the sound just plays.
    if (_muted && Audio.ready) {
      Settings.Instance.ApplySFXVolume();
      // This overwrites any window still running. A 1.5 s sound played with 2 s left shortens the
      // window to 1.5 s.
      _unmutedFor = LengthOf(path);
    }

    Audio.Play(path);
  }

  public static void Tick() {
    if (_unmutedFor <= 0f) {
      return;
    }

    // RawDeltaTime is not scaled by the game's time rate, so the window follows real time.
    _unmutedFor -= Engine.RawDeltaTime;
    if (_unmutedFor <= 0f && _muted) {
      // Only SFX is silenced again, since music stayed muted throughout. If Restore ran meanwhile,
      // _muted is false and nothing changes.
      Audio.SfxVolume = 0f;
    }
  }

  /// <summary>
  /// Gets a sound's length in seconds.
  /// </summary>
  /// <param name="path">The sound's FMOD event path.</param>
  /// <returns>The sound's length, or 3 seconds if it can't be read.</returns>
  private static float LengthOf(string path) {
    FMOD.Studio.EventDescription description = Audio.GetEventDescription(path);
    if (description != null && description.getLength(out int lengthMs) == FMOD.RESULT.OK && lengthMs > 0) {
      // For example, 2500 ms gives 2.5 s. A zero length or a failed read falls back to 3 s.
      return lengthMs / 1000f;
    }

    return 3f;
  }

  private static void Mute() {
    // The setting is checked only here, so turning it off while muted still lets the next Restore
    // bring the volume back.
    if (!Audio.ready || !CelesteRankedModule.Settings.MuteInBackground) {
      return;
    }

    Audio.MusicVolume = 0f;
    Audio.SfxVolume = 0f;
    _muted = true;
  }

  public static void Restore() {
    // Settings volumes are reapplied only if this class muted the game, so repeated calls do
    // nothing.
    if (!_muted || !Audio.ready) {
      return;
    }

    Settings.Instance.ApplyMusicVolume();
    Settings.Instance.ApplySFXVolume();
    _unmutedFor = 0f;
    _muted = false;
  }
}
