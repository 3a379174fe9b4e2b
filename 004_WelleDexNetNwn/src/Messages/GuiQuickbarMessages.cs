/*
 * Defines the wire layouts for the quickbar messages under major id 30. These are a whole-bar
 * message with 36 slots (minor 1), a single-button message (minor 2), and a client-to-server
 * item-button message that also uses 30/2. Each slot is a tagged union: a one-byte tag, read and
 * written through ReadInteger/WriteInteger with NwnWireType.Byte, followed by the fields of the
 * Button* struct that the tag selects. Every struct reads and writes its fields in the same order,
 * and nested structs go through ReadStruct and WriteStruct. A tag that no switch case handles
 * throws NwnWireException on both read and write, so the tag numbers in the switches and in
 * ButtonObjectType must agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Only holds nested types and keeps no state of its own, so each message or struct instance
/// carries all of its data.
/// </summary>
public static class GuiQuickbarMessages
{
    /// <summary>
    /// Item-button form of the 30/2 message, sent client to server. The body is the button index, a
    /// tag byte, the item's object id, a property id and an optional secondary object id. It shares
    /// its major and minor ids with GuiQuickbarSetButton, whose item payload is laid out
    /// differently, so the ids alone do not say which class fits a body; Sets gives a byte test for
    /// that.
    /// </summary>
    public sealed class GuiQuickbarSetItemButton : NwnMessage
    {
        public override byte Major => 30;

        public override byte Minor => 2;

        /// <summary>
        /// Unlike GuiQuickbarSetButton, which is marked Both, this form is marked client to server
        /// only.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Returns true only when the span has at least four bytes and the byte at index 3 equals
        /// 1, the same constant Write emits after Button. The length test runs first, so a body of
        /// three bytes or fewer returns false instead of throwing on the index.
        /// </summary>
        public static bool Sets(ReadOnlySpan<byte> body) => body.Length >= 4 && body[3] == 1;

        /// <summary>
        /// Written first as a single byte; no range check is made here against the 36 slots that
        /// GuiQuickbarSetAllButtons reads.
        /// </summary>
        [NwnField("button")]
        public byte Button { get; set; }

        [NwnField("item")]
        public uint Item { get; set; }

        [NwnField("property_id")]
        public int PropertyId { get; set; }

        /// <summary>
        /// Null when the flag read is false and also when the body ends right after PropertyId.
        /// Write always emits the flag, so a body that lacked it grows by one false byte when
        /// written back.
        /// </summary>
        [NwnField("secondary_item")]
        public uint? SecondaryItem { get; set; }

        public override void Read(NwnReader r)
        {
            Button = r.ReadByte();
            // The tag byte is read and thrown away. Write always puts 1 here, so any other value
            // read in is replaced by 1 on a round trip.
            _ = r.ReadInteger(NwnWireType.Byte);
            Item = r.ReadObjectId();
            PropertyId = r.ReadInt();
            // AtEnd is checked before the flag, so a body that stops after PropertyId still
            // parses. Otherwise the flag decides whether one more object id follows.
            SecondaryItem = r.AtEnd ? null : r.ReadBool() ? r.ReadObjectId() : null;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Button);
            // Constant tag 1, the value ButtonObjectType names Item, fills the byte that Read
            // skips.
            w.WriteInteger(NwnWireType.Byte, 1);
            w.WriteObjectId(Item);
            w.WriteInt(PropertyId);
            // The flag is always written and the id follows only when present, the flag-then-value
            // order that Read expects.
            w.WriteBool(SecondaryItem.HasValue);
            if (SecondaryItem is { } id)
                w.WriteObjectId(id);
        }
    }

    /// <summary>
    /// Tag 0 slot with no payload: Read and Write touch nothing, so the tag byte alone encodes the
    /// slot.
    /// </summary>
    public sealed class ButtonEmpty : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Item slot payload (tag 1): two optional parts, each encoded as a boolean presence flag
    /// followed by the struct only when the flag is true. Example: with Primary set and Secondary
    /// null, Write emits true, the PrimaryItem fields, then false and nothing more.
    /// </summary>
    public sealed class ButtonItem : INwnStruct
    {
        [NwnField("primary")]
        public PrimaryItem? Primary { get; set; }

        [NwnField("secondary")]
        public SecondaryItem? Secondary { get; set; }

        public void Read(NwnReader r)
        {
            // Each flag is read before its struct. On false the property is set to null
            // explicitly, so an instance that is read again drops a value from an earlier read.
            if (r.ReadBool())
            {
                Primary = r.ReadStruct<PrimaryItem>();
            }
            else
            {
                Primary = null;
            }

            if (r.ReadBool())
            {
                Secondary = r.ReadStruct<SecondaryItem>();
            }
            else
            {
                Secondary = null;
            }
        }

        public void Write(NwnWriter w)
        {
            // Presence comes from NwnCond.Truthy. Its result is both written as the flag and used
            // to gate the struct, so the flag and the payload the reader sees always agree.
            var hasPrimary = NwnCond.Truthy(Primary);
            w.WriteBool(hasPrimary);
            if (hasPrimary)
                w.WriteStruct(Primary!);

            // Same flag-then-struct pattern for the second part; it is written after the first,
            // matching Read's order.
            var hasSecondary = NwnCond.Truthy(Secondary);
            w.WriteBool(hasSecondary);
            if (hasSecondary)
                w.WriteStruct(Secondary!);
        }

        /// <summary>
        /// Main item of an item slot: object id, int property id, then the item's
        /// appearance-and-properties struct from GameObjUpdateAppearanceMessages, in that order.
        /// </summary>
        public sealed class PrimaryItem : INwnStruct
        {
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("property_id")]
            public int PropertyId { get; set; }

            [NwnField("item")]
            public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

            /// <summary>
            /// Field order here must match Write exactly, because the reader has no field markers
            /// to realign on.
            /// </summary>
            public void Read(NwnReader r)
            {
                ObjectId = r.ReadObjectId();
                PropertyId = r.ReadInt();
                Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(ObjectId);
                w.WriteInt(PropertyId);
                w.WriteStruct(Item);
            }
        }

        /// <summary>
        /// Like PrimaryItem without the property id: object id, then the appearance struct.
        /// </summary>
        public sealed class SecondaryItem : INwnStruct
        {
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("item")]
            public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

            public void Read(NwnReader r)
            {
                ObjectId = r.ReadObjectId();
                Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(ObjectId);
                w.WriteStruct(Item);
            }
        }
    }

    /// <summary>
    /// Spell slot payload (tag 2), in order: a byte, a dword spell id, then two more bytes.
    /// Changing any width here shifts every slot read after it in GuiQuickbarSetAllButtons.
    /// </summary>
    public sealed class ButtonSpell : INwnStruct
    {
        [NwnField("multi_class")]
        public byte MultiClass { get; set; }

        /// <summary>
        /// Unsigned and read as a dword, as ButtonSpellLikeAbility also reads its spell id.
        /// </summary>
        [NwnField("spell_id")]
        public uint SpellId { get; set; }

        [NwnField("meta_type")]
        public byte MetaType { get; set; }

        [NwnField("domain_level")]
        public byte DomainLevel { get; set; }

        /// <summary>
        /// Read and Write keep the same four-field order; the reader has nothing but this order to
        /// find each field.
        /// </summary>
        public void Read(NwnReader r)
        {
            MultiClass = r.ReadByte();
            SpellId = r.ReadDword();
            MetaType = r.ReadByte();
            DomainLevel = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(MultiClass);
            w.WriteDword(SpellId);
            w.WriteByte(MetaType);
            w.WriteByte(DomainLevel);
        }
    }

    /// <summary>
    /// Skill slot payload (tag 3): a single int. Many slot types share this one-int shape, but each
    /// has its own class so every tag maps to exactly one type.
    /// </summary>
    public sealed class ButtonSkill : INwnStruct
    {
        [NwnField("skill_id")]
        public int SkillId { get; set; }

        public void Read(NwnReader r)
        {
            SkillId = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(SkillId);
        }
    }

    /// <summary>
    /// Feat slot payload (tag 4): a single int.
    /// </summary>
    public sealed class ButtonFeat : INwnStruct
    {
        [NwnField("feat_id")]
        public int FeatId { get; set; }

        public void Read(NwnReader r)
        {
            FeatId = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(FeatId);
        }
    }

    /// <summary>
    /// Tag 6 slot with no payload, encoded by the tag byte alone.
    /// </summary>
    public sealed class ButtonDialog : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 7 slot with no payload.
    /// </summary>
    public sealed class ButtonAttack : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Emote slot payload (tag 8): a single int.
    /// </summary>
    public sealed class ButtonEmote : INwnStruct
    {
        [NwnField("emote_id")]
        public int EmoteId { get; set; }

        public void Read(NwnReader r)
        {
            EmoteId = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(EmoteId);
        }
    }

    /// <summary>
    /// Mode-toggle slot payload (tag 10): a single int.
    /// </summary>
    public sealed class ButtonModeToggle : INwnStruct
    {
        [NwnField("mode")]
        public int Mode { get; set; }

        public void Read(NwnReader r)
        {
            Mode = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Mode);
        }
    }

    /// <summary>
    /// Tag 11 payload: a resref followed by a string. The resref goes through the reader's resref
    /// routine and the tooltip through its plain string routine, so the two calls must not be
    /// swapped. Tags 12 to 17 use the same two-field layout.
    /// </summary>
    public sealed class ButtonDMCreateCreature : INwnStruct
    {
        /// <summary>
        /// Both strings default to empty so Write has a non-null value on a fresh instance.
        /// </summary>
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 12 payload, same resref-then-string layout as tag 11.
    /// </summary>
    public sealed class ButtonDMCreateItem : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 13 payload, resref then string.
    /// </summary>
    public sealed class ButtonDMCreateEncounter : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 14 payload, resref then string.
    /// </summary>
    public sealed class ButtonDMCreateWaypoint : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 15 payload, resref then string.
    /// </summary>
    public sealed class ButtonDMCreateTrigger : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 16 payload, resref then string.
    /// </summary>
    public sealed class ButtonDMCreatePortal : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 17 payload, resref then string; the last of the resref-plus-tooltip group.
    /// </summary>
    public sealed class ButtonDMCreatePlaceable : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        [NwnField("tooltip")]
        public string Tooltip { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
            Tooltip = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
            w.WriteString(Tooltip);
        }
    }

    /// <summary>
    /// Tag 18 payload: two plain strings, label then command. Both go through ReadString, unlike
    /// the resref-based tags 11 to 17.
    /// </summary>
    public sealed class ButtonCommandLine : INwnStruct
    {
        [NwnField("label")]
        public string Label { get; set; } = "";

        [NwnField("cmd")]
        public string Cmd { get; set; } = "";

        public void Read(NwnReader r)
        {
            Label = r.ReadString();
            Cmd = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteString(Label);
            w.WriteString(Cmd);
        }
    }

    /// <summary>
    /// Tag 19 slot with no payload.
    /// </summary>
    public sealed class ButtonDMMakeInvulnerable : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 20 slot with no payload.
    /// </summary>
    public sealed class ButtonDMForceRest : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 21 slot with no payload.
    /// </summary>
    public sealed class ButtonDMGoto : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 22 slot with no payload.
    /// </summary>
    public sealed class ButtonDMHeal : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 23 slot with no payload.
    /// </summary>
    public sealed class ButtonDMKill : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 24 slot with no payload.
    /// </summary>
    public sealed class ButtonDMPossess : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 25 slot with no payload. No class or enum member exists for 26; the next tag is 27.
    /// </summary>
    public sealed class ButtonDMImpersonate : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 27 payload: a single int amount, not range-checked here.
    /// </summary>
    public sealed class ButtonDMGiveGold : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 28 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMTakeGold : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 29 payload: only a resref, with no tooltip string after it.
    /// </summary>
    public sealed class ButtonDMGiveItem : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
        }
    }

    /// <summary>
    /// Tag 30 payload: only a resref.
    /// </summary>
    public sealed class ButtonDMTakeItem : INwnStruct
    {
        [NwnField("resref")]
        public string Resref { get; set; } = "";

        public void Read(NwnReader r)
        {
            Resref = r.ReadResRef();
        }

        public void Write(NwnWriter w)
        {
            w.WriteResRef(Resref);
        }
    }

    /// <summary>
    /// Tag 31 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMGiveXP : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 32 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMTakeXP : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 33 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMGiveLevel : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 34 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMTakeLevel : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 35 slot with no payload.
    /// </summary>
    public sealed class ButtonDMLimbo : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 36 slot with no payload.
    /// </summary>
    public sealed class ButtonDMToggleAI : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 37 payload: a single int side count, taken as read with no range check.
    /// </summary>
    public sealed class ButtonRollDie : INwnStruct
    {
        [NwnField("num_sides")]
        public int NumSides { get; set; }

        public void Read(NwnReader r)
        {
            NumSides = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(NumSides);
        }
    }

    /// <summary>
    /// Tag 38 slot with no payload.
    /// </summary>
    public sealed class ButtonPossessFamiliar : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 39 payload, in order: an int command, a 16-bit word for the associate type, then an
    /// object id. This is the only slot struct that uses a word.
    /// </summary>
    public sealed class ButtonAssociateCommand : INwnStruct
    {
        [NwnField("command")]
        public int Command { get; set; }

        [NwnField("associate_type")]
        public ushort AssociateType { get; set; }

        [NwnField("associate_id")]
        public uint AssociateId { get; set; }

        /// <summary>
        /// The word sits between the int and the object id; reading it as any other width would
        /// misplace the object id.
        /// </summary>
        public void Read(NwnReader r)
        {
            Command = r.ReadInt();
            AssociateType = r.ReadWord();
            AssociateId = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Command);
            w.WriteWord(AssociateType);
            w.WriteObjectId(AssociateId);
        }
    }

    /// <summary>
    /// Tag 40 slot with no payload.
    /// </summary>
    public sealed class ButtonExamine : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 41 slot with no payload.
    /// </summary>
    public sealed class ButtonBarter : INwnStruct
    {
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Tag 42 payload: a single int.
    /// </summary>
    public sealed class ButtonQuickChat : INwnStruct
    {
        [NwnField("quick_chat_id")]
        public int QuickChatId { get; set; }

        public void Read(NwnReader r)
        {
            QuickChatId = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(QuickChatId);
        }
    }

    /// <summary>
    /// Tag 43 payload: a single int feat id.
    /// </summary>
    public sealed class ButtonCancelPolymorph : INwnStruct
    {
        [NwnField("revert_feat_id")]
        public int RevertFeatId { get; set; }

        public void Read(NwnReader r)
        {
            RevertFeatId = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(RevertFeatId);
        }
    }

    /// <summary>
    /// Tag 44 payload: a dword spell id followed by a single caster-level byte.
    /// </summary>
    public sealed class ButtonSpellLikeAbility : INwnStruct
    {
        [NwnField("spell_id")]
        public uint SpellId { get; set; }

        [NwnField("caster_level")]
        public byte CasterLevel { get; set; }

        public void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
            CasterLevel = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
            w.WriteByte(CasterLevel);
        }
    }

    /// <summary>
    /// Tag 45 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMGiveGood : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 46 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMGiveEvil : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 47 payload: a single int amount.
    /// </summary>
    public sealed class ButtonDMGiveLawful : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Tag 48 payload: a single int amount; 48 is the highest tag any switch accepts.
    /// </summary>
    public sealed class ButtonDMGiveChaotic : INwnStruct
    {
        [NwnField("amount")]
        public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
        }
    }

    /// <summary>
    /// Whole-bar message, minor 1, usable in either direction: exactly 36 tagged slots back to
    /// back, with no count prefix. Example: a bar whose first slot is a feat and whose other 35 are
    /// empty is written as tag 4 and the feat's int, then 35 tag-0 bytes with nothing after them.
    /// </summary>
    public sealed class GuiQuickbarSetAllButtons : NwnMessage
    {
        public const byte MajorId = 30;
        public const byte MinorId = 1;

        /// <summary>
        /// Each entry pairs a tag with the Button* instance for that tag. Write casts Value to the
        /// class its tag selects, so a mismatched pair throws InvalidCastException.
        /// </summary>
        [NwnField("slots")]
        public List<NwnTagged> Slots { get; set; } = new();

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        public override void Read(NwnReader r)
        {
            // The slot count is fixed at 36 rather than read from the wire. Math.Max only guards
            // the list capacity against a negative count, which this constant never gives.
            var loop = 36;
            var list = new List<NwnTagged>(Math.Max(0, loop));
            for (var i = 0; i < loop; i++)
            {
                NwnTagged item;
                // Each pass reads a tag and then exactly that variant's fields. A struct that
                // reads one field too many or too few therefore shifts every later slot.
                var b = r.ReadInteger(NwnWireType.Byte);
                switch (b)
                {
                // Tag 0 reads an empty struct, so the slot uses only its tag byte.
                case 0:
                {
                    var v = r.ReadStruct<ButtonEmpty>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 1:
                {
                    var v = r.ReadStruct<ButtonItem>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 2:
                {
                    var v = r.ReadStruct<ButtonSpell>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 3:
                {
                    var v = r.ReadStruct<ButtonSkill>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 4:
                {
                    var v = r.ReadStruct<ButtonFeat>();
                    item = new NwnTagged(b, v);
                    break;
                }

                // There is no case for tag 5, so a slot tagged 5 falls to default and aborts the
                // whole read.
                case 6:
                {
                    var v = r.ReadStruct<ButtonDialog>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 7:
                {
                    var v = r.ReadStruct<ButtonAttack>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 8:
                {
                    var v = r.ReadStruct<ButtonEmote>();
                    item = new NwnTagged(b, v);
                    break;
                }

                // Tag 9 likewise has no case here and throws.
                case 10:
                {
                    var v = r.ReadStruct<ButtonModeToggle>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 11:
                {
                    var v = r.ReadStruct<ButtonDMCreateCreature>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 12:
                {
                    var v = r.ReadStruct<ButtonDMCreateItem>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 13:
                {
                    var v = r.ReadStruct<ButtonDMCreateEncounter>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 14:
                {
                    var v = r.ReadStruct<ButtonDMCreateWaypoint>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 15:
                {
                    var v = r.ReadStruct<ButtonDMCreateTrigger>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 16:
                {
                    var v = r.ReadStruct<ButtonDMCreatePortal>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 17:
                {
                    var v = r.ReadStruct<ButtonDMCreatePlaceable>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 18:
                {
                    var v = r.ReadStruct<ButtonCommandLine>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 19:
                {
                    var v = r.ReadStruct<ButtonDMMakeInvulnerable>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 20:
                {
                    var v = r.ReadStruct<ButtonDMForceRest>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 21:
                {
                    var v = r.ReadStruct<ButtonDMGoto>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 22:
                {
                    var v = r.ReadStruct<ButtonDMHeal>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 23:
                {
                    var v = r.ReadStruct<ButtonDMKill>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 24:
                {
                    var v = r.ReadStruct<ButtonDMPossess>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 25:
                {
                    var v = r.ReadStruct<ButtonDMImpersonate>();
                    item = new NwnTagged(b, v);
                    break;
                }

                // Tag 26 has no case either; the cases resume at 27.
                case 27:
                {
                    var v = r.ReadStruct<ButtonDMGiveGold>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 28:
                {
                    var v = r.ReadStruct<ButtonDMTakeGold>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 29:
                {
                    var v = r.ReadStruct<ButtonDMGiveItem>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 30:
                {
                    var v = r.ReadStruct<ButtonDMTakeItem>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 31:
                {
                    var v = r.ReadStruct<ButtonDMGiveXP>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 32:
                {
                    var v = r.ReadStruct<ButtonDMTakeXP>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 33:
                {
                    var v = r.ReadStruct<ButtonDMGiveLevel>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 34:
                {
                    var v = r.ReadStruct<ButtonDMTakeLevel>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 35:
                {
                    var v = r.ReadStruct<ButtonDMLimbo>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 36:
                {
                    var v = r.ReadStruct<ButtonDMToggleAI>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 37:
                {
                    var v = r.ReadStruct<ButtonRollDie>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 38:
                {
                    var v = r.ReadStruct<ButtonPossessFamiliar>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 39:
                {
                    var v = r.ReadStruct<ButtonAssociateCommand>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 40:
                {
                    var v = r.ReadStruct<ButtonExamine>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 41:
                {
                    var v = r.ReadStruct<ButtonBarter>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 42:
                {
                    var v = r.ReadStruct<ButtonQuickChat>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 43:
                {
                    var v = r.ReadStruct<ButtonCancelPolymorph>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 44:
                {
                    var v = r.ReadStruct<ButtonSpellLikeAbility>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 45:
                {
                    var v = r.ReadStruct<ButtonDMGiveGood>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 46:
                {
                    var v = r.ReadStruct<ButtonDMGiveEvil>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 47:
                {
                    var v = r.ReadStruct<ButtonDMGiveLawful>();
                    item = new NwnTagged(b, v);
                    break;
                }

                case 48:
                {
                    var v = r.ReadStruct<ButtonDMGiveChaotic>();
                    item = new NwnTagged(b, v);
                    break;
                }

                // Any tag not listed, including 5, 9, 26 and values above 48, lands here.
                default:
                    // The read aborts here. The list is assigned to Slots only after all 36 slots
                    // parse, so Slots keeps its previous contents when this throws.
                    throw new NwnWireException($"slots_item: unknown variant {b}");
                }

                list.Add(item);
            }
            // Slots is replaced with a new list instead of being filled in place.
            Slots = list;
        }

        public override void Write(NwnWriter w)
        {
            // Slots are written in list order with no count or padding, so the list needs 36
            // entries for Read to parse the output back.
            foreach (var item in Slots)
            {
                var t = item.Tag;
                // The tag byte is written before the switch, so for an unknown tag it is already
                // in the writer when the exception is thrown.
                w.WriteInteger(NwnWireType.Byte, t);
                switch (t)
                {
                case 0L:
                {
                    // Each case casts Value to the class matching its tag before writing; the
                    // payload is only the struct's fields, since the tag is already out.
                    var v = (ButtonEmpty)item.Value; w.WriteStruct(v);
                    break;
                }

                case 1L:
                {
                    var v = (ButtonItem)item.Value; w.WriteStruct(v);
                    break;
                }

                case 2L:
                {
                    var v = (ButtonSpell)item.Value; w.WriteStruct(v);
                    break;
                }

                case 3L:
                {
                    var v = (ButtonSkill)item.Value; w.WriteStruct(v);
                    break;
                }

                case 4L:
                {
                    var v = (ButtonFeat)item.Value; w.WriteStruct(v);
                    break;
                }

                case 6L:
                {
                    var v = (ButtonDialog)item.Value; w.WriteStruct(v);
                    break;
                }

                case 7L:
                {
                    var v = (ButtonAttack)item.Value; w.WriteStruct(v);
                    break;
                }

                case 8L:
                {
                    var v = (ButtonEmote)item.Value; w.WriteStruct(v);
                    break;
                }

                case 10L:
                {
                    var v = (ButtonModeToggle)item.Value; w.WriteStruct(v);
                    break;
                }

                case 11L:
                {
                    var v = (ButtonDMCreateCreature)item.Value; w.WriteStruct(v);
                    break;
                }

                case 12L:
                {
                    var v = (ButtonDMCreateItem)item.Value; w.WriteStruct(v);
                    break;
                }

                case 13L:
                {
                    var v = (ButtonDMCreateEncounter)item.Value; w.WriteStruct(v);
                    break;
                }

                case 14L:
                {
                    var v = (ButtonDMCreateWaypoint)item.Value; w.WriteStruct(v);
                    break;
                }

                case 15L:
                {
                    var v = (ButtonDMCreateTrigger)item.Value; w.WriteStruct(v);
                    break;
                }

                case 16L:
                {
                    var v = (ButtonDMCreatePortal)item.Value; w.WriteStruct(v);
                    break;
                }

                case 17L:
                {
                    var v = (ButtonDMCreatePlaceable)item.Value; w.WriteStruct(v);
                    break;
                }

                case 18L:
                {
                    var v = (ButtonCommandLine)item.Value; w.WriteStruct(v);
                    break;
                }

                case 19L:
                {
                    var v = (ButtonDMMakeInvulnerable)item.Value; w.WriteStruct(v);
                    break;
                }

                case 20L:
                {
                    var v = (ButtonDMForceRest)item.Value; w.WriteStruct(v);
                    break;
                }

                case 21L:
                {
                    var v = (ButtonDMGoto)item.Value; w.WriteStruct(v);
                    break;
                }

                case 22L:
                {
                    var v = (ButtonDMHeal)item.Value; w.WriteStruct(v);
                    break;
                }

                case 23L:
                {
                    var v = (ButtonDMKill)item.Value; w.WriteStruct(v);
                    break;
                }

                case 24L:
                {
                    var v = (ButtonDMPossess)item.Value; w.WriteStruct(v);
                    break;
                }

                case 25L:
                {
                    var v = (ButtonDMImpersonate)item.Value; w.WriteStruct(v);
                    break;
                }

                case 27L:
                {
                    var v = (ButtonDMGiveGold)item.Value; w.WriteStruct(v);
                    break;
                }

                case 28L:
                {
                    var v = (ButtonDMTakeGold)item.Value; w.WriteStruct(v);
                    break;
                }

                case 29L:
                {
                    var v = (ButtonDMGiveItem)item.Value; w.WriteStruct(v);
                    break;
                }

                case 30L:
                {
                    var v = (ButtonDMTakeItem)item.Value; w.WriteStruct(v);
                    break;
                }

                case 31L:
                {
                    var v = (ButtonDMGiveXP)item.Value; w.WriteStruct(v);
                    break;
                }

                case 32L:
                {
                    var v = (ButtonDMTakeXP)item.Value; w.WriteStruct(v);
                    break;
                }

                case 33L:
                {
                    var v = (ButtonDMGiveLevel)item.Value; w.WriteStruct(v);
                    break;
                }

                case 34L:
                {
                    var v = (ButtonDMTakeLevel)item.Value; w.WriteStruct(v);
                    break;
                }

                case 35L:
                {
                    var v = (ButtonDMLimbo)item.Value; w.WriteStruct(v);
                    break;
                }

                case 36L:
                {
                    var v = (ButtonDMToggleAI)item.Value; w.WriteStruct(v);
                    break;
                }

                case 37L:
                {
                    var v = (ButtonRollDie)item.Value; w.WriteStruct(v);
                    break;
                }

                case 38L:
                {
                    var v = (ButtonPossessFamiliar)item.Value; w.WriteStruct(v);
                    break;
                }

                case 39L:
                {
                    var v = (ButtonAssociateCommand)item.Value; w.WriteStruct(v);
                    break;
                }

                case 40L:
                {
                    var v = (ButtonExamine)item.Value; w.WriteStruct(v);
                    break;
                }

                case 41L:
                {
                    var v = (ButtonBarter)item.Value; w.WriteStruct(v);
                    break;
                }

                case 42L:
                {
                    var v = (ButtonQuickChat)item.Value; w.WriteStruct(v);
                    break;
                }

                case 43L:
                {
                    var v = (ButtonCancelPolymorph)item.Value; w.WriteStruct(v);
                    break;
                }

                case 44L:
                {
                    var v = (ButtonSpellLikeAbility)item.Value; w.WriteStruct(v);
                    break;
                }

                case 45L:
                {
                    var v = (ButtonDMGiveGood)item.Value; w.WriteStruct(v);
                    break;
                }

                case 46L:
                {
                    var v = (ButtonDMGiveEvil)item.Value; w.WriteStruct(v);
                    break;
                }

                case 47L:
                {
                    var v = (ButtonDMGiveLawful)item.Value; w.WriteStruct(v);
                    break;
                }

                case 48L:
                {
                    var v = (ButtonDMGiveChaotic)item.Value; w.WriteStruct(v);
                    break;
                }

                // An unknown tag throws after its byte and any earlier slots have already been
                // written.
                default:
                    throw new NwnWireException($"slots_item: unknown variant {t}");
                }
            }
        }
    }

    /// <summary>
    /// Single-slot message, minor 2, usable in either direction: a button index byte, a tag byte,
    /// then that variant's payload. Example: button 5 holding a skill with id 3 writes byte 5, tag
    /// 3, then 3 through WriteInt. It shares 30/2 with GuiQuickbarSetItemButton, whose tag-1 body
    /// carries an object id directly rather than ButtonItem's presence flags and nested structs.
    /// </summary>
    public sealed class GuiQuickbarSetButton : NwnMessage
    {
        public const byte MajorId = 30;
        public const byte MinorId = 2;

        [NwnField("button")]
        public byte Button { get; set; }

        /// <summary>
        /// Starts as null despite its non-nullable type. It must be set, by Read or by the caller,
        /// before Write, which reads Slot.Tag directly.
        /// </summary>
        [NwnField("slot")]
        public NwnTagged Slot { get; set; } = null!;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        public override void Read(NwnReader r)
        {
            // Button is stored before the tag is checked. If the tag is unknown, Button holds the
            // new value while Slot keeps its old one.
            Button = r.ReadByte();
            // The tag is read through the same one-byte integer call that the whole-bar message
            // uses, and the cases mirror its list.
            var tag0 = r.ReadInteger(NwnWireType.Byte);
            switch (tag0)
            {
            case 0L:
            {
                var v = r.ReadStruct<ButtonEmpty>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 1L:
            {
                var v = r.ReadStruct<ButtonItem>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 2L:
            {
                var v = r.ReadStruct<ButtonSpell>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 3L:
            {
                var v = r.ReadStruct<ButtonSkill>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 4L:
            {
                var v = r.ReadStruct<ButtonFeat>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            // As in GuiQuickbarSetAllButtons, tag 5 has no case; tags 9 and 26 are also skipped
            // further down.
            case 6L:
            {
                var v = r.ReadStruct<ButtonDialog>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 7L:
            {
                var v = r.ReadStruct<ButtonAttack>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 8L:
            {
                var v = r.ReadStruct<ButtonEmote>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 10L:
            {
                var v = r.ReadStruct<ButtonModeToggle>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 11L:
            {
                var v = r.ReadStruct<ButtonDMCreateCreature>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 12L:
            {
                var v = r.ReadStruct<ButtonDMCreateItem>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 13L:
            {
                var v = r.ReadStruct<ButtonDMCreateEncounter>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 14L:
            {
                var v = r.ReadStruct<ButtonDMCreateWaypoint>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 15L:
            {
                var v = r.ReadStruct<ButtonDMCreateTrigger>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 16L:
            {
                var v = r.ReadStruct<ButtonDMCreatePortal>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 17L:
            {
                var v = r.ReadStruct<ButtonDMCreatePlaceable>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 18L:
            {
                var v = r.ReadStruct<ButtonCommandLine>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 19L:
            {
                var v = r.ReadStruct<ButtonDMMakeInvulnerable>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 20L:
            {
                var v = r.ReadStruct<ButtonDMForceRest>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 21L:
            {
                var v = r.ReadStruct<ButtonDMGoto>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 22L:
            {
                var v = r.ReadStruct<ButtonDMHeal>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 23L:
            {
                var v = r.ReadStruct<ButtonDMKill>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 24L:
            {
                var v = r.ReadStruct<ButtonDMPossess>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 25L:
            {
                var v = r.ReadStruct<ButtonDMImpersonate>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 27L:
            {
                var v = r.ReadStruct<ButtonDMGiveGold>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 28L:
            {
                var v = r.ReadStruct<ButtonDMTakeGold>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 29L:
            {
                var v = r.ReadStruct<ButtonDMGiveItem>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 30L:
            {
                var v = r.ReadStruct<ButtonDMTakeItem>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 31L:
            {
                var v = r.ReadStruct<ButtonDMGiveXP>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 32L:
            {
                var v = r.ReadStruct<ButtonDMTakeXP>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 33L:
            {
                var v = r.ReadStruct<ButtonDMGiveLevel>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 34L:
            {
                var v = r.ReadStruct<ButtonDMTakeLevel>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 35L:
            {
                var v = r.ReadStruct<ButtonDMLimbo>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 36L:
            {
                var v = r.ReadStruct<ButtonDMToggleAI>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 37L:
            {
                var v = r.ReadStruct<ButtonRollDie>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 38L:
            {
                var v = r.ReadStruct<ButtonPossessFamiliar>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 39L:
            {
                var v = r.ReadStruct<ButtonAssociateCommand>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 40L:
            {
                var v = r.ReadStruct<ButtonExamine>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 41L:
            {
                var v = r.ReadStruct<ButtonBarter>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 42L:
            {
                var v = r.ReadStruct<ButtonQuickChat>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 43L:
            {
                var v = r.ReadStruct<ButtonCancelPolymorph>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 44L:
            {
                var v = r.ReadStruct<ButtonSpellLikeAbility>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 45L:
            {
                var v = r.ReadStruct<ButtonDMGiveGood>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 46L:
            {
                var v = r.ReadStruct<ButtonDMGiveEvil>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 47L:
            {
                var v = r.ReadStruct<ButtonDMGiveLawful>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            case 48L:
            {
                var v = r.ReadStruct<ButtonDMGiveChaotic>();
                Slot = new NwnTagged(tag0, v);
                break;
            }

            // Tags with no case, including 5, 9, 26 and anything above 48, end here.
            default:
                // Throws without assigning Slot, so a Read that fails here leaves Slot as it was.
                throw new NwnWireException($"slot: unknown variant {tag0}");
            }
        }

        public override void Write(NwnWriter w)
        {
            // The button index goes first, then the tag, matching the order Read consumes them.
            w.WriteByte(Button);
            var tag1 = Slot.Tag;
            // The tag is written before the switch, so an unknown tag leaves both bytes in the
            // writer when the exception is thrown.
            w.WriteInteger(NwnWireType.Byte, tag1);
            switch (tag1)
            {
            case 0L:
            {
                // Each cast must match the tag: a ButtonItem stored under tag 0, for example,
                // throws InvalidCastException here.
                var v = (ButtonEmpty)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 1L:
            {
                var v = (ButtonItem)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 2L:
            {
                var v = (ButtonSpell)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 3L:
            {
                var v = (ButtonSkill)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 4L:
            {
                var v = (ButtonFeat)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 6L:
            {
                var v = (ButtonDialog)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 7L:
            {
                var v = (ButtonAttack)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 8L:
            {
                var v = (ButtonEmote)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 10L:
            {
                var v = (ButtonModeToggle)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 11L:
            {
                var v = (ButtonDMCreateCreature)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 12L:
            {
                var v = (ButtonDMCreateItem)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 13L:
            {
                var v = (ButtonDMCreateEncounter)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 14L:
            {
                var v = (ButtonDMCreateWaypoint)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 15L:
            {
                var v = (ButtonDMCreateTrigger)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 16L:
            {
                var v = (ButtonDMCreatePortal)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 17L:
            {
                var v = (ButtonDMCreatePlaceable)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 18L:
            {
                var v = (ButtonCommandLine)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 19L:
            {
                var v = (ButtonDMMakeInvulnerable)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 20L:
            {
                var v = (ButtonDMForceRest)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 21L:
            {
                var v = (ButtonDMGoto)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 22L:
            {
                var v = (ButtonDMHeal)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 23L:
            {
                var v = (ButtonDMKill)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 24L:
            {
                var v = (ButtonDMPossess)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 25L:
            {
                var v = (ButtonDMImpersonate)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 27L:
            {
                var v = (ButtonDMGiveGold)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 28L:
            {
                var v = (ButtonDMTakeGold)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 29L:
            {
                var v = (ButtonDMGiveItem)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 30L:
            {
                var v = (ButtonDMTakeItem)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 31L:
            {
                var v = (ButtonDMGiveXP)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 32L:
            {
                var v = (ButtonDMTakeXP)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 33L:
            {
                var v = (ButtonDMGiveLevel)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 34L:
            {
                var v = (ButtonDMTakeLevel)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 35L:
            {
                var v = (ButtonDMLimbo)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 36L:
            {
                var v = (ButtonDMToggleAI)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 37L:
            {
                var v = (ButtonRollDie)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 38L:
            {
                var v = (ButtonPossessFamiliar)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 39L:
            {
                var v = (ButtonAssociateCommand)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 40L:
            {
                var v = (ButtonExamine)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 41L:
            {
                var v = (ButtonBarter)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 42L:
            {
                var v = (ButtonQuickChat)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 43L:
            {
                var v = (ButtonCancelPolymorph)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 44L:
            {
                var v = (ButtonSpellLikeAbility)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 45L:
            {
                var v = (ButtonDMGiveGood)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 46L:
            {
                var v = (ButtonDMGiveEvil)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 47L:
            {
                var v = (ButtonDMGiveLawful)Slot.Value; w.WriteStruct(v);
                break;
            }

            case 48L:
            {
                var v = (ButtonDMGiveChaotic)Slot.Value; w.WriteStruct(v);
                break;
            }

            default:
                // Reached for any tag without a case; the button and tag bytes have already been
                // written.
                throw new NwnWireException($"slot: unknown variant {tag1}");
            }
        }
    }

    /// <summary>
    /// Names the slot tag values and is backed by long. It lists Script (5) and
    /// ItemPropertyCastspell (9), which have no case in the message switches, and it has no member
    /// for 26. The switches compare against literal numbers, so any value changed here has to be
    /// changed in each switch as well.
    /// </summary>
    public enum ButtonObjectType : long
    {
        Empty = 0,
        Item = 1,
        Spell = 2,
        Skill = 3,
        Feat = 4,
        Script = 5,
        Dialog = 6,
        Attack = 7,
        Emote = 8,
        ItemPropertyCastspell = 9,
        ModeToggle = 10,
        DmCreateCreature = 11,
        DmCreateItem = 12,
        DmCreateEncounter = 13,
        DmCreateWaypoint = 14,
        DmCreateTrigger = 15,
        DmCreatePortal = 16,
        DmCreatePlaceable = 17,
        CommandLine = 18,
        DmMakeinvulnerable = 19,
        DmForcerest = 20,
        DmGoto = 21,
        DmHeal = 22,
        DmKill = 23,
        DmPossess = 24,
        DmImpersonate = 25,
        DmGivegold = 27,
        DmTakegold = 28,
        DmGiveitem = 29,
        DmTakeitem = 30,
        DmGivexp = 31,
        DmTakexp = 32,
        DmGivelevel = 33,
        DmTakelevel = 34,
        DmLimbo = 35,
        DmToggleai = 36,
        Rolldie = 37,
        PossessFamiliar = 38,
        AssociateCommand = 39,
        Examine = 40,
        Barter = 41,
        QuickChat = 42,
        Cancelpolymorph = 43,
        Spelllikeability = 44,
        DmGivegood = 45,
        DmGiveevil = 46,
        DmGivelawful = 47,
        DmGivechaotic = 48,
    }
}
