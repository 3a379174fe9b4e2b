/*
 * Translates NUI window traffic between server wire messages and page notifications. ToClient
 * matches four NUI message types and turns each into a NotifyMessage whose Kind names the event
 * and whose Json holds the message's fields, then writes it and hands the bytes to emit.
 * FromClient does the reverse for two page kinds, building single-entry server messages from a
 * JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Maps NUI window messages between the server's wire messages and the page's notifications, in both directions.
/// Fields are the server's names; the page normalizes.
/// </summary>
public static class NwnNui {
    /// <summary>
    /// Server → client. Returns false for every other kind, which passes through unchanged.
    /// </summary>
    public static bool ToClient(NwnMessage message, Action<byte[]> emit) {
        switch (message) {
            case NuiMessages.NuiCreateWindow m:
                Notify("nui-open", new JsonObject {
                    ["token"] = m.Token, ["id"] = m.WindowId, ["resref"] = m.Resref, ["window"] = Parse(m.Data),
                }, emit);
                return true;
            case NuiMessages.NuiDestroyWindow m: Notify("nui-close", new JsonObject { ["token"] = m.Token }, emit); return true;
            // A bind batch becomes one nui-bind notification per entry, so the page never receives
            // a list.
            case NuiMessages.NuiBinds m: foreach (NuiMessages.NuiBindEntry e in m.Binds) Notify("nui-bind", new JsonObject {
                ["token"] = e.Token, ["bind"] = e.Bind, ["value"] = Parse(e.Value),
            }, emit); return true;
            case NuiMessages.NuiSetLayout m: Notify("nui-group", new JsonObject { ["token"] = m.Token, ["element"] = m.Element, ["layout"] = Parse(m.Data) }, emit); return true;
            default: return false;
        }
    }

    /// <summary>Client → server, or null for pass-through kinds (send them as their own opcodes).</summary>
    public static NwnMessage? FromClient(string kind, string json) {
        // Any other kind returns null here before the JSON is parsed.
        if (kind is not ("nui-event" or "nui-bind")) return null;
        // A JSON array or the text null gives an empty object, so every field takes its fallback:
        // token 0, index -1, strings "".
        JsonObject d = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        if (kind == "nui-bind") return new NuiMessages.NuiClientBinds { Binds = [new() {
            Token = Int("token", 0, d), Bind = Str("bind", d),
            Value = d["value"]?.ToJsonString() ?? "null", ArrayIndex = Int("index", -1, d),
        }] };
        return new NuiMessages.NuiEvents { Events = [new() {
            Token = Int("token", 0, d), Event = Str("type", d), Element = Str("element", d),
            ArrayIndex = Int("index", -1, d), Payload = d["payload"]?.ToJsonString() ?? "null",
        }] };
    }

    /// <summary>
    /// Empty or malformed JSON becomes a null node, so the page gets JSON null instead of the call
    /// failing.
    /// </summary>
    private static JsonNode? Parse(string json) {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonNode.Parse(json); } catch (JsonException) { return null; }
    }
    private static void Notify(string kind, JsonObject json, Action<byte[]> emit) => emit(new NotifyMessage { Kind = kind, Json = json.ToJsonString() }.Write());
    /// <summary>
    /// A present value that isn't an int, such as the string "3", also yields the fallback.
    /// </summary>
    private static int Int(string key, int fallback, JsonObject d) => d[key] is JsonValue { } v && v.TryGetValue(out int i) ? i : fallback;
    private static string Str(string key, JsonObject d) => d[key] is JsonValue { } v && v.TryGetValue(out string? s) ? s : "";
}
