/*
 * Serializes a family of combat messages that the server sends to the client, each as a sealed
 * NwnMessage that reads and writes a fixed sequence of fields through NwnReader and NwnWriter.
 * Every Write emits fields in the same order its Read consumes them, and several fields are
 * optional, present on the wire only when an earlier value in the same message passes an NwnCond
 * check. On read, an absent optional field is set to null. Two small INwnStruct types serve as
 * list elements: one list has a fixed length of 32 with no count, the other is preceded by a
 * byte-typed count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Acts only as a container for the nested types. Every message in it reports Major 18 and is told
/// apart by its MinorId.
/// </summary>
public static class ClientSideMessageCombatMessages
{
    /// <summary>Message: ClientSideMessage.ClientSideMessageComplexDeath</summary>
    public sealed class ClientSideMessageComplexDeath : NwnMessage
    {
        /// <summary>
        /// The MajorId and MinorId pair is what the Major and Minor overrides report, so changing
        /// either constant changes which message this type answers to.
        /// </summary>
        public const byte MajorId = 18;
        public const byte MinorId = 4;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("killer")] public uint Killer { get; set; }
        [NwnField("victim")] public uint Victim { get; set; }

        /// <summary>
        /// Reads the killer object id before the victim's. Write emits them in that same order, so
        /// reordering one side breaks round-tripping.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Killer = r.ReadObjectId();
            Victim = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Killer);
            w.WriteObjectId(Victim);
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageSpellResistance</summary>
    public sealed class ClientSideMessageSpellResistance : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 10;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")] public uint Target { get; set; }
        [NwnField("result")] public byte Result { get; set; }

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            // Read and Write pass the same second argument for each field. Changing it on one side
            // only makes the two disagree about this field's encoding.
            Result = r.ReadByte(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteByte(Result, 0);
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageInitiative</summary>
    public sealed class ClientSideMessageInitiative : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 14;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")] public uint Target { get; set; }
        [NwnField("die_roll")] public byte DieRoll { get; set; }
        [NwnField("modifier")] public sbyte Modifier { get; set; }

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            // DieRoll and Modifier are read with different calls. ReadChar yields a signed sbyte,
            // while ReadByte yields an unsigned byte with its own second argument.
            DieRoll = r.ReadByte(5);
            Modifier = r.ReadChar(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteByte(DieRoll, 5);
            w.WriteChar(Modifier, 0);
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageCounterspell</summary>
    public sealed class ClientSideMessageCounterspell : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 12;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("caster")] public uint Caster { get; set; }
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("spell_id")] public uint SpellId { get; set; }
        [NwnField("countered_spell_id")] public uint CounteredSpellId { get; set; }
        [NwnField("success")] public bool Success { get; set; }

        /// <summary>
        /// Field order on the wire is Caster, Target, SpellId, CounteredSpellId, then Success.
        /// Write repeats exactly this order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Caster = r.ReadObjectId();
            Target = r.ReadObjectId();
            SpellId = r.ReadDword(0);
            CounteredSpellId = r.ReadDword(0);
            Success = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Caster);
            w.WriteObjectId(Target);
            w.WriteDword(SpellId, 0);
            w.WriteDword(CounteredSpellId, 0);
            w.WriteBool(Success);
        }
    }

    /// <summary>Struct: ClientSideMessage.DamageEntry</summary>
    public sealed class DamageEntry : INwnStruct
    {
        [NwnField("has_damage")] public bool HasDamage { get; set; }
        /// <summary>
        /// Damage is null after Read unless the NwnCond.L check on HasDamage gave 1. It is only
        /// meaningful together with that flag.
        /// </summary>
        [NwnField("damage")] public ushort? Damage { get; set; }

        public void Read(NwnReader r)
        {
            HasDamage = r.ReadBool();
            // The flag is read before the value because it decides whether any damage word follows
            // for this entry at all.
            if (NwnCond.L(HasDamage) == 1) { Damage = r.ReadWord(14); }
            else { Damage = null; }
        }

        public void Write(NwnWriter w)
        {
            w.WriteBool(HasDamage);
            // Damage is written only when the flag check passes. A null Damage with the flag set
            // goes out as 0, and a Damage value set while the flag check fails is dropped.
            if (NwnCond.L(HasDamage) == 1) { w.WriteWord(Damage.GetValueOrDefault(), 14); }
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageComplexDamage</summary>
    public sealed class ClientSideMessageComplexDamage : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 3;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("effector")] public uint Effector { get; set; }
        [NwnField("target")] public uint Target { get; set; }
        /// <summary>
        /// Defaults to an empty list. Write pads it to 32 entries, so an empty list still produces
        /// 32 entries on the wire.
        /// </summary>
        [NwnField("damages")] public List<DamageEntry> Damages { get; set; } = new();
        [NwnField("combat_debugging")] public bool CombatDebugging { get; set; }
        [NwnField("debug_string")] public string? DebugString { get; set; }

        public override void Read(NwnReader r)
        {
            Effector = r.ReadObjectId();
            Target = r.ReadObjectId();
            const int NumDamageTypes = 32;
            Damages = new List<DamageEntry>(Math.Max(0, NumDamageTypes));
            // Always consumes exactly 32 DamageEntry structs, with no count read first. For
            // example, 32 entries whose flags are all false are read as 32 entries with null
            // Damage. Damages is replaced by a new list, so earlier contents do not survive a
            // Read.
            for (int i = 0; i < NumDamageTypes; i++) { DamageEntry item = r.ReadStruct<DamageEntry>(); Damages.Add(item); }
            CombatDebugging = r.ReadBool();
            // The debug string is present only when the NwnCond.L check on CombatDebugging gives
            // 1. Otherwise DebugString is reset to null, so a stale value from an earlier Read
            // cannot remain.
            if (NwnCond.L(CombatDebugging) == 1) { DebugString = r.ReadString(); }
            else { DebugString = null; }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Effector);
            w.WriteObjectId(Target);
            // Write emits exactly 32 structs with no count in front, to match the reader's fixed
            // loop. Missing entries go out as empty structs, and entries beyond 32 are not written.
            const int NumDamageTypes = 32;
            for (int i = 0; i < NumDamageTypes; i++) { w.WriteStruct(i < Damages.Count ? Damages[i] : new DamageEntry()); }
            w.WriteBool(CombatDebugging);
            // DebugString is passed as it stands. If CombatDebugging is set while DebugString is
            // null, the null reaches WriteString.
            if (NwnCond.L(CombatDebugging) == 1) { w.WriteString(DebugString); }
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageComplexAttack</summary>
    public sealed class ClientSideMessageComplexAttack : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 5;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("effector")] public uint Effector { get; set; }
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("to_hit_mod")] public sbyte ToHitMod { get; set; }
        [NwnField("to_hit_roll")] public byte ToHitRoll { get; set; }
        [NwnField("attack_result")] public byte AttackResult { get; set; }
        [NwnField("attack_mode")] public byte AttackMode { get; set; }
        [NwnField("is_offhand")] public bool IsOffhand { get; set; }
        [NwnField("sneak_attack")] public bool SneakAttack { get; set; }
        [NwnField("death_attack")] public bool DeathAttack { get; set; }
        [NwnField("attack_of_opportunity")] public bool AttackOfOpportunity { get; set; }
        [NwnField("coup_de_grace")] public bool CoupDeGrace { get; set; }
        [NwnField("critical_threat")] public bool CriticalThreat { get; set; }
        [NwnField("threat_roll")] public byte? ThreatRoll { get; set; }
        [NwnField("concealment")] public byte? Concealment { get; set; }
        [NwnField("combat_debugging")] public bool CombatDebugging { get; set; }
        [NwnField("debug_string")] public string? DebugString { get; set; }

        /// <summary>
        /// The six flags are read in a fixed order before the optional fields. ThreatRoll depends
        /// on CriticalThreat, and Concealment depends on AttackResult, so both must come after the
        /// values that gate them.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Effector = r.ReadObjectId();
            Target = r.ReadObjectId();
            ToHitMod = r.ReadChar(0);
            ToHitRoll = r.ReadByte(5);
            AttackResult = r.ReadByte(4);
            AttackMode = r.ReadByte(4);
            IsOffhand = r.ReadBool();
            SneakAttack = r.ReadBool();
            DeathAttack = r.ReadBool();
            AttackOfOpportunity = r.ReadBool();
            CoupDeGrace = r.ReadBool();
            CriticalThreat = r.ReadBool();
            // ThreatRoll exists on the wire only when the NwnCond.L check on CriticalThreat gives
            // 1. Otherwise it is null after Read.
            if (NwnCond.L(CriticalThreat) == 1) { ThreatRoll = r.ReadByte(5); }
            else { ThreatRoll = null; }
            // Concealment has no flag of its own. Its presence is decided by the NwnCond.In check
            // of AttackResult against 8 and 9, so changing AttackResult changes whether a
            // concealment byte follows.
            if (NwnCond.In(AttackResult, 8L, 9L)) { Concealment = r.ReadByte(7); }
            else { Concealment = null; }
            CombatDebugging = r.ReadBool();
            if (NwnCond.L(CombatDebugging) == 1) { DebugString = r.ReadString(); }
            else { DebugString = null; }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Effector);
            w.WriteObjectId(Target);
            w.WriteChar(ToHitMod, 0);
            w.WriteByte(ToHitRoll, 5);
            w.WriteByte(AttackResult, 4);
            w.WriteByte(AttackMode, 4);
            w.WriteBool(IsOffhand);
            w.WriteBool(SneakAttack);
            w.WriteBool(DeathAttack);
            w.WriteBool(AttackOfOpportunity);
            w.WriteBool(CoupDeGrace);
            w.WriteBool(CriticalThreat);
            // When the gate passes but ThreatRoll is null, GetValueOrDefault writes 0. A
            // ThreatRoll set while CriticalThreat fails the check is not written and reads back as
            // null.
            if (NwnCond.L(CriticalThreat) == 1) { w.WriteByte(ThreatRoll.GetValueOrDefault(), 5); }
            // Uses the same AttackResult test as Read. A Concealment value set while AttackResult
            // fails it is silently dropped.
            if (NwnCond.In(AttackResult, 8L, 9L)) { w.WriteByte(Concealment.GetValueOrDefault(), 7); }
            w.WriteBool(CombatDebugging);
            if (NwnCond.L(CombatDebugging) == 1) { w.WriteString(DebugString); }
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageSpecialAttack</summary>
    public sealed class ClientSideMessageSpecialAttack : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 6;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("effector")] public uint Effector { get; set; }
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("to_hit_mod")] public sbyte ToHitMod { get; set; }
        [NwnField("to_hit_roll")] public byte ToHitRoll { get; set; }
        [NwnField("attack_result")] public byte AttackResult { get; set; }
        /// <summary>
        /// Unlike the complex attack message, this one carries an AttackType word between
        /// AttackResult and AttackMode and has no attack-of-opportunity or coup-de-grace flags. The
        /// two layouts are not interchangeable on the wire.
        /// </summary>
        [NwnField("attack_type")] public ushort AttackType { get; set; }
        [NwnField("attack_mode")] public byte AttackMode { get; set; }
        [NwnField("is_offhand")] public bool IsOffhand { get; set; }
        [NwnField("sneak_attack")] public bool SneakAttack { get; set; }
        [NwnField("death_attack")] public bool DeathAttack { get; set; }
        [NwnField("critical_threat")] public bool CriticalThreat { get; set; }
        [NwnField("threat_roll")] public byte? ThreatRoll { get; set; }
        [NwnField("concealment")] public byte? Concealment { get; set; }
        [NwnField("combat_debugging")] public bool CombatDebugging { get; set; }
        [NwnField("debug_string")] public string? DebugString { get; set; }

        public override void Read(NwnReader r)
        {
            Effector = r.ReadObjectId();
            Target = r.ReadObjectId();
            ToHitMod = r.ReadChar(0);
            ToHitRoll = r.ReadByte(5);
            AttackResult = r.ReadByte(4);
            // AttackType is read right after AttackResult and before AttackMode. Write must keep
            // this position.
            AttackType = r.ReadWord(0);
            AttackMode = r.ReadByte(4);
            IsOffhand = r.ReadBool();
            SneakAttack = r.ReadBool();
            DeathAttack = r.ReadBool();
            CriticalThreat = r.ReadBool();
            if (NwnCond.L(CriticalThreat) == 1) { ThreatRoll = r.ReadByte(5); }
            else { ThreatRoll = null; }
            if (NwnCond.In(AttackResult, 8L, 9L)) { Concealment = r.ReadByte(7); }
            else { Concealment = null; }
            CombatDebugging = r.ReadBool();
            if (NwnCond.L(CombatDebugging) == 1) { DebugString = r.ReadString(); }
            else { DebugString = null; }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Effector);
            w.WriteObjectId(Target);
            w.WriteChar(ToHitMod, 0);
            w.WriteByte(ToHitRoll, 5);
            w.WriteByte(AttackResult, 4);
            w.WriteWord(AttackType, 0);
            w.WriteByte(AttackMode, 4);
            w.WriteBool(IsOffhand);
            w.WriteBool(SneakAttack);
            w.WriteBool(DeathAttack);
            w.WriteBool(CriticalThreat);
            if (NwnCond.L(CriticalThreat) == 1) { w.WriteByte(ThreatRoll.GetValueOrDefault(), 5); }
            if (NwnCond.In(AttackResult, 8L, 9L)) { w.WriteByte(Concealment.GetValueOrDefault(), 7); }
            w.WriteBool(CombatDebugging);
            if (NwnCond.L(CombatDebugging) == 1) { w.WriteString(DebugString); }
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageSavingThrow</summary>
    public sealed class ClientSideMessageSavingThrow : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 7;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")] public uint Target { get; set; }
        [NwnField("difficulty_class")] public byte DifficultyClass { get; set; }
        [NwnField("modifier")] public sbyte Modifier { get; set; }
        [NwnField("die_roll")] public byte DieRoll { get; set; }
        /// <summary>
        /// Nullable because it is present only when the NwnCond.L check on DieRoll gives 1. The
        /// gate is the roll value itself, not a separate flag.
        /// </summary>
        [NwnField("auto_fail_on_1")] public bool? AutoFailOn1 { get; set; }
        [NwnField("save_type")] public byte SaveType { get; set; }
        [NwnField("save_specific_type")] public byte SaveSpecificType { get; set; }
        [NwnField("has_feat")] public bool HasFeat { get; set; }
        [NwnField("feat")] public ushort? Feat { get; set; }

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            DifficultyClass = r.ReadByte(7);
            Modifier = r.ReadChar(0);
            DieRoll = r.ReadByte(5);
            // The optional boolean sits between DieRoll and SaveType. Whether SaveType is read
            // from the right position depends on this gate matching the writer's.
            if (NwnCond.L(DieRoll) == 1) { AutoFailOn1 = r.ReadBool(); }
            else { AutoFailOn1 = null; }
            SaveType = r.ReadByte(0);
            SaveSpecificType = r.ReadByte(0);
            HasFeat = r.ReadBool();
            if (NwnCond.L(HasFeat) == 1) { Feat = r.ReadWord(0); }
            else { Feat = null; }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteByte(DifficultyClass, 7);
            w.WriteChar(Modifier, 0);
            w.WriteByte(DieRoll, 5);
            // With the gate passing and AutoFailOn1 null, false is written. With the gate failing,
            // nothing is written whatever AutoFailOn1 holds.
            if (NwnCond.L(DieRoll) == 1) { w.WriteBool(AutoFailOn1.GetValueOrDefault()); }
            w.WriteByte(SaveType, 0);
            w.WriteByte(SaveSpecificType, 0);
            w.WriteBool(HasFeat);
            // Feat follows only when the check on HasFeat passes. A null Feat under a passing
            // check goes out as 0.
            if (NwnCond.L(HasFeat) == 1) { w.WriteWord(Feat.GetValueOrDefault(), 0); }
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageTouchAttack</summary>
    public sealed class ClientSideMessageTouchAttack : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 13;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("attacker")] public uint Attacker { get; set; }
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("to_hit_mod")] public sbyte ToHitMod { get; set; }
        [NwnField("to_hit_roll")] public byte ToHitRoll { get; set; }
        [NwnField("attack_result")] public byte AttackResult { get; set; }
        [NwnField("is_melee")] public bool IsMelee { get; set; }
        [NwnField("has_concealment")] public bool HasConcealment { get; set; }
        /// <summary>
        /// Unlike the attack messages, concealment here is gated by the explicit HasConcealment
        /// flag rather than by AttackResult.
        /// </summary>
        [NwnField("concealment")] public byte? Concealment { get; set; }

        public override void Read(NwnReader r)
        {
            Attacker = r.ReadObjectId();
            Target = r.ReadObjectId();
            ToHitMod = r.ReadChar(0);
            ToHitRoll = r.ReadByte(5);
            AttackResult = r.ReadByte(4);
            IsMelee = r.ReadBool();
            HasConcealment = r.ReadBool();
            // HasConcealment is read first so the reader knows whether one more byte belongs to
            // this message.
            if (NwnCond.L(HasConcealment) == 1) { Concealment = r.ReadByte(7); }
            else { Concealment = null; }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Attacker);
            w.WriteObjectId(Target);
            w.WriteChar(ToHitMod, 0);
            w.WriteByte(ToHitRoll, 5);
            w.WriteByte(AttackResult, 4);
            w.WriteBool(IsMelee);
            w.WriteBool(HasConcealment);
            if (NwnCond.L(HasConcealment) == 1) { w.WriteByte(Concealment.GetValueOrDefault(), 7); }
        }
    }

    /// <summary>Struct: ClientSideMessage.DispelledSpell</summary>
    public sealed class DispelledSpell : INwnStruct
    {
        [NwnField("spell_id")] public ushort SpellId { get; set; }

        public void Read(NwnReader r)
        {
            // Each entry is a single word read with argument 11. Write uses the same argument so
            // entries round-trip.
            SpellId = r.ReadWord(11);
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(SpellId, 11);
        }
    }

    /// <summary>Message: ClientSideMessage.ClientSideMessageDispelMagic</summary>
    public sealed class ClientSideMessageDispelMagic : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 15;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")] public uint Target { get; set; }
        [NwnField("dispelled_spells")] public List<DispelledSpell> DispelledSpells { get; set; } = new();

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            // The entry count comes first as a Byte wire integer and is cast to int. Math.Max
            // keeps the list capacity non-negative. For example, a count of 3 means three
            // DispelledSpell structs follow, and nothing else of this message does.
            int dispelledSpellCount = (int)r.ReadInteger(NwnWireType.Byte, 0);
            DispelledSpells = new List<DispelledSpell>(Math.Max(0, dispelledSpellCount));
            for (int i = 0; i < dispelledSpellCount; i++) { DispelledSpell item = r.ReadStruct<DispelledSpell>(); DispelledSpells.Add(item); }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            // The list's Count is written before the entries, because the reader sizes its loop
            // from this prefix. There is no padding here, unlike the fixed 32-entry damage list.
            w.WriteInteger(NwnWireType.Byte, DispelledSpells.Count, 0);
            // Entries are written in list order, which is the order Read will rebuild them in.
            foreach (DispelledSpell item in DispelledSpells) { w.WriteStruct(item); }
        }
    }
}
