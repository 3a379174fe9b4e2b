using System.Numerics;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
namespace WelleDex.Game.Players
{
    /// <summary>One GUI event from a player: which player, the event type, and the integer / object /
    /// vector operands the client sent.</summary>
    public sealed record GuiEvent(uint Player, int Type, int Integer, uint Object, Vector3 Vector);

    /// <summary>One target selection by a player: the chosen object and the position.</summary>
    public sealed record TargetSelection(uint Player, uint Target, Vector3 Position);

    /// <summary>Records player GUI and targeting events and runs the module's handlers for them.</summary>
    public static class PlayerEvents
    {
        /// <summary>Records the GUI event, then runs the module's <c>Mod_OnPlrGuiEvt</c>.</summary>
        public static void GuiEvent(World world, Creature player, int type,
                                    int integer = 0, uint obj = 0x7F000000u, Vector3 vector = default)
        {
            // Stored before the handler runs so the script can read this event from the world; the
            // next GUI event overwrites it.
            world.LastGuiEvent = new GuiEvent(player.Id, type, integer, obj, vector);
            world.RunEvent(world.Module, "Mod_OnPlrGuiEvt", new EventContext());
        }

        /// <summary>
        /// Records the target selection, then runs the module's <c>Mod_OnPlrTarget</c>.
        /// </summary>
        public static void TargetSelected(World world, Creature player, uint target, Vector3 position)
        {
            // Same order as GuiEvent: record first, then the handler; a later selection overwrites
            // this one.
            world.LastTarget = new TargetSelection(player.Id, target, position);
            world.RunEvent(world.Module, "Mod_OnPlrTarget", new EventContext());
        }
    }
}
