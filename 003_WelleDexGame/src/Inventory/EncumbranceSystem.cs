using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Inventory;

/// <summary>
/// Keeps each connected player's encumbrance tier (0 normal, 1 encumbered, 2 overloaded)
/// and its movement stage current, with combat-text feedback when a heavier tier is
/// reached.
/// </summary>
public sealed class EncumbranceSystem : IWorldSystem
{
    /// <summary>The client's combat-text line for crossing into Encumbered.</summary>
    public const uint EncumberedLine = 6632;
    /// <summary>...and for crossing into Overloaded.</summary>
    public const uint OverloadedLine = 6633;

    readonly World _world;

    public EncumbranceSystem(World world) => _world = world;

    public int Order => 40;

    public void Step(float dt)
    {
        // Every connected player is re-evaluated on every tick; nothing waits for an inventory
        // change.
        foreach (var pc in _world.ConnectedPCs)
        {
            Update(pc);
        }
    }

    /// <summary>
    /// One creature's tier afresh, with the feedback for the crossing.
    /// </summary>
    public void Update(Creature c)
    {
        if (!c.IsPC || c.IsDestroyed)
        {
            return;
        }

        var state = _world.Inventory.Rules.Encumbrance(c);
        // An unchanged tier is a no-op, so feedback comes only on a crossing.
        if (state == c.LoadState)
        {
            return;
        }

        var before = c.LoadState;
        c.LoadState = state;
        // A plot character carries no stage.
        c.LoadStage = state != 0 && !c.Plot ? Stage(_world, state) : 0;

        // A first tier set from a negative value, or a return to tier 0, updates state silently.
        if (before < 0 || state == 0)
        {
            return;
        }

        var table = _world.Resources;
        // Going from 0 straight to 2 sends both lines, Encumbered first. Coming down from 2 to 1
        // sends the Encumbered line.
        if (state == 1 || before == 0)
        {
            _world.Output?.SendFeedback(c, table.TlkString(EncumberedLine), FeedbackKind.Message);
        }

        if (state == 2)
        {
            _world.Output?.SendFeedback(c, table.TlkString(OverloadedLine), FeedbackKind.Message);
        }
    }

    /// <summary>
    /// The movement stage penalty a tier carries, read from the rules table.
    /// </summary>
    public static int Stage(World world, int state) => state switch
    {
        1 => Ruleset.Int(world, "MOVEMENT_STAGE_PENALTY_ENCUMBRANCE_HEAVY", 1),
        2 => Ruleset.Int(world, "MOVEMENT_STAGE_PENALTY_ENCUMBRANCE_OVERLOADED", 2),
        _ => 0
    };
}
