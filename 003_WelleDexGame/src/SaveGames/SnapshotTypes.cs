using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using WelleDex.Aurora.Models;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.SaveGames;

/// <summary>
/// The reflection the snapshot writer and reader share: which fields of a type are saved and
/// under what key, how a type is named in a save and found again, which values are not saved at
/// all, which values are the running world's services (saved by name and taken from the world
/// on load), and the comparers a collection is rebuilt with.
/// </summary>
internal static class SnapshotTypes
{
    static readonly ConcurrentDictionary<Type, (string Key, FieldInfo Field)[]> FieldCache = new();
    static readonly ConcurrentDictionary<Type, Dictionary<string, FieldInfo>> FieldMapCache = new();
    static readonly ConcurrentDictionary<string, Type?> TypeCache = new(StringComparer.Ordinal);

    /// <summary>The collection types a sequence is rebuilt as, by adding its items back one by one.</summary>
    static readonly HashSet<Type> Sequences =
        [typeof(List<>), typeof(HashSet<>), typeof(SortedSet<>), typeof(Queue<>), typeof(Stack<>), typeof(LinkedList<>)];

    /// <summary>Comparers a collection may be built with, by the name a save records.</summary>
    static readonly (string Name, object Comparer)[] Comparers =
    [
        ("ordinal", StringComparer.Ordinal),
        ("ordinal-ignore-case", StringComparer.OrdinalIgnoreCase),
        ("invariant", StringComparer.InvariantCulture),
        ("invariant-ignore-case", StringComparer.InvariantCultureIgnoreCase),
        ("reference", ReferenceEqualityComparer.Instance),
    ];

    /// <summary>
    /// A type's name in a save: its assembly-qualified name. A load matches the assembly by
    /// its simple name, so a save outlives a change of version.
    /// </summary>
    public static string TypeName(Type t) => t.AssemblyQualifiedName ?? t.FullName ?? t.Name;

    /// <summary>The type a save names; null when it no longer exists.</summary>
    public static Type? ResolveType(string name) => TypeCache.GetOrAdd(name, static n =>
    {
        try
        {
            return Type.GetType(n,
                asm => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asm.Name)
                       ?? Assembly.Load(asm.Name!),
                (asm, typeName, ignoreCase) => asm?.GetType(typeName, false, ignoreCase) ?? Type.GetType(typeName, false, ignoreCase),
                false);
        }
        catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException
            or ArgumentException or TypeLoadException)
        {
            return null;
        }
    });

    /// <summary>
    /// Types whose values a save leaves out: the host's connections and output, threads, tasks,
    /// reflection handles, pointers, and anything holding an operating-system resource. The
    /// world's services are never skipped: they are saved by name.
    /// </summary>
    public static bool IsSkipped(Type t)
    {
        if (t.IsPointer || t.IsByRef) return true;
        if (IsService(t)) return false;
        return typeof(IDisposable).IsAssignableFrom(t)
            || typeof(PlayerSession).IsAssignableFrom(t)
            || typeof(Net.IConnection).IsAssignableFrom(t)
            || typeof(MemberInfo).IsAssignableFrom(t)
            || typeof(Assembly).IsAssignableFrom(t)
            || typeof(Thread).IsAssignableFrom(t)
            || typeof(Task).IsAssignableFrom(t)
            || typeof(WeakReference).IsAssignableFrom(t)
            || t.IsGenericType && t.GetGenericTypeDefinition() is var d
               && (d == typeof(WeakReference<>) || d == typeof(ConditionalWeakTable<,>));
    }

    /// <summary>A generic collection of one item type that is saved as a plain array of its items.</summary>
    public static bool IsSequence(Type t) => t.IsGenericType && !t.IsArray && Sequences.Contains(t.GetGenericTypeDefinition());

    /// <summary>A class the compiler made: a lambda's closure or an iterator.</summary>
    public static bool IsCompilerGenerated(Type t) =>
        t.IsDefined(typeof(CompilerGeneratedAttribute), false) || t.Name.Contains('<');

    /// <summary>
    /// The instance fields a save holds for <paramref name="t"/>, public or not, base types first,
    /// each under its own name; a name a base type uses too is prefixed with the declaring type's
    /// name. Constants and statics are left out.
    /// </summary>
    public static IEnumerable<(string Key, FieldInfo Field)> Fields(Type t) => FieldCache.GetOrAdd(t, static type =>
    {
        var chain = new List<Type>();
        for (Type? b = type; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Add(b);
        chain.Reverse();
        var fields = new List<(string, FieldInfo)>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (Type b in chain)
            foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .Where(f => !f.IsLiteral).OrderBy(f => f.MetadataToken))
                fields.Add((used.Add(f.Name) ? f.Name : b.Name + "." + f.Name, f));
        return fields.ToArray();
    });

    /// <summary>The fields of <see cref="Fields"/> by their key.</summary>
    public static Dictionary<string, FieldInfo> FieldMap(Type t) =>
        FieldMapCache.GetOrAdd(t, static type => Fields(type).ToDictionary(x => x.Key, x => x.Field, StringComparer.Ordinal));

    /// <summary>The name a save records for a collection's comparer; null for the type's default or one it cannot name.</summary>
    public static string? ComparerName(object? comparer)
    {
        if (comparer is null) return null;
        foreach (var (name, known) in Comparers)
            if (ReferenceEquals(known, comparer) || known.Equals(comparer)) return name;
        return null;
    }

    /// <summary>The comparer a save names; null for none or a name not known.</summary>
    public static object? ComparerByName(string? name) =>
        name is null ? null : Comparers.FirstOrDefault(c => c.Name == name).Comparer;

    /// <summary>
    /// The name a service of the running world is saved under: the world itself, its resources,
    /// models, factories, area loader, script host and output, and each of its systems by type.
    /// Null for any other value.
    /// </summary>
    public static string? ServiceName(object v) => v switch
    {
        World => "world",
        ResMan => "resources",
        ModelCache => "models",
        CreatureFactory => "creatures",
        ItemFactory => "items",
        AreaLoader => "loader",
        ScriptHost => "scripts",
        IWorldOutput => "output",
        IWorldSystem system => "system:" + system.GetType().FullName,
        _ => null,
    };

    /// <summary>The service a save names, taken from <paramref name="world"/>; null when it has none.</summary>
    public static object? ResolveService(World world, string name) => name switch
    {
        "world" => world,
        "resources" => world.Resources,
        "models" => world.Models,
        "creatures" => world.Creatures,
        "items" => world.Items,
        "loader" => world.Loader,
        "scripts" => world.Scripts,
        "output" => world.Output,
        _ when name.StartsWith("system:", StringComparison.Ordinal) =>
            world.Systems.FirstOrDefault(s => s.GetType().FullName == name["system:".Length..]),
        _ => null,
    };

    static bool IsService(Type t) =>
        t == typeof(World) || t == typeof(ResMan) || t == typeof(ModelCache) || t == typeof(CreatureFactory)
        || t == typeof(ItemFactory) || t == typeof(AreaLoader) || t == typeof(ScriptHost)
        || typeof(IWorldOutput).IsAssignableFrom(t) || typeof(IWorldSystem).IsAssignableFrom(t);
}
