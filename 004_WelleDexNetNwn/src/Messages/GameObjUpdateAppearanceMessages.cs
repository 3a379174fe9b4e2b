/*
 * Defines the binary layout of creature appearance updates and of the item appearance data they
 * carry. Each struct's Read takes fields from an NwnReader in exactly the order its Write sends
 * them to an NwnWriter, so the two must always change together. Nested structs go through
 * ReadStruct and WriteStruct, and a choice between layouts is kept as an NwnTagged value whose tag
 * picks the concrete class. The creature update reads a flags word first, then only the fields
 * whose flag values are set, in a fixed order that differs from bit order. Item model layout comes
 * from a baseitems table lookup through the reader's or writer's Context, so both sides need that
 * context available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class GameObjUpdateAppearanceMessages
{
    /// <summary>
    /// Number of armor part slots. It sizes the part lists in CreaturePartInfo and ArmorModel, and
    /// CreaturePartInfo.Write rejects a list of any other length.
    /// </summary>
    public const int ArmorPartCount = 19;

    /// <summary>
    /// Bit values for the creature update's flags word; each bit gates one optional field in
    /// GameObjUpdateObjListAppearanceCreature, which passes these same numbers as literals to
    /// NwnCond.Flag instead of naming the members. All is 65535, the sixteen low bits, which
    /// includes 32768, a bit no named member uses.
    /// </summary>
    public enum UpdateCreatureAppearanceFlags : long
    {
        Race = 0x0000L + 1,
        Phenotype = 0x0000L + 2,
        Gender = 0x0000L + 4,
        SkinColor = 0x0000L + 8,
        HairColor = 0x0000L + 16,
        Tattoo1 = 0x0000L + 32,
        Tattoo2 = 0x0000L + 64,
        HeadVariation = 0x0000L + 128,
        PartInfo = 0x0000L + 256,
        ItemInfo = 0x0000L + 512,
        Name = 0x0000L + 1024,
        TailVariation = 0x0000L + 2048,
        WingVariation = 0x0000L + 4096,
        Soundset = 0x0000L + 8192,
        WalkAnimation = 0x0000L + 16384,
        All = 0x0000L + 65535,
    }

    /// <summary>
    /// Creature body part list. Read always leaves ArmorPartCount entries in memory, but on the
    /// wire the list uses one of three encodings, picked by how many entries are nonzero.
    /// </summary>
    public sealed class CreaturePartInfo : INwnStruct
    {
        /// <summary>
        /// The default of nineteen zeros matches ArmorPartCount, so a fresh instance passes the
        /// length check in Write.
        /// </summary>
        [NwnField("parts")]
        public List<ushort> Parts { get; set; } = Enumerable.Repeat(0, 19).Select(x => (ushort)x).ToList();

        public void Read(NwnReader r)
        {
            // The first byte selects the encoding: 0 means every part is zero, 1 to 9 is a count
            // of sparse (id, value) pairs, and 10 or more means all nineteen values follow as
            // words.
            int variant = r.ReadByte();
            // Starting from nineteen zeros makes parts that a sparse list does not name read as
            // zero, instead of keeping values from an earlier Read.
            Parts = Enumerable.Repeat(0, ArmorPartCount).Select(x => (ushort)x).ToList();
            if (variant == 0)
            {
                return;
            }
            else if (variant < 10)
            {
                for (var slot = 0; slot < variant; slot++)
                {
                    int part_id = r.ReadByte();
                    ushort part_info = r.ReadWord();
                    // Ids of 19 or more still use up their three bytes but are dropped, and a
                    // repeated id keeps its last value. For example, variant 2 with pairs (3, 500)
                    // and (25, 7) sets Parts[3] to 500 and leaves the rest zero.
                    if (part_id < ArmorPartCount)
                    {
                        Parts[part_id] = part_info;
                    }
                }
            }
            else
            {
                // The variant byte's value matters here only in being 10 or more; exactly nineteen
                // words are read whatever it is.
                int last = ArmorPartCount;
                for (var part = 0; part < last; part++)
                {
                    Parts[part] = r.ReadWord();
                }
            }
        }

        public void Write(NwnWriter w)
        {
            // Sparse encoding relies on list indexes matching slot numbers, so any other list
            // length is refused before anything is written.
            if (Parts.Count != ArmorPartCount) throw new NwnWireException($"part list must have {ArmorPartCount} entries");
            // Pairs each nonzero value with its slot index. The count of these pairs picks the
            // encoding, mirroring the three branches in Read.
            List<(int, ushort)> mask = Parts.Select((v, i) => (i, v)).Where(p => p.Item2 != 0).ToList();
            if (mask.Count == 0)
            {
                w.WriteByte((byte)0);
            }
            else if (mask.Count < 10)
            {
                // One to nine nonzero parts cost three bytes each. For example, parts 2 and 5 set
                // gives the byte 2, then (2, value) and (5, value), seven bytes in all.
                w.WriteByte((byte)mask.Count);
                foreach ((var part_id, var part_info) in mask)
                {
                    w.WriteByte((byte)part_id);
                    w.WriteWord((ushort)part_info);
                }
            }
            else
            {
                // Ten or more nonzero parts use the full form. The marker written is 19, which
                // Read treats as the full form because it is at least 10, and 38 bytes of words
                // follow.
                w.WriteByte((byte)ArmorPartCount);
                foreach (var p in Parts) w.WriteWord(p);
            }
        }
    }

    /// <summary>
    /// Item model made of one part number, two bytes on the wire; used when the base item's
    /// ModelType is 0.
    /// </summary>
    public sealed class SimpleModel : INwnStruct
    {
        [NwnField("part1")]
        public ushort Part1 { get; set; }

        public void Read(NwnReader r)
        {
            Part1 = r.ReadWord();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Part1);
        }
    }

    /// <summary>
    /// Item model of three part words and a visual effect byte, seven bytes in all; used for
    /// ModelType 2.
    /// </summary>
    public sealed class CompositeModel : INwnStruct
    {
        [NwnField("part1")]
        public ushort Part1 { get; set; }
        [NwnField("part2")]
        public ushort Part2 { get; set; }
        [NwnField("part3")]
        public ushort Part3 { get; set; }
        [NwnField("vis_effect")]
        public byte VisEffect { get; set; }

        public void Read(NwnReader r)
        {
            Part1 = r.ReadWord();
            Part2 = r.ReadWord();
            Part3 = r.ReadWord();
            VisEffect = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Part1);
            w.WriteWord(Part2);
            w.WriteWord(Part3);
            w.WriteByte(VisEffect);
        }
    }

    /// <summary>
    /// Item model of one part word plus a six-byte palette; used for ModelType 1.
    /// </summary>
    public sealed class LayeredModel : INwnStruct
    {
        [NwnField("part1")]
        public ushort Part1 { get; set; }
        [NwnField("palette")]
        public List<byte> Palette { get; set; } = new();

        public void Read(NwnReader r)
        {
            Part1 = r.ReadWord();
            // The palette length is fixed at six and is not sent, so Read always takes exactly six
            // bytes after the part word.
            int n = 6;
            var _palette = new List<byte>(Math.Max(0, n));
            for (var i0 = 0; i0 < n; i0++)
            {
                byte _palette_elem = r.ReadByte();
                _palette.Add(_palette_elem);
            }
            Palette = _palette;
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Part1);
            // No count is written, so Palette must hold exactly six bytes or the reader falls out
            // of step with the stream.
            foreach (var e in Palette)
            {
                w.WriteByte(e);
            }
        }
    }

    /// <summary>
    /// Full armor model for ModelType 3: nineteen part words, a six-byte shared palette, then a
    /// six-byte palette for each of the nineteen parts. That makes 158 bytes in all, with no counts
    /// on the wire.
    /// </summary>
    public sealed class ArmorModel : INwnStruct
    {
        [NwnField("parts")]
        public List<ushort> Parts { get; set; } = new();
        [NwnField("palette")]
        public List<byte> Palette { get; set; } = new();
        [NwnField("palette_per_part")]
        public List<List<byte>> PalettePerPart { get; set; } = new();

        public void Read(NwnReader r)
        {
            int n = ArmorPartCount;
            var _parts = new List<ushort>(Math.Max(0, n));
            for (var i1 = 0; i1 < n; i1++)
            {
                ushort _parts_elem = r.ReadWord();
                _parts.Add(_parts_elem);
            }
            Parts = _parts;
            int n1 = 6;
            var _palette = new List<byte>(Math.Max(0, n1));
            for (var i0 = 0; i0 < n1; i0++)
            {
                byte _palette_elem = r.ReadByte();
                _palette.Add(_palette_elem);
            }
            Palette = _palette;
            // Per-part palettes come after the shared palette, one six-byte group per part, in
            // part order.
            int n2 = ArmorPartCount;
            var _palette_per_part = new List<List<byte>>(Math.Max(0, n2));
            for (var i2 = 0; i2 < n2; i2++)
            {
                int n3 = 6;
                var _palette_per_part_elem = new List<byte>(Math.Max(0, n3));
                for (var i1 = 0; i1 < n3; i1++)
                {
                    byte _palette_per_part_elem_elem = r.ReadByte();
                    _palette_per_part_elem.Add(_palette_per_part_elem_elem);
                }
                _palette_per_part.Add(_palette_per_part_elem);
            }
            PalettePerPart = _palette_per_part;
        }

        public void Write(NwnWriter w)
        {
            // Write relies on the list sizes: Parts needs 19 entries, Palette needs 6, and
            // PalettePerPart needs 19 lists of 6, or the stream will not read back.
            foreach (var e1 in Parts)
            {
                w.WriteWord(e1);
            }
            foreach (var e0 in Palette)
            {
                w.WriteByte(e0);
            }
            foreach (var e2 in PalettePerPart)
            {
                foreach (var e1 in e2)
                {
                    w.WriteByte(e1);
                }
            }
        }
    }

    /// <summary>
    /// Creature name as a pair of localized strings, first and last; selected by name tag 1 in the
    /// creature update.
    /// </summary>
    public sealed class OriginalCreatureName : INwnStruct
    {
        [NwnField("first")]
        public NwnLocString First { get; set; }
        [NwnField("last")]
        public NwnLocString Last { get; set; }

        public void Read(NwnReader r)
        {
            First = r.ReadLocString();
            Last = r.ReadLocString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteLocString(First);
            w.WriteLocString(Last);
        }
    }

    /// <summary>
    /// Creature name sent as one plain string; selected by name tag 0.
    /// </summary>
    public sealed class DisplayCreatureName : INwnStruct
    {
        [NwnField("name")]
        public string Name { get; set; } = "";

        public void Read(NwnReader r)
        {
            Name = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteString(Name);
        }
    }

    /// <summary>
    /// Item name as a localized string; selected by name tag 1 in ItemAppearanceAndProps.
    /// </summary>
    public sealed class OriginalItemName : INwnStruct
    {
        [NwnField("name")]
        public NwnLocString Name { get; set; }

        public void Read(NwnReader r)
        {
            Name = r.ReadLocString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteLocString(Name);
        }
    }

    /// <summary>
    /// Item name as a plain string; selected by name tag 0.
    /// </summary>
    public sealed class DisplayItemName : INwnStruct
    {
        [NwnField("name")]
        public string Name { get; set; } = "";

        public void Read(NwnReader r)
        {
            Name = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteString(Name);
        }
    }

    /// <summary>
    /// One item property, seven bytes: three words and a parameter byte, read in declaration order.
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
    /// Per-slot use counts for up to eight item properties, sent as a presence mask followed only
    /// by the counts that are present.
    /// </summary>
    public sealed class ItemUsesLeft : INwnStruct
    {
        [NwnField("useable_properties")]
        public byte UseableProperties { get; set; }
        [NwnField("uses")]
        public List<byte?> Uses { get; set; } = new();

        public void Read(NwnReader r)
        {
            UseableProperties = r.ReadByte();
            // Bit i of this mask byte says whether slot i carries a count byte, and absent slots
            // become null. For example, mask 5 (bits 0 and 2) reads two more bytes into Uses[0]
            // and Uses[2] and leaves the other six null.
            ulong mask = (ulong)r.ReadInteger(NwnWireType.Byte);
            int n = 8;
            var _uses = new List<byte?>(Math.Max(0, n));
            for (var i0 = 0; i0 < n; i0++)
            {
                if (i0 >= 64 || (mask >> i0) % 2UL == 0UL)
                {
                    _uses.Add(null);
                }
                else
                {
                    byte? _uses_elem = r.ReadByte();
                    _uses.Add(_uses_elem);
                }
            }
            Uses = _uses;
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(UseableProperties);
            int n = 8;
            ulong mask = 0UL;
            // The mask is built only from the first eight entries. A shorter list leaves the
            // remaining bits clear, and entries past eight are neither flagged nor written.
            for (var i = 0; i < n && i < Uses.Count && i < 64; i++) if (Uses[i].HasValue) mask |= 1UL << i;
            w.WriteInteger(NwnWireType.Byte, (long)mask);
            for (var i0 = 0; i0 < n && i0 < Uses.Count; i0++)
            {
                // Only the present counts are written, in slot order, matching the bytes the
                // reader expects after the mask.
                if (!Uses[i0].HasValue) continue;
                w.WriteByte(Uses[i0] ?? 0);
            }
        }
    }

    /// <summary>
    /// Soundset word followed by a footstep type read as an int; read only when the creature flags
    /// include Soundset (8192).
    /// </summary>
    public sealed class SoundsetInfo : INwnStruct
    {
        [NwnField("soundset")]
        public ushort Soundset { get; set; }
        [NwnField("footstep_type")]
        public int FootstepType { get; set; }

        public void Read(NwnReader r)
        {
            Soundset = r.ReadWord();
            FootstepType = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Soundset);
            w.WriteInt(FootstepType);
        }
    }

    /// <summary>
    /// Full appearance and state of one item, carried by an equipped-item add. Reading depends on
    /// the base item id twice: it picks the model layout through a table lookup and decides whether
    /// an armor value is present.
    /// </summary>
    public sealed class ItemAppearanceAndProps : INwnStruct
    {
        [NwnField("base_item_id")]
        public uint BaseItemId { get; set; }
        [NwnField("model_data")]
        public NwnTagged ModelData { get; set; } = null;
        [NwnField("vt")]
        public NetTypesMessages.VisualTransformData Vt { get; set; } = new();
        [NwnField("armor_value")]
        public short? ArmorValue { get; set; }
        [NwnField("name")]
        public NwnTagged Name { get; set; } = null;
        [NwnField("identified")]
        public bool Identified { get; set; }
        [NwnField("cost")]
        public uint Cost { get; set; }
        [NwnField("stack_size")]
        public uint StackSize { get; set; }
        [NwnField("useable")]
        public bool Useable { get; set; }
        [NwnField("stolen")]
        public bool Stolen { get; set; }
        [NwnField("cursed")]
        public bool Cursed { get; set; }
        [NwnField("hidden")]
        public bool Hidden { get; set; }
        [NwnField("text_bubble_type")]
        public int TextBubbleType { get; set; }
        [NwnField("text_bubble_text")]
        public string TextBubbleText { get; set; } = "";
        [NwnField("properties")]
        public List<ItemPropertyEntry> Properties { get; set; } = new();
        [NwnField("uses_left")]
        public ItemUsesLeft UsesLeft { get; set; } = new();

        public void Read(NwnReader r)
        {
            BaseItemId = r.ReadDword();
            // ModelType comes from the baseitems table row for this base item through the reader's
            // Context, and long.Parse throws if the cell is not an integer. Note that 1 maps to
            // LayeredModel and 2 maps to CompositeModel.
            long model_type = long.Parse(r.Context.TwoDA("baseitems", NwnCond.Row(BaseItemId), "ModelType"));
            switch (model_type)
            {
                case 0:
                    ModelData = new NwnTagged(model_type, r.ReadStruct<SimpleModel>());
                    break;
                case 1:
                    ModelData = new NwnTagged(model_type, r.ReadStruct<LayeredModel>());
                    break;
                case 2:
                    ModelData = new NwnTagged(model_type, r.ReadStruct<CompositeModel>());
                    break;
                case 3:
                    ModelData = new NwnTagged(model_type, r.ReadStruct<ArmorModel>());
                    break;
                default:
                    throw new NwnWireException($"model_data: unknown variant {model_type}");
            }
            // The visual transform always follows the model data, whatever its variant.
            Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
            // A signed short armor value is present only when NwnCond.L of the base item id equals
            // 16. Otherwise nothing is read and ArmorValue is null.
            if (NwnCond.L(BaseItemId) == 16)
            {
                ArmorValue = r.ReadShort();
            }
            else
            {
                ArmorValue = null;
            }
            // The name tag is read as a Bool-typed integer: 0 selects a plain DisplayItemName, 1
            // selects a localized OriginalItemName, and any other value aborts the read.
            long _name = r.ReadInteger(NwnWireType.Bool);
            switch (_name)
            {
                case 0:
                    Name = new NwnTagged(_name, r.ReadStruct<DisplayItemName>());
                    break;
                case 1:
                    Name = new NwnTagged(_name, r.ReadStruct<OriginalItemName>());
                    break;
                default:
                    throw new NwnWireException($"name: unknown variant {_name}");
            }
            Identified = r.ReadBool();
            Cost = r.ReadDword();
            StackSize = r.ReadDword();
            Useable = r.ReadBool();
            Stolen = r.ReadBool();
            Cursed = r.ReadBool();
            Hidden = r.ReadBool();
            TextBubbleType = r.ReadInt();
            TextBubbleText = r.ReadString();
            // The property count is a single Byte-typed integer, followed by that many seven-byte
            // entries.
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var _properties = new List<ItemPropertyEntry>(Math.Max(0, n));
            for (var i0 = 0; i0 < n; i0++)
            {
                ItemPropertyEntry _properties_elem = r.ReadStruct<ItemPropertyEntry>();
                _properties.Add(_properties_elem);
            }
            Properties = _properties;
            UsesLeft = r.ReadStruct<ItemUsesLeft>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(BaseItemId);
            // The model variant is looked up again from the table instead of taken from
            // ModelData.Tag. ModelData must therefore hold the class that matches the table's
            // ModelType, or the cast throws InvalidCastException; a null ModelData throws
            // NullReferenceException.
            long model_type = long.Parse(w.Context.TwoDA("baseitems", NwnCond.Row(BaseItemId), "ModelType"));
            switch (model_type)
            {
                case 0:
                    var m0 = (SimpleModel)ModelData!.Value;
                    w.WriteStruct(m0);
                    break;
                case 1:
                    var m1 = (LayeredModel)ModelData!.Value;
                    w.WriteStruct(m1);
                    break;
                case 2:
                    var m2 = (CompositeModel)ModelData!.Value;
                    w.WriteStruct(m2);
                    break;
                case 3:
                    var m3 = (ArmorModel)ModelData!.Value;
                    w.WriteStruct(m3);
                    break;
                default:
                    throw new NwnWireException($"model_data: unknown variant {model_type}");
            }
            w.WriteStruct(Vt);
            // Mirrors the read condition. When it holds, a null ArmorValue is written as 0; when
            // it does not, any ArmorValue is dropped.
            if (NwnCond.L(BaseItemId) == 16)
            {
                w.WriteShort(ArmorValue ?? 0);
            }
            // Here the tag does come from the NwnTagged value and is written before the payload,
            // so Name must be set and its Value must be the class the tag names.
            long _name = Name!.Tag;
            w.WriteInteger(NwnWireType.Bool, _name);
            switch (_name)
            {
                case 0:
                    var n0 = (DisplayItemName)Name!.Value;
                    w.WriteStruct(n0);
                    break;
                case 1:
                    var n1 = (OriginalItemName)Name!.Value;
                    w.WriteStruct(n1);
                    break;
                default:
                    throw new NwnWireException($"name: unknown variant {_name}");
            }
            w.WriteBool(Identified);
            w.WriteDword(Cost);
            w.WriteDword(StackSize);
            w.WriteBool(Useable);
            w.WriteBool(Stolen);
            w.WriteBool(Cursed);
            w.WriteBool(Hidden);
            w.WriteInt(TextBubbleType);
            w.WriteString(TextBubbleText);
            // The count goes first so the reader knows how many property entries to take.
            w.WriteInteger(NwnWireType.Byte, Properties.Count);
            foreach (var e in Properties)
            {
                w.WriteStruct(e);
            }
            w.WriteStruct(UsesLeft);
        }
    }

    /// <summary>
    /// Equipped-item entry for tag 65: object id, slot, then the full item description.
    /// </summary>
    public sealed class EquippedItemAdd : INwnStruct
    {
        [NwnField("oid")]
        public uint Oid { get; set; }
        [NwnField("slot")]
        public uint Slot { get; set; }
        [NwnField("item")]
        public ItemAppearanceAndProps Item { get; set; } = new();

        public void Read(NwnReader r)
        {
            Oid = r.ReadObjectId();
            Slot = r.ReadDword();
            Item = r.ReadStruct<ItemAppearanceAndProps>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Oid);
            w.WriteDword(Slot);
            w.WriteStruct(Item);
        }
    }

    /// <summary>
    /// Equipped-item entry for tag 85. It carries only a visual effect byte and a visual transform
    /// for the item in the slot, not the full item.
    /// </summary>
    public sealed class EquippedItemUpdate : INwnStruct
    {
        [NwnField("oid")]
        public uint Oid { get; set; }
        [NwnField("slot")]
        public uint Slot { get; set; }
        [NwnField("vis_effect")]
        public byte VisEffect { get; set; }
        [NwnField("vt")]
        public NetTypesMessages.VisualTransformData Vt { get; set; } = new();

        public void Read(NwnReader r)
        {
            Oid = r.ReadObjectId();
            Slot = r.ReadDword();
            VisEffect = r.ReadByte();
            Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Oid);
            w.WriteDword(Slot);
            w.WriteByte(VisEffect);
            w.WriteStruct(Vt);
        }
    }

    /// <summary>
    /// Equipped-item entry for tag 68: just the object id and the slot.
    /// </summary>
    public sealed class EquippedItemDelete : INwnStruct
    {
        [NwnField("oid")]
        public uint Oid { get; set; }
        [NwnField("slot")]
        public uint Slot { get; set; }

        public void Read(NwnReader r)
        {
            Oid = r.ReadObjectId();
            Slot = r.ReadDword();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Oid);
            w.WriteDword(Slot);
        }
    }

    /// <summary>
    /// Creature appearance update: a fixed header of object type, object id and flags, then
    /// optional fields gated by the flags.
    /// </summary>
    public sealed class GameObjUpdateObjListAppearanceCreature : INwnStruct
    {
        [NwnField("object_type")]
        public NwnExternalTypes.ObjectType ObjectType { get; set; }
        [NwnField("object_id")]
        public uint ObjectId { get; set; }
        [NwnField("flags")]
        public UpdateCreatureAppearanceFlags Flags { get; set; }
        [NwnField("name")]
        public NwnTagged Name { get; set; }
        [NwnField("race")]
        public ushort Race { get; set; } = 0;
        [NwnField("phenotype")]
        public byte Phenotype { get; set; } = 0;
        [NwnField("gender")]
        public byte Gender { get; set; } = 0;
        [NwnField("head_variation")]
        public ushort HeadVariation { get; set; } = 0;
        [NwnField("tail_variation")]
        public uint TailVariation { get; set; } = 0U;
        [NwnField("wing_variation")]
        public uint WingVariation { get; set; } = 0U;
        [NwnField("skin_color")]
        public byte SkinColor { get; set; } = 0;
        [NwnField("hair_color")]
        public byte HairColor { get; set; } = 0;
        [NwnField("tattoo1")]
        public byte Tattoo1 { get; set; } = 0;
        [NwnField("tattoo2")]
        public byte Tattoo2 { get; set; } = 0;
        [NwnField("part_info")]
        public CreaturePartInfo PartInfo { get; set; } = null;
        [NwnField("soundset_info")]
        public SoundsetInfo SoundsetInfo { get; set; } = null;
        [NwnField("walk_animation")]
        public byte WalkAnimation { get; set; } = 0;
        [NwnField("equipped_items")]
        public List<NwnTagged> EquippedItems { get; set; } = new();

        public void Read(NwnReader r)
        {
            ObjectType = (NwnExternalTypes.ObjectType)r.ReadInteger(NwnWireType.Byte);
            ObjectId = r.ReadObjectId();
            // Flags are read as a Word, and every later field depends on them.
            Flags = (UpdateCreatureAppearanceFlags)r.ReadInteger(NwnWireType.Word);
            // Fields follow in wire order, not bit order: name (1024), race (1), phenotype (2),
            // gender (4), head (128), tail (2048), wing (4096), skin (8), hair (16), tattoos (32,
            // 64), part info (256), soundset (8192), walk animation (16384), and equipped items
            // (512) last. Reordering these checks means the stream no longer parses.
            if (NwnCond.Flag(Flags, 1024))
            {
                long _name = r.ReadInteger(NwnWireType.Bool);
                switch (_name)
                {
                    case 0:
                        Name = new NwnTagged(_name, r.ReadStruct<DisplayCreatureName>());
                        break;
                    case 1:
                        Name = new NwnTagged(_name, r.ReadStruct<OriginalCreatureName>());
                        break;
                    default:
                        throw new NwnWireException($"name: unknown variant {_name}");
                }
            }
            else
            {
                // Each absent field is reset to 0 or null so that a reused instance does not keep
                // values from an earlier message; here the name becomes null because its flag is
                // clear.
                Name = null;
            }
            if (NwnCond.Flag(Flags, 1))
            {
                Race = r.ReadWord();
            }
            else
            {
                Race = 0;
            }
            if (NwnCond.Flag(Flags, 2))
            {
                Phenotype = r.ReadByte();
            }
            else
            {
                Phenotype = 0;
            }
            if (NwnCond.Flag(Flags, 4))
            {
                Gender = r.ReadByte();
            }
            else
            {
                Gender = 0;
            }
            if (NwnCond.Flag(Flags, 128))
            {
                HeadVariation = r.ReadWord();
            }
            else
            {
                HeadVariation = 0;
            }
            if (NwnCond.Flag(Flags, 2048))
            {
                TailVariation = r.ReadDword();
            }
            else
            {
                TailVariation = 0U;
            }
            if (NwnCond.Flag(Flags, 4096))
            {
                WingVariation = r.ReadDword();
            }
            else
            {
                WingVariation = 0U;
            }
            if (NwnCond.Flag(Flags, 8))
            {
                SkinColor = r.ReadByte();
            }
            else
            {
                SkinColor = 0;
            }
            if (NwnCond.Flag(Flags, 16))
            {
                HairColor = r.ReadByte();
            }
            else
            {
                HairColor = 0;
            }
            if (NwnCond.Flag(Flags, 32))
            {
                Tattoo1 = r.ReadByte();
            }
            else
            {
                Tattoo1 = 0;
            }
            if (NwnCond.Flag(Flags, 64))
            {
                Tattoo2 = r.ReadByte();
            }
            else
            {
                Tattoo2 = 0;
            }
            if (NwnCond.Flag(Flags, 256))
            {
                PartInfo = r.ReadStruct<CreaturePartInfo>();
            }
            else
            {
                PartInfo = null;
            }
            if (NwnCond.Flag(Flags, 8192))
            {
                SoundsetInfo = r.ReadStruct<SoundsetInfo>();
            }
            else
            {
                SoundsetInfo = null;
            }
            if (NwnCond.Flag(Flags, 16384))
            {
                WalkAnimation = r.ReadByte();
            }
            else
            {
                WalkAnimation = 0;
            }
            if (NwnCond.Flag(Flags, 512))
            {
                // Equipped item changes are a Byte-typed count followed by tagged entries. Each
                // tag is read as a Char-typed integer: 65 is an add, 85 an update, 68 a delete,
                // and any other value aborts the read.
                int n = (int)r.ReadInteger(NwnWireType.Byte);
                var _equipped_items = new List<NwnTagged>(Math.Max(0, n));
                for (var i0 = 0; i0 < n; i0++)
                {
                    long _equipped_items_elem = r.ReadInteger(NwnWireType.Char);
                    switch (_equipped_items_elem)
                    {
                        case 65:
                            _equipped_items.Add(new NwnTagged(_equipped_items_elem, r.ReadStruct<EquippedItemAdd>()));
                            break;
                        case 85:
                            _equipped_items.Add(new NwnTagged(_equipped_items_elem, r.ReadStruct<EquippedItemUpdate>()));
                            break;
                        case 68:
                            _equipped_items.Add(new NwnTagged(_equipped_items_elem, r.ReadStruct<EquippedItemDelete>()));
                            break;
                        default:
                            throw new NwnWireException($"equipped_items_item: unknown variant {_equipped_items_elem}");
                    }
                }
                EquippedItems = _equipped_items;
            }
            else
            {
                // With the flag clear the list is null, not empty, so callers must check for null
                // before using EquippedItems.
                EquippedItems = null;
            }
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Byte, (long)ObjectType);
            w.WriteObjectId(ObjectId);
            // Write sends a field only when its flag is set, in the same order Read expects. A
            // value held in a property whose flag is clear is dropped without notice.
            w.WriteInteger(NwnWireType.Word, (long)Flags);
            if (NwnCond.Flag(Flags, 1024))
            {
                // With the name flag set, Name must be non-null or the dereference throws.
                long _name = Name!.Tag;
                w.WriteInteger(NwnWireType.Bool, _name);
                switch (_name)
                {
                    case 0:
                        var n0 = (DisplayCreatureName)Name!.Value;
                        w.WriteStruct(n0);
                        break;
                    case 1:
                        var n1 = (OriginalCreatureName)Name!.Value;
                        w.WriteStruct(n1);
                        break;
                    default:
                        throw new NwnWireException($"name: unknown variant {_name}");
                }
            }
            if (NwnCond.Flag(Flags, 1))
            {
                w.WriteWord(Race);
            }
            if (NwnCond.Flag(Flags, 2))
            {
                w.WriteByte(Phenotype);
            }
            if (NwnCond.Flag(Flags, 4))
            {
                w.WriteByte(Gender);
            }
            if (NwnCond.Flag(Flags, 128))
            {
                w.WriteWord(HeadVariation);
            }
            if (NwnCond.Flag(Flags, 2048))
            {
                w.WriteDword(TailVariation);
            }
            if (NwnCond.Flag(Flags, 4096))
            {
                w.WriteDword(WingVariation);
            }
            if (NwnCond.Flag(Flags, 8))
            {
                w.WriteByte(SkinColor);
            }
            if (NwnCond.Flag(Flags, 16))
            {
                w.WriteByte(HairColor);
            }
            if (NwnCond.Flag(Flags, 32))
            {
                w.WriteByte(Tattoo1);
            }
            if (NwnCond.Flag(Flags, 64))
            {
                w.WriteByte(Tattoo2);
            }
            if (NwnCond.Flag(Flags, 256))
            {
                // PartInfo and SoundsetInfo are null after reading a message without their flags,
                // so assign them before setting these flags on such an instance.
                w.WriteStruct(PartInfo);
            }
            if (NwnCond.Flag(Flags, 8192))
            {
                w.WriteStruct(SoundsetInfo);
            }
            if (NwnCond.Flag(Flags, 16384))
            {
                w.WriteByte(WalkAnimation);
            }
            if (NwnCond.Flag(Flags, 512))
            {
                // EquippedItems must be non-null when flag 512 is set. Each entry writes its tag
                // before its payload, and its Value must be the class its tag names or the cast
                // throws.
                w.WriteInteger(NwnWireType.Byte, EquippedItems.Count);
                foreach (var e in EquippedItems)
                {
                    long _equipped_items_item = e.Tag;
                    w.WriteInteger(NwnWireType.Char, _equipped_items_item);
                    switch (_equipped_items_item)
                    {
                        case 65:
                            var n2 = (EquippedItemAdd)e.Value;
                            w.WriteStruct(n2);
                            break;
                        case 85:
                            var n3 = (EquippedItemUpdate)e.Value;
                            w.WriteStruct(n3);
                            break;
                        case 68:
                            var n4 = (EquippedItemDelete)e.Value;
                            w.WriteStruct(n4);
                            break;
                        default:
                            throw new NwnWireException($"equipped_items_item: unknown variant {_equipped_items_item}");
                    }
                }
            }
        }
    }
}
