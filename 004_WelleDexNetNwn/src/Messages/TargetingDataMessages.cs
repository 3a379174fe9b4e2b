/*
 * Reads and writes two server-to-client targeting payloads that share major ID 0x39 and differ in
 * minor ID, so the pair of IDs picks the class. Each class's Read and Write handle the same fields
 * in the same fixed order, so a written message reads back with the same values. The two layouts
 * share most fields but order them differently, so neither class can decode the other's payload.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class TargetingDataMessages
{
    /// <summary>
    /// Server -> Client: Set up a spell targeting shape.
    /// </summary>
    public sealed class TargetingDataSpell : NwnMessage
    {
        /// <summary>
        /// MajorId and MinorId repeat the literals returned by Major and Minor, so a change to one
        /// must be made to the other as well.
        /// </summary>
        public const byte MajorId = 0x39; // 57 = Trades_TargetingData
        public const byte MinorId = 0x01;

        public override byte Major { get => 0x39; }
        public override byte Minor { get => 0x01; }
        public override NwnDirection Direction { get => NwnDirection.ServerToClient; }

        [NwnField("spell_id")]
        public int SpellId { get; set; }

        [NwnField("shape")]
        public int Shape { get; set; }

        [NwnField("size_x")]
        public float SizeX { get; set; }

        [NwnField("size_y")]
        public float SizeY { get; set; }

        [NwnField("flags")]
        public int Flags { get; set; }

        public override void Read(NwnReader r)
        {
            // This order is the wire layout (int, int, float, float, int), and moving any read
            // shifts every field after it.
            SpellId = r.ReadInt();
            Shape = r.ReadInt();
            SizeX = r.ReadFloat();
            SizeY = r.ReadFloat();
            Flags = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            // Mirrors Read field by field, so a message written and then read back gives the same
            // values.
            w.WriteInt(SpellId);
            w.WriteInt(Shape);
            w.WriteFloat(SizeX);
            w.WriteFloat(SizeY);
            w.WriteInt(Flags);
        }
    }

    /// <summary>
    /// Server -> Client: Enter actual targeting mode.
    /// Reads int, float, float, int, float, int, int.
    /// </summary>
    public sealed class TargetingDataEnterTargetMode : NwnMessage
    {
        public const byte MajorId = 0x39; // 57 = Trades_TargetingData
        /// <summary>
        /// Only this minor 0x02 tells this message apart from TargetingDataSpell under the same
        /// major.
        /// </summary>
        public const byte MinorId = 0x02;

        public override byte Major { get => 0x39; }
        public override byte Minor { get => 0x02; }
        public override NwnDirection Direction { get => NwnDirection.ServerToClient; }

        [NwnField("shape")]
        public int Shape { get; set; }

        [NwnField("size_x")]
        public float SizeX { get; set; }

        [NwnField("size_y")]
        public float SizeY { get; set; }

        [NwnField("flags")]
        public int Flags { get; set; }

        [NwnField("spell_range")]
        public float SpellRange { get; set; }

        [NwnField("spell_id")]
        public int SpellId { get; set; }

        [NwnField("feat_id")]
        public int FeatId { get; set; }

        public override void Read(NwnReader r)
        {
            // Shape now comes first and spell_id moves near the end, followed by the extra
            // spell_range and feat_id fields.
            Shape = r.ReadInt();
            SizeX = r.ReadFloat();
            SizeY = r.ReadFloat();
            Flags = r.ReadInt();
            SpellRange = r.ReadFloat();
            SpellId = r.ReadInt();
            FeatId = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            // Must follow the same seven-field order as Read.
            w.WriteInt(Shape);
            w.WriteFloat(SizeX);
            w.WriteFloat(SizeY);
            w.WriteInt(Flags);
            w.WriteFloat(SpellRange);
            w.WriteInt(SpellId);
            w.WriteInt(FeatId);
        }
    }
}
