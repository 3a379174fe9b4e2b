using System;
using System.Collections.Generic;
using System.Numerics;
using WelleDex.Net.Nwn;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>Safe projectile (34) messages</summary>
public static class SafeProjectileMessages
{
    /// <summary>Body of the non-spell projectile variants (discriminators 0–5) under Safe projectile spawn.<para>The <c>projectile</c> field of Safe projectile spawn is a tagged switch over these variants; the discriminator selects which body to read.</para></summary>
    public sealed class ProjectileNonSpell : INwnStruct
    {
        /// <summary>Projectile path type.</summary>
        [NwnField("projectile_path")] public byte ProjectilePath { get; set; }
        /// <summary>Base item id.</summary>
        [NwnField("base_item_id")] public byte BaseItemId { get; set; }
        /// <summary>Attack result code.</summary>
        [NwnField("attack_result")] public byte AttackResult { get; set; }

        /// <summary>
        /// These three bytes are read in the same order Write emits them. The body carries no
        /// length, so reordering or adding a field shifts every byte after it in the message.
        /// </summary>
        public void Read(NwnReader r)
        {
            ProjectilePath = r.ReadByte();
            BaseItemId = r.ReadByte();
            AttackResult = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(ProjectilePath);
            w.WriteByte(BaseItemId);
            w.WriteByte(AttackResult);
        }
    }

    /// <summary>Body of the spell projectile variant (discriminator 6) under Safe projectile spawn.</summary>
    public sealed class ProjectileSpell : INwnStruct
    {
        /// <summary>The 2da row index of the spell the projectile represents.</summary>
        [NwnField("spell_id")] public uint SpellId { get; set; }

        public void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
        }
    }

    /// <summary>Body of the spell projectile variant with a custom path (discriminator 7) under Safe projectile spawn.</summary>
    public sealed class ProjectileSpellCustomPath : INwnStruct
    {
        /// <summary>The 2da row index of the spell the projectile represents.</summary>
        [NwnField("spell_id")] public uint SpellId { get; set; }

        /// <summary>Projectile path type.</summary>
        [NwnField("projectile_path")] public byte ProjectilePath { get; set; }

        public void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
            ProjectilePath = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
            w.WriteByte(ProjectilePath);
        }
    }

    /// <summary>Server creates a safe projectile (34, 1).<para>note: Server to client only</para></summary>
    public sealed class SafeProjectileSpawn : NwnMessage
    {
        /// <summary>
        /// Major 34 is shared by the projectile message and both whirlwind messages, so this minor
        /// id is what tells them apart and must stay unique under 34.
        /// </summary>
        public const byte MajorId = 34;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>The object that sends the projectile.<para><c>ORIGINATOR</c> of Safe projectile spawn.</para></summary>
        [NwnField("originator")] public uint Originator { get; set; }
        /// <summary>The object the projectile flies towards.<para><c>TARGET</c> of Safe projectile spawn.</para></summary>
        [NwnField("target")] public uint Target { get; set; }
        /// <summary>The x/y/z of the projectile's starting position.<para><c>ORIGIN_LOCATION</c> of Safe projectile spawn.</para></summary>
        [NwnField("origin_location")] public (float x, float y, float z) OriginLocation { get; set; }
        /// <summary>The x/y/z of the location the projectile moves towards.<para><c>TARGET_LOCATION</c> of Safe projectile spawn.</para></summary>
        [NwnField("target_location")] public (float x, float y, float z) TargetLocation { get; set; }
        /// <summary>Time delta of the projectile.<para><c>DELTA_TIME</c> of Safe projectile spawn.</para></summary>
        [NwnField("delta_time")] public uint DeltaTime { get; set; }
        /// <summary>Tagged projectile body; the tag selects one of the projectile variants.<para><c>PROJECTILE</c> of Safe projectile spawn.</para></summary>
        [NwnField("projectile")] public NwnTagged Projectile { get; set; } = null;

        /// <summary>
        /// Wire order is two object ids, origin x/y/z, target x/y/z, delta time, then a one-byte
        /// variant tag followed by that variant's body. Write must emit exactly this order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Originator = r.ReadObjectId();
            Target = r.ReadObjectId();
            float projectile_origin_location_x = r.ReadFloat();
            float projectile_origin_location_y = r.ReadFloat();
            float projectile_origin_location_z = r.ReadFloat();
            OriginLocation = (projectile_origin_location_x, projectile_origin_location_y, projectile_origin_location_z);
            float projectile_target_location_x = r.ReadFloat();
            float projectile_target_location_y = r.ReadFloat();
            float projectile_target_location_z = r.ReadFloat();
            TargetLocation = (projectile_target_location_x, projectile_target_location_y, projectile_target_location_z);
            DeltaTime = r.ReadDword();
            {
            // The tag picks the body that follows. Tags 0–5 share the non-spell body, 6 reads only
            // a spell id, and 7 reads a spell id plus a path. Any other tag throws
            // NwnWireException, because the body that follows could not be sized.
            long tag = r.ReadInteger(NwnWireType.Byte);
            switch (tag)
            {
                case 0: { var v = r.ReadStruct<ProjectileNonSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 1: { var v = r.ReadStruct<ProjectileNonSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 2: { var v = r.ReadStruct<ProjectileNonSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 3: { var v = r.ReadStruct<ProjectileNonSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 4: { var v = r.ReadStruct<ProjectileNonSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 5: { var v = r.ReadStruct<ProjectileNonSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 6: { var v = r.ReadStruct<ProjectileSpell>(); Projectile = new NwnTagged(tag, v); break; }
                case 7: { var v = r.ReadStruct<ProjectileSpellCustomPath>(); Projectile = new NwnTagged(tag, v); break; }
                default: throw new NwnWireException($"projectile: unknown variant {tag}");
            }
            }
        }

        /// <summary>
        /// Projectile must be set before writing, since it starts as null and Write reads its Tag
        /// with no check.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Originator);
            w.WriteObjectId(Target);
            var projectile_origin_location_val = OriginLocation;
            w.WriteFloat(projectile_origin_location_val.x);
            w.WriteFloat(projectile_origin_location_val.y);
            w.WriteFloat(projectile_origin_location_val.z);
            var projectile_target_location_val = TargetLocation;
            w.WriteFloat(projectile_target_location_val.x);
            w.WriteFloat(projectile_target_location_val.y);
            w.WriteFloat(projectile_target_location_val.z);
            w.WriteDword(DeltaTime);
            {
            long pd = Projectile.Tag;
            // The tag byte is written before the switch runs, so an out-of-range tag throws only
            // after that byte is already in the writer.
            w.WriteInteger(NwnWireType.Byte, pd);
            switch (pd)
            {
                // Value must be the body class that matches the tag. For example, tag 6 holding a
                // ProjectileNonSpell fails the cast with InvalidCastException.
                case 0: { var v = (ProjectileNonSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 1: { var v = (ProjectileNonSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 2: { var v = (ProjectileNonSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 3: { var v = (ProjectileNonSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 4: { var v = (ProjectileNonSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 5: { var v = (ProjectileNonSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 6: { var v = (ProjectileSpell)Projectile.Value; w.WriteStruct(v); break; }
                case 7: { var v = (ProjectileSpellCustomPath)Projectile.Value; w.WriteStruct(v); break; }
                default: throw new NwnWireException($"projectile: unknown variant {pd}");
            }
            }
        }
    }

    /// <summary>One entry of the per-target attack list in a whirlwind-attack message.</summary>
    public sealed class WhirlwindAttackEntry : INwnStruct
    {
        /// <summary>Whether the roll hit or missed.</summary>
        [NwnField("hit")] public bool Hit { get; set; }
        /// <summary>Target's object id.</summary>
        [NwnField("target")] public uint? Target { get; set; }
        /// <summary>Reaction animation.</summary>
        [NwnField("reaction_animation")] public ushort? ReactionAnimation { get; set; }
        /// <summary>Reaction animation length.</summary>
        [NwnField("reaction_animation_length")] public ushort? ReactionAnimationLength { get; set; }
        /// <summary>Attack result code.</summary>
        [NwnField("attack_result")] public byte? AttackResult { get; set; }
        /// <summary>Weapon attack type.</summary>
        [NwnField("weapon_attack_type")] public byte? WeaponAttackType { get; set; }

        /// <summary>
        /// Every field after Hit is on the wire only when NwnCond.L(Hit) is 0. Otherwise none of
        /// them is read and each is set to null, so the entry is just the bool.
        /// </summary>
        public void Read(NwnReader r)
        {
            Hit = r.ReadBool();
            if (NwnCond.L(Hit) == 0)
            {
            Target = r.ReadObjectId();
            }
            else
            {
            Target = null;
            }
            if (NwnCond.L(Hit) == 0)
            {
            ReactionAnimation = r.ReadWord();
            }
            else
            {
            ReactionAnimation = null;
            }
            if (NwnCond.L(Hit) == 0)
            {
            ReactionAnimationLength = r.ReadWord();
            }
            else
            {
            ReactionAnimationLength = null;
            }
            if (NwnCond.L(Hit) == 0)
            {
            // The 4 passed here must match the one given to WriteByte in Write, or the fields
            // after this one fall out of step.
            AttackResult = r.ReadByte(4);
            }
            else
            {
            AttackResult = null;
            }
            if (NwnCond.L(Hit) == 0)
            {
            WeaponAttackType = r.ReadByte();
            }
            else
            {
            WeaponAttackType = null;
            }
        }

        /// <summary>
        /// Write tests the same condition as Read for each field, so the conditional fields appear
        /// or vanish together. When the condition is not 0, any values held in the nullable
        /// properties are dropped.
        /// </summary>
        public void Write(NwnWriter w)
        {
            w.WriteBool(Hit);
            if (NwnCond.L(Hit) == 0)
            {
            // Under a condition of 0, a null value is written as 0 by GetValueOrDefault instead of
            // throwing, so the field still takes its place on the wire.
            w.WriteObjectId(Target.GetValueOrDefault());
            }
            if (NwnCond.L(Hit) == 0)
            {
            w.WriteWord(ReactionAnimation.GetValueOrDefault());
            }
            if (NwnCond.L(Hit) == 0)
            {
            w.WriteWord(ReactionAnimationLength.GetValueOrDefault());
            }
            if (NwnCond.L(Hit) == 0)
            {
            w.WriteByte(AttackResult.GetValueOrDefault(), 4);
            }
            if (NwnCond.L(Hit) == 0)
            {
            w.WriteByte(WeaponAttackType.GetValueOrDefault());
            }
        }
    }

    /// <summary>Server creates a whirlwind attack sequence (34, 2).<para>This message creates attack sequences in the clients for whirlwind attacks.</para><para>note: Server to client only</para></summary>
    public sealed class SafeWhirlwindAttack : NwnMessage
    {
        public const byte MajorId = 34;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>Attacking creature.<para><c>ATTACKER</c> of Safe whirlwind attack.</para></summary>
        [NwnField("attacker")] public uint Attacker { get; set; }
        /// <summary>Whether this is an improved whirlwind attack.<para><c>IMPROVED_WHIRLWIND</c> of Safe whirlwind attack.</para></summary>
        [NwnField("improved_whirlwind")] public bool ImprovedWhirlwind { get; set; }
        /// <summary>Per-target attack entries (array, one-byte count).<para><c>ATTACKS</c> of Safe whirlwind attack.</para></summary>
        [NwnField("attacks")] public List<WhirlwindAttackEntry> Attacks { get; set; } = new List<WhirlwindAttackEntry>();

        public override void Read(NwnReader r)
        {
            Attacker = r.ReadObjectId();
            ImprovedWhirlwind = r.ReadBool();
            {
            // The count is a single byte read before the entries. Math.Max keeps the list capacity
            // from going negative, which would throw ArgumentOutOfRangeException.
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var l = new List<WhirlwindAttackEntry>(Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
            var v = r.ReadStruct<WhirlwindAttackEntry>();
            l.Add(v);
            }
            Attacks = l;
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Attacker);
            w.WriteBool(ImprovedWhirlwind);
            // Attacks.Count is written as a one-byte count, so the list must fit in that field for
            // Read to recover it.
            w.WriteInteger(NwnWireType.Byte, Attacks.Count);
            foreach (var v in Attacks)
            {
            w.WriteStruct(v);
            }
        }
    }

    /// <summary>One entry of the per-target damage list in a whirlwind damage message.</summary>
    public sealed class WhirlwindDamageEntry : INwnStruct
    {
        /// <summary>Target's object id.</summary>
        [NwnField("target")] public uint Target { get; set; }
        /// <summary>Reaction animation.</summary>
        [NwnField("reaction_animation")] public ushort ReactionAnimation { get; set; }
        /// <summary>Reaction animation length.</summary>
        [NwnField("reaction_animation_length")] public ushort ReactionAnimationLength { get; set; }
        /// <summary>Attack result code.</summary>
        [NwnField("attack_result")] public byte AttackResult { get; set; }
        /// <summary>Damage dealt by the hit.</summary>
        [NwnField("damage")] public ushort Damage { get; set; }
        /// <summary>Whether the hit is a killing blow.</summary>
        [NwnField("killing_blow")] public bool KillingBlow { get; set; }
        /// <summary>Weapon attack type.</summary>
        [NwnField("weapon_attack_type")] public byte WeaponAttackType { get; set; }

        /// <summary>
        /// Unlike the attack entry, every field here is unconditional. The 4 and the 9 passed to
        /// ReadByte and ReadWord must match those passed in Write.
        /// </summary>
        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            ReactionAnimation = r.ReadWord();
            ReactionAnimationLength = r.ReadWord();
            AttackResult = r.ReadByte(4);
            Damage = r.ReadWord(9);
            KillingBlow = r.ReadBool();
            WeaponAttackType = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteWord(ReactionAnimation);
            w.WriteWord(ReactionAnimationLength);
            w.WriteByte(AttackResult, 4);
            w.WriteWord(Damage, 9);
            w.WriteBool(KillingBlow);
            w.WriteByte(WeaponAttackType);
        }
    }

    /// <summary>Server sends a whirlwind damage round (34, 3).</summary>
    public sealed class SafeWhirlwindDamage : NwnMessage
    {
        public const byte MajorId = 34;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>Attacking creature.<para><c>ATTACKER</c> of Safe whirlwind damage.</para></summary>
        [NwnField("attacker")] public uint Attacker { get; set; }
        /// <summary>Whether this is an improved whirlwind damage round.<para><c>IMPROVED_WHIRLWIND</c> of Safe whirlwind damage.</para></summary>
        [NwnField("improved_whirlwind")] public bool ImprovedWhirlwind { get; set; }
        /// <summary>Per-target damage entries (array, one-byte count).<para><c>ATTACKS</c> of Safe whirlwind damage.</para></summary>
        [NwnField("attacks")] public List<WhirlwindDamageEntry> Attacks { get; set; } = new List<WhirlwindDamageEntry>();

        public override void Read(NwnReader r)
        {
            Attacker = r.ReadObjectId();
            ImprovedWhirlwind = r.ReadBool();
            {
            // This uses the same one-byte count layout as the whirlwind attack list. Entries
            // follow back to back with no per-entry length.
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var l = new List<WhirlwindDamageEntry>(Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
            var v = r.ReadStruct<WhirlwindDamageEntry>();
            l.Add(v);
            }
            Attacks = l;
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Attacker);
            w.WriteBool(ImprovedWhirlwind);
            // The count must fit the one-byte field, the same as in SafeWhirlwindAttack.
            w.WriteInteger(NwnWireType.Byte, Attacks.Count);
            foreach (var v in Attacks)
            {
            w.WriteStruct(v);
            }
        }
    }
}
