/*
 * Carries GUI state both ways: ToClient turns server button-disable and other-player panel
 * messages into "gui-disable" and "gui-panel" notify frames through Send, returning false for any
 * other message so the caller can try other handlers. FromClient turns a "gui-event" JSON frame
 * into a GuiEventNotify, with missing or malformed fields falling back to defaults.
 */
using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.GuiEventMessages;
using static WelleDex.Net.Nwn.Messages.PopupGuiPanelMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>Server-driven UI state. The server enables and disables GUI buttons (<c>GuiEventDisable</c>) and
/// opens panels (<c>PopupGUIPanel</c>) per client, and a client only acts when it hears about it.</summary>
public static class NwnGuiEvents
{
    static void Send(string kind, JsonObject json, Action<byte[]> emit) => emit(new NotifyMessage
    {
        Kind = kind,
        Json = json.ToJsonString(),
    }.Write());

    // Server → client.
    public static bool ToClient(NwnMessage message, Action<byte[]> emit)
    {
        switch (message)
        {
            case GuiEventDisable d:
                Send("gui-disable", new JsonObject { ["panel"] = (int)d.GuiElement, ["disabled"] = d.Disable, ["target"] = d.GuiEventObject }, emit);
                return true;
            case PopUpGUIPanelPopUpOtherPlayerPanel p:
                Send("gui-panel", new JsonObject { ["panel"] = p.GuiPanel }, emit);
                return true;
        }
        return false;
    }

    // Client → server.
    public static NwnMessage? FromClient(string kind, string json)
    {
        if (kind != "gui-event") return null;
        var d = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        // A missing, non-integer, zero, negative or over-range object id all become 0x7F000000.
        uint obj = d["object"] is JsonValue v && v.TryGetValue(out long o) && o is > 0 and <= uint.MaxValue ? (uint)o : 0x7F000000u;
        (float x, float y, float z) vec = d["vector"] switch
        {
            JsonArray a when a.Count >= 3 => (F(a[0]), F(a[1]), F(a[2])),
            JsonObject o2 => (F(o2["x"]), F(o2["y"]), F(o2["z"])),
            _ => (0, 0, 0),
        };
        // The ushort casts keep only the low 16 bits, so a type of 70000 arrives as 4464.
        return new GuiEventNotify { GuiEvent = (ushort)Long("type"), GuiEventInteger = (ushort)Long("integer"), GuiEventObject = obj, GuiEventPosition = vec };

        long Long(string key) => d[key] is JsonValue jv && jv.TryGetValue(out long l) ? l : 0;
    }

    /// <summary>
    /// Any coordinate that is absent or not numeric reads as 0; an array shorter than three gives
    /// (0, 0, 0).
    /// </summary>
    static float F(JsonNode? n) => n is JsonValue v && v.TryGetValue(out float f) ? f : 0;
}
