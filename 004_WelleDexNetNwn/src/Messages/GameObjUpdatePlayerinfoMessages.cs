/*
 * Reads and writes the player-info part of an object-list update: an object id and a 16-bit flag
 * word, then one optional block for each set flag, each decoded by its own nested struct. Every
 * struct pairs a Read that pulls fields from an NwnReader in a fixed wire order with a Write that
 * pushes the same fields to an NwnWriter in that same order, so the two must always change
 * together. Optional parts are gated by tests on values read earlier in the same struct, such as
 * flag bits, a bool or an action id. Write repeats those tests on the current property values.
 * Lists carry a Byte, Word or Dword count prefix, a fixed count, or a count taken from the
 * reader's context, and tagged lists pick a struct for each entry from a tag value.
 */
using System.Linq;
using WelleDex.Net.Nwn.Wire;
using PlayerObjectId = System.UInt32;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Holds no state of its own; each nested struct instance carries only its own decoded fields.
/// </summary>
public static class GameObjUpdatePlayerinfoMessages
{
    /// <summary>
    /// Carries automap data in one of two layouts chosen by Bitstream: a Dword-counted list of
    /// tile-coordinate tuples whose shape depends on ExploreAll, or a byte-counted block of raw
    /// bytes. Only the layout that Bitstream selects is read or written. After Read the other
    /// layout is left empty or null, and Write ignores it.
    /// </summary>
    public sealed class AutoMapUpdate : INwnStruct
    {
        [NwnField("explore_all")] public bool ExploreAll { get; set; } = false;

        [NwnField("bitstream")] public bool Bitstream { get; set; } = false;

        /// <summary>
        /// Items are boxed as ITuple, so Write gets each element back by index with an unboxing
        /// cast. The element types must be exactly bool and byte as listed, or the cast throws
        /// InvalidCastException.
        /// </summary>
        [NwnField("tile_coords")]
        // when `!bitstream` and `!explore_all` : (bool, u8, u8)
        // when `!bitstream` and `explore_all`   : (u8, u8)
        // when `bitstream` is unused (see raw_bytes).
        public List<System.Runtime.CompilerServices.ITuple> TileCoords { get; set; } = new();

        /// <summary>
        /// Filled only when Bitstream is true; Read leaves it null otherwise.
        /// </summary>
        [NwnField("raw_bytes")] public byte[]? RawBytes { get; set; }

        public void Read(NwnReader r)
        {
            ExploreAll = r.ReadBool();
            Bitstream = r.ReadBool();
            // Both layouts are reset before the branch. Reading into a reused instance then leaves
            // no items or bytes from an earlier message in the layout this message does not use.
            TileCoords = new List<System.Runtime.CompilerServices.ITuple>();
            RawBytes = null;
            if (!Bitstream)
            {
                // The count is a full Dword, so the loop uses a uint index to cover its whole
                // range.
                uint tileCoordsCount = r.ReadDword(0);
                for (uint i = 0; i < tileCoordsCount; i++)
                {
                    // ExploreAll, already read, fixes the shape of every item in the list. When it
                    // is false, each item is three reads: a bool and two bytes. When it is true,
                    // each item is two byte reads.
                    System.Runtime.CompilerServices.ITuple _tuple1_item = !ExploreAll ? ( r.ReadBool(), r.ReadByte(0), r.ReadByte(0)) : ( r.ReadByte(0), r.ReadByte(0));
                    TileCoords.Add(_tuple1_item);
                }
            }
            else
            {
                // The raw block's length is a single byte, so it holds between 0 and 255 bytes.
                int rawBytesCount = r.ReadByte(0);
                var _g_raw_bytes = new byte[rawBytesCount];
                for (int i = 0; i < rawBytesCount; i++)
                {
                    _g_raw_bytes[i] = r.ReadByte(0);
                }
                RawBytes = _g_raw_bytes;
            }
        }

        public void Write(NwnWriter w)
        {
            w.WriteBool(ExploreAll);
            w.WriteBool(Bitstream);
            if (!Bitstream)
            {
                // Each item must already be in the shape that ExploreAll selects now. The casts
                // below read elements 0 to 1 when ExploreAll is true and elements 0 to 2 when it
                // is false.
                w.WriteDword((uint)TileCoords.Count, 0);
                foreach (var _tuple1_item in TileCoords)
                {
                    if (ExploreAll)
                    {
                        w.WriteByte((byte)_tuple1_item[0], 0);
                        w.WriteByte((byte)_tuple1_item[1], 0);
                    }
                    else
                    {
                        w.WriteBool((bool)_tuple1_item[0]);
                        w.WriteByte((byte)_tuple1_item[1], 0);
                        w.WriteByte((byte)_tuple1_item[2], 0);
                    }
                }
            }
            else
            {
                // A null RawBytes is written as a zero length with no bytes after it. The length
                // prefix is cast to one byte, so the array must hold at most 255 bytes for the
                // prefix to match what follows. For example, 256 bytes would give a prefix of 0.
                byte[] _raw = RawBytes ?? Array.Empty<byte>();
                w.WriteByte((byte)_raw.Length, 0);
                foreach (var _e in _raw) w.WriteByte(_e, 0);
            }
        }
    }

    /// <summary>
    /// Level-up choices sent inside AcGoldWeightLevelUp: unspent skill points, one signed rank per
    /// skill, familiar and companion type and name, a starting package and a multiclass level, all
    /// in a fixed order.
    /// </summary>
    public sealed class LevelUpInfo : INwnStruct
    {
        [NwnField("skill_pts")] public ushort SkillPts { get; set; } = 0;

        /// <summary>
        /// One signed rank per row of the skills table, in row order.
        /// </summary>
        [NwnField("skill_ranks")] public List<sbyte> SkillRanks { get; set; } = new();

        [NwnField("familiar_type")] public int FamiliarType { get; set; } = 0;

        [NwnField("familiar_name")] public string FamiliarName { get; set; } = "";

        [NwnField("companion_type")] public int CompanionType { get; set; } = 0;

        [NwnField("companion_name")] public string CompanionName { get; set; } = "";

        [NwnField("starting_package_new")] public uint StartingPackageNew { get; set; } = 0;

        [NwnField("multiclass_level")] public byte MulticlassLevel { get; set; } = 0;

        public void Read(NwnReader r)
        {
            SkillPts = r.ReadWord(0);
            // The number of skill ranks is not on the wire; it comes from the row count of the
            // skills table in the reader's context, so both ends must share that table. Math.Max
            // keeps the capacity at zero if the count is negative, and in that case no ranks are
            // read.
            int skill_ranksCount = r.Context.TwoDARowCount("skills");
            var _g_skill_ranks = new List<sbyte>(Math.Max(0, skill_ranksCount));
            for (int i = 0; i < skill_ranksCount; i++)
            {
                var _g_item = r.ReadChar(0);
                _g_skill_ranks.Add(_g_item);
            }
            SkillRanks = _g_skill_ranks;
            FamiliarType = r.ReadInt(0);
            FamiliarName = r.ReadString();
            CompanionType = r.ReadInt(0);
            CompanionName = r.ReadString();
            StartingPackageNew = r.ReadDword(0);
            MulticlassLevel = r.ReadByte(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(SkillPts, 0);
            // No count is written here. SkillRanks must hold exactly as many entries as the skills
            // table has rows, or the reader falls out of step with the familiar and companion
            // fields after it.
            foreach (var _e in SkillRanks)
            {
                w.WriteChar(_e, 0);
            }
            w.WriteInt(FamiliarType, 0);
            w.WriteString(FamiliarName);
            w.WriteInt(CompanionType, 0);
            w.WriteString(CompanionName);
            w.WriteDword(StartingPackageNew, 0);
            w.WriteByte(MulticlassLevel, 0);
        }
    }

    /// <summary>
    /// Armour class, gold, weight and the level-up bool are always present. The LevelUpInfo block
    /// follows only when the test on CanLevelUp passes.
    /// </summary>
    public sealed class AcGoldWeightLevelUp : INwnStruct
    {
        [NwnField("ac")] public short Ac { get; set; } = 0;

        [NwnField("gold")] public uint Gold { get; set; } = 0;

        [NwnField("weight")] public int Weight { get; set; } = 0;

        [NwnField("can_level_up")] public bool CanLevelUp { get; set; } = false;

        [NwnField("level_up_info")] public LevelUpInfo? LevelUpInfo { get; set; }

        public void Read(NwnReader r)
        {
            Ac = r.ReadShort(0);
            Gold = r.ReadDword(0);
            Weight = r.ReadInt(0);
            CanLevelUp = r.ReadBool();
            // Read and Write apply the same test to CanLevelUp, so LevelUpInfo is on the wire
            // exactly when that test passes; otherwise Read sets it to null.
            if ((NwnCond.L(CanLevelUp) == 1))
            {
                LevelUpInfo = r.ReadStruct<LevelUpInfo>();
            }
            else LevelUpInfo = null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteShort(Ac, 0);
            w.WriteDword(Gold, 0);
            w.WriteInt(Weight, 0);
            w.WriteBool(CanLevelUp);
            // CanLevelUp alone decides whether the block is emitted; a LevelUpInfo set while the
            // test fails is not written.
            if ((NwnCond.L(CanLevelUp) == 1))
            {
                w.WriteStruct(LevelUpInfo);
            }
        }
    }

    public enum FeatChangeType : long
    {
        Add = 65,
        Delete = 68,
        BonusAdd = 66,
        BonusDelete = 88,
    }

    /// <summary>
    /// Each member is one bit of the Word read at the start of GameObjUpdateObjListPlayerInfo, so
    /// only bits 0 to 15 exist. That struct tests raw masks 1 &lt;&lt; n rather than these names,
    /// so bit n here must stay in step with the block it gates there. Newobject, bit 12, gates no
    /// block in that struct.
    /// </summary>
    [Flags]
    public enum UpdatePlayerCreatureFlags : long
    {
        AcGoldWeightLevelup = 1 << 0,
        Guiskill = 1 << 1,
        Feat = 1 << 2,
        State = 1 << 3,
        Guiknownspell = 1 << 4,
        Guimemorizedspell = 1 << 5,
        Guiknownspelluses = 1 << 6,
        Guinumbermemorizedspells = 1 << 7,
        ActionQueue = 1 << 8,
        Automap = 1 << 9,
        EffectIcons = 1 << 10,
        AbilityScores = 1 << 11,
        Newobject = 1 << 12,
        Perception = 1 << 13,
        Spelllikeability = 1 << 14,
        Polymorphspell = 1 << 15,
    }

    /// <summary>
    /// Three spell ids, present in the player info when flag bit 15, Polymorphspell, is set.
    /// </summary>
    public sealed class PolymorphSpells : INwnStruct
    {
        [NwnField("spell_id_1")] public int SpellId1 { get; set; } = 0;

        [NwnField("spell_id_2")] public int SpellId2 { get; set; } = 0;

        [NwnField("spell_id_3")] public int SpellId3 { get; set; } = 0;

        public void Read(NwnReader r)
        {
            SpellId1 = r.ReadInt(0);
            SpellId2 = r.ReadInt(0);
            SpellId3 = r.ReadInt(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(SpellId1, 0);
            w.WriteInt(SpellId2, 0);
            w.WriteInt(SpellId3, 0);
        }
    }

    /// <summary>
    /// A per-class update of up to ten byte counts, one per spell level. ClassIndex and a Word
    /// LevelFlag always come first. Bits 0 to 9 of LevelFlag each gate one byte for levels 0 to 9,
    /// read in ascending level order, and bits 10 to 15 gate nothing. Used both for memorized slot
    /// counts and for known spell uses.
    /// </summary>
    public sealed class SpellSlotClassUpdate : INwnStruct
    {
        [NwnField("class_index")] public byte ClassIndex { get; set; } = 0;

        [NwnField("level_flag")] public ushort LevelFlag { get; set; } = 0;

        [NwnField("level_0")] public byte? Level0 { get; set; }

        [NwnField("level_1")] public byte? Level1 { get; set; }

        [NwnField("level_2")] public byte? Level2 { get; set; }

        [NwnField("level_3")] public byte? Level3 { get; set; }

        [NwnField("level_4")] public byte? Level4 { get; set; }

        [NwnField("level_5")] public byte? Level5 { get; set; }

        [NwnField("level_6")] public byte? Level6 { get; set; }

        [NwnField("level_7")] public byte? Level7 { get; set; }

        [NwnField("level_8")] public byte? Level8 { get; set; }

        [NwnField("level_9")] public byte? Level9 { get; set; }

        public void Read(NwnReader r)
        {
            ClassIndex = r.ReadByte(0);
            LevelFlag = r.ReadWord(0);
            // Each level is tested separately, and untested levels become null, so a reused
            // instance keeps no old level values. When only the tests for bits 0 and 2 pass, as
            // for a LevelFlag of 5, the two bytes that follow belong to Level0 and Level2 in that
            // order.
            if (NwnCond.Flag(LevelFlag, (1 << 0)))
            {
                Level0 = r.ReadByte(0);
            }
            else Level0 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 1)))
            {
                Level1 = r.ReadByte(0);
            }
            else Level1 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 2)))
            {
                Level2 = r.ReadByte(0);
            }
            else Level2 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 3)))
            {
                Level3 = r.ReadByte(0);
            }
            else Level3 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 4)))
            {
                Level4 = r.ReadByte(0);
            }
            else Level4 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 5)))
            {
                Level5 = r.ReadByte(0);
            }
            else Level5 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 6)))
            {
                Level6 = r.ReadByte(0);
            }
            else Level6 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 7)))
            {
                Level7 = r.ReadByte(0);
            }
            else Level7 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 8)))
            {
                Level8 = r.ReadByte(0);
            }
            else Level8 = null;
            if (NwnCond.Flag(LevelFlag, (1 << 9)))
            {
                Level9 = r.ReadByte(0);
            }
            else Level9 = null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(ClassIndex, 0);
            w.WriteWord(LevelFlag, 0);
            // LevelFlag, not the nullable properties, decides what is written. A level whose bit
            // is set but whose value is null is written as 0, and a level with a value but no bit
            // is dropped.
            if (NwnCond.Flag(LevelFlag, (1 << 0)))
            {
                w.WriteByte((byte)(Level0 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 1)))
            {
                w.WriteByte((byte)(Level1 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 2)))
            {
                w.WriteByte((byte)(Level2 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 3)))
            {
                w.WriteByte((byte)(Level3 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 4)))
            {
                w.WriteByte((byte)(Level4 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 5)))
            {
                w.WriteByte((byte)(Level5 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 6)))
            {
                w.WriteByte((byte)(Level6 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 7)))
            {
                w.WriteByte((byte)(Level7 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 8)))
            {
                w.WriteByte((byte)(Level8 ?? default), 0);
            }
            if (NwnCond.Flag(LevelFlag, (1 << 9)))
            {
                w.WriteByte((byte)(Level9 ?? default), 0);
            }
        }
    }

    /// <summary>
    /// Known-spell changes for one class: a Word count and that many Dword spell ids to delete,
    /// then a Word count and the ids to add. Deletes always come before adds on the wire.
    /// </summary>
    public sealed class KnownSpellClassUpdate : INwnStruct
    {
        [NwnField("spells_to_delete")] public List<uint> SpellsToDelete { get; set; } = new();

        [NwnField("spells_to_add")] public List<uint> SpellsToAdd { get; set; } = new();

        public void Read(NwnReader r)
        {
            // ReadInteger returns a long. The cast to int and Math.Max keep the list capacity
            // non-negative.
            long _c0 = r.ReadInteger(NwnWireType.Word, 0);
            int _n0 = (int)_c0;
            var _g_spells_to_delete = new List<uint>(Math.Max(0, _n0));
            for (int i = 0; i < _n0; i++)
            {
                var _g_item = r.ReadDword(0);
                _g_spells_to_delete.Add(_g_item);
            }
            SpellsToDelete = _g_spells_to_delete;
            long _c1 = r.ReadInteger(NwnWireType.Word, 0);
            int _n1 = (int)_c1;
            var _g_spells_to_add = new List<uint>(Math.Max(0, _n1));
            for (int i = 0; i < _n1; i++)
            {
                var _g_item = r.ReadDword(0);
                _g_spells_to_add.Add(_g_item);
            }
            SpellsToAdd = _g_spells_to_add;
        }

        public void Write(NwnWriter w)
        {
            // Counts come from the list sizes, so each prefix matches the items written after it
            // as long as each list fits the Word type.
            w.WriteInteger(NwnWireType.Word, SpellsToDelete.Count, 0);
            foreach (var _e in SpellsToDelete)
            {
                w.WriteDword(_e, 0);
            }
            w.WriteInteger(NwnWireType.Word, SpellsToAdd.Count, 0);
            foreach (var _e in SpellsToAdd)
            {
                w.WriteDword(_e, 0);
            }
        }
    }

    /// <summary>
    /// Identifies one memorized slot to clear by spell level and slot index, one byte each.
    /// </summary>
    public sealed class MemorizedSpellDelete : INwnStruct
    {
        [NwnField("spell_level")] public byte SpellLevel { get; set; } = 0;

        [NwnField("spell_slot")] public byte SpellSlot { get; set; } = 0;

        public void Read(NwnReader r)
        {
            SpellLevel = r.ReadByte(0);
            SpellSlot = r.ReadByte(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(SpellLevel, 0);
            w.WriteByte(SpellSlot, 0);
        }
    }

    /// <summary>
    /// One memorized spell to place: the spell id, the slot and level that hold it, two bool flags
    /// and a meta type byte. Slot comes before level here, the opposite order from
    /// MemorizedSpellDelete.
    /// </summary>
    public sealed class MemorizedSpellAdd : INwnStruct
    {
        [NwnField("spell_id")] public uint SpellId { get; set; } = 0;

        [NwnField("spell_slot")] public byte SpellSlot { get; set; } = 0;

        [NwnField("spell_level")] public byte SpellLevel { get; set; } = 0;

        [NwnField("readied")] public bool Readied { get; set; } = false;

        [NwnField("domain_spell")] public bool DomainSpell { get; set; } = false;

        [NwnField("meta_type")] public byte MetaType { get; set; } = 0;

        public void Read(NwnReader r)
        {
            SpellId = r.ReadDword(0);
            SpellSlot = r.ReadByte(0);
            SpellLevel = r.ReadByte(0);
            Readied = r.ReadBool();
            DomainSpell = r.ReadBool();
            MetaType = r.ReadByte(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(SpellId, 0);
            w.WriteByte(SpellSlot, 0);
            w.WriteByte(SpellLevel, 0);
            w.WriteBool(Readied);
            w.WriteBool(DomainSpell);
            w.WriteByte(MetaType, 0);
        }
    }

    /// <summary>
    /// Memorized-spell changes for one class. It is laid out like KnownSpellClassUpdate but with
    /// struct items: Word-counted deletes first, then Word-counted adds.
    /// </summary>
    public sealed class MemorizedSpellClassUpdate : INwnStruct
    {
        [NwnField("spells_to_delete")] public List<MemorizedSpellDelete> SpellsToDelete { get; set; } = new();

        [NwnField("spells_to_add")] public List<MemorizedSpellAdd> SpellsToAdd { get; set; } = new();

        public void Read(NwnReader r)
        {
            long _c0 = r.ReadInteger(NwnWireType.Word, 0);
            int _n0 = (int)_c0;
            var _g_spells_to_delete = new List<MemorizedSpellDelete>(Math.Max(0, _n0));
            for (int i = 0; i < _n0; i++)
            {
                var _g_item = r.ReadStruct<MemorizedSpellDelete>();
                _g_spells_to_delete.Add(_g_item);
            }
            SpellsToDelete = _g_spells_to_delete;
            long _c1 = r.ReadInteger(NwnWireType.Word, 0);
            int _n1 = (int)_c1;
            var _g_spells_to_add = new List<MemorizedSpellAdd>(Math.Max(0, _n1));
            for (int i = 0; i < _n1; i++)
            {
                var _g_item = r.ReadStruct<MemorizedSpellAdd>();
                _g_spells_to_add.Add(_g_item);
            }
            SpellsToAdd = _g_spells_to_add;
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Word, SpellsToDelete.Count, 0);
            foreach (var _e in SpellsToDelete)
            {
                w.WriteStruct(_e);
            }
            w.WriteInteger(NwnWireType.Word, SpellsToAdd.Count, 0);
            foreach (var _e in SpellsToAdd)
            {
                w.WriteStruct(_e);
            }
        }
    }

    /// <summary>
    /// An icon id as a Word and whether it flashes.
    /// </summary>
    public sealed class EffectIconAdd : INwnStruct
    {
        [NwnField("icon")] public ushort Icon { get; set; } = 0;

        [NwnField("flashing")] public bool Flashing { get; set; } = false;

        public void Read(NwnReader r)
        {
            Icon = r.ReadWord(0);
            Flashing = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Icon, 0);
            w.WriteBool(Flashing);
        }
    }

    /// <summary>
    /// Effect icon changes: a Word-counted list of icon ids to remove, then a Word-counted list of
    /// icons to add with their flashing state. Present when flag bit 10 is set.
    /// </summary>
    public sealed class EffectIconsUpdate : INwnStruct
    {
        [NwnField("remove")] public List<ushort> Remove { get; set; } = new();

        [NwnField("add")] public List<EffectIconAdd> Add { get; set; } = new();

        public void Read(NwnReader r)
        {
            long _c0 = r.ReadInteger(NwnWireType.Word, 0);
            int _n0 = (int)_c0;
            var _g_remove = new List<ushort>(Math.Max(0, _n0));
            for (int i = 0; i < _n0; i++)
            {
                var _g_item = r.ReadWord(0);
                _g_remove.Add(_g_item);
            }
            Remove = _g_remove;
            long _c1 = r.ReadInteger(NwnWireType.Word, 0);
            int _n1 = (int)_c1;
            var _g_add = new List<EffectIconAdd>(Math.Max(0, _n1));
            for (int i = 0; i < _n1; i++)
            {
                var _g_item = r.ReadStruct<EffectIconAdd>();
                _g_add.Add(_g_item);
            }
            Add = _g_add;
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Word, Remove.Count, 0);
            foreach (var _e in Remove)
            {
                w.WriteWord(_e, 0);
            }
            w.WriteInteger(NwnWireType.Word, Add.Count, 0);
            foreach (var _e in Add)
            {
                w.WriteStruct(_e);
            }
        }
    }

    /// <summary>
    /// ChangeType travels as a signed char and is kept as a raw sbyte rather than converted to
    /// FeatChangeType. Any value read is therefore kept and written back unchanged.
    /// </summary>
    public sealed class FeatChange : INwnStruct
    {
        [NwnField("change_type")] public sbyte ChangeType { get; set; } = 0;

        [NwnField("feat_id")] public ushort FeatId { get; set; } = 0;

        public void Read(NwnReader r)
        {
            ChangeType = r.ReadChar(0);
            FeatId = r.ReadWord(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteChar(ChangeType, 0);
            w.WriteWord(FeatId, 0);
        }
    }

    /// <summary>
    /// Remaining uses of one feat: a Word feat id and a byte count.
    /// </summary>
    public sealed class FeatUse : INwnStruct
    {
        [NwnField("feat_id")] public ushort FeatId { get; set; } = 0;

        [NwnField("uses_remaining")] public byte UsesRemaining { get; set; } = 0;

        public void Read(NwnReader r)
        {
            FeatId = r.ReadWord(0);
            UsesRemaining = r.ReadByte(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(FeatId, 0);
            w.WriteByte(UsesRemaining, 0);
        }
    }

    /// <summary>
    /// Feat changes followed by feat use counts, each list Word-counted. Present when flag bit 2 is
    /// set.
    /// </summary>
    public sealed class FeatUpdate : INwnStruct
    {
        [NwnField("changes")] public List<FeatChange> Changes { get; set; } = new();

        [NwnField("uses")] public List<FeatUse> Uses { get; set; } = new();

        public void Read(NwnReader r)
        {
            long _c0 = r.ReadInteger(NwnWireType.Word, 0);
            int _n0 = (int)_c0;
            var _g_changes = new List<FeatChange>(Math.Max(0, _n0));
            for (int i = 0; i < _n0; i++)
            {
                var _g_item = r.ReadStruct<FeatChange>();
                _g_changes.Add(_g_item);
            }
            Changes = _g_changes;
            long _c1 = r.ReadInteger(NwnWireType.Word, 0);
            int _n1 = (int)_c1;
            var _g_uses = new List<FeatUse>(Math.Max(0, _n1));
            for (int i = 0; i < _n1; i++)
            {
                var _g_item = r.ReadStruct<FeatUse>();
                _g_uses.Add(_g_item);
            }
            Uses = _g_uses;
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Word, Changes.Count, 0);
            foreach (var _e in Changes)
            {
                w.WriteStruct(_e);
            }
            w.WriteInteger(NwnWireType.Word, Uses.Count, 0);
            foreach (var _e in Uses)
            {
                w.WriteStruct(_e);
            }
        }
    }

    /// <summary>
    /// Tagged variant 68 in ActionQueueChanges: an action id and a group id.
    /// </summary>
    public sealed class ActionQueueDelete : INwnStruct
    {
        [NwnField("id")] public ushort Id { get; set; } = 0;

        [NwnField("group_id")] public ushort GroupId { get; set; } = 0;

        public void Read(NwnReader r)
        {
            Id = r.ReadWord(0);
            GroupId = r.ReadWord(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Id, 0);
            w.WriteWord(GroupId, 0);
        }
    }

    /// <summary>
    /// Tagged variant 83 in ActionQueueChanges: a special attack id, its group id and the target
    /// object's id.
    /// </summary>
    public sealed class ActionQueueSpecialAttack : INwnStruct
    {
        [NwnField("special_attack_id")] public ushort SpecialAttackId { get; set; } = 0;

        [NwnField("group_id")] public ushort GroupId { get; set; } = 0;

        [NwnField("target")] public PlayerObjectId Target { get; set; } = 0;

        public void Read(NwnReader r)
        {
            SpecialAttackId = r.ReadWord(0);
            GroupId = r.ReadWord(0);
            Target = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(SpecialAttackId, 0);
            w.WriteWord(GroupId, 0);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Tagged variant 65 in ActionQueueChanges. After the fixed action and group ids come up to
    /// three optional parts, each gated by a test on ActionId alone. ActionId must therefore be set
    /// before writing, and it decides which of the nullable properties reach the wire.
    /// </summary>
    public sealed class ActionQueueAdd : INwnStruct
    {
        [NwnField("action_id")] public ushort ActionId { get; set; } = 0;

        [NwnField("group_id")] public ushort GroupId { get; set; } = 0;

        [NwnField("target_object_id")] public PlayerObjectId? TargetObjectId { get; set; }

        [NwnField("target_position")] public (float, float, float)? TargetPosition { get; set; }

        [NwnField("spell_id")] public uint? SpellId { get; set; }

        public void Read(NwnReader r)
        {
            ActionId = r.ReadWord(0);
            GroupId = r.ReadWord(0);
            // The object id is guarded by a NotIn test against 0 and 2, the position by a test
            // against 0, 2, 4, 12 and 19, and the spell id by a test against 4 and 19. The three
            // tests are independent, so one ActionId can bring in any mix of the parts.
            if (NwnCond.NotIn(ActionId, 0, 2))
            {
                TargetObjectId = r.ReadObjectId();
            }
            else TargetObjectId = null;
            if (NwnCond.In(ActionId, 0, 2, 4, 12, 19))
            {
                // The three floats are read in tuple order, Item1 first.
                TargetPosition = (r.ReadFloat(default), r.ReadFloat(default), r.ReadFloat(default));
            }
            else TargetPosition = null;
            if (NwnCond.In(ActionId, 4, 19))
            {
                SpellId = r.ReadDword(0);
            }
            else SpellId = null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(ActionId, 0);
            w.WriteWord(GroupId, 0);
            // Write repeats the Read tests in the same order. A gated part whose property is null
            // is written as zero: a null object id, an all-zero position or spell id 0. The stream
            // then keeps the shape Read expects.
            if (NwnCond.NotIn(ActionId, 0, 2))
            {
                w.WriteObjectId(TargetObjectId ?? default);
            }
            if (NwnCond.In(ActionId, 0, 2, 4, 12, 19))
            {
                var _t = TargetPosition ?? default;
                w.WriteFloat(_t.Item1, default);
                w.WriteFloat(_t.Item2, default);
                w.WriteFloat(_t.Item3, default);
            }
            if (NwnCond.In(ActionId, 4, 19))
            {
                w.WriteDword((uint)(SpellId ?? default), 0);
            }
        }
    }

    /// <summary>
    /// Tagged variant 85 in ActionQueueChanges: action id, group id and target object id, all
    /// always present.
    /// </summary>
    public sealed class ActionQueueEntryUpdate : INwnStruct
    {
        [NwnField("action_id")] public ushort ActionId { get; set; } = 0;

        [NwnField("group_id")] public ushort GroupId { get; set; } = 0;

        [NwnField("target")] public PlayerObjectId Target { get; set; } = 0;

        public void Read(NwnReader r)
        {
            ActionId = r.ReadWord(0);
            GroupId = r.ReadWord(0);
            Target = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(ActionId, 0);
            w.WriteWord(GroupId, 0);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// A list of action queue changes. Each entry is stored as an NwnTagged that pairs its tag with
    /// the struct the tag selects.
    /// </summary>
    public sealed class ActionQueueChanges : INwnStruct
    {
        [NwnField("entries")] public List<NwnTagged> Entries { get; set; } = new();

        public void Read(NwnReader r)
        {
            // The entry count is a Byte-typed integer, while each entry's tag is a Char-typed
            // integer. The spell-like ability list differs here, since it uses a Byte tag.
            long _c0 = r.ReadInteger(NwnWireType.Byte, 0);
            int _n0 = (int)_c0;
            var _g_entries = new List<NwnTagged>(Math.Max(0, _n0));
            for (int i = 0; i < _n0; i++)
            {
                NwnTagged _g_item;// switch on kind
                long _case_0 = r.ReadInteger(NwnWireType.Char, 0);
// The tag alone picks the struct that follows. An unknown tag throws NwnWireException, because
// without the struct type the reader cannot tell where the next entry begins.
switch (_case_0)
                {
                    case 68:
                        {
                            var _v = r.ReadStruct<GameObjUpdatePlayerinfoMessages.ActionQueueDelete>();
                            _g_item = new NwnTagged(_case_0, _v);
                            break;
                        }
                    case 83:
                        {
                            var _v = r.ReadStruct<GameObjUpdatePlayerinfoMessages.ActionQueueSpecialAttack>();
                            _g_item = new NwnTagged(_case_0, _v);
                            break;
                        }
                    case 65:
                        {
                            var _v = r.ReadStruct<GameObjUpdatePlayerinfoMessages.ActionQueueAdd>();
                            _g_item = new NwnTagged(_case_0, _v);
                            break;
                        }
                    case 85:
                        {
                            var _v = r.ReadStruct<GameObjUpdatePlayerinfoMessages.ActionQueueEntryUpdate>();
                            _g_item = new NwnTagged(_case_0, _v);
                            break;
                        }
                    default:
                        throw new NwnWireException($"entries_item: unknown variant {_case_0}");
                }
                _g_entries.Add(_g_item);
            }
            Entries = _g_entries;
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Byte, Entries.Count, 0);
            foreach (var _e in Entries)
            {
                // The tag is written first and then decides how Value is cast, so Tag and Value
                // must agree. A tag of 68 holding an ActionQueueAdd throws InvalidCastException
                // after the tag has already been written.
                long _tag = _e.Tag;
                w.WriteInteger(NwnWireType.Char, _tag, 0);
                switch ((long)_tag)
                {
                    case 68:
                        {
                            var _v = (GameObjUpdatePlayerinfoMessages.ActionQueueDelete)_e.Value;
                            w.WriteStruct(_v);
                            break;
                        }
                    case 83:
                        {
                            var _v = (GameObjUpdatePlayerinfoMessages.ActionQueueSpecialAttack)_e.Value;
                            w.WriteStruct(_v);
                            break;
                        }
                    case 65:
                        {
                            var _v = (GameObjUpdatePlayerinfoMessages.ActionQueueAdd)_e.Value;
                            w.WriteStruct(_v);
                            break;
                        }
                    case 85:
                        {
                            var _v = (GameObjUpdatePlayerinfoMessages.ActionQueueEntryUpdate)_e.Value;
                            w.WriteStruct(_v);
                            break;
                        }
                    default:
                        // By the time this throws, the unknown tag value has already been handed
                        // to the writer, so the writer holds a partial entry.
                        throw new NwnWireException($"entries_item: unknown variant {_tag}");
                }
            }
        }
    }

    /// <summary>
    /// A perceived creature's object id and three bool perception states.
    /// </summary>
    public sealed class PerceptionAdd : INwnStruct
    {
        [NwnField("creature_id")] public PlayerObjectId CreatureId { get; set; } = 0;

        [NwnField("heard")] public bool Heard { get; set; } = false;

        [NwnField("seen")] public bool Seen { get; set; } = false;

        [NwnField("invisible")] public bool Invisible { get; set; } = false;

        public void Read(NwnReader r)
        {
            CreatureId = r.ReadObjectId();
            Heard = r.ReadBool();
            Seen = r.ReadBool();
            Invisible = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(CreatureId);
            w.WriteBool(Heard);
            w.WriteBool(Seen);
            w.WriteBool(Invisible);
        }
    }

    /// <summary>
    /// Perception changes: Dword-counted creature ids to drop, then Dword-counted creatures to add
    /// with their states. Present when flag bit 13 is set.
    /// </summary>
    public sealed class PerceptionUpdate : INwnStruct
    {
        [NwnField("deletes")] public List<PlayerObjectId> Deletes { get; set; } = new();

        [NwnField("adds")] public List<PerceptionAdd> Adds { get; set; } = new();

        public void Read(NwnReader r)
        {
            // Unlike the Word-counted lists, these lists start with no capacity and grow as items
            // are read, so a large count allocates nothing until items arrive. Under default
            // unchecked arithmetic, a count above int.MaxValue turns negative in the int cast: for
            // example, 4294967295 becomes -1, and then no items are read.
            long _c0 = r.ReadInteger(NwnWireType.Dword, 0);
            int _n0 = (int)_c0;
            var _g_deletes = new List<PlayerObjectId>();
            for (int i = 0; i < _n0; i++)
            {
                var _g_item = r.ReadObjectId();
                _g_deletes.Add(_g_item);
            }
            Deletes = _g_deletes;
            long _c1 = r.ReadInteger(NwnWireType.Dword, 0);
            int _n1 = (int)_c1;
            var _g_adds = new List<PerceptionAdd>();
            for (int i = 0; i < _n1; i++)
            {
                var _g_item = r.ReadStruct<PerceptionAdd>();
                _g_adds.Add(_g_item);
            }
            Adds = _g_adds;
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, Deletes.Count, 0);
            foreach (var _e in Deletes)
            {
                w.WriteObjectId(_e);
            }
            w.WriteInteger(NwnWireType.Dword, Adds.Count, 0);
            foreach (var _e in Adds)
            {
                w.WriteStruct(_e);
            }
        }
    }

    /// <summary>
    /// Twelve byte values: the six base scores in Str, Dex, Con, Int, Wis, Cha order, then the six
    /// final scores in the same order.
    /// </summary>
    public sealed class AbilityScoreValues : INwnStruct
    {
        [NwnField("str_base")] public byte StrBase { get; set; } = 0;

        [NwnField("dex_base")] public byte DexBase { get; set; } = 0;

        [NwnField("con_base")] public byte ConBase { get; set; } = 0;

        [NwnField("int_base")] public byte IntBase { get; set; } = 0;

        [NwnField("wis_base")] public byte WisBase { get; set; } = 0;

        [NwnField("cha_base")] public byte ChaBase { get; set; } = 0;

        [NwnField("str_final")] public byte StrFinal { get; set; } = 0;

        [NwnField("dex_final")] public byte DexFinal { get; set; } = 0;

        [NwnField("con_final")] public byte ConFinal { get; set; } = 0;

        [NwnField("int_final")] public byte IntFinal { get; set; } = 0;

        [NwnField("wis_final")] public byte WisFinal { get; set; } = 0;

        [NwnField("cha_final")] public byte ChaFinal { get; set; } = 0;

        public void Read(NwnReader r)
        {
            StrBase = r.ReadByte(0);
            DexBase = r.ReadByte(0);
            ConBase = r.ReadByte(0);
            IntBase = r.ReadByte(0);
            WisBase = r.ReadByte(0);
            ChaBase = r.ReadByte(0);
            StrFinal = r.ReadByte(0);
            DexFinal = r.ReadByte(0);
            ConFinal = r.ReadByte(0);
            IntFinal = r.ReadByte(0);
            WisFinal = r.ReadByte(0);
            ChaFinal = r.ReadByte(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(StrBase, 0);
            w.WriteByte(DexBase, 0);
            w.WriteByte(ConBase, 0);
            w.WriteByte(IntBase, 0);
            w.WriteByte(WisBase, 0);
            w.WriteByte(ChaBase, 0);
            w.WriteByte(StrFinal, 0);
            w.WriteByte(DexFinal, 0);
            w.WriteByte(ConFinal, 0);
            w.WriteByte(IntFinal, 0);
            w.WriteByte(WisFinal, 0);
            w.WriteByte(ChaFinal, 0);
        }
    }

    /// <summary>
    /// Optional ability scores: a bool presence marker, followed by the values only when the marker
    /// is true.
    /// </summary>
    public sealed class AbilityScoresUpdate : INwnStruct
    {
        [NwnField("values")] public AbilityScoreValues? Values { get; set; }

        public void Read(NwnReader r)
        {
            bool _has0 = r.ReadBool();
            if (_has0)
            {
                Values = r.ReadStruct<AbilityScoreValues>();
            }
            else Values = null;
        }

        public void Write(NwnWriter w)
        {
            // The presence marker is computed from Values through Truthy rather than stored. The
            // same result decides whether the struct follows, so the marker and the payload cannot
            // disagree.
            bool _has0 = NwnCond.Truthy(Values);
            w.WriteBool(_has0);
            if (_has0)
            {
                w.WriteStruct(Values);
            }
        }
    }

/// <summary>
/// Tagged variant 83 of the spell-like ability list: a single Word holding the new size.
/// </summary>
public sealed class SpellLikeAbilityResize : INwnStruct
    {
        [NwnField("new_size")] public ushort NewSize { get; set; } = 0;

        public void Read(NwnReader r)
        {
            NewSize = r.ReadWord(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(NewSize, 0);
        }
    }

    /// <summary>
    /// Tagged variant 85 of the spell-like ability list: one entry by Word index, with its readied
    /// state, caster level and a Word spell id.
    /// </summary>
    public sealed class SpellLikeAbilityEntryUpdate : INwnStruct
    {
        [NwnField("index")] public ushort Index { get; set; } = 0;

        [NwnField("readied")] public bool Readied { get; set; } = false;

        [NwnField("caster_level")] public byte CasterLevel { get; set; } = 0;

        [NwnField("spell_id")] public ushort SpellId { get; set; } = 0;

        public void Read(NwnReader r)
        {
            Index = r.ReadWord(0);
            Readied = r.ReadBool();
            CasterLevel = r.ReadByte(0);
            SpellId = r.ReadWord(0);
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Index, 0);
            w.WriteBool(Readied);
            w.WriteByte(CasterLevel, 0);
            w.WriteWord(SpellId, 0);
        }
    }


    /// <summary>
    /// The player-info update for one object. ObjectId and a Word of UpdatePlayerCreatureFlags come
    /// first, and each block after them appears only when its flag bit is set. Blocks follow a
    /// fixed order that is not bit order: 0, 1, 3, 15, 7, 4, 5, 6, 10, 2, 9, 8, 13, 11, 14. Bit 12
    /// adds nothing. Read and Write must keep this same sequence.
    /// </summary>
    public sealed class GameObjUpdateObjListPlayerInfo : INwnStruct
    {
        [NwnField("object_id")] public PlayerObjectId ObjectId { get; set; } = 0;

        [NwnField("flags")] public UpdatePlayerCreatureFlags Flags { get; set; } = 0;

        [NwnField("ac_gold_weight_levelup")] public AcGoldWeightLevelUp? AcGoldWeightLevelup { get; set; } = null;

        /// <summary>
        /// GuiSkillUseable and PlayerState hold 0 when their bits are clear, while the other
        /// optional parts hold null.
        /// </summary>
        [NwnField("gui_skill_useable")] public uint GuiSkillUseable { get; set; } = 0;

        [NwnField("player_state")] public uint PlayerState { get; set; } = 0;

        [NwnField("polymorph_spells")] public PolymorphSpells? PolymorphSpells { get; set; } = null;

        [NwnField("num_memorized_spell_slots")] public List<SpellSlotClassUpdate> NumMemorizedSpellSlots { get; set; } = new();

        [NwnField("known_spells")] public List<KnownSpellClassUpdate> KnownSpells { get; set; } = new();

        [NwnField("memorized_spells")] public List<MemorizedSpellClassUpdate> MemorizedSpells { get; set; } = new();

        [NwnField("known_spell_uses")] public List<SpellSlotClassUpdate> KnownSpellUses { get; set; } = new();

        [NwnField("effect_icons")] public EffectIconsUpdate? EffectIcons { get; set; } = null;

        [NwnField("feats")] public FeatUpdate? Feats { get; set; } = null;

        [NwnField("automap")] public AutoMapUpdate? Automap { get; set; } = null;

        [NwnField("action_queue")] public ActionQueueChanges? ActionQueue { get; set; } = null;

        [NwnField("perception")] public PerceptionUpdate? Perception { get; set; } = null;

        [NwnField("ability_scores")] public AbilityScoresUpdate? AbilityScores { get; set; } = null;

        /// <summary>
        /// Each entry is an NwnTagged whose Tag is 83 or 85 and whose Value is the matching
        /// spell-like ability struct.
        /// </summary>
        [NwnField("spell_like_abilities")] public List<NwnTagged> SpellLikeAbilities { get; set; } = new();

        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            // ReadInteger gives a long that is cast straight to the enum. Bits without a named
            // member are therefore kept in Flags and written back unchanged.
            Flags = (UpdatePlayerCreatureFlags)r.ReadInteger(NwnWireType.Word, 0);
            // Each absent block is reset to null, or to 0 for the two Dword values, so an instance
            // read twice carries nothing over from an earlier message.
            if (NwnCond.Flag(Flags, (1 << 0)))
            {
                AcGoldWeightLevelup = r.ReadStruct<AcGoldWeightLevelUp>();
            }
            else AcGoldWeightLevelup = null;
            if (NwnCond.Flag(Flags, (1 << 1)))
            {
                GuiSkillUseable = r.ReadDword(0);
            }
            else GuiSkillUseable = 0;
            if (NwnCond.Flag(Flags, (1 << 3)))
            {
                PlayerState = r.ReadDword(0);
            }
            else PlayerState = 0;
            // Bit 15, polymorph spells, is read fourth, right after the state Dword and ahead of
            // bits 4 to 14.
            if (NwnCond.Flag(Flags, (1 << 15)))
            {
                PolymorphSpells = r.ReadStruct<PolymorphSpells>();
            }
            else PolymorphSpells = null;
            // Memorized slot counts per class, bit 7, have a Byte count prefix. They come before
            // the known and memorized spell blocks of bits 4 and 5.
            if (NwnCond.Flag(Flags, (1 << 7)))
            {
                long _c0 = r.ReadInteger(NwnWireType.Byte, 0);
                int _n0 = (int)_c0;
                var _g_num_memorized_spell_slots = new List<SpellSlotClassUpdate>(Math.Max(0, _n0));
                for (int i = 0; i < _n0; i++)
                {
                    var _g_item = r.ReadStruct<SpellSlotClassUpdate>();
                    _g_num_memorized_spell_slots.Add(_g_item);
                }
                NumMemorizedSpellSlots = _g_num_memorized_spell_slots;
            }
            else NumMemorizedSpellSlots = null;
            if (NwnCond.Flag(Flags, (1 << 4)))
            {
                // The known-spell block has no count on the wire; when bit 4 is set it always
                // holds 8 class entries.
                int _n0 = 8;
                var _g_known_spells = new List<KnownSpellClassUpdate>(Math.Max(0, _n0));
                for (int i = 0; i < _n0; i++)
                {
                    var _g_item = r.ReadStruct<KnownSpellClassUpdate>();
                    _g_known_spells.Add(_g_item);
                }
                KnownSpells = _g_known_spells;
            }
            else KnownSpells = null;
            if (NwnCond.Flag(Flags, (1 << 5)))
            {
                // The memorized-spell block is likewise fixed at 8 class entries with no count
                // prefix.
                int _n0 = 8;
                var _g_memorized_spells = new List<MemorizedSpellClassUpdate>(Math.Max(0, _n0));
                for (int i = 0; i < _n0; i++)
                {
                    var _g_item = r.ReadStruct<MemorizedSpellClassUpdate>();
                    _g_memorized_spells.Add(_g_item);
                }
                MemorizedSpells = _g_memorized_spells;
            }
            else MemorizedSpells = null;
            if (NwnCond.Flag(Flags, (1 << 6)))
            {
                // Known spell uses, bit 6, reuse SpellSlotClassUpdate with their own Byte count
                // prefix.
                long _c0 = r.ReadInteger(NwnWireType.Byte, 0);
                int _n0 = (int)_c0;
                var _g_known_spell_uses = new List<SpellSlotClassUpdate>(Math.Max(0, _n0));
                for (int i = 0; i < _n0; i++)
                {
                    var _g_item = r.ReadStruct<SpellSlotClassUpdate>();
                    _g_known_spell_uses.Add(_g_item);
                }
                KnownSpellUses = _g_known_spell_uses;
            }
            else KnownSpellUses = null;
            // From here on, the order is bits 10, 2, 9, 8, 13, 11 and then 14.
            if (NwnCond.Flag(Flags, (1 << 10)))
            {
                EffectIcons = r.ReadStruct<EffectIconsUpdate>();
            }
            else EffectIcons = null;
            if (NwnCond.Flag(Flags, (1 << 2)))
            {
                Feats = r.ReadStruct<FeatUpdate>();
            }
            else Feats = null;
            if (NwnCond.Flag(Flags, (1 << 9)))
            {
                Automap = r.ReadStruct<AutoMapUpdate>();
            }
            else Automap = null;
            if (NwnCond.Flag(Flags, (1 << 8)))
            {
                ActionQueue = r.ReadStruct<ActionQueueChanges>();
            }
            else ActionQueue = null;
            if (NwnCond.Flag(Flags, (1 << 13)))
            {
                Perception = r.ReadStruct<PerceptionUpdate>();
            }
            else Perception = null;
            if (NwnCond.Flag(Flags, (1 << 11)))
            {
                AbilityScores = r.ReadStruct<AbilityScoresUpdate>();
            }
            else AbilityScores = null;
            if (NwnCond.Flag(Flags, (1 << 14)))
            {
                // Spell-like ability changes have a Word count, and each entry's tag is a
                // Byte-typed integer rather than the Char tag of the action queue list. Tags 83
                // and 85 share their values with that list but select different structs.
                long _c0 = r.ReadInteger(NwnWireType.Word, 0);
                int _n0 = (int)_c0;
                var _g_spell_like_abilities = new List<NwnTagged>(Math.Max(0, _n0));
                for (int i = 0; i < _n0; i++)
                {
                    NwnTagged _g_item;// switch on kind
                    long _case_0 = r.ReadInteger(NwnWireType.Byte, 0);
switch (_case_0)
                    {
                        case 83:
                            {
                                var _v = r.ReadStruct<GameObjUpdatePlayerinfoMessages.SpellLikeAbilityResize>();
                                _g_item = new NwnTagged(_case_0, _v);
                                break;
                            }
                        case 85:
                            {
                                var _v = r.ReadStruct<GameObjUpdatePlayerinfoMessages.SpellLikeAbilityEntryUpdate>();
                                _g_item = new NwnTagged(_case_0, _v);
                                break;
                            }
                        default:
                            // An unknown tag stops the whole read with NwnWireException, because
                            // the size of the entry after it cannot be known.
                            throw new NwnWireException($"spell_like_abilities_item: unknown variant {_case_0}");
                    }
                    _g_spell_like_abilities.Add(_g_item);
                }
                SpellLikeAbilities = _g_spell_like_abilities;
            }
            else SpellLikeAbilities = null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            // Flags alone decides which blocks are written. A property that holds data but whose
            // bit is clear is dropped from the output.
            w.WriteInteger(NwnWireType.Word, (long)Flags, 0);
            if (NwnCond.Flag(Flags, (1 << 0)))
            {
                w.WriteStruct(AcGoldWeightLevelup);
            }
            if (NwnCond.Flag(Flags, (1 << 1)))
            {
                w.WriteDword(GuiSkillUseable, 0);
            }
            if (NwnCond.Flag(Flags, (1 << 3)))
            {
                w.WriteDword(PlayerState, 0);
            }
            if (NwnCond.Flag(Flags, (1 << 15)))
            {
                w.WriteStruct(PolymorphSpells);
            }
            if (NwnCond.Flag(Flags, (1 << 7)))
            {
                // Count is read from the list itself, so with bit 7 set NumMemorizedSpellSlots
                // must not be null; Read leaves it null when the bit is clear. The same holds for
                // bits 4, 5, 6 and 14 below.
                w.WriteInteger(NwnWireType.Byte, NumMemorizedSpellSlots.Count, 0);
                foreach (var _e in NumMemorizedSpellSlots)
                {
                    w.WriteStruct(_e);
                }
            }
            if (NwnCond.Flag(Flags, (1 << 4)))
            {
                // No count is written for known spells. KnownSpells must hold exactly 8 entries,
                // because Read always reads 8, or the blocks after it fall out of step.
                foreach (var _e in KnownSpells)
                {
                    w.WriteStruct(_e);
                }
            }
            if (NwnCond.Flag(Flags, (1 << 5)))
            {
                // As with known spells, exactly 8 entries must be present, since no count precedes
                // them.
                foreach (var _e in MemorizedSpells)
                {
                    w.WriteStruct(_e);
                }
            }
            if (NwnCond.Flag(Flags, (1 << 6)))
            {
                w.WriteInteger(NwnWireType.Byte, KnownSpellUses.Count, 0);
                foreach (var _e in KnownSpellUses)
                {
                    w.WriteStruct(_e);
                }
            }
            if (NwnCond.Flag(Flags, (1 << 10)))
            {
                w.WriteStruct(EffectIcons);
            }
            if (NwnCond.Flag(Flags, (1 << 2)))
            {
                w.WriteStruct(Feats);
            }
            if (NwnCond.Flag(Flags, (1 << 9)))
            {
                w.WriteStruct(Automap);
            }
            if (NwnCond.Flag(Flags, (1 << 8)))
            {
                w.WriteStruct(ActionQueue);
            }
            if (NwnCond.Flag(Flags, (1 << 13)))
            {
                w.WriteStruct(Perception);
            }
            if (NwnCond.Flag(Flags, (1 << 11)))
            {
                w.WriteStruct(AbilityScores);
            }
            if (NwnCond.Flag(Flags, (1 << 14)))
            {
                w.WriteInteger(NwnWireType.Word, SpellLikeAbilities.Count, 0);
                foreach (var _e in SpellLikeAbilities)
                {
                    long _tag = _e.Tag;
                    // Entry tags here are written as Byte, whereas the action queue writes Char.
                    // Tag must match the type of Value, or the cast below throws
                    // InvalidCastException.
                    w.WriteInteger(NwnWireType.Byte, _tag, 0);
                    switch ((long)_tag)
                    {
                        case 83:
                            {
                                var _v = (GameObjUpdatePlayerinfoMessages.SpellLikeAbilityResize)_e.Value;
                                w.WriteStruct(_v);
                                break;
                            }
                        case 85:
                            {
                                var _v = (GameObjUpdatePlayerinfoMessages.SpellLikeAbilityEntryUpdate)_e.Value;
                                w.WriteStruct(_v);
                                break;
                            }
                        default:
                            throw new NwnWireException($"spell_like_abilities_item: unknown variant {_tag}");
                    }
                }
            }
        }
    }
}
