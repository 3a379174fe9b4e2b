using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Nwnx;

/// Input plugin events: the movement key a player holds, reported when it
/// changes. The record each change is measured against is weakly keyed, so
/// it keeps no creature alive.
public static class NwnxInput
{
    private static readonly ConditionalWeakTable<Creature, Last> _last = new();

    /// NWNX_ON_INPUT_KEYBOARD. The key is derived from the creature's facing
    /// and the direction it moves in. Returns true when the hook vetoed; a
    /// vetoed key is not remembered.
    public static bool Keyboard(World world, Creature pc, Vector3 direction)
    {
        // With no listener the key is neither computed nor remembered, so the first key after a
        // listener attaches is always reported.
        if (!EventsPlugin.Listening(world, "NWNX_ON_INPUT_KEYBOARD"))
        {
            return false;
        }
        // Facing is an angle in radians, turned here into a unit vector on the ground plane.
        Vector2 facing = new(MathF.Cos(pc.Facing), MathF.Sin(pc.Facing));
        Vector2 heading = Vector2.Normalize(new Vector2(direction.X, direction.Y));
        float along = Vector2.Dot(heading, facing);
        // The 2D cross product: positive when the move turns counterclockwise from the facing.
        // Example: facing 0 and moving along +Y gives along 0, across 1, so "A".
        float across = facing.X * heading.Y - facing.Y * heading.X;
        // Ties go to the forward/back axis, so an exact diagonal reports W or S.
        string key = MathF.Abs(along) >= MathF.Abs(across)
            ? along >= 0 ? "W" : "S"
            : across > 0 ? "A" : "D";
        Last last = _last.GetValue(pc, _ => new Last());
        if (last.Key == key)
        {
            return false;
        }
        // A fresh event, not a child of another.
        NwnxEvent? ev = NwnxEvent.Begin(world, "NWNX_ON_INPUT_KEYBOARD", pc)?.Add("KEY", key);
        bool veto = ev?.Before() == true;
        ev?.After();
        if (!veto)
        {
            last.Key = key;
        }
        return veto;
    }

    /// A stopped player holds no key.
    public static void Released(Creature pc)
    {
        // TryGetValue, so releasing never allocates a record for a creature that has not moved
        // under a listener.
        if (_last.TryGetValue(pc, out Last? last))
        {
            last.Key = "";
        }
    }

    private sealed class Last
    {
        public string Key = "";
    }
}
