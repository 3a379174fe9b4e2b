/*
 * Keeps a fixed table of five phrase groups, each entry binding a key and label to a numbered
 * slot. A slot maps to a phrase string ref through Entry.StringRef and to an optional command
 * through AssociateCommand, and IsSelectable tests a slot against the table.
 */
namespace WelleDex.Content;

/// <summary>
/// The quick-chat table: groups of phrases, each bound to a key and a chat slot.
/// </summary>
public static class QuickChat
{
    /// <summary>
    /// Slots 2 and 3 pass even though no entry lists them; any other slot passes only if some entry
    /// carries it, e.g. 22 is selectable and 11 is not.
    /// </summary>
    public static bool IsSelectable(int slot)
        => slot is 2 or 3 || Groups.Any(g => g.Entries.Any(e => e.Slot == slot));

    /// <summary>The command a slot carries; 0 for none.</summary>
    public static int AssociateCommand(int slot) => slot switch
    {
        0 => -3,
        4 => -4,
        9 => -7,
        10 => -2,
        22 => -5,
        _ => 0,
    };

    /// <summary>
    /// StringRef skips two numbers from slot 4 upward: slot 1 gives 4712, slot 4 gives 4711+4-2 =
    /// 4713, slot 22 gives 4731, slot 34 gives 4751 and slot 48 gives 4768. Slots 11 to 21 and 32
    /// to 33 give uint.MaxValue.
    /// </summary>
    public sealed record Entry(char Key, string Label, int Slot)
    {
        /// <summary>The string ref of this slot's phrase; uint.MaxValue where it has none.</summary>
        public uint StringRef => Slot switch
        {
            <= 10 => (uint)(4711 + Slot - (Slot >= 4 ? 2 : 0)),
            >= 22 and <= 25 => (uint)(4731 + Slot - 22),
            >= 26 and <= 31 => (uint)(4741 + Slot - 26),
            >= 34 and <= 40 => (uint)(4751 + Slot - 34),
            >= 41 => (uint)(4761 + Slot - 41),
            _ => uint.MaxValue,
        };
    }

    /// <summary>
    /// Any key other than W, E, D and S falls to 4760, which is how the 'X' Feelings group gets its
    /// ref. Each group's ref sits one below its first entry's phrase ref.
    /// </summary>
    public sealed record Group(char Key, string Label, Entry[] Entries)
    {
        /// <summary>The category name's string ref: 4710 Combat, 4730 Exploration, 4740 Tasks, 4750 Social, 4760 Feelings.</summary>
        public uint StringRef => Key switch
        {
            'W' => 4710, 'E' => 4730, 'D' => 4740, 'S' => 4750, _ => 4760,
        };
    }

    /// <summary>
    /// Group keys are unique, and entry keys are unique within a group but repeat across groups, so
    /// a key only identifies an entry together with its group.
    /// </summary>
    public static readonly Group[] Groups =
    {
        new('W', "Combat", new Entry[]
        {
            new('E', "Attack", 0),
            new('R', "Battle cry", 1),
            new('D', "Heal me", 4),
            new('W', "Help", 5),
            new('A', "Enemies sighted", 6),
            new('S', "Flee", 7),
            new('T', "Taunt", 8),
            new('F', "Guard me", 9),
            new('X', "Hold", 10),
        }),
        new('E', "Exploration", new Entry[]
        {
            new('E', "Follow me", 22),
            new('W', "Look here", 23),
            new('D', "Group party", 24),
            new('S', "Move over", 25),
        }),
        new('D', "Tasks", new Entry[]
        {
            new('W', "Pick lock", 26),
            new('E', "Search", 27),
            new('S', "Go stealthy", 28),
            new('C', "Can do", 29),
            new('X', "Cannot do", 30),
            new('A', "Task complete", 31),
        }),
        new('S', "Social", new Entry[]
        {
            new('S', "Hello", 34),
            new('D', "Yes", 35),
            new('W', "No", 36),
            new('E', "Stop", 37),
            new('C', "Rest", 38),
            new('X', "Bored", 39),
            new('A', "Goodbye", 40),
        }),
        new('X', "Feelings", new Entry[]
        {
            new('X', "Thank you", 41),
            new('W', "Laugh", 42),
            new('C', "Cuss", 43),
            new('D', "Cheer", 44),
            new('S', "Something to say", 45),
            new('A', "Good idea", 46),
            new('Z', "Bad idea", 47),
            new('E', "Threaten", 48),
        }),
    };
}
