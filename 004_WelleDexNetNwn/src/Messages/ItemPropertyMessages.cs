/*
 * Defines the wire layout of the Major 24 item-property group: five server-to-client messages,
 * Minors 1 to 5, each starting with the item's object id and then its own body. The nested structs
 * ItemPropertyEntry, ItemUsesLeft, DisplayItemName and OriginalItemName implement INwnStruct and
 * are reached only through ReadStruct and WriteStruct inside those messages. Every Read consumes
 * fields in exactly the order its Write emits them, so the two methods of a type must change
 * together. ItemUsesLeft packs up to eight optional use counts behind a presence bitmask, and the
 * name update picks one of two name structs by a leading tag.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

// Item-property messages (Major 24).

public static class ItemPropertyMessages
{
    /// <summary>
    /// One property record, three words then one byte in fixed order, with no count or tag of its
    /// own; the list that holds it in ItemPropertyUpdateProps supplies the count.
    /// </summary>
    public sealed class ItemPropertyEntry : INwnStruct
    {
        [NwnField("name")]
        public ushort Name { get; set; }

        [NwnField("subtype")]
        public ushort Subtype { get; set; }

        [NwnField("cost_table_value")]
        public ushort CostTableValue { get; set; }

        [NwnField("param1")]
        public byte Param1 { get; set; }

        public void Read(NwnReader r)
        {
            Name = r.ReadWord();
            Subtype = r.ReadWord();
            CostTableValue = r.ReadWord();
            Param1 = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Name);
            w.WriteWord(Subtype);
            w.WriteWord(CostTableValue);
            w.WriteByte(Param1);
        }
    }

    /// <summary>
    /// Holds eight optional use slots; on the wire a mask says which slots are present, and only
    /// the present ones carry a byte.
    /// </summary>
    public sealed class ItemUsesLeft : INwnStruct
    {
        /// <summary>
        /// Sets the slot count on both sides; after Read, Uses always has exactly this many
        /// entries, nulls included.
        /// </summary>
        private const int Count = 8;

        [NwnField("useable_properties")]
        public byte UseableProperties { get; set; }

        [NwnField("uses")]
        public List<byte?> Uses { get; set; } = new();

        public void Read(NwnReader r)
        {
            UseableProperties = r.ReadByte();
            // Bit i of the mask marks slot i as present, for example a mask of 5 (binary 101)
            // means slots 0 and 2 carry bytes.
            ulong bits = (ulong)r.ReadInteger(NwnWireType.Byte);
            var list = new List<byte?>(Math.Max(0, Count));
            for (var i = 0; i < Count; i++)
            {
                // An absent slot consumes nothing from the stream, so present bytes follow one
                // another in slot order with no gaps.
                if (i >= 64 || ((bits >> i) & 1UL) == 0)
                {
                    list.Add(null);
                    continue;
                }
                list.Add(r.ReadByte());
            }
            Uses = list;
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(UseableProperties);
            ulong bits = 0;
            // Only the first Count entries are encoded: entries past eight are dropped, and a
            // shorter list leaves the remaining bits clear. For example Uses = [5, null, 7] gives
            // bits = 5.
            for (var i = 0; i < Count && i < Uses.Count && i < 64; i++)
            {
                if (Uses[i].HasValue)
                    bits |= (ulong)1 << i;
            }
            // The mask goes out before any use bytes, the same order Read expects.
            w.WriteInteger(NwnWireType.Byte, (long)bits);
            // Writes only the present values, so [5, null, 7] emits the mask 5 followed by bytes 5
            // and 7, and reading that back gives [5, null, 7, null, null, null, null, null].
            for (var i = 0; i < Count && i < Uses.Count; i++)
            {
                if (!Uses[i].HasValue)
                    continue;
                w.WriteByte(Uses[i]!.Value);
            }
        }
    }

    public sealed class OriginalItemName : INwnStruct
    {
        [NwnField("name")]
        public NwnLocString Name { get; set; }

        public void Read(NwnReader r) => Name = r.ReadLocString();

        public void Write(NwnWriter w) => w.WriteLocString(Name);
    }

    public sealed class DisplayItemName : INwnStruct
    {
        [NwnField("name")]
        public string Name { get; set; } = "";

        public void Read(NwnReader r) => Name = r.ReadString();

        public void Write(NwnWriter w) => w.WriteString(Name);
    }

    /// <summary>
    /// Sends only the use counts for one item, reusing the ItemUsesLeft layout that also ends
    /// ItemPropertyUpdateProps.
    /// </summary>
    public sealed class ItemPropertyUpdateUses : NwnMessage
    {
        public const byte MajorId = 24, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")]
        public uint Item { get; set; }

        [NwnField("uses_left")]
        public ItemUsesLeft UsesLeft { get; set; } = new();

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            UsesLeft = r.ReadStruct<ItemUsesLeft>();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteStruct(UsesLeft);
        }
    }

    public sealed class ItemPropertyUpdateProps : NwnMessage
    {
        public const byte MajorId = 24, MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")]
        public uint Item { get; set; }

        [NwnField("properties")]
        public List<ItemPropertyEntry> Properties { get; set; } = new();

        [NwnField("uses_left")]
        public ItemUsesLeft UsesLeft { get; set; } = new();

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            // The property count is a Byte-typed integer; Math.Max keeps a negative value from
            // reaching the list constructor, and such a count leaves the loop without running.
            int count = (int)r.ReadInteger(NwnWireType.Byte);
            var list = new List<ItemPropertyEntry>(Math.Max(0, count));
            for (var i = 0; i < count; i++)
                list.Add(r.ReadStruct<ItemPropertyEntry>());
            Properties = list;
            // The use counts follow right after the last property entry, with no separator between
            // them.
            UsesLeft = r.ReadStruct<ItemUsesLeft>();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            // The count written must equal the number of entries written next, because Read trusts
            // it to know where the entries stop and ItemUsesLeft begins.
            w.WriteInteger(NwnWireType.Byte, Properties.Count);
            foreach (var p in Properties)
                w.WriteStruct(p);
            w.WriteStruct(UsesLeft);
        }
    }

    public sealed class ItemPropertyUpdateName : NwnMessage
    {
        public const byte MajorId = 24, MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")]
        public uint Item { get; set; }

        /// <summary>
        /// Holds either a DisplayItemName (plain string) with tag 0 or an OriginalItemName
        /// (localized string) with tag 1.
        /// </summary>
        [NwnField("name")]
        public NwnTagged? Name { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            // Any tag other than 0 or 1 makes Read throw NwnWireException, so no partial Name is
            // set.
            long tag = r.ReadInteger(NwnWireType.Bool);
            Name = tag switch
            {
                0 => new NwnTagged(tag, r.ReadStruct<DisplayItemName>()),
                1 => new NwnTagged(tag, r.ReadStruct<OriginalItemName>()),
                _ => throw new NwnWireException($"name: unknown variant {tag}"),
            };
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            // Name must be set before writing; a null Name throws here, before anything for the
            // name reaches the writer.
            long tag = Name!.Tag;
            w.WriteInteger(NwnWireType.Bool, tag);
            // Name.Value is cast to the struct that matches the tag, so tag and value type have to
            // agree.
            switch (tag)
            {
                case 0:
                    w.WriteStruct((DisplayItemName)Name.Value);
                    break;
                case 1:
                    w.WriteStruct((OriginalItemName)Name.Value);
                    break;
                default:
                    throw new NwnWireException($"name: unknown variant {tag}");
            }
        }
    }

    public sealed class ItemPropertyUpdateHidden : NwnMessage
    {
        public const byte MajorId = 24, MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")]
        public uint Item { get; set; }

        [NwnField("hidden")]
        public bool Hidden { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            Hidden = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteBool(Hidden);
        }
    }

    public sealed class ItemPropertyUpdateTextBubbleOverride : NwnMessage
    {
        public const byte MajorId = 24, MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")]
        public uint Item { get; set; }

        [NwnField("text_bubble_type")]
        public int TextBubbleType { get; set; }

        [NwnField("text_bubble_text")]
        public string TextBubbleText { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            // The bubble type is read as a signed int, so negative values survive the round trip.
            TextBubbleType = r.ReadInt();
            TextBubbleText = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteInt(TextBubbleType);
            w.WriteString(TextBubbleText);
        }
    }
}
