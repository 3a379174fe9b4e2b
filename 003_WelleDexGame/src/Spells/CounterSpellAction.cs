using WelleDex.Game.Objects;

namespace WelleDex.Game.Spells;

/// <summary>
/// Counterspell stance: complete once a spell has been countered, or once the
/// target is gone (invalid, in another area, or dead).
/// </summary>
public sealed class CounterSpellAction : GameAction
{
    public bool Countered;

    public uint Target = 0x7F000000u;

    public override int ActionType => 31; // the counterspell action

    /// <summary>
    /// The owner dying fails the stance. A countered spell or a lost target completes it.
    /// </summary>
    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (owner is not Creature c || c.IsDead)
            return ActionStatus.Failed;

        var subject = world.Get(Target);
        // A target in another area counts as gone, as does an id with no object.
        var subjectGone = subject == null || subject.Area != c.Area
            || (subject is Creature sc && sc.IsDead);

        return Countered || subjectGone
            ? ActionStatus.Done
            : ActionStatus.InProgress;
    }
}
