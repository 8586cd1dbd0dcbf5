/*
 * Plays the match-found sound from a WAV in the mod's content tree, loading it once on first use.
 * When the file is missing or fails to decode, each call plays a vanilla event through
 * MuteInBackground.EargasmEvenWhenMuted instead.
 */
using System.IO;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Patches;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.CelesteRanked.UI;

/// Sound effects carried by this mod rather than FMOD banks. Loaded from the
/// Everest content tree on first use and played through `SoundEffect.Play`.
internal static class CustomSfx
{
    private const string MatchFoundPath = "Sounds/CelesteRanked/match_found.wav";

    private static SoundEffect? _matchFound;
    /// <summary>
    /// Kept apart from the null check so a failed load is not retried on every call.
    /// </summary>
    private static bool _matchFoundLoaded;


    public static void PlayMatchFound()
    {
        if (!_matchFoundLoaded)
        {
            _matchFoundLoaded = true;
            _matchFound = Load(MatchFoundPath);
        }
        if (_matchFound == null)
        {
            MuteInBackground.EargasmEvenWhenMuted(SFX.char_theo_yolo_fist);
            return;
        }
        // Maps the game's 0–10 SFX volume setting onto SoundEffect's 0–1 range, with default pitch
        // and centred pan.
        _matchFound.Play(Settings.Instance.SFXVolume / 10f, pitch: 0f, pan: 0f);
    }

    private static SoundEffect? Load(string path)
    {
        if (!Everest.Content.TryGet(path, out var asset, false))
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Sfx] {path} not found, using vanilla sound");
            return null;
        }
        try
        {
            using MemoryStream stream = new(asset.Data);
            return SoundEffect.FromStream(stream);
        }
        catch (System.Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Sfx] Couldn't load {path}: {e.Message}");
            return null;
        }
    }
}
