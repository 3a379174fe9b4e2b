using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Turns resource, talk-table and party-bar messages bound for a client into
/// notifications; talk-table overrides also update the bridge's own text.
/// Any other message is left to the caller.
/// </summary>
internal static class NwnResourceOverrides
{
    /// <summary>
    /// Resource type number that gets the texture notification instead of the generic one.
    /// </summary>
    private const short TextureType = 2001;

    /// <summary>
    /// Returns true when the message was turned into notifications; false leaves it unhandled, with
    /// nothing emitted.
    /// </summary>
    public static bool ToClient(NwnMessage message, uint player, INwnBridgeData data,
        Action<byte[]> emit)
    {
        switch (message)
        {
            case ResmanMessages.ResmanOverride o:
                // Only a Store carries a replacement name; every other action sends an empty "new"
                // or "to".
                var ns = o.Action == ResmanMessages.ResmanOverrideAction.Store ? o.NewName : "";
                // Textures get their own notification; every other type goes
                // out as a generic resman override.
                if (o.Restype == TextureType)
                    Notify("texture-override", new JsonObject { ["old"] = o.Name, ["new"] = ns });
                else
                    Notify("nwnx-player", new JsonObject
                    {
                        ["op"] = "resman-override", ["type"] = (int)o.Restype,
                        ["from"] = o.Name, ["to"] = ns,
                    });
                break;
            case ResmanMessages.ResmanTlkOverride o:
                SetPlayerText(o.Strref, o.Value);
                break;
            case ResmanMessages.ResmanTlkOverrideList o:
                // Entries apply in list order, one notice each, so a repeated strref ends on its
                // last text.
                foreach (var (strRef, text) in o.Overrides)
                    SetPlayerText(strRef, text);
                break;
            case GuiPartyBarMessages.GuiPartyBarPanelButtonFlash o:
                Notify("panel-flash", new JsonObject { ["button"] = (int)o.Button, ["flash"] = o.EnableFlash });
                break;
            default:
                return false;
        }
        return true;

        void Notify(string kind, JsonObject json) => emit(new NotifyMessage
            { Kind = kind, Subject = player, Json = json.ToJsonString() }.Write());

        void SetPlayerText(uint strRef, string text)
        {
            // Bridge text changes before the notice goes out, so anything reacting to the notice
            // already reads the new text.
            data.SetText(strRef, text);
            Notify("tlk-override", new JsonObject { ["strref"] = (int)strRef, ["text"] = text });
        }
    }
}
