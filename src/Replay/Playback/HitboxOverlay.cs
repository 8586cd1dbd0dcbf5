using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// <summary>
/// Draws a red/green hitbox pair for the replay being played back on the
/// debug-render pass, so the replayed body shows up alongside the game's
/// own collision boxes -- no dedicated toggle of its own.
/// </summary>
public sealed class HitboxOverlay : Entity
{
    public HitboxOverlay()
    {
        // Global keeps the overlay across room transitions. It is never updated; it only takes
        // part in debug rendering.
        Tag = Tags.Global;
        Active = false;
    }

    public override void DebugRender(Camera camera)
    {
        if (!ReplayPlayer.IsPlaying || ReplayPlayer.InPractice)
            return;
        PlayerFrame self = ReplayPlayer.CurrentPlayerFrame;
        // A frame where the replayed player is hidden draws nothing.
        if (self.Visible == 0)
            return;
        // Red outer box first, green inner box second so it draws on top.
        float x = self.X - 4f;
        if (self.StateMachineState == Player.StStarFly)
        {
            // Feather flight uses smaller, raised boxes.
            Draw.HollowRect(self.X - 4f, self.Y - 10f, 8f, 8f, Color.Red);
            Draw.HollowRect(self.X - 3f, self.Y - 9f, 6f, 6f, Color.Lime);
        }
        else if (self.Ducking != 0)
        {
            Draw.HollowRect(x, self.Y - 6f, 8f, 6f, Color.Red);
            Draw.HollowRect(x, self.Y - 6f, 8f, 4f, Color.Lime);
        }
        else
        {
            Draw.HollowRect(x, self.Y - 11f, 8f, 11f, Color.Red);
            Draw.HollowRect(x, self.Y - 11f, 8f, 9f, Color.Lime);
        }
    }
}
