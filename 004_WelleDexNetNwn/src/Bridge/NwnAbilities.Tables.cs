/*
 * Holds the fixed lookup tables that NwnAbilities reads. They cover ability labels, metamagic bit
 * flags with feat numbers, mode rows, combat and attack numbers, skill-to-Tlk pairs and
 * mode-to-bit masks, plus two small per-class and per-prepared-spell records.
 */
namespace WelleDex.Net.Nwn.Bridge;

public sealed partial class NwnAbilities
{
    private static readonly string[] AbilityNames = ["STR", "DEX", "CON", "INT", "WIS", "CHA"];

    /// <summary>
    /// Each Flag is a distinct single bit, so a combined mask can be decoded row by row; 0x05
    /// matches Empower (0x01) and Maximize (0x04).
    /// </summary>
    private static readonly (int Flag, int Feat, string Name)[] MetaFeats =
    [
        (0x01, 11, "Empower"),
        (0x02, 12, "Extend"),
        (0x04, 25, "Maximize"),
        (0x08, 29, "Quicken"),
        (0x10, 33, "Silent"),
        (0x20, 37, "Still"),
    ];

    /// <summary>
    /// No row sets both Feat and Skill above -1; each row carries a feat number, a skill number,
    /// the Ec flag, or none of these.
    /// </summary>
    private static readonly (int Mode, int Feat, int Skill, bool Ec, string Name)[] Modes =
    [
        (0x00, -1, -1, false, "Detect Mode"),
        (0x01, -1, 5, false, "Stealth Mode"),
        (0x02, -1, 10, false, "Parry"),
        (0x03, 28, -1, false, "Power Attack"),
        (0x04, 19, -1, false, "Improved Power Attack"),
        (0x06, 204, -1, false, "Flurry of Blows"),
        (0x07, 30, -1, false, "Rapid Shot"),
        (0x08, 389, -1, false, "Expertise"),
        (0x09, 390, -1, false, "Improved Expertise"),
        (0x0A, -1, -1, true, "Defensive Casting"),
        (0x0B, 425, -1, false, "Dirty Fighting"),
        (0x0C, 947, -1, false, "Defensive Stance"),
    ];

    private static readonly int[] CombatModes = [2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];

    private static readonly HashSet<int> AttackFeats =
    [
        23,
        17,
        9,
        16,
        5,
        31,
        39,
        301,
        472,
        296,
    ];

    /// <summary>
    /// Enumeration of this SortedDictionary runs in key order (0, 2, 4, 7, 9, 13, 15, 18), not in
    /// the order the entries are written.
    /// </summary>
    private static readonly SortedDictionary<int, (int Tlk, bool Ec)> ActiveSkills = new()
    {
        [0] = (2, false),
        [2] = (112, false),
        [4] = (3, false),
        [9] = (48, false),
        [13] = (2, true),
        [15] = (49, false),
        [18] = (2, true),
        [7] = (8, false),
    };

    /// <summary>
    /// Every value is a distinct power of two, so the bits of several modes can be OR'd into one
    /// uint and tested separately.
    /// </summary>
    private static readonly Dictionary<int, uint> ModeBits = new()
    {
        [0] = 1u,
        [1] = 2u,
        [2] = 4u,
        [3] = 8u,
        [4] = 16u,
        [6] = 32u,
        [5] = 512u,
        [8] = 8192u,
        [9] = 16384u,
        [10] = 32768u,
        [11] = 65536u,
        [12] = 262144u,
    };

    private sealed class ClassEntry
    {
        public int Class, Level;
        /// <summary>
        /// These three start at -1 rather than 0.
        /// </summary>
        public int Domain1 = -1, Domain2 = -1, School = -1;
    }

    private readonly record struct Prepared(int Spell, int Meta, bool Ready, bool Domain);
}
