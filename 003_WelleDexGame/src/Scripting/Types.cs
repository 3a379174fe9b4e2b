/*
 * Plain data holders passed between script calls: talents, item properties, SQL query state, a
 * named-float store and a wrapped JSON node. A negative Type marks a talent or item property
 * invalid, and error text defaults to an empty string.
 */
using System.Text.Json.Nodes;

namespace WelleDex.Game.Scripting;

/// <summary>Talent return object. Type -1 is the "no such talent" failure value.</summary>
public sealed class Talent
{
    public bool Valid => Type >= 0;

    public int Type;
    public int Id;
    public int Category;
    public ItemProperty Property;
    public int Meta;
    public uint Item = 0x7F000000u;

    public Talent() { }
}

public sealed class ItemProperty
{
    private static long _nextId;

    public bool Valid => Type >= 0;

    /// <summary>
    /// A shallow copy in which every field, Id included, is copied, so a clone shares its source's
    /// Id.
    /// </summary>
    public ItemProperty Clone() => (ItemProperty)MemberwiseClone();

    public int Type = -1;                  // -1 = no such property
    public int SubType;
    public int ChanceToAppear = 100;

    public int CostTable;
    public int CostTableValue;

    public int DurationType;
    public float Duration;
    public bool Useable = true;
    public int Param1;
    public int Param1Value;
    public int UsesPerDay = 255;
    public string Tag = "";

    /// <summary>
    /// Each new instance atomically takes the next value of a shared counter, starting at 1.
    /// </summary>
    public long Id = Interlocked.Increment(ref _nextId);
    public uint Creator = 0x7F000000u;
    public double ExpiresAt;
    public int SpellId = -1;
    public bool OnItem;
}

public sealed class SqlQuery
{
    public object Statement;
    public bool Executed;
    public bool Done;
    public string Error = "";
    public string Sql = "";
    public string Db = "(unknown db)";
}

public sealed class Cassowary
{
    public readonly Dictionary<string, float> Values = new();
}

public sealed class JsonValue
{
    public JsonValue(JsonNode node) => Node = node;

    /// <summary>
    /// Builds a new wrapper on every access, so setting Error on one leaves the others untouched.
    /// </summary>
    public static JsonValue Null => new(null);

    public JsonNode Node;
    public string Error = "";
}
