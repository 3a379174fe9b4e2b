/*
 * Defines payload classes for the messages that share major id 0x0F, each pairing a minor id and a
 * direction with a Read and a Write that mirror one another field for field. Read takes fields
 * from an NwnReader in wire order and Write gives the same fields to an NwnWriter in that same
 * order, so the two must be changed together or every later field will misalign on a round trip.
 * Several minor ids appear twice, once per direction, with different payloads, so Major and Minor
 * alone do not pick a class and Direction must be considered too. Only CheatCastSpell has
 * conditional fields, where bits of its Flags byte decide which optional values follow.
 */
using System;
using WelleDex.Net.Nwn.Wire;
namespace WelleDex.Net.Nwn.Messages;
public static class CheatMessages
{
    /// <summary>
    /// Bit values for CheatCastSpell.Flags. They are cast to long when tested with NwnCond.Flag,
    /// but on the wire they live in a single byte, so only bits up to 0x80 can ever be present
    /// there.
    /// </summary>
    [Flags]
    public enum CheatCastSpellFlag : long
    {
        /// <summary>
        /// When set, an object id follows directly after the Flags byte.
        /// </summary>
        TargetObject       = 0x1,
        /// <summary>
        /// When set, three floats follow, placed after the object id if both this bit and
        /// TargetObject are set.
        /// </summary>
        TargetPosition     = 0x2,
        /// <summary>
        /// Neither Read nor Write tests this bit, so it adds no payload and simply travels inside
        /// Flags unchanged.
        /// </summary>
        SpontaneouslyCast  = 0x4,
    }
    /// <summary>
    /// Payload is one string followed by three floats, with no optional parts.
    /// </summary>
    public sealed class CheatMoveToArea : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Starts as empty rather than null, so calling Write on a fresh instance still has a
        /// string to send.
        /// </summary>
        [NwnField("area_tag")] public string AreaTag { get; set; } = "";
        /// <summary>
        /// The three components keep wire order; the code gives them no names beyond Item1 to
        /// Item3.
        /// </summary>
        [NwnField("position")] public (float, float, float) Position { get; set; }
        public override void Read(NwnReader r)
        {
            // The string comes first, matching the first call in Write; the floats are read only
            // after it.
            AreaTag = r.ReadString();
            (float, float, float) coords = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            (float f0, float f1, float f2) = (coords.Item1, coords.Item2, coords.Item3);
            // The tuple literal above evaluates its three reads left to right, so Item1 holds the
            // first float on the wire; the intermediate copies keep that order.
            Position = (f0, f1, f2);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(AreaTag);
            (float v0, float v1, float v2) = Position;
            // Deconstruction keeps Item1 to Item3 order, so the float written first is the one
            // Read stores back into Item1.
            w.WriteFloat(v0);
            w.WriteFloat(v1);
            w.WriteFloat(v2);
        }
    }

    /// <summary>Empty payload. (0x0f/0x02).</summary>
    public sealed class CheatResurrect : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Reads nothing and leaves the reader where it was; Write likewise adds no bytes.
        /// </summary>
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class CheatCastSpell : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// SpellId is a four-byte dword and the next four fields are single bytes, giving eight
        /// fixed bytes before any optional data.
        /// </summary>
        [NwnField("spell_id")] public uint SpellId { get; set; }
        [NwnField("multiclass")] public byte Multiclass { get; set; }
        [NwnField("domain_level")] public byte DomainLevel { get; set; }
        [NwnField("metatype")] public byte Metatype { get; set; }
        /// <summary>
        /// Only bits 0x1 and 0x2 change the layout; every other bit, including 0x4, is kept as
        /// received and written back untouched.
        /// </summary>
        [NwnField("flags")] public byte Flags { get; set; }
        /// <summary>
        /// Null after Read whenever the TargetObject bit is clear.
        /// </summary>
        [NwnField("target_object_id")] public uint? TargetObjectId { get; set; }
        [NwnField("target_position")] public (float, float, float)? TargetPosition { get; set; }
        /// <summary>
        /// For example, Flags 0x03 reads an object id and then three floats; Flags 0x02 reads the
        /// floats straight after Flags; Flags 0x04 reads nothing more and leaves both optional
        /// properties null.
        /// </summary>
        public override void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
            Multiclass = r.ReadByte();
            DomainLevel = r.ReadByte();
            Metatype = r.ReadByte();
            Flags = r.ReadByte();
            // The object id check must precede the position check because that is the order the
            // optional fields sit in the payload.
            if (NwnCond.Flag(Flags, (long)CheatCastSpellFlag.TargetObject))
                TargetObjectId = r.ReadObjectId();
            else
                TargetObjectId = null;
            // The else branches reset to null, so an instance reused for a second Read does not
            // keep the previous target.
            if (NwnCond.Flag(Flags, (long)CheatCastSpellFlag.TargetPosition))
                TargetPosition = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            else
                TargetPosition = null;
        }

        /// <summary>
        /// The bits in Flags, not whether the properties hold values, decide what gets written, so
        /// callers must keep Flags and the optional properties in agreement.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
            w.WriteByte(Multiclass);
            w.WriteByte(DomainLevel);
            w.WriteByte(Metatype);
            w.WriteByte(Flags);
            // If this bit is set while TargetObjectId is null, GetValueOrDefault sends 0; if the
            // bit is clear, any value held is not sent and Read on the other side yields null.
            if (NwnCond.Flag(Flags, (long)CheatCastSpellFlag.TargetObject))
                w.WriteObjectId(TargetObjectId.GetValueOrDefault());
            // The same rule applies here: a set bit with a null position sends (0, 0, 0).
            if (NwnCond.Flag(Flags, (long)CheatCastSpellFlag.TargetPosition))
            {
                (float v0, float v1, float v2) = TargetPosition.GetValueOrDefault();
                w.WriteFloat(v0);
                w.WriteFloat(v1);
                w.WriteFloat(v2);
            }

        }
    }
    public sealed class CheatInvulnerability : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Empty payload like CheatResurrect; only MinorId 0x04 sets it apart.
        /// </summary>
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatKill : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x07;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("effector")] public uint Effector { get; set; }
        [NwnField("target")] public uint Target { get; set; }
        public override void Read(NwnReader r)
        {
            // Effector is read before Target; swapping these lines without also swapping Write
            // would exchange the two ids on every round trip.
            Effector = r.ReadObjectId();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Effector);
            w.WriteObjectId(Target);
        }
    }

    public sealed class CheatRunScript : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x08;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("script_name")] public string ScriptName { get; set; } = "";
        [NwnField("self_object")] public uint SelfObject { get; set; }
        public override void Read(NwnReader r)
        {
            // The string comes first and the object id second, the same order Write uses.
            ScriptName = r.ReadString();
            SelfObject = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(ScriptName);
            w.WriteObjectId(SelfObject);
        }
    }

    public sealed class CheatToggleCombatDebugging : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x09;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            // The whole payload is this one bool.
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Enabled);
        }
    }
    public sealed class CheatPlayVisualEffect : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0A;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("creature")] public uint Creature { get; set; }
        [NwnField("effect_id")] public ushort EffectId { get; set; }
        [NwnField("duration")] public float Duration { get; set; }
        [NwnField("position")] public (float, float, float) Position { get; set; }
        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
            // EffectId sits between the object id and Duration as a 16-bit word, and ushort gives
            // it the range 0 to 65535.
            EffectId = r.ReadWord();
            Duration = r.ReadFloat();
            (float, float, float) coords = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            (float f0, float f1, float f2) = (coords.Item1, coords.Item2, coords.Item3);
            // As in CheatMoveToArea, left-to-right evaluation of the tuple literal keeps the three
            // floats in wire order.
            Position = (f0, f1, f2);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
            w.WriteWord(EffectId);
            w.WriteFloat(Duration);
            (float v0, float v1, float v2) = Position;
            w.WriteFloat(v0);
            w.WriteFloat(v1);
            w.WriteFloat(v2);
        }
    }
    // 0x0F.0B is used in both directions, with a different payload for each.
    public sealed class CheatDoNastyC2S : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0B;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// This form carries a single bool, while CheatDoNasty with the same ids carries an object
        /// id, so decoding with the wrong class would read the wrong number of bytes.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("trigger")] public bool Trigger { get; set; }
        public override void Read(NwnReader r)
        {
            Trigger = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Trigger);
        }
    }

    public sealed class CheatDoNasty : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0B;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// Payload is only an object id, unlike the one-bool payload that CheatDoNastyC2S uses with
        /// the same ids.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("creature")] public uint Creature { get; set; }
        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }
    // --- 0x0F.0C CheatPonyRide -------------------------------------------
    public sealed class CheatPonyRideC2S : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0C;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// Shares 0x0F/0x0C with CheatPonyRide; this side sends one bool while the other sends an
        /// object id followed by a bool.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("trigger")] public bool Trigger { get; set; }
        public override void Read(NwnReader r)
        {
            Trigger = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Trigger);
        }
    }

    public sealed class CheatPonyRide : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0C;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// Object id first, then the bool, in both Read and Write.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("creature")] public uint Creature { get; set; }
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
            w.WriteBool(Enabled);
        }
    }
    // --- 0x0F.0D CheatRainOfCows -----------------------------------------
    public sealed class CheatRainOfCowsC2S : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0D;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// Shares 0x0F/0x0D with CheatRainOfCows and, like the other paired classes, carries one
        /// bool in this direction.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("trigger")] public bool Trigger { get; set; }
        public override void Read(NwnReader r)
        {
            Trigger = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Trigger);
        }
    }

    public sealed class CheatRainOfCows : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0D;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// Same layout as CheatPonyRide, an object id then a bool; only MinorId differs.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("creature")] public uint Creature { get; set; }
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
            w.WriteBool(Enabled);
        }
    }
    public sealed class CheatSummonNasty : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0E;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("area")] public uint Area { get; set; }
        [NwnField("appearance_type")] public byte AppearanceType { get; set; }
        [NwnField("template")] public string Template { get; set; } = "";
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            AppearanceType = r.ReadByte();
            // Template uses ReadResRef rather than ReadString, so its encoding follows the
            // reader's resref handling and differs from the other string fields here; Write must
            // use WriteResRef to stay symmetric.
            Template = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            w.WriteByte(AppearanceType);
            w.WriteResRef(Template);
        }
    }
    /// <summary>
    /// This class and the five after it, minor ids 0x0F through 0x14, all have empty Read and Write
    /// bodies and differ only in MinorId.
    /// </summary>
    public sealed class CheatToggleFloatyEffects : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x0F;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatToggleNetworkProfiler : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatShowServerMem : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatLevelUp : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatSaveTest : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x13;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatTimeStopTest : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Unlike the other shared pairs, both directions of 0x0F/0x15 carry the same single bool, so
    /// the payload bytes alone cannot tell them apart and only Direction does.
    /// </summary>
    public sealed class CheatDebugModeC2S : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x15;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Enabled);
        }
    }

    public sealed class CheatDebugMode : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x15;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// Identical fields and order to CheatDebugModeC2S; only Direction differs.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Enabled);
        }
    }
    public sealed class CheatToggleMovementSpeedDebugging : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x16;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            // The whole payload is this one bool.
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Enabled);
        }
    }
    // 0x0F.17 CheatLoadQuickBar & 0x0F.18 CheatSaveQuickBar (identical layouts).
    // --- 0x0F.17 CheatLoadQuickBar ---------------------------------------
    public sealed class CheatLoadQuickBar : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x17;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("filename")] public string Filename { get; set; } = "";
        public override void Read(NwnReader r)
        {
            // The payload is just this string; CheatSaveQuickBar reads it the same way.
            Filename = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Filename);
        }
    }

    public sealed class CheatSaveQuickBar : NwnMessage
    {
        public const byte MajorId = 0x0F;
        /// <summary>
        /// This is the only value that sets this class apart from CheatLoadQuickBar.
        /// </summary>
        public const byte MinorId = 0x18;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("filename")] public string Filename { get; set; } = "";
        public override void Read(NwnReader r)
        {
            Filename = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Filename);
        }
    }
    // --- 0x0F.19 CheatPlayerPathfindRule ---------------------------------
    public sealed class CheatPlayerPathfindRule : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x19;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// A raw byte with no range check in Read or Write, so all values 0 to 255 pass through
        /// unchanged.
        /// </summary>
        [NwnField("pathfind_rule")] public byte PathfindRule { get; set; }
        public override void Read(NwnReader r)
        {
            PathfindRule = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(PathfindRule);
        }
    }

    public sealed class CheatComputeSafeLocation : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x1A;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Empty payload; nothing is read or written.
        /// </summary>
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    public sealed class CheatEnableScriptDebugger : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x1B;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Unlike the bool Enabled fields elsewhere in this file, this is a byte, so any value from
        /// 0 to 255 is stored and written back unchanged.
        /// </summary>
        [NwnField("enabled")] public byte Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            Enabled = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Enabled);
        }
    }
    // --- 0x0F.1C CheatToggleHitDieDebugging ------------------------------
    public sealed class CheatToggleHitDieDebugging : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x1C;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            // The whole payload is this one bool.
            Enabled = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Enabled);
        }
    }
    // --- 0x0F.1D CheatRunScriptChunk -------------------------------------
    public sealed class CheatRunScriptChunk : NwnMessage
    {
        public const byte MajorId = 0x0F;
        public const byte MinorId = 0x1D;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Starts empty rather than null so Write on a new instance has a string to send.
        /// </summary>
        [NwnField("script_chunk")] public string ScriptChunk { get; set; } = "";
        [NwnField("self_object")] public uint SelfObject { get; set; }
        [NwnField("wrap_main")] public bool WrapMain { get; set; }
        public override void Read(NwnReader r)
        {
            // Order is the string, then the object id, then the bool, and Write emits them in the
            // same sequence; reordering either method alone would misread the last two fields.
            ScriptChunk = r.ReadString();
            SelfObject = r.ReadObjectId();
            WrapMain = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(ScriptChunk);
            w.WriteObjectId(SelfObject);
            w.WriteBool(WrapMain);
        }
    }
}
