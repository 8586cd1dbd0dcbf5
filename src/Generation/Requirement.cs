using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>What the player needs to make a move. Requirements are never changed once made.</summary>
public abstract class Requirement
{
    public abstract bool Able(Capabilities caps);
}

public sealed class Possible : Requirement
{
    public override bool Able(Capabilities caps) => true;
}

public sealed class Impossible : Requirement
{
    public override bool Able(Capabilities caps) => false;
}

public sealed class SkillRequirement(Difficulty difficulty) : Requirement
{
    public Difficulty Difficulty { get; } = difficulty;
    public override bool Able(Capabilities caps) => caps.PlayerSkill >= Difficulty;
}

public sealed class DashRequirement(NumDashes dashes) : Requirement
{
    public override bool Able(Capabilities caps) => caps.Dashes >= dashes;
}

public sealed class KeyRequirement : Requirement
{
    public override bool Able(Capabilities caps) => caps.HasKey;
}

/// <summary>Needs the flag set (or unset when <paramref name="set"/> is false); a flag in state Both passes either way.</summary>
public sealed class FlagRequirement(string flag, bool set) : Requirement
{
    public override bool Able(Capabilities caps)
    {
        FlagState s = caps.Flags != null && caps.Flags.TryGetValue(flag, out FlagState state) ? state : FlagState.Unset;
        return s == FlagState.Both || (s == FlagState.Set) == set;
    }
}

public sealed class Conjunction(List<Requirement> children) : Requirement
{
    public List<Requirement> Children { get; } = children;
    public override bool Able(Capabilities caps) => Children.All(c => c.Able(caps));
}

public sealed class Disjunction(List<Requirement> children) : Requirement
{
    public List<Requirement> Children { get; } = children;
    public override bool Able(Capabilities caps) => Children.Any(c => c.Able(caps));
}

/// <summary>What the player brings to a map.</summary>
public sealed class Capabilities
{
    public NumDashes Dashes;
    public Difficulty PlayerSkill;
    public bool HasKey;
    /// <summary>Flags not listed count as Unset.</summary>
    public Dictionary<string, FlagState> Flags;
}
