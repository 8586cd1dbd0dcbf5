using System.Collections;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Entities;

/// <summary>
/// Madeline picks up Theo's phone. PreventInvincibility may end it early by calling OnEnd alone,
/// so OnEnd leaves things as a full end does.
/// </summary>
public class CS_FindTheoPhone : CutsceneEntity
{
    private readonly Player player;
    private readonly FindTheoPhone phone;

    /// <summary>0 while the cutscene holds the player, 1 once she is free again.</summary>
    public int State;

    public CS_FindTheoPhone(Player player, FindTheoPhone phone)
    {
        this.player = player;
        this.phone = phone;
    }

    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Cutscene(level)));
    }

    private IEnumerator Cutscene(Level level)
    {
        player.StateMachine.State = Player.StDummy;
        yield return 0.5f;
        player.StateMachine.State = Player.StNormal;
        State = 1;
        EndCutscene(level);
    }

    public override void OnEnd(Level level)
    {
        // The phone stays taken for the rest of the session.
        level.Session.DoNotLoad.Add(phone.ID);
        phone.RemoveSelf();
        if (player.StateMachine.State == Player.StDummy) player.StateMachine.State = Player.StNormal;
        State = 1;
        RemoveSelf();
    }
}
