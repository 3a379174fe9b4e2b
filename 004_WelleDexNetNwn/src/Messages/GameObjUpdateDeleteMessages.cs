/*
 * Defines the wire layouts for removing objects from a game object list, one INwnStruct per object
 * kind, each with a Read and Write that mirror each other. Every layout starts with the object id;
 * the creature, placeable and item layouts follow it with an instant_delete flag, while the
 * generic, door, trigger and area-effect layouts carry the id alone.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class GameObjUpdateDeleteMessages
{
    /// <summary>
    /// The instant-delete flag follows the id, and Read and Write must keep that order to
    /// round-trip.
    /// </summary>
    public sealed class ObjListDeleteCreature : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("instant_delete")] public bool InstantDelete { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); InstantDelete = r.ReadBool(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); w.WriteBool(InstantDelete); }
    }

    /// <summary>
    /// Id-only layout; the door, trigger and area-effect layouts below share this single-field
    /// shape but stay separate types.
    /// </summary>
    public sealed class ObjListDeleteGeneric : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); }
    }

    public sealed class ObjListDeleteDoor : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); }
    }

    /// <summary>
    /// Same two-field shape as the creature delete: the id, then the instant-delete flag.
    /// </summary>
    public sealed class ObjListDeletePlaceable : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("instant_delete")] public bool InstantDelete { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); InstantDelete = r.ReadBool(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); w.WriteBool(InstantDelete); }
    }

    /// <summary>
    /// Items also carry the instant-delete flag after the id.
    /// </summary>
    public sealed class ObjListDeleteItem : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("instant_delete")] public bool InstantDelete { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); InstantDelete = r.ReadBool(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); w.WriteBool(InstantDelete); }
    }

    public sealed class ObjListDeleteTrigger : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); }
    }

    public sealed class ObjListDeleteAOE : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        public void Read(NwnReader r) { ObjectId = r.ReadObjectId(); }
        public void Write(NwnWriter w) { w.WriteObjectId(ObjectId); }
    }
}
