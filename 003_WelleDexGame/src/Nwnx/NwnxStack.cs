using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using System.Numerics;

namespace WelleDex.Game.Nwnx;

/// The argument and result stack of a plugin call: last in, first out.
public sealed class NwnxStack
{
    private readonly List<NwnxValue> _items = [];

    public int Count => _items.Count;

    public void Push(NwnxValue v) => _items.Add(v);

    public void Clear() => _items.Clear();

    /// The top value without taking it, or null when empty.
    public NwnxValue? Peek() => _items.Count > 0 ? _items[^1] : null;

    public NwnxValue? Pop()
    {
        if (_items.Count == 0)
        {
            return null;
        }
        // The top is the end of the list.
        NwnxValue v = _items[^1];
        _items.RemoveAt(_items.Count - 1);
        return v;
    }

    /// Moves the values into a new stack, leaving this one empty.
    public NwnxStack Drain()
    {
        // The copy keeps the values after this stack is cleared and reused.
        NwnxStack copy = new();
        copy._items.AddRange(_items);
        _items.Clear();
        return copy;
    }

    /// Top first, the order the scripts pop in.
    public IEnumerable<NwnxValue> TopDown()
    {
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            yield return _items[i];
        }
    }
}

/// Marks a method as the body of a plugin function; the plugin name is
/// normalised through NwnxRegistry.PluginKey.
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class NwnxFuncAttribute(string plugin, string function) : Attribute
{
    /// <summary>
    /// Normalised at construction, so attribute keys compare equal to registry keys.
    /// </summary>
    public string Plugin { get; } = NwnxRegistry.PluginKey(plugin);

    public string Function { get; } = function;

    /// Why the function is not fully supported; null when it is.
    public string? UnsupportedReason { get; set; }
}

/// One plugin call: the arguments it was given and the results it returns.
public sealed class NwnxCall
{
    public required World World;
    public required NwnxRegistry Registry;
    public required string Plugin;
    public required string Function;
    public required NwnxStack Args;
    public required NwnxStack Results;

    // Set when the call comes from a running script.
    public ScriptHost? Host;
    public ScriptThread? Thread;

    /// Reports that this call asked for something its body cannot do.
    public void ReportUnsupported(string reason, string? detail = null) =>
        Registry.ReportUnsupported(Plugin, Function, reason, Thread?.Program.Name, detail);

    /// The top argument of any type, or null when empty.
    public NwnxValue? PopValue() => Args.Pop();

    /// Floats and object ids are converted; anything else is 0.
    public int PopInt() => Args.Pop()?.Value switch
    {
        int i => i,
        float f => (int)f,
        uint u => (int)u,
        _ => 0,
    };

    /// <summary>
    /// Object ids are not converted; they give 0.
    /// </summary>
    public float PopFloat() => Args.Pop()?.Value switch
    {
        float f => f,
        int i => i,
        _ => 0f,
    };

    /// <summary>
    /// An empty stack and a value of another type give the same fallback id.
    /// </summary>
    public uint PopObjectId() => Args.Pop() is { Value: uint u } ? u : 0x7F000000;

    /// The popped object, null for an invalid id or one the world no longer holds.
    public GameObject? PopObject() => World.Get(PopObjectId());

    /// <summary>
    /// An object of the wrong type comes back null, the same as a missing one.
    /// </summary>
    public T? PopObject<T>() where T : GameObject => PopObject() as T;

    /// <summary>
    /// Numbers are converted in the invariant culture, while object ids and other types give "".
    /// </summary>
    public string PopString() => Args.Pop()?.Value switch
    {
        string s => s,
        int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
        float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => "",
    };

    public Vector3 PopVector() => Args.Pop() is { Value: Vector3 v } ? v : Vector3.Zero;

    public Location PopLocation() => Args.Pop() is { Value: Location l } ? l : Location.Invalid;

    public Effect? PopEffect() => Args.Pop()?.Value as Effect;

    /// A JSON argument, or JSON null when the top is not one.
    public JsonValue PopJson() => Args.Pop()?.Value as JsonValue ?? JsonValue.Null;

    public void Push(int v) => Results.Push(NwnxValue.Int(v));

    /// <summary>
    /// A bool has no type of its own and is pushed as the int 1 or 0.
    /// </summary>
    public void Push(bool v) => Results.Push(NwnxValue.Int(v ? 1 : 0));

    public void Push(float v) => Results.Push(NwnxValue.Float(v));

    public void PushObject(uint id) => Results.Push(NwnxValue.Object(id));

    public void Push(string v) => Results.Push(NwnxValue.String(v));

    public void Push(JsonValue v) => Results.Push(new NwnxValue(NwnxType.Json, v));

    public void Push(NwnxValue v) => Results.Push(v);

    /// All remaining arguments, top first.
    public List<NwnxValue> PopAll()
    {
        List<NwnxValue> values = [];
        // Pops until empty, so the argument stack is left empty.
        while (Args.Pop() is NwnxValue v)
        {
            values.Add(v);
        }
        return values;
    }

    /// The registry's per-object state.
    public Dictionary<string, NwnxValue> State(GameObject o) => Registry.ObjectState(o.Id);

    public Dictionary<string, NwnxValue> State(uint id) => Registry.ObjectState(id);
}
