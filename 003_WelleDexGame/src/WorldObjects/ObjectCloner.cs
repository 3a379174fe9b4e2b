using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Aurora.Formats;

namespace WelleDex.Game.WorldObjects;

/// <summary>Deep copies of game objects. Cloning by reflection keeps new GameObject subclasses
/// working without a copy constructor on each: fields carrying mutable state are copied, and
/// the few that must not carry over are cleared.</summary>
public static class ObjectCloner
{
    /// <summary>
    /// MemberwiseClone is protected, so it is reached through reflection; it copies the runtime
    /// type with all its fields.
    /// </summary>
    private static readonly System.Reflection.MethodInfo MemberwiseCloneMethod =
        typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
    private static readonly Dictionary<Type, System.Reflection.FieldInfo[]> _fields = []; // Type.GetFields() is array-per-call; a copy visits every field of every nested object.

    public static GameObject Clone(World world, GameObject source)
    {
        // Shallow copy first; identity and per-instance state are reset before the deep copy and
        // registration.
        var c = (GameObject)MemberwiseCloneMethod.Invoke(source, null)!;
        c.Id = 0;
        c.IsDestroyed = false;
        c.Area = null;
        // The runtime type is used, so fields declared on subclasses are copied too.
        DeepCopyFields(world, c, c.GetType());
        // The copy starts with an empty action queue.
        c.Actions.Clear();
        // Re-arms the heartbeat.
        c.NextHeartbeat = -1;
        switch (c)
        {
            case Creature k:
                k.Player = null;
                k.SittingOn = 0x7F000000u; // no object
                break;
            case Trigger t:
                t.Inside.Clear();
                break;
            case Encounter e:
                e.State.Inside.Clear();
                e.State.Spawned.Clear();
                break;
            case Placeable p:
                p.Sitter = 0x7F000000u; // no object
                break;
        }
        // Registration comes after every reset, so the copy enters the world with a clean state.
        world.Register(c);
        // Equipped items now belong to the copy.
        if (c is Creature kk)
            foreach (var it in kk.Equipment.Values) it.Possessor = kk.Id;
        return c;
    }

    // Walks a type's field hierarchy once and caches the FieldInfo array.
    private static System.Reflection.FieldInfo[] Fields(Type t)
    {
        if (_fields.TryGetValue(t, out var cached)) return cached;
        var obj = new List<System.Reflection.FieldInfo>();
        // DeclaredOnly on each level collects private base-class fields, which GetFields skips on
        // a derived type.
        for (Type? cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
            obj.AddRange(cur.GetFields(System.Reflection.BindingFlags.DeclaredOnly |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic));
        return _fields[t] = obj.ToArray();
    }

    private static void DeepCopyFields(World world, object target, Type type)
    {
        foreach (var f in Fields(type))
        {
            var v = f.GetValue(target);
            if (v == null) continue;
            var c = CopyValue(world, v);
            // Written back only when a new instance was made; shared references and value types
            // are left as they are.
            if (!ReferenceEquals(c, v)) f.SetValue(target, c);
        }
    }

    private static object CopyValue(World world, object v)
    {
        switch (v)
        {
            // These are returned as they are and stay shared between source and copy.
            case string or GffStruct or Delegate or ScriptSituation:
                return v;
            case List<GameAction>:
                return new List<GameAction>(); // a copy starts with no queued actions
            // A direct GameObject field still refers to the original object after the copy.
            case GameObject son:
                return son; // object references stay shared
            case LocString ls:
                return ls.Clone();
            case Effect eff:
                return eff.Clone();
            case ItemProperty prop:
                return prop.Clone();
            // Element arrays get the same deep copy as the fields holding them.
            case Array arr:
            {
                var c = (Array)arr.Clone();
                var et = arr.GetType().GetElementType();
                // Clone() above only separates the array itself; reference elements are copied too.
                if (et is { IsValueType: false } && arr.GetType().GetElementType() != typeof(string))
                    for (int i = 0; i < c.Length; i++)
                        if (c.GetValue(i) is { } element) c.SetValue(CopyValue(world, element), i);
                return c;
            }
        }
        var type = v.GetType();
        // Value types are returned unchanged, so no write-back happens.
        if (type.IsValueType) return v; // structs are copied with their container
        // Items inside lists are fully cloned and registered as new objects, unlike GameObject
        // fields, which stay shared.
        if (v is System.Collections.IList src && type.IsGenericType)
        {
            var list = (System.Collections.IList)Activator.CreateInstance(type)!;
            foreach (var item in src)
                list.Add(item is Item it ? Clone(world, it) : item == null ? null : CopyValue(world, item));
            return list;
        }
        if (v is System.Collections.IDictionary dict && type.IsGenericType)
        {
            // Passing the comparer through keeps each table's key comparison as it was.
            var comparerProperty = type.GetProperty("Comparer");
            var comparer = comparerProperty?.GetValue(v);
            // Without a constructor taking the comparer, the table falls back to the default
            // comparer.
            var ctor = comparer != null ? type.GetConstructor([comparerProperty!.PropertyType]) : null;
            var out_ = (System.Collections.IDictionary)(ctor != null
                ? ctor.Invoke([comparer])
                : Activator.CreateInstance(type)!);
            foreach (System.Collections.DictionaryEntry e in dict)
                out_[e.Key] = e.Value is Item it ? Clone(world, it) : e.Value == null ? null : CopyValue(world, e.Value);
            return out_;
        }
        // A set is copied through its enumerable constructor.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
            return Activator.CreateInstance(type, v)!;
        // Other classes of this assembly, except game objects, sessions and the world itself,
        // are cloned member by member and their fields copied in turn.
        if (type.Assembly == typeof(World).Assembly && !typeof(GameObject).IsAssignableFrom(type) &&
            type.IsClass && type != typeof(PlayerSession) && type != typeof(World))
        {
            var plain = MemberwiseCloneMethod.Invoke(v, null)!;
            DeepCopyFields(world, plain, type);
            return plain;
        }
        // Anything else stays shared.
        return v;
    }
}
