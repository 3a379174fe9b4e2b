/*
 * Reads and writes the per-object update records of a game-object update stream. Each type pairs a
 * Read with a Write, and the Write emits the same fields in the same order, so the two must change
 * together or the stream falls out of step. Door, placeable, item, trigger and area-of-effect
 * updates share GameObjUpdateObjListUpdateGeneric: an object id, a flag dword, one optional block
 * per set flag, then a tail chosen by ObjectType. Creature updates use their own class with a
 * longer flag-gated sequence built from the small nested structs. The reader or writer Context
 * supplies shared state: a per-trigger trap map that an earlier add must fill, and 2DA lookups for
 * class entries.
 */
#nullable enable
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;
using E = WelleDex.Net.Nwn.Messages.NwnExternalTypes;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Holds the update-record types as nested classes. None of them has static state; each works only
/// on the reader or writer passed to its Read or Write.
/// </summary>
public static class GameObjUpdateUpdateMessages
{
    /// <summary>
    /// Values stored in SellarenlShaderParam.Type, which goes on the wire as one Byte-typed
    /// integer. Integer adds an int payload and Vec4 adds four floats. Unset, or any value not
    /// named here, adds nothing after the type byte.
    /// </summary>
    public enum SellarenlShaderParamType : long { Unset = 0, Integer = 1, Vec4 = 2 }

    /// <summary>
    /// Either a single bearing or a three-component vector, chosen by the leading Full bit,
    /// optionally followed by lock-on data. The creature record reads it through ReadStruct. The
    /// generic object record calls the internal overload with creature set to false, so the lock-on
    /// fields never appear for non-creatures.
    /// </summary>
    public sealed class OrientationUpdate : INwnStruct
    {
        /// <summary>
        /// Selects the layout: false means only Bearing is on the wire, true means Ox, Oy and Oz.
        /// The unused members are not cleared by Read, so on a reused instance they can keep stale
        /// values.
        /// </summary>
        [NwnField("full")] public bool Full { get; set; }
        /// <summary>
        /// Uses its own quantised encoding, separate from the ranged one used for the vector
        /// components. Write sends 0 when this is null and Full is false.
        /// </summary>
        [NwnField("bearing")] public float? Bearing { get; set; }
        [NwnField("ox")] public float? Ox { get; set; }
        [NwnField("oy")] public float? Oy { get; set; }
        [NwnField("oz")] public float? Oz { get; set; }
        [NwnField("lock_on")] public bool LockOn { get; set; }
        /// <summary>
        /// Present on the wire only for creatures and only when LockOn is true. Write substitutes 0
        /// when it is null.
        /// </summary>
        [NwnField("lock_target")] public uint? LockTarget { get; set; }

        /// <summary>
        /// The public INwnStruct entry points pass creature = true, so any caller that goes through
        /// the interface reads and writes the lock-on fields.
        /// </summary>
        public void Read(NwnReader r) => Read(r, true);
        public void Write(NwnWriter w) => Write(w, true);

        /// <summary>
        /// Reads in the same order Write emits: the Full bit, then the bearing or the vector, then
        /// the lock-on block when creature is true.
        /// </summary>
        internal void Read(NwnReader r, bool creature)
        {
            Full = r.ReadBool();
            // The encoding arguments here must stay the same as those in Write, or the bearing
            // decodes to a different value.
            if (!Full)
                Bearing = r.ReadFloat(NwnFloatEncoding.Quantised(10.0f, 12));
            else
            {
                // All three components share one ranged encoding. Changing it on one side alone
                // moves every following field in the stream.
                Ox = r.ReadFloat(NwnFloatEncoding.Ranged(-2.0f, 2.0f, 16));
                Oy = r.ReadFloat(NwnFloatEncoding.Ranged(-2.0f, 2.0f, 16));
                Oz = r.ReadFloat(NwnFloatEncoding.Ranged(-2.0f, 2.0f, 16));
            }
            // Non-creature objects stop here. For them LockOn and LockTarget keep whatever values
            // they already held.
            if (!creature) return;
            LockOn = r.ReadBool();
            // The object id is read only when the lock-on bit was set. With LockOn false, the next
            // struct's data starts right after that bit.
            if (LockOn) LockTarget = r.ReadObjectId();
        }
        /// <summary>
        /// Mirrors Read field for field. Null nullable members are written as 0 rather than
        /// skipped, because the Full and LockOn bits have already committed the layout.
        /// </summary>
        internal void Write(NwnWriter w, bool creature)
        {
            w.WriteBool(Full);
            // Full = false with Bearing null writes a bearing of 0, which a reader gets back as 0
            // and not as null.
            if (!Full)
                w.WriteFloat(Bearing.GetValueOrDefault(), NwnFloatEncoding.Quantised(10.0f, 12));
            else
            {
                w.WriteFloat(Ox.GetValueOrDefault(), NwnFloatEncoding.Ranged(-2.0f, 2.0f, 16));
                w.WriteFloat(Oy.GetValueOrDefault(), NwnFloatEncoding.Ranged(-2.0f, 2.0f, 16));
                w.WriteFloat(Oz.GetValueOrDefault(), NwnFloatEncoding.Ranged(-2.0f, 2.0f, 16));
            }
            // Uses the same creature guard as Read, so the lock-on pair is never emitted for
            // generic objects.
            if (!creature) return;
            w.WriteBool(LockOn);
            // Writes LockTarget only after LockOn is set. A set LockOn with a null target sends
            // object id 0.
            if (LockOn) w.WriteObjectId(LockTarget.GetValueOrDefault());
        }
    }

    /// <summary>
    /// A name for a new party member in one of two layouts. If OriginalName is set, it is a pair of
    /// localised strings; otherwise it is a single plain string with no last name.
    /// </summary>
    public sealed class NewPartyMemberName : INwnStruct
    {
        [NwnField("original_name")] public bool OriginalName { get; set; }
        /// <summary>
        /// Holds an NwnLocString after reading with OriginalName set, and a string otherwise. Write
        /// accepts either kind in either mode and converts as needed.
        /// </summary>
        [NwnField("first_name")] public object FirstName { get; set; } = ""; // locstring or string
        [NwnField("last_name")] public NwnLocString? LastName { get; set; }

        public void Read(NwnReader r)
        {
            OriginalName = r.ReadBool();
            // The flag decides both how many strings follow and their kind: two locstrings, or one
            // plain string.
            if (OriginalName)
            {
                FirstName = r.ReadLocString();
                LastName = r.ReadLocString();
            }
            else
            {
                FirstName = r.ReadString();
                // The plain-string layout has no last name on the wire, so any LastName from an
                // earlier read is dropped.
                LastName = null;
            }
        }
        public void Write(NwnWriter w)
        {
            w.WriteBool(OriginalName);
            if (OriginalName)
            {
                // A plain-string FirstName is wrapped with NwnLocString.FromText. For example,
                // "Aribeth" written with OriginalName true goes out as a locstring built from that
                // text.
                w.WriteLocString(FirstName is NwnLocString ls ? ls : NwnLocString.FromText(FirstName?.ToString() ?? ""));
                // A null LastName still produces a locstring, built from empty text, because the
                // reader expects two locstrings in this mode.
                w.WriteLocString(LastName ?? NwnLocString.FromText(""));
            }
            else
            {
                // In plain mode a locstring FirstName gives up only its Text. LastName is ignored
                // because this layout has no slot for it.
                w.WriteString(FirstName is NwnLocString ls ? ls.Text : FirstName?.ToString() ?? "");
            }
        }
    }

    /// <summary>
    /// A creature's path update: a count, an optional drive-mode factor, then that many X/Y float
    /// pairs.
    /// </summary>
    public sealed class CreatureWaypointUpdate : INwnStruct
    {
        /// <summary>
        /// Read takes the count from the wire and sizes Waypoints from it. Write sends this value
        /// as the count but loops over Waypoints, so the two must agree for a reader to stay in
        /// step.
        /// </summary>
        [NwnField("num_waypoints")] public ushort NumWaypoints { get; set; }
        [NwnField("drive_mode")] public bool DriveMode { get; set; }
        [NwnField("drive_mode_factor")] public float? DriveModeFactor { get; set; }
        [NwnField("waypoints")] public List<(float X, float Y)> Waypoints { get; set; } = new();

        public void Read(NwnReader r)
        {
            NumWaypoints = r.ReadWord();
            // Drive-mode fields are reset first because with zero waypoints they are absent from
            // the wire, and old values would otherwise remain.
            DriveMode = false;
            DriveModeFactor = null;
            // With NumWaypoints 0 the record is only the count word. With 3 it is the count, the
            // DriveMode bit, an optional factor float, then six floats.
            if (NumWaypoints > 0)
            {
                DriveMode = r.ReadBool();
                // The factor is a plain float with no encoding argument, unlike the orientation
                // and position floats.
                if (DriveMode) DriveModeFactor = r.ReadFloat();
            }
            // Replaces the list instead of clearing it, so a caller that kept the old list
            // reference does not see it change.
            Waypoints = new List<(float, float)>(NumWaypoints);
            for (int i = 0; i < NumWaypoints; i++)
                Waypoints.Add((r.ReadFloat(), r.ReadFloat()));
        }
        public void Write(NwnWriter w)
        {
            // The drive-mode bit is written only for a non-zero count, matching the read guard.
            // With a count of 0 any DriveMode value is dropped.
            w.WriteWord(NumWaypoints);
            if (NumWaypoints > 0)
            {
                w.WriteBool(DriveMode);
                if (DriveMode) w.WriteFloat(DriveModeFactor.GetValueOrDefault());
            }
            // Each pair is written X then Y, in the order Read builds the tuples.
            foreach (var (X, Y) in Waypoints) { w.WriteFloat(X); w.WriteFloat(Y); }
        }
    }

    /// <summary>gameobj_update_obj_list_update_generic — used directly or as base of the typed structs.</summary>
    public class GameObjUpdateObjListUpdateGeneric : INwnStruct
    {
        /// <summary>
        /// A raw bit tested on Flags directly rather than through GameObjUpdateType, and only for
        /// items. It gates the trailing Hidden bool.
        /// </summary>
        const uint ItemHiddenFlag      = 0x40u;

        /// <summary>
        /// Not read or written by this class. It must be set before Read or Write because it picks
        /// the type-specific tail. The derived classes set it in their constructors, and Create
        /// picks the derived class.
        /// </summary>
        [NwnField("object_type")]     public E.ObjectType ObjectType { get; set; }
        [NwnField("object_id")]       public uint ObjectId { get; set; }
        [NwnField("flags")]           public uint Flags { get; set; }

        /// <summary>
        /// Written as three plain floats. This differs from the creature record, which uses
        /// quantised X/Y and a ranged Z.
        /// </summary>
        [NwnField("position")]        public (float X, float Y, float Z)? Position { get; set; }
        [NwnField("orientation")]     public OrientationUpdate? Orientation { get; set; }
        [NwnField("visual_transform")] public NetTypesMessages.VisualTransformData? VisualTransform { get; set; }
        [NwnField("shader_params")]   public List<SellarenlShaderParam>? ShaderParams { get; set; }

        [NwnField("portrait_id")]     public ushort? PortraitId { get; set; }
        [NwnField("custom_portrait")] public string? CustomPortrait { get; set; }

        [NwnField("hilite_r")]        public float? HiliteR { get; set; }
        [NwnField("hilite_g")]        public float? HiliteG { get; set; }
        [NwnField("hilite_b")]        public float? HiliteB { get; set; }
        [NwnField("cursor")]          public int? Cursor { get; set; }
        [NwnField("useable")]         public bool? Useable { get; set; }
        [NwnField("discovery_mask")]  public int? DiscoveryMask { get; set; }
        [NwnField("bubble_type")]     public int? BubbleType { get; set; }
        [NwnField("bubble_text")]     public string? BubbleText { get; set; }

        [NwnField("textures")]        public List<(string Res, string Tex)>? Textures { get; set; }
        [NwnField("anim_replacements")] public List<(string Old, string New)>? AnimReplacements { get; set; }
        [NwnField("anim_speed")]      public float? AnimSpeed { get; set; }
        [NwnField("animation")]       public ushort? Animation { get; set; }

        [NwnField("effects")]         public List<GameObjUpdateSharedMessages.VisualEffectUpdate>? Effects { get; set; }

        [NwnField("trap_hostile")]    public bool? TrapHostile { get; set; }
        [NwnField("trapped")]         public bool? Trapped { get; set; }
        [NwnField("locked")]          public bool? Locked { get; set; }
        [NwnField("lockable")]        public bool? Lockable { get; set; }
        [NwnField("recoverable")]     public bool? Recoverable { get; set; }
        [NwnField("clickable")]       public bool? Clickable { get; set; }

        /// <summary>
        /// Holds an NwnLocString or a string, depending on a leading bool on the wire. WriteName
        /// decides by the runtime type, so any other object goes out as its ToString text.
        /// </summary>
        [NwnField("name")]            public object? Name { get; set; } // locstring or string
        [NwnField("hidden")]          public bool? Hidden { get; set; }

        /// <summary>
        /// Maps an object type to the subclass whose constructor fixes ObjectType. Any other type,
        /// creatures included, gives null, so callers must check before calling Read.
        /// </summary>
        public static GameObjUpdateObjListUpdateGeneric? Create(E.ObjectType type) => type switch
        {
            E.ObjectType.Door               => new ObjListUpdateDoor(),
            E.ObjectType.Placeable          => new ObjListUpdatePlaceable(),
            E.ObjectType.Item               => new ObjListUpdateItem(),
            E.ObjectType.Trigger            => new ObjListUpdateTrigger(),
            E.ObjectType.Areaofeffectobject => new ObjListUpdateAOE(),
            _ => null,
        };

        /// <summary>
        /// True when any bit of the given enum value is set in Flags. Every optional block in Read
        /// and Write is gated through this test.
        /// </summary>
        bool Has(GameObjUpdateSharedMessages.GameObjUpdateType flag) => (Flags & (uint)flag) != 0;

        /// <summary>
        /// Reads the id and flag dword, then each optional block in a fixed order, then the type
        /// tail. Members whose flag is clear are not reset, unlike the creature reader, which nulls
        /// them.
        /// </summary>
        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            Flags    = r.ReadDword();

            // X, Y, Z as three plain floats, present only with the position flag.
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPositionFlag))
                Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectOrientationFlag))
            {
                Orientation = new OrientationUpdate();
                // The explicit creature = false drops the lock-on fields. Calling the public Read
                // here instead would consume extra bits and misalign everything after it.
                Orientation.Read(r, false);
            }
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualTransformFlag))
                VisualTransform = r.ReadStruct<NetTypesMessages.VisualTransformData>();
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectSellarenlShaderParametersFlag))
            {
                // The shader parameter count is a word, so at most 65535 entries. Each entry has a
                // variable length set by its own type byte.
                int n = r.ReadWord();
                ShaderParams = new List<SellarenlShaderParam>(n);
                for (int i = 0; i < n; i++) ShaderParams.Add(r.ReadStruct<SellarenlShaderParam>());
            }
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPortraitFlag))
            {
                PortraitId = r.ReadWord();
                // Ids 0xFFFE and 0xFFFF carry a custom portrait resref after the word. For
                // example, 65534 is followed by a resref and 65533 is not.
                if (PortraitId >= 0xFFFE) CustomPortrait = r.ReadResRef();
            }
            // The UI feedback block is all or nothing: three highlight floats, then cursor,
            // useable, discovery mask, bubble type and bubble text, in that order.
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                HiliteR = r.ReadFloat();
                HiliteG = r.ReadFloat();
                HiliteB = r.ReadFloat();
                Cursor = r.ReadInt();
                Useable = r.ReadBool();
                DiscoveryMask = r.ReadInt();
                BubbleType = r.ReadInt();
                BubbleText = r.ReadString();
            }
            // Textures and animation replacements share one layout, a dword count followed by
            // resref pairs, so both go through ReadPairs.
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTexturesFlag))
                Textures = ReadPairs(r);
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationReplaceFlag))
                AnimReplacements = ReadPairs(r);
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
            {
                AnimSpeed = r.ReadFloat();
                Animation = r.ReadWord();
            }
            // The effect count is a word, like the shader count, in contrast to the dword counts
            // used by the pair lists.
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualEffectFlag))
            {
                int n = r.ReadWord();
                Effects = new List<GameObjUpdateSharedMessages.VisualEffectUpdate>(n);
                for (int i = 0; i < n; i++) Effects.Add(r.ReadStruct<GameObjUpdateSharedMessages.VisualEffectUpdate>());
            }
            // Must run after every shared block, because the type-specific fields come last on the
            // wire.
            ReadTypeSpecific(r);
        }

        /// <summary>
        /// Reads a dword count and then that many resref pairs. A count of 0 gives an empty list
        /// rather than null.
        /// </summary>
        static List<(string, string)> ReadPairs(NwnReader r)
        {
            // A dword above int.MaxValue becomes negative after this cast, and the loop then reads
            // no pairs.
            int n = (int)r.ReadDword();
            var list = new List<(string, string)>();
            for (int i = 0; i < n; i++) list.Add((r.ReadResRef(), r.ReadResRef()));
            return list;
        }

        /// <summary>
        /// Picks the tail by ObjectType. Area-of-effect objects, and any type without a case here,
        /// read nothing more.
        /// </summary>
        void ReadTypeSpecific(NwnReader r)
        {
            switch (ObjectType)
            {
                // Doors and placeables share the traps-and-locks block and the name. Only doors
                // add the trailing Clickable bool.
                case E.ObjectType.Door:
                case E.ObjectType.Placeable:
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTrapsAndLocksFlag))
                    {
                        TrapHostile = r.ReadBool();
                        Trapped     = r.ReadBool();
                        Locked      = r.ReadBool();
                        Lockable    = r.ReadBool();
                        Recoverable = r.ReadBool();
                        // A door's traps block has six bools and a placeable's has five. The
                        // writer checks ObjectType the same way to keep the counts equal.
                        if (ObjectType == E.ObjectType.Door) Clickable = r.ReadBool();
                    }
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectNameFlag)) Name = ReadName(r);
                    break;
                case E.ObjectType.Trigger:
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTrapsAndLocksFlag))
                    {
                        // A trigger's layout depends on whether it is a trap, and that is looked
                        // up by ObjectId in the context map filled when the trigger was added. An
                        // unknown id throws NwnWireException instead of guessing.
                        if (!r.Context.TriggerIsTrap.TryGetValue(ObjectId, out var isTrap))
                            throw new NwnWireException($"update of trigger {ObjectId:X} before it was added");
                        // Trap triggers carry TrapHostile and Recoverable. Other triggers carry
                        // only Clickable. The member not read stays unchanged.
                        if (isTrap) { TrapHostile = r.ReadBool(); Recoverable = r.ReadBool(); }
                        else Clickable = r.ReadBool();
                    }
                    break;
                case E.ObjectType.Item:
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectNameFlag)) Name = ReadName(r);
                    // Hidden is read only when bit 0x40 is set, independent of whether the name
                    // flag is set.
                    if ((Flags & ItemHiddenFlag) != 0) Hidden = r.ReadBool();
                    break;
            }
        }

        /// <summary>
        /// A leading true means a locstring follows and false means a plain string. The result is
        /// stored as an object.
        /// </summary>
        static object ReadName(NwnReader r) => r.ReadBool() ? r.ReadLocString() : r.ReadString();

        /// <summary>
        /// Mirrors Read. For each set flag it writes the matching members, putting defaults or
        /// empty values in place of nulls so the written layout always matches the flags.
        /// </summary>
        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteDword(Flags);

            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPositionFlag))
            {
                // A null Position writes (0, 0, 0) because the flag has already promised three
                // floats.
                var (x, y, z) = Position.GetValueOrDefault();
                w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            }
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectOrientationFlag))
                (Orientation ?? new OrientationUpdate()).Write(w, false);
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualTransformFlag))
                w.WriteStruct(VisualTransform ?? new NetTypesMessages.VisualTransformData());
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectSellarenlShaderParametersFlag))
            {
                var l = ShaderParams ?? new List<SellarenlShaderParam>();
                // The count is cast to ushort, so a list must stay at or below 65535 entries for
                // the reader to see the same number.
                w.WriteWord((ushort)l.Count);
                foreach (var p in l) w.WriteStruct(p);
            }
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPortraitFlag))
            {
                w.WriteWord(PortraitId.GetValueOrDefault());
                // Uses the same 0xFFFE threshold as Read. A null PortraitId writes word 0 and
                // skips the resref, because a null compared with >= is false.
                if (PortraitId >= 0xFFFE) w.WriteResRef(CustomPortrait ?? "");
            }
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                w.WriteFloat(HiliteR.GetValueOrDefault()); w.WriteFloat(HiliteG.GetValueOrDefault()); w.WriteFloat(HiliteB.GetValueOrDefault());
                w.WriteInt(Cursor.GetValueOrDefault());
                w.WriteBool(Useable.GetValueOrDefault());
                w.WriteInt(DiscoveryMask.GetValueOrDefault());
                w.WriteInt(BubbleType.GetValueOrDefault());
                w.WriteString(BubbleText ?? "");
            }
            // Both pair lists go through WritePairs, which writes a zero count for a null list.
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTexturesFlag)) WritePairs(w, Textures);
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationReplaceFlag)) WritePairs(w, AnimReplacements);
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
            {
                w.WriteFloat(AnimSpeed.GetValueOrDefault());
                w.WriteWord(Animation.GetValueOrDefault());
            }
            if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualEffectFlag))
            {
                var l = Effects ?? new List<GameObjUpdateSharedMessages.VisualEffectUpdate>();
                w.WriteWord((ushort)l.Count);
                foreach (var e in l) w.WriteStruct(e);
            }
            // Runs last, after all shared blocks, as ReadTypeSpecific does on the read side.
            WriteTypeSpecific(w);
        }

        /// <summary>
        /// Writes a dword count and then each pair's two resrefs in order. A null list is written
        /// as an empty one.
        /// </summary>
        static void WritePairs(NwnWriter w, List<(string, string)>? pairs)
        {
            var list = pairs ?? new List<(string, string)>();
            w.WriteDword((uint)list.Count);
            foreach (var (a, b) in list) { w.WriteResRef(a); w.WriteResRef(b); }
        }

        /// <summary>
        /// Chooses the tail from ObjectType as ReadTypeSpecific does. For triggers it does not use
        /// the context trap map.
        /// </summary>
        void WriteTypeSpecific(NwnWriter w)
        {
            switch (ObjectType)
            {
                case E.ObjectType.Door:
                case E.ObjectType.Placeable:
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTrapsAndLocksFlag))
                    {
                        w.WriteBool(TrapHostile.GetValueOrDefault());
                        w.WriteBool(Trapped.GetValueOrDefault());
                        w.WriteBool(Locked.GetValueOrDefault());
                        w.WriteBool(Lockable.GetValueOrDefault());
                        w.WriteBool(Recoverable.GetValueOrDefault());
                        if (ObjectType == E.ObjectType.Door) w.WriteBool(Clickable.GetValueOrDefault());
                    }
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectNameFlag)) WriteName(w);
                    break;
                case E.ObjectType.Trigger:
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTrapsAndLocksFlag))
                    {
                        // Picks the trigger layout from the members rather than the context. A set
                        // Clickable writes one bool; otherwise it writes TrapHostile and
                        // Recoverable. A value read from the wire keeps exactly one of these
                        // layouts filled, so it writes back unchanged.
                        if (Clickable.HasValue) w.WriteBool(Clickable.Value);
                        else { w.WriteBool(TrapHostile.GetValueOrDefault()); w.WriteBool(Recoverable.GetValueOrDefault()); }
                    }
                    break;
                case E.ObjectType.Item:
                    if (Has(GameObjUpdateSharedMessages.GameObjUpdateType.ObjectNameFlag)) WriteName(w);
                    // Mirrors the item read: the raw 0x40 bit gates a single Hidden bool, with
                    // false written for null.
                    if ((Flags & ItemHiddenFlag) != 0) w.WriteBool(Hidden.GetValueOrDefault());
                    break;
            }
        }

        void WriteName(NwnWriter w)
        {
            // The leading bool tells the reader which string kind follows. A null Name writes
            // false and an empty plain string.
            if (Name is NwnLocString ls) { w.WriteBool(true); w.WriteLocString(ls); }
            else { w.WriteBool(false); w.WriteString(Name?.ToString() ?? ""); }
        }
    }

    /// <summary>gameobj_update_obj_list_update_door</summary>
    public sealed class ObjListUpdateDoor : GameObjUpdateObjListUpdateGeneric
    { public ObjListUpdateDoor() { ObjectType = E.ObjectType.Door; } }

    /// <summary>gameobj_update_obj_list_update_loc_object</summary>
    public sealed class ObjListUpdatePlaceable : GameObjUpdateObjListUpdateGeneric
    { public ObjListUpdatePlaceable() { ObjectType = E.ObjectType.Placeable; } }

    /// <summary>gameobj_update_obj_list_update_item</summary>
    public sealed class ObjListUpdateItem : GameObjUpdateObjListUpdateGeneric
    { public ObjListUpdateItem() { ObjectType = E.ObjectType.Item; } }

    /// <summary>gameobj_update_obj_list_update_trigger</summary>
    public sealed class ObjListUpdateTrigger : GameObjUpdateObjListUpdateGeneric
    { public ObjListUpdateTrigger() { ObjectType = E.ObjectType.Trigger; } }

    /// <summary>gameobj_update_obj_list_update_aoe</summary>
    public sealed class ObjListUpdateAOE : GameObjUpdateObjListUpdateGeneric
    { public ObjListUpdateAOE() { ObjectType = E.ObjectType.Areaofeffectobject; } }

    /// <summary>
    /// Three coordinates: X and Y use the same quantised encoding, and Z uses a ranged encoding
    /// with its own limits. The creature position inside GameObjUpdateObjListUpdateCreature is
    /// encoded with these same parameters.
    /// </summary>
    public sealed class PositionUpdate : INwnStruct
    {
        [NwnField("x")] public float X { get; set; }
        [NwnField("y")] public float Y { get; set; }
        [NwnField("z")] public float Z { get; set; }

        public void Read(NwnReader r)
        {
            // Read and Write must use the same encoding arguments for each axis. A mismatch
            // decodes a different coordinate and shifts every later field.
            X = r.ReadFloat(NwnFloatEncoding.Quantised(100.0f, 16));
            Y = r.ReadFloat(NwnFloatEncoding.Quantised(100.0f, 16));
            // Z uses a separate ranged encoding with its own bit count, so it cannot share the X/Y
            // encoding.
            Z = r.ReadFloat(NwnFloatEncoding.Ranged(-20.0f, 320.0f, 18));
        }
        public void Write(NwnWriter w)
        {
            w.WriteFloat(X, NwnFloatEncoding.Quantised(100.0f, 16));
            w.WriteFloat(Y, NwnFloatEncoding.Quantised(100.0f, 16));
            w.WriteFloat(Z, NwnFloatEncoding.Ranged(-20.0f, 320.0f, 18));
        }
    }

    /// <summary>
    /// One shader parameter: two resrefs, a type byte, then a payload that depends on the type.
    /// Nullable members hold whichever payload the type selected.
    /// </summary>
    public sealed class SellarenlShaderParam : INwnStruct
    {
        [NwnField("sellarenl")]  public string Sellarenl { get; set; } = "";
        [NwnField("param")]     public string Param { get; set; } = "";
        [NwnField("type")]      public SellarenlShaderParamType Type { get; set; }
        [NwnField("int_val")]   public int? IntVal { get; set; }
        [NwnField("vec_val")]   public (float X, float Y, float Z, float W)? VecVal { get; set; }

        public void Read(NwnReader r)
        {
            Sellarenl = r.ReadResRef();
            Param    = r.ReadResRef();
            // The byte is cast to the enum without range checks. A value outside the named members
            // is kept and reads no payload.
            Type = (SellarenlShaderParamType)r.ReadInteger(NwnWireType.Byte);
            // Each payload member is set or cleared on every read, so after Read at most one of
            // IntVal and VecVal is non-null.
            if (NwnCond.L(Type) == (long)SellarenlShaderParamType.Integer) IntVal = r.ReadInt(); else IntVal = null;
            if (NwnCond.L(Type) == (long)SellarenlShaderParamType.Vec4)
                VecVal = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            else VecVal = null;
        }
        public void Write(NwnWriter w)
        {
            w.WriteResRef(Sellarenl);
            w.WriteResRef(Param);
            // Written through the Byte wire type, mirroring Read. The payload checks below use the
            // same two type values, so only Integer and Vec4 add data.
            w.WriteInteger(NwnWireType.Byte, unchecked((long)Type));
            if (NwnCond.L(Type) == (long)SellarenlShaderParamType.Integer) w.WriteInt(IntVal.GetValueOrDefault());
            if (NwnCond.L(Type) == (long)SellarenlShaderParamType.Vec4)
            {
                var (x, y, z, ww) = VecVal.GetValueOrDefault();
                w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z); w.WriteFloat(ww);
            }
        }
    }

    /// <summary>
    /// One class slot of a creature. ClassId and Level are always present. The optional school and
    /// domain bytes depend on the "classes" 2DA row for ClassId.
    /// </summary>
    public sealed class CreatureClassEntry : INwnStruct
    {
        [NwnField("class_id")]  public byte ClassId { get; set; }
        [NwnField("level")]     public byte Level { get; set; }
        [NwnField("school")]    public byte? School { get; set; }
        [NwnField("domain1")]   public byte? Domain1 { get; set; }
        [NwnField("domain2")]   public byte? Domain2 { get; set; }

        public void Read(NwnReader r)
        {
            ClassId = r.ReadByte();
            Level   = r.ReadByte();
            // Looks up PickSchool in the "classes" table at row ClassId and reads a school byte
            // only when that cell is in the set {"1"}. The writer does the same lookup, so both
            // ends need the same table data.
            if (NwnCond.InSet(r.Context.TwoDA("classes", NwnCond.Row(ClassId), "PickSchool"), new[] { "1" }))
                School = r.ReadByte(); else School = null;
            if (NwnCond.InSet(r.Context.TwoDA("classes", NwnCond.Row(ClassId), "PickDomains"), new[] { "1" }))
                Domain1 = r.ReadByte(); else Domain1 = null;
            // Domain1 and Domain2 are both gated by PickDomains. A class with PickDomains "1" and
            // no school gives four byte fields: ClassId, Level, Domain1, Domain2.
            if (NwnCond.InSet(r.Context.TwoDA("classes", NwnCond.Row(ClassId), "PickDomains"), new[] { "1" }))
                Domain2 = r.ReadByte(); else Domain2 = null;
        }
        public void Write(NwnWriter w)
        {
            w.WriteByte(ClassId);
            w.WriteByte(Level);
            // Uses the writer Context's 2DA instead of the stored School value. A class whose cell
            // is not "1" drops School even when it is set.
            if (NwnCond.InSet(w.Context.TwoDA("classes", NwnCond.Row(ClassId), "PickSchool"), new[] { "1" }))
                w.WriteByte(School.GetValueOrDefault());
            if (NwnCond.InSet(w.Context.TwoDA("classes", NwnCond.Row(ClassId), "PickDomains"), new[] { "1" }))
                w.WriteByte(Domain1.GetValueOrDefault());
            if (NwnCond.InSet(w.Context.TwoDA("classes", NwnCond.Row(ClassId), "PickDomains"), new[] { "1" }))
                w.WriteByte(Domain2.GetValueOrDefault());
        }
    }

    /// <summary>
    /// A creature's fixed attribute block followed by a list of class entries. The length of each
    /// entry depends on 2DA lookups.
    /// </summary>
    public sealed class PrimaryAttributes : INwnStruct
    {
        [NwnField("race")]                    public ushort Race { get; set; }
        [NwnField("subrace")]                 public string Subrace { get; set; } = "";
        [NwnField("deity")]                   public string Deity { get; set; } = "";
        [NwnField("gender")]                  public byte Gender { get; set; }
        [NwnField("alignment_good_evil")]     public short AlignmentGoodEvil { get; set; }
        [NwnField("alignment_law_chaos")]     public short AlignmentLawChaos { get; set; }
        [NwnField("selectable_when_dead")]    public bool SelectableWhenDead { get; set; }
        [NwnField("lootable")]                public bool Lootable { get; set; }
        [NwnField("classes")]                 public List<CreatureClassEntry> Classes { get; set; } = new();

        public void Read(NwnReader r)
        {
            Race = r.ReadWord();
            Subrace = r.ReadString();
            Deity = r.ReadString();
            Gender = r.ReadByte();
            AlignmentGoodEvil = r.ReadShort();
            AlignmentLawChaos = r.ReadShort();
            SelectableWhenDead = r.ReadBool();
            Lootable = r.ReadBool();
            // The class count is a Byte-typed integer. Math.Max keeps the capacity non-negative if
            // the value converts to a negative int, and the loop then reads nothing.
            int cN = (int)r.ReadInteger(NwnWireType.Byte);
            var cL = new List<CreatureClassEntry>(System.Math.Max(0, cN));
            for (int i = 0; i < cN; i++) { var v = r.ReadStruct<CreatureClassEntry>(); cL.Add(v); }
            Classes = cL;
        }

        public void Write(NwnWriter w)
        {
            w.WriteWord(Race);
            w.WriteString(Subrace);
            w.WriteString(Deity);
            w.WriteByte(Gender);
            w.WriteShort(AlignmentGoodEvil);
            w.WriteShort(AlignmentLawChaos);
            w.WriteBool(SelectableWhenDead);
            w.WriteBool(Lootable);
            // Classes.Count is written with the Byte wire type, so the list has to fit what that
            // type can carry for Read to get the same count back.
            w.WriteInteger(NwnWireType.Byte, Classes.Count);
            foreach (var v in Classes) w.WriteStruct(v);
        }
    }

    /// <summary>
    /// Fixed-layout master link: master object id, associate type word, then three bools. No field
    /// is conditional.
    /// </summary>
    public sealed class MasterAndAssociates : INwnStruct
    {
        [NwnField("master_id")]         public uint MasterId { get; set; }
        [NwnField("associate_type")]    public ushort AssociateType { get; set; }
        [NwnField("animal_companion")]  public bool AnimalCompanion { get; set; }
        [NwnField("familiar")]          public bool Familiar { get; set; }
        [NwnField("takes_commands")]    public bool TakesCommands { get; set; }

        public void Read(NwnReader r)
        {
            MasterId = r.ReadObjectId();
            AssociateType = r.ReadWord();
            AnimalCompanion = r.ReadBool();
            Familiar = r.ReadBool();
            TakesCommands = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(MasterId);
            w.WriteWord(AssociateType);
            w.WriteBool(AnimalCompanion);
            w.WriteBool(Familiar);
            w.WriteBool(TakesCommands);
        }
    }

    /// <summary>
    /// Party flags for a player character. The only optional part is the inviter block, which sits
    /// between Invited and Diseased.
    /// </summary>
    public sealed class PCPartyStatus : INwnStruct
    {
        [NwnField("is_pc")]        public bool IsPc { get; set; }
        [NwnField("free_will")]    public bool FreeWill { get; set; }
        [NwnField("in_party")]     public bool InParty { get; set; }
        [NwnField("is_leader")]    public bool IsLeader { get; set; }
        [NwnField("invited")]      public bool Invited { get; set; }
        [NwnField("invited_by")]   public InvitedBy? InvitedByValue { get; set; }
        [NwnField("diseased")]     public bool Diseased { get; set; }
        [NwnField("poisoned")]     public bool Poisoned { get; set; }

        /// <summary>
        /// Identifies who sent the invite: an object id and the first and last names as two
        /// locstrings.
        /// </summary>
        public sealed class InvitedBy : INwnStruct
        {
            [NwnField("inviter_id")]     public uint InviterId { get; set; }
            [NwnField("inviter_first")]  public NwnLocString InviterFirst { get; set; }
            [NwnField("inviter_last")]   public NwnLocString InviterLast { get; set; }

            public void Read(NwnReader r)
            {
                InviterId    = r.ReadObjectId();
                InviterFirst = r.ReadLocString();
                InviterLast  = r.ReadLocString();
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(InviterId);
                w.WriteLocString(InviterFirst);
                w.WriteLocString(InviterLast);
            }
        }

        public void Read(NwnReader r)
        {
            IsPc      = r.ReadBool();
            FreeWill  = r.ReadBool();
            InParty   = r.ReadBool();
            IsLeader  = r.ReadBool();
            Invited   = r.ReadBool();
            // The inviter block is read only when Invited is set, and it comes before the disease
            // and poison bits. Otherwise InvitedByValue is cleared.
            if (NwnCond.L(Invited) == 1) InvitedByValue = r.ReadStruct<InvitedBy>(); else InvitedByValue = null;
            Diseased  = r.ReadBool();
            Poisoned  = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteBool(IsPc);
            w.WriteBool(FreeWill);
            w.WriteBool(InParty);
            w.WriteBool(IsLeader);
            w.WriteBool(Invited);
            // Write expects InvitedByValue to be set whenever Invited is true, because the reader
            // will consume an inviter block there.
            if (NwnCond.L(Invited) == 1) w.WriteStruct(InvitedByValue);
            w.WriteBool(Diseased);
            w.WriteBool(Poisoned);
        }
    }

    public sealed class GameObjUpdateObjListUpdate : INwnStruct
    {
        public void Read(NwnReader r) { }

        public void Write(NwnWriter w) { }
    }

    /// <summary>gameobj_update_obj_list_update_creature</summary>
    public sealed class GameObjUpdateObjListUpdateCreature : INwnStruct
    {
        // Base GameObjUpdate fields
        [NwnField("object_id")]      public uint ObjectId { get; set; }
        /// <summary>
        /// Typed as GameObjUpdateType rather than uint, and tested through NwnCond.Flag. It goes on
        /// the wire as a dword.
        /// </summary>
        [NwnField("flags")]          public GameObjUpdateSharedMessages.GameObjUpdateType Flags { get; set; }

        // Position
        [NwnField("position")]       public (float X, float Y, float Z)? Position { get; set; }

        // Orientation
        [NwnField("orientation")]    public OrientationUpdate? Orientation { get; set; }

        // Visual transforms
        [NwnField("visual_transform")] public NetTypesMessages.VisualTransformData? VisualTransform { get; set; }

        // Sellarenl shader data
        [NwnField("shader_params")]  public List<SellarenlShaderParam>? ShaderParams { get; set; }

        // Appearance
        [NwnField("portrait_id")]    public ushort? PortraitId { get; set; }
        [NwnField("custom_portrait")] public string? CustomPortrait { get; set; }

        // UI feedback
        [NwnField("hilite_r")]       public float? HiliteR { get; set; }
        [NwnField("hilite_g")]       public float? HiliteG { get; set; }
        [NwnField("hilite_b")]       public float? HiliteB { get; set; }
        [NwnField("cursor")]         public int? Cursor { get; set; }
        [NwnField("useable")]        public bool? Useable { get; set; }
        [NwnField("discovery_mask")] public int? DiscoveryMask { get; set; }
        [NwnField("bubble_type")]    public int? BubbleType { get; set; }
        [NwnField("bubble_text")]    public string? BubbleText { get; set; }

        // Sellarenl shader textures
        [NwnField("textures")]       public List<(string SellarenlResRef, string TextureResRef)>? Textures { get; set; }

        // Override animation mappings
        [NwnField("anim_replacements")] public List<(string OldResRef, string NewResRef)>? AnimReplacements { get; set; }

        // Animation
        [NwnField("anim_speed")]     public float? AnimSpeed { get; set; }
        /// <summary>
        /// Read through ReadStruct under the animation flag, right after AnimSpeed, unlike the
        /// generic record, which reads a single Animation word.
        /// </summary>
        [NwnField("anim_type_data")] public GameObjUpdateAnimationMessages.AnimTypeData? AnimTypeData { get; set; }

        // Visual effects
        [NwnField("effects")]        public List<GameObjUpdateSharedMessages.VisualEffectUpdate>? Effects { get; set; }

        // Waypoint
        [NwnField("client_path_number")] public byte? ClientPathNumber { get; set; }
        /// <summary>
        /// Comes under the animation flag too, after ClientPathNumber. Both follow the effects
        /// list, so the animation-flag fields are split around the effects list on the wire.
        /// </summary>
        [NwnField("waypoints")]      public CreatureWaypointUpdate? Waypoints { get; set; }

        // AI and combat
        [NwnField("ai_state")]       public ushort? AiState { get; set; }
        [NwnField("ai_action")]      public byte? AiAction { get; set; }
        [NwnField("ai_activities")]  public ushort? AiActivities { get; set; }
        [NwnField("ai_reaction")]    public byte? AiReaction { get; set; }
        [NwnField("in_combat")]      public bool? InCombat { get; set; }
        [NwnField("combat_target_id")] public uint? CombatTargetId { get; set; }

        // Move rate
        [NwnField("walk_rate")]      public float? WalkRate { get; set; }
        [NwnField("run_rate")]       public float? RunRate { get; set; }

        // Area
        [NwnField("area_id")]        public uint? AreaId { get; set; }

        // Party status
        [NwnField("party_x")]        public int? PartyX { get; set; }
        [NwnField("party_y")]        public int? PartyY { get; set; }
        [NwnField("hp_current")]     public short? HpCurrent { get; set; }
        [NwnField("hp_base")]        public short? HpBase { get; set; }
        [NwnField("hp_temp")]        public short? HpTemp { get; set; }
        [NwnField("hp_max")]         public short? HpMax { get; set; }
        [NwnField("party_member_name")] public NewPartyMemberName? PartyMemberName { get; set; }

        // PC and party
        [NwnField("pc_party_status")] public PCPartyStatus? PcPartyStatus { get; set; }

        // Visibility/Assessment
        [NwnField("heard")]          public bool? Heard { get; set; }
        [NwnField("seen")]           public bool? Seen { get; set; }
        [NwnField("invisible")]      public bool? Invisible { get; set; }

        // Associate state
        [NwnField("associate_state")] public ushort? AssociateState { get; set; }

        // Damage
        [NwnField("damage_level")]   public byte? DamageLevel { get; set; }

        // Primary attributes
        [NwnField("primary_attributes")] public PrimaryAttributes? PrimaryAttributes { get; set; }

        // Master and associates
        [NwnField("master_and_assoc")] public MasterAndAssociates? MasterAndAssoc { get; set; }

        /// <summary>
        /// Reads the creature update in a fixed order. Every optional member is set on one branch
        /// and nulled on the other, so a reused instance holds nothing from an earlier read. Write
        /// repeats the same sequence of gates.
        /// </summary>
        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            // The dword is cast to the enum as-is, so bits without a named member are kept and
            // written back.
            Flags = (GameObjUpdateSharedMessages.GameObjUpdateType)r.ReadInteger(NwnWireType.Dword);

            // Position uses the same encodings as PositionUpdate: quantised X and Y, ranged Z.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPositionFlag))
            {
                var px = r.ReadFloat(NwnFloatEncoding.Quantised(100.0f, 16));
                var py = r.ReadFloat(NwnFloatEncoding.Quantised(100.0f, 16));
                var pz = r.ReadFloat(NwnFloatEncoding.Ranged(-20.0f, 320.0f, 18));
                Position = (px, py, pz);
            }
            else Position = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectOrientationFlag))
            {
                // Read through ReadStruct, not the creature = false overload used by the generic
                // record.
                Orientation = r.ReadStruct<OrientationUpdate>();
            }
            else Orientation = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualTransformFlag))
            {
                VisualTransform = r.ReadStruct<NetTypesMessages.VisualTransformData>();
            }
            else VisualTransform = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectSellarenlShaderParametersFlag))
            {
                // The shader count is a Word-typed integer. Math.Max keeps the list capacity
                // non-negative.
                int sN = (int)r.ReadInteger(NwnWireType.Word);
                var sL = new List<SellarenlShaderParam>(System.Math.Max(0, sN));
                for (int i = 0; i < sN; i++) { var v = r.ReadStruct<SellarenlShaderParam>(); sL.Add(v); }
                ShaderParams = sL;
            }
            else ShaderParams = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPortraitFlag))
            {
                PortraitId = r.ReadWord();
            }
            else PortraitId = null;

            // The custom portrait resref needs both the portrait flag and the id test that follows
            // the generic record's 0xFFFE threshold. Without the flag, PortraitId is null and no
            // resref is read.
            if (NwnCond.L(PortraitId) > 65533 &&
                NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPortraitFlag))
            {
                CustomPortrait = r.ReadResRef();
            }
            else CustomPortrait = null;

            // Each UI feedback member has its own gate on the same flag. The read order is still
            // R, G, B, cursor, useable, mask, bubble type, bubble text.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                HiliteR = r.ReadFloat();
            else HiliteR = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                HiliteG = r.ReadFloat();
            else HiliteG = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                HiliteB = r.ReadFloat();
            else HiliteB = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                Cursor = r.ReadInt();
            }
            else Cursor = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                Useable = r.ReadBool();
            }
            else Useable = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                DiscoveryMask = r.ReadInt();
            }
            else DiscoveryMask = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                BubbleType = r.ReadInt();
            }
            else BubbleType = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
            {
                BubbleText = r.ReadString();
            }
            else BubbleText = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTexturesFlag))
            {
                // Texture pairs use a Dword-typed count. A zero count gives an empty list, which
                // is different from the null left when the flag is clear.
                int tN = (int)r.ReadInteger(NwnWireType.Dword);
                var tL = new List<(string, string)>();
                for (int i = 0; i < tN; i++)
                {
                    (string, string) tv;
                    string tm0 = r.ReadResRef(), tm1 = r.ReadResRef();
                    tv = (tm0, tm1);
                    tL.Add(tv);
                }
                Textures = tL;
            }
            else Textures = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationReplaceFlag))
            {
                int atN = (int)r.ReadInteger(NwnWireType.Dword);
                var atL = new List<(string, string)>();
                for (int i = 0; i < atN; i++)
                {
                    (string, string) atv;
                    string atm0 = r.ReadResRef(), atm1 = r.ReadResRef();
                    atv = (atm0, atm1);
                    atL.Add(atv);
                }
                AnimReplacements = atL;
            }
            else AnimReplacements = null;

            // AnimSpeed and AnimTypeData are read here, and ClientPathNumber and Waypoints later
            // under the same flag, with the effects list between them.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
            {
                AnimSpeed = r.ReadFloat();
            }
            else AnimSpeed = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
            {
                AnimTypeData = r.ReadStruct<GameObjUpdateAnimationMessages.AnimTypeData>();
            }
            else AnimTypeData = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualEffectFlag))
            {
                int veN = (int)r.ReadInteger(NwnWireType.Word);
                var veL = new List<GameObjUpdateSharedMessages.VisualEffectUpdate>(System.Math.Max(0, veN));
                for (int i = 0; i < veN; i++) { var v = r.ReadStruct<GameObjUpdateSharedMessages.VisualEffectUpdate>(); veL.Add(v); }
                Effects = veL;
            }
            else Effects = null;

            // The path number byte and the waypoint struct belong to the animation flag, not to a
            // flag of their own.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
            {
                ClientPathNumber = r.ReadByte();
            }
            else ClientPathNumber = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
            {
                Waypoints = r.ReadStruct<CreatureWaypointUpdate>();
            }
            else Waypoints = null;

            // The AI state flag gates five fields in a row: state word, action byte, activities
            // word, reaction byte, in-combat bool.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                AiState = r.ReadWord();
            }
            else AiState = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                AiAction = r.ReadByte();
            }
            else AiAction = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                AiActivities = r.ReadWord();
            }
            else AiActivities = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                AiReaction = r.ReadByte();
            }
            else AiReaction = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                InCombat = r.ReadBool();
            }
            else InCombat = null;

            // The combat target id is read only when the AI state flag is set and the AiAction
            // test equals 2. For example, AiAction 2 puts an object id right after InCombat, and
            // AiAction 1 does not.
            if (NwnCond.L(AiAction) == 2 &&
                NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                CombatTargetId = r.ReadObjectId();
            }
            else CombatTargetId = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureMoveRateFlag))
            {
                WalkRate = r.ReadFloat();
            }
            else WalkRate = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureMoveRateFlag))
            {
                RunRate = r.ReadFloat();
            }
            else RunRate = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePartymemberAreaFlag))
            {
                AreaId = r.ReadObjectId();
            }
            else AreaId = null;

            // Both party coordinates use ReadInt with the argument 10. Write passes the same
            // argument.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePartymemberPositionFlag))
                PartyX = r.ReadInt(10);
            else PartyX = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePartymemberPositionFlag))
                PartyY = r.ReadInt(10);
            else PartyY = null;

            // Four signed shorts in the order current, base, temp, max, all under the hit points
            // flag.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                HpCurrent = r.ReadShort();
            else HpCurrent = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                HpBase = r.ReadShort();
            else HpBase = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                HpTemp = r.ReadShort();
            else HpTemp = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                HpMax = r.ReadShort();
            else HpMax = null;

            // Each of these struct blocks is all or nothing on its flag, and its own Read handles
            // any inner optional parts.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureNewpartymemberFlag))
            {
                PartyMemberName = r.ReadStruct<NewPartyMemberName>();
            }
            else PartyMemberName = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePcPartyStatusFlag))
            {
                PcPartyStatus = r.ReadStruct<PCPartyStatus>();
            }
            else PcPartyStatus = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePerceptionToPlayerFlag))
                Heard = r.ReadBool();
            else Heard = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePerceptionToPlayerFlag))
                Seen = r.ReadBool();
            else Seen = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePerceptionToPlayerFlag))
                Invisible = r.ReadBool();
            else Invisible = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAssociateStateFlag))
            {
                AssociateState = r.ReadWord();
            }
            else AssociateState = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureDamageLevelFlag))
            {
                DamageLevel = r.ReadByte();
            }
            else DamageLevel = null;

            // Primary attributes are read by type; each class entry inside them may query the 2DA
            // tables through the reader Context.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePrimaryAttributesFlag))
            {
                PrimaryAttributes = r.ReadStruct<Messages.GameObjUpdateUpdateMessages.PrimaryAttributes>();
            }
            else PrimaryAttributes = null;

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureMasterAndAssociatesFlag))
            {
                MasterAndAssoc = r.ReadStruct<MasterAndAssociates>();
            }
            else MasterAndAssoc = null;
        }

        /// <summary>
        /// Writes in the exact order Read consumes. Nullable scalars fall back to their defaults.
        /// Lists are dereferenced directly, so every list whose flag is set must be non-null.
        /// </summary>
        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            // The flags go out unchecked as a Dword-typed integer, and the rest of Write tests
            // them to decide what follows.
            w.WriteInteger(NwnWireType.Dword, unchecked((long)Flags));

            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPositionFlag))
            {
                var (px, py, pz) = Position.GetValueOrDefault();
                w.WriteFloat(px, NwnFloatEncoding.Quantised(100.0f, 16));
                w.WriteFloat(py, NwnFloatEncoding.Quantised(100.0f, 16));
                w.WriteFloat(pz, NwnFloatEncoding.Ranged(-20.0f, 320.0f, 18));
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectOrientationFlag))
            {
                // The orientation struct is passed straight to WriteStruct, so it must be set
                // whenever its flag is.
                w.WriteStruct(Orientation);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualTransformFlag))
            {
                w.WriteStruct(VisualTransform);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectSellarenlShaderParametersFlag))
            {
                // The count is a Word-typed integer, and each parameter then writes its own
                // variable-length payload.
                w.WriteInteger(NwnWireType.Word, ShaderParams!.Count);
                foreach (var v in ShaderParams!) w.WriteStruct(v);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPortraitFlag))
            {
                w.WriteWord(PortraitId.GetValueOrDefault());
            }
            // Uses the same combined test as Read, so the resref is written only when the portrait
            // flag is set and the id passes the threshold.
            if (NwnCond.L(PortraitId) > 65533 &&
                NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectPortraitFlag))
            {
                w.WriteResRef(CustomPortrait);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteFloat(HiliteR.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteFloat(HiliteG.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteFloat(HiliteB.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteInt(Cursor.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteBool(Useable.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteInt(DiscoveryMask.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteInt(BubbleType.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectUiFeedbackFlag))
                w.WriteString(BubbleText);
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectTexturesFlag))
            {
                w.WriteInteger(NwnWireType.Dword, Textures!.Count);
                foreach (var tr in Textures!) { var (a, b) = tr; w.WriteResRef(a); w.WriteResRef(b); }
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationReplaceFlag))
            {
                w.WriteInteger(NwnWireType.Dword, AnimReplacements!.Count);
                foreach (var atr in AnimReplacements!) { var (a, b) = atr; w.WriteResRef(a); w.WriteResRef(b); }
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
                w.WriteFloat(AnimSpeed.GetValueOrDefault());
            // AnimTypeData goes right after AnimSpeed. The path number and waypoints wait until
            // after the effects list, matching the read order.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
                w.WriteStruct(AnimTypeData);
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectVisualEffectFlag))
            {
                w.WriteInteger(NwnWireType.Word, Effects!.Count);
                foreach (var ve in Effects!) w.WriteStruct(ve);
            }
            // The path number byte and waypoint struct are gated by the animation flag, as in
            // Read.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
                w.WriteByte(ClientPathNumber.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.ObjectAnimationFlag))
                w.WriteStruct(Waypoints);
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
                w.WriteWord(AiState.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
                w.WriteByte(AiAction.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
                w.WriteWord(AiActivities.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
                w.WriteByte(AiReaction.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
                w.WriteBool(InCombat.GetValueOrDefault());
            // The target id is written only when the flag is set and the AiAction test equals 2,
            // mirroring Read. A null CombatTargetId writes 0.
            if (NwnCond.L(AiAction) == 2 &&
                NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAistateFlag))
            {
                w.WriteObjectId(CombatTargetId.GetValueOrDefault());
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureMoveRateFlag))
                w.WriteFloat(WalkRate.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureMoveRateFlag))
                w.WriteFloat(RunRate.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePartymemberAreaFlag))
                w.WriteObjectId(AreaId.GetValueOrDefault());
            // Party coordinates pass the same 10 argument as the reads, one call each for X and Y.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePartymemberPositionFlag))
                w.WriteInt(PartyX.GetValueOrDefault(), 10);
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePartymemberPositionFlag))
                w.WriteInt(PartyY.GetValueOrDefault(), 10);
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                w.WriteShort(HpCurrent.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                w.WriteShort(HpBase.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                w.WriteShort(HpTemp.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureHitPointsFlag))
                w.WriteShort(HpMax.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureNewpartymemberFlag))
            {
                w.WriteStruct(PartyMemberName);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePcPartyStatusFlag))
            {
                w.WriteStruct(PcPartyStatus);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePerceptionToPlayerFlag))
                w.WriteBool(Heard.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePerceptionToPlayerFlag))
                w.WriteBool(Seen.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePerceptionToPlayerFlag))
                w.WriteBool(Invisible.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureAssociateStateFlag))
                w.WriteWord(AssociateState.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureDamageLevelFlag))
                w.WriteByte(DamageLevel.GetValueOrDefault());
            // The struct blocks at the end are written only when their flags are set, and each
            // must be populated, since WriteStruct receives the member as it is.
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreaturePrimaryAttributesFlag))
            {
                w.WriteStruct(PrimaryAttributes);
            }
            if (NwnCond.Flag(Flags, (long)GameObjUpdateSharedMessages.GameObjUpdateType.CreatureMasterAndAssociatesFlag))
            {
                w.WriteStruct(MasterAndAssoc);
            }
        }
    }
}
