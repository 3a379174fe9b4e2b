/*
 * Defines message types that all share major id 18 and differ by minor id, each declaring a
 * ServerToClient direction, NwnField-tagged properties, and a Read/Write pair that decodes from an
 * NwnReader and encodes to an NwnWriter. In each class, Read and Write visit the same fields in
 * the same order with the same extra arguments, and that pairing must be kept whenever a field
 * changes. Most types carry fixed fields. CastSpell and ModifySelection read or write some fields
 * only when earlier fields meet conditions, and they set the skipped ones to null. Properties are
 * plain mutable state that a caller fills before Write or inspects after Read.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

using ModifySelectionAction = WelleDex.Net.Nwn.Messages.ClientSideMessageMiscMessages.ClientSideMessageModifySelection.ModifySelectionAction;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Static holder only: the nested classes are the messages, and ModifySelectionAction is aliased at
/// the top of the file so Action can be typed without its full nesting path.
/// </summary>
public static class ClientSideMessageMiscMessages
{
    public sealed class ClientSideMessageSimpleAdjective : NwnMessage
    {
        /// <summary>
        /// Major and minor together identify a message, and every class here uses major 18, so the
        /// minor id alone tells them apart within this file.
        /// </summary>
        public const byte MajorId = 18;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("adjective_strref")]
        public uint AdjectiveStrref { get; set; }

        /// <summary>
        /// Wire order is object id, then dword. Write emits the same two fields in the same order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AdjectiveStrref = r.ReadDword(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteDword(AdjectiveStrref, 0);
        }
    }

    public sealed class ClientSideMessageUseSkill : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("skill_strref")]
        public uint SkillStrref { get; set; }
        [NwnField("die_roll")]
        public byte DieRoll { get; set; }
        [NwnField("modifier")]
        public sbyte Modifier { get; set; }
        [NwnField("difficulty_class")]
        public byte DifficultyClass { get; set; }
        [NwnField("is_take20")]
        public bool IsTake20 { get; set; }
        [NwnField("result")]
        public byte Result { get; set; }

        /// <summary>
        /// Seven fields are read in fixed order: object id, dword, byte, signed char, byte, bool,
        /// byte. The second arguments passed to ReadByte (5 and 7) are repeated exactly in Write
        /// and must stay paired with them.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            SkillStrref = r.ReadDword(0);
            DieRoll = r.ReadByte(5);
            // ReadChar is paired with an sbyte property, so the modifier can hold negative values,
            // unlike the byte fields around it.
            Modifier = r.ReadChar(0);
            DifficultyClass = r.ReadByte(7);
            IsTake20 = r.ReadBool();
            Result = r.ReadByte(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteDword(SkillStrref, 0);
            w.WriteByte(DieRoll, 5);
            w.WriteChar(Modifier, 0);
            w.WriteByte(DifficultyClass, 7);
            w.WriteBool(IsTake20);
            w.WriteByte(Result, 0);
        }
    }

    public sealed class ClientSideMessagePolymorph : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 17;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("morpher")]
        public uint Morpher { get; set; }
        [NwnField("is_polymorphed")]
        public bool IsPolymorphed { get; set; }
        [NwnField("allow_cancel")]
        public bool AllowCancel { get; set; }

        /// <summary>
        /// Two bools follow the object id. Swapping their order here or in Write would silently
        /// exchange IsPolymorphed and AllowCancel, since nothing on the wire labels them.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Morpher = r.ReadObjectId();
            IsPolymorphed = r.ReadBool();
            AllowCancel = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Morpher);
            w.WriteBool(IsPolymorphed);
            w.WriteBool(AllowCancel);
        }
    }

    public sealed class ClientSideMessageVibrate : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 19;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("motor")]
        public int Motor { get; set; }
        [NwnField("strength")]
        public float Strength { get; set; }
        [NwnField("duration")]
        public float Duration { get; set; }

        /// <summary>
        /// An int followed by two floats. Passing default gives the float reads 0f as their second
        /// argument, matching what Write passes.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Motor = r.ReadInt(0);
            Strength = r.ReadFloat(default);
            Duration = r.ReadFloat(default);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Motor, 0);
            w.WriteFloat(Strength, default);
            w.WriteFloat(Duration, default);
        }
    }

    public sealed class ClientSideMessageUnlockAchievement : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 20;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Initialized to an empty string so a newly constructed message has a non-null id before
        /// Read or assignment.
        /// </summary>
        [NwnField("achievement_id")]
        public string AchievementId { get; set; } = "";
        [NwnField("last_value")]
        public int LastValue { get; set; }
        [NwnField("current_value")]
        public int CurrentValue { get; set; }
        [NwnField("maximum_value")]
        public int MaximumValue { get; set; }

        /// <summary>
        /// The string comes first, then three ints in last, current, maximum order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            AchievementId = r.ReadString();
            LastValue = r.ReadInt(0);
            CurrentValue = r.ReadInt(0);
            MaximumValue = r.ReadInt(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(AchievementId);
            w.WriteInt(LastValue, 0);
            w.WriteInt(CurrentValue, 0);
            w.WriteInt(MaximumValue, 0);
        }
    }

    public sealed class ClientSideMessageEnterTargetingMode : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 23;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("valid_object_types")]
        public int ValidObjectTypes { get; set; }
        [NwnField("mouse_cursor_id")]
        public int MouseCursorId { get; set; }
        [NwnField("bad_target_cursor_id")]
        public int BadTargetCursorId { get; set; }

        /// <summary>
        /// Three ints in the order declared. Write emits them in the same order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            ValidObjectTypes = r.ReadInt(0);
            MouseCursorId = r.ReadInt(0);
            BadTargetCursorId = r.ReadInt(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(ValidObjectTypes, 0);
            w.WriteInt(MouseCursorId, 0);
            w.WriteInt(BadTargetCursorId, 0);
        }
    }

    public sealed class ClientSideMessageCastSpell : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 8;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("spell_id")]
        public uint SpellId { get; set; }
        [NwnField("display")]
        public bool Display { get; set; }
        [NwnField("casting")]
        public bool Casting { get; set; }
        [NwnField("is_item_cast")]
        public bool IsItemCast { get; set; }
        [NwnField("is_loc_name")]
        public bool? IsLocName { get; set; }
        [NwnField("item_loc_name")]
        public NwnLocString? ItemLocName { get; set; }
        [NwnField("item_display_name")]
        public string? ItemDisplayName { get; set; }
        [NwnField("base_item_id")]
        public byte? BaseItemId { get; set; }

        /// <summary>
        /// The five fixed fields are always read. The four optional ones after them depend on the
        /// NwnCond.L results of Display, IsItemCast and, for the names, IsLocName.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            SpellId = r.ReadDword(0);
            Display = r.ReadBool();
            Casting = r.ReadBool();
            IsItemCast = r.ReadBool();
            // IsLocName is present only when both Display and IsItemCast give 1. Otherwise it is
            // set to null so a reused instance keeps no stale value.
            if (NwnCond.L(Display) == 1 && NwnCond.L(IsItemCast) == 1)
                IsLocName = r.ReadBool();
            else IsLocName = null;
            // IsLocName's own check chooses the name form. With Display, IsItemCast and IsLocName
            // giving 1, 1, 1, only ItemLocName is read. With 1, 1, 0, only ItemDisplayName is
            // read.
            if (NwnCond.L(IsLocName) == 1 && NwnCond.L(Display) == 1 && NwnCond.L(IsItemCast) == 1)
                ItemLocName = r.ReadLocString();
            else ItemLocName = null;
            // When IsLocName is null, the outer Display and IsItemCast checks have already failed,
            // so this branch cannot fire in that case either.
            if (NwnCond.L(IsLocName) == 0 && NwnCond.L(Display) == 1 && NwnCond.L(IsItemCast) == 1)
                ItemDisplayName = r.ReadString();
            else ItemDisplayName = null;
            // Item casts whose Display gives 0 carry BaseItemId instead. Because Display cannot
            // give both 1 and 0, an item cast never carries a name and a base item id together. If
            // IsItemCast does not give 1, none of the four optional fields is read.
            if (NwnCond.L(Display) == 0 && NwnCond.L(IsItemCast) == 1)
                BaseItemId = r.ReadByte(0);
            else BaseItemId = null;
        }

        /// <summary>
        /// Write repeats Read's conditions in the same order, so the optional fields it emits are
        /// the ones Read will look for. Nullable values required by a condition fall back to false,
        /// a default NwnLocString, or 0.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteDword(SpellId, 0);
            w.WriteBool(Display);
            w.WriteBool(Casting);
            w.WriteBool(IsItemCast);
            if (NwnCond.L(Display) == 1 && NwnCond.L(IsItemCast) == 1)
                w.WriteBool(IsLocName ?? default);
            if (NwnCond.L(IsLocName) == 1 && NwnCond.L(Display) == 1 && NwnCond.L(IsItemCast) == 1)
                w.WriteLocString(ItemLocName ?? default);
            if (NwnCond.L(IsLocName) == 0 && NwnCond.L(Display) == 1 && NwnCond.L(IsItemCast) == 1)
                w.WriteString(ItemDisplayName);
            if (NwnCond.L(Display) == 0 && NwnCond.L(IsItemCast) == 1)
                w.WriteByte(BaseItemId ?? default, 0);
        }
    }

    public sealed class ClientSideMessageModifySelection : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 24;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("action")]
        public ModifySelectionAction Action { get; set; }
        [NwnField("_empty_size")]
        public uint? EmptySize { get; set; }
        [NwnField("objects")]
        public List<uint>? Objects { get; set; }

        public override void Read(NwnReader r)
        {
            // The byte is cast to the enum without a range check, so any byte value becomes an
            // Action. Only Clear (67) is treated specially.
            Action = (ModifySelectionAction)r.ReadInteger(NwnWireType.Byte);
            // Clear carries a dword in EmptySize and no object list. Every other value, including
            // values outside the enum, carries a dword count followed by that many object ids.
            if (NwnCond.L(Action) == 67)
                EmptySize = r.ReadDword(0);
            else EmptySize = null;
            if (NwnCond.L(Action) != 67)
            {
                // The count is read as a dword and cast to int. A zero count yields an empty list
                // rather than null, so a null Objects after Read means the action was Clear.
                var _objectsCount = (int)r.ReadInteger(NwnWireType.Dword);
                var _objects = new List<uint>();
                for (var _i = 0; _i < _objectsCount; _i++)
                {
                    var __item = r.ReadObjectId();
                    _objects.Add(__item);
                }
                Objects = _objects;
            }
            else Objects = null;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Byte, (long)Action);
            // EmptySize falls back to 0 when it is null.
            if (NwnCond.L(Action) == 67)
                w.WriteDword(EmptySize ?? default, 0);
            // Objects must be non-null for any action other than Clear. The null-forgiving
            // operators only silence the compiler's nullability check, and a null list throws when
            // Count is read.
            if (NwnCond.L(Action) != 67)
            {
                // The count is written before the ids so Read knows how many object ids to
                // consume. For example, Add with two objects writes the byte 65, the count 2, then
                // two object ids.
                w.WriteInteger(NwnWireType.Dword, Objects!.Count);
                foreach (var __item in Objects!)
                {
                    w.WriteObjectId(__item);
                }
            }
        }

        /// <summary>
        /// The enum is backed by long, so it converts directly to the long value handed to
        /// WriteInteger.
        /// </summary>
        public enum ModifySelectionAction : long
        {
            Clear = 67,
            Add = 65,
            Toggle = 84,
            Remove = 82,
        }
    }
}
