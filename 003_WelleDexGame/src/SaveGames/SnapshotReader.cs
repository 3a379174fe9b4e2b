/*
 * Rebuilds game state from the JSON tree a snapshot was saved as. Read looks at each node: marker
 * properties ($obj, $svc, $ref, $t, $id, $v, $gff, $json, $prog, $del) choose a path, other
 * objects are created or reused and their fields filled by Populate, and plain values and arrays
 * go to Payload. Instances read with an $id are stored in _refs, so a later $ref returns that same
 * instance; the $id node must be read before any $ref to it. Live values whose runtime type
 * matches exactly are refilled rather than replaced. Problems become entries in Warnings instead
 * of aborting the load.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using JsonValue = System.Text.Json.Nodes.JsonValue;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Scripting;
using WelleDex.Game.Objects;

namespace WelleDex.Game.SaveGames;

/// <summary>
/// The inverse of <see cref="SnapshotWriter"/>. Reconstruction never runs constructors it can
/// avoid: a still-live value is recycled when its type matches so references into it survive;
/// everything else is built by a parameterless-or-private constructor, with the
/// <see cref="World"/> filled in, or uninitialised as a last resort. Every problem found while
/// reading is collected into <see cref="Warnings"/> - the caller decides how loudly to report
/// a load that discarded something.
/// </summary>
internal sealed class SnapshotReader
{
    /// <summary>
    /// Supplies constructor arguments in Service, script programs for $prog and service lookups for
    /// $svc.
    /// </summary>
    private readonly World _world;
    /// <summary>
    /// Live game objects keyed by id; $obj nodes are only looked up here, never constructed.
    /// </summary>
    private readonly IReadOnlyDictionary<string, GameObject> _objects;
    /// <summary>
    /// Entries last for the reader's lifetime; a $ref resolves only if this reader already read the
    /// matching $id node.
    /// </summary>
    private readonly Dictionary<int, object> _refs = new();

    /// <summary>
    /// Ordinal sorted set: repeated messages collapse into one entry and the list comes out in a
    /// stable order.
    /// </summary>
    public readonly SortedSet<string> Warnings = new(StringComparer.Ordinal);

    public SnapshotReader(World world, IReadOnlyDictionary<string, GameObject> objects)
    {
        _world = world;
        _objects = objects;
    }

    /// <summary>
    /// existing is passed through, so a live value of the same type is refilled instead of
    /// replaced.
    /// </summary>
    public T Read<T>(JsonNode? n, T existing = default!) => (T)Read(n, typeof(T), existing)!;

    public object? Read(JsonNode? n, Type declared, object? existing)
    {
        // A null node gives null; otherwise the underlying type is read with no live value to
        // reuse.
        if (Nullable.GetUnderlyingType(declared) is { } nullable)
            return n == null ? null : Read(n, nullable, null);
        // A missing node becomes the type's default, e.g. 0 for int, or null for a reference type.
        if (n == null)
            return declared.IsValueType ? Activator.CreateInstance(declared) : null;

        // Markers are tested in a fixed order and the first match wins: a node carrying both $obj
        // and $t returns only the game object.
        if (n is JsonObject jo)
        {
            if (jo.TryGetPropertyValue("$obj", out var key)) return ResolveObject(key);
            if (jo.TryGetPropertyValue("$svc", out var svc))
                return SnapshotTypes.ResolveService(_world, svc!.GetValue<string>())
                    ?? Warn<object>($"service '{svc}' not available");
            if (jo.TryGetPropertyValue("$ref", out var rid))
                return _refs.TryGetValue(rid!.GetValue<int>(), out var shared) ? shared : Warn<object>($"shared value #{rid} missing");

            // $t overrides the declared type, so a derived instance stored in a base-typed field
            // comes back as that derived type.
            var t = declared;
            if (jo.TryGetPropertyValue("$t", out var tn))
            {
                t = SnapshotTypes.ResolveType(tn!.GetValue<string>());
                if (t == null) return Default(declared, $"type '{tn}' no longer exists");
            }
            // The id is captured here so that whichever path builds the value can register it.
            int? id = jo.TryGetPropertyValue("$id", out var iv) ? iv!.GetValue<int>() : null;

            // $v wraps a non-object payload, with an optional comparer name; the id is passed on
            // so a collection is registered before its elements are read.
            if (jo.TryGetPropertyValue("$v", out var val))
                return Payload(val, t!, existing, jo.TryGetPropertyValue("$cmp", out var cmp) ? cmp!.GetValue<string?>() : null, id);
            if (jo.TryGetPropertyValue("$gff", out var gff))
                return Register(id, Gff.Read(Convert.FromBase64String(gff!.GetValue<string>())));
            if (jo.TryGetPropertyValue("$json", out var json))
                return Register(id, JsonNode.Parse(json!.GetValue<string>()));
            if (jo.TryGetPropertyValue("$prog", out var prog))
                return Register(id, Program(prog!.GetValue<string>()));
            if (jo.TryGetPropertyValue("$del", out var del))
                return Register(id, Delegate(del as JsonArray, t!));

            // Struct values are never registered under $id, so no $ref can point to one.
            if (t.IsValueType)
            {
                // A matching existing box is reused; Populate mutates the box, and that same box
                // is returned.
                object v = existing is not null && existing.GetType() == t ? existing : Create(t)!;
                Populate(v, jo);
                return v;
            }
            if (t.IsAbstract || t.IsInterface)
                return Default(declared, $"no concrete type for a {t.Name}");
            // Registering before Populate lets a field deeper inside refer back to this object
            // through $ref, so cycles close.
            var o = existing is not null && existing.GetType() == t ? existing : Create(t);
            Register(id, o);
            Populate(o!, jo);
            return o;
        }

        return Payload(n, declared, existing, null, null);
    }

    private object? Default(Type declared, string warning)
    {
        Warnings.Add(warning);
        return declared.IsValueType ? Activator.CreateInstance(declared) : null;
    }

    /// <summary>
    /// Returns null typed as T, so it can sit inside ?? and conditional expressions.
    /// </summary>
    private T Warn<T>(string warning) where T : class?
    {
        Warnings.Add(warning);
        return null!;
    }

    private object? Register(int? id, object? value)
    {
        // Null values are not registered; a second value with the same id overwrites the first.
        if (id is { } r && value is not null) _refs[r] = value;
        return value;
    }

    private GameObject? ResolveObject(JsonNode? key)
    {
        // A string key is used as is; any other JSON value becomes its raw text, e.g. 42 gives
        // "42", and a null key gives "".
        var objectId = key is JsonValue v && v.TryGetValue<string>(out var s) ? s : key?.ToJsonString() ?? "";
        if (_objects.TryGetValue(objectId, out var obj)) return obj;
        Warnings.Add($"object {objectId} missing");
        return null;
    }

    private NcsProgram? Program(string name)
    {
        // When the world has no script host, p is null and the warning is recorded.
        var p = _world.Scripts?.ProgramFor(name);
        if (p is null) Warnings.Add($"script '{name}' not found; closures using it are dropped");
        return p;
    }

    public void Populate(object target, JsonObject o)
    {
        var fields = SnapshotTypes.FieldMap(target.GetType());
        // Each property is handled on its own, so a missing or failing field costs only that
        // field.
        foreach (var (name, node) in o)
        {
            // Marker properties were already handled by Read.
            if (name.StartsWith('$')) continue;
            if (!fields.TryGetValue(name, out var f))
            {
                Warnings.Add($"{target.GetType().Name}.{name} no longer exists");
                continue;
            }
            try
            {
                var current = f.GetValue(target);
                // The field's current value is passed as existing, so nested objects and
                // collections are refilled in place.
                var read = Read(node, f.FieldType, current);
                // Reference types are updated in place; a struct has to be written back.
                if (!ReferenceEquals(read, current) || f.FieldType.IsValueType) f.SetValue(target, read);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException
                or System.Text.Json.JsonException or InvalidCastException or NotSupportedException
                or OverflowException or MissingMethodException or TargetInvocationException)
            {
                // Only the listed exception types are turned into warnings; any other exception
                // propagates out of the load.
                Warnings.Add($"{target.GetType().Name}.{name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Constructors are tried in this order: one that takes the saved comparer, a struct default,
    /// any parameterless constructor (private ones included), constructors filled with game
    /// systems, and finally an uninitialised instance.
    /// </summary>
    private object? Create(Type t, object? comparer = null)
    {
        // Rebuild a collection with the comparer it had rather than the type's default.
        if (comparer != null)
        {
            // Takes the first one-parameter constructor whose parameter accepts the comparer, e.g.
            // a StringComparer fits Dictionary<string, int>(IEqualityComparer<string>).
            var withComparer = t.GetConstructors()
                .FirstOrDefault(c => c.GetParameters() is { Length: 1 } ps && ps[0].ParameterType.IsInstanceOfType(comparer));
            if (withComparer != null) return withComparer.Invoke([comparer]);
        }
        if (t.IsValueType) return Activator.CreateInstance(t);
        if (t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) != null)
            return Activator.CreateInstance(t, true);

        // Try the constructors, fewest parameters first, supplying the game systems they ask for.
        foreach (var c in t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(c => c.GetParameters().Length))
        {
            var ps = c.GetParameters();
            var args = new object?[ps.Length];
            var ok = true;
            // The loop stops at the first parameter that cannot be supplied, and that constructor
            // is skipped.
            for (var i = 0; i < ps.Length && ok; i++)
            {
                var service = Service(ps[i].ParameterType);
                // A parameter that has no service and is optional takes its declared default, or
                // null when it has none.
                if (service != null) args[i] = service;
                else if (ps[i].IsOptional) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                else ok = false;
            }
            if (!ok) continue;
            // Only exceptions thrown inside the constructor, which arrive wrapped in
            // TargetInvocationException, move on to the next candidate.
            try { return c.Invoke(args); }
            catch (TargetInvocationException) { /* try the next constructor */ }
        }
        // No constructor runs, so every field stays zero or null until Populate fills it.
        return RuntimeHelpers.GetUninitializedObject(t);
    }

    /// <summary>
    /// Only these types are supplied; for an IWorldSystem the first registered system that is an
    /// instance of the requested type is used, otherwise null.
    /// </summary>
    private object? Service(Type t) =>
        t == typeof(World) ? _world :
        t == typeof(ScriptHost) ? _world.Scripts :
        t == typeof(WelleDex.Aurora.Resources.ResMan) ? _world.Resources :
        typeof(IWorldSystem).IsAssignableFrom(t) ? _world.Systems.FirstOrDefault(t.IsInstanceOfType) :
        null;

    // ------------------------------------------------------------------ payloads ------------

    private object? Payload(JsonNode? n, Type t, object? existing, string? comparer, int? refId)
    {
        object? gf;
        if (n == null) gf = t.IsValueType ? Activator.CreateInstance(t) : null;
        else if (n is JsonObject) gf = Register(refId, Read(n, t, existing));
        else if (t == typeof(string)) gf = n.GetValue<string>();
        else if (t == typeof(object))
            gf = n is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : Default(t, "untyped value");
        else if (t.IsEnum) gf = Enum.ToObject(t, Number<long>(n!));
        else if (t.IsPrimitive || t == typeof(decimal)) gf = Primitive(n, t);
        else if (t == typeof(Vector3) && n is JsonArray v3) gf = new Vector3(Float(v3[0]!), Float(v3[1]!), Float(v3[2]!));
        else if (t == typeof(Vector2) && n is JsonArray v2) gf = new Vector2(Float(v2[0]!), Float(v2[1]!));
        else if (t == typeof(Cell))
            gf = n is JsonArray c2 ? new Cell { I = Number<int>(c2[0]), R = c2.Count > 1 ? Read(c2[1], typeof(object), null) : null } : new Cell { I = Number<int>(n) };
        else if (t == typeof(byte[])) gf = Register(refId, Convert.FromBase64String(n.GetValue<string>()));
        else if (t == typeof(bool[])) gf = Register(refId, n.GetValue<string>().Select(ch => ch == '1').ToArray());
        else if (n is not JsonArray arr) gf = Default(t, $"cannot read a {t.Name} from {n.ToJsonString()}");
        else if (t.IsArray)
        {
            // The array is registered before its elements are read, so an element can refer back
            // to it through $ref.
            var et = t.GetElementType()!;
            var arrVal = Array.CreateInstance(et, arr.Count);
            Register(refId, arrVal);

            for (var i = 0; i < arr.Count; i++)
                arrVal.SetValue(Read(arr[i], et, null), i);
            gf = arrVal;
        }
        else
        {
            // The comparer is only used when a new collection has to be created; a reused one
            // keeps its own.
            var cmp = SnapshotTypes.ComparerByName(comparer);
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                // The existing dictionary is reused so that objects holding a reference to a
                // system's dictionary keep pointing at the same one.
                var d = existing is IDictionary ed && existing.GetType() == t ? ed : (IDictionary)Create(t, cmp)!;
                // Clearing removes live entries that are absent from the snapshot before the saved
                // ones are added.
                d.Clear();
                Register(refId, d);
                var (keyType, valType) = SnapshotWriter.DictionaryTypes(t);
                foreach (var pair in arr)
                {
                    // Each entry is a [key, value] pair; non-arrays and entries with fewer than
                    // two items are skipped without a warning.
                    if (pair is not JsonArray kv || kv.Count < 2) continue;
                    var k = Read(kv[0], keyType, null);
                    if (k == null) Warnings.Add($"{t.Name}: entry with a missing key dropped");
                    else d[k] = Read(kv[1], valType, null);
                }
                gf = d;
            }
            else if (SnapshotTypes.IsSequence(t))
            {
                var seq = existing is not null && existing.GetType() == t ? existing : Create(t, cmp)!;
                // Called only if the type has a parameterless Clear.
                t.GetMethod("Clear", Type.EmptyTypes)?.Invoke(seq, null);
                Register(refId, seq);
                var elem = t.GetGenericArguments()[0];
                var items = arr.Select(x => Read(x, elem, null)).ToList();
                var def = t.GetGenericTypeDefinition();
                // A Stack enumerates top first, so the items are pushed in reverse: [3, 2, 1] is
                // pushed as 1, 2, 3, which leaves 3 on top again.
                if (def == typeof(Stack<>)) items.Reverse();
                var add = t.GetMethod(def == typeof(Stack<>) ? "Push" : def == typeof(Queue<>) ? "Enqueue" : def == typeof(LinkedList<>) ? "AddLast" : "Add"
                    , [elem])!;
                foreach (var x in items) add.Invoke(seq, [x]);
                gf = seq;
            }
            else gf = Default(t, $"cannot read a {t.Name} from an array");
        }
        return gf;
    }

    // All numbers are read back as invariant-culture JSON, so a savegame loads identically
    // whatever the machine's culture is.
    private static T Number<T>(JsonNode? n) where T : struct
    {
        // Fast path when the JSON value already holds T; otherwise the text is converted with its
        // quotes trimmed, so "12" still reads as 12.
        if (n is JsonValue v && v.TryGetValue(out T result))
            return result;
        return (T)Convert.ChangeType(
            n!.ToJsonString().Trim('"'),
            typeof(T),
            CultureInfo.InvariantCulture)!;
    }

    /// <summary>
    /// Floats may be stored as strings; invariant parsing also accepts names like "NaN" and
    /// "Infinity".
    /// </summary>
    private static float Float(JsonNode n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s)
            ? float.Parse(s, CultureInfo.InvariantCulture)
            : Number<float>(n);

    private static double Double(JsonNode n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s)
            ? double.Parse(s, CultureInfo.InvariantCulture)
            : Number<double>(n);

    /// <summary>
    /// A char is stored as its code, e.g. 65 becomes 'A'; any primitive not listed is converted
    /// from its raw JSON text.
    /// </summary>
    private static object? Primitive(JsonNode? n, Type t) =>
        t == typeof(bool) ? n!.GetValue<bool>() :
        t == typeof(float) ? Float(n!) :
        t == typeof(double) ? Double(n!) :
        t == typeof(char) ? (char)Number<int>(n!) :
        t == typeof(int) ? Number<int>(n!) :
        t == typeof(uint) ? Number<uint>(n!) :
        t == typeof(long) ? Number<long>(n!) :
        t == typeof(ulong) ? Number<ulong>(n!) :
        t == typeof(short) ? Number<short>(n!) :
        t == typeof(ushort) ? Number<ushort>(n!) :
        t == typeof(byte) ? Number<byte>(n!) :
        t == typeof(sbyte) ? Number<sbyte>(n!) :
        t == typeof(decimal) ? Number<decimal>(n!) :
        Convert.ChangeType(n!.ToJsonString(), t, CultureInfo.InvariantCulture);

    /// <summary>
    /// Each part names a declaring type, a method, its parameter types and an optional target.
    /// Parts that resolve are combined into one multicast delegate; unresolvable parts are dropped
    /// with a warning, and the result is null when none remain.
    /// </summary>
    private Delegate? Delegate(JsonArray? parts, Type delegateType)
    {
        if (parts == null) return null;
        if (!typeof(Delegate).IsAssignableFrom(delegateType)) return Warn<Delegate>($"not a delegate type: {delegateType.Name}");
        Delegate? combined = null;
        // Entries that are not objects are skipped.
        foreach (JsonObject part in parts.OfType<JsonObject>())
        {
            var targetType = SnapshotTypes.ResolveType(part["type"]!.GetValue<string>());
            var name = part["name"]!.GetValue<string>();
            var ptypes = (part["params"] as JsonArray)?.Select(x => SnapshotTypes.ResolveType(x!.GetValue<string>())).ToArray() ?? [];
            // The method must match the parameter types exactly; if any of them fails to resolve,
            // no lookup is attempted.
            var m = targetType != null && !ptypes.Any(x => x == null)
                ? targetType.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, ptypes!
                , null)
                : null;
            if (m == null) { Warnings.Add($"delegate {part["type"]}.{name} no longer exists; dropped"); continue; }
            // The target is read as object, so it only comes back through a marker such as $obj or
            // $ref.
            object? target = part.TryGetPropertyValue("target", out var th) ? Read(th, typeof(object), null) : null;
            if (!m.IsStatic && target == null) { Warnings.Add($"delegate {targetType!.Name}.{name}: target missing; dropped"); continue; }
            try
            {
                // CreateDelegate throws ArgumentException when the method does not fit the
                // delegate's signature; that part is dropped.
                var p = m.IsStatic ? System.Delegate.CreateDelegate(delegateType, m) : System.Delegate.CreateDelegate(delegateType, target, m);
                combined = System.Delegate.Combine(combined, p);
            }
            catch (ArgumentException ex) { Warnings.Add($"delegate {targetType!.Name}.{name}: {ex.Message}"); }
        }
        return combined;
    }
}
