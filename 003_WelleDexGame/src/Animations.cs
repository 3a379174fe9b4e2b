namespace WelleDex.Game;

/// <summary>Map of animation slots to model clip names, with a flag marking the clips that
/// loop. Slots without an entry have no clip.</summary>
public static class Animations
{
    /// <summary>Slot to clip name and loop flag.</summary>
    private static readonly Dictionary<int, (string Clip, bool Loop)> Map = new()
    {
        [0] = ("pause1", false), [1] = ("pause2", false), [2] = ("listen", false),
        [3] = ("meditate", false), [4] = ("worship", false), [5] = ("lookfar", false),
        [6] = ("sit", false), [7] = ("sitcross", false),
        [8] = ("tlknorm", true), [9] = ("tlkplead", true), [10] = ("tlkforce", true),
        [11] = ("tlklaugh", true), [12] = ("getlowlp", false), [13] = ("getmidlp", false),
        [14] = ("pausetrd", false), [15] = ("pausedrnk", false),
        [16] = ("deadfnt", false), [17] = ("deadbck", false),
        [18] = ("conjure1", false), [19] = ("conjure2", false), [20] = ("spasm", false),
        [21] = ("custom1", false), [22] = ("custom2", false),
        [41] = ("mount1", false), [42] = ("dismount1", false),
        [100] = ("hturnl", true), [101] = ("hturnr", true), [102] = ("pausesh", false),
        [103] = ("pausebrd", false), [104] = ("salute", true), [105] = ("bow", false),
        [106] = ("steal", false), [107] = ("greeting", true), [108] = ("taunt", true),
        [109] = ("victoryfr", false), [110] = ("victorymg", false), [111] = ("victoryth", false),
        [112] = ("read", true), [113] = ("drink", true),
        [114] = ("dodges", false), [115] = ("dodgelr", false), [116] = ("spasm", false),
        [200] = ("on", false), [201] = ("off", false), [202] = ("open", false),
        [203] = ("close", false), [204] = ("close", false), [205] = ("opened1", false),
        [206] = ("opened2", false), [207] = ("die", false),
    };

    /// <summary>
    /// Runs after the initializer, so the loops below add to the entries already listed there.
    /// </summary>
    static Animations()
    {
        // Slots 23 to 40 continue custom1 and custom2 from slots 21 and 22 as custom3 to custom20,
        // so slot 23 is custom3 and slot 40 is custom20.
        for (int i = 23; i <= 40; i++) Map[i] = ("custom" + (i - 20), false);
        // Slots 41 and 42 hold mount and dismount, so the offset grows by two: slot 43 is custom21
        // and slot 79 is custom57, which keeps the custom names unbroken across the gap.
        for (int i = 43; i <= 79; i++) Map[i] = ("custom" + (i - 22), false);
    }

    /// <summary>The model clip for an animation slot; (empty, false) for unused slots.</summary>
    public static (string Clip, bool Loop) Name(int animation) =>
        Map.TryGetValue(animation, out var n) ? n : ("", false);

    /// <summary>Fallback clip for the custom3-11 slots, used when the model lacks the
    /// <c>customN</c> name.</summary>
    public static string? CustomFallback(string clip) => clip.ToLowerInvariant() switch
    {
        "custom3" => "castout",
        "custom4" => "castpoint",
        "custom5" => "castup",
        "custom6" => "castself",
        "custom7" => "castarea",
        "custom8" => "closeh",
        "custom9" => "kdbck",
        "custom10" => "kdfnt",
        "custom11" => "sitdown",
        _ => null,
    };

    /// <summary>Conversation animation value to animation slot and loop flag; (-1, false)
    /// for values without a slot, such as 31, 42 and 43.</summary>
    public static (int Slot, bool Loop) ConversationLine(int value) => value switch
    {
        28 => (108, false), // ekin_bye
        29 => (107, false), // greet
        30 => (2, true),    // listen
        32 => (3, true),    // meditate
        33 => (4, true),    // worship
        34 => (104, false), // salute
        35 => (105, false), // bow
        36 => (106, false), // steal
        37 => (13, false),  // born
        38 => (8, true),    // talk_normal
        39 => (9, true),    // talk_plead
        40 => (10, true),   // talk_force
        41 => (11, true),   // talk_laugh
        44 => (109, false), // victoryf
        45 => (110, false), // victorym
        46 => (111, false), // victoryt
        47 => (12, true),   // backandforth
        48 => (5, true),    // stand_sad
        70 => (113, false), // drink
        71 => (112, false), // read
        _ => (-1, false),
    };
}
