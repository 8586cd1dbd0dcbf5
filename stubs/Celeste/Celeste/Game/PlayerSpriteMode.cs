// Stand-in for the game's Celeste.PlayerSpriteMode.
namespace Celeste
{
    public enum PlayerSpriteMode { Madeline, MadelineNoBackpack, Badeline, MadelineAsBadeline, Playback }
}
