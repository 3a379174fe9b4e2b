using System.Collections;
using WelleDex.Game.Objects;

namespace WelleDex.Game.SaveGames;

/// <summary>
/// Snapshot serialisation of a single value apart from the world snapshot.
/// Built on the same <see cref="SnapshotWriter"/> and <see cref="SnapshotReader"/>
/// as the world snapshot.</summary>
public static class DetachedState
{
    /// <summary>One value's state as JSON, or null when the writer omits it.</summary>
    public static string? Write(World world, object value, Type declared)
    {
        var writer = new SnapshotWriter(world) { Detached = true };
        var node = writer.Write(value, declared, false);
        // An omitted value returns before FinishReferences, so no references are finished for it.
        if (node is null || SnapshotWriter.IsOmitted(node)) return null;
        writer.FinishReferences();
        return node.ToJsonString();
    }

    public static T? Read<T>(World world, string json,
        ICollection<string>? warnings = null) where T : class
    {
        System.Text.Json.Nodes.JsonNode root;
        try
        {
            // MaxDepth raises the nesting limit from System.Text.Json's default of 64 to 1024.
            root = System.Text.Json.Nodes.JsonNode.Parse(
                json, documentOptions: new() { MaxDepth = 1024 })!;
        }
        catch (System.Text.Json.JsonException e)
        {
            // With no warnings collection the message is lost, and the caller sees only null.
            warnings?.Add(e.Message);
            return null;
        }
        // References resolve against the world's live objects by their IDs.
        var reader = new SnapshotReader(world, new LiveObjects(world));
        T? value;
        try { value = reader.Read<T>(root, null); }
        // An unreadable declared type, or an object that no longer has the shape
        // its declaring class requires, is as bad as malformed JSON: reported,
        // not returned, and not a crash. Any other exception is a genuine bug and escapes.
        catch (Exception e) when (e is InvalidOperationException or FormatException
            or InvalidCastException or ArgumentException or KeyNotFoundException)
        {
            warnings?.Add(e.Message);
            return null;
        }
        // The reader's own warnings are passed on only when reading succeeded.
        if (warnings is not null)
            foreach (var w in reader.Warnings) warnings.Add(w);
        return value;
    }

    /// <summary>
    /// The world's objects keyed by their identifiers, resolved through <see cref="World.Get"/>.
    /// </summary>
    private sealed class LiveObjects(World world)
        : IReadOnlyDictionary<string, GameObject>
    {
        /// <summary>
        /// NumberStyles.None accepts decimal digits only. "42" finds object 42, while " 42", "+42"
        /// or anything above uint.MaxValue finds nothing. An ID for which world.Get returns null
        /// also counts as absent.
        /// </summary>
        public bool TryGetValue(string key, out GameObject value) =>
            (value = uint.TryParse(key,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id)
                ? world.Get(id)! : null!) is not null;

        public GameObject this[string key] => TryGetValue(key, out var value)
            ? value : throw new KeyNotFoundException(key);
        public bool ContainsKey(string key) => TryGetValue(key, out _);
        public IEnumerable<string> Keys =>
            world.AllObjects.Select(o => o.Id
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        public IEnumerable<GameObject> Values => world.AllObjects;
        /// <summary>
        /// Each call walks all the world's objects.
        /// </summary>
        public int Count => world.AllObjects.Count();
        public IEnumerator<KeyValuePair<string, GameObject>> GetEnumerator() =>
            world.AllObjects.Select(o => new KeyValuePair<string, GameObject>(
                o.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), o))
                .GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
