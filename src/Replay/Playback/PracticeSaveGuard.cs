/*
 * Hooks five SaveData methods that record strawberries, heart gems, cassettes, summit gems and
 * completions, and routes each call through a handler that runs the original only while no
 * practice replay is active. Load attaches the handlers and Unload detaches them, and in between
 * the guard applies to every SaveData instance passed as self.
 */
using Celeste;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// <summary>
/// Hard guard: a practice replay must never write the live player's SaveData.
/// Swallows every Register* call while <see cref="ReplayPlayer.InPractice"/>.
/// </summary>
public static class PracticeSaveGuard
{
    public static void Load()
    {
        On.Celeste.SaveData.AddStrawberry_AreaKey_EntityID_bool += OnAddStrawberry;
        On.Celeste.SaveData.RegisterHeartGem += OnRegisterHeartGem;
        On.Celeste.SaveData.RegisterCassette += OnRegisterCassette;
        On.Celeste.SaveData.RegisterSummitGem += OnRegisterSummitGem;
        On.Celeste.SaveData.RegisterCompletion += OnRegisterCompletion;
    }

    /// <summary>
    /// Removes exactly the handlers Load added, so the SaveData methods run unguarded afterwards.
    /// </summary>
    public static void Unload()
    {
        On.Celeste.SaveData.AddStrawberry_AreaKey_EntityID_bool -= OnAddStrawberry;
        On.Celeste.SaveData.RegisterHeartGem -= OnRegisterHeartGem;
        On.Celeste.SaveData.RegisterCassette -= OnRegisterCassette;
        On.Celeste.SaveData.RegisterSummitGem -= OnRegisterSummitGem;
        On.Celeste.SaveData.RegisterCompletion -= OnRegisterCompletion;
    }

    /// <summary>
    /// Read on every hooked call, so entering or leaving practice takes effect at once without
    /// re-hooking.
    /// </summary>
    private static bool Blocked => ReplayPlayer.InPractice;

    /// <summary>
    /// When blocked the call just returns, so the strawberry, golden or not, is never recorded.
    /// </summary>
    private static void OnAddStrawberry(On.Celeste.SaveData.orig_AddStrawberry_AreaKey_EntityID_bool orig, SaveData self, AreaKey area, EntityID strawberry, bool golden)
    {
        if (!Blocked) orig(self, area, strawberry, golden);
    }

    private static void OnRegisterHeartGem(On.Celeste.SaveData.orig_RegisterHeartGem orig, SaveData self, AreaKey area)
    {
        if (!Blocked) orig(self, area);
    }

    private static void OnRegisterCassette(On.Celeste.SaveData.orig_RegisterCassette orig, SaveData self, AreaKey area)
    {
        if (!Blocked) orig(self, area);
    }

    private static void OnRegisterSummitGem(On.Celeste.SaveData.orig_RegisterSummitGem orig, SaveData self, int id)
    {
        if (!Blocked) orig(self, id);
    }

    private static void OnRegisterCompletion(On.Celeste.SaveData.orig_RegisterCompletion orig, SaveData self, Session session)
    {
        if (!Blocked) orig(self, session);
    }
}
