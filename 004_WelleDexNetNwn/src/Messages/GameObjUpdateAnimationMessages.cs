using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// `P_GameObjUpdate_Animation` — construct + descriptor. Animations a creature plays when
/// performing attack / cast / conjure actions. Which payload follows the animation type
/// depends on whether the type is an attack, a conjure or a cast animation.
/// </summary>
public static class GameObjUpdateAnimationMessages
{
    /// <summary>ANIMATION_* value of the attack animation; only it carries an attack list.</summary>
    public const ushort AnimAttack = 9;

    /// <summary>
    /// Animation body. <c>animType</c> + per-anim payload:
    /// attacks list, spell data, cast-target data.
    /// </summary>
    public sealed class AnimTypeData : INwnStruct
    {
        /// <summary>NWScript ANIMATION_* constant; only the listed values trigger payload reads.</summary>
        [NwnField("anim_type")] public ushort AnimType { get; set; }

        [NwnField("attacks")]
        public List<AttackRecord> Attacks { get; set; } = new();

        [NwnField("spell")] public CastAnimData? Spell { get; set; }
        [NwnField("cast_target")] public CastTargetData? CastTarget { get; set; }

        // Static lists of ANIMATION_* opcodes that end in casts.
        private static readonly ushort[] CastAnims = { 17, 18, 19, 20, 61 };
        private static readonly ushort[] ConjureAnims = { 15, 16 };

        private static bool IsCast(ushort anim) => Array.IndexOf(CastAnims, anim) >= 0;
        private static bool IsConjureOrCast(ushort anim) => IsCast(anim) || Array.IndexOf(ConjureAnims, anim) >= 0;

        /// <inheritdoc />
        public void Read(NwnReader r)
        {
            AnimType = r.ReadWord();

            // attacks iff anim is attack
            Attacks = new List<AttackRecord>();
            // Cleared on every read so a reused instance never keeps the payload of an earlier
            // animation type.
            Spell = null;
            CastTarget = null;
            if (AnimType == GameObjUpdateAnimationMessages.AnimAttack)
            {
                // The count is read in 2 bits, so at most 3 attack records follow. The writer must
                // keep the list within 3 for both sides to agree.
                var cnt = r.ReadByte(2);
                for (int i = 0; i < cnt; i++) Attacks.Add(r.ReadStruct<AttackRecord>());
            }

            // Every cast anim is also in the conjure-or-cast set, so a cast reads the spell block
            // first and then the cast target. A conjure reads only the spell block.
            if (IsConjureOrCast(AnimType)) Spell = r.ReadStruct<CastAnimData>();
            // The cast target must follow the spell block. Swapping these reads would shift every
            // later field.
            if (IsCast(AnimType)) CastTarget = r.ReadStruct<CastTargetData>();
        }

        /// <inheritdoc />
        public void Write(NwnWriter w)
        {
            w.WriteWord(AnimType);
            // attacks iff anim is attack
            if (AnimType == GameObjUpdateAnimationMessages.AnimAttack)
            {
                w.WriteByte((byte)Attacks.Count, 2);
                foreach (var a in Attacks) w.WriteStruct(a);
            }
            // The reader always expects a spell block for conjure and cast anims. Spell must
            // therefore be set for those types, or the stream comes out one block short.
            if (IsConjureOrCast(AnimType) && Spell != null) w.WriteStruct(Spell);
            // Likewise, CastTarget must be set for cast anims.
            if (IsCast(AnimType) && CastTarget != null) w.WriteStruct(CastTarget);
        }
    }

    /// <summary>Per-attack sub-record (inner read in the ATTACK branch).</summary>
    public sealed class AttackRecord : INwnStruct
    {
        [NwnField("target_id")] public uint TargetId { get; set; }
        [NwnField("react_anim")] public ushort ReactAnim { get; set; }
        [NwnField("react_anim_len")] public ushort ReactAnimLen { get; set; }
        [NwnField("anim_len")] public ushort AnimLen { get; set; }
        [NwnField("result")] public byte Result { get; set; }
        [NwnField("attack_type")] public ushort AttackType { get; set; }
        [NwnField("damage")] public ushort Damage { get; set; }
        [NwnField("ranged")] public bool Ranged { get; set; }
        [NwnField("killing")] public bool Killing { get; set; }
        [NwnField("weapon_attack_type")] public byte WeaponAttackType { get; set; }

        /// <inheritdoc />
        public void Read(NwnReader r)
        {
            TargetId = r.ReadObjectId();
            ReactAnim = r.ReadWord();
            ReactAnimLen = r.ReadWord();
            AnimLen = r.ReadWord();
            // Result is a 4-bit field, which covers 0–15.
            Result = r.ReadByte(4);
            AttackType = r.ReadWord();
            // Damage goes out in 9 bits, which covers 0–511.
            Damage = r.ReadWord(9);
            Ranged = r.ReadBool();
            Killing = r.ReadBool();
            // WeaponAttackType is also 4 bits wide.
            WeaponAttackType = r.ReadByte(4);
        }

        /// <inheritdoc />
        public void Write(NwnWriter w)
        {
            w.WriteObjectId(TargetId);
            w.WriteWord(ReactAnim);
            w.WriteWord(ReactAnimLen);
            w.WriteWord(AnimLen);
            w.WriteByte(Result, 4);
            w.WriteWord(AttackType);
            w.WriteWord(Damage, 9);
            w.WriteBool(Ranged);
            w.WriteBool(Killing);
            w.WriteByte(WeaponAttackType, 4);
        }
    }

    /// <summary>Inner read when the anim type is a cast or conjure.</summary>
    public sealed class CastAnimData : INwnStruct
    {
        [NwnField("spell_id")] public uint SpellId { get; set; }
        /// <summary>OBJECT_INVALID when no cast item.</summary>
        [NwnField("cast_item_id")] public uint CastItemId { get; set; }
        [NwnField("silent")] public bool Silent { get; set; }

        /// <inheritdoc />
        public void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
            CastItemId = r.ReadObjectId();
            Silent = r.ReadBool();
        }

        /// <inheritdoc />
        public void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
            w.WriteObjectId(CastItemId);
            w.WriteBool(Silent);
        }
    }

    /// <summary>
    /// Inner read when the anim type is in the static list of casting anims. Always sends the
    /// projectile arrival delay (dword). The target picks one of {object id, position
    /// (x,y,z) fp, nothing}.
    /// </summary>
    public sealed class CastTargetData : INwnStruct
    {
        [NwnField("target_type")]
        public byte TargetType { get; set; }

        [NwnField("target_oid")]
        public uint? TargetOid { get; set; }

        [NwnField("target_position")]
        public (float X, float Y, float Z)? TargetPosition { get; set; }

        [NwnField("projectile_time")]
        public uint ProjectileTime { get; set; } = 0;

        /// <inheritdoc />
        public void Read(NwnReader r)
        {
            TargetType = r.ReadByte();
            // Type 1 carries an object id and type 2 carries a position. Any other type carries
            // neither, but the projectile time still follows.
            TargetOid = (TargetType == 1) ? r.ReadObjectId() : null;
            TargetPosition = (TargetType == 2)
                ? (r.ReadFloat(), r.ReadFloat(), r.ReadFloat()) : null;
            // The projectile time is present for every target type.
            ProjectileTime = r.ReadDword();
        }

        /// <inheritdoc />
        public void Write(NwnWriter w)
        {
            w.WriteByte(TargetType);
            // A missing id is written as 0 so the type-1 layout stays intact.
            if (TargetType == 1) { w.WriteObjectId(TargetOid ?? 0); }
            if (TargetType == 2)
            {
                // A missing position is written as the origin so the type-2 layout keeps its three
                // floats.
                var p = TargetPosition ?? (0f, 0f, 0f);
                w.WriteFloat(p.X); w.WriteFloat(p.Y); w.WriteFloat(p.Z);
            }
            w.WriteDword(ProjectileTime);
        }
    }

    /// <summary>`P_GameObjUpdate_Animation` path variables — list of walk-tile waypoints and drive-mode flag.</summary>
    public sealed class AnimPathData : INwnStruct
    {
        [NwnField("client_path_number")] public byte ClientPathNumber { get; set; }

        [NwnField("waypoints")]
        public List<(float X, float Y)> Waypoints { get; set; } = new();

        [NwnField("drive_mode")]
        public bool DriveMode { get; set; } = false;

        [NwnField("drive_slide_factor")]
        public float DriveSlideFactor { get; set; } = 1.0f;

        /// <inheritdoc />
        public void Read(NwnReader r)
        {
            ClientPathNumber = r.ReadByte();
            int count = r.ReadWord();
            DriveMode = false;
            DriveSlideFactor = 1.0f;
            Waypoints = new List<(float X, float Y)>(count);
            // An empty path ends right after the count, with no drive flag. DriveMode stays false
            // and the factor stays 1.0.
            if (count == 0) return;
            DriveMode = r.ReadBool();
            // The slide factor is on the wire only in drive mode. Otherwise it keeps the 1.0 set
            // above.
            if (DriveMode) DriveSlideFactor = r.ReadFloat(default(NwnFloatEncoding));
            for (int i = 0; i < count; i++)
            {
                float x = r.ReadFloat(default(NwnFloatEncoding));
                float y = r.ReadFloat(default(NwnFloatEncoding));
                Waypoints.Add((x, y));
            }
        }

        /// <inheritdoc />
        public void Write(NwnWriter w)
        {
            w.WriteByte(ClientPathNumber);
            // The count is a 16-bit word, so the path must hold at most 65535 waypoints.
            w.WriteWord((ushort)Waypoints.Count);
            // This mirrors the reader, which stops after a zero count.
            if (Waypoints.Count == 0) return;
            w.WriteBool(DriveMode);
            if (DriveMode) w.WriteFloat(DriveSlideFactor);
            foreach (var wp in Waypoints)
            {
                w.WriteFloat(wp.X); w.WriteFloat(wp.Y);
            }
        }
    }
}
