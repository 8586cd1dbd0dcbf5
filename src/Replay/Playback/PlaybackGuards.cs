/*
 * Hooks game methods to change their behavior while a replay plays. Load attaches five hooks and
 * Unload detaches the same five, so the two must be called as a pair. Each hook passes through to
 * the original unless ReplayPlayer.IsPlaying. All but the Sprite.Play guard also pass through in
 * practice mode.
 */
using Celeste.Mod.CelesteRanked.Match;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

public static class PlaybackGuards
{
    public static void Load()
    {
        On.Celeste.DreamMirror.Render += OnDreamMirrorRender;

        On.Celeste.Level.Pause += OnLevelPauseGuard;
        On.Monocle.Sprite.Play += OnSpritePlayGuard;

        On.Celeste.CassetteBlockManager.Update += OnCassetteManagerUpdate;
        On.Celeste.CutsceneEntity.Added += OnCutsceneAdded;
    }

    public static void Unload()
    {
        On.Celeste.DreamMirror.Render -= OnDreamMirrorRender;

        On.Celeste.Level.Pause -= OnLevelPauseGuard;
        On.Monocle.Sprite.Play -= OnSpritePlayGuard;

        On.Celeste.CassetteBlockManager.Update -= OnCassetteManagerUpdate;
        On.Celeste.CutsceneEntity.Added -= OnCutsceneAdded;
    }

    private static void OnCassetteManagerUpdate(On.Celeste.CassetteBlockManager.orig_Update orig, CassetteBlockManager self)
    {
        // Managers not tied to level music lose their sfx and skip the original update entirely
        // while a replay plays.
        if (ReplayPlayer.IsPlaying && !ReplayPlayer.InPractice && !self.isLevelMusic)
        {
            if (self.sfx != null)
            {
                Audio.Stop(self.sfx, false);
                self.sfx = null;
            }
            return;
        }
        orig(self);
    }

    private static void OnSpritePlayGuard(On.Monocle.Sprite.orig_Play orig, Sprite self, string id, bool restart, bool randomizeFrame)
    {
        // Play calls with a null or unknown animation ID are dropped during playback, practice
        // included.
        if (ReplayPlayer.IsPlaying && (id == null || !self.Has(id))) return;
        orig(self, id, restart, randomizeFrame);
    }

    private static void OnDreamMirrorRender(On.Celeste.DreamMirror.orig_Render orig, DreamMirror self)
    {
        // An unsmashed mirror without its mirror entity draws only its frame.
        if (ReplayPlayer.IsPlaying && !ReplayPlayer.InPractice && !self.smashed && self.mirror == null)
        {
            self.frame.Render();
            return;
        }
        orig(self);
    }

    private static void OnLevelPauseGuard(On.Celeste.Level.orig_Pause orig, Level self, int startIndex, bool minimal, bool quickReset)
    {
        if (ReplayPlayer.IsPlaying && !ReplayPlayer.InPractice)
        {
            // Pausing toggles the replay menu instead of the game's pause. It closes only when
            // CanClose allows it.
            if (EscMenu.IsOpen) { if (EscMenu.CanClose) EscMenu.CloseAndResume(); }
            else EscMenu.Open(self);
            return;
        }
        orig(self, startIndex, minimal, quickReset);
    }

    private static void OnCutsceneAdded(On.Celeste.CutsceneEntity.orig_Added orig, CutsceneEntity self, Scene scene)
    {
        // The original runs first so the cutscene is added, then it is deactivated and cutscenes
        // and dialog are stopped.
        orig(self, scene);
        if (!ReplayPlayer.IsPlaying || ReplayPlayer.InPractice || scene is not Level level) return;
        self.Active = false;
        GameplayPoller.StopCutscenesAndDialog(level);
    }
}
