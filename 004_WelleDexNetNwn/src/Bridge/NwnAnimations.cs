/*
 * Translates animation numbers into named clips. A script-facing number goes through FromScript to
 * an internal code, and For looks that code up in a table that Build fills once. Conjure and cast
 * codes skip the table: ConjureClip and CastClip return a clip name, and a recognised style string
 * takes priority over the code. Each Clip records whether it loops and whether it is a gesture.
 */
namespace WelleDex.Net.Nwn.Bridge;

public static class NwnAnimations
{
    public readonly record struct Clip(string Name, bool Gesture, bool Looping);

    public const ushort Pause = 0, Ready = 1, DeadFront = 6, DeadBack = 8,
        Conjure1 = 15, Conjure2 = 16, Destroyed = 72, On = 73, Off = 74,
        Open = 75, Close = 76;

    public static readonly ushort[] Casts = [17, 18, 19, 20, 61];

    /// <summary>
    /// Looped and Once differ only in the Looping flag they set.
    /// </summary>
    private static Clip Looped(string name, bool gesture = false) => new(name, gesture, true);
    private static Clip Once(string name, bool gesture = false) => new(name, gesture, false);

    private static Dictionary<ushort, Clip> Build()
    {
        var creature = new Dictionary<ushort, Clip>
        {
            [52] = Looped("pause2"), [30] = Looped("listen"), [32] = Looped("meditate"),
            [33] = Looped("worship"), [48] = Looped("lookfar"), [36] = Looped("sit"),
            [47] = Looped("sitcross"), [38] = Looped("tlknorm", true), [39] = Looped("tlkplead", true),
            [40] = Looped("tlkforce", true), [41] = Looped("tlklaugh", true), [59] = Looped("getlowlp"),
            [60] = Looped("getmidlp"), [57] = Looped("pausetrd"), [58] = Looped("pausedrnk"),
            [93] = Looped("spasm"), [97] = Looped("custom1"), [98] = Looped("custom2"),
            [119] = Looped("mount1"), [120] = Looped("dismount1"), [53] = Once("hturnl", true),
            [54] = Once("hturnr", true), [55] = Once("pausesh"), [56] = Once("pausebrd"),
            [34] = Once("salute", true), [35] = Once("bow"), [37] = Once("steal"),
            [29] = Once("greeting", true), [28] = Once("taunt", true), [44] = Once("victoryfr"),
            [45] = Once("victorymg"), [46] = Once("victoryth"), [71] = Once("read", true),
            [70] = Once("drink", true), [90] = Once("dodges"), [91] = Once("dodgelr"),
            [23] = Once("spasm"),
        };
        // Fills codes 101 to 118 with custom3 to custom20; the next loop restarts at 121 with
        // custom21 to custom57, which leaves 119 and 120 to mount1 and dismount1.
        for (int i = 3; i <= 20; i++) creature[(ushort)(98 + i)] = Looped("custom" + i);
        for (int i = 21; i <= 57; i++) creature[(ushort)(100 + i)] = Looped("custom" + i);
        return creature;
    }

    private static readonly Dictionary<ushort, Clip> Creature = Build();

    /// <summary>
    /// Returns null for any code missing from the table, including 0, 6, 8, 15 and 16, all of which
    /// FromScript can return.
    /// </summary>
    public static Clip? For(ushort code) => Creature.TryGetValue(code, out var c) ? c : null;

    /// <summary>
    /// The style is matched case-insensitively; any other style falls back to the code, so code 16
    /// gives conjure2 and every other code gives conjure1.
    /// </summary>
    public static string ConjureClip(string conjAnim, ushort code) => conjAnim.ToLowerInvariant() switch
    {
        "hand" => "conjure1",
        "head" => "conjure2",
        _ => code == 16 ? "conjure2" : "conjure1",
    };

    /// <summary>
    /// A recognised style decides the clip; otherwise the code does, so an unrecognised style with
    /// code 19 yields castup, while code 17 or any unlisted code yields castout.
    /// </summary>
    public static string CastClip(string castAnim, ushort code) => castAnim.ToLowerInvariant() switch
    {
        "out" => "castout",
        "touch" or "point" => "castpoint",
        "up" => "castup",
        "self" => "castself",
        "area" => "castarea",
        _ => code switch { 18 => "castself", 19 => "castup", 20 => "castarea", 61 => "castpoint", _ => "castout" },
    };

    /// <summary>
    /// Script numbers 23 to 79 map by adding 78, which lands on the custom, mount1 and dismount1
    /// codes laid out by Build; for example 43 becomes 121 (custom21). Any number not listed
    /// returns null.
    /// </summary>
    public static ushort? FromScript(int animation) => animation switch
    {
        0 => 0,
        1 => 52,
        2 => 30,
        3 => 32,
        4 => 33,
        5 => 48,
        6 => 36,
        7 => 47,
        8 => 38,
        9 => 39,
        10 => 40,
        11 => 41,
        12 => 59,
        13 => 60,
        14 => 57,
        15 => 58,
        16 => 6,
        17 => 8,
        18 => 15,
        19 => 16,
        20 => 93,
        21 => 97,
        22 => 98,
        >= 23 and <= 31 => (ushort)(animation + 78),
        >= 32 and <= 40 => (ushort)(animation + 78),
        41 => 119,
        42 => 120,
        >= 43 and <= 79 => (ushort)(animation + 78),
        100 => 53,
        101 => 54,
        102 => 55,
        103 => 56,
        104 => 34,
        105 => 35,
        106 => 37,
        107 => 29,
        108 => 28,
        109 => 44,
        110 => 45,
        111 => 46,
        112 => 71,
        113 => 70,
        114 => 90,
        115 => 91,
        116 => 23,
        _ => null,
    };
}
