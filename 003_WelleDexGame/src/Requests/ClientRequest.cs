using System.Numerics;
using System.Reflection;
using System.Text.Json;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

/// <summary>
/// Discovery binds the marked static method as Action&lt;Request&gt;. Any other signature makes
/// CreateDelegate throw.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ClientRequestAttribute : Attribute
{
    public ClientRequestAttribute(string kind) => Kind = kind;
    public string Kind { get; }
}

/// <summary>One inbound <c>client-*</c> request: who sent it, what, and the
/// JSON payload.</summary>
public sealed class Request
{
    public required World World;
    public required Creature Player;
    public required string Kind;
    public required JsonElement Data;

    /// <summary>
    /// Int, Float, Id and Str give their fallback when the payload is not an object or the key is
    /// missing. A fractional number such as 3.5 also gives the Int fallback.
    /// </summary>
    public int Int(string name, int fallback = 0) =>
        Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : fallback;
    public float Float(string name, float fallback = 0) =>
        Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v) && v.TryGetSingle(out var n) ? n : fallback;
    public string Str(string name) =>
        Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    public bool Bool(string name) =>
        Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    public JsonElement? Element(string name) =>
        Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v) ? v : null;
    /// <summary>
    /// A missing, negative or out-of-range id becomes GameObject.InvalidId.
    /// </summary>
    public uint Id(string name) =>
        Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v) && v.TryGetUInt32(out var n) ? n : GameObject.InvalidId;
    public T? Obj<T>(string name) where T : GameObject => World.Get(Id(name)) as T;
    /// <summary>
    /// Fewer than three elements give Vector3.Zero; elements beyond the third are ignored.
    /// </summary>
    public Vector3 Vec(string name) =>
        Element(name) is { ValueKind: JsonValueKind.Array } v && v.GetArrayLength() >= 3
            ? new(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()) : Vector3.Zero;

    /// <summary>Inventory is private: only the caller's own items are reachable.</summary>
    public bool Owns(Item item) => World.Inventory.Owner(item) == Player;
}

/// <summary>
/// Clients send these as plain JSON over the <c>client-*</c> verbs; each one
/// names an intent, not a mechanism.
/// <para>
/// Handlers are discovered by attribute rather than listed anywhere: adding a
/// request means writing one method and nothing else.
/// </para>
/// </summary>
public static class ClientRequests
{
    private static Dictionary<string, Action<Request>> Discover()
    {
        var map = new Dictionary<string, Action<Request>>(StringComparer.Ordinal);
        foreach (var type in typeof(ClientRequests).Assembly.GetTypes())
        foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attr = method.GetCustomAttribute<ClientRequestAttribute>();
            if (attr == null) continue;
            // A duplicate kind throws during static initialisation. Every later use of
            // ClientRequests then fails with TypeInitializationException rather than picking one
            // handler.
            if (map.ContainsKey(attr.Kind)) throw new InvalidOperationException($"Client request '{attr.Kind}' is handled twice ({type.Name}.{method.Name})");
            map[attr.Kind] = method.CreateDelegate<Action<Request>>();
        }
        return map;
    }

    private static readonly Dictionary<string, Action<Request>> Handlers = Discover();

    public static IEnumerable<string> Kinds => Handlers.Keys;

    /// <summary>False if no handler is registered. A handler that throws on a
    /// malformed payload is reported and otherwise ignored: a bad request can
    /// neither crash the engine nor disconnect the client.</summary>
    public static bool Handle(World world, Creature player, string kind, string json)
    {
        if (!Handlers.TryGetValue(kind, out var handler)) return false;
        JsonElement data;
        // An empty body gives a default element with kind Undefined, which every accessor treats
        // as absent. Unparseable JSON returns false without calling the handler.
        try { data = json.Length == 0 ? default : JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { return false; }
        try { handler(new Request { World = world, Player = player, Kind = kind, Data = data }); return true; }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or FormatException or IndexOutOfRangeException)
        {
            // With no script host, the failure is dropped without a log line.
            world.Scripts?.Log($"[request] {kind} from {player.Name}: {e.Message}");
            return false;
        }
    }
}
