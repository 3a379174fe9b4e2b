/*
 * Holds a character from the creation form and converts it to and from JSON, with the first
 * level's choices nested as a LevelChoice. FromJson reuses LevelChoice's Int and Str readers, so
 * missing or mistyped fields keep the defaults set on the fields. ToJson writes back the same
 * property names FromJson reads.
 */
namespace WelleDex.Game.Progression;

/// <summary>
/// A new character rolled in the creation wizard, as the web UI posts it:
/// `{firstName,lastName,gender,race,subrace,deity,description,age,portrait:"po_xx",
/// portraitId,lawChaos,goodEvil,abilities:[6],appearance,phenotype,bodyParts:[…],colors:[4],
/// wings,tail,soundSet,level:{…a level block…}}`.
/// </summary>
public sealed class NewCharacter
{
    public string FirstName = "", LastName = "";
    public int Race = -1;                 // racialtypes row
    public string Subrace = "", Deity = "", Description = "";
    public int Age = -1;
    public int Gender;
    public int PortraitId = -1;
    public string Portrait = "";          // e.g. "po_hu_f_01"
    /// <summary>
    /// Both alignment axes default to 50 when not posted.
    /// </summary>
    public int LawChaos = 50, GoodEvil = 50;
    public int[] Abilities = { 8, 8, 8, 8, 8, 8 };      // Str Dex Con Int Wis Cha
    public int Appearance = -1, Phenotype;
    public int[] BodyParts = Array.Empty<int>();
    public int[] Colors = new int[4];
    public int Wings, Tail;
    public int SoundSet = -1;
    public LevelChoice Level = new();

    public static NewCharacter FromJson(System.Text.Json.JsonElement e)
    {
        var n = new NewCharacter();
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return n;
        // Names are trimmed, so a whitespace-only name becomes empty and is left out of FullName.
        n.FirstName = LevelChoice.Str(e, "firstName").Trim();
        n.LastName = LevelChoice.Str(e, "lastName").Trim();
        n.Gender = LevelChoice.Int(e, "gender", 0);
        n.Race = LevelChoice.Int(e, "race", -1);
        n.Subrace = LevelChoice.Str(e, "subrace");
        n.Deity = LevelChoice.Str(e, "deity");
        n.Description = LevelChoice.Str(e, "description");
        n.Age = LevelChoice.Int(e, "age", -1);
        n.PortraitId = LevelChoice.Int(e, "portraitId", -1);
        n.Portrait = LevelChoice.Str(e, "portrait");
        n.LawChaos = LevelChoice.Int(e, "lawChaos", 50);
        n.GoodEvil = LevelChoice.Int(e, "goodEvil", 50);
        n.Appearance = LevelChoice.Int(e, "appearance", -1);
        n.Phenotype = LevelChoice.Int(e, "phenotype", 0);
        n.Wings = LevelChoice.Int(e, "wings", 0);
        n.Tail = LevelChoice.Int(e, "tail", 0);
        n.SoundSet = LevelChoice.Int(e, "soundSet", -1);
        var abil = Ints(e, "abilities");
        // The ability and color arrays replace the defaults only at exactly 6 and 4 entries; any
        // other length keeps the 8s and zeros. Body parts are taken at any length.
        if (abil is { Length: 6 }) n.Abilities = abil;
        var parts = Ints(e, "bodyParts");
        if (parts != null) n.BodyParts = parts;
        var cols = Ints(e, "colors");
        if (cols is { Length: 4 }) n.Colors = cols;
        // A missing level block keeps the default LevelChoice, whose class is -1.
        if (e.TryGetProperty("level", out var l)) n.Level = LevelChoice.FromJson(l);
        return n;
    }

    /// <summary>
    /// Returns null when the property is absent or not an array. Non-number or out-of-range
    /// elements become 0, so positions are kept.
    /// </summary>
    private static int[]? Ints(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.ValueKind == System.Text.Json.JsonValueKind.Number && x.TryGetInt32(out int v) ? v : 0).ToArray() : null;

    /// <summary>
    /// Only non-empty parts are joined, so a first name alone has no trailing space and two empty
    /// names give an empty string.
    /// </summary>
    public string FullName =>
        string.Join(" ", new[] { FirstName, LastName }.Where(s => s.Length > 0));

    public object ToJson() => new
    {
        firstName = FirstName, lastName = LastName, gender = Gender, race = Race,
        subrace = Subrace, deity = Deity, description = Description, age = Age,
        portraitId = PortraitId, portrait = Portrait, lawChaos = LawChaos, goodEvil = GoodEvil,
        abilities = Abilities, appearance = Appearance, phenotype = Phenotype,
        bodyParts = BodyParts, colors = Colors, wings = Wings, tail = Tail, soundSet = SoundSet,
        level = Level.ToJson(),
    };
}
