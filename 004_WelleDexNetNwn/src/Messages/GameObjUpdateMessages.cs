/*
 * Reads and writes three server-to-client messages in major group 5: an object list of tagged
 * entries, a visual effect, and an object control message. The object list reads one tag character
 * per entry until the reader is exhausted. It hands each tag to a helper that reads either an
 * object type byte or GUI element and op characters before the struct body. Write reverses this,
 * choosing the tag and type byte from each entry's runtime type. Reading an added trigger stores
 * its trap flag in the reader context, and the visual effect's optional source block depends on
 * UsesSource with the reader or writer context, so both sides must see matching context.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static partial class GameObjUpdateMessages
{
    /// <summary>
    /// Default for the visual effect's SourceId; the visual effect also compares TargetId with this
    /// same value to decide whether a duration float follows the source block.
    /// </summary>
    public const uint InvalidObjectId = 2130706432u;

    public const int VisualEffectCow = 999;

    /// <summary>
    /// Minor 1 of major 5: a sequence of entries, each a tag character followed by a body whose
    /// layout the tag selects.
    /// </summary>
    public sealed class GameObjUpdateObjList : NwnMessage
    {
        public const byte MajorId = 5;

        public const byte MinorId = 1;

        [NwnField("entries")]
        public List<object> Entries { get; set; } = new List<object>();

        public override byte Major => MajorId;

        public override byte Minor => MinorId;

        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r)
        {
            // Starts a fresh list so reading into a reused instance does not append to earlier
            // entries.
            Entries = new List<object>();
            // There is no entry count on the wire; the list runs to the end of the message, so
            // every trailing byte must belong to a valid entry.
            while (!r.AtEnd)
            {
                // Casting through byte keeps a tag with the high bit set in 0–255 instead of
                // sign-extending it, so it simply fails the match below.
                char c = (char)(byte)r.ReadChar();
                // An unknown tag throws and abandons the whole message, since nothing gives the
                // length of an entry whose tag is not recognised.
                object item = c switch
                {
                    'A' => ReadAdd(r),
                    'U' => ReadUpdate(r),
                    'D' => ReadDelete(r),
                    'P' => r.ReadStruct<GameObjUpdateAppearanceMessages.GameObjUpdateObjListAppearanceCreature>(),
                    'I' => r.ReadStruct<GameObjUpdatePlayerinfoMessages.GameObjUpdateObjListPlayerInfo>(),
                    'W' => r.ReadStruct<ObjListWorkRemaining>(),
                    'G' => ReadGui(r),
                    _ => throw new NwnWireException($"unknown object list entry '{c}'"),
                };
                Entries.Add(item);
            }
        }

        /// <summary>
        /// Reads the object type byte and parses the add body for one of six types; any other type
        /// throws.
        /// </summary>
        private static INwnStruct ReadAdd(NwnReader r)
        {
            NwnExternalTypes.ObjectType t = (NwnExternalTypes.ObjectType)r.ReadByte();
            INwnStruct nwnStruct;
            switch (t)
            {
                case NwnExternalTypes.ObjectType.Creature:
                    nwnStruct = r.ReadStruct<GameObjUpdateAddMessages.GameObjUpdateObjListAddCreature>();
                    break;
                case NwnExternalTypes.ObjectType.Item:
                    nwnStruct = r.ReadStruct<GameObjUpdateAddMessages.GameObjUpdateObjListAddItem>();
                    break;
                case NwnExternalTypes.ObjectType.Trigger:
                    nwnStruct = r.ReadStruct<GameObjUpdateAddMessages.GameObjUpdateObjListAddTrigger>();
                    break;
                case NwnExternalTypes.ObjectType.Door:
                    nwnStruct = r.ReadStruct<GameObjUpdateAddMessages.GameObjUpdateObjListAddDoor>();
                    break;
                case NwnExternalTypes.ObjectType.Placeable:
                    nwnStruct = r.ReadStruct<GameObjUpdateAddMessages.GameObjUpdateObjListAddPlaceable>();
                    break;
                case NwnExternalTypes.ObjectType.Areaofeffectobject:
                    nwnStruct = r.ReadStruct<GameObjUpdateAddMessages.GameObjUpdateObjListAddAOE>();
                    break;
                default:
                    throw new NwnWireException($"unsupported added object type {t}");
            }

            INwnStruct nwnStruct2 = nwnStruct;
            // An added trigger also writes its IsTrap flag into the reader context under its
            // ObjectId, so this state outlives the message being read.
            if (nwnStruct2 is GameObjUpdateAddMessages.GameObjUpdateObjListAddTrigger gameObjUpdateObjListAddTrigger)
            {
                r.Context.TriggerIsTrap[gameObjUpdateObjListAddTrigger.ObjectId] = gameObjUpdateObjListAddTrigger.IsTrap;
            }

            return nwnStruct2;
        }

        /// <summary>
        /// Creatures have a dedicated update struct; every other type goes through
        /// GameObjUpdateObjListUpdateGeneric.Create, and a null from Create means the type is
        /// unsupported and throws.
        /// </summary>
        private static INwnStruct ReadUpdate(NwnReader r)
        {
            NwnExternalTypes.ObjectType objectType = (NwnExternalTypes.ObjectType)r.ReadByte();
            if (objectType == NwnExternalTypes.ObjectType.Creature)
            {
                return r.ReadStruct<GameObjUpdateUpdateMessages.GameObjUpdateObjListUpdateCreature>();
            }

            GameObjUpdateUpdateMessages.GameObjUpdateObjListUpdateGeneric gameObjUpdateObjListUpdateGeneric =
                GameObjUpdateUpdateMessages.GameObjUpdateObjListUpdateGeneric.Create(objectType)
                ?? throw new NwnWireException($"unsupported updated object type {objectType}");
            // Create only builds the instance for the type, so Read must be called here to consume
            // the body, unlike the ReadStruct calls elsewhere.
            gameObjUpdateObjListUpdateGeneric.Read(r);
            return gameObjUpdateObjListUpdateGeneric;
        }

        /// <summary>
        /// Accepts the same six object types as ReadAdd but, unlike it, leaves the reader context
        /// unchanged.
        /// </summary>
        private static INwnStruct ReadDelete(NwnReader r)
        {
            NwnExternalTypes.ObjectType t = (NwnExternalTypes.ObjectType)r.ReadByte();
            return t switch
            {
                NwnExternalTypes.ObjectType.Creature => r.ReadStruct<GameObjUpdateDeleteMessages.ObjListDeleteCreature>(),
                NwnExternalTypes.ObjectType.Item => r.ReadStruct<GameObjUpdateDeleteMessages.ObjListDeleteItem>(),
                NwnExternalTypes.ObjectType.Trigger => r.ReadStruct<GameObjUpdateDeleteMessages.ObjListDeleteTrigger>(),
                NwnExternalTypes.ObjectType.Door => r.ReadStruct<GameObjUpdateDeleteMessages.ObjListDeleteDoor>(),
                NwnExternalTypes.ObjectType.Placeable => r.ReadStruct<GameObjUpdateDeleteMessages.ObjListDeletePlaceable>(),
                NwnExternalTypes.ObjectType.Areaofeffectobject => r.ReadStruct<GameObjUpdateDeleteMessages.ObjListDeleteAOE>(),
                _ => throw new NwnWireException($"unsupported deleted object type {t}"),
            };
        }

        /// <summary>
        /// The first character names the GUI element. 'S' and 'Q' have no op character and are
        /// stored with Op '\0'. Every other element reads an op character and dispatches on the
        /// pair; for example 'C' then 'M' gives GuiContainerItemMove, and 'M' then 'U' gives
        /// GuiStoreReposition.
        /// </summary>
        private static ObjListGuiEntry ReadGui(NwnReader r)
        {
            char c = (char)(byte)r.ReadChar();
            if (c == 'S')
            {
                return new ObjListGuiEntry(c, '\0', r.ReadStruct<GameObjUpdateGuiMessages.GuiCharacterSheet>());
            }

            if (c == 'Q')
            {
                return new ObjListGuiEntry(c, '\0', r.ReadStruct<GameObjUpdateGuiMessages.GuiQuickbarUseCount>());
            }

            // Read only after ruling out 'S' and 'Q', because those entries carry no op byte
            // before their struct.
            char op = (char)(byte)r.ReadChar();
            INwnStruct? nwnStruct = c switch
            {
                'I' or 'i' => op switch
                {
                    'A' => r.ReadStruct<GameObjUpdateGuiMessages.GuiInventorySlotAdd>(),
                    'D' => r.ReadStruct<GameObjUpdateGuiMessages.GuiInventorySlotDelete>(),
                    'U' => r.ReadStruct<GameObjUpdateGuiMessages.GuiInventorySlotUpdate>(),
                    _ => null,
                },
                'A' or 'R' or 'r' or 'B' => op switch
                {
                    'A' => r.ReadStruct<GameObjUpdateGuiMessages.GuiRepositoryItemAdd>(),
                    'D' => r.ReadStruct<GameObjUpdateGuiMessages.GuiRepositoryItemDelete>(),
                    'U' => r.ReadStruct<GameObjUpdateGuiMessages.GuiRepositoryItemUpdate>(),
                    'M' => r.ReadStruct<GameObjUpdateGuiMessages.GuiRepositoryItemMove>(),
                    _ => null,
                },
                'C' or 'c' => op switch
                {
                    'P' => r.ReadStruct<GameObjUpdateGuiMessages.GuiContainerPages>(),
                    'A' => r.ReadStruct<GameObjUpdateGuiMessages.GuiContainerItemAdd>(),
                    'D' => r.ReadStruct<GameObjUpdateGuiMessages.GuiContainerItemDelete>(),
                    'U' => r.ReadStruct<GameObjUpdateGuiMessages.GuiContainerItemUpdate>(),
                    'M' => r.ReadStruct<GameObjUpdateGuiMessages.GuiContainerItemMove>(),
                    _ => null,
                },
                'M' => op switch
                {
                    'P' => r.ReadStruct<GameObjUpdateGuiMessages.GuiStorePages>(),
                    'A' => r.ReadStruct<GameObjUpdateGuiMessages.GuiStoreItemAdd>(),
                    'D' => r.ReadStruct<GameObjUpdateGuiMessages.GuiStoreItemDelete>(),
                    'U' => r.ReadStruct<GameObjUpdateGuiMessages.GuiStoreReposition>(),
                    _ => null,
                },
                _ => null,
            };
            // An unknown element or an op the element lacks yields null, and the error names both
            // characters, such as 'CX'.
            return new ObjListGuiEntry(c, op, nwnStruct ?? throw new NwnWireException($"unsupported GUI entry '{c}{op}'"));
        }

        /// <summary>
        /// Every entry is written as its tag, an optional type byte or op character, then its
        /// struct. The case order matters: GUI, appearance, player info, work remaining and update
        /// types are matched directly, while add and delete types are found through AddType and
        /// DeleteType in the default branch.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            foreach (object entry in Entries)
            {
                switch (entry)
                {
                    case ObjListGuiEntry objListGuiEntry:
                        w.WriteChar((sbyte)'G');
                        w.WriteChar((sbyte)objListGuiEntry.Element);
                        // Op '\0' is how 'S' and 'Q' entries omit the op byte; other elements need
                        // a non-zero Op here, or the bytes will not parse back through ReadGui.
                        if (objListGuiEntry.Op != '\0')
                        {
                            w.WriteChar((sbyte)objListGuiEntry.Op);
                        }

                        w.WriteStruct(objListGuiEntry.Value);
                        break;
                    case GameObjUpdateAppearanceMessages.GameObjUpdateObjListAppearanceCreature:
                        WriteEntry(w, 'P', null, entry);
                        break;
                    case GameObjUpdatePlayerinfoMessages.GameObjUpdateObjListPlayerInfo:
                        WriteEntry(w, 'I', null, entry);
                        break;
                    case ObjListWorkRemaining:
                        WriteEntry(w, 'W', null, entry);
                        break;
                    case GameObjUpdateUpdateMessages.GameObjUpdateObjListUpdateCreature:
                        WriteEntry(w, 'U', NwnExternalTypes.ObjectType.Creature, entry);
                        break;
                    // Writes back the ObjectType the generic update was created with, the byte
                    // that ReadUpdate passed to Create.
                    case GameObjUpdateUpdateMessages.GameObjUpdateObjListUpdateGeneric gameObjUpdateObjListUpdateGeneric:
                        WriteEntry(w, 'U', gameObjUpdateObjListUpdateGeneric.ObjectType, entry);
                        break;
                    default:
                        {
                            NwnExternalTypes.ObjectType? nwnExternalTypes = AddType(entry);
                            if (nwnExternalTypes.HasValue)
                            {
                                WriteEntry(w, 'A', nwnExternalTypes.Value, entry);
                                break;
                            }

                            NwnExternalTypes.ObjectType? nwnExternalTypes2 = DeleteType(entry);
                            if (nwnExternalTypes2.HasValue)
                            {
                                WriteEntry(w, 'D', nwnExternalTypes2.Value, entry);
                                break;
                            }

                            // Reached for entries that are neither a matched type nor an add or
                            // delete struct, such as a raw INwnStruct of another kind.
                            throw new NwnWireException("can't write object list entry " + entry.GetType().Name);
                        }
                }
            }
        }

        /// <summary>
        /// Emits the tag as a signed char, then the type byte only when one is given, then the
        /// struct body. The cast assumes every caller passes an INwnStruct, which the case matches
        /// in Write ensure.
        /// </summary>
        private static void WriteEntry(NwnWriter w, char kind, NwnExternalTypes.ObjectType? type, object entry)
        {
            w.WriteChar((sbyte)kind);
            if (type.HasValue)
            {
                w.WriteByte((byte)type.Value);
            }

            w.WriteStruct((INwnStruct)entry);
        }

        /// <summary>
        /// The inverse of ReadAdd's switch; a new added object type must be handled in both, or it
        /// reads but cannot be written.
        /// </summary>
        private static NwnExternalTypes.ObjectType? AddType(object entry) => entry switch
        {
            GameObjUpdateAddMessages.GameObjUpdateObjListAddCreature => NwnExternalTypes.ObjectType.Creature,
            GameObjUpdateAddMessages.GameObjUpdateObjListAddItem => NwnExternalTypes.ObjectType.Item,
            GameObjUpdateAddMessages.GameObjUpdateObjListAddTrigger => NwnExternalTypes.ObjectType.Trigger,
            GameObjUpdateAddMessages.GameObjUpdateObjListAddDoor => NwnExternalTypes.ObjectType.Door,
            GameObjUpdateAddMessages.GameObjUpdateObjListAddPlaceable => NwnExternalTypes.ObjectType.Placeable,
            GameObjUpdateAddMessages.GameObjUpdateObjListAddAOE => NwnExternalTypes.ObjectType.Areaofeffectobject,
            _ => null,
        };

        /// <summary>
        /// The inverse of ReadDelete's switch, returning null for anything that is not one of the
        /// six delete structs.
        /// </summary>
        private static NwnExternalTypes.ObjectType? DeleteType(object entry) => entry switch
        {
            GameObjUpdateDeleteMessages.ObjListDeleteCreature => NwnExternalTypes.ObjectType.Creature,
            GameObjUpdateDeleteMessages.ObjListDeleteItem => NwnExternalTypes.ObjectType.Item,
            GameObjUpdateDeleteMessages.ObjListDeleteTrigger => NwnExternalTypes.ObjectType.Trigger,
            GameObjUpdateDeleteMessages.ObjListDeleteDoor => NwnExternalTypes.ObjectType.Door,
            GameObjUpdateDeleteMessages.ObjListDeletePlaceable => NwnExternalTypes.ObjectType.Placeable,
            GameObjUpdateDeleteMessages.ObjListDeleteAOE => NwnExternalTypes.ObjectType.Areaofeffectobject,
            _ => null,
        };
    }

    /// <summary>
    /// Element is the first GUI character, Op the second or '\0' for 'S' and 'Q', and Value the
    /// parsed body that Write emits unchanged.
    /// </summary>
    public sealed record ObjListGuiEntry(char Element, char Op, INwnStruct Value);

    /// <summary>
    /// Body of a 'W' entry: two bytes, stages done then stages total, with no check that done stays
    /// within total.
    /// </summary>
    public sealed class ObjListWorkRemaining : INwnStruct
    {
        [NwnField("stages_done")]
        public byte StagesDone { get; set; }

        [NwnField("stages_total")]
        public byte StagesTotal { get; set; }

        public void Read(NwnReader r)
        {
            StagesDone = r.ReadByte();
            StagesTotal = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(StagesDone);
            w.WriteByte(StagesTotal);
        }
    }

    public sealed partial class GameObjUpdateVisEffect : NwnMessage
    {
        public const byte MajorId = 5;

        public const byte MinorId = 3;

        [NwnField("target_id")]
        public uint TargetId { get; set; }

        /// <summary>
        /// Sent only when UsesSource holds, so an effect without a source block keeps this default
        /// after Read.
        /// </summary>
        [NwnField("source_id")]
        public uint SourceId { get; set; } = InvalidObjectId;

        [NwnField("visual_effect_id")]
        public ushort VisualEffectId { get; set; }

        /// <summary>
        /// Both location tuples go on the wire as three floats in X, Y, Z order.
        /// </summary>
        [NwnField("target_location")]
        public (float X, float Y, float Z) TargetLocation { get; set; }

        [NwnField("source_node")]
        public byte SourceNode { get; set; }

        [NwnField("target_node")]
        public byte TargetNode { get; set; }

        [NwnField("source_location")]
        public (float X, float Y, float Z) SourceLocation { get; set; }

        /// <summary>
        /// Present only when the source block is present and TargetId equals InvalidObjectId's
        /// value; in any other case Read leaves it 0 and Write skips it.
        /// </summary>
        [NwnField("duration")]
        public float Duration { get; set; }

        [NwnField("vt")]
        public NetTypesMessages.VisualTransformData? Vt { get; set; }

        public override byte Major => MajorId;

        public override byte Minor => MinorId;

        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Layout: target id, effect id, target location, an optional source block, then the visual
        /// transform data.
        /// </summary>
        public override void Read(NwnReader r)
        {
            TargetId = r.ReadObjectId();
            VisualEffectId = r.ReadWord();
            TargetLocation = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            // UsesSource sees the effect id and the reader context, so the same bytes can parse
            // differently under another context; Write calls it with the writer's context for the
            // same reason.
            if (UsesSource(VisualEffectId, r.Context))
            {
                SourceId = r.ReadObjectId();
                SourceNode = r.ReadByte();
                TargetNode = r.ReadByte();
                SourceLocation = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
                // Same value as InvalidObjectId: a target with no object id sends the extra
                // duration float.
                if (TargetId == 2130706432u)
                {
                    Duration = r.ReadFloat();
                }
            }

            // The transform struct always closes the message, whether or not the source block was
            // read.
            Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(TargetId);
            w.WriteWord(VisualEffectId);
            w.WriteFloat(TargetLocation.X);
            w.WriteFloat(TargetLocation.Y);
            w.WriteFloat(TargetLocation.Z);
            if (UsesSource(VisualEffectId, w.Context))
            {
                w.WriteObjectId(SourceId);
                w.WriteByte(SourceNode);
                w.WriteByte(TargetNode);
                w.WriteFloat(SourceLocation.X);
                w.WriteFloat(SourceLocation.Y);
                w.WriteFloat(SourceLocation.Z);
                if (TargetId == 2130706432u)
                {
                    w.WriteFloat(Duration);
                }
            }

            // A null Vt is written as a default-constructed struct so the trailing block is always
            // present; reading it back gives a non-null Vt.
            w.WriteStruct(Vt ?? new NetTypesMessages.VisualTransformData());
        }

    }

    /// <summary>
    /// Minor 2 of major 5: a player id as a dword followed by an object id, in that fixed order for
    /// both Read and Write.
    /// </summary>
    public sealed class GameObjUpdateObjControl : NwnMessage
    {
        public const byte MajorId = 5;

        public const byte MinorId = 2;

        [NwnField("player_id")]
        public uint PlayerId { get; set; }

        [NwnField("object_id")]
        public uint ObjectId { get; set; }

        public override byte Major => MajorId;

        public override byte Minor => MinorId;

        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r)
        {
            // PlayerId uses the plain dword reader, while ObjectId uses the object-id reader that
            // the other messages here also use for object ids.
            PlayerId = r.ReadDword();
            ObjectId = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(PlayerId);
            w.WriteObjectId(ObjectId);
        }

    }
}
