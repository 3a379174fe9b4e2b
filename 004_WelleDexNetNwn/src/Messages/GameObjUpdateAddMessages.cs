/*
 * Holds the wire layouts for adding creatures, doors, area effects, items, triggers and placeables
 * to a game object list. Each layout is an INwnStruct whose Read pulls fields from an NwnReader
 * and whose Write pushes the same fields to an NwnWriter in the same order. Every layout opens
 * with an object id, followed by fixed-width numbers, flags, strings and nested structs handled
 * through ReadStruct and WriteStruct. Some fields are on the wire only when an earlier flag or
 * value selects them, and their nullable properties are set to null when absent. Read and Write
 * must stay in step field by field, or encoded messages stop decoding.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Only groups the nested add-message types and holds no state of its own.
/// </summary>
public static class GameObjUpdateAddMessages
{
    /// <summary>
    /// Creature add record: the id, three position floats, three orientation floats, an animation
    /// word, then visual transform data.
    /// </summary>
    public sealed class GameObjUpdateObjListAddCreature : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; } = (0f, 0f, 0f);
        /// <summary>
        /// Defaults to a unit vector along X, so a record built without calling Read still has a
        /// non-zero facing.
        /// </summary>
        [NwnField("orientation")] public (float X, float Y, float Z) Orientation { get; set; } = (1f, 0f, 0f);
        [NwnField("anim")] public ushort Anim { get; set; } = 0;
        [NwnField("vt")] public NetTypesMessages.VisualTransformData Vt { get; set; } = new();

        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            float posX = r.ReadFloat();
            float posY = r.ReadFloat();
            float posZ = r.ReadFloat();
            // Reading into locals keeps the wire order X, Y, Z visible before the tuple is built.
            Position = (posX, posY, posZ);
            float dirX = r.ReadFloat();
            float dirY = r.ReadFloat();
            float dirZ = r.ReadFloat();
            Orientation = (dirX, dirY, dirZ);
            Anim = r.ReadWord(0);
            Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            var position = Position;
            w.WriteFloat(position.X);
            w.WriteFloat(position.Y);
            w.WriteFloat(position.Z);
            var orientation = Orientation;
            w.WriteFloat(orientation.X);
            w.WriteFloat(orientation.Y);
            w.WriteFloat(orientation.Z);
            w.WriteWord(Anim, 0);
            // The transform comes last here, matching where Read takes it.
            w.WriteStruct(Vt);
        }
    }

    /// <summary>
    /// Door add record: the appearance, an optional generic type, the transform, one of two name
    /// forms, then the trap, animation and state flags.
    /// </summary>
    public sealed class GameObjUpdateObjListAddDoor : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("appearance_type")] public uint AppearanceType { get; set; }
        [NwnField("generic_type")] public uint? GenericType { get; set; }
        [NwnField("vt")] public NetTypesMessages.VisualTransformData Vt { get; set; } = new();
        [NwnField("original_name")] public bool OriginalName { get; set; }
        [NwnField("loc_name")] public NwnLocString? LocName { get; set; }
        [NwnField("str_name")] public string? StrName { get; set; }
        [NwnField("trap_hostile")] public bool TrapHostile { get; set; }
        [NwnField("anim")] public ushort Anim { get; set; }
        [NwnField("locked")] public bool Locked { get; set; }
        [NwnField("lockable")] public bool Lockable { get; set; }
        [NwnField("plot")] public bool Plot { get; set; }
        [NwnField("clickable")] public bool Clickable { get; set; }

        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            AppearanceType = r.ReadDword(0);
            // GenericType is on the wire only when NwnCond.L(AppearanceType) is 0; in every other
            // case nothing is read and the property is cleared to null.
            if (NwnCond.L(AppearanceType) == 0L)
            {
                GenericType = r.ReadDword(0);
            }
            else
            {
                GenericType = null;
            }
            Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
            OriginalName = r.ReadBool();
            // OriginalName selects exactly one name form: a result of 1 reads LocName, a result of
            // 0 reads StrName, and the form not read is set to null.
            if (NwnCond.L(OriginalName) == 1L)
            {
                LocName = r.ReadLocString();
            }
            else
            {
                LocName = null;
            }
            if (NwnCond.L(OriginalName) == 0L)
            {
                StrName = r.ReadString();
            }
            else
            {
                StrName = null;
            }
            TrapHostile = r.ReadBool();
            Anim = r.ReadWord(0);
            Locked = r.ReadBool();
            Lockable = r.ReadBool();
            Plot = r.ReadBool();
            Clickable = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteDword(AppearanceType, 0);
            // Must test the same condition as Read; a null GenericType is written as 0 through
            // GetValueOrDefault.
            if (NwnCond.L(AppearanceType) == 0L)
            {
                w.WriteDword(GenericType.GetValueOrDefault(), 0);
            }
            w.WriteStruct(Vt);
            w.WriteBool(OriginalName);
            // A null LocName is written as a default NwnLocString.
            if (NwnCond.L(OriginalName) == 1L)
            {
                w.WriteLocString(LocName.GetValueOrDefault());
            }
            if (NwnCond.L(OriginalName) == 0L)
            {
                // The ! only suppresses the nullable warning; StrName has to be set whenever
                // OriginalName selects this branch.
                w.WriteString(StrName!);
            }
            w.WriteBool(TrapHostile);
            w.WriteWord(Anim, 0);
            w.WriteBool(Locked);
            w.WriteBool(Lockable);
            w.WriteBool(Plot);
            w.WriteBool(Clickable);
        }
    }

    /// <summary>
    /// Area-of-effect add record: its own id, a signed effect id, then the object id of its target.
    /// </summary>
    public sealed class GameObjUpdateObjListAddAOE : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("area_effect_id")] public int AreaEffectId { get; set; }
        [NwnField("target_oid")] public uint TargetOid { get; set; }

        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            AreaEffectId = r.ReadInt(0);
            TargetOid = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteInt(AreaEffectId, 0);
            w.WriteObjectId(TargetOid);
        }
    }

    /// <summary>
    /// Item add record: the id, followed by appearance and property data read and written by
    /// ItemAppearanceAndProps itself.
    /// </summary>
    public sealed class GameObjUpdateObjListAddItem : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("item")] public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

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

    /// <summary>
    /// Trigger add record: the id, a localized name, the trap and transition flags, a cursor byte,
    /// an optional hostile flag, a height, and a counted list of vertices.
    /// </summary>
    public sealed class GameObjUpdateObjListAddTrigger : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("name")] public NwnLocString Name { get; set; }
        [NwnField("is_trap")] public bool IsTrap { get; set; }
        [NwnField("is_area_transition")] public bool IsAreaTransition { get; set; }
        [NwnField("cursor")] public byte Cursor { get; set; }
        [NwnField("trap_hostile")] public bool? TrapHostile { get; set; }
        [NwnField("trigger_height")] public float TriggerHeight { get; set; }
        [NwnField("vertices")] public List<(float, float, float)> Vertices { get; set; } = new();

        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            Name = r.ReadLocString();
            IsTrap = r.ReadBool();
            IsAreaTransition = r.ReadBool();
            Cursor = r.ReadByte(0);
            // TrapHostile is on the wire only for traps; for a non-trap trigger nothing is read
            // and it stays null.
            if (NwnCond.L(IsTrap) == 1L)
            {
                TrapHostile = r.ReadBool();
            }
            else
            {
                TrapHostile = null;
            }
            TriggerHeight = r.ReadFloat();
            // The vertex count uses the Byte wire type and is then cast to int; for example a
            // count of 3 makes the loop read 9 floats as three (x, y, z) vertices.
            int rawCount = (int)r.ReadInteger(NwnWireType.Byte, 0);
            int count = rawCount;
            // Math.Max keeps the list capacity from going negative; a negative count would also
            // make the loop run zero times.
            var vertices = new List<(float, float, float)>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                float x = r.ReadFloat();
                float y = r.ReadFloat();
                float z = r.ReadFloat();
                (float, float, float) vertex = (x, y, z);
                vertices.Add(vertex);
            }
            Vertices = vertices;
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteLocString(Name);
            w.WriteBool(IsTrap);
            w.WriteBool(IsAreaTransition);
            w.WriteByte(Cursor, 0);
            if (NwnCond.L(IsTrap) == 1L)
            {
                // Must match Read's IsTrap test; a null TrapHostile is written as false.
                w.WriteBool(TrapHostile.GetValueOrDefault());
            }
            w.WriteFloat(TriggerHeight);
            // Writes the count with the same Byte wire type that Read expects, then each vertex as
            // three floats in x, y, z order.
            w.WriteInteger(NwnWireType.Byte, Vertices.Count, 0);
            foreach (var vertex in Vertices)
            {
                var (x, y, z) = vertex;
                w.WriteFloat(x);
                w.WriteFloat(y);
                w.WriteFloat(z);
            }
        }
    }

    /// <summary>
    /// Placeable add record: the id, one of two name forms, size and appearance words, an optional
    /// body-bag creature id, eight flags, and the transform at the end.
    /// </summary>
    public sealed class GameObjUpdateObjListAddPlaceable : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("vt")] public NetTypesMessages.VisualTransformData Vt { get; set; } = new();
        [NwnField("original_name")] public bool OriginalName { get; set; }
        [NwnField("loc_name")] public NwnLocString? LocName { get; set; }
        [NwnField("str_name")] public string? StrName { get; set; }
        [NwnField("height")] public byte Height { get; set; }
        [NwnField("hostile")] public bool Hostile { get; set; }
        [NwnField("appearance")] public ushort Appearance { get; set; }
        [NwnField("animation")] public ushort Animation { get; set; }
        [NwnField("is_body_bag")] public bool IsBodyBag { get; set; }
        [NwnField("body_bag_creature_id")] public uint? BodyBagCreatureId { get; set; }
        [NwnField("plot")] public bool Plot { get; set; }
        [NwnField("useable")] public bool Useable { get; set; }
        [NwnField("disarmable")] public bool Disarmable { get; set; }
        [NwnField("lockable")] public bool Lockable { get; set; }
        [NwnField("locked")] public bool Locked { get; set; }
        [NwnField("pickable")] public bool Pickable { get; set; }
        [NwnField("description")] public bool Description { get; set; }
        [NwnField("light_is_on")] public bool LightIsOn { get; set; }

        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            OriginalName = r.ReadBool();
            // Same name rule as the door record: a result of 1 reads LocName, a result of 0 reads
            // StrName, and the other is left null.
            if (NwnCond.L(OriginalName) == 1L)
            {
                LocName = r.ReadLocString();
            }
            else
            {
                LocName = null;
            }
            if (NwnCond.L(OriginalName) == 0L)
            {
                StrName = r.ReadString();
            }
            else
            {
                StrName = null;
            }
            Height = r.ReadByte(0);
            Hostile = r.ReadBool();
            Appearance = r.ReadWord(0);
            Animation = r.ReadWord(0);
            IsBodyBag = r.ReadBool();
            // The owning creature id is present only when IsBodyBag selects it; otherwise nothing
            // is read and the property is null.
            if (NwnCond.L(IsBodyBag) == 1L)
            {
                BodyBagCreatureId = r.ReadObjectId();
            }
            else
            {
                BodyBagCreatureId = null;
            }
            Plot = r.ReadBool();
            Useable = r.ReadBool();
            Disarmable = r.ReadBool();
            Lockable = r.ReadBool();
            Locked = r.ReadBool();
            Pickable = r.ReadBool();
            Description = r.ReadBool();
            LightIsOn = r.ReadBool();
            // Unlike the door record, the transform comes after all the flags here, so the two
            // layouts cannot share field order.
            Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteBool(OriginalName);
            if (NwnCond.L(OriginalName) == 1L)
            {
                w.WriteLocString(LocName.GetValueOrDefault());
            }
            if (NwnCond.L(OriginalName) == 0L)
            {
                w.WriteString(StrName!);
            }
            w.WriteByte(Height, 0);
            w.WriteBool(Hostile);
            w.WriteWord(Appearance, 0);
            w.WriteWord(Animation, 0);
            w.WriteBool(IsBodyBag);
            if (NwnCond.L(IsBodyBag) == 1L)
            {
                // A null BodyBagCreatureId is written as 0 through GetValueOrDefault.
                w.WriteObjectId(BodyBagCreatureId.GetValueOrDefault());
            }
            w.WriteBool(Plot);
            w.WriteBool(Useable);
            w.WriteBool(Disarmable);
            w.WriteBool(Lockable);
            w.WriteBool(Locked);
            w.WriteBool(Pickable);
            w.WriteBool(Description);
            w.WriteBool(LightIsOn);
            // Written last to match Read; moving it would shift every field a decoder expects.
            w.WriteStruct(Vt);
        }
    }
}
