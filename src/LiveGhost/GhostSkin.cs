using Celeste.Mod.CelesteRanked.Interop;
using Monocle;

namespace Celeste.Mod.CelesteRanked.LiveGhost;

/// <summary>
/// How the wire carries a sprite look.
///
/// A mode is itself an id: the vanilla ones are 0..4, and skin mods' PlayerSprite
/// subclasses live above that. Whether one of those is available here is SkinModHelper's
/// question to answer.
///
/// A *general* skin is the only thing that isn't an id at all, so it travels by a hash of
/// its id (always negative) and the receiving client looks it up by that hash.
/// </summary>
internal static class GhostSkin
{
    /// <summary>Packs the spoken-for look into the wire's int.</summary>
    public static int Pack(PlayerSprite sprite, string generalSkin)
        => Pack(sprite == null ? 0 : (int)sprite.Mode, generalSkin);

    public static int Pack(int mode, string generalSkin)
    {
        // Not a vanilla mode: `mode` is already the skin itself.
        if (mode > (int)PlayerSpriteMode.Playback)
            return mode;
        // A general skin replaces the vanilla mode on the wire, so that mode is not sent.
        if (generalSkin.Length > 0)
            return GeneralHash(generalSkin);
        return mode;
    }

    /// <summary>What <see cref="Pack"/> meant, on the receiving side.</summary>
    public static void Resolve(int packed, out PlayerSpriteMode mode, out string? generalSkin)
    {
        generalSkin = null;
        mode = PlayerSpriteMode.Madeline;
        // Only general-skin hashes are negative. The mode stays Madeline, and generalSkin is null
        // if no id matches the hash.
        if (packed < 0)
        {
            generalSkin = SkinModHelperImport.FindGeneralSkin(packed, GeneralHash);
            return;
        }
        // Vanilla modes 0 to 4 are always taken as is.
        if (packed <= (int)PlayerSpriteMode.Playback)
            mode = (PlayerSpriteMode)packed;
        // Otherwise a skin mod's PlayerSprite subclass, worn as itself — unless it isn't
        // installed here, in which case this client falls back to Madeline.
        else if (SkinModHelperImport.HasSkin(packed)) mode = (PlayerSpriteMode)packed;
    }

    /// <summary>
    /// Hashes an id (FNV-1a) to an int with the top bit set, so it is always negative.
    /// 0 and everything above it are modes, so a hash can never read as one.
    /// </summary>
    private static int GeneralHash(string skinId)
    {
        uint hash = 2166136261u;
        foreach (char c in skinId)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        // Setting the top bit makes the result negative, so it cannot be confused with a mode.
        // Distinct ids can still collide.
        return (int)(hash | 0x80000000u);
    }
}
