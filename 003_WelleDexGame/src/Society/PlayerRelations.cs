/*
 * Sets or clears a two-way dislike between creatures. A dislike zeroes both personal reputations
 * and adds each to the other's Dislikes. A like clears both personal entries and removes those
 * ids. Each side is then notified.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting.Functions;

namespace WelleDex.Game.Society;

/// <summary>
/// PC like/dislike and the GFF ReputationList (<see cref="GameObject.Dislikes"/>): the
/// Toggle Like/Dislike feeling toggle.
/// </summary>
public static class PlayerRelations
{
    public static void SetLike(World world, Creature a, Creature b, bool like)
    {
        // A creature cannot like or dislike itself, so the call does nothing.
        if (ReferenceEquals(a, b)) return;
        if (like)
        {
            world.Factions.ClearPersonal(a, b);
            world.Factions.ClearPersonal(b, a);
            a.Dislikes.Remove(b.Id);
            b.Dislikes.Remove(a.Id);
        }
        else
        {
            world.Factions.SetPersonal(a, b, 0);
            world.Factions.SetPersonal(b, a, 0);
            a.Dislikes.Add(b.Id);
            b.Dislikes.Add(a.Id);
        }

        // Only a dislike sends a chat message, to the second creature, with <CUSTOM0> replaced by
        // the first creature's display name.
        if (!like && world.Output is not null)
        {
            world.Output.SendMessage(b,
                world.TlkStringOverridden(7992).Replace("<CUSTOM0>",
                    a.DisplayName(world.Resources.Talk)));
        }

        world.Output?.Notify("pc-like", a,
            new { other = b.Id, like }, player: a);
        world.Output?.Notify("pc-like", b,
            new { other = a.Id, like }, player: b);
    }
}
