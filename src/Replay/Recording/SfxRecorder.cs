/*
 * Hooks the Audio.Play overloads, SoundSource.Play, Audio.Stop, Audio.SetParameter and
 * SoundSource.Param, and reports sound starts and ends to ReplayRecorder. Each report is wrapped
 * in RecorderSafety.TryRecord with a label. Plays are reported after the original call returns,
 * because only then is the EventInstance known. Stops and end-parameter writes are reported before
 * the original call. Unload removes the same nine handlers that Load adds.
 */
using FMOD.Studio;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>Captures gameplay sound events via FMOD audio hooks: plays, explicit stops and
///"end" parameter writes.</summary>
public static class SfxRecorder
{
    /// <summary>
    /// Each += adds a further handler, so calling Load twice without Unload would report every
    /// sound twice.
    /// </summary>
    public static void Load()
    {
        On.Celeste.Audio.Play_string += OnPlay;
        On.Celeste.Audio.Play_string_string_float += OnPlayParam;
        On.Celeste.Audio.Play_string_Vector2 += OnPlayPos;
        On.Celeste.Audio.Play_string_Vector2_string_float += OnPlayPosParam;
        On.Celeste.Audio.Play_string_Vector2_string_float_string_float += OnPlayPosParam2;
        On.Celeste.SoundSource.Play += OnSourcePlay;
        On.Celeste.Audio.Stop += OnStop;
        On.Celeste.Audio.SetParameter += OnSetParameter;
        On.Celeste.SoundSource.Param += OnSourceParam;
    }

    /// <summary>
    /// Mirrors Load handler for handler, so any hook added there must also be removed here.
    /// </summary>
    public static void Unload()
    {
        On.Celeste.Audio.Play_string -= OnPlay;
        On.Celeste.Audio.Play_string_string_float -= OnPlayParam;
        On.Celeste.Audio.Play_string_Vector2 -= OnPlayPos;
        On.Celeste.Audio.Play_string_Vector2_string_float -= OnPlayPosParam;
        On.Celeste.Audio.Play_string_Vector2_string_float_string_float -= OnPlayPosParam2;
        On.Celeste.SoundSource.Play -= OnSourcePlay;
        On.Celeste.Audio.Stop -= OnStop;
        On.Celeste.Audio.SetParameter -= OnSetParameter;
        On.Celeste.SoundSource.Param -= OnSourceParam;
    }

    //explicit stops only; plain non-looping sounds end by themselves and just
    //time out of playback. Recorded before orig runs.
    private static void OnStop(On.Celeste.Audio.orig_Stop orig, EventInstance instance, bool allowFadeOut)
    {
        RecorderSafety.TryRecord("sfx stop", () => ReplayRecorder.OnSfxStop(instance));
        orig(instance, allowFadeOut);
    }

    //an "end" parameter set to 1 or more ends the sound
    private static bool EndsSound(string param, float value) => param == "end" && value >= 1f;

    /// <summary>
    /// Only an "end" write that ends the sound is reported, as a stop for the same instance. Any
    /// other parameter passes straight to the original.
    /// </summary>
    private static void OnSetParameter(On.Celeste.Audio.orig_SetParameter orig, EventInstance instance, string param, float value)
    {
        if (EndsSound(param, value))
            RecorderSafety.TryRecord("sfx end param", () => ReplayRecorder.OnSfxStop(instance));
        orig(instance, param, value);
    }

    /// <summary>
    /// Follows the same rule as OnSetParameter, reporting the source's own instance field.
    /// </summary>
    private static SoundSource OnSourceParam(On.Celeste.SoundSource.orig_Param orig, SoundSource self, string param, float value)
    {
        if (EndsSound(param, value))
            RecorderSafety.TryRecord("sfx end param (source)", () => ReplayRecorder.OnSfxStop(self.instance));
        return orig(self, param, value);
    }

    /// <summary>
    /// The position comes from the owning entity. A source with no entity passes null, like the
    /// unpositioned Audio.Play overloads.
    /// </summary>
    private static SoundSource OnSourcePlay(On.Celeste.SoundSource.orig_Play orig, SoundSource self,
        string path, string param, float value)
    {
        // orig runs first so that result.instance is the event it created.
        SoundSource result = orig(self, path, param, value);
        RecorderSafety.TryRecord("sfx (source)", () =>
            ReplayRecorder.OnSfx(path, self.Entity?.Position, result.instance));
        return result;
    }

    /// <summary>
    /// Overloads without a position pass null. The param and value arguments of the parameter
    /// overloads are not recorded.
    /// </summary>
    private static EventInstance OnPlay(On.Celeste.Audio.orig_Play_string orig, string path)
    {
        EventInstance instance = orig(path);
        RecorderSafety.TryRecord("sfx", () => ReplayRecorder.OnSfx(path, null, instance));
        return instance;
    }

    private static EventInstance OnPlayParam(On.Celeste.Audio.orig_Play_string_string_float orig,
        string path, string param, float value)
    {
        EventInstance instance = orig(path, param, value);
        RecorderSafety.TryRecord("sfx (param)", () => ReplayRecorder.OnSfx(path, null, instance));
        return instance;
    }

    /// <summary>
    /// Positioned overloads pass the given position. The extra parameter pairs in the later
    /// overloads are not recorded.
    /// </summary>
    private static EventInstance OnPlayPos(On.Celeste.Audio.orig_Play_string_Vector2 orig,
        string path, Microsoft.Xna.Framework.Vector2 position)
    {
        EventInstance instance = orig(path, position);
        RecorderSafety.TryRecord("sfx (pos)", () => ReplayRecorder.OnSfx(path, position, instance));
        return instance;
    }

    private static EventInstance OnPlayPosParam(On.Celeste.Audio.orig_Play_string_Vector2_string_float orig,
        string path, Microsoft.Xna.Framework.Vector2 position, string param, float value)
    {
        EventInstance instance = orig(path, position, param, value);
        RecorderSafety.TryRecord("sfx (pos+param)", () => ReplayRecorder.OnSfx(path, position, instance));
        return instance;
    }

    private static EventInstance OnPlayPosParam2(On.Celeste.Audio.orig_Play_string_Vector2_string_float_string_float orig,
        string path, Microsoft.Xna.Framework.Vector2 position, string param, float value, string param2, float value2)
    {
        EventInstance instance = orig(path, position, param, value, param2, value2);
        RecorderSafety.TryRecord("sfx (pos+param x2)", () => ReplayRecorder.OnSfx(path, position, instance));
        return instance;
    }
}
