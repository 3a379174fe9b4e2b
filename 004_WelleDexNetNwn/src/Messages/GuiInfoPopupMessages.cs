/*
 * Models the server-to-client examine messages, all with major id 0x1b, that carry popup data for
 * an item, creature, placeable, trap or door, plus the small structs nested in them. Each message
 * reads its fields from an NwnReader and writes them to an NwnWriter in one fixed order, so Read
 * and Write must stay byte-for-byte mirrors and change together. An optional field is gated by a
 * value read earlier, such as an id, a flag or a tag, and is set to null when its gate fails.
 * Two-way choices are kept as NwnTagged, which holds the wire tag with its matching struct.
 */
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

#pragma warning disable CS1591
#nullable enable

/// <summary>
/// Groups the payload structs and the messages; the INwnStruct types are embedded in the messages
/// through ReadStruct and WriteStruct.
/// </summary>
public static class GuiInfoPopupMessages
{
    /// <summary>
    /// Tag 0 variant of every description field in this file: a single localized string.
    /// </summary>
    public sealed class LocDescription : INwnStruct
    {
        [NwnField("text")] public NwnLocString Text { get; set; }

        public void Read(NwnReader r)
        {
            // The ! only suppresses nullable checking and does not change the value that is
            // stored.
            this.Text = r.ReadLocString()!;
        }

        public void Write(NwnWriter w)
        {
            w.WriteLocString(this.Text);
        }
    }

    /// <summary>
    /// Tag 1 variant of the description fields: a plain string, empty by default so a fresh
    /// instance still has a value to write.
    /// </summary>
    public sealed class StringDescription : INwnStruct
    {
        [NwnField("text")] public string Text { get; set; } = "";

        public void Read(NwnReader r)
        {
            this.Text = r.ReadString()!;
        }

        public void Write(NwnWriter w)
        {
            w.WriteString(this.Text);
        }
    }

    /// <summary>
    /// Name variant chosen by tag 1 in the creature message: two localized strings, first then
    /// last, read and written in that order.
    /// </summary>
    public sealed class OriginalCreatureName : INwnStruct
    {
        [NwnField("first")] public NwnLocString First { get; set; }
        [NwnField("last")] public NwnLocString Last { get; set; }

        public void Read(NwnReader r)
        {
            this.First = r.ReadLocString()!;
            this.Last = r.ReadLocString()!;
        }

        public void Write(NwnWriter w)
        {
            w.WriteLocString(this.First);
            w.WriteLocString(this.Last);
        }
    }

    /// <summary>
    /// Name variant chosen by tag 0 in the creature message: one plain string.
    /// </summary>
    public sealed class DisplayCreatureName : INwnStruct
    {
        [NwnField("name")] public string Name { get; set; } = "";

        public void Read(NwnReader r)
        {
            this.Name = r.ReadString()!;
        }

        public void Write(NwnWriter w)
        {
            w.WriteString(this.Name);
        }
    }

    /// <summary>
    /// Word-count-prefixed list of word values; the creature message embeds it only when its
    /// DisplayEffects flag is true.
    /// </summary>
    public sealed class EffectIcons : INwnStruct
    {
        [NwnField("icons")] public List<ushort> Icons { get; set; } = new();

        public void Read(NwnReader r)
        {
            // The count comes first as a word, so a count of 3 is followed by exactly three word
            // entries.
            int count = (int)r.ReadInteger(NwnWireType.Word, 0);
            // Math.Max keeps the capacity non-negative, so a negative count after the cast cannot
            // make the List constructor throw, and the loop then reads nothing.
            var listN = new List<ushort>(System.Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                ushort e = r.ReadWord(0);
                listN.Add(e);
            }

            this.Icons = listN;
        }

        public void Write(NwnWriter w)
        {
            // The prefix is taken from Icons.Count, so the count written always matches the number
            // of entries that follow.
            w.WriteInteger(NwnWireType.Word, this.Icons.Count, 0);
            foreach (var e in this.Icons)
            {
                w.WriteWord(e, 0);
            }
        }
    }

    /// <summary>
    /// One property entry of an examined item, in a fixed field order: three words, one byte, one
    /// bool.
    /// </summary>
    public sealed class ExamineItemProperty : INwnStruct
    {
        [NwnField("name")] public ushort Name { get; set; }
        [NwnField("subtype")] public ushort Subtype { get; set; }
        [NwnField("cost_table_value")] public ushort CostTableValue { get; set; }
        [NwnField("param1")] public byte Param1 { get; set; }
        [NwnField("temporary")] public bool Temporary { get; set; }

        public void Read(NwnReader r)
        {
            this.Name = r.ReadWord(0);
            this.Subtype = r.ReadWord(0);
            this.CostTableValue = r.ReadWord(0);
            this.Param1 = r.ReadByte(0);
            this.Temporary = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(this.Name, 0);
            w.WriteWord(this.Subtype, 0);
            w.WriteWord(this.CostTableValue, 0);
            w.WriteByte(this.Param1, 0);
            w.WriteBool(this.Temporary);
        }
    }

    /// <summary>
    /// Item examine result (minor 0x02). Every field after Item is present only when Item is not
    /// 0x7F000000, and some fields also depend on Identified, CanEquip or DmExamine.
    /// </summary>
    public sealed class GuiInfoPopupExamineItemData : NwnMessage
    {
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        public const byte MajorId = 0x1b;
        public const byte MinorId = 0x02;
        [NwnField("item")] public uint Item { get; set; }
        /// <summary>
        /// Nullable because it is absent from the wire when Item is 0x7F000000; the other nullable
        /// fields follow the same rule, some with an extra flag gate.
        /// </summary>
        [NwnField("creature")] public uint? Creature { get; set; }
        [NwnField("identified")] public bool? Identified { get; set; }
        [NwnField("useable")] public bool? Useable { get; set; }
        /// <summary>
        /// Holds tag 0 with LocDescription or tag 1 with StringDescription, and is null when Item
        /// is 0x7F000000.
        /// </summary>
        [NwnField("description")] public NwnTagged Description { get; set; }
        [NwnField("can_equip")] public bool? CanEquip { get; set; }
        [NwnField("min_level")] public byte? MinLevel { get; set; }
        [NwnField("num_charges")] public int? NumCharges { get; set; }
        [NwnField("weight")] public int? Weight { get; set; }
        [NwnField("dm_examine")] public bool? DmExamine { get; set; }
        [NwnField("cost")] public uint? Cost { get; set; }
        [NwnField("properties")] public List<GuiInfoPopupMessages.ExamineItemProperty>? Properties { get; set; }

        public override void Read(NwnReader r)
        {
            // Item is read first because every later field is gated on it.
            this.Item = r.ReadObjectId();
            // When Item equals 0x7F000000 the message ends after the id, and every other property
            // is set to null.
            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                this.Creature = r.ReadObjectId();
            }
            else this.Creature = null;

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                this.Identified = r.ReadBool();
            }
            else this.Identified = null;

            // Useable is on the wire only when Identified was read as true, so it must be read
            // after Identified.
            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.Identified) == 1)
            {
                this.Useable = r.ReadBool();
            }
            else this.Useable = null;

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                // The variant tag is read through the Bool wire type, so 0 and 1 are the expected
                // values and any other tag throws NwnWireException.
                long tag_0322 = r.ReadInteger(NwnWireType.Bool, 0);
                switch (tag_0322)
                {
                    case 0:
                        // @text: loc_description
                        var st_3161A5 = r.ReadStruct<LocDescription>();
                        // The raw tag is stored with the struct so that Write can emit the same
                        // variant again.
                        this.Description = new NwnTagged(tag_0322, st_3161A5);
                        break;
                    case 1:
                        // @text: string_description
                        var st_52E1C0 = r.ReadStruct<StringDescription>();
                        this.Description = new NwnTagged(tag_0322, st_52E1C0);
                        break;
                    default:
                        throw new NwnWireException($"description: unknown variant {tag_0322}");
                }
            }
            else this.Description = null;

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                this.CanEquip = r.ReadBool();
            }
            else this.CanEquip = null;

            // MinLevel follows only when CanEquip is false (0), the opposite sense from the other
            // flag gates.
            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.CanEquip) == 0)
            {
                this.MinLevel = r.ReadByte(0);
            }
            else this.MinLevel = null;

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                this.NumCharges = r.ReadInt(0);
            }
            else this.NumCharges = null;

            // NumCharges and Weight are signed ints, present whenever Item passes the check.
            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                this.Weight = r.ReadInt(0);
            }
            else this.Weight = null;

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                this.DmExamine = r.ReadBool();
            }
            else this.DmExamine = null;

            // Cost is present only when DmExamine is true.
            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.DmExamine) == 1)
            {
                this.Cost = r.ReadDword(0);
            }
            else this.Cost = null;

            // Properties uses the same Identified gate as Useable but sits last on the wire, after
            // Cost; moving it up would change the byte layout.
            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.Identified) == 1)
            {
                // count_type: word
                int n_030A = (int)r.ReadInteger(NwnWireType.Word, 0);
                // Uses the same capacity guard as EffectIcons.Read, and each entry is read as a
                // full ExamineItemProperty struct.
                var listN = new List<GuiInfoPopupMessages.ExamineItemProperty>(System.Math.Max(0, n_030A));
                for (int i = 0; i < n_030A; i++)
                {
                    GuiInfoPopupMessages.ExamineItemProperty e = r.ReadStruct<GuiInfoPopupMessages.ExamineItemProperty>();
                    listN.Add(e);
                }

                this.Properties = listN;
            }
            else this.Properties = null;
        }

        /// <summary>
        /// Mirrors Read field for field with the same gates. A gated nullable that is null while
        /// its gate holds is written as its default (0 or false), so the output keeps its shape but
        /// carries zero values.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(this.Item);
            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                w.WriteObjectId(this.Creature.GetValueOrDefault());
            }

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                w.WriteBool(this.Identified.GetValueOrDefault());
            }

            // The gates test the property values themselves, so Identified, CanEquip and DmExamine
            // must agree with the optional fields; for example, Identified true with Useable null
            // writes false for Useable.
            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.Identified) == 1)
            {
                w.WriteBool(this.Useable.GetValueOrDefault());
            }

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                // Description must be non-null when Item is not 0x7F000000, because its Tag and
                // Value are read here; a Value of the other struct type makes the cast throw
                // InvalidCastException.
                long tag_0322 = this.Description.Tag;
                w.WriteInteger(NwnWireType.Bool, tag_0322, 0);
                switch (tag_0322)
                {
                    case 0:
                        // @text: loc_description
                        var st_3161A5 = (GuiInfoPopupMessages.LocDescription)this.Description.Value;
                        w.WriteStruct(st_3161A5);
                        break;
                    case 1:
                        // @text: string_description
                        var st_52E1C0 = (GuiInfoPopupMessages.StringDescription)this.Description.Value;
                        w.WriteStruct(st_52E1C0);
                        break;
                    default:
                        throw new NwnWireException($"description: unknown variant {tag_0322}");
                }
            }

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                w.WriteBool(this.CanEquip.GetValueOrDefault());
            }

            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.CanEquip) == 0)
            {
                w.WriteByte(this.MinLevel.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                w.WriteInt(this.NumCharges.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                w.WriteInt(this.Weight.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.Item) != 0x7F000000)
            {
                w.WriteBool(this.DmExamine.GetValueOrDefault());
            }

            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.DmExamine) == 1)
            {
                w.WriteDword(this.Cost.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.Item) != 0x7F000000 && NwnCond.L(this.Identified) == 1)
            {
                // Properties must be non-null under this gate because Count is read from it
                // directly; the count goes out as a word before the entries.
                w.WriteInteger(NwnWireType.Word, this.Properties.Count, 0);
                foreach (var e in this.Properties)
                {
                    w.WriteStruct(e);
                }
            }
        }
    }

    /// <summary>
    /// Creature examine result (minor 0x03). Description is always present, while every field after
    /// the FullMessage flag exists only when that flag is true, and several of those fields have a
    /// second gate.
    /// </summary>
    public sealed class GuiInfoPopupExamineCreatureData : NwnMessage
    {
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        public const byte MajorId = 0x1b;
        public const byte MinorId = 0x03;
        [NwnField("creature")] public uint Creature { get; set; }
        /// <summary>
        /// The null! initialiser only satisfies nullable checking; Read either assigns this
        /// property or throws.
        /// </summary>
        [NwnField("description")] public NwnTagged Description { get; set; } = null!;
        [NwnField("full_message")] public bool FullMessage { get; set; }
        /// <summary>
        /// Tag 1 holds OriginalCreatureName and tag 0 holds DisplayCreatureName, the reverse of the
        /// description tag order; the value is null when FullMessage is false.
        /// </summary>
        [NwnField("name")] public NwnTagged Name { get; set; }
        [NwnField("portrait_id")] public ushort? PortraitId { get; set; }
        /// <summary>
        /// Present only when PortraitId is above 0xFFFD.
        /// </summary>
        [NwnField("portrait_resref")] public string? PortraitResref { get; set; }
        [NwnField("damage_level")] public byte? DamageLevel { get; set; }
        [NwnField("ai_state_reaction")] public byte? AiStateReaction { get; set; }
        [NwnField("display_challenge_rating")] public bool? DisplayChallengeRating { get; set; }
        [NwnField("challenge_rating")] public float? ChallengeRating { get; set; }
        [NwnField("display_effects")] public bool? DisplayEffects { get; set; }
        [NwnField("effects")] public GuiInfoPopupMessages.EffectIcons? Effects { get; set; }
        [NwnField("dm_examine")] public bool? DmExamine { get; set; }
        [NwnField("experience")] public int? Experience { get; set; }
        [NwnField("gold")] public uint? Gold { get; set; }

        public override void Read(NwnReader r)
        {
            this.Creature = r.ReadObjectId();
            // Description comes right after the creature id with no gate, unlike in the item
            // message.
            long tag_0322 = r.ReadInteger(NwnWireType.Bool, 0);
            switch (tag_0322)
            {
                case 0:
                    // @text: loc_description
                    var st_3161A5 = r.ReadStruct<LocDescription>();
                    this.Description = new NwnTagged(tag_0322, st_3161A5);
                    break;
                case 1:
                    // @text: string_description
                    var st_52E1C0 = r.ReadStruct<StringDescription>();
                    this.Description = new NwnTagged(tag_0322, st_52E1C0);
                    break;
                default:
                    throw new NwnWireException($"description: unknown variant {tag_0322}");
            }

            this.FullMessage = r.ReadBool();
            if (NwnCond.L(this.FullMessage) == 1)
            {
                // For the name tag, 1 reads first and last localized names and 0 reads one display
                // string; any other value throws.
                long tag_0325 = r.ReadInteger(NwnWireType.Bool, 0);
                switch (tag_0325)
                {
                    case 1:
                        // @text: original_creature_name
                        var st_4A6072 = r.ReadStruct<OriginalCreatureName>();
                        this.Name = new NwnTagged(tag_0325, st_4A6072);
                        break;
                    case 0:
                        // @text: display_creature_name
                        var st_5AD4D0 = r.ReadStruct<DisplayCreatureName>();
                        this.Name = new NwnTagged(tag_0325, st_5AD4D0);
                        break;
                    default:
                        throw new NwnWireException($"name: unknown variant {tag_0325}");
                }
            }
            else this.Name = null;

            if (NwnCond.L(this.FullMessage) == 1)
            {
                this.PortraitId = r.ReadWord(0);
            }
            else this.PortraitId = null;

            // The resref follows only when PortraitId is 0xFFFE or 0xFFFF, the only word values
            // above 0xFFFD; for example, 0xFFFE adds a resref and 0x0042 does not.
            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.PortraitId) > 0xFFFD)
            {
                this.PortraitResref = r.ReadResRef();
            }
            else this.PortraitResref = null;

            if (NwnCond.L(this.FullMessage) == 1)
            {
                this.DamageLevel = r.ReadByte(0);
            }
            else this.DamageLevel = null;

            if (NwnCond.L(this.FullMessage) == 1)
            {
                this.AiStateReaction = r.ReadByte(0);
            }
            else this.AiStateReaction = null;

            if (NwnCond.L(this.FullMessage) == 1)
            {
                this.DisplayChallengeRating = r.ReadBool();
            }
            else this.DisplayChallengeRating = null;

            // ChallengeRating is a float, read only when DisplayChallengeRating is true.
            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DisplayChallengeRating) == 1)
            {
                this.ChallengeRating = r.ReadFloat(default);
            }
            else this.ChallengeRating = null;

            if (NwnCond.L(this.FullMessage) == 1)
            {
                this.DisplayEffects = r.ReadBool();
            }
            else this.DisplayEffects = null;

            // Effects is a nested count-prefixed list, read only when DisplayEffects is true.
            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DisplayEffects) == 1)
            {
                this.Effects = r.ReadStruct<GuiInfoPopupMessages.EffectIcons>();
            }
            else this.Effects = null;

            if (NwnCond.L(this.FullMessage) == 1)
            {
                this.DmExamine = r.ReadBool();
            }
            else this.DmExamine = null;

            // Experience and Gold share the DmExamine gate and are read in that order.
            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DmExamine) == 1)
            {
                this.Experience = r.ReadInt(0);
            }
            else this.Experience = null;

            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DmExamine) == 1)
            {
                this.Gold = r.ReadDword(0);
            }
            else this.Gold = null;
        }

        /// <summary>
        /// Description is written unconditionally, so it must be set even when FullMessage is
        /// false; the remaining gates mirror Read.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(this.Creature);
            {
                long tag_0322 = this.Description.Tag;
                w.WriteInteger(NwnWireType.Bool, tag_0322, 0);
                switch (tag_0322)
                {
                    case 0:
                        // @text: loc_description
                        var st_3161A5 = (GuiInfoPopupMessages.LocDescription)this.Description.Value;
                        w.WriteStruct(st_3161A5);
                        break;
                    case 1:
                        // @text: string_description
                        var st_52E1C0 = (GuiInfoPopupMessages.StringDescription)this.Description.Value;
                        w.WriteStruct(st_52E1C0);
                        break;
                    default:
                        throw new NwnWireException($"description: unknown variant {tag_0322}");
                }
            }

            w.WriteBool(this.FullMessage);
            if (NwnCond.L(this.FullMessage) == 1)
            {
                // Name must be non-null when FullMessage is true, and its Value must match its
                // tag: tag 1 casts to OriginalCreatureName and tag 0 to DisplayCreatureName.
                long tag_0325 = this.Name.Tag;
                w.WriteInteger(NwnWireType.Bool, tag_0325, 0);
                switch (tag_0325)
                {
                    case 1:
                        // @text: original_creature_name
                        var st_4A6072 = (GuiInfoPopupMessages.OriginalCreatureName)this.Name.Value;
                        w.WriteStruct(st_4A6072);
                        break;
                    case 0:
                        // @text: display_creature_name
                        var st_5AD4D0 = (GuiInfoPopupMessages.DisplayCreatureName)this.Name.Value;
                        w.WriteStruct(st_5AD4D0);
                        break;
                    default:
                        throw new NwnWireException($"name: unknown variant {tag_0325}");
                }
            }

            if (NwnCond.L(this.FullMessage) == 1)
            {
                w.WriteWord(this.PortraitId.GetValueOrDefault(), 0);
            }

            // The gate reads PortraitId itself, so setting PortraitId to 0xFFFE or 0xFFFF also
            // makes Write emit PortraitResref.
            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.PortraitId) > 0xFFFD)
            {
                w.WriteResRef(this.PortraitResref);
            }

            if (NwnCond.L(this.FullMessage) == 1)
            {
                w.WriteByte(this.DamageLevel.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.FullMessage) == 1)
            {
                w.WriteByte(this.AiStateReaction.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.FullMessage) == 1)
            {
                w.WriteBool(this.DisplayChallengeRating.GetValueOrDefault());
            }

            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DisplayChallengeRating) == 1)
            {
                w.WriteFloat(this.ChallengeRating.GetValueOrDefault(), default);
            }

            if (NwnCond.L(this.FullMessage) == 1)
            {
                w.WriteBool(this.DisplayEffects.GetValueOrDefault());
            }

            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DisplayEffects) == 1)
            {
                // Unlike the scalar fields, Effects is passed to WriteStruct without a default, so
                // it should be set whenever DisplayEffects is true.
                w.WriteStruct(this.Effects);
            }

            if (NwnCond.L(this.FullMessage) == 1)
            {
                w.WriteBool(this.DmExamine.GetValueOrDefault());
            }

            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DmExamine) == 1)
            {
                w.WriteInt(this.Experience.GetValueOrDefault(), 0);
            }

            if (NwnCond.L(this.FullMessage) == 1 && NwnCond.L(this.DmExamine) == 1)
            {
                w.WriteDword(this.Gold.GetValueOrDefault(), 0);
            }
        }
    }

    /// <summary>
    /// Placeable examine result (minor 0x04): an object id followed by an ungated tagged
    /// description that uses the same tag rules as the other messages.
    /// </summary>
    public sealed class GuiInfoPopupExaminePlaceableData : NwnMessage
    {
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        public const byte MajorId = 0x1b;
        public const byte MinorId = 0x04;
        [NwnField("placeable")] public uint Placeable { get; set; }
        [NwnField("description")] public NwnTagged Description { get; set; } = null!;

        public override void Read(NwnReader r)
        {
            this.Placeable = r.ReadObjectId();
            long tag_0322 = r.ReadInteger(NwnWireType.Bool, 0);
            switch (tag_0322)
            {
                case 0:
                    // @text: loc_description
                    var st_3161A5 = r.ReadStruct<LocDescription>();
                    this.Description = new NwnTagged(tag_0322, st_3161A5);
                    break;
                case 1:
                    // @text: string_description
                    var st_52E1C0 = r.ReadStruct<StringDescription>();
                    this.Description = new NwnTagged(tag_0322, st_52E1C0);
                    break;
                default:
                    throw new NwnWireException($"description: unknown variant {tag_0322}");
            }
        }

        /// <summary>
        /// Description must be set before Write; its tag picks the struct cast, and a Value of the
        /// other struct type throws InvalidCastException.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(this.Placeable);
            {
                long tag_0322 = this.Description.Tag;
                w.WriteInteger(NwnWireType.Bool, tag_0322, 0);
                switch (tag_0322)
                {
                    case 0:
                        // @text: loc_description
                        var st_3161A5 = (GuiInfoPopupMessages.LocDescription)this.Description.Value;
                        w.WriteStruct(st_3161A5);
                        break;
                    case 1:
                        // @text: string_description
                        var st_52E1C0 = (GuiInfoPopupMessages.StringDescription)this.Description.Value;
                        w.WriteStruct(st_52E1C0);
                        break;
                    default:
                        throw new NwnWireException($"description: unknown variant {tag_0322}");
                }
            }
        }
    }

    /// <summary>
    /// Trap examine result (minor 0x05): fixed fields, except for an optional override string that
    /// sits between its flag and the two trailing bytes.
    /// </summary>
    public sealed class GuiInfoPopupExamineTrapData : NwnMessage
    {
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        public const byte MajorId = 0x1b;
        public const byte MinorId = 0x05;
        [NwnField("trap")] public uint Trap { get; set; }
        [NwnField("success")] public bool Success { get; set; }
        [NwnField("has_description_override")] public bool HasDescriptionOverride { get; set; }
        [NwnField("description_override")] public string? DescriptionOverride { get; set; }
        [NwnField("base_type")] public byte BaseType { get; set; }
        [NwnField("trap_difficulty")] public byte TrapDifficulty { get; set; }

        public override void Read(NwnReader r)
        {
            this.Trap = r.ReadObjectId();
            this.Success = r.ReadBool();
            this.HasDescriptionOverride = r.ReadBool();
            // The override string is present only when HasDescriptionOverride is true; when the
            // flag is false, DescriptionOverride is null and BaseType follows the flag directly.
            if (NwnCond.L(this.HasDescriptionOverride) == 1)
            {
                this.DescriptionOverride = r.ReadString();
            }
            else this.DescriptionOverride = null;

            this.BaseType = r.ReadByte(0);
            this.TrapDifficulty = r.ReadByte(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(this.Trap);
            w.WriteBool(this.Success);
            w.WriteBool(this.HasDescriptionOverride);
            if (NwnCond.L(this.HasDescriptionOverride) == 1)
            {
                // The null-forgiving operator means DescriptionOverride is expected to be non-null
                // whenever the flag is true.
                w.WriteString(this.DescriptionOverride!);
            }

            // BaseType and TrapDifficulty are always written after the optional string, matching
            // Read.
            w.WriteByte(this.BaseType, 0);
            w.WriteByte(this.TrapDifficulty, 0);
        }
    }

    /// <summary>
    /// Door examine result (minor 0x06): the same layout as the placeable message, an object id
    /// followed by a tagged description.
    /// </summary>
    public sealed class GuiInfoPopupExamineDoorData : NwnMessage
    {
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        public const byte MajorId = 0x1b;
        public const byte MinorId = 0x06;
        [NwnField("door")] public uint Door { get; set; }
        [NwnField("description")] public NwnTagged Description { get; set; } = null!;

        public override void Read(NwnReader r)
        {
            this.Door = r.ReadObjectId();
            long tag_0322 = r.ReadInteger(NwnWireType.Bool, 0);
            switch (tag_0322)
            {
                case 0:
                    // @text: loc_description
                    var st_3161A5 = r.ReadStruct<LocDescription>();
                    this.Description = new NwnTagged(tag_0322, st_3161A5);
                    break;
                case 1:
                    // @text: string_description
                    var st_52E1C0 = r.ReadStruct<StringDescription>();
                    this.Description = new NwnTagged(tag_0322, st_52E1C0);
                    break;
                default:
                    throw new NwnWireException($"description: unknown variant {tag_0322}");
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(this.Door);
            {
                // Uses the same tag-to-struct rules as the other description writers; an unknown
                // tag throws only after the tag value has been passed to the writer.
                long tag_0322 = this.Description.Tag;
                w.WriteInteger(NwnWireType.Bool, tag_0322, 0);
                switch (tag_0322)
                {
                    case 0:
                        // @text: loc_description
                        var st_3161A5 = (GuiInfoPopupMessages.LocDescription)this.Description.Value;
                        w.WriteStruct(st_3161A5);
                        break;
                    case 1:
                        // @text: string_description
                        var st_52E1C0 = (GuiInfoPopupMessages.StringDescription)this.Description.Value;
                        w.WriteStruct(st_52E1C0);
                        break;
                    default:
                        throw new NwnWireException($"description: unknown variant {tag_0322}");
                }
            }
        }
    }
}
