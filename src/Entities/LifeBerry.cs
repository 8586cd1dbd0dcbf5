namespace Celeste.Mod.CelesteRanked.Entities;

/// <summary>
/// Berries taken stay taken for the life of the map, not of the session: after a restart that
/// starts a new session on it (Restart Map in a race), they don't come back, so none is counted
/// twice. Leaving the map forgets them.
/// </summary>
public static class LifeBerry
{
    private static BerrySet Berries = new();

    public static void Load()
    {
        On.Celeste.Strawberry.OnCollect += RememberBerry;
        On.Celeste.Level.LoadLevel += SkipTakenBerries;
        Everest.Events.Level.OnExit += ForgetBerries;
    }

    public static void Unload()
    {
        On.Celeste.Strawberry.OnCollect -= RememberBerry;
        On.Celeste.Level.LoadLevel -= SkipTakenBerries;
        Everest.Events.Level.OnExit -= ForgetBerries;
    }

    private static void RememberBerry(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
    {
        Berries.TakenIDs.Add(self.ID);
        orig(self);
    }

    private static void SkipTakenBerries(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        self.Session.DoNotLoad.UnionWith(Berries.TakenIDs);
        orig(self, playerIntro, isFromLoader);
    }

    private static void ForgetBerries(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow) => Berries = new BerrySet();
}
