/*
 * Turns a quickbar slot into a Godot dictionary drag payload and back. Each kind writes its own
 * keys in ToDrag, and FromDrag reads the same keys, so a slot survives a drag round trip. FromDrag
 * also accepts an inventory item drag object, which gives an item slot with only an id and name.
 * Clone gives a shallow copy for editing.
 */
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;

namespace WelleDex.Client.UI;

/// <summary>One quickbar slot as the player placed it: ability kind + id + the
/// identity it was dragged from, with its drag payload form.</summary>
public sealed class BarSlot : QuickbarSlot
{
    /// <summary>A copy for an edit.</summary>
    public BarSlot Clone() => (BarSlot)MemberwiseClone();

    /// <summary>
    /// Item ids are cast to long before they go into the Variant dictionary; FromDrag casts them
    /// back to uint.
    /// </summary>
    public Godot.Collections.Dictionary ToDrag()
    {
        var d = new Godot.Collections.Dictionary { ["kind"] = Kind };
        switch (Kind)
        {
            case "spell": d["spell"] = Id; d["class"] = Class; d["meta"] = Meta; break;
            case "item": d["item"] = (long)Item; d["prop"] = Prop;
                d["name"] = Name; d["paired"] = Paired; d["secondaryItem"] = (long)SecondaryItem;
                d["itemKey"] = ItemKey; d["itemPowerKey"] = ItemPowerKey;
                d["itemIcons"] = ItemIcons; d["itemHasPower"] = ItemHasPower; break;
            case "feat": d["feat"] = Id; d["sub"] = Sub; break;
            case "skill": d["skill"] = Id; d["sub"] = Sub; break;
            case "mode": d["mode"] = Id; break;
            case "emote": d["anim"] = Arg; d["name"] = Name; break;
            case "command": d["command"] = Arg; break;
            case "macro": d["label"] = Name; d["text"] = Text; break;
        }
        return d;
    }

    public static BarSlot? FromDrag(Variant data)
    {
        // An inventory item drag carries only the item's id and name, so no power or key facts are
        // set here.
        if (data.VariantType == Variant.Type.Object && ItemDragging.From(data) is { } itemDrag)
            return new BarSlot { Kind = "item", Item = itemDrag.Item.Id, Name = itemDrag.Item.Name };
        if (data.VariantType != Variant.Type.Dictionary) return null;
        var d = data.AsGodotDictionary();
        if (!d.ContainsKey("kind")) return null;
        var kind = Str("kind");
        var s = new BarSlot { Kind = kind };
        switch (kind)
        {
            // A missing meta defaults to 255, which SpellUses reads as the unmodified base spell
            // only.
            case "spell": s.Id = Int("spell", -1); s.Class = Int("class", -1); s.Meta = Int("meta", 255); break;
            case "item": s.Item = d.ContainsKey("item") ? (uint)d["item"].AsInt64() : 0;
                s.Prop = Int("prop", -1); s.Name = Str("name");
                s.Paired = d.ContainsKey("paired") && d["paired"].AsBool();
                s.SecondaryItem = d.ContainsKey("secondaryItem") ? (uint)d["secondaryItem"].AsInt64() : 0;
                s.ItemKey = Str("itemKey"); s.ItemPowerKey = Str("itemPowerKey");
                s.ItemHasPower = d.ContainsKey("itemHasPower") && d["itemHasPower"].AsBool();
                s.ItemIcons = d.ContainsKey("itemIcons") ? d["itemIcons"].AsStringArray() : []; break;
            case "feat": s.Id = Int("feat", -1); s.Sub = Int("sub", 0); break;
            case "skill": s.Id = Int("skill", -1); s.Sub = Int("sub", 0); break;
            case "mode": s.Id = Int("mode", -1); break;
            case "emote": s.Arg = Str("anim"); s.Name = Str("name"); break;
            case "command": s.Arg = Str("command"); break;
            case "macro": s.Name = Str("label"); s.Text = Str("text"); break;
            // An unknown kind yields no slot rather than an empty one.
            default: return null;
        }
        // An item slot needs an item id or a keyed power, unless it is a pairing.
        if (s.Kind == "item" && !s.Paired &&
            !(s.Item != 0 || (s.ItemHasPower && s.ItemKey.Length > 0)))
            return null;
        // Item slots have already passed the check above; every other kind is kept only with a
        // non-negative Id or a non-empty Arg, so a spell payload without "spell" (Id -1) is
        // dropped.
        return s.Kind == "item" || s.Id >= 0 || s.Arg.Length > 0 ? s : null;

        // Accepts whole numbers, floats truncated toward zero (3.9 gives 3) and numeric strings
        // ("12" gives 12); anything else, or a missing key, gives the fallback.
        int Int(string k, int fallback = 0) => d.ContainsKey(k)
            ? d[k].VariantType == Variant.Type.Int ? (int)d[k].AsInt64()
            : d[k].VariantType == Variant.Type.Float ? (int)d[k].AsDouble()
            : d[k].VariantType == Variant.Type.String && int.TryParse(d[k].AsString(), out var v) ? v : fallback
            : fallback;
        string Str(string k) => d.ContainsKey(k) ? d[k].AsString() : "";
    }
}
