/*
 * Holds one level's choices and converts them to and from JSON. FromJson reads each field on its
 * own, keeping the -1 or empty default for anything missing or of the wrong type. It accepts
 * skills and spells either as arrays indexed by row or level, or as objects keyed by numeric
 * strings. ToJson writes only the keyed-object form. The Int and Str readers are shared with
 * NewCharacter for optional numbers and strings.
 */
namespace WelleDex.Game.Progression;

/// <summary>
/// One level's choices, as the shared level-up/new-character UI produces them. JSON shape:
/// `{class,ability,skills:{"3":5},feats:[2014],spells:{"0":[1]},domain1,domain2,school,
/// familiar,companion,familiarName,companionName,package}` (all optional; -1 = none).
/// </summary>
public sealed class LevelChoice
{
    public int Class = -1, Ability = -1;
    public Dictionary<int, int> Skills = new();        // skill row -> ranks to ADD
    public List<int> Feats = new();                     // feat rows to take at `now`
    public Dictionary<int, List<int>> Spells = new();   // spell level -> spell rows
    public int Domain1 = -1, Domain2 = -1, School = -1;
    public int Familiar = -1, Companion = -1;
    public string FamiliarName = "", CompanionName = "";
    public int Package = -1;

    /// <summary>
    /// Returns 0 for a skill with no entry.
    /// </summary>
    public int SkillRanks(int skill) => Skills.GetValueOrDefault(skill);

    public static LevelChoice FromJson(System.Text.Json.JsonElement e)
    {
        var c = new LevelChoice();
        // A non-object element yields all defaults instead of failing.
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return c;
        c.Class = Int(e, "class", -1);
        c.Ability = Int(e, "ability", -1);
        c.Domain1 = Int(e, "domain1", -1);
        c.Domain2 = Int(e, "domain2", -1);
        c.School = Int(e, "school", -1);
        c.Familiar = Int(e, "familiar", -1);
        c.Companion = Int(e, "companion", -1);
        c.Package = Int(e, "package", -1);
        c.FamiliarName = Str(e, "familiarName");
        c.CompanionName = Str(e, "companionName");
        // In the object form, keys that do not parse as integers are ignored, as are values that
        // are zero or not Int32 numbers.
        if (e.TryGetProperty("skills", out var sk))
        {
            if (sk.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // In the array form, the position is the skill row. Zero ranks are skipped while
                // the position still advances, so [0, 2] gives Skills {1: 2}.
                int i = 0;
                foreach (var v in sk.EnumerateArray())
                {
                    if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out int n) && n != 0) c.Skills[i] = n;
                    i++;
                }
            }
            else if (sk.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var p in sk.EnumerateObject())
                    if (int.TryParse(p.Name, out int sr) && p.Value.ValueKind == System.Text.Json.JsonValueKind.Number && p.Value.TryGetInt32(out int n) && n != 0)
                        c.Skills[sr] = n;
        }
        // Non-number entries are skipped. Duplicates are kept here and merged later by
        // LevelApplier.
        if (e.TryGetProperty("feats", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var v in f.EnumerateArray())
                if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out int n)) c.Feats.Add(n);
        if (e.TryGetProperty("spells", out var sp))
        {
            if (sp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // In the array form, the position is the spell level, so [[1], []] puts spell 1 at
                // level 0 and drops the empty level 1.
                int lvl = 0;
                foreach (var v in sp.EnumerateArray()) AddSpells(c, lvl++, v);
            }
            else if (sp.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var p in sp.EnumerateObject())
                    if (int.TryParse(p.Name, out int lvl)) AddSpells(c, lvl, p.Value);
        }
        return c;
    }

    private static void AddSpells(LevelChoice c, int level, System.Text.Json.JsonElement list)
    {
        // Only arrays at spell levels 0 to 9 are accepted. Any other input is ignored without
        // error.
        if (list.ValueKind != System.Text.Json.JsonValueKind.Array || level < 0 || level > 9) return;
        var ids = new List<int>();
        foreach (var v in list.EnumerateArray())
            if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out int n)) ids.Add(n);
        // A level with no numeric entries is left out, and a repeated level key replaces the
        // earlier list.
        if (ids.Count > 0) c.Spells[level] = ids;
    }

    /// <summary>
    /// Returns the fallback when the property is missing, not a number, fractional, or outside the
    /// Int32 range.
    /// </summary>
    internal static int Int(System.Text.Json.JsonElement e, string name, int fallback) =>
        e.ValueKind == System.Text.Json.JsonValueKind.Object &&
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out int n) ? n : fallback;
    /// <summary>
    /// A missing or non-string property, including JSON null, gives an empty string.
    /// </summary>
    internal static string Str(System.Text.Json.JsonElement e, string name) =>
        e.ValueKind == System.Text.Json.JsonValueKind.Object &&
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Builds an anonymous object for a JSON serializer. The @ lets the keyword be used, so the
    /// property is named class.
    /// </summary>
    public object ToJson() => new
    {
        @class = Class, ability = Ability,
        // Keys are strings, the object shape FromJson accepts.
        skills = Skills.ToDictionary(k => k.Key.ToString(), k => k.Value),
        feats = Feats,
        spells = Spells.ToDictionary(k => k.Key.ToString(), k => k.Value),
        domain1 = Domain1, domain2 = Domain2, school = School,
        familiar = Familiar, familiarName = FamiliarName, companion = Companion,
        companionName = CompanionName, package = Package,
    };
}
