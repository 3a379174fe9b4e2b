using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonValue = System.Text.Json.Nodes.JsonValue;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.SaveGames;

/// <summary>Serializes the object graph reachable from the world to JSON. Objects are written once under a stable
/// key and everything else refers to them with <c>$obj</c>. The walk is breadth-first, and the caller drains the
/// pending queue. Values that cannot be saved are omitted from their container. At most one save or snapshot-load
/// runs at a time, so the traversal state is held on the instance rather than threaded through every call.</summary>
internal sealed class SnapshotWriter
{
    /// <summary>Marker returned for values that are left out of their container.</summary>
    private static readonly JsonNode Omit = new JsonObject { ["$omit"] = true };
    /// <summary>
    /// Id is fixed at first sight, Node is set once serialization returns, and Aliased marks a
    /// second sighting.
    /// </summary>
    private sealed class Tracked { public required int Id; public JsonNode Node; public bool Aliased; }
    private readonly World _world;
    private int _orphans;
    /// <summary>
    /// Reference equality, so distinct instances with overridden Equals are never merged into one
    /// $ref.
    /// </summary>
    private readonly Dictionary<object, Tracked> _seen = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<GameObject, string> _keys = new(ReferenceEqualityComparer.Instance);
    private readonly Queue<GameObject> _pending = new();
    private int _nextRef = 1;
    public readonly List<GameObject> Objects = new();
    /// <summary>Values that were dropped. Ordinal, so the log comes out identical wherever it runs.</summary>
    public readonly SortedSet<string> Warnings = new(StringComparer.Ordinal);
    /// <summary>Set true when serializing a snapshot: object references carry no key, and must resolve by id alone.</summary>
    public bool Detached;

    public SnapshotWriter(World world) => _world = world;

    /// <summary>True if <paramref name="n"/> is this writer's omission marker. Compared by reference, so a node
    /// that merely looks like the marker does not count.</summary>
    public static bool IsOmitted(JsonNode n) => ReferenceEquals(n, Omit);

    /// <summary>Interns an object's stable key (its numeric id when the world resolves it, or u1.. for orphans)
    /// and queues it for emission. Orphan keys depend on the order in which the objects are reached.</summary>
    public string KeyOf(GameObject o)
    {
        if (_keys.TryGetValue(o, out var k)) return k;
        // The id is used only when the world maps it back to this same instance and it is nonzero;
        // otherwise the first two unresolved objects reached get u1 and u2.
        k = _world.Get(o.Id) == o && o.Id != 0 ? o.Id.ToString(CultureInfo.InvariantCulture) : "u" + (++_orphans).ToString(CultureInfo.InvariantCulture);
        // Interned before anything is emitted, so an object that reaches itself is queued only
        // once.
        _keys[o] = k; Objects.Add(o); _pending.Enqueue(o);
        return k;
    }

    /// <summary>Next object to emit, in breadth-first order; new references reachable from its fields join the queue.</summary>
    public bool TryNextPending(out GameObject o) => _pending.TryDequeue(out o);

    /// <summary>The {"$obj"} reference node for a game object; null when detached and the world does not resolve it.</summary>
    private JsonNode? ObjRef(GameObject o) => Detached
        ? (_world.Get(o.Id) == o && o.Id != 0 ? new JsonObject { ["$obj"] = o.Id.ToString(CultureInfo.InvariantCulture) } : null)
        : new JsonObject { ["$obj"] = KeyOf(o) };

    /// <summary>Serializes one value to its JSON node: declared type used to decide where a <c>$t</c> tag is
    /// needed, actual runtime type to encode it. Returns null for null, and the omission marker for values that
    /// cannot be saved (skipped types, pointers, delegates unless allowed).</summary>
    public JsonNode? Write(object? v, Type declared, bool allowDelegates = false)
    {
        if (v == null) return null;
        // Game objects are never inlined or tracked for $ref; they always go through their key.
        if (v is GameObject go) return ObjRef(go);
        if (SnapshotTypes.ServiceName(v) is { } svc) return new JsonObject { ["$svc"] = svc };
        var type = v.GetType();
        if (v is Delegate d) return allowDelegates ? Poly(WriteDelegate(d), type, declared) : Omit;
        // Must precede the primitive check, since nint and nuint count as primitive and would
        // otherwise be written as numbers.
        if (SnapshotTypes.IsSkipped(type) || type.IsPointer || v is nuint or nint) return Omit;
        // Strings never enter _seen and never get a $t, so equal instances are written in full
        // each time.
        if (type == typeof(string)) return JsonValue.Create((string)v);
        if (type.IsPrimitive || type.IsEnum || type == typeof(decimal)) return Poly(Primitive(v, type), type, declared);
        if (type.IsValueType) return Poly(Struct(v, type), type, declared);
        if (_seen.TryGetValue(v, out var seen)) { seen.Aliased = true; return new JsonObject { ["$ref"] = seen.Id }; }
        var t = new Tracked { Id = _nextRef++ };
        // Registered before the value's contents are walked, so a cycle back to this value yields
        // a $ref instead of recursing forever.
        _seen[v] = t;
        return t.Node = Poly(Reference(v, type), type, declared);
    }

    /// <summary>Tags a node with <c>$t</c> when the runtime type differs from the declared one (a nullable of the
    /// same type counts as equal). An object without <c>$v</c> or <c>$t</c> takes the tag in place; anything
    /// else is wrapped in a <c>$t</c>/<c>$v</c> envelope.</summary>
    private static JsonNode? Poly(JsonNode? node, Type actual, Type declared)
    {
        // A declared int? holding an int needs no tag, because a boxed nullable has the underlying
        // type.
        if (actual == declared || Nullable.GetUnderlyingType(declared) == actual || node == null) return node;
        var n = SnapshotTypes.TypeName(actual);
        // A node that already has $v or $t is wrapped rather than tagged, so its own keys are not
        // overwritten.
        if (node is JsonObject o && !o.ContainsKey("$v") && !o.ContainsKey("$t"))
        {
            o["$t"] = n;
            return o;
        }
        return new JsonObject { ["$t"] = n, ["$v"] = node };
    }

    private static JsonNode? Primitive(object v, Type t)
    {
        if (t.IsEnum) return JsonValue.Create(Enum.GetUnderlyingType(t) == typeof(ulong) ? unchecked((long)Convert.ToUInt64(v, CultureInfo.InvariantCulture)) : Convert.ToInt64(v, CultureInfo.InvariantCulture));
        return v switch
        {
            bool b => JsonValue.Create(b), int i => JsonValue.Create(i), uint u => JsonValue.Create(u), long l => JsonValue.Create(l), ulong u => JsonValue.Create(u),
            short s => JsonValue.Create(s), ushort u => JsonValue.Create(u), byte b => JsonValue.Create(b), sbyte b => JsonValue.Create(b),
            char c => JsonValue.Create((int)c),
            // Non-finite floats cannot be written as JSON numbers, so they are stored as round-trip strings.
            float f => float.IsFinite(f) ? JsonValue.Create(f) : JsonValue.Create(f.ToString("R", CultureInfo.InvariantCulture)),
            double x => double.IsFinite(x) ? JsonValue.Create(x) : JsonValue.Create(x.ToString("R", CultureInfo.InvariantCulture)),
            decimal m => JsonValue.Create(m), _ => JsonValue.Create(Convert.ToInt64(v, CultureInfo.InvariantCulture))
        };
    }
    private JsonNode Struct(object v, Type t) => v switch
    {
        Vector3 vec => new JsonArray(F(vec.X), F(vec.Y), F(vec.Z)), Vector2 vec => new JsonArray(F(vec.X), F(vec.Y)),
        // A cell without a reference is just its integer; otherwise the reference follows, null when it cannot be saved.
        Cell h => h.R == null ? JsonValue.Create(h.I) : new JsonArray(JsonValue.Create(h.I), Element(h.R, typeof(object))),
        _ => Fields(v, t, false)
    };
    /// <summary>
    /// Same rule as for float primitives: non-finite components become round-trip strings such as
    /// NaN.
    /// </summary>
    private static JsonNode F(float f) => float.IsFinite(f) ? JsonValue.Create(f) : JsonValue.Create(f.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>Per-reference dispatch after the caching in <see cref="Write"/>. Handles byte arrays as base64,
    /// bool arrays as bit strings, GFF structs, JSON nodes, script programs by name, arrays, dictionaries,
    /// sequences, and everything else as field objects.</summary>
    private JsonNode Reference(object v, Type t) => v switch
    {
        byte[] b => JsonValue.Create(Convert.ToBase64String(b)),
        bool[] bits => JsonValue.Create(string.Concat(bits.Select(b => b ? '1' : '0'))),
        GffStruct s => new JsonObject { ["$gff"] = Convert.ToBase64String(Gff.Write(s, "GFF ")) },
        JsonNode dom => new JsonObject { ["$json"] = dom.ToJsonString() },
        NcsProgram p => ScriptChunks.Of(p) is { Length: > 0 } chunk
            ? new JsonObject { ["$prog"] = p.Name, ["chunk"] = chunk }
            : new JsonObject { ["$prog"] = p.Name },
        Array a => new JsonArray(a.Cast<object?>().Select(x => Element(x, t.GetElementType()!)).ToArray()),
        IDictionary dic => Compared(DictionaryArray(dic, DictionaryTypes(t)), t, v),
        // Sequences serialize as a plain array from their enumerable surface.
        _ when SnapshotTypes.IsSequence(t) && v is IEnumerable e => Compared(new JsonArray(e.Cast<object?>().Select(x => Element(x, t.GetGenericArguments()[0])).ToArray()), t, v),
        _ => Fields(v, t, SnapshotTypes.IsCompilerGenerated(t))
    };

    /// <summary>Writes each dictionary entry as a [key, value] pair.</summary>
    private JsonArray DictionaryArray(IDictionary dic, (Type Key, Type Value) types)
    {
        var a = new JsonArray();
        foreach (DictionaryEntry e in dic) a.Add(new JsonArray(Element(e.Key, types.Key), Element(e.Value, types.Value)));
        return a;
    }

    private JsonNode? Element(object? item, Type declared)
    {
        var n = Write(item, declared);
        // Omitted items become null so array positions and dictionary pairs keep their shape.
        return IsOmitted(n!) ? null : n;
    }
    private static JsonNode Compared(JsonArray a, Type t, object collection)
    {
        // Non-generic collections never get a $cmp envelope.
        if (!t.IsGenericType) return a;
        // Collections expose their comparer as a property, either Comparer or KeyComparer.
        var comparer = t.GetProperty("Comparer")?.GetValue(collection) ?? t.GetProperty("KeyComparer")?.GetValue(collection);
        return SnapshotTypes.ComparerName(comparer) is { } cmp ? new JsonObject { ["$cmp"] = cmp, ["$v"] = a } : a;
    }
    /// <summary>The key/value type arguments of a dictionary type: those of the first generic base type with two
    /// type arguments, else those of its <c>IDictionary&lt;,&gt;</c> interface, else <c>object</c> for both.</summary>
    public static (Type Key, Type Value) DictionaryTypes(Type t)
    {
        // The walk starts at the type itself, so a closed two-argument dictionary type answers
        // directly.
        for (Type? b = t; b != null; b = b.BaseType)
            if (b.IsGenericType && b.GetGenericArguments() is [var k, var v]) return (k, v);
        var d = t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
        return d != null ? (d.GetGenericArguments()[0], d.GetGenericArguments()[1]) : (typeof(object), typeof(object));
    }

    /// <summary>Writes an object's persisted fields, skipping fields of skipped types. Delegate fields are skipped
    /// unless <paramref name="closure"/> is set (compiler closure classes), in which case they are captured;
    /// fields whose values cannot be saved are left out.</summary>
    public JsonObject Fields(object v, Type t, bool closure)
    {
        var o = new JsonObject();
        foreach (var (key, f) in SnapshotTypes.Fields(t))
        {
            var ft = f.FieldType;
            // Outside compiler closures, delegate fields are left out; inside them, true is passed
            // on so delegates are captured.
            if (typeof(Delegate).IsAssignableFrom(ft) && !closure) continue;
            if (SnapshotTypes.IsSkipped(ft)) continue;
            var fn = Write(f.GetValue(v), ft, closure);
            // Omitted fields leave no key at all, while a null value is still written as null.
            if (IsOmitted(fn!)) continue;
            o[key] = fn;
        }
        return o;
    }
    /// <summary>Serializes a delegate as an array of multicast entries; non-serializable targets drop the whole
    /// entry and are reported rather than silently leaving a broken handler.</summary>
    private JsonNode WriteDelegate(Delegate d)
    {
        var entries = new JsonArray();
        foreach (var h in d.GetInvocationList())
        {
            var m = h.Method;
            if (m.DeclaringType == null) { Warnings.Add($"delegate {m.Name} has no declaring type"); continue; }
            var entry = new JsonObject { ["type"] = SnapshotTypes.TypeName(m.DeclaringType), ["name"] = m.Name, ["params"] = new JsonArray(m.GetParameters().Select(p => (JsonNode)JsonValue.Create(SnapshotTypes.TypeName(p.ParameterType))).ToArray()) };
            if (h.Target is { } target)
            {
                // The target goes through Write, so a target shared by several handlers is written
                // once and referenced.
                var save = Write(target, typeof(object), true);
                // The whole entry is dropped, not just its target, so no handler is restored
                // without its instance.
                if (IsOmitted(save!)) { Warnings.Add($"delegate {m.DeclaringType.Name}.{m.Name}: target not saveable"); continue; }
                entry["target"] = save;
            }
            entries.Add(entry);
        }
        // Returned even when every entry was dropped, giving an empty $del array.
        return new JsonObject { ["$del"] = entries };
    }

    /// <summary>Called after all objects are emitted: every value written more than once gets its <c>$id</c>.
    /// Objects carry it directly; other nodes are wrapped in a <c>$id</c>/<c>$v</c> envelope where they were
    /// first written. A node without a parent cannot be marked and lands in the warning log instead.</summary>
    public void FinishReferences()
    {
        foreach (var tr in _seen.Values)
        {
            if (!tr.Aliased || tr.Node == null) continue;
            // Objects take the $id alongside their own keys.
            if (tr.Node is JsonObject o) { o["$id"] = tr.Id; continue; }
            if (tr.Node.Parent is JsonObject po)
            {
                var key = po.First(kv => ReferenceEquals(kv.Value, tr.Node)).Key;
                // Setting the slot to null first detaches the node from its parent; a JsonNode can
                // have only one parent, so it could not be placed in the envelope while still
                // attached.
                po[key] = null;
                po[key] = new JsonObject { ["$id"] = tr.Id, ["$v"] = tr.Node };
                continue;
            }
            if (tr.Node.Parent is JsonArray arr)
            {
                var i = arr.IndexOf(tr.Node);
                // A node no longer found in its parent array is skipped without a warning.
                if (i < 0) continue;
                // Detached here for the same reason: the node must lose its parent before it can
                // become the envelope's $v.
                arr[i] = null;
                arr[i] = new JsonObject { ["$id"] = tr.Id, ["$v"] = tr.Node };
                continue;
            }
            Warnings.Add($"shared value #{tr.Id} at the top level cannot be marked");
        }
    }
}
