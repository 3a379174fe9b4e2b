using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Spells;

/// <summary>The spell tables: schools and the per-spell recipe reads over spells.2da.</summary>
public static class SpellTable
{
    //  spells.2da School letters -> SPELL_SCHOOL_*.
    public const int SchoolGeneral = 0, SchoolAbjuration = 1, SchoolConjuration = 2,
        SchoolDivination = 3, SchoolEnchantment = 4, SchoolEvocation = 5,
        SchoolIllusion = 6, SchoolNecromancy = 7, SchoolTransmutation = 8;

    /// <summary>Touch range in metres.</summary>
    public const float TouchRange = 2.25f;
    /// <summary>The last valid NWScript projectile path id.</summary>
    public const int MaxScriptProjectilePath = 4;

    /// <summary>The spell rows: the engine's spells.2da.</summary>
    public static TwoDA Table(World w) => w.Resources.TwoDA("spells");

    /// <summary>Cell of a spell row in spells.2da.</summary>
    public static string Get(World w, int spell, string column) => Table(w).Get(spell, column);

    /// <summary>True if a real spell sits at that spells.2da row: its Label cell is not empty.</summary>
    public static bool Exists(World w, int spell) => spell >= 0 && spell < Table(w).RowCount
        && Table(w).Get(spell, "Label").Length > 0;

    /// <summary>Engine spell range in metres from the spells.2da Range letter, read through
    /// ranges.2da.</summary>
    public static float Range(World w, int spell) => RangeOfCode(w, Get(w, spell, "Range"));

    /// <summary>A spells.2da Range letter's distance: P, T, S, M and L name ranges.2da rows 0-4,
    /// whose PrimaryRange overrides the built-in distance; any other value keeps the built-in
    /// one.</summary>
    public static float RangeOfCode(World world, string code)
    {
        int row = code.ToUpperInvariant() switch { "P" => 0, "T" => 1, "S" => 2, "M" => 3, "L" => 4, _ => -1 };
        float named = RangeOfCode(code);
        if (row < 0) return named;
        // The built-in distance is also the default when the PrimaryRange cell is missing.
        float f = world.Resources.TwoDA("ranges").GetFloat(row, "PrimaryRange", named);
        // A non-finite or negative cell falls back to the built-in distance, so a bad row never
        // gives a NaN or negative range.
        return float.IsFinite(f) && f >= 0 ? f : named;
    }

    /// <summary>The built-in distances: P 0, T touch, S 8, M 20, L 40, I 1000; unknown letters S's 8.</summary>
    public static float RangeOfCode(string code) => code.ToUpperInvariant() switch
    {
        "P" => 0f, "T" => TouchRange, "S" => 8f, "M" => 20f, "L" => 40f,
        "I" => 1000f, _ => 8f
    };

    /// <summary>A P row.</summary>
    public static bool IsPersonal(World w, int spell) =>
        Get(w, spell, "Range").Equals("P", StringComparison.OrdinalIgnoreCase);

    public static int School(World w, int spell) => SchoolOfLetter(Get(w, spell, "School"));

    /// <summary>
    /// Evocation is V because E is taken by enchantment. An empty or unknown letter gives
    /// SchoolGeneral (0).
    /// </summary>
    public static int SchoolOfLetter(string letter) => letter.ToUpperInvariant() switch
    {
        "A" => SchoolAbjuration,
        "C" => SchoolConjuration,
        "D" => SchoolDivination,
        "E" => SchoolEnchantment,
        "V" => SchoolEvocation,
        "I" => SchoolIllusion,
        "N" => SchoolNecromancy,
        "T" => SchoolTransmutation,
        _ => SchoolGeneral
    };

    /// <summary>Column Innate: the spell's innate level.</summary>
    public static int Innate(World w, int spell) => Table(w).GetInt(spell, "Innate", 0);

    /// <summary>
    /// Only the exact value 1 marks a spell hostile. Other non-zero values do not.
    /// </summary>
    public static bool Hostile(World w, int spell) => Table(w).GetInt(spell, "HostileSetting", 0) == 1;
    /// <summary>
    /// The match is case-insensitive and can be anywhere in the cell, so "vs" gives both verbal and
    /// somatic.
    /// </summary>
    public static bool Verbal(World w, int spell) => Get(w, spell, "VS").Contains('v', StringComparison.OrdinalIgnoreCase);
    public static bool Somatic(World w, int spell) => Get(w, spell, "VS").Contains('s', StringComparison.OrdinalIgnoreCase);

    public static string ImpactScript(World w, int spell) => Get(w, spell, "ImpactScript");

    /// <summary>Column UserType, 1 when absent.</summary>
    public static int UserType(World w, int spell) => Table(w).GetInt(spell, "UserType", 1);

    /// <summary>Column MetaMagic: the metamagic bit mask the spell allows.</summary>
    public static int MetaMagicMask(World w, int spell) => Table(w).GetInt(spell, "MetaMagic", 0);

    /// <summary>Column SpontaneouslyCast: the spell may be cast spontaneously.</summary>
    public static bool SpontaneouslyCast(World w, int spell) => Table(w).GetInt(spell, "SpontaneouslyCast", 0) != 0;

    /// <summary>A spell's counterspell pair (spells.2da Counter1/Counter2, either -1).</summary>
    public static int Counter1(World w, int spell) => Table(w).GetInt(spell, "Counter1", -1);
    public static int Counter2(World w, int spell) => Table(w).GetInt(spell, "Counter2", -1);

    /// <summary>Column UseConcentration, on when absent.</summary>
    public static bool UsesConcentration(World w, int spell) => Table(w).GetInt(spell, "UseConcentration", 1) != 0;

    /// <summary>Column ConjTime in seconds (milliseconds in file): the windup before the projectile flies.</summary>
    public static float ConjureSeconds(World w, int spell) => Math.Max(0, Table(w).GetInt(spell, "ConjTime", 0)) / 1000f;

    /// <summary>Column CastTime in seconds: the post-cast hold.</summary>
    public static float CastSeconds(World w, int spell) => Math.Max(0, Table(w).GetInt(spell, "CastTime", 0)) / 1000f;

    /// <summary>Column Proj non-zero plus a projectile model: the caster shoots a ball.</summary>
    public static bool HasProjectile(World w, int spell) =>
        Table(w).GetInt(spell, "Proj", 0) != 0 && Get( w, spell, "ProjModel").Length > 0;

    /// <summary>ConjAnim hand|head -> the casting animation cycled while the spell conjures;
    /// anything else is no casting motion (-1).</summary>
    public static int ConjureAnimation(string conjAnim) => conjAnim.ToLowerInvariant() switch
    {
        "hand" => 18,
        "head" => 19,
        _ => -1
    };

    /// <summary>CastAnim out|touch|point|up|self|area -> CASTSPELL_*; anything else -1.</summary>
    public static int CastAnimation(string castAnim) => castAnim.ToLowerInvariant() switch
    {
        "out" => 23,
        "touch" or "point" => 24,
        "up" => 25,
        "self" => 26,
        "area" => 27,
        _ => -1
    };

    /// <summary>A visualeffects.2da row's projectile path: its script path number 1-4, else its
    /// lower-cased type name ("default" when absent).</summary>
    public static string ProjectilePath(string projType, int overridePath) => overridePath switch
    {
        1 => "homing",
        2 => "ballistic",
        3 => "highballistic",
        4 => "accelerating",
        _ => projType.Length > 0 && projType != "****" ? projType.ToLowerInvariant() : "default"
    };

    /// <summary>Flight time in seconds along a projectile path: speed = (3 * ln(distance) + 2)
    /// times the path's multiplier (homing 2, accelerating 1.5, bounce 0.8, else 1), floored to
    /// milliseconds. High ballistic and linked paths take 2 s; spiral adds 2.5 s.</summary>
    public static float ProjectileFlightTime(float distance, string path)
    {
        // High ballistic returns 2 s before the distance check, so it takes 2 s even at zero
        // distance. Linked comes after that check, so at zero distance it gets 0.001 s.
        if (path == "highballistic") return 2f;
        if (!float.IsFinite(distance) || distance <= 0f) return 0.001f;
        if (path == "linked") return 2f;
        // Example: 10 m homing gives speed 3 * ln 10 + 2 = 8.908, times 2 = 17.816. Then 10 /
        // 17.816 s = 561.3 ms, floored to 0.561 s.
        float speed = 3f * MathF.Log(distance) + 2f;
        float multiplier = path == "homing" ? 2f
            : path == "accelerating" ? 1.5f
            : path == "bounce" ? 0.8f : 1f;
        float numerator = speed * multiplier;
        // Speed is zero or negative when distance is at most e^(-2/3), about 0.513 m. The negated
        // test also catches NaN.
        if (!(numerator > 0f)) return 0.001f;
        float milliseconds = MathF.Floor(distance / numerator * 1000f);
        // A very small positive speed can overflow the quotient.
        if (!float.IsFinite(milliseconds)) return 0.001f;
        float seconds = milliseconds / 1000f;
        // The spiral's 2.5 s is added after flooring, so it is not cut to milliseconds.
        return path == "spiral" ? seconds + 2.5f : seconds;
    }

    /// <summary>Single-path compatibility for callers without a visualeffects row override.</summary>
    public static float ProjectileFlightTime(float distance) =>
        distance <= 1f ? 0.1f : Math.Max(0.1f, distance / (3f * MathF.Log(distance) + 2f));
}
