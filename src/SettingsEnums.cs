namespace Celeste.Mod.CelesteRanked
{
    // The option enums of CelesteRankedModuleSettings. The options menu (UI/RankedMenus.cs) moves
    // them with sliders whose positions are these values, so their order is the sliders' order.

    /// <summary>The room-name toast: never, briefly on entering a room, or always.</summary>
    public enum RoomNameDisplay { Off, Brief, Full }

    /// <summary>The replay input panel: hidden, analog stick, or buttons.</summary>
    public enum ReplayInputMode { Hidden, Analog, Buttons }

    /// <summary>Auto follows Everest's own rich presence setting.</summary>
    public enum DiscordPresenceMode { On, Off, Auto }

    public enum HudStyle { Vanilla, Ranked }

    public enum GhostLook { Playback, Real }
}
