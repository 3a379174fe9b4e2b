using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>Client-side chat notices — "you found a studded leather armor", "you gained 24 gold", "locked",
/// "needs key". They carry a StrRef, so the bridge sends the resolved text instead of re-sending the ref.</summary>
public static class NwnFeedback
{
    const uint ItemReceived = 10468, ItemLost = 10469, GoldGained = 62489, GoldLost = 62490;
    const uint Locked = 8296, KeyNeeded = 7944;

    public static void ToClient(ClientSideMessageFeedback message, INwnBridgeData data, Action<byte[]> emit)
    {
        // An item with no name falls back to the Name StrRef in the baseitems 2DA. It gets an
        // empty name when that cell is not a number.
        var text = message.Payload.Value switch
        {
            FeedbackItemReceived r => Fmt(ItemReceived, ItemName(r.Item, data)),
            FeedbackItemLost l => Fmt(ItemLost, ItemName(l.Item, data)),
            FeedbackItemGoldGained g => Fmt(GoldGained, g.GoldAmount.ToString()),
            FeedbackItemGoldLost g => Fmt(GoldLost, g.GoldAmount.ToString()),
            FeedbackObjectLocked => Fmt(Locked),
            FeedbackObjectSpecialKey => Fmt(KeyNeeded),
            FeedbackSendMessageToPc m => m.Message,
            FeedbackSendMessageToPcStrref m => Fmt((uint)m.Strref),
            _ => null,
        };
        // Unknown payloads, an empty literal message or a StrRef that resolves to empty text send
        // nothing.
        if (!string.IsNullOrEmpty(text))
            emit(new ChatMessage { Channel = ChatChannel.Server, Text = text }.Write());

        // Every notice is read with gender 0. Notices without a value pass an empty string, so a
        // stray placeholder is removed.
        string Fmt(uint strRef, string custom = "") =>
            // The message's own placeholder is the only thing carrying the item or amount.
            data.Text(strRef, 0).Replace("<CUSTOM0>", custom);
    }

    // The item's name is usually literal text on the wire, but NwnLocString can also hold a StrRef.
    static string ItemName(ItemData item, INwnBridgeData data) => item.Name?.Value switch
        {
            NwnLocString { IsStrRef: true } s => data.Text(s.StrRef, s.Gender),
            NwnLocString s => s.Text,
            string s => s,
            _ => item.BaseItemId is { } id && uint.TryParse(data.TwoDA("baseitems", (int)id, "Name"), out var strRef)
                ? data.Text(strRef, 0)
                : "",
        };
}
