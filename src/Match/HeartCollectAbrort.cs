/*
 * Cancels crystal-heart collection sequences in a level. The level-wide Abort finds hearts with a
 * running Coroutine, strips their coroutines, sound and barrier walls, and removes every Poem
 * except MatchOverScreen.MatchPoem. It also resets the time rate and can resume play.
 */
using System.Linq;
using Celeste.Mod.CelesteRanked.UI;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Match;

internal static class HeartCollectAbrort
{
    /// <summary>
    /// Any Coroutine component on the heart counts as a collection in progress.
    /// </summary>
    public static bool IsCollecting(HeartGem heart) => heart.Components.GetAll<Coroutine>().Any();

    public static bool PastSlowdown(HeartGem heart)
    {
        if (!heart.TagCheck((int)Tags.FrozenUpdate)) return false;
        return true;
    }

    public static bool Abort(Level level, bool resumePlay)
    {
        bool aborted = false;
        foreach (HeartGem heart in level.Entities.FindAll<HeartGem>())
            if (IsCollecting(heart))
            {
                aborted = true;
                Abort(heart);
            }

        foreach (Poem poem in level.Entities.FindAll<Poem>())
            if (poem is not MatchOverScreen.MatchPoem) poem.RemoveSelf();
        // Poems queued in ToAdd this frame are not yet in the entity list, so they are removed
        // here as well.
        foreach (Poem poem in level.Entities.ToAdd.OfType<Poem>())
            if (poem is not MatchOverScreen.MatchPoem) poem.RemoveSelf();
        Engine.TimeRate = 1f;
        // The formation backdrop is hidden only if a collection was aborted or play resumes.
        if (aborted || resumePlay) level.FormationBackdrop.Display = false;
        if (resumePlay)
        {
            level.Frozen = false;
            level.CanRetry = true;
        }

        return aborted;
    }

    private static void Abort(HeartGem heart)
    {
        // The coroutines are copied to a list first, since removing them changes the component
        // list being read.
        foreach (Coroutine component in heart.Components.GetAll<Coroutine>().ToList())
            component.RemoveSelf();
        heart.sfx?.Source.Param("end", 1f);
        heart.sfx?.Source.Stop();
        foreach (InvisibleBarrier wall in heart.walls) wall.RemoveSelf();
        heart.walls.Clear();
    }
}
