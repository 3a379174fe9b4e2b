using System.Text.Json;
using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.GuiInfoPopupMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>Examine / info popup. The client asks to see a creature/placeable/door (<c>inputexamine</c>); the
/// server replies with a <c>guiinfopopupexamine*</c> carrying the description. The TLK/2DA-dependent parts — names
/// and descriptions are Strrefs, and a creature's portrait is a 2DA index — get resolved against the game data
/// here.</summary>
public static class NwnExamine
{
    /// <summary>
    /// Returns null, sending nothing, for another kind, or for an id that is missing or not a whole
    /// uint, such as -1 or 2.5. Malformed JSON throws from JsonNode.Parse.
    /// </summary>
    public static NwnMessage? FromClient(string kind, string json)
    {
        if (kind != "examine") return null;
        var o = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        if (o["object"] is not JsonValue v || !v.TryGetValue(out uint target)) return null;
        // The client's own "nothing here" id has nothing to describe.
        if (target is 0 or 0x7F000000u) return null;
        return new InputExamine { Target = target };
    }

    /// <summary>
    /// Emits exactly one examine notification and returns true for the three examine popups. For
    /// any other message it emits nothing and returns false.
    /// </summary>
    public static bool ToClient(NwnMessage message, NwnWorldMirror world, INwnBridgeData data, Action<byte[]> emit)
    {
        switch (message)
        {
            // A portrait index goes through NwnWorldMirror.PortraitResRef. With no index the raw
            // resref is lowercased, and an absent one becomes empty.
            case GuiInfoPopupExamineCreatureData c:
                // The name the message carried, else the mirrored one.
                Send(c.Creature, "creature",
                    c.Name?.Value is DisplayCreatureName n ? n.Name : world.NameOf(c.Creature),
                    Text(c.Description),
                    c.PortraitId is { } portraitId
                        ? NwnWorldMirror.PortraitResRef(data, portraitId, c.PortraitResref)
                        : (c.PortraitResref ?? "").ToLowerInvariant());
                return true;
            // Placeables and doors always use the mirrored name and send no portrait.
            case GuiInfoPopupExaminePlaceableData p: Send(p.Placeable, "placeable", world.NameOf(p.Placeable), Text(p.Description), ""); return true;
            case GuiInfoPopupExamineDoorData d: Send(d.Door, "door", world.NameOf(d.Door), Text(d.Description), ""); return true;
        }
        return false;

        // Strref, or literal text.
        string Text(NwnTagged? d) => d?.Value switch
        {
            LocDescription l => l.Text.IsStrRef ? data.Text(l.Text.StrRef, l.Text.Gender) : l.Text.Text,
            StringDescription s => s.Text,
            _ => "",
        };

        // Every examine notification has the same keys. Icon, properties, subtitle and info are
        // always empty or null, and identified is always true.
        void Send(uint id, string kind, string name, string description, string portrait)
        {
            emit(new NotifyMessage
            {
                Kind = "examine",
                Subject = id,
                Json = new JsonObject
                {
                    ["object"] = id,
                    ["kind"] = kind,
                    ["name"] = name,
                    ["description"] = description,
                    ["portrait"] = portrait,
                    ["icon"] = new JsonArray(),
                    ["properties"] = new JsonArray(),
                    ["subtitle"] = "",
                    ["info"] = null,
                    ["identified"] = true,
                }.ToJsonString(),
            }.Write());
        }
    }
}
