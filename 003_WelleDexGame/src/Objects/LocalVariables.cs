using WelleDex.Aurora.Formats;
using System.Numerics;

namespace WelleDex.Game.Objects;

/// <summary>A script's own variables, stored against one object in the save's VarTable.</summary>
public sealed class LocalVariables {
    public readonly Dictionary<string, int> Ints = new();
    public readonly Dictionary<string, float> Floats = new();
    public readonly Dictionary<string, string> Strings = new();
    public readonly Dictionary<string, uint> Objects = new();
    public readonly Dictionary<string, Location> Locations = new();
    public readonly JsonLocals Jsons = new();

    // The place each variable was given when it was first set. A dictionary enumerates by
    // hash bucket, so ordering by this keeps the listing independent of the stores' order.
    private Dictionary<string, long>? _order;
    /// <summary>
    /// Only ever grows, so a later first write always gets a larger place and a variable deleted
    /// and set again moves to the front.
    /// </summary>
    private long _sequence;

    /// <summary>Records that a variable was set; it keeps its first place until it is deleted.</summary>
    public void Touch(string name) {
        // Call after the store has changed. A value that reads as unset loses its place; TryAdd
        // keeps an existing place, so overwriting a value does not move it.
        if (TypeOf(name) == 0) _order?.Remove(name);
        else (_order ??= new(StringComparer.Ordinal)).TryAdd(name, ++_sequence);
    }

    /// <summary>
    /// Which store holds the variable: 1 int, 2 float, 3 string, 4 object, 5 location, 6 json,
    /// or 0 for none. A value equal to the type's default counts as unset.
    /// </summary>
    public int TypeOf(string name) {
        // Stores are tried in this order, so a name held in several reports the first non-default
        // one: int 0 with float 2.5 gives 2.
        if (Ints.TryGetValue(name, out int i) && i != 0) return 1;
        if (Floats.TryGetValue(name, out float f) && f != 0) return 2;
        if (Strings.TryGetValue(name, out string? s) && s.Length > 0) return 3;
        if (Objects.TryGetValue(name, out uint o) && o != GameObject.InvalidId) return 4;
        if (Locations.TryGetValue(name, out var l) && l.Area != GameObject.InvalidId) return 5;
        if (Jsons.GetValue(name) is { Node: not null }) return 6;
        return 0;
    }

    /// <summary>Every variable, most recently written first.</summary>
    public List<(string Name, int Type)> NewestFirst() {
        // A name held in several stores is listed once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>();
        void Add(IEnumerable<string> keys) { foreach (string n in keys) if (seen.Add(n)) names.Add(n); }
        Add(Ints.Keys); Add(Floats.Keys); Add(Strings.Keys);
        Add(Objects.Keys); Add(Locations.Keys); Add(Jsons.Keys);
        // A variable that was never touched falls back to the smallest place, keeping the
        // order the stores are listed in.
        return names.Select(n => (n, TypeOf(n)))
            .Where(v => v.Item2 != 0)
            .OrderByDescending(v => _order != null && _order.TryGetValue(v.Item1, out long o) ? o : long.MinValue)
            .ToList();
    }

    /// <summary>Loads the variables a save recorded in an object's VarTable.</summary>
    public void LoadFrom(GffStruct owner) {
        // Entries whose type is outside 1–7 are skipped; a later entry with the same name and type
        // overwrites an earlier one.
        foreach (GffStruct v in owner.GetList("VarTable")) {
            string name = v.GetString("Name");
            switch (v.GetInt("Type")) {
                case 1: // int
                    Ints[name] = (int)v.GetInt("Value");
                    break;
                case 2: // float
                    Floats[name] = v.GetFloat("Value");
                    break;
                case 3: // string
                    Strings[name] = v.GetString("Value");
                    break;
                case 4: // object
                    Objects[name] = (uint)v.GetInt("Value");
                    break;
                case 5: // location
                    GffStruct lv = v.GetStruct("Value");
                    // A location entry without a struct is skipped, so the name stays unset.
                    if (lv != null) {
                        // The facing is stored as a direction vector. Atan2(y, x) gives its angle
                        // from +X: (0, 1) gives 90, and (0, -1) gives -90, which becomes 270
                        // below.
                        float bearing = MathF.Atan2(lv.GetFloat("OrientationY"), lv.GetFloat("OrientationX"))
                            * 180f / MathF.PI;
                        if (bearing < 0) bearing += 360f;
                        // A missing Area becomes the invalid id, which TypeOf reads as unset.
                        Locations[name] = new Location((uint)lv.GetInt("Area", GameObject.InvalidId),
                            new Vector3(lv.GetFloat("PositionX"), lv.GetFloat("PositionY"), lv.GetFloat("PositionZ")),
                            bearing);
                    }
                    break;
                case 6: // json stored as text
                    Jsons[name] = v.GetString("Value");
                    break;
                case 7: // json stored in a struct
                    GffStruct jv = v.GetStruct("Value");
                    // With no struct or no JSON field, the JSON literal null is stored.
                    Jsons[name] = jv?.GetString("JSON") ?? "null";
                    break;
            }
        }
        // Touching the VarTable's entries in reverse gives its first entry the newest place.
        List<GffStruct> vars = owner.GetList("VarTable");
        // A name given twice takes the place of its last entry, and a name whose loaded value
        // reads as unset gets no place.
        for (int i = vars.Count - 1; i >= 0; i--) Touch(vars[i].GetString("Name"));
    }
}

/// <summary>
/// The local variables of type json. Each value is kept parsed; reading one as text dumps it again,
/// and writing text parses it.
/// </summary>
public sealed class JsonLocals : IEnumerable<KeyValuePair<string, string>> {
    private readonly Dictionary<string, Scripting.JsonValue> _values = new();

    /// <summary>Read/write the stored JSON as text.</summary>
    public string this[string name] {
        get => Scripting.JsonCore.Dump(_values[name].Node, -1); // throws KeyNotFound when unset; callers use GetValue
        // Text is parsed on every write, replacing the stored value.
        set => _values[name] = Scripting.Functions.JsonFunctions.Parse(value);
    }

    /// <summary>The stored value for a name, or null when the variable is unset.</summary>
    public Scripting.JsonValue? GetValue(string name) => _values.GetValueOrDefault(name);

    /// <summary>Stores a value as it is.</summary>
    public void SetValue(string name, Scripting.JsonValue value) => _values[name] = value;

    /// <summary>
    /// On a missing name, gives empty text and false; a present value is dumped afresh on each
    /// call.
    /// </summary>
    public bool TryGetValue(string name, out string text) {
        if (_values.TryGetValue(name, out var v)) {
            text = Scripting.JsonCore.Dump(v.Node, -1);
            return true;
        }
        text = "";
        return false;
    }

    public bool ContainsKey(string name) => _values.ContainsKey(name);
    public IEnumerable<string> Keys => _values.Keys;
    public int Count => _values.Count;

    public bool Remove(string name) => _values.Remove(name);
    public void Clear() => _values.Clear();

    /// <summary>
    /// Each pass dumps every value again.
    /// </summary>
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
        _values.Select(kv => new KeyValuePair<string, string>(kv.Key, Scripting.JsonCore.Dump(kv.Value.Node, -1))).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
