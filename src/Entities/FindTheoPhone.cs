using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Entities;

/// <summary>
/// A Theo phone that starts the find-the-phone cutscene when the player talks to it.
/// </summary>
[CustomEntity("randomizer/TheoPhone")]
public class FindTheoPhone : TheoPhone
{
    private TalkComponent Talker;

    /// <summary>The entity ID the phone was loaded with.</summary>
    public EntityID ID;

    public FindTheoPhone(EntityData data, Vector2 offset, EntityID id)
        : base(offset + data.Position)
    {
        // The 24x8 talk area spans 12 px either side and 8 px above the entity's position. The
        // indicator is drawn at 99999, far outside any room.
        Add(Talker = new TalkComponent(new Rectangle(-12, -8, 24, 8), new Vector2(99999f, 99999f), OnTalk));

        ID = id;
    }

    private void OnTalk(Player player)
    {
        Scene.Add(new CS_FindTheoPhone(Scene.Tracker.GetEntity<Player>(), this));
    }
}
