/*
 * Keeps a fixed table of emote rows. Each row ties a lookup key to a string reference, display
 * name, icon, menu ring and direction, an animation number, a duration, and optional voice and id
 * numbers. Find resolves a key, first translating old names through the Legacy map. FromId
 * resolves the numeric id. Both return null when nothing matches. The constants describe the extra
 * "more emotes" entry and the quickbar type value.
 */
namespace WelleDex.Content;

/// <summary>The emotes: creature animations offered on the quickbar.</summary>
public static class Emotes
{
    public const uint MoreStrRef = 702;

    /// <summary>The "more emotes" entry.</summary>
    public const string MoreIcon = "ir_moreemotes";
    public const int QuickbarType = 8;

    // One row per emote.

    public static readonly Emote[] All =
    [
        new("bow",          699,   "Bow",                "ir_bow",        0, 0,   105, 0,     -1, 7),
        new("threaten",     66859, "Threaten",           "ir_threaten",   0, 1,   108, 0,     -1, 8),
        new("greet",        1069,  "Greet",              "ir_greet",      0, 2,   107, 0,     34, 6),
        new("laugh",        66856, "Laugh",              "ir_laugh",      0, 3,   11,  2,     42, 4),
        new("salute",       703,   "Salute",             "ir_salute",     0, 4,   104, 0,     -1, 3),
        new("cheer",        1010,  "Cheer",              "ir_cheer",      0, 5,   109, 0,     44, 1),
        new("goodbye",      66857, "Goodbye",            "ir_goodbye",    0, 6,   107, 0,     40),

        new("nod",          66864, "Nod",                "ir_nod",        1, 0,   2,   2),
        new("tired",        66863, "Tired",              "ir_tired",      1, 1,   14,  2.833f, 38),
        new("beg",          985,   "Beg",                "ir_beg",        1, 2,   9,   2),
        new("poisoned",     4723,  "Poisoned",           "ir_woosey",     1, 3,   15,  4f,    19),
        new("bored",        66861, "Bored",              "ir_bored",      1, 4,   103, 0),
        new("lookfar",      66860, "Look Far",           "ir_lookfar",    1, 5,   5,   2),
        new("scratch",      984,   "Scratch Head",       "ir_scratch",    1, 6,   102, 0,     47),

        new("fallforward",  110530,"Fall down forwards", "ir_fallfront",  2, 0,   16,  3),
        new("sit",          110528,"Sit on ground",      "ir_sit",        2, 2,   7,   10),
        new("meditate",     110526,"Meditate",           "ir_meditate",   2, 3,   3,   10),
        new("drink",        110525,"Drink potion",       "ir_drink",      2, 4,   113, 0),
        new("read",         110524,"Read",               "ir_read",       2, 5,   112, 0),
        new("worship",      110527,"Worship",            "ir_worship",    2, 6,   4,   7),
        new("fallback",     110529,"Fall down backwards","ir_fallback",   2, 7,   17,  3),
    ];

    /// <summary>Old short keys - same animations, renamed.</summary>
    private static readonly Dictionary<string, string> Legacy = new()
    {
        ["greeting"] = "greet", ["tlklaugh"] = "laugh", ["taunt"] = "threaten",
        ["victoryfr"] = "cheer", ["tlkplead"] = "beg",
    };

    /// <summary>
    /// Keys are compared with ordinal, case-sensitive equality, so "Bow" finds nothing, and an
    /// unknown key yields null.
    /// </summary>
    public static Emote? Find(string key)
    {
        // Legacy names are translated once before the search, so "taunt" becomes "threaten". The
        // translated key is not looked up in Legacy again.
        if (Legacy.TryGetValue(key, out var now)) key = now;
        return All.FirstOrDefault(e => e.Key == key);
    }

    /// <summary>
    /// Rows without an explicit Id carry -1. Without the negative guard, FromId(-1) would return
    /// the first such row, "goodbye". FromId(4) returns "laugh", and ids with no row, such as 2 or
    /// 5, return null.
    /// </summary>
    public static Emote? FromId(int id) => id < 0 ? null : All.FirstOrDefault(e => e.Id == id);

    /// <summary>One emote. Ring/Direction are its menu position.</summary>
    public sealed record Emote(string Key, uint StrRef, string Name, string Icon, int Ring, int Direction,
        int Animation, float Seconds, int Voice = -1, int Id = -1);
}
